/*
 * Drives the find-order-by-order window through HostRunner with canned service replies, then
 * checks the printed trace of calls, alerts and dumps. Run wraps a fragment of canned calls into a
 * calls object and fails any script whose output has an error line. The tests build that fragment
 * by joining PutBack and Order. PutBack ends in a comma so it can stand in front of the other
 * fragments, and later fragments join Order with a leading comma.
 */
using Xunit;

// Sales stock-out find-order-by-order (以单找单): a scanned order or waybill loads its goods for
// the chosen warehouse and carrier, goods scans count up to the ordered quantity, and a full order goes to print.
public class SsCFindOrderTests
{
    /// <summary>
    /// Canned reply that turns the put-back setting on. Leaving it out makes every scan refused
    /// before any order lookup.
    /// </summary>
    const string PutBack = "'setting.SysSetting.get [`stockout_pick_revert_move_special_inspect_sales_unconsign`]': {'value': '1'}, ";
    /// <summary>
    /// One order with one goods line: 2 ordered, 0 checked, and barcode 690 counting 1 per scan.
    /// Two scans of 690 therefore take check_num from 0 to 1 to 2 and fill the line.
    /// </summary>
    const string Order = "'setting.Warehouse.mine': [{'warehouse_id': 3, 'name': '主仓'}], "
        + "'wms.stockout.SalesPick.getTradeAndDetailByFindOrder': {'json_value': '{`stockout_id`: 21, `logistics_id`: 5, `all_same`: 0, `pick_no`: `PK01`, `stockout_no`: `CK21`, "
        + "`details`: [{`rec_id`: 1, `spec_id`: 7, `suite_id`: 0, `is_not_need_examine`: 0, `spec_no`: `A1`, `barcode`: `690`, `num`: 2, `check_num`: 0}], "
        + "`barcode_specId_uncheck_num`: [{`spec_id`: 7, `barcode`: `690`, `uncheck_num`: 2}], `spec_target_num`: [{`barcode`: `690`, `target_id`: 7, `target_num`: 1}]}'}";

    static string Run(string calls, params string[] script)
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + calls + "}}"), script);
        // The leading newline matches ERROR only where it starts a line, so the word inside other
        // text does not fail the test.
        Assert.DoesNotContain("\nERROR", output);
        return output;
    }

    [Fact]
    public void ScannedOrderLoadsItsGoodsAndScansFillThemToPrint()
    {
        // The close after the second scan dismisses the print settings dialog that the full order
        // opens, so the last dump still reads the goods list.
        var output = Run(PutBack + Order + ", 'setting.Logistics.getLogistics': {'json_value': '{`logistics_name`: `顺丰`}'}", "open StockSalesOrderFindOrderWindow", "set #warehouse_list 3",
            "set #edt_scan_no LG001", "click #btn_input_scan_no", "dump #pick_list", "dump #sales_trade_base_info",
            "set #edt_scan_no 690", "click #btn_input_scan_no", "dump #goods_list",
            "set #edt_scan_no 690", "click #btn_input_scan_no", "close", "dump #goods_list", "quit");
        // The warehouse chosen as 3 is sent first, ahead of the scanned number.
        Assert.Contains("CALL wms.stockout.SalesPick.getTradeAndDetailByFindOrder [3,0,\"LG001\"]", output);
        Assert.Contains("td[field=order_no] \"PK01\"", output);
        Assert.Contains("span[field=stockout_no] \"CK21\"", output);
        Assert.Contains("[status=examining]", output);
        Assert.Contains("edit[field=check_num] {disabled} \"1\"", output);
        // Once check_num reaches the ordered 2, the line passes and is locked.
        Assert.Contains("[status=pass][pass=1][is_checked] {disabled}", output);
        Assert.Contains("edit[field=check_num] {disabled} \"2\"", output);
        Assert.Contains("CALL setting.SysSetting.get [\"stock_print_allow_multi_copies\"]\nOPEN StockSalesPrintSettingWindow modal", output);
    }

    // refusals: scanning needs the put-back setting; an empty scan is refused before anything is sent.
    [Fact]
    public void ScansAreRefusedWithoutThePutBackSettingOrInput()
    {
        // No PutBack fragment here, so the scan must stop at the setting alert.
        var output = Run(Order, "open StockSalesOrderFindOrderWindow", "set #edt_scan_no LG001", "click #btn_input_scan_no", "quit");
        Assert.Contains("ALERT 请开启【拣货后驳回库存移位至发货暂存待放回】配置", output);
        output = Run(PutBack + Order, "open StockSalesOrderFindOrderWindow", "click #btn_input_scan_no", "quit");
        Assert.Contains("ALERT 输入不能为空", output);
        Assert.DoesNotContain("getTradeAndDetailByFindOrder", output);
    }

    // a history entry loaded by double click is the order that skip-examine print consigns.
    [Fact]
    public void SkipExaminePrintConsignsTheHistoryOrderShown()
    {
        // Built by hand rather than through Run because it also needs a local config entry that
        // enables consign after print. It also needs a history reply for stockout 22, distinct
        // from the scanned order's 21.
        var output = HostRunner.Run(HostRunner.Json("{'local': {'config': [{'key': 'stock_sales_single_auto_after_print_consign', 'value': '1'}]}, 'calls': {" + PutBack + Order
            + ", 'setting.Logistics.getLogistics': {'json_value': '{`logistics_name`: `顺丰`}'}, 'wms.stockout.SalesPick.getTradeAndDetailByFindOrderHis': {'json_value': '{`stockout_id`: 22, `logistics_id`: 5, `details`: []}'}}}"),
            "open StockSalesOrderFindOrderWindow", "set #warehouse_list 3", "set #edt_scan_no LG001", "click #btn_input_scan_no",
            "dblclick #pick_list > tr:nth-child(2)", "click #btn_now_print", "close", "quit");
        // Consigning 22 rather than 21 shows that the double-clicked history entry replaced the
        // scanned order.
        Assert.Contains("CALL wms.stockout.Sales.consign [\"[22]\",\"\"]", output);
        Assert.DoesNotContain("\nERROR", output);
    }
}
