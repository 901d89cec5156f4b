/*
 * Checks the other stock-out list and editor through HostRunner.Run: the list searches and submits
 * a checked order, and the editor refuses to save until a warehouse is chosen.
 */
using Xunit;

// Other stock-out (stock/stock_other): the list (search, submit) and its editor (warehouse, goods, save).
public class SoLastOutTests
{
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
        'wms.stockother.OutQuery.query': [{'rec_id': 8, 'order_no': 'QT8', 'status': 20, 'warehouse_name': '主仓'}],
        'wms.stockother.OutQuery.submit': []}}";

    [Fact]
    public void OtherStockOutsAreSearchedAndSubmitted()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockOtherOutQueryWindow", "set [qp=order_no] QT8", "click #btn_search",
            "click #btn_submit", "check #order_list > tr[rec_id=8]", "click #btn_submit", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With no dates set, create_from and create_to are sent as the all-zero date string, and
        // the second argument is null.
        Assert.Contains("CALL wms.stockother.OutQuery.query [\"{\\\"create_from\\\":\\\"0000-00-00 00:00:00\\\",\\\"create_to\\\":\\\"0000-00-00 00:00:00\\\",\\\"order_no\\\":\\\"QT8\\\"}\",null]", output);
        // The first submit has no checked order and is refused.
        Assert.Contains("ALERT 请选择业务单据", output);
        Assert.Contains("CALL wms.stockother.OutQuery.submit [\"[8]\"]", output);
        // After order 8 is submitted, the same id is fetched again through batchQuery.
        Assert.Contains("CALL wms.stockother.OutQuery.batchQuery [\"[8]\"]", output);
    }

    [Fact]
    public void OtherStockOutsAreWrittenForAWarehouse()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockOtherOutWindow", "click #btn_save", "set #warehouse_list 1", "click #btn_save", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Nothing is written before a warehouse is chosen; choosing one fills the receiver from it.
        Assert.Contains("ALERT 请指定仓库", output);
        Assert.Contains("CALL setting.Warehouse.infoByWarehouseSelected [1]", output);
        // The insert carries the chosen warehouse 1 as a number, unlike the string ids sent by the
        // list queries.
        Assert.Contains("CALL wms.stockother.Out.insert [\"{\\\"warehouse_id\\\":1,", output);
        Assert.Contains("ALERT 保存成功", output);
    }
}
