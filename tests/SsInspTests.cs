using Xunit;

// Sales stock-out inspection (出库验货, StockSalesInspectionWindow): a scanned waybill loads its order's goods, goods
// scans count them up and a full order is sent as examined (in identical-goods mode with the scale's weight); the
// refusals (empty input, goods before an order, an order already examined) and the pick errors (a barcode the order
// does not hold, an over-scan) it rests on.
public class SsInspTests
{
    const string Server = "'setting.EmployeeRights.hasRight': {'json_value': 'true'}, 'setting.SysSetting.getBatch': {'json_value': '{}'}, "
        + "'wms.stockout.Base.scan': {'json_value': 'null'}, "
        + "'wms.stockout.Base.scanGoods [21,`691`]': [{'is_suite': 0, 'target_id': 8, 'sn_type': 0, 'sn_id': 0, 'sn_no': '', 'target_num': 1, 'defect': 0}], ";

    static string Trade(int consignStatus)
    {
        return "'wms.stockout.Sales.getTradeAndDetailForExamine': {'json_value': '{`stockout_id`: 21, `stockout_id_list`: [21], `stockout_no`: `CK21`, "
            + "`status`: 55, `consign_status`: " + consignStatus + ", `warehouse_id`: 3, `logistics_id`: 5, `logistics_no`: `LG1`, `shop_id`: 2, "
            + "`order_contains_sn`: false, `basket_index`: 1, `basket_num`: 2, `is_split`: false, `picker_id`: 0, `packager_id`: 0, `package_id`: 0, `trade_id`: 9, "
            + "`details`: [{`rec_id`: 1, `spec_id`: 7, `suite_id`: 0, `is_not_need_examine`: 0, `sn_type`: 0, `spec_no`: `A1`, `barcode`: `690`, `num`: 2, `check_num`: 0, `goods_label`: 0, `sn_list`: [], `barcode_list`: []}, "
            + "{`rec_id`: 2, `spec_id`: 8, `suite_id`: 0, `is_not_need_examine`: 0, `sn_type`: 0, `spec_no`: `B1`, `barcode`: `691`, `num`: 1, `check_num`: 0, `goods_label`: 0, `sn_list`: [], `barcode_list`: []}], "
            + "`barcode_specId_uncheck_num`: [{`spec_id`: 7, `barcode`: `690`, `uncheck_num`: 2}, {`spec_id`: 8, `barcode`: `691`, `uncheck_num`: 1}], "
            + "`spec_target_num`: [{`barcode`: `690`, `target_id`: 7, `target_num`: 1}, {`barcode`: `691`, `target_id`: 8, `target_num`: 1}]}'}";
    }

    static string Run(string data, params string[] script)
    {
        var output = HostRunner.Run(HostRunner.Json(data), script);
        Assert.DoesNotContain("\nERROR", output);
        return output;
    }

    static string[] Scans(params string[] codes)
    {
        var script = new System.Collections.Generic.List<string> { "open StockSalesInspectionWindow" };
        foreach (var c in codes) { script.Add(c.StartsWith("step ") ? "set #control_list " + c.Substring(5) : "set #edt_scan_no " + c); if (!c.StartsWith("step ")) script.Add("click #btn_input_scan_no"); }
        script.AddRange(new[] { "dump #error_tip", "dump #txt_tradecount", "dump #weigh", "quit" });
        return script.ToArray();
    }

    [Fact]
    public void AScannedWaybillsGoodsScannedInFullAreSentAsExamined()
    {
        var output = Run("{'calls': {" + Server + Trade(0) + "}}", Scans("LG1", "690", "690", "691"));
        Assert.Contains("CALL wms.stockout.Sales.getTradeAndDetailForExamine [\"LG1\",0,0,0]", output);
        Assert.Contains("CALL wms.stockout.Sales.batchExamine [\"[21]\",\"[{\\\"spec_id\\\":7,\\\"num\\\":2,\\\"scan_type\\\":1,\\\"defect\\\":false,\\\"barcode_list\\\":[\\\"690\\\",\\\"690\\\"],\\\"stockout_id\\\":21},"
            + "{\\\"spec_id\\\":8,\\\"num\\\":1,\\\"scan_type\\\":1,\\\"defect\\\":false,\\\"barcode_list\\\":[\\\"691\\\"],\\\"stockout_id\\\":21}]\",0,0,null,-1,0,\"-1\",0]", output);
        Assert.Contains("div#error_tip (color:blue) \"验货完成\"", output);
        Assert.Contains("span#txt_tradecount \"1\"", output);
    }

    // Several orders of the same goods (stockout_id_list of two) can't be put on hold; the barcodes scanned before are still sent.
    [Fact]
    public void AHoldRefusedForSeveralOrdersKeepsTheScannedBarcodes()
    {
        var output = Run("{'calls': {" + Server + Trade(0).Replace("`stockout_id_list`: [21]", "`stockout_id_list`: [21, 22]") + "}}",
            "open StockSalesInspectionWindow", "set #edt_scan_no LG1", "click #btn_input_scan_no", "set #edt_scan_no 690", "click #btn_input_scan_no", "click #btn_hang",
            "set #edt_scan_no 690", "click #btn_input_scan_no", "set #edt_scan_no 691", "click #btn_input_scan_no", "quit");
        Assert.Contains("ALERT 爆款验货状态下，无法挂起", output);
        Assert.Contains("\\\"barcode_list\\\":[\\\"690\\\",\\\"690\\\"],\\\"stockout_id\\\":21}", output);
        Assert.DoesNotContain("examineHang", output);
    }

    // Identical-goods mode links the scale on load; its reading is the weight sent with the examined order.
    [Fact]
    public void IdenticalGoodsModeSendsTheScalesWeight()
    {
        var output = Run("{'local': {'config': [{'key': 'stockout_inspection_idential', 'value': '1'}]}, 'returns': {'ElectronicScale.Weight': 1250}, 'calls': {" + Server + Trade(0) + "}}",
            Scans("step 2", "LG1", "690", "690", "691"));
        Assert.Contains("CALL wms.stockout.Sales.getTradeAndDetailForExamine [\"LG1\",0,1,0]", output);
        Assert.Contains("input[type=text][field=weight] = 1.25 {readonly}", output);
        Assert.Contains(",0,0,null,-1,1,\"1.25\",0]", output);
    }

    // Wave mode: the scanned wave lists its orders, a goods scan finds the order to examine in it, and the examined
    // order is marked while the wave stays open at the goods step.
    [Fact]
    public void InWaveModeAGoodsScanFindsTheOrderAndMarksItExamined()
    {
        var order = Trade(0).Replace("getTradeAndDetailForExamine", "findTradeAndDetaiInPickOrderByGoods")
            .Replace("`trade_id`: 9,", "`trade_id`: 9, `logistics_print_status`: 1, `color_stockout_order`: [{`stockout_id`: 21, `color`: ``}, {`stockout_id`: 22, `color`: ``}],");
        var output = Run("{'local': {'config': [{'key': 'stockout_examine_by_picklist', 'value': '1'}]}, 'calls': {" + Server + order
            + ", 'wms.stockout.Sales.getStockoutListByPickOrderOrCart': [{'pick_order_id': 4, 'stockout_id': 21, 'stockout_no': 'CK21', 'picklist_seq': 1, 'color': ''}, "
            + "{'pick_order_id': 4, 'stockout_id': 22, 'stockout_no': 'CK22', 'picklist_seq': 2, 'color': ''}]}}",
            "open StockSalesInspectionWindow", "set #edt_scan_no PK1", "click #btn_input_scan_no", "set #edt_scan_no 690", "click #btn_input_scan_no",
            "set #edt_scan_no 690", "click #btn_input_scan_no", "set #edt_scan_no 691", "click #btn_input_scan_no", "dump #stockout_list", "dump #control_list", "quit");
        Assert.Contains("CALL wms.stockout.Sales.findTradeAndDetaiInPickOrderByGoods [4,\"690\",0,\"[]\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.batchExamine [\"[21]\"", output);
        Assert.Contains("tr[stockout_id=21][stockout_no=CK21][picklist_seq=1][has_examined=true] (background-color:green)", output);
        Assert.Contains("tr[stockout_id=22][stockout_no=CK22][picklist_seq=2][has_examined=false]", output);
        Assert.Contains("select#control_list = 3", output);
    }

    // refusals: an empty scan and goods before an order send nothing; an order already examined is not loaded for scanning.
    [Fact]
    public void EmptyScansGoodsBeforeAnOrderAndExaminedOrdersAreRefused()
    {
        var output = Run("{'calls': {" + Server + Trade(1) + "}}", Scans("", "step 3", "690", "LG1"));
        Assert.Contains("ALERT 输入不能为空", output);
        Assert.Contains("ALERT 请先扫描订单", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Sales.getTradeAndDetailForExamine"));
        Assert.DoesNotContain("wms.stockout.Base.scan", output);
        Assert.Contains("ALERT 出库单已验货", output);
    }

    // an order whose inspection is already completed (status 110) is refused and not loaded, so goods scans find no order.
    [Fact]
    public void ACompletedOrderIsNotLoadedForScanning()
    {
        var output = Run("{'calls': {" + Server + Trade(0).Replace("`status`: 55", "`status`: 110") + "}}", Scans("LG1", "step 3", "690"));
        Assert.Contains("ALERT 单据已完成", output);
        Assert.Contains("ALERT 请先扫描订单", output);
    }

    // pick errors: a barcode the order lacks and an over-scan each register one pick error (each goods row once, with
    // its scanned count); a second over-scan of the same row registers nothing more.
    [Fact]
    public void UnknownBarcodesAndOverScansRegisterPickErrorsOnce()
    {
        var output = Run("{'calls': {" + Server + Trade(0) + "}}", Scans("LG1", "999", "691", "691", "691"));
        Assert.Contains("CONFIRM 999 不存在, 确定该订单拣货出错吗？ -> yes", output);
        Assert.Contains("CALL wms.stockout.Sales.registerPickError [\"[21]\",\"[{\\\"spec_id\\\":7,\\\"defect\\\":0,\\\"num\\\":0},{\\\"spec_id\\\":8,\\\"defect\\\":0,\\\"num\\\":0}]\"]", output);
        Assert.Contains("ALERT 商家编码：B1 条码：691校验量超过货品实际数量!", output);
        Assert.Contains("CALL wms.stockout.Sales.registerPickError [\"[21]\",\"[{\\\"spec_id\\\":7,\\\"defect\\\":0,\\\"num\\\":0},{\\\"spec_id\\\":8,\\\"defect\\\":0,\\\"num\\\":2}]\"]", output);
        Assert.Contains("ALERT 商家编码：B1 条码：691校验量超过货品实际数量,已经登记过拣货出错 !", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.stockout.Sales.registerPickError"));
        Assert.DoesNotContain("batchExamine", output);
    }

    // An order loaded with a scanned barcode (check_num 1) whose count is first edited by hand to 0 drops that barcode,
    // so the two scans after it are the ones sent.
    [Fact]
    public void AFirstHandEditOfALoadedRowsCountTrimsItsLoadedBarcodes()
    {
        var trade = Trade(0).Replace("`num`: 2, `check_num`: 0, `goods_label`: 0, `sn_list`: [], `barcode_list`: []", "`num`: 2, `check_num`: 1, `goods_label`: 0, `sn_list`: [], `barcode_list`: [`690`]");
        var output = Run("{'calls': {" + Server + trade + "}}", "open StockSalesInspectionWindow", "set #edt_scan_no LG1", "click #btn_input_scan_no",
            "check #goods_list>tr[data-spec_id=7]", "click #mnu_goods_modify", "set #goods_list>tr>td>edit[field=check_num] 0", "set #edt_scan_no 690", "click #btn_input_scan_no",
            "set #edt_scan_no 690", "click #btn_input_scan_no", "set #edt_scan_no 691", "click #btn_input_scan_no", "quit");
        Assert.Contains("{\\\"spec_id\\\":7,\\\"num\\\":2,\\\"scan_type\\\":2,\\\"defect\\\":false,\\\"barcode_list\\\":[\\\"690\\\",\\\"690\\\"],", output);
    }
}
