/*
 * Drives the BOM list window through HostRunner scripts and checks the transcript it returns:
 * backend CALLs with their exact arguments, alerts, opened and closed windows, and dumped cells.
 * Each test combines the shared Boms answers with its own extras and runs a command list strictly
 * in order. The order matters. A row is checked before a row command, and the editor is closed or
 * saved before the next command turns back to the list.
 */
using Xunit;

// The BOM list (物料清单, goods/bom_process/bom_process.html): the BOM editor opened to create, modify or copy a bill,
// its export, and the refusals of its row commands.
public class GoodsBomListTests
{
    /// <summary>
    /// Canned answers keyed by backend method. There are two bills: 3 is enabled and 4 is disabled
    /// (is_disabled 1). There is one detail row for spec 7 with num 2, and a setting whose value is
    /// '1'. The tests depend on rec_id 3 and 4 and on bill 4 being disabled.
    /// </summary>
    const string Boms = "'process.Bom.query': [{'rec_id': 3, 'bom_no': 'B3', 'bom_name': '桌子', 'fee': '5', 'remark': '', 'is_disabled': 0},"
        + " {'rec_id': 4, 'bom_no': 'B4', 'bom_name': '椅子', 'fee': '2', 'remark': '', 'is_disabled': 1}],"
        + "'process.Bom.getDetail': [{'spec_id': 7, 'spec_no': 'M7', 'num': '2', 'remark': ''}], 'setting.SysSetting.get': {'value': '1'}";
    /// <summary>
    /// The details JSON the editor is expected to send on save, escaped for embedding inside the
    /// asserted call text. Spec 7 appears twice, once as a material (is_product 0) and once as a
    /// product (is_product 1, is_master false). This happens because getDetail gives the same row
    /// for both panels.
    /// </summary>
    const string Details = "[{\\\"num\\\":\\\"2\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"7\\\",\\\"is_product\\\":0},"
        + "{\\\"num\\\":\\\"2\\\",\\\"is_master\\\":false,\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"7\\\",\\\"is_product\\\":1}]";

    /// <summary>
    /// Runs new, modify and copy in one script. The close right after btn_new dismisses the empty
    /// editor, so the following check reaches the list again.
    /// </summary>
    [Fact]
    public void NewModifyAndCopyOpenTheBomEditorAsTheirTypeAndTheListFollowsItsSave()
    {
        // queryOne answers the renamed bill. This lets the row refresh after the modify save show
        // up in the dumped bom_name cell.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Boms
            + ", 'process.Bom.queryOne': {'rec_id': 3, 'bom_no': 'B3', 'bom_name': '方桌', 'fee': '5', 'remark': '', 'is_disabled': 0}}}"),
            "open BomProcessWindow", "click #btn_new", "close",
            "check #bom_list>tr[rec_id=3]", "click #bom_list>tr[rec_id=3]", "click [panel=product]",
            "dblclick #bom_list>tr[rec_id=3]", "set [field=bom_name] 方桌", "click #btn_save", "dump #bom_list>tr[rec_id=3]>td[field=bom_name]",
            "check #bom_list>tr[rec_id=3]", "click #mnu_copy", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A new bill is opened empty.
        Assert.Contains("CALL setting.SysSetting.get [\"bom_detail_same_allow_create\"]\n> close\nCLOSE BomDetailEditWindow 2", output);
        // The editor loads bill 3 with getDetail [0,3] for the material panel, and with [1,3] only
        // once the product panel is clicked.
        Assert.Contains("CALL process.Bom.getDetail [0,3]\n> click [panel=product]\nCALL process.Bom.getDetail [1,3]", output);
        // The modify save calls update with bom_id 3 and bom_name as JSON unicode escapes of the
        // name that was set. Afterwards only row 3 is refreshed through queryOne [3], not the
        // whole list.
        Assert.Contains("CALL process.Bom.update [\"{\\\"bom_no\\\":\\\"B3\\\",\\\"bom_name\\\":\\\"\\\\u65b9\\\\u684c\\\",\\\"operator_id\\\":0,\\\"fee\\\":\\\"5\\\","
            + "\\\"remark\\\":\\\"\\\",\\\"is_disabled\\\":false,\\\"bom_id\\\":3}\",\"" + Details + "\"]\nALERT 保存成功！\nCLOSE BomDetailEditWindow 1\nCALL process.Bom.queryOne [3]", output);
        Assert.Contains("td[field=bom_name] \"方桌\"", output);
        // The copy loads the bill and saves it as a new one.
        Assert.Contains("> click #mnu_copy\nOPEN BomDetailEditWindow modal", output);
        // The copy sends the same fields to create but without bom_id, and then reloads the list
        // with query.
        Assert.Contains("CALL process.Bom.create [\"{\\\"bom_no\\\":\\\"B3\\\",\\\"bom_name\\\":\\\"\\\\u65b9\\\\u684c\\\",\\\"operator_id\\\":0,\\\"fee\\\":\\\"5\\\","
            + "\\\"remark\\\":\\\"\\\",\\\"is_disabled\\\":false}\",\"" + Details + "\"]\nALERT 保存成功！\nCLOSE BomDetailEditWindow 1\nCALL process.Bom.query", output);
    }

    [Fact]
    public void BomDetailsExportFromTheirSearchAndAFailedImportLeavesTheListAsItIs()
    {
        // The import answer carries an error, so the import only alerts it and does not reload the
        // list.
        var output = HostRunner.Run(HostRunner.Json("{'returns': {'import': {'error': '第2行物料不存在'}}, 'calls': {" + Boms + "}}"),
            "open BomProcessWindow", "click [import_code=goods_bom_process_import] button",
            "click #btn_export", "set [qp=bom_no] B3", "click #btn_search", "click #btn_export", "quit");
        // Unlike the other tests, this one matches ERROR only at the start of a transcript line.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 第2行物料不存在", output);
        // A single query call means the failed import did not reload the list; that one call is
        // the window's initial load.
        Assert.Equal(1, HostRunner.Count(output, "CALL process.Bom.query"));
        // The first export runs before any search, so it sends an empty query object.
        Assert.Contains("OPEN ExportbomdetailOutWindow modal\nCALL process.Bom.exportQuery [\"{}\"]", output);
        // After the search by bom_no, the export query carries that filter. The export button in
        // the export window then hands #bom_list to the host with false.
        Assert.Contains("CALL process.Bom.exportQuery [\"{\\\"bom_no\\\":\\\"B3\\\"}\"]\n> click #btn_export\nHOST Window.ExportListView [\"#bom_list\",false]", output);
    }

    /// <summary>
    /// Copy and produce are first clicked with nothing checked. Producing is then tried on disabled
    /// bill 4. Finally bills 4 and 3 are both checked for copy and disable.
    /// </summary>
    [Fact]
    public void RowCommandsNeedTheirSelectionAndADisabledBillNeitherProducesNorIsDisabledAgain()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Boms + "}}"),
            "open BomProcessWindow", "click #mnu_copy", "click #btn_process",
            "check #bom_list>tr[rec_id=4]", "click #btn_process", "check #bom_list>tr[rec_id=3]", "click #mnu_copy", "click #mnu_disabled", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Copy with nothing checked.
        Assert.Contains("ALERT 请选择您要复制的物料单！", output);
        Assert.Contains("ALERT 请选择您要生产的物料单！", output);
        // Producing from bill 4 is refused because its is_disabled is 1.
        Assert.Contains("ALERT 物料单已停用！", output);
        // Copy with bills 4 and 3 both checked is refused because it takes a single bill.
        Assert.Contains("ALERT 选择单个物料清单！", output);
        // Disable with both bills checked sends only bill 3, because bill 4 is already disabled.
        Assert.Contains("CALL process.Bom.disable [\"[3]\"]", output);
        // No editor or production window ever opens: every copy and produce attempt in this script
        // is refused.
        Assert.DoesNotContain("OPEN BomDetailEditWindow", output);
        Assert.DoesNotContain("OPEN ProcessNewWindow", output);
    }
}
