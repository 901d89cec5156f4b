namespace LorreZo.Model
{
    /// <summary>
    /// Settlement order states, as the settlement lists read them (10 编辑中, 20 待审核).
    /// </summary>
    public enum SettleOrderStatus
    {
        SETTLE_ORDER_STATUS_EDIT = 10,        // 编辑中
        SETTLE_ORDER_STATUS_SUBMITED = 20,    // 待审核
    }

    /// <summary>
    /// Other stock-in business order states that a settlement may pick (the stock-in picks 20 and 60 too).
    /// </summary>
    public enum StockOtherInSheetStatus
    {
        STOCKIN_OTHER_CHECK = 20,    // 已审核
        STOCKIN_OTHER_USED = 60,     // 已使用
    }
}

namespace Norderex.wmsdb.wms.outer
{
    /// <summary>
    /// Outer stock settlement states under the names the outer settlement lists use.
    /// </summary>
    public static class SettleStatus
    {
        public const int 编辑中 = (int)LorreZo.Model.SettleOrderStatus.SETTLE_ORDER_STATUS_EDIT;
        public const int 待审核 = (int)LorreZo.Model.SettleOrderStatus.SETTLE_ORDER_STATUS_SUBMITED;
    }
}
