/*
 * Each test gives HostRunner.Run a set of canned service answers and a script of window commands,
 * then checks the text transcript it returns. HostRunner.Json builds the answers from
 * single-quoted JSON. An answer key may carry a bracketed argument list, which answers only that
 * call; the bare key answers the rest. The transcript interleaves the echoed commands ("> "),
 * service calls with their arguments (CALL), alerts, confirms with their answer, and windows
 * opening and closing, so a multi-line assertion pins the exact order of events. SplitTrade and
 * Replace are spliced into several tests, so editing them affects each of those tests.
 */
using Xunit;

// Order check dialogs (sales/trade_check, tc-b's half): splitting a trade by hand, the quick split, the split
// option dialogs (by number, by volume, re-extract, deep split) and the order line divide; replacing goods on one
// trade (normal and fast), on several lines with shared prices, suite for suite and the blind box recompute; the
// pre-sale sink instructions, the distributor price view and the drop-shipping supplier pick.
public class TradeCheckBTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    const string SplitTrade = "'sales.TradeQuery.get': {'rec_id': 9, 'trade_no': 'T9', 'version_id': 3},"
        + "'sales.TradeQuery.queryOrdersSplitAdapter': [{'rec_id': 11, 'spec_no': 'A', 'goods_name': 'GA', 'num': 3, 'share_price': 10, 'discount': 0,"
        + " 'weight': 1, 'total_weight': 3, 'volume': 2, 'src_oid': 'o1'}, {'rec_id': 12, 'spec_no': 'B', 'goods_name': 'GB', 'num': 2, 'share_price': 5,"
        + " 'discount': 0, 'weight': 0.5, 'total_weight': 1, 'volume': 1, 'src_oid': 'o2'}]";

    /// <summary>
    /// Reaches the split window from a supplement record, so no trade status is passed and the
    /// split call carries 0 in its third place. The version 3 sent with it comes from the
    /// TradeQuery.get answer.
    /// </summary>
    [Fact]
    public void SplitMovesTheChosenQuantitiesToANewTrade()
    {
        // A checkNeedNoticePlatform answer of false lets the split go ahead without any confirm.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + SplitTrade + ", 'sales.TradeEdit.checkNeedNoticePlatform': {'json_value': '`false`'},"
            + "'sales.DepositSupplement.query': [{'rec_id': 1, 'trade_id': 9, 'goods_count': 5, 'is_sealed': 0}]}}"),
            "open SupplementTradeWindow", "check #supplement_list > tr[rec_id=1]", "click #btn_split", "click #btn_save",
            "set tr[rec_id=11]>td>[field=split_num] 1", "set tr[rec_id=12]>td>[field=split_num] 0", "dump #new_info",
            "click #btn_generate_new_trade", "dump #new_goods_list", "set #split_reason 缺货", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving before a new trade has been generated is refused.
        Assert.Contains("> click #btn_save\nALERT 请拆分订单", output);
        Assert.Contains("span[field=goods_num] \"1\"\n    span[field=weight] \"1.0\"\n    span[field=volume] \"2\"", output);
        // The new trade's line shows share amount = 1 × 10 = 10.
        Assert.Contains("td[field=num] \"1\"\n      td[field=share_price] \"10\"\n      td[field=discount] \"0\"\n      td[field=share_amount] \"10\"", output);
        Assert.Contains("CALL sales.TradeEdit.checkNeedNoticePlatform [9,\"[{\\\"rec_id\\\":11,\\\"num\\\":1.0,\\\"remark\\\":\\\"\\\"}]\"]\n"
            + "CALL sales.TradeEdit.split [9,3,0,\"[{\\\"rec_id\\\":11,\\\"num\\\":1.0,\\\"remark\\\":\\\"\\\"}]\",\"缺货\"]\nALERT 拆分成功\nCLOSE TradeSplitWindow 1\n"
            + "CALL sales.DepositSupplement.query", output);
    }

    [Fact]
    public void SplitRefusesEmptyOverOrWholeQuantitiesAndAsksBeforeSplittingAPlatformOrder()
    {
        // Answering the platform check with an order number (JD77) instead of false makes the
        // split ask before going on.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + SplitTrade + ", 'sales.TradeEdit.checkNeedNoticePlatform': {'json_value': '`JD77`'}}}"),
            "open TradeSplitWindow {\"TradeId\": 9, \"tradeStatus\": 30}", "click #btn_generate_new_trade",
            "set tr[rec_id=11]>td>[field=split_num] 4", "dump #error_tip", "set tr[rec_id=12]>td>[field=split_num] 0", "click #btn_generate_new_trade",
            "set tr[rec_id=11]>td>[field=split_num] 3", "set tr[rec_id=12]>td>[field=split_num] 2", "click #btn_generate_new_trade",
            "set tr[rec_id=11]>td>[field=split_num] 0", "set tr[rec_id=12]>td>[field=split_num] 0", "click #btn_generate_new_trade",
            "set tr[rec_id=12]>td>[field=split_num] 1", "click #btn_generate_new_trade", "answer no", "click #btn_save",
            "click #btn_continue_split", "quit");
        // Only an ERROR at the start of a transcript line fails this test.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 拆分数量不能为空", output);
        Assert.Contains("ALERT 拆分数量不能大于货品数量", output);
        // The over-quantity error is also written into #error_tip, not only alerted.
        Assert.Contains("#error_tip \"拆分数量不能大于货品数量\"", output);
        Assert.Contains("ALERT 原订单至少要保留一件货品", output);
        Assert.Contains("ALERT 至少要拆出一件货品", output);
        // Answering no to the platform confirm sends nothing; #btn_continue_split then sends the
        // split with an empty reason, because none was set. After success this window stays open
        // and reloads its lines and the trade.
        Assert.Contains("CONFIRM 拆分失败，因京东原始订单JD77中存在子单已审核且开启京东订单同步拆分，是否继续拆分且不同步到京东平台？ -> no\n> click #btn_continue_split\n"
            + "CALL sales.TradeEdit.split [9,3,30,\"[{\\\"rec_id\\\":12,\\\"num\\\":1.0,\\\"remark\\\":\\\"\\\"}]\",\"\"]\nALERT 拆分成功\n"
            + "CALL sales.TradeQuery.queryOrdersSplitAdapter [9]\nCALL sales.TradeQuery.get [9]", output);
    }

    /// <summary>
    /// The lines come from orderListQuickSplit, called with the trade id and the chosen order ids
    /// as a JSON string. The gbl_goods_int_count setting of '1' turns on the whole-number check.
    /// </summary>
    [Fact]
    public void QuickSplitSendsTheLinesWithASplitQuantityAndChecksEachQuantity()
    {
        // The split call carries versionId 4 and tradeStatus 30 from the open arguments.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeEdit.orderListQuickSplit': [{'rec_id': 21, 'spec_no': 'A', 'num': 3},"
            + " {'rec_id': 22, 'spec_no': 'B', 'num': 2}], 'setting.SysSetting.get [`gbl_goods_int_count`]': {'value': '1'}}}"),
            "open TradeQuickSplitWindow {\"tradeId\": 9, \"ordersIds\": [21, 22], \"isAllGoods\": true, \"versionId\": 4, \"tradeStatus\": 30}",
            "click #btn_save", "set tr[rec_id=21]>td>[field=split_num] 1.5", "set #split_reason x", "set tr[rec_id=21]>td>[field=split_num] 4",
            "set #split_reason x", "set tr[rec_id=21]>td>[field=split_num] 3", "set tr[rec_id=22]>td>[field=split_num] 2", "click #btn_save",
            "set tr[rec_id=22]>td>[field=split_num] 0", "set tr[rec_id=21]>td>[field=remark] r1", "dump tr[rec_id=21]>td[field=left_num]",
            "set #split_reason 缺货", "click #btn_save", "open TradeQuickSplitWindow {\"tradeId\": 9}", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving with no quantities set is refused right after the lines load.
        Assert.Contains("CALL sales.TradeEdit.orderListQuickSplit [9,\"[21,22]\"]\n> click #btn_save\nALERT 拆分货品总量为0", output);
        // No save comes between entering 1.5 and 4, so each quantity is checked when it is
        // entered.
        Assert.Contains("ALERT 开启整数校验，拆分数量不能为小数", output);
        Assert.Contains("ALERT 拆分数量不能大于货品数量", output);
        Assert.Contains("ALERT 不能整单全部拆分", output);
        Assert.Contains("td[field=left_num] \"0\"", output);
        Assert.Contains("CALL sales.TradeEdit.split [9,4,30,\"[{\\\"rec_id\\\":21,\\\"num\\\":3.0,\\\"remark\\\":\\\"r1\\\"}]\",\"缺货\"]\nCLOSE TradeQuickSplitWindow", output);
        // Opening without ordersIds alerts straight away, before any service call.
        Assert.Contains("OPEN TradeQuickSplitWindow\nALERT 未选择要拆分的订单", output);
    }

    [Fact]
    public void SplitOptionDialogsRefuseMissingValuesAndCloseOnceGiven()
    {
        // The triple-split gift option is read from local config, not from a service call.
        var output = HostRunner.Run(HostRunner.Json("{'local': {'config': [{'key': 'trade_triple_split_gift', 'value': '1'}]}}"),
            "open TradeSplitNumWindow {\"changePrint\": true}", "dump #change_print_warning", "set [field=split_num] 0", "click #btn_confirm",
            "set [field=split_num] 3", "click #btn_confirm",
            "open TradeSplitVolumeWindow {}", "click #btn_save", "set #split_volume_max 1.5", "set #split_volume_min 0.5", "click #btn_save",
            "open TradeSplitNeedExtractWindow {\"type\": 2}", "dump #type2", "click #btn_save",
            "open TradeTripleSelectWindow {}", "dump #trade_triple_split_gift", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("(display:block) \"拆分后订单需重新打印\"", output);
        // A count of 0 is refused; 3 is taken, and the dialog closes.
        Assert.Contains("ALERT 每单数量最小为1\n> set [field=split_num] 3\n> click #btn_confirm\nCLOSE TradeSplitNumWindow", output);
        Assert.Contains("ALERT 请输入最大体积", output);
        // A maximum of 1.5 and a minimum of 0.5 are enough to close the volume dialog.
        Assert.Contains("> click #btn_save\nCLOSE TradeSplitVolumeWindow", output);
        // With type 2 the #type2 panel, hidden in the markup, is shown.
        Assert.Contains("div#type2[style=display:none] (display:block)", output);
        Assert.Contains("> click #btn_save\nCLOSE TradeSplitNeedExtractWindow", output);
        // The config value '1' shows as a checked box.
        Assert.Contains("#trade_triple_split_gift = true {checked}", output);
    }

    /// <summary>
    /// The line holds 5.0. A blank quantity is refused as not above 0, 5 as not below the whole
    /// line, and 2 is sent.
    /// </summary>
    [Fact]
    public void OrderLineDivideTakesOnlyAQuantityBetweenNothingAndTheWholeLine()
    {
        var output = HostRunner.Run("{}", "open TradeOrderDivideWindow {\"OrderId\": 71, \"Num\": 5.0}", "click #btn_ok",
            "set #num 5", "click #btn_ok", "set #num 2", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 拆分数量必须大于0！", output);
        Assert.Contains("ALERT 拆分数量必须小于子单中实发数量！", output);
        // The quantity goes to sales_trade_order_divide as the string "2", after the order id.
        Assert.Contains("CALL sales_trade_order_divide [71,\"2\"]\nCLOSE TradeOrderDivideWindow", output);
    }

    const string Replace = "'sales.TradeEdit.getOrderDetails': [{'rec_id': 31, 'spec_id': 3, 'goods_id': 2, 'src_oid': 'o1', 'platform_id': 1, 'spec_no': 'A',"
        + " 'goods_name': 'GA', 'num': 2, 'share_price': 10, 'share_amount': 20, 'retail_price': 10}],"
        + "'goods.GoodsSpec.get': {'spec_id': 7, 'spec_no': 'C', 'goods_name': 'GC', 'spec_name': '红', 'retail_price': 5}";

    [Fact]
    public void SingleReplaceAddsImportedAndPickedSpecsAndSendsTheReplacement()
    {
        // The import button's importQuery return of 3 is passed to queryImport, whose row points
        // at spec 7 with quantity 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Replace + ", 'sales.TradeEdit.queryImport': [{'type': 1, 'target_id': 7, 'num': 2}],"
            + "'goods.GoodsSpec.get [3]': {'spec_id': 3, 'spec_no': 'A', 'goods_name': 'GA', 'spec_name': '蓝'},"
            + "'goods.Goods.getSimpleSpecList2': [{'rec_id': 3, 'spec_name': '蓝'}, {'rec_id': 4, 'spec_name': '绿'}]}, 'returns': {'importQuery': 3}}"),
            "open TradeSingleReplaceGoodsWindow {\"TradeIds\": [9], \"OrderIds\": [31], \"VersionId\": 2, \"Fast\": true}", "click #btn_save",
            "click [import_code=import_goods1] button", "key #old_goods_list D", "dump #spec_list_container", "key #spec_list Enter",
            "dump #new_goods_list", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeEdit.getOrderDetails [\"[31]\"]", output);
        Assert.Contains("ALERT 更换货品不能为空", output);
        // The import result is resolved by fetching spec 7.
        Assert.Contains("CALL sales.TradeEdit.queryImport [3,\"[false]\"]\nCALL goods.GoodsSpec.get [7]", output);
        // Pressing D on the old line lists the specs of its goods (goods_id 2).
        Assert.Contains("CALL goods.Goods.getSimpleSpecList2 [2]", output);
        Assert.Contains("tr[rec_id=3][data-rec_id=3][data-spec_name=蓝] {current,checked}", output);
        Assert.Contains("> key #spec_list Enter\nCALL goods.GoodsSpec.get [3]", output);
        // Both added specs go out at 2.0, with the old line's rec_id and version 2.
        Assert.Contains("CALL sales.TradeEdit.singleReplaceGoods [9,2,0,\"[{\\\"rec_id\\\":31}]\",\"[{\\\"spec_id\\\":7,\\\"num\\\":2.0,\\\"is_suite\\\":0},{\\\"spec_id\\\":3,\\\"num\\\":2.0,\\\"is_suite\\\":0}]\"]\nCLOSE TradeSingleReplaceGoodsWindow", output);
    }

    [Fact]
    public void SingleReplaceIsSavedWithCtrlEnterAndNotWithAltEnter()
    {
        // HeaderType 1 with a barcode scan; the scan answer points at spec 7.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Replace + ", 'goods.Barcode.scan': [{'target_id': 7, 'type': 1, 'sn_type': 0}]}}"),
            "open TradeSingleReplaceGoodsWindow {\"TradeIds\": [9], \"OrderIds\": [31], \"VersionId\": 2, \"HeaderType\": 1}", "set #edt_confirm 690123",
            "click #btn_confirm", "key #new_goods_list Alt+Enter", "key #new_goods_list Ctrl+Enter", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The equal-price setting is read at save time, right after Ctrl+Enter, and the save call
        // follows it.
        Assert.Contains("> key #new_goods_list Ctrl+Enter\nCALL setting.SysSetting.get [\"replace_goods_equal_price\"]\nCALL sales.TradeEdit.singleReplaceGoods [9,2,0,", output);
    }

    [Fact]
    public void FastReplaceSearchesSpecsOrSuitesAndAddsTheChosenSpec()
    {
        // Opened with warehouse 3; the searches use the class and brand answers given here.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Replace + ", 'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'goods.GoodsClass.getSelect': [{'id': 5, 'name': '杯'}], 'goods.Brand.getSelect': [{'id': 8, 'name': '品8'}], 'sales.TradeQuery.querySpec': [{'rec_id': 1, 'spec_id': 7, 'spec_no': 'C'}]}}"),
            "open TradeSingleReplaceGoodsFastWindow {\"TradeIds\": [9], \"OrderIds\": [31], \"VersionId\": 2, \"WarehouseId\": 3}",
            "set [qp=spec_no] C", "set [qp=class_id] 5", "set [qp=brand_id] 8", "click #btn_search", "check #goods_list>tr[rec_id=1]", "dblclick #goods_list>tr[rec_id=1]",
            "set #select_change_type 1", "dump #suite", "click #btn_search", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The query filters are sent as strings, even the numeric class_id 5 and brand_id 8.
        Assert.Contains("CALL sales.TradeQuery.querySpec [\"{\\\"spec_no\\\":\\\"C\\\",\\\"class_id\\\":\\\"5\\\",\\\"brand_id\\\":\\\"8\\\"}\"]", output);
        // Change type 1 shows the suite panel, hidden in the markup.
        Assert.Contains("div#suite[style=display:none] (display:block)", output);
        // Searching in suite mode queries suites that are not deleted.
        Assert.Contains("CALL goods.Suite.query [\"{\\\"deleted\\\":false}\"]", output);
        // The spec added by double-click is sent at quantity 1.0.
        Assert.Contains("CALL sales.TradeEdit.singleReplaceGoods [9,2,0,\"[{\\\"rec_id\\\":31}]\",\"[{\\\"spec_id\\\":7,\\\"num\\\":1.0,\\\"is_suite\\\":0}]\"]", output);
    }

    [Fact]
    public void ReplaceMoreSharesTheOldAmountOverTheNewGoods()
    {
        // Confirming an empty barcode box is refused; the same barcode is then scanned twice.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Replace + ", 'goods.Barcode.scan': [{'target_id': 7, 'type': 1, 'sn_type': 0}]}}"),
            "open TradeReplaceGoodsMoreWindow {\"TradeId\": 9, \"OrderIds\": [31], \"VersionId\": 2}", "click #btn_confirm",
            "set #edt_confirm 690123", "click #btn_confirm", "set #edt_confirm 690123", "click #btn_confirm", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请输入内容", output);
        Assert.Contains("CALL goods.Barcode.scan [\"690123\"]\nCALL goods.GoodsSpec.get [7]", output);
        // Two scans of spec 7 give one line of 2.0. The old amount 20 over 2 units gives share
        // price 10.0, so the save goes through.
        Assert.Contains("CALL sales.TradeEdit.replaceMoreGoods [9,2,\"[31]\",\"[{\\\"spec_id\\\":7,\\\"num\\\":2.0,\\\"is_suite\\\":0,\\\"share_price\\\":10.0}]\"]\nALERT 保存成功\nCLOSE TradeReplaceGoodsMoreWindow", output);
    }

    [Fact]
    public void ReplaceRefusesUnequalSharedTotalsAndUnequalRetailTotalsUnderEqualPriceReplacing()
    {
        // With replace_goods_equal_price set to '1', retail totals must match as well as shared
        // totals.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Replace + ", 'goods.Barcode.scan': [{'target_id': 7, 'type': 1, 'sn_type': 0}],"
            + "'setting.SysSetting.get [`replace_goods_equal_price`]': {'value': '1'}}}"),
            "open TradeReplaceGoodsMoreWindow {\"TradeId\": 9, \"OrderIds\": [31], \"VersionId\": 2}", "set #edt_confirm 690123", "click #btn_confirm",
            "set tr[rec_id=7]>td>[field=share_price] 8", "click #btn_save",
            "set tr[rec_id=7]>td>[field=num] 2", "set tr[rec_id=7]>td>[field=share_price] 10", "click #btn_save",
            "open TradeSingleReplaceGoodsWindow {\"TradeIds\": [9], \"OrderIds\": [31], \"VersionId\": 2, \"HeaderType\": 0}", "set #edt_confirm 690123",
            "click #btn_confirm", "set tr[rec_id=7]>td>[field=share_price] 20", "set tr[rec_id=7]>td>[field=num] 0", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // One unit at share price 8 totals 8 against the old 20, a gap above 0.1.
        Assert.Contains("ALERT 新货品的分摊总价之和:8与旧货品的分摊总价之和:20的差值大于0.1", output);
        // At 2 × 10 the shared totals match, but retail differs: old 2 × 10 = 20 against new 2 × 5
        // = 10.
        Assert.Contains("ALERT 系统开启了等价换货，换出总价：20   和换入货品总价：10   的总零售价不相等，不能进行换货。", output);
        Assert.Contains("ALERT 更换货品数量必须大于0", output);
        // None of the three refusals reaches a replace call.
        Assert.DoesNotContain("ReplaceGoods [", output);
    }

    [Fact]
    public void SuiteReplaceAddsImportedSuitesOnceAndSendsThemForTheOldLines()
    {
        // Both old lines belong to suite 5. The import returns suite 6 twice, with quantities 2
        // and 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeEdit.getOrderDetails': [{'rec_id': 31, 'suite_id': 5, 'suite_num': 1, 'num': 2},"
            + " {'rec_id': 32, 'suite_id': 5, 'suite_num': 1, 'num': 1}], 'sales.TradeEdit.queryImport': [{'target_id': 6, 'num': 2}, {'target_id': 6, 'num': 1}],"
            + "'goods.Suite.get': {'suite_id': 6, 'suite_no': 'S6', 'suite_name': '套6', 'retail_price': 30}, 'goods.Suite.get [5]': {'suite_id': 5, 'retail_price': 50},"
            + "'goods.Suite.getDetailAdapter': [{'rec_id': 1, 'spec_no': 'C', 'num': 2}]}, 'returns': {'importQuery': 3}}"),
            "open TradeReplaceSuiteChgSuiteWindow {\"TradeId\": 9, \"OrderIds\": [31, 32], \"VersionId\": 2}", "click #btn_save",
            "click [import_code=import_goods1] button", "click #new_goods_list>tr[rec_id=6]", "dump #new_goods_list", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 更换货品不能为空", output);
        // The import ends with fetching suite 6 before the next command runs.
        Assert.Contains("CALL goods.Suite.get [6]\n> click", output);
        // The two imported rows end as one row of 2 + 1 = 3.
        Assert.Contains("edit[field=num2][filter=0~9.] \"3\"", output);
        // Clicking the suite row loads its detail lines.
        Assert.Contains("CALL goods.Suite.getDetailAdapter [6]", output);
        // The suite id goes out in the spec_id field, with quantity 3.0, against both old lines.
        Assert.Contains("CALL sales.TradeEdit.suiteReplaceGoods [9,2,\"[{\\\"rec_id\\\":31},{\\\"rec_id\\\":32}]\",\"[{\\\"spec_id\\\":6,\\\"num\\\":3.0}]\"]\nCLOSE TradeReplaceSuiteChgSuiteWindow", output);
    }

    [Fact]
    public void BlindBoxRecomputeSendsThePickedBoxAndItsRemainingPlatformGoods()
    {
        // The blind box info answer names two platform goods, 41 and 42, for the box.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5', 'goods_name': '盲盒', 'spec_name': '大'}],"
            + "'sales.TradeEdit.getBlindBoxInfo': {'json_value': '{`shop_list`: `1,2`, `shop_name`: `S1,S2`, `api_goods_info`: [{`rec_id`: 41, `api_goods_name`: `AG`},"
            + " {`rec_id`: 42, `api_goods_name`: `AH`}]}'}}}"),
            "open TradeReplaceBlindBoxGoodsWindow {\"TradeIds\": [9, 10]}", "click #btn_save", "click #btn_auto_relation_api_goods",
            "click #add_blind_box_goods", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]", "dump #blind_spec_no",
            "check #api_goods_list>tr[rec_id=41]", "click #btn_delete", "answer no", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving and auto-relating before a box is chosen both give the same alert.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请先选择盲盒货品\n"));
        // The picked box spec 5 is looked up for its platform goods once the picker closes with
        // result 1.
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL sales.TradeEdit.getBlindBoxInfo [5]", output);
        Assert.Contains("\"【货品名称：盲盒】【规格名称：大】【商家编码：S5】\"", output);
        // After the delete confirm is answered no, the save itself asks for confirmation.
        Assert.Contains("-> no\n> click #btn_save\nCONFIRM", output);
        // The save sends both trade ids, box spec 5, and only platform good 42.
        Assert.Contains("CALL sales.TradeEdit.batchBlindBoxReplaceGoods [\"[9,10]\",5,\"[42]\"]\nCLOSE TradeReplaceBlindBoxGoodsWindow", output);
    }

    [Fact]
    public void PreSaleSinkListsTheCurrentTabAndRepushesOrConfirmsTheChosenInstructions()
    {
        // The push of order 52 fails with a warehouse error, which should be listed.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.PreSalesSink.queryFail': [{'rec_id': 51, 'trade_no': 'T51'}, {'rec_id': 52, 'trade_no': 'T52'}],"
            + "'sales.PreSalesSink.queryReceiverChange': [{'rec_id': 61, 'trade_no': 'T61'}],"
            + "'sales.TradeQuery.wmsDeliveryNotice': [{'order_id': 52, 'order_no': 'T52', 'error': '仓库拒绝'}]}}"),
            "open TradePreSalesSinkWindow", "set [qp=trade_no] T5", "click #btn_search", "click #btn_push", "check #fail_list > tr[rec_id=52]",
            "click #btn_push", "dump", "close", "click .record_li[query_type=\"4\"]", "dump #btn_push", "click #menu_confirm",
            "check #receiver_change_list > tr[rec_id=61]", "click #menu_confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search sends trade_no with the other filters at -1, plus a trailing null.
        Assert.Contains("CALL sales.PreSalesSink.queryFail [\"{\\\"trade_no\\\":\\\"T5\\\",\\\"operation_status\\\":\\\"-1\\\",\\\"status\\\":\\\"-1\\\",\\\"fail_type\\\":\\\"-1\\\"}\",null]", output);
        // Pushing with no instruction checked is refused before any call.
        Assert.Contains("ALERT 请选择要操作的指令!", output);
        // A push with failures opens ErrorListWindow, then the fail list is queried again.
        Assert.Contains("CALL sales.TradeQuery.wmsDeliveryNotice [\"[52]\"]\nOPEN ErrorListWindow\nCALL sales.PreSalesSink.queryFail", output);
        Assert.Contains("仓库拒绝", output);
        // Switching to tab 4 hides the push button.
        Assert.Contains("button#btn_push[style=display:block] (display:none)", output);
        Assert.Contains("ALERT 请选择要操作确认的指令!", output);
        // Confirming sends the checked ids, and the receiver-change list is then queried again.
        Assert.Contains("CALL sales.PreSalesSink.infoConfirm [\"[61]\"]\nCALL sales.PreSalesSink.queryReceiverChange", output);
    }

    [Fact]
    public void DistributorPricesShowATieredPriceButtonAndTheSupplierPickNeedsASupplier()
    {
        // Row 1's tiered price is plain text; row 2's is a JSON list of tiers.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'fenxiao.sales.TradeDealFenxiao.queryFenxiaoPrice': [{'rec_id': 1, 'spec_no': 'A', 'tiered_price': '未设置'},"
            + " {'rec_id': 2, 'spec_no': 'B', 'tiered_price': '[{`min`:1,`max`:9,`value`:7.5}]'}], 'setting.Shop.getShopSupplierList': [{'id': 8, 'name': '供销商8'}]}}"),
            "open TradeQueryFenxiaoPriceWindow {\"TradeId\": 9}", "dump #fenxiao_price_list",
            "open DistributeSelectWindow {\"shopId\": 4}", "set #supplier_list 0", "click #btn_save", "set #supplier_list 8", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL fenxiao.sales.TradeDealFenxiao.queryFenxiaoPrice [9]", output);
        // A text tiered price is shown as it is in the cell.
        Assert.Contains("td[field=tiered_price] \"未设置\"", output);
        // A JSON tiered price becomes a button that carries the tiers in its data.
        Assert.Contains("button[data-tiered_price=[{\"min\":1,\"max\":9,\"value\":7.5}]].btn_tiered_price \"查看阶梯价\"", output);
        Assert.Contains("CALL setting.Shop.getShopSupplierList [4]", output);
        // Supplier 0 counts as none chosen; supplier 8 is accepted and closes the dialog.
        Assert.Contains("ALERT 请选择要推送的供销商\n> set #supplier_list 8\n> click #btn_save\nCLOSE DistributeSelectWindow", output);
    }

    [Fact]
    public void ContainedGoodsPickerListsTheGivenSpecsAddsPickedOnesAndDropsChecked()
    {
        // The bracketed getAdapter key answers only the lookup of spec 6; the bare one answers the
        // first load of spec 5.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5', 'goods_name': 'G5'}],"
            + "'goods.GoodsSpec.batchQuery': [{'rec_id': 6, 'spec_no': 'S6'}], 'goods.GoodsSpec.getAdapter [`[6]`]': [{'spec_id': 6, 'spec_no': 'S6', 'goods_name': 'G6'}]}}"),
            "open TradeSelectGoodsWindow {\"curTargetIds\": [5], \"showOnly\": false}", "click #btn_delete", "click #btn_add",
            "check #goods_list > tr[rec_id=6]", "dblclick #goods_list > tr[rec_id=6]", "click #btn_save",
            "check #goods_info > tr[data-rec_id=5]", "click #btn_delete", "dump #goods_info", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The given targets are loaded first; deleting with nothing checked is refused.
        Assert.Contains("CALL goods.GoodsSpec.getAdapter [\"[5]\"]\n> click #btn_delete\nALERT 请选择要删除的记录", output);
        // A spec picked in GoodsSpecSelectWindow (result 1) is loaded by id and added.
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL goods.GoodsSpec.getAdapter [\"[6]\"]", output);
        Assert.Contains("table#goods_info[multiple][fixedrows=1]\n    tr.header", output);
        Assert.Contains("tr[data-spec_id=6][data-rec_id=6]\n      td[field=spec_no] \"S6\"", output);
        // The checked row 5 is gone from the dumped list.
        Assert.DoesNotContain("\n    tr[data-rec_id=5]", output);
        Assert.Contains("CLOSE TradeSelectGoodsWindow", output);
    }

    [Fact]
    public void CancelOnTheSplitOptionDialogsSplitsNothing()
    {
        // The trade list is searched with one trade, which each menu entry then works on.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'},"
            + " 'setting.SysSetting.getBatch': {'json_value': '{`sys_open_fenxiao_module`:`0`}'}, 'sales.TradeCheck.query': [{'rec_id': 21, 'trade_id': 21, 'trade_no': 'JY21'}]}}"),
            "open TradeCheckWindow", "click #btn_search", "check #trade_list>tr[rec_id=21]", "click #trade_menu>#mnu_deep_split", "click #btn_cancel",
            "click #trade_menu>#mnu_split_volume", "click #btn_cancel", "click #trade_menu>#mnu_split_goods_label", "click #btn_cancel",
            "click #trade_menu>#mnu_split_by_address_goods_converage", "click #btn_cancel", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Each dialog closes with result 2, and the next command's echo follows at once, so
        // cancelling starts no split call.
        foreach (var dialog in new[] { "TradeTripleSelectWindow", "TradeSplitVolumeWindow", "TradeLabelSplitWindow", "TradeAddressGoodsCoverageSplitWindow" })
            Assert.Contains("> click #btn_cancel\nCLOSE " + dialog + " 2\n> ", output);
    }
}
