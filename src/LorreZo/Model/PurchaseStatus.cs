namespace LorreZo.Model
{
    /// <summary>
    /// Purchase order states (purchaseorder_status): an audited order is 40.
    /// </summary>
    public enum PurchaseStatus
    {
        STATUS_CHECK = 40,    // 已审核
    }

    /// <summary>
    /// Purchase stock-in states (purchase_stockin_status), as the order screens compare them (0, 1, 5).
    /// </summary>
    public enum StockInStatus
    {
        STATUS_UNDONE = 0,                  // 未入库
        STATUS_PART_DONE = 1,               // 部分入库
        STATUS_EXPRESS_PART_NEED_IN = 5,    // 部分-超量入库
    }

    /// <summary>
    /// Purchase return states (purchasereturn_status), as the return list's menu uses them: 20 may be
    /// submitted or cancelled, 30 checked or sent back to editing, 40 is waiting to go out.
    /// </summary>
    public enum PurchaseReturnStatus
    {
        UNCHECK = 10,       // 已取消
        WAIT_CHECK = 20,    // 编辑中
        CHECKED = 30,       // 待审核
        ALREADY_OUT = 40,   // 已审核
        FINISHED = 60,      // 已完成
    }

    /// <summary>
    /// Purchase return stock-out states (purchasereturn_stockout_status).
    /// </summary>
    public enum PurchaseReturnStockoutStatus
    {
        WAIT_OUT = 0,       // 未出库
        STOCKIN_ING = 1,    // 部分出库
    }
}
