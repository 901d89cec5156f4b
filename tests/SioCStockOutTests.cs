using Xunit;

// Stock out (stock/stock_out), other stock-outs: the other stock-out list with its tabs and batch
// actions, and the other stock-out editor it opens (load, save, submit, and the checks before a save).
public class SioCStockOutTests
{
    const string Order = @"'wms.stockout.OtherQuery.getAdapter': {'stockout_id': 7, 'stockout_no': 'CK7', 'status': 48, 'warehouse_id': 1, 'src_order_id': 0, 'mask': 1, 'goods_count': 3, 'remark': 'r'},
        'wms.stockout.Base.getDetail': [{'rec_id': 71, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 3, 'num2': 3, 'unit_ratio': 1, 'avaliable_num': 10, 'defect': 0, 'base_unit_name': '个'}]";

    [Fact]
    public void OtherStockOutListShowsTabsAndListsTheOrdersASubmitRefused()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.OtherQuery.query': [{'rec_id': 5, 'stockout_no': 'CK5', 'status': 48, 'note_count': 2}, {'rec_id': 6, 'stockout_no': 'CK6', 'status': 50}],
            'wms.stockout.Other.batchSubmit': [{'order_id': 6, 'order_no': 'CK6', 'error': '状态错误'}],
            'wms.stockout.OtherQuery.batchQuery': [{'stockout_id': 5, 'rec_id': 5, 'stockout_no': 'CK5', 'status': 50}, {'stockout_id': 6, 'rec_id': 6, 'stockout_no': 'CK6', 'status': 50}]}}"),
            "open StockOutOtherQueryWindow", "set [qp=stockout_no] CK", "set [qp=status] -2", "click #btn_search",
            "check #stockout_order_list>tr[rec_id=5]", "click #stockout_order_list>tr[rec_id=5]", "click #bottom_tabs>.strip>[panel=stockout_order_log]",
            "click #bottom_tabs>.strip>[panel=note_list]", "dump #note_count", "check #stockout_order_list>tr[rec_id=6]", "click #mnu_stockout_submit", "dump", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // "-2" stands for the to-check and to-distribute states together.
        Assert.Contains("CALL wms.stockout.OtherQuery.query [\"{\\\"stockout_no\\\":\\\"CK\\\",\\\"status\\\":\\\"50,60\\\",\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("CALL wms.stockout.Base.getOrderDetailAdapter [5]", output);
        Assert.Contains("CALL wms.StockLog.getInOutLog [31,5]", output);
        Assert.Contains("CALL setting.CommonNote.queryByOrder [31,5]", output);
        Assert.Contains("span#note_count \"2\"", output);
        Assert.Contains("CONFIRM 确定提交出库单吗? -> yes\nCALL wms.stockout.Other.batchSubmit [\"[5,6]\"]\nCALL wms.stockout.OtherQuery.batchQuery [\"[5,6]\"]", output);
        Assert.Contains("OPEN ErrorListWindow", output);
        Assert.Contains("\"CK6\"", output);
    }

    [Fact]
    public void OtherStockOutEditorLoadsAnOrderAndSubmitsItFromTheList()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.OtherQuery.query': [{'rec_id': 7, 'stockout_no': 'CK7', 'status': 48}],
            'wms.stockout.OtherQuery.get': {'rec_id': 7, 'stockout_no': 'CK7', 'status': 50}, " + Order + "}}"),
            "open StockOutOtherQueryWindow", "check #stockout_order_list>tr[rec_id=7]", "dblclick #stockout_order_list>tr[rec_id=7]",
            "dump #goods_list", "set [field=remark] lend", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockout.OtherQuery.getAdapter [7]\nCALL wms.stockout.Base.getDetail [7]", output);
        Assert.Contains("td[field=spec_no] \"A1\"", output);
        Assert.Contains("CALL wms.stockout.Other.update [\"{\\\"warehouse_id\\\":1,\\\"logistics_id\\\":0,\\\"logistics_no\\\":\\\"\\\",\\\"reason_id\\\":0,\\\"post_fee\\\":\\\"\\\",\\\"remark\\\":\\\"lend\\\",\\\"src_order_id\\\":0,\\\"src_order_type\\\":21,\\\"stockout_id\\\":7,\\\"version_id\\\":0,\\\"flag_id\\\":0,\\\"mask\\\":1}\",\"[]\",\"[]\",1]\nALERT 提交成功\nCLOSE StockOutOtherWindow 1", output);
        // The list row is refreshed after the editor closes with OK.
        Assert.Contains("CALL wms.stockout.OtherQuery.get [7]", output);
    }

    [Fact]
    public void ANewOtherStockOutNeedsAWarehouseAndGoodsBeforeItIsSaved()
    {
        var output = HostRunner.Run(HostRunner.Json("{}"), "open StockOutOtherWindow", "click #btn_save", "set #warehouse_list 1", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择出库仓库", output);
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [1]", output);
        Assert.Contains("ALERT 请选择要出库的单品", output);
        Assert.DoesNotContain("wms.stockout.Other.create", output);
    }
}
