/*
 * Type codes for a raw refund bridge record; the values run 1, 2, then 4 to 9, and no constant has
 * the value 3.
 */
namespace LorreZo.Model
{
    public static class RawRefundBridgeType
    {
        public const int TYPE_AGREE_OR_REJECT = 1;
        public const int TYPE_BLOCK = 2;
        public const int TYPE_REMARK_FAIL = 4;
        public const int TYPE_AUTO_REFUND = 5;
        public const int TYPE_FENXIAO_STOCKIN_FAIL = 6;
        public const int TYPE_FENXIAO_SETTLE_REFUND = 7;
        public const int TYPE_FENXIAO_REFUND_CANCEL = 8;
        public const int TYPE_REFUND_STOCKIN_SYNC = 9;
    }
}
