namespace TaskUnit.Util
{
    /// <summary>
    /// Client-wide names shared by the task code.
    /// </summary>
    public static class TaskUtil
    {
        /// <summary>
        /// The PC client's name, the caption of its message boxes (as in Window.Alert/Confirm).
        /// </summary>
        public const string zalnozaPcName = "云帆ERP旗舰版";
    }
}
