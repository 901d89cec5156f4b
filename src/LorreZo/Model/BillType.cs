namespace LorreZo.Model
{
    /// <summary>
    /// Document types of the virtual warehouse release dialog, as its callers pass them (the
    /// order_type numbers: 2 transfer, 4 stock count).
    /// </summary>
    public static class BillType
    {
        public const int TransferNotice = 2;
        public const int PDD = 4;
    }
}
