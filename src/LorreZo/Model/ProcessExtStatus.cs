namespace LorreZo.Model
{
    /// <summary>
    /// Order-level processing states. Cancel is 5, below edit, so it is the lowest value rather
    /// than a late stage.
    /// </summary>
    public static class ProcessExtStatus
    {
        public const int STATUS_CANCEL = 5;  //已作废
        public const int STATUS_EDIT = 10;  //编辑中
        public const int STATUS_WAIT_CHECK = 20;  //待审核
        public const int STATUS_WAIT_PURCHASE = 30;  //待采购
        /// <summary>
        /// 35 sits between waiting-to-purchase and purchasing, so the numbers stay in workflow
        /// order.
        /// </summary>
        public const int STATUS_WAIT_PROCESS = 35;  //待加工
        public const int STATUS_PROCESS = 40;  //采购中
        public const int STATUS_COMPLETE = 50;  //完成

        // The outsourced process screens name the same states by step: an order waits for its
        // materials (and to produce) at 30, has them all at 35 and is producing at 40; a material
        // row waits to arrive while its line is still being purchased.
        public const int PRESTART = STATUS_EDIT;
        public const int SUBMITTED = STATUS_WAIT_CHECK;
        public const int WAIT_PRODUCE = STATUS_WAIT_PURCHASE;
        public const int ARRIVED = STATUS_WAIT_PROCESS;
        public const int PRODUCING = STATUS_PROCESS;
        public const int WAIT_ARRIVE = ProcessExtDetailStatus.STATUS_PURCHASE;
    }
}
