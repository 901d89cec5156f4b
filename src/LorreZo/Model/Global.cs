namespace LorreZo.Model
{
    /// <summary>
    /// The caption of the program's message boxes, for screens that name no title of their own.
    /// </summary>
    public static class Global
    {
        public const string Title = "云枢ERP旗舰版";
    }
}
