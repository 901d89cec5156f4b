/*
 * Checks the shared input dialogs by opening each one with JSON parameters, typing and clicking,
 * then reading back what is sent, shown and closed. These tests pass double-quoted JSON straight
 * to HostRunner.Run rather than through HostRunner.Json.
 */
using Xunit;

// The common input dialogs: text input, note, remark and reason dialogs.
public class CommonInputTests
{
    [Fact]
    public void NoteDialogSendsTheTypedNoteOfTheOrderTrimmed()
    {
        // The first dialog inserts a note for type 0 and order 9; the second edits note 4 with its
        // old message filled in.
        var output = HostRunner.Run(@"{""calls"": {""setting.CommonNote.insert"": {""json_value"": ""3""}}}",
            "open NoteEditWindow {\"Type\":0,\"OrderId\":9}", "set #message   请加急  ", "click #btn_save",
            "open NoteEditWindow {\"NoteRecId\":4,\"Message\":\"旧便签\"}", "dump #message", "set #message 新便签", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The spaces around the typed note are trimmed before the insert.
        Assert.Contains("CALL setting.CommonNote.insert [0,9,\"请加急\"]", output);
        Assert.Contains("textarea#message = 旧便签", output);
        Assert.Contains("CALL setting.CommonNote.update [4,\"新便签\"]", output);
        // Each successful save closes its dialog, so two CLOSE lines appear.
        Assert.Equal(2, HostRunner.Count(output, "CLOSE NoteEditWindow"));
    }

    [Fact]
    public void EmptyOrOverlongInputIsRefusedBeforeAnythingIsSent()
    {
        // Each dialog gets input it must refuse: an empty note, a 256-character note, no reason
        // chosen, 7 characters against a maximum of 5, and an empty batch append.
        var output = HostRunner.Run("{}",
            "open TextInputWindow {\"title\":\"物流单号\"}", "click #btn_ok", "close",
            "open NoteEditWindow {\"Type\":0,\"OrderId\":9}", "set #message ", "click #btn_save", "set #message " + new string('长', 256), "click #btn_save", "close",
            "open ReasonSelectWindow {\"Type\":3}", "click #btn_save", "close",
            "open ExpandEditDisplayWindow {\"Text\":\"abc\",\"Maxlength\":5,\"tip\":\"最多5字\"}", "set #message abcdefg", "dump #length", "click #btn_save",
            "set #message abcd", "key body ALT+ENTER",
            "open TradePrintRemarkWindow {\"isBatchOperate\":true,\"CountNum\":2,\"isAsync\":true}", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请输入有效值", output);
        Assert.Contains("ALERT 请输入便签内容", output);
        Assert.Contains("ALERT 便签内容过长", output);
        // None of the refused note saves reaches the server.
        Assert.DoesNotContain("CALL setting.CommonNote", output);
        Assert.Contains("ALERT 请选择原因", output);
        // The length counter turns red at 7/5 once the text passes the maximum.
        Assert.Contains("span#length (color:red) \"7/5\"", output);
        // After the overlong save is refused, shortening the text to 4 and pressing ALT+ENTER
        // closes the dialog.
        Assert.Contains("ALERT 输入长度超过最大长度5\n> set #message abcd\n> key body ALT+ENTER\nCLOSE ExpandEditDisplayWindow", output);
        Assert.Contains("ALERT 无法追加空字符", output);
        // The empty batch print remark sends no trade edit.
        Assert.DoesNotContain("CALL sales.TradeEdit", output);
    }

    [Fact]
    public void CustomerServiceRemarkAppendsPhrasesAndClearModeKeepsTheTextForReplace()
    {
        // The remark phrases come from the operation reason list, and clicking add appends the
        // first of them.
        var output = HostRunner.Run(@"{""calls"": {""setting.OperationReason.queryByClassAdapter"": [{""title"": ""加急""}, {""title"": ""送礼品""}]}}",
            "open TradeCsRemarkWindow {\"Remark\":\"原备注\",\"isBatchOperate\":true,\"CountNum\":3,\"isAsync\":true,\"QueryParams\":{\"shop_id\":2}}",
            "click .btn_add_note", "dump #message",
            "click widget[name=remark_process_type][value=2]", "dump #message",
            "click widget[name=remark_process_type][value=1]", "click widget[name=remark_flag][value=2]", "click #btn_save", "quit");
        Assert.DoesNotContain("Exception", output);
        // The phrase follows the existing remark, with a full-width semicolon between.
        Assert.Contains("textarea#message = 原备注；加急", output);
        // Process type 2 empties the shown text and disables it.
        Assert.Contains("textarea#message =  {disabled}", output);
        // Back on type 1 the appended text is sent with is_super_add false, the picked flag 2 and
        // type 10, followed by the query params, count 3, 1 and null.
        Assert.Contains("CALL sales.TradeEdit.batchOperateTrade [\"{\\\"cs_remark\\\":\\\"\\\\u539f\\\\u5907\\\\u6ce8\\\\uff1b\\\\u52a0\\\\u6025\\\",\\\"is_super_add\\\":false,\\\"remark_flag\\\":\\\"2\\\",\\\"type\\\":10}\",\"{\\\"shop_id\\\":2}\",3,1,null]", output);
        Assert.Contains("ALERT 操作成功", output);
    }

    [Fact]
    public void QuickInputsLoadTheSavedPhrasesAndSaveThemCommaJoined()
    {
        // The saved phrases come back as one comma-joined string.
        var output = HostRunner.Run(@"{""calls"": {""setting.UserCfgData.getByCode"": {""data"": ""顺丰,圆通,中通""}}}",
            "open QuickInputsSetWindow {\"type\":3}", "dump", "set #qt2 韵达", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.UserCfgData.getByCode [3]", output);
        // The third phrase fills the third box, so the phrases fill the boxes in order.
        Assert.Contains("widget[type=text]#qt3 = 中通", output);
        // Replacing the second phrase and saving sends all three again, comma-joined, under type
        // 3.
        Assert.Contains("CALL setting.UserCfgData.insert [4,3,0,0,\"顺丰,韵达,中通\"]", output);
        Assert.Contains("CLOSE QuickInputsSetWindow", output);
    }
}
