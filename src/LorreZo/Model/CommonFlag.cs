namespace LorreZo.Model
{
    /// <summary>
    /// What a flag menu's "refresh" reloads: REFRESH_ALL (-2) reloads every flag, as the stock-out
    /// list asks after the flag settings close.
    /// </summary>
    public static class CommonFlag
    {
        public const int REFRESH_ALL = -2;
    }
}
