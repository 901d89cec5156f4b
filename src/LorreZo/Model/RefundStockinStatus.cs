/*
 * Stock-in progress of a refund; unlike purchase orders, 1 means waiting for the refund
 * application, so partial and full stock-in are 2 and 3.
 */
namespace LorreZo.Model
{
    public static class RefundStockinStatus
    {
        // 未入库
        public const int STOCKIN_STATUS_NONE = 0;
        // 待退单申请
        public const int STOCKIN_STATUS_WAIT = 1;
        // 部分入库
        public const int STOCKIN_STATUS_PART = 2;
        // 全部入库
        public const int STOCKIN_STATUS_FULL = 3;
        // 退单被退货入库单引用
        public const int STOCKIN_STATUS_STOPWATI = 4;
    }
}
