/*
 * Drives the transfer editors, transfer list, exception statistics and transfer stock-in windows
 * through HostRunner with canned replies, then checks the server calls, alerts and window openings
 * in the output. The shared Calls fragment gives the editors two warehouses, the source
 * warehouse's contact details and one goods row (spec 11, stock 5) to add. AddAndSave builds the
 * common editor steps, which can be chained for several windows in one run. Tests that open an
 * order give getTransfer and getTransferDetail replies, so each editor loads the same rows and its
 * save sends an update.
 */
using Xunit;

// Stock transfers (stock/stock_transfer): the transfer editor, the fast and the outer-warehouse transfer
// editors, the transfer list with its check and editor routing by mode, the transfer exception statistics; and the
// transfer stock-in (stock/stock_in/transfer) taken from a transfer order.
public class SoBStockTransferTests
{
    /// <summary>
    /// A fragment for the inside of a 'calls' object. getSimple's contact and mobile reappear as
    /// contact and telno in the standard editor's create. The queryBySpec row (rec_id 1, available
    /// 5) is the one AddAndSave checks and adds, and its available count of 5 is the bound that a
    /// count of 9 exceeds in the refusal test. The key avaliable_num is spelled as the replies use
    /// it.
    /// </summary>
    const string Calls = "'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},"
        + "'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}, {'id': 2, 'name': '仓库2'}],"
        + "'setting.Warehouse.getSimple': {'rec_id': 1, 'type': 1, 'contact': 'Li', 'mobile': '138', 'address': 'A1', 'province': 'P', 'city': 'C', 'district': 'D'},"
        + "'setting.Warehouse.getWarehouseById': {'json_value': '{`rec_id`:2,`type`:1}'},"
        + "'wms.stocktransfer.Edit.queryBySpec': [{'rec_id': 1, 'spec_id': 11, 'spec_no': 'S11', 'goods_name': '杯子', 'stock_num': 5, 'avaliable_num': 5,"
        + " 'available_send_num': 5, 'position_available_num': 5, 'unit_ratio': 1, 'defect': 0, 'batch_id': 0, 'unit_name': '无'}]";

    /// <summary>
    /// There is no quit at the end, so callers can append another window's steps or their own quit.
    /// </summary>
    static string[] AddAndSave(string window) => new[] { "open " + window, "set #from_warehouse_id 1", "set #to_warehouse_id 2",
        "check #stock_goods_list>tr[rec_id=1]", "click #btn_add", "click #btn_save" };

    [Fact]
    public void TransferOrdersAreCreatedInEachEditorWithTheirPlans()
    {
        // The create replies give the new order ids. The standard and fast editors share
        // Edit.create, and the outer editor uses OuterTransfer.create.
        var data = HostRunner.Json("{'calls': {" + Calls + ", 'wms.stocktransfer.Edit.create': {'json_value': '77'},"
            + " 'wms.outer.OuterTransfer.create': {'json_value': '79'}}}");
        // One session runs all three editors in turn, so each save's output appears once in the
        // combined text.
        var script = new System.Collections.Generic.List<string>(AddAndSave("StockTransferWindow"));
        script.AddRange(AddAndSave("FastStockTransferWindow"));
        script.AddRange(AddAndSave("StockOuterTransferNewWindow"));
        script.Add("quit");
        var output = HostRunner.Run(data, script.ToArray());
        // This file looks for ERROR anywhere in the output, not only at line starts.
        Assert.DoesNotContain("ERROR", output);
        // The standard editor sends mode 0 and the fast editor mode 5. The outer editor sends mode
        // 4 at the end of a payload with a different field order.
        Assert.Contains("CALL wms.stocktransfer.Edit.create [\"{\\\"mode\\\":0,\\\"from_warehouse_id\\\":1,\\\"to_warehouse_id\\\":2,\\\"contact\\\":\\\"Li\\\",\\\"telno\\\":\\\"138\\\"", output);
        Assert.Contains("CALL wms.stocktransfer.Edit.create [\"{\\\"mode\\\":5,\\\"from_warehouse_id\\\":1,\\\"to_warehouse_id\\\":2", output);
        Assert.Contains("CALL wms.outer.OuterTransfer.create [\"{\\\"from_warehouse_id\\\":1,\\\"to_warehouse_id\\\":2,\\\"remark\\\":\\\"\\\",\\\"flag_id\\\":0,\\\"mode\\\":4}", output);
        // spec_id is sent as the string "11", once per editor save.
        Assert.Equal(3, HostRunner.Count(output, "\\\"spec_id\\\":\\\"11\\\""));
        Assert.Equal(3, HostRunner.Count(output, "ALERT 保存成功"));
    }

    [Fact]
    public void TheEditorRefusesMissingOrEqualWarehousesAndNumbersOverTheAvailableStock()
    {
        // Each save click follows one more fix: no source, then no target, then equal warehouses
        // (1 and 1), then a count of 9 against the 5 available, which opens the error list instead
        // of saving.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Calls + "}}"),
            "open StockTransferWindow", "click #btn_save", "set #from_warehouse_id 1", "click #btn_save", "set #to_warehouse_id 1", "click #btn_save",
            "set #to_warehouse_id 2", "check #stock_goods_list>tr[rec_id=1]", "click #btn_add", "set #select_goods_list>tr>td>edit[field=num] 9",
            "click #btn_save", "dump #error_list", "click #stock_transfer_btn_break", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The trailing "\n" ties each alert to the click just before it, with nothing else printed
        // between them.
        Assert.Contains("> click #btn_save\nALERT 请选择调出仓库\n", output);
        Assert.Contains("> click #btn_save\nALERT 请选择调入仓库\n", output);
        Assert.Contains("> click #btn_save\nALERT 源仓库和目标仓库不能是同一个\n", output);
        Assert.Contains("OPEN ErrorListWindow modal", output);
        Assert.Contains("td[field=error] \"调拨量大于可用库存量\"", output);
        Assert.DoesNotContain("CALL wms.stocktransfer.Edit.create", output);
    }

    [Fact]
    public void ATransferOrderOpensWithItsRowsAndSavesTheChangedCountInEachEditor()
    {
        // All three editors open order 6 with the same replies, so the saved rows differ only by
        // editor. The reply's detail row has num 3 and unit_ratio 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Calls + ", 'wms.stocktransfer.Edit.getTransfer': {'rec_id': 6, 'mode': 5, 'status': 20, 'from_warehouse_id': 1, 'to_warehouse_id': 2},"
            + " 'wms.stocktransfer.Edit.getTransferDetail': [{'rec_id': 61, 'spec_id': 11, 'spec_no': 'S11', 'defect': 0, 'stock_num': 5, 'avaliable_num': 5, 'available_send_num': 5,"
            + " 'num': 3, 'num2': 3, 'unit_name': '无', 'unit_ratio': 1, 'weight': 1.5, 'in_price': 2}], 'wms.stocktransfer.Edit.update': {'json_value': '6'}}}"),
            "open FastStockTransferWindow 6", "set #select_goods_list>tr>td>edit[field=num] 4", "click #btn_save",
            "open StockTransferWindow 6", "set #select_goods_list>tr>td>edit[field=num] 4", "click #btn_save",
            "open StockOuterTransferNewWindow 6", "set #select_goods_list>tr>td>edit[field=num] 4", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The order's rows are made from the list's row template, so their count can be edited and saved.
        Assert.Equal(3, HostRunner.Count(output, "\\\"num\\\":\\\"4\\\",\\\"num2\\\":\\\"4\\\","));
        // The saved row keeps its detail rec_id 61. Each update is followed by
        // cleanStockSrcDetailSN for order 6 before the success alert.
        Assert.Contains("\\\"spec_id\\\":\\\"11\\\",\\\"rec_id\\\":61}]\",0]\nCALL wms.stocktransfer.Edit.cleanStockSrcDetailSN [6,0]\nALERT 保存成功", output);
    }

    [Fact]
    public void SerialsAndCountsEnteredOnOuterTransferRowsWithNoUnitRatioMoveTheirAuxiliaryCount()
    {
        // Row 61 has sn_type 1 and row 62 has sn_type 0, and neither has a unit_ratio. getSN
        // resolves the scanned serial to rec_id 91 for spec 11, and getSnDetail lists it under the
        // order.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Calls + ", 'wms.stocktransfer.Edit.getTransfer': {'rec_id': 6, 'mode': 4, 'status': 20, 'from_warehouse_id': 1, 'to_warehouse_id': 2},"
            + " 'wms.stocktransfer.Edit.getTransferDetail': [{'rec_id': 61, 'spec_id': 11, 'spec_no': 'S11', 'defect': 0, 'sn_type': 1, 'stock_num': 5, 'avaliable_num': 5, 'available_send_num': 5,"
            + " 'num': 3, 'num2': 3, 'unit_name': '个'}, {'rec_id': 62, 'spec_id': 12, 'spec_no': 'S12', 'defect': 0, 'sn_type': 0, 'stock_num': 9, 'avaliable_num': 9,"
            + " 'available_send_num': 9, 'num': 3, 'num2': 3, 'unit_name': '个'}], 'wms.stockout.Base.getSN': {'json_value': '{`rec_id`:91,`spec_id`:11,`warehouse_id`:1}'},"
            + " 'wms.stocktransfer.Manage.getSnDetail': [{'rec_id': 91, 'sn': 'SN91'}]}}"),
            "open StockOuterTransferNewWindow 6", "set #serial_number SN91", "click #btn_serial", "dump #select_goods_list>tr>td>edit[field=num2]",
            "check #select_goods_list>tr[rec_id=61]", "check #fast_transfer_sn_list>tr[rec_id=91]", "click #btn_delete_sn", "dump #select_goods_list>tr>td>edit[field=num2]",
            "set #select_goods_list>tr[rec_id=62]>td>edit[field=num] 7", "dump #select_goods_list>tr[rec_id=62]>td>edit[field=num2]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With no unit ratio the auxiliary count follows the count itself: 4 after the scan, 3 after the delete.
        Assert.Contains("edit[field=num2][filter=0~9.] {disabled} \"4\"", output);
        // Deleting the checked serial sends its rec_id in a JSON list.
        Assert.Contains("CALL wms.stocktransfer.Manage.deleteSnDetail [\"[91]\"]", output);
        Assert.Contains("edit[field=num2][filter=0~9.] {disabled} \"3\"", output);
        // So does an edited count on a row without serials.
        Assert.Contains("edit[field=num2][filter=0~9.] \"7\"", output);
    }

    [Fact]
    public void GoodsImportedTheOldWayWhileARowIsOutOfStockBringBackTheRowsAfterIt()
    {
        // A row template whose placeholders are filled per row. ID gives spec_id 11 or 12, spec_no
        // S11 or S12 and remark 备注1 or 备注2; STOCK gives both stock fields. Row 1 gets stock 0 and
        // row 2 stock 5.
        const string Row = "{'error_message': '', 'spec_id': 1ID, 'spec_no': 'S1ID', 'defect': 0, 'batch_id': 0, 'from_position_id': 0, 'to_position_id': 0,"
            + " 'expire_date': '0000-00-00 00:00:00', 'stock_num': STOCK, 'avaliable_num': STOCK, 'num': 2, 'unit_name': '无', 'unit_ratio': 1, 'remark': '备注ID'}";
        // The new import returns both rows; the old import returns rec_id 9, whose detail is then
        // fetched.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Calls + ", 'wms.stocktransfer.Edit.importTransferGoodsNew': [" + Row.Replace("ID", "1").Replace("STOCK", "0") + ", "
            + Row.Replace("ID", "2").Replace("STOCK", "5") + "], 'wms.stocktransfer.Edit.importTransferGoods': [{'rec_id': 9, 'error_message': ''}]}, 'returns': {'importQuery': 1}}"),
            "open StockTransferWindow", "set #from_warehouse_id 1", "set #to_warehouse_id 2", "click [import_code=transfer_goods] button",
            "click [import_code=transfer_goods_old] button", "dump #select_goods_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The stock-0 row triggers the no-stock alert right after the detail fetch, in the same
        // way adding such a row would.
        Assert.Contains("CALL wms.stocktransfer.Edit.getTransferDetail [9]\nALERT 无库存，无法调拨\n", output);
        // The row out of stock is refused as adding it is; the row after it comes back with its count and remark.
        Assert.Contains("td[field=spec_no] \"S12\"", output);
        Assert.Contains("edit[field=num][filter=0~9.] \"2\"", output);
        Assert.Contains("edit[field=remark] \"备注2\"", output);
    }

    [Fact]
    public void TheTransferListChecksSelectedOrdersAndOpensTheEditorOfTheirMode()
    {
        // Three orders with modes 1, 3 and 12; getTransfer answers mode 5 for whichever editor
        // opens.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Calls + ", 'wms.stocktransfer.Manage.query': ["
            + "{'rec_id': 5, 'transfer_no': 'DB5', 'mode': 1, 'status': 30}, {'rec_id': 6, 'transfer_no': 'DB6', 'mode': 3, 'status': 20}, {'rec_id': 7, 'transfer_no': 'DB7', 'mode': 12, 'status': 20}],"
            + " 'wms.stocktransfer.Edit.getTransfer': {'rec_id': 6, 'mode': 5, 'status': 20, 'from_warehouse_id': 1, 'to_warehouse_id': 2}}}"),
            "open StockTransferQueryWindow", "click #btn_check", "check #order_list>tr[rec_id=7]", "dblclick #order_list>tr[rec_id=7]", "close",
            "check #order_list>tr[rec_id=6]", "dblclick #order_list>tr[rec_id=6]", "close", "check #order_list>tr[rec_id=5]", "dblclick #order_list>tr[rec_id=5]", "close",
            "click #order_list>tr[rec_id=5]", "check #order_list>tr[rec_id=6]", "check #order_list>tr[rec_id=7]", "click #btn_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With nothing selected the check stops at an alert before any confirm.
        Assert.Contains("> click #btn_check\nALERT 请选择调拨单\n", output);
        Assert.Contains("CALL wms.stocktransfer.Manage.getDetail [5]", output);
        // The checked rows 6 and 7 plus the clicked row 5 all go into one batchCheck.
        Assert.Contains("CONFIRM 确定审核调拨单？ -> yes\nCALL wms.stocktransfer.Manage.batchCheck [\"[5,6,7]\"]", output);
        Assert.Contains("OPEN StockOuterTransferNewWindow modal", output);
        Assert.Contains("OPEN FastStockTransferWindow modal", output);
        Assert.Contains("OPEN StockTransferWindow modal", output);
        // The double-clicks go 7, 6, 5, so this order ties mode 12 to the outer editor, mode 3 to
        // the fast editor and mode 1 to the standard editor.
        Assert.True(output.IndexOf("OPEN StockOuterTransferNewWindow") < output.IndexOf("OPEN FastStockTransferWindow")
            && output.IndexOf("OPEN FastStockTransferWindow") < output.IndexOf("OPEN StockTransferWindow"));
    }

    [Fact]
    public void TransferExceptionsAreCountedAndDetailedByOrder()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stocktransfer.Manage.statisticsExcept': [{'rec_id': 1, 'transfer_id': 8, 'transfer_no': 'DB8', 'except_num': 2}],"
            + " 'wms.stocktransfer.Manage.getTransferInfo': {'transfer_no': 'DB8', 'from_warehouse_name': '仓库1'}}}"),
            "open StockTransferExceptStatisticsWindow", "set [qp=transfer_no] DB8", "click #btn_search", "check #transfer_count_list>tr[rec_id=1]",
            "dblclick #transfer_count_list>tr[rec_id=1]", "dump #transfer_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Only the filled transfer_no query field is sent.
        Assert.Contains("CALL wms.stocktransfer.Manage.statisticsExcept [\"{\\\"transfer_no\\\":\\\"DB8\\\"}\"]", output);
        // The detail window uses the row's transfer_id 8, not its rec_id 1, for both of its calls.
        Assert.Contains("OPEN StockTransferExceptDetailWindow modal\nCALL wms.stocktransfer.Manage.getTransferInfo [8]\nCALL wms.stocktransfer.Manage.getDetail [8]", output);
        Assert.Contains("span[field=transfer_no] \"DB8\"", output);
    }

    [Fact]
    public void TransferStockInsAreTakenFromAPickedTransferOrder()
    {
        // Transfer order 5 goes from warehouse 1 to 2 with logistics 6 and remark r; its one
        // detail row expects and holds 2. The query and get replies let the created stock-in 41
        // reopen from the list.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},"
            + " 'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.Logistics.otherList': [{'id': 6, 'name': '顺丰'}], 'wms.stocktransfer.Manage.query': [{'rec_id': 5, 'transfer_no': 'DB5', 'to_warehouse_id': 2, 'from_warehouse_id': 1, 'version_id': 3, 'remark': 'r', 'mode': 1, 'logistics_id': 6}],"
            + " 'wms.stockin.Transfer.getDetailByTransferAdapter': [{'rec_id': 0, 'spec_id': 11, 'spec_no': 'S11', 'expect_num': 2, 'num': 2, 'sn_type': 0, 'unit_ratio': 1, 'position_id': 0}],"
            + " 'wms.stockin.Transfer.createForPcOrPda': {'json_value': '41'}, 'wms.stockin.Transfer.query': [{'rec_id': 41, 'stockin_id': 41, 'status': 20}],"
            + " 'wms.stockin.Transfer.get': {'rec_id': 41, 'status': 20, 'src_order_id': 5, 'version_id': 1, 'warehouse_id': 2, 'disabled': 0, 'mode': 1}}}"),
            "open StockInTransferWindow", "click #btn_submit", "click #btn_select_order", "click #btn_ok", "check #order_list>tr[rec_id=5]", "click #btn_ok",
            "click #btn_submit", "open TransferStockInQueryWindow", "check #stockin_order_list>tr[rec_id=41]", "dblclick #stockin_order_list>tr[rec_id=41]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A submit before any transfer is picked is stopped.
        Assert.Contains("> click #btn_submit\nALERT 请选择业务单", output);
        // The picker asks for orders in statuses 50, 60, 66 and 70, with both warehouse filters at
        // "0".
        Assert.Contains("CALL wms.stocktransfer.Manage.query [\"{\\\"from_warehouse_id\\\":\\\"0\\\",\\\"to_warehouse_id\\\":\\\"0\\\",\\\"status\\\":\\\"50,60,66,70\\\",\\\"query_from\\\":2,\\\"right_ware_type\\\":1,\\\"right_all_ware_type\\\":2}\"]", output);
        // Closing the picker with result 1 loads the logistics list and then order 5's details, in
        // that order.
        Assert.Contains("CLOSE StockTransferSelectWindow 1\nCALL setting.Logistics.otherList []\nCALL wms.stockin.Transfer.getDetailByTransferAdapter [5]", output);
        // The create takes warehouse 2 (the order's target), logistics 6 and remark r from the
        // picked order, with src_order_type 2.
        Assert.Contains("CALL wms.stockin.Transfer.createForPcOrPda [\"{\\\"warehouse_id\\\":2,\\\"logistics_id\\\":6,\\\"logistics_no\\\":\\\"\\\",\\\"flag_id\\\":0,\\\"remark\\\":\\\"r\\\",\\\"src_order_id\\\":5,\\\"src_order_type\\\":2", output);
        Assert.Contains("\\\"num\\\":\\\"2\\\"", output);
        Assert.Contains("ALERT 提交成功", output);
        Assert.Contains("OPEN StockInTransferWindow modal", output);
        // Reopening stock-in 41 from the list loads the record, the warehouses and then its
        // details.
        Assert.Contains("CALL wms.stockin.Transfer.get [41]\nCALL setting.Warehouse.mine []\nCALL wms.stockin.Transfer.getDetail [41]", output);
    }

    [Fact]
    public void ATransferStockInPickedAfterAnOutboundSlipIsNotLinkedToThatSlip()
    {
        // Stock-out slip 77 belongs to transfer 9. Transfer order 5 is picked after it, replacing
        // its rows.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},"
            + " 'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.Logistics.otherList': [{'id': 6, 'name': '顺丰'}],"
            + " 'wms.stockout.Transfer.queryStockout': [{'rec_id': 77, 'stockout_id': 77, 'transfer_id': 9, 'src_order_no': 'DB9', 'to_warehouse_id': 2, 'from_warehouse_id': 1, 'mode': 1}],"
            + " 'wms.stocktransfer.Manage.query': [{'rec_id': 5, 'transfer_no': 'DB5', 'to_warehouse_id': 2, 'from_warehouse_id': 1, 'version_id': 3, 'remark': 'r', 'mode': 1, 'logistics_id': 6}],"
            + " 'wms.stockin.Transfer.getDetailByTransferAdapter': [{'rec_id': 0, 'spec_id': 11, 'spec_no': 'S11', 'expect_num': 2, 'num': 2, 'sn_type': 0, 'unit_ratio': 1, 'position_id': 0}],"
            + " 'wms.stockin.Transfer.createForPcOrPda': {'json_value': '41'}}}"),
            "open StockInTransferWindow", "click #btn_select_stockout_order", "set #edt_order DB9", "click #btn_search", "check #stockout_order_list>tr[rec_id=77]", "click #btn_ok",
            "click #btn_select_order", "check #order_list>tr[rec_id=5]", "click #btn_ok", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Picking the slip loads its rows by the slip's id 77.
        Assert.Contains("CALL wms.stockin.Transfer.getDetailByTransferStockAdapter [77]", output);
        // The create's trailing arguments must match exactly: an empty list, nulls and 0, with no
        // trace of slip 77.
        Assert.Contains("\"[]\",null,1,\"\",null,0]\nALERT 提交成功", output);
    }
}
