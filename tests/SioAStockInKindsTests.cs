/*
 * Runs the other, process, repair and transfer stock-in lists and their editors through HostRunner
 * scripts, checking the transcript of service calls, alerts, dumps and window changes. List tests
 * share Data. Editor tests share Editors, which also sets a local config entry, and three tests
 * bring their own replies for one case each. Several assertions match exact substrings of the JSON
 * sent, so key order, quoting and number formatting are part of what is checked.
 */
using Xunit;

// Stock-in lists by kind: other stock-ins (stock/stock_in/other), process stock-ins (.../process),
// repair stock-ins and their export (.../repair) and transfer stock-ins (.../transfer): search, menu
// states by status, batch check with the forced retry, inspection steps, the routes to other editors,
// and the other, process and repair stock-in editors (load, required warehouse, goods and production dates, save).
public class SioAStockInKindsTests
{
    /// <summary>
    /// Other order 12 is status 30, and its batchCheck keyed with [12],0 fails with a stock error,
    /// which opens the error list. Process orders 21 (status 37) and 22 (status 30) drive the menu
    /// states. Transfer order 41 links transfer id 5.
    /// </summary>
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
        // The status filter is sent as the string "30". After row 12 is checked, the context menu
        // is dumped to read its item states. The unforced check opens the error list, and a force
        // with no error row checked is refused. Checking row 12 in the error list lets the force
        // resend with 1.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockInOtherQueryWindow", "set [qp=status] 30", "click #btn_search",
            "check #stockin_order_list>tr[rec_id=12]", "popup #stock_ctx_menu", "dump #stock_ctx_menu", "click #btn_check",
            "click #btn_is_force", "check #error_list>tr[rec_id=12]", "click #btn_is_force", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Other.query [\"{\\\"status\\\":\\\"30\\\"}\"]", output);
        // For a status-30 order, submit and correct are disabled while check stays offered.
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
        // Row 22 is checked and clicked, so the process panel loads getProcessInfo and shows JG1,
        // and the check sends only 22. Checking 21 as well leaves both checked, which is why the
        // split-inspect call carries [21,22].
        var output = HostRunner.Run(HostRunner.Json(Data), "open ProcessStockInQueryWindow", "check #stockin_order_list>tr[rec_id=22]",
            "click #stockin_order_list>tr[rec_id=22]", "click [panel=process_order_info]", "dump #process_order_info", "click #btn_check",
            "check #stockin_order_list>tr[rec_id=21]", "popup #stock_ctx_menu", "dump #stock_ctx_menu", "click #mnu_stockin_split_inspect", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("span[field=process_no] \"JG1\"", output);
        Assert.Contains("CALL wms.stockin.Process.checkBatch [\"[22]\",0]", output);
        Assert.Contains("ALERT 审核成功", output);
        // With rows 21 and 22 checked, split-inspected is offered while the inspection check and
        // the plain check are disabled.
        Assert.Contains("li#mnu_stockin_split_inspect \"拆分已质检\"", output);
        Assert.Contains("li#mnu_stockin_inspect_check {disabled}", output);
        Assert.Contains("li#mnu_stockin_check {disabled}", output);
        Assert.Contains("CALL wms.stockin.Process.splitInspectOrder [\"[21,22]\"]", output);
    }

    [Fact]
    public void RepairStockInsAreCheckedAndExported()
    {
        // Checking with nothing selected is refused, and row 31 then checks unforced. The export
        // window queries details with an empty filter on open and again on search, hence the count
        // of two.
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
        // Without the open_transfer_to_stockin setting, the route to other stock-in is refused
        // with an alert. Clicking the row and its transfer panel loads transfer 5 by its
        // transfer_id.
        var output = HostRunner.Run(HostRunner.Json(Data), "open TransferStockInQueryWindow", "check #stockin_order_list>tr[rec_id=41]",
            "click #stockin_order_list>tr[rec_id=41]", "click [panel=transfer_order_info]", "click #btn_submit", "click #open_other_stock_in", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stocktransfer.Manage.getDetail [5]", output);
        Assert.Contains("CALL wms.stockin.Transfer.submit [\"[41]\"]", output);
        Assert.Contains("ALERT 未开启调拨转其它或调整入库配置，请配置", output);
        // The second run inserts a reply of 1 for open_transfer_to_stockin ahead of the warehouse
        // key. The route then opens the warehouse picker, which loads internal warehouses and
        // closes with result 1 on save.
        var allowed = HostRunner.Run(HostRunner.Json(Data.Replace("'setting.Warehouse", "'setting.SysSetting.get [`open_transfer_to_stockin`]': {'value': '1'}, 'setting.Warehouse")),
            "open TransferStockInQueryWindow", "check #stockin_order_list>tr[rec_id=41]", "click #open_other_stock_in", "click #btn_save", "quit");
        Assert.Contains("CALL setting.Warehouse.mineInternal []", allowed);
        Assert.Contains("CLOSE SelWarehouseWindow 1", allowed);
    }

    /// <summary>
    /// The config entry stockin_other_show_sn at 1 makes the other stock-in editor show its serial
    /// area. Other order 15 has version 3 and one line of 2 weighing 0.5 each. Process order 22
    /// comes from source 8, and repair order 31 from repair 9, whose repairer_id 0 goes into the
    /// save.
    /// </summary>
    const string Editors = @"{'local': {'config': [{'key': 'stockin_other_show_sn', 'value': '1'}]}, 'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},
        'wms.stockin.Other.get': {'rec_id': 15, 'stockin_no': 'QT15', 'src_order_id': 0, 'version_id': 3, 'status': 20, 'warehouse_id': 2, 'mask': 0, 'goods_count': 2, 'remark': 'old'},
        'wms.stockin.Other.getOrderDetailAdapter': [{'rec_id': 151, 'spec_id': 7, 'spec_no': 'A1', 'expect_num': 0, 'num': 2, 'sn_type': 0, 'base_unit_name': '个', 'unit_ratio': 1, 'weight': 0.5}],
        'wms.stockin.Process.query': [{'rec_id': 22, 'stockin_no': 'SC22', 'status': 20}],
        'wms.stockin.Process.get': {'rec_id': 22, 'stockin_no': 'SC22', 'src_order_id': 8, 'status': 20, 'warehouse_id': 2},
        'wms.stockin.Process.getDetailAdapter': [{'rec_id': 221, 'spec_id': 7, 'spec_no': 'A1', 'expect_num': 5, 'num': 5, 'sn_type': 0, 'base_unit_name': '个', 'unit_ratio': 1}],
        'wms.stockin.RepairQ.query': [{'rec_id': 31, 'stockin_no': 'BX31', 'status': 20}],
        'wms.stockin.RepairQ.get': {'rec_id': 31, 'stockin_no': 'BX31', 'src_order_id': 9, 'status': 20, 'warehouse_id': 2, 'goods_count': 1},
        'aftersales.repair.TradeRepairQ.get': {'repairer_id': 0, 'repair_no': 'WX9'},
        'wms.stockin.RepairQ.listDetail': [{'rec_id': 311, 'spec_id': 7, 'spec_no': 'A1', 'expect_num': 1, 'num': 1, 'sn_type': 0, 'base_unit_name': '个', 'unit_ratio': 1}],
        'wms.stockin.Repair.save': {'json_value': '31'}, 'wms.stockin.RepairQ.queryOne': {'rec_id': 31, 'stockin_no': 'BX31', 'status': 20}}}";

    [Fact]
    public void OtherStockInEditorShowsSerialsAsSetNeedsAWarehouseAndGoodsAndSavesALoadedOrder()
    {
        // A blank editor is refused first for the warehouse and then for goods. Reopened on order
        // 15, setting the line to 3 gives an estimated weight of 3 × 0.5 = 1.5. The save then
        // updates with the loaded version and id, alerts and closes.
        var output = HostRunner.Run(HostRunner.Json(Editors), "open StockInOtherWindow", "dump #div_sn", "click #btn_save", "set #warehouse_list 2", "click #btn_save", "close",
            "open StockInOtherWindow {\"StockinOrderId\": 15}", "set tr[rec_id=151]>td>[field=num] 3", "dump #estimated_weight", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("(display:block) \"序列号：\"", output);
        Assert.Contains("ALERT 请选择入库仓库", output);
        Assert.Contains("ALERT 请选择要入库的单品", output);
        Assert.Contains("span#estimated_weight \"1.5\"", output);
        Assert.Contains("CALL wms.stockin.Other.update [\"{\\\"warehouse_id\\\":2,\\\"reason_id\\\":0,", output);
        // src_order_type 20 goes out with the loaded version_id 3 and stockin_id 15, so the update
        // names the order as it was loaded.
        Assert.Contains("\\\"src_order_type\\\":20,\\\"version_id\\\":3,\\\"stockin_id\\\":15,", output);
        Assert.Contains("\\\"rec_id\\\":151}]\",\"[]\",0]\nALERT 保存成功\nCLOSE StockInOtherWindow", output);
    }

    [Fact]
    public void AnOtherStockInPackBarcodeNotFoundIsRefusedWithAMessage()
    {
        // The pack barcode is scanned in warehouse 2. Editors has no reply for GoodsPack.scan, and
        // the window reports that the box does not exist.
        var output = HostRunner.Run(HostRunner.Json(Editors), "open StockInOtherWindow", "set #warehouse_list 2", "set #edt_pack_barcode BOX1",
            "click #btn_pack_barcode", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.GoodsPack.scan [2,\"BOX1\"]\nALERT 箱码不存在", output);
    }

    [Fact]
    public void AStrongSerialSpecAddedAgainKeepsItsRowCount()
    {
        // The loaded line has sn_type 1 and number 3. Adding spec 7 again through the picker must
        // leave the count at 3 rather than adding to it.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.SysSetting.getBatch': {'json_value': '{}'},
            'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'}, 'wms.stockin.Other.get': {'rec_id': 15, 'stockin_no': 'QT15', 'src_order_id': 0, 'version_id': 3, 'status': 20, 'warehouse_id': 2, 'mask': 0, 'goods_count': 3},
            'wms.stockin.Other.getOrderDetailAdapter': [{'rec_id': 151, 'spec_id': 7, 'spec_no': 'A1', 'expect_num': 0, 'num': 3, 'sn_type': 1, 'unit_ratio': 1, 'weight': 0.5}],
            'goods.GoodsSpec.batchQuery': [{'rec_id': 7, 'spec_no': 'A1'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 7, 'spec_no': 'A1'}]}}"),
            "open StockInOtherWindow {\"StockinOrderId\": 15}", "click #btn_add_spec", "check #goods_list > tr[rec_id=7]", "dblclick #goods_list > tr[rec_id=7]",
            "click #btn_save", "dump #goods_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1", output);
        Assert.Contains("input[type=text][field=num][filter=0~9.] = 3", output);
    }

    [Fact]
    public void AProductionDateIsAskedOnlyForGoodsWithAShelfLife()
    {
        // The settings turn on the production date check for order type 20. Both lines carry the
        // zero date, and only B2's spec has validity_days 30. Both specs are queried in order, A1
        // passes, and B2 stops the save with a logged error and an alert.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},
            'setting.SysSetting.getBatch': {'json_value': '{`stockin_check_production_date`: `1`, `stockin_check_production_date_order_type`: `20`}'},
            'wms.stockin.Other.get': {'rec_id': 15, 'stockin_no': 'QT15', 'src_order_id': 0, 'version_id': 3, 'status': 20, 'warehouse_id': 2, 'mask': 0, 'goods_count': 2},
            'wms.stockin.Other.getOrderDetailAdapter': [{'rec_id': 151, 'spec_id': 7, 'spec_no': 'A1', 'num': 1, 'unit_ratio': 1, 'production_date': '0000-00-00'},
              {'rec_id': 152, 'spec_id': 8, 'spec_no': 'B2', 'num': 1, 'unit_ratio': 1, 'production_date': '0000-00-00'}],
            'goods.GoodsSpec.queryBySpecNo [`A1`]': {'json_value': '{`validity_days`: 0}'}, 'goods.GoodsSpec.queryBySpecNo [`B2`]': {'json_value': '{`validity_days`: 30}'}}}"),
            "open StockInOtherWindow {\"StockinOrderId\": 15}", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL goods.GoodsSpec.queryBySpecNo [\"A1\"]\nCALL goods.GoodsSpec.queryBySpecNo [\"B2\"]\nLOG [ERROR] [请录入生产日期]\nALERT 请录入生产日期", output);
    }

    [Fact]
    public void ProcessAndRepairStockInEditorsOpenFromTheirListsAndSave()
    {
        // Double-clicking the checked row opens each editor. The process save is an update
        // carrying source 8, type 5 and id 22. The repair editor first loads repair 9 from
        // src_order_id, then saves with the typed remark.
        var output = HostRunner.Run(HostRunner.Json(Editors), "open ProcessStockInQueryWindow", "check #stockin_order_list>tr[rec_id=22]",
            "dblclick #stockin_order_list>tr[rec_id=22]", "click #btn_save", "open RepairStockInQueryWindow", "check #stockin_order_list>tr[rec_id=31]",
            "dblclick #stockin_order_list>tr[rec_id=31]", "set tr[rec_id=311]>td>[field=remark] 好", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN StockInProcessWindow modal", output);
        Assert.Contains("CALL wms.stockin.Process.update [\"{\\\"warehouse_id\\\":2,", output);
        Assert.Contains("\\\"src_order_id\\\":8,\\\"src_order_type\\\":5,", output);
        Assert.Contains("\\\"stockin_id\\\":22}\",\"[]\",\"[]\",0,\"[]\"]", output);
        Assert.Contains("CLOSE StockInProcessWindow", output);
        Assert.Contains("CALL aftersales.repair.TradeRepairQ.get [9]", output);
        Assert.Contains("CALL wms.stockin.Repair.save [\"{\\\"repair_id\\\":9,\\\"repairer_id\\\":0,\\\"stockin_id\\\":31,\\\"warehouse_id\\\":2,", output);
        Assert.Contains("\\\"remark\\\":\\\"\\\\u597d\\\"", output);
        Assert.Contains("CLOSE StockInRepairWindow", output);
    }
}
