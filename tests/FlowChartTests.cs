/*
 * Tests that drive strategy and setting windows through scripted commands and check the transcript
 * that comes back. Each test passes canned replies, keyed by server call name, to HostRunner.Run
 * together with a list of commands such as open, set, click, check, answer and push. The
 * assertions then look for the expected CALL lines with their exact arguments, ALERT and CONFIRM
 * texts, INVALID fields, element dumps and window OPEN or CLOSE events. Every test also asserts
 * that no ERROR appears anywhere in the transcript.
 */
using Xunit;

// The strategy flow chart editor and its delay dialogs, allocation rules, the bean shell window,
// smart consign matching, the purchase-order stock check and the re-choose-warehouse setting.
public class FlowChartTests
{

    /// <summary>
    /// Canned chart with three steps: a start step 1 that leads to decision step 3, and step 3
    /// whose success goes to end step 2 and whose fail is 0. Step 3's options hold entry 5 with
    /// compare '&gt;' and value '2', and the dict item marks option 5 as required. The test below
    /// changes that value to 7. The next test prepends two more calls to this string with Replace,
    /// so its opening text must stay exactly "{'calls': {".
    /// </summary>
    const string Chart = @"{'calls': {'setting.strategy.Strategy.getVersionList': [{'id': 12, 'name': '版本12', 'status': 0}],
        'setting.strategy.Strategy.getDictItem': {'json_value': '{\'description\': \'店铺\', \'config_ui\': \'\', \'decision\': 1, \'options\': [{\'id\': \'5\', \'name\': \'重量\', \'type\': \'INTEGER\', \'compares\': [\'>\'], \'require\': 1}]}'},
        'setting.strategy.Strategy.getDictList': [{'group_name': '物流', 'class_name': 'com.x.ShopFilter', 'item_name': '店铺', 'is_decision': 1, 'has_config_ui': 0, 'description': ''}],
        'setting.strategy.Strategy.get': [
          {'item_id': 1, 'strategy_id': 12, 'position': '[350,30,100,40]', 'item_name': '开始', 'has_config_ui': 0, 'is_decision': 0, 'class_name': '', 'describe': null, 'options': '{}', 'success_to': 3, 'fail_to': null},
          {'item_id': 3, 'strategy_id': 12, 'position': '[300,150,120,40]', 'item_name': '店铺', 'has_config_ui': 0, 'is_decision': 1, 'class_name': 'com.x.ShopFilter', 'describe': '', 'options': '{\'5\':{\'compare\':\'>\',\'value\':\'2\',\'value2\':\'\'}}', 'success_to': 2, 'fail_to': 0},
          {'item_id': 2, 'strategy_id': 12, 'position': '[350,500,100,40]', 'item_name': '结束', 'has_config_ui': 0, 'is_decision': 0, 'class_name': '', 'describe': null, 'options': '{}', 'success_to': null, 'fail_to': null}]}}";

    [Fact]
    public void FlowChartLoadsTheVersionAndSavesItAsANewVersionThenEnablesIt()
    {
        // The script sets the fourth cell of option 5 to 7, saves under a new name, answers no to
        // the prompt that follows and then clicks enable twice. The assertions below require
        // exactly one enable call from those two clicks.
        var output = HostRunner.Run(HostRunner.Json(Chart),
            "open FlowChartWindow \"logistics\"", "wait 50", "dump #panel", "click .item[clz=ShopFilter]", "dump #prop_list",
            "set \"#prop_list tr[option_id='5'] td:nth-child(4)\" 7", "click #btn_save", "set edit 新流程", "click #btn_ok",
            "wait 50", "answer no", "click #btn_enable", "click #btn_enable", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The chart is loaded with the strategy type and version 0, and the loaded step is drawn
        // at the left, top, width and height taken from its position array.
        Assert.Contains("CALL setting.strategy.Strategy.get [\"logistics\",0]", output);
        Assert.Contains("div.item[decision=false][clz=ShopFilter][data-item_id=3][data-strategy_id=12][data-describe] (left:300px;top:150px;width:120px;height:40px", output);
        // Ids are renumbered from 3 in the order the steps were loaded; the start step links to the decision.
        Assert.Contains("CALL setting.strategy.Strategy.update [\"logistics\",\"新流程\",\"[{\\\"id\\\":1,\\\"class_name\\\":\\\"\\\",\\\"position\\\":[350,30,100,40],\\\"options\\\":{},\\\"links\\\":[4]},{\\\"id\\\":4,\\\"class_name\\\":\\\"com.x.ShopFilter\\\",\\\"position\\\":[300,150,120,40],\\\"options\\\":{\\\"5\\\":{\\\"compare\\\":\\\"\\\",\\\"value\\\":\\\"7\\\",\\\"value2\\\":\\\"\\\"}}", output);
        // A required option's check box is checked and can't be unchecked.
        Assert.Contains("tr[option_id=5]\n      td[type=bool] = true {checked,disabled}\n      td \"重量\"\n      td[type=number] \"2\"", output);
        // The save confirmation appears, and the enable call that follows uses the same type and
        // version 0 as the load.
        Assert.Contains("ALERT 保存成功! 如需立即生效,请点击启用", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.Strategy.enable [\"logistics\",0]"));
        Assert.Contains("ALERT 启用成功", output);
    }

    [Fact]
    public void FlowChartOpensFromTheReChooseWarehouseStrategyAndItsSearchLooksUpLogisticsByName()
    {
        // Two more canned calls are prepended to the chart replies: getBatch for the warehouse
        // window's settings, and salesAllNew for the logistics search.
        var output = HostRunner.Run(HostRunner.Json(Chart.Replace("{'calls': {", @"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Logistics.salesAllNew': [{'logistics_id': 9, 'logistics_name': '顺丰'}],")),
            "open LoopChooseWarehouseWindow", "click #to_logistics_strategy", "wait 50", "click #btn_search", "dump", "set #search_type 4", "set #search_edit 顺丰",
            "click #btn_search", "close", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The chart opens as a modal window from the re-choose-warehouse window, and it asks for
        // the version list before anything else.
        Assert.Contains("OPEN FlowChartWindow modal\nCALL setting.strategy.Strategy.getVersionList [\"logistics\"]", output);
        Assert.Contains("WINDOW FlowChartSearchWindow \"流程图搜索\"", output);
        // Search type 4 with a name first fetches all logistics with an empty argument list, then
        // fetches the dict item of the ShopFilter step class.
        Assert.Contains("CALL setting.Logistics.salesAllNew []\nCALL setting.strategy.Strategy.getDictItem [\"com.x.ShopFilter\"]", output);
        Assert.Contains("CLOSE FlowChartSearchWindow", output);
    }

    [Fact]
    public void StepOptionDialogBuildsARowPerTemplateOptionWithTheSavedValueOrTheDefault()
    {
        // No server calls are stubbed. The window is built only from the JSON argument: a title,
        // one template group whose value array lists option rows, and saved Values that contain
        // only weight.
        var output = HostRunner.Run("{}", "open FlowChartJsonOptionWindow {\"Title\":\"物流设置\",\"Template\":[{\"id\":\"options\",\"value\":["
            + "{\"key\":\"weight\",\"title\":\"重量\",\"format\":\"text\",\"dropdown\":0,\"default\":\"1\"},{\"key\":\"num\",\"title\":\"件数\",\"format\":\"text\",\"dropdown\":0,\"default\":\"2\"}]}],"
            + "\"Values\":{\"weight\":\"3\"}}", "dump", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Each template row keeps its key and its default in attributes. Weight shows the saved
        // value 3 instead of its default 1, while num, which has no saved value, falls back to its
        // default 2.
        Assert.Contains("WINDOW FlowChartJsonOptionWindow \"物流设置\"\n  table#option_list\n    tr[key=weight][def=1]\n      td \"重量\"\n      td[type=text] \"3\"\n    tr[key=num][def=2]\n      td \"件数\"\n      td[type=text] \"2\"", output);
        Assert.Contains("CLOSE FlowChartJsonOptionWindow", output);
    }

    [Fact]
    public void DelayedEnableNeedsOneRowToEditAndEveryFieldToAdd()
    {
        // The script runs edit with nothing checked, then edit with row 4 checked, then edit and
        // delete with both rows checked. Last it creates a row, first with an empty date and then
        // with a full date and a number.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.Strategy.getDelayStrategy': [{'rec_id': 4, 'delay_strategy_no': 'D4'}, {'rec_id': 5, 'delay_strategy_no': 'D5'}],
            'setting.strategy.Strategy.getVersionList': [{'id': 12, 'name': '版本12'}, {'id': 13, 'name': '版本13'}],
            'setting.strategy.Strategy.getDelayStrageInfo': {'json_value': '{\'strategy_id\': 12, \'active_date\': \'2026-12-19 00:00:00\', \'delay_strategy_no\': \'D4\'}'}}}"),
            "open FlowChartDelayMgrWindow {\"Type\":\"logistics\",\"StrategyId\":13}", "click #btn_edit", "check #auto_flow_delay_list > tr[rec_id=4]",
            "click #btn_edit", "set #strategy_no D44", "click #btn_save", "check #auto_flow_delay_list > tr[rec_id]", "click #btn_edit", "click #btn_delete", "click #btn_new", "set #date ", "click #btn_save", "set #date 2026-12-20 08:00:00", "set #strategy_no D6", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.Strategy.getDelayStrategy [\"{\\\"strategy_code\\\":\\\"logistics\\\"}\"]", output);
        // The edit clicked with no row checked is refused before any call is made.
        Assert.Contains("ALERT 请选择订单", output);
        Assert.Contains("CALL setting.strategy.Strategy.getDelayStrageInfo [4]", output);
        // The update uses strategy 12 taken from the loaded delay info, not the window's
        // StrategyId 13. The number field carries the edited D44.
        Assert.Contains("CALL setting.strategy.Strategy.updateDelayStrage [4,12,\"2026-12-19 00:00:00\",\"D44\"]", output);
        // Edit accepts exactly one checked row, so checking both rows makes it refuse.
        Assert.Contains("ALERT 修改条数大于1", output);
        Assert.Contains("INVALID input[type=text]#date[required]", output);
        // New rows take the window's StrategyId 13 and its Type, unlike edited rows.
        Assert.Contains("CALL setting.strategy.Strategy.addDelayStrage [13,\"2026-12-20 08:00:00\",\"logistics\",\"D6\"]", output);
        // Delete sends every checked rec_id as one JSON array string. No answer is queued for it.
        Assert.Contains("CALL setting.strategy.Strategy.deleteDelayStrage [\"[4,5]\"]", output);
    }

    /// <summary>
    /// Canned rule 3 has rule_type '1,4', shops '1,2' and api_goods_type 2, and its goods list
    /// holds one row, rec_id 11.
    /// </summary>
    const string Rules = @"{'calls': {'setting.AllocationRuleQuery.allocationRuleQuery': [{'rec_id': 3, 'rule_no': 'R1', 'rule_name': '规则一'}],
        'setting.Shop.getShopList': [{'id': 1, 'name': '店A'}, {'id': 2, 'name': '店B'}], 'setting.Warehouse.getWarehouseList': [{'id': 7, 'name': '仓7'}],
        'setting.AllocationRuleQuery.getAdapter': {'rec_id': 3, 'rule_no': 'R1', 'rule_name': '规则一', 'rule_priority': 5, 'rule_type': '1,4', 'shop_list': '1,2', 'warehouse_list': '', 'api_goods_type': 2, 'expire_date_type': '1'},
        'setting.AllocationRuleQuery.getGoods': [{'rec_id': 11, 'spec_no': 'S11', 'goods_name': '货11'}]}}";

    [Fact]
    public void AllocationRuleEditSendsTheConditionsAsABitMaskAndTheShopsCommaJoined()
    {
        // Editing changes only the priority. Every other field the update sends comes from
        // getAdapter.
        var output = HostRunner.Run(HostRunner.Json(Rules),
            "open AllocationRuleWindow", "check #allocation_rule_list > tr[rec_id=3]", "click #btn_chg", "dump #condition",
            "set [field=rule_priority] 9", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.AllocationRuleQuery.allocationRuleQuery [\"{}\"]", output);
        // api_goods_type 2 shows up in the condition dump as a div with type=2 and the goods key
        // word label asserted below.
        Assert.Contains("div[type=2][deleted= ]", output);
        Assert.Contains("span#goods_key_word \"平台货品编码\"", output);
        Assert.Contains("CALL setting.AllocationRuleQuery.update [\"{\\\"rule_no\\\":\\\"R1\\\",\\\"rule_name\\\":\\\"\\\\u89c4\\\\u5219\\\\u4e00\\\",\\\"rule_priority\\\":\\\"9\\\",\\\"rule_type\\\":18,\\\"shop_list\\\":\\\"1,2\\\"", output);
        // rec_id closes the rule JSON, and the goods ids from getGoods follow as a second JSON
        // array, [11].
        Assert.Contains("\\\"rec_id\\\":3}\",\"[11]\"]", output);
        Assert.Contains("CLOSE AllocationRuleEditWindow 1", output);
    }

    [Fact]
    public void AllocationRuleIsRefusedWithoutNumberPriorityConditionOrGoods()
    {
        // Each save in this script should fail at the next check in turn: required rule number,
        // priority range, condition and goods list.
        var output = HostRunner.Run(HostRunner.Json(Rules),
            "open AllocationRuleWindow", "click #btn_delete", "click #btn_new", "click #btn_save", "set [field=rule_no] R2", "set [field=rule_name] 新规则",
            "set [field=rule_priority] 128", "click #btn_save", "set [field=rule_priority] 1", "click #btn_save",
            "click #sel_rule option[value=4]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请先选择要删除的赠品规则", output);
        Assert.Contains("INVALID input[type=text][field=rule_no][required]", output);
        // 128 is one above the top of the allowed 0-127 range. The next save uses 1.
        Assert.Contains("ALERT 优先级范围0-127", output);
        Assert.Contains("ALERT 请选择赠品规则条件", output);
        Assert.Contains("ALERT 请选择货品列表", output);
        Assert.DoesNotContain("CALL setting.AllocationRuleQuery.create", output);
    }

    [Fact]
    public void StockCheckSendsTheUnboundAndNewlyBoundWarehousesOfTheCheckedOne()
    {
        // Warehouse 1 is bound (rec_id 5, selected), and warehouse 3 is offered unbound (rec_id
        // 0). The first window is opened and saved without changes, and it still has to close.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.getWarehouseList': [{'id': 1, 'name': '仓1'}, {'id': 2, 'name': '仓2'}],
            'setting.SysSettingCheckStock.queryAdapter': [{'rec_id': 5, 'warehouse_id': 1, 'warehouse_name': '仓1', 'is_selected': 1}, {'rec_id': 0, 'warehouse_id': 3, 'warehouse_name': '仓3', 'is_selected': 0}]}}"),
            "open PurchaseOrderCheckStockWindow", "click #btn_save", "open PurchaseOrderCheckStockWindow", "check #bind_warehouse_list > tr[rec_id=5]", "click #batch_cancle_select",
            "set \"#bind_warehouse_list > tr[rec_id=0] input\" true", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.SysSettingCheckStock.queryAdapter [2]", output);
        Assert.Equal(2, HostRunner.Count(output, "CLOSE PurchaseOrderCheckStockWindow"));
        // Each pair sends item1 as the new selected flag and item2 as the warehouse id: warehouse
        // 1 turned off by the batch cancel, and warehouse 3 turned on by its row input.
        Assert.Contains("CALL setting.SysSettingCheckStock.update [2,\"[{\\\"item1\\\":0,\\\"item2\\\":1},{\\\"item1\\\":1,\\\"item2\\\":3}]\"]", output);
    }

    [Fact]
    public void SmartConsignShopSettingRefusesARowWithoutShopOrWithAShopTwiceAndSavesTheNewRow()
    {
        // The allow-more-goods setting is '1' at load, and shop 店B (id 2) already has a row. So
        // choosing shop 2 in the new row counts as a duplicate, and shop 1 does not.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'smart_match_consign_allow_more_goods\':\'1\'}'},
            'setting.Shop.getSmartMatchConsignSetting': [{'rec_id': 2, 'shop_name': '店B', 'max_goods_num': 3}], 'setting.Shop.getShopList': [{'id': 1, 'name': '店A'}, {'id': 2, 'name': '店B'}]}}"),
            "open SmartMatchConsignRuleWindow", "dump #more_goods_shop_setting", "click #smart_match_consign_allow_more_goods_shop_setting",
            "click #btn_new", "click #btn_save", "set \"#shop_setting > tr:not([rec_id]):not(.header) widget\" 2", "set \"#shop_setting > tr:not([rec_id]):not(.header) input\" 4",
            "click #btn_save", "set \"#shop_setting > tr:not([rec_id]):not(.header) widget\" 1", "click #btn_save", "close", "click #more_goods_setting", "dump #more_goods_shop_setting", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#more_goods_shop_setting\n", output);
        Assert.Contains("CALL setting.Shop.getSmartMatchConsignSetting []", output);
        Assert.Contains("ALERT 请选择店铺", output);
        // The duplicate check names the shop as it is already listed in the table.
        Assert.Contains("ALERT 店B  店铺存在重复规则", output);
        // Exactly one save goes through: the new row with shop 1. max_goods_num is sent as the
        // text "4".
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Shop.insertOrUpdateSmartMatchConsignShopSetting [\"[{\\\"shop_id\\\":1,\\\"max_goods_num\\\":\\\"4\\\"}]\"]"));
        // Clicking the more-goods setting hides the shop setting block, and saving then writes
        // "0".
        Assert.Contains("div#more_goods_shop_setting[not_show]", output);
        Assert.Contains("CALL setting.SysSetting.set [\"smart_match_consign_allow_more_goods\",\"0\",\"system\"]", output);
    }

    [Fact]
    public void LoopChooseWarehouseNeedsOneToFiveReasonsAndALabel()
    {
        // The label setting is '-1' at load, and that counts as no label, so saving needs both the
        // reasons and a real label.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'loop_choose_warehouse_trade_label\':\'-1\'}'},
            'setting.OperationReason.queryByClassAdapter': [{'id':1,'title':'a'},{'id':2,'title':'b'},{'id':3,'title':'c'},{'id':4,'title':'d'},{'id':5,'title':'e'},{'id':6,'title':'f'}],
            'setting.TradeLabel.getTradeLabelList': [{'id':-1,'name':'无'},{'id':3,'name':'加急'}]}}"),
            "open LoopChooseWarehouseWindow", "click #btn_save", "set [key=loop_choose_warehouse_revert_reason] 1,2,3,4,5,6", "click #btn_save",
            "set [key=loop_choose_warehouse_revert_reason] 2,3", "click #btn_save", "set [key=loop_choose_warehouse_trade_label] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择驳回原因", output);
        Assert.Contains("ALERT 最多选择5个驳回原因", output);
        // Reasons 2,3 pass the one-to-five check, so the next save stops at the label.
        Assert.Contains("ALERT 请选择订单标签", output);
        Assert.Contains("CALL setting.SysSetting.set [\"loop_choose_warehouse_revert_reason\",\"2,3\",\"system\"]", output);
        Assert.Contains("CALL setting.SysSetting.set [\"loop_choose_warehouse_trade_label\",\"3\",\"system\"]", output);
    }

    [Fact]
    public void BeanShellListsScriptsShowsPushedOutputAndNeedsAScript()
    {
        // No script is checked during this run, which is why save, stop and delete are each
        // refused.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.BeanShell.all': [{'rec_id': 8, 'name': '脚本8', 'type': 0}]}}"),
            "open BeanShellWindow", "set [qp=name] 脚本", "click #btn_search", "push {\"type\":30,\"msg\":\"hello\"}", "dump #output",
            "click #btn_save", "click #btn_stop", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.BeanShell.all [\"{\\\"name\\\":\\\"\\\\u811a\\\\u672c\\\"}\"]", output);
        Assert.Contains("pre \"hello\"", output);
        // Save, stop and delete each show the same alert once, and stop never reaches the
        // interrupt call.
        Assert.Equal(3, HostRunner.Count(output, "ALERT 请选择脚本"));
        Assert.DoesNotContain("CALL setting.BeanShell.interrupt", output);
    }

    [Fact]
    public void BeanShellRunSavesTheEditedCodeFirstAndAsksForTheOneTimeCode()
    {
        // updateContent always replies with the must-dyncode error, so a run first asks for the
        // code and then saves again after extraAuth.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.BeanShell.all': [{'rec_id': 8, 'name': '脚本8', 'type': 0}],
            'setting.BeanShell.get': {'json_value': '{\'content\': \'print(1)\'}'},
            'setting.BeanShell.updateContent': {'error': 'need code', 'code': 1, 'sub_code': 'system.auth.must-dyncode'}}}"),
            "open BeanShellWindow", "check #script_list > tr[rec_id=8]", "dblclick #script_list > tr[rec_id=8]", "click #btn_save",
            "set #code print(2)", "click #btn_run", "set edit 123456", "click #btn_ok", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Save clicked right after load, with the code unchanged, makes no call. The next
        // transcript line is the following command.
        Assert.Contains("CALL setting.BeanShell.get [8]\n> click #btn_save\n> set #code", output);
        // Two updates with the edited code happen: one before the code is asked for and one after
        // extraAuth succeeds. Only then does run follow.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.BeanShell.updateContent [8,\"print(2)\"]"));
        Assert.Contains("CALL system.Core.extraAuth [\"123456\"]", output);
        Assert.Contains("CALL setting.BeanShell.run [8]", output);
    }
}
