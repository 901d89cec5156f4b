/*
 * Drives the weighing, add-logistics and pre-packing windows through scripts against canned
 * replies, and asserts on the calls, alerts and dumped fields. The Weigh, Order and Strategy reply
 * sets are shared by the tests of each window. Individual tests add setting replies or endpoint
 * results to reach a refusal or an alternate path. Each test runs one or two scripts and checks
 * both the refusals and the calls that follow valid input.
 */
using Xunit;

// Sales stock-out (ss-weigh): weighing and shipping (称重发货, 明细称重), logistics (追加物流单 and the
// batch logistics change after consigning) and the pre-packing strategy (预打包策略 and its restock analysis).
public class SsWeighTests
{
    /// <summary>
    /// The order found for L100 is stockout 5, and its calculated weight is 1.2. That figure is
    /// what the forbidden-range test measures typed weights against.
    /// </summary>
    const string Weigh = "'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, "
        + "'wms.stockout.Sales.getTradeForWeight': {'auto_consign': 2, 'stockout_id': 5, 'trade_id': 8, 'is_multi': 0, 'logistics_order_rec_id': 0, "
        + "'logistics_id': 3, 'logistics_no': 'L100', 'warehouse_id': 1, 'packager_id': 0, 'calc_weight': '1.2', 'package_id': 0, "
        + "'receiver_name': 'Alice', 'receiver_address': 'Main Road 123', 'stockout_no': 'SO5', 'logistics_name': 'SF', 'imgList': ''}, "
        + "'setting.Warehouse.getWarehouseBaseConfig': {'json_value': '{`stockout_weight_over_weight`: 0, `stockout_alarm_weight_exceed_range`: 0}'}, "
        + "'wms.stockout.Sales.weighing': {'json_value': '7.5'}";
    /// <summary>
    /// This turns off the setting_auto_read_escale config entry. The weighing tests then type their
    /// weights into #change_weight.
    /// </summary>
    const string Manual = "'local': {'config': [{'key': 'setting_auto_read_escale', 'value': '0'}]}";

    [Fact]
    public void WeighingSendsTheTypedWeightOfTheScannedOrderAndCountsIt()
    {
        var output = HostRunner.Run(HostRunner.Json("{" + Manual + ", 'calls': {" + Weigh + "}}"),
            "open StockSalesWeightSendWindow", "set #edt_trade_no L100", "click #btn_input_tradeno", "set #change_weight 1.3", "click #btn_save",
            "dump #trade_info", "dump #txt_tradecount", "dump #txt_tradeerror", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The scanned number goes with a trailing 2, and the warehouse base config of the order's
        // warehouse, 1, is read straight after.
        Assert.Contains("CALL wms.stockout.Sales.getTradeForWeight [\"L100\",2]\nCALL setting.Warehouse.getWarehouseBaseConfig [1]", output);
        // The typed weight goes as the string "1.3", not the calculated 1.2.
        Assert.Contains("CALL wms.stockout.Sales.weighing [\"1.3\",-1,0,\"0\",null,0,0]", output);
        // The receiver name Alice shows masked as its first letter followed by three asterisks.
        Assert.Contains("edit#edt_sendto[field=receiver_name][readonly][fuzzy] {readonly} \"A***\"", output);
        Assert.Contains("span#txt_tradecount \"1\"", output);
        Assert.Contains("\"发货成功\"", output);
    }

    [Fact]
    public void WeighingRefusesNoScanAWeightOverTheLimitAndOneOutsideTheForbiddenRange()
    {
        // The range check is on and forbidding, and both the over and the low tolerance are 0.5
        // kg.
        var output = HostRunner.Run(HostRunner.Json("{" + Manual + ", 'calls': {" + Weigh + ", "
            + "'setting.SysSetting.get [`stockout_alarm_weight_exceed_range`]': {'value': '1'}, 'setting.SysSetting.get [`stockout_weight_forbid`]': {'value': '1'}, "
            + "'setting.SysSetting.get [`stockout_weight_over`]': {'value': '0.5'}, 'setting.SysSetting.get [`stockout_weight_low`]': {'value': '0.5'}}}"),
            "open StockSalesWeightSendWindow", "click #btn_save", "click #btn_input_tradeno", "set #edt_trade_no L100", "click #btn_input_tradeno",
            "set #change_weight 20000", "click #btn_save", "set #change_weight 1000", "answer no", "click #btn_save",
            "set #change_weight 2", "click #btn_save", "set #change_weight 1.5", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The refusal plays the fail sound before its alert.
        Assert.Contains("> click #btn_save\nSOUND f /wav/fail.wav\nALERT 请先扫描出库订单\n", output);
        Assert.Contains("ALERT 请扫描物流单号或出库单号", output);
        // A weight of 20000 is refused outright, while 1000 only asks for confirmation, which the
        // queued answer declines.
        Assert.Contains("ALERT 称重重量超过上限值一万，请核对是否填写错误。", output);
        Assert.Contains("CONFIRM 请确认重量，是否为1000kg？ -> no", output);
        // 2 minus the calculated 1.2 gives 0.8 kg, which is over the 0.5 tolerance, so the weight
        // is forbidden.
        Assert.Contains("ALERT 重量超限禁止称重(相差 0.8kg)", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Sales.weighing"));
        // 1.5 differs from 1.2 by 0.3 kg, which is within 0.5, so this is the single weighing the
        // test allows.
        Assert.Contains("CALL wms.stockout.Sales.weighing [\"1.5\",-1,0,\"0\",null,0,0]", output);
    }

    [Fact]
    public void DetailWeighingNeedsTheEntryRuleAndSendsTheLinesWeights()
    {
        const string detail = "'wms.stockout.SalesDetailWeight.getTradeAndDetail': {'json_value': '{`stockout_id`: 5, `stockout_no`: `SO5`, `details`: ["
            + "{`rec_id`: 51, `spec_no`: `A1`, `num`: 2, `sn_type`: 0}, {`rec_id`: 52, `spec_no`: `B2`, `num`: 1, `sn_type`: 1}]}'}";
        // Both settings are 1. These are what let the scan box take input, as the second run with
        // no replies shows.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + detail + ", 'setting.SysSetting.get [`show_stock_actual_weight_manage_rules`]': {'value': '1'}, "
            + "'setting.SysSetting.get [`stock_actual_weight_manage_rules`]': {'value': '1'}}}"),
            "open StockSalesDetailWeightWindow", "click #btn_input_scan_no", "dump #error_tip", "set #edt_scan_no L100", "click #btn_input_scan_no",
            "dump #goods_list", "set #goods_list>tr[rec_id=51]>td>[field=actual_weight] 1.5", "click #btn_weight", "dump #error_tip", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#error_tip (color:red) \"输入不能为空\"", output);
        Assert.Contains("CALL wms.stockout.SalesDetailWeight.getTradeAndDetail [\"L100\"]", output);
        // The serial-number line (sn_type 1) takes no typed weight.
        Assert.Contains("[data-sn_type=1]\n      td[field=spec_no] \"B2\"\n      td[field=goods_name]\n      td[field=num] \"1\"\n      input[type=text][field=prop2] = \n"
            + "      input[type=text][field=actual_weight][filter=0~9.] =  {disabled}", output);
        Assert.Contains("CALL wms.stockout.SalesDetailWeight.weight [\"{\\\"stockout_id\\\":5}\",\"[{\\\"prop2\\\":\\\"\\\",\\\"actual_weight\\\":\\\"1.5\\\",\\\"rec_id\\\":51},"
            + "{\\\"prop2\\\":\\\"\\\",\\\"actual_weight\\\":\\\"\\\",\\\"rec_id\\\":52}]\"]", output);
        Assert.Contains("\"称重成功\"", output);
        // Without the rule that allows entry the scan box stays disabled.
        output = HostRunner.Run("{}", "open StockSalesDetailWeightWindow", "dump #edt_scan_no", "quit");
        Assert.Contains("input[type=text]#edt_scan_no =  {disabled}", output);
    }

    /// <summary>
    /// Stockout 5 has one logistics order, rec 31, and one goods line, spec 12: 2 units to pack,
    /// none packed yet. Barcode B1 resolves to one unit of spec 12.
    /// </summary>
    const string Order = "'wms.stockout.Sales.getStockOrderCount': {'json_value': '1'}, "
        + "'wms.stockout.Sales.getTrade': {'json_value': '{`trade_id`: 8, `stockout_id`: 5, `logistics_id`: 3, `logistics_no`: `L100`, `stockout_no`: `SO5`, `status`: 55, "
        + "`receiver_name`: `Alice`, `receiver_mobile`: `13812345678`, `receiver_address`: `Main Road 123`, `buyer_nick`: `bob`}'}, "
        + "'wms.stockout.Sales.getLogisticsOrderList': [{'rec_id': 31, 'logistics_no': 'L100', 'logistics_id': 3, 'is_contain_details': 0}], "
        + "'wms.stockout.Pack.queryDiff': [{'rec_id': 1, 'spec_id': 12, 'spec_no': 'A1', 'barcode': 'B1', 'weight': '0.5', 'num': 2, 'pack_num': 0, 'diff_num': 2, 'sn_type': 0}], "
        + "'goods.Barcode.scan': [{'target_id': 12, 'is_suite': 0, 'target_num': 1, 'sn_type': 0}]";

    [Fact]
    public void AddLogisticsPacksTheScannedGoodsIntoTheBoxExaminesTheOrderAndAppendsALabel()
    {
        // The order has no refund, logistics 3 is not an electronic bill, appending a waybill is
        // allowed and parent waybills are not supported. These replies let the append go through.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Order + ", 'wms.stockout.Sales.isHasRefund': {'json_value': 'false'}, "
            + "'setting.Logistics.salesAll': [{'logistics_id': 3, 'logistics_name': 'SF', 'ebill_api': 0}], 'setting.Logistics.checkAllowAppendWaybill': {'json_value': '``'}, "
            + "'setting.Logistics.checkIsSupportParentWaybill': {'json_value': 'false'}}}"),
            "open StockSalesAddLogisticsWindow", "set #edt_trade_no L100", "click #btn_confirm", "set #edt_barcode B1", "click #btn_barcode",
            "set #edt_barcode B1", "click #btn_barcode", "set #edt_barcode B1", "click #btn_barcode", "dump #txt_tradeerror", "dump #last_count",
            "click #btn_save", "click #btn_examine", "dump #txt_tradeerror", "click #btn_add_logistics", "set #logistics_no L200", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Loading by number fetches the trade, then its logistics orders, its pack difference, and
        // the pack details of logistics order 31.
        Assert.Contains("CALL wms.stockout.Sales.getTrade [\"L100\",8]\nCALL wms.stockout.Sales.getLogisticsOrderList [5]\nCALL wms.stockout.Pack.queryDiff [5]\n"
            + "CALL wms.stockout.Pack.queryPackDetail [31]", output);
        Assert.Contains("\"该货品已经完成装箱\"", output);
        // The remaining count reads 0.0 once both units are packed.
        Assert.Contains("span#last_count \"0.0\"", output);
        // The two scans merge into one new pack row with rec_id 0 and num "2" for logistics order
        // 31.
        Assert.Contains("CALL wms.stockout.Pack.insertOrUpdate [31,\"[{\\\"rec_id\\\":0,\\\"spec_id\\\":12,\\\"num\\\":\\\"2\\\",\\\"defect\\\":0,\\\"batch_id\\\":0,"
            + "\\\"expire_date\\\":\\\"\\\",\\\"remark\\\":\\\"\\\"}]\",\"[]\"]", output);
        // The examine sends the packed quantity as the checked quantity, with an empty string
        // where the inspection test sends null.
        Assert.Contains("CALL wms.stockout.Sales.batchExamine [\"[5]\",\"[{\\\"spec_id\\\":12,\\\"num\\\":2,\\\"scan_type\\\":1,\\\"stockout_id\\\":5}]\",0,0,\"\",-1,0,\"-1\",0]", output);
        Assert.Contains("\"验货成功！\"", output);
        Assert.Contains("OPEN StockSalesMultiLogisticsWindow modal", output);
        Assert.Contains("CALL wms.stockout.Sales.addLogisticsOrder [5,3,\"0\",\"L200\",1,", output);
        // After the append dialog closes with result 1, the logistics order list is fetched again.
        Assert.Contains("CLOSE StockSalesMultiLogisticsWindow 1\nCALL wms.stockout.Sales.getLogisticsOrderList [5]", output);
    }

    [Fact]
    public void AddLogisticsMasksTheReceiverReturnsDeletedGoodsAndBlocksRefundedOrdersAndTheMainLabel()
    {
        // In this run the order has a refund, and logistics order 31 counts as the main label.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Order + ", 'wms.stockout.Sales.isHasRefund': {'json_value': 'true'}, "
            + "'wms.stockout.Sales.isMainLogisticsNo': {'json_value': 'true'}}}"),
            "open StockSalesAddLogisticsWindow", "click #btn_examine", "click #btn_confirm", "dump #txt_tradeerror", "set #edt_trade_no L100", "click #btn_confirm",
            "dump #trade_info", "click #btn_add_logistics", "dump #txt_tradeerror", "click #btn_del_logistics", "dump #txt_tradeerror",
            "set #edt_barcode B1", "click #btn_barcode", "check #stock_pack_detail_list>tr", "click #btn_delete", "dump #stockout_order_detail_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_examine\nALERT 请选择出库单\n", output);
        Assert.Contains("div#txt_tradeerror (color:red) \"请输入物流单号或出库单号\"", output);
        // The masks keep the first letter of each name and both ends of the mobile, 138 and 5678.
        // The address Main Road 123 keeps its first eight characters, Main Roa, and five asterisks
        // replace the remaining five.
        Assert.Contains("widget[type=text][field=buyer_nick] = b***\n    widget[type=text][field=receiver_name] = A***\n"
            + "    widget[type=text][field=receiver_mobile] = 138****5678\n    widget[type=text][field=receiver_address] = Main Roa*****", output);
        // The refund refusal shows in the error tip, not in an alert.
        Assert.Contains("> click #btn_add_logistics\n> dump #txt_tradeerror\nWINDOW StockSalesAddLogisticsWindow \"物流操作\"\n  div#txt_tradeerror (color:red) \"订单有退款\"", output);
        // Deleting a label first asks whether logistics order 31 of stockout 5 is the main one,
        // and no delete call follows.
        Assert.Contains("CALL wms.stockout.Sales.isMainLogisticsNo [5,31]", output);
        Assert.Contains("\"无法删除主物流单\"", output);
        Assert.DoesNotContain("deleteLogisticsOrder", output);
        // The unsaved pack row goes and its quantity is to pack again.
        Assert.Contains("td[field=pack_num] \"0\"\n      td[field=diff_num] \"2\"", output);
    }

    [Fact]
    public void BatchLogisticsChangeOpensFromAddLogisticsNeedsWarehouseAndShopAndListsRefusedOrders()
    {
        // Order 6 comes back from the exchange check as refused, so the batch change does not go
        // ahead.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': 'W1'}], 'setting.Shop.mine': [{'id': 2, 'name': 'S2'}], "
            + "'wms.stockout.Sales.getLogisticsOrderBasicInfoList': [{'rec_id': 5, 'stockout_no': 'SO5', 'logistics_id': 3}, {'rec_id': 6, 'stockout_no': 'SO6', 'logistics_id': 3}], "
            + "'wms.stockout.Sales.checkExchangeLogisticsOrder': [{'order_id': 6, 'order_no': 'SO6', 'error': '已签收'}]}}"),
            "open StockSalesAddLogisticsWindow", "click #btn_batch_change_logistics", "click #btn_search", "set #warehouse_list 1", "click #btn_search",
            "set #shop_list 2", "click #btn_search", "click #btn_change_logistics", "click #btn_print", "check #order_list>tr[rec_id=5]", "check #order_list>tr[rec_id=6]",
            "click #btn_change_logistics", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN StockSalesFetchLogisticsInfoWindow modal", output);
        Assert.Contains("ALERT 请选择仓库\n", output);
        Assert.Contains("ALERT 请选择店铺\n", output);
        // The warehouse and shop ids go as strings inside the filter JSON.
        Assert.Contains("CALL wms.stockout.Sales.getLogisticsOrderBasicInfoList [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"shop_id\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("ALERT 请选择出库单\n> click #btn_print\nALERT 请选择要打印的单据\n", output);
        // Both checked orders are checked together, and the refusals open the error list.
        Assert.Contains("CALL wms.stockout.Sales.checkExchangeLogisticsOrder [\"[5,6]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("\"已签收\"", output);
        // Because one order was refused, the batch change window is never opened.
        Assert.DoesNotContain("StockSalesBatchChangeLogisticsWindow", output);
    }

    /// <summary>
    /// These replies give warehouse 1 one zone, 7, two pick groups, 4 and 6, position 41 as A-01,
    /// and spec 9 as a plain goods.
    /// </summary>
    const string Strategy = "'setting.Warehouse.mine': [{'id': 1, 'name': 'W1'}], 'setting.WarehousePosition.getZoneList': [{'id': 7, 'name': 'Z7'}], "
        + "'setting.CommonFlag.queryPickGroup': [{'id': 4, 'name': 'G4'}, {'id': 6, 'name': 'G6'}], "
        + "'setting.WarehousePosition.queryPositionByIds': [{'rec_id': 41, 'position_no': 'A-01'}], "
        + "'wms.stockin.Base.getStockSpecInfoAdapter': {'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'Cup', 'sn_type': 0}";

    [Fact]
    public void APrePackingStrategyIsSavedWithItsGroupsPositionsAndMergedGoods()
    {
        // Spec 9 is added twice, first with quantity 2 and then with 3, before the strategy is
        // saved.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Strategy + ", "
            + "'setting.WarehousePosition.queryBySpecNoContainStockInfo': [{'rec_id': 41, 'position_no': 'A-01'}], "
            + "'wms.StockSpec.query': [{'rec_id': 9, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'Cup', 'defect': 0}], 'setting.EmployeeRights.hasRight': {'json_value': 'true'}}}"),
            "open PreGoodsGoodsQueryWindow", "click #btn_new", "set #warehouse_id 1", "set #strategy_no P1", "set #strategy_name Pre", "set #zone_id 7", "set #group_id 4",
            "click #btn_new_position", "check #position_list>tr[rec_id=41]", "click #add_position_list",
            "click #btn_new_goods", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]", "set #spec_select_list>tr>td>[field=goods_num] 2", "click #btn_save",
            "click #btn_new_goods", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]", "set #spec_select_list>tr>td>[field=goods_num] 3", "click #btn_save",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_new\nOPEN PrePackageAddStrategyWindow modal", output);
        // The strategy dialog asks for zones with -8 as the second argument, while the position
        // picker asks with -6.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [1,-8]", output);
        Assert.Contains("OPEN PositionMoreSelectWindow modal\nCALL setting.WarehousePosition.getZoneList [1,-6]", output);
        Assert.Contains("CALL setting.WarehousePosition.queryPositionByIds [\"[41]\"]", output);
        // The spec info is fetched only once across the two adds of spec 9.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockin.Base.getStockSpecInfoAdapter [1,9]"));
        // The two adds merge into one goods row, num "5" being 2 plus 3. The group goes both
        // inside the strategy JSON and as its own array.
        Assert.Contains("CALL wms.PrePackage.savePrePackageStrategy [\"{\\\"strategy_no\\\":\\\"P1\\\",\\\"strategy_name\\\":\\\"Pre\\\",\\\"warehouse_id\\\":1,"
            + "\\\"zone_id\\\":7,\\\"group_id\\\":[4],\\\"remark\\\":\\\"\\\"}\",\"[4]\",\"[{\\\"num\\\":\\\"5\\\",\\\"spec_id\\\":\\\"9\\\",\\\"rec_id\\\":0}]\",\"[41]\"]\n"
            + "CLOSE PrePackageAddStrategyWindow 1\nALERT 新建成功", output);
    }

    [Fact]
    public void PrePackingChecksItsFieldsInOrderUpdatesAStoredStrategyAndRestocksTheCheckedGoods()
    {
        // Opened directly with 0, the dialog is saved after each field is filled, so each save
        // shows the next refusal.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Strategy + "}}"),
            "open PrePackageAddStrategyWindow 0", "click #btn_save", "set #strategy_no P1", "click #btn_save", "set #strategy_name Pre", "click #btn_save",
            "set #warehouse_id 1", "click #btn_save", "set #zone_id 7", "click #btn_save", "set #group_id 4", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The number is checked before the name, so the first save asks for the number and the
        // second for the name.
        Assert.Contains("ALERT 请输入策略编号\n> set #strategy_no P1\n> click #btn_save\nALERT 请输入策略名称\n", output);
        Assert.Contains("ALERT 请选择出库仓库\n", output);
        Assert.Contains("ALERT 请选择拣货分组\n", output);
        Assert.Contains("ALERT 请选择货品\n", output);
        Assert.DoesNotContain("savePrePackageStrategy", output);
        // Stored strategy 5 has groups "4,6", position 41 and spec 9 with 2 units. The supply
        // analysis returns specs 9 and 10.
        output = HostRunner.Run(HostRunner.Json("{'calls': {" + Strategy + ", 'wms.PrePackage.getPrePackageInfo': {'json_value': '{`strategy_no`: `P1`, `strategy_name`: `Pre`, "
            + "`warehouse_id`: 1, `zone_id`: 7, `group_id`: `4,6`, `remark`: `r`, `pre_package_position_info`: [{`position_id`: 41}], `pre_package_spec_info`: [{`spec_id`: 9, `num`: 2}]}'}, "
            + "'wms.PrePackage.getSupplySpec': [{'rec_id': 1, 'spec_id': 9, 'position_id': 41, 'spec_no': 'A1'}, {'rec_id': 2, 'spec_id': 10, 'position_id': 42}], "
            + "'setting.EmployeeRights.hasRight': {'json_value': 'true'}, 'wms.PrePackage.queryPrePackage': [{'rec_id': 5, 'strategy_no': 'P1'}]}}"),
            "open PreGoodsGoodsQueryWindow", "check #identical_goods_list>tr[rec_id=5]", "click #btn_modify", "click #btn_save", "click #btn_analyse", "set #warehouse_id 1", "set #zone_id 7", "click #btn_search",
            "check #identical_goods_list>tr[rec_id=1]", "set #identical_goods_list>tr[rec_id=1]>td>[field=supply_num] 3", "click #btn_new", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_modify\nOPEN PrePackageAddStrategyWindow modal\nCALL wms.PrePackage.getPrePackageInfo [5]", output);
        // The stored group text "4,6" is sent as the array [4,6], and the stored goods and
        // position go back unchanged.
        Assert.Contains("CALL wms.PrePackage.updatePrePackageStrategy [5,\"{\\\"strategy_no\\\":\\\"P1\\\",\\\"strategy_name\\\":\\\"Pre\\\",\\\"warehouse_id\\\":1,"
            + "\\\"zone_id\\\":7,\\\"group_id\\\":[4,6],\\\"remark\\\":\\\"r\\\"}\",\"[4,6]\",\"[{\\\"num\\\":\\\"2\\\",\\\"spec_id\\\":\\\"9\\\",\\\"rec_id\\\":0}]\",\"[41]\"]", output);
        Assert.Contains("CLOSE PrePackageAddStrategyWindow 1\nALERT 保存成功", output);
        Assert.Contains("> click #btn_analyse\nOPEN PrePackageAnalyseWindow modal", output);
        Assert.Contains("CALL wms.PrePackage.getSupplySpec [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"zone_id\\\":\\\"7\\\"}\"]", output);
        Assert.Contains("OPEN StockSupplyPreEditWindow modal", output);
        // The restock dialog gets spec 9 with quantity "3", moving it to the row's position, 41.
        Assert.Contains("\"spec_id\":9,\"defect\":0,\"num\":\"3\",\"to_position_id\":41}]", output);
        // Spec 10 was never checked, so it is left out of the restock.
        Assert.DoesNotContain("\"spec_id\":10,", output);
    }
}
