/*
 * Each test feeds HostRunner.Json a map of canned responses keyed by call name, runs a script of
 * UI steps through HostRunner.Run, and checks the text transcript it returns for CALL, ALERT,
 * CONFIRM, OPEN and CLOSE lines and for dumped elements. The shared fragments InRows, Goods,
 * Editor and Entry are spliced into those maps, and String.Replace derives variants from them.
 * Where an expected string joins lines with "\n", it also checks that those lines come one after
 * another, so the order of calls and prompts is part of what is tested.
 */
using Xunit;

// Outer-warehouse orders (stock/stock_outer): the stock-in and stock-out adjustment lists with their status
// actions, flags and notes; the stock-in adjustment editor (new, and from a transfer with its warehouse picker);
// the stock-out adjustment editor; the outer count order editor; the count entry with its order picker and
// gain/loss execution; the synced batch details.
public class SioDStockOuterTests
{
    /// <summary>
    /// Two list rows in different states: 11 has status 20 and two notes, 12 has status 30 and
    /// none. The stock-out test reuses them after renaming OuterIn to OuterOut and outer_in_no to
    /// outer_out_no.
    /// </summary>
    const string InRows = "'wms.outer.OuterIn.query': [{'rec_id': 11, 'outer_in_no': 'WI11', 'status': 20, 'flag_id': 0, 'note_count': 2},"
        + " {'rec_id': 12, 'outer_in_no': 'WI12', 'status': 30, 'flag_id': 0, 'note_count': 0}]";
    /// <summary>
    /// Detail fields for one goods row, with no braces, so that each test can add its own spec_id
    /// or stock fields in front. Tests change it by Replace: a unit name of '个', unit_ratio 0,
    /// sn_type 1, or expect_num 4.
    /// </summary>
    const string Goods = "'spec_no': 'A1', 'goods_name': '杯子', 'defect': 0, 'base_unit_id': 1, 'base_unit_name': '无', 'unit_id': 0,"
        + " 'unit_ratio': 1, 'remark': '', 'batch_id': 0, 'batch_no': '', 'expire_date': '', 'sn_type': 0, 'expect_num': 0";
    /// <summary>
    /// Responses the stock-in and stock-out editors ask for. The two outer warehouses, 4 and 6,
    /// fill the warehouse list and the transfer picker.
    /// </summary>
    const string Editor = "'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Warehouse.outerMine': [{'id': 4, 'name': '外仓A'}, {'id': 6, 'name': '外仓B'}],"
        + " 'wms.stockin.Base.batchNoCheckAndCreate': [], 'setting.Warehouse.getSimple': {'rec_id': 4, 'is_auto_pd': 0}";

    [Fact]
    public void StockInAdjustmentsAreSubmittedWithFailuresListedAndNotedUnderTheirType()
    {
        // The error row returned by batchSubmit for order 11 is what the error list window later
        // shows.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + InRows + ", 'setting.CommonNote.queryByOrder': [{'rec_id': 3, 'message': '到货延迟'}],"
            + " 'wms.outer.OuterIn.batchSubmit': [{'order_id': 11, 'order_no': 'WI11', 'error': '库存不足'}]}}"),
            "open OuterStockInQueryWindow", "set [qp=outer_in_no] WI", "click #btn_search", "check #order_list>tr[rec_id=11]",
            "click #order_list>tr[rec_id=11]", "click [panel=note_list]", "popup #order_list_menu", "dump #order_list_menu", "click #btn_submit", "dump", "quit");
        // Fails the test if any step of the run left ERROR text in the transcript, before the
        // specific checks run.
        Assert.DoesNotContain("ERROR", output);
        // The query argument is a JSON string inside a JSON array, so its quotes appear escaped in
        // the transcript. Each \\\" in the C# literal stands for \" there, giving
        // ["{\"outer_in_no\":\"WI\",\"status\":\"0\"}"].
        Assert.Contains("CALL wms.outer.OuterIn.query [\"{\\\"outer_in_no\\\":\\\"WI\\\",\\\"status\\\":\\\"0\\\"}\"]", output);
        // Stock-in notes are asked with 23 and the order id 11. The stock-out list uses 24 for the
        // same order.
        Assert.Contains("CALL setting.CommonNote.queryByOrder [23,11]", output);
        // For row 11 (status 20) only submit is enabled in the context menu. The four spaces after
        // each newline are the indentation of the menu dump.
        Assert.Contains("li#mnu_submit \"提交\"\n    li#mnu_edit {disabled} \"返回编辑\"\n    li#mnu_check {disabled} \"审核\"", output);
        // The submitted ids go as a JSON array string. The same ids are then re-read with
        // batchQuery before the error list opens for the failure that batchSubmit returned.
        Assert.Contains("CALL wms.outer.OuterIn.batchSubmit [\"[11]\"]\nCALL wms.outer.OuterIn.batchQuery [\"[11]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("td[field=error] \"库存不足\"", output);
    }

    [Fact]
    public void StockOutAdjustmentsAreCheckedFlaggedAndNotedUnderTheirType()
    {
        // Same two rows, renamed for the stock-out list and its calls.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + InRows.Replace("OuterIn", "OuterOut").Replace("outer_in_no", "outer_out_no") + "}}"),
            "open OuterStockOutQueryWindow", "check #order_list>tr[rec_id=12]", "click #order_list>tr[rec_id=12]", "popup #order_list_menu",
            "dump #order_list_menu", "click #mnu_check", "check #order_list>tr[rec_id=11]", "set #stock_outer_flag 0", "click [panel=note_list]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Row 12 has status 30, so the menu is the reverse of the stock-in case: submit is
        // disabled, while edit and check are enabled.
        Assert.Contains("li#mnu_submit {disabled} \"提交\"\n    li#mnu_edit \"返回编辑\"\n    li#mnu_check \"审核\"", output);
        // The check asks for confirmation first, and the scripted answer "yes" lets batchCheck run
        // on the selected order 12.
        Assert.Contains("CONFIRM 确定审核外仓出库单据？ -> yes\nCALL wms.outer.OuterOut.batchCheck [\"[12]\"]", output);
        // Checking row 11 adds it to the already checked row 12, so the flag change covers both
        // ids [11,12] with flag 0.
        Assert.Contains("CONFIRM 确定要修改标记吗? -> yes\nCALL wms.outer.OuterOut.changeFlag [\"[11,12]\",0]", output);
        Assert.Contains("CALL setting.CommonNote.queryByOrder [24,11]", output);
    }

    [Fact]
    public void StockInAdjustmentIsSubmittedWithPickedGoods()
    {
        // create answers with json_value '6'. The goods picker's batchQuery and getAdapter rows
        // supply spec 9 for the double-clicked row.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor + ", 'goods.GoodsSpec.batchQuery': [{'rec_id': 9, 'spec_no': 'A1', 'goods_name': '杯子'}],"
            + " 'goods.GoodsSpec.getAdapter': [{'spec_id': 9, 'spec_no': 'A1', 'goods_name': '杯子'}],"
            + " 'wms.outer.OuterIn.getStockSpecInfoAdapter': {'spec_id': 9, " + Goods + "}, 'wms.outer.OuterIn.create': [{'json_value': '6'}]}}"),
            "open StockOuterInWindow", "set #warehouse_list 4", "click #btn_add_goods", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]",
            "set #spec_select_list>tr>td>input[field=goods_num] 3", "click #btn_save", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The stock details are asked for the chosen warehouse 4 and the picked spec 9.
        Assert.Contains("CALL wms.outer.OuterIn.getStockSpecInfoAdapter [4,9]", output);
        // A new order with no source sends source type 0, empty source number, source id and
        // version, and the chosen warehouse 4.
        Assert.Contains("CALL wms.outer.OuterIn.create [\"{\\\"src_order_type\\\":0,\\\"src_order_no\\\":\\\"\\\",\\\"src_order_id\\\":\\\"\\\",\\\"version_id\\\":\\\"\\\",\\\"warehouse_id\\\":4,", output);
        // Detail values go as strings. With unit_ratio 1, the picked quantity 3 gives num2 "3" as
        // well.
        Assert.Contains("\\\"num\\\":\\\"3\\\",\\\"unit_id\\\":\\\"0\\\",\\\"unit_ratio\\\":\\\"1\\\",\\\"num2\\\":\\\"3\\\"", output);
        // The order JSON is followed by a trailing argument 1, and the success alert comes right
        // after the create call.
        Assert.Contains("\",1]\nALERT 提交成功", output);
    }

    [Fact]
    public void TransferStockInAsksForAnOuterWarehouseAndTakesTheTransferGoods()
    {
        // getMasterOrderInfo returns back-quoted JSON carrying the transfer id 7 and the transfer
        // and stock-in numbers. getSpecInfo returns one row that expects 4.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor + ", 'wms.outer.OuterIn.create': [{'json_value': '6'}],"
            + " 'wms.stocktransfer.Manage.getMasterOrderInfo': {'json_value': '{`transfer_id`:7,`transfer_no`:`TF7`,`stockin_no`:`RK7`}'},"
            + " 'wms.stocktransfer.Manage.getSpecInfo': [{'spec_id': 9, 'img_url': '', 'goods_no': 'G1', 'spec_name': '大', 'spec_code': '', 'barcode': '', "
            + Goods.Replace("'expect_num': 0", "'expect_num': 4") + "}]}}"),
            "open StockOuterInWindow {\"orderId\": 5, \"isOpen\": true}", "set #warehouse_list 6", "click #btn_save", "click #btn_copy_num", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening with a transfer shows the outer-warehouse picker modally, and the picker loads
        // its list before anything else.
        Assert.Contains("OPEN OuterWarehouseWindow modal\nCALL setting.Warehouse.outerMine []", output);
        // The picker closes with result 1 after warehouse 6 is chosen and saved.
        Assert.Contains("CLOSE OuterWarehouseWindow 1", output);
        // The transfer's goods are loaded by the transfer_id 7 from the master info, not by the
        // orderId 5 passed on open.
        Assert.Contains("CALL wms.stocktransfer.Manage.getSpecInfo [7]", output);
        // reason_id 5 equals the orderId the window was opened with.
        Assert.Contains("\\\"warehouse_id\\\":6,\\\"reason_id\\\":5,", output);
        // The remark joins transfer_no and stockin_no with a comma: TF7 and RK7 give "TF7,RK7".
        Assert.Contains("\\\"remark\\\":\\\"TF7,RK7\\\"", output);
        // Copying quantities puts expect_num 4 into num, which is sent as "4.0".
        Assert.Contains("\\\"expect_num\\\":\\\"4\\\",\\\"num\\\":\\\"4.0\\\"", output);
    }

    [Fact]
    public void StockOutAdjustmentIsSavedWithPickedStock()
    {
        // The stock row for spec 9 carries defect 0. The adapter adds stock_num and avaliable_num
        // of 10 to the shared goods fields.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor + ", 'wms.StockSpec.query': [{'rec_id': 9, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': '杯子', 'spec_name': '大', 'defect': 0}],"
            + " 'wms.outer.OuterOut.getSpecForNewOrderAdapter': {'spec_id': 9, 'stock_num': 10, 'avaliable_num': 10, " + Goods + "},"
            + " 'wms.outer.OuterOut.create': [{'json_value': '8'}]}}"),
            "open StockOuterOutWindow 0", "set #warehouse_list 4", "click #btn_add_goods", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]",
            "set #spec_select_list>tr>td>input[field=goods_num] 3", "click #btn_save", "set #stock_outer_out_info>input[field=remark] 补货", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Stock details are asked for warehouse 4, spec 9 and a trailing 0.
        Assert.Contains("CALL wms.outer.OuterOut.getSpecForNewOrderAdapter [4,9,0]", output);
        Assert.Contains("CALL wms.outer.OuterOut.create [\"{\\\"src_order_type\\\":0,", output);
        Assert.Contains("\\\"warehouse_id\\\":4,\\\"reason_id\\\":0,\\\"logistics_id\\\":0,\\\"logistics_no\\\":\\\"\\\",\\\"flag_id\\\":0,\\\"remark\\\":\\\"\\\\u8865\\\\u8d27\\\"}\"", output);
        Assert.Contains("\\\"num\\\":\\\"3\\\"", output);
        // After saving, the editor reloads the order by the id 8 that create returned.
        Assert.Contains("ALERT 保存成功\nCALL wms.outer.OuterOut.get [8]", output);

        // A saved order opens from its row and is saved as itself.
        output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor + ", 'wms.outer.OuterOut.get': {'rec_id': 8, 'status': 20, 'warehouse_id': 4, 'src_order_id': 0, 'src_order_type': 0},"
            + " 'wms.outer.OuterOut.getDetailAdapter': [{'rec_id': 31, 'spec_id': 9, 'num': 3, " + Goods + "}]}}"),
            "open StockOuterOutWindow 8", "click #btn_save", "quit");
        // Second run: order 8 is opened by id with one detail row, 31, holding quantity 3.
        Assert.DoesNotContain("ERROR", output);
        // An order that already has an id is saved through update rather than create.
        Assert.Contains("CALL wms.outer.OuterOut.update [\"{\\\"src_order_type\\\":0,", output);
        // The existing rec_id 8 closes the order JSON.
        Assert.Contains("\\\"rec_id\\\":8}\"", output);
    }

    [Fact]
    public void AnEditedQuantityOnARowWithoutAUnitRatioIsTakenAsItsAuxiliaryQuantityInBothAdjustments()
    {
        // unit_ratio 0 with a named unit ('个') is the case where num2 does not come from num times
        // the ratio.
        string goods = Goods.Replace("'无'", "'个'").Replace("'unit_ratio': 1", "'unit_ratio': 0");
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor + ", 'goods.GoodsSpec.batchQuery': [{'rec_id': 9, 'spec_no': 'A1'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 9}],"
            + " 'wms.StockSpec.query': [{'rec_id': 9, 'spec_id': 9, 'spec_no': 'A1', 'defect': 0}], 'wms.outer.OuterIn.getStockSpecInfoAdapter': {'spec_id': 9, " + goods + "},"
            + " 'wms.outer.OuterOut.getSpecForNewOrderAdapter': {'spec_id': 9, 'stock_num': 10, 'avaliable_num': 10, " + goods + "}}}"),
            "open StockOuterInWindow", "set #warehouse_list 4", "click #btn_add_goods", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]",
            "click #btn_save", "set #goods_list>tr>td>input[field=num] 5", "dump #goods_list>tr>td>input[field=num2]", "open StockOuterOutWindow 0",
            "set #warehouse_list 4", "click #btn_add_goods", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]",
            "click #btn_save", "set #goods_list>tr>td>input[field=num] 5", "dump #goods_list>tr>td>input[field=num2]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // One match per editor. In each, editing num to 5 on the ratio-0 row sets num2 to 5.0.
        Assert.Equal(2, HostRunner.Count(output, "input[type=text][field=num2][filter=0~9.] = 5.0"));
    }

    [Fact]
    public void SerialsScannedAndDeletedOnAStockOutRowWithoutAUnitRatioCountInItsAuxiliaryQuantity()
    {
        // sn_type 1 makes the row take serial numbers, and the scan for spec 9 lands on detail row
        // 31.
        string goods = Goods.Replace("'无'", "'个'").Replace("'unit_ratio': 1", "'unit_ratio': 0").Replace("'sn_type': 0", "'sn_type': 1");
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor + ", 'wms.outer.OuterOut.get': {'rec_id': 8, 'status': 20, 'warehouse_id': 4, 'src_order_id': 0, 'src_order_type': 0},"
            + " 'wms.outer.OuterOut.getDetailAdapter': [{'rec_id': 31, 'spec_id': 9, 'num': 3, " + goods + "}], 'wms.stockout.Base.getSN': {'json_value': '{`spec_id`:9}'},"
            + " 'wms.outer.OuterOut.getSNDetail': [{'rec_id': 71, 'sn': 'N1'}]}}"),
            "open StockOuterOutWindow 8", "set #serial_number N1", "click #btn_serial", "dump #goods_list>tr>td>input[field=num2]",
            "check #outer_stockout_sn_list>tr[rec_id=71]", "click #btn_sn_delete", "dump #goods_list>tr>td>input[field=num2]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The scanned serial is stored against detail row 31.
        Assert.Contains("CALL wms.outer.OuterOut.insertSnDetail [31,\"N1\"]", output);
        // The scan raises num2 of the ratio-0 row from its quantity 3 to 4.0.
        Assert.Contains("input[type=text][field=num2][filter=0~9.] = 4.0", output);
        // Deleting serial 71 sends its id list together with order 8.
        Assert.Contains("CALL wms.outer.OuterOut.deleteSNDetail [\"[71]\",8]", output);
        // After the delete, num2 falls back from 4.0 to 3.0.
        Assert.Contains("input[type=text][field=num2][filter=0~9.] = 3.0", output);
    }

    [Fact]
    public void OuterCountOrderIsSavedWithTheGoodsAddedFromStock()
    {
        // Only the outer warehouse list and one stock row are needed. create returns order 3,
        // which get then loads with status 20.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.outerMine': [{'id': 4, 'name': '外仓A'}],"
            + " 'wms.StockSpec.query': [{'rec_id': 9, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': '杯子', 'spec_name': '大', 'stock_num': 10}],"
            + " 'wms.outer.OuterPd.create': [{'json_value': '3'}], 'wms.outer.OuterPd.get': {'rec_id': 3, 'pd_no': 'PD3', 'warehouse_id': 4, 'status': 20}}}"),
            "open StockOuterPdWindow 0", "set #sel_warehouse_list 4", "check #stock_goods_list>tr[rec_id=9]", "click #btn_add",
            "set #select_goods_list>tr>td>input[field=remark] 盘", "set #basic_info>input[field=remark] 月盘", "click #btn_save", "dump #basic_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Stock is only queried once a warehouse is chosen, filtered by that warehouse.
        Assert.Contains("CALL wms.StockSpec.query [\"{\\\"warehouse_id\\\":4}\"]", output);
        // Three arguments: the header JSON (warehouse 4, defect_mode 0, escaped remark 月盘), the
        // rows JSON (row remark 盘 and spec_id "9" as a string), and a trailing 0.
        Assert.Contains("CALL wms.outer.OuterPd.create [\"{\\\"warehouse_id\\\":4,\\\"defect_mode\\\":0,\\\"remark\\\":\\\"\\\\u6708\\\\u76d8\\\"}\",\"[{\\\"remark\\\":\\\"\\\\u76d8\\\",\\\"spec_id\\\":\\\"9\\\"}]\",0]", output);
        Assert.Contains("ALERT 保存成功\nCALL wms.outer.OuterPd.get [3]", output);
        // After the save the warehouse list keeps 4 but is disabled.
        Assert.Contains("select#sel_warehouse_list[field=warehouse_id][delay_fill=setting.Warehouse.outerMine][loaded][changed] = 4 {disabled}", output);
    }

    [Fact]
    public void SyncedBatchDetailsAreSearchedByFiltersAndImportedNumbers()
    {
        // No canned responses are given. Only the outgoing query calls are checked.
        var output = HostRunner.Run("{}",
            "open OuterSyncStockInDetailWindow", "set [qp=spec_no] A1", "click #btn_search", "click #btn_search_by_son", "set [field=tids_separator] 3",
            "set #src_tids S1,S2", "click #btn_save", "open OuterSyncStockOutDetailWindow", "click #btn_search_by_oon", "set [field=tids_separator] 3",
            "set #src_tids O1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A plain search sends only the filled filter, spec_no A1.
        Assert.Contains("CALL wms.outer.OuterSyncStock.queryStockinDetail [\"{\\\"spec_no\\\":\\\"A1\\\"}\"]", output);
        // Searching by source numbers keeps spec_no and adds type src_no. With separator option 3,
        // the text "S1,S2" becomes the list ["S1","S2"].
        Assert.Contains("CALL wms.outer.OuterSyncStock.queryStockinDetail [\"{\\\"spec_no\\\":\\\"A1\\\",\\\"srcno_list_type\\\":\\\"src_no\\\",\\\"srcno_list\\\":[\\\"S1\\\",\\\"S2\\\"]}\"]", output);
        // The stock-out window searches by outer numbers with type outer_no. Its filters were left
        // empty, so they are absent.
        Assert.Contains("CALL wms.outer.OuterSyncStock.queryStockoutDetail [\"{\\\"outerno_list_type\\\":\\\"outer_no\\\",\\\"outerno_list\\\":[\\\"O1\\\"]}\"]", output);
    }

    /// <summary>
    /// Count order 3 waits with status 30. Both rows start with an empty new_num, and the execute
    /// detail shows a loss of -2 on row 31.
    /// </summary>
    const string Entry = "{'calls': {'wms.StockPd.query': [{'rec_id': 3, 'pd_no': 'PD3', 'warehouse_id': 4, 'warehouse_name': '外仓A', 'creator_name': 'amy'}],"
        + " 'wms.outer.OuterPd.get': {'rec_id': 3, 'pd_no': 'PD3', 'warehouse_id': 4, 'status': 30, 'remark': ''}, 'wms.outer.OuterPd.isOpen': [{'json_value': 'false'}],"
        + " 'wms.outer.OuterPd.getEntryDetail': [{'rec_id': 31, 'spec_id': 9, 'spec_no': 'A1', 'new_num': '', 'base_unit_id': 0, 'unit_ratio': 1, 'defect': 0, 'batch_id': 0},"
        + " {'rec_id': 32, 'spec_id': 10, 'spec_no': 'A2', 'new_num': '', 'base_unit_id': 0, 'unit_ratio': 1, 'defect': 0, 'batch_id': 0}],"
        + " 'wms.StockPd.getExecuteDetail': [{'rec_id': 31, 'spec_no': 'A1', 'yk_num': -2}]}}";

    [Fact]
    public void CountEntryIsSavedForThePickedOrderAndItsGainAndLossApplied()
    {
        var output = HostRunner.Run(HostRunner.Json(Entry),
            "open OuterStockPdEntryWindow", "click #btn_pd_select", "check #stock_pd_list>tr[rec_id=3]", "click #btn_ok",
            "set #stock_pd_detail_list1>tr[rec_id=31]>td>input[field=new_num] 8", "click #btn_set_zero", "click #btn_confirm", "click #btn_apply", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The order picker opens modally and lists only orders with status 30.
        Assert.Contains("OPEN OuterStockPdSelectWindow modal\nCALL wms.StockPd.query [\"{\\\"status\\\":30}\"]", output);
        // entrySave gets order 3, an empty string, the rows JSON that starts with the typed 8, and
        // "[]".
        Assert.Contains("CALL wms.outer.OuterPd.entrySave [3,\"\",\"[{\\\"new_num\\\":\\\"8\\\",", output);
        // Row 32 was never typed but is still saved, after set-zero. Only then are the execute
        // figures computed and shown modally.
        Assert.Contains("\\\"rec_id\\\":32,\\\"spec_id\\\":10,\\\"batch_id\\\":0}]\",\"[]\"]\nCALL wms.outer.OuterPd.calcExecute [3]\nOPEN StockPdExecuteWindow modal", output);
        // Applying runs StockPd.apply on order 3, closes the execute window with 1, then reports
        // completion.
        Assert.Contains("CALL wms.StockPd.apply [3]\nCLOSE StockPdExecuteWindow 1\nALERT 盘点完成", output);
    }

    [Fact]
    public void CountEntryNeedsAnOrderWaitingForCountAndEveryRowEntered()
    {
        // Save and barcode are refused before any order is picked. After picking, only row 31 is
        // filled, so saving is refused again.
        var output = HostRunner.Run(HostRunner.Json(Entry),
            "open OuterStockPdEntryWindow", "click #btn_save", "click #btn_barcode", "click #btn_pd_select", "check #stock_pd_list>tr[rec_id=3]", "click #btn_ok",
            "set #stock_pd_detail_list1>tr[rec_id=31]>td>input[field=new_num] 8", "click #btn_save", "quit");
        // Same data but status 40: picking the order is refused, so the later save still asks for
        // an order.
        var refused = HostRunner.Run(HostRunner.Json(Entry.Replace("'status': 30", "'status': 40")),
            "open OuterStockPdEntryWindow", "click #btn_pd_select", "check #stock_pd_list>tr[rec_id=3]", "click #btn_ok", "click #btn_save", "quit");
        // Both transcripts are joined so that one check covers each run.
        Assert.DoesNotContain("ERROR", output + refused);
        Assert.Contains("ALERT 请先选择盘点单\n> click #btn_barcode\nALERT 没有选择盘点单,不允许添加货品", output);
        Assert.Contains("ALERT 存在未录入的货品", output);
        Assert.Contains("ALERT 该盘点单的状态不是待盘点", refused);
        Assert.Contains("> click #btn_save\nALERT 请先选择盘点单", refused);
        // No refusal path in either run reaches entrySave.
        Assert.DoesNotContain("entrySave", output + refused);
    }

    [Fact]
    public void CountsAndSerialsEnteredOnCountRowsWithoutAUnitRatioCountInTheirAuxiliaryQuantity()
    {
        // Both count rows have stock 5 and unit_ratio 0, with no batch or position.
        const string Row = "'stock_num': 5, 'base_unit_id': 0, 'unit_ratio': 0, 'defect': 0, 'batch_id': 0, 'position_id': 0";
        // This run uses the general count entry window and its wms.StockPd calls. Barcode B9 scans
        // to spec 9 with one piece.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 4, 'name': '外仓A'}], 'goods.Barcode.scan': [{'target_id': 9, 'is_suite': 0, 'type': 1, 'sn_type': 0, 'target_num': 1}],"
            + " 'wms.StockPd.query': [{'rec_id': 3, 'pd_no': 'PD3', 'warehouse_id': 4}], 'wms.StockPd.get': {'rec_id': 3, 'pd_no': 'PD3', 'warehouse_id': 4, 'status': 30, 'mode': 0, 'defect_mode': 0, 'remark': ''},"
            + " 'wms.StockPd.getEntryDetail': [{'rec_id': 31, 'spec_id': 9, 'sn_type': 0, " + Row + "}, {'rec_id': 32, 'spec_id': 10, 'sn_type': 1, " + Row + "}],"
            + " 'wms.StockPd.getSN': {'json_value': '{`spec_id`:10}'}, 'wms.StockPd.getSNDetail': [{'rec_id': 71, 'sn': 'N1'}]}}"),
            "open StockPdEntryWindow", "click #btn_pd_select", "check #stock_pd_list>tr[rec_id=3]", "click #btn_ok", "set #stock_pd_detail_list>tr[rec_id=31]>td>input[field=new_num] 8",
            "set #edt_barcode B9", "click #btn_barcode", "click #btn_set_stock_num", "dump #stock_pd_detail_list input[field=num2]", "click #stock_pd_detail_list>tr[rec_id=32]",
            "set #serial_number N1", "click #btn_serial", "check #stock_pd_sn_list>tr[rec_id=71]", "click #btn_sn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The typed count and the scan make 9 on the first row; the uncounted serial row takes its stock of 5.
        Assert.Contains("input[type=text][field=num2][filter=0~9.] = 9\n  input[type=text][field=num2][filter=0~9.] = 5.0\n", output);
        // Selecting row 32 first makes the scanned serial attach to it.
        Assert.Contains("CALL wms.StockPd.insertSNDetail [32,\"N1\"]", output);
        // After deleting serial 71 the list of row 32 is re-read with an empty filter. The ">"
        // that follows shows the next scripted step starting with no other call in between.
        Assert.Contains("CALL wms.StockPd.deleteSNDetail [\"[71]\"]\nCALL wms.StockPd.getSNDetail [32,\"\"]\n>", output);
    }

    [Fact]
    public void OrdersNeedRowsAndAWarehouseAndCheckedOrdersOpenReadOnly()
    {
        // Order 5 has status 30 and is opened by id with no source.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor + ", " + InRows + ", 'wms.outer.OuterIn.isExportSn': [{'json_value': 'false'}],"
            + " 'wms.outer.OuterIn.get': {'rec_id': 5, 'warehouse_id': 4, 'status': 30, 'src_order_id': 0, 'src_order_type': 0}}}"),
            "open StockOuterInWindow {\"orderId\": 5}", "dump .cmdbar", "close",
            "open OuterStockInQueryWindow", "click #btn_submit", "click #btn_check", "click #btn_print", "click #btn_edit",
            "open StockOuterInWindow", "click #btn_save", "open StockOuterOutWindow 0", "click #btn_add_goods",
            "open StockOuterPdWindow 0", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With nothing checked, each list action alerts in the order the buttons were clicked.
        Assert.Contains("ALERT 请选择业务单据\n> click #btn_check\nALERT 请选外仓入库单\n> click #btn_print\nALERT 请选择要打印的调整入库业务单\n> click #btn_edit\nALERT 请选择业务单", output);
        // Saving a new stock-in order without a warehouse is refused.
        Assert.Contains("ALERT 请指定仓库", output);
        // Adding goods to a stock-out order needs its warehouse first.
        Assert.Contains("ALERT 请选择出库仓库", output);
        // The count order cannot be saved before a count warehouse is chosen.
        Assert.Contains("ALERT 请选择盘点仓库", output);
        Assert.DoesNotContain("batchSubmit", output);
        Assert.DoesNotContain(".create", output);
        // The order opened with status 30 is shown read-only: save and submit are disabled.
        Assert.Contains("btn#btn_save {disabled}", output);
        Assert.Contains("btn#btn_submit {disabled}", output);
    }
}
