/*
 * Drives the quick refund stock-in window through HostRunner with canned server replies and local
 * settings, then matches the recorded output: server calls with their JSON arguments, alerts,
 * confirms, prints and dumped elements. Refund and Local are shared fragments that each test
 * splices into its own data. Script steps run in order in one session, so each step sees the state
 * earlier steps left: a refund must be found before its goods are scanned, and a batch picked
 * before the save. Assertions match exact substrings, escaped JSON included, so any change to
 * field order or number formatting in a call breaks them.
 */
using Xunit;

// Quick refund stock-in (stock/stock_in, 快速退货入库, SmartRefundStockinWindow): a refund found by its
// logistics no, goods and serial numbers scanned against it (a label printed as each unit is scanned), a
// batch picked, the stock-in saved; the checks that stop a search or a save.
public class SioRefundStockinTests
{
    /// <summary>
    /// A fragment of the 'calls' object with no outer braces, so it must be concatenated inside
    /// "{'calls': {" ... "}". Its one refund line (spec_id 5, refund_num 2, trade_order_id 41) is
    /// what the other replies point at: the barcode scan's target_id 5 and the serials' spec_id and
    /// trade_order_id must match it for a scan to land on that line. Nested JSON inside json_value
    /// uses backticks in place of quotes.
    /// </summary>
    const string Refund = @"'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '退货仓'}],
        'setting.SysSetting.getBatch': {'json_value': '{`smart_stockin_manage_batch_expire_date`: `1`}'},
        'setting.EmployeeRights.hasRight': {'json_value': 'false'},
        'wms.stockin.SmartRefund.findRefundListByLogisticsNo': {'json_value': '[{`customer_id`: 8, `ref_trade_id`: 30, `buyer_nick`: `amy`, `trade_count`: 2, `receiver_mobile`: `13800000000`, `receiver_name`: `Amy`, `raw_cs_remark`: ``, `raw_refund_reason`: `不喜欢`, `refund_type_info`: `退货`, `shop_name`: `店1`, `tid`: `T100`, `return_logistics_name`: `顺丰`, `reason_id`: 0, `trade_logistics`: 1, `remark`: ``,
            `goods_list`: [{`spec_id`: 5, `refund_num`: 2, `trade_order_id`: 41, `trade_id`: 30, `goods_label`: 0, `spec_no`: `A1`, `goods_name`: `杯子`, `barcode`: `690001`, `spec_remark`: ``, `trade_no`: `JY1`}]}]'},
        'wms.stockin.SmartRefund.getStockNumList': {'json_value': '{`5`: 7}'},
        'wms.stockin.SmartRefund.checkCreate': {'json_value': 'null'}";
    /// <summary>
    /// Warehouse 2 here is the return_warehouse_id later sent by create. With the fill setting at
    /// 0, stock-in counts come only from scans: one scan against two returned gives stockin_num 1.0
    /// and refund_num 2.0.
    /// </summary>
    const string Local = @"'local': {'config': [{'key': 'smart_refund_warehouse_id', 'value': '2'}, {'key': 'smart_refund_fill_stockin_num', 'value': '0'}]}";

    [Fact]
    public void ARefundFoundByItsLogisticsNoTakesTheScannedGoodsAndThePickedBatchIntoTheStockIn()
    {
        // Local.Replace("]}", ...) inserts four more config entries at the end of the config
        // array; this works only because "]}" occurs exactly once in Local, where that array
        // closes.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Refund + @",
            'goods.Barcode.scan': [{'target_id': 5, 'type': 1, 'sn_type': 0}],
            'wms.stockin.SmartRefund.getBatch': [{'rec_id': 1, 'batch_id': 77, 'batch_no': 'B7', 'expire_date': '2027-01-31 00:00:00'}],
            'setting.PrintTemplate.get': {'json': '{`width`:60,`height`:20,`nodes`:[{`field`:`spec_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`编码:`,`height`:5}]}', 'is_disabled': 0}}, 'printers': ['P1'],
            " + Local.Replace("]}", @", {'key': 'smart_refund_print_type', 'value': '1'}, {'key': 'sc_goods_print_list', 'value': '1'}, {'key': 'sc_printer_list', 'value': 'P1'}, {'key': 'sc_template_list_1', 'value': '7'}]}") + "}"),
            "open SmartRefundStockinWindow", "set #search_value SF123", "click #btn_search", "dump #buyer_nick",
            "click #stock_refund_goods_detail>tr:nth-child(2)>td>.btn_sel_bat", "check #batch_list>tr[rec_id=1]", "dblclick #batch_list>tr[rec_id=1]",
            "set #search_value 690001", "click #btn_search", "click #btn_save_refund_goods", "dump #attention_message", "quit");
        // "\nERROR" matches only at a line start, so the text ERROR inside a dumped value does not
        // fail the test.
        Assert.DoesNotContain("\nERROR", output);
        // The two zeros follow the logistics no in every search by logistics no in these tests.
        Assert.Contains("CALL wms.stockin.SmartRefund.findRefundListByLogisticsNo [\"SF123\",0,0]", output);
        Assert.Contains("input[type=text]#buyer_nick[field=buyer_nick] = amy", output);
        // The batch button on the refund line (the row picked by nth-child(2)) opens the batch
        // window modally, and getBatch receives that line's trade_order_id 41 and spec_id 5 as a
        // JSON string.
        Assert.Contains("OPEN BatchIdSelectWindow modal\nCALL wms.stockin.SmartRefund.getBatch [\"{\\\"trade_order_id\\\":41,\\\"spec_id\\\":5}\"]", output);
        // The picked batch number B7 is sent for checking before create, as a one-element JSON
        // list.
        Assert.Contains("CALL wms.stockin.Base.batchNoCheckAndCreate [\"[\\\"B7\\\"]\"]", output);
        // Printed as scanned (print type 1): one label for the one unit scanned, none for the refund's lines as they load.
        Assert.Equal(1, HostRunner.Count(output, "PRINT P1 条码 page 1: 编码: A1"));
        // Substring up to the first PRINT P1 proves the scan came before the label. If no print
        // were present, IndexOf would return -1 and Substring would throw, but the count assertion
        // above already fails first in that case.
        Assert.Contains("CALL goods.Barcode.scan [\"690001\"]\n", output.Substring(0, output.IndexOf("PRINT P1")));
        // One of the two returned is scanned: the save asks before it stocks in less than expected.
        Assert.Contains("CONFIRM 商家编码: A1 的入库数量不等于预期数量，是否继续? -> yes", output);
        // Create carries the warehouse from Local (2), the searched logistics no and the refund's
        // customer_id 8, with the remark built as "----" plus the logistics no.
        Assert.Contains("CALL wms.stockin.SmartRefund.create [\"{\\\"return_warehouse_id\\\":2,\\\"return_logistics_no\\\":\\\"SF123\\\",", output);
        Assert.Contains("\\\"customer_id\\\":8,\\\"remark\\\":\\\"----SF123\\\"}", output);
        // The goods line carries the picked batch 77, with the batch's expire date cut to its date
        // part.
        Assert.Contains("\"[{\\\"spec_id\\\":5,\\\"defect\\\":0,\\\"refund_num\\\":2.0,\\\"stockin_num\\\":1.0,\\\"trade_order_id\\\":41,\\\"remark\\\":\\\"\\\",\\\"position_id\\\":0,\\\"batch_id\\\":77,\\\"expire_date\\\":\\\"2027-01-31\\\",", output);
        Assert.Contains("span#attention_message \"入库成功\"", output);
    }

    [Fact]
    public void OnlyAShippedSerialNumberIsCountedOnlyOnceUntilTakenOffAndItGoesWithTheSave()
    {
        // Two serials on the same refund line. Only rec_id 91 has the shipped status, so 92 is
        // expected to be refused when scanned.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Refund + @",
            'wms.stockin.SmartRefund.querySnByTradeOrderIdList': [{'rec_id': 91, 'sn': 'SN1', 'spec_id': 5, 'trade_order_id': 41, 'status': '已出库', 'check_status': '否', 'sn_type': '强序列号', 'trade_no': 'JY1', 'weight': 0},
                {'rec_id': 92, 'sn': 'SN2', 'spec_id': 5, 'trade_order_id': 41, 'status': '已入库', 'check_status': '否', 'sn_type': '强序列号', 'trade_no': 'JY1', 'weight': 0}]}, " + Local + "}"),
            "open SmartRefundStockinWindow", "set #search_value SF123", "click #btn_search", "dump #stock_refund_goods_detail>tr:nth-child(2)>[field=stockin_num]",
            "set #search_value SN1", "click #btn_search", "set #search_value SN1", "click #btn_search", "set #search_value SN2", "click #btn_search",
            "check #stockin_detail_sn_list>tr[rec_id=91]", "click #delete_check_status", "dump #stock_refund_goods_detail>tr:nth-child(2)>[field=stockin_num]",
            "set #search_value SN1", "click #btn_search", "dump #stockin_detail_sn_list>tr[rec_id=91]>[field=check_status]", "answer no", "click #btn_save_refund_goods", "answer yes", "click #btn_save_refund_goods", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A goods line with strong serial numbers is counted by scanning only.
        Assert.Contains("td[field=stockin_num][filter=0~9.] {disabled}", output);
        // SN1 is scanned twice in a row, and only the second scan raises the already-scanned
        // alert.
        Assert.Equal(1, HostRunner.Count(output, "ALERT SN码:SN1 已扫描"));
        // A scanned serial taken off the list takes its unit off the goods line, and can be scanned again.
        Assert.Contains("> dump #stock_refund_goods_detail>tr:nth-child(2)>[field=stockin_num]\nWINDOW SmartRefundStockinWindow \"快速退货入库\"\n  td[field=stockin_num][filter=0~9.] {disabled} \"0\"", output);
        Assert.Contains("ALERT SN码:SN2 不是已出库状态", output);
        // The rescanned SN1 row shows as checked.
        Assert.Contains("td[field=check_status] \"是\"", output);
        // The first save is answered no at its confirm and the second yes, so only one create
        // reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockin.SmartRefund.create"));
        Assert.Contains("\\\"stockin_num\\\":1.0,", output);
        // The serial argument lists only rec_id 91, with sn_type sent as 1 and weight as 0.0; the
        // rejected SN2 is absent.
        Assert.Contains(",0,\"[{\\\"rec_id\\\":91,\\\"spec_id\\\":5,\\\"trade_order_id\\\":41,\\\"sn_type\\\":1,\\\"defect\\\":0,\\\"sn\\\":\\\"SN1\\\",\\\"weight\\\":0.0}]\",\"[]\"]", output);
    }

    [Fact]
    public void ASearchNeedsAWarehouseAndASaveNeedsALogisticsNoUnlessTheSettingsDropItAGoodsNumberAndForASwapTheSystemOrder()
    {
        // No Local config is given here, so no stock-in warehouse is preselected and the first
        // search is stopped.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '退货仓'}],
            'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasRight': {'json_value': 'false'},
            'setting.Warehouse.getSimple': {'json_value': '{`name`: `退货仓`}'},
            'goods.Barcode.scan': [{'target_id': 6, 'type': 1, 'sn_type': 0}],
            'goods.GoodsSpec.get': {'json_value': '{`spec_id`: 6, `spec_no`: `B2`, `goods_label`: 0, `remark`: ``}'}, 'wms.stockin.SmartRefund.getStockNumList': {'json_value': '{}'},
            'wms.stockin.SmartRefund.checkCreate': {'json_value': 'null'}}}"),
            "open SmartRefundStockinWindow", "set #search_value SF9", "click #btn_search", "set #warehouse_list 2", "set #search_value SF9", "click #btn_search",
            "dump #search_type", "dump #logistics_no", "set #logistics_no", "click #btn_save_refund_goods",
            "click #btn_setting", "set #logistics_no_is_mask 0", "click #btn_save", "click #btn_save_refund_goods",
            "set #search_type 4", "set #search_value 690002", "click #btn_search", "click #btn_save_swap_goods", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The alert is followed directly by the next script step, which shows the search made no
        // server call.
        Assert.Contains("ALERT 请先选择入库仓！\n> set #warehouse_list 2", output);
        // A logistics no that finds nothing stays in the form and the search moves on to the mobile no.
        Assert.Contains("CALL wms.stockin.SmartRefund.findRefundListByLogisticsNo [\"SF9\",0,0]\nALERT 没找到数据", output);
        Assert.Contains("option[value=2] {checked} \"手机号码\"", output);
        Assert.Contains("#logistics_no[field=return_logistics_no][def_btn=#btn_save_refund_goods] = SF9", output);
        // The save is stopped because the logistics no field was emptied by the set step before
        // it.
        Assert.Contains("ALERT 物流单号必须填写，否则后期无法查找退回包裹！", output);
        // Once the settings no longer ask for a logistics no, the save goes on to the goods.
        Assert.Contains("CLOSE SmartRefundSetWindow 1\n> click #btn_save_refund_goods\nCALL wms.stockin.Base.batchNoCheckAndCreate [\"[]\"]\nALERT 没有需要保存的货品信息，入库数量为0的将被自动删除。", output);
        // The scanned barcode's target_id 6 is looked up as a goods spec for the swap search.
        Assert.Contains("CALL goods.GoodsSpec.get [6]", output);
        Assert.Contains("ALERT 未找到对应的系统订单，不能创建换货单。", output);
        // No create is sent by either the refund save or the swap save in this test.
        Assert.DoesNotContain("SmartRefund.create", output);
    }

    // With the refund's remark copied into the message, a logistics no that finds nothing is still kept and shown large, with no error.
    [Fact]
    public void ALogisticsNoThatFindsNothingWithTheRemarkCopiedIsKeptAndShown()
    {
        // fill_refund_remark is switched on here, with the same failed search as the test above.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '退货仓'}],
            'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasRight': {'json_value': 'false'}},
            'local': {'config': [{'key': 'smart_refund_warehouse_id', 'value': '2'}, {'key': 'fill_refund_remark', 'value': '1'}]}}"),
            "open SmartRefundStockinWindow", "set #search_value SF9", "click #btn_search", "dump #logistics_no_tip", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 没找到数据\n> dump", output);
        // [show] on the tip element is how the output shows that the kept logistics no is
        // displayed.
        Assert.Contains("div#logistics_no_tip[show]", output);
    }
}
