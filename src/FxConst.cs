namespace LorreZo.Control
{
    /// <summary>
    /// Distribution codes: the role bits of FxUtils.roleMask and the states the server keeps for a
    /// supplier/reseller relation (the values FieldTransform shows for fenxiao_relation_status,
    /// fenxiao_control_status and fx_auth_mode).
    /// </summary>
    public static class FxConst
    {
        /// <summary>Role bit: I am a supplier (供销商).</summary>
        public const int PROVIDER = 1;
        /// <summary>Role bit: I am a reseller (分销商).</summary>
        public const int DISTRIBUTION = 2;

        public enum RoleMask
        {
            IS_FENXIAO = DISTRIBUTION,
        }

        public enum AuthStatus
        {
            WAIT_PASS = 50,
            FXYES = 70,
            TERMINATED = 100,
        }

        public enum ControlStatus
        {
            NOT_ENABLED = -1,
            APPLIED = 0,
            AGREED = 1,
            REJECT = 2,
        }

        public enum TradingMode
        {
            Normal = 1,
            TopSpeed = 2,
        }

        /// <summary>CheckedFolwParam.Type: which side opens the flow records.</summary>
        public enum CheckedFolwTab
        {
            PROVIDER = 1,
        }
    }
}
