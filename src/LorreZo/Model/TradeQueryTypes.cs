namespace LorreZo.Model
{
    /// <summary>
    /// The kind of numbers an import searches by, as the trade query and logistics sync screens
    /// send import_no_type: 1 original order numbers, 2 logistics numbers, 3 order numbers.
    /// </summary>
    public enum CommonTradeQueryType
    {
        SRC_TID = 1,
        LOGISTICS_NO = 2,
        TRADE_NO = 3,
    }

    /// <summary>The stage of a parcel's route that a logistics warning rule watches.</summary>
    public enum ROUTE_STATUS_TYPE
    {
        PICKUP_OVERTIME = 1,
        TRANSFER = 2,
        SIGN_OVERTIME = 3,
        STAGNATE = 4,
    }

    /// <summary>The trade log's operation kinds that show an extra filter: finance check and service remark.</summary>
    public enum OPERATION_TYPE
    {
        FINANCE_CHECK = 1,
        CS_REMARK = 2,
    }
}
