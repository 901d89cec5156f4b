/*
 * Drives the host through scripted commands against canned server replies and checks the logged
 * output for two virtual-stock flows: releasing a document's transfer rows between virtual
 * warehouses, and the lock strategy list opened from the virtual stock screen. Each test runs the
 * host once with its data and command list, then asserts on the CALL, ALERT, CONFIRM, OPEN and
 * CLOSE lines the run prints.
 */
using Xunit;

// Virtual stock of setting/strategy (available_num_extract.cs): releasing a document's virtual warehouse
// stock (设置虚拟仓释放优先级) and the stock lock strategies opened from the virtual stock screen.
public class StrategyVirtualStockTests
{
    [Fact]
    public void ATransferReleaseRefusesEmptyRowsAndSendsItsDeletions()
    {
        // Of the three transfer rows, 41 is complete, 42 has quantity 0 and 43 has warehouse -1.
        // Each save is refused by a bad row still present, so the rows have to be checked and
        // deleted one by one before anything is sent.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.VirtualWarehouse.checkEditAvailableNumExtractReserve': {'json_value': 'true'},
            'setting.strategy.VirtualWarehouse.getVirtualWarehouseList': [{'id': 2, 'name': 'V2'}, {'id': 3, 'name': 'V3'}],
            'setting.strategy.VirtualWarehouse.queryAvailableNumExtractReserveTransfer': [
              {'rec_id': 41, 'spec_id': 11, 'spec_no': 'A1', 'num': 5, 'priority': 1, 'virtual_warehouse_id': 2, 'to_virtual_warehouse_id': 3},
              {'rec_id': 42, 'spec_id': 12, 'spec_no': 'A2', 'num': 0, 'priority': 2, 'virtual_warehouse_id': 2, 'to_virtual_warehouse_id': 3},
              {'rec_id': 43, 'spec_id': 13, 'spec_no': 'A3', 'num': 1, 'priority': 3, 'virtual_warehouse_id': -1, 'to_virtual_warehouse_id': 3}]}}"),
            "open AvailableNumExtractReserveWindow {\"orderId\": 3, \"orderType\": 2}", "click #btn_save", "check #goods_list2 > tr[rec_id=42]", "click #btn_del_spec",
            "click #btn_save", "check #goods_list2 > tr[rec_id=43]", "click #btn_del_spec", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A transfer notice (type 2) lists its rows in the transfer table.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.queryAvailableNumExtractReserveTransfer [2,3]", output);
        // The first save meets row 42's zero quantity; once 42 is deleted, the next save meets row
        // 43's missing warehouse.
        Assert.Contains("ALERT 请填写虚拟仓出库数量！", output);
        Assert.Contains("ALERT 请选择虚拟仓", output);
        // After both deletions the save sends two empty lists, then the deleted rows with their
        // fields as strings and rec_id as a number, then orderId 3 and orderType 2. The untouched
        // row 41 is not sent. The query took type then id, while the save takes id then type.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.reserveExtractSave [\"[]\",\"[]\",\"[{\\\"virtual_warehouse_id\\\":\\\"2\\\",\\\"to_virtual_warehouse_id\\\":\\\"3\\\",\\\"num\\\":\\\"0\\\",\\\"priority\\\":\\\"2\\\",\\\"spec_id\\\":\\\"12\\\",\\\"rec_id\\\":42},{\\\"virtual_warehouse_id\\\":\\\"-1\\\",", output);
        Assert.Contains("\\\"rec_id\\\":43}]\",3,2]\nCLOSE AvailableNumExtractReserveWindow", output);
    }

    [Fact]
    public void LockStrategiesOpenFromVirtualStockAndStartAfterTheirCheck()
    {
        // Strategy 4 has rule_status 2, and checkStrategy replies with a warning text that the
        // start turns into a confirmation.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},
            'setting.strategy.VirtualWarehouse.lockStrategyQuery': [{'id': 4, 'rule_no': 'L1', 'rule_name': '大促锁定', 'rule_status': 2}],
            'setting.strategy.VirtualWarehouse.checkStrategy': {'json_value': '`策略中货品库存不足，是否启用？`'}}}"),
            "open VirtualStockAvailableWindow", "click #btn_lock_strategy", "click #mnu_start", "check #rule_list > tr[rec_id=4]", "click #rule_list > tr[rec_id=4]",
            "popup #strategy_rule_menu", "dump #mnu_stop", "click #mnu_start", "click #btn_add", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The list queries as soon as the modal opens, with rule_status -1 and a null second
        // argument.
        Assert.Contains("OPEN VirtualWarehouseLockStrategyWindow modal\nCALL setting.strategy.VirtualWarehouse.lockStrategyQuery [\"{\\\"rule_status\\\":\\\"-1\\\"}\",null]", output);
        // Start with no strategy checked alerts before any call is made.
        Assert.Contains("ALERT 请选择策略！", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.lockStrategyDetailQuery [4]", output);
        // Only a started strategy can be stopped.
        Assert.Contains("li#mnu_stop {disabled}", output);
        // Without an answer command the confirmation is logged as yes, and the start then sets
        // status 1 on strategy 4.
        Assert.Contains("CONFIRM 策略中货品库存不足，是否启用？ -> yes\nCALL setting.strategy.VirtualWarehouse.updateLockStrategyStatus [1,4]", output);
        Assert.Contains("OPEN VirtualWarehouseLockStrategyEditWindow modal", output);
    }
}
