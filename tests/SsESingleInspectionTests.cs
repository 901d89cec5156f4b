/*
 * Opens the find-orders-by-goods window with canned replies for barcodes, orders and print
 * records. The first test scans B1 at warehouse 2 and checks the position lookup, the order fetch,
 * and that the new wave is listed ahead of the earlier print record. The second walks through the
 * refusals shown on the error line and checks that none of them sends a lookup or fetch.
 */
using Xunit;

// Sales stock-out (ss-e): finding orders by goods (以货找单): a scanned barcode fetches the orders
// of that goods at the chosen warehouse and position, and the wave joins the print record.
public class SsESingleInspectionTests
{
    /// <summary>
    /// Barcode B1 maps to one goods id, 77, while B2 maps to two. Any other barcode, such as B9,
    /// has no canned reply.
    /// </summary>
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.EmployeeRights.hasRight': {'json_value': 'true'},
        'goods.Barcode.get [\""B1\""]': [{'target_id': 77}], 'goods.Barcode.get [\""B2\""]': [{'target_id': 77}, {'target_id': 78}],
        'wms.stockout.Sales.queryPrintRecord': [{'order_no': 'FJ0'}],
        'wms.stockout.SalesPick.fetchOrdersByGoods': [{'rec_id': 41, 'stockout_id': 41, 'trade_no': 'T41', 'order_no': 'CK41', 'picklist_no': 'FJ1', 'block_reason': 0}],
        'setting.Logistics.getLogistics': {'json_value': '{`logistics_name`: `顺丰`}'}}}";

    [Fact]
    public void AScannedBarcodeFetchesItsOrdersAndRecordsTheWave()
    {
        // Warehouse 2 and barcode B1 lead to a position lookup for goods 77 and then to the order
        // fetch.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesSingleInspectionWindow", "set #warehouse_list 2",
            "set #edt_scan_code B1", "click #btn_scan_code", "close", "dump #trade_list", "dump #pick_list", "quit");
        // The print that follows asks the core print-settings dialog, which is closed unanswered.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN StockSalesPrintSettingWindow modal", output);
        Assert.Contains("CALL wms.stockout.Sales.queryPrintRecord [4]", output);
        Assert.Contains("CALL wms.stockout.SalesPick.getPositionListBySpecId [2,77]", output);
        Assert.Contains("CALL wms.stockout.SalesPick.fetchOrdersByGoods [2,\"[\\\"B1\\\"]\",-2,0,1,0,0,0]", output);
        Assert.Contains("td[field=trade_no] \"T41\"", output);
        // The fetched wave FJ1 must be listed ahead of the earlier record FJ0.
        Assert.Matches("td\\[field=order_no\\] \"FJ1\"[\\s\\S]*td\\[field=order_no\\] \"FJ0\"", output);
    }

    [Fact]
    public void ScansWithoutWarehouseCodeOrWithUnknownAndComboBarcodesFetchNothing()
    {
        // Each refusal is read from the error line in turn: no warehouse, then no code, then the
        // unknown B9, then B2 with its two goods.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesSingleInspectionWindow",
            "set #edt_scan_code B1", "click #btn_scan_code", "dump #txt_error", "set #warehouse_list 2", "click #btn_scan_code", "dump #txt_error",
            "set #edt_scan_code B9", "click #btn_scan_code", "dump #txt_error", "set #edt_scan_code B2", "click #btn_scan_code", "dump #txt_error", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("\"请选择仓库\"", output);
        Assert.Contains("\"请扫码后继续\"", output);
        Assert.Contains("\"条码错误，请重新扫描!\"", output);
        Assert.Contains("\"不支持组合装或一码对多货搜索!\"", output);
        Assert.DoesNotContain("CALL wms.stockout.SalesPick.fetchOrdersByGoods", output);
        Assert.DoesNotContain("CALL wms.stockout.SalesPick.getPositionListBySpecId", output);
    }
}
