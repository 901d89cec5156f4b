/*
 * Each test starts the host through HostRunner.Run with a JSON setup of printers and canned
 * replies to server calls, plus a script of window steps (open, set, check, click, dblclick, dump,
 * close, quit), then asserts on the text transcript it returns. The transcript interleaves CALL
 * lines (method and argument list), ALERT, CONFIRM, OPEN and CLOSE with their results, PRINT
 * lines, dumped elements and ERROR lines. Contains checks that span several lines fix the exact
 * order of calls and prompts, so adding or moving a call in a window flow breaks them. The tests
 * share no state, and each one runs its own host.
 */
using Xunit;

// Stock out (stock/stock_out), more lists: the process stock-out list with the editor it opens (a stock
// shortfall listed before the save), the JIT stock-out list, the archived stock-outs (search, tabs,
// unarchive), the stock-out detail lists (details, actual details, defect changes), the pack list with
// its detail export, JIT packing with its stock-out picker and the JIT stock-in number list, the transfer
// stock-out editor (its source order and stock checks), the purchase-return stock-out editor, and the stock-out viewer, pickers and JIT print
// plan that open by class name.
public class SioCStockOutListTests
{
    [Fact]
    public void ProcessStockOutEditorListsAShortfallAndSavesWhenTheUserGoesOn()
    {
        // Row 111 asks for 2 with only 1 available, which gives the shortfall the editor lists.
        // The script saves twice: the first time it leaves the error list through btn_break, and
        // the second time it goes on through stock_out_edit_btn_continue.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'wms.stockout.Process.query': [{'rec_id': 11, 'stockout_no': 'SC11', 'status': 48, 'src_order_id': 70}],
            'wms.stockout.Process.queryOne': {'stockout_id': 11, 'stockout_no': 'SC11', 'status': 48, 'warehouse_id': 1, 'src_order_id': 70, 'goods_count': 2, 'remark': 'p'},
            'wms.stockout.Base.getDetail': [{'rec_id': 111, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 2, 'num2': 2, 'unit_ratio': 1, 'avaliable_num': 1, 'defect': 0, 'base_unit_name': '个'}],
            'wms.stockout.Process.refreshOne': {'stockout_id': 11, 'rec_id': 11, 'stockout_no': 'SC11', 'status': 50}}}"),
            "open ProcessStockOutQueryWindow", "check #stockout_order_list>tr[rec_id=11]", "click #stockout_order_list>tr[rec_id=11]",
            "click #bottom_tabs>.strip>[panel=goods_process_detail]", "dblclick #stockout_order_list>tr[rec_id=11]", "click #btn_save", "dump #error_list",
            "click #btn_break", "click #btn_save", "click #stock_out_edit_btn_continue", "quit");
        // Looking for a newline before ERROR rejects any transcript line that starts with ERROR,
        // while still letting the word appear inside other text.
        Assert.DoesNotContain("\nERROR", output);
        // The material tab is keyed by the source process order.
        Assert.Contains("CALL process.Process.getMaterialDetail [70]", output);
        Assert.Contains("OPEN StockOutProcessWindow modal", output);
        Assert.Contains("CALL wms.stockout.Process.queryOne [11]", output);
        Assert.Contains("td[field=error] \"出库量大于可出库量\"", output);
        // Only the second save reaches the server, because the save made before btn_break must not
        // call update. A count of 1 therefore proves that the break stops the save.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Process.update"));
        // Continue closes the error list with 1 and only then is update called. The remark p and
        // src_order_id 70 come from the queryOne reply, src_order_type goes as 5, and the trailing
        // 0 is what a save sends.
        Assert.Contains("CLOSE ErrorListWindow 1\nCALL wms.stockout.Process.update [\"{\\\"warehouse_id\\\":1,\\\"logistics_id\\\":0,\\\"logistics_no\\\":\\\"\\\",\\\"post_cost\\\":\\\"\\\",\\\"remark\\\":\\\"p\\\",\\\"src_order_id\\\":70,\\\"src_order_type\\\":5,\\\"stockout_id\\\":11,\\\"version_id\\\":0,\\\"flag_id\\\":0}\",\"[]\",\"[]\",0]\nALERT 保存成功\nCLOSE StockOutProcessWindow 1", output);
        // After the editor closes with 1, row 11 is reloaded by its id through refreshOne.
        Assert.Contains("CALL wms.stockout.Process.refreshOne [11]", output);
    }

    [Fact]
    public void JitStockOutListChecksTheChosenOrdersAndListsTheFailures()
    {
        // batchCheck answers with one failed order. The first btn_check runs before any row is
        // checked, and the second runs after row 12 is checked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.JitOrder.queryJitStockoutOrder': [{'rec_id': 12, 'stockout_no': 'JT12', 'status': 50}],
            'wms.stockout.JitOrder.batchCheck': [{'order_id': 12, 'order_no': 'JT12', 'order_name': 'A1', 'error': '未拣货'}],
            'wms.stockout.JitOrder.batchQuery': [{'stockout_id': 12, 'rec_id': 12, 'stockout_no': 'JT12', 'status': 50}]}}"),
            "open JitStockOutQueryWindow", "click #btn_check", "check #stockout_order_list>tr[rec_id=12]", "click #stockout_order_list>tr[rec_id=12]",
            "click #bottom_tabs>.strip>[panel=note_list]", "click #btn_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first check, made with no row checked, gives this alert.
        Assert.Contains("ALERT 请选择出库单!", output);
        // Clicking the row loads its goods by its rec_id, 12.
        Assert.Contains("CALL wms.stockout.JitOrder.getOrderDetailAdapter [12]", output);
        // The note tab passes 31 ahead of the order id 12. The archived list below passes the same
        // 31 to its own log and note calls.
        Assert.Contains("CALL setting.CommonNote.queryByOrder [31,12]", output);
        // The host answers yes to the confirm. The chosen ids go as a JSON array string followed
        // by 0.
        Assert.Contains("CONFIRM 确定审核出库单吗? -> yes\nCALL wms.stockout.JitOrder.batchCheck [\"[12]\",0]", output);
        // The failed order returned by batchCheck is what opens the error list.
        Assert.Contains("OPEN ErrorListWindow", output);
    }

    [Fact]
    public void ArchivedStockOutsAreSearchedShownAndUnarchived()
    {
        // The archived row has type 21 and one note. The unarchive reply is an empty list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.HisStockout.query': [{'rec_id': 13, 'stockout_no': 'H13', 'src_order_type': 21, 'note_count': 1}],
            'wms.stockout.HisStockout.batchUnFileStockOut': []}}"),
            "open HisStockOutQueryWindow", "set #reason_id 1", "dump #src_order_type", "set [qp=stockout_no] H13", "click #btn_search",
            "check #stockout_order_list>tr[rec_id=13]", "click #stockout_order_list>tr[rec_id=13]", "click #bottom_tabs>.strip>[panel=stockout_order_log]",
            "click #bottom_tabs>.strip>[panel=note_list]", "click #mnu_stockout_unfile", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A reason of an other stock-out sets the type to other stock-out.
        Assert.Contains("option[value=21] {checked} \"其它出库\"", output);
        // The filters go as one JSON string of string values: the typed number, the type 21 set by
        // the reason, and reason 1. The exact string also fixes the key order, so adding a filter
        // or reordering them breaks this check.
        Assert.Contains("CALL wms.stockout.HisStockout.query [\"{\\\"stockout_no\\\":\\\"H13\\\",\\\"src_order_type\\\":\\\"21\\\",\\\"reason_id\\\":\\\"1\\\"}\"]", output);
        // Clicking the row loads its details by the archived id 13.
        Assert.Contains("CALL wms.stockout.HisStockout.getOrderDetailById [13]", output);
        // The log tab passes 31 with row id 13 through the archive's own log call, as the note tab
        // does through queryHisByOrder.
        Assert.Contains("CALL wms.StockLog.getHisInOutLog [31,13]", output);
        Assert.Contains("CALL setting.CommonNote.queryHisByOrder [31,13]", output);
        // One row is unarchived without asking.
        Assert.DoesNotContain("CONFIRM", output);
        // The single checked id goes as a JSON array string with no other argument.
        Assert.Contains("CALL wms.stockout.HisStockout.batchUnFileStockOut [\"[13]\"]", output);
    }

    [Fact]
    public void StockOutDetailListsSearchByTimeTypeAndReason()
    {
        // The setup is empty, so no call gets a canned reply and only the calls and their
        // arguments are checked. The three detail windows open one after another in a single run.
        var output = HostRunner.Run(HostRunner.Json("{}"),
            "open StockOutDetailWindow", "set #src_order_type 2", "set #reason_id 1", "click #btn_search",
            "open StockOutDetailPosWindow", "set #reason_id 2", "click #btn_search",
            "open StockOutDefectChangeDetailWindow", "set [qp=stockout_no] D1", "click #btn_search", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // In this window the type was set to 2 before the reason. The query still carries 21, so
        // the reason replaces the type that was chosen before it.
        Assert.Contains("CALL wms.stockout.Base.getStockoutDetail", output);
        // Choosing a reason makes the search an other stock-out one.
        Assert.Contains("\\\"src_order_type\\\":\\\"21\\\",\\\"reason_id\\\":\\\"1\\\"", output);
        Assert.Contains("CALL wms.stockout.Base.getStockoutDetailPos", output);
        // The position window has no type set, yet reason 2 still brings type 21 with it.
        Assert.Contains("\\\"src_order_type\\\":\\\"21\\\",\\\"reason_id\\\":\\\"2\\\"", output);
        // The defect-change search sends only the filled stock-out number, with no type or reason
        // keys.
        Assert.Contains("CALL wms.stockout.Base.queryStockoutDefectChange [\"{\\\"stockout_no\\\":\\\"D1\\\"}\"]", output);
    }

    [Fact]
    public void PackListClearsBoxesListsTheRefusedOnesAndExportsItsDetails()
    {
        // deletePackDetail returns row 41 as refused with an error text, so the clear reports it.
        // The export runs after the warehouse and carrier filters are set on the list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'setting.Logistics.allList': [{'id': 3, 'name': '顺丰'}, {'id': 5, 'name': '中通'}], 'wms.stockout.Pack.query': [{'rec_id': 40, 'order_no': 'ZX40'}, {'rec_id': 41, 'order_no': 'ZX41'}],
            'wms.stockout.Pack.deletePackDetail': [{'order_id': 41, 'order_no': 'ZX41', 'error': '已出库'}]}}"),
            "open StockOutPackQueryWindow", "click #btn_delete", "set [qp=stockout_no] CK20", "click #btn_search", "check #stockout_pack_list>tr[rec_id=40]",
            "click #stockout_pack_list>tr[rec_id=40]", "check #stockout_pack_list>tr[rec_id=41]", "click #btn_delete", "dump #error_list", "close",
            "set [qp=warehouse_id] 2", "set [qp=logistics_id] 3", "click #btn_export", "dump [qp=stockout_no]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Clearing with no row checked gives this alert.
        Assert.Contains("ALERT 请选择要删除的装箱单", output);
        // Clicking row 40 loads its box details by that id.
        Assert.Contains("CALL wms.stockout.Pack.queryPackDetail [40]", output);
        // Both checked ids go in one call, and the returned failure opens the error list right
        // after it.
        Assert.Contains("CONFIRM 确定清空装箱单? -> yes\nCALL wms.stockout.Pack.deletePackDetail [\"[40,41]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("td[field=error] \"已出库\"", output);
        // The detail export starts from the list's own filters.
        Assert.Contains("OPEN StockOutPackDetailQueryWindow modal", output);
        // The detail query carries the list's values: warehouse 2, carrier 3 and the number CK20,
        // with the unset type and status sent as -1. The check stops at modified_from, so the time
        // filters after it are not pinned.
        Assert.Contains("CALL wms.stockout.Pack.queryDetail [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"src_order_type\\\":\\\"-1\\\",\\\"logistics_id\\\":\\\"3\\\",\\\"stockout_no\\\":\\\"CK20\\\",\\\"status\\\":\\\"-1\\\",\\\"modified_from", output);
        // The dump shows the detail window's number box filled from the list's number.
        Assert.Contains("input[type=text][qp=stockout_no] = CK20", output);
    }

    [Fact]
    public void JitPackingPicksAJitStockOutAddsABoxWithItsLogisticsAndRefusesSavingAnEmptyBox()
    {
        // Stock-out row 21 points to source order 8, and every JIT call after the pick uses 8
        // rather than 21. The logistics reply is a JSON string inside json_value, and salesAll
        // offers carrier 5 for the box menu.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'wms.stockout.Base.query': [{'rec_id': 21, 'stockout_no': 'JC21', 'warehouse_id': 1, 'src_order_id': 8, 'src_order_no': 'JP8', 'remark': 'r'}],
            'wms.stockout.JitOrder.queryDiffByJitOrder': [{'rec_id': 71, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 2, 'pack_num': 0, 'diff_num': 2, 'src_order_detail_id': 81}],
            'sales.jit.JitPo.getSalesJitOrderCount': [{'json_value': '1'}],
            'wms.stockout.JitOrder.getStockLogisticsInfo': [{'json_value': '{`logistics_id`: 3, `logistics_name`: `SF`, `logistics_no`: `L1`}'}],
            'wms.stockout.JitOrder.queryStockinNo': [{'rec_id': 1, 'jit_stockin_no': 'RK1'}], 'setting.Logistics.salesAll': [{'id': 5, 'name': '中通', 'ebill_api': 1}]}}"),
            "open JitStockoutPackWindow", "click #btn_add_pack", "click #btn_select_order", "dump [qp=src_order_type]", "check #stockout_order_list>tr[rec_id=21]", "click #btn_ok",
            "dump #stockout_order_info", "click #btn_add_pack", "dump #stock_pack_list", "click #mnu_logistics_list>li[value=5]", "dump #stock_pack_list>tr:last-child", "click #btn_save",
            "click #btn_query_jit_stockin_no", "check #jit_stockin_no_list>tr[rec_id=1]", "click #jit_stockin_no_list>tr[rec_id=1]", "click #bottom_tabs>.strip>[panel=jit_stockin_no_pack]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Adding a box before any order is picked gives this alert.
        Assert.Contains("ALERT 请选择要装箱的单据", output);
        // The picker is locked to JIT sales stock-outs.
        Assert.Contains("OPEN StockOutJitOrderSelectWindow modal", output);
        // After the picker closes with 1, the warehouses are reloaded and both the differences and
        // the existing boxes are fetched by source order 8.
        Assert.Contains("CLOSE StockOutJitOrderSelectWindow 1\nCALL setting.Warehouse.mine []\nCALL wms.stockout.JitOrder.queryDiffByJitOrder [8]\nCALL wms.stockout.JitOrder.queryPackByJitOrder [8]", output);
        Assert.Contains("span[field=stockout_order] \"JC21\"", output);
        // Adding a box asks for the order's logistics by 8, and the new box takes the carrier
        // named SF from that reply.
        Assert.Contains("CALL wms.stockout.JitOrder.getStockLogisticsInfo [8]", output);
        Assert.Contains("td[field=logistics_name] \"SF\"", output);
        // A carrier chosen from the menu of the server's carriers replaces the box's and clears its number.
        Assert.Contains("[data-logistics_id=5] {current,checked}\n    td[field=order_no]\n    td[field=goods_count] \"0\"\n    td[field=logistics_name] \"中通\"\n    td[field=logistics_no] {disabled}\n", output);
        // The new box still holds 0 goods, so the save is refused with this alert and savePack is
        // never called.
        Assert.Contains("ALERT 请先完成空箱！", output);
        Assert.DoesNotContain("wms.stockout.JitOrder.savePack", output);
        // The stock-in number picker opens modally and searches at once with an empty filter.
        Assert.Contains("OPEN JitStockinNoQueryWindow modal\nCALL wms.stockout.JitOrder.queryStockinNo [\"{}\"]", output);
        // Stock-in number rows are keyed by their number text, RK1, not by their rec_id of 1, in
        // both the detail call and the box tab.
        Assert.Contains("CALL wms.stockout.JitOrder.queryStockinNoDetail [\"RK1\"]", output);
        Assert.Contains("CALL wms.stockout.JitOrder.queryStockinNoPackList [\"RK1\"]", output);
    }

    [Fact]
    public void JitPackPrintAllPrintsTheChosenSalesAndStockOutTemplatesEachWithItsOwnData()
    {
        // Pack row 40 is checked before printing. The template get keys carry their ids, so
        // templates 301 and 302 get different layouts, each a single node that prints its text and
        // then the field value.
        var output = HostRunner.Run(HostRunner.Json(@"{'printers': ['P1'], 'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'setting.SysSetting.getBatch': {'json_value': '{}'},
            'wms.stockout.Base.query': [{'rec_id': 21, 'stockout_no': 'JC21', 'warehouse_id': 1, 'src_order_id': 8}],
            'sales.jit.JitPo.getSalesJitOrderCount': [{'json_value': '1'}], 'wms.stockout.JitOrder.queryPackByJitOrder': [{'rec_id': 40, 'order_no': 'X40', 'goods_count': 2}],
            'setting.PrintTemplate.getAvailableByType [`sales_jit`]': [{'id': 301, 'name': 'JIT销售单'}], 'setting.PrintTemplate.getAvailableByType [`stockout_jit`]': [{'id': 302, 'name': 'JIT装箱单'}],
            'setting.PrintTemplate.get [301]': {'json': '{`width`:100,`height`:30,`nodes`:[{`field`:`po_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`PO:`,`height`:5}]}', 'is_disabled': 0},
            'setting.PrintTemplate.get [302]': {'json': '{`width`:100,`height`:30,`nodes`:[{`field`:`box_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`BOX:`,`height`:5}]}', 'is_disabled': 0},
            'wms.stockout.JitOrder.getJitOrderPrintData': [{'po_no': 'PO8'}], 'wms.stockout.JitOrder.getPrintData': [{'box_no': 'X40'}]}}"),
            "open JitStockoutPackWindow", "click #btn_select_order", "check #stockout_order_list>tr[rec_id=21]", "click #btn_ok", "check #stock_pack_list>tr[rec_id=40]",
            "click #mnu_all_print", "set #printer_list P1", "set #sales_jit_list 301", "set #stockout_jit_list 302", "click #btn_print", "quit");
        // This test rejects ERROR anywhere in the output, not only at the start of a line.
        Assert.DoesNotContain("ERROR", output);
        // The plan's template lists are the server's templates of each type.
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"sales_jit\"]", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"stockout_jit\"]", output);
        // Each template is fetched and then filled with data for the checked box ids; sales
        // template 301 is filled through getJitOrderPrintData.
        Assert.Contains("CALL setting.PrintTemplate.get [301]\nCALL wms.stockout.JitOrder.getJitOrderPrintData [\"[40]\"]", output);
        // The sales page prints first. The stock-out template is then fetched, filled through
        // getPrintData and printed, and one alert ends the run. Each page shows the node text
        // followed by the value, so PO: plus PO8 gives PO: PO8.
        Assert.Contains("PRINT P1 jit装箱打印 page 1: PO: PO8\nCALL setting.PrintTemplate.get [302]\nCALL wms.stockout.JitOrder.getPrintData [\"[40]\"]\nPRINT P1 jit装箱打印 page 1: BOX: X40\nALERT 打印完成", output);
    }

    [Fact]
    public void TransferStockOutNeedsItsTransferAndListsStockAndPositionShortfallsBeforeSaving()
    {
        // Row 81 wants 5 with 3 available in stock. Row 82 wants 4 with 10 in stock but only 2 on
        // its position. Each row therefore fails a different check. The reserve setting is 2 and
        // the order mode is 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.get [`move_order_strong_reserve_open`]': {'value': '2'}, 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 
            'wms.stockout.Transfer.query': [{'rec_id': 8, 'stockout_no': 'DC8', 'status': 48, 'src_order_id': 30}],
            'wms.stockout.Transfer.get': {'stockout_id': 8, 'stockout_no': 'DC8', 'status': 48, 'warehouse_id': 1, 'src_order_id': 30, 'mode': 1, 'goods_count': 9},
            'wms.stockout.Base.getDetail': [{'rec_id': 81, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 5, 'num2': 5, 'unit_ratio': 1, 'avaliable_num': 3, 'position_available_num': 5, 'defect': 0, 'base_unit_name': '个'},
              {'rec_id': 82, 'spec_id': 10, 'spec_no': 'B2', 'goods_name': 'H', 'num': 4, 'num2': 4, 'unit_ratio': 1, 'avaliable_num': 10, 'position_available_num': 2, 'defect': 0, 'base_unit_name': '个'}]}}"),
            "open StockOutTransferWindow", "click #btn_submit", "open StockOutTransferQueryWindow", "check #stockout_order_list>tr[rec_id=8]",
            "dblclick #stockout_order_list>tr[rec_id=8]", "click #btn_save", "dump #error_list", "click #btn_break", "click #btn_save", "click #stock_out_edit_btn_continue", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Submitting the empty editor before a transfer is chosen gives this alert.
        Assert.Contains("ALERT 请选择业务单据", output);
        // Opening the row loads the order, the warehouses, the rows by stock-out id 8, and then
        // the transfer's rows by its source id 30, in that order.
        Assert.Contains("CALL wms.stockout.Transfer.get [8]\nCALL setting.Warehouse.mine []\nCALL wms.stockout.Base.getDetail [8]\nCALL wms.stockout.Transfer.getDetailByTransferAdapter [30]", output);
        // This is row 81, where 5 goes out against 3 available.
        Assert.Contains("td[field=error] \"出库量大于可出库量\"", output);
        // With position reserving on for transfers, a position transfer checks the position stock too.
        Assert.Contains("td[field=error] \"调拨量大于货位库存可用量\"", output);
        // Break closes the error list with 7 and no update follows; continue later closes it with
        // 1.
        Assert.Contains("CLOSE ErrorListWindow 7", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Transfer.update"));
        // The transfer form sends post_fee where the process form sends post_cost, and its
        // src_order_type is 2.
        Assert.Contains("CLOSE ErrorListWindow 1\nCALL wms.stockout.Transfer.update [\"{\\\"warehouse_id\\\":1,\\\"logistics_id\\\":0,\\\"logistics_no\\\":\\\"\\\",\\\"post_fee\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"src_order_id\\\":30,\\\"src_order_type\\\":2,\\\"stockout_id\\\":8", output);
        Assert.Contains("ALERT 保存成功\nCLOSE StockOutTransferWindow 1", output);
    }

    [Fact]
    public void AGoodScannedIntoATransferStockOutBeforeItsTransferIsPickedIsRefused()
    {
        // Only a warehouse and a scan reply are set, and no transfer is picked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'goods.Barcode.scan': [{'target_id': 9, 'is_suite': 0, 'target_num': 1, 'sn_type': 0}]}}"),
            "open StockOutTransferWindow", "set #warehouse_list 1", "set #edt_barcode 690", "click #btn_barcode", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The scan call is made first, and the check for the missing order comes after it.
        Assert.Contains("CALL goods.Barcode.scan [\"690\"]\nALERT 业务单据信息不能为空", output);
    }

    [Fact]
    public void StockOutViewerPickersAndJitPrintPlanOpenByName()
    {
        // StockOutWindow opens twice, first with id 0 and then with id 5. The two multi-select
        // windows get querySnSend and query2 replies, and the print plan gets printer P1.
        var output = HostRunner.Run(HostRunner.Json(@"{'printers': ['P1'], 'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'wms.stockout.Base.get': {'stockout_id': 5, 'stockout_no': 'CK5', 'warehouse_name': 'W', 'goods_count': 2},
            'wms.stockout.Base.getDetail': [{'rec_id': 51, 'spec_no': 'A1', 'goods_name': 'G', 'num': 2}],
            'wms.stockout.Base.querySnSend': [{'rec_id': 5, 'stockout_no': 'CK5'}, {'rec_id': 6, 'stockout_no': 'CK6'}],
            'wms.stockout.Base.query2': [{'rec_id': 5, 'stockout_no': 'CK5', 'src_order_type': 21, 'warehouse_id': 1}]}}"),
            "open StockOutWindow {\"stockoutId\": 0}", "open StockOutWindow {\"stockoutId\": 5, \"orderType\": 14, \"stockoutType\": 0}", "dump #stockout_order_info",
            "check #goods_list>tr[rec_id=51]", "click #goods_list>tr[rec_id=51]",
            "open StockOutOrderMultiSelectWindow {}", "click #btn_ok", "check #stockout_order_list>tr[rec_id=5]", "check #stockout_order_list>tr[rec_id=6]", "click #btn_ok",
            "open StockOutOrderMultiSelectWindow2 {\"WarehouseId\": 1}", "check #stockout_order_list>tr[rec_id=5]", "click #btn_ok",
            "open JitStockSalesPrintWindow {\"OrderTypeList\": [\"sales_jit\", \"stockout_jit\"]}", "set #printer_list P1", "click #btn_print", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The viewer loads the order by id 5 and then its rows by the same id.
        Assert.Contains("CALL wms.stockout.Base.get [5]\nCALL wms.stockout.Base.getDetail [5]", output);
        Assert.Contains("span[field=stockout_no] \"CK5\"", output);
        // Clicking goods row 51 asks for its serials with the row id and an empty string.
        Assert.Contains("CALL wms.stockout.Base.getSnDetail [51,\"\"]", output);
        Assert.Contains("ALERT 找不到出库单", output);
        Assert.Contains("CALL wms.stockout.Base.querySnSend [\"{}\"]", output);
        // The next echoed script step follows the alert, so pressing OK with no row checked keeps
        // the window open. With rows 5 and 6 checked, it closes.
        Assert.Contains("ALERT 请选择出库单\n> check", output);
        Assert.Contains("CLOSE StockOutOrderMultiSelectWindow", output);
        // The warehouse id passed on open becomes the warehouse_id filter, sent as the string 1.
        Assert.Contains("CALL wms.stockout.Base.query2 [\"{\\\"warehouse_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CLOSE StockOutOrderMultiSelectWindow2", output);
        // The print plan closes after printing to P1, with no template chosen in the script.
        Assert.Contains("CLOSE JitStockSalesPrintWindow", output);
    }

    [Fact]
    public void PurchaseReturnStockOutEditorLoadsItsReturnAndSubmits()
    {
        // Return 9 points to source order 40 in warehouse 1 with provider P. The script sets a
        // weighed post cost of 12 and submits.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'wms.stockout.PurchaseReturn.query': [{'rec_id': 9, 'stockout_no': 'TH9', 'status': 48, 'src_order_id': 40}],
            'wms.stockout.PurchaseReturn.get': {'stockout_id': 9, 'rec_id': 9, 'stockout_no': 'TH9', 'status': 48, 'warehouse_id': 1, 'src_order_id': 40, 'goods_count': 3, 'provider_name': 'P'},
            'wms.stockout.Base.getDetail': [{'rec_id': 91, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 1, 'num2': 1, 'unit_ratio': 1, 'avaliable_num': 5, 'defect': 0, 'base_unit_name': '个'}]}}"),
            "open PurchaseReturnStockOutQueryWindow", "check #stockout_order_list>tr[rec_id=9]", "dblclick #stockout_order_list>tr[rec_id=9]",
            "dump [field=provider_name]", "set [field=weigh_post_cost] 12", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The return's rows come from its adapter, called with warehouse 1 ahead of source order
        // 40.
        Assert.Contains("CALL wms.stockout.PurchaseReturn.get [9]\nCALL setting.Warehouse.mine []\nCALL wms.stockout.Base.getDetail [9]\nCALL wms.stockout.PurchaseReturn.getDetailByPurReturnAdapter [1,40]", output);
        // The provider span carries not_update and not_insert, and provider_name is absent from
        // the form sent below.
        Assert.Contains("span[field=provider_name][not_update][not_insert] \"P\"", output);
        // Submit ends the call with 1 where save ends it with 0, and the cost goes as the string
        // 12. After the editor closes with 1, the transcript goes on with flag and carrier calls
        // and then gets return 9 again.
        Assert.Contains("CALL wms.stockout.PurchaseReturn.update [\"{\\\"warehouse_id\\\":1,\\\"logistics_id\\\":0,\\\"logistics_no\\\":\\\"\\\",\\\"weigh_post_cost\\\":\\\"12\\\",\\\"remark\\\":\\\"\\\",\\\"src_order_id\\\":40,\\\"src_order_type\\\":14,\\\"stockout_id\\\":9,\\\"version_id\\\":0,\\\"flag_id\\\":0}\",\"[]\",\"[]\",1]\nALERT 提交成功\nCLOSE StockOutPurchaseReturnWindow 1\nCALL setting.CommonFlag.queryByClass [\"5\"]\nCALL setting.Logistics.purchaseAll []\nCALL wms.stockout.PurchaseReturn.get [9]", output);
    }

    [Fact]
    public void ATransferStockOutSerialNotYetKnownIsAddedToTheCheckedRow()
    {
        // getSN answers null, so the scanned serial is unknown and insertSn gives it id 12.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
            'wms.stockout.Transfer.get': {'stockout_id': 8, 'stockout_no': 'DC8', 'status': 48, 'warehouse_id': 1, 'src_order_id': 30, 'mode': 1, 'goods_count': 1},
            'wms.stockout.Base.getDetail': [{'rec_id': 81, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 1, 'num2': 1, 'unit_ratio': 1, 'defect': 0, 'sn_type': 2, 'actual_weight': 0.5}],
            'wms.stockout.Base.getSN': {'json_value': 'null'}, 'wms.stockout.Base.insertSn': {'json_value': '12'}}}"),
            "open StockOutTransferWindow {\"StockoutOrderId\": 8}", "check #goods_list>tr[rec_id=81]", "set #serial_number SN1", "click #btn_serial", "dump #goods_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The new serial id 12 is tied to stock-out 8, spec 9 and the checked row 81.
        Assert.Contains("CALL wms.stockout.Base.insertSnDetail [\"{\\\"sn_id\\\":12,\\\"stockout_id\\\":8,\\\"spec_id\\\":9,\\\"stockout_detail_id\\\":81,", output);
        // The scan adds one to the row's count, so 1 becomes 2. The weight 0.5 is still shown but
        // disabled.
        Assert.Contains("td[field=num] \"2\"", output);
        Assert.Contains("td[field=actual_weight] {disabled} \"0.5\"", output);
    }

    [Fact]
    public void CountsEditedScannedAndDeletedOnATransferStockOutRowWithoutAUnitRatioMoveItsAuxiliaryCount()
    {
        // The row's unit_ratio is 0, and getSnDetail returns serial row 12 for the delete step.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
            'wms.stockout.Transfer.get': {'stockout_id': 8, 'stockout_no': 'DC8', 'status': 48, 'warehouse_id': 1, 'src_order_id': 30, 'mode': 1, 'goods_count': 1},
            'wms.stockout.Base.getDetail': [{'rec_id': 81, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 1, 'num2': 1, 'unit_ratio': 0, 'avaliable_num': 5, 'defect': 0, 'sn_type': 2, 'base_unit_name': '个'}],
            'wms.stockout.Base.getSN': {'json_value': 'null'}, 'wms.stockout.Base.insertSn': {'json_value': '12'}, 'wms.stockout.Base.getSnDetail': [{'rec_id': 12, 'sn': 'SN1'}]}}"),
            "open StockOutTransferWindow {\"StockoutOrderId\": 8}", "set #goods_list>tr[rec_id=81]>td[field=num] 3", "dump #goods_list>tr>td[field=num2]",
            "check #goods_list>tr[rec_id=81]", "set #serial_number SN1", "click #btn_serial", "dump #goods_list>tr>td[field=num2]",
            "check #stockout_sn_list>tr[rec_id=12]", "click #btn_sn_delete", "dump #goods_list>tr>td[field=num2]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // With no unit ratio the auxiliary count follows the count: 3 as typed, 4 after the scan, 3 after the delete.
        Assert.Equal(2, HostRunner.Count(output, "td[field=num2] \"3\""));
        Assert.Contains("td[field=num2] \"4\"", output);
        // The delete sends the checked serial row ids as a JSON array string, followed by
        // stock-out id 8.
        Assert.Contains("CALL wms.stockout.Base.deleteSnDetail [\"[12]\",8]", output);
    }
}
