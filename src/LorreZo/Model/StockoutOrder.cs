namespace LorreZo.Model
{
    /// <summary>
    /// The single-item examine detail kinds: the type the examine screen's number panels hand to
    /// its detail dialogs (3 not yet examined, 4 examined) and that they send to the detail query.
    /// </summary>
    public static class StockoutOrder
    {
        public enum OrderType
        {
            UnHandledExamineGoods = 3,
            SingleGoodsExamined = 4,
            SingleGoodsExaminedGoods = 5,
        }
    }

    /// <summary>The goods lists of the single-item examine details (0: the goods of one order).</summary>
    public enum ExamineListDetail
    {
        UnhandledExamineGoodsDetail = 1,
        ExamineGoodsTradeDetail = 2,
    }

    /// <summary>Print modes handed to the batch print (1, as the examine screens print).</summary>
    public static class BatchType
    {
        public const int ONCE_ONE = 1;
    }
}
