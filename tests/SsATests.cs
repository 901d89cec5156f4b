/*
 * Drives the sales stock-out dialogs through HostRunner.Run and checks the transcript for their
 * input checks, server calls and saved choices. Some windows are opened with a JSON argument after
 * the window name, which gives them ids and counts without any server reply. LogisticsData and
 * CartData are shared by the tests declared after them, while each test makes its own run.
 */
using Xunit;

// Sales stock-out (ss-a): splitting a pick wave (分拣波次拆分), the basket batching dialog (分筐成批),
// the offline logistics sync results (执行结果), the low waybill balance reminder (电子面单余量过低提醒),
// picking carts (拣货车管理, 编辑拣货车), batch multi-logistics numbers (批量获取多物流), self-delivery staff (填写配送),
// scanning logistics numbers (扫描物流单), serial-number delivery (序列号发货) and operator registration (操作员登记).
public class SsATests
{
    [Fact]
    public void PickWaveSplitRefusesCountsOutsideTwoToTheOrderCount()
    {
        // The wave holds 3 orders. So 1 is refused as not above 1, 4 is refused as above 3, and
        // only 3 is sent.
        var output = HostRunner.Run("{}", "open PickOrderSplit {\"pickId\": 9, \"orderCount\": 3}", "set #split_count 1", "click #btn_save",
            "set #split_count 4", "click #btn_save", "set #split_count 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 拆分数量应大于1\n> set #split_count 4\n> click #btn_save\nALERT 拆分数量不能超过出库单总量\n", output);
        Assert.Contains("CALL wms.stockout.Sales.splitPickOrder [9,3]\nALERT 拆分完成\nCLOSE PickOrderSplit", output);
        // Refused counts must never reach the server.
        Assert.Equal(1, HostRunner.Count(output, "splitPickOrder"));
    }

    [Fact]
    public void BasketBatchingFallsBackToTheServersBasketCountAndKeepsTheChoices()
    {
        // The server reply gives 6 baskets, and that value is used only while no local choice is
        // saved.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.SalesPick.getBkPickGroupBasket': [{'json_value': '6'}]}}"),
            "open MergePickBasketWindow", "dump #max_basket_count", "set #max_basket_count 4", "click #is_sort_by_identical_seq",
            "click #btn_create_pick", "open MergePickBasketWindow", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first dump shows the server's 6.
        Assert.Contains("#max_basket_count[filter=0~9] = 6", output);
        // Once saved, the local choice is used and the server is not asked again.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.SalesPick.getBkPickGroupBasket"));
        Assert.Contains("#max_basket_count[filter=0~9] = 4", output);
        // The sort option toggled before creating is still checked when the window reopens.
        Assert.Contains("#is_sort_by_identical_seq = true {checked}", output);
    }

    [Fact]
    public void OfflineSyncResultsListEachRowAndTheReminderSavesBothOptions()
    {
        // The sync results arrive as the window argument, one object per row.
        var output = HostRunner.Run("{}", "open SalesLogisticsSyncOfflineWindow [{\"trade_no\":\"T1\",\"tid\":\"P1\",\"logistics_no\":\"L1\",\"stockout_no\":\"S1\",\"message\":\"ok\"}]",
            "dump #sync_offline_list", "open RemindBeforeLogisticsPrint {\"list\": []}", "set #remind_time 4", "click #remind_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("td[field=trade_no] \"T1\"\n    td[field=tid] \"P1\"\n    td[field=logistics_no] \"L1\"\n    td[field=stockout_no] \"S1\"\n    td[field=message] \"ok\"", output);
        // Setting the remind time saves at once with flag 0, and checking the box saves again with
        // flag 1.
        Assert.Contains("CALL setting.Logistics.updateNextCheckTime [\"[]\",4,0]\n> click #remind_check\nCALL setting.Logistics.updateNextCheckTime [\"[]\",4,1]", output);
    }

    /// <summary>
    /// Two logistics are offered: id 5 with ebill_api 0 and id 6 with ebill_api 1, which the batch
    /// test opens in turn. The fill reply lists trades 1 and 2.
    /// </summary>
    const string LogisticsData = @"{'calls': {'setting.Logistics.checkAllowAppendWaybill': [{'json_value': '``'}],
        'setting.Logistics.salesAll': [{'id': 5, 'name': '顺丰', 'ebill_api': 0, 'logistics_type': 1}, {'id': 6, 'name': '韵达', 'ebill_api': 1, 'logistics_type': 103}],
        'wms.stockout.Sales.fetchForFillSJZPSLogistics': [{'rec_id': 1, 'trade_no': 'T1'}, {'rec_id': 2, 'trade_no': 'T2'}]}}";

    [Fact]
    public void PickingCartNeedsAPickGroupExceptSowingCartsWhichGetTheirOwn()
    {
        // The cart is new (CartId 0) in warehouse 2. The pick group list loads only when the field
        // is clicked.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.CommonFlag.queryPickGroup': [{'id': 3, 'name': 'A组'}, {'id': 4, 'name': 'B组'}]}}"),
            "open PickingCartEditWindow {\"WarehouseId\": 2, \"CartId\": 0}", "set [field=cart_no] C9",
            "click #btn_save", "click #pick_groups", "click #pick_groups option[value=3]", "set #cart_type 20", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择拣货分组", output);
        Assert.Contains("> click #pick_groups\nCALL setting.CommonFlag.queryPickGroup []", output);
        // Although group 3 was picked, cart type 20 is saved with its own group -6.
        Assert.Contains("CALL wms.stockout.PickingCart.insertOrUpdate [\"{\\\"cart_no\\\":\\\"C9\\\",\\\"cart_type\\\":20,\\\"pick_groups\\\":[-6],", output);
        Assert.Contains("\\\"cart_id\\\":0,\\\"warehouse_id\\\":2}\"]\nCLOSE PickingCartEditWindow", output);
    }

    [Fact]
    public void BatchMultiLogisticsLimitsTheCountAndLocksTheNumberForElectronicWaybills()
    {
        // With logistics 5 the number and count can be typed. A count of 30 is refused; the count
        // 3 with number SF100 is then sent.
        var output = HostRunner.Run(HostRunner.Json(LogisticsData), "open BatchGetMultiLogisticsWindow {\"stockoutIdList\": [4, 5], \"logisticsID\": 5}",
            "set #count 30", "click #btn_ok", "set #count 3", "set #logistics_no SF100", "click #btn_ok",
            "open BatchGetMultiLogisticsWindow {\"stockoutIdList\": [4, 5], \"logisticsID\": 6}", "dump #logistics_no", "dump #count_div", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 一次生成不得超过10单", output);
        // The two stock-out ids, logistics 5, the typed number and the count 3 go out in one call.
        Assert.Contains("CALL wms.stockout.Sales.batchAddLogisticsOrder [\"[4,5]\",5,\"0\",\"SF100\",3,-1,0,\"\",1,0]", output);
        // Reopening with logistics 6, which has ebill_api 1, disables the number field and hides
        // the count.
        Assert.Contains("#logistics_no =  {disabled}", output);
        Assert.Contains("div#count_div (display:none)", output);
    }

    [Fact]
    public void SelfDeliveryStaffAreCopiedFromTheCheckedRowAndCheckedBeforeSaving()
    {
        // The first fill is refused because the checked row 1 has an empty name and phone. Once
        // they are typed, the next fill copies them to row 2.
        var output = HostRunner.Run(HostRunner.Json(LogisticsData), "open SJZPSTypeGetLogistics {\"stockoutIds\": [1, 2], \"logistics_id\": 5}",
            "check #trade_list > tr[rec_id=1]", "click #btn_fill", "set tr[rec_id=1]>td>[field=sender_name] amy", "set tr[rec_id=1]>td>[field=sender_phone] 138",
            "click #btn_fill", "set tr[rec_id=2]>td>[field=sender_name] amy,b", "click #btn_save", "set tr[rec_id=2]>td>[field=sender_name] bob", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请输入配送员姓名和电话!", output);
        // A name holding a comma is refused. Row 2 is therefore renamed bob before the save goes
        // through, with row 1's phone copied to both rows.
        Assert.Contains("ALERT 配送员姓名最多长度10个字符,且不能包含,半角逗号", output);
        Assert.Contains("CALL wms.stockout.Sales.fillSJZPSLogistics [\"[1,2]\",5,\"[\\\"amy\\\",\\\"bob\\\"]\",\"[\\\"138\\\",\\\"138\\\"]\",0]", output);
    }

    /// <summary>
    /// Cart 3 is idle and cart 4 is not. The import reply has one row ready for sending and one row
    /// refused with an error. The importQuery return of 3 appears as the first import argument.
    /// </summary>
    const string CartData = @"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.stockout.PickingCart.query': [{'rec_id': 3, 'cart_no': 'C3', 'cart_type': 0, 'status': 0}, {'rec_id': 4, 'cart_no': 'C4', 'cart_type': 0, 'status': 1}], 'wms.stockout.PickingCart.get': {'rec_id': 3, 'cart_no': 'C3', 'cart_type': 0, 'pick_groups': '1', 'remark': 'r'}, 'setting.CommonFlag.queryPickGroup': [{'id': 1, 'name': 'A组'}], 'wms.stockout.PickingCart.updateInterval': [], 'wms.ScanLogistics.getSalesTrade': [{'trade_id': 7, 'trade_no': 'T7', 'logistics_name': '顺丰', 'logistics_no': 'SF7', 'trade_status': 1, 'freeze_reason': 0, 'refund_status': 0}], 'wms.ScanLogistics.getSpecList': [{'spec_id': 9, 'spec_no': 'S9', 'goods_name': '杯', 'num': 2}], 'wms.stockout.Base.importSnListSendInfo': [{'stockout_id': 5, 'trade_no': 'T5', 'stockout_no': 'SO5', 'spec_id': 9, 'spec_no': 'S9', 'stockout_order_detail_id': 51, 'sn': '', 'src_tids': '', 'warehouse_name': '', 'logistics_name': '', 'logistics_no': '', 'logistics_print_status_name': '', 'goods_no': '', 'goods_name': '', 'spec_code': '', 'spec_name': '', 'api_goods_name': '', 'api_spec_name': '', 'sn_type_name': '', 'error_info': ''}, {'stockout_id': 6, 'trade_no': 'T6', 'spec_no': 'S8', 'sn': 'X', 'import_error_info': '序列号不存在'}]}, 'returns': {'importQuery': 3}}";

    [Fact]
    public void PickingCartsAreCreatedInTheChosenWarehouseAndOnlyIdleOnesEdited()
    {
        // The first new click has no warehouse and is refused. After warehouse 2 is chosen, the
        // new cart is saved there.
        var output = HostRunner.Run(HostRunner.Json(CartData), "open PickingCartQueryWindow", "click #btn_new", "set #sel_warehouse 2", "click #btn_new",
            "set #cart_type 20", "click #btn_save", "check #cart_list > tr[rec_id=4]", "click #btn_modify", "check #cart_list > tr[rec_id=3]",
            "click #interval > li[value=5]", "click #btn_modify", "click #btn_save", "check #cart_list > tr[rec_id=3]", "click #btn_release", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请指定仓库", output);
        Assert.Contains("\\\"cart_id\\\":0,\\\"warehouse_id\\\":2}\"]\nCLOSE PickingCartEditWindow 1", output);
        // Modifying the busy cart 4 is refused.
        Assert.Contains("ALERT 非空闲状态不可修改", output);
        Assert.Contains("OPEN PickingCartEditWindow modal\nCALL wms.stockout.PickingCart.get [3]", output);
        // Editing cart 3 keeps its stored pick group 1 and remark r.
        Assert.Contains("\\\"pick_groups\\\":[1],", output);
        Assert.Contains("\\\"remark\\\":\\\"r\\\",\\\"cart_id\\\":3,", output);
        // Both checked carts, 3 and 4, get interval 5 and are then fetched again through
        // batchQuery.
        Assert.Contains("CALL wms.stockout.PickingCart.updateInterval [\"[3,4]\",5]\nCALL wms.stockout.PickingCart.batchQuery [\"[3,4]\"]", output);
        Assert.Contains("CALL wms.stockout.SalesPick.releasePickCart [\"C3\"]", output);
    }

    [Fact]
    public void ScannedLogisticsNumbersAddTheirTradeOnceAndSumTheGoods()
    {
        // An empty scan is refused. Scanning SF7 twice adds trade 7 only once.
        var output = HostRunner.Run(HostRunner.Json(CartData), "open ScanLogisticsWindow", "click #btn_input_logisticsno", "set #logistics_no SF7",
            "click #btn_input_logisticsno", "set #logistics_no SF7", "click #btn_input_logisticsno", "dump #logistics_order_count", "dump #goods_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 物流单号或订单编号不能为空！", output);
        Assert.Contains("CALL wms.ScanLogistics.getSalesTrade [\"SF7\"]\nCALL wms.ScanLogistics.getSpecList [7]", output);
        Assert.Contains("ALERT 订单T7已在列表中！", output);
        Assert.Contains("span#logistics_order_count \"1\"", output);
        // Its goods row shows the num 2 from the spec list.
        Assert.Contains("td[field=num] \"2\"", output);
    }

    [Fact]
    public void SerialNumberDeliverySendsTheImportedRowsAndListsTheRefusedOnes()
    {
        // The import step lists the refused S8 row in the error list. That list is closed before a
        // serial number is typed for the T5 row.
        var output = HostRunner.Run(HostRunner.Json(CartData), "open SNSendWindow", "click [import_code=sn_list_send] button", "dump #error_list",
            "close", "set #order_list>tr>td>[field=sn] SN1", "click #btn_send", "dump #order_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Base.importSnListSendInfo [3,", output);
        Assert.Contains("td[field=import_error_info] \"序列号不存在\"", output);
        Assert.Contains("CALL wms.stockout.Sales.usedSNAndConsign [\"[{\\\"stockout_id\\\":5,\\\"spec_id\\\":9,\\\"stockout_order_detail_id\\\":51,\\\"sn\\\":\\\"SN1\\\",\\\"index\\\":0}]\"]\nALERT 发货成功！", output);
        // Once delivered, T5 leaves the order list.
        Assert.DoesNotContain("td[field=trade_no] \"T5\"", output.Substring(output.IndexOf("ALERT 发货成功")));
    }

    [Fact]
    public void OperatorRegistrationNeedsAKnownOperatorAnOrderAndAFunction()
    {
        // Only E1 has an employee reply, so E9 is unknown. registerOperator returns 3.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Employee.getByNo [`E1`]': {'json_value': '{`employee_id`:4,`shortname`:`amy`}'}, 'wms.stockout.Sales.registerOperator': {'json_value': '3'}}}"),
            "open OperatorRegisterWindow", "set #operator_no E9", "click #btn_operator_check", "dump #txt_error", "set #operator_no E1", "click #btn_operator_check",
            "click #btn_confirm", "dump #txt_error", "set #order_no SO1", "click #btn_confirm", "dump #txt_error", "set #operator_function 1", "click #btn_confirm", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#txt_error (color:red) \"该操作员在系统中不存在！\"", output);
        Assert.Contains("div#txt_error (color:red) \"请扫描单据编号\"", output);
        Assert.Contains("div#txt_error (color:red) \"请选择操作员职能\"", output);
        // Confirming without an order number, or without a function, is refused before the server
        // is reached, so only one registration call is made.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Sales.registerOperator"));
        // The call carries the order SO1, employee 4 from the lookup and function 1.
        Assert.Contains("CALL wms.stockout.Sales.registerOperator [\"SO1\",4,1,0,0]", output);
        // The returned 3 is shown as the operator number.
        Assert.Contains("span#operatorNumber \"3\"", output);
    }
}
