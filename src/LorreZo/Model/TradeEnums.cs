namespace LorreZo.Model
{
    /// <summary>
    /// Where a manual trade comes from (the trade's trade_from): created by hand, copied from an
    /// order or a reissue of one; the copy and reissue commands open the manual trade screen with
    /// these types.
    /// </summary>
    public enum TradeFromType
    {
        CreateOrder = 2,
        CopyOrder = 4,
        ReissueOrder = 6,
    }

    /// <summary>Trade types that the manual trade screen starts with.</summary>
    public enum TradeType
    {
        TRADE = 1,
    }

    /// <summary>Shop platforms that the manual trade screen treats apart.</summary>
    public enum TradeShopPlatform
    {
        PlatformSoftWare = 0,
        PlatformPddLittleSamll = 39,
    }

    /// <summary>A trade's invoice type; 0 is no invoice.</summary>
    public enum TradeInvoiceType
    {
        INVOICE_TYPE_NONE = 0,
    }

    /// <summary>
    /// Price types of the manual and cash sale screens, as indexes of their price columns
    /// (retail, wholesale, member, market, 4 the lowest price, 5 the customer's last price,
    /// 6 and 7 the custom prices).
    /// </summary>
    public enum TradePriceType
    {
        LAST_BUY_PRICE_TYPE = 4,
        OMS_WHOLESALE_TYPE = 4,
        USER_BIND = 5,
        OMS_COST_TYPE = 6,
        OMS_CORPORATE_CUSTOM_TYPE = 7,
    }

    /// <summary>A trade's is_sealed; any value but 0 keeps it from being split.</summary>
    public enum TradeNoteLockType
    {
        LOCK = 1,
    }

    /// <summary>An order line's gift_type; 0 is no gift.</summary>
    public enum TradeGiftType
    {
        NOT_GIFT = 0,
    }

    /// <summary>Pre-trade types: 0 cash sales, 1 sales orders.</summary>
    public enum PreTradeType
    {
        PRETRADEORDERING = 1,
    }

    /// <summary>A customer's is_disabled.</summary>
    public static class CustomerIsDisableState
    {
        public const int Disabled = 1;
    }

    /// <summary>Trade states as the cs assistant compares them, pointed at the sales trade states.</summary>
    public enum TRADE_STATUS
    {
        OFFLINE_REFUND = SalesTradeStatus.STATUS_OFFLINE_REFUND,
        PAID_FORBID_CHECK = SalesTradeStatus.STATUS_PREV_PREORDER,
        READY_TO_PICK_GOODS = SalesTradeStatus.STATUS_PREV_CHECK,
        OUTSOURCE_PRE_HANDLE = SalesTradeStatus.STATUS_PREV_OUTER_WMS,
        ASSIGNED_SKU_FINISH = SalesTradeStatus.STATUS_PREORDER_EXCHANGE,
        READY_FOR_START = SalesTradeStatus.STATUS_PREORDER_HANDLING,
        WAIT_LIST_ASSIGN_SKU = SalesTradeStatus.STATUS_PREORDER_QUEUE,
        READY_FOR_CHECK = SalesTradeStatus.STATUS_WAIT_CHECK,
        WAIT_SELLER_COMPLETE = SalesTradeStatus.STATUS_CONSIGNED,
        CONSIGNED = SalesTradeStatus.STATUS_CONSIGNED,
    }

    /// <summary>Trade types the cs assistant treats apart.</summary>
    public enum TRADE_TYPE
    {
        CASH = SalesTradeType.TYPE_CASH,
    }

    /// <summary>The order a task belongs to (orderType).</summary>
    public enum TASK_ORDER_TYPE
    {
        TRADE = 1,
        OA_TASK = 2,
    }

    /// <summary>Order kinds of notes (setting.CommonNote.queryByOrder): a sales order is 1, as the stock sales query sends.</summary>
    public enum OrderProcess
    {
        SALE_ORDER = 1,
    }

    /// <summary>Which tasks of a trade oa.Task.getBySales lists.</summary>
    public enum OrdersProcessType
    {
        ALL = 0,
    }

    /// <summary>Where a manual operation comes from.</summary>
    public enum OPER_MENUAL_TYPE
    {
        FROM_SALES_CS_ASSIST_TODO_QIANNIU = 1,
    }

    /// <summary>Refund order types.</summary>
    public enum REFUND_ORDER_TYPE
    {
        SALES_RETURN = 2,
    }

    /// <summary>A logistics company's trace type; a missing one counts as phone trace (3), as the stock sales query reads it.</summary>
    public enum LOGISTICS_TRACE_TYPE
    {
        PHONE_TRACE = 3,
    }

    /// <summary>The logistics tracker's mode; any trace type but phone trace switches it to 1.</summary>
    public enum LOGISTICS_FAST_MODE
    {
        ARRIVE = 1,
    }
}
