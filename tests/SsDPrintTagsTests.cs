/*
 * Each test drives the host through a script of window actions against canned server replies and
 * checks the text the host echoes back. The tests cover the print batch query window's search, its
 * details, its goods and its import-by-number search, and the tag window's printing of all or
 * checked goods with its refusals. Setting opens the tag window for stock-out 31 and saves printer
 * P2 and template 8 for shop 3. Run appends each test's steps after Setting, so every tag test
 * starts from that saved setting.
 */
using Xunit;

// Sales stock-out (stock/stock_sales): the print batch query with its batch details, goods and the import-by-number
// search; tag printing (吊牌打印) of the stock-out goods with its per-shop template setting.
public class SsDPrintTagsTests
{
    /// <summary>
    /// Two batches, PB5 and PB6, answer the batch query, and one detail row answers the detail
    /// query; both test methods of the batch window share this reply.
    /// </summary>
    const string Batches = "'wms.stockout.Sales.queryPrintBatchOrder': [{'rec_id': 5, 'batch_no': 'PB5', 'order_count': 2}, {'rec_id': 6, 'batch_no': 'PB6', 'order_count': 1}],"
        + " 'wms.stockout.Sales.queryPrintBatchOrderDetail': [{'rec_id': 1, 'stockout_no': 'CK1'}]";
    /// <summary>
    /// The template has one node that prints the text "编码:" before spec_no, so a page reads "编码:
    /// A1" or "编码: B1". Row A1 has num 2 and row B1 has num 1, which is why printing all gives A1
    /// twice and B1 once.
    /// </summary>
    const string Tags = "'printers': ['P1', 'P2'], 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Shop.list': [{'shop_id': 3, 'shop_name': '店A', 'is_disabled': 0}],"
        + " 'setting.PrintTemplate.getAvailableByType': [{'rec_id': 8, 'title': '吊牌模板8'}],"
        + " 'setting.PrintTemplate.get': {'json': '{`width`:60,`height`:20,`nodes`:[{`field`:`spec_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`编码:`,`height`:5}]}', 'is_disabled': 0},"
        + " 'wms.stockout.Sales.queryTagsPrintDetail': [{'rec_id': 1, 'spec_no': 'A1', 'num': 2, 'shop_id': 3}, {'rec_id': 2, 'spec_no': 'B1', 'num': 1, 'shop_id': SHOP}]}";
    /// <summary>
    /// The first print click comes before a printer is chosen, so it raises the printer alert that
    /// the third test asserts. The later steps pick P2 and give shop 3's row print type 1 and
    /// template 8 before saving.
    /// </summary>
    static readonly string[] Setting = { "open StockSalesPrintTagsWindow [31]", "click #btn_print", "click #btn_print_setting", "set #printer_list P2",
        "set #tags_list>tr[rec_id=3]>td>.print_type 1", "set #tags_list>tr[rec_id=3]>td>.template 8", "click #btn_save" };

    /// <summary>
    /// The shop argument replaces SHOP in the second goods row: "3" keeps both rows in shop 3, and
    /// "4" puts them in two shops. "quit" always ends the script.
    /// </summary>
    static string Run(string shop, params string[] more)
    {
        var script = new System.Collections.Generic.List<string>(Setting);
        script.AddRange(more);
        script.Add("quit");
        return HostRunner.Run(HostRunner.Json("{" + Tags.Replace("SHOP", shop) + "}"), script.ToArray());
    }

    [Fact]
    public void PrintBatchesAreSearchedWithTheirDetailsAndGoods()
    {
        // Clicking out-collect before any batch is checked is refused with an alert. Checking and
        // clicking row 5 then loads its details and, through the goods panel, its goods, both
        // called with the batch id 5.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Batches + "}}"), "open StockSalesPrintBatchQueryWindow", "set [qp=batch_no] PB",
            "click #btn_search", "click #btn_out_collect_order", "check #print_batch_list>tr[rec_id=5]", "click #print_batch_list>tr[rec_id=5]",
            "click [panel=print_batch_goods]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.queryPrintBatchOrder [\"{\\\"batch_no\\\":\\\"PB\\\"}\"]\n> click #btn_out_collect_order\nALERT 请选择打印批次！", output);
        Assert.Contains("CALL wms.stockout.Sales.queryPrintBatchOrderDetail [5]", output);
        Assert.Contains("CALL wms.stockout.Sales.getPrintBatchOrderGoods [5]", output);
    }

    [Fact]
    public void ImportedBatchNumbersAreSearchedAndOverlongOnesRefused()
    {
        // The first import splits "PB5,PB6" into two batch numbers. The second import enters a
        // single 41-digit stock-out number, which is refused once the import window closes.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Batches + "}}"), "open StockSalesPrintBatchQueryWindow", "set [qp=batch_no] PB",
            "click #btn_search_by_batch_no", "set [field=tids_separator] 3", "set #src_tids PB5,PB6", "click #btn_save",
            "click #btn_search_by_stockout_no", "set [field=tids_separator] 3", "set #src_tids " + new string('9', 41), "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL wms.stockout.Sales.queryPrintBatchOrder [\"{\\\"no_list\\\":[\\\"PB5\\\",\\\"PB6\\\"],\\\"no_list_type\\\":\\\"batch_no\\\"}\"]", output);
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nALERT 出库单号过长，请检查分隔符是否正确。", output);
    }

    [Fact]
    public void TagsPrintOnTheShopsTemplateAndPrinterAllOrChecked()
    {
        // After the saved setting, print-all sends every row on P2 at its own count. Checking row
        // 2 and printing the selection fetches template 8 and prints only B1 once.
        var output = Run("3", "click #btn_print", "check #goods_list>tr[rec_id=2]", "click #btn_print_select");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.queryTagsPrintDetail [\"[31]\",2]\n> click #btn_print\nALERT 请选择吊牌打印机！", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"tags\"]", output);
        Assert.Contains("PRINT P2 吊牌 page 1: 编码: A1\nPRINT P2 吊牌 page 1: 编码: A1\nPRINT P2 吊牌 page 1: 编码: B1\n> check", output);
        Assert.Contains("> click #btn_print_select\nCALL setting.PrintTemplate.get [8]\nPRINT P2 吊牌 page 1: 编码: B1\n> quit", output);
    }

    [Fact]
    public void TagsOfTwoShopsAreRefusedAndATypedCountReplacesEachRowsOwn()
    {
        // With shop 4 the loaded rows belong to two shops, so printing is refused and no PRINT
        // line appears.
        var output = Run("4", "click #btn_print");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 只能打印同一个店铺的货品", output);
        Assert.DoesNotContain("PRINT", output);
        // A typed count of 0 is refused. A typed count of 3 replaces each row's num, so A1 and B1
        // each print three times instead of twice and once.
        output = Run("3", "check #chk_input_print_num", "set #print_num>input 0", "click #btn_print", "set #print_num>input 3", "click #btn_print");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请输入大于0的打印数量", output);
        Assert.Contains(string.Concat(System.Linq.Enumerable.Repeat("PRINT P2 吊牌 page 1: 编码: A1\n", 3)) + string.Concat(System.Linq.Enumerable.Repeat("PRINT P2 吊牌 page 1: 编码: B1\n", 3)) + "> quit", output);
    }

    [Fact]
    public void PrintAllWithNoGoodsSaysThereIsNothingToPrint()
    {
        var script = new System.Collections.Generic.List<string>(Setting) { "click #btn_print", "quit" };
        // Renaming the detail call's key leaves that query without its canned reply, so no goods
        // rows load and print-all reports there is nothing to print.
        var output = HostRunner.Run(HostRunner.Json("{" + Tags.Replace("'wms.stockout.Sales.queryTagsPrintDetail'", "'none'").Replace("SHOP", "3") + "}"), script.ToArray());
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_print\nALERT 没有需要打印的数据，请添加！", output);
    }
}
