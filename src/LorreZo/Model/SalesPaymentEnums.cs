namespace LorreZo.Model
{
    /// <summary>
    /// A sales payment slip's kind as the payment editor takes it (PayType): 1 receives, 2 refunds
    /// (the payment list checks is_refund against PayType - 1).
    /// </summary>
    public enum ReceivePayType
    {
        RECEIVE = 1,
        REFUND = 2,
    }

    /// <summary>
    /// The state of a trade's payment slips that finance check asks for: 30, the slips still to be
    /// paid (the payment editor shows its pay button only in that state).
    /// </summary>
    public enum SalesPaymentFlag
    {
        INITED = 30,
    }
}
