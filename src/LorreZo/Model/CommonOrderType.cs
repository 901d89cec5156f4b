namespace LorreZo.Model
{
    /// <summary>
    /// Order kinds that the manual download screen downloads (1 trade, 2 after-sales exchange,
    /// 3 after-sales refund, 4 consignment), numbered as its method table's rows.
    /// </summary>
    public static class CommonOrderType
    {
        public const int RAW_TRADE = 1;
        public const int EXCHANGE = 2;
        public const int REFUND = 3;
        public const int CONSIGN = 4;
    }
}
