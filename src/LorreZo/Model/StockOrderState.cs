namespace LorreZo.Model
{
    /// <summary>
    /// Stock order states that the settlement screens select by: a defect change order confirmed and
    /// waiting for settlement is 45 (stock_defectchange_status).
    /// </summary>
    public enum StockOrderState
    {
        STOCK_DEFECT_CHANGE_CONFIRMED = 45,
    }

    /// <summary>
    /// How a settlement is saved: saved only (0), or saved and submitted (1), as the other
    /// settlement screens pass it.
    /// </summary>
    public enum StockOrderSaveType
    {
        SAVE = 0,
        SAVE_SUBMIT = 1,
    }
}
