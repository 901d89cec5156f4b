namespace LorreZo.Model
{
    /// <summary>
    /// The category of an operation log that a log query filters by: 27 the distribution logistics
    /// fees (as the fee screens send it), 22 the logistics fee details.
    /// </summary>
    public enum VisitLogType
    {
        LOGISTICS_FEE_DETAIL = 22,
        DISTRIBUTION_LOGISTICS_FEE = 27,
    }
}
