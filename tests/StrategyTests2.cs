/*
 * Scripts the host through the strategy screens and checks the text log it prints. Each test hands
 * HostRunner.Run a data string, usually built by HostRunner.Json from single-quoted text. Its
 * 'calls' object gives canned replies keyed by service name, and some tests add 'returns' or
 * 'local' config. The data is followed by commands such as open, set, click, check, dump, close
 * and quit. Assertions then look for the CALL, ALERT, CONFIRM, OPEN, CLOSE, INVALID and dump lines
 * those steps produce, and each test first requires that no ERROR line appears.
 */
using Xunit;

// st-2's setting/strategy screens: ladder gift rules (list and editor), gift rule sets, the gift rule dialogs
// (trade orders, gift stock, trials), the message rule editor and the cold-chain package rules.
public class StrategyTests2
{
    // Data files are written with ' for " to keep them readable.

    [Fact]
    public void LadderGiftRulesListEnableAndShowWhatFailed()
    {
        // The first #mnu_use click has no row checked and only alerts. After rec_id 6 is checked,
        // the second click sends the checked ids as one JSON string. The canned enable reply is a
        // list of failed rows, each with order_id, order_no and error.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.LadderGiftRule.query': [{'rec_id': 5, 'rule_name': '满百送', 'status': 1},
            {'rec_id': 6, 'rule_name': '满三件', 'status': 0}],
            'setting.strategy.LadderGiftRule.enable': [{'order_id': 6, 'order_no': 'LG2', 'error': '已在使用'}]}}"),
            "open LadderGiftRuleWindow", "click #mnu_use", "check #rule_list > tr[rec_id=6]", "click #mnu_use", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.LadderGiftRule.query", output);
        Assert.Contains("ALERT 请选择要启用的策略", output);
        // The CALL and OPEN lines must be adjacent, so the error list window opens straight from
        // the enable reply with nothing printed between them.
        Assert.Contains("CALL setting.strategy.LadderGiftRule.enable [\"[6]\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void LadderGiftRuleEditorSavesRisingTiersWithTheirGifts()
    {
        // Four saves are tried in turn: one with no name, one with a named first tier that has no
        // gift, one with a second tier of 50 below the first tier's 100, and a last one after the
        // second tier is raised to 150. Each gift import button is followed by close to dismiss
        // the import dialog. queryImport yields one usable row (target_id 31, num 2) and one row
        // that carries an error.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.LadderGiftRule.getGoodsById': [{'spec_id': 31, 'is_suite': 0, 'spec_no': 'G31'}],
            'setting.strategy.LadderGiftRule.queryImport': [{'type': 1, 'target_id': 31, 'num': 2}, {'type': 1, 'order_no': 'B9', 'error': '无此货品'}],
            'setting.strategy.LadderGiftRule.checkEdit': {'json_value': 'null'}, 'setting.strategy.LadderGiftRule.insertOrUpdateRule': {'json_value': '9'}},
            'returns': {'importQuery': 4}}"),
            "open LadderGiftRuleEditWindow {\"ladderType\": 0}", "click #btn_save", "set #rule_name 满百", "set #detail_leval1>.amount>input 100",
            "set #detail_leval1>.pack>input 2", "click #btn_save", "click #detail_leval1 .gift_style div[import_code=import_gift] > button", "close",
            "click #add_new_detail", "set #detail_leval2>.amount>input 50", "set #detail_leval2>.pack>input 1",
            "click #detail_leval2 .gift_style div[import_code=import_gift] > button", "close",
            "click #btn_save", "set #detail_leval2>.amount>input 150", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The empty name is refused before anything is sent; a lower second tier is refused after the check.
        Assert.Contains("> click #btn_save\nINVALID input[type=text]#rule_name", output);
        Assert.Contains("ALERT 优惠门槛金额不满足阶梯规则", output);
        // A tier with no gift yet is refused: the gift list's header row is not a gift.
        Assert.Contains("ALERT 货品或赠品列表不能为空！", output);
        // Only the last of the four save clicks reaches insertOrUpdateRule.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LadderGiftRule.insertOrUpdateRule"));
        // The window was opened with ladderType 0, and the rule goes out with ladder_type AMOUNT.
        // Typed amounts are sent as decimals, so 100 becomes 100.0, and the .pack input becomes
        // maxgiftsendpackcount.
        Assert.Contains("\\\"ladder_type\\\":\\\"AMOUNT\\\"}\",\"[{\\\"ladderlevel\\\":1,\\\"amount\\\":100.0,\\\"amounttype\\\":\\\"TOTAL_AMOUNT\\\",\\\"maxgiftsendpackcount\\\":2},{\\\"ladderlevel\\\":2,\\\"amount\\\":150.0", output);
        // A new rule has no excluded goods, so its other settings stay off (0).
        Assert.Contains("{\\\"recid\\\":0,\\\"ladderlevel\\\":2,\\\"goodstype\\\":\\\"GIFT\\\",\\\"specid\\\":31,\\\"issuite\\\":0,\\\"giftnum\\\":2.0}]\",\"[]\",\"[]\",2,0]", output);
        // A save that gets an id back closes the editor.
        Assert.Contains("CLOSE LadderGiftRuleEditWindow", output);
    }

    /// <summary>
    /// Shared by the two tier-deletion tests below, with the same replies as the inline data above:
    /// one gift good, an import with one good row and one error row, a null checkEdit and a saved
    /// id of 9.
    /// </summary>
    const string LadderEdit = @"{'calls': {'setting.strategy.LadderGiftRule.getGoodsById': [{'spec_id': 31, 'is_suite': 0, 'spec_no': 'G31'}],
            'setting.strategy.LadderGiftRule.queryImport': [{'type': 1, 'target_id': 31, 'num': 2}, {'type': 1, 'order_no': 'B9', 'error': '无此货品'}],
            'setting.strategy.LadderGiftRule.checkEdit': {'json_value': 'null'}, 'setting.strategy.LadderGiftRule.insertOrUpdateRule': {'json_value': '9'}},
            'returns': {'importQuery': 4}}";

    [Fact]
    public void LadderGiftRuleEditorSavesATierAddedAgainAfterTheTopTierWasDeleted()
    {
        // After tier 2 is deleted and another tier is added, the new row is reached with
        // div:last-child rather than by the #detail_leval2 id. This keeps the script independent
        // of whatever id the re-added row gets.
        var output = HostRunner.Run(HostRunner.Json(LadderEdit),
            "open LadderGiftRuleEditWindow {\"ladderType\": 0}", "set #rule_name 满百", "set #detail_leval1>.amount>input 100",
            "set #detail_leval1>.pack>input 2", "click #detail_leval1 .gift_style div[import_code=import_gift] > button", "close",
            "click #add_new_detail", "set #detail_leval2>.amount>input 150", "click #detail_leval2 .leval_delete", "click #add_new_detail",
            "set #detail_info>div:last-child>.amount>input 200", "set #detail_info>div:last-child>.pack>input 1",
            "click #detail_info>div:last-child .gift_style div[import_code=import_gift] > button", "close", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The second tier is the one added again, not the deleted one.
        Assert.Contains("{\\\"ladderlevel\\\":2,\\\"amount\\\":200.0,\\\"amounttype\\\":\\\"TOTAL_AMOUNT\\\",\\\"maxgiftsendpackcount\\\":1}]", output);
        Assert.Contains("CLOSE LadderGiftRuleEditWindow", output);
    }

    [Fact]
    public void LadderGiftRuleEditorSendsNoGiftsOfADeletedTier()
    {
        // Unlike the test above, tier 2 here is given its own gift before it is deleted, so the
        // save shows whether that gift leaves with the tier.
        var output = HostRunner.Run(HostRunner.Json(LadderEdit),
            "open LadderGiftRuleEditWindow {\"ladderType\": 0}", "set #rule_name 满百", "set #detail_leval1>.amount>input 100",
            "set #detail_leval1>.pack>input 2", "click #detail_leval1 .gift_style div[import_code=import_gift] > button", "close",
            "click #add_new_detail", "set #detail_leval2>.amount>input 150", "set #detail_leval2>.pack>input 1",
            "click #detail_leval2 .gift_style div[import_code=import_gift] > button", "close", "click #detail_leval2 .leval_delete",
            "click #btn_save", "quit");
        // In the list checked below, the count before the final 0 is 1, against 2 in the two-tier
        // save of the first editor test.
        Assert.DoesNotContain("ERROR", output);
        // Only the first tier and its gift are sent.
        Assert.Contains("\\\"maxgiftsendpackcount\\\":2}]\",\"[{\\\"recid\\\":0,\\\"ladderlevel\\\":1,\\\"goodstype\\\":\\\"GIFT\\\",\\\"specid\\\":31,\\\"issuite\\\":0,\\\"giftnum\\\":2.0}]\",\"[]\",\"[]\",1,0]", output);
    }

    [Fact]
    public void GiftRuleSetsSaveNewNamesAndRefuseNothingChanged()
    {
        // The first save runs before any edit and only alerts. Two new rows are then added, and a
        // cell of the row marked edit gets a name; the preloaded set, rec_id 1, is left as it is.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.GiftRule.getRuleSetList': [{'rec_id': 1, 'set_name': '日常'}]}}"),
            "open GiftRuleSetWindow", "click #btn_save", "click #btn_new", "click #btn_new", "set #gift_rule_set_list>tr[edit]>td 大促",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 无修改", output);
        // The second new row, left blank, is skipped.
        Assert.Contains("CALL setting.strategy.GiftRule.saveRuleSet [\"[{\\\"item1\\\":0,\\\"item2\\\":\\\"\\\\u5927\\\\u4fc3\\\"}]\"]\nALERT 保存成功", output);
    }

    [Fact]
    public void GiftRuleDialogsShowSentOrdersGiftsFirstStockByTheSavedWarehouseAndTrials()
    {
        // One run opens five dialogs, and the script closes the first two itself. The trade order
        // window opened with 5 queries the trades sent for rule 5. Clicking trade 70 then loads
        // its goods: one ordinary row (gift_type 0) and one gift row (gift_type 1). The local
        // config saves gift_stock_warehouse_id as [3], while setting.Warehouse.mine lists
        // warehouses 2 and 3. No reply is given for trialGift, which drives LadderGiftTrial's
        // no-gift path.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.GiftRule.querySendGiftTradeOrder': [{'rec_id': 70, 'trade_no': 'T70'}],
            'sales.TradeQuery.queryOrdersAdapter': [{'rec_id': 1, 'goods_no': 'A', 'gift_type': 0}, {'rec_id': 2, 'goods_no': 'GIFT', 'gift_type': 1}],
            'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}, {'id': 3, 'name': '北仓'}]},
            'local': {'config': [{'key': 'gift_stock_warehouse_id', 'value': '[3]'}]}}"),
            "open GiftRuleTradeOrderWindow 5", "click #trade_list > tr[rec_id=70]", "dump #goods_list", "close",
            "open LadderGiftRuleGiftStockWindow 5", "click #btn_search", "close",
            "open LadderGiftTrial {\"trade_id\": 70, \"rule_id\": 5}",
            "open GiftTrial {\"gift_result\": [{\"goods_no\": \"G1\", \"goods_name\": \"杯\", \"spec_no\": \"S\", \"spec_name\": \"红\", \"num\": 2, \"is_suite\": true, \"rule_no\": \"R\", \"rule_name\": \"满送\"}]}", "dump #gift_list",
            "open GiftTrialFailMessage {\"fail_message\": {\"店铺\": \"店铺不符\"}}", "dump #fail_message_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.GiftRule.querySendGiftTradeOrder [\"{\\\"rule_id\\\":5}\"]", output);
        // The gift row comes second in the reply, yet it must come before the ordinary row in the
        // #goods_list dump.
        Assert.True(output.IndexOf("[data-goods_no=GIFT]") < output.IndexOf("[data-goods_no=A]"));
        // The stock query takes the rule id together with warehouse 3 from the saved config, not
        // warehouse 2, which is listed first.
        Assert.Contains("CALL setting.strategy.LadderGiftRule.queryGiftStock [5,3]", output);
        // A trial that finds no gift says so and closes.
        Assert.Contains("CALL setting.strategy.LadderGiftRule.trialGift [70,5]\nALERT 没有赠品\nCLOSE LadderGiftTrial", output);
        // The GiftTrial row's is_suite value true is shown as a word, not as a boolean.
        Assert.Contains("td[field=is_suite] \"是\"", output);
        // The fail_message object's value becomes the fail_message cell of a row.
        Assert.Contains("td[field=fail_message] \"店铺不符\"", output);
    }

    [Fact]
    public void ApiGoodsPriceConditionsRefuseEmptyIdsAndPricesOutOfRange()
    {
        // The data is "{}", so no replies are set up. The saves fail in order: first with no
        // platform goods id, then with no price, then with a price of 123456789, which is above
        // the 99999999 ceiling. The next price, 12.5, is within range. An extra row is added and
        // removed again before the last save, and the window still closes.
        var output = HostRunner.Run("{}",
            "open giftApiGoodsSpecRuleEdit {\"ExecuteType\": 1}", "click #btn_save", "set #api_goodsspec_price_list>div>[field=api_goods_id] 10086",
            "click #btn_save", "set #api_goodsspec_price_list>div>[field=value] 123456789", "click #btn_save",
            "set #api_goodsspec_price_list>div>[field=value] 12.5", "click #btn_add", "click #api_goodsspec_price_list>div:last-child>.delete",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 平台货品ID不能为空", output);
        Assert.Contains("ALERT 价格不能为空", output);
        Assert.Contains("ALERT 价格必须在0~99999999范围内", output);
        Assert.Contains("CLOSE giftApiGoodsSpecRuleEdit", output);
    }

    [Fact]
    public void MessageRuleEditorSendsTheChosenGoodsExceptForInvoiceRules()
    {
        // The existing rule 9 holds spec names in contain_specs and ids in contain_spec_ids. The
        // update reply carries an error object instead of a result.
        var data = HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 1, 'name': '天猫店'}, {'id': 2, 'name': '京东店'}],
            'setting.strategy.SmsRule.getTemplateByType': [{'id': 7, 'title': '发货通知'}], 'setting.strategy.SmsRule.getTemplateByShopId': [{'id': 8, 'title': '京东发货'}],
            'setting.strategy.SmsRule.getSignatureByShopId': [{'id': 3, 'name': '小店'}],
            'setting.strategy.SmsRule.get': {'shop_id': 2, 'event_type': 4, 'template_id': 7, 'sign_id': 3, 'contain_specs': 'A,B', 'contain_spec_ids': '11,12', 'end_time': '3'},
            'setting.strategy.SmsRule.update': {'error': 'Duplicate entry', 'code': 1062}}}");
        // Rule 0 is new: choosing shop 2 reloads the templates for that shop, template 8 comes
        // from that list, and event type 10 shows the only_send_one box; saving it inserts the
        // rule. Rule 9 is then loaded and saved twice in the same window, once with its stored
        // event type 4 and once after switching to 11.
        var output = HostRunner.Run(data, "open MsgRuleEditWindow 0", "set widget[field=shop_id] 2", "click widget[field=template_id] option[value=8]",
            "click widget[field=event_type] option[value=10]", "dump #only_send_one", "click #btn_save",
            "open MsgRuleEditWindow 9", "dump #contain_spec", "click #btn_save", "click widget[field=event_type] option[value=11]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.SmsRule.getTemplateByShopId [2]", output);
        // Event type 10 leaves the box visible but unchecked.
        Assert.Contains("#only_send_one[field=only_send_one] = false (display:block)", output);
        Assert.Contains("CALL setting.strategy.SmsRule.insert [\"{\\\"shop_id\\\":2,\\\"event_type\\\":10,\\\"template_id\\\":8,\\\"sign_id\\\":3,", output);
        // The summary text counts the ids in contain_spec_ids, two here, and keeps the ids in its
        // value attribute.
        Assert.Contains("span#contain_spec_txt[value=11,12] \"2种\"", output);
        Assert.Contains("CALL setting.strategy.SmsRule.update [9,\"{\\\"shop_id\\\":2,\\\"event_type\\\":4,\\\"template_id\\\":7,\\\"sign_id\\\":3,\\\"end_time\\\":\\\"3\\\",", output);
        // The update sends the ids from contain_spec_ids as contain_specs, not the stored names
        // A,B.
        Assert.Contains("\\\"contain_specs\\\":\\\"11,12\\\"}\"]", output);
        Assert.Contains("\\\"event_type\\\":11,", output);
        // With event type 11, the same rule is sent with an empty contain_specs.
        Assert.Contains("\\\"contain_specs\\\":\\\"\\\"}\"]", output);
    }

    [Fact]
    public void ColdChainPackageRulesCheckPriorityAndScopeThenSaveTheImportedGoods()
    {
        // Add opens the rule editor. Priority 200 is refused by the 0-127 range. With priority 5,
        // the next save is refused because every order attribute value is still empty. Two clicks
        // on the type 5 import button each bring in goods 31, and the save after that inserts the
        // rule and reloads the list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.ColdChainPackage.query': [{'rec_id': 4, 'rule_name': '冷链', 'status': 1}],
            'setting.strategy.ColdChainPackage.getSpecOrSuite': [{'spec_id': 31, 'spec_no': 'G31', 'deleted': '正常'}],
            'setting.strategy.ColdChainPackage.queryImport': [{'type': 1, 'target_id': 31}], 'setting.strategy.ColdChainPackage.insert': {'json_value': '12'}},
            'returns': {'importQuery': 4}}"),
            "open PackageForColdChainWindow", "click #btn_add", "set #rule_base_info>[field=rule_no] P9", "set #rule_base_info>[field=rule_name] 冷链包装",
            "set #rule_base_info>[field=rule_priority] 200", "click #btn_save", "set #rule_base_info>[field=rule_priority] 5", "click #btn_save",
            "click #condition div[type=5] div[import_code] > button", "click #condition div[type=5] div[import_code] > button", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 优先级范围0-127", output);
        Assert.Contains("ALERT 策略作用订单属性值不允许全部为空！", output);
        // The same goods imported twice count twice; all five condition types start chosen (bits 1-5).
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.ColdChainPackage.getSpecOrSuite"));
        Assert.Contains("CALL setting.strategy.ColdChainPackage.insert [\"{\\\"rule_no\\\":\\\"P9\\\",", output);
        // Priority goes out as the typed string "5", and a new rule has spec_id 0. rule_type 31 is
        // 1+2+4+8+16, the five condition bits.
        Assert.Contains("\\\"rule_priority\\\":\\\"5\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":0}\",\"{\\\"rule_type\\\":31,", output);
        // The insert, the success alert, the closing of the editor and the fresh list query must
        // follow one another with nothing printed between them.
        Assert.Contains("[{\\\"rec_id\\\":31,\\\"is_suite\\\":0,\\\"goods_nums\\\":2,\\\"goods_condition\\\":0,\\\"deleted\\\":0}]\"]\nALERT 保存成功！\nCLOSE PackageRuleEditNewWindow 1\nCALL setting.strategy.ColdChainPackage.query", output);
    }

    [Fact]
    public void ColdChainPackageRuleOpenedForEditKeepsItsGiftAndVirtualGoodsFlag()
    {
        // The list row carries spec_id 31, and getAdapter returns the full rule, including
        // goods_relation 1 and within_gift_virtual_goods 0. The row is checked before the double
        // click that opens it, and then #rule_info is dumped.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.ColdChainPackage.query': [{'rec_id': 4, 'rule_name': '冷链', 'status': 1, 'spec_id': 31}],
            'setting.strategy.ColdChainPackage.getAdapter': {'rec_id': 4, 'rule_no': 'P4', 'rule_name': '冷链', 'remark': '', 'rule_priority': 5, 'rule_type': 1,
            'warehouse_list': '', 'warehouse_list_name': '', 'shop_list': '1', 'shop_list_name': '店', 'logistics_list': '', 'logistics_list_name': '',
            'receiver_district_list': '', 'goods_relation': 1, 'within_gift_virtual_goods': 0}}}"),
            "open PackageForColdChainWindow", "check #coldchain_package_rule_list>tr[rec_id=4]", "dblclick #coldchain_package_rule_list>tr[rec_id=4]", "dump #rule_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Both values must appear as data attributes, the 0 as well as the 1.
        Assert.Contains("[data-goods_relation=1][data-within_gift_virtual_goods=0]", output);
    }

    [Fact]
    public void ColdChainPackageRuleShowsTheOnlyShopOfTheDropdownAsItsName()
    {
        // The only shop from setting.Shop.mine is chosen in #sel_shop, and the dropdown is
        // dismissed before the shop condition block is dumped.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 1, 'name': '天猫店'}]}}"),
            "open PackageForColdChainWindow", "click #btn_add", "click #sel_shop option[value=1]", "dismiss #sel_shop", "dump #condition div[type=1]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The text field shop_list_name then holds that shop's name.
        Assert.Contains("input[type=text][field=shop_list_name] = 天猫店", output);
    }

    [Fact]
    public void MessageStrategiesDeleteTheCheckedRuleApplyOneSignatureAndSwitchOn()
    {
        // The script first tries to delete with nothing checked, then deletes rule 9. It then
        // checks two signatures before applying, switches the strategy on and opens a new rule.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.SmsRule.all': [{'rec_id': 9, 'shop_name': '天猫店'}],
            'setting.strategy.SmsRule.getSignatureList': [{'rec_id': 1, 'name': 'A'}, {'rec_id': 2, 'name': 'B'}]}}"),
            "open MsgStrategyTemplateWindow", "click #btn_delete_rule", "check #rule_list > tr[rec_id=9]", "click #btn_delete_rule",
            "check #signature_list > tr[rec_id=1]", "check #signature_list > tr[rec_id=2]", "click #btn_apply_signature",
            "click #enable_message_strategy", "click #btn_new_rule", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要删除的行！", output);
        Assert.Contains("CALL setting.strategy.SmsRule.delete [9]", output);
        Assert.Contains("ALERT 选择单个短信签名！", output);
        // With two signatures checked, the apply stops at the alert and makes no call.
        Assert.DoesNotContain("CALL setting.strategy.SmsRule.applySingature", output);
        // The confirm is answered yes, and sms_strategy_enable is then written as 1 under system.
        Assert.Contains("CONFIRM 确定开启短信策略吗？ -> yes\nCALL setting.SysSetting.set [\"sms_strategy_enable\",1,\"system\"]", output);
        // Opening a new rule shows the message rule editor as a modal.
        Assert.Contains("OPEN MsgRuleEditWindow modal", output);
    }
}
