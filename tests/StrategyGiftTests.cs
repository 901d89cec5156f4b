/*
 * Drives the gift rule screens with canned shop and gift replies. It covers creating a rule from
 * the list, editing a rule that is running, the editor's checks before saving, batch editing
 * several rules, CRM property conditions and the customer attribute dialog. It also covers a trial
 * of all rules and the buyer area picker. Most tests import a gift by clicking the import_gift
 * button, with importQuery set to 5 under returns and the queryImport and getSpec replies from
 * Shops. Saves are checked through the JSON handed to insert, update or batchEditGiftRule.
 */
using Xunit;

// The gift rules of setting/strategy (赠品策略): the rule list and editor, the batch editor, the CRM
// property condition and the trial of all gift rules.
public class StrategyGiftTests
{
    /// <summary>
    /// Fragment shared by most tests: one shop, an import reply of spec 31 with num 2, and that
    /// spec's details. The spec becomes the imported gift.
    /// </summary>
    const string Shops = @"'setting.Shop.list': [{'id': 1, 'name': '店1'}], 'setting.Shop.mine': [{'shop_id': 1}], 'setting.Shop.hasRightList': [{'shop_id': 1}],
        'setting.strategy.GiftRule.queryImport': [{'type': 1, 'target_id': 31, 'num': 2}],
        'setting.strategy.GiftRule.getSpec': {'spec_id': 31, 'spec_no': 'Z1', 'goods_no': 'G01', 'goods_name': '赠品袋', 'spec_name': '红', 'spec_code': 'c1'}";

    [Fact]
    public void AGiftRuleIsCreatedFromTheListWithItsGifts()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Shops + @", 'setting.strategy.GiftRule.insert': {'json_value': '55'},
            'setting.strategy.GiftRule.query': [{'id': 7, 'rule_no': 'G1', 'rule_name': '满赠', 'status': 1}]}, 'returns': {'importQuery': 5}}"),
            "open GiftRuleWindow", "click #btn_add", "set [field=rule_name] 满100送袋", "set [field=rule_group] 1", "set [field=rule_priority] 3",
            "set #sel_shop 1", "set [field=start_time] 2026-01-01 00:00:00", "click [import_code=import_gift] button", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Adding a rule from the list calls checkRuleMaxCount with no arguments.
        Assert.Contains("CALL setting.strategy.GiftRule.checkRuleMaxCount []", output);
        // Conditions 4 and 5 (validity and shop) are flags 4 and 5 from the right of the rule type string.
        Assert.Contains("\\\"rule_type\\\":\\\"0000000000000000000000000000000000000000000011000\\\"", output);
        // The end time left blank goes as the zero datetime, and the chosen shop goes as a
        // comma-separated string.
        Assert.Contains("\\\"start_time\\\":\\\"2026-01-01 00:00:00\\\",\\\"end_time\\\":\\\"0000-00-00 00:00:00\\\",\\\"shop_list\\\":\\\"1\\\"", output);
        // The gift list is the third of four arrays. The imported spec 31 goes with gift_num 2 and
        // priority 11, and after the save alert the editor closes with the value 1.
        Assert.Contains("\"[]\",\"[]\",\"[{\\\"gift_num\\\":2,\\\"is_suite\\\":0,\\\"priority\\\":11,\\\"rec_id\\\":31,\\\"deleted\\\":0}]\",\"[]\"]\nALERT 保存成功！\nCLOSE GiftRuleEditWindow 1", output);
        // Exactly two list queries run across the window's opening and the save.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.GiftRule.query "));
    }

    [Fact]
    public void ARuleInUseIsLoadedAndUpdatedAfterConfirmation()
    {
        // Status 0 in the open arguments marks the rule as running, which leads to the
        // confirmation before update. The loaded send counts are 3 and 4, with -99 for both trade
        // count bounds.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Shops + @", 'setting.Shop.all': [{'id': 1, 'name': '店1'}],
            'setting.strategy.GiftRule.getAdapter': [{'id': 7, 'rule_no': 'G1', 'rule_name': '满赠', 'rule_group': '1', 'rule_priority': '2', 'rule_type': '4,5', 'shop_list': '1',
              'gift_list_seq': 0, 'min_customer_trade_count': -99, 'max_customer_trade_count': -99, 'cur_gift_send_count': 3, 'cur_gift_send_pack_count': 4, 'crm_prop_json': ''}],
            'setting.strategy.GiftRule.getSendGoods [7,11]': [{'id': 31, 'spec_no': 'Z1', 'goods_name': '赠品袋', 'gift_num': 1, 'is_suite': 0}],
            'setting.strategy.GiftRule.getBuyerAreaList': [{'province_id': 11, 'city_id': 1101, 'province': '北京', 'city': '北京市'}]}}"),
            "open GiftRuleEditWindow {'RuleId': 7, 'RuleSetId': 2, 'Status': 0}".Replace('\'', '"'), "dump #buyer_area", "set [field=cur_gift_send_count] 0", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.GiftRule.getSendGoods [7,14]", output);
        // The buyer area text joins each province and city with a space and ends every pair with a
        // comma. The field stays readonly and not_update.
        Assert.Contains("#buyer_area[readonly][not_update] = 北京 北京市,", output);
        Assert.Contains("CONFIRM 该策略正在执行中，是否确认修改 -> yes", output);
        // The new-customer marker goes back as -99; a send count left as loaded is flagged as not updated.
        Assert.Contains("CALL setting.strategy.GiftRule.update [7,\"{\\\"rule_no\\\":\\\"G1\\\"", output);
        Assert.Contains("\\\"min_customer_trade_count\\\":-99,\\\"max_customer_trade_count\\\":-99,", output);
        Assert.Contains("\\\"cur_gift_send_pack_count_not_updated\\\":1}\",\"[{\\\"province_id\\\":11,\\\"city_id\\\":1101,", output);
        Assert.DoesNotContain("cur_gift_send_count_not_updated", output);
    }

    [Fact]
    public void TheEditorRefusesIncompleteRulesBeforeSaving()
    {
        // The script corrects one field per save, so each check is reached in turn: group,
        // priority, gifts, random list, mixed-buy list, shop, then shop and validity. "answer no"
        // sets the reply to the confirmation raised by the next save.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Shops + @"}, 'returns': {'importQuery': 5}}"),
            "open GiftRuleEditWindow {\"RuleId\": 0, \"RuleSetId\": 2, \"Status\": 1}", "set [field=rule_name] R", "set [field=rule_group] 1a", "click #btn_save",
            "set [field=rule_group] 1", "set [field=rule_priority] 200", "click #btn_save", "set [field=rule_priority] 3", "click #btn_save",
            "click [import_code=import_gift] button", "set [field=gift_list_seq] 2", "click #btn_save", "set [field=gift_list_seq] 7", "answer no", "click #btn_save",
            "set [field=gift_list_seq] 0", "click #btn_save", "set #sel_shop 1", "click #sel_rule option[value=5]", "dismiss #sel_rule", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A group of 1a is not an integer, and a priority of 200 falls outside 0 to 127.
        Assert.Contains("ALERT 分组请填写整数", output);
        Assert.Contains("ALERT 优先级范围0-127", output);
        Assert.Contains("ALERT 请选择赠品", output);
        // Random sending needs at least two gifts in list 1.
        Assert.Contains("ALERT 提示:您设置了随机赠送赠品列表1中的货品，但是赠品列表1中货品只有1条", output);
        Assert.Contains("CONFIRM 当前混拍赠送方式下，赠品列表无效，是否清空赠品列表? -> no", output);
        // After the list is kept, the same save stops on the multiply rule for a gift_list_seq of
        // 7.
        Assert.Contains("ALERT 只有选择“指定货品数量倍增”，且开启倍增，才能选择“同款送同款,混拍送低价”", output);
        Assert.Contains("ALERT 规则条件勾选了店铺，请选择店铺！", output);
        // Clicking option 5 of #sel_rule changes the conditions, so the last save fails on the
        // shop and validity rule instead of the shop choice.
        Assert.Contains("ALERT 赠品策略必须设置店铺和策略有效期，请重新编辑！", output);
        // No attempt reaches insert, so every one of these checks stops the save.
        Assert.DoesNotContain("GiftRule.insert", output);
    }

    [Fact]
    public void SelectedRulesAreBatchEditedAndTheirFailuresListed()
    {
        // Rule 7 has status 0 and rule 8 status 1. One rule in status 0 among the selection is
        // enough for the batch confirmation.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 1, 'name': '店1'}, {'id': 2, 'name': '店2'}],
            'setting.strategy.GiftRule.query': [{'id': 7, 'rule_no': 'G1', 'status': 0}, {'id': 8, 'rule_no': 'G2', 'status': 1}],
            'setting.strategy.GiftRule.batchEditGiftRule': [{'no': 'G2', 'error': '策略已删除'}]}}"),
            "open GiftRuleWindow", "check #rule_list > tr[rec_id=7]", "check #rule_list > tr[rec_id=8]", "click #mnu_batch_edit_process",
            "click #sel_rule option[value=5]", "dismiss #sel_rule", "click #btn_save", "set [field=shop_operate_type] 2", "set #sel_shop 1,2", "click #btn_save", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 批量选中的策略存在正在执行的策略，是否确认批量修改？ -> yes", output);
        // A shop change needs its operate type first.
        Assert.Contains("ALERT 请选择店铺列表操作方式", output);
        // The checked ids 7 and 8 go as a JSON array string, and the edited fields follow in a
        // second JSON argument.
        Assert.Contains("CALL setting.strategy.GiftRule.batchEditGiftRule [\"[7,8]\",\"{\\\"rule_type\\\":\\\"00000000000000000000000000000000000000000011000\\\",", output);
        // Unlike the editor's comma string, the batch shop list goes as a number array together
        // with operate type 2.
        Assert.Contains("\\\"shop_operate_type\\\":2,\\\"shop_list\\\":[1,2],", output);
        Assert.Contains("OPEN ErrorListWindow", output);
        // The failure the batch call returns for G2 is listed in the error list window.
        Assert.Contains("策略已删除", output);
    }

    [Fact]
    public void CrmPropertyConditionsAreCheckedAndSavedWithTheRule()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Shops + @", 'setting.strategy.GiftRule.insert': {'json_value': '55'},
            'crm.Customer.queryCrmAttr': [{'prop_name': 'Age', 'prop_type': 0, 'prop_values': ''}, {'prop_name': 'Level', 'prop_type': 2, 'prop_values': '金,银,铜'},
              {'prop_name': 'Birthday', 'prop_type': 3, 'prop_values': ''}]}, 'returns': {'importQuery': 5}}"),
            "open GiftRuleEditWindow {\"RuleId\": 0, \"RuleSetId\": 2, \"Status\": 1}", "click #btn_crm_prop_set",
            "click #use_prop option[value=age]", "click #use_prop option[value=level]", "dismiss #use_prop",
            "set [prop_name=age]>[field=min] 30", "set [prop_name=age]>[field=max] 20", "click #btn_save", "set [prop_name=age]>[field=max] 0",
            "click [prop_name=level] [field=checks] option[value=1]", "click #btn_save",
            "set [field=rule_name] R", "set #sel_shop 1", "click [import_code=import_gift] button", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A minimum of 30 against a maximum of 20 is refused by the first save.
        Assert.Contains("ALERT age 数值条件最小值不能大于最大值", output);
        // A maximum of 0 is no upper bound; options are saved by their text.
        Assert.Contains("\\\"crm_prop_json\\\":\\\"{\\\\\\\"age\\\\\\\":{\\\\\\\"prop_type\\\\\\\":0,\\\\\\\"min\\\\\\\":30.0,\\\\\\\"max\\\\\\\":0.0},"
            + "\\\\\\\"level\\\\\\\":{\\\\\\\"prop_type\\\\\\\":2,\\\\\\\"use_type\\\\\\\":0,\\\\\\\"checks\\\\\\\":\\\\\\\"\\\\u94f6\\\\\\\"}}\\\"", output);
        // Birthday was offered but not chosen, so it must not appear anywhere after the insert
        // call.
        Assert.DoesNotContain("birthday", output.Substring(output.IndexOf("GiftRule.insert")));
    }

    [Fact]
    public void TheCustomerAttributeDialogShowsSavedValuesAndDefaults()
    {
        // Saved values arrive in jsonStr keyed by lower-case property names. vip and tags take
        // theirs, while Note has none and shows its default.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'crm.Customer.queryCrmAttr': [{'prop_name': 'Note', 'prop_type': 0, 'default_prop_value': '无', 'prop_values': ''},
            {'prop_name': 'VIP', 'prop_type': 1, 'default_prop_value': '银', 'prop_values': '金,银'}, {'prop_name': 'Tags', 'prop_type': 2, 'default_prop_value': '', 'prop_values': 'a,b,c'}]}}"),
            "open CustomerAttrInfoWindow {\"jsonStr\": \"{\\\"vip\\\":\\\"金\\\",\\\"tags\\\":\\\"a,c\\\"}\"}", "dump #content", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("edit \"无\"", output);
        // The saved vip value is shown as caption 0, the first entry of the VIP values.
        Assert.Contains("caption[value=0] \"金\"", output);
        // The saved tags a,c are selected as indexes 0 and 2 of a,b,c.
        Assert.Contains("widget[type=select-dropdown][multiple] = 0,2", output);
        Assert.Contains("CLOSE CustomerAttrInfoWindow", output);
    }

    [Fact]
    public void AllGiftRulesAreTriedOnTheLastTradeAndARuleOpened()
    {
        // Local config keeps the last trial's rule set 2, its trade and its order lines, which
        // #btn_use_last_info restores.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Shops + @", 'setting.strategy.GiftRule.getRuleSetList': [{'id': 2, 'name': '默认组'}],
            'setting.Warehouse.mine': [{'id': 3, 'name': '仓3'}], 'setting.strategy.GiftRule.getAdapter': [{'id': 7, 'rule_name': '满赠', 'rule_type': '4,5'}],
            'setting.strategy.GiftRule.trialAllGiftRule': [{'rule_id': 7, 'rule_set_id': 2, 'rule_no': 'G1', 'rule_name': '满赠', 'goods_name': '赠品袋', 'num': 1}]},
            'local': {'config': [{'key': 'trail_set_id', 'value': '2'},
              {'key': 'trail_trade_info', 'value': '{`shop_id`:1,`warehouse_id`:3,`trade_time`:`2026-05-01 10:00:00`,`pay_time`:`2026-05-01 10:05:00`,`cs_remark`:``,`buyer_message`:``}'},
              {'key': 'trail_trade_order_info', 'value': '[{`spec_id`:31,`suite_id`:0,`suite_num`:0,`num`:2,`share_amount`:50}]'}]}}"),
            "open GiftRuleWindow", "click #btn_trial_all_gift_rule", "click #btn_trial", "click #btn_use_last_info", "set #num_temp 4",
            "dump #gift_list", "click #btn_trial", "click #operate", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Trying before the last info is loaded fails, because no rule set is chosen yet.
        Assert.Contains("ALERT 策略集不能为空", output);
        // The unit price follows the quantity: 50 / 4.
        Assert.Contains("td[field=share_price] \"12.5\"", output);
        // The order line carries the new quantity 4 with share_amount still 50, and rule set 2 is
        // passed last.
        Assert.Contains("CALL setting.strategy.GiftRule.trialAllGiftRule [\"{\\\"shop_id\\\":1,\\\"warehouse_id\\\":3,\\\"trade_time\\\":\\\"2026-05-01 10:00:00\\\",\\\"pay_time\\\":\\\"2026-05-01 10:05:00\\\",\\\"cs_remark\\\":\\\"\\\",\\\"buyer_message\\\":\\\"\\\"}\",\"[{\\\"spec_id\\\":31,\\\"suite_id\\\":0,\\\"suite_num\\\":0,\\\"num\\\":4,\\\"share_amount\\\":50.0}]\",2]", output);
        // Clicking #operate on the trial result opens that rule's editor modally. The editor then
        // loads all shops and rule 7.
        Assert.Contains("OPEN GiftRuleEditWindow modal\nCALL setting.Shop.all []\nCALL setting.strategy.GiftRule.getAdapter [7]", output);
    }

    [Fact]
    public void TheBuyerAreaComesBackWithTheCitiesPickedInTheAreaTree()
    {
        // Provinces and cities come from the local tables, with two cities under each province.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Shops + @"}, 'local': {'province': [{'province_id': 32, 'name': '江苏'}, {'province_id': 33, 'name': '浙江'}],
            'city': [{'city_id': 3201, 'name': '南京', 'province_id': 32}, {'city_id': 3205, 'name': '苏州', 'province_id': 32},
              {'city_id': 3301, 'name': '杭州', 'province_id': 33}, {'city_id': 3302, 'name': '宁波', 'province_id': 33}]}}"),
            "open GiftRuleEditWindow {\"RuleId\": 0, \"RuleSetId\": 2, \"Status\": 1}", "click #btn_add_area", "click #area_tree option[value=3302]",
            "click #area_tree option[value=32]", "click #area_tree option[value=3205]", "click #btn_save", "dump #buyer_area", "quit");
        Assert.DoesNotContain("ERROR", output);
        // 宁波 leaves 浙江 incomplete; 江苏 checks its cities, and 苏州 unchecked leaves it incomplete: the picker takes the cities of both.
        Assert.Contains("#buyer_area[readonly][not_update] = 江苏 南京,浙江 宁波,", output);
    }
}
