using Xunit;

// st-2's setting/strategy screens: ladder gift rules (list and editor), gift rule sets, the gift rule dialogs
// (trade orders, gift stock, trials), the message rule editor and the cold-chain package rules.
public class StrategyTests2
{
    // Data files are written with ' for " to keep them readable.
    static string D(string json) { return json.Replace('\'', '"'); }

    [Fact]
    public void LadderGiftRulesListEnableAndShowWhatFailed()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.strategy.LadderGiftRule.query': [{'rec_id': 5, 'rule_name': '满百送', 'status': 1},
            {'rec_id': 6, 'rule_name': '满三件', 'status': 0}],
            'setting.strategy.LadderGiftRule.enable': [{'order_id': 6, 'order_no': 'LG2', 'error': '已在使用'}]}}"),
            "open LadderGiftRuleWindow", "click #mnu_use", "check #rule_list > tr[rec_id=6]", "click #mnu_use", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.LadderGiftRule.query", output);
        Assert.Contains("ALERT 请选择要启用的策略", output);
        Assert.Contains("CALL setting.strategy.LadderGiftRule.enable [\"[6]\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void LadderGiftRuleEditorSavesRisingTiersWithTheirGifts()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.strategy.LadderGiftRule.getGoodsById': [{'spec_id': 31, 'is_suite': 0, 'spec_no': 'G31'}],
            'setting.strategy.LadderGiftRule.queryImport': [{'type': 1, 'target_id': 31, 'num': 2}, {'type': 1, 'order_no': 'B9', 'error': '无此货品'}],
            'setting.strategy.LadderGiftRule.checkEdit': {'json_value': 'null'}, 'setting.strategy.LadderGiftRule.insertOrUpdateRule': {'json_value': '9'}},
            'returns': {'importQuery': 4}}"),
            "open LadderGiftRuleEditWindow {\"ladderType\": 0}", "click #btn_save", "set #rule_name 满百", "set #detail_leval1>.amount>input 100",
            "set #detail_leval1>.pack>input 2", "click #detail_leval1 .gift_style div[import_code=import_gift] > button", "close",
            "click #add_new_detail", "set #detail_leval2>.amount>input 50", "set #detail_leval2>.pack>input 1",
            "click #detail_leval2 .gift_style div[import_code=import_gift] > button", "close",
            "click #btn_save", "set #detail_leval2>.amount>input 150", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The empty name is refused before anything is sent; a lower second tier is refused after the check.
        Assert.Contains("> click #btn_save\nINVALID input[type=text]#rule_name", output);
        Assert.Contains("ALERT 优惠门槛金额不满足阶梯规则", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LadderGiftRule.insertOrUpdateRule"));
        Assert.Contains("\\\"ladder_type\\\":\\\"AMOUNT\\\"}\",\"[{\\\"ladderlevel\\\":1,\\\"amount\\\":100.0,\\\"amounttype\\\":\\\"TOTAL_AMOUNT\\\",\\\"maxgiftsendpackcount\\\":2},{\\\"ladderlevel\\\":2,\\\"amount\\\":150.0", output);
        Assert.Contains("{\\\"recid\\\":0,\\\"ladderlevel\\\":2,\\\"goodstype\\\":\\\"GIFT\\\",\\\"specid\\\":31,\\\"issuite\\\":0,\\\"giftnum\\\":2.0}]\",\"[]\",\"[]\",2,1]", output);
        Assert.Contains("CLOSE LadderGiftRuleEditWindow", output);
    }
}
