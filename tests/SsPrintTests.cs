/*
 * Drives the sales stock-out desk window through scripted clicks against canned server replies,
 * and asserts on the calls, alerts, print pages and list dumps it logs. Every test goes through
 * Run, which opens the window, waits, runs the test's script and quits. Run also merges the test's
 * extra replies into the shared two-order fixture. Each test first shows a refusal with nothing
 * selected and then the call sequence for a valid selection, so the order of script steps matters.
 */
using Xunit;

// Sales stock-out order processing desk (单据处理, StockSalesPrintWindow and its partial files): printing the send bills of the
// checked orders in a print batch, creating a pick wave (分拣波次), the import-by-number search, the failure list with its
// forced retry, the print status setting (打印状态设置); and the hot goods analysis (同品单据分析) opened from it.
public class SsPrintTests
{
    /// <summary>
    /// Orders 11 and 12 both belong to warehouse 1 and logistics 3, but order 12 has an empty
    /// logistics_no, which the wave test relies on. The literal CALLS marker sits just before the
    /// closing brace of the calls object, so the extra replies a test passes join the same object
    /// as the shared ones.
    /// </summary>
    const string Orders = "'local': {'config': [{'key': 'stock_sales_first_open_changed_menu_bar', 'value': '0'}]},"
        + " 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Warehouse.mine': [{'id': 1, 'name': '仓A'}, {'id': 2, 'name': '仓B'}],"
        + " 'wms.stockout.Sales.query': [{'rec_id': 11, 'stockout_no': 'CK11', 'status': 65, 'warehouse_id': 1, 'logistics_id': 3, 'logistics_no': 'L11'},"
        + " {'rec_id': 12, 'stockout_no': 'CK12', 'status': 65, 'warehouse_id': 1, 'logistics_id': 3, 'logistics_no': ''}]CALLS}";

    /// <summary>
    /// The calls argument must be empty or begin with a comma, because it is spliced straight after
    /// the last shared reply.
    /// </summary>
    static string Run(string calls, params string[] script)
    {
        // Every script starts from a freshly opened desk, with a short wait before the first
        // command.
        var all = new System.Collections.Generic.List<string> { "open StockSalesPrintWindow", "wait 200" };
        all.AddRange(script);
        all.Add("quit");
        // The printer list holds only P1, so every PRINT line asserted below names P1.
        return HostRunner.Run(HostRunner.Json("{'printers': ['P1'], " + Orders.Replace("CALLS", calls) + "}"), all.ToArray());
    }

    [Fact]
    public void SendBillsOfTheCheckedOrdersPrintInANewBatchOnTheChosenPrinter()
    {
        // The print data holds one row per order, and the template has one stockout_no node with
        // the label text. So each row prints as its own page, worked out as the label followed by
        // CK11, then the label followed by CK12.
        var output = Run(", 'setting.PrintTemplate.getAvailableByType': [{'rec_id': 7, 'title': '发货单7'}], 'wms.stockout.Sales.getPrintBatchAdapter': {'rec_id': 5, 'batch_no': 'PB5', 'order_count': 2},"
            + " 'setting.PrintTemplate.get': {'json': '{`width`:100,`height`:50,`nodes`:[{`field`:`stockout_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`单号:`,`height`:5}]}', 'is_disabled': 0},"
            + " 'wms.stockout.Sales.getCompressedPrintData': {'json_value': '{`fields`:[`stockout_no`,`picklist_seq`,`logistics_id`],`table_fields`:[],`data`:[[`CK11`,1,3],[`CK12`,2,3]]}'}",
            "click #btn_print_sendbill", "click #sel_warehouse option[value=1]", "check #trade_list>tr[rec_id=11]", "check #trade_list>tr[rec_id=12]",
            "click #btn_print_sendbill", "click #btn_print", "dump #batch_list");
        // Any ERROR line anywhere in the log fails the test, even when all the expected lines are
        // also present.
        Assert.DoesNotContain("ERROR", output);
        // The first click comes before any warehouse or order is chosen, so the alert must follow
        // it directly.
        Assert.Contains("> click #btn_print_sendbill\nALERT 请选择订单", output);
        Assert.Contains("OPEN StockSalesPrintSettingWindow modal\nCALL setting.PrintTemplate.getAvailableByType [\"sendbill\"]", output);
        // The checked rows travel as a JSON array text, "[11,12]", in the order they were checked.
        // The fourth argument is 1 here and 4 in the pick list preview test, and it also appears
        // in getCompressedPrintData.
        Assert.Contains("CALL wms.stockout.Sales.makePrintBatch [1,\"[11,12]\",0,1,0,0,0,0]", output);
        Assert.Contains("CALL wms.stockout.Sales.getCompressedPrintData [\"[11,12]\",0,1,0,0,0,0,1]", output);
        // Both pages must be logged before markPrinted, so marking happens only after the whole
        // batch has printed.
        Assert.Contains("PRINT P1 发货单 page 1: 单号: CK11\nPRINT P1 发货单 page 1: 单号: CK12\nCALL wms.stockout.Sales.markPrinted [\"[11,12]\",1,0,0]", output);
        // The new batch from getPrintBatchAdapter, rec_id 5, appears in the batch list already
        // checked.
        Assert.Contains("[rec_id=5][data-rec_id=5][data-batch_no=PB5][data-order_count=2] {checked}", output);
    }

    [Fact]
    public void AWaveIsCreatedOfTheCheckedOrdersAndListedAsCreated()
    {
        const string Wave = ", 'wms.stockout.Sales.batchCreatePickOrderWithAvailableOrders': {'json_value': '{`pick_order_list`:[{`rec_id`:7,`pick_no`:`P7`,`order_num`:1}],`finish`:true}'}";
        // This run checks only order 11, whose logistics number is set, so the wave is created
        // without any check on logistics.
        var output = Run(Wave, "click #sel_warehouse option[value=1]", "check #trade_list>tr[rec_id=11]", "click #btn_create_pick_list_mix", "dump #error_list");
        Assert.DoesNotContain("ERROR", output);
        // The result window opens straight after the create call, and later lines show it titled
        // with the success text and listing pick P7.
        Assert.Contains("CALL wms.stockout.Sales.batchCreatePickOrderWithAvailableOrders [\"[]\",\"[11]\",1,1,1,1,0,0,0,\"\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("CALL wms.stockout.Sales.queryRecentPickOrder [\"[1]\"]", output);
        Assert.Contains("WINDOW ErrorListWindow \"成功创建波次\"", output);
        Assert.Contains("td[field=pick_no][first] \"P7\"", output);
        // The same replies are reused, but this run first clicks with no warehouse chosen and then
        // includes order 12, which has no logistics number.
        output = Run(Wave, "click #btn_create_pick_list_mix", "click #sel_warehouse option[value=1]", "check #trade_list>tr[rec_id=11]",
            "check #trade_list>tr[rec_id=12]", "click #btn_create_pick_list_mix");
        Assert.Contains("> click #btn_create_pick_list_mix\nALERT 选中全部仓库，禁止该操作！请单选重试", output);
        // The missing number is found only after the logistics list is fetched. Because of it, the
        // run never reaches batchCreatePickOrder, which the next assert checks.
        Assert.Contains("CALL setting.Logistics.salesAll []\nALERT 存在出库单无物流单号", output);
        Assert.DoesNotContain("batchCreatePickOrder", output);
    }

    [Fact]
    public void ImportedNumbersAreSearchedAndMissingOnesShown()
    {
        // checkBatchFindNo replies that CK9 is the number not found, which makes the desk open the
        // missing-numbers dialog.
        var output = Run(", 'sales.TradeQuery.checkBatchFindNo': {'json_value': '`CK9`'}",
            "click #btn_search_by_stockout_order_no", "set [field=tids_separator] 3", "set #src_tids CK11,CK9", "click #btn_save");
        Assert.DoesNotContain("ERROR", output);
        // The import dialog must close with result 1 before the query runs. The query takes
        // import_no_type 4 for stock-out numbers, plus both typed numbers as a JSON array.
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL wms.stockout.Sales.query [\"{\\\"import_no_type\\\":4,\\\"warehouse_type\\\":1}\",\"[\\\"CK11\\\",\\\"CK9\\\"]\"]", output);
        Assert.Contains("CALL sales.TradeQuery.checkBatchFindNo [\"[\\\"CK11\\\",\\\"CK9\\\"]\",4]\nOPEN ImportSelectLackWindow modal", output);
        // A run of 41 nines read as one logistics number is too long. The test expects the alert
        // straight after the dialog closes and the next script line right after it, so no query is
        // sent.
        output = Run("", "click #btn_search_by_logistics", "set [field=tids_separator] 3", "set #src_tids " + new string('9', 41), "click #btn_save");
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nALERT 物流单号过长，请检查分隔符是否正确。\n>", output);
    }

    [Fact]
    public void FailedUnblocksAreListedAndTheTickedOnesForced()
    {
        // clearBlock replies with one failure, order 12. Only that order can then be ticked in the
        // failure list for a forced retry.
        var output = Run(", 'wms.stockout.Sales.clearBlock': [{'order_id': 12, 'order_no': 'CK12', 'error': '已拦截'}]",
            "click #mnu_unblock", "check #trade_list>tr[rec_id=11]", "check #trade_list>tr[rec_id=12]", "click #mnu_unblock",
            "click #btn_force_unblock", "check #error_list>tr[rec_id=12]", "click #btn_force_unblock");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #mnu_unblock\nALERT 请选择订单", output);
        // A normal unblock sends 0 as the second argument and a forced retry sends 1. The
        // confirmations are answered yes in the log.
        Assert.Contains("CONFIRM 确定取消拦截？ -> yes\nCALL wms.stockout.Sales.clearBlock [\"[11,12]\",0]\nOPEN ErrorListWindow", output);
        Assert.Contains("> click #btn_force_unblock\nALERT 请选择订单", output);
        // After a forced retry, only the retried order is queried again to refresh its row.
        Assert.Contains("CONFIRM 确定强制取消拦截？ -> yes\nCALL wms.stockout.Sales.clearBlock [\"[12]\",1]\nCALL wms.stockout.Sales.batchQuery [\"[12]\"]", output);
    }

    [Fact]
    public void PrintStatusesAreSetOnlyWhenOneOfThemChanges()
    {
        // The first OK is pressed with no status changed. Only after the logistics status radio
        // with value 1 is clicked does the second OK go through.
        var output = Run("", "check #trade_list>tr[rec_id=11]", "click #mnu_mark_print", "click #btn_ok", "click [name=logistics_status][value=\"1\"]", "click #btn_ok");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN StockSalesPrintStatusWindow modal\n> click #btn_ok\nALERT 至少要修改一种单据打印状态", output);
        // The changed status goes as 1 and the two untouched ones go as -1. The dialog then closes
        // with result 1 and order 11 is queried again.
        Assert.Contains("CALL wms.stockout.Sales.setPrintStatus [\"[11]\",-1,1,-1]\nCLOSE StockSalesPrintStatusWindow 1\nCALL wms.stockout.Sales.batchQuery [\"[11]\"]", output);
    }

    [Fact]
    public void HotGoodsAnalysisSearchesTheOrdersOfThePickedGoods()
    {
        // The analyse call replies 5, and the query lists two goods groups by hash. Only row 2,
        // hash h2, gets checked.
        var output = Run(", 'wms.stockout.Sales.identicalGoodsAnalyseForStockoutOrder': {'json_value': '5'},"
            + " 'wms.stockout.Sales.identicalGoodsAnalyseQuery': [{'rec_id': 1, 'goods_hash': 'h1', 'order_count': 3}, {'rec_id': 2, 'goods_hash': 'h2', 'order_count': 2}]",
            "click #mnu_identical_goods_analyse", "click #sel_warehouse option[value=1]", "click #mnu_identical_goods_analyse",
            "click #btn_select", "check #trade_list>tr[rec_id=2]", "click #btn_select");
        Assert.DoesNotContain("ERROR", output);
        // The warning is confirmed before the warehouse is checked, so even a run with no
        // warehouse chosen shows the confirm first.
        Assert.Contains("> click #mnu_identical_goods_analyse\nCONFIRM 同品单据分析效率较低,尽量避免高峰期使用,确定继续分析? -> yes\nALERT 请选择一个仓库", output);
        Assert.Contains("OPEN StockoutOrderIdenticalGoodsAnalyseWindow\nCALL wms.stockout.Sales.identicalGoodsAnalyseForStockoutOrder [\"{\\\"warehouse_id\\\":1}\"]"
            + "\nCALL wms.stockout.Sales.identicalGoodsAnalyseQuery [\"{\\\"warehouse_id\\\":1}\"]", output);
        Assert.Contains("> click #btn_select\nALERT 请选择要操作的单据", output);
        // The chosen row's goods hash, h2, searches the desk with import_no_type "8", sent as a
        // string, unlike the number 4 used for stock-out numbers.
        Assert.Contains("\\\"import_no_type\\\":\\\"8\\\"}\",\"[\\\"h2\\\"]\"]", output);
    }

    [Fact]
    public void APickListPreviewShowsItsPageAndPrintsOnceConfirmed()
    {
        // Template 8 is the only pick list template. Its single node prints picklist_no, which
        // getPickListPrintData sets to BC1 with empty detail lists.
        var output = Run(", 'setting.PrintTemplate.getAvailableByType': [{'rec_id': 8, 'title': '分拣单8'}], 'wms.stockout.Sales.getPrintBatchAdapter': {'rec_id': 5, 'batch_no': 'PB5', 'order_count': 1},"
            + " 'setting.PrintTemplate.get': {'json': '{`width`:100,`height`:50,`nodes`:[{`field`:`picklist_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`波次:`,`height`:5}]}', 'is_disabled': 0},"
            + " 'wms.stockout.Sales.getPickListPrintData': {'json_value': '{`picklist_no`:`BC1`,`details`:[],`summary_details`:[],`summary_details_line_feed`:[]}'}",
            "click #sel_warehouse option[value=1]", "check #trade_list>tr[rec_id=11]", "click #btn_print_picklist_more", "click #template_list option[value=8]",
            "click #btn_preview", "dump #docs", "click #btn_print");
        Assert.DoesNotContain("ERROR", output);
        // The view's <frame id="template"> holds the preview page.
        Assert.Contains("frame#template[text_align=left] (width:100.00mm;height:50.00mm)\n      div.sprite[field=picklist_no]", output);
        Assert.Contains("text \"BC1\"", output);
        // Printing from the preview closes it with result 1 before a one-order batch is made for
        // warehouse 1.
        Assert.Contains("CLOSE PrintPreviewWindow 1\nCALL wms.stockout.Sales.makePrintBatch [1,\"[11]\",0,4,0,0,0,0]", output);
        Assert.Contains("PRINT P1 分拣波次 page 1: 波次: BC1", output);
    }
}
