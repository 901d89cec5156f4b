using Xunit;

// Finance payments and current accounts: Alipay accounts, checks and match rules, perspective
// queries, current accounts, post-fee and trade settlement lists, income/cost types and the
// order check screens that stand beside them.
public class FinancePaymentTests
{
    [Fact]
    public void AlipayAccountIsLinkedToShopsOnlyOnceOneIsChecked()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.EmployeeRights.hasRight"": {""json_value"": ""true""},
            ""finance.AlipayAccountCheck.queryAccountAuth"": [{""rec_id"": 5, ""account"": ""pay@a.cn""}],
            ""finance.AlipayAccountCheck.getAccountAuth"": {""rec_id"": 5, ""account"": ""pay@a.cn"", ""shop_ids"": ""2""},
            ""setting.Shop.mine"": [{""shop_id"": 2, ""shop_name"": ""A店""}, {""shop_id"": 3, ""shop_name"": ""B店""}]}}",
            "open AlipayAccountAuthWindow", "click #btn_relation",
            "check #account_auth_list > tr[rec_id=5]", "click #btn_relation", "click widget[field=shop_ids] option[value=3]", "click #btn_save",
            "click #btn_auth", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要关联店铺的支付宝账号", output);
        Assert.Contains("CALL finance.AlipayAccountCheck.updateAccountAuth [\"{\\\"shop_ids\\\":[2,3],\\\"rec_id\\\":5}\"]\nALERT 保存成功\nCLOSE AlipayAccountAuthEditWindow 1\nCALL finance.AlipayAccountCheck.queryAccountAuth []", output);
        Assert.Contains("SHELL http://erp.shopsuite.example/alipay_forward.php?state=sid-", output);
    }

    [Fact]
    public void AlipayCheckSearchesTheMonthSetsCheckedBillsSuccessfulAndExportsTheirDetails()
    {
        var output = HostRunner.Run(@"{""calls"": {
            ""finance.AlipayAccountCheck.query"": [{""rec_id"": 7, ""order_no"": ""DZ7"", ""tid"": ""T7"", ""platform_id"": 1, ""note_count"": 2}],
            ""finance.AlipayAccountCheck.setCheckSuccess"": [{""order_id"": 7, ""order_no"": ""DZ7"", ""error"": ""金额不符""}]}}",
            "open AlipayAccountCheckWindow", "set [qp=tid] T7", "click #btn_search", "click #btn_set_success", "click #mnu_file",
            "check #account_check_list > tr[rec_id=7]", "click #account_check_list > tr[rec_id=7]", "dump #note_count",
            "click #btn_set_success", "click #btn_ok", "close",
            "click #btn_export", "set [qp=create_begin] 0000-00-00 00:00:00", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        var month = System.DateTime.Now.ToString("yyyy-MM");
        Assert.Contains("CALL finance.AlipayAccountCheck.query [\"{\\\"platform_id\\\":\\\"1\\\",\\\"tid\\\":\\\"T7\\\",\\\"consign_from\\\":\\\"" + month + "-01 00:00:00\\\"", output);
        Assert.Contains("ALERT 请选择对账单", output);
        Assert.Contains("ALERT 请选择需要归档的平台对账单！", output);
        Assert.DoesNotContain("batchAlipayAccountCheckFile", output);
        Assert.Contains("CALL finance.AlipayAccountCheck.getTradeOrdersByTid [1,\"T7\"]", output);
        Assert.Contains("span#note_count \"2\"", output);
        Assert.Contains("CALL finance.AlipayAccountCheck.setCheckSuccess [\"[7]\",\"\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("CALL finance.AlipayAccountCheck.batchQuery [\"[7]\"]", output);
        // The export dialog takes the check's conditions and leaves out an emptied creation date.
        Assert.Contains("CALL finance.RawPayment.queryExport [\"{\\\"platform_id\\\":\\\"1\\\",\\\"consign_from\\\":\\\"" + month + "-01 00:00:00\\\"", output);
        Assert.DoesNotContain("\\\"create_begin", output);
    }

    [Fact]
    public void HistoryCheckDropsEmptiedDatesAndUnfilesOnlyCheckedBills()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.HisAlipayAccountCheck.query"": [{""rec_id"": 8, ""tid"": ""T8"", ""platform_id"": 2}]}}",
            "open HisAlipayAccountCheckWindow", "set [qp=consign_from] 0000-00-00 00:00:00", "click #btn_search", "click #mnu_unfile",
            "check #account_check_list > tr[rec_id=8]", "click #account_check_list > tr[rec_id=8]", "click #bottom_tabs .strip > [panel=note_list]",
            "click #mnu_unfile", "click #btn_export", "dump [qp=shop_id]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.HisAlipayAccountCheck.query [\"{\\\"platform_id\\\":\\\"1\\\",\\\"consign_to\\\":", output);
        Assert.DoesNotContain("\\\"consign_from", output);
        Assert.Contains("ALERT 请选择需要反归档的平台对账单！", output);
        Assert.Contains("CALL finance.HisAlipayAccountCheck.batchAlipayAccountCheckUnFile [\"[8]\"]", output);
        Assert.Contains("CALL finance.HisAlipayAccountCheck.getTradeOrdersByTid [2,\"T8\"]", output);
        Assert.Contains("CALL setting.CommonNote.queryHisByOrder [100,8]", output);
        Assert.Contains("OPEN ExportHisPaymentDeatilWindow modal", output);
    }

    [Fact]
    public void MatchRuleNeedsNumberItemsAndAKeyWhenTheMainTypeIsAll()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.AlipayMatchRule.getItemsAdapter"": [{""id"": 1, ""name"": ""收入""}, {""id"": 11, ""name"": ""货款""}],
            ""finance.AlipayMatchRule.queryRule"": [{""rec_id"": 4, ""rule_no"": ""R4""}],
            ""finance.AlipayMatchRule.getRuleAdapter"": {""rule_id"": 4, ""rule_no"": ""R4"", ""item_id"": 1, ""payment_item_id"": 11, ""key_item_id"": -1, ""key_sub_item_id"": -1, ""keyword"": ""退款""}}}",
            "open MatchRuleEditWindow 0", "click #btn_save", "set [field=rule_no] R9", "click #btn_save",
            "set #item_name 1", "click #btn_save", "answer no", "click #btn_save", "set [field=keyword] 货款", "click #btn_save",
            "open AlipayMatchRuleWindow", "click #btn_chg_rule", "click #btn_del_rule",
            "check #rule_list > tr[rec_id=4]", "click #btn_chg_rule", "dump #rule_info", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 规则编号不能为空\n> set [field=rule_no] R9\n> click #btn_save\nALERT 请选择主项目", output);
        Assert.Contains("CONFIRM 主财务类型确定选择全部吗? -> yes\nALERT 主财务类型、子财务类型、备注关键字至少要填一项", output);
        Assert.Contains("CONFIRM 主财务类型确定选择全部吗? -> no\n> set", output);
        Assert.Contains("CALL finance.AlipayMatchRule.saveRule [\"{\\\"rule_no\\\":\\\"R9\\\",\\\"item_id\\\":1,\\\"payment_item_id\\\":1,\\\"key_item_id\\\":-1,\\\"key_sub_item_id\\\":-1,\\\"keyword\\\":\\\"\\\\u8d27\\\\u6b3e\\\",\\\"rule_id\\\":0}\"]", output);
        Assert.Contains("ALERT 请选择需修改的规则", output);
        Assert.Contains("ALERT 请选择需删除的规则", output);
        // An existing rule keeps its number and items; only the key and keyword stay open.
        Assert.Contains("input[type=text][field=rule_no] = R4 {disabled}", output);
        Assert.Contains("CALL finance.AlipayMatchRule.saveRule [\"{\\\"rule_no\\\":\\\"R4\\\",\\\"item_id\\\":1,\\\"payment_item_id\\\":11,\\\"key_item_id\\\":-1,\\\"key_sub_item_id\\\":-1,\\\"keyword\\\":\\\"\\\\u9000\\\\u6b3e\\\",\\\"rule_id\\\":4}\"]\nCLOSE MatchRuleEditWindow 1", output);
    }

    [Fact]
    public void PerspectiveQueriesLeaveOutEmptiedDatesAndRefreshOnlyARange()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.AlipayPerspectiveQuery.queryDetail"": [{""rec_id"": 31, ""bill_no"": ""B31""}],
            ""finance.AlipayPerspectiveQuery.queryDetailTotal"": {""json_value"": ""{\""in_amount\"":12.5,\""out_amount\"":null,\""total_amount\"":12.5}""}}}",
            "open AlipayPerspectiveDetailQueryWindow", "set [qp=start_date] 0000-00-00", "click #btn_search", "click #btn_refresh_all",
            "set [qp=start_date] 2026-12-01", "answer no", "click #btn_refresh_fail", "click #btn_refresh_fail", "click #total_click", "dump #total_info",
            "open AlipayPerspectiveTotalQueryWindow", "set [qp=end_date] 0000-00-00", "click #btn_refresh_summary", "set [qp=end_date] 2026-12-02", "click #btn_refresh_summary", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.AlipayPerspectiveQuery.queryDetail [\"{\\\"match_parent_id\\\":\\\"0\\\",\\\"match_item_id\\\":\\\"0\\\"}\"]", output);
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请在搜索条件中选择需刷新的时间范围!"));
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.AlipayPerspectiveQuery.refreshMatch [\"2026-12-01\","));
        Assert.Contains("span#total_in_amount \"12.5\"\n    span#total_out_amount \"0\"", output);
        Assert.Contains("CALL finance.AlipayPerspectiveQuery.refreshPerspectiveSummary [", output);
    }

    [Fact]
    public void CurrentAccountsShowSettleTimeForProvidersAndBindTheCheckedObjectsBills()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.get"": {""value"": ""1""},
            ""finance.CurrentAccount.queryAccount"": [{""rec_id"": 6, ""object_name"": ""甲"", ""settle_time_from"": ""2026-11-01"", ""settle_time_to"": ""2026-11-30""}]}}",
            "open CurrentAccountWindow", "dump #settle_time", "set [qp=object_type] 2", "dump #settle_time",
            "check #current_account_list > tr[rec_id=6]", "click #current_account_list > tr[rec_id=6]",
            "check #order_by_settle", "click #bottom_tabs .strip > [panel=payable]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#settle_time (display:none)", output);
        Assert.Contains("div#settle_time (display:block)", output);
        Assert.Contains("CALL finance.CurrentAccount.queryAccount [\"{\\\"object_type\\\":\\\"2\\\",", output);
        Assert.Contains("CALL finance.CurrentAccount.queryOrderByObjectAndType [6,0,0,\"{\\\"settle_time_from\\\":\\\"2026-11-01\\\",\\\"settle_time_to\\\":\\\"2026-11-30\\\"}\"]", output);
        Assert.Contains("CALL finance.CurrentAccount.queryOrderByObjectAndType [6,2,1,", output);
    }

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
        var from = System.DateTime.Now.Date.AddDays(-44).ToString("yyyy-MM-dd");
        Assert.Contains("CALL finance.TradePostFee.query [\"{\\\"created_from\\\":\\\"" + from + " 00:00:00\\\"", output);
        Assert.Contains("CALL finance.TradePostFee.postFeeDetails [1,\"T3\"]", output);
        Assert.Contains("CALL finance.TradePostFee.postFeeDetails [1,\"T3\",1]", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.settle.Trade.autoSettle []"));
        Assert.Contains("CALL finance.settle.Trade.getDetail [9]", output);
    }

    [Fact]
    public void IncomeCostTypeNeedsANameAndAPickerReturnsTheCheckedType()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.Payment.allIncomingCostType"": [{""rec_id"": 2, ""name"": ""运费""}],
            ""finance.Payment.getIncomingCostType"": {""rec_id"": 2, ""name"": ""运费"", ""is_cost"": ""1""}}}",
            "open FaIncomingCostTypeWindow", "click #btn_chg", "click #btn_new", "click #btn_save", "set [field=name] 仓储费", "click #btn_save",
            "check #fa_incomingcost_list > tr[rec_id=2]", "dblclick #fa_incomingcost_list > tr[rec_id=2]", "dump [field=is_cost]", "close", "close",
            "open FaIncomingCostTypeWindow {\"IsCost\":1}", "dump #btn_new", "check #fa_incomingcost_list > tr[rec_id=2]", "click #btn_chg", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要修改的类型", output);
        Assert.Contains("INVALID input[type=text][field=name][required]", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.Payment.updateIncomingCostType"));
        Assert.Contains("CALL finance.Payment.updateIncomingCostType [0,\"{\\\"name\\\":\\\"\\\\u4ed3\\\\u50a8\\\\u8d39\\\",\\\"is_cost\\\":0,\\\"remark\\\":\\\"\\\"}\"]\nCLOSE FaIncomingCostTypeEditWindow 1", output);
        Assert.Contains("select[field=is_cost] = 1 {disabled}", output);
        Assert.Contains("WINDOW FaIncomingCostTypeWindow \"费用类型\"", output);
        Assert.Contains("CALL finance.Payment.allIncomingCostType [1]", output);
        Assert.Contains("> click #btn_chg\nCLOSE FaIncomingCostTypeWindow", output);
    }

    [Fact]
    public void OrderCheckMatchesAnOrderWithItsWaybillAndSaysWhatWentWrong()
    {
        var output = HostRunner.Run(@"{""calls"": {""wms.stockout.Sales.getTrade"": {""json_value"": ""{\""trade_no\"":\""JY1\"",\""logistics_no\"":\""SF1\"",\""logistics_name\"":\""顺丰\"",\""receiver_name\"":\""李四\"",\""receiver_area\"":\""北京\"",\""receiver_address\"":\""某路2号\"",\""stockout_id\"":55}""}}}",
            "open StockSalesOrderConsistencyCheckWindow", "click #btn_confirm", "dump #txt_error",
            "set #edt_trade_no JY1", "click #btn_confirm", "dump #edt_sendto", "set #edt_trade_no SF1", "click #btn_confirm", "dump #txt_error",
            "set #edt_trade_no JY1", "click #btn_confirm", "set #edt_trade_no JY1", "click #btn_confirm", "dump #txt_error",
            "set #edt_trade_no SF1", "click #btn_confirm", "set #edt_trade_no SF2", "click #btn_confirm", "dump #txt_error", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#txt_error (color:red) \"请扫描订单/物流单(出库单)\"", output);
        Assert.Contains("CALL wms.stockout.Sales.getTrade [\"JY1\",0]", output);
        Assert.Contains("span#edt_sendto[field=receiver_name][fuzzy] \"李***\"", output);
        Assert.Contains("span#txt_error (color:blue) \"订单JY1 和 物流单SF1匹配成功\"", output);
        Assert.Contains("span#txt_error (color:red) \"两次扫描均为订单号！\"", output);
        Assert.Contains("span#txt_error (color:red) \"订单SF2 和 物流单SF1匹配失败\"", output);
    }

    [Fact]
    public void AddressPickerAndLiveReportWorkOnWhatIsChosen()
    {
        var output = HostRunner.Run(@"{""calls"": {""crm.Customer.getAddress"": [{""rec_id"": 12, ""name"": ""张三"", ""mobile"": ""138"", ""address"": ""某路1号""}],
            ""setting.Warehouse.mine"": [{""warehouse_id"": 1, ""name"": ""主仓""}],
            ""wms.stockout.Sales.getUnconsignOrders"": {""json_value"": ""{\""unconsign_count\"":4,\""unprint_count\"":1,\""overtime_count\"":0}""}}}",
            "open CustomerAddressSelectWindow {\"CustomerId\":4}", "click #btn_select", "check #customer_address_list > tr[rec_id=12]", "click #btn_select",
            "open StockSalesLiveReportWindow", "set #sel_warehouse 1", "dump #panel", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL crm.Customer.getAddress [4,\"\"]\n> click #btn_select\nALERT 请选择地址", output);
        Assert.Contains("CLOSE CustomerAddressSelectWindow", output);
        Assert.DoesNotContain("getUnconsignOrders [0]", output);
        Assert.Contains("CALL wms.stockout.Sales.getUnconsignOrders [1]", output);
        Assert.Contains("span[field=unconsign_count] \"4\"", output);
    }
}
