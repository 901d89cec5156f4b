using Xunit;

// Sales stock-out sorting (分拣, StockSalesSortWindow): a scanned pick list's orders get one basket each,
// scanned goods are sorted into them, and the wave is completed (and shipped when the setting asks).
public class SsQuerySortTests
{
    // wave 7 (BC7): order 21 needs two of spec 501 and order 22 one; three were picked.
    const string Wave = "'wms.stockout.Sales.startSortAndFetch': {'json_value': '{`pick_id`: 7, `picked_num`: 3, `pick_status`: 35, `pick_no`: `BC7`, `sort_progress_list`: [PROGRESS], `order_list`: ["
        + "{`stockout_id`: 21, `logistics_id`: 5, `block_reason`: 0, `no_need_sort`: 0, `wms_behaviour_mask`: 0, `is_consign`: 0, `picklist_seq`: 1, `consign_status`: 0, `has_invoice`: 0, `goods_list`: [{`spec_id`: 501, `num`: 2}]},"
        + "{`stockout_id`: 22, `logistics_id`: 5, `block_reason`: BLOCK, `no_need_sort`: 0, `wms_behaviour_mask`: 0, `is_consign`: 0, `picklist_seq`: 2, `consign_status`: 0, `has_invoice`: 0, `goods_list`: [{`spec_id`: 501, `num`: 1}]}]}'},"
        + " 'wms.stockout.Sales.queryGoodsInfoByPickId': [{'rec_id': 501, 'goods_name': '杯子', 'spec_name': '红', 'num': 3}],"
        + " 'goods.Barcode.scan [`B501`]': [{'target_id': 501, 'type': 1, 'sn_type': 0}]";

    static string Run(string progress, int block, string calls, params string[] script)
    {
        var data = "{'calls': {" + Wave.Replace("PROGRESS", progress).Replace("BLOCK", block.ToString()) + calls + "}}";
        var output = HostRunner.Run(HostRunner.Json(data), script);
        Assert.DoesNotContain("ERROR", output);
        return output;
    }

    static readonly string[] ScanWave = { "open StockSalesSortWindow", "click widget[lp_key=stockout_sales_sort_msgbox]", "set #edt_picklist_no BC7", "click #btn_confirm" };
    const string ScanGoods = "set #edt_picklist_no B501\nclick #btn_confirm";

    static string[] Script(params string[] more)
    {
        var list = new System.Collections.Generic.List<string>(ScanWave);
        foreach (var m in more) list.AddRange(m.Split('\n'));
        list.Add("quit");
        return list.ToArray();
    }

    // sorting: each scan goes to the first basket that still needs the goods; the last one completes the
    // wave, which is saved, confirmed and shipped as the setting asks.
    [Fact]
    public void SortingAWaveFillsItsBasketsThenCompletesAndShipsIt()
    {
        var output = Run("", 0, ", 'setting.SysSetting.get [`stockout_consign_after_sort_pick`]': {'value': '1'}",
            Script(ScanGoods, ScanGoods, "dump #panel", ScanGoods, "dump #txt_tradeerror"));
        Assert.Contains("CALL wms.stockout.Sales.startSortAndFetch [\"BC7\"]\nCALL wms.stockout.Sales.queryGoodsInfoByPickId [7]", output);
        Assert.Contains("[status=2] {current} (width:-26;height:-26;line-height:-26;margin:auto 0 auto 7)\n      div[left_top] (font-size:-3px;line-height:-4px) \"1号\"\n"
            + "      div[left_bottom] (width:-16px;line-height:-4px;font-size:-3px) \"总货品:2/2\"", output);
        Assert.Contains("\"总货品:0/1\"\n      span (display:block;font-size:14px;font-family:SimHei) \"0/1\"", output);
        Assert.Contains("CALL wms.stockout.Sales.saveStockoutSortProgress [7,\"[{\\\"pick_id\\\":7,\\\"stockout_id\\\":21,\\\"spec_id\\\":501,\\\"num\\\":2.0,\\\"sort_sequence\\\":0,\\\"sort_mode\\\":false},"
            + "{\\\"pick_id\\\":7,\\\"stockout_id\\\":22,\\\"spec_id\\\":501,\\\"num\\\":1.0,\\\"sort_sequence\\\":0,\\\"sort_mode\\\":false}]\"]\nCALL wms.stockout.Sales.confirmSort [7,\"[21,22]\",\"[]\"]", output);
        Assert.Contains("CONFIRM 分拣全部完成,确认全部发货？ -> yes\nCALL wms.stockout.Sales.consign [\"[21,22]\",\"\"]\nALERT 发货成功", output);
        Assert.Contains("span#txt_tradeerror (color:blue) \"分拣全部完成\"", output);
    }

    // ending early: nothing is done before a wave is scanned; a wave ended with fewer goods sorted than
    // picked asks with the counts, and sends its unfinished orders only when confirmed.
    [Fact]
    public void EndingAWaveEarlyAsksWithTheCountsAndSendsItsUnfinishedOrders()
    {
        var output = Run("", 0, "", "open StockSalesSortWindow", "click widget[lp_key=stockout_sales_sort_msgbox]", "click #btn_confirm_sort", "click #btn_print",
            "set #edt_picklist_no BC7", "click #btn_confirm", "set #edt_picklist_no B501", "click #btn_confirm",
            "answer no", "click #btn_confirm_sort", "click #btn_confirm_sort", "quit");
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请扫描分拣波次"));
        Assert.Contains("CONFIRM 未完成分货单据数量：2\n已拣货品数量：3\n已分货品数量：1\n请确认是否结束分货？ -> no\n>", output);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "CALL wms.stockout.Sales.confirmSort"));
        Assert.Contains("-> yes\nCALL wms.stockout.Sales.confirmSort [7,\"[]\",\"[21,22]\"]", output);
    }

    // blocked and resumed: a blocked order's basket gets no goods, goods of no order are refused, saved
    // progress is counted in, and the wave completes with the unblocked order alone.
    [Fact]
    public void ABlockedOrderGetsNoGoodsAndSavedProgressIsCountedIn()
    {
        var output = Run("{`stockout_id`: 21, `spec_id`: 501, `num`: 1, `total_num`: 2, `sort_sequence`: 0}", 3,
            ", 'goods.Barcode.scan [`B999`]': [{'target_id': 999, 'type': 1, 'sn_type': 0}]", Script("dump #panel", "set #edt_picklist_no B999\nclick #btn_confirm", ScanGoods));
        Assert.Contains("\"总货品:1/2\"", output);
        Assert.Contains("ALERT 分拣波次中无此货品或属于拦截订单货品", output);
        Assert.Contains("div[data-stockout_id=22][status=3]", output);
        Assert.Contains("CONFIRM 未完成分货单据数量：0\n已拣货品数量：3\n已分货品数量：2\n请确认是否结束分货？ -> yes\nCALL wms.stockout.Sales.confirmSort [7,\"[21]\",\"[]\"]", output);
    }

    // basket mode: one scan puts all of the goods that the basket's order needs into it.
    [Fact]
    public void InBasketModeOneScanFillsTheBasket()
    {
        var output = Run("", 0, "", "open StockSalesSortWindow", "set #sort_type 1", "set #edt_picklist_no BC7", "click #btn_confirm",
            "set #edt_picklist_no B501", "click #btn_confirm", "dump #panel", "quit");
        Assert.Contains("\"总货品:2/2\"\n      span (display:block;font-size:14px;font-family:SimHei) \"2/2\"", output);
        Assert.Contains("\"总货品:0/1\"", output);
    }

    // dynamic mode: prints one by one; a scan opens a basket for the order nearest to completion, and a
    // basket emptied by a finished order is given to the next one, each saved as it finishes.
    [Fact]
    public void InDynamicModeABasketGoesToTheNearestOrderAndIsReused()
    {
        var output = Run("", 0, "", "open StockSalesSortWindow", "click #dynamic_sort", "dump #print_type", "set #edt_picklist_no BC7", "click #btn_confirm",
            "set #edt_picklist_no B501", "click #btn_confirm", "set #edt_picklist_no B501", "click #btn_confirm", "set #edt_picklist_no B501", "click #btn_confirm",
            "dump #panel > div:nth-child(1)", "quit");
        Assert.Contains("#print_type[lp_key=stockout_sales_sort_print_type] = 1", output);
        Assert.Contains("{\\\"pick_id\\\":7,\\\"stockout_id\\\":22,\\\"spec_id\\\":501,\\\"num\\\":1.0,\\\"sort_sequence\\\":1,\\\"sort_mode\\\":true}]\"]\nCALL wms.stockout.Sales.batchQuery [\"[22]\"]", output);
        Assert.Contains("{\\\"pick_id\\\":7,\\\"stockout_id\\\":21,\\\"spec_id\\\":501,\\\"num\\\":2.0,\\\"sort_sequence\\\":1,\\\"sort_mode\\\":true}", output);
        Assert.Contains("CALL wms.stockout.Sales.confirmSort [7,\"[22,21]\",\"[]\"]", output);
        Assert.Contains("div[data-stockout_id=21][min=3][status=2]", output);
    }

    // print settings: a saved configuration is applied to the carriers' rows, and what is saved is
    // shown again the next time.
    [Fact]
    public void PrintSettingsApplyASavedConfigurationAndKeepIt()
    {
        var data = "{'calls': {'setting.Logistics.salesList': [{'logistics_id': 5, 'logistics_name': '顺丰'}], 'setting.PrintTemplate.getByType': [{'rec_id': 3, 'title': '发货单A'}, {'rec_id': 4, 'title': '发货单B'}],"
            + " 'setting.PrintTemplate.getByLogistics': [{'rec_id': 8, 'title': '顺丰模板', 'logistics_ids': '5'}, {'rec_id': 9, 'title': '中通模板', 'logistics_ids': '6'}],"
            + " 'setting.PrintTemplate.getPrintSettingTemplates': [{'rec_id': 1, 'options': '{`logistics_list`: {`5`: {`print_type`: 0, `template`: 8, `printers`: `P2`}}, `sendbill_template`: 4}'}]}, 'printers': ['P1', 'P2']}";
        var output = HostRunner.Run(HostRunner.Json(data), "open StockSalesSortWindow", "click #btn_printer_setting", "click #choose_template", "check #templates > tr[rec_id=1]",
            "click #confirm", "click #btn_save", "click #btn_printer_setting", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.PrintTemplate.getPrintSettingTemplates [\"sales_sort\"]", output);
        Assert.Contains("ALERT 应用成功", output);
        Assert.Contains("CLOSE StockoutSalesPostPrintSettingWindow 1", output);
        Assert.Contains("option[value=4][data-rec_id=4][data-title=发货单B] {checked}", output);
        Assert.Contains("td.logistics \"顺丰\"", output);
        Assert.Contains("option[value=8] {checked} \"顺丰模板\"\n        widget[type=printer].printers = P2", output);
    }

    // reused numbers: a wave whose numbers are in use lists them first, and an order picked from the list
    // is scanned; progress saved in dynamic mode is refused in fixed mode.
    [Fact]
    public void AWaveWithNumbersInUseIsListedAndDynamicProgressRefused()
    {
        var output = Run("{`stockout_id`: 21, `spec_id`: 501, `num`: 1, `total_num`: 2, `sort_sequence`: 1}", 0,
            ", 'setting.SysSetting.get [`stockout_reuse_logistics_no`]': {'value': '1'}, 'wms.stockout.Sales.checkPrintStockoutList [`BC8`]': [{'order_no': 'BC7', 'error': '物流单号已被使用', 'name': '已打印'}]",
            "open StockSalesSortWindow", "click widget[lp_key=stockout_sales_sort_msgbox]", "set #edt_picklist_no BC8", "click #btn_confirm",
            "dblclick #error_list > tr[rec_id]", "dump #panel", "quit");
        Assert.Contains("CALL wms.stockout.Sales.checkPrintStockoutList [\"BC8\"]\nOPEN ErrorListWindow\n", output);
        Assert.Contains("CALL wms.stockout.Sales.checkPrintStockoutList [\"BC7\"]\nCALL wms.stockout.Sales.startSortAndFetch [\"BC7\"]\nALERT 请在动态分拣模式下继续", output);
        Assert.DoesNotContain("startSortAndFetch [\"BC8\"]", output);
        Assert.Contains("  div#panel\n>", output);
    }

    // a wave that fails to load after another: closing saves no empty progress over the earlier wave's.
    [Fact]
    public void ClosingAfterAFailedWaveLoadKeepsTheEarlierWavesProgress()
    {
        var output = Run("", 0, ", 'wms.stockout.Sales.startSortAndFetch [`BC8`]': {'error': '波次不存在', 'code': 1}",
            "open StockSalesSortWindow", "click #dynamic_sort", "set #edt_picklist_no BC7", "click #btn_confirm",
            "set #scan_type 0", "set #edt_picklist_no BC8", "click #btn_confirm", "close", "quit");
        Assert.Contains("CALL wms.stockout.Sales.startSortAndFetch [\"BC8\"]\n> close\nCLOSE StockSalesSortWindow", output);
    }
}
