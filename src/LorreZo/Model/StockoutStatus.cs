namespace LorreZo.Model
{
    /// <summary>A stock-out order's created (48) and picked (50) states, as the JIT stock-out editor compares them.</summary>
    public enum StockoutStatus
    {
        STOCKOUT_STATUS_CREATED = StockoutOrderStatus.STATUS_WAIT_CONFIRM,
        STOCKOUT_STATUS_PICKED = StockoutOrderStatus.STATUS_WAIT_CHECK,
        WMS_ACCEPTED = 53,   // WMS已接单
        TRACKING_UPLOADED = StockoutOrderStatus.STATUS_COMPLETE,
    }
}
