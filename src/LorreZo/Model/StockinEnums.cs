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
