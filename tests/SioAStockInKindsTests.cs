using Xunit;

// Stock-in lists by kind: other stock-ins (stock/stock_in/other), process stock-ins (.../process),
// repair stock-ins and their export (.../repair) and transfer stock-ins (.../transfer): search, menu
// states by status, batch check with the forced retry, inspection steps, and the routes to other editors.
public class SioAStockInKindsTests
{
    const string Data = @"{'calls': {
        'wms.stockin.Other.query': [{'rec_id': 11, 'stockin_id': 11, 'stockin_no': 'QT11', 'status': 20}, {'rec_id': 12, 'stockin_id': 12, 'stockin_no': 'QT12', 'status': 30}],
        'wms.stockin.Other.batchCheck [`[12]`,0]': [{'order_id': 12, 'order_no': 'QT12', 'error': '库存不足'}],
        'wms.stockin.Process.query': [{'rec_id': 21, 'stockin_no': 'SC21', 'status': 37}, {'rec_id': 22, 'stockin_no': 'SC22', 'status': 30}],
        'wms.stockin.Process.getProcessInfo': {'process_no': 'JG1'},
        'wms.stockin.RepairQ.query': [{'rec_id': 31, 'stockin_no': 'BX31', 'status': 30}],
        'wms.stockin.Transfer.query': [{'rec_id': 41, 'stockin_id': 41, 'stockin_no': 'DB41', 'transfer_no': 'T41', 'transfer_id': 5, 'status': 20}],
        'setting.Warehouse.mineInternal': [{'id': 3, 'name': '二号仓'}]}}";

    [Fact]
    public void OtherStockInsFollowTheirStatusAndForceTheRefusedCheck()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockInOtherQueryWindow", "set [qp=status] 30", "click #btn_search",
            "check #stockin_order_list>tr[rec_id=12]", "popup #stock_ctx_menu", "dump #stock_ctx_menu", "click #btn_check",
            "click #btn_is_force", "check #error_list>tr[rec_id=12]", "click #btn_is_force", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Other.query [\"{\\\"status\\\":\\\"30\\\"}\"]", output);
        Assert.Contains("li#mnu_submit {disabled}", output);
        Assert.Contains("li#mnu_check \"审核\"", output);
        Assert.Contains("li#mnu_stockin_correct {disabled}", output);
        Assert.Contains("CALL wms.stockin.Other.batchCheck [\"[12]\",0]\nOPEN ErrorListWindow", output);
        Assert.Contains("ALERT 请选择入库单", output);
        Assert.Contains("CALL wms.stockin.Other.batchCheck [\"[12]\",1]", output);
    }

    [Fact]
    public void ProcessStockInsShowTheirOrderAndOfferInspectionStepsByStatus()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open ProcessStockInQueryWindow", "check #stockin_order_list>tr[rec_id=22]",
            "click #stockin_order_list>tr[rec_id=22]", "click [panel=process_order_info]", "dump #process_order_info", "click #btn_check",
            "check #stockin_order_list>tr[rec_id=21]", "popup #stock_ctx_menu", "dump #stock_ctx_menu", "click #mnu_stockin_split_inspect", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("span[field=process_no] \"JG1\"", output);
        Assert.Contains("CALL wms.stockin.Process.checkBatch [\"[22]\",0]", output);
        Assert.Contains("ALERT 审核成功", output);
        Assert.Contains("li#mnu_stockin_split_inspect \"拆分已质检\"", output);
        Assert.Contains("li#mnu_stockin_inspect_check {disabled}", output);
        Assert.Contains("li#mnu_stockin_check {disabled}", output);
        Assert.Contains("CALL wms.stockin.Process.splitInspectOrder [\"[21,22]\"]", output);
    }

    [Fact]
    public void RepairStockInsAreCheckedAndExported()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open RepairStockInQueryWindow", "click #btn_check", "check #stockin_order_list>tr[rec_id=31]",
            "click #btn_check", "click #btn_export", "click #btn_search", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.RepairQ.query [\"{}\"]", output);
        Assert.Contains("ALERT 请选择入库单", output);
        Assert.Contains("CALL wms.stockin.Repair.check [\"[31]\",0]", output);
        Assert.Contains("OPEN ExportRepairStockInWindow modal", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.stockin.RepairQ.queryDetail [\"{}\"]"));
    }

    [Fact]
    public void TransferStockInsShowTheTransferAndGoToOtherStockInOnlyWhenTheSettingAllows()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open TransferStockInQueryWindow", "check #stockin_order_list>tr[rec_id=41]",
            "click #stockin_order_list>tr[rec_id=41]", "click [panel=transfer_order_info]", "click #btn_submit", "click #open_other_stock_in", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stocktransfer.Manage.getDetail [5]", output);
        Assert.Contains("CALL wms.stockin.Transfer.submit [\"[41]\"]", output);
        Assert.Contains("ALERT 未开启调拨转其它或调整入库配置，请配置", output);
        var allowed = HostRunner.Run(HostRunner.Json(Data.Replace("'setting.Warehouse", "'setting.SysSetting.get [`open_transfer_to_stockin`]': {'value': '1'}, 'setting.Warehouse")),
            "open TransferStockInQueryWindow", "check #stockin_order_list>tr[rec_id=41]", "click #open_other_stock_in", "click #btn_save", "quit");
        Assert.Contains("CALL setting.Warehouse.mineInternal []", allowed);
        Assert.Contains("CLOSE SelWarehouseWindow 1", allowed);
    }
}
