using Xunit;

// Distribution finance: the supplier's recharge, review and account screens, the reseller's
// supplier accounts and recharges, goods stock sync, left-over goods and offline import records.
public class FenxiaoFinanceTests
{
    // A supplier and reseller (role bits 1 and 2) with a merchant number and a mobile on file, and two resellers to choose.
    const string Resellers = @"""fenxiao.account.Account.getBusinessMerchantMobile"": {""json_value"": ""\""13800000000\""""},
        ""fenxiao.account.FenxiaoRelation.allFenxiaoList"": [{""fenxiao_nick_no"": ""FX1"", ""fenxiao_nick_name"": ""甲店""}, {""fenxiao_nick_no"": ""FX2"", ""fenxiao_nick_name"": ""乙店""}]";

    static string Run(string calls, params string[] script)
    {
        return HostRunner.Run(@"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": ""3""}, {""key"": ""fx_nick_no"", ""value"": ""GX001""}]},
            ""calls"": {" + Resellers + (calls == "" ? "" : ", " + calls) + "}}", script);
    }

    [Fact]
    public void SupplierRechargeIsCreatedForTheChosenResellerAndEditedWithItsVersion()
    {
        var output = Run(@"""fenxiao.finance.AccountRecharge.create"": {""json_value"": ""21""},
            ""fenxiao.finance.AccountRecharge.query"": [{""rec_id"": 11, ""order_no"": ""CZ11"", ""type"": 4, ""status"": 30}],
            ""fenxiao.finance.AccountRecharge.getRechargeInfo"": {""rec_id"": 11, ""version_id"": 3, ""fenxiao_nick_no"": ""FX1"", ""type"": 4, ""amount"": 100, ""payment_type"": 8, ""beneficiary_account"": ""6222"", ""remark"": """"}",
            "open ProviderRechargeCheckWindow", "click #btn_new_recharge",
            "set #fenxiao_list FX2", "set [field=amount] 500", "set [field=beneficiary_account] 6222-01", "set [field=remark] 预付", "click #btn_save",
            "check #flow_order_list > tr[rec_id=11]", "dblclick #flow_order_list > tr[rec_id=11]", "dump #payment_div", "set [field=remark] 调整", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.create [\"{\\\"type\\\":\\\"1\\\",\\\"amount\\\":500,\\\"payment_type\\\":\\\"8\\\",\\\"beneficiary_account\\\":\\\"6222-01\\\",\\\"remark\\\":\\\"\\\\u9884\\\\u4ed8\\\",\\\"fenxiao_nick_no\\\":\\\"FX2\\\",\\\"fenxiao_nick_name\\\":\\\"\\\\u4e59\\\\u5e97\\\"}\"]", output);
        // A credit change (type 4) hides the payment and attachment parts and sends a fixed payment type and a blank account.
        Assert.Contains("div#payment_div (display:none)", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.update [11,\"{\\\"type\\\":\\\"4\\\",\\\"amount\\\":100,\\\"payment_type\\\":10,\\\"beneficiary_account\\\":\\\" \\\"", output);
        Assert.Contains("\\\"version_id\\\":3}\"]\nALERT 保存成功！\nCLOSE ProviderRechargeEditWindow 1", output);
    }

    [Fact]
    public void RechargeReviewSendsTheCheckedOrdersAndListsTheFailures()
    {
        var output = Run(@"""fenxiao.finance.AccountRecharge.query"": [{""rec_id"": 11, ""order_no"": ""CZ11"", ""type"": 1, ""status"": 30}, {""rec_id"": 12, ""order_no"": ""CZ12"", ""type"": 8, ""status"": 30}],
            ""fenxiao.finance.AccountRecharge.check"": {""json_value"": ""[{\""order_id\"":11,\""order_no\"":\""CZ11\"",\""error\"":\""余额不足\""}]""}",
            "open ProviderRechargeCheckWindow", "click #btn_check",
            "check #flow_order_list > tr[rec_id=12]", "dblclick #flow_order_list > tr[rec_id=12]",
            "check #flow_order_list > tr[rec_id=11]", "answer no", "click #btn_check", "click #btn_check", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.query [\"{\\\"status\\\":30}\"]", output);
        Assert.Contains("> click #btn_check\nALERT 请选择申请单！", output);
        Assert.Contains("ALERT 分销商新建的充值单不可编辑", output);
        Assert.DoesNotContain("OPEN ProviderRechargeEditWindow", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.finance.AccountRecharge.check"));
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.check [\"[11,12]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("tr[rec_id=11]\n      td[field=order_no][first] \"CZ11\"\n      td[field=error] \"余额不足\"", output);
    }

    [Fact]
    public void SupplierAccountsFreezeCreditAndSetPaymentDaysOfTheCheckedResellers()
    {
        var output = Run(@"""fenxiao.finance.AccountRecharge.queryFxAccount"": [{""fenxiao_nick_no"": ""FX1"", ""fenxiao_nick_name"": ""甲店""}, {""fenxiao_nick_no"": ""FX2"", ""fenxiao_nick_name"": ""乙店""}],
            ""fenxiao.finance.AccountRecharge.fxCreditForzen"": {""json_value"": ""[{\""fenxiao_nick_name\"":\""乙店\"",\""error_msg\"":\""无授信\""}]""},
            ""fenxiao.finance.AccountRecharge.creditTermView"": {""json_value"": ""\""{\\\""charge_off_day\\\"":5,\\\""repayment_delay_day\\\"":10}\""""}",
            "open ProviderFinanceMgrWindow", "set [qp=fenxiao_nick_name] FX2", "click #btn_search",
            "click #btn_forzen_credit", "check #fenxiao_list > tr[data-fenxiao_nick_no]", "click #btn_forzen_credit", "close",
            "check #fenxiao_list > tr[data-fenxiao_nick_no=FX1]", "click #btn_setting_payment_days_strategy",
            "dump [field=fenxiao_nick_name]", "dump [field=repayment_delay_day] > caption", "set [field=charge_off_day] 6", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.queryFxAccount [\"{\\\"fenxiao_nick_name\\\":\\\"\\\\u4e59\\\\u5e97\\\"}\"]", output);
        Assert.Contains("> click #btn_forzen_credit\nALERT 请选择要冻结授信的分销商", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxCreditForzen [\"{\\\"FX1\\\":\\\"\\\\u7532\\\\u5e97\\\",\\\"FX2\\\":\\\"\\\\u4e59\\\\u5e97\\\"}\",1,\"\"]\nOPEN ErrorListWindow", output);
        // With one reseller checked its terms are read and shown; the save sends the checked resellers only.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.creditTermView [\"FX1\"]", output);
        Assert.Contains("div[field=fenxiao_nick_name] \"甲店；\"", output);
        Assert.Contains("caption \"10\"", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.creditTermCreat [\"[\\\"FX1\\\"]\",\"6\",\"10\"]\nALERT 保存成功\nCLOSE PaymentDaysStrategyWindow 1", output);
    }

    // The reseller's suppliers: GX9 pushes orders normally, GX8 is a top-speed supplier.
    const string Suppliers = @"""fenxiao.account.FenxiaoRelation.queryProviderList"": [
        {""provider_nick_no"": ""GX9"", ""provider_nick_name"": ""好物"", ""provider_real_nick_name"": ""好物供销"", ""auth_status"": 70, ""auth_mode"": 1},
        {""provider_nick_no"": ""GX8"", ""provider_nick_name"": ""极速"", ""provider_real_nick_name"": ""极速供销"", ""auth_status"": 70, ""auth_mode"": 2}]";

    [Fact]
    public void ResellerRechargesItsSupplierOfflineAndOnline()
    {
        var output = Run(Suppliers + @",
            ""fenxiao.finance.AccountRecharge.fxOnlineRechargeCheckAccount"": {""json_value"": ""{\""payAccountStatus\"":0,\""miniAmount\"":100}""},
            ""fenxiao.finance.AccountRecharge.fxOnlineRecharge"": {""json_value"": ""{\""payCode\"":\""http://pay/qr1\"",\""payNumber\"":\""P77\""}""},
            ""fenxiao.finance.AccountRecharge.fxOnlineRechargeResult"": {""json_value"": ""{\""status\"":3}""}",
            "open MyProviderAccountMgrWindow", "check #provider_list > tr[data-provider_nick_no=GX8]", "click #btn_account_recharge_create",
            "check #provider_list > tr[data-provider_nick_no=GX9]", "click #btn_account_recharge_create",
            "set [field=amount] 300", "click #btn_save", "set [field=beneficiary_account] 6222", "click #btn_save",
            "click #btn_account_recharge_online_create", "set [field=amount] 50", "click #btn_pay", "set [field=amount] 150", "click #btn_pay",
            "dump #bar_code", "answer no", "wait 6000", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 极速推单模式无此功能", output);
        Assert.Contains("> click #btn_save\nALERT 收款账号不能为空！", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxApplyCreateRecharge [\"{\\\"type\\\":\\\"8\\\",\\\"amount\\\":300,\\\"payment_type\\\":\\\"8\\\",\\\"beneficiary_account\\\":\\\"6222\\\",\\\"remark\\\":\\\"\\\",\\\"provider_nick_no\\\":\\\"GX9\\\",\\\"provider_nick_name\\\":\\\"\\\\u597d\\\\u7269\\\"}\"]", output);
        // Online: the supplier's minimum is checked before any payment is asked for, then the payment is polled.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxOnlineRechargeCheckAccount [\"GX9\"]", output);
        Assert.Contains("ALERT 此处最低充值额度为100元", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.finance.AccountRecharge.fxOnlineRecharge ["));
        Assert.Contains("img#bar_code[src=http://pay/qr1]", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxOnlineRechargeResult [\"P77\"]\nCONFIRM 供销商:好物 充值金额:150 充值成功！ -> no\nCLOSE FenxiaoRechargeOnlineEditWindow 1", output);
    }

    [Fact]
    public void ResellerAppliesToSuppliersAndViewsTheirPostageTemplates()
    {
        var output = Run(Suppliers + @",
            ""fenxiao.account.Account.getMerchantInfo"": {""json_value"": ""{\""nick_name\"":\""小店\""}""},
            ""fenxiao.logistics.FenxiaoLogisticsTemple.queryLogisticsTemplate"": {""json_value"": ""[{\""id\"":4,\""name\"":\""江浙沪\"",\""logistics_name\"":\""顺丰\""}]""},
            ""fenxiao.logistics.FenxiaoLogisticsTemple.queryLogisticsTemplateDetail"": [
                {""postage_id"": 1, ""area"": ""1,2"", ""weight_begin"": 0, ""weight_end"": 1.5, ""first_weight"": 1, ""first_fee"": 8, ""additional_weight"": 1, ""additional_fee"": 2, ""trunc_mode"": 1},
                {""postage_id"": 1, ""area"": ""1,2"", ""weight_begin"": 1.5, ""weight_end"": 10, ""first_weight"": 1, ""first_fee"": 10, ""additional_weight"": 1, ""additional_fee"": 3, ""trunc_mode"": 3},
                {""postage_id"": 2, ""area"": ""3"", ""weight_begin"": 0, ""weight_end"": 5, ""first_weight"": 1, ""first_fee"": 12, ""additional_weight"": 1, ""additional_fee"": 4, ""trunc_mode"": 2}],
            ""setting.strategy.LogisticsFee.parseArea"": {""json_value"": ""\""浙江,江苏\""""}",
            "open MyProviderAccountMgrWindow", "click #btn_apply_top_speed", "dump #invite_gx", "click #btn_submit", "set [field=service_code] ABC", "click #btn_submit",
            "click #btn_apply", "set [field=service_code] XYZ", "set [field=remark] 合作", "click #btn_submit",
            "check #provider_list > tr[data-provider_nick_no=GX9]", "click #mnu_cancel_apply", "check #provider_list > tr[data-provider_nick_no=GX9]",
            "click #btn_view_gx_logistics_postage_fee", "check #logistics_list > tr[data-id=4]", "click #logistics_list > tr[data-id=4]", "dump #logistics_fee_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#invite_gx (display:none)", output);
        Assert.Contains("ALERT 分销合作码不能为空", output);
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.applyFenxiao [\"ABC\",\"\",2]", output);
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.applyFenxiao [\"XYZ\",\"合作\",1]", output);
        Assert.Contains("CONFIRM 确定撤销对供应商【好物供销】的申请？ -> yes\nCALL fenxiao.account.FenxiaoRelation.fxBatchCancelApplication [\"[{\\\"provider_nick_no\\\":\\\"GX9\\\",\\\"auth_status\\\":\\\"70\\\"}]\"]", output);
        // Detail rows are grouped by area under one block each, its name asked of the server once.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.LogisticsFee.parseArea"));
        Assert.Contains("span[field=area] \"浙江,江苏\"\n      div.content-rule-list\n        div \"-\"\n          span[field=weight_begin] \"0\"\n          span[field=weight_end] \"1.5\"", output);
        Assert.Contains("span[field=trunc_mode] \"四舍五入\"\n    div.content[data-postage_id=2]", output);
    }
}
