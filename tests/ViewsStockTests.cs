/*
 * Drives the stock query, move, barcode print and outer-warehouse adjust windows with canned
 * server records and checks the calls each sends. Warehouses is the shared list of the user's
 * warehouses, 6 and 7, joined into the calls object. A test chooses one of them and asserts that
 * its id shows up in the query or the save. The stock query tests start from one searched spec
 * row, 71 for spec 11, and reach alarm stock, stock changes and position moves through its bottom
 * tabs and menus.
 */
using Xunit;

// Stock views (issue 27): lists of server records are filled by the calls their views name, so the
// user's own warehouses are chosen and sent, and a loaded order shows its own warehouse; the elements
// that a screen reads on a job's path are in its view (barcode labels printed through a template, a
// spec's alarm stock refreshed and saved, a spec's stock changes listed by tab, stock moved to a default position,
// an outer warehouse's failed deductions adjusted).
public class ViewsStockTests
{
    const string Warehouses = "'setting.Warehouse.mine': [{'id': 6, 'name': '六号仓'}, {'id': 7, 'name': '七号仓'}]";

    [Fact]
    public void TheMoveListSendsTheServersWarehouseChosen()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + "}}"),
            "open StockMoveQueryWindow", "set [qp=warehouse_id] 6", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Setting the filter reloads the warehouses and then queries the moves, with the chosen id
        // as a string.
        Assert.Contains("> set [qp=warehouse_id] 6\nCALL setting.Warehouse.mine []\nCALL wms.MoveOrder.query [\"{\\\"warehouse_id\\\":\\\"6\\\",", output);
    }

    [Fact]
    public void AMoveOrderOpensAndSavesWithItsOwnWarehouse()
    {
        // Move order 12 is stored in warehouse 7, not in the first listed warehouse, 6.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses
            + ", 'wms.MoveOrder.get': {'rec_id': 12, 'warehouse_id': 7, 'type': 0, 'flag_id': 0, 'status': 10, 'remark': ''}}}"),
            "open StockMoveWindow 12", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening the order loads the zones of its own warehouse 7.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [7]", output);
        Assert.Contains("CALL wms.MoveOrder.update [\"{\\\"warehouse_id\\\":7,", output);
    }

    [Fact]
    public void BarcodeLabelsPrintThroughATemplate()
    {
        // The template has one barcode node with its text prefix, and printers lists P1 as the
        // only printer.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'goods.Barcode.scan': [{'target_id': 11, 'is_suite': 0, 'target_num': 1, 'sn_type': 0}],"
            + " 'wms.StockBarcode.querySome': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'S1', 'barcode': '690', 'goods_name': '杯子'}],"
            + " 'setting.PrintTemplate.getAvailableByType': [{'rec_id': 3, 'title': 'T3'}], 'setting.SysSetting.getBatch': {'json_value': '{}'},"
            + " 'setting.PrintTemplate.get': {'json': '{`width`:60,`height`:20,`nodes`:[{`field`:`barcode`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`条码:`,`height`:5}]}', 'is_disabled': 0}},"
            + " 'printers': ['P1']}"),
            "open StockBarCodePrintWindow", "set #warehouse_list 6", "set #print_type 1", "set #print_template 3", "set #printer_list P1",
            "set #edt_barcode 690", "click #btn_barcode", "click #btn_print", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The scanned spec ids go as a JSON list, with the chosen warehouse 6.
        Assert.Contains("CALL wms.StockBarcode.querySome [\"[11]\",6]", output);
        // Exactly one page goes to P1, with the node's text followed by the scanned barcode.
        Assert.Equal(1, HostRunner.Count(output, "PRINT P1 条码 page 1: 条码: 690"));
    }

    [Fact]
    public void ASpecsAlarmStockIsRefreshedAndSavedFromTheStockQuery()
    {
        // Alarm record 5 has safe stocks of 4 and 9, and selectAlarmStock proposes 12 and 20.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.StockSpec.query': [{'rec_id': 71, 'spec_id': 11, 'spec_no': 'A1'}],"
            + " 'wms.StockSpec.getRealAlarmAdapter': [{'rec_id': 5, 'warehouse_name': '六号仓'}], 'wms.StockSpec.getAlarmAdapter': {'rec_id': 5, 'spec_id': 11,"
            + " 'warehouse_id': 6, 'alarm_type': 3, 'sales_rate_type': 0, 'cycle_days': 30, 'max_days': 2, 'min_days': 2, 'num7_weight': 50, 'num14_weight': 30,"
            + " 'num30_weight': 20, 'alarm_days': 7, 'alarm_days_upper': 15, 'safe_stock': 4, 'safe_stock_upper': 9},"
            + " 'wms.StockSpec.selectAlarmStock': {'safe_stock': 12, 'safe_stock_upper': 20}}}"),
            "open StockQueryWindow", "click #btn_search", "check #stock_spec_list>tr[rec_id=71]", "click #stock_spec_list>tr[rec_id=71]",
            "click #bottom_tabs .strip [panel=alarm_stock_spec]", "check #alarm_stock_spec_list>tr[rec_id=5]", "dblclick #alarm_stock_spec_list>tr[rec_id=5]",
            "click #btn_refresh", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Refresh sends the form as an object rather than a JSON string, still holding the stored
        // safe stocks 4 and 9. sales_rate_type and alarm_type go as strings, and the spec and
        // warehouse ids as numbers.
        Assert.Contains("CALL wms.StockSpec.selectAlarmStock [{\"alarm_days\":7,\"alarm_days_upper\":15,\"safe_stock\":4,\"safe_stock_upper\":9,\"rec_id\":5,"
            + "\"sales_rate_type\":\"0\",\"alarm_type\":\"3\",\"spec_id\":11,\"warehouse_id\":6}]", output);
        // The save sends the refreshed safe stocks 12 and 20 and keeps alarm days of 7 and 15.
        Assert.Contains("CALL wms.StockSpec.updateAlarmStock [\"{\\\"alarm_days\\\":7,\\\"alarm_days_upper\\\":15,\\\"safe_stock\\\":12,\\\"safe_stock_upper\\\":20,", output);
        // Once the editor closes, the spec's alarm rows are reloaded for row 71.
        Assert.Contains("CLOSE SpecChgAlarmStockWindow 1\nCALL wms.StockSpec.getRealAlarmAdapter [71]", output);
    }

    [Fact]
    public void ASpecsStockChangesAreListedByTabAndOpenTheirStockOut()
    {
        // History row 1 is a type-2 change whose stockio_id 5 is the stock-out that Base.get
        // loads.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'wms.StockSpec.query': [{'rec_id': 71, 'spec_id': 11, 'spec_no': 'A1'}],"
            + " 'wms.StockSpec.changeHistoryQuery': [{'rec_id': 1, 'stockio_id': 5, 'type': 2, 'order_no': 'CK5', 'src_order_type': 1}],"
            + " 'wms.stockout.Base.get': {'rec_id': 5, 'stockout_no': 'CK5', 'goods_count': 2}}}"),
            "open StockQueryWindow", "set #warehouse_list 6", "click #btn_search", "check #stock_spec_list>tr[rec_id=71]", "click #mnu_stock_change",
            "set #stockout_detail_select 1", "click #bottom_tabs .strip [panel=stock_out_change_list]",
            "check #stock_out_change_list>tr[rec_id=1]", "dblclick #stock_out_change_list>tr[rec_id=1]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening the stock changes queries with type 0. The warehouse goes as a string and defect
        // as false.
        Assert.Contains("CALL wms.StockSpec.changeHistoryQuery [\"{\\\"warehouse_id\\\":\\\"6\\\",\\\"spec_id\\\":11,\\\"defect\\\":false,\\\"type\\\":0}\"]", output);
        // The stock-out tab queries again with type 2.
        Assert.Contains("> click #bottom_tabs .strip [panel=stock_out_change_list]\nCALL wms.StockSpec.changeHistoryQuery [\"{\\\"warehouse_id\\\":\\\"6\\\",\\\"spec_id\\\":11,\\\"defect\\\":false,\\\"type\\\":2}\"]", output);
        Assert.Contains("OPEN StockOutWindow modal", output);
        // Double-clicking the change opens stock-out 5 as a modal window and loads its executed
        // detail.
        Assert.Contains("CALL wms.stockout.Base.getExecuteDetail [5]", output);
    }

    [Fact]
    public void StockOnAPositionIsMovedToTheDefaultPositionOfAZone()
    {
        // Spec 11 has 5 at position 31, and the default position of zone 9 is position 32.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'wms.StockSpec.query': [{'rec_id': 71, 'spec_id': 11, 'spec_no': 'A1'}],"
            + " 'wms.StockSpec.getStockDetailAdapter': [{'rec_id': 3, 'position_id': 31, 'position_no': 'A-1', 'batch_id': 0, 'expire_date': '', 'stock_num': 5, 'reserve_num': 0}],"
            + " 'setting.WarehousePosition.getZoneList': [{'zone_id': 9, 'name': 'Z9'}], 'wms.StockShelve.toDefaultPosition': {'position_id': 32, 'position_no': 'A-2'},"
            + " 'wms.MoveOrder.fastMoveCreate': {'json_value': '[]'}}}"),
            "open StockQueryWindow", "set #warehouse_list 6", "click #btn_search", "check #stock_spec_list>tr[rec_id=71]", "click #stock_spec_list>tr[rec_id=71]",
            "click #bottom_tabs .strip [panel=goods_stock_detail]", "check #goods_stock_detail_list>tr[rec_id=3]", "click #mnu_stock_move_position",
            "set #zone_list 9", "click #btn_use_default_position", "set #move_num 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The default position is asked for warehouse 6, zone 9 and spec 11, with 0 last.
        Assert.Contains("CALL wms.StockShelve.toDefaultPosition [6,9,11,0]", output);
        // Moving 2 from position 31 to position 32 sends the count as 2.0.
        Assert.Contains("CALL wms.MoveOrder.fastMoveCreate [\"{\\\"warehouse_id\\\":6}\",\"{\\\"from_position_id\\\":31,\\\"to_position_id\\\":32,\\\"spec_id\\\":11,\\\"num\\\":2.0,", output);
        Assert.Contains("ALERT 移位完成\nCLOSE StockMovePosition 1", output);
    }

    [Fact]
    public void AnOuterWarehousesFailedDeductionsAreAdjustedAsTheirGoodsAre()
    {
        // Outer warehouse 8 has one row for spec 11 that is short by 3.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.outerMine': [{'id': 8, 'name': '外仓'}],"
            + " 'wms.StockAdjust.getDeductionStat': [{'rec_id': 1, 'warehouse_id': 8, 'spec_id': 11, 'spec_no': 'A1', 'defect': 0, 'batch_id': 0, 'expire_date': '', 'not_stock_num': 3}],"
            + " 'wms.StockAdjust.autoCreateOrder': {'json_value': '[]'}}}"),
            "open OuterWarehouseStockAdjustWindow", "set [qp=warehouse_id] 8", "click #btn_search", "check #stock_not_meet_list>tr[rec_id=1]",
            "click #stock_not_meet_list>tr[rec_id=1]", "click #btn_manual_adjust", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouse filter goes in the query as a string.
        Assert.Contains("CALL wms.StockAdjust.getDeductionStat [\"{\\\"warehouse_id\\\":\\\"8\\\"}\"]", output);
        // Clicking the row loads its order detail with the row's warehouse, spec and defect as
        // numbers.
        Assert.Contains("CALL wms.StockAdjust.getOrderDetail [\"{\\\"warehouse_id\\\":8,\\\"spec_id\\\":11,\\\"defect\\\":0,", output);
        Assert.Contains("CALL wms.StockAdjust.autoCreateOrder [\"{\\\"warehouse_id\\\":8,", output);
        // The manual adjust sends the shortfall of 3 as 3.0, with defect sent as false.
        Assert.Contains("[{\\\"spec_id\\\":11,\\\"batch_id\\\":0,\\\"remark\\\":\\\"\\\",\\\"num\\\":3.0,\\\"defect\\\":false,", output);
    }

    [Fact]
    public void AnAdjustmentListedWithoutAWarehouseFilterTakesTheRowsWarehouse()
    {
        // Same data as above, but no warehouse filter is set and no search is clicked.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.outerMine': [{'id': 8, 'name': '外仓'}],"
            + " 'wms.StockAdjust.getDeductionStat': [{'rec_id': 1, 'warehouse_id': 8, 'spec_id': 11, 'spec_no': 'A1', 'defect': 0, 'batch_id': 0, 'expire_date': '', 'not_stock_num': 3}],"
            + " 'wms.StockAdjust.autoCreateOrder': {'json_value': '[]'}}}"),
            "open OuterWarehouseStockAdjustWindow", "check #stock_not_meet_list>tr[rec_id=1]", "click #btn_manual_adjust", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouse 8 still comes from the checked row.
        Assert.Contains("CALL wms.StockAdjust.autoCreateOrder [\"{\\\"warehouse_id\\\":8,", output);
    }
}
