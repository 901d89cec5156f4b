/*
 * Push result codes with no zero value, so 0 matches neither outcome.
 */
namespace LorreZo.Model
{
    public static class RefundMaskPushStatus
    {
        // 推送成功
        public const int REFUND_MASK_PUSH_SUCCESS = 1;
        // 推送失败
        public const int REFUND_MASK_PUSH_FAIL = 2;
    }
}
