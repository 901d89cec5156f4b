namespace LorreZo.Model
{
    /// <summary>
    /// Typed as byte, so any new state must stay within 0 to 255. Settled (80) comes numerically
    /// before waiting-to-settle (85).
    /// </summary>
    public static class RefundStatus
    {
        public const byte STATUS_CANCEL = 10;         // 已关闭
        public const byte STATUS_WAIT_CHECK = 20;         // 已发起
        public const byte STATUS_AGREE = 30;         // 同意退款
        public const byte STATUS_PUSH_WMS_OK = 40;         // 已收款
        public const byte STATUS_SETTLED = 80;         // 已结算
        public const byte STATUS_WAIT_POST = 85;         // 待结算
        public const byte STATUS_COMPLETE = 90;         // 已完成
        // A trade goods row's refund_status: up to partly refunded it can still be changed.
        public const byte RS_REFUNDED_PART = 2;         // 部分退款
        public const byte RS_REFUNDED = 3;         // 已退款
    }
}
