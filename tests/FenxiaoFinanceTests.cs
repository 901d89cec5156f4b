/*
 * Tests for the distribution finance screens. All but one go through Run, whose fixture always
 * carries role mask 3, merchant number GX001, the reseller mobile and two resellers FX1 and FX2,
 * with each test's own replies spliced in. Scripts are passed as plain strings and end in an
 * explicit "quit". Assertions read the transcript: CALL lines with their escaped JSON arguments,
 * prompts and window changes. Prompt counts prove that refused actions reach no server.
 */
using Xunit;

// Distribution finance: the supplier's recharge, review and account screens, the reseller's
// supplier accounts and recharges, goods stock sync, left-over goods and offline import records.
public class FenxiaoFinanceTests
{
    // A supplier and reseller (role bits 1 and 2) with a merchant number and a mobile on file, and two resellers to choose.
    const string Resellers = @"""fenxiao.account.Account.getBusinessMerchantMobile"": {""json_value"": ""\""13800000000\""""},
        ""fenxiao.account.FenxiaoRelation.allFenxiaoList"": [{""fenxiao_nick_no"": ""FX1"", ""fenxiao_nick_name"": ""甲店""}, {""fenxiao_nick_no"": ""FX2"", ""fenxiao_nick_name"": ""乙店""}]";

    /// <summary>
    /// calls is a fragment of JSON object members without braces. An empty string adds nothing;
    /// otherwise a comma joins it after Resellers. For example, Run("", ...) gives a calls object
    /// with only the two shared replies.
    /// </summary>
    static string Run(string calls, params string[] script)
    {
        return HostRunner.Run(@"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": ""3""}, {""key"": ""fx_nick_no"", ""value"": ""GX001""}]},
            ""calls"": {" + Resellers + (calls == "" ? "" : ", " + calls) + "}}", script);
    }

    [Fact]
    public void SupplierRechargeIsCreatedForTheChosenResellerAndEditedWithItsVersion()
    {
        // Creating returns id 21. The list has recharge 11 of type 4 in status 30. Its info
        // carries version_id 3, which the edit must send back.
        var output = Run(@"""fenxiao.finance.AccountRecharge.create"": {""json_value"": ""21""},
            ""fenxiao.finance.AccountRecharge.query"": [{""rec_id"": 11, ""order_no"": ""CZ11"", ""type"": 4, ""status"": 30}],
            ""fenxiao.finance.AccountRecharge.getRechargeInfo"": {""rec_id"": 11, ""version_id"": 3, ""fenxiao_nick_no"": ""FX1"", ""type"": 4, ""amount"": 100, ""payment_type"": 8, ""beneficiary_account"": ""6222"", ""remark"": """"}",
            "open ProviderRechargeCheckWindow", "click #btn_new_recharge",
            "set #fenxiao_list FX2", "set [field=amount] 500", "set [field=beneficiary_account] 6222-01", "set [field=remark] 预付", "click #btn_save",
            "check #flow_order_list > tr[rec_id=11]", "dblclick #flow_order_list > tr[rec_id=11]", "dump #payment_div", "set [field=remark] 调整", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A supplier-made recharge is type 1 with payment type 8. The reseller is picked by number
        // FX2, and the call adds both FX2 and the name 乙店 from allFenxiaoList.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.create [\"{\\\"type\\\":1,\\\"amount\\\":500,\\\"payment_type\\\":8,\\\"beneficiary_account\\\":\\\"6222-01\\\",\\\"remark\\\":\\\"\\\\u9884\\\\u4ed8\\\",\\\"fenxiao_nick_no\\\":\\\"FX2\\\",\\\"fenxiao_nick_name\\\":\\\"\\\\u4e59\\\\u5e97\\\"}\"]", output);
        // A credit change (type 4) hides the payment and attachment parts and sends a fixed payment type and a blank account.
        Assert.Contains("div#payment_div (display:none)", output);
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.update [11,\"{\\\"type\\\":4,\\\"amount\\\":100,\\\"payment_type\\\":10,\\\"beneficiary_account\\\":\\\" \\\"", output);
        // The version from getRechargeInfo is sent last. Then the save alerts and the edit window
        // closes with result 1.
        Assert.Contains("\\\"version_id\\\":3}\"]\nALERT 保存成功！\nCLOSE ProviderRechargeEditWindow 1", output);
    }

    [Fact]
    public void RechargeReviewSendsTheCheckedOrdersAndListsTheFailures()
    {
        // Recharge 11 is type 1 and recharge 12 is type 8, both status 30. The check reply lists a
        // failure for 11.
        var output = Run(@"""fenxiao.finance.AccountRecharge.query"": [{""rec_id"": 11, ""order_no"": ""CZ11"", ""type"": 1, ""status"": 30}, {""rec_id"": 12, ""order_no"": ""CZ12"", ""type"": 8, ""status"": 30}],
            ""fenxiao.finance.AccountRecharge.check"": {""json_value"": ""[{\""order_id\"":11,\""order_no\"":\""CZ11\"",\""error\"":\""余额不足\""}]""}",
            "open ProviderRechargeCheckWindow", "click #btn_check",
            "check #flow_order_list > tr[rec_id=12]", "dblclick #flow_order_list > tr[rec_id=12]",
            "check #flow_order_list > tr[rec_id=11]", "answer no", "click #btn_check", "click #btn_check", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The review window opens on status 30 only.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.query [\"{\\\"status\\\":30}\"]", output);
        // The alert comes right after the first click, before anything is checked.
        Assert.Contains("> click #btn_check\nALERT 请选择申请单！", output);
        // Double-clicking the type 8 row is refused, so no edit window opens.
        Assert.Contains("ALERT 分销商新建的充值单不可编辑", output);
        Assert.DoesNotContain("OPEN ProviderRechargeEditWindow", output);
        // The first check is declined by "answer no", and the second is confirmed, so only one
        // call is made.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.finance.AccountRecharge.check"));
        // Both checked ids are sent in one array, and the failure list opens right after.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.check [\"[11,12]\"]\nOPEN ErrorListWindow", output);
        // The failure row is keyed by its order_id and shows order_no and error.
        Assert.Contains("tr[rec_id=11]\n      td[field=order_no][first] \"CZ11\"\n      td[field=error] \"余额不足\"", output);
    }

    [Fact]
    public void SupplierAccountsFreezeCreditAndSetPaymentDaysOfTheCheckedResellers()
    {
        // Two reseller accounts are listed. Freezing reports a failure for 乙店. creditTermView's
        // json_value is a JSON string that itself holds JSON, with charge-off day 5 and delay 10.
        var output = Run(@"""fenxiao.finance.AccountRecharge.queryFxAccount"": [{""fenxiao_nick_no"": ""FX1"", ""fenxiao_nick_name"": ""甲店""}, {""fenxiao_nick_no"": ""FX2"", ""fenxiao_nick_name"": ""乙店""}],
            ""fenxiao.finance.AccountRecharge.fxCreditForzen"": {""json_value"": ""[{\""fenxiao_nick_name\"":\""乙店\"",\""error_msg\"":\""无授信\""}]""},
            ""fenxiao.finance.AccountRecharge.creditTermView"": {""json_value"": ""\""{\\\""charge_off_day\\\"":5,\\\""repayment_delay_day\\\"":10}\""""}",
            "open ProviderFinanceMgrWindow", "set [qp=fenxiao_nick_name] FX2", "click #btn_search",
            "click #btn_forzen_credit", "check #fenxiao_list > tr[data-fenxiao_nick_no]", "click #btn_forzen_credit", "close",
            "check #fenxiao_list > tr[data-fenxiao_nick_no=FX1]", "click #btn_setting_payment_days_strategy",
            "dump [field=fenxiao_nick_name]", "dump [field=repayment_delay_day] > caption", "set [field=charge_off_day] 6", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Picking FX2 in the name filter sends that reseller's name 乙店.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.queryFxAccount [\"{\\\"fenxiao_nick_name\\\":\\\"\\\\u4e59\\\\u5e97\\\"}\"]", output);
        // Freezing with nothing checked only alerts.
        Assert.Contains("> click #btn_forzen_credit\nALERT 请选择要冻结授信的分销商", output);
        // Freezing sends the checked resellers as a number-to-name map, then 1 and an empty
        // string, and opens the failure list.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxCreditForzen [\"{\\\"FX1\\\":\\\"\\\\u7532\\\\u5e97\\\",\\\"FX2\\\":\\\"\\\\u4e59\\\\u5e97\\\"}\",1,\"\"]\nOPEN ErrorListWindow", output);
        // With one reseller checked its terms are read and shown; the save sends the checked resellers only.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.creditTermView [\"FX1\"]", output);
        // The chosen names are shown each followed by a full-width semicolon.
        Assert.Contains("div[field=fenxiao_nick_name] \"甲店；\"", output);
        // The delay of 10 read from creditTermView is shown in the caption.
        Assert.Contains("caption \"10\"", output);
        // Saving sends the reseller array, the edited charge-off day 6 and the unchanged delay 10.
        // It then alerts and closes with result 1.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.creditTermCreat [\"[\\\"FX1\\\"]\",6,10]\nALERT 保存成功\nCLOSE PaymentDaysStrategyWindow 1", output);
    }

    // The reseller's suppliers: GX9 pushes orders normally, GX8 is a top-speed supplier.
    const string Suppliers = @"""fenxiao.account.FenxiaoRelation.queryProviderList"": [
        {""provider_nick_no"": ""GX9"", ""provider_nick_name"": ""好物"", ""provider_real_nick_name"": ""好物供销"", ""auth_status"": 70, ""auth_mode"": 1},
        {""provider_nick_no"": ""GX8"", ""provider_nick_name"": ""极速"", ""provider_real_nick_name"": ""极速供销"", ""auth_status"": 70, ""auth_mode"": 2}]";

    [Fact]
    public void ResellerRechargesItsSupplierOfflineAndOnline()
    {
        // GX8 uses auth_mode 2 and GX9 auth_mode 1. The online check reports a minimum of 100. The
        // payment reply gives a code and payment number P77, and the result reply has status 3.
        // "wait 6000" lets the payment be polled before quit.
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
        // Recharging the top-speed supplier GX8 is refused.
        Assert.Contains("ALERT 极速推单模式无此功能", output);
        // The first save has an amount but no receiving account.
        Assert.Contains("> click #btn_save\nALERT 收款账号不能为空！", output);
        // A reseller's offline recharge is type 8 and names the supplier by number and short name.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxApplyCreateRecharge [\"{\\\"type\\\":8,\\\"amount\\\":300,\\\"payment_type\\\":8,\\\"beneficiary_account\\\":\\\"6222\\\",\\\"remark\\\":\\\"\\\",\\\"provider_nick_no\\\":\\\"GX9\\\",\\\"provider_nick_name\\\":\\\"\\\\u597d\\\\u7269\\\"}\"]", output);
        // Online: the supplier's minimum is checked before any payment is asked for, then the payment is polled.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxOnlineRechargeCheckAccount [\"GX9\"]", output);
        // An amount of 50 is below the minimum of 100 and is refused.
        Assert.Contains("ALERT 此处最低充值额度为100元", output);
        // Only the amount of 150 starts an online payment.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.finance.AccountRecharge.fxOnlineRecharge ["));
        // The returned payment code becomes the image source.
        Assert.Contains("img#bar_code[src=http://pay/qr1]", output);
        // The poll sends the payment number. Status 3 brings a success confirm naming the supplier
        // and amount, and the window closes with 1 even though the confirm is declined.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxOnlineRechargeResult [\"P77\"]\nCONFIRM 供销商:好物 充值金额:150 充值成功！ -> no\nCLOSE FenxiaoRechargeOnlineEditWindow 1", output);
    }

    [Fact]
    public void ActiveTopSpeedSupplierShowsItsStatusAndOpensItsGoods()
    {
        var output = Run(Suppliers, "open MyProviderAccountMgrWindow", "dump #provider_list > tr[data-provider_nick_no=GX8] > td[field=auth_status]",
            "check #provider_list > tr[data-provider_nick_no=GX8]", "click #mnu_query_provider_goods", "quit");
        Assert.DoesNotContain("ERROR", output);
        // auth_status 70 is shown as 已生效.
        Assert.Contains("td[field=auth_status] \"已生效\"", output);
        // Querying goods of the top-speed supplier opens the top-speed goods window modally.
        Assert.Contains("OPEN TopSpeedGoodsWindow modal", output);
    }

    [Fact]
    public void ResellerAppliesToSuppliersAndViewsTheirPostageTemplates()
    {
        // Two postage blocks: postage 1 has two weight ranges with trunc modes 1 and 3, and
        // postage 2 has one range with mode 2. parseArea always returns the same names. The script
        // applies twice, cancels the GX9 application, and opens template 4's details.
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
        // The top-speed apply dialog hides the invite section.
        Assert.Contains("div#invite_gx (display:none)", output);
        // An empty code is refused.
        Assert.Contains("ALERT 分销合作码不能为空", output);
        // The top-speed apply sends the code, an empty remark and 2.
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.applyFenxiao [\"ABC\",\"\",2]", output);
        // The ordinary apply sends its code, its remark and 1.
        Assert.Contains("CALL fenxiao.account.FenxiaoRelation.applyFenxiao [\"XYZ\",\"合作\",1]", output);
        // The cancel confirm names provider_real_nick_name; the call sends the nick number and
        // auth_status as a string.
        Assert.Contains("CONFIRM 确定撤销对供应商【好物供销】的申请？ -> yes\nCALL fenxiao.account.FenxiaoRelation.fxBatchCancelApplication [\"[{\\\"provider_nick_no\\\":\\\"GX9\\\",\\\"auth_status\\\":\\\"70\\\"}]\"]", output);
        // Detail rows are grouped by area under one block each, its name asked of the server once.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.LogisticsFee.parseArea"));
        // Each range row keeps all its fields as data attributes. Trunc mode 1 is shown as 向上取整.
        Assert.Contains("span[field=area] \"浙江,江苏\"\n      div.content-rule-list\n        div[data-postage_id=1][data-area=浙江,江苏][data-weight_begin=0][data-weight_end=1.5][data-first_weight=1][data-first_fee=8][data-additional_weight=1][data-additional_fee=2][data-trunc_mode=向上取整] \"-\"\n          span[field=weight_begin] \"0\"\n          span[field=weight_end] \"1.5\"", output);
        // Trunc mode 3 reads 四舍五入 and mode 2 reads 向下取整. Postage 2 also shows 浙江,江苏 because
        // parseArea replies the same for any input.
        Assert.Contains("span[field=trunc_mode] \"四舍五入\"\n    div.content[data-postage_id=2][data-area=浙江,江苏][data-weight_begin=0][data-weight_end=5][data-first_weight=1][data-first_fee=12][data-additional_weight=1][data-additional_fee=4][data-trunc_mode=向下取整]", output);
    }

    [Fact]
    public void FlowAndRechargeRecordsFollowTheCheckedSupplierOrReseller()
    {
        // The reseller side opens FenxiaoFinanceMgrWindow with one supplier GX9. The supplier side
        // opens ProviderFinanceMgrWindow with one reseller FX1. The statistics window then
        // switches its query mode.
        var output = Run(@"""fenxiao.account.Account.queryFenxiaoList"": [{""provider_nick_no"": ""GX9"", ""provider_nick_name"": ""好物""}],
            ""fenxiao.finance.AccountRecharge.queryFxAccount"": [{""fenxiao_nick_no"": ""FX1"", ""fenxiao_nick_name"": ""甲店""}]",
            "open FenxiaoFinanceMgrWindow", "click #btn_query_checked_order", "check #provider_list > tr[data-provider_nick_no]",
            "click #btn_query_checked_order", "close", "click #btn_query_order", "close",
            "open ProviderFinanceMgrWindow", "check #fenxiao_list > tr[data-fenxiao_nick_no=FX1]", "click #btn_query_checked_order",
            "dump #fenxiao_name_list", "set #fenxiao_options FX1", "set #start_date 2026-12-01 00:00:00", "click #btn_search", "close",
            "open FenxiaoStatisticsAmount", "click #opt_query_mode > option[mode=1]", "dump #btn_query_type", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Checked flow with no row checked only alerts.
        Assert.Contains("ALERT 请选中列表的一行", output);
        // The reseller's side (type 1) filters by the supplier; the supplier's side (type 0) by the resellers picked.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxQueryCheckedFlow [\"{\\\"type\\\":1,\\\"provider_nick_no\\\":\\\"GX9\\\"}\"]", output);
        // The recharge list also filters by the checked supplier.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.fxQueryRechargeList [\"{\\\"provider_nick_no\\\":\\\"GX9\\\"}\"]", output);
        // The hidden reseller name list opens, showing the checked reseller as name-number.
        Assert.Contains("div#fenxiao_name_list[style=display:none] (display:block)\n    widget[type=text]#fenxiao_list = 甲店-FX1", output);
        // The supplier-side query sends the typed start_time before the type and the reseller.
        Assert.Contains("CALL fenxiao.finance.AccountRecharge.gxQueryCheckedFlow [\"{\\\"start_time\\\":\\\"2026-12-01 00:00:00\\\",\\\"type\\\":0,\\\"fenxiao_nick_no\\\":\\\"FX1\\\"}\"]", output);
        // The statistics window attaches its group-by-day method to the table and queries it with
        // an empty filter.
        Assert.Contains("XCALL table#fenxiao_account_list[fixedrows=1] attach [\"fenxiao.finance.AccountRecharge.statisticsFxAccountAmountQueryGroupDay\"]\nCALL fenxiao.finance.AccountRecharge.statisticsFxAccountAmountQueryGroupDay [\"{}\"]", output);
        // Choosing mode 1 relabels the query button.
        Assert.Contains("button#btn_query_type \"按分销商+日期统计\"", output);
    }

    [Fact]
    public void ResellerLogisticsAreSearchedAndEachTypeIsMappedOnce()
    {
        // The literal ends inside the second row's logistics_type, so each caller appends the type
        // and closing brackets. "3}]" makes both rows type 3; "5}]" gives 3 and 5.
        const string relations = @"""fenxiao.logistics.LogisticsRelation.getLogisticsRelation"": [{""logistics_code"": ""SF"", ""logistics_name"": ""顺丰"", ""logistics_type"": 3}, {""logistics_code"": ""YTO"", ""logistics_name"": ""圆通"", ""logistics_type"": ";
        // Two codes mapped to type 3 are refused before any update.
        var refused = Run(relations + "3}]", "open FxLogisticsRelationWindow", "click #btn_save", "quit");
        Assert.Contains("ALERT 物流类别重复指定", refused);
        Assert.DoesNotContain("CALL fenxiao.logistics.LogisticsRelation.update", refused);
        var output = Run(relations + "5}]", "open FxLogisticsRelationWindow", "click #btn_save",
            "open FXLogisticsMgrWindow", "set [qp=fenxiao_nick_name] FX2", "click #btn_search", "click #total_click", "dump #total_postage", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Each pair sends its type as a string with the code, and the save alerts.
        Assert.Contains("CALL fenxiao.logistics.LogisticsRelation.update [\"[{\\\"logistics_type\\\":\\\"3\\\",\\\"logistics_code\\\":\\\"SF\\\"},{\\\"logistics_type\\\":\\\"5\\\",\\\"logistics_code\\\":\\\"YTO\\\"}]\"]\nALERT 保存成功!", output);
        // The search sends the reseller's name for FX2 and is_fenxiao as the string "1".
        Assert.Contains("CALL finance.settle.Logistics.queryFxLogistics [\"{\\\"fenxiao_nick_name\\\":\\\"\\\\u4e59\\\\u5e97\\\",\\\"is_fenxiao\\\":\\\"1\\\"}\"]", output);
        // With no rows counted the totals are zeros and not asked of the server.
        Assert.DoesNotContain("queryTotalLogistics", output);
        // The unclicked total shows 0.
        Assert.Contains("span#total_postage \"0\"", output);
    }

    [Fact]
    public void DistributionSettingsSaveOnlyTheChangedKeysAndCheckTheMerchantProfile()
    {
        // SysSetting.get gives "2", matching the category limit the alert names. The right check
        // passes. getBatch holds the warning switch on at price 9.5 and both fee switches off. The
        // service code is C123, and a regenerated code is C456.
        var output = Run(@"""setting.SysSetting.get"": {""value"": ""2""}, ""setting.EmployeeRights.hasRight"": {""json_value"": ""true""},
            ""setting.SysSetting.getBatch"": {""json_value"": ""{\""fx_is_warn_state\"":\""1\"",\""fx_warn_price\"":\""9.5\"",\""gx_logistics_fee_recompute\"":\""0\"",\""fx_logistics_fee_by_fx\"":\""0\""}""},
            ""fenxiao.account.Account.getServiceCode"": {""json_value"": ""\""C123\""""}, ""fenxiao.account.Account.generateServiceCode"": {""json_value"": ""\""C456\""""},
            ""fenxiao.account.Account.getMerchantInfo"": {""json_value"": ""{\""nick_name\"":\""好物供销\""}""},
            ""fenxiao.account.Account.queryBusinessMerchant"": {""json_value"": ""{\""company_name\"":\""好物\"",\""mobile\"":\""138\""}""}",
            "open FenxiaoSettingWindow", "click #btn_fenxiao_code", "dump [field=fx_service_code]", "click #gx_logistics_fee_recompute", "click #btn_save",
            "open FenxiaoSettingWindow", "answer no", "click #fx_logistics_fee_by_fx", "dump #fx_logistics_fee_by_fx", "close",
            "open FenxiaoFxSettingWindow", "click [key=fx_is_warn_state]", "dump [key=fx_warn_price]", "click [key=fx_is_warn_state]", "set [key=fx_warn_price] 8.8", "click #btn_save",
            "open FenxiaoSetBaseInfoWindow", "click #btn_save", "set [field=category_id] 1,2,3", "click #btn_save", "set [field=category_id] 2,4", "click #btn_save",
            "open FenxiaoInviteWindow", "click #btn_copy_send", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Regenerating replaces the shown code with C456.
        Assert.Contains("widget[type=text][field=fx_service_code][readonly] = C456", output);
        // Only the clicked key is saved, with 1.
        Assert.Contains("CALL fenxiao.account.Account.setConfig [\"gx_logistics_fee_recompute\",1]\nALERT 保存成功", output);
        // The second settings window changes only a switch whose confirm is declined, so nothing
        // more is saved.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.account.Account.setConfig"));
        // A declined change of the fee mode puts the box back.
        Assert.Contains("#fx_logistics_fee_by_fx[key=fx_logistics_fee_by_fx][changed] = false", output);
        // Turning the price warning off locks the warning price; on again, both are saved together.
        Assert.Contains("widget[type=decimal][key=fx_warn_price][disabled][readonly] = 9.5 {disabled,readonly}", output);
        // Both warning keys are sent together as strings.
        Assert.Contains("CALL fenxiao.account.Account.setFxConfig [\"{\\\"fx_is_warn_state\\\":\\\"1\\\",\\\"fx_warn_price\\\":\\\"8.8\\\"}\"]", output);
        // The main categories: at least one, at most the configured count.
        Assert.Contains("ALERT 主营类名不允许为空", output);
        // Three categories are one over the limit.
        Assert.Contains("ALERT 主营类名最多选2项", output);
        // Only the save with two categories calls the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.account.Account.setBusinessMerchant"));
        // Categories are sent as a number array together with the company and mobile from
        // queryBusinessMerchant.
        Assert.Contains("CALL fenxiao.account.Account.setBusinessMerchant [\"{\\\"company_name\\\":\\\"\\\\u597d\\\\u7269\\\",\\\"mobile\\\":\\\"138\\\",\\\"category_id\\\":[2,4]}\"]", output);
        // The invite text uses the merchant name and the code from getServiceCode, C123, not the
        // regenerated C456.
        Assert.Contains("CLIPBOARD 好物供销邀请您成为分销商\n请登录ERP，在分销-我的供销商中申请合作\n申请时填写合作码,合作码：C123", output);
    }

    [Fact]
    public void GoodsStockIsSyncedToTheChosenResellersAndARuleKeepsItsConditionMask()
    {
        // Goods 7 syncs and goods 8 has sync closed. Rule 40 belongs to 甲店. The sync reports a
        // failure for 7. Rule mask 524293 is bit 19 plus bits 0 and 2, so conditions 1 and 3 are
        // ticked and 20 is not.
        var output = Run(@"""fenxiao.sync.FenxiaoGoods.query"": [{""rec_id"": 7, ""spec_no"": ""A1"", ""is_disable_syn"": ""否""}, {""rec_id"": 8, ""spec_no"": ""A2"", ""is_disable_syn"": ""是""}],
            ""fenxiao.sync.FenxiaoStockSyncRule.querySyncRules"": [{""rec_id"": 40, ""fenxiao_nick_name"": ""甲店"", ""rule_no"": ""R1""}],
            ""fenxiao.sync.FenxiaoStockSyncRule.manualGoodsStockSync"": {""json_value"": ""[{\""order_id\"":7,\""order_no\"":\""A1\"",\""error\"":\""库存不足\""}]""},
            ""fenxiao.sync.FenxiaoStockSyncRule.getSynRule"": {""fenxiao_nick_name"": ""甲店"", ""is_disable_syn"": 0, ""stock_syn_mask"": 524293, ""stock_syn_percent"": 100, ""stock_syn_min"": 0, ""stock_syn_max"": 0, ""suite_cal_type"": 1},
            ""setting.Warehouse.mine"": [{""id"": 1, ""name"": ""主仓""}, {""id"": 2, ""name"": ""分仓""}]",
            "open FenxiaoGoodsWindow", "set [qp=spec_no] A", "click #btn_search", "click #mnu_syn_stock",
            "check #fenxiao_goods_list > tr[rec_id=8]", "click #mnu_stock_calc_try",
            "click #fenxiao_goods_list > tr[rec_id=7]", "check #fenxiao_goods_list > tr[rec_id=8]", "click #mnu_syn_stock",
            "click #btn_save", "set [field=fenxiao_list] FX2", "click #btn_save", "close",
            "check #syn_rule_list > tr[rec_id=40]", "click #mnu_goods_chg_rule", "dump #condition",
            "click widget[name=bUserRule][value=1]", "set [field=stock_syn_warehouses] 1,2", "set [field=stock_syn_min] 10", "set [field=stock_syn_max] 5", "click #btn_save",
            "set [field=stock_syn_max] 0", "click #condition > div > widget[stock=2]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search sends the filter and three nulls.
        Assert.Contains("CALL fenxiao.sync.FenxiaoGoods.query [\"{\\\"spec_no\\\":\\\"A\\\"}\",null,null,null]", output);
        // Syncing with nothing selected only alerts.
        Assert.Contains("ALERT 请选中分销货品", output);
        // Trying the calculation on goods 8, whose sync is closed, is refused.
        Assert.Contains("ALERT 分销货品已关闭库存同步", output);
        // Clicking goods 7 loads its rules by rec_id.
        Assert.Contains("CALL fenxiao.sync.FenxiaoStockSyncRule.querySyncRules [7]", output);
        // The sync dialog's first save has no reseller chosen.
        Assert.Contains("> click #btn_save\nALERT 请选择分销商", output);
        // The sync sends the clicked goods 7 and the checked goods 8 with the chosen resellers,
        // then lists failures.
        Assert.Contains("CALL fenxiao.sync.FenxiaoStockSyncRule.manualGoodsStockSync [\"[7,8]\",\"[\\\"FX2\\\"]\"]\nOPEN ErrorListWindow", output);
        // Bit n-1 of the mask ticks condition n, and bit 19 set means condition 20 (sync) is not ticked.
        Assert.Contains("widget[type=checkbox][stock=1] = true {checked}\n    div \"采购在途\"\n      widget[type=checkbox][stock=2] = false\n    div \"待审核\"\n      widget[type=checkbox][stock=3] = true {checked}", output);
        Assert.Contains("widget[type=checkbox][stock=20] = false", output);
        // A minimum of 10 over a maximum of 5 is refused.
        Assert.Contains("ALERT 最大库存必须大于最小库存", output);
        // Only the save after clearing the maximum reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.sync.FenxiaoStockSyncRule.updateFenxiaoGoodsSync"));
        // Ticking condition 2 sets bit 1: 524293 + 2 = 524295. The call sends goods 7, rule 40,
        // the warehouses, min 10 and max 0, rec_id 0 and an empty rule_no. The window closes with
        // 1.
        Assert.Contains("CALL fenxiao.sync.FenxiaoStockSyncRule.updateFenxiaoGoodsSync [7,40,\"{\\\"suite_cal_type\\\":1,\\\"stock_syn_mask\\\":524295,\\\"stock_syn_warehouses\\\":[1,2],\\\"stock_syn_percent\\\":100,\\\"stock_syn_plus\\\":null,\\\"stock_syn_min\\\":10,\\\"stock_syn_max\\\":0,\\\"rec_id\\\":0,\\\"rule_no\\\":\\\"\\\"}\"]\nCLOSE FenxiaoSyncRuleEditWindow 1", output);
        Assert.Contains("ALERT 设置成功", output);
    }

    [Fact]
    public void SlowGoodsBecomeLeftOverGoodsAtAPriceOrADiscountBetweenZeroAndOne()
    {
        // A non-empty SysSetting.get value is given. Setting the left-over goods reports 31 as
        // done and 32 as already left-over. The script tries a 5-decimal price, a good price, then
        // discounts 1.5, 0 and 0.85.
        var output = Run(@"""setting.SysSetting.get"": {""value"": ""1""},
            ""purchase.PurchaseAlarm.queryPurchaseAlarmLeftGoods"": [{""rec_id"": 31, ""spec_no"": ""S31""}, {""rec_id"": 32, ""spec_no"": ""S32""}],
            ""fenxiao.leftOverGoods.FxLeftOverGoods.setSysLeftOverGoods"": [{""order_id"": 31, ""order_no"": ""S31"", ""error"": """"}, {""order_id"": 32, ""order_no"": ""S32"", ""error"": ""已是尾货""}]",
            "open LeftOverGoodsSuggestWindow", "click #btn_sure", "check #left_over_goods_list > tr[rec_id]", "click #btn_sure",
            "set #fx_left_over_goods_price 12.34567", "click #btn_save", "set #fx_left_over_goods_price 12.5", "click #btn_save",
            "set [field=fx_left_over_goods_type] 3", "click widget[name=left_over_price_type][value=2]",
            "set #fx_left_over_goods_discount 1.5", "click #btn_save", "set #fx_left_over_goods_discount 0", "click #btn_save",
            "set #fx_left_over_goods_discount 0.85", "click #btn_save", "dump #span_msg", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Confirming with nothing checked only alerts.
        Assert.Contains("ALERT 请选择要转尾货的货品", output);
        // The price 12.34567 has five decimals and is refused.
        Assert.Contains("ALERT 请填写尾货价(小数点后保留4位)", output);
        // The price 12.5 passes, but no type is chosen yet.
        Assert.Contains("ALERT 请选择尾货类型", output);
        // Both 1.5 and 0 are refused, so only 0.85 is accepted.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请正确填写折扣率(0~1之间的小数，小数点后保留4位)"));
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.leftOverGoods"));
        // The price type 2 call sends the chosen type 3 as tag_type, price 0.0, discount type 1
        // and discount 0.85.
        Assert.Contains("CALL fenxiao.leftOverGoods.FxLeftOverGoods.setSysLeftOverGoods [\"[31,32]\",\"{\\\"remark\\\":\\\"\\\",\\\"tag_type\\\":3,\\\"left_over_price_type\\\":2,\\\"fx_left_over_price\\\":0.0,\\\"fx_left_over_goods_discount_type\\\":1,\\\"fx_left_over_goods_discount\\\":0.85}\"]", output);
        // The summary counts the empty error as a success and the non-empty one as a failure.
        Assert.Contains("div#span_msg (display:block) \"已成功设置尾货商品1个，设置失败1个,具体失败原如下：\"", output);
    }

    [Fact]
    public void LeftOverGoodsWithoutAPriceRuleAskTheSupplierProfileAndPostage()
    {
        // Role mask 2 only, and the setting value is empty. Spec info covers 31 and 32, where 32
        // has no retail price. No postage fee is on file, so a postage is asked for.
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""fx_role_mask"", ""value"": ""2""}]}, ""calls"": {""setting.SysSetting.get"": {""value"": """"},
            ""purchase.PurchaseAlarm.queryPurchaseAlarmLeftGoods"": [{""rec_id"": 31, ""spec_no"": ""S31""}],
            ""goods.GoodsSpec.queryLeftOverGoodsInfoBySpecIdList"": [{""spec_id"": 31, ""retail_price"": 20}, {""spec_id"": 32, ""retail_price"": 0}],
            ""fenxiao.logistics.FenxiaoLogisticsFee.isExitFenxiaologisticsFee"": {""json_value"": ""false""},
            ""fenxiao.leftOverGoods.FxLeftOverGoods.setSysLeftOverGoodsWithPrice"": [{""order_no"": ""S31"", ""error"": """"}]}}",
            "open LeftOverGoodsSuggestWindow", "check #left_over_goods_list > tr[rec_id=31]", "click #btn_sure",
            "dump #left_over_goods_list > tr[data-spec_id=32]", "set [field=company_name] 好物公司", "set [field=mobile] 139",
            "check #left_over_goods_list > tr[data-spec_id=31]", "click #btn_apply_all", "click #btn_set",
            "set [field=default_logistics_postage] 100000", "click #btn_set", "set [field=default_logistics_postage] 8", "click #btn_set", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The info query sends only the checked spec 31.
        Assert.Contains("CALL goods.GoodsSpec.queryLeftOverGoodsInfoBySpecIdList [\"[31]\"]", output);
        // Rows with retail price 0 are red.
        Assert.Contains("tr[data-spec_id=32][data-retail_price=0] (color:red)", output);
        // A missing postage is refused.
        Assert.Contains("ALERT 请填写尾货分销订单邮费金额（0~99999之间）", output);
        // 100000 is above 99999 and is refused.
        Assert.Contains("ALERT 尾货分销订单邮费金额需要在0~99999之间", output);
        // The nick name follows the company name until edited; the checked row's price goes to every row.
        Assert.Contains("CALL fenxiao.leftOverGoods.FxLeftOverGoods.setSysLeftOverGoodsWithPrice [1,\"{\\\"company_name\\\":\\\"\\\\u597d\\\\u7269\\\\u516c\\\\u53f8\\\",\\\"nick_name\\\":\\\"\\\\u597d\\\\u7269\\\\u516c\\\\u53f8\\\",\\\"mobile\\\":\\\"139\\\"}\",\"[{\\\"leftover_stock_price\\\":\\\"20.0\\\",\\\"spec_id\\\":\\\"31\\\"},{\\\"leftover_stock_price\\\":\\\"20.0\\\",\\\"spec_id\\\":\\\"32\\\"}]\",\"{\\\"tag_type\\\":7,\\\"remark\\\":\\\"\\\"}\",0,\"8\"]\nALERT 设置成功", output);
        // Success closes the suggestion window.
        Assert.Contains("CLOSE LeftOverGoodsSuggestWindow", output);
    }

    [Fact]
    public void OfflineImportRecordsOfTheLastThirtyDaysAreRefreshedAndTheirFailuresRetried()
    {
        // Record 5 (IMP5) has failures 51 (price 3, quantity 3) and 52 (price 10, quantity 2). The
        // script refreshes, re-imports and opens details, then retries twice and force-imports one
        // row and all rows.
        var output = Run(@"""fenxiao.offlineFx.OfflineFxRecord.queryRecord"": [{""rec_id"": 5, ""import_no"": ""IMP5"", ""success_count"": 3, ""fail_count"": 2}],
            ""fenxiao.offlineFx.OfflineFxRecord.queryCountInfo"": {""json_value"": ""{\""success_trade_count\"":3,\""fail_trade_count\"":2}""},
            ""fenxiao.offlineFx.OfflineFxRecord.queryRecordFailDetail"": [{""rec_id"": 51, ""src_tid"": ""T51"", ""fx_nick_no"": ""FX1"", ""assign_price"": 3, ""num"": 3, ""message"": ""余额不足""},
                {""rec_id"": 52, ""src_tid"": ""T52"", ""fx_nick_no"": ""FX2"", ""assign_price"": 10, ""num"": 2, ""message"": ""货品未关联""}]",
            "open OfflineRecordWindow", "click #offline_fx_record_list > tr[rec_id=5] > .refresh", "click #offline_fx_record_list > tr[rec_id=5] > .again",
            "click #offline_fx_record_list > tr[rec_id=5] > .detail", "dump .fail_count", "click #btn_import_again",
            "check #fail_result_list > tr[rec_id=51]", "check #fail_result_list > tr[rec_id=52]", "click #fail_result_list > .header", "dump #select_amount",
            "answer no", "click #btn_import_again", "click #btn_import_again",
            "click #fail_result_list > tr[rec_id=52] #force_import_operate", "click #btn_all_force_import", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The pattern pulls ct_from and ct_to out of the first queryRecord filter.
        var window = System.Text.RegularExpressions.Regex.Match(output, "queryRecord \\[\"\\{\\\\\"ct_from\\\\\":\\\\\"([^\\\\]+)\\\\\",\\\\\"ct_to\\\\\":\\\\\"([^\\\\]+)\\\\\"");
        // The default window spans exactly 30 days.
        Assert.Equal(30, (System.DateTime.Parse(window.Groups[2].Value) - System.DateTime.Parse(window.Groups[1].Value)).TotalDays);
        // The refresh sends the record id and import number and then alerts.
        Assert.Contains("CALL fenxiao.offlineFx.OfflineFxRecord.queryOfflineFxTradeResult [5,\"IMP5\"]\nALERT 成功刷新进度", output);
        // Re-importing the whole record sends an empty array and 1.
        Assert.Contains("CALL fenxiao.offlineFx.OfflineFxRecord.importOfflineFxTradeAgain [5,\"IMP5\",\"[]\",1]\nALERT 重新导入完成", output);
        // The fail count comes from fail_trade_count.
        Assert.Contains("span.fail_count \"2\"", output);
        // The retry with nothing checked only alerts.
        Assert.Contains("> click #btn_import_again\nALERT 请选择记录", output);
        // The amount sums price times quantity of both failures: 3×3 + 10×2 = 29.
        Assert.Contains("span#select_amount \"29\"", output);
        // "answer no" declines the first retry, so only the second sends [51,52] with 0.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.offlineFx.OfflineFxRecord.importOfflineFxTradeAgain [5,\"IMP5\",\"[51,52]\",0]"));
        // A row's force import sends only that row and 0.
        Assert.Contains("CALL fenxiao.offlineFx.OfflineFxRecord.forceImportOfflineFxTrade [5,\"IMP5\",\"[52]\",0]", output);
        // Force-importing all sends an empty array and 1.
        Assert.Contains("CALL fenxiao.offlineFx.OfflineFxRecord.forceImportOfflineFxTrade [5,\"IMP5\",\"[]\",1]", output);
    }
}
