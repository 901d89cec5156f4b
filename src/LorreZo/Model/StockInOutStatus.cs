namespace LorreZo.Model
{
    /// <summary>
    /// Stock-in order states that the purchase stock-in list compares with: the same numbers as the
    /// stock-in order states and the inspection states of the other stock-in lists.
    /// </summary>
    public enum StockInOutStatus
    {
        STOCKIN_WAIT_SUBMIT = StockinOrderStatus.STATUS_EDIT,
        STOCKIN_NEED_INSPECT = OrderStatus.INSPECTED,
        STOCKIN_WAIT_CONFIRM_INSPECT = OrderStatus.INSPECTING,
        STOCKIN_FINISHED = StockinOrderStatus.STATUS_COMPLETE,
    }
}
