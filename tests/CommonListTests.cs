/*
 * Runs the host on a JSON fixture and a script of window commands, then searches the text
 * transcript it returns. The transcript holds the echoed commands ("> dump", "> set …") and the
 * CALL, ALERT, OPEN, CLOSE and PUSH lines that follow each one. The fixture's "calls" map gives
 * the reply for each server call, and "printers" and "local" seed other host data. Tests cut the
 * transcript at an echoed command so that they read only the state after that step.
 */
using System;
using Xunit;

// The common dialogs: print settings, export and batch task lists, pushed progress.
public class CommonListTests
{
    /// <summary>
    /// A single reply keyed by call name serves every getAvailableByType call in a run, whatever
    /// its type argument. That is why both template lists in the sc test offer rec_id 3 and 5.
    /// </summary>
    const string Templates = @"{""calls"": {""setting.PrintTemplate.getAvailableByType"": [{""rec_id"": 3, ""title"": ""条码A""}, {""rec_id"": 5, ""title"": ""条码B""}]}}";

    /// <summary>
    /// Returns the transcript from the first echo of the command onward, using an ordinal match so
    /// culture rules cannot shift the index. If the command never ran, IndexOf gives -1 and
    /// Substring throws, which fails the test. Because the match is a prefix, "dump #template_list"
    /// would also match a later "dump #template_list_sc". It lands on the right step here only
    /// because the shorter dump runs first.
    /// </summary>
    static string After(string output, string command)
    {
        return output.Substring(output.IndexOf("> " + command, StringComparison.Ordinal));
    }

    /// <summary>
    /// The choices belong to an order type. The purchase choices made before btn_print come back
    /// when a purchase window reopens, while a sales window shows none of them.
    /// </summary>
    [Fact]
    public void PrintSettingDialogKeepsTheChosenPrinterTemplateAndAutoPrintOfItsOrderType()
    {
        var output = HostRunner.Run(@"{""printers"": [""办公室"", ""标签机""],
            ""calls"": {""setting.PrintTemplate.getAvailableByType"": [{""rec_id"": 3, ""title"": ""采购单A""}, {""rec_id"": 5, ""title"": ""采购单B""}]}}",
            "open CommonPrintSettingWindow {\"OrderType\":\"purchase\"}", "set #printer_list 标签机", "set #template_list 5", "check #print_auto", "click #btn_print",
            "open CommonPrintSettingWindow {\"OrderType\":\"purchase\"}", "dump", "close",
            "open CommonPrintSettingWindow {\"OrderType\":\"sales\"}", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"purchase\"]", output);
        // After the split, index 0 is everything before the first dump, dumps[1] is the first
        // dump's output (purchase reopened), and dumps[2] is the second dump's output (sales).
        var dumps = output.Split(new[] { "> dump" }, StringSplitOptions.None);
        Assert.Contains("select#printer_list[type=printer] = 标签机", dumps[1]);
        Assert.Contains("select#template_list = 5", dumps[1]);
        Assert.Contains("input[type=checkbox]#print_auto = true", dumps[1]);
        // With nothing stored for sales, the printer shows the first entry of the fixture's
        // printers list and auto print stays off.
        Assert.Contains("select#printer_list[type=printer] = 办公室", dumps[2]);
        Assert.Contains("input[type=checkbox]#print_auto = false", dumps[2]);
    }

    /// <summary>
    /// The alert comes only from the hand-made "set #goods_print_list 0". Whatever the window
    /// selects on opening raises nothing, so the check below looks for ALERT only before that step.
    /// </summary>
    [Fact]
    public void ScPrintSettingListsTheServersTemplatesAndAlertsOnlyWhenBarTenderIsPickedByHand()
    {
        var output = HostRunner.Run(Templates,
            "open CommonPrintScSettingWindow {}", "set #goods_print_list 1", "dump #template_list", "set #template_list_sc 3",
            "set #goods_print_list 0", "click #btn_print", "open CommonPrintScSettingWindow {}", "dump #template_list_sc", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"goods_sc_code\"]", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"barcode\"]", output);
        Assert.Contains("option[value=5] \"条码B\"", After(output, "dump #template_list"));
        // Taking the text up to the echo of the second goods_print_list change shows that opening
        // the window and choosing 1 raised no alert.
        Assert.DoesNotContain("ALERT", output.Substring(0, output.IndexOf("> set #goods_print_list 0", StringComparison.Ordinal)));
        Assert.Contains("> set #goods_print_list 0\nALERT 无法连接到BarTender！", output);
        Assert.Contains("widget[type=select]#template_list_sc = 3", After(output, "dump #template_list_sc"));
    }

    /// <summary>
    /// Seeding levitated_auto_open with "0" keeps the export window from opening LevitatedWindow,
    /// unlike the push test, which starts from "{}". Every task button pressed with no task chosen
    /// must alert and send nothing.
    /// </summary>
    [Fact]
    public void TaskActionsNeedATaskAndTheDownloadSettingSavesOneChoice()
    {
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""levitated_auto_open"", ""value"": ""0""}]}}",
            "open ExportTaskWindow", "click #btn_end", "click #btn_refresh", "click #btn_setting", "click #btn_save",
            "click #download_self", "click #download_custom", "click #btn_save",
            "open BatchOperateTaskWindow", "click #btn_end", "click #excute_task", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.DoesNotContain("OPEN LevitatedWindow", output);
        Assert.Contains("ALERT 请选择要刷新的任务", output);
        Assert.Contains("ALERT 请选择一个配置", output);
        Assert.Contains("ALERT 请选择要执行的任务", output);
        // btn_end is clicked once in ExportTaskWindow and once in BatchOperateTaskWindow, and each
        // click gives the same alert.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择要终止的任务"));
        // The first save, with nothing chosen, is refused. Clicking download_self and then
        // download_custom leaves only custom set, and the dialog closes with result 1 right after
        // the save call.
        Assert.Contains("CALL system.Data.saveExportTaskSetting [\"{\\\"download_self\\\":false,\\\"download_custom\\\":true}\"]\nCLOSE ExportTaskSettingWindow 1", output);
        Assert.DoesNotContain("CALL system.Data.stopExportTask", output);
        Assert.DoesNotContain("CALL system.Data.refreshExportTask", output);
        Assert.DoesNotContain("TradeBatchOperateService.stopOperateTask", output);
        Assert.DoesNotContain("TradeBatchOperateService.executeOperateTask", output);
    }

    /// <summary>
    /// Only exports pushed with status 3 count as running. Ids 1 and 2 at 40 and 81 give 121 / 2 =
    /// 60.5, shown as 60. Once id 1 reaches status 5 only 81 remains. After id 2 reaches status 6
    /// nothing runs and the bar shows 0. Type 38 pushes carry progress as a string.
    /// </summary>
    [Fact]
    public void PushedProgressAveragesRunningExportsAndStopsOnceTheWindowCloses()
    {
        var output = HostRunner.Run("{}",
            "open ExportTaskWindow",
            "push {\"type\":23,\"status\":3,\"id\":1,\"progress\":40,\"msg\":\"\",\"status_name\":\"导出中\"}",
            "push {\"type\":23,\"status\":3,\"id\":2,\"progress\":81,\"msg\":\"\",\"status_name\":\"导出中\"}", "dump #progress",
            "push {\"type\":23,\"status\":5,\"id\":1,\"progress\":100,\"msg\":\"\",\"status_name\":\"完成\"}", "dump #progress",
            "push {\"type\":23,\"status\":6,\"id\":2,\"progress\":100,\"msg\":\"\",\"status_name\":\"失败\"}", "dump #progress",
            "open SyncBatchOperateTaskWindow \"0\"", "push {\"type\":38,\"progress\":\"40\"}", "dump", "close", "push {\"type\":38,\"progress\":\"50\"}", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN LevitatedWindow", output);
        var dumps = output.Split(new[] { "> dump" }, StringSplitOptions.None);
        Assert.Contains("progress#progress[max=100] \"60\"", dumps[1]);
        Assert.Contains("progress#progress[max=100] \"81\"", dumps[2]);
        Assert.Contains("progress#progress[max=100] \"0\"", dumps[3]);
        Assert.Contains("progress#progress[max=100] \"40\"", dumps[4]);
        Assert.Contains("span \"40\"", dumps[4]);
        // After the sync window closes, no listener is left for type 38, so the final push is
        // logged as unhandled.
        Assert.Contains("PUSH nobody advised type 38", output);
    }
}
