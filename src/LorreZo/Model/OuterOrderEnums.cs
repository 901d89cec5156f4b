namespace LorreZo.Model
{
    /// <summary>
    /// States of an outer-warehouse stock-in adjustment: the editor keeps an order editable up to
    /// 20 and read-only above it.
    /// </summary>
    public enum OUTERIN_STATUS
    {
        CONFIRMED = 20,
        EXAMINE_PASS = 30,
    }

    /// <summary>
    /// States of an outer-warehouse stock-out adjustment, numbered as OUTERIN_STATUS.
    /// </summary>
    public enum COMMON_ORDER_STATUS
    {
        SUBMITED = 20,
        CHECKED = 30,
    }

    /// <summary>
    /// Order types that notes are filed under, numbered as src_order_type: 23 is a stock-in adjustment.
    /// </summary>
    public enum WMS_RELATE_TYPE
    {
        OUTSTOCK_ORDER = 23,
    }
}
