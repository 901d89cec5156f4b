namespace LorreZo.Model
{
    /// <summary>
    /// Where the pre-created purchase order's rows come from (PrePurchaseOrderParams.srcType): 2 the goods
    /// list, 3 the stock-out list (1 is the trade lack gather).
    /// </summary>
    public enum EditSalesPurchasePreCreateSrc
    {
        GOODS_LIST = 2,
        STOCKOUT_LIST = 3,
    }
}
