namespace LorreZo.Model
{
    /// <summary>
    /// Order types a recorded video is filed under, as the packer registration sends them (2, a
    /// stock-out order, the number the older packer registration screen sends).
    /// </summary>
    public enum VideoOrderType
    {
        Stockout = 2,
    }
}
