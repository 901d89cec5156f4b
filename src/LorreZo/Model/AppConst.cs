using Htmlayout;

namespace LorreZo.Model
{
    /// <summary>
    /// Result code and flag values that the setting dialogs hand on (a dialog's OK result; the
    /// 1/0 flags that the server takes for true/false).
    /// </summary>
    public static class AppConst
    {
        public const int RetOk = Window.IDOK;
        public const int TRUE = 1;
        public const int FALSE = 0;
    }

    /// <summary>
    /// The caption that message boxes carry (as Window.Alert/Confirm default to).
    /// </summary>
    public static class CommonUtils
    {
        public const string DefaultCaption = TaskUnit.Util.TaskUtil.zalnozaPcName;
    }
}
