namespace Htmlayout
{
    /// <summary>Style and element attribute names that screens set on elements.</summary>
    public static class Attributes
    {
        public static class Style
        {
            public const string DISPLAY = "display";
            public const string COLOR = "color";
        }

        public const string CHANGED = "changed";
        public const string EDIT = "edit";
    }

    /// <summary>Element selectors that screens look up inside an element.</summary>
    public static class Elements
    {
        public const string EDIT = "input";
        public const string ATTACH = "attach";
        public const string IMPORT = "import";
    }
}

namespace Htmlayout
{
    /// <summary>Parts of a statistics view that a table/chart switch shows or hides.</summary>
    public static class C
    {
        /// <summary>The panel that holds the chart page.</summary>
        public const string Body = "#chart_body";
    }
}
