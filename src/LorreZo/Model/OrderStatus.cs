namespace LorreZo.Model
{
    /// <summary>
    /// Order states the editors compare with: a move order still open for editing is 10, the one
    /// state in which the move query enables check and cancel.
    /// </summary>
    public enum OrderStatus
    {
        ACTIVE = 10,
    }
}
