/*
 * xUnit tests that drive the assistant windows through HostRunner and check the transcript it
 * returns. Each test builds a map of canned service answers and runs a script of open, click, set,
 * check, dump, answer and quit commands. It then asserts on the CALL, ALERT, CONFIRM and dump
 * lines in that transcript. The tests share no state apart from the Merge answer fragment, and
 * each opens its own window.
 */
using Xunit;

// Order check assistant (sales/trade_check, tc-b's half): the run of chosen assistant rules in order, and the
// merge, split and replace rule editors with their refusals, their loading of a saved rule and their run.
public class TradeCheckBRuleTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    [Fact]
    public void AssistantRunsTheChosenRulesInTheirOrder()
    {
        // Two rules are added and then reordered. The first btn_exe click comes before any rule is
        // chosen, and the first move-up comes before any row is checked, so each should only raise
        // an alert.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuickOperate.queryRuleList': [{'id': 3, 'name': 'R3'}, {'id': 7, 'name': 'R7'}],"
            + "'sales.TradeQuickOperate.batchQueryRuleList': [{'rule_id': 3, 'rule_name': 'R3'}, {'rule_id': 7, 'rule_name': 'R7'}]}}"),
            "open TradeQuickOperateWindow {\"tradeIdList\": [1, 2]}", "click #btn_exe", "click #operate > li[operate_type=\"2\"]",
            "click #rule_list > option[value=\"3\"]", "click #rule_list > option[value=\"7\"]", "click #btn_add_rule", "click #btn_add_rule",
            "click #btn_moveup", "check #rule_choosed_list > tr[rec_id=7]", "click #btn_moveup", "dump #rule_choosed_list", "click #btn_exe", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_exe\nALERT 请先选择要执行的策略", output);
        // The list is queried with 2, the operate_type of the clicked li, which the earlier
        // btn_exe click had not yet chosen.
        Assert.Contains("CALL sales.TradeQuickOperate.queryRuleList [2]", output);
        // Adding rules 3 and 7 should fetch both through a single batch call. The ids are sent as
        // one JSON array string rather than as separate arguments.
        Assert.Equal(1, HostRunner.Count(output, "CALL sales.TradeQuickOperate.batchQueryRuleList [\"[3,7]\"]"));
        Assert.Contains("ALERT 请选择行！", output);
        // Once R7 is checked, a single move-up puts it first, so its rule_seq reads 1.
        Assert.Contains("tr[rec_id=7][data-rule_id=7] {checked}\n      td[field=rule_seq] \"1\"\n      td[field=rule_name] \"R7\"", output);
        // The run sends the chosen order as "[7,3]", not the order of adding, and sends the trade
        // ids opened with as "[1,2]".
        Assert.Contains("CALL sales.TradeQuickOperate.batchInsertTask [2,\"[7,3]\",null,\"[1,2]\"]\nALERT 执行成功,请稍后在执行结果界面查看", output);
    }

    /// <summary>
    /// These answers are shared by the merge tests. The setting returns order_allow_merge_label 1,
    /// which enables the label option, and createRule answers 12, which becomes the id of a newly
    /// saved rule.
    /// </summary>
    const string Merge = "'setting.SysSetting.getBatch': {'json_value': '{`order_allow_merge_label`: 1}'},"
        + "'sales.TradeQuickOperate.query': [{'rec_id': 5, 'rule_name': 'M5'}, {'rec_id': 12, 'rule_name': '合并A'}],"
        + "'sales.TradeQuickOperate.createRule': {'json_value': '12'}, 'setting.CommonFlag.queryByClass': [{'id': 1, 'name': '红旗'}, {'id': 2, 'name': '绿旗'}]";

    [Fact]
    public void MergeRuleEditorLoadsCreatesAndUpdatesARule()
    {
        // The window opens on saved rule 5 with trade_flag 2. The script then creates rule 合并A,
        // renames it 合并B, sets sign_type and flag 1, saves again, and finally makes rule 5 the
        // default.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Merge + ", 'sales.TradeQuickOperate.getRuleInfo': {'rec_id': 5, 'rule_name': 'M5',"
            + " 'order_range': 1, 'sign_type': 1, 'merge_rule': 1, 'trade_flag': 2, 'merge_same_logistics': 1}}}"),
            "open TradeQuickMergeRuleWindow {\"tradeIdList\": [1, 2], \"ruleId\": 5}", "dump #base_info", "dump #btn_exec", "click #btn_new_rule",
            "set edit[field=rule_name] 合并A", "click #btn_save", "set edit[field=rule_name] 合并B", "click widget[name=sign_type][value=\"1\"]", "click #flag", "click #flag option[value=1]",
            "click #btn_save", "dump #rule_list>tr[rec_id=12]",
            "click #rule_list>tr[rec_id=5] #set_default", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening reads the setting first, then the merge rule list (type 2), then the saved rule.
        Assert.Contains("CALL setting.SysSetting.getBatch [\"[\\\"order_allow_merge_label\\\"]\"]\nCALL sales.TradeQuickOperate.query [2]\nCALL sales.TradeQuickOperate.getRuleInfo [5]", output);
        // When the window is opened over a trade id list, exec starts disabled and hidden. The run
        // path is covered by the tests that open over queryParams.
        Assert.Contains("button#btn_exec {disabled} (display:none)", output);
        Assert.Contains("widget[type=radio][name=order_range][value=1] = true {checked}", output);
        Assert.Contains("div#trade_flag[style=display:none] (display:block)", output);
        // Flags are loaded only after the rule info, with the flag class passed as the string "1".
        Assert.Contains("CALL sales.TradeQuickOperate.getRuleInfo [5]\nCALL setting.CommonFlag.queryByClass [\"1\"]", output);
        // Flag option 2 is checked because the loaded rule has trade_flag 2.
        Assert.Contains("option[value=2][data-id=2][data-name=绿旗] {checked} \"绿旗\"", output);
        Assert.Contains("div#rule_allow_label[style=display:none] (display:block)", output);
        // The label checkbox mirrors the setting's value of 1 and cannot be changed here.
        Assert.Contains("#set_allow_merge_trade_label[key=order_allow_merge_label] = true {checked,disabled}", output);
        Assert.Contains("CALL sales.TradeQuickOperate.createRule [2,\"{\\\"rule_name\\\":\\\"\\\\u5408\\\\u5e76A\\\",\\\"user_data_id\\\":-1,\\\"trade_flag\\\":0,"
            + "\\\"trade_label\\\":\\\"\\\",\\\"merge_same_label\\\":false,\\\"merge_same_logistics\\\":0,\\\"sign_type\\\":0,\\\"order_range\\\":0,\\\"merge_rule\\\":0}\"]\n"
            + "CALL sales.TradeQuickOperate.query [2]\nALERT 保存成功", output);
        // Because createRule answered 12, the second save updates rule 12. trade_flag is now 1
        // from the clicked flag option.
        Assert.Contains("CALL sales.TradeQuickOperate.updateRule [12,2,\"{\\\"rule_name\\\":\\\"\\\\u5408\\\\u5e76B\\\",\\\"user_data_id\\\":-1,\\\"trade_flag\\\":1,", output);
        // The row shows 合并B even though the canned list answer still names rule 12 合并A.
        Assert.Contains("td[field=rule_name] \"合并B\"", output);
        // Setting a default asks first. After yes it sends the rule id and the merge type 2.
        Assert.Contains("CONFIRM 确定要将“M5”设置为默认策略?（已设置的默认策略将被取消） -> yes\nCALL sales.TradeQuickOperate.setDefault [5,2]", output);
    }

    [Fact]
    public void MergeRuleRunNeedsALabelASavedSearchAndConfirmationOfTheOrderCount()
    {
        // The window is opened over search params instead of trade ids. getTradeCount answers 4,
        // which is the count shown in the final confirm.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Merge + ", 'sales.TradeCheck.getTradeCount': {'json_value': '{`count`: 4}'}}}"),
            "open TradeQuickMergeRuleWindow {\"queryParams\": {\"status\": 30}}", "set edit[field=rule_name] 合并C",
            "click widget[name=sign_type][value=\"2\"]", "click #btn_save", "set #label 加急", "click widget[name=order_range][value=\"3\"]", "click #btn_save",
            "click widget[name=order_range][value=\"1\"]", "answer no", "click #btn_exec", "click #btn_exec",
            "click widget[name=order_range][value=\"0\"]", "click #btn_exec", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择操作后要追加的标签", output);
        Assert.Contains("ALERT 请选择常用搜索条件", output);
        // "answer no" declines only the next confirm, and declining stops that run. The following
        // exec click asks again.
        Assert.Contains("CONFIRM 执行将保存当前规则并执行，确认继续执行？ -> no\n> click #btn_exec\nCONFIRM", output);
        Assert.Contains("\\\"trade_label\\\":\\\"\\\\u52a0\\\\u6025\\\"", output);
        // The run counts the orders under the search params, with 0 as the second argument. It
        // asks with the count of 4, then executes rule 12 over those params with null in place of
        // trade ids.
        Assert.Contains("CALL sales.TradeCheck.getTradeCount [\"{\\\"status\\\":30}\",0]\nCONFIRM 是否按当前搜索条件对订单进行操作?（当前订单数:4） -> yes\n"
            + "CALL sales.TradeQuickOperate.executeCheckRule [12,2,\"{\\\"status\\\":30}\",null]\nALERT 执行成功,稍后请在历史处理结果界面查看", output);
        Assert.Contains("CALL sales.TradeQuickOperate.updateRule [12,2,", output);
        Assert.Contains("ALERT 没有选中订单", output);
        // Only the order_range 0 run, with its count confirmed, may reach the execute call. The
        // label, saved-search and no-orders refusals must not reach it.
        Assert.Equal(1, HostRunner.Count(output, "executeCheckRule"));
    }

    [Fact]
    public void SplitRuleEditorLoadsASpecRuleAndSavesOneWithPickedSpecs()
    {
        // Saved split rule 6 has split_type 10 and a spec list stored as a JSON string (spec 8,
        // num 2). The goods answers supply spec 5 for the picker.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuickOperate.query': [{'rec_id': 6, 'rule_name': 'S6'}],"
            + "'sales.TradeQuickOperate.getRuleInfo': {'rec_id': 6, 'rule_name': 'S6', 'split_type': 10, 'order_range': 0, 'sign_type': 0, 'split_by_spec_type': 2,"
            + " 'split_by_spec_spec_list': '[{`spec_id`: 8, `spec_no`: `D`, `num`: 2}]'}, 'sales.TradeQuickOperate.createRule': {'json_value': '13'},"
            + "'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5', 'goods_name': 'G5'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5'}],"
            + "'goods.GoodsSpec.get': {'spec_id': 5, 'spec_no': 'S5', 'goods_name': 'G5'}}}"),
            "open TradeSplitQuickRuleWindow {\"ruleId\": 6}", "dump #split_by_spec", "click #btn_new_rule", "set edit[field=rule_name] 按货品",
            "click widget[name=split_type][value=\"10\"]", "click #btn_add_spec", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]",
            "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The split editor uses rule type 3 both for listing rules and for creating them.
        Assert.Contains("CALL sales.TradeQuickOperate.query [3]\nCALL sales.TradeQuickOperate.getRuleInfo [6]", output);
        Assert.Contains("div#split_by_spec[style=display:none] (display:block)", output);
        Assert.Contains("div#split_by_spec_count[style=display:none] (display:block)", output);
        Assert.Contains("tr[rec_id=8][data-spec_id=8]\n        td[field=spec_no] \"D\"", output);
        // The count cell accepts only digits 0 to 9 and shows the stored num of 2.
        Assert.Contains("edit[field=num][filter=0~9] \"2\"", output);
        // The spec picker closes with result 1, and only then is the picked spec 5 fetched in
        // full.
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL goods.GoodsSpec.get [5]", output);
        Assert.Contains("CALL sales.TradeQuickOperate.createRule [3,\"{\\\"rule_name\\\":\\\"\\\\u6309\\\\u8d27\\\\u54c1\\\"", output);
        // A picked spec is saved as target_id 5 with target_type 1, num 1 and an empty remark.
        // split_type 10 is written last.
        Assert.Contains("\\\"order_range\\\":0,\\\"split_by_spec_type\\\":2,\\\"split_by_spec_spec_list\\\":[{\\\"target_id\\\":5,\\\"target_type\\\":1,\\\"num\\\":1,"
            + "\\\"remark\\\":\\\"\\\"}],\\\"split_type\\\":10}\"]\nCALL sales.TradeQuickOperate.query [3]\nALERT 保存成功", output);
    }

    [Fact]
    public void SplitRuleRefusesEmptyOrZeroGoodsAndBadStockRatiosAndNarrowsTypesForAllOrders()
    {
        // Saved rule 6 splits by suite, with suite 9 at num 1. Each later step sets one bad value
        // and saves, and each save should be refused with its own alert.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuickOperate.getRuleInfo': {'rec_id': 6, 'rule_name': 'S6', 'split_type': 14,"
            + " 'order_range': 0, 'sign_type': 0, 'split_by_suite_type': 2, 'split_by_suite_suite_list': '[{`suite_id`: 9, `num`: 1}]'}}}"),
            "open TradeSplitQuickRuleWindow {\"ruleId\": 6}", "set tr[rec_id=9]>td>[field=num] 0", "click #btn_save",
            "click #btn_new_rule", "set edit[field=rule_name] 库存拆", "click widget[name=split_type][value=\"10\"]", "click #btn_save",
            "click widget[name=split_type][value=\"15\"]", "set edit[field=split_by_stock_custom_up_ratio] 1", "click #btn_save",
            "set edit[field=split_by_stock_custom_up_ratio] 0.8", "set edit[field=split_by_stock_custom_down_ratio] 0", "click #btn_save",
            "set edit[field=split_by_stock_custom_down_ratio] 0.5", "click #btn_save",
            "click widget[name=order_range][value=\"2\"]", "dump widget[name=split_type][value=\"11\"]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 拆分数量必须大于0", output);
        // Split type 10 with no goods picked is refused.
        Assert.Contains("ALERT 请选择要自定义拆分的货品", output);
        // An upper ratio of 1 is refused with this alert, and a lower ratio of 0 with the next.
        Assert.Contains("ALERT 拆分比例上限范围是0至1", output);
        Assert.Contains("ALERT 拆分比例下限范围是0至1", output);
        // With upper 0.8 and lower 0.5, the save is refused with this alert.
        Assert.Contains("ALERT 拆分比例上限不能高于下限", output);
        // Choosing order_range 2 disables split type 11 and unchecks it.
        Assert.Contains("widget[type=radio][name=split_type][value=11] = false {disabled}", output);
        Assert.DoesNotContain("Rule [", output);
    }

    [Fact]
    public void ReplaceRuleEditorLoadsItsGoodsAndSavesTheOldAndNewGoods()
    {
        // Saved replace rule 7 maps spec 3 (num 2) to suite 6 (num 1). The Barcode answer resolves
        // code 690 to target 6 with type 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuickOperate.query': [{'rec_id': 7, 'rule_name': 'H7'}],"
            + "'sales.TradeQuickOperate.getRuleInfo': {'rec_id': 7, 'rule_name': 'H7', 'replace_type': 0, 'order_range': 0, 'sign_type': 0,"
            + " 'from_goods_list': '[{`spec_id`: 3, `num`: 2}]', 'to_goods_list': '[{`spec_id`: 6, `num`: 1, `is_suite`: 1}]'},"
            + "'goods.GoodsSpec.get': {'spec_id': 3, 'spec_no': 'A'}, 'goods.GoodsSpec.get [6]': {'spec_id': 6, 'spec_no': 'C', 'retail_price': 5},"
            + "'goods.Suite.get': {'suite_id': 6, 'suite_no': 'S6', 'suite_name': '套6'}, 'goods.Barcode.scan': [{'target_id': 6, 'type': 1, 'sn_type': 0}]}}"),
            "open TradeQuickReplaceRuleWindow {\"ruleId\": 7}", "dump #old_goods_list", "dump #new_goods_list", "set #edt_confirm 690", "click #btn_confirm",
            "click #btn_save", "click #btn_new_rule", "set edit[field=rule_name] 换货B", "click #btn_save", "set #edt_confirm1 690", "click #btn_confirm1",
            "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Loading resolves each stored good by its is_suite flag. Old spec 3 goes through
        // GoodsSpec, new suite 6 through Suite.
        Assert.Contains("CALL sales.TradeQuickOperate.getRuleInfo [7]\nCALL goods.GoodsSpec.get [3]\nCALL goods.Suite.get [6]", output);
        Assert.Contains("tr[edit][rec_id=3][data-spec_id=3][data-is_suite=0]", output);
        Assert.Contains("tr[rec_id=6][data-suite_id=6][data-suite_no=S6][data-suite_name=套6][data-spec_id=6][data-is_suite=1]", output);
        // A scan whose answer has type 1 is fetched as a spec, here spec 6.
        Assert.Contains("CALL goods.Barcode.scan [\"690\"]\nCALL goods.GoodsSpec.get [6]", output);
        // The replace editor uses rule type 4. Nums are written as decimals, old goods carry type
        // 1 and new goods type 2. The scanned spec 6 (is_suite 0) is added to the new list after
        // suite 6.
        Assert.Contains("CALL sales.TradeQuickOperate.updateRule [7,4,\"{\\\"rule_name\\\":\\\"H7\\\",\\\"user_data_id\\\":-1,\\\"trade_flag\\\":0,\\\"trade_label\\\":\\\"\\\","
            + "\\\"ratio_type\\\":0,\\\"sign_type\\\":0,\\\"from_goods_list\\\":[{\\\"spec_id\\\":3,\\\"num\\\":2.0,\\\"type\\\":1,\\\"is_suite\\\":0}],"
            + "\\\"to_goods_list\\\":[{\\\"spec_id\\\":6,\\\"num\\\":1.0,\\\"type\\\":2,\\\"is_suite\\\":1},{\\\"spec_id\\\":6,\\\"num\\\":1.0,\\\"type\\\":2,\\\"is_suite\\\":0}],"
            + "\\\"replace_type\\\":0,\\\"order_range\\\":0}\"]\nALERT 保存成功", output);
        // The new rule's first save has both lists empty. After code 690 is entered through the
        // second confirm box, that save fails only on the new list.
        Assert.Contains("ALERT 原货品不能为空", output);
        Assert.Contains("ALERT 更换货品不能为空", output);
        // Both saves of the new rule are refused, so no rule is ever created.
        Assert.DoesNotContain("createRule", output);
    }

    [Fact]
    public void MergeRuleRunOverASavedSearchNeedsOneChosen()
    {
        // A run over a saved search (order_range 3) with none chosen is refused before anything is
        // executed.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Merge + "}}"),
            "open TradeQuickMergeRuleWindow {\"queryParams\": {\"status\": 30}}", "set edit[field=rule_name] 合并D",
            "click widget[name=order_range][value=\"3\"]", "click #btn_exec", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择常用搜索条件", output);
        Assert.DoesNotContain("executeCheckRule", output);
    }
}
