/*
 * Each test feeds HostRunner.Run a map of server calls with canned answers, plus a script of
 * window commands, and then checks the single output string it returns. The shared Warehouses and
 * Scan fragments are joined into several of these maps by string concatenation. Assertions look
 * for lines such as CALL with the exact JSON arguments, ALERT, OPEN, CLOSE and dumps of elements.
 * A \n inside an expected string requires the two lines to follow each other directly. Every test
 * first requires that the output holds no ERROR.
 */
using Xunit;

// Stock-in/out views (issue 27): server lists chosen and sent, and the elements the other stock-in/out, count and
// defect-change editors read on their save paths.
public class ViewsStockInOutTests
{
    /// <summary>
    /// Two warehouses for the warehouse selects, ids 3 and 4. The tests pick 4, so a 4 in a later
    /// expected call shows that the chosen warehouse reached the server rather than the other
    /// choice.
    /// </summary>
    const string Warehouses = "'setting.Warehouse.mine': [{'id': 3, 'name': 'W3'}, {'id': 4, 'name': 'W4'}]";
    /// <summary>
    /// One barcode answer for every scan: target 11, not a suite, sn_type 0 and target_num 1. Each
    /// scan therefore adds one of goods 11, and the stock-out test scans twice and expects a
    /// quantity of 2.
    /// </summary>
    const string Scan = "'goods.Barcode.scan': [{'target_id': 11, 'is_suite': 0, 'type': 1, 'sn_type': 0, 'target_num': 1}]";

    /// <summary>
    /// Adding goods before a warehouse is chosen only raises an alert. Once warehouse 4 is set,
    /// scanning 690 looks the goods up for that warehouse, and the save sends the header and rows
    /// to create. The create answer, 21, is then used to reload the order.
    /// </summary>
    [Fact]
    public void OtherStockInIsSavedForTheServerWarehouseChosen()
    {
        // The create answer is a json_value of 21, which the last assertion expects back as the
        // argument of InQuery.get.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", " + Scan + ","
            + " 'wms.stockother.InQuery.getSpecForNewOrderAdapter': {'spec_id': 11, 'spec_no': 'S11', 'base_unit_id': 0, 'unit_ratio': 1, 'defect': 0},"
            + " 'wms.stockother.In.create': {'json_value': '21'}}}"),
            "open StockOtherInWindow", "click #btn_add_goods", "set #warehouse_list 4", "set #edt_barcode 690", "click #btn_barcode",
            "set #logistics_no YT1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The \n makes the warehouse alert the very next line after the add click.
        Assert.Contains("> click #btn_add_goods\nALERT 请选择入库仓库", output);
        // The arguments are the chosen warehouse 4 and the target_id 11 from the Scan answer.
        Assert.Contains("CALL wms.stockother.InQuery.getSpecForNewOrderAdapter [4,11]", output);
        // The header carries the chosen warehouse and the logistics number typed into
        // #logistics_no.
        Assert.Contains("CALL wms.stockother.In.create [\"{\\\"warehouse_id\\\":4,\\\"logistics_no\\\":\\\"YT1\\\",", output);
        // In the rows, spec_id travels as the string "11", while warehouse_id in the header is the
        // number 4.
        Assert.Contains("\\\"spec_id\\\":\\\"11\\\"", output);
        // Traced: create answers 21, the success alert is shown, and the next line is the reload
        // of order 21.
        Assert.Contains("ALERT 保存成功\nCALL wms.stockother.InQuery.get [21]", output);
    }

    /// <summary>
    /// The order is loaded from Purchase.get, which answers warehouse 4 and carrier 6. Its one
    /// detail row, 211, has its quantity raised from 3 to 4 before saving, and the update must keep
    /// the loaded warehouse and carrier.
    /// </summary>
    [Fact]
    public void PurchaseStockInOfAServerWarehouseIsSavedWithItsLogistics()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'setting.Logistics.purchaseList': [{'id': 6, 'name': 'L6'}],"
            + " 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},"
            + " 'wms.stockin.Purchase.get': {'json_value': '{`rec_id`: 21, `purchase_logistics_id`: 0, `status`: 20, `src_order_id`: 11, `version_id`: 5, `warehouse_id`: 4, `logistics_id`: 6, `goods_count`: 3, `post_fee`: 0}'},"
            + " 'wms.stockin.Purchase.getDetail': [{'rec_id': 211, 'spec_id': 7, 'spec_no': 'A1', 'expect_num': 5, 'num': 3, 'sn_type': 0, 'unit_ratio': 1, 'weight': 0.5}]}}"),
            "open StockInPurchaseWindow {\"StockinOrderId\": 21}", "set tr[rec_id=211]>td>[field=num] 4", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // reason_id is 0 because the script chooses no reason; warehouse 4 and logistics 6 are
        // exactly the values of the loaded order.
        Assert.Contains("CALL wms.stockin.Purchase.update [\"{\\\"warehouse_id\\\":4,\\\"reason_id\\\":0,\\\"logistics_id\\\":6,", output);
        Assert.Contains("ALERT 保存成功", output);
    }

    /// <summary>
    /// The loaded order is the same as in the previous test, but the post-fee association setting
    /// answers 1. The purchase also has a usable logistics row, 31, with carrier 7 and number YT9,
    /// and picking that row in the logistics window replaces the loaded carrier 6.
    /// </summary>
    [Fact]
    public void PurchaseStockInTakesTheArrivalCarrierPickedFromThePurchaseLogistics()
    {
        // The setting key carries its argument, so this answer applies to the
        // stockin_purchase_associate_post_fee lookup; getBatch is answered separately with an
        // empty object.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'setting.Logistics.purchaseList': [{'id': 6, 'name': 'L6'}, {'id': 7, 'name': 'L7'}],"
            + " 'setting.SysSetting.get [`stockin_purchase_associate_post_fee`]': {'value': '1'},"
            + " 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},"
            + " 'wms.stockin.Purchase.get': {'json_value': '{`rec_id`: 21, `purchase_logistics_id`: 0, `status`: 20, `src_order_id`: 11, `version_id`: 5, `warehouse_id`: 4, `logistics_id`: 6, `goods_count`: 3, `post_fee`: 0}'},"
            + " 'wms.stockin.Purchase.getDetail': [{'rec_id': 211, 'spec_id': 7, 'spec_no': 'A1', 'expect_num': 5, 'num': 3, 'sn_type': 0, 'unit_ratio': 1}],"
            + " 'purchase.PurchaseOrder.getPurchaseOrderInfo': {'json_value': '{`expect_arrive_time`: null, `postfee_pay_type`: 1}'},"
            + " 'purchase.PurchaseOrder.queryUsefulPurchaseLogistics': [{'rec_id': 31, 'logistics_id': 7, 'logistics_name': 'L7', 'logistics_no': 'YT9', 'post_fee': 5}]}}"),
            "open StockInPurchaseWindow {\"StockinOrderId\": 21}", "click #btn_logistics", "click #purchase_order_logistics_list1>tr[rec_id=31]", "click #btn_ok",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The carrier comes from the purchase's logistics: the carrier select is locked and the button picks it.
        Assert.Contains("CLOSE StockinOrderLogisticsWindow 1", output);
        // Carrier 7 and number YT9 come from row 31, not from the order's own logistics_id 6.
        Assert.Contains("CALL wms.stockin.Purchase.update [\"{\\\"warehouse_id\\\":4,\\\"reason_id\\\":0,\\\"logistics_id\\\":7,\\\"logistics_no\\\":\\\"YT9\\\",", output);
        // The picked row's rec_id 31 is kept as purchase_logistics_id, whereas the loaded order
        // had 0.
        Assert.Contains("\\\"purchase_logistics_id\\\":31}", output);
    }

    /// <summary>
    /// The same barcode is scanned twice with only one available, so the row holds 2 against an
    /// available 1. The save then fills the error list, and after the later continue click the two
    /// are inserted.
    /// </summary>
    [Fact]
    public void OtherStockOutRowsAreCheckedAgainstTheirAvailableStockWhenSaved()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", " + Scan + ","
            + " 'wms.stockother.Out.getSpecForNewOrderAdapter': {'spec_id': 11, 'spec_no': 'S11', 'goods_name': '杯子', 'base_unit_name': '无', 'unit_ratio': 1, 'defect': 0, 'avaliable_num': 1, 'stock_num': 1},"
            + " 'wms.stockother.Out.insert': {'json_value': '22'}}}"),
            "open StockOtherOutWindow", "set #warehouse_list 4", "set #edt_barcode 690", "click #btn_barcode", "set #edt_barcode 690", "click #btn_barcode",
            "click #stock_other_out_btn_continue", "click #btn_save", "dump #error_list", "click #stock_other_out_btn_continue", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Warehouse 4 and target 11 are the first two arguments, as in the stock-in lookup.
        Assert.Contains("CALL wms.stockother.Out.getSpecForNewOrderAdapter [4,11,0]", output);
        // Two scanned against one available: the save lists the goods by name before it goes on.
        Assert.Contains("td[field=goods_name][first] \"杯子\"\n    td[field=error] \"出库量大于可出库量\"", output);
        // The insert carries the chosen warehouse 4 in its header.
        Assert.Contains("CALL wms.stockother.Out.insert [\"{\\\"warehouse_id\\\":4,", output);
        // Two scans of target_num 1 each give the row a quantity of 2, sent as a string.
        Assert.Contains("[{\\\"num\\\":\\\"2\\\"", output);
        Assert.Contains("ALERT 保存成功", output);
    }

    /// <summary>
    /// Saving with no warehouse alerts first. Choosing warehouse 4 queries its stock, row 11 is
    /// checked and moved to the selected list with btn_add, and a remark typed on that row is saved
    /// with it.
    /// </summary>
    [Fact]
    public void StockCountIsSavedWithTheGoodsAddedForTheServerWarehouseChosen()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ","
            + " 'wms.StockSpec.query': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'S11', 'goods_name': '杯子', 'stock_num': 5}],"
            + " 'wms.StockPd.insert': {'json_value': '31'}}}"),
            "open StockPdWindow", "click #btn_save", "set #sel_warehouse_list 4", "check #stock_goods_list>tr[rec_id=11]", "click #btn_add",
            "set #select_goods_list>tr>td>[field=remark] 复盘", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The \n ties the alert to the first save click, made before any warehouse was set.
        Assert.Contains("> click #btn_save\nALERT 请选择盘点仓库", output);
        // The stock query is filtered only by the chosen warehouse, passed as a JSON string
        // argument.
        Assert.Contains("CALL wms.StockSpec.query [\"{\\\"warehouse_id\\\":4}\"]", output);
        Assert.Contains("CALL wms.StockPd.insert [\"{\\\"warehouse_id\\\":4,\\\"mode\\\":0,\\\"defect_mode\\\":0,\\\"operator_id\\\":0,\\\"remark\\\":\\\"\\\"}\",\"[{\\\"remark\\\":\\\"\\\\u590d\\\\u76d8\\\",\\\"spec_id\\\":\\\"11\\\",\\\"position_id\\\":0}]\",0]", output);
        Assert.Contains("ALERT 保存成功", output);
    }

    /// <summary>
    /// The entry window first refuses to save without a count order. The order picked in
    /// #stock_pd_list loads warehouse 4 and row 31 with position 0. After a counted quantity of 8
    /// is typed, saving asks for a position, and only after position 41 is picked does the save go
    /// through.
    /// </summary>
    [Fact]
    public void CountEntryOfAServerWarehouseNeedsAPositionForACountedRowAndSavesIt()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ","
            + " 'wms.StockPd.query': [{'rec_id': 3, 'pd_no': 'PD3', 'warehouse_id': 4}], 'wms.StockPd.get': {'rec_id': 3, 'pd_no': 'PD3', 'warehouse_id': 4, 'status': 30, 'mode': 1, 'defect_mode': 0, 'remark': ''},"
            + " 'wms.StockPd.getEntryDetail': [{'rec_id': 31, 'spec_id': 9, 'spec_no': 'A1', 'stock_num': 5, 'base_unit_id': 0, 'unit_ratio': 1, 'defect': 0, 'batch_id': 0, 'position_id': 0, 'sn_type': 0}],"
            + " 'setting.WarehousePosition.getZoneList': [{'zone_id': 9, 'zone_no': 'A'}], 'setting.WarehousePosition.queryBySpec': [{'rec_id': 41, 'position_no': 'B-01'}],"
            + " 'setting.WarehousePosition.getZone': {'json_value': '{`type`:2}'}}}"),
            "open StockPdEntryWindow", "click #btn_save", "click #btn_pd_select", "check #stock_pd_list>tr[rec_id=3]", "click #btn_ok",
            "set #stock_pd_detail_list>tr[rec_id=31]>td>input[field=new_num] 8", "click #btn_save", "click #stock_pd_detail_list>tr[rec_id=31] .sel_pos",
            "check #position_list>tr[rec_id=41]", "dblclick #position_list>tr[rec_id=41]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first save comes before any count order is chosen.
        Assert.Contains("> click #btn_save\nALERT 请先选择盘点单", output);
        // Row 31 was loaded with position_id 0 and now has new_num 8, so this save is refused.
        Assert.Contains("ALERT 货位未指定", output);
        // The position picker opens as a modal window and lists the zones of the order's warehouse
        // 4, with -1 passed as the second argument.
        Assert.Contains("OPEN PositionSelectWindow modal\nCALL setting.WarehousePosition.getZoneList [4,-1]", output);
        // There is one entrySave in all, because the save refused for the missing position wrote
        // nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.StockPd.entrySave"));
        // The arguments are the count order 3, an empty string, and then the rows, with the typed
        // 8 as a string.
        Assert.Contains("CALL wms.StockPd.entrySave [3,\"\",\"[{\\\"new_num\\\":\\\"8\\\",", output);
        // Position 41 from the double-clicked row is sent as a string, and the save alert follows
        // the call directly.
        Assert.Contains("\\\"position_id\\\":\\\"41\\\",\\\"defect\\\":0}]\"]\nALERT 保存盘点", output);
    }

    /// <summary>
    /// Goods row 11 is added for warehouse 4 and saved with no target position, which only fills
    /// the error list. The row's own button then sets position 41, the batch menu replaces it with
    /// 42, and the second save writes 42.
    /// </summary>
    [Fact]
    public void DefectChangeRowsTakeATargetPositionFromTheRowAndTheMenu()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ","
            + " 'wms.stockdefect.DefectChange.queryByDetail': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'S11', 'goods_name': '杯子', 'stock_num': 5, 'total_stock_num': 5, 'avaliable_num': 5, 'unit_ratio': 1, 'unit_name': '无', 'defect': 0, 'batch_id': 0, 'from_position_id': 7, 'sn_type': 0}],"
            + " 'setting.WarehousePosition.getZoneList': [{'zone_id': 9, 'name': 'A区'}], 'setting.WarehousePosition.queryBySpec': [{'rec_id': 41, 'position_no': 'B-01'}, {'rec_id': 42, 'position_no': 'B-02'}],"
            + " 'setting.WarehousePosition.getZone': {'json_value': '{`type`:2}'}, 'wms.stockdefect.DefectChange.create': {'json_value': '61'}}}"),
            "open StockDefectChangeWindow", "set #warehouse_id 4", "check #stock_goods_list>tr[rec_id=11]", "click #btn_add", "click #btn_save", "dump #error_list",
            "click #stock_defect_change_btn_break", "click #select_goods_list>tr .btn_sel_pos", "check #position_list>tr[rec_id=41]", "dblclick #position_list>tr[rec_id=41]",
            "dump #select_goods_list>tr:not(.header)", "click #mnu_batch_select_position", "check #position_list>tr[rec_id=42]", "dblclick #position_list>tr[rec_id=42]",
            "dump #select_goods_list>tr:not(.header)", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The goods query sends a type filter of 0, with warehouse 4 as a separate argument.
        Assert.Contains("CALL wms.stockdefect.DefectChange.queryByDetail [\"{\\\"type\\\":0}\",4]", output);
        // Saved before a target position is set, the goods are listed and nothing is written.
        Assert.Contains("td[field=goods_name][first] \"杯子\"\n    td[field=error] \"未选择入库货位\"", output);
        // Of the two saves, only the one after the positions were picked creates the order.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockdefect.DefectChange.create"));
        // The row button and the batch menu open the same position picker, each for warehouse 4.
        Assert.Equal(2, HostRunner.Count(output, "OPEN PositionSelectWindow modal\nCALL setting.WarehousePosition.getZoneList [4,-1]"));
        // After the row button, the row holds position 41 both as a data attribute and as the
        // shown position number B-01.
        Assert.Contains("[data-to_position_id=41]", output);
        Assert.Contains("span[field=to_position_no] \"B-01\"", output);
        // After the menu, the same row shows 42 and B-02, the second position of the queryBySpec
        // answer.
        Assert.Contains("[data-to_position_id=42]", output);
        Assert.Contains("span[field=to_position_no] \"B-02\"", output);
        // With a target position picked, the goods are saved to it.
        Assert.Contains("\\\"to_position_id\\\":\\\"42\\\",\\\"rec_id\\\":0}]\",\"[]\",0,\"\"]", output);
    }

    /// <summary>
    /// Opening with 7 loads order 7 for editing, and its detail row 3 has no real unit. The dump
    /// shows that row's unit select with a blank value, disabled, with getAuxByBaseId as its
    /// delay_fill source.
    /// </summary>
    [Fact]
    public void ADefectChangeOrderOpenedForEditShowsItsRowsWithTheUnitFixedWhereItHasNone()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'wms.stockdefect.DefectChange.getDefectChange': {'defect_change_id': 7, 'status': 20, 'warehouse_id': 4},"
            + " 'wms.stockdefect.DefectChange.getDefectChangeDetail': [{'rec_id': 3, 'spec_id': 11, 'spec_no': 'S11', 'num': 2, 'unit_name': '无', 'unit_ratio': 1, 'sn_type': 0}]}}"),
            "open StockDefectChangeWindow 7", "dump #select_goods_list>tr[rec_id=3]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The \n checks that this window opens without the modal marker the picker windows carry.
        Assert.Contains("OPEN StockDefectChangeWindow\n", output);
        // The value after = is blank and the select is disabled.
        Assert.Contains("select[field=unit_id][delay_fill=setting.MeasureUnit.getAuxByBaseId] =  {disabled}", output);
    }

    /// <summary>
    /// Both rows are added, and the import button is clicked while row 11 still has no serial
    /// scanned.
    /// </summary>
    [Fact]
    public void DefectChangeGoodsImportedWithAStrongSerialRowNotYetScannedKeepTheRowsAfterIt()
    {
        // Row is a template in which ID becomes the rec_id, the spec_id and the digits of spec_no,
        // and SN becomes the sn_type. This makes row 11 a serial row with sn_type 1 and row 12 a
        // plain row with sn_type 0.
        const string Row = "{'rec_id': ID, 'spec_id': ID, 'spec_no': 'SID', 'stock_num': 5, 'total_stock_num': 5, 'avaliable_num': 5, 'unit_ratio': 1, 'unit_name': '无', 'defect': 0, 'batch_id': 0, 'from_position_id': 7, 'sn_type': SN}";
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'wms.stockdefect.DefectChange.queryByDetail': [" + Row.Replace("ID", "11").Replace("SN", "1") + ", "
            + Row.Replace("ID", "12").Replace("SN", "0") + "], 'wms.stockdefect.DefectChange.importDefectChangeGoods': [{'rec_id': 0, 'error_message': ''}]}, 'returns': {'importQuery': 1}}"),
            "open StockDefectChangeWindow", "set #warehouse_id 4", "check #stock_goods_list>tr[rec_id=11]", "check #stock_goods_list>tr[rec_id=12]", "click #btn_add",
            "click [import_code=stock_defect_change_goods] button", "dump #select_goods_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The import answers one row with rec_id 0 and an empty error message.
        Assert.Contains("CALL wms.stockdefect.DefectChange.importDefectChangeGoods [1,", output);
        // The unscanned row has no quantity to bring back; the goods row after it comes back with its quantity.
        Assert.Contains("edit[field=num] \"1\"", output);
        // Row 12, which follows the unscanned serial row, is still in the list after the import.
        Assert.Contains("td[field=spec_no] \"S12\"", output);
    }

    /// <summary>
    /// Rows 11 and 12 are both serial rows, and N11 and N12 are scanned on them. A checked row is
    /// then deleted, the goods are added again, and N12 is scanned on row 12 once more.
    /// </summary>
    [Fact]
    public void SerialsOfEveryDeletedStrongSerialDefectChangeRowCanBeScannedAgain()
    {
        // Every row from this template has sn_type 1. getSN is answered per serial number: N11 for
        // spec 11 and N12 for spec 12.
        const string Row = "{'rec_id': ID, 'spec_id': ID, 'spec_no': 'SID', 'stock_num': 5, 'total_stock_num': 5, 'avaliable_num': 5, 'unit_ratio': 1, 'unit_name': '无', 'defect': 0, 'batch_id': 0, 'from_position_id': 7, 'sn_type': 1}";
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'wms.stockdefect.DefectChange.queryByDetail': [" + Row.Replace("ID", "11") + ", " + Row.Replace("ID", "12") + "],"
            + " 'wms.stockout.Base.getSN [`N11`]': {'json_value': '{`spec_id`:11,`defect`:0,`status`:20}'}, 'wms.stockout.Base.getSN [`N12`]': {'json_value': '{`spec_id`:12,`defect`:0,`status`:20}'},"
            + " 'wms.stockout.Base.scan': {'json_value': '{`multiple`:false,`is_suite`:false,`target_id`:11,`target_num`:1,`sn_type`:1,`sn_id`:5,`sn_no`:`N`,`defect`:0,`extracted_barcode`:``}'}}}"),
            "open StockDefectChangeWindow", "set #warehouse_id 4", "check #stock_goods_list>tr[rec_id=11]", "check #stock_goods_list>tr[rec_id=12]", "click #btn_add",
            "click #select_goods_list>tr[data-spec_id=11]", "set #serial_number N11", "click #btn_serial", "click #select_goods_list>tr[data-spec_id=12]", "set #serial_number N12",
            "click #btn_serial", "check #select_goods_list>tr[data-spec_id=11]", "click #btn_delete", "click #btn_add", "click #select_goods_list>tr[data-spec_id=12]",
            "set #serial_number N12", "click #btn_serial", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Two scan calls for N12 show that the serial was scanned again after the delete.
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.stockout.Base.scan [4,\"N12\",0]"));
        // No alert appears at all, so neither scan of N12 was refused.
        Assert.DoesNotContain("ALERT", output);
    }

    /// <summary>
    /// Row 11 has serial N11 scanned, and then the copy-available button fills the quantities. The
    /// serial row must stay at its one scanned serial, while row 12, with sn_type 0, takes its
    /// available 5.
    /// </summary>
    [Fact]
    public void CopyingTheAvailableCountLeavesAStrongSerialDefectChangeRowAtItsScannedSerials()
    {
        const string Row = "{'rec_id': ID, 'spec_id': ID, 'spec_no': 'SID', 'stock_num': 5, 'total_stock_num': 5, 'avaliable_num': 5, 'unit_ratio': 1, 'unit_name': '无', 'defect': 0, 'batch_id': 0, 'from_position_id': 7, 'sn_type': SN}";
        // Only N11 is scanned here, so only its getSN lookup is answered.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'wms.stockdefect.DefectChange.queryByDetail': [" + Row.Replace("ID", "11").Replace("SN", "1") + ", "
            + Row.Replace("ID", "12").Replace("SN", "0") + "], 'wms.stockout.Base.getSN [`N11`]': {'json_value': '{`spec_id`:11,`defect`:0,`status`:20}'},"
            + " 'wms.stockout.Base.scan': {'json_value': '{`multiple`:false,`is_suite`:false,`target_id`:11,`target_num`:1,`sn_type`:1,`sn_id`:5,`sn_no`:`N`,`defect`:0,`extracted_barcode`:``}'}}}"),
            "open StockDefectChangeWindow", "set #warehouse_id 4", "check #stock_goods_list>tr[rec_id=11]", "check #stock_goods_list>tr[rec_id=12]", "click #btn_add",
            "click #select_goods_list>tr[data-spec_id=11]", "set #serial_number N11", "click #btn_serial", "click #btn_copy_avaliable",
            "dump #select_goods_list>tr>td>edit[field=num]", "dump #defect_change_count", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The serial row keeps its one scanned serial; the other row takes its available count.
        Assert.Contains("edit[field=num] {disabled} \"1.0\"\n  edit[field=num] \"5\"", output);
        // Traced: 1 scanned serial on row 11 plus 5 available on row 12 gives the total 6.0.
        Assert.Contains("#defect_change_count = 6.0", output);
    }
}
