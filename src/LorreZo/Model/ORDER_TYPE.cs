namespace LorreZo.Model
{
    /// <summary>The order type a stock-out order's notes and tasks are filed under (31, as its note list queries).</summary>
    public enum ORDER_TYPE
    {
        STOCK_OUT = 31,
    }
}
