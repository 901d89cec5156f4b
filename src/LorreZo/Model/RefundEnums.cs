namespace LorreZo.Model
{
    /// <summary>
    /// Refund states as the refund manager's menus compare them: pending check and checked
    /// (waiting for stock-in) are RefundStatus's; the two not-stock-in waits have numbers of their own.
    /// </summary>
    public enum REFUND_STATUS
    {
        CHECK = RefundStatus.STATUS_WAIT_CHECK,
        WAIT_FOR_STOCKIN = RefundStatus.STATUS_AGREE,
        WAIT_FOR_NOT_STOCKIN = 31,
        NOT_APPROVED_NOT_STOCKIN = 32,
        // A trade goods row's refund_status, as the cs assistant compares it: up to partly refunded it can still be changed.
        NO_REFUND = 0,
        SELLER_CONSENT_REFUND = RefundStatus.RS_REFUNDED_PART,
    }

    /// <summary>The kind of a refund amount line (refund_type); goods is 1, as the cash refund screen checks.</summary>
    public enum REFUND_ITEM_TYPE
    {
        GOODS = 1,
        POSTAGE = 2,
        FX_ORDER_PIECEWORK_REBATE = 3,
        CUSTOMER_RETURN_STOCKIN = 4,
    }

    /// <summary>A refund goods line's target_type: a single spec or a suite.</summary>
    public enum REFUND_GOODS_TYPE
    {
        GOODS_SPEC = 1,
        GOODS_SUITE = 2,
    }

    /// <summary>Where a refund came from (from_type), as the refund editor sets and compares it.</summary>
    public enum SALE_FROM_TYPE
    {
        MANUAL_ADD = RefundCreateFrom.FROM_TYPE_MANUAL,
        FX = RefundCreateFrom.FROM_TYPE_FENXIAO,
        SHOP_OPEN_API = 5,
    }

    /// <summary>A refund row's from_type in the refund manager; STALL is the platform (api) exchange source.</summary>
    public enum NEW_TRADE_SOURCE
    {
        STALL = RefundCreateFrom.FROM_TYPE_API,
        FENXIAO = RefundCreateFrom.FROM_TYPE_FENXIAO,
        FENXIAO_CHECK = RefundCreateFrom.FROM_TYPE_GX,
    }

    /// <summary>Warehouse types that settle without the refund editor.</summary>
    public enum WAREHOUSE_TYPE
    {
        QUALITY = 7,
        DEFECT = 8,
    }

    /// <summary>The platform whose buyers use the 1688 client (platform 9, as the supplement trade screen checks).</summary>
    public enum SALES_TRADE_PLATFORM
    {
        YOUYUN = 9,
    }

    /// <summary>Task states: pending handling is the service case's in-progress state (10).</summary>
    public enum OA_TASK_STATUS
    {
        PENDING_HANDLE = 10,
        PENDING_APPROVE = 20,
    }

    /// <summary>A task's object type.</summary>
    public enum TASK_OBJECT_TYPE
    {
        CUSTOMER = 1,
        WARE_LOGISTICS = 2,
        BUYER_ID = 3,
    }

    /// <summary>An order's freeze reason; none is 0.</summary>
    public enum FREEZE_REASON
    {
        NONE = 0,
    }

    /// <summary>The kind of numbers a batch search imports (import_no_type), numbered as the logistics sync import does.</summary>
    public enum ImportNoType
    {
        source_no = 1,
        repair_no = 3,
    }
}
