/*
 * Opens the re-picking window. The first test scans the same waybill twice and confirms. It checks
 * that the stockout is listed once, that the regroup request carries warehouse 2, stockout 31, the
 * only zone 8 and radio value 1, and that returned errors open the failure list. The second test
 * clicks confirm, scan and delete on an empty window and checks that each is refused without a
 * call.
 */
using Xunit;

// Sales stock-out (ss-e): regrouping scanned stockouts into a new picking wave (重组波次).
public class SsERePickingTests
{
    [Fact]
    public void ScannedStockoutsAreRegroupedOnceEachAndFailuresListed()
    {
        // The second scan of SF31 must be refused as already listed. The regroup reply lists CK31
        // as failed, which opens the failure list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.WarehousePosition.getZoneList': [{'id': 8, 'name': 'A区'}],
            'wms.stockout.Sales.getTradeForRePick': [{'stockout_id': 31, 'logistics_id': 5, 'stockout_no': 'CK31', 'order_no': 'CK31', 'receiver_name': '王五'}],
            'wms.stockout.Sales.createdPickOrderForRePick': {'json_value': '{`error_list`: [{`no`: `CK31`, `error`: `已拣货`}], `pick_id`: 0}'}}}"),
            "open StockSalesRePickingWindow", "set [qp=warehouse_id] 2", "set #edt_scan_no SF31", "click #btn_input_scan_no",
            "set #edt_scan_no SF31", "click #btn_input_scan_no", "dump #stockout_order_list", "click widget[type=radio][value=1]", "click #btn_confirm", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getTradeForRePick [2,\"SF31\"]", output);
        Assert.Contains("ALERT 出库单CK31已在列表中！", output);
        Assert.Contains("td[field=order_no] \"CK31\"", output);
        Assert.Contains("CALL wms.stockout.Sales.createdPickOrderForRePick [2,\"[31]\",0,8,1]", output);
        Assert.Contains("WINDOW ErrorListWindow \"失败列表\"", output);
    }

    [Fact]
    public void EmptyScansAndAnEmptyListAreRefusedBeforeAnythingIsSent()
    {
        // Empty canned data: any call made would have no reply, and the assertions show that none
        // is made.
        var output = HostRunner.Run(HostRunner.Json("{}"), "open StockSalesRePickingWindow", "click #btn_confirm", "click #btn_input_scan_no", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请扫描出库单", output);
        Assert.Contains("ALERT 物流单号或出库单号不能为空！", output);
        Assert.Contains("ALERT 请选择要删除的出库单", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.getTradeForRePick", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.createdPickOrderForRePick", output);
    }
}
