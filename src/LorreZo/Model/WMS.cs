namespace LorreZo.Model
{
    /// <summary>
    /// Stock-out order states as the other and transfer stock-out lists compare them (the numbers
    /// of StockoutOrderStatus that the other stock-out lists compare with), and the log and note
    /// types the stock-out lists send (31, as the purchase-return stock-out list sends).
    /// </summary>
    public static class WMS
    {
        public enum NO
        {
            NotSubmitted = StockoutOrderStatus.STATUS_WAIT_CONFIRM,
            NewWMS = StockoutOrderStatus.STATUS_WAIT_CHECK,
            Blocked = StockoutOrderStatus.STATUS_WAIT_SEND_WMS,
            Checked = StockoutOrderStatus.STATUS_SEND_WMS_FAILURE,
            Submitted = StockoutOrderStatus.STATUS_PICKING,
        }

        public enum STOCK
        {
            Other = 31,
        }

        public enum NoteType
        {
            StockOut = 31,
        }
    }
}
