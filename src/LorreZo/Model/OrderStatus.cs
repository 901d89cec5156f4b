namespace LorreZo.Model
{
    /// <summary>
    /// Order states the stock-out editors compare with and hand to their pickers: a stock-out
    /// order to output (48) and output (50); purchase returns checked (40) and not or partly
    /// stocked out (0, 1); transfers at 40, 46 and 50, as the outer stock-out picks them.
    /// </summary>
    public enum OrderStatus
    {
        STOCKOUT_TO_OUTPUT = StockoutOrderStatus.STATUS_WAIT_CONFIRM,
        STOCKOUT_OUTPUTED = StockoutOrderStatus.STATUS_WAIT_CHECK,
        PURCHASE_RETURN_GOOD = PurchaseReturnOrderStatus.STATUS_CHECKED,
        PURCHASE_RETURN_STOCKOUT_NO = PurchaseReturnOrderStockoutStatus.STOCKIN_STATUS_NONE,
        PURCHASE_RETURN_STOCKOUT_PART = PurchaseReturnOrderStockoutStatus.STOCKIN_STATUS_PART,
        STOCK_TRANSFER_INITED = 40,
        STOCK_TRANSFER_TO_INPUT = 46,
        STOCK_TRANSFER_INPUTED = 50,
    }
}
