/*
 * Each test loads rows or options from canned replies and changes one of them through a row, an
 * option or a dropdown. It then asserts the exact value that the save call sends.
 */
using Xunit;

// The stand-in host as the engine behaves: an edit in a loaded row is what its row sends, a filled select keeps
// the options its view writes, a row clicked (or checked in a list of one choice) is the one selected, and a
// dropdown that fills itself fills as it opens.
public class HostRowsAndSelectsTests
{
    [Fact]
    public void ANumberTypedIntoALoadedDetailRowIsTheOneSaved()
    {
        // Only spec_num of detail 31 is typed, changing 1 to 3. The saved row gives the column
        // values as strings, while rec_id stays a number.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},
            'goods.GoodsDrp.query': [{'id': 3, 'drp_no': 'D3', 'drp_name': 'T', 'drp_num': 3}],
            'goods.GoodsDrp.getDrpGoods': {'drp_id': 3, 'drp_no': 'D3', 'drp_name': 'T', 'drp_num': 3},
            'goods.GoodsDrp.getDrpDetail': [{'id': 31, 'spec_id': 51, 'spec_no': 'S51', 'spec_num': 1}, {'id': 32, 'spec_id': 52, 'spec_no': 'S52', 'spec_num': 2}]}}"),
            "open GoodsDrpWindow", "check #goods_drp_list>tr[rec_id=3]", "click #btn_chg", "set #drp_detail_list>tr[rec_id=31]>td>[field=spec_num] 3",
            "set [field=drp_num] 5", "click #btn_save", "quit");
        // Only a line that begins with ERROR fails this check; the word elsewhere in a line does
        // not.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("\\\"spec_no\\\":\\\"S51\\\",\\\"spec_num\\\":\\\"3\\\",\\\"spec_id\\\":\\\"51\\\",\\\"rec_id\\\":31}", output);
        Assert.Contains("CLOSE GoodsDrpEditWindow 1", output);
    }

    [Fact]
    public void TheLoopChoiceOfWarehouseIsRefusedWhileItsOrderLabelIsTheViewsPleaseChoose()
    {
        // The trade label setting is -1, which leaves the view's please-choose option selected, so
        // the first save alerts. After option 8 is clicked, the second save passes.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`loop_choose_warehouse_revert_reason`:`4`,`loop_choose_warehouse_trade_label`:`-1`}'},
            'setting.OperationReason.queryByClassAdapter': [{'id': 4, 'title': '缺货'}], 'setting.TradeLabel.getTradeLabelList': [{'id': 8, 'label_name': '加急'}]}}"),
            "open LoopChooseWarehouseWindow", "click #btn_save", "click [key=loop_choose_warehouse_trade_label] option[value=8]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择订单标签", output);
        // Exactly one alert, so the second save raised none.
        Assert.Equal(1, HostRunner.Count(output, "ALERT"));
        // The chosen option goes as the text "8".
        Assert.Contains("CALL setting.SysSetting.set [\"loop_choose_warehouse_trade_label\",\"8\",\"system\"]", output);
    }

    [Fact]
    public void TheRowClickedOrCheckedIsTheOneChosen()
    {
        // Rows 5 and 6 are checked in turn, and as one choice only 6 ends up disabled. The
        // double-click still opens rule 5 for editing.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.StrategyPolicy.getRuleSetList': [{'id': 1, 'set_name': '默认策略'}, {'id': 2, 'set_name': '二'}],
            'setting.strategy.StrategyPolicy.queryRuleList': [{'id': 5, 'name': '甲', 'priority': 1, 'set_id': 2, 'is_disabled': 0}, {'id': 6, 'name': '乙', 'priority': 2, 'set_id': 2, 'is_disabled': 0}],
            'setting.strategy.StrategyPolicy.get': {'name': '甲', 'remark': '', 'set_id': 2, 'params': '{`group_count`:0}', 'data': '{`action_type`:1}'},
            'setting.strategy.StrategyPolicy.getSetType': {'json_value': '2'}}}"),
            "open StrategyPolicyMgrWindow", "click #rule_set > tr[rec_id=2]", "check #rule_list > tr[rec_id=5]", "check #rule_list > tr[rec_id=6]",
            "click #mnu_disabled", "dblclick #rule_list > tr[rec_id=5]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Clicking set 2 at once requeries the rules with set_id 2 and is_disabled -1.
        Assert.Contains("> click #rule_set > tr[rec_id=2]\nCALL setting.strategy.StrategyPolicy.queryRuleList [\"{\\\"is_disabled\\\":\\\"-1\\\",\\\"set_id\\\":2}\"]", output);
        Assert.Contains("CONFIRM 确定要停用'乙'策略吗? -> yes\nCALL setting.strategy.StrategyPolicy.disableRule [6]", output);
        Assert.Contains("OPEN StrategyPolicyEditWindow modal", output);
        Assert.Contains("CALL setting.strategy.StrategyPolicy.get [5]", output);
    }

    [Fact]
    public void AnAllocationRuleGetsTheShopsClickedInItsDropdownFilledAsItOpens()
    {
        // #sel_shop calls getShopList only when clicked open. After it is dismissed, shop 2 is
        // sent as the text "2" in shop_list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.getShopList': [{'id': 1, 'name': '店A'}, {'id': 2, 'name': '店B'}]}}"),
            "open AllocationRuleWindow", "click #btn_new", "set [field=rule_no] R2", "set [field=rule_name] N", "set [field=rule_priority] 1",
            "click #sel_rule option[value=1]", "click #sel_shop", "click #sel_shop option[value=2]", "dismiss #sel_shop", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("> click #sel_shop\nCALL setting.Shop.getShopList []", output);
        Assert.Contains("\\\"rule_type\\\":2,\\\"shop_list\\\":\\\"2\\\"", output);
    }
}
