/*
 * Sales payment status codes, moving in steps of ten from cancelled (10) to complete (40).
 */
namespace LorreZo.Model
{
    public static class SalesPaymentStatus
    {
        public const int STATUS_CANCEL = 10;    // 取消
        public const int STATUS_WAIT_CHECK = 20;    // 待审核
        public const int STATUS_WAIT_PAY = 30;    // 待付款
        public const int STATUS_COMPLETE = 40;    // 完成
    }
}
