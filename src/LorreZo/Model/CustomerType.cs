namespace LorreZo.Model
{
    /// <summary>
    /// Customer types (customer_type): offline wholesale is 2, the type that the property filters of
    /// the customer search need.
    /// </summary>
    public static class CustomerType
    {
        public const int OFF_INFOMATION = 2;
    }

    /// <summary>
    /// The crm_archive_accurate_search setting: 1 searches customers accurately, 2 (the default) does not.
    /// </summary>
    public enum CrmArchiveAccurateSearch
    {
        on = 1,
        off = 2,
    }
}
