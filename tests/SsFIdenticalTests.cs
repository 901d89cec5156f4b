/*
 * Opens the identical-goods shortage window with identicalIds [4] and type 5, then searches with
 * warehouse 0. The zone list must load for that warehouse, and the gather query must carry the ids
 * and the type.
 */
using Xunit;

// Identical goods (爆款, stock/stock_sales): the shortage gather of the chosen identical goods.
public class SsFIdenticalTests
{
    [Fact]
    public void IdenticalShortageGatherQueriesTheChosenIdenticalGoods()
    {
        var output = HostRunner.Run(HostRunner.Json("{}"), "open IdenticalLackStockWindow {\"identicalIds\": [4], \"type\": 5, \"warehouseId\": \"1\"}",
            "set [qp=warehouse_id] 0", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.WarehousePosition.getZoneListByTypes [0,\"[2,3,6]\"]", output);
        Assert.Contains("CALL wms.stockout.SalesPick.queryBkGather [\"{", output);
        Assert.Contains("}\",\"[4]\",5]", output);
    }
}
