namespace LorreZo.Model
{
    /// <summary>
    /// The order check's batch operation kinds (sent with sales.TradeCheck.getTradeCount and the
    /// batch operation); no screen compares with the values, so they are numbered in order.
    /// </summary>
    public enum IntelProcessType
    {
        ChangeWarehouse = 1,
        ChangeLogisticsType = 2,
        RemoveGift = 3,
        RefreshWarehouse = 4,
        RefreshLogistics = 5,
        RemoveAndMatchGift = 6,
        ChangeFlag = 7,
        WeightSplit = 8,
        RemoveGiftByRawTrade = 9,
        VolumSplit = 10,
        ChangePrint = 11,
        ClearBad = 12,
        AddGoods = 13,
        ReplaceGoods = 14,
        ChangeCsRemark = 15,
    }

    /// <summary>
    /// The order check's last check-assist operation, kept in the local config
    /// last_check_assist_operator_type; numbered in order.
    /// </summary>
    public enum TradeQuickCheckType
    {
        CheckRule = 0,
        MergeRule = 1,
        SplitRule = 2,
        ReplaceRule = 3,
    }

    /// <summary>
    /// What sales.TradeCheck.quickCheck checks: all orders matching the condition or the checked rows.
    /// </summary>
    public static class ERPDefine
    {
        public const int QUICK_CHECK_BY_CONDITION = 0;
        public const int QUICK_CHECK_BY_CHK_ROW = 1;
        public const int NOTE_TYPE_TRADE = 1;
    }
}
