/*
 * Enum whose zero value is UNKNOW, so an unset field defaults to unknown rather than to the global
 * mode.
 */
namespace LorreZo.Model
{
    public enum SysSettingPairType
    {
        UNKNOW = 0, //未知
        SALES_REFUND_RETURN_WAREHOUSE_MODE_GLOBAL =  1,//全局配置
        SALES_REFUND_RETURN_WAREHOUSE_MODE_SHOP = 2,//指定店铺
        SALES_REFUND_RETURN_WAREHOUSE_MODE_TRADE = 3,//指定网店订单
    }
}
