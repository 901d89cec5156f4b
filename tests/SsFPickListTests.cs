/*
 * Drives the pick-group wave window for warehouse 1. A search without a status is refused, and a
 * search with status 1 lists group 7. Creating waves is refused until a group row is checked. The
 * create request must carry the chosen zone and picker, together with the size, count and minimum
 * values from group 7's listed row.
 */
using Xunit;

// Sales stock-out pick lists (stock/stock_sales): the pick-group wave builder (smurfs) that lists orders by
// pick group and creates waves for the chosen group.
public class SsFPickListTests
{
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
        'wms.stockout.Sales.getPickGroupInfo': {'order_count': 3, 'pick_list_size': 10, 'pick_list_count': 1, 'min_order_count': 0},
        'setting.WarehousePosition.getZoneListByTypes': [{'id': 4, 'name': 'A'}], 'setting.Employee.allPerson': [{'id': 3, 'name': 'amy'}],
        'wms.stockout.Sales.collectOrderByPickGroup': [{'rec_id': 7, 'group_name': 'G7', 'order_count': 5, 'pick_list_size': 20, 'pick_list_count': 1, 'min_order_count': 0}],
        'wms.stockout.Sales.createMultiPickOrdersByGroup': [{'json_value': '{`succeed_pick_order_list`: [], `error_msg`: `没有可生成的订单`}'}]}}";

    [Fact]
    public void PickGroupWavesNeedAStatusAndAGroupAndAreCreatedForTheGroupWithTheChosenZoneAndPicker()
    {
        // Zone and picker are set before the first create click, so the only thing that stops it
        // is the missing group.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockoutPickListSmurfsWindow 1", "click #btn_search", "set [qp=status] 1",
            "click #btn_search", "set #zone_id 4", "set #picker_id 3", "click #btn_batch_create_pick_list", "check #group_list > tr[rec_id=7]", "click #btn_batch_create_pick_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请指定状态", output);
        Assert.Contains("CALL wms.stockout.Sales.collectOrderByPickGroup [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"status\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("ALERT 请选择分组！", output);
        Assert.Contains("\\\"zone_id\\\":\\\"4\\\",\\\"picker_id\\\":\\\"3\\\",\\\"pick_list_size\\\":20,\\\"pick_list_count\\\":1,\\\"min_order_count\\\":0,\\\"pick_group\\\":\\\"7\\\"", output);
        // The create reply has no succeeded pick orders, so its error_msg is shown as an alert.
        Assert.Contains("ALERT 没有可生成的订单", output);
    }
}
