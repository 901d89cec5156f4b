/*
 * Exercises the single-goods examine window against a shared table of canned replies. Scanning a
 * wave number loads the pick order, and later scans are goods barcodes examined within that wave.
 * RunWith puts the same warehouse choice and wave scan before every script, so tests only add the
 * steps that follow. Tests that need other replies edit Data with string replacements before
 * calling it. The cases cover item scans and wave completion, the unexamined and examined detail
 * windows, refusals, hot-item allowances and queued barcodes.
 */
using Xunit;

// Single examine (一单一货验货): a wave is scanned, then each item scan examines one order of it and the
// wave finishes when all are examined; the unexamined-goods detail examines chosen orders and hands the
// counts back.
public class SsExamineSingleTests
{
    /// <summary>
    /// Keys are service names, optionally followed by argument values. The key with [9,`B99`] gives
    /// barcode B99 an empty scan result, which is what makes it unknown goods in the refusal test.
    /// The wave reply has total_num 2 and examined_num 1, so one order remains unexamined.
    /// </summary>
    const string Data = @"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasRight': {'json_value': 'true'},
        'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.stockout.Sales.queryPrintRecord': [{'order_no': 'FJ0', 'car_no': 'C0', 'status': 40}],
        'wms.stockout.Sales.fetchSingleGoodsPickOrderForExamine': {'json_value': '{`logistics_id`:0,`total_num`:2,`pick_id`:9,`examined_num`:1,`picked_num`:2,`is_bk_tied_sell`:false,`pick_no`:`FJ1`,`car_no`:null}'},
        'wms.stockout.Base.scanGoodsInPickOrder': [{'is_suite': 0, 'target_id': 77, 'sn_type': 0, 'sn_id': 0, 'sn_no': '', 'target_num': 1, 'defect': 0}],
        'wms.stockout.Base.scanGoodsInPickOrder [9,`B99`]': [],
        'wms.stockout.Sales.examineSingleGoodsInPickOrder': {'json_value': '{`stockout_ids`:[41],`error_list`:[],`detail_info`:{`spec_no`:`A77`,`img_url`:`http://img/77.png`,`spec_name`:`红`,`goods_name`:`T恤`}}'},
        'wms.stockout.Sales.examineSingleGoodsOrderInfoWithPic': [{'rec_id': 41, 'trade_id': 5, 'trade_no': 'T41', 'logistics_no': 'SF41', 'logistics_id': 3}],
        'wms.stockout.Sales.getSingleExamineGoodsDetail': [{'rec_id': 77, 'spec_no': 'A77', 'order_count': 1}],
        'wms.stockout.Sales.getSingleGoodsExamineDetail': [{'rec_id': 42, 'trade_no': 'T42', 'logistics_id': 3}],
        'wms.stockout.Sales.completeSingleGoodsExamine': {'json_value': '`FJ1`'}, 'wms.stockout.Sales.existsUnprintOrder': {'json_value': 'false'}}}";

    static string Run(params string[] script) { return RunWith(Data, script); }

    static string RunWith(string data, params string[] script)
    {
        // The warehouse must be chosen before the wave number is scanned, because the fetch call
        // is expected to carry warehouse 2.
        var wave = new[] { "open StockSalesSingleExamineWindow", "set #warehouse_list 2", "set #edt_scan_no FJ1", "click #btn_input_scan_no" };
        return HostRunner.Run(HostRunner.Json(data), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(wave, script)));
    }

    [Fact]
    public void AnItemScanExaminesAnOrderOfTheWaveAndTheLastOneFinishesIt()
    {
        // With one order left unexamined, the single item scan examines it and the wave is
        // completed in the same run. The pick list then shows FJ1 on a green row, followed later
        // by the FJ0 record.
        var output = Run("dump #num_panel", "set #edt_scan_no B77", "click #btn_input_scan_no", "dump #trade_list", "dump ul", "dump #pick_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.fetchSingleGoodsPickOrderForExamine [2,\"FJ1\",0]", output);
        Assert.Contains("span[field=not_examine] \"1\"", output);
        Assert.Contains("CALL wms.stockout.Sales.examineSingleGoodsInPickOrder [9,\"{\\\"spec_id\\\":77,\\\"barcode\\\":\\\"B77\\\"}\",0,1,0,-1,null,0]", output);
        Assert.Contains("CALL wms.stockout.Sales.examineSingleGoodsOrderInfoWithPic [\"[41]\",9]", output);
        Assert.Contains("td[field=trade_no] \"T41\"", output);
        Assert.Contains("span[field=goods_name] \"T恤\"", output);
        Assert.Contains("CALL wms.stockout.Sales.completeSingleGoodsExamine [9]", output);
        Assert.Matches("tr \\(background:green\\)\n *td\\[field=order_no\\] \"FJ1\"[\\s\\S]*\"FJ0\"", output);
    }

    [Fact]
    public void TheUnexaminedGoodsDetailExaminesChosenOrdersAndTheWaveThenFinishes()
    {
        // The first examine click comes before any order is checked and must be refused. Checking
        // and clicking goods row 77 loads its orders, and order row 42 is then examined.
        var output = Run("click .div_data[value=3]", "click #btn_examine", "check #goods_list > tr[rec_id=77]", "click #goods_list > tr[rec_id=77]",
            "check #trade_list > tr[rec_id=42]", "click #btn_examine", "dump #goods_list", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN StockSalesSingleExamineGoodsDetailWindow modal", output);
        Assert.Contains("CALL wms.stockout.Sales.getSingleExamineGoodsDetail [9,0,1]", output);
        Assert.Contains("ALERT 请选择要验货的单据", output);
        Assert.Contains("CALL wms.stockout.Sales.getSingleGoodsExamineDetail [9,3,77]", output);
        Assert.Contains("CALL wms.stockout.Sales.manExamineSingleGoodsPickOrder [9,\"[42]\",0,-1]", output);
        // After the detail window examines the order, goods row 77's order_count is expected to
        // drop from 1 to 0.
        Assert.Contains("td[field=order_count] \"0\"", output);
        Assert.Contains("CALL wms.stockout.Sales.completeSingleGoodsExamine [9]", output);
    }

    [Fact]
    public void ScansOutOfOrderOrOfUnknownGoodsExamineNothingAndAnEarlyFinishIsAsked()
    {
        // This run skips the RunWith prefix. It first scans nothing, then scans goods with
        // scan_type 1 before any wave, and only then loads the wave. Each refusal therefore
        // appears in txt_error in turn.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesSingleExamineWindow", "click #btn_input_scan_no", "dump #txt_error",
            "set #scan_type 1", "set #edt_scan_no B77", "click #btn_input_scan_no", "dump #txt_error", "set #scan_type 0", "set #warehouse_list 2",
            "set #edt_scan_no FJ1", "click #btn_input_scan_no", "set #edt_scan_no B99", "click #btn_input_scan_no", "dump #txt_error",
            "answer no", "click #btn_finish_batch", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("\"请扫码后继续\"", output);
        Assert.Contains("\"请先扫描分拣波次/拣货车\"", output);
        Assert.Contains("\"无效货品，请检查货品条码\"", output);
        Assert.DoesNotContain("examineSingleGoodsInPickOrder", output);
        // The confirmation takes its counts from the wave reply: picked 2 and examined 1.
        // Answering no must leave the wave unfinished.
        Assert.Contains("CONFIRM 未完成验货单据数量：1\n已拣货品数量：2\n已验货品数量：1\n请确认是否结束验货？ -> no", output);
        Assert.DoesNotContain("completeSingleGoodsExamine", output);
    }

    [Fact]
    public void AHotItemWaveScansItsHotItemsFirstAndEachExamineUsesUpItsAllowance()
    {
        // Turns the wave into a hot-item wave with one hot item of num 1. It also adds the config
        // flag and a scan reply that resolves barcode BK to spec 66.
        var data = Data.Replace("`is_bk_tied_sell`:false", "`is_bk_tied_sell`:true,`bk_tied_sell_id`:3,`bk_tied_sell_goods_list`:[{`spec_id`:66,`spec_no`:`BK66`,`goods_name`:``,`goods_no`:``,`num`:1}]")
            .Replace("'calls': {", "'local': {'config': [{'key': 'stockout_single_examine_baokuan_tied_sell_scan_baokuan', 'value': '1'}]}, 'calls': {"
            + "'wms.stockout.Base.scan': {'json_value': '{`multiple`:false,`is_suite`:false,`target_id`:66,`target_num`:1,`sn_type`:0,`sn_id`:0,`sn_no`:``,`defect`:0,`extracted_barcode`:`BK`}'},");
        // Until the hot item is scanned, the window asks for it. After the BK scan, scan_type is
        // expected on option 1. Examining B77 then passes the hot-item id 3 and brings the
        // allowance from 1 to 0.
        var output = RunWith(data, "dump #bk_allowance_num", "dump #txt_error", "set #edt_scan_no BK", "click #btn_input_scan_no",
            "dump #bk_goods_list", "dump #scan_type", "set #edt_scan_no B77", "click #btn_input_scan_no", "dump #bk_allowance_num", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#bk_allowance_num[readonly] = 1", output);
        Assert.Contains("\"请扫描爆款\"", output);
        Assert.Contains("CALL wms.stockout.Base.scan [2,\"BK\",0]", output);
        Assert.Matches("td\\[field=num\\] \"1\"\n *td\\[field=scan_num\\] \"1\"", output);
        Assert.Contains("option[value=1] {checked}", output);
        Assert.Contains("CALL wms.stockout.Sales.examineSingleGoodsInPickOrder [9,\"{\\\"spec_id\\\":77,\\\"barcode\\\":\\\"B77\\\"}\",0,1,0,-1,null,3]", output);
        Assert.Contains("#bk_allowance_num[readonly=true] = 0", output);
    }

    [Fact]
    public void TheExaminedDetailRevertsChosenOrdersAndForcesThoseThatFailed()
    {
        // Adds the reason list, the setting check, and a revert reply whose error for order 42
        // opens the error list.
        var data = Data.Replace("'calls': {", "'calls': {'setting.OperationReason.queryByClass': [{'id': 6, 'title': '缺货'}], 'setting.SysSetting.isSet': {'json_value': 'false'},"
            + "'wms.stockout.Sales.revertToCheck': {'json_value': '[{`order_id`:42,`order_no`:`CK42`,`error`:`已发货`}]'},");
        // Reverting with nothing checked is refused first. The second revert sends reason 6 with
        // null. Forcing the failed row resends the same order with "1" in place of null.
        var output = RunWith(data, "click .div_data[value=4]", "click #btn_revert", "check #trade_list > tr[rec_id=42]", "click #btn_revert", "set #sel_item 6",
            "click #btn_save", "check #error_list > tr[rec_id=42]", "click #btn_force_revert", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getSingleGoodsExamineDetail [9,4,0]", output);
        Assert.Contains("ALERT 请选择要驳回的单据", output);
        Assert.Contains("CALL wms.stockout.Sales.revertToCheck [\"[42]\",6,null,30,0]", output);
        Assert.Contains("OPEN ErrorListWindow", output);
        Assert.Contains("CALL wms.stockout.Sales.revertToCheck [\"[42]\",6,\"1\",30,0]", output);
    }

    [Fact]
    public void QueuedBarcodesStayWithinTheUnexaminedOrdersAndTheBatchBarcodeExaminesThem()
    {
        // Turns the open-single-examine setting on and sets COMMIT as the batch barcode, so goods
        // scans are queued rather than examined one by one.
        var data = Data.Replace("'setting.SysSetting.getBatch': {'json_value': '{}'}", "'setting.SysSetting.get [`stockout_open_single_examine`]': {'value': '1'},"
            + "'setting.SysSetting.getBatch': {'json_value': '{`stockout_single_batch_barcode`:`COMMIT`}'}");
        // Only one order is unexamined, so the second barcode, B78, exceeds it and is kept out of
        // the queue. The COMMIT scan then examines B77 and empties the list down to its header
        // row.
        var output = RunWith(data, "set #edt_scan_no B77", "click #btn_input_scan_no", "set #edt_scan_no B78", "click #btn_input_scan_no",
            "dump #txt_error", "dump #barcode_list", "set #edt_scan_no COMMIT", "click #btn_input_scan_no", "dump #barcode_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("\"条码数量超过未验货数量！\"", output);
        Assert.Contains("td[field=barcode_no] \"B77\"", output);
        Assert.DoesNotContain("td[field=barcode_no] \"B78\"", output);
        // Exactly one examine call for B77, so the queued barcode is examined once, at COMMIT, and
        // not also when it was queued.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Sales.examineSingleGoodsInPickOrder [9,\"{\\\"spec_id\\\":77,\\\"barcode\\\":\\\"B77\\\"}\""));
        Assert.DoesNotContain("barcode\\\":\\\"B78", output);
        Assert.Contains("table#barcode_list[fixedrows=1]\n    tr.header\n      th[field=barcode_no] \"待验条码\"\n> quit", output);
    }
}
