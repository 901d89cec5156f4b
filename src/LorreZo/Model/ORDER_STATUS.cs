namespace LorreZo.Model
{
    /// <summary>
    /// Settlement order states as the purchase settlement list checks them: waiting for audit is
    /// the editing state (10), audited the submitted one (20), as the other settlement lists have them.
    /// </summary>
    public static class ORDER_STATUS
    {
        public const int WAIT_AUDIT = 10;
        public const int AUDITED = 20;
    }
}
