namespace LorreZo.Model
{
    /// <summary>
    /// Order types of notes and tasks (order_type): a purchase return is 14.
    /// </summary>
    public enum CommonNoteType
    {
        PURCHASE_RETURN = 14,
        OUTER_OUT = 24,
        SOO = OrderTypeConst.OTHER_OUT,
    }

    /// <summary>
    /// Task object types, as the held-responsible editor reads them: 2 is a provider.
    /// </summary>
    public enum CTTargetType
    {
        Provider = 2,
    }
}
