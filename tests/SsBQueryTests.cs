/*
 * Queries the shipped lines' slot allocation and the shipped serial numbers, including a search by
 * a pasted serial-number list. Also loads the stock-out health report for a chosen warehouse and
 * clears it when none is chosen.
 */
using Xunit;

// Sales stock-out (stock/stock_sales) queries: the shipped lines' slot allocation, the shipped
// serial numbers (with the search by a pasted serial-number list) and the stock-out health report.
public class SsBQueryTests
{
    [Fact]
    public void DetailQueriesSendTheFilterBarAndTheImportedSerialNumbers()
    {
        // The custom attribute with key 5 supplies the column label that the serial-number table
        // is attached with.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.CustomAttr.getByType': [{'attr_key': 5, 'attr_name': '成本价'}]}}"),
            "open StockSalesDetailPositionWindow", "set [qp=trade_no] T1", "click #btn_search",
            "open StockSalesDetailSnWindow", "set [qp=sn] SN1", "click #btn_search", "click #btn_search_by_sns",
            "set [field=tids_separator] 3", "set #src_tids SN2,SN3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The position query runs once with an empty filter before the search, then again with the
        // typed trade number.
        Assert.Contains("CALL wms.stockout.Sales.detailPosQuery [\"{}\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.detailPosQuery [\"{\\\"trade_no\\\":\\\"T1\\\"}\"]", output);
        // The table is attached with labels: prop5 and custom_price1 take the attribute's name,
        // and custom_price2 is left empty.
        Assert.Contains("attach2 [\"wms.stockout.Sales.queryStockoutSalesSNDetail\",{\"prop5\":\"成本价\",\"custom_price1\":\"成本价\",\"custom_price2\":\"\"}]", output);
        Assert.Contains("CALL wms.stockout.Sales.queryStockoutSalesSNDetail [\"{\\\"sn\\\":\\\"SN1\\\"}\"]", output);
        // Closing the import adds the pasted numbers to the typed filter as no_list, with
        // no_list_type sn_no.
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL wms.stockout.Sales.queryStockoutSalesSNDetail [\"{\\\"sn\\\":\\\"SN1\\\",\\\"no_list_type\\\":\\\"sn_no\\\",\\\"no_list\\\":[\\\"SN2\\\",\\\"SN3\\\"]}\"]", output);
    }

    [Fact]
    public void HealthReportLoadsForTheChosenWarehouseAndClearsWithoutOne()
    {
        // Warehouse 3 loads a report with position_purchase 7. Choosing warehouse 0 afterwards
        // must clear the panel.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],
            'wms.stockout.Sales.getHealthDegree': [{'json_value': '{`position_purchase`: 7, `order_shortage_num`: 2}'}]}}"),
            "open StockSalesHealthWindow", "set #sel_warehouse 3", "dump #panel", "set #sel_warehouse 0", "dump #panel", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getHealthDegree [3]", output);
        Assert.Contains("[field=position_purchase][target=StockOtherShelveWindow] \"7\"", output);
        // Exactly one dumped "7" in the whole transcript shows that the second dump, taken after
        // warehouse 0, no longer holds the value.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "\\] \"7\""));
    }
}
