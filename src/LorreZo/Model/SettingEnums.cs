namespace LorreZo.Model
{
    /// <summary>
    /// A logistics record's electronic waybill api (ebill_api) and logistics type (logistics_type),
    /// as the logistics settings compare them; the values are those the other logistics screens
    /// check for the same services.
    /// </summary>
    public static class Enum_Ebill_Api
    {
        public enum API
        {
            API_NONE = 0,
            API_JDKY = 1,   //京东快运(整车/零担)
            API_JD = 2,     //顺丰(下划线字段的品牌选择)
            API_PDD = 4,    //拼多多
            API_DOUYIN = 18,    //抖音
            API_SF = 27,    //顺丰菜鸟(短横线字段的品牌选择)
        }

        public enum Type
        {
            TYPE_SF_CAINIAO = 8,
            TYPE_JD_CAINIAO = 8,
            TYPE_JDKY_SYD = 110,
            TYPE_PDD_SFSYDWGCJZF = 2111,    //拼多多-顺丰快运
            TYPE_JDKY = 2350,   //抖音京东快运
        }
    }

    public static class Enum_Op_Type
    {
        /// <summary>
        /// The transmit_goods choices of a logistics authorisation; CUSTOM sends custom_name.
        /// </summary>
        public enum TransmitGoods
        {
            CUSTOM = 3,
        }
    }

    public static class Shop_Type
    {
        public enum SHOP_TYPE
        {
            KS_OUTSIDE_SHOP = 69,   //快手(联村店铺同用)
        }
    }

    /// <summary>
    /// A shop's auth_state: 0 未授权, 1 已授权, 2 授权失效, 3 授权停用.
    /// </summary>
    public enum ShopAuthState
    {
        STATUS_AUTHED = 1,
    }
}
