using Xunit;

// Finance views against their screens: the elements a job reads are there as the controls the code reads them as.
public class ViewsFinanceTests
{
    [Fact]
    public void AnOtherPaymentIsSavedWithItsTypeAndWithoutItsRemark()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.Payment.allPayAccount': [{'id': 6, 'name': '对公账户'}]}}"),
            "open PaymentOtherOrderWindow {\"Type\":4}", "set [field=object_type] 7", "set [field=object_name] 房租", "set [field=amount] 50",
            "set [field=account_id] 6", "set [field=remark] 备注", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.Payment.saveOtherPaymentOrder [\"{\\\"type\\\":4,\\\"amount\\\":50,\\\"account_id\\\":6,\\\"rec_id\\\":0,\\\"object_id\\\":0}\",0,\"房租\"]\nALERT 保存成功", output);
    }
}
