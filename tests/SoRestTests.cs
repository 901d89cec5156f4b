using Xunit;

// The rest of the other stock-out part: the refund remark templates (with and without return),
// the position stock and its log, the history stock-out queries and the goods in need of supply.
public class SoRestTests
{
    [Fact]
    public void RefundRemarkTemplatesAppendTheClickedItemAndSaveUnderTheirOwnKeys()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.getBatch"": {""json_value"": ""{}""},
            ""setting.SysSetting.get [\""smart_stockin_remark_upload_content\""]"": {""value"": ""退款{.订单编号.}""}}}",
            "open RemarkUploadWindow", "click #btn_set_refund_remark_template", "click #options > button:nth-child(2)", "click #btn_save",
            "click #btn_set_refund_not_return_remark_template", "click #options", "click #options > button:nth-child(1)", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.SysSetting.set [\"smart_stockin_remark_upload_content\",\"退款{.订单编号.}{.退款金额.}\",\"system\"]", output);
        // A click on the options box itself adds nothing.
        Assert.Contains("CALL setting.SysSetting.set [\"refund_not_return_remark_upload_content\",\"{.订单编号.}\",\"system\"]", output);
        Assert.Contains("CLOSE RefundNotReturnRemarkTemplateEditWindow 1", output);
    }
}
