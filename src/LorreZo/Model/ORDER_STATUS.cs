namespace LorreZo.Model
{
    /// <summary>
    /// Settlement order states under the names the purchase settlement list uses: waiting for audit is
    /// the editing state, audited the submitted one.
    /// </summary>
    public static class ORDER_STATUS
    {
        public const int WAIT_AUDIT = (int)SettleOrderStatus.SETTLE_ORDER_STATUS_EDIT;
        public const int AUDITED = (int)SettleOrderStatus.SETTLE_ORDER_STATUS_SUBMITED;
    }
}
