using Xunit;

// stock/stock_query: the stock list (库存管理) with its bottom tabs and menu actions; stock/stock_batch: the batch
// list (批次管理) and batch editor; stock/stock_expire_query: expiry query (保质期查询); stock/stock_lock: lock orders
// (锁定单据); stock (root): packing details (分装明细); stock/stock_syn_record: logistics numbers (物流单号管理).
public class SoAStockQueryTests
{
    [Fact]
    public void StockListSearchesBindsTabsAndDeletesGoods()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'wms.StockSpec.query': [{'rec_id': 71, 'spec_id': 11, 'spec_no': 'A1', 'flag_id': 0}, {'rec_id': 72, 'spec_id': 12, 'spec_no': 'A2'}],"
            + "'wms.StockSpec.deleteGoods': [{'spec_id': 12, 'goods_name': 'G2', 'error': '有库存'}]}}"),
            "open StockQueryWindow", "set #warehouse_list 3", "click #btn_search",
            "check #stock_spec_list>tr[rec_id=71]", "click #stock_spec_list>tr[rec_id=71]",
            "click #bottom_tabs .strip [panel=stock_spec_log]", "check #stock_spec_list>tr[rec_id=72]", "click #mnu_delspec", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_search\nCALL wms.StockSpec.query [\"{\\\"warehouse_id\\\":\\\"3\\\"}\"]\nCALL setting.WarehousePosition.getZoneList [3]", output);
        Assert.Contains("CALL wms.StockSpec.getPositionStockAdapter [71]", output);
        Assert.Contains("CALL wms.StockSpec.getLogAdapter [71]", output);
        Assert.Contains("CONFIRM 确定要删除货品吗? -> yes\nCALL wms.StockSpec.deleteGoods [\"[71,72]\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void BatchesAreEditedAndANewBatchCountsOneWhenLeftBlank()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.GoodsBatch.query': [{'rec_id': 8, 'batch_no': 'B8', 'spec_no': 'A1'}],"
            + "'wms.GoodsBatch.getBatch': [{'rec_id': 8, 'batch_no': 'B8', 'remark': 'r'}]}}"),
            "open StockBatchQueryWindow", "set [qp=batch_no] B", "click #btn_search", "click #btn_chg",
            "check #stock_goods_batch_list>tr[rec_id=8]", "click #btn_chg", "set [field=remark] r2", "click #btn_save",
            "click #btn_new", "set [field=batch_no] B9", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.GoodsBatch.query [\"{\\\"batch_no\\\":\\\"B\\\"}\"]\n> click #btn_chg\nALERT 请选择修改的批次", output);
        Assert.Contains("CALL wms.GoodsBatch.update [8,\"{\\\"batch_no\\\":\\\"B8\\\",", output);
        Assert.Contains("\\\"remark\\\":\\\"r2\\\",\\\"is_disabled\\\":false}\"]\nCLOSE StockBatchNewWindow 1\nCALL wms.GoodsBatch.getBatch [8]", output);
        Assert.Contains("CALL wms.GoodsBatch.insert [\"{\\\"batch_no\\\":\\\"B9\\\",", output);
        Assert.Contains("\\\"is_disabled\\\":false,\\\"num\\\":1}\"]\nCLOSE StockBatchNewWindow 1", output);
    }

    [Fact]
    public void ExpiryLockPackingAndLogisticsNumberListsQueryAndRecycle()
    {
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
        Assert.Contains("CALL wms.ExpireQuery.detailList [3,11,0,\"2027-01-01\"]", output);
        Assert.Contains("CALL wms.StockLockOrder.query [\"{}\"]", output);
        Assert.Contains("td[field=order_no] \"LK5\"", output);
        Assert.Contains("CALL wms.PerformPacking.query [\"{\\\"spec_no\\\":\\\"A1\\\"}\"]", output);
        Assert.Contains("> click #mnu_li_logistics_recyle\nALERT 请选择要回收的单号", output);
        Assert.Contains("CALL wms.EbillSync.recoverBill [\"[1,2]\"]\nOPEN ErrorListWindow", output);
    }
}
