/*
 * Trade source codes that start at 1, unlike the zero-based SalesTradeCreateFrom, so fetched
 * orders are 1 here but API creation is 0 there.
 */
namespace LorreZo.Model
{
    public static class SalesTradeFrom
    {
        public const int TRADE_FROM_API = 1;   // 抓取订单
        public const int TRADE_FROM_MAN = 2;   // 手工订单
        public const int TRADE_FROM_IMPORT = 3;   // 导入订单
        public const int TRADE_FROM_COPY = 4;   // 订单复制
        public const int TRADE_FROM_PUSH = 5;   // 订单推送
        public const int TRADE_FROM_MAN_REISSUE = 6;   // 手工补发订单
    }
}
