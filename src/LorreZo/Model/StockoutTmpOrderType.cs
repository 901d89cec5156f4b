namespace LorreZo.Model
{
    /// <summary>
    /// The order type of a zone out-sequence: after 0 (other orders) and 1 (sales orders), which the
    /// warehouse editor sends, comes the identical-goods picking that the zone re-allocation sends.
    /// </summary>
    public enum StockoutTmpOrderType
    {
        IDENTICAL_PICKING = 2
    }
}
