namespace LorreZo.Model
{
    /// <summary>JIT stock-out order states, by the numbers the other stock-out lists compare with.</summary>
    public enum STOCKOUT_ORDER_STATE
    {
        CONFIRMED = StockoutOrderStatus.STATUS_WAIT_CONFIRM,
        PROCESSED = StockoutOrderStatus.STATUS_WAIT_CHECK,
        GENERATING_ORDER = StockoutOrderStatus.STATUS_WAIT_SEND_WMS,
        PROCESSING = StockoutOrderStatus.STATUS_SEND_WMS_FAILURE,
        PART_FINISH_NOT_DEAL = 55,
        PART_PQC = StockoutOrderStatus.STATUS_PICKING,
    }

    /// <summary>The states the stock-out query's "-2" status stands for: to check and to distribute.</summary>
    public enum STOCKOUT_ORDER_STATUS
    {
        WMS_CHECK = StockoutOrderStatus.STATUS_WAIT_CHECK,
        WMS_DISTRIBUT = StockoutOrderStatus.STATUS_WAIT_ALLOCATE,
    }

    /// <summary>The actual-weight rule modes (setting stock_actual_weight_manage_rules); weighing and filling without weighing lock a row's actual weight, OPEN_ALLOW_ENTER lets it be entered.</summary>
    public enum StockActualWeightManageRuleModes
    {
        WEIGH_WEIGHT = 0,
        OPEN_ALLOW_ENTER = 1,
        NOT_WEIGH_ALL_FILL_WEIGHT = 2,
    }

    /// <summary>
    /// Transfer modes whose stock-out checks the position stock (the position transfers of
    /// the stocktransfer_mode labels: 货位调拨, 货位调拨(出+入), 货位调拨(仅出库)).
    /// </summary>
    public enum StockoutMode
    {
        TRANSFER = 1,
        EXPORT = 6,
        PREPARE_TURNOVER = 9,
    }

    /// <summary>The weigh bit of a spec's wms_process_mask (1024, as the stock-out editor compares it).</summary>
    public enum GoodsProcessMaskBit
    {
        BIT_WEIGH = 1024,
    }

    public enum GoodsSpecMask
    {
        TYPE_IS_QUA_AUTOLOSS = GoodsProcessMaskBit.BIT_WEIGH,
    }

    /// <summary>The stock-out log type that print logs are filed under (31).</summary>
    public static class LogType
    {
        public const int STOCK_STOCKOUT = 31;
    }

    public enum LogCategory
    {
        STOCKOUT = LogType.STOCK_STOCKOUT,
    }

    /// <summary>Stock-out source order types (src_order_type), as the stock-out editors set them.</summary>
    public enum OrderCategory
    {
        STOCKOUT_TRANSFER = 2,
        STOCKOUT_PROCESS = 5,
        STOCKOUT_PURCHASE_REFUND = 14,
        STOCKOUT_OTHER = 21,
    }

    public enum StockoutType
    {
        STOCKOUT_TYPE_OTHER = OrderCategory.STOCKOUT_OTHER,
    }

    public enum STOCK_OUT_ORDER_TYPE
    {
        JIT_JIT = 9,
    }

    public enum STOCK_ORDER_TYPE
    {
        STOCK_OUT = 31,
    }

    public enum NOTE_ORDER_TYPE
    {
        STOCK_OUT = 31,
    }

    /// <summary>Other-out orders a stock-out can be made from: to stock out (50) and partly stocked out (60);
    /// before that an order is unchecked (20), checked (30) or stopped waiting (40).</summary>
    public enum OtherOutStatus
    {
        UNCHECK = 20,
        CHECKED = 30,
        STOPWAIT = 40,
        OTHER_OUT_STATUS_CREATED = 50,
        OTHER_OUT_STATUS_CONFIRMED = 60,
    }

    /// <summary>The adjustment processing order type (numbered after the types the process views name).</summary>
    public enum ProcessType
    {
        GOODSPROCESS_ADJUST = 3,
    }
}
