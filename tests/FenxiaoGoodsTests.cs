/*
 * Drives the distribution screens through HostRunner.Run. Each test builds a data document of
 * local config and canned service answers, replays a script of UI steps, and asserts on the
 * returned transcript of calls, alerts, confirms, window openings, closings and dumps. The shared
 * fragments Resellers, PriceCalls and RuleGoods are spliced into one calls object, so they and a
 * test's own answers must join with commas into valid JSON. Most tests first rule out error text,
 * then match exact call arguments, which pins the JSON key order, escaping and number formatting
 * that the screens send.
 */
using Xunit;

// Supplier goods, pricing and commission screens, and the distribution statistics.
public class FenxiaoGoodsTests
{
    // The supplier (bit 1) or reseller (bit 2) role, read from the local config.
    static string Data(string role, string calls)
    {
        // Puts role into the fx_role_mask config value and splices calls between the braces of the
        // calls object, so calls must be comma-joined members without outer braces. An empty calls
        // yields an empty object, as the statistics test uses.
        return @"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": """ + role + @"""}]}, ""calls"": {" + calls + "}}";
    }

    // The resellers that the distributor choosers list.
    const string Resellers = @"""fenxiao.account.FenxiaoRelation.allFenxiaoList"": [{""fenxiao_nick_no"": ""N1"", ""fenxiao_nick_name"": ""小店""}, {""fenxiao_nick_no"": ""N2"", ""fenxiao_nick_name"": ""大店""}]";

    /// <summary>
    /// Creates a new restrict rule from two goods double-clicked in the selector and one picked
    /// reseller, then saves it.
    /// </summary>
    [Fact]
    public void RestrictRuleIsCreatedWithTheGoodsPickedInTheSelector()
    {
        // Between the two saves the goods list is dumped, so the row attributes checked below are
        // those of goods taken from the selector before the rule is stored.
        var output = HostRunner.Run(Data("1", @"""fenxiao.goods.InProviderGoods.querySimpleGoodsItem"": [{""rec_id"": 31, ""item_id"": 31, ""item_no"": ""A31"", ""goods_name"": ""杯子""}, {""rec_id"": 32, ""item_id"": 32, ""item_no"": ""A32"", ""goods_name"": ""碗""}],
            ""fenxiao.goods.InProviderGoods.createRestrictGoodsRule"": {""json_value"": ""9""}, " + Resellers),
            "open FenxiaoGoodsRuleMgrWindow", "click #btn_new", "set [field=rule_name] 限定B", "set #fenxiao_list N2", "click #btn_add",
            "dblclick #goods_list > tr[rec_id=31]", "dblclick #goods_list > tr[rec_id=32]", "click #btn_save",
            "dump #goods_list", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The selector's goods query is sent with goods_type 1 and a null second argument.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.querySimpleGoodsItem [\"{\\\"goods_type\\\":1}\",null]", output);
        // A row added from the selector gets empty barcode and brand attributes, prices written
        // with two decimals (0.00 when the answer has none), and the changed marker.
        Assert.Contains("tr[rec_id=32][data-spec_barcode][data-brand_name][data-item_id=32][data-base_price=0.00][data-fixed_price=0.00][data-market_price=0.00][changed]", output);
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.createRestrictGoodsRule [\"{\\\"rule_name\\\":\\\"\\\\u9650\\\\u5b9aB\\\",\\\"remark\\\":\\\"\\\"}\",\"[{\\\"nick_no\\\":\\\"N2\\\",\\\"nick_name\\\":\\\"\\\\u5927\\\\u5e97\\\"}]\",\"[31,32]\"]", output);
        // After a successful create the edit window closes with result 1.
        Assert.Contains("CLOSE FenxiaoGoodsRuleEditWindow 1", output);
    }

    /// <summary>
    /// The same goods is picked in two selector sessions for a rule that is not yet stored.
    /// </summary>
    [Fact]
    public void GoodsPickedTwiceForANewRuleAreStillSentAsAdditions()
    {
        var output = HostRunner.Run(Data("1", @"""fenxiao.goods.InProviderGoods.querySimpleGoodsItem"": [{""rec_id"": 31, ""item_id"": 31, ""item_no"": ""A31"", ""goods_name"": ""杯子""}],
            ""fenxiao.goods.InProviderGoods.createRestrictGoodsRule"": {""json_value"": ""9""}, " + Resellers),
            "open FenxiaoGoodsRuleMgrWindow", "click #btn_new", "set [field=rule_name] 限定C", "set #fenxiao_list N2",
            "click #btn_add", "dblclick #goods_list > tr[rec_id=31]", "click #btn_save",
            "click #btn_add", "dblclick #goods_list > tr[rec_id=31]", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The goods list holds 31 only once, so the second pick neither duplicates the row nor
        // stops it being sent as an addition.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.createRestrictGoodsRule [\"{\\\"rule_name\\\":\\\"\\\\u9650\\\\u5b9aC\\\",\\\"remark\\\":\\\"\\\"}\",\"[{\\\"nick_no\\\":\\\"N2\\\",\\\"nick_name\\\":\\\"\\\\u5927\\\\u5e97\\\"}]\",\"[31]\"]", output);
    }

    /// <summary>
    /// Editing rule 6 (enabled_type 20) is refused, while rule 5 (enabled_type 40) opens. Its
    /// stored goods are then removed in two rounds: first one row, then every row.
    /// </summary>
    [Fact]
    public void ApprovedRuleIsNotEditedAndSavedGoodsAreSentAsDeletionsButNeverAll()
    {
        // getRestrictGoodsRule answers a json_value string holding the stored rule, with goods 31
        // and 32 and no resellers.
        var output = HostRunner.Run(Data("1", @"""fenxiao.goods.InProviderGoods.queryRestrictGoodsRules"": [{""rec_id"": 5, ""enabled_type"": 40}, {""rec_id"": 6, ""enabled_type"": 20}],
            ""fenxiao.goods.InProviderGoods.getRestrictGoodsRule"": {""json_value"": ""{\""rule_name\"":\""A\"",\""remark\"":\""\"",\""fenxiao_list\"":[],\""goods_list\"":[{\""item_id\"":31,\""item_no\"":\""A31\"",\""goods_no\"":\""G1\"",\""goods_name\"":\""杯子\"",\""spec_name\"":\""\"",\""spec_code\"":\""\"",\""goods_type\"":1},{\""item_id\"":32,\""item_no\"":\""A32\"",\""goods_no\"":\""G2\"",\""goods_name\"":\""碗\"",\""spec_name\"":\""\"",\""spec_code\"":\""\"",\""goods_type\"":1}]}""}"),
            "open FenxiaoGoodsRuleMgrWindow", "check #rule_list > tr[rec_id=6]", "click #btn_chg",
            "check #rule_list > tr[rec_id=5]", "dblclick #rule_list > tr[rec_id=5]", "wait 5",
            "check #goods_list > tr[rec_id=31]", "click #btn_delete", "click #btn_save",
            "check #rule_list > tr[rec_id=5]", "dblclick #rule_list > tr[rec_id=5]", "wait 5",
            "check #goods_list > tr", "click #btn_delete", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Editing rule 6 through btn_chg raises the "this status cannot be edited" alert.
        Assert.Contains("ALERT 该状态不能编辑", output);
        // The update carries rule id 5, the unchanged header, two empty lists, and [31], the
        // single goods removed in the first round.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.updateRestrictGoodsRule [5,\"{\\\"rule_name\\\":\\\"A\\\",\\\"remark\\\":\\\"\\\"}\",\"[]\",\"[]\",\"[31]\"]", output);
        // Only one update is sent, so the second round, which removes every row, never reaches the
        // service.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.goods.InProviderGoods.updateRestrictGoodsRule"));
        // That second round stops at the alert that the goods list cannot be empty.
        Assert.Contains("ALERT 货品列表不能为空", output);
    }

    /// <summary>
    /// Imports goods into a new rule twice. The answer has one good row and one row with an error
    /// message, and the first save fails because the name is missing.
    /// </summary>
    [Fact]
    public void ImportedGoodsJoinTheRuleAndFailedRowsAreListed()
    {
        // Written out in full because it also sets returns.importQuery to 7, which reappears as
        // the first argument of the import call.
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": ""1""}]}, ""returns"": {""importQuery"": 7},
            ""calls"": {""fenxiao.goods.InProviderGoods.importFxSpecialPriceRuleGoods"": [
              {""item_id"": 41, ""item_no"": ""B41"", ""spec_name"": """", ""spec_code"": """", ""goods_no"": ""G4"", ""goods_name"": ""盘子"", ""goods_type"": """", ""error_message"": """"},
              {""item_id"": 42, ""item_no"": ""B42"", ""error_message"": ""货品不存在""}],
              ""fenxiao.goods.InProviderGoods.createRestrictGoodsRule"": {""json_value"": ""3""}}}",
            "open FenxiaoGoodsRuleMgrWindow", "click #btn_new", "click [import_code=gift_rule_goods] button", "dump #error_list", "close",
            "click [import_code=gift_rule_goods] button", "close", "dump #goods_list", "click #btn_save", "set [field=rule_name] 导入", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The save before a name is typed marks the required rule_name field invalid instead of
        // calling create.
        Assert.Contains("INVALID widget[type=text][field=rule_name][required]", output);
        // Only the save after the name is set reaches the create service.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.goods.InProviderGoods.createRestrictGoodsRule"));
        // The import call receives 7 from the returns entry as its first argument.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.importFxSpecialPriceRuleGoods [7,\"[103]\"]", output);
        // The row with an error, B42, is listed in the error window with its message.
        Assert.Contains("td[field=item_no][first] \"B42\"\n    td[field=error] \"货品不存在\"", output);
        // B41 shows once in the whole transcript although both imports returned it, so the second
        // import adds no duplicate row.
        Assert.Equal(1, HostRunner.Count(output, "td[field=item_no] \"B41\""));
        // The created rule holds 41 only; 42 failed to import and never joined the goods list.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.createRestrictGoodsRule [\"{\\\"rule_name\\\":\\\"\\\\u5bfc\\\\u5165\\\",\\\"remark\\\":\\\"\\\"}\",\"[]\",\"[41]\"]", output);
    }

    /// <summary>
    /// Saves a new commission rule four times: with a start after its end, with no reseller or
    /// level, with a percentage of 1.5, and finally with valid input. The enabled rule 8 is then
    /// opened for editing.
    /// </summary>
    [Fact]
    public void CommissionRuleSendsTheLevelMaskAndRefusesBadDatesTargetsAndRates()
    {
        // getCommissionRuleById answers a rule with fx_level_mask 5, rule_type 2 and an empty
        // fenxiao_list string; it is used when rule 8 is edited.
        var output = HostRunner.Run(Data("1", @"""fenxiao.commission.FenxiaoCommission.queryCommissionRule"": [{""rec_id"": 8, ""status"": 10}],
            ""fenxiao.commission.FenxiaoCommission.createCommissionRule"": {""json_value"": ""9""}, " + Resellers + @",
            ""fenxiao.commission.FenxiaoCommission.getCommissionRuleById"": {""json_value"": ""{\""rule_name\"":\""A\"",\""rule_priority\"":2,\""fx_level_mask\"":5,\""fenxiao_list\"":\""\"",\""time_type\"":1,\""rule_type\"":2,\""calc_method\"":1,\""calc_value\"":\""3\"",\""start_time\"":\""2026-01-01\"",\""end_time\"":\""2026-12-31\""}""}"),
            "open FxCommissionRuleMgrWindow", "click #btn_new", "set [field=rule_name] 新佣金",
            "set [field=start_time] 2026-05-01", "set [field=end_time] 2026-04-01", "click #btn_save",
            "set [field=end_time] 2026-06-01", "click #btn_save",
            "check [field=fx_lv2]", "check [field=fx_lv4]", "set [field=calc_method] 2", "set [field=calc_value] 1.5", "click #btn_save",
            "set [field=calc_value] 0.25", "set #fenxiao_list N2", "click #btn_save",
            "check #rule_list > tr[rec_id=8]", "click #btn_edit", "dump #rule_info", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 策略有效期开始时间不得晚于结束时间", output);
        // With neither a reseller nor a level chosen, the save stops; at least one of the two is
        // needed.
        Assert.Contains("ALERT 分销商和分销商等级至少指定一个！", output);
        // With calc_method 2, a value of 1.5 is refused because only a number above 0 and below 1
        // with at most two decimals is accepted; the later 0.25 passes.
        Assert.Contains("ALERT 固定百分比可填写大于0小于1的正数，小数点后保留两位！", output);
        // Checking fx_lv2 and fx_lv4 gives fx_level_mask 10, which is 2 + 8 with level n at bit
        // n-1. The blank priority is sent as null and the reseller as its number N2.
        Assert.Contains("CALL fenxiao.commission.FenxiaoCommission.createCommissionRule [\"{\\\"rule_name\\\":\\\"\\\\u65b0\\\\u4f63\\\\u91d1\\\",\\\"rule_priority\\\":null,\\\"fx_level_mask\\\":10,\\\"fenxiao_list\\\":\\\"N2\\\",", output);
        // Rule 8 has status 10, and editing it asks for confirmation, which is answered yes.
        Assert.Contains("CONFIRM 是否确认修改正在启用中的策略？ -> yes", output);
        // The stored mask 5 is 1 + 4, so levels 1 and 3 come back checked; the dump shows fx_lv3
        // set.
        Assert.Contains("widget[type=checkbox][field=fx_lv3] = true", output);
        // The radio group is set from the stored rule_type 2.
        Assert.Contains("widget[type=radio][name=rule_type][value=2] = true", output);
        // The update echoes the stored values. The empty fenxiao_list string is sent as null, and
        // rule_type is sent back as the string "2" read from the radio group.
        Assert.Contains("CALL fenxiao.commission.FenxiaoCommission.updateCommissionRule [8,\"{\\\"rule_name\\\":\\\"A\\\",\\\"rule_priority\\\":2,\\\"fx_level_mask\\\":5,\\\"fenxiao_list\\\":null,\\\"time_type\\\":1,\\\"rule_type\\\":\\\"2\\\",\\\"calc_method\\\":1,\\\"calc_value\\\":\\\"3\\\",", output);
    }

    /// <summary>
    /// Saves the default price rule repeatedly: first without a base price source, then without a
    /// fixed price source, then with a level that has no price type, then with a discount of 3.
    /// Clearing that discount and setting one add price finally lets it save.
    /// </summary>
    [Fact]
    public void DefaultPriceRuleNeedsBothSourcesAndFillsBlankLevelsWithDefaults()
    {
        // hasGxGoods answers true, so the reset on the second opening only alerts and never
        // reaches its confirm.
        var output = HostRunner.Run(Data("1", @"""fenxiao.goods.InProviderGoods.hasGxGoods"": {""json_value"": ""true""}"),
            "open DefaultPriceRuleEditWindow", "click #btn_save", "set #base_price_origin 2", "click #btn_save", "set #fixed_price_origin 3", "click #btn_save",
            "check [field^=is_fixed_price_lv]", "set [field=base_price_dis_lv1] 3", "click #btn_save",
            "set [field=base_price_dis_lv1] ", "set [field=add_price_lv2] 1.5", "click #btn_save",
            "open DefaultPriceRuleEditWindow", "click #btn_reset", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择基础价", output);
        Assert.Contains("ALERT 请选择固定价", output);
        // Before the fixed-price boxes are checked, level 1 has neither a base nor a fixed price
        // chosen.
        Assert.Contains("ALERT 1级分销价—基础价或固定价至少选择一个", output);
        // A base discount of 3 is refused because it must be a decimal between 0 and 2 with two
        // places.
        Assert.Contains("ALERT 请正确填写1级分销价—基础价折扣(0~2之间的小数，小数点后保留两位)", output);
        // Blank fields fall back to defaults: the cleared discount goes out as 1, the fixed
        // percentage as 1 and the add price as 0, while level 2's typed 1.5 stays a string. The
        // "field^=" step checked every fixed-price box, so each is_fixed_price flag is true.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.setDefaultPriceRule [\"{\\\"base_price_origin\\\":2,\\\"fixed_price_origin\\\":3,\\\"is_base_price_lv1\\\":false,\\\"base_price_dis_lv1\\\":1,\\\"is_fixed_price_lv1\\\":true,\\\"fixed_price_pct_lv1\\\":1,\\\"add_price_lv1\\\":0,\\\"is_base_price_lv2\\\":false,\\\"base_price_dis_lv2\\\":1,\\\"is_fixed_price_lv2\\\":true,\\\"fixed_price_pct_lv2\\\":1,\\\"add_price_lv2\\\":\\\"1.5\\\",", output);
        // The success alert comes directly before the window closes.
        Assert.Contains("ALERT 设置成功！\nCLOSE DefaultPriceRuleEditWindow", output);
        // With linked supply goods present, reset only alerts.
        Assert.Contains("ALERT 当前存在已经关联的供销商品", output);
        Assert.DoesNotContain("CONFIRM 重置后", output);
    }

    /// <summary>
    /// Searches related goods by name, saves once with nothing checked, then double-clicks one spec
    /// twice and saves the selection.
    /// </summary>
    [Fact]
    public void RelatedGoodsAreAddedOnceAndLinkedTogether()
    {
        // batchQuery returns two specs, and getAdapter returns the details of spec 11 that fill
        // the selection list.
        var output = HostRunner.Run(Data("1", PriceCalls + @", ""goods.GoodsSpec.batchQuery"": [{""rec_id"": 11, ""spec_no"": ""S11""}, {""rec_id"": 12, ""spec_no"": ""S12""}],
            ""goods.GoodsSpec.getAdapter"": [{""spec_id"": 11, ""spec_no"": ""S11"", ""goods_name"": ""杯子""}]"),
            "open ProviderGoodsPriceMgrWindow", "click #btn_add_goods", "set [qp=goods_name] 杯", "click #btn_search", "click #btn_save",
            "check #goods_list > tr[rec_id=11]", "dblclick #goods_list > tr[rec_id=11]", "dblclick #goods_list > tr[rec_id=11]",
            "dump #spec_select_list", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search sends the typed name with is_fenxiao set to true.
        Assert.Contains("CALL goods.GoodsSpec.batchQuery [\"{\\\"goods_name\\\":\\\"\\\\u676f\\\",\\\"is_fenxiao\\\":true}\"]", output);
        // The save with nothing picked is refused.
        Assert.Contains("ALERT 请选择货品", output);
        // The second double-click on 11 neither fetches it again nor adds a second row; both
        // counts are one.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsSpec.getAdapter [\"[11]\"]"));
        Assert.Equal(1, HostRunner.Count(output, "td[field=spec_no] \"S11\"\n"));
        // After relating, the selector closes with 1 and the listing query runs again.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.relationProviderGoods [\"[11]\"]\nCLOSE RelatedGoodsSelectWindow 1\nCALL fenxiao.goods.InProviderGoods.queryMyListingGoodsItem", output);
    }

    // A supplier with a price rule set (every setting reads 2) and a mobile, so no base-info dialog opens.
    const string PriceCalls = @"""setting.SysSetting.get"": {""value"": ""2""}, ""fenxiao.account.Account.getBusinessMerchantMobile"": {""json_value"": ""\""138\""""},
        ""fenxiao.goods.InProviderGoods.queryMyListingGoodsItem"": [{""rec_id"": 71, ""item_id"": 71, ""item_no"": ""P71"", ""modified"": ""2026-12-01""}, {""rec_id"": 72, ""item_id"": 72, ""item_no"": ""P72"", ""modified"": ""2026-12-02""}]";

    /// <summary>
    /// Saves one price cell, then makes a formula change on both listed goods after a first attempt
    /// with no level chosen.
    /// </summary>
    [Fact]
    public void SupplierGoodsPricesAreSavedCellByCellAndChangedByFormula()
    {
        // getGoodsPriceByIds answers the saved price, so the reload after the save finds it.
        var output = HostRunner.Run(Data("1", PriceCalls + @", ""fenxiao.goods.InProviderGoods.getGoodsPriceByIds"": [{""item_id"": 71, ""item_no"": ""P71"", ""add_price_lv1"": ""2.5""}]"),
            "open ProviderGoodsPriceMgrWindow", "dump #btn_next_page", "set #goods_price_list>tr[rec_id=71]>td[field=add_price_lv1] 2.5", "click #btn_save",
            "check #goods_price_list>tr[rec_id]", "click #btn_chg_price", "click #btn_save",
            "check [field=edit_lv1]", "check [field=is_base_price_lv1]", "set [field=base_price_dis_lv1] 0.9", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The listing opens with an empty filter and a null second argument.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.queryMyListingGoodsItem [\"{}\",null]", output);
        // The next-page button keeps the rec_id and modified value of the last row, 72, as its
        // search_after value.
        Assert.Contains("button#btn_next_page[data-search_after=72,2026-12-02]", output);
        // Only the edited cell is sent, along with item_id and item_no, and the saved rows are
        // reloaded by id before the success alert.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.batchUpdateGoodsPrice [\"[{\\\"add_price_lv1\\\":\\\"2.5\\\",\\\"item_id\\\":71,\\\"item_no\\\":\\\"P71\\\"}]\"]\nCALL fenxiao.goods.InProviderGoods.getGoodsPriceByIds [\"[71]\"]\nALERT 保存成功", output);
        // The formula save with no level checked is refused.
        Assert.Contains("ALERT 请至少选择一个等级进行设置", output);
        // Every checked row, 71 and 72, goes in the first argument. The formula carries each
        // level's edit flag, keeps level 1's discount as the typed string, and fills unset fields
        // with 1 and 0.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.batchChangePriceByFormula [\"[71,72]\",\"{\\\"edit_lv1\\\":true,\\\"is_base_price_lv1\\\":true,\\\"base_price_dis_lv1\\\":\\\"0.9\\\",\\\"is_fixed_price_lv1\\\":false,\\\"fixed_price_pct_lv1\\\":1,\\\"add_price_lv1\\\":0,\\\"edit_lv2\\\":false,", output);
        // The formula window closes with 1 and both rows are reloaded.
        Assert.Contains("CLOSE GoodBatchChangePriceWindow 1\nCALL fenxiao.goods.InProviderGoods.getGoodsPriceByIds [\"[71,72]\"]", output);
    }

    /// <summary>
    /// With the price-rule setting at 0, price changes ask for the default rule first. Declining
    /// stops the action, and the second attempt opens the default rule editor instead of the
    /// formula window.
    /// </summary>
    [Fact]
    public void PriceActionsWaitForTheDefaultPriceRule()
    {
        // The SysSetting.get answer becomes 0, so no price rule counts as set.
        var output = HostRunner.Run(Data("1", PriceCalls.Replace(@"{""value"": ""2""}", @"{""value"": ""0""}")),
            "open ProviderGoodsPriceMgrWindow", "check #goods_price_list>tr[rec_id]", "answer no", "click #btn_chg_price",
            "click #btn_chg_price", "close", "click #btn_del_goods", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The "no" answer given earlier in the script is used by the first price change.
        Assert.Contains("CONFIRM 如进行此操作，需要先进行通用价格设置便于后续分销业务正常进行 -> no", output);
        Assert.Contains("OPEN DefaultPriceRuleEditWindow modal", output);
        // The formula window never opens in either attempt.
        Assert.DoesNotContain("GoodBatchChangePriceWindow", output);
        // Delisting is not gated by the setting, and both checked rows are sent.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.gxDelistingProviderGoods [\"[71,72]\"]", output);
    }

    /// <summary>
    /// Runs bulk supplier actions that report their failures in an error list.
    /// </summary>
    [Fact]
    public void SupplierGoodsActionsListTheirFailures()
    {
        // Written out in full so that returns.importQuery 4 becomes the import's first argument.
        // batchSetOnshelfStatus answers one failed row, and gxBatchUpdateFxPrice answers two rows,
        // one of which has an error.
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": ""1""}]}, ""returns"": {""importQuery"": 4}, ""calls"": {" + PriceCalls + @",
            ""fenxiao.goods.InProviderGoods.batchSetOnshelfStatus"": [{""item_id"": 72, ""goods_name"": """", ""item_no"": ""P72"", ""error"": ""已下架""}],
            ""fenxiao.goods.InProviderGoods.gxBatchUpdateFxPrice"": [{""spec_no"": ""P71"", ""error_message"": null}, {""spec_no"": ""P79"", ""error_message"": ""货品不存在""}]}}",
            "open ProviderGoodsPriceMgrWindow", "click #btn_set_onshelf_status_down", "check #goods_price_list>tr[rec_id]", "click #btn_set_onshelf_status_down", "dump #error_list", "close",
            "click [import_code=batch_update_fxprice] button", "dump #error_list", "close",
            "check #goods_price_list>tr[rec_id]", "click #btn_cancel_leftover_goods", "check #goods_price_list>tr[rec_id=72]", "click #btn_query_allow_fenxiao", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Taking goods down with nothing checked is refused.
        Assert.Contains("ALERT 请选择要下架的货品", output);
        // Each checked row is sent as item_id, goods_name and item_no, followed by 1.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.batchSetOnshelfStatus [\"[{\\\"item_id\\\":71,\\\"goods_name\\\":\\\"\\\",\\\"item_no\\\":\\\"P71\\\"},{\\\"item_id\\\":72,\\\"goods_name\\\":\\\"\\\",\\\"item_no\\\":\\\"P72\\\"}]\",1]", output);
        // The returned failure opens an error window titled for the take-down.
        Assert.Contains("WINDOW ErrorListWindow \"下架操作失败\"", output);
        // The price import sends 4 and an empty list.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.gxBatchUpdateFxPrice [4,\"[]\"]", output);
        Assert.Contains("WINDOW ErrorListWindow \"导入失败列表\"", output);
        // One row with an error_message is enough for the failure list to replace the success
        // alert.
        Assert.DoesNotContain("ALERT 导入成功", output);
        // Cancelling leftover goods sends both checked ids and 0, then alerts success.
        Assert.Contains("CALL fenxiao.leftOverGoods.FxLeftOverGoods.cancelLeftOverGoods [\"[71,72]\",0]\nALERT 取消成功", output);
        // The allow query takes only the row checked last, 72.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.queryProviderGoodsAllow [\"[72]\"]", output);
    }

    /// <summary>
    /// Builds a special price rule step by step: a save with no goods, a formula with an
    /// out-of-range discount and then a valid one, two ladder tiers that first overlap, a start
    /// after the end, and finally enabling the listed rules.
    /// </summary>
    [Fact]
    public void SpecialPriceRuleTakesFormulaPricesAndLadderTiers()
    {
        // querySimpleGoodsItem gives item 31 a base price of 10 and a fixed price of 20 for the
        // formula.
        var output = HostRunner.Run(Data("1", PriceCalls + @",
            ""fenxiao.goods.InProviderGoods.querySpecialPriceRule"": [{""rec_id"": 3, ""rule_name"": ""特价A"", ""enabled_type"": ""已启用""}, {""rec_id"": 4, ""rule_name"": ""特价B"", ""enabled_type"": ""已停用""}],
            ""fenxiao.goods.InProviderGoods.querySimpleGoodsItem"": [{""rec_id"": 31, ""item_id"": 31, ""item_no"": ""A31"", ""base_price"": 10, ""fixed_price"": 20}],
            ""fenxiao.goods.InProviderGoods.createSpecialPriceRule"": {""json_value"": ""5""}"),
            "open SpecialPriceRuleWindow", "click #btn_new", "click #btn_save", "set [field=rule_name] 特价C",
            "click #btn_add", "check #goods_list>tr[rec_id=31]", "dblclick #goods_list>tr[rec_id=31]", "click #btn_save",
            "check #goods_list>tr[data-item_id=31]", "click #btn_batch_adjust", "set [field=base_price_dis] 3", "click #btn_save",
            "check [field=is_base_price]", "set [field=base_price_dis] 0.9", "set [field=add_price] 2", "click #btn_save",
            "click #goods_list>tr[data-item_id=31] .btn_set_labber_price",
            "set #ladder_price_list>div>[field=min] 1", "set #ladder_price_list>div>[field=max] 10", "set #ladder_price_list>div>[field=value] 8.5",
            "click #btn_add", "set #ladder_price_list>div:last-child>[field=min] 5", "set #ladder_price_list>div:last-child>[field=max] 20",
            "set #ladder_price_list>div:last-child>[field=value] 8", "click #btn_save", "set #ladder_price_list>div:last-child>[field=min] 10", "click #btn_save",
            "set [field=start_time] 2026-12-31", "set [field=end_time] 2026-12-01", "click #btn_save", "set [field=end_time] 2026-12-31", "click #btn_save",
            "check #rule_list>tr[rec_id]", "click #btn_enable", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first save, made before any goods are added, is refused.
        Assert.Contains("ALERT 请选择货品", output);
        // A discount of 3 lies outside 0 to 2.
        Assert.Contains("ALERT 请正确填写基础价折扣(0~2之间的小数，小数点后保留两位)", output);
        // The second tier starting at 5 falls inside the first tier's 1 to 10, so the save stops;
        // moving its start to 10 lets the save through.
        Assert.Contains("ALERT 每一级阶梯的起始数必须大于上一级的终止数", output);
        Assert.Contains("ALERT 策略有效期开始时间不得晚于结束时间", output);
        // The special price is 10 × 0.9 + 2 = 11, written with three decimals. The tiers go out as
        // numbers, the second with the corrected minimum 10 and its value written as 8.0.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.createSpecialPriceRule [\"{\\\"rule_name\\\":\\\"\\\\u7279\\\\u4ef7C\\\",\\\"start_time\\\":\\\"2026-12-31\\\",\\\"end_time\\\":\\\"2026-12-31\\\"}\",\"[]\",\"[{\\\"item_id\\\":31,\\\"goods_no\\\":\\\"\\\",\\\"special_price\\\":\\\"11.000\\\",\\\"tiered_price_list\\\":[{\\\"min\\\":1,\\\"max\\\":10,\\\"value\\\":8.5},{\\\"min\\\":10,\\\"max\\\":20,\\\"value\\\":8.0}]}]\"]", output);
        // Only the last save, after every check passes, creates the rule.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.goods.InProviderGoods.createSpecialPriceRule"));
        // The rule already enabled is listed as a failure and only the other one is sent.
        Assert.Contains("CONFIRM 确定启用选中的策略? -> yes\nCALL fenxiao.goods.InProviderGoods.handleSpecialPriceRule [\"[4]\",3]", output);
        // Rule 3, already enabled, is shown in an error window.
        Assert.Contains("OPEN ErrorListWindow", output);
    }

    /// <summary>
    /// Runs the formula with the base price box checked but no discount or add price.
    /// </summary>
    [Fact]
    public void SpecialPriceFormulaWithAnEmptyDiscountKeepsTheBasePrice()
    {
        var output = HostRunner.Run(Data("1", PriceCalls + @",
            ""fenxiao.goods.InProviderGoods.querySimpleGoodsItem"": [{""rec_id"": 31, ""item_id"": 31, ""item_no"": ""A31"", ""base_price"": 10, ""fixed_price"": 20}]"),
            "open SpecialPriceRuleWindow", "click #btn_new", "click #btn_add", "check #goods_list>tr[rec_id=31]", "dblclick #goods_list>tr[rec_id=31]", "click #btn_save",
            "check #goods_list>tr[data-item_id=31]", "click #btn_batch_adjust", "check [field=is_base_price]", "click #btn_save", "dump #goods_list>tr[data-item_id=31]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The price stays at the base price of 10, written with two decimals.
        Assert.Contains("widget[type=text][field=special_price][required] = 10.00\n", output);
    }

    // A goods row of a stored special price rule, as a JSON string inside the rule's json_value.
    const string RuleGoods = @"{\""item_id\"":31,\""item_no\"":\""A31\"",\""spec_name\"":\""\"",\""goods_no\"":\""G1\"",\""goods_name\"":\""\"",\""goods_type\"":1,\""market_price\"":1,\""base_price\"":10,\""fixed_price\"":20,\""special_price\"":9,\""ladder_price\"":\""\"",\""tiered_price_list\"":\""[]\""}";

    /// <summary>
    /// Edits stored rule 3, giving 31 a new price and removing 32.
    /// </summary>
    [Fact]
    public void SpecialPriceRuleEditSendsItsChangedAndDeletedGoods()
    {
        // The stored goods list is RuleGoods twice; the second copy turns 31 into 32 and G1 into
        // G2, and both have a special price of 9.
        var output = HostRunner.Run(Data("1", PriceCalls + @", ""fenxiao.goods.InProviderGoods.querySpecialPriceRule"": [{""rec_id"": 3}],
            ""fenxiao.goods.InProviderGoods.getSpecialPriceRule"": {""json_value"": ""{\""rule_name\"":\""A\"",\""start_time\"":\""\"",\""end_time\"":\""\"",\""fenxiao_list\"":[],\""goods_list\"":[" + RuleGoods + "," + RuleGoods.Replace("31", "32").Replace("G1", "G2") + @"]}""}"),
            "open SpecialPriceRuleWindow", "check #rule_list>tr[rec_id=3]", "click #btn_edit", "wait 5",
            "set #goods_list>tr[rec_id=31]>td>[field=special_price] 7.5", "check #goods_list>tr[rec_id=32]", "click #btn_delete", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The header is sent as stored, with empty times.
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.updateSpecialPriceRule [3,\"{\\\"rule_name\\\":\\\"A\\\",\\\"start_time\\\":\\\"\\\",\\\"end_time\\\":\\\"\\\"}\",", output);
        // The removed goods goes out with item_id and goods_no, then two empty lists, then the
        // changed goods with its new and original special price, and finally 32 again among the
        // deleted ids.
        Assert.Contains(",\"[{\\\"item_id\\\":32,\\\"goods_no\\\":\\\"G2\\\"}]\",\"[]\",\"[]\",\"[{\\\"item_id\\\":31,\\\"goods_no\\\":\\\"G1\\\",\\\"special_price\\\":\\\"7.5\\\",\\\"origin_special_price\\\":\\\"9\\\",\\\"tiered_price_list\\\":[]}]\",\"[32]\"]", output);
    }

    /// <summary>
    /// A stored goods row adjusted by the formula is sent as changed.
    /// </summary>
    [Fact]
    public void SpecialPriceRuleEditSendsTheBatchAdjustedPricesOfItsStoredGoods()
    {
        var output = HostRunner.Run(Data("1", PriceCalls + @", ""fenxiao.goods.InProviderGoods.querySpecialPriceRule"": [{""rec_id"": 3}],
            ""fenxiao.goods.InProviderGoods.getSpecialPriceRule"": {""json_value"": ""{\""rule_name\"":\""A\"",\""start_time\"":\""\"",\""end_time\"":\""\"",\""fenxiao_list\"":[],\""goods_list\"":[" + RuleGoods + "," + RuleGoods.Replace("31", "32").Replace("G1", "G2") + @"]}""}"),
            "open SpecialPriceRuleWindow", "check #rule_list>tr[rec_id=3]", "click #btn_edit", "wait 5", "check #goods_list>tr[rec_id=31]", "click #btn_batch_adjust",
            "check [field=is_base_price]", "set [field=base_price_dis] 0.9", "set [field=add_price] 2", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // 10 × 0.9 + 2 = 11 is written as 11.0 here, unlike 11.000 for goods added in the same
        // session, and the original 9 is sent along with it.
        Assert.Contains(",\"[]\",\"[]\",\"[{\\\"item_id\\\":31,\\\"goods_no\\\":\\\"G1\\\",\\\"special_price\\\":\\\"11.0\\\",\\\"origin_special_price\\\":\\\"9\\\",\\\"tiered_price_list\\\":[]}]\",\"[]\"]", output);
    }

    /// <summary>
    /// Saving a stored rule of a single goods without any change still calls update.
    /// </summary>
    [Fact]
    public void SpecialPriceRuleEditSavesAStoredRuleOfOneGoods()
    {
        var output = HostRunner.Run(Data("1", PriceCalls + @", ""fenxiao.goods.InProviderGoods.querySpecialPriceRule"": [{""rec_id"": 3}],
            ""fenxiao.goods.InProviderGoods.getSpecialPriceRule"": {""json_value"": ""{\""rule_name\"":\""A\"",\""start_time\"":\""\"",\""end_time\"":\""\"",\""fenxiao_list\"":[],\""goods_list\"":[" + RuleGoods + @"]}""}"),
            "open SpecialPriceRuleWindow", "check #rule_list>tr[rec_id=3]", "click #btn_edit", "wait 5", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL fenxiao.goods.InProviderGoods.updateSpecialPriceRule [3,", output);
    }

    /// <summary>
    /// The query mode chosen in one opening of a statistics window shows again at the next opening.
    /// Other windows send their own queries, and the reseller statistics window refuses without the
    /// reseller role.
    /// </summary>
    [Fact]
    public void StatisticsQueryFollowsTheChosenModeKeptForTheNextOpening()
    {
        // Calls are left empty, and role 1 lacks bit 2, the reseller role.
        var output = HostRunner.Run(Data("1", ""),
            "open StaGxDaySell", "set #start_date 2026-12-01", "click #opt_query_mode > option[mode=2]", "close",
            "open StaGxDaySell", "dump #btn_query_type", "close",
            "open GxStaSpecDaySellWindow", "click #opt_query_mode > option[mode=3]",
            "open SellManStaGxDaySell", "click #opt_query_mode > option[mode=4]",
            "open StaFxDaySell", "quit");
        // Only the narrower "ERROR System" text is ruled out in this test.
        Assert.DoesNotContain("ERROR System", output);
        // Choosing mode 2 reruns the query with the start date typed earlier.
        Assert.Contains("CALL fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDayByDate [\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\"]", output);
        // The day list is bound to the same service method the query used.
        Assert.Contains("XCALL table#day_sell_list attach [\"fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDayByDate\"]", output);
        // On reopening, the mode button shows the by-date summary label again.
        Assert.Contains("button#btn_query_type \"按日期汇总\"", output);
        // Mode 3 in the spec window sends group_type 3 and an empty list.
        Assert.Contains("CALL fenxiao.statistic.FenxiaoSalesStatistic.gxStatSpecDaysellQuerySpec [\"{\\\"group_type\\\":3}\",\"[]\"]", output);
        // Mode 4 in the salesman window sends an empty filter.
        Assert.Contains("CALL fenxiao.statistic.FenxiaoSalesStatistic.gxStatSellManByDate [\"{}\"]", output);
        // Without the reseller bit, the reseller window alerts that the module is not open and
        // never queries.
        Assert.Contains("ALERT 未开通分销商模块", output);
        Assert.DoesNotContain("CALL fenxiao.statistic.FenxiaoSalesStatistic.fxStatSalesDay", output);
    }
}
