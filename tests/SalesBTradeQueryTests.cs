/*
 * Opens one sales query dialog per test through HostRunner.Run with its JSON or bare argument,
 * scripts clicks and typed values, and asserts on the transcript of alerts, confirms, server calls
 * and dumped widgets. Many assertions match a step marker followed by the line it causes, tying
 * each prompt to the click that raised it. Tests with "{}" as data check windows that need no
 * canned reply for the asserted steps. Intel is shared by the gift recompute, split revert and
 * batch operation tests.
 */
using Xunit;

// Sales trade query (sales/trade_query): batch reissue, the PDD order details with their remark flag
// filter, the SMS sent for an order, the stock-out block reason and the asynchronous batch results.
public class SalesBTradeQueryTests
{
    [Fact]
    public void BatchReissueSendsTheChosenOrdersAndRefusesCustomGoodsWithPaidAmountOrNone()
    {
        // Reissue type 2 shows the custom goods list and the paid-amount option is tried on and
        // off; type 1 with allow-repeat, a remark and trade type 1 then goes through after
        // password pw.
        var output = HostRunner.Run("{}", "open BatchReissueTradeWindow {\"TradeIds\":[1,2]}",
            "click widget[field=reissue_type] option[value=2]", "dismiss widget[field=reissue_type]", "dump #goodsspec_list",
            "click [field=retain_paid_amount]", "click #btn_reissue", "click [field=retain_paid_amount]",
            "click #btn_reissue", "set edit pw", "click #btn_ok",
            "click widget[field=reissue_type] option[value=1]", "dismiss widget[field=reissue_type]", "click [field=allow_repeat]",
            "set [field=cs_remark] 补寄", "set [field=trade_type] 1", "click #btn_reissue", "set edit pw", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#goodsspec_list (display:block)", output);
        // Keeping the paid amount is refused with custom goods before any password is asked.
        Assert.Contains("> click #btn_reissue\nALERT 自定义单品暂不支持保留原单已付金额", output);
        // With the option off, the password comes first and the empty goods list is refused after
        // it.
        Assert.Contains("CLOSE TextInputWindow 1\nALERT 尚未选择货品", output);
        // The call carries the trade ids, reissue type 1, an empty goods list, the remark and the
        // password, followed by three numbers from the typed and toggled settings.
        Assert.Contains("CLOSE TextInputWindow 1\nCALL sales.TradeManual.batchReissueTrade [\"[1,2]\",1,\"[]\",\"补寄\",\"pw\",1,1,0]\nCLOSE BatchReissueTradeWindow", output);
    }

    [Fact]
    public void BatchReissueIsNotSentWhenThePasswordPromptIsCancelled()
    {
        // The password prompt is closed without input.
        var output = HostRunner.Run("{}", "open BatchReissueTradeWindow {\"TradeIds\":[1,2]}",
            "click widget[field=reissue_type] option[value=1]", "dismiss widget[field=reissue_type]", "click #btn_reissue", "close", "windows", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The dismissed prompt closes with 2, against 1 after OK elsewhere, and the reissue window
        // stays current.
        Assert.Contains("CLOSE TextInputWindow 2\n> windows", output);
        Assert.DoesNotContain("batchReissueTrade", output);
        Assert.Contains("WINDOW BatchReissueTradeWindow current", output);
    }

    [Fact]
    public void PddDetailsWarnOfOldPaymentsImportNumbersAndKeepRemarkFlagRules()
    {
        // Built from the session clock one hour back, so it falls inside the allowed window while
        // the 2020 start falls outside.
        var recent = HostRunner.SessionNow.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss");
        // Also imports two logistics numbers with separator type 3, and toggles remark flag
        // options 1, 3 and 4, then 2.
        var output = HostRunner.Run("{}", "open PddTradeDetailWindow", "set [qp=pt_from] 2020-01-01 00:00:00", "click #btn_search",
            "set [qp=pt_from] " + recent, "click #btn_search", "click #btn_search_by_logistics", "set [field=tids_separator] 3", "set #src_tids SF1,SF2", "click #btn_save",
            "click #remark_mask option[value=1]", "click #remark_mask option[value=3]", "click #remark_mask option[value=4]", "dump #remark_mask",
            "click #remark_mask option[value=2]", "dump #remark_mask", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A payment start before the window is refused; one inside it is searched.
        Assert.Contains("ALERT 仅支持付款时间48小时内的订单检索\n> set [qp=pt_from]", output);
        // The shop is sent as the string 0 when none is chosen.
        Assert.Contains("> click #btn_search\nCALL sales.TradeQuery.pddDetailQuery [\"{\\\"shop_id\\\":\\\"0\\\",\\\"pt_from\\\":\\\"" + recent + "\\\"", output);
        // Import sends type 2 and turns the input SF1,SF2 into a two-element list.
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL sales.TradeQuery.pddDetailQuery [\"{\\\"import_no_type\\\":2,\\\"shop_id\\\":0}\",\"[\\\"SF1\\\",\\\"SF2\\\"]\"]", output);
        // Red, green and blue combine; yellow replaces them all.
        Assert.Contains("widget#remark_mask[qp=remark_mask][type=select][multiple][changed][novalue=全部] = 1,3,4", output);
        Assert.Contains("[novalue=全部] = 2\n", output);
    }

    [Fact]
    public void SmsIsSentToTheChosenMobileWithTheTemplateAndEmptyContentIsRefused()
    {
        // The reply lists two masked mobiles keyed 11 and 12 and two logistics numbers; template 3
        // has content.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeQuery.getTradeForSmsAdapter': [{'json_value': '{`receiver_name`: `张三`, `mobiles`: {`11`: `138****0001`, `12`: `139****0002`}, `logistics_no_list`: `SF1,SF2`}'}],
            'setting.strategy.SmsRule.getTemplateByType': [{'id': 3, 'name': '发货通知'}], 'setting.strategy.SmsRule.getTemplate': {'content': '已发货'}}}"),
            "open SmsSendByTradeWindow [5]", "dump #receiver_name", "set #mobiles 12", "click #btn_send", "set #sms_template 3", "click #btn_send", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeQuery.getTradeForSmsAdapter [\"[5]\"]", output);
        Assert.Contains("#receiver_name[readonly] = 张三", output);
        // Sending before a template is chosen leaves the content empty.
        Assert.Contains("> click #btn_send\nALERT 短信内容不能为空！", output);
        // The chosen mobile goes by its key 12, with template 3, empty extra text and the
        // logistics numbers.
        Assert.Contains("CALL sales.TradeQuery.sendSmsByTrade [12,3,\"\",\"SF1,SF2\"]\nALERT 短信发送成功！\nCLOSE SmsSendByTradeWindow", output);
    }

    [Fact]
    public void StockoutBlockReasonIsChosen()
    {
        // Opened with 0; saving a chosen block reason closes the window.
        var output = HostRunner.Run("{}", "open StockoutBlockReasonWindow 0", "set #block_id 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_save\nCLOSE StockoutBlockReasonWindow", output);
    }

    [Fact]
    public void AsyncResultsShowAnOperationsTextAndItsOrdersByHandleStatus()
    {
        // Record 7 has change text and record 8 none; operate1 opens the text, operate2 the
        // per-order results.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.SysAsyncOperate.query': [{'rec_id': 7, 'operate_type': '批量审核', 'change_info': '审核10单'}, {'rec_id': 8, 'operate_type': '批量驳回', 'change_info': ''}],
            'sales.SysAsyncOperate.get': [{'trade_no': 'JY1', 'handle_status': '失败', 'message': '库存不足'}]}}"),
            "open SysAsyncProcessResultWindow", "click #record_list > tr[rec_id=7] > #operate1", "dump #message", "close",
            "click #record_list > tr[rec_id=8] > #operate2", "set #handle_status 2", "close", "click #btn_refresh", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("WINDOW SysAsyncProcessChangeInfoWindow \"操作内容\"\n  plaintext#message[readonly] {readonly} \"审核10单\"", output);
        // Results open with an empty status, and choosing status 2 queries again.
        Assert.Contains("CALL sales.SysAsyncOperate.get [8,\"\"]\n> set #handle_status 2\nCALL sales.SysAsyncOperate.get [8,2]", output);
        // Once on opening and once on refresh, each with no arguments.
        Assert.Equal(2, HostRunner.Count(output, "CALL sales.SysAsyncOperate.query []"));
    }

    [Fact]
    public void OrderDetailsQueryBySuiteTypeCountOnRequestAndOpenOnlyPlatformGoods()
    {
        // Detail row 3 is on platform 0 and row 4 on platform 1; the total count reply is 42.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.CustomAttr.getTradeLabel': [{'id': 2, 'name': '加急'}], 'sales.TradeQuery.detailQuery': [{'rec_id': 3, 'trade_no': 'JY1', 'platform_id': 0}, {'rec_id': 4, 'trade_no': 'JY2', 'platform_id': 1}],
            'sales.TradeQuery.detailTotalNumQuery': [{'json_value': '42'}], 'sales.TradeQuery.queryApiGoodsByDetailId': [{'json_value': '{`shop_id`: 2, `goods_id`: `G9`, `spec_id`: `S9`}'}]}}"),
            "open TradeDetailWindow", "wait 200", "check #trade_list > tr[rec_id=4]", "click #mnu_open_api_goods_page", "check #trade_list > tr[rec_id=3]", "click #mnu_open_api_goods_page",
            "click [qp=trade_label] option[value=-1]", "click #btn_search",
            "set [qp=trade_label] 2", "check [qp=by_suite_type_statistics]", "click #btn_search", "click #detail_total_click", "dump #detail_total_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first query runs on open, with empty pay times sent as zero dates and suite
        // statistics off.
        Assert.Contains("CALL sales.TradeQuery.detailQuery [\"{\\\"shop_id\\\":\\\"0\\\",\\\"pt_from\\\":\\\"0000-00-00 00:00:00\\\",\\\"pt_to\\\":\\\"0000-00-00 00:00:00\\\",\\\"by_suite_type_statistics\\\":\\\"0\\\"}\"]", output);
        // Row 3, on platform 0, is refused, after row 4 was looked up.
        Assert.Contains("> click #mnu_open_api_goods_page\nALERT 请选择线上平台货品", output);
        // Row 4's goods lookup gives shop 2, whose brief is read next.
        Assert.Contains("CALL sales.TradeQuery.queryApiGoodsByDetailId [4]\nCALL setting.Shop.getBrief [2]", output);
        // 无标签 alone is sent as its flag, and a label chosen from the server's as itself.
        Assert.Contains("\\\"by_suite_type_statistics\\\":\\\"0\\\",\\\"contain_no_trade_label\\\":true}\"]", output);
        // With suite statistics checked the search goes to the suite-type query, sending label 2.
        Assert.Contains("CALL sales.TradeQuery.detailQueryBySuiteType [\"{\\\"shop_id\\\":\\\"0\\\",\\\"pt_from\\\":\\\"0000-00-00 00:00:00\\\",\\\"pt_to\\\":\\\"0000-00-00 00:00:00\\\",\\\"trade_label\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("CALL sales.TradeQuery.detailTotalNumQuery", output);
        // The total is fetched only after #detail_total_click.
        Assert.Contains("span#detail_total_num \"42\"", output);
    }

    /// <summary>
    /// One shop, label 3, flag 6, gift rule set 8, two split lines (2 of A1, 1 of B1) and reason 4.
    /// </summary>
    const string Intel = @"{'calls': {'setting.CustomAttr.getTradeLabel': [{'id': 3, 'name': '预售'}], 'setting.Shop.list': [{'id': 1, 'name': '店A'}], 'setting.CommonFlag.queryByClass [`1`]': [{'id': 6, 'name': '加急'}], 'setting.strategy.GiftRule.getRuleSetList': [{'id': 8, 'name': '集8'}],
        'sales.TradeQuery.queryOrdersSplitAdapter': [{'rec_id': 61, 'spec_no': 'A1', 'num': 2}, {'rec_id': 62, 'spec_no': 'B1', 'num': 1}], 'setting.OperationReason.queryByClass': [{'id': 4, 'name': '缺货'}]}}";

    [Fact]
    public void GiftRecomputeNeedsShopLabelFlagAndARecentPayTime()
    {
        // Each search adds one of shop, label and flag; then pay-time starts of 2020, empty and
        // today are tried before the two recompute actions.
        var output = HostRunner.Run(HostRunner.Json(Intel), "open TradeIntelProcessWindow", "click #btn_search", "set [qp=shop_id] 1",
            "click #btn_search", "set [qp=trade_label] 3", "click #btn_search", "set [qp=flag_id] 6",
            "set [qp=pt_from] 2020-01-01 00:00:00", "click #sales_check_btn_recompute_gift", "set [qp=pt_from] ", "click #btn_search",
            "set [qp=pt_from] " + System.DateTime.Today.ToString("yyyy-MM-dd") + " 00:00:00", "click #btn_search",
            "click #sales_check_btn_recompute_gift", "click #btn_ok", "click #sales_check_btn_recompute_gift_topn", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_search\nALERT 请选择店铺", output);
        Assert.Contains("> click #btn_search\nALERT 请选择订单标签", output);
        Assert.Contains("> click #btn_search\nALERT 请选择订单标记", output);
        // The 2020 start is refused by the recompute as older than seven days.
        Assert.Contains("ALERT 仅能查询近七天的异常记录，开始时间不能早于", output);
        Assert.Contains("> click #btn_search\nALERT 请选择支付时间", output);
        // The query uses status 30 with shop, label and flag as strings.
        Assert.Contains("CALL sales.TradeQuery.query [\"30\",\"{\\\"shop_id\\\":\\\"1\\\",\\\"trade_label\\\":\\\"3\\\",\\\"flag_id\\\":\\\"6\\\"", output);
        // Confirming the prompt starts the gift removal with the same status and filters.
        Assert.Contains("CLOSE TextInputWindow 1\nCALL sales.TradeEdit.asyncRemoveGift [1,0,1,0,\"30\",\"{\\\"shop_id\\\":\\\"1\\\",\\\"trade_label\\\":\\\"3\\\",\\\"flag_id\\\":\\\"6\\\"", output);
        // The top-n recompute reads gift_topn_rule_set first and sends different leading numbers.
        Assert.Contains("CALL setting.SysSetting.get [\"gift_topn_rule_set\"]\nCALL sales.TradeEdit.asyncRemoveGift [3,16,3,0,\"30\"", output);
    }

    [Fact]
    public void SplitRevertRefusesNoneAndTooManyAndSendsTheNumbers()
    {
        var output = HostRunner.Run(HostRunner.Json(Intel), "open TradeSplitRevertWindow 9", "click #btn_save",
            "set \"#goods_list > tr[rec_id=61] [field=split_num]\" 3", "click #btn_save",
            "set \"#goods_list > tr[rec_id=61] [field=split_num]\" 1", "set \"#goods_list > tr[rec_id=62] [field=split_num]\" 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeQuery.queryOrdersSplitAdapter [9]\n> click #btn_save\nALERT 请填写拆分数量", output);
        Assert.Contains("ALERT 拆分超量", output);
        // Each line is sent as its rec_id and the number typed.
        Assert.Contains("CALL sales.TradeEdit.splitRevertPart [9,\"[{\\\"rec_id\\\":61,\\\"num\\\":1},{\\\"rec_id\\\":62,\\\"num\\\":1}]\"]", output);
    }

    [Fact]
    public void BatchRevertOfStockOutsNeedsAReasonAndReleasesStockOnlyToPreOrders()
    {
        // The trade count 3, the two ids and the shop filter are passed in the open argument.
        var output = HostRunner.Run(HostRunner.Json(Intel),
            "open TradeBatchOperateMainWindow {\"TradeCount\":3,\"Type\":\"btn_batch_revert_stockout\",\"QueryParams\":{\"shop_id\":1},\"idList\":[\"7\",\"8\"]}",
            "click #btn_operate", "set #sel_item 4", "set #revert_to_type 30", "dump #release_stock", "click #release_stock", "click #btn_operate", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The confirm comes before the reason check.
        Assert.Contains("CONFIRM 确定要批量操作当前订单？ -> yes\nALERT 请选择原因", output);
        // The release box shows once revert type 30 is chosen, still unchecked.
        Assert.Contains("#release_stock[style=display:none] = false (display:block)", output);
        // Sent as type 19 with reason 4, revert type 30 and release true, followed by the filter,
        // the count 3 and the ids.
        Assert.Contains("CALL sales.TradeEdit.batchOperateTrade [\"{\\\"reason_id\\\":4,\\\"revert_to_type\\\":30,\\\"is_release_reserve\\\":true,\\\"type\\\":19}\",\"{\\\"shop_id\\\":1}\",3,1,null,\"[\\\"7\\\",\\\"8\\\"]\"]\nALERT 开始批量操作订单", output);
    }

    [Fact]
    public void OrderPickerRefusesNoneAndSeveralAndShowsAnOrdersInfoByTab()
    {
        // Two orders of shop 1 and warehouse 2; order 5's details have a masked nick.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},
            'sales.TradeQuery.query': [{'rec_id': 5, 'trade_no': 'JY5', 'shop_id': 1, 'warehouse_id': 2}, {'rec_id': 6, 'trade_no': 'JY6', 'shop_id': 1, 'warehouse_id': 2}],
            'sales.TradeQuery.get': {'trade_id': 5, 'trade_no': 'JY5', 'buyer_nick': 'a**', 'receiver_name': '张', 'receiver_mobile': '138', 'receiver_address': 'x', 'receiver_telno': '', 'warehouse_id': 2}}}"),
            "open TradeSelectWindow {\"Status\":30}", "click #btn_ok", "check #trade_list > tr[rec_id=5]",
            "click #trade_info", "dump [field=buyer_nick]", "click #bottom_tabs .strip > [panel=trade_log]", "close", "click #btn_ok",
            "open TradeSelectWindow {\"Status\":30}", "check #trade_list > tr[rec_id=5]", "check #trade_list > tr[rec_id=6]", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The picker queries with status 30 from its open argument, shop and warehouse 0 and
        // invoice -1.
        Assert.Contains("CALL sales.TradeQuery.query [\"30\",\"{\\\"shop_id\\\":\\\"0\\\",\\\"warehouse_id\\\":\\\"0\\\",\\\"trade_status\\\":\\\"30\\\",\\\"invoice_id\\\":\\\"-1\\\"}\"]", output);
        Assert.Contains("> click #btn_ok\nALERT 请选择订单", output);
        // Two checked rows are refused.
        Assert.Contains("ALERT 不支持多选单据！", output);
        // Opening the info loads the trade and its goods; the log tab loads the log.
        Assert.Contains("CALL sales.TradeQuery.get [5]\nCALL sales.TradeQuery.getTradeOrders [5]", output);
        Assert.Contains("#buyer_nick[field=buyer_nick][readonly][fuzzy=true] = a**", output);
        Assert.Contains("CALL sales.TradeQuery.getLog [5]", output);
        // Accepting one order reads oa_task_sales_trade_amount before the picker closes.
        Assert.Contains("CALL setting.SysSetting.get [\"oa_task_sales_trade_amount\"]\nCLOSE TradeSelectWindow", output);
    }

    [Fact]
    public void SupplierShippingLogShowsTheStepsAndUrgesWithACountdownWarning()
    {
        // The status list holds 40, and the window opens with its own countdown text.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'fenxiao.sales.SalesTrade.queryGxTradeLog': [{'json_value': '{`trade_no`: `JY7`, `consign_time_countdown`: 30000, `trade_status`: [40],
            `log_list`: [{`content`: `下单`, `created`: `2026-12-01 10:00:00`}, {`content`: `催发货`, `created`: `2026-12-02 10:00:00`}]}'}]}}"),
            "open GxTradeLogWindow {\"TradeId\":5,\"ConsignTimeCountdown\":\"8小时20分\"}", "dump .status", "click #rush", "dump #rush", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Step 40 is reached (green), 60 is next (blue) and 80 not yet (gray).
        Assert.Contains("div[step=40] \"已下单\"\n      span.color (background-color:green)\n    div[step=60] \"已审核\"\n      span.color (background-color:blue)\n    div[step=80] \"已发货\"\n      span.color (background-color:gray)", output);
        // The confirm quotes the countdown text from the open argument, not the reply's number.
        Assert.Contains("CONFIRM 当前发货倒计时还有“8小时20分”，确定对供销商催发货吗？ -> yes\nCALL fenxiao.sales.SalesTrade.urgeGxTrade [5]\nALERT 已发送催发货通知给您的供销商", output);
        // After urging, the button is disabled with its new caption.
        Assert.Contains("button#rush {focus,checked,disabled} \"已催供应商发货\"", output);
    }

    [Fact]
    public void SupplierChargeAdjustmentSendsTheNewAmountAgainstTheOld()
    {
        // Old total 100 with postage 10 and no adjustment yet.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.GxChargeAdjust.fxGetTradeByRawNo': {'trade_no': 'JY7', 'fenxiao_nick_name': '分销A', 'trade_all_amount': '100', 'trade_post_amount': '10', 'trade_adjust_amount': '0', 'trade_status': 55}}}"),
            "open GxPriceAdjustWindow 5", "click #btn_adjust_trade", "click #btn_save", "set #trade_actual_amount 120.123456", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_save\nALERT 请填写订单实际金额", output);
        // 120.123456 is rounded to four places, 120.1235; the single adjustment is 120.1235 - 100
        // = 20.1235, and postage stays 10 with no change.
        Assert.Contains("CALL sales.GxChargeAdjust.gxAdjustCharge [\"{\\\"remark\\\":\\\"\\\",\\\"adjust_type\\\":2,\\\"trade_id\\\":5,\\\"trade_actual_adjust_amount\\\":120.1235,\\\"single_trade_adjust_amount\\\":20.1235,"
            + "\\\"old_trade_all_amount\\\":100.0,\\\"trade_actual_amount\\\":120.1235,\\\"post_actual_amount\\\":10.0,\\\"single_post_adjust_amount\\\":0.0,\\\"old_trade_post_amount\\\":10.0}\"]", output);
    }

    [Fact]
    public void LogisticsTrackShowsKnownTracesElseThePageOrTheListByNumber()
    {
        // The clue for SF1 with logistics 3 has its own key returning trace 9; any other number
        // gets an empty clue and type 2.
        var data = "{\"calls\": {\"statistic.GoodsSendStatistic.getLogisticsNoInClue [\\\"SF1\\\",3]\": [{\"json_value\": \"\\\"{\\\\\\\"ln\\\\\\\": \\\\\\\"SF1\\\\\\\", \\\\\\\"trace_id\\\\\\\": 9}\\\"\"}],"
            + " \"statistic.GoodsSendStatistic.getLogisticsNoInClue\": [{\"json_value\": \"\\\"{}\\\"\"}], \"setting.Logistics.getLogisticsTypeById\": [{\"json_value\": \"2\"}]}}";
        var output = HostRunner.Run(data, "open LogisticsTrackfastWindow {\"logisticsNo\":\"SF1\",\"logisticsId\":3}", "close",
            "open LogisticsTrackfastWindow {\"logisticsNo\":\"SF2\",\"logisticsId\":3,\"phone\":\"138\"}", "close",
            "open LogisticsTrackfastWindow {\"type\":1,\"logisticsNo\":\"SF2\",\"logisticsId\":3}", "quit");
        Assert.DoesNotContain("ERROR", output);
        // SF1's known trace 9 is read directly.
        Assert.Contains("CALL statistic.GoodsSendStatistic.getLogisticsDetail [9]", output);
        // SF2 has no trace, so the tracking page opens with type 2, the number and the phone.
        Assert.Contains("CALL setting.Logistics.getLogisticsTypeById [3,\"SF2\"]\nHOST WebBrowser.Navigate https://api.logistics-help.example/client_help/v2-new/express/express_one_hundred.php?logistics_type=2&logistics_no=SF2&sid=sid&phone=138", output);
        // With type 1 the list is read by number and logistics id instead.
        Assert.Contains("CALL statistic.GoodsSendStatistic.getLogisticsDetailByLogisticsNo [\"SF2\",3]", output);
    }

    [Fact]
    public void IntelProcessResultsOfTheCallersTypesOpenTheirDetails()
    {
        // The window is opened for types 1 and 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.SalesTradeIntelProcess.query': [{'rec_id': 7, 'operate_type': '重算赠品', 'change_info': '重算3单'}]}}"),
            "open TradeIntelProcessResultWindow {\"TypeList\":\"1,2\"}", "click #record_list > tr[rec_id=7] > #operate1", "dump #message", "close",
            "click #record_list > tr[rec_id=7] > #operate2", "set #handle_status 1", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The types are sent together as one string.
        Assert.Contains("CALL sales.SalesTradeIntelProcess.query [\"{\\\"operate_type\\\":\\\"1,2\\\"}\"]", output);
        Assert.Contains("plaintext#message[readonly] {readonly} \"重算3单\"", output);
        // Details open with an empty status, then filter by status 1.
        Assert.Contains("CALL sales.SalesTradeIntelProcess.get [7,\"\"]\n> set #handle_status 1\nCALL sales.SalesTradeIntelProcess.get [7,1]", output);
    }
}
