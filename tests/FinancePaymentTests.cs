/*
 * Drives the finance screens through HostRunner.Run, which takes a JSON table of canned results
 * keyed by backend call name plus a script of UI commands, and returns a transcript. The tests
 * then assert on lines in that transcript: CALL with its JSON arguments, ALERT, CONFIRM with the
 * reply given, OPEN and CLOSE of windows, and dumped elements. Script steps run in order, so each
 * assertion depends on the state the earlier steps left behind. An "answer no" step fixes the
 * reply to the next confirm only; the transcripts show later confirms answered yes. Two shared
 * data constants feed several payment and current-account tests, and one test edits a row with
 * string Replace.
 */
using Xunit;

// Finance payments and current accounts: Alipay accounts, checks and match rules, perspective
// queries, current accounts, post-fee and trade settlement lists, income/cost types and the
// order check screens that stand beside them.
public class FinancePaymentTests
{
    /// <summary>
    /// Linking shops to an account first needs a checked account row. The save sends the shop it
    /// already had plus the one clicked, then closes the editor and reloads the list.
    /// </summary>
    [Fact]
    public void AlipayAccountIsLinkedToShopsOnlyOnceOneIsChecked()
    {
        // The first click on #btn_relation comes before any row is checked, which produces the
        // alert asserted below; the second click comes after rec_id 5 is checked.
        var output = HostRunner.Run(@"{""calls"": {""setting.EmployeeRights.hasRight"": {""json_value"": ""true""},
            ""finance.AlipayAccountCheck.queryAccountAuth"": [{""rec_id"": 5, ""account"": ""pay@a.cn""}],
            ""finance.AlipayAccountCheck.getAccountAuth"": {""rec_id"": 5, ""account"": ""pay@a.cn"", ""shop_ids"": ""2""},
            ""setting.Shop.mine"": [{""shop_id"": 2, ""shop_name"": ""A店""}, {""shop_id"": 3, ""shop_name"": ""B店""}]}}",
            "open AlipayAccountAuthWindow", "click #btn_relation",
            "check #account_auth_list > tr[rec_id=5]", "click #btn_relation", "click widget[field=shop_ids] option[value=3]", "click #btn_save",
            "click #btn_auth", "quit");
        // Every test first checks that the transcript has no ERROR line, so a script step that
        // failed silently cannot let the later Contains checks pass.
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要关联店铺的支付宝账号", output);
        // Shop 2 comes from getAccountAuth and shop 3 from the clicked option, so the update
        // carries [2,3]. The whole chain must appear in exactly this order, ending with a reload
        // of the account list.
        Assert.Contains("CALL finance.AlipayAccountCheck.updateAccountAuth [\"{\\\"shop_ids\\\":[2,3],\\\"rec_id\\\":5}\"]\nALERT 保存成功\nCLOSE AlipayAccountAuthEditWindow 1\nCALL finance.AlipayAccountCheck.queryAccountAuth []", output);
        // Only the start of the shelled address is matched, because the state value that follows
        // "sid-" is not fixed by the script.
        Assert.Contains("SHELL http://erp.shopsuite.example/alipay_forward.php?state=sid-", output);
    }

    /// <summary>
    /// Checks the default month window and that actions on bills are refused until a bill is
    /// checked. It also covers the details load on a row click, the success update with its remark,
    /// and the export carrying the search conditions.
    /// </summary>
    [Fact]
    public void AlipayCheckSearchesTheMonthSetsCheckedBillsSuccessfulAndExportsTheirDetails()
    {
        // #btn_set_success and #mnu_file are clicked before any check to reach their alerts; the
        // row is checked only afterwards.
        var output = HostRunner.Run(@"{""calls"": {
            ""finance.AlipayAccountCheck.query"": [{""rec_id"": 7, ""order_no"": ""DZ7"", ""tid"": ""T7"", ""platform_id"": 1, ""note_count"": 2}],
            ""finance.AlipayAccountCheck.setCheckSuccess"": [{""order_id"": 7, ""order_no"": ""DZ7"", ""error"": ""金额不符""}]}}",
            "open AlipayAccountCheckWindow", "click #btn_search", "click #btn_set_success", "click #mnu_file",
            "check #account_check_list > tr[rec_id=7]", "click #account_check_list > tr[rec_id=7]", "dump #note_count",
            "click #btn_set_success", "set .text>edit 核对无误", "click #btn_ok", "close",
            "click #btn_export", "set [qp=create_begin] 0000-00-00 00:00:00", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The default search starts at midnight on the first of the current month, so the expected
        // argument is built from today's year and month.
        var month = System.DateTime.Now.ToString("yyyy-MM");
        Assert.Contains("CALL finance.AlipayAccountCheck.query [\"{\\\"platform_id\\\":\\\"1\\\",\\\"consign_from\\\":\\\"" + month + "-01 00:00:00\\\"", output);
        Assert.Contains("ALERT 请选择对账单", output);
        Assert.Contains("ALERT 请选择需要归档的平台对账单！", output);
        // Filing is tried only while nothing is checked, so the file call must never be sent.
        Assert.DoesNotContain("batchAlipayAccountCheckFile", output);
        // Clicking the row loads its orders by platform_id and tid, here 1 and "T7" from the
        // canned query row.
        Assert.Contains("CALL finance.AlipayAccountCheck.getTradeOrdersByTid [1,\"T7\"]", output);
        Assert.Contains("span#note_count \"2\"", output);
        // The checked ids go as a JSON array string next to the typed remark. The canned error row
        // then opens the error list window.
        Assert.Contains("CALL finance.AlipayAccountCheck.setCheckSuccess [\"[7]\",\"核对无误\"]\nOPEN ErrorListWindow", output);
        // After the update only the affected bills are queried again, by the same id list, rather
        // than the whole list.
        Assert.Contains("CALL finance.AlipayAccountCheck.batchQuery [\"[7]\"]", output);
        // The export dialog takes the check's conditions and leaves out an emptied creation date.
        Assert.Contains("CALL finance.RawPayment.queryExport [\"{\\\"platform_id\\\":\\\"1\\\",\\\"consign_from\\\":\\\"" + month + "-01 00:00:00\\\"", output);
        Assert.DoesNotContain("\\\"create_begin", output);
    }

    /// <summary>
    /// The history screen drops a date set to the zero value and refuses to unfile until a bill is
    /// checked. It loads orders and notes for the clicked row and opens its own export dialog.
    /// </summary>
    [Fact]
    public void HistoryCheckDropsEmptiedDatesAndUnfilesOnlyCheckedBills()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.HisAlipayAccountCheck.query"": [{""rec_id"": 8, ""tid"": ""T8"", ""platform_id"": 2}]}}",
            "open HisAlipayAccountCheckWindow", "set [qp=consign_from] 0000-00-00 00:00:00", "click #btn_search", "click #mnu_unfile",
            "check #account_check_list > tr[rec_id=8]", "click #account_check_list > tr[rec_id=8]", "click #bottom_tabs .strip > [panel=note_list]",
            "click #mnu_unfile", "click #btn_export", "dump [qp=shop_id]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // platform_id still defaults to "1" and consign_to is sent, while consign_from is dropped
        // after being set to the all-zero date.
        Assert.Contains("CALL finance.HisAlipayAccountCheck.query [\"{\\\"platform_id\\\":\\\"1\\\",\\\"consign_to\\\":", output);
        Assert.DoesNotContain("\\\"consign_from", output);
        Assert.Contains("ALERT 请选择需要反归档的平台对账单！", output);
        Assert.Contains("CALL finance.HisAlipayAccountCheck.batchAlipayAccountCheckUnFile [\"[8]\"]", output);
        // This row has platform_id 2, so the order lookup uses 2 and "T8".
        Assert.Contains("CALL finance.HisAlipayAccountCheck.getTradeOrdersByTid [2,\"T8\"]", output);
        // Opening the note tab queries history notes for the clicked row's rec_id 8.
        Assert.Contains("CALL setting.CommonNote.queryHisByOrder [100,8]", output);
        // The export here opens a modal window instead of sending a query.
        Assert.Contains("OPEN ExportHisPaymentDeatilWindow modal", output);
    }

    /// <summary>
    /// Walks the rule editor through its checks in order: rule number, main item, a confirm when
    /// the main type is all, and then at least one of key item, key sub item or keyword. It also
    /// covers the rule list buttons with and without a selection.
    /// </summary>
    [Fact]
    public void MatchRuleNeedsNumberItemsAndAKeyWhenTheMainTypeIsAll()
    {
        // getRuleAdapter returns the stored rule 4 that the later edit step loads; getItemsAdapter
        // feeds the item pickers.
        var output = HostRunner.Run(@"{""calls"": {""finance.AlipayMatchRule.getItemsAdapter"": [{""id"": 1, ""name"": ""收入""}, {""id"": 11, ""name"": ""货款""}],
            ""finance.AlipayMatchRule.queryRule"": [{""rec_id"": 4, ""rule_no"": ""R4""}],
            ""finance.AlipayMatchRule.getRuleAdapter"": {""rule_id"": 4, ""rule_no"": ""R4"", ""item_id"": 1, ""payment_item_id"": 11, ""key_item_id"": -1, ""key_sub_item_id"": -1, ""keyword"": ""退款""}}}",
            "open MatchRuleEditWindow 0", "click #btn_save", "set [field=rule_no] R9", "click #btn_save",
            "set #item_name 1", "set #sub_item_name 1", "click #btn_save", "answer no", "click #btn_save", "set [field=keyword] 货款", "click #btn_save",
            "open AlipayMatchRuleWindow", "click #btn_chg_rule", "click #btn_del_rule", "click #btn_del_item", "click #payment_item option", "click #btn_chg_item", "click #btn_del_item",
            "check #rule_list > tr[rec_id=4]", "click #btn_chg_rule", "dump #rule_info", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The second save fails on the next check in the chain only after a rule number is set, so
        // the alert order reflects the editor's check order.
        Assert.Contains("ALERT 规则编号不能为空\n> set [field=rule_no] R9\n> click #btn_save\nALERT 请选择主项目", output);
        // With the main type set to 1, the save asks for confirmation; answered yes, it then stops
        // because key item, key sub item and keyword are all empty.
        Assert.Contains("CONFIRM 主财务类型确定选择全部吗? -> yes\nALERT 主财务类型、子财务类型、备注关键字至少要填一项", output);
        // The queued no stops the save at the confirm, so the next transcript line is the
        // following set step.
        Assert.Contains("CONFIRM 主财务类型确定选择全部吗? -> no\n> set", output);
        // New rules send rule_id 0; both key ids stay -1 and the keyword appears JSON-escaped.
        Assert.Contains("CALL finance.AlipayMatchRule.saveRule [\"{\\\"rule_no\\\":\\\"R9\\\",\\\"item_id\\\":1,\\\"payment_item_id\\\":1,\\\"key_item_id\\\":-1,\\\"key_sub_item_id\\\":-1,\\\"keyword\\\":\\\"\\\\u8d27\\\\u6b3e\\\",\\\"rule_id\\\":0}\"]", output);
        Assert.Contains("ALERT 请选择需修改的规则", output);
        Assert.Contains("ALERT 请选择需删除的规则", output);
        Assert.Contains("ALERT 请选择要删除的项目！", output);
        // Deleting the all item still asks first, but the yes only leads to a refusal alert.
        Assert.Contains("CONFIRM 确定删除项目 全部 吗？ -> yes\nALERT '全部' 项目不允许删除", output);
        Assert.DoesNotContain("CALL finance.AlipayMatchRule.deleteItem", output);
        // An existing rule keeps its number and items; only the key and keyword stay open.
        Assert.Contains("input[type=text][field=rule_no] = R4 {disabled}", output);
        // The edit saves rule_id 4 with the stored items and keyword, and closes the editor with
        // result 1.
        Assert.Contains("CALL finance.AlipayMatchRule.saveRule [\"{\\\"rule_no\\\":\\\"R4\\\",\\\"item_id\\\":1,\\\"payment_item_id\\\":11,\\\"key_item_id\\\":-1,\\\"key_sub_item_id\\\":-1,\\\"keyword\\\":\\\"\\\\u9000\\\\u6b3e\\\",\\\"rule_id\\\":4}\"]\nCLOSE MatchRuleEditWindow 1", output);
    }

    /// <summary>
    /// Checks that a zeroed date is left out of the detail query, and that both refresh kinds need
    /// a time range. It also checks that a null total is shown as 0.
    /// </summary>
    [Fact]
    public void PerspectiveQueriesLeaveOutEmptiedDatesAndRefreshOnlyARange()
    {
        // The total's out_amount is null in the canned JSON, which the dumped total shows as 0.
        var output = HostRunner.Run(@"{""calls"": {""finance.AlipayPerspectiveQuery.queryDetail"": [{""rec_id"": 31, ""bill_no"": ""B31""}],
            ""finance.AlipayPerspectiveQuery.queryDetailTotal"": {""json_value"": ""{\""in_amount\"":12.5,\""out_amount\"":null,\""total_amount\"":12.5}""}}}",
            "open AlipayPerspectiveDetailQueryWindow", "set [qp=start_date] 0000-00-00", "click #btn_search", "click #btn_refresh_all",
            "set [qp=start_date] 2026-12-01", "answer no", "click #btn_refresh_fail", "click #btn_refresh_fail", "click #total_click", "dump #total_info",
            "open AlipayPerspectiveTotalQueryWindow", "set [qp=end_date] 0000-00-00", "click #btn_refresh_summary", "set [qp=end_date] 2026-12-02", "click #btn_refresh_summary", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With start_date zeroed it is not sent at all, and only the two match filters defaulting
        // to "0" remain.
        Assert.Contains("CALL finance.AlipayPerspectiveQuery.queryDetail [\"{\\\"match_parent_id\\\":\\\"0\\\",\\\"match_item_id\\\":\\\"0\\\"}\"]", output);
        // The range alert appears twice across the refresh clicks made without a usable range.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请在搜索条件中选择需刷新的时间范围!"));
        // The queued no declines one refresh-fail click and the next one goes through, so
        // refreshMatch runs exactly once, starting from the date that was set.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.AlipayPerspectiveQuery.refreshMatch [\"2026-12-01\","));
        Assert.Contains("span#total_in_amount \"12.5\"\n    span#total_out_amount \"0\"", output);
        // The summary refresh runs only once end_date holds a real date.
        Assert.Contains("CALL finance.AlipayPerspectiveQuery.refreshPerspectiveSummary [", output);
    }

    /// <summary>
    /// The settle-time filter is shown only for object type 2. Checking an account row and clicking
    /// it loads its bills with the row's settle range, and the payable tab with order-by-settle
    /// checked changes the query arguments.
    /// </summary>
    [Fact]
    public void CurrentAccountsShowSettleTimeForProvidersAndBindTheCheckedObjectsBills()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.get"": {""value"": ""1""},
            ""finance.CurrentAccount.queryAccount"": [{""rec_id"": 6, ""object_name"": ""甲"", ""settle_time_from"": ""2026-11-01"", ""settle_time_to"": ""2026-11-30""}]}}",
            "open CurrentAccountWindow", "dump #settle_time", "set [qp=object_type] 2", "dump #settle_time",
            "check #current_account_list > tr[rec_id=6]", "click #current_account_list > tr[rec_id=6]",
            "check #order_by_settle", "click #bottom_tabs .strip > [panel=payable]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first dump is taken before object_type is changed, so the filter is hidden for the
        // default type.
        Assert.Contains("div#settle_time (display:none)", output);
        Assert.Contains("div#settle_time (display:block)", output);
        Assert.Contains("CALL finance.CurrentAccount.queryAccount [\"{\\\"object_type\\\":\\\"2\\\",", output);
        // The row's own settle_time_from and settle_time_to are passed as a JSON filter along with
        // rec_id 6 and two zero arguments.
        Assert.Contains("CALL finance.CurrentAccount.queryOrderByObjectAndType [6,0,0,\"{\\\"settle_time_from\\\":\\\"2026-11-01\\\",\\\"settle_time_to\\\":\\\"2026-11-30\\\"}\"]", output);
        // After order_by_settle is checked and the payable tab is opened, the same account is
        // queried with 2 and 1 in place of the two zeros.
        Assert.Contains("CALL finance.CurrentAccount.queryOrderByObjectAndType [6,2,1,", output);
    }

    /// <summary>
    /// The post-fee list defaults to a 44-day window, and its tabs load details for the clicked
    /// row. Auto-settle on the trade list runs only after a confirm.
    /// </summary>
    [Fact]
    public void PostFeeAndTradeSettleListsBindTheirTabsAndSettleOnlyWhenConfirmed()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.TradePostFee.query"": [{""rec_id"": 3, ""tid"": ""T3"", ""platform_id"": 1}],
            ""finance.settle.Trade.query"": [{""rec_id"": 9, ""settle_no"": ""JS9""}]}}",
            "open TradePostFeeMgrWindow", "check #trade_post_fee_list > tr[rec_id=3]", "click #trade_post_fee_list > tr[rec_id=3]",
            "click #bottom_tabs .strip > [panel=trade_post_fee_details_bad]",
            "open SalesTradeSettleMgrWindow", "answer no", "click #btn_auto_settle", "click #btn_auto_settle",
            "check #settle_order_list > tr[rec_id=9]", "click #settle_order_list > tr[rec_id=9]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The default creation start is today minus 44 days at midnight; for example on the 45th
        // day of a year it would be the 1st of January.
        var from = System.DateTime.Now.Date.AddDays(-44).ToString("yyyy-MM-dd");
        Assert.Contains("CALL finance.TradePostFee.query [\"{\\\"created_from\\\":\\\"" + from + " 00:00:00\\\"", output);
        Assert.Contains("CALL finance.TradePostFee.postFeeDetails [1,\"T3\"]", output);
        // The bad-details tab repeats the details call with a third argument of 1.
        Assert.Contains("CALL finance.TradePostFee.postFeeDetails [1,\"T3\",1]", output);
        // The queued no declines the first auto-settle, so the call appears once from the second
        // click.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.settle.Trade.autoSettle []"));
        Assert.Contains("CALL finance.settle.Trade.getDetail [9]", output);
    }

    /// <summary>
    /// Covers both uses of the type window: as an editor that needs a selection to change and a
    /// name to save, and, opened with IsCost 1, as a picker that closes on #btn_chg.
    /// </summary>
    [Fact]
    public void IncomeCostTypeNeedsANameAndAPickerReturnsTheCheckedType()
    {
        // getIncomingCostType returns is_cost "1", which the editor opened by double-click shows
        // as a locked value.
        var output = HostRunner.Run(@"{""calls"": {""finance.Payment.allIncomingCostType"": [{""rec_id"": 2, ""name"": ""运费""}],
            ""finance.Payment.getIncomingCostType"": {""rec_id"": 2, ""name"": ""运费"", ""is_cost"": ""1""}}}",
            "open FaIncomingCostTypeWindow", "click #btn_chg", "click #btn_new", "click #btn_save", "set [field=name] 仓储费", "click #btn_save",
            "check #fa_incomingcost_list > tr[rec_id=2]", "dblclick #fa_incomingcost_list > tr[rec_id=2]", "dump [field=is_cost]", "close", "close",
            "open FaIncomingCostTypeWindow {\"IsCost\":1}", "dump #btn_new", "check #fa_incomingcost_list > tr[rec_id=2]", "click #btn_chg", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要修改的类型", output);
        // Saving with the name empty marks the required field invalid and sends nothing; the count
        // check below relies on this.
        Assert.Contains("INVALID input[type=text][field=name][required]", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.Payment.updateIncomingCostType"));
        // A new type saves under id 0 with is_cost 0 and an empty remark; the name appears
        // JSON-escaped.
        Assert.Contains("CALL finance.Payment.updateIncomingCostType [0,\"{\\\"name\\\":\\\"\\\\u4ed3\\\\u50a8\\\\u8d39\\\",\\\"is_cost\\\":0,\\\"remark\\\":\\\"\\\"}\"]\nCLOSE FaIncomingCostTypeEditWindow 1", output);
        Assert.Contains("select[field=is_cost] = 1 {disabled}", output);
        Assert.Contains("WINDOW FaIncomingCostTypeWindow \"费用类型\"", output);
        // In picker mode the list query passes the IsCost value 1.
        Assert.Contains("CALL finance.Payment.allIncomingCostType [1]", output);
        // In picker mode #btn_chg closes the window right away instead of opening the editor.
        Assert.Contains("> click #btn_chg\nCLOSE FaIncomingCostTypeWindow", output);
    }

    /// <summary>
    /// Scans pair an order number with a waybill number in either order. Each result is shown in
    /// the error span, red for problems and blue for a match.
    /// </summary>
    [Fact]
    public void OrderCheckMatchesAnOrderWithItsWaybillAndSaysWhatWentWrong()
    {
        // getTrade returns one trade whose trade_no JY1 and logistics_no SF1 the later scans match
        // against, with stockout_id 55 used for the decrypt check.
        var output = HostRunner.Run(@"{""calls"": {""wms.stockout.Sales.getTrade"": {""json_value"": ""{\""trade_no\"":\""JY1\"",\""logistics_no\"":\""SF1\"",\""logistics_name\"":\""顺丰\"",\""receiver_name\"":\""李四\"",\""receiver_area\"":\""北京\"",\""receiver_address\"":\""某路2号\"",\""stockout_id\"":55}""},
            ""sales.Decrypt.getDecryptReportInfo"": {""json_value"": ""2""}}}",
            "open StockSalesOrderConsistencyCheckWindow", "click #btn_confirm", "dump #txt_error",
            "set #edt_trade_no JY1", "click #btn_confirm", "dump #edt_sendto", "click #edt_sendto", "close", "set #edt_trade_no SF1", "click #btn_confirm", "dump #txt_error",
            "set #edt_trade_no JY1", "click #btn_confirm", "set #edt_trade_no JY1", "click #btn_confirm", "dump #txt_error",
            "set #edt_trade_no SF1", "click #btn_confirm", "set #edt_trade_no SF2", "click #btn_confirm", "dump #txt_error", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Confirming with nothing scanned asks for a scan in red.
        Assert.Contains("span#txt_error (color:red) \"请扫描订单/物流单(出库单)\"", output);
        // The trade is looked up by the scanned number with a second argument of 0.
        Assert.Contains("CALL wms.stockout.Sales.getTrade [\"JY1\",0]", output);
        // The receiver name is shown masked with asterisks until it is clicked.
        Assert.Contains("span#edt_sendto[field=receiver_name][fuzzy] \"李***\"", output);
        // A decrypt setting on the stockout asks how to decrypt first; cancelling shows nothing.
        Assert.Contains("CALL sales.Decrypt.getDecryptReportInfo [\"stockout\",55]\nOPEN DecryptSettingWindow modal\n> close\nCLOSE DecryptSettingWindow 2\n> set", output);
        // Scanning the trade number and then its waybill gives a blue success.
        Assert.Contains("span#txt_error (color:blue) \"订单JY1 和 物流单SF1匹配成功\"", output);
        // Two order scans in a row are refused in red.
        Assert.Contains("span#txt_error (color:red) \"两次扫描均为订单号！\"", output);
        // A waybill followed by a number that is not its trade gives a red failure naming both
        // numbers.
        Assert.Contains("span#txt_error (color:red) \"订单SF2 和 物流单SF1匹配失败\"", output);
    }

    /// <summary>
    /// The address picker needs a checked address before it closes. The live report loads counts
    /// only for a chosen warehouse, not for the empty default.
    /// </summary>
    [Fact]
    public void AddressPickerAndLiveReportWorkOnWhatIsChosen()
    {
        var output = HostRunner.Run(@"{""calls"": {""crm.Customer.getAddress"": [{""rec_id"": 12, ""name"": ""张三"", ""mobile"": ""138"", ""address"": ""某路1号""}],
            ""setting.Warehouse.mine"": [{""warehouse_id"": 1, ""name"": ""主仓""}],
            ""wms.stockout.Sales.getUnconsignOrders"": {""json_value"": ""{\""unconsign_count\"":4,\""unprint_count\"":1,\""overtime_count\"":0}""}}}",
            "open CustomerAddressSelectWindow {\"CustomerId\":4}", "click #btn_select", "check #customer_address_list > tr[rec_id=12]", "click #btn_select",
            "open StockSalesLiveReportWindow", "set #sel_warehouse 1", "dump #panel", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The customer id 4 given when the window opens is passed to getAddress with an empty
        // second argument.
        Assert.Contains("CALL crm.Customer.getAddress [4,\"\"]\n> click #btn_select\nALERT 请选择地址", output);
        Assert.Contains("CLOSE CustomerAddressSelectWindow", output);
        // No count is queried for warehouse 0, so opening the report alone triggers no load.
        Assert.DoesNotContain("getUnconsignOrders [0]", output);
        Assert.Contains("CALL wms.stockout.Sales.getUnconsignOrders [1]", output);
        Assert.Contains("span[field=unconsign_count] \"4\"", output);
    }

    /// <summary>
    /// PaymentData is shared by four tests. Row 61 is in status 10 and row 62 in status 30, the
    /// refund maximum is 50, and the object's two open bills have 80 and 50 left.
    /// </summary>
    const string PaymentData = @"{""calls"": {
        ""finance.Payment.query"": [{""rec_id"": 61, ""order_no"": ""SK61"", ""status"": 10, ""type"": 1}, {""rec_id"": 62, ""order_no"": ""SK62"", ""status"": 30, ""type"": 1}],
        ""finance.Payment.submit"": [{""order_id"": 61, ""order_no"": ""SK61"", ""error"": ""金额为0""}],
        ""finance.Payment.getMaxRefundAmount"": {""json_value"": ""50""},
        ""finance.Payment.allPayAccount"": [{""id"": 3, ""name"": ""支付宝""}],
        ""finance.Payment.save"": {""json_value"": ""77""},
        ""finance.Payment.get"": {""rec_id"": 61, ""object_id"": 21, ""object_name"": ""客户甲"", ""amount"": 30, ""account_id"": 3},
        ""finance.Payment.getDetailAdapter"": [{""rec_id"": 5, ""current_order_id"": 101, ""src_order_no"": ""XS1"", ""left_amount"": 30, ""amount"": 30, ""current_type"": 1}],
        ""finance.CurrentAccount.queryObjectMap"": [{""rec_id"": 1, ""object_id"": 21, ""object_no"": ""C1"", ""object_name"": ""客户甲"", ""prepaid"": 0, ""received"": 30}],
        ""finance.CurrentAccount.getUnverifyCount"": {""json_value"": ""2""},
        ""finance.CurrentAccount.queryOrderForPaymentAdapter"": [
            {""rec_id"": 101, ""current_order_id"": 101, ""current_type"": 1, ""src_order_no"": ""XS1"", ""left_amount"": 80, ""src_order_type"": 1, ""src_order_id"": 9},
            {""rec_id"": 102, ""current_order_id"": 102, ""current_type"": 1, ""src_order_no"": ""XS2"", ""left_amount"": 50, ""src_order_type"": 1, ""src_order_id"": 10}],
        ""finance.CurrentAccount.queryOrderForPayment"": [{""rec_id"": 201, ""src_order_no"": ""XS9"", ""current_type"": 1, ""left_amount"": 40}],
        ""finance.CurrentAccount.queryOrderByCurrentOrder"": {""rec_id"": 201, ""current_order_id"": 201, ""src_order_no"": ""XS9"", ""current_type"": 1, ""left_amount"": 40}}}";

    /// <summary>
    /// A receipt needs a current object before it can be saved or verified. Auto-verify spreads the
    /// amount over the object's bills in list order, and saving also needs an account.
    /// </summary>
    [Fact]
    public void ReceiptSpreadsItsAmountOverTheObjectsBillsAndNeedsAnObjectAndAnAccount()
    {
        var output = HostRunner.Run(PaymentData,
            "open PaymentOrderMgrWindow", "click #btn_rec", "click #btn_save", "click #btn_verify_select",
            "click #btn_sel_object", "check #current_object_list > tr[rec_id=1]", "click #btn_select", "dump [field=total_amount]",
            "set [field=amount] 100", "click #btn_auto_verify", "dump #verify_list", "click #btn_save", "set [field=account_id] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Save and verify-select both stop with the same alert while no object is picked.
        Assert.Contains("> click #btn_rec\nOPEN PaymentOrderWindow\n> click #btn_save\nALERT 请选择往来对象\n> click #btn_verify_select\nALERT 请选择往来对象", output);
        // Picking the object closes the map window and loads the unverified count and bills for
        // object 21.
        Assert.Contains("CLOSE CurrentObjectMapWindow 1\nCALL finance.CurrentAccount.getUnverifyCount [0,21,3,0]\nCALL finance.CurrentAccount.queryOrderForPaymentAdapter [0,21,3,0]", output);
        // The total is the sum of the open amounts, 80 + 50 = 130.
        Assert.Contains("span[field=total_amount] \"130.0\"", output);
        Assert.Contains("td[field=left_amount] \"80\"\n      td[field=amount][editable][filter=0~9.] \"80.0\"", output);
        // Of 100, the first bill takes its full 80 and the second gets the remaining 20 of its 50.
        Assert.Contains("td[field=left_amount] \"50\"\n      td[field=amount][editable][filter=0~9.] \"20.0\"", output);
        Assert.Contains("ALERT 请选择收款帐户", output);
        // Only the save sent after account 3 is set passes; both spread lines are sent with their
        // source order fields.
        Assert.Contains("CALL finance.Payment.save [\"{\\\"use_amount\\\":0.0,\\\"amount\\\":100,\\\"account_id\\\":3,\\\"receipt_id\\\":0,\\\"pay_no\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0,\\\"type\\\":1,\\\"object_id\\\":21}\",\"[{\\\"src_order_no\\\":\\\"XS1\\\",\\\"amount\\\":\\\"80.0\\\",\\\"current_order_id\\\":\\\"101\\\",\\\"src_order_type\\\":1,\\\"src_order_id\\\":9},{\\\"src_order_no\\\":\\\"XS2\\\",\\\"amount\\\":\\\"20.0\\\",\\\"current_order_id\\\":\\\"102\\\",\\\"src_order_type\\\":1,\\\"src_order_id\\\":10}]\",0]\nALERT 保存成功", output);
    }

    /// <summary>
    /// Swaps the second bill for a prepaid row with 10 open and no source order, to check where an
    /// amount is left over after all bills.
    /// </summary>
    [Fact]
    public void AutoVerifyAddsTheRemainderToThePrepaidRowsOwnShare()
    {
        // The Replace target must match the canned row text exactly, or the test silently runs on
        // the unchanged data.
        var output = HostRunner.Run(PaymentData.Replace(@"{""rec_id"": 102, ""current_order_id"": 102, ""current_type"": 1, ""src_order_no"": ""XS2"", ""left_amount"": 50, ""src_order_type"": 1, ""src_order_id"": 10}",
                @"{""rec_id"": 102, ""current_order_id"": 0, ""current_type"": 3, ""src_order_no"": """", ""left_amount"": 10, ""src_order_type"": 0, ""src_order_id"": 0}"),
            "open PaymentOrderMgrWindow", "click #btn_rec", "click #btn_sel_object", "check #current_object_list > tr[rec_id=1]", "click #btn_select",
            "set [field=amount] 100", "click #btn_auto_verify", "set [field=account_id] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The prepaid row keeps its open 10 and takes the 10 left over after every row.
        Assert.Contains("{\\\"src_order_no\\\":\\\"\\\",\\\"amount\\\":\\\"20.0\\\",\\\"current_order_id\\\":\\\"0\\\",", output);
        Assert.Contains("\nALERT 保存成功", output);
    }

    /// <summary>
    /// The prepayment editor checks object, amount, account and, when a source order type is
    /// chosen, a linked number. The verify picker then adds a chosen bill with the amount typed for
    /// it.
    /// </summary>
    [Fact]
    public void PrepaymentNeedsObjectAmountAccountAndANumberForALinkedOrderAndVerifySelectionAddsBills()
    {
        var output = HostRunner.Run(PaymentData,
            "open PaymentOrderWindow {\"Type\":1}", "click #btn_add_prepayment", "click #btn_save",
            "click #btn_sel_object", "check #current_object_list > tr[rec_id=1]", "dblclick #current_object_list > tr[rec_id=1]",
            "click #btn_save", "set #amount 20", "click #btn_save", "set #account_id 3", "set #src_order_type 1", "click #btn_save",
            "set #src_order_type -1", "click #btn_save",
            "click #btn_sel_object", "check #current_object_list > tr[rec_id=1]", "click #btn_select",
            "click #btn_verify_select", "check #payment_list > tr[rec_id=201]", "click #mnu_select", "set #verify_select_list>tr>td>input 25", "click #btn_save",
            "dump #verify_list>tr[data-current_order_id=201]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The editor opens as a modal and its first save stops on the missing object.
        Assert.Contains("OPEN PrePaymentEditWindow modal\n> click #btn_save\nALERT 请选择往来对象", output);
        Assert.Contains("ALERT 请填写收款金额", output);
        Assert.Contains("ALERT 请选择收款帐户", output);
        Assert.Contains("ALERT 关联业务单号不能为空！", output);
        // Every earlier save stops on a check, so only the save with source order type -1 goes
        // through.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.Payment.save"));
        // With source type -1 the single detail line has no order and carries the full amount of
        // 20.
        Assert.Contains("CALL finance.Payment.save [\"{\\\"amount\\\":\\\"20\\\",\\\"account_id\\\":3,\\\"remark\\\":\\\"\\\\u624b\\\\u52a8\\\\u521b\\\\u5efa\\\\u9884\\\\u6536\\\\u4ed8\\\\u5355:\\\",\\\"receipt_id\\\":4,\\\"pay_no\\\":\\\"\\\",\\\"rec_id\\\":0,\\\"type\\\":1,\\\"object_id\\\":21}\",\"[{\\\"current_order_id\\\":0,\\\"src_order_type\\\":-1,\\\"src_order_no\\\":\\\"\\\",\\\"src_order_id\\\":0,\\\"amount\\\":\\\"20\\\"}]\",0]", output);
        // The picker lists open bills for object 21 filtered to type 1.
        Assert.Contains("CALL finance.CurrentAccount.queryOrderForPayment [\"{\\\"object_id\\\":21,\\\"current_type\\\":1}\"]", output);
        // The picker closes with result 1 and the chosen bill is loaded again by its id, 201.
        Assert.Contains("CLOSE PaymentVerifySelectWindow 1\nCALL finance.CurrentAccount.queryOrderByCurrentOrder [201]", output);
        Assert.Contains("td[field=src_order_no] \"XS9\"", output);
        Assert.Contains("td[field=amount][editable][filter=0~9.] \"25.0\"", output);
    }

    /// <summary>
    /// Submitting asks for a selection and a confirm, and lists failures. Only an order still being
    /// edited opens in the editor, and a refund above the maximum is refused.
    /// </summary>
    [Fact]
    public void PaymentManagerAsksBeforeSubmittingListsFailuresAndRefundsNoMoreThanTheMaximum()
    {
        var output = HostRunner.Run(PaymentData,
            "open PaymentOrderMgrWindow", "click #btn_submit", "check #payment_order_list > tr[rec_id=61]", "answer no", "click #btn_submit", "click #btn_submit", "close", "close",
            "open PaymentOrderMgrWindow", "check #payment_order_list > tr[rec_id=61]", "click #mnu_modify", "click #btn_save",
            "check #payment_order_list > tr[rec_id=62]", "click #mnu_modify",
            "click #mnu_refund", "set .number>edit 80", "click #btn_ok", "click #mnu_refund", "set .number>edit 30", "click #btn_ok",
            "check #payment_order_list > tr[rec_id=62]", "click #payment_order_list > tr[rec_id=62]", "click #bottom_tabs .strip > [panel=payment_order_log]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择收付单", output);
        // The queued no cancels the first confirmed submit; the second sends [61], and the canned
        // error opens the error list.
        Assert.Contains("CONFIRM 确定递交所选收付单吗? -> no\n> click #btn_submit\nCONFIRM 确定递交所选收付单吗? -> yes\nCALL finance.Payment.submit [\"[61]\"]\nOPEN ErrorListWindow", output);
        // An order still being edited opens in the editor, which saves it under its own id and closes.
        Assert.Contains("CALL finance.Payment.save [\"{\\\"use_amount\\\":null,\\\"amount\\\":30,\\\"account_id\\\":3,\\\"receipt_id\\\":0,\\\"pay_no\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":61,", output);
        // Closing the editor with result 1 reloads the order list.
        Assert.Contains("CLOSE PaymentOrderWindow 1\nCALL finance.Payment.query", output);
        // Row 62 is in status 30, so modifying it is refused.
        Assert.Contains("ALERT 收付单状态不是'编辑中'", output);
        // The refund maximum is 50, so 80 is refused and 30 is sent.
        Assert.Contains("ALERT 退款金额必须小于最大退款金额", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.Payment.refund"));
        // The amount is sent as the typed string "30" next to order id 62.
        Assert.Contains("CALL finance.Payment.refund [\"30\",62]", output);
        Assert.Contains("CALL finance.Payment.getDetail [62]", output);
        Assert.Contains("CALL finance.Payment.getLog [62]", output);
    }

    /// <summary>
    /// CurrentOrderData gives four bills. Row 1 is type 1 and open; row 2 is type 2, partly
    /// verified and negative; row 3 is type 2 and open for a supplier; row 4 is type 2 and
    /// verified.
    /// </summary>
    const string CurrentOrderData = @"{""calls"": {
        ""finance.CurrentAccount.queryOrder"": [
            {""rec_id"": 1, ""object_name"": ""客户甲"", ""amount"": 100, ""unverify_amount"": 100, ""current_type"": 1, ""verify_status"": 0, ""src_order_type"": 1, ""object_type"": 3, ""object_id"": 21},
            {""rec_id"": 2, ""object_name"": ""客户甲"", ""amount"": -20, ""unverify_amount"": -20, ""current_type"": 2, ""verify_status"": 1, ""src_order_type"": 1, ""object_type"": 3, ""object_id"": 21},
            {""rec_id"": 3, ""object_name"": ""供应商乙"", ""amount"": 60, ""unverify_amount"": 60, ""current_type"": 2, ""verify_status"": 0, ""src_order_type"": 10, ""object_type"": 2, ""object_id"": 22},
            {""rec_id"": 4, ""object_name"": ""供应商乙"", ""amount"": 40, ""unverify_amount"": 40, ""current_type"": 2, ""verify_status"": 2, ""src_order_type"": 10, ""object_type"": 2, ""object_id"": 22}],
        ""finance.CurrentAccount.batchQueryForPaymentAdapter"": [
            {""rec_id"": 1, ""current_order_id"": 1, ""object_id"": 21, ""object_no"": ""C1"", ""src_order_no"": ""XS1"", ""unverify_amount"": 100},
            {""rec_id"": 2, ""current_order_id"": 2, ""object_id"": 21, ""object_no"": ""C1"", ""src_order_no"": ""XS2"", ""unverify_amount"": -20}],
        ""finance.CurrentAccount.getUnverifyCount"": {""json_value"": ""2""},
        ""finance.CurrentAccount.queryOrderForPaymentAdapter"": [{""rec_id"": 7, ""src_order_no"": ""CG7"", ""left_amount"": 30, ""src_order_type"": 10}, {""rec_id"": 8, ""src_order_no"": ""CG8"", ""left_amount"": 20, ""src_order_type"": 10}],
        ""finance.Payment.allPayAccount"": [{""id"": 3, ""name"": ""支付宝""}]}}";

    /// <summary>
    /// Batch receipt needs checked bills of one type, and its amount may not pass the checked
    /// bills' total. Saving also needs an account.
    /// </summary>
    [Fact]
    public void BatchReceiptTakesOnlyBillsOfOneKindAndNoMoreThanTheirTotal()
    {
        var output = HostRunner.Run(CurrentOrderData,
            "open CurrentOrderWindow", "click #btn_pay", "check #current_order_list > tr[rec_id=1]", "check #current_order_list > tr[rec_id=3]", "click #btn_rec", "close",
            "open CurrentOrderWindow", "check #current_order_list > tr[rec_id=1]", "check #current_order_list > tr[rec_id=2]", "click #btn_pay", "click #btn_rec",
            "dump [field=total_amount]", "set [field=amount] 150", "click #btn_check", "set [field=amount] 70", "click #btn_check", "set [field=account_id] 3", "click #btn_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择单据", output);
        // Checking rows 1 and 3, of types 1 and 2, is refused because the types differ.
        Assert.Contains("ALERT 业务类型不一致", output);
        // Paying on rows 1 and 2 finds nothing payable and shows a hint instead of a window.
        Assert.Contains("ALERT 无可付款单据，【付款】条件提示", output);
        // Receipt on rows 1 and 2 opens the batch window with their ids.
        Assert.Contains("OPEN PaymentOrderBatchWindow modal\nCALL finance.CurrentAccount.batchQueryForPaymentAdapter [\"[1,2]\"]", output);
        // The total is 100 + (-20) = 80, so the negative bill lowers it.
        Assert.Contains("span[field=total_amount] \"80.0\"", output);
        // An amount of 150 is above the total of 80 and is refused.
        Assert.Contains("ALERT 收款金额大于总金额", output);
        Assert.Contains("ALERT 请选择收款帐户", output);
        // Of 70, only bill XS1 gets a line, with the full 70; the negative bill adds none.
        Assert.Contains("CALL finance.Payment.batchSave [\"{\\\"account_id\\\":3,\\\"receipt_id\\\":0,\\\"rec_id\\\":0,\\\"type\\\":1}\",\"[{\\\"src_order_no\\\":\\\"XS1\\\",\\\"amount\\\":\\\"70.0\\\",\\\"current_order_id\\\":\\\"1\\\",\\\"object_id\\\":\\\"21\\\"}]\",2]\nALERT 保存成功\nCLOSE PaymentOrderBatchWindow 1", output);
    }

    /// <summary>
    /// Verification is refused for receivable bills and for bills already verified. Unverify needs
    /// a partly or fully verified bill and a confirm. The verify window copies the open amounts and
    /// saves them per bill.
    /// </summary>
    [Fact]
    public void VerificationRefusesReceivableAndSettledBillsAndSavesTheCopiedAmounts()
    {
        var output = HostRunner.Run(CurrentOrderData,
            "open CurrentOrderWindow", "click #mnu_verify", "check #current_order_list > tr[rec_id=1]", "click #mnu_verify", "close",
            "open CurrentOrderWindow", "check #current_order_list > tr[rec_id=4]", "click #mnu_verify", "answer no", "click #mnu_unverify", "click #mnu_unverify", "close",
            "open CurrentOrderWindow", "check #current_order_list > tr[rec_id=3]", "click #mnu_unverify", "click #mnu_verify",
            "dump [field=current_type]", "click #btn_copy_amount", "dump [field=balance]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择需核销的账单", output);
        // Row 1 is current_type 1 and is refused before any window opens.
        Assert.Contains("ALERT 应收账单暂不支持核销功能", output);
        Assert.Contains("ALERT 该账单已核销", output);
        // Row 4 is verified, so its first unverify is declined by the queued no and the second
        // goes through once.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.CurrentAccount.unverify [4]"));
        Assert.Contains("ALERT 单据不是部分核销/已核销状态", output);
        // Row 3 opens the verify window after a count query whose values match its object id 22,
        // object type 2 and source order type 10.
        Assert.Contains("CALL finance.CurrentAccount.getUnverifyCount [3,22,2,10]\nOPEN VerifyOrderWindow modal", output);
        Assert.Contains("span[field=current_type] \"应付\"", output);
        // Copying fills each bill with its open amount, 30 + 20 = 50, leaving 60 − 50 = 10.
        Assert.Contains("span[field=balance] \"10.0\"", output);
        // The save sends row 3 with both copied lines as numbers, closes with result 1 and reloads
        // the bill list.
        Assert.Contains("CALL finance.CurrentAccount.save [3,\"[{\\\"rec_id\\\":7,\\\"amount\\\":30.0,\\\"src_order_type\\\":10},{\\\"rec_id\\\":8,\\\"amount\\\":20.0,\\\"src_order_type\\\":10}]\"]\nCLOSE VerifyOrderWindow 1\nCALL finance.CurrentAccount.queryOrder", output);
    }

    /// <summary>
    /// Adding a shop to the object map creates the object and reloads the list. A payment window
    /// with a preset object type opens the picker locked to that type, hides its add button and
    /// fills a read-only name.
    /// </summary>
    [Fact]
    public void CurrentObjectsAreAddedFromTheirPickerAndAPresetTypeLocksTheFilter()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.CurrentAccount.queryObjectMap"": [{""rec_id"": 1, ""object_id"": 21, ""object_no"": ""G1"", ""object_name"": ""供应商乙""}],
            ""setting.Shop.queryByPlatform"": [{""rec_id"": 2, ""shop_name"": ""A店""}]}}",
            "open CurrentObjectMapWindow", "click #btn_select", "click #btn_add_shop", "check #shop_list > tr[rec_id=2]", "dblclick #shop_list > tr[rec_id=2]",
            "open PaymentOtherOrderWindow {\"Type\":4}", "set [field=object_type] 2", "click #btn_sel_object", "dump #add_object", "dump [qp=object_type]",
            "click #btn_select", "check #current_object_list > tr[rec_id=1]", "click #btn_select", "dump [field=object_name]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Select with nothing checked in the standalone map window gives no alert before the
        // add-shop step.
        Assert.DoesNotContain("ALERT 请选择往来对象\n> click #btn_add_shop", output);
        // The shop picker closes with result 1, and createObject gets 1 and the shop's rec_id 2.
        Assert.Contains("CLOSE ShopSelectWindow 1\nCALL finance.CurrentAccount.createObject [1,2]\nCALL finance.CurrentAccount.queryObjectMap", output);
        Assert.Contains("CALL finance.CurrentAccount.queryObjectMap [\"{\\\"object_type\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("div#add_object (display:none)", output);
        // The object type filter keeps the value 2 set in the payment window and is disabled.
        Assert.Contains("widget[type=select][qp=object_type] = 2 {disabled}", output);
        Assert.Contains("ALERT 请选择往来对象", output);
        Assert.Contains("edit[field=object_name] {disabled} (width:8em) \"供应商乙\"", output);
    }

    [Fact]
    public void RawPaymentsActOnCheckedBillsImportForAChosenShopAndKeepSettlementAccounts()
    {
        // getMerchantNo returns one shop row whose merchant number input is filled in the settings
        // step.
        var output = HostRunner.Run(@"{""calls"": {""finance.RawPayment.query"": [{""rec_id"": 41, ""order_no"": ""ZD41""}, {""rec_id"": 42, ""order_no"": ""ZD42""}],
            ""finance.RawPayment.confirm"": [{""order_id"": 42, ""order_no"": ""ZD42"", ""error"": ""已确认""}],
            ""setting.Shop.queryByPlatform"": [{""rec_id"": 2, ""shop_name"": ""A店""}],
            ""setting.Shop.getMerchantNo"": [{""rec_id"": 2, ""shop_id"": 2, ""shop_name"": ""京东店""}]}}",
            "open RawPaymentMgrWindow", "dump #consign_time", "click #btn_delete", "click #btn_refresh_bill_shop",
            "check #payment_order_list > tr[rec_id=41]", "check #payment_order_list > tr[rec_id=42]", "answer no", "click #btn_revert", "click #btn_confirm", "close",
            "click [import_code] button", "check #shop_list > tr[rec_id=2]", "dblclick #shop_list > tr[rec_id=2]",
            "click #btn_consign_pay_time", "check #fa_open_consign_pay_time", "click #btn_ok",
            "click #btn_jingdong_setting", "click #btn_save", "set #shop_list>tr>td>input JD001", "click #btn_save", "quit");
        // The raw payment list hides the consign time filter by default and refuses delete and
        // refresh with nothing checked. A declined revert sends nothing, and confirm sends the
        // checked ids and requeries them.
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#consign_time (display:none)", output);
        Assert.Contains("ALERT 请选择要删除的收付单号", output);
        Assert.Contains("ALERT 请选择单据", output);
        Assert.DoesNotContain("CALL finance.RawPayment.revert", output);
        // Confirm sends both checked ids, lists the canned failure for 42 and then queries only
        // those two bills again.
        Assert.Contains("CALL finance.RawPayment.confirm [\"[41,42]\"]\nOPEN ErrorListWindow\nCALL finance.RawPayment.batchQuery [\"[41,42]\"]", output);
        // The import widget is called with the shop picked in the dialog.
        Assert.Contains("XCALL div[import_code=raw_payment_order] import [[2]]", output);
        // Checking the option saves the setting as 1 under the system scope.
        Assert.Contains("CALL setting.SysSetting.set [\"fa_open_consign_pay_time\",1,\"system\"]", output);
        Assert.Contains("INVALID input[type=text][field=merchant_no][required]", output);
        // Saving with the merchant number empty fails the required check, so only the second save
        // is sent.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Shop.saveMerchantNo"));
        Assert.Contains("CALL setting.Shop.saveMerchantNo [\"[{\\\"merchant_no\\\":\\\"JD001\\\",\\\"shop_id\\\":2}]\"]", output);
    }
}
