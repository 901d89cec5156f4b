namespace LorreZo.Model
{
    /// <summary>
    /// What the refund stock-in's scan box searches by (its #search_type values: 1 logistics no, 2 mobile,
    /// 3 nick, 4 goods barcode, 5 raw order no, 6 serial no). Goods added by hand move it to the goods search.
    /// </summary>
    public enum SCAN_SEARCH_TYPE
    {
        FUZZY_SEARCH = 4,
    }
}
