/*
 * Runs the stock-out detail query with a filter, a total count and two imports of logistics
 * numbers. It also exercises the serial-port scanner list, both as an editable list and opened
 * read-only from the missing-validation check. Each test checks the service calls, the dialogs
 * opened and the dumped values.
 */
using Xunit;

// Sales stock-out (stock/stock_sales) details and scanners: the stock-out detail query with its
// import searches and total, and the serial-port scanner list of the missing-validation check.
public class SsBDetailTests
{
    [Fact]
    public void DetailQuerySearchesImportsNumbersAndCountsTheTotal()
    {
        // checkBatchFindNo answers that SF2 was not found, and the total is canned as 12. The
        // logistics search imports SF1 and SF2; the reference import then brings in only SF1 and
        // is closed after saving.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeQuery.checkBatchFindNo': [{'json_value': '`SF2 未找到`'}],
            'wms.stockout.Sales.detailTotalNumQuery': [{'json_value': '12'}]}}"),
            "open StockSalesDetailWindow", "set [qp=stockout_no] CK1", "click #is_hidden_cancelled", "click #btn_search",
            "click #detail_total_click", "dump #detail_total_num",
            "click #btn_search_by_logistics", "set [field=tids_separator] 3", "set #src_tids SF1,SF2", "click #btn_save",
            "click #ref_import", "set [field=tids_separator] 3", "set #src_tids SF1", "click #btn_save", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Ticking hide-cancelled adds is_hidden_cancelled 1 next to the typed stock-out number,
        // and order_by_create_time 0 is sent as well.
        Assert.Contains("CALL wms.stockout.Sales.detailQuery [\"{\\\"stockout_no\\\":\\\"CK1\\\",\\\"order_by_create_time\\\":\\\"0\\\",\\\"is_hidden_cancelled\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.detailTotalNumQuery [\"{\\\"stockout_no\\\":\\\"CK1\\\"", output);
        Assert.Contains("span#detail_total_num \"12\"", output);
        // The imported numbers go as a second argument beside a filter with import_no_type 2. The
        // not-found check runs straight after and opens the lack dialog.
        Assert.Contains("CALL wms.stockout.Sales.detailQuery [\"{\\\"import_no_type\\\":2,\\\"status\\\":\\\"0\\\",\\\"order_by_create_time\\\":0}\",\"[\\\"SF1\\\",\\\"SF2\\\"]\"]\nCALL sales.TradeQuery.checkBatchFindNo [\"[\\\"SF1\\\",\\\"SF2\\\"]\",2]\nOPEN ImportSelectLackWindow modal", output);
        // Closing the lack dialog with 1 leads straight into the column import dialog.
        Assert.Contains("CLOSE ImportSelectLackWindow 1\nOPEN ExcelColumnImportWindow modal", output);
        Assert.Contains("CALL sales.TradeQuery.checkBatchFindNo [\"[\\\"SF1\\\"]\",2]", output);
    }

    [Fact]
    public void ScannerListSavesNamedPortsAndIsReadOnlyFromTheMissingValidation()
    {
        // One stored scanner on COM3 at 9600 is loaded. Deleting with nothing selected is refused.
        // The baud rate in the second table row is changed to 4800, saved, and must survive a
        // refresh. Reopened from the missing-validation check, the list is opened again to look at
        // the save button.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'stock_sales_miss_validation_scaners_cominfo',
            'value': '[{`ownName`: `枪1`, `comName`: `COM3`, `baudRate`: `9600`}]'}]}}"),
            "open StockSalesBarcodeScannerUsbComList {\"openMissingValidation\": false}", "click #btn_del",
            "set #barcode_scaner_list>tr:nth-child(2)>td>[field=baudRate] 4800", "click #btn_save", "click #btn_refresh",
            "dump #barcode_scaner_list", "close", "open StockSalesBarcodeScannerUsbComList {\"openMissingValidation\": true}", "dump #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要删除的扫码枪", output);
        Assert.Contains("ALERT 保存成功", output);
        // A regex is used so any whitespace between the dumped cells is accepted.
        Assert.Matches("field=ownName\\] = 枪1\\s+td\\[field=comName\\] \"COM3\"\\s+input\\[type=text\\]\\[field=baudRate\\] = 4800", output);
        Assert.Contains("button#btn_save {disabled}", output);
    }
}
