/*
 * Drives the distributor logistics fee windows through scripted UI steps against canned server
 * answers, then checks the text transcript those steps produce. Each test chains the JSON fragment
 * constants into a 'calls' table. A key there is a server method name, optionally followed by the
 * exact arguments it answers. HostRunner.Run gets that table and a script of open, check, click,
 * set, dump, answer and wait steps. Assertions then look for CALL lines with their serialized
 * arguments, ALERT and CONFIRM lines, window OPEN and CLOSE lines, and dumped element states.
 */
using Xunit;

// The distributor logistics fee screens (fenxiao/fenxiao/logistics): fee query, postage editors,
// markups (提点), per-distributor templates and their copies, display fees (展价) and the legacy region view.
public class FenxiaoLogisticsTests
{
    // JSON written with ' for " and ` for an escaped quote inside a string.

    const string Supplier = "'local': {'config': [{'key': 'fx_role_mask', 'value': '1'}]}, ";
    /// <summary>
    /// parseArea answers every area with the same two-city text. The fee list therefore shows that
    /// text once per distinct area value, and the band fixture below gives both bands the area
    /// '1,2'.
    /// </summary>
    const string Area = "'setting.strategy.LogisticsFee.parseArea': {'json_value': '`北京,天津`'}, ";
    /// <summary>
    /// Carrier 5 is enabled and carrier 6 is not, which the markup and enable tests rely on.
    /// salesAll supplies the same two carriers to the editors' carrier lists.
    /// </summary>
    const string Carriers = "'fenxiao.logistics.FenxiaoLogisticsFee.queryLogistics': ["
        + "{'logistics_id': 5, 'logistics_name': '顺丰', 'logistics_typename': '快递', 'logistics_enabled': '已启用', 'main_logistics_id': -1},"
        + "{'logistics_id': 6, 'logistics_name': '中通', 'logistics_typename': '快递', 'logistics_enabled': '未启用', 'main_logistics_id': 0}], "
        + "'setting.Logistics.salesAll': [{'logistics_id': 5, 'logistics_name': '顺丰'}, {'logistics_id': 6, 'logistics_name': '中通'}], ";
    /// <summary>
    /// Two bands of one postage for area '1,2': 0 to 1.5, then 1.5 to 0. An end of 0 marks the
    /// open-ended last band.
    /// </summary>
    const string Bands = "'fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics': ["
        + "{'postage_id': 11, 'area': '1,2', 'diff_trunc_mode': 0, 'trunc_mode': 1, 'weight_begin': 0, 'weight_end': 1.5, 'first_weight': 1, 'first_fee': 10.5, 'additional_weight': 1, 'additional_fee': 2},"
        + "{'postage_id': 11, 'area': '1,2', 'diff_trunc_mode': 0, 'trunc_mode': 1, 'weight_begin': 1.5, 'weight_end': 0, 'first_weight': 1, 'first_fee': 12, 'additional_weight': 1, 'additional_fee': 3}], ";

    /// <summary>
    /// Wraps the fragments as {Supplier, 'calls': {...}} and runs the script. TrimEnd strips the ",
    /// " left by the last chained fragment, so Run(Carriers + Bands) closes the table after "]"
    /// rather than "], " and the JSON stays valid.
    /// </summary>
    static string Run(string calls, params string[] script)
    {
        // Supplier always comes first, so every test that goes through Run gets fx_role_mask 1 in
        // its local config.
        var output = HostRunner.Run(HostRunner.Json("{" + Supplier + "'calls': {" + calls.TrimEnd(' ', ',') + "}}"), script);
        // The leading newline limits the check to transcript lines that start with ERROR, not text
        // that merely contains the word.
        Assert.DoesNotContain("\nERROR", output);
        return output;
    }

    // query: a carrier's markup, its fees grouped by area and its log; the default row reads the shared -99999 target.
    [Fact]
    public void FeeQueryShowsTheMarkupFeesAndLogOfTheChosenCarrier()
    {
        // Checks and clicks carrier 5, dumps its markup and fee list, then clicks the default row
        // 0 to see which target its fees are read from.
        var output = Run(Carriers + Bands + Area
            + "'fenxiao.logistics.FenxiaoLogisticsFee.getFxLogisticsPoint': {'point_type': 2, 'point_scope': 3, 'point_value': 1.5}",
            "open FenxiaoLogisticsFeeNewWindow", "dump #logistics_list > tr[rec_id=5]", "check #logistics_list > tr[rec_id=5]", "click #logistics_list > tr[rec_id=5]",
            "dump #point_type", "dump #point_scope", "dump #logistics_fee_list",
            "check #logistics_list > tr[rec_id=0]", "click #logistics_list > tr[rec_id=0]", "quit");
        // queryLogistics takes the warehouse id; with none chosen it is 0, compare queryLogistics
        // [3] in the warehouse test.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryLogistics [0]", output);
        // The marker is hidden by its inline style but computed as inline-block, so a carrier row
        // shows 主.
        Assert.Contains("span.main[style=display:none] (display:inline-block) \"主\"", output);
        // The markup is read for target 0 and carrier 5. The fixture's point_type 2 and
        // point_scope 3 come back as the two labels below.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.getFxLogisticsPoint [0,5]", output);
        Assert.Contains("span#point_type \"固定金额\"", output);
        Assert.Contains("span#point_scope \"首重+续重金额\"", output);
        // A normal carrier's fees are read under target 0; compare the default row's -99999 at the
        // end of this test.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics [{\"target_id\":0,\"logistics_id\":5}]", output);
        // Both bands share area '1,2', so the grouped list yields one area label, not two.
        Assert.Equal(1, HostRunner.Count(output, "span[field=area] \"北京,天津\""));
        // trunc_mode 1 of the fixture is shown as 向上取整.
        Assert.Contains("span[field=trunc_mode] \"向上取整\"", output);
        Assert.Contains("span[field=first_fee] \"10.5\"", output);
        // 1.5 is the second band's start, so both bands are listed under the one area.
        Assert.Contains("span[field=weight_begin] \"1.5\"", output);
        // The log filter goes as a JSON string: type 22 with logistics_id "0,5".
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryLogByLogistics [\"{\\\"type\\\":22,\\\"logistics_id\\\":\\\"0,5\\\"}\"]", output);
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics [{\"target_id\":-99999,\"logistics_id\":0}]", output);
    }

    // editor: weight bands stay contiguous, the last one is open-ended, and only changed areas are sent.
    [Fact]
    public void PostageEditorKeepsBandsContiguousAndSavesTheChangedArea()
    {
        // Trace: a save with nothing changed, then the second band ended at 5 while still last.
        // The first band is then shortened to 2 and a third row added after the second, which
        // leaves the second band ending at 0 in the middle. The third row is removed before the
        // final save.
        var output = Run(Carriers + Bands + Area,
            "open FenxiaoLogisticsFeeNewWindow", "check #logistics_list > tr[rec_id=5]", "click #btn_chg_fee",
            "click #btn_save",
            "set \".content-rule:nth-of-type(2) [field=weight_end]\" 5", "click #btn_save",
            "set \".content-rule:nth-of-type(2) [field=weight_end]\" 0", "set \"#logistics_fee_list [field=weight_end]\" 2",
            "click #logistics_fee_list #del_row", "click #logistics_fee_list .content-rule:nth-of-type(2) #add_row", "click #btn_save",
            "click #logistics_fee_list .content-rule:nth-of-type(3) #del_row", "dump #logistics_fee_list", "click #btn_save", "quit");
        // The fee editor opens modal on top of the fee window.
        Assert.Contains("OPEN FenxiaoLogisticsPostageNewWindow modal", output);
        // The first save, with untouched bands, finds no change and sends nothing.
        Assert.Contains("ALERT 没有修改资费", output);
        // Refused because the second band was set to end at 5 while still the last one.
        Assert.Contains("ALERT 最后一条-重量结束范围必须为0!", output);
        // Delete on the first row, which starts at 0, is refused.
        Assert.Contains("ALERT 重量区间为0不可删除", output);
        // The added third row makes the second band, still ending at 0, no longer last, so its 0
        // end is refused.
        Assert.Contains("ALERT 重量结束范围不能为0或空!", output);
        // The saved second band starts at 2, the first band's new end, which is how contiguity is
        // kept. path and originArea are both '1,2', and the trailing "n" and 0 go along unchanged.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.oldUpdateByLogistics [\"[{\\\"postage\\\":{\\\"target_id\\\":\\\"0\\\",\\\"logistics_id\\\":5,\\\"type\\\":0,\\\"trunc_mode\\\":1,\\\"path\\\":\\\"1,2\\\",\\\"originArea\\\":\\\"1,2\\\"},"
            + "\\\"detail\\\":[{\\\"weight_begin\\\":\\\"0\\\",\\\"weight_end\\\":\\\"2\\\",\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"10.5\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"2\\\"},"
            + "{\\\"weight_begin\\\":\\\"2\\\",\\\"weight_end\\\":\\\"0\\\",\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"12\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"3\\\"}]}]\",\"n\",0]", output);
        // Every refused save above sent nothing, so only the final save reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.logistics.FenxiaoLogisticsFee.oldUpdateByLogistics"));
        // A successful save closes the editor with result 1.
        Assert.Contains("CLOSE FenxiaoLogisticsPostageNewWindow 1", output);
    }

    // markups: the default row and disabled carriers get none; a discount takes no minus sign; two decimals at most.
    [Fact]
    public void MarkupGoesToTheEnabledCarriersWithAValidValue()
    {
        // Rows 6 and 0 are tried first and refused. Carrier 5 then gets type 1 with -1.5, an
        // over-precise 1.234, and finally type 2 with -1.25.
        var output = Run(Carriers,
            "open FenxiaoLogisticsFeeNewWindow", "check #logistics_list > tr[rec_id=6]", "click #btn_logistics_point",
            "check #logistics_list > tr[rec_id=0]", "click #btn_logistics_point",
            "check #logistics_list > tr[rec_id=5]", "click #btn_logistics_point",
            "set [field=point_type] 1", "set [field=point_value] -1.5", "dump [field=point_value]",
            "set [field=point_value] 1.234", "click #btn_save",
            "set [field=point_type] 2", "set [field=point_value] -1.25", "click #btn_save", "quit");
        Assert.Contains("ALERT 默认物流不允许设置提点", output);
        Assert.Contains("ALERT 未启用的物流不允许设置提点", output);
        // The input's 0~9. filter drops the minus sign from -1.5, leaving 1.5 and marking the
        // field changed.
        Assert.Contains("input[type=text][field=point_value][filter=0~9.][changed] = 1.5", output);
        // 1.234 has three decimals, so this save is refused.
        Assert.Contains("ALERT 请正确填写提点值(小数点后保留两位)", output);
        // Type 2 keeps the minus sign: -1.25 goes as text with scope 1, the carrier list [5] and a
        // trailing 0.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.addLogisticsFeePoint [\"{\\\"point_type\\\":2,\\\"point_scope\\\":1,\\\"point_value\\\":\\\"-1.25\\\"}\",\"[5]\",0]", output);
        // The refused 1.234 save sent nothing, so there is one call only.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.logistics.FenxiaoLogisticsFee.addLogisticsFeePoint"));
        Assert.Contains("ALERT 提点成功", output);
    }

    /// <summary>
    /// With fx_logistics_fee_by_fx set to 1, the new fee window lists per-distributor templates.
    /// getDefaultModelId names template 2 as the default, which the list shows with carrier ids 0.
    /// </summary>
    const string ByFx = "'setting.SysSetting.get [`fx_logistics_fee_by_fx`]': {'value': '1'}, "
        + "'fenxiao.logistics.FenxiaoLogisticsFee.queryLogisticsByFx': [{'model_id': 8, 'model_name': '江浙沪', 'logistics_list_name': '顺丰,中通', 'logistics_typename': '快递', 'logistics_enabled': '已启用', 'logistics_ids': '5,6'}], "
        + "'fenxiao.logistics.FenxiaoLogisticsFee.getDefaultModelId': {'json_value': '2'}, "
        + "'setting.Logistics.salesAllOrderByMainLogisticsWithInfoByLogisticsType': [{'logistics_id': 5, 'logistics_name': '顺丰'}, {'logistics_id': 6, 'logistics_name': '中通'}], ";

    // per-distributor templates: a template's fees and log, its editor (name required, deleted areas, forced save), enabling.
    [Fact]
    public void DistributorTemplateEditorSavesDeletedAreasAfterConfirmation()
    {
        // Shared prefix of the two updateByLogistics calls: the postage with detail null because
        // its area was deleted, the template settings, the deleted area '1,2' and a 0. The last
        // argument, appended as 0 or 1, is what the confirm switches for the forced save.
        var save = "[\"[{\\\"postage\\\":{\\\"target_id\\\":\\\"1\\\",\\\"logistics_id\\\":5,\\\"type\\\":0},\\\"detail\\\":null}]\","
            + "\"{\\\"targetId\\\":\\\"1\\\",\\\"logisticsIds\\\":\\\"5,6\\\",\\\"logisticsType\\\":1,\\\"modelName\\\":\\\"\\\\u6c5f\\\\u6d59\\\\u6caa\\\\u5305\\\\u90ae\\\",\\\"modelId\\\":8,\\\"erpId\\\":\\\"\\\\u65e0\\\"}\",\"1,2\",0,";
        // One script opens template 8, edits it (empty name, then a new name with its area
        // deleted), enables it, and finally clicks the default template 2.
        var output = Run(ByFx + Area
            + "'fenxiao.logistics.FenxiaoLogisticsFee.getLogisticsPostageModel': {'json_value': '{`model_name`: `江浙沪`, `logistics_type`: 1, `logistics_ids`: `5,6`, `erp_id`: ``}'}, "
            + "'fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics': [{'postage_id': 11, 'area': '1,2', 'diff_trunc_mode': 1, 'trunc_mode': 2, 'weight_begin': 0, 'weight_end': 0, 'first_weight': 1, 'first_fee': 10.5, 'additional_weight': 1, 'additional_fee': 2}], "
            + "'fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics': {'json_value': '`模板名称已存在，是否覆盖？`'}, "
            // The forced save succeeds.
            + "'fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics " + (save + "1]").Replace("\\", "\\\\").Replace("\"", "\\\"") + "': {'json_value': '``'}",
            "open FenxiaoLogisticsFeeNewWindow", "dump #logistics_list_by_fx", "check #logistics_list_by_fx > tr[rec_id=8]", "click #logistics_list_by_fx > tr[rec_id=8]",
            "click #btn_chg_fee", "dump [field=erp_id]", "dump #logistics_by_fx_new", "set [field=model_name] ", "click #btn_save",
            "set [field=model_name] 江浙沪包邮", "click #delete_area", "click #btn_save",
            "check #logistics_list_by_fx > tr[rec_id=8]", "click #btn_logistics_start",
            "check #logistics_list_by_fx > tr[rec_id=2]", "click #logistics_list_by_fx > tr[rec_id=2]", "quit");
        // The default template row carries carrier ids 0 and is_def true.
        Assert.Contains("tr[rec_id=2][data-logistics_ids=0][is_def=true]", output);
        // Clicking template 8 reads fees for target 1 and carrier "5", the first id of its '5,6'
        // list, passed as a string.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics [{\"target_id\":1,\"logistics_id\":\"5\"}]", output);
        // The template log is filtered by model 8 and target 1 with type 22.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryLogByLogisticsByFx [\"{\\\"type\\\":22,\\\"model_id\\\":8,\\\"target_id\\\":1}\"]", output);
        Assert.Contains("OPEN FenxiaoLogisticsPostageNewByFxWindow modal", output);
        // An empty erp_id from getLogisticsPostageModel is shown as 无 in the editor.
        Assert.Contains("input[type=text][field=erp_id] = 无", output);
        Assert.Contains("widget#logistics_by_fx_new[field=logistics_by_fx_new][multiple] = 5,6", output);
        // The name was cleared before the first save, so nothing is sent.
        Assert.Contains("ALERT 请填写模板名称", output);
        // The first save goes with 0, the server's warning becomes a confirm, and after yes the
        // same save is repeated with 1.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics " + save + "0]\nCONFIRM 模板名称已存在，是否覆盖？ -> yes\nCALL fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics " + save + "1]", output);
        Assert.Contains("CLOSE FenxiaoLogisticsPostageNewByFxWindow 1", output);
        // Enabling template 8 sends null, 1 and the template ids as JSON array text.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.copyToFenxiaoLogisticsFee [null,1,\"[8]\"]", output);
        // The default template's fees are the shared default carrier's (0) under -99999.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryByLogistics [{\"target_id\":-99999,\"logistics_id\":\"0\"}]", output);
    }

    // a forced save that the server still refuses shows its message and keeps the editor open.
    [Fact]
    public void DistributorTemplateEditorStaysOpenWhenTheForcedSaveFails()
    {
        // With no keyed answer for the forced save, both the first and the forced save get the
        // name warning.
        var output = Run(ByFx + Area
            + "'fenxiao.logistics.FenxiaoLogisticsFee.getLogisticsPostageModel': {'json_value': '{`model_name`: `江浙沪`, `logistics_type`: 1, `logistics_ids`: `5,6`, `erp_id`: ``}'}, "
            + "'fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics': {'json_value': '`模板名称已存在，是否覆盖？`'}",
            "open FenxiaoLogisticsFeeNewWindow", "check #logistics_list_by_fx > tr[rec_id=8]", "click #logistics_list_by_fx > tr[rec_id=8]",
            "click #btn_chg_fee", "click #btn_save", "quit");
        Assert.Contains("CONFIRM 模板名称已存在，是否覆盖？ -> yes\nCALL fenxiao.logistics.FenxiaoLogisticsFee.updateByLogistics ", output);
        // The second warning is not confirmed again but shown as an alert.
        Assert.Contains("ALERT 模板名称已存在，是否覆盖？", output);
        Assert.DoesNotContain("CLOSE FenxiaoLogisticsPostageNewByFxWindow", output);
    }

    // copies: a template under a new name (a warning from the server asks first), and whole fee sets onto chosen levels.
    [Fact]
    public void CopiesNeedASourceAndATargetAndConfirmTheServersWarning()
    {
        // Trace: the template copy is answered no once, then yes. The fee set copy dialog is then
        // tried with no target, with levels 2 and 4, and in mode 1 with distributor 3.
        var output = Run(ByFx
            + "'fenxiao.logistics.FenxiaoLogisticsFee.copyLogisticsFeeByFx': {'json_value': '`模板名称已存在，是否继续？`'}, "
            + "'fenxiao.logistics.FenxiaoLogisticsFee.copyLogisticsFeeByFx [8,`复制模板`,`[6]`,1,1,0]': {'json_value': '``'}, "
            + "'fenxiao.account.FenxiaoRelation.allFenxiaoList': [{'fenxiao_id': 3, 'nick': '小王'}]",
            "open FenxiaoLogisticsFeeNewWindow", "check #logistics_list_by_fx > tr[rec_id=8]", "click #copy_logistics_model",
            "set [field=model_name] 复制模板", "set #logistics_by_fx_new 6", "answer no", "click #btn_ok", "click #btn_ok",
            "click #btn_logistics_copy", "click #btn_logistics_copy", "dump #copy_cfg_original_list",
            "click #target_fenxiao_level_list option[value=2]", "click #target_fenxiao_level_list option[value=4]", "click #btn_logistics_copy",
            "click #btn_logistics_copy", "click widget[name=copy_mode][value=1]", "set #copy_original_mode 1", "click #btn_logistics_copy",
            "set #fenxiao_list 3", "click #target_fenxiao_level_list option[value=3]", "click #btn_logistics_copy",
            "click #btn_logistics_copy", "dump widget[name=copy_mode]", "quit");
        // The first copy sends 0 in the fifth place. Answering no ends the attempt without a
        // retry.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.copyLogisticsFeeByFx [8,\"复制模板\",\"[6]\",1,0,0]\nCONFIRM 模板名称已存在，是否继续？ -> no\n", output);
        // The second OK asks again and is answered yes. The retry with 1 in the fifth place gets
        // the empty answer, reports success and closes the copy window.
        Assert.Contains("CONFIRM 模板名称已存在，是否继续？ -> yes\nCALL fenxiao.logistics.FenxiaoLogisticsFee.copyLogisticsFeeByFx [8,\"复制模板\",\"[6]\",1,1,0]\nALERT 复制成功！\nCLOSE CopyFenxiaoLogisticsPostageWindow 1", output);
        // Two copy attempts made with no target chosen are each refused.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择复制对象"));
        // The source list starts on option 0.
        Assert.Contains("option[value=0] {checked} \"全局唯一设置\"", output);
        // Copying onto levels 2 and 4 overwrites all their fees, so it is confirmed first. The
        // call sends 0, 0 and the level list as JSON text.
        Assert.Contains("CONFIRM 此操作将会覆盖掉目标所有资费，是否继续复制? -> yes\nCALL fenxiao.logistics.FenxiaoLogisticsFee.copyLogistics [0,0,\"[2,4]\"]\nALERT 复制成功", output);
        // After copy_mode 1, distributor 3 and level 3 are picked, the first two values become 1
        // and 3.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.copyLogistics [1,3,\"[3]\"]", output);
        // The last dump finds mode 1 still checked.
        Assert.Contains("widget[type=radio][name=copy_mode][value=1] = true {checked}", output);
    }

    /// <summary>
    /// global_default is enabled with rule 3, SF is disabled with rule 4, and ZTO is disabled with
    /// rule 0, meaning it has no fee. The one postage's area 11000000000000 reaches parseArea as
    /// "11".
    /// </summary>
    const string Display = "'fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsRule': ["
        + "{'logistics_code': 'global_default', 'logistics_name': '默认', 'enabled_type': 1, 'rule_id': 3},"
        + "{'logistics_code': 'SF', 'logistics_name': '顺丰快递', 'enabled_type': 0, 'rule_id': 4},"
        + "{'logistics_code': 'ZTO', 'logistics_name': '中通快递', 'enabled_type': 0, 'rule_id': 0}], "
        + "'fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsPostage': [{'postage_id': 21, 'area': '11000000000000', 'trunc_mode': 3, 'first_weight': 1, 'first_fee': 9.5, 'additional_weight': 1, 'additional_fee': 2}], "
        + "'setting.strategy.LogisticsFee.parseArea': {'json_value': '`北京`'}, ";

    // display fees (展价): a type's fees by level; enabling needs a fee; failures are listed; disabled types can't be edited.
    [Fact]
    public void DisplayFeesAreEnabledOnlyWithAFeeAndFailuresAreListed()
    {
        // The status answer lists one failed row, which is what opens the error list.
        var output = Run(Display
            + "'fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRuleStatus': {'json_value': '[{`id`: 4, `no`: `SF`, `error`: `资费未完善`}]'}",
            "open FenxiaoDisplayLogisticsFeeWindow", "dump #logistics_list", "check #logistics_list > tr[logistics_code=SF]", "click #logistics_list > tr[logistics_code=SF]",
            "dump #logistics_fee_list", "click #btn_chg_fee", "check #logistics_list > tr[logistics_code=ZTO]", "click #btn_logistics_start",
            "set #fenxiao_level_list 2", "check #logistics_list > tr[logistics_code=SF]", "click #btn_logistics_stop", "dump #error_list", "quit");
        // enabled_type 0 is shown as 禁用.
        Assert.Contains("td[field=logistics_enabled] \"禁用\"", output);
        // Clicking SF reads its level 1 fees by carrier code.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsPostage [{\"fx_level\":1,\"logistics_code\":\"SF\"}]", output);
        Assert.Contains("CALL setting.strategy.LogisticsFee.parseArea [\"11\"]", output);
        // trunc_mode 3 is shown as 四舍五入.
        Assert.Contains("span[field=trunc_mode] \"四舍五入\"", output);
        // The display fee log is read by the row's rule id 4, not its code.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogByLogistics [4]", output);
        // Editing the disabled SF is refused and no editor opens.
        Assert.Contains("ALERT 选择的物流未启用", output);
        Assert.DoesNotContain("OPEN FenxiaoDisplayLogisticsPostageNewWindow", output);
        // ZTO has rule 0, so enabling it is refused before any server call.
        Assert.Contains("ALERT 中通快递未设置资费，请先设置资费在启用", output);
        // Choosing level 2 reloads the rule list for that level.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsRule [2]", output);
        // Only the SF stop reaches the server; the refused ZTO enable sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRuleStatus"));
        // The stop sends a JSON object from rule id to code, {"4":"SF"}, plus 0. The returned
        // error row opens ErrorListWindow.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRuleStatus [\"{\\\"4\\\":\\\"SF\\\"}\",0]\nOPEN ErrorListWindow", output);
        Assert.Contains("资费未完善", output);
    }

    // display fee editor: an existing type is edited (all four values required, deleted areas sent by postage id); a new one with no area has nothing to save.
    [Fact]
    public void DisplayFeeEditorRequiresEveryValueAndSendsDeletedPostages()
    {
        // Edits global_default twice: first with an empty and then a 7.5 first fee, then with its
        // area deleted. Last, a new type with no area is saved.
        var output = Run(Display,
            "open FenxiaoDisplayLogisticsFeeWindow", "check #logistics_list > tr[logistics_code=global_default]", "click #btn_chg_fee",
            "dump #logistics", "set [field=first_fee] ", "click #btn_save", "set [field=first_fee] 7.5", "click #btn_save",
            "check #logistics_list > tr[logistics_code=global_default]", "click #btn_chg_fee", "click #delete_area", "click #btn_save",
            "click #btn_logistics_add", "click #btn_save", "quit");
        // Editing an existing type locks the carrier select to its code.
        Assert.Contains("select#logistics[field=logistics_code][delay_fill=fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsRule][loaded] = global_default {disabled}", output);
        Assert.Contains("ALERT 首费不能为空！", output);
        // The save sends rule 3 and the postage with id 21, with its unchanged area "11" as both
        // area and origin_area, plus the new 7.5 fee. "n" stands where deleted postage ids go when
        // there are none.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRule [3,\"[{\\\"postage\\\":{\\\"fx_level\\\":\\\"1\\\",\\\"logistics_code\\\":\\\"global_default\\\",\\\"trunc_mode\\\":3,\\\"area\\\":\\\"11\\\",\\\"origin_area\\\":\\\"11\\\",\\\"postage_id\\\":21},"
            + "\\\"detail\\\":[{\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"7.5\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"2\\\"}]}]\",\"n\"]\nALERT 更新成功！", output);
        // With the area deleted, detail is null and the third value names the deleted postage 21.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.editDisplayLogisticsRule [3,\"[{\\\"postage\\\":{\\\"fx_level\\\":\\\"1\\\",\\\"logistics_code\\\":\\\"global_default\\\"},\\\"detail\\\":null}]\",\"21\"]", output);
        // A new type loads fees with an empty code, so it has no area.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoDisplayLogisticsFee.queryLogisticsPostage [{\"fx_level\":1,\"logistics_code\":\"\"}]", output);
        Assert.Contains("ALERT 没有修改资费", output);
        // Nothing is saved for a new type without area, so no add call is made.
        Assert.DoesNotContain("addDisplayLogisticsRule", output);
    }

    /// <summary>
    /// Replaces Supplier's local block with one that also holds a province, city and district,
    /// giving the region path 11 / 1101 / 110105.
    /// </summary>
    const string Regions = "'local': {'config': [{'key': 'fx_role_mask', 'value': '1'}], "
        + "'province': [{'province_id': 11, 'name': '北京'}], 'city': [{'city_id': 1101, 'name': '北京市', 'province_id': 11}], "
        + "'district': [{'district_id': 110105, 'name': '朝阳区', 'city_id': 1101}]}, ";

    // legacy view: fees by region path; inherited fees are edited at their own level; the band editor's save.
    [Fact]
    public void LegacyRegionViewEditsTheFeeOfTheChosenRegion()
    {
        // Run is bypassed because Supplier would add a second 'local' key beside Regions'. Fee 11
        // is carrier 5's own at this level. Fee 12 is the default carrier's and inherited
        // (is_inherit 1), which the editor refuses.
        var output = HostRunner.Run(HostRunner.Json("{" + Regions + "'calls': {'fenxiao.logistics.FenxiaoLogisticsFee.query': ["
            + "{'postage_id': 11, 'logistics_id': 5, 'main_logistics_id': -1, 'logistics_name': '顺丰', 'is_inherit': 0, 'weight_begin': 0, 'weight_end': 0, 'first_weight': 1, 'first_fee': 10, 'additional_weight': 1, 'additional_fee': 2},"
            + "{'postage_id': 12, 'logistics_id': 0, 'main_logistics_id': 0, 'logistics_name': '默认', 'is_inherit': 1, 'weight_begin': 0, 'weight_end': 0, 'first_weight': 1, 'first_fee': 8, 'additional_weight': 1, 'additional_fee': 1}], "
            + "'fenxiao.logistics.FenxiaoLogisticsFee.get': {'json_value': '{`rec_id`: 11, `logistics_id`: 5, `trunc_mode`: 1, `weight_detail`: [{`weight_begin`: 0, `weight_end`: 0, `first_weight`: 1, `first_fee`: 10, `additional_weight`: 1, `additional_fee`: 2}]}'}, "
            + "'setting.Logistics.salesAll': [{'logistics_id': 5, 'logistics_name': '顺丰'}, {'logistics_id': 6, 'logistics_name': '中通'}]}}"),
            "open FenxiaoLogisticsFeeWindow {}", "click #region_tree option[value=1101]", "click #region_tree option[value=1101]", "dump #region_tree",
            "click #region_tree option[value=110105]", "click #logistics_fee_list .logistics_fee:nth-of-type(2) #btn_chg_fee", "click #logistics_fee_list #btn_chg_fee",
            "dump [field=logistics_id]", "set \"#logistics_fee [field=weight_end]\" 3", "click #btn_add", "click #btn_save",
            "set \"#oneTr:nth-of-type(2) [field=first_weight]\" 1", "set \"#oneTr:nth-of-type(2) [field=first_fee]\" 20",
            "set \"#oneTr:nth-of-type(2) [field=additional_weight]\" 1", "set \"#oneTr:nth-of-type(2) [field=additional_fee]\" 4",
            "set \"#oneTr:nth-of-type(2) [field=weight_end]\" 5", "click #btn_save",
            "set \"#oneTr:nth-of-type(2) [field=weight_end]\" 0", "click #btn_save",
            "click #btn_set_default", "dump #logisticsDiv", "quit");
        // Run's error check is skipped on this path, so it is done here.
        Assert.DoesNotContain("ERROR", output);
        // Clicking city 1101 queries level 2 with district 0.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.query [{\"target_id\":0,\"province\":11,\"city\":1101,\"district\":0,\"level\":2}]", output);
        // The log is read by region path '0#,11,1101' with type 27.
        Assert.Contains("CALL setting.strategy.LogisticsMatch.queryLog [\"{\\\"path\\\":\\\"0#,11,1101\\\",\\\"type\\\":27}\"]", output);
        // Clicking the city twice still lists its district only once.
        Assert.Equal(1, HostRunner.Count(output, "\"朝阳区\""));
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.query [{\"target_id\":0,\"province\":11,\"city\":1101,\"district\":110105,\"level\":3}]", output);
        // Editing the inherited fee 12 from this level is refused.
        Assert.Contains("ALERT 分销物流资费，只能到其层级进行修改", output);
        // Editing fee 11 reads it by the full path including the district, postage 11 and 0.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.get [\"0#,11,1101,110105\",11,0]", output);
        // The carrier of an existing fee is locked.
        Assert.Contains("select[field=logistics_id][delay_fill=setting.Logistics.salesAll][loaded] = 5 {disabled}", output);
        // After the end is set to 3 and an empty row is added, the save is refused.
        Assert.Contains("ALERT 不能跳行或者空格填写！", output);
        // The filled second row ending at 5 is refused as the last band.
        Assert.Contains("ALERT 最后一条-重量结束范围必须为0!", output);
        // The update sends bands 0 to 3 and 3 to 0, the second starting at the first's end.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.update [\"{\\\"logistics_id\\\":5,\\\"trunc_mode\\\":1,\\\"path\\\":\\\"0#,11,1101,110105\\\",\\\"postage_id\\\":11}\","
            + "\"[{\\\"weight_begin\\\":\\\"0\\\",\\\"weight_end\\\":\\\"3\\\",\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"10\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"2\\\"},"
            + "{\\\"weight_begin\\\":\\\"3\\\",\\\"weight_end\\\":\\\"0\\\",\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"20\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"4\\\"}]\",0]", output);
        Assert.Contains("CLOSE FenxiaoLogisticsFeeEditWindow 1", output);
        // Adding a default fee confirms with the region names of the chosen path.
        Assert.Contains("CONFIRM 确认要在地区 [北京 / 北京市 / 朝阳区] 添加默认物流资费吗？ -> yes", output);
        // The default fee is read with the path prefix -1#, postage 0 and -1.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.get [\"-1#,11,1101,110105\",0,-1]", output);
        Assert.Contains("div#logisticsDiv (display:none)", output);
    }

    // switching views: the legacy view hands over to the new one unless the user switched back; its enable and markup dialogs.
    [Fact]
    public void ViewsSwitchAndTheLegacyViewEnablesAndMarksUpCarriers()
    {
        // isExistsEnable true makes the legacy window hand over to the new one after a wait.
        // queryEnableLogisticsList preselects carrier 5 in the enable dialog.
        var output = Run("'fenxiao.logistics.FenxiaoLogisticsFee.isExistsEnable': {'json_value': 'true'}, "
            + "'fenxiao.logistics.FenxiaoLogisticsFee.queryEnableLogisticsList': {'json_value': '[5]'}, "
            + "'fenxiao.logistics.FenxiaoLogisticsFee.enableLogisticsList': [{'logistics_id': 5, 'logistics_name': '顺丰'}], " + Carriers,
            "open FenxiaoLogisticsFeeWindow", "wait 5", "windows", "click #switch", "wait 5", "windows",
            "click #btn_logistics_start", "click .dd_checks option[value=6]", "click #btn_ok",
            "click #btn_logistics_stop", "click #btn_ok",
            "click #btn_logistics_point", "click #btn_save", "set [field=point_value] 2.5", "click #btn_save", "quit");
        // After the first wait the legacy window closes and the new one opens.
        Assert.Contains("> wait 5\nCLOSE FenxiaoLogisticsFeeWindow\nOPEN FenxiaoLogisticsFeeNewWindow\n", output);
        // After switching back, the second wait does not hand over again.
        Assert.Equal(1, HostRunner.Count(output, "CLOSE FenxiaoLogisticsFeeWindow"));
        Assert.Contains("> wait 5\nCLOSE FenxiaoLogisticsFeeNewWindow\n> windows\nWINDOW MainWindow\nWINDOW MainWindowHook hidden\nWINDOW FenxiaoLogisticsFeeWindow current", output);
        // Enabling sends the preselected 5 together with the clicked 6.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.copyToFenxiaoLogisticsFee [\"[5,6]\",0]\nALERT 启用成功", output);
        // Stopping with nothing selected is refused and deletes nothing.
        Assert.Contains("ALERT 未选择物流", output);
        Assert.DoesNotContain("deleteFenxiaoLogisticsFee", output);
        // An empty markup value is refused.
        Assert.Contains("ALERT 请正确填写提点值(小数点后保留两位)", output);
        // The legacy markup sends carrier 5 inside the JSON and again as its own argument, then
        // closes FenxiaoLogsiticsPointWindow.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.addLogisticsFeePoint [\"{\\\"logistics_id\\\":5,\\\"point_type\\\":1,\\\"point_scope\\\":1,\\\"point_value\\\":\\\"2.5\\\"}\",5,0]\nCLOSE FenxiaoLogsiticsPointWindow 1\nALERT 提点成功", output);

        // In template mode the switch to the legacy view is refused.
        output = Run(ByFx, "open FenxiaoLogisticsFeeNewWindow", "click #switch", "quit");
        Assert.Contains("ALERT “按分销商设置物流资费配置”不支持切换旧版页面", output);
    }

    // warehouse and shop modes: a pattern switch is confirmed first, and fee actions need a saved warehouse or a distributor shop.
    [Fact]
    public void WarehouseAndShopModesCheckTheTargetBeforeAnyChange()
    {
        // Warehouse match mode with pattern 1 and two warehouses. Trace: warehouse 3 is chosen and
        // enabling is tried before it is saved. The warehouse is then saved, a switch to pattern 2
        // declined and then accepted, and a stop is tried.
        var output = Run("'setting.SysSetting.get [`logistics_match_mode`]': {'value': '1'}, 'setting.SysSetting.get [`fx_logistics_pattern_id`]': {'value': '1'}, "
            + "'setting.Warehouse.mine': [{'warehouse_id': 3, 'name': '杭州仓'}, {'warehouse_id': 4, 'name': '广州仓'}], " + Carriers,
            "open FenxiaoLogisticsFeeNewWindow", "set #warehouse_list 3", "check #logistics_list > tr[rec_id=5]", "click #btn_logistics_start",
            "click #btn_choose_warehouse", "dump #warehouse-type", "answer no", "set #logistics_match_pattern 2", "dump #logistics_match_pattern",
            "set #logistics_match_pattern 2", "click #btn_logistics_stop", "quit");
        Assert.Contains("ALERT 请选择仓库", output);
        // Choosing warehouse 3 reloads the carrier list for it.
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.queryLogistics [3]", output);
        Assert.Contains("ALERT 需要先保存仓库", output);
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.changeWarehouse [3]", output);
        // Once saved, the warehouse select is locked and the new-warehouse button shows.
        Assert.Contains("select#warehouse_list[field=warehouse_id][delay_fill=setting.Warehouse.mine][loaded][changed] = 3 {disabled}", output);
        Assert.Contains("button#btn_choose_new_warehouse[style=display:none] (display:block)", output);
        // The declined switch leaves the pattern select at 1.
        Assert.Contains("CONFIRM 切换到多仓模式，会删除已建立的分销物流和提点，确定继续吗？ -> no\n> dump #logistics_match_pattern\nWINDOW FenxiaoLogisticsFeeNewWindow \"物流资费\"\n  select#logistics_match_pattern[field=logistics_pattern_id][changed] = 1", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern"));
        // The accepted switch sends pattern 2, then stores it in fx_logistics_pattern_id with
        // "system".
        Assert.Contains("CALL fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern [2]\nCALL setting.SysSetting.set [\"fx_logistics_pattern_id\",2,\"system\"]", output);
        // After the switch the page asks for a refresh, and no fee is copied or deleted.
        Assert.Contains("ALERT 仓库模式已被修改，请刷新页面", output);
        Assert.DoesNotContain("copyToFenxiaoLogisticsFee", output);
        Assert.DoesNotContain("deleteFenxiaoLogisticsFee", output);

        // Shop match mode with no shop chosen and no distributor shop yet.
        output = Run("'setting.SysSetting.get [`logistics_match_mode`]': {'value': '2'}, " + Carriers,
            "open FenxiaoLogisticsFeeNewWindow", "click #btn_logistics_start", "quit");
        Assert.Contains("ALERT 请选择店铺", output);
        Assert.Contains("ALERT 需要第一次同意分销商之后才创建分销店铺后，设置资费再提点", output);
        Assert.DoesNotContain("copyToFenxiaoLogisticsFee", output);
    }
}
