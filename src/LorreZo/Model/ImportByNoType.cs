namespace LorreZo.Model
{
    /// <summary>
    /// What the numbers of an order-detail import are (the import_no_type sent with them), as the
    /// trade query numbers its import buttons: 1 original order numbers, 2 logistics numbers,
    /// 3 order numbers.
    /// </summary>
    public static class ImportByNoType
    {
        public const int SRC_TID = 1;
        public const int LOGISTICS = 2;
        public const int TRADE_NO = 3;
    }
}
