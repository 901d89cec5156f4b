/*
 * Drives the purchase screens through HostRunner.Run, which takes mocked service replies built by
 * HostRunner.Json and a script of UI steps; each test then asserts on the returned transcript of
 * CALL, ALERT, CONFIRM, OPEN and CLOSE lines. Orders are reached from four places: the daily
 * warning, its purchase list, smart purchase and the slow-moving analysis. Each path is first held
 * by the same gate: exactly one warehouse must be in force for the last search. It then posts
 * insertPurchase or insertPurchaseReturn with only the rows that have a provider and a quantity.
 * The remark, trial and flag settings windows are checked for refusing empty or out-of-range input
 * before any call is sent.
 */
using Xunit;

// purchase/purchase_auto: the daily warning (每日预警) with its batch purchase and purchase list (采购列表), purchase by
// goods with the provider goods remark and the purchase trial (采购试算); smart purchase (智能采购) from its conditions with
// the warehouse and provider dialog (开采购单选择仓库和供应商); the slow-moving goods analysis with its high-priority flag
// settings (高优先级滞销货品设置).
public class PurBAutoTests
{
    /// <summary>
    /// Shared replies for the daily warning tests. Row 11 is short by 5 (num -5) at provider 6, and
    /// row 12 has provider_id 0. insertPurchase answers with one order, so each ordering path shows
    /// which rows reach the payload.
    /// </summary>
    const string Day = "{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}, {'id': 4, 'name': '分仓'}],  'purchase.PurchaseAlarm.query': [{'rec_id': 11, 'spec_id': 11, 'provider_id': 6, 'provider_name': '木材厂', 'provider_no': 'P6', 'spec_no': 'A1', 'goods_name': '杯子', 'num': '-5', 'num2': '1', 'min_purchase_num': '2', 'unit_ratio': '5'},                                   {'rec_id': 12, 'spec_id': 12, 'provider_id': 0, 'spec_no': 'A2', 'num': '3'}],  'purchase.PurchaseAlarm.insertPurchase': [{'purchase_no': 'CG1', 'provider_id': 6, 'provider_name': '木材厂', 'provider_no': 'P6', 'goods_type_count': 1, 'goods_count': 5, 'goods_fee': 50}]},  'local': {'config': [{'key': 'cfg_fenxiao_left_over_goods_suggest_show', 'value': '0'}]}}";

    [Fact]
    public void DailyWarningPurchasesInBatchOnlyForOneRecalculatedWarehouseAndFromItsPurchaseList()
    {
        var output = HostRunner.Run(HostRunner.Json(Day),
            "open PurchaseDayWarningWindow", "click #btn_search", "click #btn_bulk_purchase", "set #warehouse_id 3,4", "click #btn_search",
            "check #purchase_auto_spec_list1>tr[rec_id=11]", "click #btn_bulk_purchase", "set #warehouse_id 3", "click #btn_bulk_purchase",
            "click #btn_search", "check #purchase_auto_spec_list1>tr[rec_id=11]", "check #purchase_auto_spec_list1>tr[rec_id=12]", "click #btn_bulk_purchase", "close",
            "click #mnu_add_spec_to_purchase_list", "click #btn_purchase_list", "dump #purchase_list", "check #purchase_list>tr:nth-child(2)", "click #opt_select_purchase",
            "set [qp=warehouse_id] 3", "click #opt_select_purchase", "close", "close", "dump #note_count", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Two refusals in all: one after the search with no warehouse and one after the search
        // over 3,4. Because there are exactly two, the later search with warehouse 3 must be what
        // clears the gate.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择一个仓库并重新计算"));
        // The multi-warehouse choice is sent as the string "3,4" with warehouse_id2 "0". Only the
        // prefix is matched, as more conditions follow in the payload.
        Assert.Contains("CALL purchase.PurchaseAlarm.query [\"{\\\"warehouse_id\\\":\\\"3,4\\\",\\\"warehouse_id2\\\":\\\"0\\\",", output);
        // A warehouse changed after the search must be searched again.
        Assert.Contains("> click #btn_bulk_purchase\nALERT 请重新计算", output);
        // Rows without a provider are left out; the shortage is bought as a positive number.
        Assert.Equal(2, HostRunner.Count(output, "CALL purchase.PurchaseAlarm.insertPurchase [3,\"[{\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"num\\\":5.0,\\\"purchase_page\\\":\\\"purchaseDayWarning\\\"}]\"]\nOPEN ErrorListWindow"));
        // The dumped purchase list shows row 11's shortage as 5.0, the same positive number that
        // goes into the order.
        Assert.Contains("td[field=num] \"5.0\"", output);
        // Ordering from the list has its own warehouse field, [qp=warehouse_id], which is empty
        // until it is set to 3, so the first try is refused.
        Assert.Contains("> click #opt_select_purchase\nALERT 请选择一个仓库", output);
        Assert.Contains("CLOSE PurchaseListWindow 2", output);
        // The badge reads 1 at the end. Rows 11 and 12 were both added to the purchase list, row
        // 11 was ordered from it, and ordered rows leave the list, as the next test shows.
        Assert.Contains("span#note_count \"1\"", output);
    }

    [Fact]
    public void PurchaseListKeepsTheRowsOfAnOrderedProviderThatHadNothingToBuy()
    {
        var output = HostRunner.Run(HostRunner.Json(Day),
            "open PurchaseListWindow {\"ProviderGoodsInfo\": {\"11+6\": {\"providerNo\": \"P6\", \"providerName\": \"木材厂\", \"specNo\": \"A1\", \"goodsName\": \"杯子\", \"goodsNo\": \"G1\", \"specName\": \"\", \"specCode\": \"\", \"num\": 5, \"num2\": 1, \"minPurchaseNum\": 0, \"providerId\": 6, \"specId\": 11, \"unit_ratio\": 5},"
            + " \"12+6\": {\"providerNo\": \"P6\", \"providerName\": \"木材厂\", \"specNo\": \"A2\", \"goodsName\": \"碗\", \"goodsNo\": \"G2\", \"specName\": \"\", \"specCode\": \"\", \"num\": 0, \"num2\": 0, \"minPurchaseNum\": 0, \"providerId\": 6, \"specId\": 12, \"unit_ratio\": 1}}}",
            "set [qp=warehouse_id] 3", "check #purchase_list>tr:nth-child(2)", "check #purchase_list>tr:nth-child(3)", "click #opt_select_purchase", "close",
            "dump #purchase_list td[field=spec_no]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Both rows were checked, yet the payload holds only spec 11 with 5.0: checking a row of
        // quantity 0 adds nothing to the order.
        Assert.Contains("CALL purchase.PurchaseAlarm.insertPurchase [3,\"[{\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"num\\\":5.0,\\\"purchase_page\\\":\\\"purchaseDayWarning\\\"}]\"]", output);
        // The ordered row leaves the list; the provider's row of quantity 0 was not ordered and stays.
        Assert.DoesNotContain("td.readonly[field=spec_no] \"A1\"", output);
        Assert.Contains("td.readonly[field=spec_no] \"A2\"", output);
    }

    [Fact]
    public void SmartPurchaseSavesItsConditionsAndBuysForOneWarehouseOrThroughTheProviderDialog()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}, {'id': 4, 'name': '分仓'}],  'setting.PurchaseProvider.listByRight': [{'id': 6, 'name': '木材厂'}],  'purchase.PurchaseAlarm.autoquery': [{'rec_id': 11, 'provider_id': 6, 'spec_no': 'A1', 'num': '4'}, {'rec_id': 12, 'provider_id': 0, 'spec_no': 'A2', 'num': '2'}],  'purchase.PurchaseAlarm.insertPurchase': [{'purchase_no': 'CG1', 'provider_id': 6, 'provider_name': '木材厂', 'provider_no': 'P6', 'goods_type_count': 1, 'goods_count': 4, 'goods_fee': 40}]}}"),
            "open PurchaseAutoConditionWindow {\"type\":\"alarm\",\"handleType\":\"btn_bulk_purchase\"}", "click #btn_save", "set #sel_ware_alarm 3,4", "click #btn_save",
            "click #btn_bulk_purchase", "close", "set #sel_ware_alarm 3", "click #btn_save", "click #btn_bulk_purchase",
            "check #purchase_auto_spec_list>tr[rec_id=11]", "check #purchase_auto_spec_list>tr[rec_id=12]", "click #btn_bulk_purchase", "close", "close", "close",
            "open PurchaseAutoConditionWindow {\"type\":\"custom\",\"handleType\":\"btn_purchase\",\"providerID\":6}", "set #sel_ware_custom 3",
            "set [field=sales_days] 30", "click #btn_save", "check #purchase_auto_spec_list>tr[rec_id=11]", "click #btn_purchase",
            "set #sel_provider 0", "click #btn_save", "set #sel_provider 6", "set #sel_ware 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_save\nALERT 请选择采购仓库", output);
        // Saving writes the conditions to the system setting purchase_alarm_condition before the
        // alarm window opens; include_transit goes as false next to the warehouse string.
        Assert.Contains("CALL setting.SysSetting.set [\"purchase_alarm_condition\",\"{\\\"include_transit\\\":false,\\\"sel_ware_alarm\\\":\\\"3,4\\\"}\",\"system\"]\nOPEN PurchaseAlarmWindow modal", output);
        // The query takes the saved conditions plus type and handleType from the opening
        // arguments. provider_id is "0" here because this window was opened without providerID;
        // the custom run below, opened with 6, sends "6".
        Assert.Contains("CALL purchase.PurchaseAlarm.autoquery [\"{\\\"provider_id\\\":\\\"0\\\",\\\"type\\\":\\\"alarm\\\",\\\"include_transit\\\":false,\\\"sel_ware_alarm\\\":\\\"3,4\\\",\\\"handleType\\\":\\\"btn_bulk_purchase\\\"}\"]", output);
        // After the search over 3,4, the alarm list refuses a bulk purchase with the same
        // recalculate message as the daily warning.
        Assert.Contains("> click #btn_bulk_purchase\nALERT 请选择一个仓库并重新计算", output);
        // With warehouse 3 saved but nothing checked, the refusal asks for goods instead.
        Assert.Contains("> click #btn_bulk_purchase\nALERT 请选择要采购的货品", output);
        // With both rows checked, only row 11 (provider 6) is ordered, as 4.0 from its num '4';
        // row 12 has provider_id 0. The purchase_page here is purchaseOrderMgr, not the
        // purchaseDayWarning sent by the daily warning window.
        Assert.Contains("CALL purchase.PurchaseAlarm.insertPurchase [3,\"[{\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"num\\\":4.0,\\\"purchase_page\\\":\\\"purchaseOrderMgr\\\"}]\"]\nOPEN ErrorListWindow", output);
        // Custom mode sends the providerID 6 from the opening arguments as the string "6", and
        // sales_days as the number 30.
        Assert.Contains("CALL purchase.PurchaseAlarm.autoquery [\"{\\\"provider_id\\\":\\\"6\\\",\\\"type\\\":\\\"custom\\\",\\\"sales_days\\\":30,", output);
        // The provider dialog is refused while sel_provider is 0, and no call follows the alert
        // before the next script step.
        Assert.Contains("> click #btn_save\nALERT 请选择供应商\n>", output);
        // The successful save closes three windows, innermost first: the provider dialog, then the
        // alarm list, then the condition window.
        Assert.Contains("CLOSE PurchaseOrderSelectProviderWindow 1\nCLOSE PurchaseAlarmWindow 1\nCLOSE PurchaseAutoConditionWindow", output);
    }

    [Fact]
    public void SlowMovingGoodsAreFlaggedReturnedAndTheirFlagSettingsNeedAtLeastOneDay()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`purchase_alarm_stock_flag_auto_set`:`0`,`purchase_alarm_stock_flag_alarm_days`:`30`,`purchase_alarm_stock_flag_alarm_num`:`1`,`purchase_alarm_stock_flag_cancel_days`:`30`,`purchase_alarm_stock_flag_cancel_num`:`5`}'},  'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}, {'id': 4, 'name': '分仓'}],  'purchase.PurchaseAlarm.stockWarningQueryBySpec': [{'rec_id': 11, 'spec_id': 11, 'provider_id': 6, 'spec_no': 'A1', 'available_num': '8'}],  'purchase.PurchaseAlarm.checkUnmarketableFlagSalesNum': {'json_value': '`A1`'},  'purchase.PurchaseAlarm.insertPurchaseReturn': []},  'local': {'config': [{'key': 'cfg_fenxiao_left_over_goods_suggest_show', 'value': '0'}]}}"),
            "open PurchaseStockWarningWindow", "set #warehouse_id 3,4", "click #btn_search",
            "check #purchase_auto_spec_list>tr[rec_id=11]", "click #mnu_unmarketable_flag_set", "dump #purchase_auto_spec_list>tr[rec_id=11]>td[field=unmarketable_flag]",
            "click #btn_bulk_purchase", "set #warehouse_id 3", "click #btn_search", "check #purchase_auto_spec_list>tr[rec_id=11]", "click #btn_bulk_purchase",
            "click #btn_unmarketable_flag_setting", "check [key=purchase_alarm_stock_flag_auto_set]", "set [key=purchase_alarm_stock_flag_alarm_days] 0", "click #btn_save",
            "set [key=purchase_alarm_stock_flag_alarm_days] 60", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search sends group_by_type 1 and temp_goods_label "0" along with the warehouse
        // string and provider "0".
        Assert.Contains("CALL purchase.PurchaseAlarm.stockWarningQueryBySpec [\"{\\\"warehouse_id\\\":\\\"3,4\\\",\\\"provider_id\\\":\\\"0\\\",\\\"temp_goods_label\\\":\\\"0\\\",\\\"group_by_type\\\":1}\"]", output);
        // Flagging across 3,4 first asks to confirm the multiple warehouses, then runs the sales
        // check, whose reply A1 is named in a second confirm. With both answered yes, the flag is
        // set with the same ids and warehouses and the value 2.
        Assert.Contains("CONFIRM 当前选择多仓货品，将同时标记所有选中仓库中存在记录的信息，是否继续？ -> yes\nCALL purchase.PurchaseAlarm.checkUnmarketableFlagSalesNum [\"[11]\",\"3,4\"]\nCONFIRM A1 销量不符合标记标准，是否继续？ -> yes\nCALL purchase.PurchaseAlarm.batchSetUnmarketableFlag [\"[11]\",\"3,4\",2]", output);
        // The row's flag cell is refreshed to 是(手动标记) after the flag call.
        Assert.Contains("td[field=unmarketable_flag] \"是(手动标记)\"", output);
        Assert.Contains("> click #btn_bulk_purchase\nALERT 请选择一个仓库并重新计算", output);
        // The return posts available_num 8 as 8.0 and carries no purchase_page, unlike
        // insertPurchase.
        Assert.Contains("CALL purchase.PurchaseAlarm.insertPurchaseReturn [3,\"[{\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"num\\\":8.0}]\"]", output);
        // With auto set checked, alarm_days 0 is refused, and nothing is written.
        Assert.Contains("> click #btn_save\nALERT 开启自动判断时，天数判断必须大于等于1", output);
        // Only the changed settings are written.
        Assert.Contains("CALL setting.SysSetting.set [\"purchase_alarm_stock_flag_auto_set\",1,\"system\"]\nCALL setting.SysSetting.set [\"purchase_alarm_stock_flag_alarm_days\",\"60\",\"system\"]\nCLOSE PurchaseStockWarningFlagSettingWindow 1", output);
    }

    [Fact]
    public void PurchaseByGoodsUpdatesRemarksAndTheTrialCountsSalesDaysBeforeBuying()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],  'purchase.PurchaseAlarm.query': [{'rec_id': 11, 'spec_id': 11, 'provider_id': 6, 'provider_name': '木材厂', 'provider_no': 'P6', 'spec_no': 'A1', 'num': '-5', 'unit_ratio': '5'}],  'purchase.PurchaseAlarm.queryPurchaseByGoods': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'A1', 'num': '4', 'unit_ratio': '2'}, {'rec_id': 12, 'spec_id': 12, 'spec_no': 'A2', 'num': '0', 'unit_ratio': '1'}],  'setting.PurchaseProvider.listByRight': [{'id': 6, 'name': '木材厂'}], 'purchase.PurchaseAlarm.trySalesDays': {'json_value': '12'}},  'local': {'config': [{'key': 'cfg_fenxiao_left_over_goods_suggest_show', 'value': '0'}]}}"),
            "open PurchaseDayWarningWindow", "set #warehouse_id 3", "click #btn_search", "check #purchase_auto_spec_list1>tr[rec_id=11]", "click #mnu_purchase_by_goods",
            "check #purchase_list>tr[rec_id=11]", "click #mnu_update_pg_remark", "click #btn_save", "set [field=pg_remark] 常用", "click #btn_save", "close",
            "check #purchase_auto_spec_list1>tr[rec_id=11]", "click #mnu_purchase_try_spreadsheet", "set #purchase_list>tr>td>edit[field=try_num] 20",
            "dump #purchase_list>tr>td[field=try_days]", "check #purchase_list>tr", "click #btn_bulk_purchase", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The by-goods query sends warehouse 3 twice, as the string warehouse_id and the array
        // warehouse_ids. It takes provider_id 6 as a number from the checked row, and sales_days
        // is null.
        Assert.Contains("CALL purchase.PurchaseAlarm.queryPurchaseByGoods [\"{\\\"warehouse_id\\\":\\\"3\\\",\\\"warehouse_ids\\\":[3],\\\"sales_days_add_safe_days\\\":false,\\\"sales_days\\\":null,\\\"provider_id\\\":6,", output);
        // An empty remark is refused before anything is sent.
        Assert.Contains("> click #btn_save\nALERT 备注信息为空\n>", output);
        // One updateRemarks call in all: the empty save sent nothing, and the save with 常用 sent
        // one.
        Assert.Equal(1, HostRunner.Count(output, "CALL purchase.ProviderGoods.updateRemarks"));
        // The call carries the provider id and name, the checked spec ids as a JSON string, and
        // the remark. The remark window closes with result 1 after the success alert.
        Assert.Contains("CALL purchase.ProviderGoods.updateRemarks [6,\"木材厂\",\"[11]\",\"常用\"]\nALERT 修改成功！\nCLOSE UpdatePgRemarksWindow 1", output);
        // The trial sends try_num 20 for spec 11 with mode 1. Here warehouse_id is 0 and the
        // warehouse list goes as the string "3" in warehouse_ids, not as an array.
        Assert.Contains("CALL purchase.PurchaseAlarm.trySalesDays [\"{\\\"spec_id\\\":11,\\\"warehouse_id\\\":0,\\\"warehouse_ids\\\":\\\"3\\\",\\\"mode\\\":1,\\\"try_num\\\":20}\"]", output);
        // The try_days cell is read-only and shows the reply 12.
        Assert.Contains("td.readonly[field=try_days] \"12\"", output);
        // The order takes the trial quantity 20.0, not the shortage of 5 from the daily warning
        // row.
        Assert.Contains("CALL purchase.PurchaseAlarm.insertPurchase [3,\"[{\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"num\\\":20.0,\\\"purchase_page\\\":\\\"purchaseDayWarning\\\"}]\"]", output);
    }
}
