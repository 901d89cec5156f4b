namespace LorreZo.Model
{
    /// <summary>
    /// Stock-in states as the other stock-in list compares them (20 editing, 30 awaiting check,
    /// 37 inspected, 40 inspecting, 80 completed, the values the process stock-in list compares with).
    /// </summary>
    public static class OrderStatus
    {
        public const int CONFIRMED = StockinOrderStatus.STATUS_EDIT;
        public const int WAIT_CHECK = StockinOrderStatus.STATUS_WAIT_CHECK;
        public const int INSPECTED = 37;
        public const int INSPECTING = 40;
        public const int CHECKED = StockinOrderStatus.STATUS_COMPLETE;
        // The stock-out editors' states: a stock-out order to output (48) and output (50); purchase returns
        // checked (40) and not or partly stocked out (0, 1); transfers at 40, 46 and 50, as the outer stock-out picks them.
        public const int STOCKOUT_TO_OUTPUT = StockoutOrderStatus.STATUS_WAIT_CONFIRM;
        public const int STOCKOUT_OUTPUTED = StockoutOrderStatus.STATUS_WAIT_CHECK;
        public const int PURCHASE_RETURN_GOOD = PurchaseReturnOrderStatus.STATUS_CHECKED;
        public const int PURCHASE_RETURN_STOCKOUT_NO = PurchaseReturnOrderStockoutStatus.STOCKIN_STATUS_NONE;
        public const int PURCHASE_RETURN_STOCKOUT_PART = PurchaseReturnOrderStockoutStatus.STOCKIN_STATUS_PART;
        public const int STOCK_TRANSFER_INITED = 40;
        public const int STOCK_TRANSFER_TO_INPUT = 46;
        public const int STOCK_TRANSFER_INPUTED = 50;
        /// <summary>A move order still open for editing (the one state the move list lets be checked).</summary>
        public const int ACTIVE = 10;
    }

    /// <summary>
    /// The stock-in date setting (stockin_date_type): 0 works from the production date, 1 from the expiry.
    /// </summary>
    public enum DateType
    {
        ProductionDate = 0,
        Expired = 1,
    }

    /// <summary>
    /// A goods' validity_type: 0 counts validity_days as days, any other value as months.
    /// </summary>
    public enum ValidityType
    {
        Days = 0,
    }

    /// <summary>
    /// How a stock-in editor saves (the createMode its OrderCreate gets): 1 saves and submits.
    /// </summary>
    public static class OrderOperator
    {
        public const int CREATE_BY_SUBMIT = 1;
    }

    /// <summary>
    /// The stock-in editors' names: the dialog result, the source order types (pointing at
    /// OrderTypeConst), the date setting's modes (1 works the production date out from the expiry,
    /// 2 the validity days from both), the strong serial type and the weight-managed process mask
    /// (1024, as the stock-out editor compares it).
    /// </summary>
    public static class Enums
    {
        public enum EDialogResult { Confirm = Htmlayout.Window.IDOK }
        public enum EStockInOrderSrcType
        {
            Transfer = OrderTypeConst.WMS_TRANSFER,
            Purchase = OrderTypeConst.PURCHASE,
            JitRefund = OrderTypeConst.SALES_JIT_RETURN,
            OtherIn = OrderTypeConst.OTHER_IN,
            StockOut = OrderTypeConst.WMS_STOCKOUT,
        }
        public enum ExpireProductionDateType { Production = DateType.Expired, Expire = 2 }
        public enum GoodsSnType { Strong = global::LorreZo.Model.GoodsSnType.STRONG }
        public enum StockInOutProcessWmsMask { OPEN_WEIGHT_MANAGE = 1024 }
    }

    /// <summary>
    /// A pack barcode's state as the stock-in editor filters the pack picker (packno_status 0, not in stock).
    /// </summary>
    public enum StockGoodsPackStatus
    {
        Generated = 0,
    }
}
