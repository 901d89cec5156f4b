/*
 * Each test drives the goods windows through HostRunner.Run. The first argument supplies canned
 * replies keyed by server call name, mostly built with HostRunner.Json. The script strings open
 * windows, set fields, check rows, click buttons, answer prompts and dump elements. The returned
 * text is a transcript of echoed "> " commands, CALL, OPEN, CLOSE and ALERT lines and dumped
 * markup. Assertions look for exact fragments of it, so both line order and the JSON escaping of
 * call arguments matter. Specs is shared by several tests: its batchQuery rows fill the picker
 * lists, and its getAdapter rows are what a picker looks up when it hands checked rows back.
 */
using Xunit;

// Goods selection dialogs (goods/goods_select), suites (goods/goods_suite) and exchange by stock
// (goods/goods_exchange): the pickers as the screens that open them use them, the suite editor, recycle
// bin, batch goods exchange and stock/cost statistics, and the exchange rules.
public class GoodsSelectTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    const string Specs = "'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5', 'goods_name': '衬衫', 'spec_name': '红'},"
        + " {'rec_id': 6, 'spec_no': 'S6', 'goods_name': '短裤', 'spec_name': '蓝'}],"
        + "'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5', 'goods_no': 'G1', 'goods_name': '衬衫', 'spec_name': '红'},"
        + " {'spec_id': 6, 'spec_no': 'S6', 'goods_no': 'G2', 'goods_name': '短裤', 'spec_name': '蓝'}]";

    /// <summary>
    /// The price-check variant of the spec picker, opened with SpecIds [5], should render spec 5 as
    /// a selected row straight away.
    /// </summary>
    [Fact]
    public void ThePriceSpecPickerKeepsThePreselectedSpecsUnderItsPriceHeader()
    {
        // Only the picker's selected list is dumped, so the assertions see its header and rows
        // without the search list.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Specs + "}}"),
            "open GoodsSpecSelectWindow {\"Multiple\": true, \"IsShopSkuPaidSelect\": true, \"SpecIds\": [5]}", "dump #spec_select_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The newline and indentation tie the row to the dynamic-cost header, so this only passes
        // when row 5 sits directly under that header cell.
        Assert.Contains("th \"动态成本价\"\n    tr.row_template[rec_id=5]", output);
        // An editable alert_price text input is expected only in this paid-select mode.
        Assert.Contains("input[type=text][field=alert_price]", output);
    }

    /// <summary>
    /// Searches by imported codes in both the spec picker and the suite picker, and checks that
    /// each query carries the caller's own filters.
    /// </summary>
    [Fact]
    public void TheSpecPickerSearchesImportedCodesWithinTheCallersGoodsAndTypes()
    {
        // GoodsId and ExcludeGoodsTypes come from the open arguments, while the code list comes
        // from the #src_tids box filled after clicking the search-by-spec-no button.
        var output = HostRunner.Run("{}", "open GoodsSpecSelectWindow {\"Multiple\": true, \"GoodsId\": 7, \"ExcludeGoodsTypes\": [3]}",
            "click #btn_search_by_spec_no", "set #src_tids S5", "click #btn_save", "close",
            "open GoodsSuiteSelectWindow {\"Multiple\": true, \"ExcludeGoodsTypes\": [3]}", "click #btn_search_by_spec_no", "set #src_tids T5", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The spec query has no_list_type spec_no and merges goods_id 7 and exclude_goods_types
        // [3] after the typed list ["S5"].
        Assert.Contains("\\\"no_list_type\\\":\\\"spec_no\\\",\\\"no_list\\\":[\\\"S5\\\"],\\\"goods_id\\\":7,\\\"exclude_goods_types\\\":[3]}\"]", output);
        // The suite query has no no_list_type, and it appends deleted:false after the caller's
        // exclusions.
        Assert.Contains("CALL goods.Suite.query [\"{\\\"no_list\\\":[\\\"T5\\\"],\\\"exclude_goods_types\\\":[3],\\\"deleted\\\":false}\"]", output);
    }

    /// <summary>
    /// Builds a new exchange rule from two picked specs and one picked suite, then checks that the
    /// insert sends every row with a priority that follows the order the rows were added.
    /// </summary>
    [Fact]
    public void ExchangeRuleEditorAddsPickedSpecsAndSuitesAndSendsChangedRowsInOrder()
    {
        // Spec 6 is checked and then double-clicked, and the save button hands both checked specs
        // back in one batch.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Specs + ", 'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ1', 'suite_name': '套装'}]}}"),
            "open GoodsStockExchangeWindow", "click #btn_add", "set [field=rule_name] 换货A",
            "click #btn_add_spec", "check #goods_list > tr[rec_id=5]", "check #goods_list > tr[rec_id=6]", "dblclick #goods_list > tr[rec_id=6]", "click #btn_save",
            "click #btn_add_suite", "check #goodssuite_list > tr[rec_id=8]", "click #btn_ok",
            "set \"#spec_target_list > tr[data-target_id=6] [field=num]\" 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The rule-count check runs before the editor opens, so a refused check would stop the
        // modal from appearing at all.
        Assert.Contains("CALL goods.goodsExchange.GoodsStockExchange.checkRuleMaxCount []\nOPEN GoodsStockExchangeEditWindow modal", output);
        Assert.Contains("OPEN GoodsSpecSelectWindow modal\nCALL goods.GoodsSpec.batchQuery", output);
        // The picker closes with result 1 before the editor resolves the picked ids [5,6] with one
        // getAdapter call.
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL goods.GoodsSpec.getAdapter [\"[5,6]\"]", output);
        // The suite picker opened from the rule editor asks only for undeleted suites of type 1.
        Assert.Contains("CALL goods.Suite.query [\"{\\\"deleted\\\":false,\\\"type\\\":1}\"]", output);
        Assert.Contains("CALL goods.goodsExchange.GoodsStockExchange.insert [\"{\\\"rule_name\\\":\\\"\\\\u6362\\\\u8d27A\\\",\\\"check_short_stock\\\":0,\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0}\","
            + "\"[{\\\"rec_id\\\":0,\\\"target_id\\\":5,\\\"type\\\":1,\\\"num\\\":1,\\\"merchant_no\\\":\\\"S5\\\",\\\"priority\\\":1},"
            + "{\\\"rec_id\\\":0,\\\"target_id\\\":6,\\\"type\\\":1,\\\"num\\\":2,\\\"merchant_no\\\":\\\"S6\\\",\\\"priority\\\":2},"
            + "{\\\"rec_id\\\":0,\\\"target_id\\\":8,\\\"type\\\":2,\\\"num\\\":1,\\\"merchant_no\\\":\\\"TZ1\\\",\\\"priority\\\":3}]\"]\nALERT 保存成功\nCLOSE GoodsStockExchangeEditWindow 1", output);
    }

    /// <summary>
    /// Loads a rule saved in shortage mode and saves it three times. Each time a different rule
    /// should refuse the save, and no update call may ever be made.
    /// </summary>
    [Fact]
    public void ExchangeRulesAreRefusedBeforeSavingWhenTooFewZeroOrASuiteInShortageMode()
    {
        // check_short_stock 1 puts the editor in shortage mode, and detail row 32 is a suite (type
        // 2) with num 0.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.goodsExchange.GoodsStockExchange.query': {'rec_id': 3, 'rule_name': '规则A', 'check_short_stock': 1},"
            + "'goods.goodsExchange.GoodsStockExchange.getExchangeDetailList': [{'rec_id': 31, 'target_id': 5, 'type': 1, 'merchant_no': 'S5', 'num': 1},"
            + " {'rec_id': 32, 'target_id': 8, 'type': 2, 'merchant_no': 'TZ1', 'num': 0}]}}"),
            "open GoodsStockExchangeWindow", "check #goods_rule_list > tr[rec_id=3]", "click #btn_modify", "dump #btn_add_suite", "click #btn_save",
            "set \"#spec_target_list > tr[rec_id=32] [field=num]\" 1", "click #btn_save",
            "check #spec_target_list > tr[rec_id=32]", "click #btn_del", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // In shortage mode the add-suite button is dumped as hidden.
        Assert.Contains("button#btn_add_suite (display:none)", output);
        // First save: the zero quantity on row 32 is reported before the suite rule is checked.
        Assert.Contains("ALERT 货品数量不能填写0", output);
        // Second save: row 32 now has num 1, so the suite row itself is refused.
        Assert.Contains("ALERT 【缺货换】不允许添加组合装", output);
        // Third save: after row 32 is deleted only one target kind remains, below the minimum of
        // two.
        Assert.Contains("ALERT 换货货品种类不能少于2个", output);
        // None of the three refusals may reach the server.
        Assert.DoesNotContain("GoodsStockExchange.update", output);
    }

    /// <summary>
    /// Searches the rule list, refuses a delete with nothing checked, shows the checked rule's
    /// details and log in the bottom tabs, and deletes only after a yes answer.
    /// </summary>
    [Fact]
    public void ExchangeRuleListShowsTheCheckedRuleInTabsAndDeletesConfirmedRules()
    {
        // "answer no" is queued for the first delete prompt, so the first delete on rule 4 is
        // cancelled and the second is confirmed.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.goodsExchange.GoodsStockExchange.query': [{'rec_id': 3, 'rule_name': '规则A'}, {'rec_id': 4, 'rule_name': '规则B'}]}}"),
            "open GoodsStockExchangeWindow", "set [qp=rule_name] 规则", "click #btn_search", "click #btn_del",
            "check #goods_rule_list > tr[rec_id=4]", "click #goods_rule_list > tr[rec_id=4]", "click #bottom_tabs > .strip > [panel=goods_log]",
            "answer no", "click #btn_del", "click #btn_del", "dump #goods_rule_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL goods.goodsExchange.GoodsStockExchange.query [\"{\\\"rule_name\\\":\\\"\\\\u89c4\\\\u5219\\\"}\"]", output);
        Assert.Contains("ALERT 请选择要删除的记录", output);
        // Clicking row 4 loads its detail list with the bare id, not a JSON string.
        Assert.Contains("CALL goods.goodsExchange.GoodsStockExchange.getExchangeDetailList [4]", output);
        // The log tab asks for the log of the same row.
        Assert.Contains("CALL goods.goodsExchange.GoodsStockExchange.getGoodsLog [4]", output);
        // Exactly one delete call is made, which shows the cancelled prompt sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.goodsExchange.GoodsStockExchange.delete [\"[4]\"]"));
        Assert.Contains("tr[rec_id=3]", output);
        // Only the text after the last dump echo is searched, so row 4's earlier appearances in
        // the transcript do not count.
        Assert.DoesNotContain("tr[rec_id=4][data", output.Substring(output.LastIndexOf("> dump")));
    }

    /// <summary>
    /// Creates a suite whose component shares are derived from prices, then inserts it together
    /// with its details.
    /// </summary>
    [Fact]
    public void SuiteEditorSharesTheRatioByPriceAndInsertsTheNewSuiteWithItsDetails()
    {
        // getGoodsInfoAdapter answers 30 for either spec. queryRepeatSuite and insert reply with
        // json_value strings that use the backtick quote described above.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Specs + ", 'goods.Suite.getGoodsInfoAdapter': {'spec_no': 'S5', 'retail_price': 30, 'spec_retail_price': 30},"
            + "'goods.Suite.queryRepeatSuite': {'json_value': '``'}, 'goods.Suite.insert': {'json_value': '{`dup_no`:``}'}}}"),
            "open GoodsSuiteWindow", "click #btn_add", "set [field=suite_no] TZ9", "set [field=suite_name] 夏季套装",
            "set \"#goods_suite_info [field=retail_price]\" 100", "click #btn_save",
            "click #btn_add_spec", "check #goods_list > tr[rec_id=5]", "check #goods_list > tr[rec_id=6]", "dblclick #goods_list > tr[rec_id=6]",
            "set \"#spec_select_list > tr[rec_id=6] [field=goods_num]\" 2", "click #btn_save",
            "dump #goods_all_amount", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first save, before any spec is added, is refused with the pick-a-spec alert.
        Assert.Contains("ALERT 请选择单品", output);
        // Each spec handed back is looked up on its own, in the order 5 then 6.
        Assert.Contains("CALL goods.Suite.getGoodsInfoAdapter [5]\nCALL goods.Suite.getGoodsInfoAdapter [6]", output);
        // Worked example: 30 x 1 for spec 5 plus 30 x 2 for spec 6 gives the 90.0 total, even
        // though the suite price was typed as 100.
        Assert.Contains("span#goods_all_amount \"90.0\"", output);
        // Spec 5's share is 30 / 90 = 0.3333 to four places. Numbers go out as strings, and a
        // non-fixed row still sends its price as fixed_price.
        Assert.Contains("\\\"num\\\":\\\"1.0\\\",\\\"retail_price\\\":\\\"30\\\",\\\"ratio\\\":\\\"0.3333\\\",\\\"is_fixed_price\\\":false,\\\"suite_id\\\":0,\\\"fixed_price\\\":\\\"30\\\"}", output);
        // Spec 6's share is 60 / 90 = 0.6667, so the two shares add up to 1.
        Assert.Contains("\\\"num\\\":\\\"2.0\\\",\\\"retail_price\\\":\\\"30\\\",\\\"ratio\\\":\\\"0.6667\\\"", output);
        Assert.Contains("CALL goods.Suite.insert [\"{\\\"suite_no\\\":\\\"TZ9\\\",\\\"suite_name\\\":\\\"\\\\u590f\\\\u5b63\\\\u5957\\\\u88c5\\\",", output);
        Assert.Contains("CLOSE GoodsSuiteEditWindow 1", output);
    }

    /// <summary>
    /// Edits an existing suite and checks three refusals in turn: shares not adding up to one,
    /// fixed prices above the suite price, and a zero quantity. No update call may follow.
    /// </summary>
    [Fact]
    public void SuiteEditorRefusesZeroQuantitiesAFixedPriceAboveTheSuitePriceAndSharesNotSummingToOne()
    {
        // The loaded suite costs 50, and its two detail rows carry shares 0.5 and 0.4.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Specs + ", 'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ1'}], 'goods.Suite.get': {'suite_no': 'TZ1', 'suite_name': '套装', 'retail_price': 50, 'wholesale_price': 0,"
            + " 'member_price': 0, 'market_price': 0, 'img_url': '', 'unit': 0, 'aux_unit': 0},"
            + "'goods.Suite.getDetail': [{'rec_id': 21, 'spec_id': 5, 'num': 1, 'retail_price': 30, 'ratio': 0.5, 'is_fixed_price': 0},"
            + " {'rec_id': 22, 'spec_id': 6, 'num': 1, 'retail_price': 40, 'ratio': 0.4, 'is_fixed_price': 0}]}}"),
            "open GoodsSuiteWindow", "check #goods_suite_list > tr[rec_id=8]", "click #btn_chg", "click #btn_save",
            "check #spec_select_list > tr[rec_id=22] [field=is_fixed_price]", "set \"#spec_select_list > tr[rec_id=22] [field=retail_price]\" 60", "click #btn_save",
            "click #btn_add_spec", "check #goods_list > tr[rec_id=6]", "dblclick #goods_list > tr[rec_id=6]",
            "set \"#spec_select_list > tr[rec_id=6] [field=goods_num]\" 0", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL goods.Suite.getDetail [8]", output);
        // First save: 0.5 + 0.4 = 0.9, which is not 1, so the share check fails.
        Assert.Contains("ALERT 非固定价格商品金额占比总和不为1", output);
        // Second save: row 22 is marked fixed at 60, which is above the suite's 50.
        Assert.Contains("ALERT 固定价格的单品价格总和不能高于组合装的零售价", output);
        // Third save: spec 6 is added again with goods_num 0, and the message names its code S6.
        Assert.Contains("ALERT 商家编码：S6,保存的数量必须大于0", output);
        Assert.DoesNotContain("CALL goods.Suite.update", output);
    }

    /// <summary>
    /// Runs the suite recycle bin through its list, tabs, class clearing and restore. It checks
    /// that a duplicate-key reply from restore is shown as an occupied-code alert.
    /// </summary>
    [Fact]
    public void SuiteRecycleBinShowsTabsClearsClassAndMapsARestoreClashToItsMessage()
    {
        // The restore reply is an error object with code 101 whose text names the unique key on
        // suite_no.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ1', 'suite_name': '套装'}],"
            + "'goods.Suite.restore': {'error': 'Duplicate entry TZ1 for key \\u0027UX_goods_suite_no\\u0027', 'code': 101}}}"),
            "open GoodsSuiteWindow", "click #btn_recyle", "click #btn_revoke", "check #goods_suite_list > tr[rec_id=8]", "click #goods_suite_list > tr[rec_id=8]",
            "click #bottom_tabs > .strip > [panel=suite_log]", "click #btn_movedown",
            "check #goods_suite_list > tr[rec_id=8]", "answer no", "click #btn_restore", "click #btn_restore", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The recycle bin opens as a modal and lists only deleted suites.
        Assert.Contains("OPEN GoodsSuiteDeleteWindow modal\nCALL goods.Suite.query [\"{\\\"deleted\\\":true}\"]", output);
        Assert.Contains("> click #btn_revoke\nALERT 请选择货品", output);
        // Clicking row 8 loads its detail stock with an empty warehouse list first and the suite
        // id second.
        Assert.Contains("CALL goods.Suite.getDetailStock [\"\",8]", output);
        // The log tab queries with 2, the suite id 8 and 0.
        Assert.Contains("CALL goods.GoodsLog.get [2,8,0]", output);
        // The move-down button clears class and brand for the checked suite with the flag 1, then
        // reports completion.
        Assert.Contains("CALL goods.Suite.clearGoodsClassAndBrand [\"[8]\",1]\nALERT 清除完毕", output);
        // The "no" answer cancels the first restore, so only the second one calls the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Suite.restore [\"[8]\"]"));
        // The raw duplicate-entry error is replaced by the code-occupied message.
        Assert.Contains("ALERT 商家编码已被占用", output);
    }

    /// <summary>
    /// Batch-replaces one goods inside the checked suites. Replacing by number allows only one
    /// goods per run, while the direct mode goes through a password prompt.
    /// </summary>
    [Fact]
    public void SuiteGoodsExchangeReplacesOneGoodsByNumberOrAnyDirectlyWithThePassword()
    {
        // The selector tr[rec_id] matches both suite rows, so suites 8 and 9 are both checked.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Specs + ", 'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ1'}, {'rec_id': 9, 'suite_no': 'TZ2'}]}}"),
            "open GoodsSuiteWindow", "check #goods_suite_list > tr[rec_id]", "click #mnu_exchange_goods", "click #btn_save",
            "click #btn_exchange_goods", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]", "click #btn_save",
            "click #btn_new_goods", "check #goods_list > tr[rec_id=6]", "dblclick #goods_list > tr[rec_id=6]",
            "set \"#spec_select_list > tr[rec_id=6] [field=goods_num]\" 3", "click #btn_save", "dump #edit_new_goods",
            "click #btn_save", "click widget[name=exchangeRole][value=2]", "click #btn_save", "set edit secret", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving before any old or new goods is chosen is refused.
        Assert.Contains("ALERT 请选择需删除货品或需添加的货品", output);
        // The read-only new-goods box joins the entries as code*num with a full-width comma.
        Assert.Contains("#edit_new_goods[readonly] = S5*1，S6*3", output);
        // The first real save runs in the default mode and is refused because more than one goods
        // is involved.
        Assert.Contains("ALERT 一次只能替换一个货品", output);
        // Choosing exchangeRole 2 leads to a text prompt whose input "secret" is passed to the
        // batch call. The quantities go as a map from spec id to quantity, and the suites 8 and 9
        // are reloaded after the success alert.
        Assert.Contains("CLOSE TextInputWindow 1\nCALL goods.Suite.batchExchangeSuiteGoods [\"[8,9]\",\"[5,6]\",\"{\\\"5\\\":1.0,\\\"6\\\":3.0}\",\"S5,S6\",\"S5*1，S6*3\",\"secret\",0,0]\nALERT 批量替换成功\nCLOSE GoodsSuiteExchangeGoodsWindow 1\nCALL goods.Suite.batchQuery [\"[8,9]\"]", output);
    }

    /// <summary>
    /// Starts a stock and cost statistics run for a chosen warehouse. It then queries the gathered
    /// results by spec, and runs a filtered detail query from the export window.
    /// </summary>
    [Fact]
    public void SuiteStockAndCostStatisticsStartForTheChosenWarehouseAndQueryByDimension()
    {
        // queryMultiWarehouse answering true is what lets the warehouse choice apply, and
        // getStaWarehouseById supplies the name used in the saved message.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'warehouse_id': 1, 'name': '主仓'}, {'warehouse_id': 2, 'name': '备仓'}],"
            + "'goods.Suite.queryMultiWarehouse': {'json_value': 'true'}, 'goods.Suite.getStaWarehouseById': {'json_value': '`备仓`'}, 'goods.Suite.startSuiteSta': {'json_value': '`ok`'},"
            + "'goods.Suite.getSuiteStaInfoBySpec': [{'suite_no': 'TZ1', 'spec_no': 'S5', 'num': 2}]}}"),
            "open GoodsSuiteWindow", "click #btn_stock_and_price_search", "click #btn_analyse", "set widget[qp=warehouse_id] 2", "click #btn_save",
            "click #opt_query_mode > option[mode=2]", "click #btn_search", "dump #suite_gather",
            "close", "click #btn_export", "set [qp=suite_no] TZ", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The statistics window closes before startSuiteSta is called with a JSON message object.
        Assert.Contains("CLOSE SuiteStaWindow 1\nCALL goods.Suite.startSuiteSta [\"{\\\"msg\\\":", output);
        // The run is sent with status 1 and warehouse 2, and then a system setting keyed with the
        // suffix _1 stores the message.
        Assert.Contains("\\\"status\\\":1,\\\"warehouseid\\\":2}\"]\nCALL setting.SysSetting.set [\"sta_suite_gather_query_message_1\"", output);
        // The stored message ends with the warehouse name, and the setting is grouped under
        // suite_gather.
        Assert.Contains("   仓库：备仓\",\"suite_gather\"]", output);
        Assert.Contains("ALERT 服务器已开始数据统计，此操作较为耗时，请注意消息提示！", output);
        // Query mode 2 sends an empty filter object to the by-spec statistics call.
        Assert.Contains("> click #btn_search\nCALL goods.Suite.getSuiteStaInfoBySpec [\"{}\"]", output);
        Assert.Contains("td[field=spec_no] \"S5\"", output);
        // After the statistics window is closed, the export window's search sends only the typed
        // suite_no filter.
        Assert.Contains("CALL goods.Suite.detailQuery [\"{\\\"suite_no\\\":\\\"TZ\\\"}\"]", output);
    }

    /// <summary>
    /// Covers the platform goods pickers. Empty saves are refused, a search sends its filters, and
    /// a goods double-clicked twice is added only once. It also runs the merchant-code search.
    /// </summary>
    [Fact]
    public void PlatformGoodsPickerAddsCheckedGoodsOnceAndRefusesAnEmptyChoice()
    {
        // The two listed rows differ in mask (9 and 1). getAdapter returns the ids as strings for
        // goods 41.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.ApiGoods.query': [{'rec_id': 41, 'shop_name': '天猫店', 'goods_name': '衬衫', 'mask': 9}, {'rec_id': 42, 'shop_name': '天猫店', 'goods_name': '短裤', 'mask': 1}],"
            + "'goods.ApiGoods.getAdapter': [{'rec_id': 41, 'shop_name': '天猫店', 'goods_name': '衬衫', 'goods_id': '900', 'spec_id': '901'}]}}"),
            "open ApiGoodsSelectWindow {\"Multiple\":true}", "click #btn_save", "set [qp=goods_name] 衬", "click #btn_search",
            "check #api_goods_list > tr[rec_id=41]", "dblclick #api_goods_list > tr[rec_id=41]", "dblclick #api_goods_list > tr[rec_id=41]",
            "dump #api_goods_select_list", "dump #api_goods_list > tr[rec_id=41]", "click #btn_save",
            "open GoodsMerchantNoWindow", "set [qp=merchant_no] S5", "click #btn_search",
            "open TmallApiGoodsSelectWindow {\"goodsId\":4}", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A save with nothing chosen is refused right away.
        Assert.Contains("> click #btn_save\nALERT 请选择货品", output);
        // The goods_name filter is followed by four null arguments.
        Assert.Contains("CALL goods.ApiGoods.query [\"{\\\"goods_name\\\":\\\"\\\\u886c\\\"}\",null,null,null,null]", output);
        // This title mark is expected somewhere in the list built from the two rows.
        Assert.Contains("[title=抖音阶梯库存]", output);
        // The second double-click on row 41 must not look the goods up again.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.ApiGoods.getAdapter [\"[41]\"]"));
        // The selected list holds goods 41 once, which is what keeps goods_id 900 to a single
        // cell.
        Assert.Equal(1, HostRunner.Count(output, "td[field=goods_id] \"900\""));
        Assert.Contains("CLOSE ApiGoodsSelectWindow", output);
        Assert.Contains("CALL goods.MerchantNo.query [\"{\\\"merchant_no\\\":\\\"S5\\\"}\"]", output);
        // The second platform picker queries with the goodsId from its open arguments, and with no
        // goods checked its save is refused with its own message.
        Assert.Contains("CALL goods.ApiGoods.queryTmaillApiGoods [\"{\\\"goods_id\\\":4}\"]\n> click #btn_save\nALERT 没有已选中的平台货品", output);
    }

    /// <summary>
    /// Spec pickers refuse a cycle-delivery spec when it is added to a suite, and refuse an empty
    /// choice. A stock pick without a warehouse is refused too.
    /// </summary>
    [Fact]
    public void SpecPickersRefuseCycleGoodsInASuiteAnEmptyChoiceAndAStockPickWithoutWarehouse()
    {
        // Spec 7 has goods_type 9, and the stock picker opens limited to warehouse 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5'}, {'rec_id': 7, 'spec_no': 'ZQ7', 'goods_type': 9}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5'}],"
            + "'setting.Warehouse.mine': [{'warehouse_id': 1, 'name': '主仓'}, {'warehouse_id': 2, 'name': '备仓'}]}}"),
            "open GoodsSuiteWindow", "click #btn_add", "click #btn_add_spec", "check #goods_list > tr[rec_id=7]", "dblclick #goods_list > tr[rec_id=7]", "close", "close",
            "open StockGoodsSpecSelectWindow {\"Multiple\":true,\"WarehouseIdList\":[2]}", "click #btn_save",
            "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]", "click widget[qp=warehouse_id] > option[value=2]", "click #btn_save", "quit");
        // Only lines that begin with ERROR fail this check.
        Assert.DoesNotContain("\nERROR", output);
        // Double-clicking the type-9 row in the suite's spec picker is refused.
        Assert.Contains("ALERT 不可选择周期送商品", output);
        // The warehouse from WarehouseIdList goes into the query as the string "2".
        Assert.Contains("CALL goods.GoodsSpec.batchQuery [\"{\\\"warehouse_id\\\":\\\"2\\\",", output);
        Assert.Contains("> click #btn_save\nALERT 请选择货品", output);
        // After the warehouse option is clicked, the save still reports that no warehouse is
        // chosen.
        Assert.Contains("ALERT 请选择仓库", output);
    }

    /// <summary>
    /// Checks that quantity ranks and backup warehouses are validated before they are handed back.
    /// It also runs the owner-coded suite picker.
    /// </summary>
    [Fact]
    public void QuantityRanksAndBackupWarehousesAreCheckedBeforeTheyAreHandedBack()
    {
        // getOwnerCode answers a nested list, and the owner picker's batchQuery resolves suite 8.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'warehouse_id': 1, 'name': '主仓'}, {'warehouse_id': 2, 'name': '备仓'}],"
            + "'setting.OuterCodeMap.getOwnerCode': [['OW1']], 'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ1'}], 'goods.Suite.batchQuery': [{'suite_id': 8, 'suite_no': 'TZ1'}]}}"),
            "open GoodsRankWindow {\"countStr\":\"(10-5);(4-1)\"}", "dump #begin1", "set #begin1 5", "click #btn_save",
            "set #begin1 4", "set #begin3 3", "set #end3 2", "click #btn_save", "set #begin3 ", "set #end3 ", "set #end2 2", "click #btn_save",
            "set #end2 ", "set #begin0 4", "click #btn_save", "set #begin0 10", "click #btn_save",
            "open GoodsWarehousePostageWindow {}", "click #btn_save",
            "set \"#warehouse_list > .warehouse_postage:nth-child(1) > [field=warehouse_id]\" 2",
            "set \"#warehouse_list > .warehouse_postage:nth-child(2) > [field=warehouse_id]\" 2", "click #btn_save",
            "open OwnerGoodsSuiteSelectWindow {\"warehouseId\":2}", "click #btn_save",
            "check #goodssuite_list > tr[rec_id=8]", "dblclick #goodssuite_list > tr[rec_id=8]", "click #btn_save_and_upload", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Parsing "(10-5);(4-1)" puts the second range in row 1, so begin1 is dumped as 4.
        Assert.Contains("input[type=text]#begin1 = 4", output);
        // Row 1 starting at 5 touches row 0's lower end of 5, which counts as overlap.
        Assert.Contains("ALERT 上下区间不能重叠", output);
        // Rows 0, 1 and 3 are filled with row 2 left blank, which is a skipped row.
        Assert.Contains("ALERT 不能跳行输入", output);
        // Row 2 has a right bound 2 but no left bound.
        Assert.Contains("ALERT 左区间不能为空", output);
        // Row 0 becomes 4-5, and a left bound below its right bound is refused. Changing it back
        // to 10 lets the window close.
        Assert.Contains("ALERT 左区间必须大于等于右侧区间", output);
        Assert.Contains("CLOSE GoodsRankWindow", output);
        // A save with no backup warehouse is refused.
        Assert.Contains("ALERT 至少填写一个备选仓库", output);
        // Both rows set to warehouse 2 count as duplicates.
        Assert.Contains("ALERT 仓库不能重复", output);
        // The owner picker fetches owner codes for the warehouseId it was opened with.
        Assert.Contains("CALL setting.OuterCodeMap.getOwnerCode [2]", output);
        Assert.Contains("> click #btn_save\nALERT 请选择组合装", output);
        // Save-and-upload resolves the picked suite 8 before the picker closes.
        Assert.Contains("CALL goods.Suite.batchQuery [\"[8]\"]", output);
        Assert.Contains("CLOSE OwnerGoodsSuiteSelectWindow", output);
    }

    /// <summary>
    /// Searches suites, shows the checked suite's stock for chosen warehouses, its cost and image,
    /// and its edit form. It deletes only after a yes answer and refuses a batch modify with no
    /// changes.
    /// </summary>
    [Fact]
    public void SuiteListQueriesTheCheckedSuiteStockPerWarehouseAndDeletesConfirmedSuites()
    {
        // suite_cost_price is null in the stock reply. delete answers a list of rows with errors
        // instead of success.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ1', 'suite_name': '套装', 'flag_id': 0}],"
            + "'goods.Suite.getStock': {'suite_virtual_stock_num': 3, 'suite_avaliable_num': 2, 'total_amount': 90, 'suite_cost_price': null, 'suite_stock_num': 3, 'suite_single_cost': 30},"
            + "'goods.Suite.get': {'suite_no': 'TZ1', 'img_url': 'http://img/1.png', 'retail_price': 100, 'wholesale_price': 0, 'member_price': 0, 'market_price': 0, 'unit': 0, 'aux_unit': 0},"
            + "'goods.Suite.delete': [{'order_id': 8, 'order_no': '套装', 'error': '已有订单'}],"
            + "'setting.Warehouse.mine': [{'warehouse_id': 1, 'name': '主仓'}, {'warehouse_id': 2, 'name': '备仓'}]}}"),
            "open GoodsSuiteWindow", "set [qp=suite_no] TZ", "click #btn_search", "click #btn_del",
            "check #goods_suite_list > tr[rec_id=8]", "click #goods_suite_list > tr[rec_id=8]", "dump #span_suite_cost", "set #warehouse_list 1,2",
            "click #bottom_tabs > .strip > [panel=image]", "dump #suite_pic",
            "click #mnu_suite_stock_query", "set select[qp=warehouse_id] 1", "click #btn_search", "close",
            "click #btn_chg", "dump [field=suite_no]", "close",
            "answer no", "click #btn_del", "click #btn_del", "close", "click #btn_batch_modify", "click #btn_save_modify", "quit");
        // Only lines that begin with ERROR fail this check.
        Assert.DoesNotContain("\nERROR", output);
        // The typed suite_no comes first, and the list adds goods_relation "0", contain_mode "0"
        // and deleted false on its own.
        Assert.Contains("CALL goods.Suite.query [\"{\\\"suite_no\\\":\\\"TZ\\\",\\\"goods_relation\\\":\\\"0\\\",\\\"contain_mode\\\":\\\"0\\\",\\\"deleted\\\":false}\"]", output);
        Assert.Contains("ALERT 请先选择组合装！", output);
        // Clicking the row loads stock with an empty warehouse list.
        Assert.Contains("CALL goods.Suite.getStock [8,\"\"]", output);
        // A null cost price is shown as the no-permission text rather than a number.
        Assert.Contains("span#span_suite_cost \"无权限\"", output);
        // Setting warehouses 1,2 reloads both detail stock and stock with "1,2", in that order.
        Assert.Contains("CALL goods.Suite.getDetailStock [\"1,2\",8]\nCALL goods.Suite.getStock [8,\"1,2\"]", output);
        Assert.Contains("#suite_pic = http://img/1.png", output);
        // The stock query window sends the checked ids as a JSON string and the selected warehouse
        // as a number.
        Assert.Contains("CALL goods.Suite.batchQueryStockByWarehouseId [\"[8]\",1]", output);
        Assert.Contains("OPEN GoodsSuiteEditWindow modal", output);
        // The edit form loads TZ1 into a required suite_no field.
        Assert.Contains("widget[type=text][field=suite_no][required] = TZ1", output);
        // The "no" answer cancels the first delete. The second is sent once, and its error rows
        // open an error list window.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Suite.delete [\"[8]\"]\nOPEN ErrorListWindow"));
        // Batch modify with nothing changed refuses to save.
        Assert.Contains("ALERT 没有修改的数据", output);
    }

    /// <summary>
    /// Creates and edits spec exchange relations. Quantities on both sides must be positive whole
    /// numbers, and the bottom tabs and the alert setting are exercised first.
    /// </summary>
    [Fact]
    public void SpecExchangeMappingCreatesAndUpdatesRelationsWithPositiveWholeQuantities()
    {
        // The relation row 51 maps spec 5 of goods 1 to spec 6. The adapter replies supply a
        // source quantity of 1 and a target quantity of 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.goodsExchange.GoodsSpecExchangeMapping.query': [{'rec_id': 51, 'spec_id': 5, 'goods_id': 1, 'target_spec_id': 6, 'spec_no': 'S5'}],"
            + "'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5'}, {'rec_id': 6, 'spec_no': 'S6'}], 'goods.GoodsSpec.get': {'spec_no': 'S6'},"
            + "'goods.goodsExchange.GoodsSpecExchangeMapping.getFromSpecAdapter': {'spec_no': 'S5', 'from_spec_num': 1},"
            + "'goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecAdapterByRecId': {'rec_id': 6, 'spec_no': 'S6', 'to_spec_num': 2}}}"),
            "open GoodsSpecExchangeMappingWindow", "check #goods_spec_list > tr[rec_id=51]", "click #goods_spec_list > tr[rec_id=51]",
            "click #bottom_tabs > .strip > [panel=spec_log]", "set #diff_goods_alert 1",
            "click #btn_add_bind", "click #btn_save", "click #btn_add_source_spec", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]",
            "click #btn_save", "click #btn_add_target_spec", "check #goods_list > tr[rec_id=6]", "dblclick #goods_list > tr[rec_id=6]",
            "set \"#spec_target_list > tr [field=num]\" 0", "click #btn_save", "set \"#spec_target_list > tr [field=num]\" 2", "set [qp=remark] 等价", "click #btn_save",
            "check #goods_spec_list > tr[rec_id=51]", "click #btn_modify_bind", "set \"#spec_source_info edit\" 0", "click #btn_save",
            "set \"#spec_source_info edit\" 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking the row loads its target side with the relation id 51.
        Assert.Contains("CALL goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecAdapter [51]", output);
        // The spec log tab queries with 1, the row's goods_id 1 and its spec_id 5.
        Assert.Contains("CALL goods.GoodsLog.get [1,1,5]", output);
        // Changing the diff-goods alert box saves 1 under a system setting.
        Assert.Contains("CALL setting.SysSetting.set [\"sys_dorredex_diff_goods_alert\",1,\"system\"]", output);
        Assert.Contains("ALERT 请选择源单品", output);
        Assert.Contains("ALERT 请选择目标单品", output);
        // A target quantity of 0 is refused. Setting it to 2 with a remark then passes.
        Assert.Contains("ALERT 输入目标单品数量必须大于零并且必须整数", output);
        // Worked example: a new relation goes out with rec_id 0, source 5 x 1, target 6 x 2 and
        // remark 等价. The success alert comes after the add window closes.
        Assert.Contains("CALL goods.goodsExchange.GoodsSpecExchangeMapping.createRelation [{\"rec_id\":0,\"source_spec_id\":5,\"target_spec_id\":6,\"source_spec_num\":1,\"target_spec_num\":2,\"remark\":\"等价\"}]\nCLOSE SpecEqualExchangeBindAddWindow 1\nALERT 保存成功", output);
        // In the edit window a source quantity of 0 is refused.
        Assert.Contains("ALERT 输入源单品数量必须大于零并且必须整数", output);
        // The update keeps rec_id 51 and target 6 x 2, changes the source quantity to 3, and sends
        // an empty remark.
        Assert.Contains("CALL goods.goodsExchange.GoodsSpecExchangeMapping.updateRelation [{\"rec_id\":51,\"source_spec_id\":5,\"target_spec_id\":6,\"source_spec_num\":3,\"target_spec_num\":2,\"remark\":\"\"}]\nCLOSE SpecEqualExchangeBindEditWindow 1\nALERT 修改成功", output);
    }
}
