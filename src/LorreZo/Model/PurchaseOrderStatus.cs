/*
 * Purchase order status codes; finance review (35) sits between waiting for review (30) and
 * checked (40), and completion is 90.
 */
namespace LorreZo.Model
{
    public static class PurchaseOrderStatus
    {
        //已取消
        public const int STATUS_CANCEL = 10;
        //编辑中
        public const int STATUS_EDIT = 20;
        //待审核
        public const int STATUS_WAIT_CHECK = 30;
        //待财务审核
        public const int STATUS_WAIT_FNCHECK = 35;
        //已审核
        public const int STATUS_CHECKED = 40;
        //已完成
        public const int STATUS_COMPLETE = 90;
    }
}
