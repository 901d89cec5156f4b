/*
 * Runs the virtual warehouse windows through HostRunner.Run with canned answers and checks the
 * logged alerts, confirms, closes and calls. Each test builds its data by joining shared fragments
 * such as Virtuals, Allocation, Orders and Stock with commas into one calls object, which is then
 * passed through HostRunner.Json. Every fragment must therefore stay valid when joined this way. A
 * confirm reads no only where an answer no is queued just before the click; with no answer queued,
 * the stock limit import test expects yes.
 */
using Xunit;

// Virtual warehouse strategies (setting/strategy, st-5): the virtual warehouse manager and editor, the stock
// allocation rules with their editor and order picker, virtual warehouse orders with their check dialogs and auto
// transfer, stock with its change, alarm and platform sync dialogs, stock limits, lock strategies and the queries.
public class StrategyTests5
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    const string Virtuals = "'setting.strategy.VirtualWarehouse.warehouseQuery': [{'rec_id': 1, 'name': 'V1', 'warehouse_type': 0, 'priority': 10, 'is_disabled': 0},"
        + " {'rec_id': 2, 'name': 'V2', 'warehouse_type': 1, 'priority': 20, 'is_disabled': 0}, {'rec_id': 3, 'name': 'V3', 'warehouse_type': 2, 'priority': 30, 'is_disabled': 1}]";

    [Fact]
    public void ManagerReordersWarehousesAndTheEditorSavesTheChangedWarehouse()
    {
        // Row 1 is clicked, moved down and the new order is saved. The editor is then opened on
        // row 1, the name is changed, and it is saved twice: after no, the save stops with the
        // shop alert; after yes, the update goes through.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Virtuals + ","
            + "'setting.strategy.VirtualWarehouse.getWarehouseDetail': {'rec_id': 1, 'name': 'V1', 'warehouse_type': 0, 'is_disabled': 0, 'is_must_lock': 0, 'virtual_stock_sync': 0},"
            + "'setting.strategy.VirtualWarehouse.getRelationWarehouseList': [{'rec_id': 5, 'sys_warehouse_id': 7, 'warehouse_name': '主仓', 'is_start_up': 1, 'is_release_stock': 0}]}}"),
            "open VirtualWarehouseManageWindow", "check #warehouse_list > tr[rec_id=1]", "click #warehouse_list > tr[rec_id=1]",
            "click #btn_movedown", "click #btn_save_priority",
            "check #warehouse_list > tr[rec_id=1]", "click #btn_chg", "set [field=name] V1b", "answer no", "click #btn_save",
            "answer yes", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking a row loads that warehouse's shops.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.warehouseShopList [1]", output);
        // Moving V1 below V2 swaps their places, while the priority values stay with the
        // positions: V2 takes 10 and V1 takes 20.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.updatePriority [\"[{\\\"rec_id\\\":2,\\\"priority\\\":10},{\\\"rec_id\\\":1,\\\"priority\\\":20}]\"]\nALERT 保存成功", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.getRelationWarehouseList [1]", output);
        Assert.Contains("-> no\nALERT 请选择店铺", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.updateVirtualWarehouse [\"{\\\"name\\\":\\\"V1b\\\",\\\"warehouse_type\\\":0,", output);
        // The update ends with setting_mask 0 and an empty list, and the editor closes right after
        // it.
        Assert.Contains("\\\"warehouse_id\\\":1,\\\"setting_mask\\\":0}\",\"[]\"]\nCLOSE VirtualWarehouseEditWindow 1", output);
    }

    [Fact]
    public void ManagerRefusesMovingDisabledWarehousesAndShopEditsOfOtherTypes()
    {
        // Change with nothing checked, moving V2 down, the shop edit on V2 and the distributor
        // edit on V1 are each refused.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Virtuals + "}}"),
            "open VirtualWarehouseManageWindow", "click #btn_chg", "check #warehouse_list > tr[rec_id=2]", "click #btn_movedown",
            "click #modify_shop", "check #warehouse_list > tr[rec_id=1]", "click #modify_fx", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 选择的仓库无效,请重新选择!", output);
        // V2's move down gets the disabled alert; V3, the row below it, is the disabled one.
        Assert.Contains("ALERT 已停用的虚拟仓不可移动！", output);
        // V2 has warehouse_type 1 and may only change distributors; V1 has type 0 and may only
        // change shops.
        Assert.Contains("ALERT 该虚拟仓类型为分销类型，只能修改分销商", output);
        Assert.Contains("ALERT 该虚拟仓类型为普通类型，只能修改店铺", output);
        Assert.DoesNotContain("updatePriority", output);
    }

    [Fact]
    public void NewWarehouseNeedsARealWarehouseAndADistributorWarehouseNeedsDistributors()
    {
        // With empty data, a named warehouse without a real warehouse is refused, and switching to
        // type 1 then asks for distributors.
        var output = HostRunner.Run("{}", "open VirtualWarehouseManageWindow", "click #btn_add", "set [field=name] V9",
            "click #btn_save", "set #warehouse_type 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 虚拟仓最少对应一个实体仓", output);
        Assert.Contains("ALERT 请选择分销商", output);
        Assert.DoesNotContain("createVirtualWarehouse", output);
    }

    /// <summary>
    /// The name maps arrive as JSON objects inside json_value. checkNoOrNameExist answers false, so
    /// the number check passes. Spec 11 has a purchase total of 10.
    /// </summary>
    const string Allocation = "'setting.strategy.VirtualWarehouse.stockQueryAllocation': [{'rec_id': 4, 'rule_no': 'R4', 'rule_name': '规则4', 'mode': 0, 'is_disabled': 0}],"
        + "'setting.strategy.VirtualWarehouse.getVirtualWarehouseTransfer': {'json_value': '{`1`:`V1`,`2`:`V2`}'},"
        + "'setting.strategy.VirtualWarehouse.getBrandTransfer': {'json_value': '{`3`:`B3`}'},"
        + "'setting.strategy.VirtualWarehouse.checkNoOrNameExist': {'json_value': 'false'},"
        + "'setting.strategy.VirtualWarehouse.allocationCreate': {'json_value': '9'},"
        + "'setting.strategy.VirtualWarehouse.getGoodsList': [{'spec_id': 11, 'spec_no': 'SP11', 'goods_name': 'G', 'spec_name': '红'}],"
        + "'setting.strategy.VirtualWarehouse.getPurchaseSpecNum': [{'spec_id': 11, 'num': 10}],"
        + "'goods.GoodsSpec.batchQuery': [{'rec_id': 11, 'spec_no': 'SP11', 'goods_name': 'G', 'spec_name': '红'}],"
        + "'goods.GoodsSpec.getAdapter': [{'spec_id': 11, 'spec_no': 'SP11', 'goods_no': 'G1', 'goods_name': 'G', 'spec_name': '红'}]";

    [Fact]
    public void AllocationRuleIsCreatedWithItsPickedGoodsWithinTheirTotal()
    {
        // Rule 4 is opened and disabled. A new rule is then saved with no number, then with no
        // goods, then with spec 11 picked but no lock set, then with num 12, and last with num 6.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Virtuals + "," + Allocation + "}}"),
            "open VirtualWarehouseAllocationWindow", "check #rule_list > tr[rec_id=4]", "click #rule_list > tr[rec_id=4]", "click #btn_disabled",
            "click #btn_add", "click #btn_save", "set [field=rule_no] R5", "set [field=rule_name] 规则5", "click #btn_save",
            "click #btn_add_spec", "check #goods_list > tr[rec_id=11]", "dblclick #goods_list > tr[rec_id=11]", "click #btn_save",
            "set \"#goods_list > tr[data-spec_id=11] [field=num]\" 12", "set \"#goods_list > tr[data-spec_id=11] [field=warehouse_id]\" 2",
            "set \"#goods_list > tr[data-spec_id=11] [field=priority]\" 1", "click #btn_save",
            "set \"#goods_list > tr[data-spec_id=11] [field=num]\" 6", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.findAllocationRuleLog [4]", output);
        // The disable button sends 1 followed by the list of rule ids.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.updateAllocationIsDisabled [1,\"[4]\"]", output);
        Assert.Contains("ALERT 请输入规则编号", output);
        Assert.Contains("ALERT 所有货品的【锁定数量】或【锁定比例】都为空,不允许保存", output);
        // Num 12 exceeds spec 11's purchase total of 10; num 6 fits.
        Assert.Contains("ALERT 相同货品锁定数量和不能大于总数量", output);
        // Grid values go out as strings, except warehouse_id; rec_id 0 marks the new row. The
        // window then closes and the rule list is queried again.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.allocationCreate [\"{\\\"rule_no\\\":\\\"R5\\\",\\\"rule_name\\\":\\\"\\\\u89c4\\\\u52195\\\",\\\"mode\\\":0,\\\"range\\\":0,\\\"is_disabled\\\":0}\","
            + "\"[{\\\"purchase_num\\\":\\\"10\\\",\\\"warehouse_id\\\":2,\\\"num\\\":\\\"6\\\",\\\"ratio\\\":\\\"\\\",\\\"priority\\\":\\\"1\\\",\\\"spec_id\\\":\\\"11\\\",\\\"rec_id\\\":0}]\",null,-1]\n"
            + "CLOSE VirtualWarehouseAllocationStrategyWindow 1\nCALL setting.strategy.VirtualWarehouse.stockQueryAllocation", output);
    }

    /// <summary>
    /// Order 21 has an old pre_check_time and an empty checked_time, and delivering order 22
    /// returns an error row.
    /// </summary>
    const string Orders = "'setting.strategy.VirtualWarehouse.virtualWarehouseOrderQueryStatus': [{'rec_id': 21, 'order_no': 'VO21', 'order_status': 20,"
        + " 'pre_check_time': '2020-01-01 00:00:00', 'checked_time': ''}, {'rec_id': 22, 'order_no': 'VO22', 'order_status': 10}],"
        + "'setting.strategy.VirtualWarehouse.findDiffNum': [{'order_no': 'VO21', 'spec_no': 'SP1', 'num': 5, 'diff_num': 2}],"
        + "'setting.strategy.VirtualWarehouse.checkReleaseNumFormOrderId': {'json_value': 'false'},"
        + "'setting.strategy.VirtualWarehouse.batchCheckOrderStockLimit': [{'order_no': 'VO21', 'spec_no': 'SP1', 'goods_name': 'G', 'virtual_warehouse_name': 'V1', 'limit_num': 3, 'out_num': 5}],"
        + "'setting.strategy.VirtualWarehouse.deliveryOrder': [{'order_id': 22, 'order_no': 'VO22', 'error': '无明细'}]";

    [Fact]
    public void OrderCheckGoesThroughTheDifferenceAndLimitDialogsAndSubmitShowsFailures()
    {
        // Order 21 is checked four times. The difference dialog is reset, the release confirm is
        // declined, the limit dialog is cancelled, and the last round sends the order on to the
        // limit.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Orders + "}}"),
            "open VirtualWarehouseOrderWindow", "dump #warehouse_order_list > tr[rec_id=21] [field=pre_check_time]",
            "check #warehouse_order_list > tr[rec_id=21]", "click #btn_check", "click #btn_reset",
            "click #btn_check", "answer no", "click #btn_save",
            "click #btn_check", "click #btn_save", "click #btn_cancel_limit",
            "click #btn_check", "click #btn_save", "click #btn_to_limit",
            "check #warehouse_order_list > tr[rec_id=22]", "click #btn_delivery", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The order list opens filtered on status 3.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.virtualWarehouseOrderQueryStatus [\"{\\\"status\\\":\\\"3\\\"}\"]", output);
        // The old pre_check_time, with no checked_time, is painted red.
        Assert.Contains("td[field=pre_check_time] (background-color:red)", output);
        // Each of these closes must be followed directly by a line starting with >, with no CALL
        // in between.
        Assert.Contains("CLOSE VirtualWarehouseTransferOrderDiff 1\n>", output);
        Assert.Contains("是否确认要释放? -> no\n>", output);
        Assert.Contains("CLOSE VirtualWarehouseStockLimitError 1\n>", output);
        // Only the to-limit button sends batchCheckOrder, with order 21 and flag 1.
        Assert.Contains("CLOSE VirtualWarehouseStockLimitError 1\nCALL setting.strategy.VirtualWarehouse.batchCheckOrder [\"[21]\",1]", output);
        // Equal first and last positions prove a single batchCheckOrder.
        Assert.Equal(output.IndexOf("batchCheckOrder ["), output.LastIndexOf("batchCheckOrder ["));
        // Delivery failures open the error list, which shows the returned message.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.deliveryOrder [\"[22]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("无明细", output);
    }

    [Fact]
    public void AutoTransferKeepsItsShareWithinAHundredAndNeedsUniquePriorities()
    {
        // The transfer percent starts at 50, and 120 is refused. In the transfer grid, V2 is
        // enabled for transfer in with priority 0, then given priority 1, which V1 already holds,
        // and last priority 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`virtual_warehouse_stock_auto_transfer_percent`:`50`}'},"
            + "'setting.strategy.VirtualWarehouse.queryVirtualWarehouseTransferSetting': [{'warehouse_id': 1, 'name': 'V1', 'can_transfer_in': 1, 'transfer_in_priority': 1,"
            + " 'can_transfer_out': 0, 'transfer_out_priority': 0}, {'warehouse_id': 2, 'name': 'V2', 'can_transfer_in': 0, 'transfer_in_priority': 0, 'can_transfer_out': 0, 'transfer_out_priority': 0}]}}"),
            "open VirtualWarehouseOrderWindow", "click #btn_auto_transfer", "set [key=virtual_warehouse_stock_auto_transfer_percent] 120", "click #btn_save",
            "click #btn_sys_setting", "click #virtual_warehouse_list > tr[data-warehouse_id=2] [field=can_transfer_in]", "click #btn_save",
            "set \"#virtual_warehouse_list > tr[data-warehouse_id=2] [field=transfer_in_priority]\" 1", "click #btn_save",
            "set \"#virtual_warehouse_list > tr[data-warehouse_id=2] [field=transfer_in_priority]\" 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 调出上限为虚拟仓中可用数的比例不能大于100", output);
        // Unequal first and last positions mean the priority alert appears at least twice: once
        // for 0 and once for the duplicate 1.
        Assert.NotEqual(output.IndexOf("ALERT 启用的优先级大于0且不能重复！"), output.LastIndexOf("ALERT 启用的优先级大于0且不能重复！"));
        // Only V2, the changed row, is sent, with transfer-in priority 2 and settingmask 1, and
        // the dialog then closes.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.updateTransferSetting [\"[{\\\"warehouseid\\\":2,\\\"transferinpriority\\\":2,\\\"transferoutpriority\\\":0,\\\"settingmask\\\":1}]\"]\nCLOSE VirtualWarehouseStockAutoTransferSetting 1", output);
    }

    /// <summary>
    /// Rows 31 and 32 sit in virtual warehouses 1 and 2 over the same real warehouse 7.
    /// </summary>
    const string Stock = "'setting.strategy.VirtualWarehouse.stockQuery': [{'rec_id': 31, 'vir_waerhouse_id': 1, 'vir_warehouse_name': 'V1', 'warehouse_id': 7, 'spec_id': 11, 'spec_no': 'SP11'},"
        + " {'rec_id': 32, 'vir_waerhouse_id': 2, 'vir_warehouse_name': 'V2', 'warehouse_id': 7, 'spec_id': 12, 'spec_no': 'SP12'}],"
        + "'setting.SysSetting.getBatch': {'json_value': '{}'},"
        + "'goods.GoodsSpec.get': {'json_value': '{`spec_no`:`SP11`,`goods_no`:`G1`,`spec_code`:``,`goods_name`:`G`,`spec_name`:`红`}'},"
        + "'setting.Warehouse.virtualWarehouseCorrEntity': [{'id': 7, 'name': '主仓'}],"
        + "'setting.strategy.VirtualWarehouse.warehouseQuery': [{'rec_id': 1, 'name': 'V1'}, {'rec_id': 2, 'name': 'V2'}]";

    [Fact]
    public void StockShowsItsChangesByTabAndSavesTheAlarmStockOfTheRow()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Stock + "}}"),
            "open VirtualStockAvailableWindow", "check #all_goods_list > tr[rec_id=31]", "click #all_goods_list > tr[rec_id=31]",
            "click #virtual_stock_change", "dump #spec_info", "click #bottom_tabs .strip > [panel=stock_out_change_list]", "close",
            "click #virtual_stock_alert", "click #btn_save", "set [field=num] -1", "click #btn_save", "set [field=num] 5", "click #btn_save", "check #all_goods_list > tr[rec_id=31]",
            "click #virtual_stock_alert", "set [field=num] 3", "check [field=other]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The change history query takes warehouse_id as a string, and the virtual warehouse and
        // spec of row 31 as numbers.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.changeHistoryQuery [\"{\\\"warehouse_id\\\":\\\"7\\\",\\\"virtual_warehouse_id\\\":1,\\\"spec_id\\\":11}\"]", output);
        Assert.Contains("span[field=spec_no] \"SP11\"", output);
        Assert.Contains("select#warehouse_list[field=warehouse_id][qp=warehouse_id] = 7", output);
        // Switching to the out-change tab queries type 2 with src_order_type -1.
        Assert.Contains("\\\"src_order_type\\\":\\\"-1\\\",\\\"spec_id\\\":11,\\\"type\\\":2}\"]", output);
        Assert.Contains("ALERT 请填写警戒库存", output);
        // An empty value and -1 are refused. 5 is saved for the row's virtual warehouse 1,
        // warehouse 7 and spec 11, and the dialog closes.
        Assert.Contains("ALERT 警戒库存应大于等于0", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.alarmStockChange [1,7,11,5]\nCLOSE VirtualStockAlertWindow 1", output);
        // With other checked, warehouse and spec go out as null, leaving only virtual warehouse 1
        // and the value 3.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.alarmStockChange [1,null,null,3]", output);
    }

    [Fact]
    public void StockRowsOfTwoWarehousesAreRefusedTogetherAndDeleteShowsItsFailures()
    {
        // allocation_calc answers 0. Repair is first clicked with nothing checked, and rows 31 and
        // 32 from two virtual warehouses are then checked together.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Stock + ", 'setting.SysSetting.get [`virtual_warehouse_allocation_calc`]': {'value': '0'},"
            + "'setting.strategy.VirtualWarehouse.virtualStockDelete': [{'order_no': 'V1', 'order_name': 'SP11', 'error': '有未发货订单'}]}}"),
            "open VirtualStockAvailableWindow", "dump #message", "click #virtual_stock_repair", "check #all_goods_list > tr[rec_id=31]", "check #all_goods_list > tr[rec_id=32]",
            "click #virtual_stock_change", "click #virtual_stock_repair", "answer no", "click #virtual_stock_delete", "click #virtual_stock_delete", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With that setting at 0, no message block appears in the dump.
        Assert.DoesNotContain("div#message", output);
        Assert.Contains("ALERT 请选择货品！", output);
        // The change dialog refuses rows from two virtual warehouses.
        Assert.Contains("ALERT 请选择同一虚拟仓库存", output);
        // Repair accepts rows from both warehouses.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.virtualStockRepair [\"[31,32]\"]\nALERT 执行完毕!", output);
        Assert.Contains("-> no\n>", output);
        // After the declined first confirm, the second delete sends both rows and lists the failed
        // one.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.virtualStockDelete [\"[31,32]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("有未发货订单", output);
    }

    [Fact]
    public void AllocationRuleTakesTheGoodsOfThePickedOrdersOfOneKindOnly()
    {
        // Purchase 42 is reported as used by another rule, so only 41 goes on to the spec lookup,
        // which answers spec 11.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Virtuals + "," + Allocation + ","
            + "'purchase.PurchaseOrder.allocationPurchaseQuery': [{'rec_id': 41, 'purchase_no': 'PO41'}, {'rec_id': 42, 'purchase_no': 'PO42'}],"
            + "'setting.strategy.VirtualWarehouse.queryPurchaseInAllocation': [{'order_id': 42, 'order_no': 'PO42', 'error': '已被其它策略使用'}],"
            + "'setting.strategy.VirtualWarehouse.getPurchaseDifferentSpec': {'json_value': '[11]'}}}"),
            "open VirtualWarehouseAllocationWindow", "click #btn_add", "click #btn_select_order",
            "check #order_list > tr[rec_id=41]", "check #order_list > tr[rec_id=42]", "click #mnu_add", "close",
            "click #btn_ok", "dump #src_order_no", "dump #goods_list > tr[data-spec_id=11] [field=purchase_num]", "click #btn_select_other_order", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The order picker asks for purchase orders of warehouse type 0, stock-in statuses 0, 1
        // and 5, and status 40.
        Assert.Contains("CALL purchase.PurchaseOrder.allocationPurchaseQuery [\"{\\\"warehouse_type\\\":0,\\\"stockin_status\\\":\\\"0,1,5\\\",\\\"status\\\":\\\"40\\\"}\"]", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.queryPurchaseInAllocation [\"[41,42]\",null,0,\"[]\"]\nOPEN ErrorListWindow", output);
        // After the picker closes, only order 41 is passed on.
        Assert.Contains("CLOSE VirtualWarehouseAllocationRelationOrderWindow 1\nCALL setting.strategy.VirtualWarehouse.getPurchaseDifferentSpec [null,\"[41]\",0]", output);
        Assert.Contains("#src_order_no[field=purchase_id][readonly] = PO41", output);
        // The purchase total 10 of spec 11 fills its row.
        Assert.Contains("td[field=purchase_num] \"10\"", output);
        // Choosing another kind of order after a purchase order is refused.
        Assert.Contains("ALERT 采购单，其它入库单，调拨单，生产单只能绑定一种", output);
    }

    [Fact]
    public void StockLimitsAreSavedAsAddedChangedAndDeletedRowsWithTheirVersion()
    {
        // Saved limits 51 and 52 hold 5 and 6. Row 51 is changed to 8, spec 13 is added for V2
        // through the picker, and the delete menu is used first with nothing checked and then on
        // row 52.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.strategy.VirtualWarehouse.getStockLimitList': [{'rec_id': 51, 'spec_id': 11, 'virtual_warehouse_id': 1, 'spec_no': 'SP11', 'virtual_warehouse_name': 'V1', 'num': 5},"
            + " {'rec_id': 52, 'spec_id': 12, 'virtual_warehouse_id': 1, 'spec_no': 'SP12', 'virtual_warehouse_name': 'V1', 'num': 6}],"
            + "'setting.strategy.VirtualWarehouse.getVirtualWarehouseRelation': {'json_value': '{`1`:`V1`,`2`:`V2`}'},"
            + "'setting.SysSetting.get [`virtual_warehouse_stock_limit_version_id`]': {'json_value': '`v3`'},"
            + "'setting.SysSetting.get [`virtual_warehouse_stock_limit_begin_time`]': {'json_value': '`2026-12-01 00:00:00`'},"
            + "'setting.SysSetting.get [`virtual_warehouse_stock_limit_end_time`]': {'json_value': '`2026-12-31 00:00:00`'},"
            + "'setting.strategy.VirtualWarehouse.mineAllAvailable': [{'id': 1, 'name': 'V1'}, {'id': 2, 'name': 'V2'}],"
            + "'goods.GoodsSpec.batchQuery': [{'rec_id': 13, 'spec_no': 'SP13'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 13, 'spec_no': 'SP13'}],"
            + "'setting.strategy.VirtualWarehouse.getStockLimitByGoods': [{'spec_id': 13, 'spec_no': 'SP13'}]}}"),
            "open VirtualWarehouseOrderWindow", "click #btn_stock_limit", "set \"#goods_list > tr[rec_id=51] td[field=num]\" 8",
            "click #btn_add_spec", "click .dd_search option[value=2]", "click #btn_ok",
            "check #goods_list > tr[rec_id=13]", "dblclick #goods_list > tr[rec_id=13]", "click #btn_save",
            "click #mnu_delete", "check #goods_list > tr[rec_id=52]", "click #mnu_delete", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.getStockLimitByGoods [\"[13]\",2]", output);
        Assert.Contains("ALERT 请选择要删除的记录", output);
        // The save sends three lists: added rows with recid 0 (spec 13, V2, num 0), changed row 51
        // with num 8, and the deleted id 52, followed by an object that starts with version_id v3.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.saveVirtualWarehouseStockLimit [\"[{\\\"recid\\\":0,\\\"specid\\\":13,\\\"virtualwarehouseid\\\":2,\\\"num\\\":0,\\\"specno\\\":\\\"SP13\\\",\\\"name\\\":\\\"V2\\\"}]\","
            + "\"[{\\\"recid\\\":51,\\\"specid\\\":11,\\\"virtualwarehouseid\\\":1,\\\"num\\\":8,\\\"specno\\\":\\\"SP11\\\",\\\"name\\\":\\\"V1\\\"}]\",\"[52]\",\"{\\\"version_id\\\":\\\"v3\\\",", output);
        Assert.Contains("CLOSE VirtualWarehouseStockLimitWindow 1", output);
    }

    [Fact]
    public void StockLimitImportThatOverwritesASavedCapSendsItOnSave()
    {
        // The import answers spec 11 in V1 with 9, overlapping saved row 51, so the overwrite
        // confirm is raised.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.strategy.VirtualWarehouse.getStockLimitList': [{'rec_id': 51, 'spec_id': 11, 'virtual_warehouse_id': 1, 'spec_no': 'SP11', 'virtual_warehouse_name': 'V1', 'num': 5}],"
            + "'setting.strategy.VirtualWarehouse.getVirtualWarehouseRelation': {'json_value': '{`1`:`V1`}'}, 'setting.SysSetting.get': {'json_value': '`v3`'},"
            + "'setting.strategy.VirtualWarehouse.stockLimitImport': [{'spec_id': 11, 'virtual_warehouse_id': 1, 'spec_no': 'SP11', 'num': 9, 'error_message': ''}],"
            + "'setting.strategy.VirtualWarehouse.getStockLimitByGoods': [{'spec_id': 11, 'spec_no': 'SP11'}]}, 'returns': {'importQuery': 4}}"),
            "open VirtualWarehouseStockLimitWindow", "click [import_code=virtual_warehouse_stock_limit_import] button", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 相同货品的库存分配上限值将覆盖修改,是否覆盖？ -> yes", output);
        // The imported value goes out as a change to row 51, with an empty added list.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.saveVirtualWarehouseStockLimit [\"[]\",\"[{\\\"recid\\\":51,\\\"specid\\\":11,\\\"virtualwarehouseid\\\":1,\\\"num\\\":9,", output);
    }

    [Fact]
    public void QueriesSendTheirFiltersAndTheCommonOrderIsLinkedToTheChosenWarehouse()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.Suite.getStaWarehouseById': {'json_value': '`主仓`'},"
            + "'setting.strategy.VirtualWarehouse.sysWarehouseRelationVirtualWarehouse': [{'id': 2, 'name': 'V2'}]}}"),
            "open VirtualWarehouseAllocationLockWindow", "set #ct_from", "click #btn_search",
            "open VirtualWarehouseStockAccountWindow", "set #start_day 2026-11-01", "set [qp=spec_no] SP1", "click #btn_search",
            "open VirtualWarehouseStockLimitLogWindow",
            "open VirtualWarehouseRelationCommonOrder {\"sysWarehouseId\": 7, \"orderIdList\": [3, 4]}", "dump #append_text", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With the from date cleared, the to date is sent as the end of a day, 23:59:59.
        Assert.Matches("CALL setting.strategy.VirtualWarehouse.stockQueryAllocationLock \\[\"{\\\\\"ct_to\\\\\":\\\\\"\\d{4}-\\d\\d-\\d\\d 23:59:59\\\\\"", output);
        Assert.Matches("CALL setting.strategy.VirtualWarehouse.queryForecastSalesNum \\[\"{\\\\\"start_day\\\\\":\\\\\"2026-11-01\\\\\",\\\\\"spec_no\\\\\":\\\\\"SP1\\\\\"}\"\\]", output);
        // The limit log queries with an empty argument list.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.queryLimitLogs []", output);
        Assert.Contains("span#append_text \"主仓\"", output);
        // V2, the only warehouse the lookup offers, is linked to orders 3 and 4.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.setVirtualWarehouseRelationOrder [\"[3,4]\",2]", output);
    }

    [Fact]
    public void PlatformStockSyncKeepsLocksWithinTheWarehouseStockAndSavesTheRows()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Stock + ", 'setting.SysSetting.get [`sys_api_virtual_stock_lock`]': {'value': '1'},"
            + "'setting.strategy.VirtualWarehouse.stockQuery': [{'rec_id': 31, 'vir_waerhouse_id': 1, 'vir_warehouse_name': 'V1', 'spec_id': 11, 'now_lock_num': 100, 'purchase_num': 0, 'factory_num': 0}],"
            + "'setting.strategy.VirtualWarehouse.queryApiLockOrderDetail': [{'rec_id': 61, 'shop_name': 'S1', 'goods_id': 'g1', 'spec_id': 's1', 'is_open': 1, 'lock_type': 0, 'lock_num': 30,"
            + " 'purchase_num': 0, 'factory_num': 0, 'transfer_num': 0, 'assigned_num': 5, 'closed': '否', 'data_type': 0}]}}"),
            "open VirtualStockAvailableWindow", "check #all_goods_list > tr[rec_id=31]", "dblclick #all_goods_list > tr[rec_id=31]",
            "set \"#goods_list > tr[rec_id=61] td[field=lock_num]\" 120", "dump #goods_list > tr[rec_id=61] [field=can_use_num]", "click #btn_save",
            "set \"#goods_list > tr[rec_id=61] td[field=lock_num]\" 40", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.queryApiLockOrderDetail [11,1,null]", output);
        // After lock_num is set to 120, the read-only can_use_num shows 115, which matches 120
        // less the 5 assigned.
        Assert.Contains("td[field=can_use_num].readonly \"115\"", output);
        // 120 is over the 100 that can be locked, so the save alerts; 40 fits.
        Assert.Contains("ALERT 锁定库存+转移数量超过可锁数量", output);
        // shopid goes out as 0 because the row has no shop id, and locknum is sent as 40.0.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.changeApiLockOrderDetail [\"[{\\\"recid\\\":61,\\\"shopid\\\":0,\\\"apigoodsid\\\":\\\"g1\\\",\\\"apispecid\\\":\\\"s1\\\",\\\"virtualwarehouseid\\\":1,"
            + "\\\"specid\\\":11,\\\"isopen\\\":1,\\\"locktype\\\":0,\\\"datatype\\\":0,\\\"locknum\\\":40.0,", output);
        Assert.Contains("CLOSE VirtualStockAllocationWindow 1", output);
    }

    [Fact]
    public void LockStrategyNeedsANameAndAWarehouseAndSavesItsGoodsForSubmit()
    {
        // Stored strategy 5 has rule_status 2 and one detail row.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Virtuals + ", 'setting.strategy.VirtualWarehouse.getMainWarehouseId': {'json_value': '[7]'},"
            + "'setting.strategy.VirtualWarehouse.getLockStrategy': [{'rule_name': 'L5', 'virtual_warehouse_id': 2, 'start_time': '2026-12-20 00:00:00', 'end_time': '2026-12-30 00:00:00',"
            + " 'remark': '', 'stop_free': 1, 'rule_status': 2}],"
            + "'setting.strategy.VirtualWarehouse.getLockStrategyDetail': [{'rec_id': 71, 'spec_id': 11, 'spec_no': 'SP11', 'num': 4, 'warehouse_id': 7}]}}"),
            "open VirtualWarehouseLockStrategyEditWindow 0", "click #btn_save", "set #rule_name L1", "click #btn_save",
            "set #virtual_warehouse_id 2", "set #start_time 2026-12-20 00:00:00", "set #end_time 2026-12-30 00:00:00", "click #btn_save",
            "open VirtualWarehouseLockStrategyEditWindow 5", "dump #end_time", "click #btn_save_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("INVALID input[type=text]#rule_name", output);
        Assert.Contains("ALERT 请指定仓库", output);
        // The new strategy is sent with id 0, warehouse 2, its name, two empty goods lists, its
        // times, an empty remark and two zero flags.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.lockStrategyInsertAndUpdate [0,2,\"L1\",\"[]\",\"[]\",\"2026-12-20 00:00:00\",\"2026-12-30 00:00:00\",\"\",0,0]", output);
        // With rule_status 2, the end time keeps its value but is disabled.
        Assert.Contains("#end_time[field=end_time] = 2026-12-30 00:00:00 {disabled}", output);
        // Submit sends spec 11's lock of 4 from warehouse 7.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.lockStrategyInsertAndUpdate [5,2,\"L5\",\"[{\\\"specid\\\":11,\\\"locknum\\\":4,\\\"warehouseid\\\":7}]\",\"[]\",", output);
    }

    [Fact]
    public void ARuleFromSourceOrdersListsEverySpecAndAsksTheirQuantitiesWhenOneIsLockedElsewhere()
    {
        // The local config sets allocation_for_all_virwarehousee to 1. getPurchaseDifferentSpec
        // returns specs 11 and 12, and spec 11 is locked in order 2.
        var output = HostRunner.Run(HostRunner.Json("{'local': {'config': [{'key': 'allocation_for_all_virwarehousee', 'value': '1'}]}, 'calls': {"
            + "'setting.strategy.VirtualWarehouse.getVirtualWarehouseTransfer': {'json_value': '{`1`:`V1`,`2`:`V2`}'},"
            + "'setting.strategy.VirtualWarehouse.getBrandTransfer': {'json_value': '{}'}, 'setting.strategy.VirtualWarehouse.getPurchaseDifferentSpec': {'json_value': '[11,12]'},"
            + "'setting.strategy.VirtualWarehouse.getGoodsList': [{'spec_id': 11, 'spec_no': 'SP11'}, {'spec_id': 12, 'spec_no': 'SP12'}],"
            + "'setting.strategy.VirtualWarehouse.getLockedVirhouseBySpecId': [{'spec_id': 11, 'order_id': 2}]}}"),
            "open VirtualWarehouseAllocationStrategyWindow {\"purchaseOrderIds\": [7], \"purchaseNos\": \"CG7\", \"type\": 0}", "dump #goods_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("tr[data-spec_id=12][data-spec_no=SP12]", output);
        // The spec ids reach getPurchaseSpecNum as strings, together with order 7 and type 0.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.getPurchaseSpecNum [\"[7]\",\"[\\\"11\\\",\\\"12\\\"]\",0]", output);
    }
}
