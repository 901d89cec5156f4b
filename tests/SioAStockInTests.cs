/*
 * Drives the stock-in windows through HostRunner.Run, which takes reply data and a script of UI
 * commands and returns one transcript string that each test searches. Data is shared by most
 * tests: its 'login' block gives user 7 and its 'calls' block holds replies keyed by service
 * method, so the ids and filters a window sends can be traced back to these rows. The transcript
 * echoes each command after "> " and records calls, answered confirms, alerts, opened and closed
 * windows and dumps. Every test first asserts that no line starts with ERROR.
 */
using Xunit;

// Stock-in manager and its dialogs (stock/stock_in): the summary manager (search, batch check by kind),
// the history list (unfile), the stock-in view, the quality inspection, the correction editor, the
// stock-in picker, and the detail queries and exports.
public class SioAStockInTests
{
    /// <summary>
    /// Rows 1, 2 and 3 of getStockinAllDetail are an other, a purchase and a stocktaking stock-in,
    /// the three kinds the batch check test sorts. Row 1's note_count of 2 is what its note counter
    /// must show, and row 62 has nothing left to inspect.
    /// </summary>
    const string Data = @"{'login': {'uid': 7, 'username': 'amy'}, 'calls': {
        'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.Employee.allPerson': [{'id': 7, 'name': 'amy'}],
        'wms.stockin.Base.getStockinAllDetail': [{'rec_id': 1, 'stockin_no': 'RK1', 'src_order_type': '其它入库', 'status': 30, 'note_count': 2},
            {'rec_id': 2, 'stockin_no': 'RK2', 'src_order_type': '采购入库', 'status': 30}, {'rec_id': 3, 'stockin_no': 'RK3', 'src_order_type': '盘点入库', 'status': 30}],
        'wms.stockin.Base.queryAllSome': [{'rec_id': 1, 'stockin_id': 1, 'stockin_no': 'RK1', 'src_order_type': '其它入库', 'status': 80}],
        'wms.stockin.HisStockin.query': [{'rec_id': 4, 'stockin_no': 'RK4', 'src_order_id': 9, 'src_order_type': 12}],
        'wms.stockin.Base.queryOne': {'stockin_no': 'RK5', 'warehouse_name': '主仓', 'goods_count': 3},
        'wms.stockin.Base.getDetailNeedInspect': [{'rec_id': 61, 'spec_id': 7, 'sn_type': 0, 'spec_no': 'A1', 'need_inspect_num': 3},
            {'rec_id': 62, 'spec_id': 8, 'sn_type': 0, 'spec_no': 'B1', 'need_inspect_num': 0}],
        'setting.SysSetting.getBatch': {'json_value': '{}'},
        'wms.stockin.Base.queryStockInDetail': [{'rec_id': 71, 'spec_no': 'A1', 'num': 2, 'validity_type': 0, 'validity_days': 30, 'production_date': '2026-01-01', 'expire_date': '2026-01-31'}],
        'wms.stockin.Base.query': [{'rec_id': 81, 'stockin_no': 'RK81', 'warehouse_id': 2, 'warehouse_name': '主仓', 'src_order_type': 10}]}}";

    [Fact]
    public void ManagerChecksTheSelectedStockInsByKindAndRefusesKindsWithoutACheck()
    {
        // There are three check clicks. The first has nothing selected. The second has only row 3,
        // whose kind has no check call. The third has rows 1 to 3 together: it sends rows 1 and 2
        // each to its own kind's call, with 0 after the ids, and then reloads all three rows.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockInAllWindow", "set [qp=status] -2", "click #btn_search", "click #btn_check",
            "check #stockin_order_list>tr[rec_id=3]", "click #btn_check", "check #stockin_order_list>tr[rec_id=1]", "check #stockin_order_list>tr[rec_id=2]",
            "click #btn_check", "click #stockin_order_list>tr[rec_id=1]", "dump #note_count", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Status -2 goes out as "20,30". The filter is a JSON string inside the JSON argument
        // list, so its quotes are escaped once for JSON and again for the C# literal.
        Assert.Contains("CALL wms.stockin.Base.getStockinAllDetail [\"{\\\"status\\\":\\\"20,30\\\"}\"]", output);
        Assert.Contains("ALERT 请选择入库单", output);
        Assert.Contains("ALERT 所选入库单不支持该操作", output);
        Assert.Contains("CONFIRM 确定审核入库单嘛? -> yes", output);
        Assert.Contains("CALL wms.stockin.Other.batchCheck [\"[1]\",0]", output);
        Assert.Contains("CALL wms.stockin.Purchase.check [\"[2]\",0]", output);
        Assert.Contains("CALL wms.stockin.Base.queryAllSome [\"[1,2,3]\"]", output);
        Assert.Contains("ALERT 审核成功", output);
        Assert.Contains("CALL wms.stockin.Base.getDetail [1]", output);
        Assert.Contains("span#note_count \"2\"", output);
    }

    [Fact]
    public void HistoryListSearchesOtherStockInsByReasonAndUnfilesTheSelected()
    {
        // Reason 1 adds src_order_type "20" beside reason_id, though the script never sets a type.
        // Selecting row 4 loads its archived detail by id, and unfiling this single row still asks
        // for confirmation first.
        var output = HostRunner.Run(HostRunner.Json(Data), "open HisStockInQueryWindow", "set #reason_id 1", "click #btn_search",
            "check #stockin_order_list>tr[rec_id=4]", "click #stockin_order_list>tr[rec_id=4]", "click #mnu_stockin_unfile", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.HisStockin.query [\"{\\\"src_order_type\\\":\\\"20\\\",\\\"reason_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL wms.stockin.HisStockin.getHisStockInDetailById [4]", output);
        Assert.Contains("CONFIRM 确定反归档所选中的记录？ -> yes", output);
        Assert.Contains("CALL wms.stockin.HisStockin.batchUnFileStockIn [\"[4]\"]", output);
    }

    [Fact]
    public void StockInViewClosesWithoutAnIdAndListsSerialsOfTheCheckedGoods()
    {
        // Replace targets 'wms.stockin.Base.query' with its closing quote, so
        // 'wms.stockin.Base.queryOne' is left untouched. In that key's place it puts a getDetail
        // reply with row 51 and leaves the old query list under key 'x'. Id 0 closes the view with
        // an alert, id 5 loads through queryOne, and the serial query is refused until row 51 is
        // checked.
        var output = HostRunner.Run(HostRunner.Json(Data.Replace("'wms.stockin.Base.query'", "'wms.stockin.Base.getDetail': [{'rec_id': 51, 'spec_no': 'A1', 'num': 3}], 'x'")),
            "open StockInWindow 0", "open StockInWindow 5", "click #btn_serial_query", "check #goods_list>tr[rec_id=51]", "set #edt_serial_number SN1", "click #btn_serial_query",
            "dump #stockin_order_info", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 找不到入库单\nCLOSE StockInWindow", output);
        Assert.Contains("CALL wms.stockin.Base.queryOne [5]", output);
        Assert.Contains("ALERT 请选择要查询的货品", output);
        Assert.Contains("CALL wms.stockin.Base.getSNDetail [51,\"SN1\"]", output);
        Assert.Contains("span[field=stockin_no] \"RK5\"", output);
    }

    [Fact]
    public void QualityInspectionRefusesAnOverCountAndSendsTheCountsWithTheInspector()
    {
        // Row 61 needs 3, so a check_num of 4 is refused. Then 3 checked with 1 defective is sent.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockinQualityInspectWindow {\"stockInId\": 6, \"stockInNo\": \"RK6\", \"WarehouseId\": 2}",
            "set tr[rec_id=61]>td>[field=check_num] 4", "click #btn_save", "set tr[rec_id=61]>td>[field=check_num] 3",
            "set tr[rec_id=61]>td>[field=defect_num] 1", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Base.getDetailNeedInspect [6]", output);
        Assert.DoesNotContain("tr[rec_id=62]", output);
        Assert.Contains("ALERT 验货量不能大于入库单待验货数量", output);
        // correct_num is 3 checked minus 1 defective, which gives 2. After the rows come stock-in
        // 6 as a JSON list and 7, the login uid from Data.
        Assert.Contains("CALL wms.stockin.Base.inspect [\"[{\\\"rec_id\\\":61,\\\"spec_id\\\":7,\\\"need_inspect_num\\\":3,\\\"check_num\\\":3,\\\"defect_num\\\":1,\\\"correct_num\\\":2}]\",\"[6]\",7]", output);
        Assert.Contains("ALERT 入库完成\nCLOSE StockinQualityInspectWindow", output);
        // A single inspect call shows that the refused over-count sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockin.Base.inspect"));
    }

    [Fact]
    public void CorrectionRefusesAnUnchangedListAndSendsTheChangedRows()
    {
        // The first save comes before any edit and is refused. After row 71's production_date
        // changes, stock-in 5 and the changed rows are sent, and the window closes straight after
        // the call with no alert between them.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockinOrderCorrectionWindow {\"stockin_id\": 5, \"warehouse_id\": 2}", "click #btn_save",
            "set tr[rec_id=71]>td>[field=production_date] 2026-02-01", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Base.queryStockInDetail [5]", output);
        Assert.Contains("ALERT 没有要纠错的入库单明细", output);
        Assert.Contains("CALL wms.stockin.Base.checkStockinCorrection [5,\"[{", output);
        Assert.Contains("\\\"rec_id\\\":71}]\"]\nCLOSE StockinOrderCorrectionWindow", output);
    }

    [Fact]
    public void PickerSearchesTheGivenStateAndWarehouseAndNeedsARow()
    {
        // Status 37 and WarehouseId 2 from the JSON argument become filter strings, and
        // src_order_type "-1" is added. OK is refused until row 81 is checked.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockInOrderSelectWindow {\"status\": 37, \"WarehouseId\": 2}", "click #btn_ok",
            "check #stockin_order_list>tr[rec_id=81]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Base.query [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"src_order_type\\\":\\\"-1\\\",\\\"status\\\":\\\"37\\\"}\"]", output);
        Assert.Contains("ALERT 请选择入库单", output);
        Assert.Contains("CLOSE StockInOrderSelectWindow", output);
    }

    [Fact]
    public void DetailQueriesAndExportsSearchTheirLists()
    {
        // Reason 1 checks type 20. Moving the type to 1 then sends reason_id "-100", so leaving
        // the other-stock-in type drops the chosen reason. The archived details add type "20" for
        // reason 1, the defect change and export queries send "{}", and the purchase-return export
        // passes #stockout_list and true to the host.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockInDetailWindow", "set #reason_id 1", "dump #src_order_type", "set #src_order_type 1",
            "click #btn_search", "open StockInDefectChangeDetailWindow", "open HisStockInDetailWindow", "set #reason_id 1", "click #btn_search", "open ExportStockInAllWindow", "open ExportPurchaseReturnStockOutWindow", "click #btn_export", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("option[value=20] {checked}", output);
        Assert.Contains("CALL wms.stockin.Base.getStockinDetail [\"{\\\"src_order_type\\\":\\\"1\\\",\\\"reason_id\\\":\\\"-100\\\"}\"]", output);
        Assert.Contains("CALL wms.stockin.Base.queryStockinDefectChange [\"{}\"]", output);
        Assert.Contains("CALL wms.stockin.HisStockin.queryHisStockInDetails [\"{\\\"src_order_type\\\":\\\"20\\\",\\\"reason_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL wms.stockin.Base.getStockinAllDetailExport [\"{}\"]", output);
        Assert.Contains("HOST Window.ExportListView [\"#stockout_list\",true]", output);
    }

    [Fact]
    public void CorrectionCancelledFromTheListSaysNoSuccess()
    {
        // Uses its own data, other stock-in 12. Cancelling the correction opened from the list
        // menu closes it with 2, and nothing else is printed before quit, so no success alert
        // follows a cancel.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockin.Other.query': [{'rec_id': 12, 'stockin_no': 'QT12', 'status': 80, 'warehouse_id': 2}]}}"),
            "open StockInOtherQueryWindow", "check #stockin_order_list>tr[rec_id=12]", "click #mnu_stockin_correct", "click #btn_cancel", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("> click #btn_cancel\nCLOSE StockinOrderCorrectionWindow 2\n> quit", output);
    }

    [Fact]
    public void EveryForceRoundOfAnInspectionConfirmStaysAnInspectionConfirm()
    {
        // The purchase check reply's error row puts row 2 in the error list. The menu's first call
        // sends 0 then 1. Each force click resends with 1 then 1, and finding two such calls shows
        // that the second round still keeps the trailing 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockin.Base.getStockinAllDetail': [{'rec_id': 2, 'stockin_no': 'RK2', 'src_order_type': '采购入库', 'status': 30}],
            'wms.stockin.Purchase.check': [{'order_id': 2, 'order_no': 'RK2', 'error': '未质检'}]}}"),
            "open StockInAllWindow", "check #stockin_order_list>tr[rec_id=2]", "click #mnu_stockin_inspect_check",
            "check #error_list>tr[rec_id=2]", "click #btn_is_force", "check #error_list>tr[rec_id=2]", "click #btn_is_force", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Purchase.check [\"[2]\",0,1]", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.stockin.Purchase.check [\"[2]\",1,1]"));
    }
}
