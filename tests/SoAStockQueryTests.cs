/*
 * Each test opens one stock window with canned replies, drives its search, selection and menu
 * actions, and asserts the service calls and alerts in order. The stock list tests cover the
 * query, the loads that row clicks and tab switches trigger, deletion, batch moves to a picked
 * position, and the backlog settings. The rest cover batch editing, the expiry, lock, packing and
 * logistics-number lists, and the detail query's input checks.
 */
using Xunit;

// stock/stock_query: the stock list (库存管理) with its bottom tabs and menu actions; stock/stock_batch: the batch
// list (批次管理) and batch editor; stock/stock_expire_query: expiry query (保质期查询); stock/stock_lock: lock orders
// (锁定单据); stock (root): packing details (分装明细); stock/stock_syn_record: logistics numbers (物流单号管理).
public class SoAStockQueryTests
{
    [Fact]
    public void StockListSearchesBindsTabsAndDeletesGoods()
    {
        // Stock rows 71 and 72, and a delete reply that reports a failure for spec 12.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'wms.StockSpec.query': [{'rec_id': 71, 'spec_id': 11, 'spec_no': 'A1', 'flag_id': 0}, {'rec_id': 72, 'spec_id': 12, 'spec_no': 'A2'}],"
            + "'wms.StockSpec.deleteGoods': [{'spec_id': 12, 'goods_name': 'G2', 'error': '有库存'}]}}"),
            "open StockQueryWindow", "set #warehouse_list 3", "click #btn_search",
            "check #stock_spec_list>tr[rec_id=71]", "click #stock_spec_list>tr[rec_id=71]",
            "click #bottom_tabs .strip [panel=stock_spec_log]", "check #stock_spec_list>tr[rec_id=72]", "click #mnu_delspec", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouse id goes out as the string "3", and the zone list for that warehouse
        // follows the query.
        Assert.Contains("> click #btn_search\nCALL wms.StockSpec.query [\"{\\\"warehouse_id\\\":\\\"3\\\"}\"]\nCALL setting.WarehousePosition.getZoneList [3]", output);
        // Clicking row 71 loads its position stock; switching to the log tab loads its log.
        Assert.Contains("CALL wms.StockSpec.getPositionStockAdapter [71]", output);
        Assert.Contains("CALL wms.StockSpec.getLogAdapter [71]", output);
        // Delete takes both checked rows after a confirmation, and the failure reply opens the
        // error list.
        Assert.Contains("CONFIRM 确定要删除货品吗? -> yes\nCALL wms.StockSpec.deleteGoods [\"[71,72]\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void BatchesAreEditedAndANewBatchCountsOneWhenLeftBlank()
    {
        // Batch 8 is edited after a failed attempt with nothing checked, and then a new batch B9
        // is inserted.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.GoodsBatch.query': [{'rec_id': 8, 'batch_no': 'B8', 'spec_no': 'A1'}],"
            + "'wms.GoodsBatch.getBatch': [{'rec_id': 8, 'batch_no': 'B8', 'remark': 'r'}]}}"),
            "open StockBatchQueryWindow", "set [qp=batch_no] B", "click #btn_search", "click #btn_chg",
            "check #stock_goods_batch_list>tr[rec_id=8]", "click #btn_chg", "set [field=remark] r2", "click #btn_save",
            "click #btn_new", "set [field=batch_no] B9", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.GoodsBatch.query [\"{\\\"batch_no\\\":\\\"B\\\"}\"]\n> click #btn_chg\nALERT 请选择修改的批次", output);
        Assert.Contains("CALL wms.GoodsBatch.update [8,\"{\\\"batch_no\\\":\\\"B8\\\",", output);
        // Update sends is_disabled false, closes the editor with result 1 and reloads the batch by
        // its id.
        Assert.Contains("\\\"remark\\\":\\\"r2\\\",\\\"is_disabled\\\":false}\"]\nCLOSE StockBatchNewWindow 1\nCALL wms.GoodsBatch.getBatch [8]", output);
        Assert.Contains("CALL wms.GoodsBatch.insert [\"{\\\"batch_no\\\":\\\"B9\\\",", output);
        // A new batch with num left blank is sent with num 1.
        Assert.Contains("\\\"is_disabled\\\":false,\\\"num\\\":1}\"]\nCLOSE StockBatchNewWindow 1", output);
    }

    [Fact]
    public void ExpiryLockPackingAndLogisticsNumberListsQueryAndRecycle()
    {
        // Replies for the expiry, lock, packing and logistics-number lists; recycling returns a
        // failure for L2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.ExpireQuery.query': [{'rec_id': 1, 'spec_id': 11, 'warehouse_id': 3, 'defect': 0, 'expire_date': '2027-01-01'}],"
            + "'wms.StockLockOrder.query': [{'rec_id': 5, 'order_no': 'LK5'}], 'wms.PerformPacking.query': [{'rec_id': 1, 'spec_no': 'A1'}],"
            + "'wms.EbillSync.query': [{'rec_id': 1, 'logistics_no': 'L1'}, {'rec_id': 2, 'logistics_no': 'L2'}],"
            + "'wms.EbillSync.recoverBill': [{'order_id': 2, 'order_no': 'L2', 'error': '已使用'}]}}"),
            "open StockExpireQueryWindow", "set #date_from 30", "click #btn_search", "check #stock_expire_list>tr[rec_id=1]",
            "click #stock_expire_list>tr[rec_id=1]", "open LockOrderManageWindow", "dump #po_list",
            "open PerformPackingDetailWindows", "set [qp=spec_no] A1", "click #btn_search",
            "open StockLogisticsNoMgrWindow", "click #mnu_li_logistics_recyle", "check #logistics_no_list>tr[rec_id=1]",
            "check #logistics_no_list>tr[rec_id=2]", "click #mnu_li_logistics_recyle", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.ExpireQuery.query [\"{\\\"date_from\\\":\\\"30\\\"}\"]", output);
        // Clicking an expiry row asks for its detail by the row's warehouse, spec, defect and
        // expiry date.
        Assert.Contains("CALL wms.ExpireQuery.detailList [3,11,0,\"2027-01-01\"]", output);
        // The lock order list queries with an empty filter as it opens.
        Assert.Contains("CALL wms.StockLockOrder.query [\"{}\"]", output);
        Assert.Contains("td[field=order_no] \"LK5\"", output);
        Assert.Contains("CALL wms.PerformPacking.query [\"{\\\"spec_no\\\":\\\"A1\\\"}\"]", output);
        // Recycle with nothing checked only alerts; with both rows checked, recoverBill takes both
        // ids and its failure opens the error list.
        Assert.Contains("> click #mnu_li_logistics_recyle\nALERT 请选择要回收的单号", output);
        Assert.Contains("CALL wms.EbillSync.recoverBill [\"[1,2]\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void BatchMovePicksAPositionAndCreatesTheMoveOrder()
    {
        // The first move attempt has a row checked but no warehouse. After warehouse 3 is set,
        // rows 71 and 72 are moved to position 41 in zone 9.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'wms.StockSpec.query': [{'rec_id': 71, 'spec_id': 11}, {'rec_id': 72, 'spec_id': 12}],"
            + "'setting.WarehousePosition.getZoneList': [{'zone_id': 9, 'name': 'A区'}], 'setting.WarehousePosition.queryBySpec': [{'rec_id': 41, 'position_no': 'A-01'}],"
            + "'setting.WarehousePosition.getZone': {'json_value': '{`type`:2}'}, 'wms.MoveOrder.batchMoveCreate': {'json_value': '66'}}}"),
            "open StockQueryWindow", "check #stock_spec_list>tr[rec_id=71]", "click #mnu_stock_batch_move", "set #warehouse_list 3",
            "check #stock_spec_list>tr[rec_id=71]", "check #stock_spec_list>tr[rec_id=72]", "click #mnu_stock_batch_move",
            "check #position_list>tr[rec_id=41]", "dblclick #position_list>tr[rec_id=41]", "quit");
        Assert.Contains("> click #mnu_stock_batch_move\nALERT 请选择仓库", output);
        // The position picker loads the zones for warehouse 3 with -1 as the second argument.
        Assert.Contains("OPEN PositionSelectWindow modal\nCALL setting.WarehousePosition.getZoneList [3,-1]", output);
        Assert.Contains("CALL setting.WarehousePosition.queryBySpec [\"{\\\"zone_id\\\":\\\"9\\\",\\\"have_stock\\\":\\\"0\\\",\\\"warehouse_id\\\":3,", output);
        // Double-clicking position 41 reads its zone, closes the picker with 1, and creates one
        // move order for warehouse 3 with both rows and position 41.
        Assert.Contains("CALL setting.WarehousePosition.getZone [9]\nCLOSE PositionSelectWindow 1\nCALL wms.MoveOrder.batchMoveCreate [3,\"[71,72]\",41,0]", output);
        Assert.Contains("OPEN StockMoveWindow modal", output);
        // The json_value 66 from the create reply becomes the id of the move order that is loaded.
        Assert.Contains("CALL wms.MoveOrder.get [66]", output);
        Assert.DoesNotContain("ERROR", output);
    }

    [Fact]
    public void BacklogSettingWritesOnlyChangedThresholdsBeforeARefresh()
    {
        // Stored thresholds. The script changes sales use days to 45 and answers no to the first
        // refresh, then sets leave day to its stored 90 and refreshes again.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`stock_inventory_backlog_sales_avg_days`:`7`,"
            + "`stock_inventory_backlog_sales_use_days`:`30`,`stock_inventory_backlog_refund_avg_days`:`7`,`stock_inventory_backlog_refund_use_days`:`30`,"
            + "`stock_inventory_backlog_refund_threshold`:`10`,`stock_inventory_backlog_leave_day`:`90`}'}}}"),
            "open StockGoodsQueryWindow", "click #kcjy_config", "set [key=stock_inventory_backlog_sales_use_days] 45", "dump #span_sales_days",
            "answer no", "click #btn_refresh", "set [key=stock_inventory_backlog_leave_day] 90", "click #btn_refresh", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#span_sales_days = 45", output);
        Assert.Contains("CONFIRM 有配置修改未保存，保存后刷新？ -> no\n> set", output);
        // Only the changed key is written, as 45 under "system"; leave day, set to its stored 90,
        // is not written, and the refresh call follows the write.
        Assert.Contains("CONFIRM 有配置修改未保存，保存后刷新？ -> yes\nCALL setting.SysSetting.set [\"stock_inventory_backlog_sales_use_days\",45,\"system\"]\n"
            + "CALL statistic.OperatorAnalyze.refInventoryBacklogAndSellOutNumLock []", output);
    }

    [Fact]
    public void DetailQueryRefusesAReversedCustomRangeAndADeleteWithoutWarehouse()
    {
        // Stock number type 6 takes a from-to range: 10 to 5 is refused, and 10 to 20 is queried.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}}}"),
            "open StockDetailQueryWindow", "set #stock_num_type 6", "set #low_num 10", "set #low_num_to 5", "click #btn_search",
            "set #low_num_to 20", "click #btn_search", "click #btn_del", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_search\nALERT 库存数量非法输入\n", output);
        Assert.Contains("CALL wms.StockSpec.detailQuery [\"{\\\"stock_num_type\\\":\\\"6\\\",", output);
        Assert.Contains("\\\"low_num\\\":\\\"10\\\",\\\"low_num_to\\\":\\\"20\\\"}\"]", output);
        // Delete needs a warehouse, and none was picked.
        Assert.Contains("> click #btn_del\nALERT 仓库不能为空，请选择！", output);
    }
}
