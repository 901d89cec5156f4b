using Xunit;

// The setting screens of so-misc: login and employee authorization, device settings (scales, weighing
// voice, auto pack, auto confirm), message duty arrangement and its pickers, export authorization and
// split, performance score, personal logistics and warehouses, pick groups, sub-account authorization.
public class SettingMiscTests
{
    // Data files are written with ' for " to keep them readable.
    static string D(string json) { return json.Replace('\'', '"'); }

    [Fact]
    public void LoginAuthorizationChecksThePasswordThenGeneratesACodeAndOpensTheEmployeeRights()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.LoginAccount.checkPassword [\'bad\']': {'json_value': 'false'},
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
        Assert.Contains("CALL setting.LoginAccount.generateAccount [\"{\\\"sid\\\":\\\"sid\\\",\\\"expiretype\\\":7,\\\"accountname\\\":null,\\\"authcode\\\":null}\"]", output);
        Assert.Contains("input[type=text]#auth_code[readonly] = AC99", output);
        Assert.Contains("CLIPBOARD AC99", output);
        Assert.Contains("OPEN AuthEmployeeWindow modal\nCALL setting.Employee.getAutoAuthByEmpId [12]", output);
    }

    [Fact]
    public void EmployeeRightsShowOwnedGroupsAndFieldRightsByMaskAndResetToTheGroup()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.Employee.getAutoAuthByEmpId': {'json_value': '{}'},
            'setting.EmployeeRights.getOwnedGroupsAdapter': [{'id': 3, 'name': '仓管组', 'checked': 1}, {'id': 4, 'name': '客服组', 'checked': 0}],
            'setting.EmployeeRights.getRights': [{'right_code': 'setting_shop', 'is_denied': 0, 'is_group': 0}, {'right_code': 'stock_query', 'is_denied': 1, 'is_group': 1}],
            'setting.EmployeeRights.getFieldRight': {'field_rights': 1, 'group_field_rights': 4, 'field_mask': 3}}}"),
            "open AuthEmployeeWindow 12", "dump #group_list", "click [panel=rights]", "dump #rights_tree", "click [panel=field]", "dump #field_list",
            "answer no", "click [name=field] .btn_reset", "click [name=field] .btn_reset", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("option[value=3][data-id=3][data-name=仓管组][data-checked=1] {checked}", output);
        Assert.Contains("option[value=setting_shop][priv=false][oval=1] {checked}", output);
        Assert.Contains("option[value=stock_query][oval=0] \"", output);
        // Bits in the mask show the employee's own rights (marked priv); the others show the group's.
        Assert.Contains("option[value=0][priv] {checked}", output);
        Assert.Contains("option[value=1][priv] \"", output);
        Assert.Contains("option[value=2] {checked}", output);
        Assert.Contains("option[value=3] \"", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.EmployeeRights.resetGroupRights [12,\"field\"]"));
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.EmployeeRights.getFieldRight [12]"));
    }

    [Fact]
    public void ScaleAndAutoConfirmSettingsRefuseMissingValuesAndKeepWhatIsSaved()
    {
        var output = HostRunner.Run("{}",
            "open AutoScaleSettingWindow", "set #web_post 0", "click #btn_save", "set #web_post 10005", "set #logistics_no ", "click #btn_save",
            "set #logistics_no no", "set #weight ", "click #btn_save", "set #weight wt", "click #btn_save", "open AutoScaleSettingWindow", "dump #web_post", "close",
            "open EScaleSettingWindow", "set #device_type 2", "dump #bandrate", "click #btn_save", "set #com_port 3", "click #btn_save",
            "open EScaleSettingWindow", "dump #com_port", "close",
            "open AutoConfirmSettingWindow", "set #logistics_no ", "click #btn_save", "set #logistics_no lno", "click #btn_save", "open AutoConfirmSettingWindow", "dump #logistics_no", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> set #web_post 0\n> click #btn_save\nALERT 请填写网络端口号", output);
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请填写物流单号字段名称"));
        Assert.Contains("ALERT 请填写重量字段名称", output);
        Assert.Contains("widget[type=integer]#web_post = 10005", output);
        // A scale type brings its own baud rate; the port is still required.
        Assert.Contains("widget[type=integer]#bandrate = 2400", output);
        Assert.Contains("ALERT 请选择串口", output);
        Assert.Contains("option[value=3] {checked} \"COM3\"", output);
        Assert.Contains("input[type=text]#logistics_no = lno", output);
    }

    [Fact]
    public void VoiceAndAutoPackSettingsSpeakTheChosenItemsAndCheckTheFields()
    {
        var output = HostRunner.Run("{}",
            "open WeightVoiceSettingWindow", "click [key=logistics_name]", "click [key=prop1]", "set [key_info=prop1] 易碎", "click [key=weight]",
            "set #voice_rate 2", "click #speak_show", "click #btn_save", "open WeightVoiceSettingWindow", "dump #speak_show", "close",
            "open CheckVoiceSettingWindow", "set #voice_rate 4", "click #btn_save", "open CheckVoiceSettingWindow", "dump #voice_rate", "close",
            "open AutoPackSettingWindow", "set #barcode ", "click #btn_save", "click #load", "set #web_subpath pack", "click #btn_save",
            "set #web_subpath /pack", "click #btn_save", "open AutoPackSettingWindow", "dump #web_subpath", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("HOST TTS.SetRateImpl [\"0\",2]\nHOST TTS.SpeakImpl [\"0\",\"顺丰 易碎 \"]", output);
        Assert.Contains("span#speak_show \"顺丰 易碎\"", output);
        Assert.Contains("widget[type=integer]#voice_rate = 4", output);
        Assert.Contains("ALERT 请填写条码字段", output);
        Assert.Contains("ALERT 子路径需/开头", output);
        Assert.Contains("#web_subpath[ldb_key=auto_pack_web_subpath][not_need] = /pack", output);
    }

    const string Duty = @"'setting.Employee.allPerson': [{'employee_id': 5, 'shortname': '小王'}, {'employee_id': 6, 'shortname': '小李'}],
        'setting.DutyArrange.all': {'json_value': '[{\'rec_id\': 8, \'type\': 2, \'target\': 0, \'dd_chat_ids\': \'\', \'dd_mem_ids\': \'\', \'wx_chat_ids\': \'\', \'wx_mem_ids\': \'\', \'popup\': 1, \'sys_ids\': \'5,9\'}]'}";

    [Fact]
    public void DutyArrangementNamesTheReceiversReportsUnknownOnesAndSavesChangedRows()
    {
        var output = HostRunner.Run(D(@"{'calls': {" + Duty + @", 'setting.DutyArrange.getSysIdsByType': [{'type': 1, 'sys_ids': '5,6,'}],
            'setting.Employee.getShortNameById': {'json_value': '[{\'employee_id\': 9, \'shortname\': \'老张\', \'reason\': \'员工已删除\'}]'}}}"),
            "open DutyArrangeWindow", "dump #error_list", "close", "dump tr[type=1]", "dump tr[type=2]", "click #btn_save",
            "set \"tr[type=3] > td:nth-child(3) > widget\" true", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Employee.getShortNameById [\"[9]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("td[field=shortname][first] \"老张\"", output);
        Assert.Contains("input[type=text][readonly] = 小王,小李", output);
        Assert.Contains("tr[type=2][target=0][data-rec_id=8]", output);
        Assert.Contains("widget[type=checkbox][checked] = true {checked}", output);
        Assert.Contains("ALERT 没有修改(系统消息无需再次保存)", output);
        // Popup on with no DingTalk or WeChat receiver: the row is saved and its record (0, none stored) is queued for deletion.
        Assert.Contains("CALL setting.DutyArrange.update [\"[{\\\"type\\\":3,\\\"target\\\":0,\\\"dd_chat_ids\\\":\\\"\\\",\\\"dd_mem_ids\\\":\\\"\\\",\\\"wx_chat_ids\\\":\\\"\\\",\\\"wx_mem_ids\\\":\\\"\\\",\\\"popup\\\":true,\\\"candidate_list\\\":\\\"\\\"}]\",\"[0]\"]\nALERT 保存成功", output);
    }

    [Fact]
    public void DutyPickersListShopsAndWarehousesWithTheirReceivers()
    {
        var output = HostRunner.Run(D(@"{'calls': {" + Duty + @", 'setting.DutyArrange.getSysIdsByTarget': [{'target': 2, 'sys_ids': '6,'}, {'target': 7, 'sys_ids': '5'}],
            'setting.Shop.mine': {'json_value': '[{\'shop_id\': 1, \'shop_name\': \'甲店\'}, {\'shop_id\': 2, \'shop_name\': \'乙店\'}]'},
            'setting.Warehouse.internal': {'json_value': '[{\'warehouse_id\': 3, \'name\': \'主仓\'}]'},
            'setting.Warehouse.outWarehouses': {'json_value': '[{\'warehouse_id\': 7, \'name\': \'外仓\'}]'}}}"),
            "open DutyArrangeWindow", "click tr[type=1] .btn_open", "dump tr[target=2]", "set \"tr[target=1] > td:nth-child(3) > widget\" true", "click #btn_save", "close",
            "click tr[type=11] .btn_open", "dump tr[target=7]", "close", "click tr[type=5] .btn_open", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN shopSelectWindow modal\nCALL setting.Shop.mine []", output);
        Assert.Contains("CALL setting.DutyArrange.getSysIdsByTarget [1]", output);
        Assert.Contains("tr.child[type=1][target=2]\n    td \"乙店\"\n    input[type=text][readonly] = 小李", output);
        Assert.Contains("CALL setting.DutyArrange.update [\"[{\\\"type\\\":1,\\\"target\\\":1,", output);
        Assert.Contains("OPEN outWarehouseSelectWindow modal\nCALL setting.Warehouse.outWarehouses []", output);
        Assert.Contains("tr.child[type=11][target=7]\n    td \"外仓\"\n    input[type=text][readonly] = 小王", output);
        Assert.Contains("OPEN warehouseSelectWindow modal\nCALL setting.Warehouse.internal []", output);
        Assert.Contains("ALERT 没有修改(系统消息无需再次保存)", output);
    }
}
