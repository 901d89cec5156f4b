namespace LorreZo.Model
{
    /// <summary>
    /// The stock-out states in which the print screen may still get waybills for an order (its
    /// stockout_status labels): 65 to be processed, 51 out of stock, 52 out of stock waiting for
    /// stock-in.
    /// </summary>
    public enum PicklistStatus
    {
        WAITING_PROCESSING = 65,
        SEND_WAITING_LACK = 51,
        SEND_WAITING_UPDATE = 52,
    }
}
