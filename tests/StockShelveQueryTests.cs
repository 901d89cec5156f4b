/*
 * Checks the replenishment query window. Choosing a warehouse loads its zones, the search sends
 * the warehouse and zone ids, and clicking an order fetches its details by rec_id. The export
 * dialog then reuses the same filter.
 */
using Xunit;

// Replenishment (stock/move): the supply order list with its details by warehouse and zones, and its detail export dialog.
public class StockShelveQueryTests
{
    [Fact]
    public void SupplyOrdersAreSearchedByWarehouseAndZoneShowTheirDetailsAndExportWithTheSameFilters()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}],
            'setting.WarehousePosition.getZoneList': [{'id': 3, 'name': '拣货区'}, {'id': 4, 'name': '备货区'}],
            'wms.StockShelve.query': [{'rec_id': 9, 'order_no': 'BH9'}], 'wms.StockShelve.getDetail': [{'rec_id': 1, 'spec_no': 'S1', 'num': 2}]}}"),
            "open StockShelveQueryWindow", "set [qp=warehouse_id] 2", "set [qp=to_zone_id] 4", "click #btn_search",
            "click #supply_order_list>tr[rec_id=9]",
            "dump #stock_supply_detail_list", "click #btn_export", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Setting warehouse 2 reloads the warehouses and then calls getZoneList for warehouse 2
        // twice. from_zone_id is never set, yet it is sent as 3, the first zone in the reply.
        Assert.Contains("> set [qp=warehouse_id] 2\nCALL setting.Warehouse.mine []\nCALL setting.WarehousePosition.getZoneList [2]\nCALL setting.WarehousePosition.getZoneList [2]", output);
        Assert.Contains("CALL wms.StockShelve.query [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"from_zone_id\\\":\\\"3\\\",\\\"to_zone_id\\\":\\\"4\\\"}\"]", output);
        Assert.Contains("> click #supply_order_list>tr[rec_id=9]\nCALL wms.StockShelve.getDetail [9]", output);
        Assert.Contains("td[field=spec_no] \"S1\"", output);
        Assert.Contains("OPEN StockShelveExportDetailWindow modal", output);
        // The export call carries exactly the filter the search sent, key order included.
        Assert.Contains("CALL wms.StockShelve.queryExportDetails [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"from_zone_id\\\":\\\"3\\\",\\\"to_zone_id\\\":\\\"4\\\"}\"]", output);
    }
}
