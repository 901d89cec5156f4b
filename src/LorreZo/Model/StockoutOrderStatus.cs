/*
 * Stock-out order status codes from cancelled (5) to completed (110); pre-warehouse states sit at
 * 48 to 54, allocation and queuing at 60 and 61, and picking at 75 to 79.
 */
namespace LorreZo.Model
{
    public static class StockoutOrderStatus
    {
        public const int STATUS_CANCEL = 5;   // 已取消
        public const int STATUS_WAIT_CONFIRM = 48;    // 待确认
        public const int STATUS_WAIT_CHECK = 50;    // 待审核
        public const int STATUS_WAIT_SEND_WMS = 52;    // 待推送
        public const int STATUS_SEND_WMS_FAILURE = 53;    // 推送失败
        public const int STATUS_EBILL_QUEUING = 54;    // 等待电子面单
        public const int STATUS_WAIT_ALLOCATE = 60;    // 待分配
        public const int STATUS_QUEUING = 61;    // 队列执行
        public const int STATUS_WAIT_MAN = 65;    // 推仓中
        public const int STATUS_WAIT_PICK = 75;    // 推仓完成
        public const int STATUS_PICKING = 77;    // 拣货中
        public const int STATUS_PICKED = 79;    // 拣货出库
        /// <summary>
        /// Despite the DELAY_CONSIGNED name, its comment marks the order as examined, just before
        /// completion.
        /// </summary>
        public const int STATUS_DELAY_CONSIGNED = 90;    // 已验货
        public const int STATUS_COMPLETE = 110;  // 已完成
    }
}
