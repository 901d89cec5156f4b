/*
 * Sales trade type codes: the built-in kinds use small values (1 to 4 and 7), while customer
 * channel types start at 101.
 */
namespace LorreZo.Model
{
    public static class SalesTradeType
    {
        public const int TYPE_ONLINE = 1;       // 网络订单
        public const int TYPE_OFFLINE = 2;       // 线下订单
        public const int TYPE_AFTERSALES_SWAP_GOODS = 3;       // 售后换货单
        public const int TYPE_WHOLESALE = 4;       // 批发订单
        public const int TYPE_CASH = 7;       // 现金销售

        /// <summary>
        /// The ONE to SIX names say nothing by themselves; only the trailing comments tell the
        /// channels apart.
        /// </summary>
        public const int TYPE_CUSTOMER_ONE = 101; //  淘宝网络分销
        public const int TYPE_CUSTOMER_TWO = 102; // 京东
        public const int TYPE_CUSTOMER_THREE = 103; // 拼多多
        public const int TYPE_CUSTOMER_FOUR = 104; // 京东闪送
        public const int TYPE_CUSTOMER_FIVE = 105; // 淘宝京东分销
        public const int TYPE_CUSTOMER_SIX = 106; // 小红书分销
    }
}
