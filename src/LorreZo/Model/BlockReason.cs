namespace LorreZo.Model
{
    /// <summary>A stock-out order's block reason; 0 means the order is not blocked.</summary>
    public enum BlockReason
    {
        NONE = 0,
    }
}
