/*
 * Opens the refund remark dialog with old text and the refund detail remark dialog with an empty
 * remark, clicks their quick-note buttons, and checks the reason queries, the resulting message
 * text and that saving closes the first dialog.
 */
using Xunit;

// Aftersales remarks (common): the refund remark and refund detail remark dialogs with their quick notes.
public class AftersalesCommonTests
{
    [Fact]
    public void RefundRemarksAddQuickNotesAfterTheOldTextAndEmptyButtonsAddNothing()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.OperationReason.queryByClassAdapter': [{'id': 3, 'name': '破损'}, {'id': 4, 'name': '少件'}]}}"),
            "open RefundRemarkWindow {\"Remark\": \"旧\"}", "click #quick_buttons>button:nth-child(2)", "click #quick_buttons>button:nth-child(3)", "dump #message", "click #btn_save",
            "open RefundDetailRemarkWindow {\"Remark\": \"\"}", "click .btn_add_note", "dump #message", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.OperationReason.queryByClassAdapter [\"refund_new_remark\"]", output);
        // Two buttons are clicked but only one note is expected, appended to the old remark after
        // a full-width semicolon; the detail dialog starts empty, so its note stands alone.
        Assert.Contains("textarea#message = 旧；少件", output);
        Assert.Contains("CLOSE RefundRemarkWindow", output);
        Assert.Contains("CALL setting.OperationReason.queryByClassAdapter [\"refund_detail_remark\"]", output);
        Assert.Contains("textarea#message = 破损", output);
    }
}
