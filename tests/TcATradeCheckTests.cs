/*
 * Each test opens one order-check dialog through HostRunner.Run with canned server answers and a
 * script of clicks, typed values and dumps. It then asserts on the transcript: windows opened and
 * closed, alerts and confirms, server calls with their JSON arguments, and dumped widget state.
 * Shared answer tables such as Specs, Trial, Expire, Trade, Batches and GxTrade sit beside the
 * tests that use them, and some tests patch them with string Replace to add rows. Script lets a
 * pipe-joined constant such as Pick stand for several commands, and most tests first assert that
 * no ERROR line appeared.
 */
using Xunit;

// The order-check (审核) dialogs of sales/trade_check, first half: the goods an order must contain
// (包含货品, the campaign and promotion pickers), the batch-expiry tip (提示), the estimated postage
// calculation (预估邮资计算方式), the postage trial (邮费试算), the batch-expiry assignment (指定批次有效期),
// the batch numbers (指定批次), adding goods to orders (添加货品), order labels (编辑订单标签) and the
// order editor (修改订单), invalid goods (无效货品), the batch swap to one spec (订单批量换一种) and of suites (订单组合装换组合装), the supplier-side split (供销端订单拆分) with its cancel confirmation, merging trades (订单合并); the split and batch-change option dialogs' refusals.
public class TcATradeCheckTests
{
    /// <summary>
    /// Two specs, 5 and 6, for the picker list. getAdapter has an answer keyed with the argument
    /// [5] beside a plain one covering both specs.
    /// </summary>
    const string Specs = "'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5', 'goods_name': '衬衫', 'spec_name': '红'}, {'rec_id': 6, 'spec_no': 'S6', 'goods_name': '短裤', 'spec_name': '蓝'}],"
        + "'goods.GoodsSpec.getAdapter [`[5]`]': [{'spec_id': 5, 'spec_no': 'S5', 'goods_name': '衬衫', 'spec_name': '红'}],"
        + "'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5', 'goods_name': '衬衫', 'spec_name': '红'}, {'spec_id': 6, 'spec_no': 'S6', 'goods_name': '短裤', 'spec_name': '蓝'}]";
    /// <summary>
    /// Opens the spec picker, checks specs 5 and 6, double-clicks row 6 and saves. Written as one
    /// pipe-joined string so Script can expand it, and repeating it picks both specs a second time.
    /// </summary>
    const string Pick = "click #btn_add|check #goods_list > tr[rec_id=5]|check #goods_list > tr[rec_id=6]|dblclick #goods_list > tr[rec_id=6]|click #btn_save";

    /// <summary>
    /// Joins all lines with '|' and splits them again, which turns each pipe-joined constant into
    /// separate commands; a command that itself contains '|' would be split as well.
    /// </summary>
    static string[] Script(params string[] lines) => string.Join("|", lines).Split('|');

    [Fact]
    public void ContainedGoodsPickedFromTheDailyWarningKeepEachSpecOnceAndDropTheChecked()
    {
        // The warning's contain_spec field holds spec 5 before the dialog opens, so the dialog
        // starts with that one spec, and the delete with nothing checked must be refused before
        // the pick.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, " + Specs + "}}"), Script("open PurchaseDayWarningWindow",
            "set #contain_spec 5", "click #btn_contain_spec_new", "dump #to_suite", "click #btn_delete", Pick, "dump #goods_info",
            "check #goods_info > tr[data-rec_id=5]", "click #btn_delete", "click #btn_save", "dump #spec_txt_new", "dump #contain_spec", "quit"));
        Assert.DoesNotContain("ERROR", output);
        // The limit-setting read and the load of spec 5 must follow the open directly, in this
        // order.
        Assert.Contains("OPEN TradeSelectGoodsNewWindow modal\nCALL setting.SysSetting.get [\"type_limit_of_spec_included\"]\nCALL goods.GoodsSpec.getAdapter [\"[5]\"]", output);
        // Opened from the daily warning, the suite conversions are hidden.
        Assert.Contains("span#to_suite (display:none)", output);
        Assert.Contains("ALERT 请选择要删除的记录", output);
        // The picker closes first, then the dialog loads both picked ids together, not only the
        // new one.
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL goods.GoodsSpec.getAdapter [\"[5,6]\"]", output);
        // S5 was listed already: the pick adds only S6, and each row stands once.
        Assert.Equal(1, HostRunner.Count(output, "td[field=spec_no] \"S5\""));
        Assert.Equal(1, HostRunner.Count(output, "td[field=spec_no] \"S6\""));
        Assert.Contains("td[field=is_suite] \"否\"", output);
        // The checked S5 is dropped; the warning keeps S6 alone.
        Assert.Contains("CLOSE TradeSelectGoodsNewWindow 1", output);
        // With S6 alone left after the delete and save, the summary counts one kind and the id
        // written back is 6.
        Assert.Contains("#spec_txt_new[readonly] = 1种", output);
        Assert.Contains("#contain_spec[qp=contain_spec][value][changed] = 6", output);
    }

    [Fact]
    public void PromotionGoodsCountASpecPickedTwice()
    {
        // isContain false turns the dialog into the excluding list, as its title shows below, and
        // Pick runs twice so each spec is picked again.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Specs + "}}"),
            Script("open TradeSelectGoodsNumWindow {\"isContain\": false}", Pick, Pick, "dump #goods_info", "quit"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.SysSetting.get [\"type_and_num_limit_of_spec_included\"]", output);
        // The quantity list loads specs through the plain adapter only.
        Assert.DoesNotContain("getAdapterNum", output);
        Assert.Contains("WINDOW TradeSelectGoodsNumWindow \"不包含货品\"", output);
        // Each spec picked a second time counts 2 instead of a second row.
        Assert.Equal(2, HostRunner.Count(output, "[field=num] = 2"));
    }

    [Fact]
    public void ContainedGoodsImportedByCodeAfterAClearStopAtTheLimit()
    {
        // The limit setting answers 1, and the code lookup returns two specs whatever was typed,
        // so the limit alone decides what is kept.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`type_limit_of_spec_included`]': {'value': '1'}, "
            + "'goods.GoodsSpec.queryBySpecNos': [{'spec_id': 5, 'spec_no': 'S5'}, {'spec_id': 6, 'spec_no': 'S6'}]}}"),
            "open TradeSelectGoodsNewWindow {}", "click #btn_clear", "click #btn_search_by_spec_no", "set #src_tids S5", "click #btn_save", "dump #goods_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The clear keeps the header row, so one code fills the limit of 1 and the other is left out.
        Assert.Contains("ALERT 选择的货品种类不能超过1,超过的部分忽略", output);
        Assert.Contains("tr.header", output);
        // Only one spec-code cell may remain after the import.
        Assert.Equal(1, HostRunner.Count(output, "td[field=spec_no] \"S"));
    }

    [Fact]
    public void PromotionGoodsPickedAfterAClearStopAtTheLimit()
    {
        // Same limit of 1 as the import test, reached here through the picker instead.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`type_and_num_limit_of_spec_included`]': {'value': '1'}, " + Specs + "}}"),
            Script("open TradeSelectGoodsNumWindow {}", "click #btn_clear", Pick, "dump #goods_info", "quit"));
        Assert.DoesNotContain("ERROR", output);
        // The clear keeps the header row, so the first spec fills the limit of 1 and the second is left out.
        Assert.Contains("ALERT 选择的货品种类不能超过1", output);
        Assert.Equal(1, HostRunner.Count(output, "[field=num] = 1"));
    }

    [Fact]
    public void TheBatchExpiryTipClosesWithItsChoice()
    {
        // No server answers are needed: checking the box and pressing the action button is enough
        // to close the tip.
        var output = HostRunner.Run("{}", "open NotTipsWindow {}", "check #is_alert_again", "click #btn_operate", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CLOSE NotTipsWindow", output);
    }

    [Fact]
    public void PostageCalculationListsTheMethodsOfTheGivenTrades()
    {
        // The trade ids given as the open argument reach the server as one JSON string.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeCheck.postageCalcMethod': [{'rec_id': 1, 'trade_no': 'T1', 'logistics_name': '顺丰', 'calc_method': '首重+续重', 'postage': 12}]}}"),
            "open PostageCalcMethodWindow [7, 8]", "dump #postage_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeCheck.postageCalcMethod [\"[7,8]\"]", output);
        Assert.Contains("td[field=calc_method] \"首重+续重\"", output);
    }

    /// <summary>
    /// Logistics 4 is disabled and appears in both lists; logistics 5 appears only in the percent
    /// list, with no postage row, which the refusal test relies on.
    /// </summary>
    const string Trial = "{'calls': {'sales.TradeCheck.postageTrial': [{'rec_id': 3, 'logistics_name': '顺丰', 'postage': 12, 'is_disabled': 0}, {'rec_id': 4, 'logistics_name': '圆通', 'postage': 6, 'is_disabled': 1}],"
        + "'sales.TradeCheck.postagePercent': [{'rec_id': 4, 'logistics_name': '圆通', 'percent': '60%', 'is_disabled': 1}, {'rec_id': 5, 'logistics_name': '中通', 'percent': '40%'}]}}";

    [Fact]
    public void PostageTrialChoosesTheFirstLogisticsAndSearchesWithTheBar()
    {
        // The first postage row, logistics 3, should be checked on open; a date is then set in the
        // bar, the search run, and row 3 double-clicked to pick it.
        var output = HostRunner.Run(HostRunner.Json(Trial), "open PostageTrialWindow {\"trade_id\": 9}", "dump #postage_list > tr[rec_id=3]",
            "set #start_date 2026-01-01", "click #btn_search", "dblclick #postage_list > tr[rec_id=3]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeCheck.postagePercent [\"{\\\"trade_id\\\":9}\"]", output);
        Assert.Contains("tr[rec_id=3][data-rec_id=3][data-logistics_name=顺丰][data-postage=12][data-is_disabled=0] {checked}", output);
        // The bar's dates reach the percent list only; the postage list takes the args alone.
        Assert.Contains("CALL sales.TradeCheck.postagePercent [\"{\\\"start_date\\\":\\\"2026-01-01\\\",\\\"trade_id\\\":9}\"]", output);
        // Two identical calls, one from the open and one from the search, show the bar never
        // changes the postage-list arguments.
        Assert.Equal(2, HostRunner.Count(output, "CALL sales.TradeCheck.postageTrial [\"{\\\"trade_id\\\":9}\"]"));
        Assert.Contains("CLOSE PostageTrialWindow", output);
    }

    [Fact]
    public void PostageTrialRefusesLogisticsThatDoNotReachOrAreDisabled()
    {
        // Row 5 has no postage-trial row, so picking it is refused as not reaching the address.
        var output = HostRunner.Run(HostRunner.Json(Trial), "open PostageTrialWindow {\"trade_id\": 9}",
            "check #percent_list > tr[rec_id=5]", "dblclick #percent_list > tr[rec_id=5]", "quit");
        Assert.Contains("ALERT 物流不到此地址，请选择其他物流", output);
        // Row 4 is in both lists but flagged disabled, so it is refused and the dialog stays open.
        var disabled = HostRunner.Run(HostRunner.Json(Trial), "open PostageTrialWindow {\"trade_id\": 9}",
            "check #percent_list > tr[rec_id=4]", "dblclick #percent_list > tr[rec_id=4]", "quit");
        Assert.DoesNotContain("ERROR", disabled);
        Assert.Contains("ALERT 物流已停用，请选择其他物流", disabled);
        Assert.DoesNotContain("CLOSE PostageTrialWindow", disabled);
    }

    /// <summary>
    /// Summed spec row 11 has no batch yet, and per-trade row 21 already carries batch B1. Batch 71
    /// is the warehouse stock batch and 72 the inner one.
    /// </summary>
    const string Expire = "{'calls': {'sales.TradeCheck.queryTotalSpecBatchExpire': [{'rec_id': 11, 'spec_id': 5, 'spec_no': 'S5', 'goods_name': '奶粉', 'num': 3, 'batch_no': '', 'expire_date': ''}],"
        + "'sales.TradeCheck.queryTradeSpecBatchExpire': [{'rec_id': 21, 'spec_id': 5, 'trade_id': 2, 'trade_no': 'T2', 'spec_no': 'S5', 'num': 1, 'batch_no': 'B1', 'expire_date': '2026-12-01'}],"
        + "'sales.TradeCheck.queryBatchExpireStock': [{'rec_id': 71, 'batch_id': 71, 'batch_no': 'B71', 'expire_date': '2027-01-01', 'stock_num': 9}],"
        + "'sales.TradeCheck.queryBatchExpireInnerStock': [{'rec_id': 72, 'batch_id': 72, 'batch_no': 'B72', 'expire_date': '2027-02-01'}]}}";

    [Fact]
    public void BatchExpiryIsAssignedToTheSummedSpecAndSavedForTheTrades()
    {
        // Trade ids and warehouse 4 come from the open argument. Clicking spec 11 loads its
        // batches, and clicking batch 71 loads the orders that batch would cover.
        var output = HostRunner.Run(HostRunner.Json(Expire), "open TradeAddBatchExpireWindow {\"TradeIdList\": [1, 2], \"WarehouseId\": 4}",
            "check #spec_list > tr[rec_id=11]", "click #spec_list > tr[rec_id=11]", "check #batch_list > tr[rec_id=71]", "click #batch_list > tr[rec_id=71]",
            "dblclick #batch_list > tr[rec_id=71]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeCheck.queryTotalSpecBatchExpire [\"[1,2]\"]", output);
        // Warehouse 4 first, then spec 5.
        Assert.Contains("CALL sales.TradeCheck.queryBatchExpireStock [4,5]", output);
        // Warehouse, spec, batch id and that batch's expiry, in this order.
        Assert.Contains("CALL sales.TradeCheck.queryBatchExpireOrder [4,5,71,\"2027-01-01\"]", output);
        // Summed rows are saved with trade_id 0 and the trade list sent separately, and the dialog
        // closes right after the call.
        Assert.Contains("CALL sales.TradeCheck.setBatchExpireDate [\"[{\\\"batch_no\\\":\\\"B71\\\",\\\"expire_date\\\":\\\"2027-01-01\\\",\\\"spec_id\\\":5,\\\"batch_id\\\":71,\\\"trade_id\\\":0,\\\"rec_id\\\":11}]\",\"[1,2]\"]\nCLOSE TradeAddBatchExpireWindow", output);
    }

    [Fact]
    public void BatchExpiryRefusesAnUnchangedSaveAndPerTradeRowsClearTheirBatch()
    {
        // A save before any assignment and a delete with nothing checked are both refused. Setting
        // #type to 1 switches to per-trade rows and must be confirmed, because it clears earlier
        // choices.
        var output = HostRunner.Run(HostRunner.Json(Expire), "open TradeAddBatchExpireWindow {\"TradeIdList\": [2], \"WarehouseId\": 4}",
            "click #btn_save", "click #btn_delete", "set #type 1", "check #spec_list > tr[rec_id=21]", "click #btn_delete", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 没有设置批次有效期的货品", output);
        Assert.Contains("ALERT 选择货品无效，请重新选择!", output);
        Assert.Contains("CONFIRM 修改统计方式将清空之前选择的批次有效期 -> yes\nCALL sales.TradeCheck.queryTradeSpecBatchExpire [\"[2]\"]", output);
        Assert.Contains("CONFIRM 删除批次有效期？ -> yes", output);
        // Deleting row 21 blanks its batch number and expiry and sets batch_id 0. Per-trade rows
        // keep their own trade_id, so this save has no separate trade list argument.
        Assert.Contains("CALL sales.TradeCheck.setTradeBatchExpireDate [\"[{\\\"batch_no\\\":\\\"\\\",\\\"expire_date\\\":\\\"\\\",\\\"spec_id\\\":5,\\\"batch_id\\\":0,\\\"trade_id\\\":2,\\\"rec_id\\\":21}]\"]", output);
    }

    [Fact]
    public void InnerBatchExpirySearchesTheCheckedSpecWithTheBarAndSavesInner()
    {
        // The first search has no spec checked and is refused. The second sends the typed batch
        // prefix with warehouse 4 and the checked spec 5.
        var output = HostRunner.Run(HostRunner.Json(Expire), "open TradeAddBatchExpireInnerWindow {\"TradeIdList\": [1], \"WarehouseId\": 4}",
            "click #btn_search", "check #spec_list > tr[rec_id=11]", "set \".flat_bar [qp=batch_no]\" B7", "click #btn_search",
            "check #batch_list > tr[rec_id=72]", "dblclick #batch_list > tr[rec_id=72]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 选择货品无效，请重新选择!", output);
        Assert.Contains("CALL sales.TradeCheck.queryBatchExpireInnerStock [\"{\\\"batch_no\\\":\\\"B7\\\",\\\"warehouse_id\\\":4,\\\"spec_id\\\":5}\"]", output);
        // Same row shape as the summed save, but sent through the inner save call.
        Assert.Contains("CALL sales.TradeCheck.setBatchExpireDateInner [\"[{\\\"batch_no\\\":\\\"B72\\\",\\\"expire_date\\\":\\\"2027-02-01\\\",\\\"spec_id\\\":5,\\\"batch_id\\\":72,\\\"trade_id\\\":0,\\\"rec_id\\\":11}]\",\"[1]\"]", output);
    }

    /// <summary>
    /// One order row of 2 at 50 gives goods of 100; with postage 8 the receivable is 108, which the
    /// editing tests change.
    /// </summary>
    const string Trade = "{'calls': {'setting.EmployeeRights.hasRight': {'json_value': 'true'}, 'setting.Logistics.salesList': [{'id': 5, 'name': '顺丰'}],"
        + "'setting.Shop.mine': [{'id': 2, 'name': '天猫店'}], 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'goods.GoodsSpec.getSpecsOfGoods': [{'id': 5, 'name': '红'}, {'id': 6, 'name': '蓝'}],"
        + "'sales.TradeQuery.get': {'trade_id': 9, 'trade_no': 'JY9', 'trade_type': 1, 'logistics_no': '', 'platform_id': 0, 'version_id': 3, 'warehouse_id': 1, 'shop_id': 2, 'logistics_id': 5, 'delivery_term': 1,"
        + " 'customer_id': 8, 'receiver_name': '张三', 'receiver_mobile': '13800000000', 'receiver_telno': '', 'receiver_address': '西湖区1号', 'province': '浙江', 'city': '杭州', 'district': '西湖',"
        + " 'buyer_nick': 'zs', 'cs_remark': '老客户', 'shop_platform_id': 0, 'shop_sub_platform_id': 0, 'oaid_md5': '', 'discount': 0, 'post_amount': 8, 'receivable': 108, 'goods_amount': 100, 'invoice_type': 0},"
        + "'sales.TradeQuery.queryOrdersModifyAdapter': [{'rec_id': 31, 'spec_id': 5, 'goods_id': 2, 'spec_no': 'S5', 'goods_name': '衬衫', 'num': 2, 'price': 50, 'order_price': 50, 'share_price': 50,"
        + " 'share_amount': 100, 'discount': 0, 'discount_ratio': 1, 'edit': 1, 'spec_count': 2, 'platform_id': 0, 'tax_rate': 0, 'is_suite': 0}]}}";

    [Fact]
    public void AnOfflineTradeIsEditedWithItsGoodsAndTotalsAndSaved()
    {
        // Typing 3 into row 31's quantity cell should recompute the receivable before saving.
        var output = HostRunner.Run(HostRunner.Json(Trade), "open TradeModifyWindow {\"TradeId\": 9, \"TradeType\": 2}",
            "set \"#order_list > tr[rec_id=31] > td[field=num]\" 3", "dump #trade_baseinfo [field=receivable]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeQuery.get [9]", output);
        Assert.Contains("CALL sales.TradeQuery.queryOrdersModifyAdapter [9]", output);
        // Three at 50 make 150 of goods, with the postage of 8.
        Assert.Contains("input[type=decimal]#receivable[field=receivable] = 158", output);
        // The CPS check comes directly before the update, and the update's second argument 3 is
        // the version_id from the get answer.
        Assert.Contains("CALL sales.TradeQuery.checkIsCpsTradeWhenModify [\"[9]\"]\nCALL sales.TradeEdit.update [9,3,\"{\\\"trade_no\\\":\\\"JY9\\\",\\\"shop_id\\\":2,", output);
        Assert.Contains("\\\"goods_amount\\\":150,", output);
        // The row keeps its own spec as the target, and quantity and amount go as decimals, 3.0
        // and 150.0.
        Assert.Contains("\"[{\\\"rec_id\\\":31,\\\"to_spec_id\\\":5,\\\"new_target_type\\\":1,\\\"new_target_id\\\":5,\\\"num\\\":3.0,\\\"amount\\\":150.0,", output);
        Assert.Contains("CLOSE TradeModifyWindow", output);
    }

    [Fact]
    public void TheServiceRemarkEditedInItsPopupIsSaved()
    {
        // ALT+R on the body brings up the field #message, where the new remark is typed; the
        // asserted cs_remark shows that text reached the trade update.
        var output = HostRunner.Run(HostRunner.Json(Trade), "open TradeModifyWindow {\"TradeId\": 9, \"TradeType\": 2}",
            "key body ALT+R", "set #message VIP", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("\\\"cs_remark\\\":\\\"VIP\\\",", output);
    }

    /// <summary>
    /// Spec S5 has no batch, and the WMS stock holds batch P8 under item code S5. setBatchNo and
    /// batchInsertTradeOrder each answer with one failed order, which drives the error handling.
    /// </summary>
    const string Batches = "{'calls': {'sales.TradeCheck.queryTotalSpec': [{'rec_id': 1, 'spec_id': 5, 'spec_no': 'S5', 'goods_name': '奶粉', 'num': 3, 'batch_no': ''}],"
        + "'sales.TradeCheck.queryStockByWms': [{'rec_id': 8, 'item_code': 'S5', 'batch_code': 'P8', 'stock_num': 20}],"
        + "'sales.TradeCheck.setBatchNo': [{'order_id': 3, 'order_no': 'JY3', 'error': '库存不足'}],"
        + "'sales.TradeEdit.getSpecForSales': {'spec_id': 5, 'spec_no': 'S5', 'goods_name': '奶粉', 'price': 20, 'order_price': 20, 'num': 1},"
        + "'sales.TradeEdit.batchInsertTradeOrder': [{'order_id': 4, 'order_no': 'JY4', 'error': '已审核'}],"
        + "'setting.CustomAttr.getTradeLabel': [{'id': 1, 'name': '加急'}, {'id': 2, 'name': 'VIP'}]}}";

    [Fact]
    public void BatchNumbersComeFromTheWarehouseBatchOfTheSameCodeAndFailuresAreListed()
    {
        // The first save comes before any batch choice and is refused. Clicking spec row 1 then
        // selects the stock batch with the same code, which the double-click assigns.
        var output = HostRunner.Run(HostRunner.Json(Batches), "open TradeAddBatchNoWindow [3, 4]", "click #btn_save",
            "check #spec_list > tr[rec_id=1]", "click #spec_list > tr[rec_id=1]", "dump #batch_list > tr[rec_id=8]", "dblclick #batch_list > tr[rec_id=8]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeCheck.queryTotalSpec [\"[3,4]\"]\nCALL sales.TradeCheck.queryStockByWms [\"[3,4]\"]", output);
        Assert.Contains("ALERT 没有设置批次的货品", output);
        // Clicking the spec checks the warehouse batch of its code.
        Assert.Contains("tr[rec_id=8][data-rec_id=8][data-item_code=S5][data-batch_code=P8][data-stock_num=20] {checked}", output);
        // A non-empty failure answer opens the error list instead of closing the dialog.
        Assert.Contains("CALL sales.TradeCheck.setBatchNo [\"[{\\\"batch_no\\\":\\\"P8\\\",\\\"spec_id\\\":5}]\",\"[3,4]\"]\nOPEN ErrorListWindow", output);
        Assert.DoesNotContain("CLOSE TradeAddBatchNoWindow", output);
    }

    [Fact]
    public void GoodsAddedToOrdersNeedANumberAndFailedOrdersCanBeForced()
    {
        // Quantity 0 is refused first. Then 2 at an order price of 15 is saved, order 4 fails, and
        // it is checked in the error list and forced.
        var output = HostRunner.Run(HostRunner.Json(Batches), "open TradeAddOrDelGoodsWindow {\"targetId\": 5, \"tradeIds\": [3, 4], \"isGift\": true}",
            "set \"#goods_info [field=num]\" 0", "click #btn_save", "set \"#goods_info [field=num]\" 2", "set \"#goods_info [field=order_price]\" 15", "click #btn_save",
            "check #error_list > tr[rec_id=4]", "click #btn_force_insert", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The target id 5 from the open argument comes first.
        Assert.Contains("CALL sales.TradeEdit.getSpecForSales [5,1,1,0]", output);
        Assert.Contains("ALERT 商品数量必须大于0", output);
        // Two at the order price of 15 share 30.
        Assert.Contains("CALL sales.TradeEdit.batchInsertTradeOrder [\"[3,4]\",\"[{\\\"num\\\":\\\"2\\\",\\\"remark\\\":\\\"\\\",\\\"new_target_id\\\":5,\\\"is_gift\\\":true,\\\"new_target_type\\\":1,\\\"amount\\\":\\\"30\\\"}]\",0]", output);
        // The forced retry sends only the failed order 4 and ends with 1 instead of 0.
        Assert.Contains("CONFIRM 确定强制添加货品/赠品吗？ -> yes\nCALL sales.TradeEdit.batchInsertTradeOrder [\"[4]\",", output);
        Assert.Contains("\"amount\\\":\\\"30\\\"}]\",1]", output);
    }

    [Fact]
    public void ADiscountTypedOverNoGoodsLeavesTheOrderPriceAndTheSaveAsksForANumber()
    {
        // The discount is typed while the quantity is 0, so there is no amount to take it from.
        var output = HostRunner.Run(HostRunner.Json(Batches), "open TradeAddOrDelGoodsWindow {\"targetId\": 5, \"tradeIds\": [3]}",
            "set \"#goods_info [field=num]\" 0", "set \"#goods_info [field=discount]\" 5", "click #btn_save", "dump #goods_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 商品数量必须大于0", output);
        // The order price stays at the spec's price of 20.
        Assert.Contains("edit[type=decimal][field=order_price] \"20\"", output);
    }

    [Fact]
    public void OrderLabelsAreAddedOrRemovedOnlyWhenChosen()
    {
        // Saving before choosing a label is refused; labels 2 and then 1 are chosen and #is_delete
        // is set to 1.
        var output = HostRunner.Run(HostRunner.Json(Batches), "open TradeEditLabelCustomWindow {\"TradeIds\": [3, 4]}", "click #btn_save",
            "set #labels 2", "click #labels option[value=1]", "set #is_delete 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 未选中任何标签", output);
        // Label ids are sent in ascending order, and the final 1 is the delete choice.
        Assert.Contains("CALL sales.TradeEdit.batchEditTradeLabel [\"[3,4]\",\"[1,2]\",1]\nCLOSE TradeEditLabelCustomWindow", output);
    }

    [Fact]
    public void SplitAndBatchChangeOptionsRefuseAnEmptyChoice()
    {
        // Both dialogs open with no arguments and no server answers.
        var output = HostRunner.Run("{}", "open TradeLabelSplitWindow {}", "click #btn_save", "open TradeBatchOperateWindow {}", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要拆分的标签", output);
        Assert.Contains("ALERT 请选择修改项", output);
        Assert.DoesNotContain("CLOSE", output);
    }

    [Fact]
    public void InvalidGoodsAreSearchedShownWithTheirTradesAndMatchedToASpec()
    {
        // The search uses the bar's goods name, and a match before any row is checked is refused.
        // Clicking row 41 loads its trades, and the second match picks spec 5.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.RawTrade.queryInvalidGoods': [{'rec_id': 41, 'goods_id': 'g41', 'spec_id': 's41', 'goods_no': 'X1', 'goods_name': '外套', 'pic_url': ''}],"
            + "'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5', 'goods_name': '衬衫', 'spec_name': '红'}]}}"),
            "open TradeInvalidGoodsWindow", "set \".flat_bar [qp=goods_name]\" 外", "click #btn_search", "click #mnu_match_spec",
            "check #invalidgoods_list > tr[rec_id=41]", "click #invalidgoods_list > tr[rec_id=41]", "click #mnu_match_spec", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]",
            "dump #invalidgoods_list > tr[rec_id=41]", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The typed name is sent escaped inside a JSON string, followed by null.
        Assert.Contains("CALL sales.RawTrade.queryInvalidGoods [\"{\\\"goods_name\\\":\\\"\\\\u5916\\\"}\",null]", output);
        Assert.Contains("ALERT 请选择要关联的无效货品！", output);
        // The row's goods_id and spec_id strings are sent as they stand.
        Assert.Contains("CALL sales.RawTrade.getRawTradeByInvalidGoods [\"g41\",\"s41\"]", output);
        // The permanent binding must be confirmed; the call carries spec 5 and row id 41 as a JSON
        // list.
        Assert.Contains("CONFIRM 本次关联操作为永久绑定货品关系，确定执行？ -> yes\nCALL goods.ApiGoods.manualMatch [1,5,\"[41]\"]", output);
        // The matched row is hidden rather than reloaded.
        Assert.Contains("[data-pic_url][hidden] {current,checked}", output);
        // Submitting sends deliverAll with no arguments and reports that the task was queued.
        Assert.Contains("CALL sales.RawTrade.deliverAll []\nALERT 递交任务已提交,请稍后查看", output);
    }

    [Fact]
    public void TradesAreSwappedToOneScannedSpecButNeverToASuiteOrTwoSpecs()
    {
        // Barcode B5 scans to spec 5 with type 1, and TZ to a suite with type 2.
        // BatchReplceAllGoodsToOneSpec set to true selects the whole-order swap.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.GoodsSpec.get': {'spec_id': 5, 'spec_no': 'S5', 'goods_name': '衬衫', 'spec_name': '红'},"
            + "'goods.Barcode.scan [`B5`]': [{'target_id': 5, 'type': 1, 'target_num': 1, 'sn_type': 0}], 'goods.Barcode.scan [`TZ`]': [{'target_id': 8, 'type': 2, 'target_num': 1, 'sn_type': 0}]}}"),
            "open TradeBatchReplacOneSpecWindow {\"TradeIds\": [3, 4], \"WarehouseId\": 1, \"BatchReplceAllGoodsToOneSpec\": true}", "click #btn_save",
            "set #edt_confirm TZ", "click #btn_confirm", "set #edt_confirm B5", "click #btn_confirm", "set #edt_confirm B5", "click #btn_confirm", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 更换货品不能为空", output);
        Assert.Contains("CALL goods.Barcode.scan [\"TZ\"]\nALERT 不支持换组合装", output);
        Assert.Contains("CALL goods.GoodsSpec.get [5]", output);
        // The second B5 scan is refused because one spec is already chosen.
        Assert.Contains("ALERT 只能选一个货品", output);
        // The whole-order swap takes its own call.
        Assert.Contains("CALL sales.TradeEdit.batchReplaceAllGoodsToOneSpec [\"[3,4]\",5]\nCLOSE TradeBatchReplacOneSpecWindow", output);
    }

    [Fact]
    public void SuitesAreSwappedOnlyAtEqualRetailValueWhenTheSettingAsks()
    {
        // Suite 8 retails at 30 and suite 9 at 20, and any other scanned code answers suite 9.
        // replace_goods_equal_price set to 1 makes the save compare retail totals.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ8', 'suite_name': '套装甲'}],"
            + "'goods.Suite.get [8]': {'suite_no': 'TZ8', 'suite_name': '套装甲', 'retail_price': 30}, 'goods.Suite.get [9]': {'suite_no': 'TZ9', 'suite_name': '套装乙', 'retail_price': 20},"
            + "'goods.Barcode.scan': [{'target_id': 9, 'type': 2, 'target_num': 1, 'sn_type': 0}], 'setting.SysSetting.get [`replace_goods_equal_price`]': {'value': '1'}}}"),
            "open TradeBatchReplaceSuiteWindow {\"TradeIds\": [3, 4]}", "click #btn_save", "click #btn_add_suite_old", "check #goodssuite_list > tr[rec_id=8]", "click #btn_ok", "click #btn_save",
            "set #edt_confirm TZ9", "click #btn_confirm", "set #edt_confirm TZ9", "click #btn_confirm", "click #btn_save",
            "set \"#old_goods_list > tr[rec_id=8] [field=num]\" 4", "set \"#new_goods_list > tr[rec_id=9] [field=num]\" 6", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 原货品不能为空", output);
        // The picked suite's details are fetched right after the picker closes.
        Assert.Contains("CLOSE GoodsSuiteSelectWindow 1\nCALL goods.Suite.get [8]", output);
        Assert.Contains("ALERT 更换货品不能为空", output);
        // The suite scanned twice counts 2 (40 against the old 30).
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Suite.get [9]"));
        Assert.Contains("ALERT 系统开启了等价换货，换出总价：30   和换入货品总价：40   的总零售价不相等，不能进行换货。", output);
        // At 4 × 30 = 120 against 6 × 20 = 120 the totals match. The swap is sent with the trade
        // ids, both suite lists and 0, then the dialog closes.
        Assert.Contains("CALL sales.TradeEdit.batchReplaceSuite [\"[3,4]\",\"[{\\\"suite_id\\\":8,\\\"num\\\":4.0}]\",\"[{\\\"suite_id\\\":9,\\\"num\\\":6.0}]\",0]\nCLOSE TradeBatchReplaceSuiteWindow", output);
    }

    /// <summary>
    /// Raw order R1 is 4 at 10 with a discount of 4 and a share price of 9, and R2 is 2 at 5. Goods
    /// of 40 + 10 = 50, less the discount of 4, leave 46, as the first dump shows.
    /// </summary>
    const string GxTrade = "{'calls': {'setting.OperReason.getSplitReason': [{'id': 3, 'name': '缺货'}], 'sales.RawTrade.getByTradeId': {'tid': 'GX100'}, 'fenxiao.sales.TradeGxEdit.gxTradeExitGift': {'json_value': 'false'},"
        + "'fenxiao.sales.RawTrade.queryRawOrdersSplitAdapter': [{'rec_id': 1, 'raw_order_no': 'R1', 'sales_order_id': 11, 'spec_no': 'S1', 'num': 4, 'left_num': 4, 'price': 10, 'share_price': 9, 'discount': 4, 'share_discount': 0, 'weight': 0.5},"
        + " {'rec_id': 2, 'raw_order_no': 'R2', 'sales_order_id': 12, 'spec_no': 'S2', 'num': 2, 'left_num': 2, 'price': 5, 'share_price': 5, 'discount': 0, 'share_discount': 0, 'weight': 1}]}}";

    [Fact]
    public void ASupplierTradeIsSplitByTheNumbersTypedKeepingGoodsInTheOriginal()
    {
        // The script tries, in order: saving before any split, splitting nothing, 5 of R1's 4, all
        // of both rows, and finally 4 of R1 alone, which is accepted. Reason 3 is then chosen and
        // the split saved.
        var output = HostRunner.Run(HostRunner.Json(GxTrade), "open TradeGxSplitWindow {\"TradeId\": 3, \"VersionId\": 2, \"tradeStatus\": 30}", "dump #old_info", "click #btn_save",
            "click #btn_generate_new_trade", "set \"#main_goods_list > tr[rec_id=1] [field=split_num]\" 5", "click #btn_generate_new_trade",
            "set \"#main_goods_list > tr[rec_id=1] [field=split_num]\" 4", "set \"#main_goods_list > tr[rec_id=2] [field=split_num]\" 2", "click #btn_generate_new_trade",
            "set \"#main_goods_list > tr[rec_id=2] [field=split_num]\" 0", "click #btn_generate_new_trade", "dump #new_goods_list", "set #split_reason 3", "click #btn_save", "quit");
        // The refused split number is an alert the program logs; no command fails.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("span[field=goods_amount] \"50\"\n    span[field=discount] \"4\"\n    span[field=share_amount] \"46\"", output);
        Assert.Contains("ALERT 没有拆分货品", output);
        Assert.Contains("ALERT 至少要拆出一件货品", output);
        Assert.Contains("ALERT 拆分数量不能大于货品数量", output);
        Assert.Contains("ALERT 原订单至少要保留一件货品", output);
        // Four of four cups go, with their whole discount and a share of 4 x 9.
        Assert.Contains("td[field=num] \"4\"\n      td[field=discount] \"4\"\n      td[field=share_amount] \"36\"", output);
        // Trade id 3, version 2 and status 30 come from the open argument. The split map keys the
        // new trade as 0, and the reason id goes last as a string.
        Assert.Contains("CALL fenxiao.sales.TradeGxEdit.split [3,2,30,\"{\\\"0\\\":[{\\\"raw_order_no\\\":\\\"R1\\\",\\\"sales_order_id\\\":11,\\\"num\\\":4.0}]}\",\"3\"]\nCLOSE TradeGxSplitWindow", output);
    }

    [Fact]
    public void AnOfflineSupplierSplitIsConfirmedAsACancelAndImport()
    {
        // isOfflineFx selects the cancel-and-import path. One of R2's 2 is split off, then the
        // split continues and the original row is dumped.
        var output = HostRunner.Run(HostRunner.Json(GxTrade), "open TradeGxSplitWindow {\"TradeId\": 3, \"isOfflineFx\": true}",
            "set \"#main_goods_list > tr[rec_id=2] [field=split_num]\" 1", "click #btn_generate_new_trade", "click #btn_continue_split", "dump #main_goods_list > tr[rec_id=2]",
            "click #btn_save", "check #is_alert_again", "click #btn_operate", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 拆分成功", output);
        // The plate left behind counts 1, with half its amount.
        Assert.Contains("td[field=num] \"1\"\n    td[field=left_num] \"1\"", output);
        Assert.Contains("td[field=share_amount] \"5.0\"", output);
        // Saving opens the confirmation window. Checking its box and pressing the action button
        // sends offlineSplit with only the trade id and the split map.
        Assert.Contains("OPEN TradeGxConFirmWindow modal", output);
        Assert.Contains("CALL fenxiao.sales.TradeGxEdit.offlineSplit [3,\"{\\\"0\\\":[{\\\"raw_order_no\\\":\\\"R2\\\",\\\"sales_order_id\\\":12,\\\"num\\\":1.0}]}\"]\nALERT 已经取消订单，并生成新的拆分导入任务\nCLOSE TradeGxConFirmWindow 1\nCLOSE TradeGxSplitWindow", output);
    }

    [Fact]
    public void TradesAreMergedIntoTheChosenMainTradeUnlessItIsLocked()
    {
        // Two trades keyed by ids 3 and 4 with masked receiver names; trade 3 is the default main
        // trade.
        const string Trades = "\"TradeList\": {\"3\": {\"trade_no\": \"JY3\", \"receiver_name\": \"张*\"}, \"4\": {\"trade_no\": \"JY4\", \"receiver_name\": \"李*\"}}";
        var output = HostRunner.Run("{}", "open TradeMergeWindow {" + Trades + "}", "dump #merge_info [field=receiver_name]", "click #main_trade option[value=4]",
            "dump #merge_info [field=receiver_name]", "click #btn_ok", "open TradeMergeWindow {" + Trades + ", \"LockMainTrade\": true}", "dump #main_trade", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("widget[type=text][field=receiver_name][fuzzy] = 张*", output);
        Assert.Contains("widget[type=text][field=receiver_name][fuzzy] = 李*", output);
        // After trade 4 is chosen, the merge sends it as the main trade and both ids as the list.
        Assert.Contains("CALL sales.TradeEdit.merge [0,4,\"[3,4]\"]\nCLOSE TradeMergeWindow", output);
        // With LockMainTrade, the selector stays on trade 3 and is disabled.
        Assert.Contains("widget[type=select]#main_trade = 3 {disabled}", output);
    }

    [Fact]
    public void TheOrderEditorKeepsOneGoodsLineSendsDeletedOnesAsNoneAndWantsLogisticsForCashOnDelivery()
    {
        // Adds logistics id 0 ahead of the real one, and a second order row 32 for S6 at 1 × 30.
        var data = HostRunner.Json(Trade).Replace("\"setting.Logistics.salesList\": [", "\"setting.Logistics.salesList\": [{\"id\": 0, \"name\": \"无\"}, ")
            .Replace("\"spec_count\": 2, \"platform_id\": 0, \"tax_rate\": 0, \"is_suite\": 0}]", "\"spec_count\": 2, \"platform_id\": 0, \"tax_rate\": 0, \"is_suite\": 0},"
            + " {\"rec_id\": 32, \"spec_id\": 6, \"goods_id\": 3, \"spec_no\": \"S6\", \"num\": 1, \"price\": 30, \"share_price\": 30, \"share_amount\": 30, \"edit\": 1, \"spec_count\": 1, \"platform_id\": 0}]");
        // Deleting with nothing checked is refused, and so is deleting both rows; the window is
        // then closed and reopened before row 32 alone is deleted. Delivery term 2 with logistics
        // 0 is refused at save, after which logistics 5 is picked and the check button used.
        var output = HostRunner.Run(data, "open TradeModifyWindow {\"TradeId\": 9, \"TradeType\": 2}", "click #btn_spec_del",
            "check #order_list > tr[rec_id=31]", "check #order_list > tr[rec_id=32]", "click #btn_spec_del", "close", "open TradeModifyWindow {\"TradeId\": 9, \"TradeType\": 2}",
            "check #order_list > tr[rec_id=32]", "click #btn_spec_del", "dump #trade_baseinfo [field=receivable]", "set #sel_delivery_term 2", "set #sel_logi 0", "click #btn_save",
            "set #sel_logi 5", "click #btn_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请先选择单品!", output);
        Assert.Contains("ALERT 订单至少要包含一件有效货品", output);
        Assert.Contains("CONFIRM 确定删除所选单品吗？ -> yes", output);
        // Without the deleted shorts: 100 of goods and 8 of postage.
        Assert.Contains("input[type=decimal]#receivable[field=receivable] = 108", output);
        Assert.Contains("ALERT 请选择物流公司", output);
        Assert.Contains("\\\"delivery_term\\\":2,", output);
        // The deleted row is still sent, with quantity 0.0.
        Assert.Contains("{\\\"rec_id\\\":32,\\\"to_spec_id\\\":6,\\\"new_target_type\\\":1,\\\"new_target_id\\\":6,\\\"num\\\":0.0,", output);
        // Saving from the check button asks the server to check the trade as well.
        Assert.Contains("}]\",1]\nCLOSE TradeModifyWindow", output);
    }

    // A gift priced 30 at an order price of 0 takes its share (8) of a discount raised from 30 to 40 like the other rows,
    // and the remainder goes on the last row: the shares add up to the discount, not more.
    [Fact]
    public void ADiscountSharedByPriceOverAGiftAddsUpToTheDiscount()
    {
        var data = HostRunner.Json(Trade).Replace("\"discount\": 0, \"post_amount\": 8, \"receivable\": 108, \"goods_amount\": 100", "\"discount\": 30, \"post_amount\": 8, \"receivable\": 128, \"goods_amount\": 150")
            .Replace("\"spec_count\": 2, \"platform_id\": 0, \"tax_rate\": 0, \"is_suite\": 0}]", "\"spec_count\": 2, \"platform_id\": 0, \"tax_rate\": 0, \"is_suite\": 0},"
            + " {\"rec_id\": 32, \"spec_id\": 6, \"goods_id\": 3, \"spec_no\": \"S6\", \"num\": 1, \"price\": 30, \"order_price\": 0, \"share_price\": 0, \"share_amount\": 0, \"discount\": 30, \"gift_type\": 1, \"edit\": 1, \"spec_count\": 1, \"platform_id\": 0},"
            + " {\"rec_id\": 33, \"spec_id\": 7, \"goods_id\": 4, \"spec_no\": \"S7\", \"num\": 1, \"price\": 20, \"order_price\": 20, \"share_price\": 20, \"share_amount\": 20, \"discount\": 0, \"edit\": 1, \"spec_count\": 1, \"platform_id\": 0}]");
        // The trade discount is raised from 30 to 40 and shared over the rows before the gift's
        // discount and the receivable are dumped.
        var output = HostRunner.Run(data, "open TradeModifyWindow {\"TradeId\": 9, \"TradeType\": 2}", "set \"#trade_baseinfo [field=discount]\" 40",
            "click #btn_share_favourable", "dump #order_list > tr[rec_id=32] > td[field=discount]", "dump #trade_baseinfo [field=receivable]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The gift's share is 40 × 30 / (100 + 30 + 20) = 8, taken from its price of 30 and not
        // its order price of 0.
        Assert.Contains("td[field=discount][edit=1] \"8\"", output);
        // Goods of 150, less the discount of 40, plus postage of 8 make 118, shown with four
        // decimal places.
        Assert.Contains("input[type=decimal]#receivable[field=receivable] = 118.0000", output);
    }
}
