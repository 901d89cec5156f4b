/*
 * Scripts the fast stock count, other stock-in and stock-out orders, defect changes and repair
 * handling against canned replies, then checks the call transcript. The fast count test traces
 * which rows reach fastPd and which positions and batches they carry. The check tests prove that
 * nothing is sent without a checked row or after a declined confirm. The export tests check each
 * window's detail query and columns, and the repair test covers the handle payload and a reason
 * prompt that is left unanswered.
 */
using Xunit;

// Stock counts and orders (so-c): the fast stock count (stock_pd), other stock-in orders (stock_other),
// defect changes (stock_defect) and the repair handling (stock_repair).
public class SoCStockTests
{

    [Fact]
    public void FastCountSendsOnlyCountedRowsWithTheirPositionsAndANewRowAtTheUnshelvedPosition()
    {
        // The count opens for warehouse 2, spec 5, with Defect true. The detail gives positions 4
        // and 7, the latter with batch 9, and spec S5 names the goods for the batch picker.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.StockSpec.get': {'spec_no': 'S5'},"
            + " 'wms.StockPd.getDetailForFastPdAdapter': [{'rec_id': 1, 'position_id': 4, 'position_no': 'A-1', 'batch_id': 0, 'stock_num': 5}, {'rec_id': 2, 'position_id': 7, 'position_no': 'B-2', 'batch_id': 9, 'stock_num': 1}]}}"),
            "open StockFastPdWindow {\"WarehouseId\": 2, \"SpecId\": 5, \"Defect\": true}", "click #goods_list>tr[rec_id=2] .sel_batch", "close", "set #goods_list>tr[rec_id=2]>td>[field=new_num] 0",
            "click #btn_new_stock", "set #goods_list>tr:nth-child(3)>td>[field=new_num] 3", "set #pd_info>[field=remark] 复盘", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Defect true is sent as 1 after the warehouse and the spec.
        Assert.Contains("CALL wms.StockPd.getDetailForFastPdAdapter [2,5,1]", output);
        // The batch picker is limited to the counted goods' own batches.
        Assert.Contains("CALL wms.GoodsBatch.getBatchByStockSpec [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"spec_no\\\":\\\"S5\\\",\\\"defect\\\":true}\"]", output);
        Assert.Contains("CALL wms.StockPd.fastPd [\"{\\\"warehouse_id\\\":2,\\\"spec_id\\\":5,\\\"defect_mode\\\":2,\\\"remark\\\":\\\"\\\\u590d\\\\u76d8\\\"}\"," +
            "\"[{\\\"new_num\\\":\\\"0\\\",\\\"expire_date\\\":\\\"0000-00-00\\\",\\\"defect\\\":1,\\\"remark\\\":\\\"\\\",\\\"position_id\\\":\\\"7\\\",\\\"batch_id\\\":\\\"9\\\"}," +
            "{\\\"new_num\\\":\\\"3\\\",\\\"expire_date\\\":\\\"0000-00-00\\\",\\\"defect\\\":1,\\\"remark\\\":\\\"\\\",\\\"position_id\\\":\\\"-6\\\"}]\"]", output);
        Assert.Contains("ALERT 盘点完成", output);
    }

    [Fact]
    public void OtherStockInCheckSendsTheCheckedOrdersAfterConfirmingAndRefusesWithoutSelection()
    {
        // The check reply reports order 32 with an error, which opens the error list.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockother.InQuery.query': [{'rec_id': 31, 'order_no': 'QR31'}, {'rec_id': 32, 'order_no': 'QR32'}], 'wms.stockother.In.check': [{'order_id': 32, 'order_no': 'QR32', 'error': '状态不正确'}]}}"),
            "open StockOtherInQueryWindow", "click #btn_check", "set .flat_bar>[qp=order_no] QR3", "click #btn_search",
            "check #order_list>tr[rec_id=31]", "check #order_list>tr[rec_id=32]", "click #btn_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Carriage returns are removed before matching, so either line ending passes.
        Assert.Contains("> click #btn_check\nALERT 请选择业务单\n", output.Replace("\r", ""));
        // The query sends the typed filter as JSON, followed by null.
        Assert.Contains("CALL wms.stockother.InQuery.query [\"{\\\"order_no\\\":\\\"QR3\\\"}\",null]", output);
        Assert.Contains("CONFIRM 确定审核业务单据？ -> yes\nCALL wms.stockother.In.check [\"[31,32]\"]", output.Replace("\r", ""));
        Assert.Contains("OPEN ErrorListWindow", output);
    }

    [Fact]
    public void DefectChangeCheckRunsOnlyWhenConfirmedForTheCheckedOrders()
    {
        // The first click has nothing checked, and "answer no" declines only the next confirm. The
        // third click is confirmed as usual and is the only one to check order 42.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockdefect.DefectChangeManage.query': [{'rec_id': 41, 'change_no': 'ZC41'}, {'rec_id': 42, 'change_no': 'ZC42'}]}}"),
            "open StockDefectChangeQueryWindow", "click #btn_check", "check #defect_change_list>tr[rec_id=42]", "answer no", "click #btn_check", "click #btn_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择正残转换单", output);
        Assert.Contains("CONFIRM 确定审核正残转换单？ -> no", output);
        // Exactly one batchCheck proves that the declined confirm sent nothing.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "CALL wms.stockdefect.DefectChangeManage.batchCheck \\[\"\\[42\\]\"\\]"));
        // After the check, only order 42 is reloaded.
        Assert.Contains("CALL wms.stockdefect.DefectChangeManage.batchQuery [\"[42]\"]", output);
    }

    [Fact]
    public void DetailExportsOfOtherStockInOutAndDefectChangesSearchByTheirBarsAndShowTheDetailColumns()
    {
        // Each window searches after #btn_export, and its export query carries only the fields
        // typed into the search bar.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockother.InQuery.queryDetailExport': [{'rec_id': 1, 'order_no': 'QR31', 'spec_no': 'A1', 'num': 2}],"
            + " 'wms.stockdefect.DefectChangeManage.queryExport': [{'rec_id': 2, 'change_no': 'ZC4', 'spec_no': 'B1', 'num': 1}]}}"),
            "open StockOtherInQueryWindow", "click #btn_export", "set [qp=order_no] QR31", "set [qp=create_from] 2024-05-01", "click #btn_search", "dump #order_detail_list", "close",
            "open StockOtherOutQueryWindow", "click #btn_export", "set [qp=order_no] QT8", "click #btn_search", "close",
            "open StockDefectChangeQueryWindow", "click #btn_export", "set [qp=change_no] ZC4", "click #btn_search", "dump #stock_defect_change_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // create_from comes before order_no in the payload.
        Assert.Contains("CALL wms.stockother.InQuery.queryDetailExport [\"{\\\"create_from\\\":\\\"2024-05-01\\\",\\\"order_no\\\":\\\"QR31\\\"}\"]", output);
        Assert.Contains("td[field=order_no] \"QR31\"\n      td[field=spec_no] \"A1\"", output);
        Assert.Contains("CALL wms.stockother.OutQuery.queryDetailExport [\"{\\\"order_no\\\":\\\"QT8\\\"}\"]", output);
        Assert.Contains("CALL wms.stockdefect.DefectChangeManage.queryExport [\"{\\\"change_no\\\":\\\"ZC4\\\"}\"]", output);
        Assert.Contains("td[field=change_no] \"ZC4\"\n      td[field=spec_no] \"B1\"", output);
    }

    [Fact]
    public void RepairHandleSendsTheHandlingOfTheRepairAndAReplacementWithoutClosingReasonSendsNothing()
    {
        // Repair 12 is at status 30 with warehouse 3 and an amount of 20; both runs below share
        // these replies.
        var data = HostRunner.Json("{'calls': {'aftersales.repair.TradeRepairQ.get': {'rec_id': 12, 'repair_no': 'WX12', 'rcv_warehouse_id': 3, 'repair_status': 30, 'repair_amount': '20'}}}");
        var output = HostRunner.Run(data, "open RepairHandleWindow {\"repairId\": \"12\"}", "set #repair_handle_info>[field=repair_amount] 15",
            "set #repair_handle_info>[field=handle_remark] 已修", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL aftersales.repair.TradeRepairQ.get [12]", output);
        // Unset repair and error types go as empty strings. repair_id becomes the number 12
        // although the window was opened with the string "12". With no parts, the parts warehouse
        // is 0 and the parts list is empty.
        Assert.Contains("CALL wms.stockrepair.StockRepair.handle [\"{\\\"repair_type\\\":\\\"\\\",\\\"error_type\\\":\\\"\\\",\\\"repair_amount\\\":\\\"15\\\",\\\"handle_remark\\\":\\\"\\\\u5df2\\\\u4fee\\\",\\\"repair_id\\\":12,\\\"parts_warehouse_id\\\":0,\\\"parts\\\":[]}\"]", output);
        Assert.Contains("ALERT 保修处理成功", output);

        // Setting #change_new makes the save ask for a reason. Closing that window without one
        // leaves handle uncalled.
        output = HostRunner.Run(data, "open RepairHandleWindow {\"repairId\": \"12\"}", "set #change_new 1", "click #btn_save", "close", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN ReasonSelectWindow modal", output);
        Assert.DoesNotContain("StockRepair.handle", output);
    }
}
