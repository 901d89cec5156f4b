using Xunit;

// Stock views (issue 27): lists of server records are filled by the calls their views name, so the
// user's own warehouses are chosen and sent, and a loaded order shows its own warehouse.
public class ViewsStockTests
{
    const string Warehouses = "'setting.Warehouse.mine': [{'id': 6, 'name': '六号仓'}, {'id': 7, 'name': '七号仓'}]";

    [Fact]
    public void TheMoveListSendsTheServersWarehouseChosen()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + "}}"),
            "open StockMoveQueryWindow", "set [qp=warehouse_id] 6", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> set [qp=warehouse_id] 6\nCALL setting.Warehouse.mine []\nCALL wms.MoveOrder.query [\"{\\\"warehouse_id\\\":\\\"6\\\",", output);
    }

    [Fact]
    public void AMoveOrderOpensAndSavesWithItsOwnWarehouse()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses
            + ", 'wms.MoveOrder.get': {'rec_id': 12, 'warehouse_id': 7, 'type': 0, 'flag_id': 0, 'status': 10, 'remark': ''}}}"),
            "open StockMoveWindow 12", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [7]", output);
        Assert.Contains("CALL wms.MoveOrder.update [\"{\\\"warehouse_id\\\":7,", output);
    }
}
