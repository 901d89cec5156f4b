namespace LorreZo.Model
{
    /// <summary>
    /// Column and attribute names that the custom attribute screens read from rows and set on
    /// their rows and elements.
    /// </summary>
    public static class Fields
    {
        public const string REC_ID = "rec_id";
        public const string ATTR_KEY = "attr_key";
        public const string ATTR_NAME = "attr_name";
        public const string ATTR_VALUE = "attr_value";
        public const string IS_DISABLED = "is_disabled";
        public const string PRIORITY = "priority";
        public const string CHANGED = "changed";
        public const string ORDER_NO = "order_no";
        public const string IMPORT_NO_TYPE = "import_no_type";
        public const string DEFVAL = "defval";
    }
}
