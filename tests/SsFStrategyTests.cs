/*
 * Drives the zone-allocation and pick-group strategy windows against one table of canned replies.
 * Zone strategies can be reordered, created and edited. The edit dialog loads its zones from the
 * strategy info, where zone_id is a comma list that becomes a multi-select and is sent back as an
 * id array. The second test walks the create dialog's checks in order, each one refusing save
 * until its field is filled.
 */
using Xunit;

// Stock-out allocation strategies (stock/stock_sales): zone allocation strategies with their zone order
// and add/edit dialog; pick-group allocation strategies with their add dialog.
public class SsFStrategyTests
{
    const string Data = @"{'calls': {'wms.WarehousePickAllocStrategy.warehouseAllocQuery': [{'rec_id': 4, 'strategy_no': 'S4', 'strategy_name': '近优先'}],
        'wms.WarehousePickAllocStrategy.getOutZoneSequence': [{'rec_id': 11, 'zone_no': 'A', 'priority': 1}, {'rec_id': 12, 'zone_no': 'B', 'priority': 2}],
        'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
        'wms.WarehousePickAllocStrategy.getStrategyZoneList': [{'id': 3, 'name': 'A区'}, {'id': 7, 'name': 'B区'}],
        'wms.WarehousePickAllocStrategy.getStrategyInfo': [{'json_value': '{`strategy_no`: `S4`, `strategy_name`: `near`, `warehouse_id`: 1, `zone_id`: `3,7`}'}],
        'wms.WarehousePickAllocStrategy.query': [{'rec_id': 5, 'group_name': 'G1'}],
        'wms.WarehousePickAllocStrategy.getStrategyList': [{'id': 9, 'name': '近优先'}]}}";

    [Fact]
    public void ZoneStrategyReordersZonesAndSavesNewAndEditedStrategies()
    {
        // Zone 12 is moved above zone 11, so the saved order pairs 12 with priority 1 and 11 with
        // priority 2. A new strategy with zone 7 sends its zones both inside the JSON and as a
        // separate array. Editing strategy 4 turns its loaded "3,7" into [3,7] in the same way.
        var output = HostRunner.Run(HostRunner.Json(Data), "open WarehouseAllocStrategyWindow", "click #btn_search",
            "check #identical_goods_list > tr[rec_id=4]", "click #identical_goods_list > tr[rec_id=4]",
            "check #zone_out_sequence_list > tr[rec_id=12]", "click #btn_zone_moveup", "click #btn_save_zone_sequence",
            "click #btn_new", "set #strategy_no S5", "set #strategy_name far", "set #warehouse_id 1", "set #zone_id 7", "click #btn_save",
            "check #identical_goods_list > tr[rec_id=4]", "click #btn_modify", "dump #zone_id", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.WarehousePickAllocStrategy.updateOutZoneSequence [\"[{\\\"first\\\":12,\\\"second\\\":1},{\\\"first\\\":11,\\\"second\\\":2}]\"]", output);
        Assert.Contains("CALL wms.WarehousePickAllocStrategy.saveStrategy [\"{\\\"strategy_no\\\":\\\"S5\\\",\\\"strategy_name\\\":\\\"far\\\",\\\"warehouse_id\\\":1,\\\"zone_id\\\":[7]}\",\"[7]\"]", output);
        Assert.Contains("ALERT 新建成功", output);
        Assert.Contains("select#zone_id[field=zone_id][multiple] = 3,7", output);
        Assert.Contains("CALL wms.WarehousePickAllocStrategy.updateStrategy [4,\"{\\\"strategy_no\\\":\\\"S4\\\",\\\"strategy_name\\\":\\\"near\\\",\\\"warehouse_id\\\":1,\\\"zone_id\\\":[3,7]}\",\"[3,7]\"]", output);
    }

    [Fact]
    public void ZoneStrategyDialogRefusesMissingFieldsBeforeSaving()
    {
        // Before any row is checked, the list click and the move-up are tried, and 请选择行！ is
        // expected. Save is then clicked after each field is filled, so the alerts come in field
        // order, and with no zone chosen nothing is saved.
        var output = HostRunner.Run(HostRunner.Json(Data), "open WarehouseAllocStrategyWindow", "click #identical_goods_list",
            "click #btn_zone_moveup", "click #btn_new", "click #btn_save", "set #strategy_no S5", "click #btn_save",
            "set #strategy_name far", "click #btn_save", "set #warehouse_id 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择行！", output);
        Assert.Contains("ALERT 请输入策略编号", output);
        Assert.Contains("ALERT 请输入策略名称", output);
        Assert.Contains("ALERT 请选择出库仓库", output);
        Assert.Contains("ALERT 请选择货区", output);
        Assert.DoesNotContain("saveStrategy", output);
    }

    [Fact]
    public void PickGroupStrategySavesForAWarehouseAndDeletesTheChecked()
    {
        // Modify with no strategy checked is refused, and so is save before a warehouse is chosen.
        // Choosing warehouse 1 loads its strategy list, from which strategy 9 is picked with the
        // alloc_more_zone box checked.
        var output = HostRunner.Run(HostRunner.Json(Data), "open WarehousePickAllocStrategyWindow", "click #btn_modify",
            "click #btn_new", "click #btn_save", "set #warehouse_id 1", "set #group_id 2", "set #strategy_id 9", "check #alloc_more_zone", "click #btn_save",
            "check #identical_goods_list > tr[rec_id=5]", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请单选要修改的策略", output);
        Assert.Contains("ALERT 请选择仓库", output);
        Assert.Contains("CALL wms.WarehousePickAllocStrategy.getStrategyList [1]", output);
        Assert.Contains("CALL wms.WarehousePickAllocStrategy.saveWarehousePickStrategy [\"{\\\"warehouse_id\\\":1,", output);
        Assert.Contains("\\\"strategy_id\\\":9,\\\"alloc_more_zone\\\":true}\"]", output);
        // Deleting sends the checked row 5 as an id array.
        Assert.Contains("CALL wms.WarehousePickAllocStrategy.allocDelete [\"[5]\"]", output);
    }
}
