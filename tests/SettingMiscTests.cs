/*
 * Drives many setting windows through scripted clicks, typed values and canned server replies,
 * then checks the output for calls, alerts, confirmations, opened and closed windows and dumped
 * controls. Most tests pass replies through HostRunner.Json and an empty object where no call
 * needs a reply. Several tests check that a form is refused before any call goes out, and others
 * check that a value saved once is shown again when the window is reopened. The duty and pick
 * group tests share their canned replies through the Duty and PickGroups constants.
 */
using Xunit;

// The setting screens of so-misc: login and employee authorization, device settings (scales, weighing
// voice, auto pack, auto confirm), message duty arrangement and its pickers, export authorization and
// split, performance score, personal logistics and warehouses, pick groups, sub-account authorization.
public class SettingMiscTests
{
    // Data files are written with ' for " to keep them readable.

    [Fact]
    public void LoginAuthorizationChecksThePasswordThenGeneratesACodeAndOpensTheEmployeeRights()
    {
        // Two checkPassword replies are keyed to their argument, so the wrong password gets false
        // and the right one gets true.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.LoginAccount.checkPassword [\'bad\']': {'json_value': 'false'},
            'setting.LoginAccount.checkPassword [\'ok\']': {'json_value': 'true'}, 'setting.LoginAccount.getInnerEmplyoeeId': {'json_value': '12'},
            'setting.LoginAccount.generateAccount': {'json_value': '{\'auth_code\': \'AC99\'}'}, 'setting.Employee.getAutoAuthByEmpId': {'json_value': '{}'},
            'setting.LoginAccount.beforeGenerate': {'json_value': 'null'}}}"),
            "open AuthLoginWindow", "click #next1", "set #password bad", "click #next1", "set #password ok", "click #next1",
            "set #expire_type 7", "click #generate", "dump #auth_code", "click #copy", "click #edit_employee_auth", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The empty password is refused before anything is sent.
        Assert.Contains("> click #next1\nINVALID input[type=password]#password[required]\n> set #password bad", output);
        Assert.Contains("ALERT 验证失败，请重试", output);
        Assert.Contains("OPEN AuthAccountWindow", output);
        // The generate request is a JSON string holding the session id and the chosen expire type
        // 7, with the account name and auth code left null.
        Assert.Contains("CALL setting.LoginAccount.generateAccount [\"{\\\"sid\\\":\\\"sid\\\",\\\"expiretype\\\":7,\\\"accountname\\\":null,\\\"authcode\\\":null}\"]", output);
        Assert.Contains("input[type=text]#auth_code[readonly] = AC99", output);
        Assert.Contains("CLIPBOARD AC99", output);
        // The employee id 12 from getInnerEmplyoeeId is what the rights window is expected to load
        // with.
        Assert.Contains("OPEN AuthEmployeeWindow modal\nCALL setting.Employee.getAutoAuthByEmpId [12]", output);
    }

    [Fact]
    public void EmployeeRightsShowOwnedGroupsAndFieldRightsByMaskAndResetToTheGroup()
    {
        // The field right numbers are bit sets: own rights 1 (binary 01), group rights 4 (binary
        // 100) and mask 3 (binary 011).
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.getAutoAuthByEmpId': {'json_value': '{}'},
            'setting.EmployeeRights.getOwnedGroupsAdapter': [{'id': 3, 'name': '仓管组', 'checked': 1}, {'id': 4, 'name': '客服组', 'checked': 0}],
            'setting.EmployeeRights.getRights': [{'right_code': 'setting_shop', 'is_denied': 0, 'is_group': 0}, {'right_code': 'stock_query', 'is_denied': 1, 'is_group': 1}],
            'setting.EmployeeRights.getFieldRight': {'field_rights': 1, 'group_field_rights': 4, 'field_mask': 3}}}"),
            "open AuthEmployeeWindow 12", "dump #group_list", "click [panel=rights]", "dump #rights_tree", "click [panel=field]", "dump #field_list",
            "answer no", "click [name=field] .btn_reset", "click [name=field] .btn_reset", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("option[value=3][data-id=3][data-name=仓管组][data-checked=1] {checked}", output);
        // A right with is_denied 0 is expected checked with oval 1, and a denied one unchecked
        // with oval 0.
        Assert.Contains("option[value=setting_shop][priv=false][oval=1] {checked}", output);
        Assert.Contains("option[value=stock_query][oval=0] \"", output);
        // Bits in the mask show the employee's own rights (marked priv); the others show the group's.
        Assert.Contains("option[value=0][priv] {checked}", output);
        Assert.Contains("option[value=1][priv] \"", output);
        // Bits 2 and 3 fall outside the mask and come from the group rights 4: bit 2 is set and
        // checked, bit 3 is clear.
        Assert.Contains("option[value=2] {checked}", output);
        Assert.Contains("option[value=3] \"", output);
        // The reset is answered no the first time, so only the second click sends it, and the
        // field rights are loaded twice in all: when the panel opens and again after the reset.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.EmployeeRights.resetGroupRights [12,\"field\"]"));
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.EmployeeRights.getFieldRight [12]"));
    }

    [Fact]
    public void ScaleAndAutoConfirmSettingsRefuseMissingValuesAndKeepWhatIsSaved()
    {
        // Each save attempt is made with one required field missing or invalid in turn, then the
        // window is reopened to dump the value that was kept.
        var output = HostRunner.Run("{}",
            "open AutoScaleSettingWindow", "set #web_post 0", "click #btn_save", "set #web_post 10005", "set #logistics_no ", "click #btn_save",
            "set #logistics_no no", "set #weight ", "click #btn_save", "set #weight wt", "click #btn_save", "open AutoScaleSettingWindow", "dump #web_post", "close",
            "open EScaleSettingWindow", "set #device_type 2", "dump #bandrate", "click #btn_save", "set #com_port 3", "click #btn_save",
            "open EScaleSettingWindow", "dump #com_port", "close",
            "open AutoConfirmSettingWindow", "set #logistics_no ", "click #btn_save", "set #logistics_no lno", "click #btn_save", "open AutoConfirmSettingWindow", "dump #logistics_no", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A web port of 0 is refused like an empty one.
        Assert.Contains("> set #web_post 0\n> click #btn_save\nALERT 请填写网络端口号", output);
        // The empty logistics number field is refused twice in all, once on the scale window and
        // once on the auto confirm window.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请填写物流单号字段名称"));
        Assert.Contains("ALERT 请填写重量字段名称", output);
        Assert.Contains("widget[type=integer]#web_post = 10005", output);
        // A scale type brings its own baud rate; the port is still required.
        Assert.Contains("widget[type=integer]#bandrate = 2400", output);
        Assert.Contains("ALERT 请选择串口", output);
        // The saved port number 3 comes back selected under its COM label.
        Assert.Contains("option[value=3] {checked} \"COM3\"", output);
        Assert.Contains("input[type=text]#logistics_no = lno", output);
    }

    [Fact]
    public void VoiceAndAutoPackSettingsSpeakTheChosenItemsAndCheckTheFields()
    {
        // The voice items are picked by clicking their keys, and prop1 gets its own text to speak.
        var output = HostRunner.Run("{}",
            "open WeightVoiceSettingWindow", "click [key=logistics_name]", "click [key=prop1]", "set [key_info=prop1] 易碎", "click [key=weight]",
            "set #voice_rate 2", "click #speak_show", "click #btn_save", "open WeightVoiceSettingWindow", "dump #speak_show", "close",
            "open CheckVoiceSettingWindow", "set #voice_rate 4", "click #btn_save", "open CheckVoiceSettingWindow", "dump #voice_rate", "close",
            "open AutoPackSettingWindow", "set #barcode ", "click #btn_save", "click #load", "set #web_subpath pack", "click #btn_save",
            "set #web_subpath /pack", "click #btn_save", "open AutoPackSettingWindow", "dump #web_subpath", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The rate goes to text to speech before the sample text, which joins the spoken items
        // with a trailing space.
        Assert.Contains("HOST TTS.SetRateImpl [\"0\",2]\nHOST TTS.SpeakImpl [\"0\",\"顺丰 易碎 \"]", output);
        Assert.Contains("span#speak_show \"顺丰 易碎\"", output);
        Assert.Contains("widget[type=integer]#voice_rate = 4", output);
        Assert.Contains("ALERT 请填写条码字段", output);
        // A web sub path must begin with a slash, so the path without one is refused and the path
        // with one is what the reopened window shows.
        Assert.Contains("ALERT 子路径需/开头", output);
        Assert.Contains("#web_subpath[ldb_key=auto_pack_web_subpath][not_need] = /pack", output);
    }

    /// <summary>
    /// The duty record lists receivers 5 and 9, but only employees 5 and 6 exist, so 9 has to be
    /// looked up by id.
    /// </summary>
    const string Duty = @"'setting.Employee.allPerson': [{'employee_id': 5, 'shortname': '小王'}, {'employee_id': 6, 'shortname': '小李'}],
        'setting.DutyArrange.all': {'json_value': '[{\'rec_id\': 8, \'type\': 2, \'target\': 0, \'dd_chat_ids\': \'\', \'dd_mem_ids\': \'\', \'wx_chat_ids\': \'\', \'wx_mem_ids\': \'\', \'popup\': 1, \'sys_ids\': \'5,9\'}]'}";

    [Fact]
    public void DutyArrangementNamesTheReceiversReportsUnknownOnesAndSavesChangedRows()
    {
        // The short name lookup for the unknown receiver returns a reason, which the error list
        // shows.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Duty + @", 'setting.DutyArrange.getSysIdsByType': [{'type': 1, 'sys_ids': '5,6,'}],
            'setting.Employee.getShortNameById': {'json_value': '[{\'employee_id\': 9, \'shortname\': \'老张\', \'reason\': \'员工已删除\'}]'}}}"),
            "open DutyArrangeWindow", "dump #error_list", "close", "dump tr[type=1]", "dump tr[type=2]", "click #btn_save",
            "set \"tr[type=3] > td:nth-child(3) > widget\" true", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Only the unknown id 9 is sent for lookup, and the error list window opens straight after
        // its reply.
        Assert.Contains("CALL setting.Employee.getShortNameById [\"[9]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("td[field=shortname][first] \"老张\"", output);
        // Type 1 receivers 5 and 6 are shown by their short names joined with a comma.
        Assert.Contains("input[type=text][readonly] = 小王,小李", output);
        Assert.Contains("tr[type=2][target=0][data-rec_id=8]", output);
        Assert.Contains("widget[type=checkbox][checked] = true {checked}", output);
        // A save with nothing changed is refused before any update is sent.
        Assert.Contains("ALERT 没有修改(系统消息无需再次保存)", output);
        // Popup on with no DingTalk or WeChat receiver: the row is saved and no record is queued for deletion.
        Assert.Contains("CALL setting.DutyArrange.update [\"[{\\\"type\\\":3,\\\"target\\\":0,\\\"dd_chat_ids\\\":\\\"\\\",\\\"dd_mem_ids\\\":\\\"\\\",\\\"wx_chat_ids\\\":\\\"\\\",\\\"wx_mem_ids\\\":\\\"\\\",\\\"popup\\\":true,\\\"candidate_list\\\":\\\"\\\"}]\",\"[]\"]\nALERT 保存成功", output);
    }

    [Fact]
    public void DutyPickersListShopsAndWarehousesWithTheirReceivers()
    {
        // Receivers by target are keyed to the shop or warehouse ids, and the sys_ids strings end
        // with a trailing comma that yields no extra name.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Duty + @", 'setting.DutyArrange.getSysIdsByTarget': [{'target': 2, 'sys_ids': '6,'}, {'target': 7, 'sys_ids': '5'}],
            'setting.Shop.mine': {'json_value': '[{\'shop_id\': 1, \'shop_name\': \'甲店\'}, {\'shop_id\': 2, \'shop_name\': \'乙店\'}]'},
            'setting.Warehouse.internal': {'json_value': '[{\'warehouse_id\': 3, \'name\': \'主仓\'}]'},
            'setting.Warehouse.outWarehouses': {'json_value': '[{\'warehouse_id\': 7, \'name\': \'外仓\'}]'}}}"),
            "open DutyArrangeWindow", "click tr[type=1] .btn_open", "dump tr[target=2]", "set \"tr[target=1] > td:nth-child(3) > widget\" true", "click #btn_save", "close",
            "click tr[type=11] .btn_open", "dump tr[target=7]", "close", "click tr[type=5] .btn_open", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Type 1 rows open the shop picker, type 11 the outer warehouse picker and type 5 the
        // internal warehouse picker, and each picker loads its list when it opens.
        Assert.Contains("OPEN shopSelectWindow modal\nCALL setting.Shop.mine []", output);
        // Opening the shop picker asks for the receivers by target for type 1.
        Assert.Contains("CALL setting.DutyArrange.getSysIdsByTarget [1]", output);
        Assert.Contains("tr.child[type=1][target=2]\n    td \"乙店\"\n    input[type=text][readonly] = 小李", output);
        Assert.Contains("CALL setting.DutyArrange.update [\"[{\\\"type\\\":1,\\\"target\\\":1,", output);
        Assert.Contains("OPEN outWarehouseSelectWindow modal\nCALL setting.Warehouse.outWarehouses []", output);
        Assert.Contains("tr.child[type=11][target=7]\n    td \"外仓\"\n    input[type=text][readonly] = 小王", output);
        Assert.Contains("OPEN warehouseSelectWindow modal\nCALL setting.Warehouse.internal []", output);
        // The internal warehouse picker is saved with nothing changed, so it is refused like the
        // main list.
        Assert.Contains("ALERT 没有修改(系统消息无需再次保存)", output);
    }

    [Fact]
    public void AnOuterWarehouseReceiverWhoLeftIsReportedAndTheOthersAreStillNamed()
    {
        // Receiver 9 is missing from the employee list, so the picker asks for its name and
        // reports the reason.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.allPerson': [{'employee_id': 5, 'shortname': '小王'}], 'setting.DutyArrange.getSysIdsByTarget': [{'target': 7, 'sys_ids': '5,9,'}],
            'setting.DutyArrange.all': {'json_value': '[{\'rec_id\': 8, \'type\': 11, \'target\': 7, \'dd_chat_ids\': \'\', \'dd_mem_ids\': \'\', \'wx_chat_ids\': \'\', \'wx_mem_ids\': \'\', \'popup\': 0, \'sys_ids\': \'5,9\'}]'},
            'setting.Warehouse.outWarehouses': {'json_value': '[{\'warehouse_id\': 7, \'name\': \'外仓\'}]'},
            'setting.Employee.getShortNameById': [{'employee_id': 9, 'shortname': '老赵', 'reason': '员工不存在'}]}}"),
            "open outWarehouseSelectWindow 11", "dump #error_list", "close", "dump tr[target=7]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("td[field=shortname][first] \"老赵\"", output);
        // The remaining receiver is still named for the warehouse, and the field is read only.
        Assert.Contains("td \"外仓\"\n    input[type=text][readonly] = 小王 {readonly}", output);
    }

    [Fact]
    public void ExportAuthorizationByQrCodeOrSmsCode()
    {
        // The employee has two mobile numbers, and the pull status reply 1 marks the QR code as
        // confirmed.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'system.Core.generateExportAuthToken': {'json_value': '\'tok1\''},
            'setting.SysSetting.getBatch': {'json_value': '{\'sys_show_sms_auth\': \'1\', \'sys_export_auth_pull_times_rate\': \'1\'}'},
            'setting.Employee.getAdapter': {'mobile_no': '13812345678,13900001111'}, 'system.Core.pullLatestStatus': {'json_value': '1'}}}"),
            "open ExportAuthWindow {\"title\":\"导出订单\"}", "dump #qr_code", "wait 1000", "dump #qr_code_success_tips", "click #switch_view", "click #btn_confirm", "dump #tips",
            "set #phone 139****1111", "click #btn_send", "set #authcode 000000", "click #btn_confirm", "wait 2000", "dump #btn_send", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("value=file_export://tok1", output);
        // A confirmed status is followed straight away by recording the export auth time.
        Assert.Contains("CALL system.Core.pullLatestStatus [\"tok1\"]\nCALL system.Core.updateUserLastExportAuthTime []", output);
        Assert.Contains("div#qr_code_success_tips (visibility:visible)", output);
        Assert.Contains("span#tips \"请输入验证码！\"", output);
        // The masked number chosen is sent as the real one, with a six-digit code.
        Assert.Matches("CALL crm.Sms.sendVerificationCodeByMobile \\[\"13900001111\",\"\\d{6}\"\\]", output);
        Assert.Contains("ALERT 安全验证失败！", output);
        // The wrong SMS code does not record the auth time again, so only the QR confirmation
        // does.
        Assert.Equal(1, HostRunner.Count(output, "updateUserLastExportAuthTime"));
        // After the send, the button stays disabled with a countdown.
        Assert.Contains("button#btn_send {disabled} \"297s之后获取\"", output);
    }

    [Fact]
    public void ExportSplitRefusesMoreThan32DaysAndStartsTheExportTask()
    {
        // The date type is fixed to 4 and disabled; the first end time is 32 days and one second
        // after the start, the second exactly 32 days after it.
        var output = HostRunner.Run("{}",
            "open ExportSplitWindow {\"call_name\":\"statistic.StockoutCollect.splitExportCost\",\"call_fields\":\"a,b\"}", "dump #date_type",
            "set #start_time 2026-01-01 00:00:00", "set #end_time 2026-02-02 00:00:01", "click #btn_confirm", "set #end_time 2026-02-02 00:00:00", "click #btn_confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("select#date_type[qp=date_type] = 4 {disabled}", output);
        Assert.Contains("ALERT 切分导出上限为32天", output);
        // The accepted range is sent with the fields named when the window opened, and the export
        // task window opens next.
        Assert.Contains("CALL statistic.StockoutCollect.splitExportCost [\"{\\\"date_type\\\":\\\"4\\\",\\\"start_time\\\":\\\"2026-01-01 00:00:00\\\",\\\"end_time\\\":\\\"2026-02-02 00:00:00\\\"}\",\"a,b\"]\nOPEN ExportTaskWindow modal", output);
    }

    [Fact]
    public void PerformanceScoreFormulasAreShownReadableAndSavedPerRole()
    {
        // Row 1 has a formula and row 2 has none.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.PerformanceScore.queryScore': [{'rec_id': 1, 'roles_name': '打包员', 'score_formula': 'goods_count*2'},
            {'rec_id': 2, 'roles_name': '配货员', 'score_formula': ''}]}}"),
            "open PerformanceScoreWindow", "check #performance_score_list > tr[rec_id=2]", "click #context_menu > li", "dump #performance_score_list > tr[rec_id=2]",
            "dblclick #performance_score_list > tr[rec_id=1]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The context menu action on row 2 saves row 1's formula for row 2.
        Assert.Contains("CALL setting.PerformanceScore.saveFormula [2,\"goods_count*2\"]", output);
        // The row keeps the raw formula in data-formula and shows it with field names turned into
        // readable labels.
        Assert.Contains("td[field=score_formula][data-formula=goods_count*2] \"SKU数量*2\"", output);
        // Double-clicking a row opens the formula window, and saving there saves that row's
        // formula.
        Assert.Contains("OPEN FormulaWindow modal\n> click #btn_save\nCALL setting.PerformanceScore.saveFormula [1,\"goods_count*2\"]", output);
    }

    [Fact]
    public void PersonalWarehousesAndLogisticsSaveTheTickedRowsInOrder()
    {
        // Each row is ticked through its widget; rows left unticked are not sent.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'rec_id': 3, 'name': '主仓'}, {'rec_id': 4, 'name': '二仓'}, {'rec_id': 5, 'name': '三仓'}],
            'setting.Logistics.salesAll': [{'rec_id': 11, 'logistics_name': '顺丰'}, {'rec_id': 12, 'logistics_name': '圆通'}]}}"),
            "open PersonalWarehouseWindow", "check #warehouse_list > tr[rec_id=3]", "click #btn_moveup", "click #btn_movedown",
            "set \"#warehouse_list > tr[rec_id=5] widget\" true", "set \"#warehouse_list > tr[rec_id=3] widget\" true", "click #btn_save",
            "open PersonalLogisticsWindow", "check #logistics_list > tr[rec_id=12]", "click #btn_moveup", "set \"#logistics_list > tr[rec_id=12] widget\" true", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first row stays under the fixed rows; the ticked rows get descending ranks.
        Assert.Contains("CALL setting.Warehouse.updateMyWarehouse [\"[{\\\"key\\\":3,\\\"value\\\":3},{\\\"key\\\":5,\\\"value\\\":2}]\"]\nCLOSE PersonalWarehouseWindow", output);
        // In the logistics window row 12 is moved above row 11 and ticked, so it is the only row
        // sent, with rank 2.
        Assert.Contains("CALL setting.Logistics.updateMyLogistics [\"[{\\\"key\\\":12,\\\"value\\\":2}]\"]\nCLOSE PersonalLogisticsWindow", output);
    }

    /// <summary>
    /// The three groups have pick types 1, 2 and 2; rec_id -6 is a fixed group with sort priority
    /// 1.
    /// </summary>
    const string PickGroups = @"'setting.CommonFlag.queryPickGroup': [{'rec_id': 1, 'name': 'A组', 'pick_type': 1, 'sort_type': 1, 'print_time': 1, 'stockout_order_count': '20', 'min_order_count': '5', 'sort_priority': 3},
        {'rec_id': 2, 'name': 'B组', 'pick_type': 2, 'sort_type': 1, 'print_time': 2, 'stockout_order_count': '20', 'min_order_count': '5', 'sort_priority': 2},
        {'rec_id': -6, 'name': '档口组', 'pick_type': 2, 'sort_type': 1, 'print_time': 2, 'stockout_order_count': '20', 'min_order_count': '5', 'sort_priority': 1}]";

    [Fact]
    public void PickGroupsAreEditedMovedDisabledAndSaved()
    {
        // The flag names of type 25 come back the same way whether the reply is keyed to the
        // argument or not.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + PickGroups + @", 'setting.CustomAttr.getByType [`25`]': [{'attr_key': 1, 'attr_name': 'A标'}, {'attr_key': 2, 'attr_name': 'B标'}],
            'setting.CustomAttr.getByType': {'json_value': '[{`attr_key`: 1, `attr_name`: `A标`}, {`attr_key`: 2, `attr_name`: `B标`}]'}}}"),
            "open StockoutQueuePickGroupWindow", "click #btn_save", "check #pick_flag_list > tr[rec_id=2]", "click #btn_chg",
            "set \"#pick_flag_list > tr[rec_id=2] [field=pick_type]\" 1", "set \"#pick_flag_list > tr[rec_id=2] [field=print_time]\" 1",
            "click #btn_flags", "click #btn_save", "click .selectAll", "dump #flag_selector", "click #mnu_add_flag > li[value=2]",
            "click #btn_moveup", "click #btn_save", "click #mnu_disabled", "click #btn_new", "dump #pick_flag_list > tr[rec_id=-1000]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A save before any edit is refused as having no change.
        Assert.Contains("> click #btn_save\nALERT 没有修改", output);
        // The pick-group flags (custom attributes of type 25) fill the flag list (in its own div, which 全选 checks) and the add-flag menu again once their names are saved; B组 takes flag 2.
        Assert.Contains("CLOSE StockoutQueuePickGroupFlagWindow 1\nCALL setting.CustomAttr.getByType [\"25\"]\nCALL setting.CustomAttr.getByType [\"25\"]", output);
        Assert.Contains("li[value=2][data-attr_key=2][data-attr_name=B标] {checked} \"B标\"", output);
        // Moved above A组, the two rows swap their priorities; B组 is now picked first and printed before picking, with its flag.
        Assert.Contains("CALL setting.CommonFlag.savePickGroup [\"[{\\\"name\\\":\\\"B\\\\u7ec4\\\",\\\"pick_type\\\":1,\\\"sort_type\\\":1,\\\"print_time\\\":1,\\\"flags\\\":2,"
            + "\\\"stockout_order_count\\\":\\\"20\\\",\\\"min_order_count\\\":\\\"5\\\",\\\"max_goods_count\\\":0,", output);
        Assert.Contains("\\\"rec_id\\\":2,\\\"sort_priority\\\":3,\\\"is_disabled\\\":0},{\\\"name\\\":\\\"A\\\\u7ec4\\\"", output);
        Assert.Contains("\\\"rec_id\\\":1,\\\"sort_priority\\\":2,\\\"is_disabled\\\":0}]\"]\nALERT 保存成功！", output);
        // Disabling sends the ids of the checked rows as a JSON list.
        Assert.Contains("CALL setting.CommonFlag.disabled [\"[2]\"]", output);
        // A new group takes the pick type most groups have (边拣边分 here), so its print time is fixed.
        Assert.Contains("widget[type=select][field=print_time][disabled] = 2 {disabled}", output);
    }

    [Fact]
    public void PickGroupRulesAreCheckedBeforeAnythingIsSent()
    {
        // Each rule is broken in turn, and every save attempt must be refused before it sends
        // anything.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + PickGroups + @"}}"),
            "open StockoutQueuePickGroupWindow", "click #mnu_disabled", "click #btn_set_pause_fetch_picklist_time",
            "check #pick_flag_list > tr[rec_id=2]", "click #btn_chg", "set \"#pick_flag_list > tr[rec_id=2] [field=min_order_count]\" 30", "click #btn_save",
            "set \"#pick_flag_list > tr[rec_id=2] [field=min_order_count]\" 5", "set \"#pick_flag_list > tr[rec_id=2] [field=min_pick_progress]\" 101", "click #btn_save",
            "quit");
        // A second run is appended to the output to rename the fixed group -6, whose pick type 2
        // is refused.
        output += HostRunner.Run(HostRunner.Json(@"{'calls': {" + PickGroups + @"}}"), "open StockoutQueuePickGroupWindow",
            "check #pick_flag_list > tr[rec_id=-6]", "click #btn_chg", "set \"#pick_flag_list > tr[rec_id=-6] [field=name]\" 档口", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR ", output);
        Assert.Contains("ALERT 请选择拣货分组", output);
        Assert.Contains("ALERT 请选择要设置停止领单时间的拣货分组！", output);
        // A minimum order count of 30 is above the batch size of 20.
        Assert.Contains("ALERT B组分组，波次最小订单数大于波次大小", output);
        // A minimum pick progress of 101 goes past the limit of 100.
        Assert.Contains("ALERT B组分组，最小拣货进度不能超过100", output);
        Assert.Contains("ALERT 档口分组,拣货方式只能是先拣后分", output);
        // None of the refused attempts may reach the save or disable calls.
        Assert.DoesNotContain("CALL setting.CommonFlag.savePickGroup", output);
        Assert.DoesNotContain("CALL setting.CommonFlag.disabled", output);
    }

    [Fact]
    public void WarehousePickGroupsAreAddedFromThePicker()
    {
        // Warehouse 2 already has group 4, so the picker's list comes from queryPickGroupList for
        // that warehouse.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.query': [{'rec_id': 2, 'name': '二仓', 'type': 1, 'is_disabled': 0, 'priority': 20}],
            'setting.Warehouse.queryPickGroupList': [{'rec_id': 4, 'name': 'A组'}, {'rec_id': 6, 'name': 'B组'}],
            'setting.CommonFlag.queryPickGroupList': {'json_value': '[{\'rec_id\': 6, \'name\': \'B组\'}]'},
            'setting.Warehouse.queryWarehousePickGroupList': [{'rec_id': 21, 'pick_group_id': 4, 'name': 'A组'}],
            'setting.Warehouse.queryPickGroups': [{'rec_id': 8, 'name': 'C组'}]}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=2]", "click #warehouse_list > tr[rec_id=2]", "click [panel=pick_group_process_control]",
            "click #btn_warehouse_pick_group_add", "click #btn_save", "click #pick_groups option[value=6]", "click #btn_save", "dump #warehouse_pick_group_list",
            "open ChooseStockoutPickGroupWindow {\"WarehouseId\":2,\"recId\":21}", "click #pick_groups option[value=8]", "answer no", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN ChooseStockoutPickGroupWindow modal\nCALL setting.Warehouse.queryPickGroupList [2]", output);
        Assert.Contains("> click #btn_save\nALERT 请选择拣货分组", output);
        // Choosing group 6 sends its id list with a 0, and the picker closes with result 1.
        Assert.Contains("CALL setting.CommonFlag.queryPickGroupList [\"[6]\",0]\nCLOSE ChooseStockoutPickGroupWindow 1", output);
        // The new row for group 6 is listed by name under the warehouse.
        Assert.Contains("tr[data-rec_id=0=6]\n      td[field=name] \"B组\"", output);
        // For a group's process the chosen groups are only confirmed and handed back.
        Assert.Contains("CALL setting.Warehouse.queryPickGroups [21]", output);
        // The first confirm is answered no, so the save is asked again and the second confirm
        // closes the picker.
        Assert.Contains("CONFIRM 是否将分组流程应用至选中分组(仓库若未关联选中分组，将自动创建)？ -> no\n> click #btn_save\nCONFIRM", output);
        Assert.Contains("-> yes\nCLOSE ChooseStockoutPickGroupWindow", output);
    }

    [Fact]
    public void SubAccountAuthorizationOpensTheAuthPageForTheChosenShop()
    {
        // The shop row gives shop 3 and sub platform 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.querySubAccount': [{'rec_id': 1, 'shop_id': 3, 'shop_name': '甲店', 'sub_platform_id': 2}]}}"),
            "open EmployeeSubAccountWindow", "click #btn_master_auth", "check #sub_employee_list > tr[rec_id=1]", "answer no", "click #btn_master_auth",
            "click #btn_master_auth", "click #mnu_auth_win", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With no row checked the authorization is refused.
        Assert.Contains("ALERT 选择的员工子账号列表无效,请重新选择!", output);
        // The first confirm is answered no and nothing opens; the next click goes ahead.
        Assert.Contains("CONFIRM 确认对店铺【甲店】,员工【admin】的淘宝子账号进行授权？ -> no\n> click #btn_master_auth", output);
        // The auth page is both shown in the embedded browser and passed to the shell, with the
        // session id and shop id in its state value.
        Assert.Contains("HOST WebBrowser.Navigate http://auth.example/sub_auth_forward.php?p=1&sp=2&state=sid-3-1-1-", output);
        Assert.Contains("SHELL http://auth.example/sub_auth_forward.php?p=1&sp=2&state=sid-3-1-1-", output);
    }

    [Fact]
    public void TiedSellComposesOfTheHotGoodsGroupAreAddedFromPickedSpecsAndDeleted()
    {
        // Group -5 has one existing compose, rec_id 7; the spec query and summary replies stand
        // for the spec picked in the picker.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.CommonFlag.queryPickGroup': [{'rec_id': -5, 'name': '爆款组', 'pick_type': 1, 'print_time': 1}],
            'setting.CommonFlag.queryIdenticalTiedSellCompose': [{'rec_id': 7, 'goods_name_summary': '杯子', 'spec_name_summary': '红', 'spec_no_summary': 'C1'}],
            'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5', 'goods_name': '衬衫', 'spec_name': '红'}],
            'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5', 'goods_no': 'G1', 'goods_name': '衬衫', 'spec_name': '红'}],
            'setting.CommonFlag.getSummaryBySpecId2Num': {'json_value': '{\'goods_name_summary\': \'衬衫\', \'spec_name_summary\': \'红\', \'spec_no_summary\': \'S5\', \'specId2Num\': \'5:2\'}'}}}"),
            "open StockoutQueuePickGroupWindow", "dump #bottom_tabs", "click #pick_flag_list > tr[rec_id=-5]", "click #btn_identical_select_save",
            "click #btn_identical_select_create", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]", "set \"#spec_select_list [field=goods_num]\" 2", "click #btn_save",
            "dump #identical_list > tr[rec_id=-2]", "click #btn_identical_select_save", "check #identical_list > tr[rec_id=7]", "click #btn_identical_select_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The bottom tabs start hidden until a group row is clicked.
        Assert.Contains("div#bottom_tabs[style=display:none]\n", output);
        // Saving with nothing added reads the auto setting first, then reports no change.
        Assert.Contains("CALL setting.CommonFlag.queryIdenticalTiedSellCompose []\n> click #btn_identical_select_save\nCALL setting.SysSetting.get [\"bk_tied_sell_auto\"]\nALERT 没有修改", output);
        // The picked spec 5 with quantity 2 is sent as spec id and count joined by a colon.
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL setting.CommonFlag.getSummaryBySpecId2Num [\"5:2\"]", output);
        // The new row rec_id -2 shows the summary returned for it.
        Assert.Contains("td[field=goods_name_summary] \"衬衫\"", output);
        // Saving sends the new compose's spec:count strings with a 0.
        Assert.Contains("CALL setting.CommonFlag.addIdenticalTiedSellCompose [\"[\\\"5:2\\\"]\",0]", output);
        // Deleting sends the checked compose ids and reports success.
        Assert.Contains("CALL setting.CommonFlag.deleteIdenticalTiedSellCompose [\"[7]\"]\nALERT 删除成功", output);
    }

    [Fact]
    public void TemporaryAccountRightsSaveOnceEdited()
    {
        // Group 4 starts unowned, and clicking it marks the group as changed.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.getAutoAuthByEmpId': {'json_value': '{}'},
            'setting.EmployeeRights.getOwnedGroupsAdapter': [{'id': 4, 'name': '客服组', 'checked': 0}]}}"),
            "open AuthEmployeeWindow 12", "click #group_list option[value=4]", "click #btn_save", "click [panel=shop]", "click #shop_auto_auth", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The group change is sent as a list of id and value pairs for the employee.
        Assert.Contains("CALL setting.EmployeeRights.changeGroup [12,\"[{\\\"key\\\":4,\\\"value\\\":0}]\"]", output);
        // Turning on shop auto access sends 1 for the employee.
        Assert.Contains("CALL setting.Employee.changeAutoAuth [12,1]", output);
    }

    [Fact]
    public void ShopAutoAccessTurnedOnAndOffAgainIsSavedBothTimes()
    {
        // The same switch is turned on, saved, turned off and saved again.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.getAutoAuthByEmpId': {'json_value': '{}'}}}"),
            "open AuthEmployeeWindow 12", "click [panel=shop]", "click #shop_auto_auth", "click #btn_save", "click #shop_auto_auth", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Employee.changeAutoAuth [12,1]", output);
        // The second save sends 0, so turning the switch back off counts as a change.
        Assert.Contains("CALL setting.Employee.changeAutoAuth [12,0]", output);
    }

    [Fact]
    public void AShopDutyRowWithOnlyItsPopUpSwitchedOnKeepsItsRecord()
    {
        // Shop 1's duty row has no receivers and its popup off.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.allPerson': [{'employee_id': 5, 'shortname': '小王'}],
            'setting.DutyArrange.all': {'json_value': '[{\'rec_id\': 12, \'type\': 1, \'target\': 1, \'dd_chat_ids\': \'\', \'dd_mem_ids\': \'\', \'wx_chat_ids\': \'\', \'wx_mem_ids\': \'\', \'popup\': 0, \'sys_ids\': \'\'}]'},
            'setting.Shop.mine': {'json_value': '[{\'shop_id\': 1, \'shop_name\': \'甲店\'}]'}}}"),
            "open DutyArrangeWindow", "click tr[type=1] .btn_open", "set \"tr[target=1] > td:nth-child(3) > widget\" true", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Turning only the popup on saves the row with an empty candidate list and queues no
        // record for deletion.
        Assert.Contains("\\\"popup\\\":true,\\\"candidate_list\\\":\\\"\\\"}]\",\"[]\"]\nALERT 保存成功", output);
    }
}
