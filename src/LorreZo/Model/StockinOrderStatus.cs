/*
 * Stock-in order status codes; waiting for review (30) goes straight to completed (80), with no
 * code in between.
 */
namespace LorreZo.Model
{
    public static class StockinOrderStatus
    {
        public const int STATUS_CANCEL = 10;        // 已取消
        public const int STATUS_EDIT = 20;        // 编辑中
        public const int STATUS_WAIT_CHECK = 30;        // 待审核
        public const int STATUS_COMPLETE = 80;        // 已完成
    }
}
