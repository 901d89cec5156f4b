/*
 * Opens the hot-sale single pick print window with canned warehouse, zone, carrier and record
 * lists. The ORDERS marker is filled with one order or with nothing. The first test fetches a
 * batch and checks the sent arguments, the listed pick number, the count and the checked carrier,
 * then switches to the print records. The second checks the bounds put on the batch size, the
 * empty-batch alert, and that the printed count is cleared only when the confirm is answered yes.
 */
using Xunit;

// Sales stock-out (stock/stock_sales): hot-sale single pick printing (热卖订单打印): fetching the next batch of a zone's
// orders, its pick list numbers and printed count, and the print record list.
public class SsDSinglePickPrintTests
{
    /// <summary>
    /// ORDERS is replaced by each test: with a fetch reply in the first, and with nothing in the
    /// second, so that fetch has no canned reply.
    /// </summary>
    const string Data = "{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.WarehousePosition.getSinglePickZoneList': [{'id': 5, 'name': '热卖区'}],"
        + " 'setting.Logistics.getLogisticsList': [{'id': 7, 'name': '圆通'}], 'wms.stockout.Sales.queryPrintRecord': [{'order_no': 'JH001'}]ORDERS}}";

    [Fact]
    public void NextBatchOfTheZoneIsFetchedAndItsPickListCounted()
    {
        // A batch size of 500 is asked for, but the fetch goes out with 200, as the assertion
        // below shows.
        var output = HostRunner.Run(HostRunner.Json(Data.Replace("ORDERS", ", 'wms.stockout.SalesPick.fetchSinglePickOrderToPrint': [{'rec_id': 41, 'stockout_no': 'CK41', 'logistics_id': 7, 'picklist_no': 'JH002', 'status': 55}]")),
            "open StockSalesPrintSinglePickWindow", "set #warehouse_id 2", "set #zone_id 5", "set #batch_size 500", "click #btn_next_batch",
            "dump #order_list", "dump #pick_order_count", "dump #logistics_list", "click #pick_list_switch_left", "dump #order_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.WarehousePosition.getSinglePickZoneList [2]", output);
        Assert.Contains("CALL wms.stockout.SalesPick.fetchSinglePickOrderToPrint [2,5,0,200]", output);
        Assert.Contains("td[field=order_no] \"JH002\"", output);
        // One fetched order takes the printed count from 0 to 1.
        Assert.Contains("#pick_order_count[value=0][readonly] = 1", output);
        Assert.Contains("option[value=7][data-id=7][data-name=圆通] {checked} \"圆通\"", output);
        // Switching left asks for the print records of warehouse 2 before the list is dumped.
        Assert.Contains("CALL wms.stockout.Sales.queryPrintRecord [2]\n> dump #order_list", output);
        Assert.Contains("td[field=order_no] \"JH001\"", output);
    }

    [Fact]
    public void AnEmptyBatchIsReportedAndTheCountIsClearedOnlyWhenConfirmed()
    {
        // A batch size of 0 goes out as 1, and the unset warehouse and zone go out as 0. "answer
        // no" answers only the next confirm. So the first click on the count keeps 3, and the
        // second click, answered yes, clears it to 0.
        var output = HostRunner.Run(HostRunner.Json(Data.Replace("ORDERS", "")), "open StockSalesPrintSinglePickWindow", "set #batch_size 0",
            "click #btn_next_batch", "set #pick_order_count 3", "answer no", "click #pick_order_count", "dump #pick_order_count",
            "click #pick_order_count", "dump #pick_order_count", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.SalesPick.fetchSinglePickOrderToPrint [0,0,0,1]\nALERT 无满足条件的订单", output);
        Assert.Contains("CONFIRM 是否清除已打印订单数据? -> no\n> dump #pick_order_count\nWINDOW StockSalesPrintSinglePickWindow \"热卖订单打印\"\n  input[type=number]#pick_order_count[value=0][readonly][changed] = 3", output);
        Assert.Contains("CONFIRM 是否清除已打印订单数据? -> yes\n> dump #pick_order_count\nWINDOW StockSalesPrintSinglePickWindow \"热卖订单打印\"\n  input[type=number]#pick_order_count[value=0][readonly][changed] = 0", output);
    }
}
