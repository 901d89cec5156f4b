/*
 * Drives the host through scripted UI steps against canned remote-call replies, then checks the
 * text transcript it returns. Each test passes a map of call names to replies, plus a list of
 * commands such as open, set, check, click, dump and quit, to HostRunner.Run. It then searches the
 * output for CALL, ALERT, CONFIRM, OPEN and CLOSE lines and for dumped element text. Every test
 * first asserts that no line starts with ERROR. Several newline-joined lines are often matched as
 * one substring, so the order in which the host makes calls and opens or closes windows is itself
 * under test.
 */
using Xunit;

// Stock out (stock/stock_out): the other stock-out list with its tabs and batch actions and the editor it
// opens (load, submit, the checks before a save); the transfer and purchase-return stock-out lists (check
// and forced check); the all-types stock-out list; the JIT stock-out made from a JIT pick; packing with the
// stock-out picker; and the other stock-out examination by scanning.
public class SioCStockOutTests
{
    /// <summary>
    /// Shared replies that load stock-out 7 into the other-stock-out editor: a header and one
    /// detail line, rec_id 71 for spec 9 with num 3. The fragment is spliced into a calls map by
    /// string concatenation, so it must stay without outer braces or a trailing comma.
    /// </summary>
    const string Order = @"'wms.stockout.OtherQuery.getAdapter': {'stockout_id': 7, 'stockout_no': 'CK7', 'status': 48, 'warehouse_id': 1, 'src_order_id': 0, 'mask': 1, 'goods_count': 3, 'remark': 'r'},
        'wms.stockout.Base.getDetail': [{'rec_id': 71, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 3, 'num2': 3, 'unit_ratio': 1, 'avaliable_num': 10, 'defect': 0, 'base_unit_name': '个'}]";

    [Fact]
    public void OtherStockOutListShowsTabsAndListsTheOrdersASubmitRefused()
    {
        // The search replies with two rows, and only row 5 carries note_count 2, which the notes
        // tab shows later. batchSubmit refuses only order 6, and batchQuery returns both rows so
        // the list can refresh after the batch.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.OtherQuery.query': [{'rec_id': 5, 'stockout_no': 'CK5', 'status': 48, 'note_count': 2}, {'rec_id': 6, 'stockout_no': 'CK6', 'status': 50}],
            'wms.stockout.Other.batchSubmit': [{'order_id': 6, 'order_no': 'CK6', 'error': '状态错误'}],
            'wms.stockout.OtherQuery.batchQuery': [{'stockout_id': 5, 'rec_id': 5, 'stockout_no': 'CK5', 'status': 50}, {'stockout_id': 6, 'rec_id': 6, 'stockout_no': 'CK6', 'status': 50}]}}"),
            "open StockOutOtherQueryWindow", "set [qp=stockout_no] CK", "set [qp=status] -2", "click #btn_search",
            "check #stockout_order_list>tr[rec_id=5]", "click #stockout_order_list>tr[rec_id=5]", "click #bottom_tabs>.strip>[panel=stockout_order_log]",
            "click #bottom_tabs>.strip>[panel=note_list]", "dump #note_count", "check #stockout_order_list>tr[rec_id=6]", "click #mnu_stockout_submit", "dump", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // "-2" stands for the to-check and to-distribute states together.
        Assert.Contains("CALL wms.stockout.OtherQuery.query [\"{\\\"stockout_no\\\":\\\"CK\\\",\\\"status\\\":\\\"50,60\\\",\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
        // Clicking row 5 loads its detail by rec_id, and the log and note tabs are each loaded
        // with the same argument pair, ending in row id 5.
        Assert.Contains("CALL wms.stockout.Base.getOrderDetailAdapter [5]", output);
        Assert.Contains("CALL wms.StockLog.getInOutLog [31,5]", output);
        Assert.Contains("CALL setting.CommonNote.queryByOrder [31,5]", output);
        Assert.Contains("span#note_count \"2\"", output);
        // Rows 5 and 6 are both checked, so the single confirm is followed by one batch call
        // holding both ids in list order. The refresh reuses that id list, and the refusal of CK6
        // then opens the error list showing its number.
        Assert.Contains("CONFIRM 确定提交出库单吗? -> yes\nCALL wms.stockout.Other.batchSubmit [\"[5,6]\"]\nCALL wms.stockout.OtherQuery.batchQuery [\"[5,6]\"]", output);
        Assert.Contains("OPEN ErrorListWindow", output);
        Assert.Contains("\"CK6\"", output);
    }

    [Fact]
    public void OtherStockOutEditorLoadsAnOrderAndSubmitsItFromTheList()
    {
        // The query also serves get, which is used to refresh row 7 after the editor opened by the
        // double-click closes.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'wms.stockout.OtherQuery.query': [{'rec_id': 7, 'stockout_no': 'CK7', 'status': 48}],
            'wms.stockout.OtherQuery.get': {'rec_id': 7, 'stockout_no': 'CK7', 'status': 50}, " + Order + "}}"),
            "open StockOutOtherQueryWindow", "check #stockout_order_list>tr[rec_id=7]", "dblclick #stockout_order_list>tr[rec_id=7]",
            "dump #goods_list", "set [field=remark] lend", "set #goods_list>tr[rec_id=71]>td[field=num] 8", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The editor loads the header first, then the warehouse list, then the detail lines, in
        // exactly this order.
        Assert.Contains("CALL wms.stockout.OtherQuery.getAdapter [7]\nCALL setting.Warehouse.mine []\nCALL wms.stockout.Base.getDetail [7]", output);
        Assert.Contains("td[field=spec_no] \"A1\"", output);
        // Setting num to 8 also sends num2 as 8 (unit_ratio 1). Because stockout_id is 7, the save
        // goes to update rather than create, and it keeps rec_id 71 for the existing line. An
        // empty list follows as the third argument, and success alerts before the editor closes
        // with result 1.
        Assert.Contains("CALL wms.stockout.Other.update [\"{\\\"warehouse_id\\\":1,\\\"logistics_id\\\":0,\\\"logistics_no\\\":\\\"\\\",\\\"reason_id\\\":0,\\\"post_fee\\\":\\\"\\\",\\\"remark\\\":\\\"lend\\\",\\\"src_order_id\\\":0,\\\"src_order_type\\\":21,\\\"stockout_id\\\":7,\\\"version_id\\\":0,\\\"flag_id\\\":0,\\\"mask\\\":1}\",\"[{\\\"defect\\\":\\\"0\\\",\\\"unit_id\\\":0,\\\"expect_num\\\":\\\"\\\",\\\"num\\\":\\\"8\\\",\\\"num2\\\":\\\"8\\\",\\\"unit_ratio\\\":\\\"1\\\",\\\"actual_weight\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"9\\\",\\\"rec_id\\\":71}]\",\"[]\",1]\nALERT 提交成功\nCLOSE StockOutOtherWindow 1", output);
        // The list row is refreshed after the editor closes with OK.
        Assert.Contains("CALL wms.stockout.OtherQuery.get [7]", output);
    }

    [Fact]
    public void ANewOtherStockOutNeedsAWarehouseAndGoodsAndIsCreatedWithThePickedSpecs()
    {
        // The spec-info reply for spec 9 has avaliable_num 5, and create answers with the new id
        // 15 as a json_value.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'wms.StockSpec.query': [{'rec_id': 9, 'spec_id': 9, 'spec_no': 'A1', 'goods_no': 'G1', 'goods_name': 'G', 'spec_name': 'S', 'defect': 0}],
            'wms.stockout.Base.getStockSpecInfoAdapterHasReserveNum': {'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'avaliable_num': 5, 'stock_num': 5, 'unit_ratio': 1, 'base_unit_name': '个', 'defect': 0, 'sn_type': 0},
            'wms.stockout.Other.create': [{'json_value': '15'}]}}"),
            "open StockOutOtherWindow", "click #btn_save", "click #btn_add_spec", "set #warehouse_list 1", "click #btn_submit",
            "click #btn_add_spec", "click #btn_save", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]", "set #spec_select_list>tr>td>[field=goods_num] 2",
            "click #btn_save", "dump #goods_count", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Both the first save and the add-spec click happen before a warehouse is chosen, so the
        // warehouse alert appears exactly twice.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择出库仓库"));
        // Choosing warehouse 1 loads its zone list.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [1]", output);
        // A submit with a warehouse but no lines is refused with the no-goods alert.
        Assert.Contains("ALERT 请选择要出库的单品", output);
        // The picker opens modally and loads its own warehouse list before querying specs.
        Assert.Contains("OPEN StockSpecSelectWindow modal\nCALL setting.Warehouse.mine []\nCALL wms.StockSpec.query", output);
        // Saving the picker with no row checked is refused, and the picker stays open until the
        // later save.
        Assert.Contains("> click #btn_save\nALERT 请选择货品", output);
        // Once the picker closes with 1, stock info for the picked spec is fetched with warehouse
        // 1 and spec 9. The trailing 21 matches the src_order_type sent on create.
        Assert.Contains("CLOSE StockSpecSelectWindow 1\nCALL wms.stockout.Base.getStockSpecInfoAdapterHasReserveNum [1,9,0,0,21]", output);
        // The goods count follows the goods_num of 2 entered in the picker.
        Assert.Contains("span#goods_count \"2\"", output);
        // Create runs exactly once, because the earlier submit was refused before any server call.
        Assert.Equal(1, HostRunner.Count(output, "wms.stockout.Other.create"));
        // A new order sends stockout_id 0 and a line rec_id of 0. Unlike update, actual_weight is
        // "0", the line carries sn_type, and the arguments end with 1 and null.
        Assert.Contains("CALL wms.stockout.Other.create [\"{\\\"warehouse_id\\\":1,\\\"logistics_id\\\":0,\\\"logistics_no\\\":\\\"\\\",\\\"reason_id\\\":0,\\\"post_fee\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"src_order_id\\\":0,\\\"src_order_type\\\":21,\\\"stockout_id\\\":0,\\\"version_id\\\":0,\\\"flag_id\\\":0,\\\"mask\\\":1}\",\"[{\\\"defect\\\":\\\"0\\\",\\\"unit_id\\\":0,\\\"expect_num\\\":\\\"\\\",\\\"num\\\":\\\"2\\\",\\\"num2\\\":\\\"2\\\",\\\"unit_ratio\\\":\\\"1\\\",\\\"actual_weight\\\":\\\"0\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"9\\\",\\\"sn_type\\\":\\\"0\\\",\\\"rec_id\\\":0}]\",1,null]\nALERT 提交成功", output);
    }

    [Fact]
    public void TransferStockOutCheckOffersAForcedCheckWithAPassword()
    {
        // The failing check reply is keyed with the unforced arguments: the id list followed by
        // two empty strings.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.Transfer.query': [{'rec_id': 8, 'stockout_no': 'DC8', 'status': 50, 'src_order_id': 30}],
            'wms.stockout.Transfer.checkBatch [`[8]`,``,``]': [{'order_id': 8, 'order_no': 'DC8', 'error': '库存不足'}],
            'wms.stockout.Transfer.batchQuery': [{'stockout_id': 8, 'rec_id': 8, 'stockout_no': 'DC8', 'status': 50}]}}"),
            "open StockOutTransferQueryWindow", "check #stockout_order_list>tr[rec_id=8]", "click #stockout_order_list>tr[rec_id=8]",
            "click #bottom_tabs>.strip>[panel=transfer_order_info]", "click #btn_check", "dump #error_list", "click #force_check", "set edit pw", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The transfer-order tab is loaded by src_order_id 30, not by stock-out id 8.
        Assert.Contains("CALL wms.stocktransfer.Manage.getDetail [30]", output);
        // A check that returns errors refreshes the row through batchQuery before the error list
        // opens modally.
        Assert.Contains("CALL wms.stockout.Transfer.checkBatch [\"[8]\",\"\",\"\"]\nCALL wms.stockout.Transfer.batchQuery [\"[8]\"]\nOPEN ErrorListWindow modal", output);
        Assert.Contains("td[field=error] \"库存不足\"", output);
        // The forced check asks for a password in a text input. Only after both windows close with
        // 1 is the check resent, with pw as the second argument.
        Assert.Contains("CLOSE TextInputWindow 1\nCLOSE ErrorListWindow 1\nCALL wms.stockout.Transfer.checkBatch [\"[8]\",\"pw\",\"\"]", output);
    }

    [Fact]
    public void PurchaseReturnStockOutCheckRetriesWithTheForcePasswordFromTheErrorList()
    {
        // When not forced, the purchase-return check sends null for the password, whereas the
        // transfer check sends an empty string.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.PurchaseReturn.query': [{'rec_id': 9, 'stockout_no': 'TH9', 'status': 50, 'src_order_id': 40}],
            'wms.stockout.PurchaseReturn.batchCheck [`[9]`,null,``]': [{'order_id': 9, 'order_no': 'TH9', 'error': '库存不足'}],
            'wms.stockout.PurchaseReturn.batchQuery': [{'stockout_id': 9, 'rec_id': 9, 'stockout_no': 'TH9', 'status': 50}]}}"),
            "open PurchaseReturnStockOutQueryWindow", "check #stockout_order_list>tr[rec_id=9]", "click #stockout_order_list>tr[rec_id=9]",
            "click #bottom_tabs>.strip>[panel=purchase_return_order_info]", "click #btn_check", "click #btn_force", "set edit pw", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The return-order tab is loaded by src_order_id 40.
        Assert.Contains("CALL purchase.PurchaseReturn.getInfo [40]", output);
        Assert.Contains("CALL wms.stockout.PurchaseReturn.batchCheck [\"[9]\",null,\"\"]\nCALL wms.stockout.PurchaseReturn.batchQuery [\"[9]\"]\nOPEN ErrorListWindow", output);
        // Here the retry runs while the error list is still open. The row is refreshed again, and
        // only then does the error list close.
        Assert.Contains("CLOSE TextInputWindow 1\nCALL wms.stockout.PurchaseReturn.batchCheck [\"[9]\",\"pw\",\"\"]\nCALL wms.stockout.PurchaseReturn.batchQuery [\"[9]\"]\nCLOSE ErrorListWindow", output);
    }

    [Fact]
    public void AllStockOutsAreCheckedByTheirTypeAndTypesWithoutACheckAreRefused()
    {
        // Three rows of types 2, 21 and 4; only row 1 comes back from the refresh, with status 55.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.Base.getStockoutAllDetail': [{'rec_id': 1, 'stockout_no': 'A1', 'src_order_type': 2, 'status': 50},
            {'rec_id': 2, 'stockout_no': 'A2', 'src_order_type': 21, 'status': 50}, {'rec_id': 3, 'stockout_no': 'A3', 'src_order_type': 4, 'status': 50}],
            'wms.stockout.Other.batchCheck': [{'order_id': 2, 'order_no': 'A2', 'error': '库存不足'}],
            'wms.stockout.Base.queryAllSome': [{'stockout_id': 1, 'rec_id': 1, 'stockout_no': 'A1', 'src_order_type': 2, 'status': 55}]}}"),
            "open StockOutAllWindow", "check #stockout_order_list>tr[rec_id=3]", "click #btn_check", "check #stockout_order_list>tr[rec_id=1]",
            "check #stockout_order_list>tr[rec_id=2]", "click #btn_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The default filter sends type -1 and warehouse 0.
        Assert.Contains("CALL wms.stockout.Base.getStockoutAllDetail [\"{\\\"src_order_type\\\":\\\"-1\\\",\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
        // A stock-loss stock-out alone has no check.
        Assert.Contains("ALERT 所选出库单不支持审核操作", output);
        // With rows 1 and 2 checked, one confirm is followed by one call per src_order_type. Type
        // 2 goes to the transfer check with two arguments, and type 21 goes to the other check
        // with three, each with its own id list. The errors then open the error list.
        Assert.Contains("CONFIRM 确定审核出库单嘛? -> yes\nCALL wms.stockout.Transfer.checkBatch [\"[1]\",\"\"]\nCALL wms.stockout.Other.batchCheck [\"[2]\",\"\",\"\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void AJitStockOutIsMadeFromAnAuditedJitPick()
    {
        // The invalid-goods count is 0, and pick row 8 has status 20 and stockout_status 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.getInvalidGoodsCount': [{'json_value': '0'}],
            'sales.jit.JitPo.queryOrderList': [{'rec_id': 8, 'status': 20, 'stockout_status': 1, 'src_tids': ''}], 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '分仓'}], 'setting.Logistics.otherList': [{'id': 3, 'name': '顺丰'}],
            'sales.jit.JitPo.getSalesJitOrderById': {'rec_id': 8, 'order_no': 'JP8', 'warehouse_id': 1, 'stockout_remark': 'jit', 'logistics_id': 3},
            'sales.jit.JitPo.getDetailByJitOrderAdapter': [{'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 2, 'num2': 2, 'expect_num': 2, 'unit_ratio': 1, 'avaliable_num': 10, 'defect': 0, 'base_unit_name': '个', 'src_order_detail_id': 81}],
            'wms.stockout.JitOrder.create': [{'json_value': '12'}]}}"),
            "open JitPoQueryWindow", "click #pick_show>.flat_bar>#btn_search", "check #pick_list>tr[rec_id=8]", "click #mnu_stockout_new", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN StockOutJitWindow", output);
        // The JIT editor loads the pick by id 8 first, then warehouses, logistics and the pick's
        // detail lines, in that order.
        Assert.Contains("CALL sales.jit.JitPo.getSalesJitOrderById [8]\nCALL setting.Warehouse.mine []\nCALL setting.Logistics.otherList []\nCALL sales.jit.JitPo.getDetailByJitOrderAdapter [8]", output);
        // The header takes warehouse 1, logistics 3 and the remark from the pick, with
        // src_order_id 8 and src_order_type 9. It sends post_cost and no mask. Each line carries
        // expect_num 2 and src_order_detail_id 81 from the pick detail.
        Assert.Contains("CALL wms.stockout.JitOrder.create [\"{\\\"warehouse_id\\\":1,\\\"logistics_id\\\":3,\\\"logistics_no\\\":\\\"\\\",\\\"post_cost\\\":\\\"\\\",\\\"remark\\\":\\\"jit\\\",\\\"src_order_id\\\":8,\\\"src_order_type\\\":9,\\\"stockout_id\\\":0,\\\"version_id\\\":0,\\\"flag_id\\\":0}\",\"[{\\\"defect\\\":\\\"0\\\",\\\"unit_id\\\":0,\\\"expect_num\\\":\\\"2\\\",\\\"num\\\":\\\"2\\\",\\\"num2\\\":\\\"2\\\",\\\"unit_ratio\\\":\\\"1\\\",\\\"actual_weight\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"9\\\",\\\"src_order_detail_id\\\":\\\"81\\\",\\\"rec_id\\\":0}]\",1]\nALERT 提交成功", output);
    }

    [Fact]
    public void PackingPicksAStockOutThenPacksAScannedGoodAndSavesTheBox()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.Base.query': [{'rec_id': 20, 'stockout_no': 'CK20', 'warehouse_id': 1, 'warehouse_name': 'W', 'logistics_id': 3}],
            'wms.stockout.Pack.getStockOutInfo': [{'json_value': '{`stockout_id`: 20, `stockout_no`: `CK20`, `src_order_type`: 1, `src_order_no`: `T20`, `logistics_name`: `SF`}'}],
            'wms.stockout.Pack.getStockOutPackList': [{'rec_id': 50, 'package_no': 'P1', 'is_contain_details': 0, 'logistics_id': 3}],
            'wms.stockout.Pack.queryDiff': [{'rec_id': 61, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'num': 2, 'pack_num': 0, 'diff_num': 2}],
            'wms.stockout.Pack.get': {'rec_id': 50, 'package_no': 'P1', 'is_contain_details': 1},
            'goods.Barcode.scan': [{'target_id': 9, 'is_suite': 0, 'target_num': 1, 'sn_type': 0}]}}"),
            "open StockOutPackWindow", "click #btn_select_order", "set #stockout_order_type 1", "click #btn_select_order", "dump [qp=status]",
            "check #stockout_order_list>tr[rec_id=20]", "click #btn_ok", "dump #stock_out_info", "set #edt_barcode 690", "click #btn_barcode",
            "dump #pack_count", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first select click comes before a type is chosen, so it is refused with the type
        // alert.
        Assert.Contains("ALERT 请选择出库单类型", output);
        // The picker is locked to the chosen type and to checked or finished stock-outs.
        Assert.Contains("OPEN StockOutOrderSelectWindow modal\nCALL wms.stockout.Base.query [\"{\\\"src_order_type\\\":\\\"1\\\",\\\"status\\\":\\\"50,110\\\"}\"]", output);
        // Picking row 20 loads the pack info by stock-out number CK20, not by its id.
        Assert.Contains("CLOSE StockOutOrderSelectWindow 1\nCALL wms.stockout.Pack.getStockOutInfo [\"CK20\"]", output);
        Assert.Contains("span[field=src_order_no] \"T20\"", output);
        // One scanned unit shows as 1.0 packed.
        Assert.Contains("span#pack_count \"1.0\"", output);
        // Saving box 50 sends spec 9 with num 1 as a new line (rec_id 0), with defect 0, batch 0,
        // an empty expire date, and an empty second list.
        Assert.Contains("CALL wms.stockout.Pack.insertOrUpdate [50,\"[{\\\"rec_id\\\":0,\\\"spec_id\\\":9,\\\"num\\\":\\\"1\\\",\\\"defect\\\":0,\\\"batch_id\\\":0,\\\"expire_date\\\":\\\"\\\"}]\",\"[]\"]", output);
    }

    [Fact]
    public void OtherStockOutExaminationScansTheOrderThenItsGoodsUntilItIsDone()
    {
        // The rights check answers true, and the settings batch is an empty object.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasRight': [{'json_value': 'true'}], 'setting.SysSetting.getBatch': {'json_value': '{}'},
            'wms.stockout.Base.getStockOutAndDetailForExamine': [{'json_value': '{`stockout_id`: 30, `warehouse_id`: 1, `stockout_no`: `QT30`, `consign_status`: 0, `src_order_type`: 21, `haveSnGoods`: false,
              `details`: [{`rec_id`: 301, `spec_id`: 9, `spec_no`: `A1`, `barcode`: `690`, `goods_name`: `G`, `num`: 1, `check_num`: 0, `sn_type`: 0}]}'}],
            'wms.stockout.Base.scanGoodsForOtherStock': [{'target_id': 9, 'target_num': 1}]}}"),
            "open StockOutOtherCheckWindow", "set #control_list 2", "set #edt_scan_no 690", "click #btn_input_scan_no", "set #edt_scan_no QT30", "click #btn_input_scan_no",
            "dump #txt_goodscount", "set #edt_scan_no 690", "click #btn_input_scan_no", "dump #error_tip", "dump #txt_tradecount", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Goods scanned before an order are refused.
        Assert.Contains("ALERT 请先扫描订单", output);
        // Scanning the order number loads it, and the goods count of 1 comes from its one detail
        // line.
        Assert.Contains("CALL wms.stockout.Base.getStockOutAndDetailForExamine [\"QT30\"]", output);
        Assert.Contains("span#txt_goodscount \"1\"", output);
        // Barcode 690 is resolved under stock-out 30 to spec 9. With check_num 0 of num 1, that
        // single scan completes the order, so examineOther is sent right away with scan_type 1 and
        // no save click.
        Assert.Contains("CALL wms.stockout.Base.scanGoodsForOtherStock [30,\"690\"]\nCALL wms.stockout.Base.examineOther [30,\"[{\\\"spec_id\\\":9,\\\"num\\\":1,\\\"scan_type\\\":1}]\"]", output);
        Assert.Contains("span#error_tip (color:blue) \"验货完成\"", output);
        // Completing the order raises the trade count to 1.
        Assert.Contains("span#txt_tradecount \"1\"", output);
    }

    [Fact]
    public void AnAlreadyExaminedOtherStockOutIsNotSubmittedAgainOnSave()
    {
        // The order is already consigned (consign_status 1), and its only line has check_num equal
        // to num.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasRight': [{'json_value': 'true'}], 'setting.SysSetting.getBatch': {'json_value': '{}'},
            'wms.stockout.Base.getStockOutAndDetailForExamine': [{'json_value': '{`stockout_id`: 30, `warehouse_id`: 1, `stockout_no`: `QT30`, `consign_status`: 1, `src_order_type`: 21, `haveSnGoods`: false,
              `details`: [{`rec_id`: 301, `spec_id`: 9, `spec_no`: `A1`, `barcode`: `690`, `goods_name`: `G`, `num`: 1, `check_num`: 1, `sn_type`: 0}]}'}]}}"),
            "open StockOutOtherCheckWindow", "set #edt_scan_no QT30", "click #btn_input_scan_no", "dump #error_tip", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("\"出库单已验货\"", output);
        // Saving an already-examined order sends no examine call.
        Assert.DoesNotContain("CALL wms.stockout.Base.examineOther", output);
    }

    [Fact]
    public void ADeletedDefectivePackedGoodGoesBackToTheDefectiveOrderLine()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.Base.query': [{'rec_id': 20, 'stockout_no': 'CK20', 'warehouse_id': 1, 'warehouse_name': 'W', 'logistics_id': 3}],
            'wms.stockout.Pack.getStockOutInfo': [{'json_value': '{`stockout_id`: 20, `stockout_no`: `CK20`, `src_order_type`: 1, `src_order_no`: `T20`, `logistics_name`: `SF`}'}],
            'wms.stockout.Pack.getStockOutPackList': [{'rec_id': 50, 'package_no': 'P1', 'is_contain_details': 1, 'logistics_id': 3}],
            'wms.stockout.Pack.queryDiff': [{'rec_id': 61, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'defect': 0, 'num': 2, 'pack_num': 0, 'diff_num': 2},
              {'rec_id': 62, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'defect': 1, 'num': 1, 'pack_num': 1, 'diff_num': 0}],
            'wms.stockout.Pack.queryPackDetail': [{'rec_id': 71, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'G', 'defect': 1, 'num': 1}]}}"),
            "open StockOutPackWindow", "set #stockout_order_type 1", "click #btn_select_order", "check #stockout_order_list>tr[rec_id=20]", "click #btn_ok",
            "click #stock_pack_list>tr[rec_id=50]", "check #stock_pack_detail_list>tr[rec_id=71]", "click #btn_delete", "dump #stockout_order_detail_list>tr[rec_id=62]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("td[field=pack_num] \"0.0\"\n    td[field=diff_num] \"1.0\"", output);
    }
}
