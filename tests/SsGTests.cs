/*
 * Each test opens one sales stock-out window in the host with canned server replies and checks the
 * calls, alerts and dumped rows it produces. Most follow one pattern: the action is first tried
 * with nothing chosen and refused with an alert before any call. The action is then repeated with
 * a row checked or a value scanned, and the request it sends is compared in full.
 */
using Xunit;

// Sales stock-out (ss-g): the missed-scan statistics (漏单数据统计) and multi-operator packing and consigning
// (多人打包发货), the sorting lights (分拣灯管理, 分拣灯配置), pick wave consigning (分拣波次发货), pick order reprint and logistics pre-sync (重打/物流同步) and changing the logistics after consigning (发货后物流变更).
public class SsGTests
{
    [Fact]
    public void MissedScanStatisticsDeletesOnlyTheCheckedLogisticsNumbers()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.Sales.getMissingValidationData': [" +
            "{'picklist_no': 'P1', 'logistics_no': 'L1', 'stockout_id': 11}, {'picklist_no': 'P1', 'logistics_no': 'L2', 'stockout_id': 12}]}}"),
            "open StockSalesMissingValidationWindow", "click #btn_delete", "check #trade_list > tr[data-logistics_no=L2]", "click #btn_delete",
            "dump #trade_list", "click #btn_clean", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The statistics load as soon as the window opens, with isnowdate sent as an empty string
        // inside a JSON text argument.
        Assert.Contains("CALL wms.stockout.Sales.getMissingValidationData [\"{\\\"isnowdate\\\":\\\"\\\"}\"]", output);
        // Nothing checked: refused before anything is sent.
        Assert.Contains("> click #btn_delete\nALERT 请选择需要删除的单据\n", output);
        // Only the checked number L2 is sent for deletion, as a JSON array string followed by 1.
        Assert.Contains("CALL wms.stockout.Sales.deleteMissingValidationDataByLogisticsNo [\"[\\\"L2\\\"]\",1]", output);
        Assert.Contains("data-logistics_no=L1", output);
        // The search covers only the output after "> dump", so the assertion proves L2 left the
        // list after the delete. It does not cover the rows shown before it.
        Assert.DoesNotContain("data-logistics_no=L2", output.Substring(output.IndexOf("> dump")));
        Assert.Contains("CALL wms.stockout.Sales.cleanMissingValidationData []", output);
    }

    [Fact]
    public void MultiOperatorConsignAsksForItsBarcodeSettingsAndLoadsThePackers()
    {
        // Only the employee reply is canned. After the 20-step wait the window alerts twice, once
        // for each barcode setting it found missing, after loading packers and consigners by role.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Employee.getByRole': [{'employee_no': 'E1', 'employee_id': '3'}]}}"),
            "open StockSalesMultipleConsignWindow", "wait 20", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Employee.getByRole [\"packager;consigner\"]", output);
        Assert.Contains("ALERT 请设置出错解除码\nALERT 请设置多人打包发货条码指令\n", output);
    }

    [Fact]
    public void ChangeLogisticsRefusesTooManyNumbersAndSendsTheEditedReceiver()
    {
        // The window opens for stock-out 4, keeping logistics 2. A count of 11 is refused, and the
        // count is then set to 1 with the receiver name edited to Bob and waybill L9 typed in.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Logistics.salesAll': [{'logistics_id': 2, 'logistics_name': 'SF', 'ebill_api': 0}], "
            + "'setting.Logistics.checkIsSupportParentWaybill': {'json_value': 'false'}}}"),
            "open StockSalesChangeLogisticsWindow {\"stockoutID\": 4, \"logisticsID\": 2, \"isChangeLogistics\": true, \"tradeInfo\": "
            + "{\"trade_id\": 8, \"receiver_name\": \"Ann\", \"receiver_mobile\": \"13800000000\", \"receiver_address\": \"Road 1\"}}",
            "set #count 11", "click #btn_ok", "set #count 1", "click #is_modify_info", "set #receiver_name Bob", "set #logistics_no L9", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 一次生成不得超过10单", output);
        // Exactly one exchange call means the refused count of 11 sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "exchangeLogisticsOrder"));
        // The receiver sent carries the edited name Bob and the unchanged mobile from tradeInfo.
        Assert.Contains("CALL wms.stockout.Sales.exchangeLogisticsOrder [4,2,1,\"{\\\"receiver_name\\\":\\\"Bob\\\",\\\"receiver_mobile\\\":\\\"13800000000\\\"", output);
        Assert.Contains("\"0\",\"L9\",1,0,", output);
        Assert.Contains("CLOSE StockSalesChangeLogisticsWindow", output);
    }

    [Fact]
    public void ChangeLogisticsWithTheReceiverRestoredCanBeSentAgainAfterTheServerRefusedIt()
    {
        // The exchange reply is an error with code 1, so each confirm click ends in the server's
        // alert.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Logistics.salesAll': [{'logistics_id': 2, 'logistics_name': 'SF', 'ebill_api': 0}], "
            + "'setting.Logistics.checkIsSupportParentWaybill': {'json_value': 'false'}, 'wms.stockout.Sales.exchangeLogisticsOrder': {'error': '单号已被使用', 'code': 1}}}"),
            "open StockSalesChangeLogisticsWindow {\"stockoutID\": 4, \"logisticsID\": 2, \"isChangeLogistics\": true, \"tradeInfo\": {\"trade_id\": 8, "
            + "\"platform_id\": 1, \"shop_platform_id\": 69, \"receiver_name\": \"A**\", \"receiver_mobile\": \"138****0000\", \"receiver_address\": \"Road 1\"}}",
            "click #is_modify_info", "click #is_modify_info", "set #logistics_no L9", "click #btn_ok", "click #btn_ok", "quit");
        // The receiver arrives masked. Turning modify-info on and then off asks to restore the
        // original address, and the host answers yes.
        Assert.Contains("CONFIRM 是否放弃修改地址，将地址变更为原地址？ -> yes", output);
        Assert.DoesNotContain("放心购平台", output);
        // Two alerts from two clicks show the window stays open after a refusal and lets the same
        // request be sent again.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 单号已被使用"));
    }

    [Fact]
    public void SortingLightsNeedAChosenLightAndSaveTheLoadedLedLayout()
    {
        // The light config lists leds "5,7". Loading the LED layout turns light A1 off and then
        // sends one "#ffffff A:" entry for each listed led. Saving writes the same three fields
        // back for light 3.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.SortingLight.all': [{'rec_id': 3, 'light_no': 'A1'}], "
            + "'wms.stockout.SortingLight.getConfig': {'json_value': '{`leds`: `5,7`, `sdir`: false, `width`: 10}'}}}"),
            "open SortingLightQueryWindow", "click #btn_admin", "check #light_list > tr[data-rec_id=3]", "click #btn_led_index", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_admin\nALERT 请选择分拣灯\n", output);
        Assert.Contains("CALL wms.stockout.SortingLight.getConfig [3]\nCALL wms.stockout.SortingLight.offa [\"A1\"]\n"
            + "CALL wms.stockout.SortingLight.mturn [\"A1\",\"5 #ffffff A:7 #ffffff A:\",1]", output);
        Assert.Contains("CALL wms.stockout.SortingLight.setConfig [3,\"{\\\"leds\\\":\\\"5,7\\\",\\\"sdir\\\":false,\\\"width\\\":10}\"]", output);
    }

    [Fact]
    public void PickWaveConsignNeedsAScanAndSendsTheWavesStockoutsWithTheWeight()
    {
        // The first scan with an empty field is refused. Scanning PK1 finds wave 9 and its
        // stock-outs 21 and 22, which are consigned with the typed weight sent as the string
        // "1.5".
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.Sales.getPickListIfoByPickNo': {'rec_id': 9, 'status': 40, 'pick_no': 'PK1'}, "
            + "'wms.stockout.Sales.fetchStockoutNoByPickId': [{'rec_id': 21, 'stockout_no': 'S21'}, {'rec_id': 22, 'stockout_no': 'S22'}]}}"),
            "open PickListSendWindow", "click #scan_no", "set #edt_scan_no PK1", "click #scan_no", "set [field=weight] 1.5", "click #btn_confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #scan_no\nALERT 请扫描分拣波次！\n", output);
        Assert.Contains("CALL wms.stockout.Sales.getPickListIfoByPickNo [\"PK1\",0,0]\nCALL wms.stockout.Sales.fetchStockoutNoByPickId [9]", output);
        Assert.Contains("CALL wms.stockout.Sales.pickListConsign [\"[21,22]\",\"1.5\",-1,0,null,0]", output);
    }

    [Fact]
    public void PickOrderLogisticsSyncGreysUnacceptedOrdersAndSyncsTheCheckedOnes()
    {
        // Of the two loaded orders, the one with status 48 is shown greyed. Only the checked order
        // 21 is sent to the logistics sync, and its row carries no background.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.Sales.fetchByPicklistNo': [{'rec_id': 21, 'status': 79}, {'rec_id': 22, 'status': 48}]}}"),
            "open PickOrderPrintOrLogisticsSyncWindow \"PK1\"", "click #btn_logistics_sync_pick_order", "check #trade_list > tr[data-rec_id=21]",
            "click #btn_logistics_sync_pick_order", "dump #trade_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_logistics_sync_pick_order\nALERT 请选择订单\n", output);
        Assert.Contains("CALL wms.stockout.Sales.logisticsSync [\"[21]\"]\nALERT 预同步物流成功", output);
        Assert.Contains("[data-status=48] (background:gray)", output);
        Assert.DoesNotContain("[data-status=79] {checked} (background", output);
    }
}
