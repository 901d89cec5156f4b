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
}
