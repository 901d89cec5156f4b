/*
 * Integer status codes for an outer out-order, rising in steps of ten from cancelled (10) to
 * completed (50).
 */
namespace LorreZo.Model
{
    public static class OuterOutOrderStatus
    {
        public const int STATUS_CANCEL = 10;        // 已取消
        public const int STATUS_EDIT = 20;        // 编辑中
        public const int STATUS_WAIT_CHECK = 30;    // 待审核
        public const int STATUS_WAIT_SETTLE = 40;    // 待结算
        public const int STATUS_COMPLETE = 50;    // 已完成
    }
}
