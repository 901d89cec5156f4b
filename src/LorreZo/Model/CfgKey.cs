namespace LorreZo.Model
{
    /// <summary>
    /// Keys of the system settings (setting.SysSetting) that the JIT setting dialogs read and write.
    /// </summary>
    public static class CfgKey
    {
        public const string JIT_ORDER_AUTO_CHECK_CONFIG = "jit_order_auto_check_config";
        public const string JIT_REFUND_STOCKIN_WAREHOUSE = "jit_refund_stockin_warehouse";
        public const string PICKER_PERFORMANCE_WAREHOUSE_IDS = "picker_performance_warehouse_ids";
    }
}
