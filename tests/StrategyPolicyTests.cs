/*
 * Drives the strategy policy manager and editor windows through HostRunner. HostRunner takes a
 * JSON map of responses to named backend calls and a script of UI steps, and returns a text
 * transcript of calls, alerts, confirms and window opens and closes. Each test checks that
 * transcript for validation alerts, for calls that must not happen, and for the exact JSON
 * arguments of create, update and priority calls. The shared Conditions fragment is spliced into
 * the call maps of the tests that add or load conditions. The batch-replace tests cover the goods
 * swap window both on its own and in the editor's collect mode.
 */
using Xunit;

// The strategy policies of setting/strategy (策略): the manager and the editor, whose goods swap takes
// the sales module's batch goods replace (订单批量换货) in collect mode.
public class StrategyPolicyTests
{
    /// <summary>
    /// A JSON fragment with no braces of its own, spliced into four tests' call maps. The condition
    /// picker offers ids 3 and 4, and getPolicyItem answers with the decimal goods_amount item that
    /// the scripts then fill through [field_name=goods_amount].
    /// </summary>
    const string Conditions = @"'setting.strategy.StrategyPolicy.conditionList': [{'id': 3, 'name': '订单金额'}, {'id': 4, 'name': '买家留言'}],
        'setting.strategy.StrategyPolicy.getPolicyItem': {'rec_id': 3, 'type': 'decimal', 'field_name': 'goods_amount', 'name': '订单金额', 'extra': ''}";

    [Fact]
    public void APolicySwappingGoodsIsCreatedWithTheGoodsOfABatchReplaceStrategy()
    {
        // The script adds one goods_amount >= 100 condition and opens the swap window. It saves
        // that window once while it is still empty, then picks replace strategy 9 (spec 31 ×2 out,
        // spec 32 ×1 in) and saves it. Only after that does it name and save the policy itself.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Conditions + @",
            'setting.strategy.StrategyPolicy.getRuleSetList': [{'id': 1, 'set_name': '默认策略'}, {'id': 2, 'set_name': '换货集'}],
            'setting.strategy.StrategyPolicy.getSetType': {'json_value': '5'},
            'sales.TradeEdit.allBatchReplaceStrategy': [{'id': 9, 'strategy_name': '换杯', 'sub_type': 1}],
            'sales.TradeEdit.getTradeReplaceStrategy [9,1]': [{'spec_id': 31, 'num': 2}], 'sales.TradeEdit.getTradeReplaceStrategy [9,2]': [{'spec_id': 32, 'num': 1, 'is_suite': 0}],
            'goods.GoodsSpec.get [31]': {'spec_id': 31, 'spec_no': 'A1', 'goods_name': '杯子', 'spec_name': '红', 'retail_price': 10},
            'goods.GoodsSpec.get [32]': {'spec_id': 32, 'spec_no': 'A2', 'goods_name': '杯子', 'spec_name': '蓝', 'retail_price': 10}}}"),
            "open StrategyPolicyMgrWindow", "click #btn_add", "click .btn_add_element", "click .condition_select option[value=3]",
            "set [field_name=goods_amount]>[field=compare] >=", "set [field_name=goods_amount]>[field=value] 100", "click #add_swap_rule", "click #btn_save",
            "check #strategy_list > tr[rec_id=9]", "click #strategy_list > tr[rec_id=9]", "click #btn_save", "set [field=name] 换货", "click #btn_save", "quit");
        // The transcript must hold no ERROR text anywhere; the other tests here check the same.
        Assert.DoesNotContain("ERROR", output);
        // The swap rule opens the batch replace window as a modal over the editor, and a save with
        // no old goods is refused before any strategy is picked.
        Assert.Contains("OPEN TradeBatchReplaceGoodsWindow modal", output);
        Assert.Contains("ALERT 原货品不能为空", output);
        // Collect mode hands the lists back without a call of its own.
        Assert.Contains("CLOSE TradeBatchReplaceGoodsWindow 1", output);
        Assert.DoesNotContain("sales.TradeEdit.batchReplaceGoods", output);
        Assert.Contains("CALL setting.strategy.StrategyPolicy.create [\"{\\\"name\\\":\\\"\\\\u6362\\\\u8d27\\\",\\\"set_id\\\":1,\\\"remark\\\":\\\"\\\"}\",\"[{\\\"name\\\":\\\"goods_amount\\\",\\\"type\\\":\\\"decimal\\\",\\\"group_id\\\":1,\\\"compare\\\":\\\">=\\\",\\\"value\\\":\\\"100\\\",\\\"value2\\\":\\\"\\\"}]\",\"{\\\"replace_type\\\":1,\\\"swap_goods_type\\\":0,\\\"from_goods_list\\\":[{\\\"spec_id\\\":31,\\\"num\\\":2.0,", output);
        Assert.Contains("\\\"to_goods_list\\\":[{\\\"spec_id\\\":32,\\\"num\\\":1.0,\\\"is_suite\\\":0,", output);
        // Exactly two rule-list queries may appear over the whole script, so a missing or an extra
        // list refresh fails the test.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.StrategyPolicy.queryRuleList"));
    }

    [Fact]
    public void PoliciesNeedASetOfTheirOwnAndMoveOnlyWhileEnabled()
    {
        // Rules 5 and 6 are enabled with priorities 1 and 2, rule 7 is disabled, and set 1 is the
        // only set listed.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.StrategyPolicy.getRuleSetList': [{'id': 1, 'set_name': '默认策略'}],
            'setting.strategy.StrategyPolicy.queryRuleList': [{'id': 5, 'name': '甲', 'priority': 1, 'set_id': 1, 'is_disabled': 0},
              {'id': 6, 'name': '乙', 'priority': 2, 'set_id': 1, 'is_disabled': 0}, {'id': 7, 'name': '丙', 'priority': 3, 'set_id': 1, 'is_disabled': 1}]}}"),
            "open StrategyPolicyMgrWindow", "click #btn_add", "check #rule_list > tr[rec_id=6]", "click #btn_moveup", "click #btn_save_priority",
            "check #rule_list > tr[rec_id=7]", "click #btn_moveup", "check #rule_list > tr[rec_id=5]", "click #mnu_disabled", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With only that one set listed, adding a policy alerts to create a set first, and the
        // editor never opens.
        Assert.Contains("ALERT 请先新建策略集", output);
        Assert.DoesNotContain("OPEN StrategyPolicyEditWindow", output);
        // The two rows trade priorities.
        Assert.Contains("CALL setting.strategy.StrategyPolicy.updatePriority [\"[{\\\"item1\\\":6,\\\"item2\\\":1},{\\\"item1\\\":5,\\\"item2\\\":2}]\",1]", output);
        // Rule 7 is disabled, so moving it up is refused.
        Assert.Contains("ALERT 已停用的策略不可移动！", output);
        // Disabling asks first and, answered yes, sends only the checked rule's id.
        Assert.Contains("CONFIRM 确定要停用'甲'策略吗? -> yes\nCALL setting.strategy.StrategyPolicy.disableRule [5]", output);
    }

    [Fact]
    public void AnExistingPolicyIsLoadedWithItsGroupsAndUpdated()
    {
        // The stored params hold two groups: a goods_amount range of 10 to 20 and a buyer_message
        // keyword. Each stored field name is looked up through getPolicyItemByName while loading.
        // The data part (action type 1 with logistics 3,4) is never touched by the script.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Conditions + @", 'setting.strategy.StrategyPolicy.getRuleSetList': [{'id': 1, 'set_name': '物流集'}],
            'setting.strategy.StrategyPolicy.getPolicyItemByName [`goods_amount`]': {'rec_id': 3, 'type': 'decimal', 'field_name': 'goods_amount', 'name': '订单金额', 'extra': ''},
            'setting.strategy.StrategyPolicy.getPolicyItemByName [`buyer_message`]': {'rec_id': 4, 'type': 'keywords', 'field_name': 'buyer_message', 'name': '买家留言', 'extra': ''},
            'setting.strategy.StrategyPolicy.getSetType': {'json_value': '2'},
            'setting.strategy.StrategyPolicy.get': {'name': '大单走顺丰', 'remark': 'r', 'set_id': 1,
              'params': '{`group_count`:2,`group_1`:[{`name`:`goods_amount`,`type`:`decimal`,`compare`:`介于`,`value`:`10`,`value2`:`20`}],`group_2`:[{`name`:`buyer_message`,`type`:`keywords`,`compare`:`包含`,`value`:`加急`}]}',
              'data': '{`action_type`:1,`appoint_logistics_list`:`3,4`}'}}}"),
            "open StrategyPolicyEditWindow {\"ruleId\": 5}", "dump [field_name=buyer_message]", "set [field_name=goods_amount]>[field=value2] ", "click #btn_save",
            "set [field_name=goods_amount]>[field=value2] 30", "click .span_del", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.StrategyPolicy.getPolicyItemByName [\"buyer_message\"]", output);
        // The keyword condition is rebuilt as an edit box with a button, holding the stored value.
        Assert.Contains("edit[field=value].edit_with_btn \"加急\"", output);
        // A range needs both ends.
        Assert.Contains("ALERT '订单金额'条件不能为空", output);
        // Once value2 is 30 and .span_del has been clicked, the update sends rule id 5 first and
        // carries only the goods_amount row. The stored data string is passed through unchanged.
        Assert.Contains("CALL setting.strategy.StrategyPolicy.update [5,\"{\\\"name\\\":\\\"\\\\u5927\\\\u5355\\\\u8d70\\\\u987a\\\\u4e30\\\",\\\"set_id\\\":1,\\\"remark\\\":\\\"r\\\"}\",\"[{\\\"name\\\":\\\"goods_amount\\\",\\\"type\\\":\\\"decimal\\\",\\\"group_id\\\":1,\\\"compare\\\":\\\"\\\\u4ecb\\\\u4e8e\\\",\\\"value\\\":\\\"10\\\",\\\"value2\\\":\\\"30\\\"}]\",\"{\\\"action_type\\\":1,\\\"appoint_logistics_list\\\":\\\"3,4\\\"}\"]", output);
    }

    [Fact]
    public void ANewPolicyNeedsANameAConditionAndItsLogistics()
    {
        // Set 1 with set type 2 opens an empty editor. Each save in the script is refused for the
        // next missing piece in turn: the name, then a condition, then the condition's value, then
        // the logistics list for action type 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Conditions + @", 'setting.strategy.StrategyPolicy.getRuleSetList': [{'id': 1, 'set_name': '物流集'}],
            'setting.strategy.StrategyPolicy.getSetType': {'json_value': '2'}}}"),
            "open StrategyPolicyEditWindow {\"setId\": 1}", "click #btn_save", "set [field=name] 顺丰", "click #btn_save",
            "click .btn_add_element", "click .condition_select option[value=3]", "click #btn_save", "set [field_name=goods_amount]>[field=compare] >",
            "set [field_name=goods_amount]>[field=value] 50", "set #logistics_action>[field=action_type] 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请填写策略名称", output);
        Assert.Contains("ALERT 请添加条件", output);
        Assert.Contains("ALERT '订单金额'条件不能为空", output);
        Assert.Contains("ALERT 指定物流时，物流列表不能为空", output);
        // No refused save may reach the create call.
        Assert.DoesNotContain("StrategyPolicy.create", output);
    }

    [Fact]
    public void BatchReplaceTakesAReplaceStrategyAndVirtualGoodsForTheTrades()
    {
        // Strategy 9 swaps two of spec 31 for one of spec 32, and the virtual stock query lists
        // spec 32 again for the picker.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeEdit.allBatchReplaceStrategy': [{'id': 9, 'strategy_name': '换杯', 'sub_type': 1}],
            'sales.TradeEdit.getTradeReplaceStrategy [9,1]': [{'spec_id': 31, 'num': 2, 'is_suite': 0}], 'sales.TradeEdit.getTradeReplaceStrategy [9,2]': [{'spec_id': 32, 'num': 1, 'is_suite': 0}],
            'goods.GoodsSpec.get [31]': {'spec_id': 31, 'spec_no': 'A1', 'goods_name': '杯子', 'spec_name': '红', 'retail_price': 10},
            'goods.GoodsSpec.get [32]': {'spec_id': 32, 'spec_no': 'A2', 'goods_name': '杯子', 'spec_name': '蓝', 'retail_price': 10},
            'setting.strategy.VirtualWarehouse.specStockQuery': [{'spec_id': 32, 'spec_no': 'A2', 'goods_name': '杯子', 'spec_name': '蓝', 'defect': 0}]}}"),
            "open TradeBatchReplaceGoodsWindow {\"TradeIds\": [100]}", "click #btn_import_strategy", "set #sel_strategy 9", "click #btn_add_strategy",
            "click #btn_add_virtual_spec", "check #goods_list > tr[data-spec_id=32]", "dblclick #goods_list > tr[data-spec_id=32]", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Importing a strategy and adding virtual goods each open their own modal picker over the
        // batch replace window.
        Assert.Contains("OPEN TradeReplaceStrategyWindow modal", output);
        Assert.Contains("OPEN VirtualGoodsSelectWindow modal", output);
        // The virtual goods picked are added onto the strategy's replacement of the same spec.
        Assert.Contains("CALL sales.TradeEdit.batchReplaceGoods [\"[100]\",\"[{\\\"spec_id\\\":31,\\\"num\\\":2.0}]\",\"[{\\\"spec_id\\\":32,\\\"num\\\":2.0,\\\"is_suite\\\":0}]\",1]", output);
    }

    [Fact]
    public void BatchReplaceSharesTheOldGoodsShareTimesTheirQuantity()
    {
        // Here sub_type is 0, both sides hold two of a spec, and only the old spec 31 carries a
        // share_price. The window opens with HeaderType 0.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeEdit.allBatchReplaceStrategy': [{'id': 9, 'strategy_name': '换杯', 'sub_type': 0}],
            'sales.TradeEdit.getTradeReplaceStrategy [9,1]': [{'spec_id': 31, 'num': 2, 'is_suite': 0}], 'sales.TradeEdit.getTradeReplaceStrategy [9,2]': [{'spec_id': 32, 'num': 2, 'is_suite': 0}],
            'goods.GoodsSpec.get [31]': {'spec_id': 31, 'spec_no': 'A1', 'goods_name': '杯子', 'spec_name': '红', 'retail_price': 10, 'share_price': 5},
            'goods.GoodsSpec.get [32]': {'spec_id': 32, 'spec_no': 'A2', 'goods_name': '杯子', 'spec_name': '蓝', 'retail_price': 10}}}"),
            "open TradeBatchReplaceGoodsWindow {\"TradeIds\": [100], \"HeaderType\": 0}", "click #strategy_list > tr[rec_id=9]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Two old cups at a share of 5 make 10, shared over the two new cups at 5 each.
        Assert.Contains("\"[{\\\"spec_id\\\":32,\\\"num\\\":2.0,\\\"is_suite\\\":0,\\\"share_price\\\":5.0}]\",0]", output);
    }

    [Fact]
    public void AReplacementSuiteWithTheIdOfAReplacementGoodsStaysItsOwnRow()
    {
        // The stored to-list holds spec 32 twice: once as plain goods (num 1) and once as a suite
        // (num 2). goods.Suite.get answers for the suite row.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Conditions + @", 'setting.strategy.StrategyPolicy.getRuleSetList': [{'id': 1, 'set_name': '换货集'}],
            'setting.strategy.StrategyPolicy.getPolicyItemByName': {'rec_id': 3, 'type': 'decimal', 'field_name': 'goods_amount', 'name': '订单金额', 'extra': ''},
            'setting.strategy.StrategyPolicy.getSetType': {'json_value': '5'},
            'setting.strategy.StrategyPolicy.get': {'name': '换杯', 'remark': '', 'set_id': 1,
              'params': '{`group_count`:1,`group_1`:[{`name`:`goods_amount`,`type`:`decimal`,`compare`:`>`,`value`:`1`,`value2`:``}]}',
              'data': '{`replace_type`:1,`swap_goods_type`:0,`from_goods_list`:[{`spec_id`:31,`num`:1}],`to_goods_list`:[{`spec_id`:32,`num`:1,`is_suite`:0},{`spec_id`:32,`num`:2,`is_suite`:1}]}'},
            'goods.GoodsSpec.get [31]': {'spec_id': 31, 'spec_no': 'A1', 'goods_name': '杯子', 'spec_name': '红'},
            'goods.GoodsSpec.get [32]': {'spec_id': 32, 'spec_no': 'A2', 'goods_name': '杯子', 'spec_name': '蓝'}, 'goods.Suite.get': {'suite_id': 32, 'suite_no': 'S2', 'suite_name': '杯套'}}}"),
            "open StrategyPolicyEditWindow {\"ruleId\": 5}", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving straight after loading keeps both rows. The same id with a different is_suite
        // flag is not merged, and each row keeps its own num.
        Assert.Contains("\\\"to_goods_list\\\":[{\\\"spec_id\\\":32,\\\"num\\\":1.0,\\\"is_suite\\\":0,", output);
        Assert.Contains("{\\\"spec_id\\\":32,\\\"num\\\":2.0,\\\"is_suite\\\":1,", output);
    }
}
