namespace LorreZo.Model
{
    /// <summary>
    /// Order types a recorded video is filed under (1, a refund stock-in, as the refund stock-in's own
    /// setting.Video.insertVideo call sends it).
    /// </summary>
    public enum VIDEO_ORDER_TYPE
    {
        ORDER_TYPE_REFUND_IN = 1,
    }
}
