namespace LorreZo.Model
{
    /// <summary>
    /// Stock-in pre-order states (pre_stockin_status): the editor changes only orders at 20.
    /// </summary>
    public enum StockInPreOrderStatus
    {
        STATUS_NEW = 20,      // 已建单
        STATUS_CHECK = 30,    // 已关联
    }

    /// <summary>
    /// Stock transfer states (stocktransfer_status) that a stock-in may come from.
    /// </summary>
    public enum TransferStatus
    {
        STATUS_CHECK = 40,                    // 已审核
        STATUS_TRANSFER_IN_DELIVERED = 50,    // 调拨中
        STATUS_TRANSFER_IN_FORBIDDEN = 64,    // 入库单推送失败
        STATUS_DONE = 90,                     // 调拨完成
    }

    /// <summary>
    /// Other stock-in order states (stock_other_in_status).
    /// </summary>
    public enum StockOtherInStatus
    {
        STATUS_CHECKED = 20,    // 已审核
        STATUS_DONE = 70,       // 已完成
    }

    /// <summary>
    /// Goods process states (goodsprocess_status) that a production stock-in picks (40, 45, 50, 60).
    /// </summary>
    public enum GoodsProcessStatus
    {
        STATUS_CHECK = 40,        // 待领料
        STATUS_START = 45,        // 已领料
        STATUS_VERIFYING = 50,    // 执行中
        STATUS_DONE = 60,         // 生产结束
    }

    /// <summary>
    /// Goods process picker direction: 1 picks orders for stock-in.
    /// </summary>
    public enum GoodsInOutType
    {
        GOODS_IN_TYPE = 1,
    }
}
