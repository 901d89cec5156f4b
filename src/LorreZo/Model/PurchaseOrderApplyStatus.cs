/*
 * Purchase application status codes; after purchase review (20) an application moves through
 * waiting for use (23), partly used (25) and fully used (30) by purchase orders.
 */
namespace LorreZo.Model
{
    public static class PurchaseOrderApplyStatus
    {
        public const int STATUS_CANCEL = 5;   //已作废
        public const int STATUS_EDIT = 10;   //编辑中
        public const int STATUS_NEED_CHECK = 20;   //待采购审核
        public const int STATUS_NEED_USE = 23;   //待使用
        public const int STATUS_SOME_USE = 25;   //部分被采购
        public const int STATUS_ALL_USE = 30;   //已被采购
    }
}
