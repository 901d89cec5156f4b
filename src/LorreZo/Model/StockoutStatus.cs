namespace LorreZo.Model
{
    /// <summary>A stock-out order's created (48) and picked (50) states, as the JIT stock-out editor compares them.</summary>
    public enum StockoutStatus
    {
        STOCKOUT_STATUS_CREATED = StockoutOrderStatus.STATUS_WAIT_CONFIRM,
        STOCKOUT_STATUS_PICKED = StockoutOrderStatus.STATUS_WAIT_CHECK,
    }
}
