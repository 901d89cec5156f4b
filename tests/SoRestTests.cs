/*
 * Covers the remaining stock windows through HostRunner.Run: refund remark templates, position
 * stock with batch move and log, history stock-out queries, goods needing supply, the supply
 * pre-edit and barcode printing. Each test supplies its own replies. Some reply keys name a method
 * together with its arguments, such as a SysSetting.get for one key, so only that exact call is
 * answered. Every test fails if any ERROR line appears in the transcript.
 */
using Xunit;

// The rest of the other stock-out part: the refund remark templates (with and without return),
// the position stock and its log, the history stock-out queries and the goods in need of supply.
public class SoRestTests
{
    [Fact]
    public void RefundRemarkTemplatesAppendTheClickedItemAndSaveUnderTheirOwnKeys()
    {
        // The batch settings reply is an empty object, so only the refund template has a stored
        // value. The not-return template starts empty because no reply is given for its key.
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.getBatch"": {""json_value"": ""{}""},
            ""setting.SysSetting.get [\""smart_stockin_remark_upload_content\""]"": {""value"": ""退款{.订单编号.}""}}}",
            "open RemarkUploadWindow", "click #btn_set_refund_remark_template", "click #options > button:nth-child(2)", "click #btn_save",
            "click #btn_set_refund_not_return_remark_template", "click #options", "click #options > button:nth-child(1)", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The clicked second option is appended after the stored text rather than replacing it.
        Assert.Contains("CALL setting.SysSetting.set [\"smart_stockin_remark_upload_content\",\"退款{.订单编号.}{.退款金额.}\",\"system\"]", output);
        // A click on the options box itself adds nothing.
        Assert.Contains("CALL setting.SysSetting.set [\"refund_not_return_remark_upload_content\",\"{.订单编号.}\",\"system\"]", output);
        // Saving closes the template window with result 1.
        Assert.Contains("CLOSE RefundNotReturnRemarkTemplateEditWindow 1", output);
    }

    [Fact]
    public void PositionStockBatchMoveRefusesNoRowsOrNoWarehouseThenDeletesACancelledMoveOrder()
    {
        // The position log setting is 1. batchMoveCreate returns move order 88, which the later
        // close deletes.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [\\'sys_stock_spec_position_log\\']': {'value': '1'}, 'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}],"
            + "'wms.StockSpec.queryPosition': [{'rec_id': 5, 'position_no': 'A-1'}, {'rec_id': 6, 'position_no': 'A-2'}], 'setting.WarehousePosition.queryBySpec': [{'rec_id': 31, 'position_no': 'B-9'}],"
            + "'setting.WarehousePosition.getZoneTypeByPosition': {'json_value': '1'}, 'wms.MoveOrder.batchMoveCreate': {'json_value': '88'}}}"),
            "open StockPositionQueryWindow", "click #mnu_stock_batch_move", "check #stock_spec_list > tr[rec_id=5]", "click #mnu_stock_batch_move",
            "set #warehouse_list 2", "check #stock_spec_list > tr[rec_id=5]", "check #stock_spec_list > tr[rec_id=6]", "click #mnu_stock_batch_move",
            "check #position_list > tr[rec_id=31]", "dblclick #position_list > tr[rec_id=31]", "close",
            "check #stock_spec_list > tr[rec_id=6]", "dblclick #stock_spec_list > tr[rec_id=6]", "close", "click #opt_query_mode > option[mode=1]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #mnu_stock_batch_move\nALERT 请选择要批量移位的货品", output);
        Assert.Contains("> click #mnu_stock_batch_move\nALERT 请选择仓库", output);
        // Rows 5 and 6 go into one move to position 31, which is picked by double click in the
        // position list.
        Assert.Contains("CALL wms.MoveOrder.batchMoveCreate [2,\"[5,6]\",31,1]\nOPEN StockMoveWindow modal", output);
        // Closing the move window with 2 removes move order 88 again.
        Assert.Contains("CLOSE StockMoveWindow 2\nCALL wms.MoveOrder.batchMoveDelete [88]", output);
        // Double clicking row 6 opens its log, which is queried by the row's rec_id 6.
        Assert.Contains("OPEN StockPositionQueryLogWindow modal\nCALL wms.StockSpec.getPositionLogAdapter [6]", output);
        // Switching to query mode 1 reruns the search as a detail query for warehouse 2.
        Assert.Contains("CALL wms.StockSpec.queryDetail [\"{\\\"warehouse_id\\\":\\\"2\\\"}\"]", output);
    }

    [Fact]
    public void HistoryStockoutsShowTheRowsReceiverMarkedWhenMaskedAndItsDetailsAndNotes()
    {
        // The receiver name and mobile arrive masked. The row's src_order_id 70 is the id the note
        // query uses later.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.HisStockout.hisquery': [{'rec_id': 7, 'stockout_no': 'CK7', 'src_order_id': 70,"
            + "'receiver_name': '张*', 'receiver_mobile': '138****0000', 'receiver_telno': '', 'buyer_nick': 'nick', 'receiver_address': '路1号'}]}}"),
            "open StockSalesQueryHistoryWindow", "set [qp=stockout_no] CK7", "click #btn_search", "check #stock_sales_list > tr[rec_id=7]",
            "click #stock_sales_list > tr[rec_id=7]", "dump #sales_trade_detail", "click [panel=stock_sales_detail]", "click [panel=note_list]",
            "open StockSalesDetailHistoryWindow", "set [qp=stockout_no] CK7", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.HisStockout.hisquery [\"{\\\"stockout_no\\\":\\\"CK7\\\"}\",null]", output);
        // In the dump the masked mobile is marked fuzzy, while the unmasked buyer nick is shown
        // plain.
        Assert.Contains("#receiver_mobile[fuzzy] = 138****0000", output);
        Assert.Contains("#buyer_nick = nick", output);
        Assert.Contains("CALL wms.stockout.HisStockout.getHisDetail [7]", output);
        // Notes are queried with 1 and the source order id 70, not with the stock-out id 7.
        Assert.Contains("CALL setting.CommonNote.queryByOrder [1,70]", output);
        Assert.Contains("CALL wms.stockout.HisStockout.hisDetailQuery [\"{\\\"stockout_no\\\":\\\"CK7\\\"}\"]", output);
    }

    [Fact]
    public void NeedSupplyByZoneQueriesTheWarehouseAndHidesTheCheckedGoods()
    {
        // Setting sales_stock_supply_goods_by_zone to 1 makes the window load zones and use the
        // by-zone query.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [\\'sales_stock_supply_goods_by_zone\\']': {'value': '1'},"
            + "'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.StockShelve.needSupplyGoodsByZone': [{'rec_id': 4, 'spec_id': 40, 'spec_no': 'S4'}]}}"),
            "open StockShelveNeedSupplyWindow", "set [qp=warehouse_id] 2", "check #need_supply_query_list > tr[rec_id=4]",
            "click #need_supply_query_list > tr[rec_id=4]", "click [panel=effect_stockout_detail]", "click #mnu_mark_neednt", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [2,2]\nCALL wms.StockShelve.needSupplyGoodsByZone [\"{\\\"warehouse_id\\\":\\\"2\\\"}\"]", output);
        // Clicking the row loads its position stock by rec_id 4. The effect panel and the hide
        // call use spec_id 40 instead.
        Assert.Contains("CALL wms.StockSpec.getPositionStockAdapter [4]", output);
        Assert.Contains("CALL wms.StockSpec.getEffectStockoutOrder [2,0,40,0]", output);
        Assert.Contains("CALL wms.StockShelve.hideGoods [2,0,\"[40]\",1]", output);
    }

    [Fact]
    public void SupplyPreEditAddsCheckedGoodsAndSavesOnlyWhenAnOverReserveIsConfirmed()
    {
        // The goods row has num 8 at 4 per auxiliary unit, with only 5 reserved, so it exceeds the
        // reserve.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.WarehousePosition.getZoneList': [{'zone_id': 3, 'name': '拣货区'}],"
            + "'setting.Employee.allPerson': [{'id': 9, 'name': 'amy'}], 'wms.StockShelve.markSupplyPreMoveOrder': {'json_value': '77'},"
            + "'wms.StockShelve.supplyPreGoodsQuery': [{'rec_id': 1, 'spec_id': 11, 'spec_no': 'S1', 'stock_num': 20, 'preserve_stock_num': 5, 'unit_ratio': 4, 'num': 8}]}}"),
            "open StockSupplyPreEditWindow", "click #btn_search", "set #warehouse_id 2", "click #btn_search", "check #supply_pre_goods_list > tr[rec_id=1]",
            "click #mnu_add", "set #operator_id 9", "click #mnu_add", "dump #select_goods_list [field=aux_unit_num]", "answer no", "click #btn_save",
            "click #btn_supply_pre_move", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first search has no warehouse and is refused. The second search uses zone 3, the
        // only zone returned.
        Assert.Contains("> click #btn_search\nALERT 请选择仓库", output);
        Assert.Contains("CALL wms.StockShelve.supplyPreGoodsQuery [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"to_zone_id\\\":\\\"3\\\"", output);
        // Adding goods needs an operator to be chosen first.
        Assert.Contains("> click #mnu_add\nALERT 请选择补货员", output);
        // The auxiliary count is num / unit_ratio = 8 / 4 = 2, shown with four decimals.
        Assert.Contains("edit[field=aux_unit_num] \"2.0000\"", output);
        // The queued answer no declines the over-reserve confirmation, so nothing is saved. The
        // pre-move order is refused outright because 8 exceeds the reserve of 5.
        Assert.Contains("CONFIRM 有货品预补量超过备货库存，确认保存？ -> no\n> click #btn_supply_pre_move\nALERT 货品开单量不能超过备货库存", output);
        // The later save is confirmed. It sends the row with an empty pre_num, num 8.0, and the
        // chosen warehouse, zone and operator.
        Assert.Contains("CALL wms.StockShelve.supplyPreGoodsSave [\"[{\\\"pre_num\\\":\\\"\\\",\\\"spec_id\\\":\\\"11\\\",\\\"num\\\":8.0,\\\"warehouse_id\\\":2,\\\"to_zone_id\\\":3,\\\"operator_id\\\":9,\\\"batch_id\\\":0}]\"]", output);
    }

    [Fact]
    public void BarcodePrintAddsAScannedSpecOnceAndCountsItAgainThenRefusesPrintingWithoutAPrinter()
    {
        // The local config presets warehouse 2 for barcode printing. The scan reply maps barcode
        // 690 to spec 11.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'goods.Barcode.scan': [{'target_id': 11, 'is_suite': 0, 'target_num': 1, 'sn_type': 0}],"
            + "'wms.StockBarcode.querySome': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'S1', 'barcode': '690', 'goods_name': '杯子'}]},"
            + "'local': {'config': [{'key': 'stock_barcode_warehouse_id', 'value': '2'}]}}"),
            "open StockBarCodePrintWindow", "click #btn_barcode", "set #edt_barcode 690", "click #btn_barcode", "set #edt_barcode 690", "click #btn_barcode",
            "dump #goods_list edit", "dump #total_num", "click #btn_print", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The window reports that it cannot reach the label printing program; the test only
        // requires that this alert appears.
        Assert.Contains("ALERT 无法连接到BarTender！", output);
        // A scan click with the barcode field empty produces no output at all.
        Assert.Contains("> click #btn_barcode\n> set #edt_barcode 690", output);
        Assert.Contains("CALL goods.Barcode.scan [\"690\"]\nCALL wms.StockBarcode.querySome [\"[11]\",2]", output);
        // Scanning 690 twice keeps a single row and raises its print count to 2, which is also the
        // total.
        Assert.Contains("edit[field=print_count] \"2\"", output);
        Assert.Contains("span#total_num \"2\"", output);
        Assert.Contains("ALERT 请选择打印机！", output);
    }
}
