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
}
