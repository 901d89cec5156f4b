namespace LorreZo.Service
{
    /// <summary>
    /// Push message types passed to PushMessage.Advise.
    /// </summary>
    public enum PushService
    {
        EXPORT_TASK = 23,
        BATCH_OPERATE_TASK = 38,
    }

    /// <summary>
    /// The status field of an EXPORT_TASK push: 2 when a task starts, 3 while it runs; any other
    /// value ends it.
    /// </summary>
    public enum ASYNC_STATUS
    {
        AS_START = 2,
        AS_EXEC = 3,
    }
}
