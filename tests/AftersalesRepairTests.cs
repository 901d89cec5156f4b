/*
 * Drives the aftersales repair windows with HostRunner command scripts and checks the text output.
 * The output shows backend calls as CALL lines with their JSON-encoded arguments, alerts, confirm
 * prompts and dumped elements. All three tests feed the same canned replies from Data, keyed by
 * backend method name, so the manager, the new-repair editor and the picker see the same two
 * repairs. Confirm prompts come out answered yes, and an ERROR line anywhere fails a test.
 */
using Xunit;

// Aftersales repairs (aftersales/repair): the repair manager (search, state menus, batch check), the new
// repair editor (required fields, masked addresses, save) and the repair picker.
public class AftersalesRepairTests
{
    /// <summary>
    /// Repair 8 has status 20 and repair 9 status 10. Only row 8 is ever checked, so the menu
    /// states and the batch check follow from status 20. The stock repair reply is what the picker
    /// lists, and its rec_id 8 is the repair whose goods are then fetched.
    /// </summary>
    const string Data = @"{'calls': {'aftersales.repair.TradeRepairQ.query': [{'rec_id': 8, 'repair_no': 'BX8', 'buyer_nick': 'amy', 'repair_status': 20, 'freeze_reason': 0},
            {'rec_id': 9, 'repair_no': 'BX9', 'buyer_nick': 'bob', 'repair_status': 10, 'freeze_reason': 0}],
        'setting.OperationReason.queryByClassAdapter': [{'id': 3, 'name': '坏了'}], 'setting.Shop.mine': [{'id': 2, 'name': '店2'}], 'setting.Warehouse.mine': [{'id': 6, 'name': '修仓'}],
        'wms.stockrepair.StockRepairQ.query': [{'rec_id': 8, 'repair_no': 'BX8', 'from_logistics_no': 'SF1', 'repairer_id': 2, 'rcv_warehouse_id': 1, 'from_logistics_id': 4}]}}";

    [Fact]
    public void RepairManagerEnablesTheMenuByStateAndChecksTheSelectedRepairs()
    {
        // Checking row 8 before opening the context menu lets the dump show which items that row's
        // state enables. The search sends the typed prefix BX as a string field inside one JSON
        // argument.
        var output = HostRunner.Run(HostRunner.Json(Data), "open RepairManageWindow", "set [qp=repair_no] BX", "click #btn_search",
            "check #repair_order_list>tr[rec_id=8]", "popup #repair_context_menu", "dump #repair_context_menu", "click #btn_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL aftersales.repair.TradeRepairQ.query [\"{\\\"repair_no\\\":\\\"BX\\\"}\"]", output);
        Assert.Contains("li#mnu_check \"审核\"", output);
        Assert.Contains("li#mnu_revert {disabled}", output);
        Assert.Contains("li#mnu_restore {disabled}", output);
        Assert.Contains("li#mnu_unfreeze {disabled}", output);
        Assert.Contains("CONFIRM 确定要审核选中的保修单吗？ -> yes", output);
        // The selected rec_ids go to the batch check as one JSON array string, so checking one row
        // gives [8] and a success count of 1.
        Assert.Contains("CALL aftersales.repair.TradeRepair.batchCheckRepair [\"[8]\"]", output);
        Assert.Contains("ALERT 成功处理1笔保修单", output);
    }

    [Fact]
    public void NewRepairRefusesMissingFieldsAndMaskedNamesThenSavesAndChecksItForANewCustomer()
    {
        // Each save after the first fixes what the previous save was refused for and so reaches
        // the next check: buy time, then repair reason, then fault type, then a receiver name
        // masked with *. The last click, on the check button, saves and checks in one step after
        // confirming that no system customer was picked.
        var output = HostRunner.Run(HostRunner.Json(Data), "open RepairManageWindow", "click #btn_new", "click #btn_save",
            "set #pay_time 2026-01-02 10:00:00", "set #nick_name amy", "set #shop_id 2", "set #rcv_warehouse_id 6", "click #btn_save", "set #repair_type 3", "set #spec_no A1", "click #btn_save",
            "set #error_type 3", "set #to_name 张*", "click #btn_save", "set #to_name 张三", "set #from_name 李四", "click #btn_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请输入购买时间", output);
        Assert.Contains("ALERT 请选择保修原因", output);
        Assert.Contains("ALERT 请选择故障类型", output);
        Assert.Contains("ALERT 寄出姓名不能带*", output);
        Assert.Contains("CONFIRM 未在系统里选客户，是否继续创建新订单？ -> yes", output);
        Assert.Contains("CALL aftersales.repair.TradeRepair.repairEdit [\"{\\\"shop_id\\\":2,\\\"rcv_warehouse_id\\\":6,\\\"repair_type\\\":3,\\\"trade_no\\\":\\\"\\\",\\\"buyer_nick\\\":\\\"amy\\\",\\\"pay_time\\\":\\\"2026-01-02 10:00:00\\\",\\\"spec_no\\\":\\\"A1\\\",\\\"error_type\\\":3", output);
        // The form JSON, whose repair_id is 0 for a new repair, is followed by the flag 1 and a
        // second JSON with shop and buyer nick for the new customer.
        Assert.Contains("\\\"repair_id\\\":0}\",1,\"{\\\"shop_id\\\":\\\"2\\\",\\\"buyer_nick\\\":\\\"amy\\\"", output);
        Assert.Contains("ALERT 新建并审核成功", output);
        // A single repairEdit call shows that the refused saves never reached the backend.
        Assert.Equal(1, HostRunner.Count(output, "CALL aftersales.repair.TradeRepair.repairEdit"));
        Assert.Equal(2, HostRunner.Count(output, "CALL aftersales.repair.TradeRepairQ.query"));
    }

    [Fact]
    public void RepairPickerNeedsARowAndHandsBackItsLogistics()
    {
        // The status filter [30] reaches the stock repair query as the string "30". OK with no row
        // selected raises an alert. Checking and clicking row 8 fetches its goods by id 8, and OK
        // then closes the picker.
        var output = HostRunner.Run(HostRunner.Json(Data), "open RepairSelectWindow {\"repairStatus\": [30]}", "click #btn_ok",
            "check #repair_order_list>tr[rec_id=8]", "click #repair_order_list>tr[rec_id=8]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockrepair.StockRepairQ.query [\"{\\\"repair_status\\\":\\\"30\\\"}\"]", output);
        Assert.Contains("ALERT 请选择保修单", output);
        Assert.Contains("CALL aftersales.repair.TradeRepairQ.getRepairGoods [8]", output);
        Assert.Contains("CLOSE RepairSelectWindow", output);
    }
}
