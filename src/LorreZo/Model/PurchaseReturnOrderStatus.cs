/*
 * Status codes for a purchase return order, from cancelled (10) to completed (60); unlike
 * PurchaseOrderStatus it has no finance review code.
 */
namespace LorreZo.Model
{
    public static class PurchaseReturnOrderStatus
    {
        //已取消
        public const int STATUS_CANCEL = 10;
        //编辑中
        public const int STATUS_EDIT = 20;
        //待审核
        public const int STATUS_WAIT_CHECK = 30;
        //已审核
        public const int STATUS_CHECKED = 40;
        //已完成
        public const int STATUS_COMPLETE = 60;
    }
}
