/*
 * Sales trade status codes spread from 4 to 110, with the named stages laid out in rising order:
 * payment (10 to 20), the pre-order states (24 to 27), review (30 and 35), stock-out creation
 * (40), shipping (95), settlement and success.
 */
namespace LorreZo.Model
{
    public static class SalesTradeStatus
    {
        /// <summary>
        /// The lowest codes, offline refund (4) and cancelled (5), sit below every payment state.
        /// </summary>
        public const int STATUS_OFFLINE_REFUND = 4;        // 线下退款
        public const int STATUS_CANCEL = 5;        // 已作废
        public const int STATUS_TO_CONFIRM = 7;        // 待确认
        public const int STATUS_WAIT_TO_PAY = 10;        // 待付款
        public const int STATUS_PART_PAID = 12;        // 部分付款
        public const int STATUS_WAIT_UNPAY = 15;        // 待挂起
        public const int STATUS_DELAY_TO_CHECK = 16;        // 暂挂
        public const int STATUS_PREV_PREORDER = 19;        // 预订单前处理
        public const int STATUS_PREV_CHECK = 20;        // 已付款
        /// <summary>
        /// Shares its label with STATUS_WMS_CONFIRMED (55) but is a separate code below the review
        /// states, while 55 comes after stock-out creation (40).
        /// </summary>
        public const int STATUS_PREV_OUTER_WMS = 21;        // 外部系统出库成功
        public const int STATUS_EXCEPTION = 23;        // 客审异常
        public const int STATUS_PREORDER_EXCHANGE = 24;        // 有货待转订单
        public const int STATUS_PREORDER_HANDLING = 25;        // 预订单支付沟通中
        public const int STATUS_PREORDER_ACTIVATING = 26;        // 预订单支付激活中
        public const int STATUS_PREORDER_QUEUE = 27;        // 预订单付款待激活
        public const int STATUS_WAIT_CHECK = 30;        // 待审核
        public const int STATUS_WAIT_FINCHECK = 35;        // 待财务审核
        public const int STATUS_TO_CREATE_STOCKOUT = 40;        // 待生成出库单
        public const int STATUS_WMS_CONFIRMED = 55;        // 外部系统出库成功
        public const int STATUS_CONSIGNED = 95;        // 已发货
        public const int STATUS_WAIT_SETTLE = 99;        // 待结算
        public const int STATUS_SETTLED = 101;          // 已结算
        public const int STATUS_SUCCESS = 110;       // 订单完成
    }
}
