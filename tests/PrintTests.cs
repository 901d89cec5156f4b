/*
 * Checks both print paths end to end. In the first, a local template is filled from the order data
 * and laid out into pages for the host's printer. In the second, a waybill is sent to a separate
 * print component process, and the test reads that process's output. Each test gives
 * HostRunner.Run a JSON data set of canned call answers and a script of UI steps, then searches
 * the returned output text. The two waybill tests share the Waybill helper, which starts the
 * component and must see it listening before the host runs.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// Printing: a local template laid out and printed through the host's printer (its spec columns
// made anew for each order, a repeated spec's counts added up), and a waybill sent
// to the Cainiao print component (the stand-in in stubs/printcomponents).
public class PrintTests
{
    /// <summary>
    /// Canned answer for the batch system-settings call: an empty JSON object. It is spliced in
    /// right after each data set's opening "calls" brace and has no trailing comma, so the entry
    /// that follows it starts with one.
    /// </summary>
    const string SysSettings = @"""setting.SysSetting.getBatch"": {""json_value"": ""{}""}";

    [Fact]
    public void PackListPrintsTheTemplateFilledFromTheOrderPageByPage()
    {
        // 30 mm pages: title and number take 10 mm, each 5 mm detail row follows, so rows 5 and 6 go to page 2.
        var template = @"{\""width\"":100,\""height\"":30,\""nodes\"":[" +
            @"{\""field\"":\""StaticText\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\"",\""value\"":\""JIT装箱单\"",\""height\"":5}," +
            @"{\""field\"":\""pack_no\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\"",\""nv\"":true,\""text\"":\""单号:\"",\""height\"":5}," +
            @"{\""field\"":\""details\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\"",\""tab\"":true,\""header\"":true,\""line_height\"":5,\""cols\"":[" +
            @"{\""field\"":\""spec_no\"",\""title\"":\""编码\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\""},{\""field\"":\""num\"",\""title\"":\""数量\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\""}]}]}";
        // Six detail rows, S1 to S6, each with a num equal to its index. The assertions below
        // expect S1 to S4 on page 1 and S5 and S6 on page 2.
        var order = @"[{\""pack_no\"":\""PK001\"",\""details\"":[{\""spec_no\"":\""S1\"",\""num\"":1},{\""spec_no\"":\""S2\"",\""num\"":2},{\""spec_no\"":\""S3\"",\""num\"":3},{\""spec_no\"":\""S4\"",\""num\"":4},{\""spec_no\"":\""S5\"",\""num\"":5},{\""spec_no\"":\""S6\"",\""num\"":6}]}]";
        // Two printers are offered, and P2 is chosen to show that the chosen printer, not the
        // first one, gets the job. Only row 5 is checked, so getPrintData is expected to receive
        // the id list as the JSON text "[5]".
        var output = HostRunner.Run(@"{""printers"": [""P1"", ""P2""], ""calls"": {" + SysSettings + @",
            ""wms.stockout.JitOrder.query"": [{""rec_id"": 5, ""pack_no"": ""PK001""}, {""rec_id"": 6, ""pack_no"": ""PK002""}],
            ""setting.PrintTemplate.getAvailableByType"": [{""id"": 7, ""title"": ""装箱单模板""}],
            ""setting.PrintTemplate.get"": {""json"": """ + template + @""", ""is_disabled"": 0},
            ""wms.stockout.JitOrder.getPrintData"": {""json_value"": """ + order + @"""}}}",
            "open JitStockoutPackQueryWindow", "check #stock_pack_list > tr[rec_id=5]", "click #btn_print_more",
            "set #printer_list P2", "set #template_list 7", "click #btn_print", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.JitOrder.getPrintData [\"[5]\"]", output);
        // Page 1 carries the static title, the labelled pack number, the header row and four
        // detail rows.
        Assert.Contains("PRINT P2 jit装箱单 page 1: JIT装箱单 单号: PK001 编码 数量 S1 1 S2 2 S3 3 S4 4\n", output);
        // Page 2 repeats neither the title, the number nor the header row; only the detail rows
        // continue.
        Assert.Contains("PRINT P2 jit装箱单 page 2: S5 5 S6 6\n", output);
        // The six rows fit on two pages, so no third page may be printed.
        Assert.DoesNotContain("page 3", output);
        Assert.Contains("ALERT 打印完成", output);
    }

    [Fact]
    public void PackListsPrintedWithOneTemplateEachGetTheirOwnSpecColumnsWithARepeatedSpecAddedUp()
    {
        // The detail_goods_spu_sku_columns table lists goods_no, spec_name and total_num. The
        // expected output shows spec_name spread into one column for each spec name found in that
        // order, in order of first appearance.
        var template = @"{\""width\"":100,\""height\"":100,\""nodes\"":[" +
            @"{\""field\"":\""pack_no\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\"",\""nv\"":true,\""text\"":\""单号:\"",\""height\"":5}," +
            @"{\""field\"":\""detail_goods_spu_sku_columns\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\"",\""tab\"":true,\""header\"":true,\""line_height\"":5,\""cols\"":[" +
            @"{\""field\"":\""goods_no\"",\""title\"":\""货号\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\""},{\""field\"":\""spec_name\"",\""title\"":\""规格\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\""}," +
            @"{\""field\"":\""total_num\"",\""title\"":\""合计\"",\""desc\"":\""\"",\""dtype\"":\""\"",\""t\"":\""\""}]}]}";
        // PK001 has G1 in red twice (1 and 3) and G1 in blue once (2), so its line is expected to
        // read red 4, blue 2, total 6. The row with price 0 is still counted. PK002 has only G2 in
        // black, 3.
        var orders = @"[{\""pack_no\"":\""PK001\"",\""details\"":[{\""goods_no\"":\""G1\"",\""goods_name\"":\""衣\"",\""short_name\"":\""\"",\""spec_name\"":\""红\"",\""num\"":1,\""price\"":1},{\""goods_no\"":\""G1\"",\""goods_name\"":\""衣\"",\""short_name\"":\""\"",\""spec_name\"":\""蓝\"",\""num\"":2,\""price\"":1}," +
            @"{\""goods_no\"":\""G1\"",\""goods_name\"":\""衣\"",\""short_name\"":\""\"",\""spec_name\"":\""红\"",\""num\"":3,\""price\"":0}]}," +
            @"{\""pack_no\"":\""PK002\"",\""details\"":[{\""goods_no\"":\""G2\"",\""goods_name\"":\""裤\"",\""short_name\"":\""\"",\""spec_name\"":\""黑\"",\""num\"":3,\""price\"":1}]}]";
        // Both rows 5 and 6 are checked, so one getPrintData answer carries two orders. Each order
        // is printed as its own document that starts at page 1.
        var output = HostRunner.Run(@"{""printers"": [""P1""], ""calls"": {" + SysSettings + @",
            ""wms.stockout.JitOrder.query"": [{""rec_id"": 5, ""pack_no"": ""PK001""}, {""rec_id"": 6, ""pack_no"": ""PK002""}],
            ""setting.PrintTemplate.getAvailableByType"": [{""id"": 7, ""title"": ""装箱单模板""}],
            ""setting.PrintTemplate.get"": {""json"": """ + template + @""", ""is_disabled"": 0},
            ""wms.stockout.JitOrder.getPrintData"": {""json_value"": """ + orders + @"""}}}",
            "open JitStockoutPackQueryWindow", "check #stock_pack_list > tr[rec_id=5]", "check #stock_pack_list > tr[rec_id=6]", "click #btn_print_more",
            "set #printer_list P1", "set #template_list 7", "click #btn_print", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("PRINT P1 jit装箱单 page 1: 单号: PK001 货号 红 蓝 合计 G1 4 2 6\n", output);
        // PK002 gets only a black column; the red and blue columns of PK001 do not carry over to
        // it.
        Assert.Contains("PRINT P1 jit装箱单 page 1: 单号: PK002 货号 黑 合计 G2 3 3\n", output);
    }

    // The waybill of stockout 11 (logistics 3, set to Cainiao template T9 on printer P1) printed from a sorting wall.
    static (string host, string component) Waybill(params string[] componentArgs)
    {
        // The component executable lives under HostRunner.Root. It is run under mono with "--ports
        // cainiao" followed by whatever extra arguments a test passes in.
        var exe = Path.Combine(HostRunner.Root, "stubs/printcomponents/bin/PrintComponents.exe");
        // Redirecting standard output requires UseShellExecute to be false. The UTF-8 encoding
        // lets the Chinese error text in the component's output be read as written.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --ports cainiao " + string.Join(" ", componentArgs))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        using (var component = Process.Start(psi))
        {
            string host;
            try
            {
                // This first line is read before the host starts, so the host runs only after the
                // component reports it is listening on 13528/. Any other first line fails the test
                // at once.
                Assert.StartsWith("LISTENING 13528/", component.StandardOutput.ReadLine());
                // The waybill's raw_data object is escaped three times. It sits inside a string
                // within the json_value string within the verbatim C# data, and the host is
                // expected to unwrap it to an object with encryptedData and signature.
                var raw = @"{\\\""encryptedData\\\"":\\\""ENC-LN1\\\"",\\\""signature\\\"":\\\""sig1\\\""}";
                // The local config, keyed by logistics id 3, turns on the print service and sets
                // printer P1 and template T9. T9's template_url from getIspPrintTemplates must
                // then appear in the request sent to the component.
                host = HostRunner.Run(@"{""printers"": [""P1""],
                    ""local"": {""config"": [{""key"": ""print_service_logistics_3"", ""value"": ""1""}, {""key"": ""print_printer_logistics_3"", ""value"": ""P1""},
                                          {""key"": ""print_temp_logistics_cainiao_3"", ""value"": ""T9""}]},
                    ""calls"": {" + SysSettings + @", ""setting.Warehouse.mine"": [{""warehouse_id"": 1, ""name"": ""主仓""}],
                        ""wms.sc.StockoutScPickWall.queryEasy"": [{""rec_id"": 4, ""wall_no"": ""W1""}],
                        ""wms.sc.StockoutScPickWall.getPrintOrder"": {""json_value"": ""[11]""},
                        ""wms.stockout.Sales.getMultiLogisticsMap"": {""json_value"": ""[{\""rec_id\"":11,\""logistics_id\"":3}]""},
                        ""wms.stockout.Sales.isAllLogisticsOrder"": {""json_value"": ""false""},
                        ""wms.stockout.Sales.getTransformFields"": {""json_value"": ""{}""},
                        ""setting.PrintTemplate.getIspPrintTemplates"": {""json_value"": ""[{\""template_id\"":\""T9\"",\""template_name\"":\""标准\"",\""template_url\"":\""http://t9\"",\""custom_area_url\"":\""\"",\""perview_url\"":\""\"",\""custom_fields\"":\""\"",\""simple_goods_details\"":\""\"",\""line_break\"":0,\""from\"":0}]""},
                        ""wms.stockout.Sales.getCompressedLogisticsPrintData"": {""json_value"": ""{\""fields\"":[\""stockout_id\"",\""logistics_id\"",\""logistics_no\"",\""stockout_no\"",\""raw_data\""],\""table_fields\"":[],\""data\"":[[11,3,\""LN1\"",\""SO11\"",\""" + raw + @"\""]]}""}}}",
                    "open ScPickBasketWindow", "set #sel_warehouse 1", "click #btn_search", "check #sc_pick_wall_list > tr[rec_id=4]", "click #btn_print", "wait 20", "quit");
            }
            finally
            {
                // Killing the component in finally ends it even when the assertion or the host run
                // throws. Killing it also closes its output, so the ReadToEnd below can return.
                component.Kill();
            }
            // Returns everything the component wrote after its LISTENING line; the tests search
            // this text for the COMPONENT line of each request it received.
            return (host, component.StandardOutput.ReadToEnd());
        }
    }

    [Fact]
    public void SortingWallWaybillGoesToTheCainiaoComponentAsTheRequestBuilderMadeIt()
    {
        var (output, component) = Waybill();
        Assert.DoesNotContain("ERROR", output);
        // The compressed print data is asked for with the stockout list "[11]" that the sorting
        // wall's getPrintOrder answered.
        Assert.Contains("CALL wms.stockout.Sales.getCompressedLogisticsPrintData [\"[11]\",1073741824,0,1]", output);
        // requestID and taskID may be any word characters. documentID 11, waybillNo LN1 and
        // orderNo SO11 come from the one data row, matched by position against the "fields" names.
        // contents holds the unwrapped raw_data with the T9 template URL added.
        Assert.Matches("COMPONENT 13528/ {\"cmd\":\"print\",\"requestID\":\"\\w+\",\"version\":\"1.0\",\"task\":{\"taskID\":\"\\w+\",\"preview\":false,\"printer\":\"P1\","
            + "\"documents\":\\[{\"documentID\":\"11\",\"sid\":\"\",\"waybillNo\":\"LN1\",\"orderNo\":\"SO11\","
            + "\"contents\":\\[{\"encryptedData\":\"ENC-LN1\",\"signature\":\"sig1\",\"templateURL\":\"http://t9\"}\\]}\\]", component);
        // A successful print marks stockout 11 as printed and raises no alert.
        Assert.Contains("CALL wms.stockout.Sales.markPrinted [\"[11]\",2,1,0]", output);
        Assert.DoesNotContain("ALERT", output);
    }

    [Fact]
    public void ComponentErrorReachesTheUserAndLeavesTheWaybillUnmarked()
    {
        // The extra arguments make the component fail the print command with the given text. The
        // host is then expected to alert "打印失败:" followed by that text and never to call
        // markPrinted.
        var (output, component) = Waybill("--fail", "print", "--error", "缺纸");
        Assert.Contains("COMPONENT 13528/ {\"cmd\":\"print\"", component);
        Assert.Contains("ALERT 打印失败:缺纸", output);
        Assert.DoesNotContain("markPrinted", output);
    }
}
