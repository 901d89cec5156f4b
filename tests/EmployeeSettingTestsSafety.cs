/*
 * Drives the safety windows through HostRunner, which takes a JSON of a login and canned results
 * for backend calls plus a script of UI commands, and returns one transcript that each test
 * searches. A call key may carry a bracketed argument list, which makes its result apply only to
 * that exact call. In the transcript, "CALL" lines are backend requests, "ALERT" and "CONFIRM"
 * lines are dialogs, and "> " echoes a scripted command. A confirm is answered yes unless an
 * "answer no" command comes before it, and that command covers one confirm only. Runs share
 * nothing except the Employees fragment, and each starts with a fresh host.
 */
using Xunit;

// The safety settings (setting/safety): employee rights, right groups, open API keys, the security center, login safety and login accounts.
public partial class EmployeeSettingTests
{
    /// <summary>
    /// A JSON fragment spliced into several call maps so that the employee list always holds
    /// employees 3 and 4, with numbers E3 and E4.
    /// </summary>
    const string Employees = "'setting.Employee.query': [{'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy', 'fullname': 'Amy'}, {'rec_id': 4, 'employee_no': 'E4', 'shortname': 'bob', 'fullname': 'Bob'}]";

    /// <summary>
    /// One long script for an administrator (uid 1) covers the rights window: export, account
    /// disabling, rights tabs, group change, quoting rights and the mobile-checked decode reset.
    /// </summary>
    [Fact]
    public void EmployeeRightsShowTheirTabsAndSetAccountsGroupsAndQuotedRights()
    {
        // The first reset click comes before any employee is checked, so it must only alert.
        // Checking employee 3 loads auto auth and login accounts, and checking login 8 lets the
        // disable button confirm and send.
        var output = HostRunner.Run(HostRunner.Json(@"{'login': {'uid': 1, 'username': 'admin'}, 'calls': {" + Employees + @",
            'setting.Employee.getAutoAuthByEmpId': {'json_value': '{\'shop_auto_auth\': true, \'warehouse_auto_auth\': false}'},
            'setting.LoginAccount.getByUser': [{'rec_id': 8, 'account': 'amy'}], 'setting.EmployeeRightGroup.all': [{'rec_id': 5, 'title': '仓管组'}, {'rec_id': 6, 'title': '财务组'}],
            'setting.Employee.getAdapter': {'rec_id': 1, 'mobile_no': '139'}, 'setting.EmployeeRights.getRights': [{'right_code': 'stock_query', 'is_denied': 0, 'is_group': 1}],
            'setting.EmployeeRights.getFieldRight': {'field_rights': 5, 'group_field_rights': 2, 'field_mask': 1},
            'setting.EmployeeRights.getUserDecodeLimit': {'json_value': '-20'}}}"),
            "open EmployeeRightWindow", "dump #btn_right_export", "click #btn_right_export", "close", "click #btn_reset_decode_count",
            "check #employee_list tr[rec_id=3]", "click #employee_list tr[rec_id=3]", "check #login_list tr[rec_id=8]", "click #btn_disabled_account",
            "click #bottom_tab .strip > [panel=pc_rights]", "dump #pc_rights_tree", "click #bottom_tab .strip > [panel=field]", "dump #field_list", "dump #decode_limit",
            "click #mnu_modify_user_right_group", "click #btn_save", "check #rights_group_list tr[rec_id=6] widget", "click #btn_chg_group",
            "click #mnu_quote_user_right", "set edit E4", "click #btn_ok",
            "click #btn_reset_decode_count", "click #btn_send", "set #authcode 4321", "click #btn_confirm", "quit");
        // Any "ERROR" in the transcript means a command or call failed, so every run checks for it
        // first.
        Assert.DoesNotContain("ERROR", output);
        // The employee list asks for system employees too; the argument is a JSON string inside
        // the JSON argument array, which is why the quotes are escaped twice.
        Assert.Contains("CALL setting.Employee.query [\"{\\\"show_system\\\":true}\",0]", output);
        // Only the built-in administrator exports all rights.
        Assert.Contains("button#btn_right_export (display:block)", output);
        // The export opens its detail window modally and binds the table to getAllUserRight, which
        // is then called with no arguments.
        Assert.Contains("OPEN EmployeeRightDetailWindow modal\nXCALL table#employee_right_details attach [\"setting.EmployeeRights.getAllUserRight\"]\nCALL setting.EmployeeRights.getAllUserRight []", output);
        Assert.Contains("> click #btn_reset_decode_count\nALERT 请选择员工", output);
        // Checking employee 3 must trigger these two loads in this order, both keyed by the
        // employee's rec_id.
        Assert.Contains("CALL setting.Employee.getAutoAuthByEmpId [3]\nCALL setting.LoginAccount.getByUser [3]", output);
        // Disabling uses the account's rec_id 8 from the login list, not the employee id, with 1
        // as the flag.
        Assert.Contains("CONFIRM 确定想要停用帐号：“amy”? -> yes\nCALL setting.LoginAccount.disabled [8,1]", output);
        // A right granted through a group (is_group 1, not denied) appears checked in the rights
        // tree.
        Assert.Contains("option[value=stock_query][oval=1] {checked}", output);
        // Field rights: a bit of the personal mask shows the personal right (marked priv), the others the group's; a negative decode limit is the group's.
        Assert.Contains("option[value=0][priv] {checked} \"成本价\"\n    option[value=1] {checked} \"供应商\"\n    option[value=2] \"手机号\"", output);
        // The field list above follows from field_rights 5 (binary 101), group_field_rights 2
        // (010) and mask 1 (001): bit 0 is in the mask, so it shows personal 1 as checked and
        // marked priv; bit 1 shows group 1 as checked; bit 2 shows group 0 as unchecked, although
        // the personal value there is 1. The limit -20 is shown as 20, in an input filtered to
        // digits.
        Assert.Contains("#decode_limit[filter=0~9] = 20", output);
        // The modify-group dialog refuses to save while no group is ticked, and the script then
        // goes on without closing it.
        Assert.Contains("> click #btn_save\nALERT 请选择权限组\n>", output);
        // Only group 6 was ticked, so the batch sends employee [3] with group [6], closes the
        // selector with result 1 and then reports success.
        Assert.Contains("CALL setting.EmployeeRights.batchChangeGroup [\"[3]\",\"[6]\",1]\nCLOSE RightsGroupSelectWindow 1\nALERT 批量设置权限组成功", output);
        // Quoting copies E4's rights onto employee 3, after which employee 3's row is queried
        // again.
        Assert.Contains("CALL setting.EmployeeRights.quoteUserRight [\"[3]\",\"E4\"]\nCALL setting.Employee.batchQuery [\"[3]\"]", output);
        // Today's decode count is reset only after the mobile check.
        Assert.Contains("CALL system.Core.extraAuthByMobile [\"4321\",0]\nCLOSE EmployeeEditAuthWindow 1\nCALL setting.EmployeeRights.resetDecodeLimit [3]\nALERT 重置成功！", output);

        // Saving sends only the switches that differ from those loaded, then stays disabled until rights are loaded again.
        output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Employees + @", 'setting.SysSetting.get [\'gift_rule_shop_role_control\']': {'json_value': 'true'}}}"),
            "open EmployeeRightWindow", "click #btn_save", "check #employee_list tr[rec_id=3]", "set #shop_auto_auth 1", "set #gift_rule_shop_role_control 0",
            "set #warehouse_auto_auth 0", "click #btn_save", "dump #btn_save", "quit");
        // Save is refused until an employee is checked.
        Assert.Contains("> click #btn_save\nALERT 请选择员工", output);
        // The shop switch and the gift-rule setting changed, so each sends its own call: the
        // employee one is keyed by employee 3, and the system setting is stored under the "system"
        // scope.
        Assert.Contains("CALL setting.Employee.changeAutoAuth [3,1]\nCALL setting.SysSetting.set [\"gift_rule_shop_role_control\",0,\"system\"]\nALERT 保存成功！", output);
        // The warehouse switch was set to 0 too, but it must produce no call.
        Assert.DoesNotContain("changeWarehouseAutoAuth", output);
        // The second run gets a new transcript, so the error check is repeated.
        Assert.DoesNotContain("ERROR", output);
        // After a save the button stays focused but disabled.
        Assert.Contains("button#btn_save {focus,disabled}", output);
    }

    /// <summary>
    /// The gift-rule checkbox saves on each change, whether it is set directly or clicked, and
    /// adding a login needs a checked employee.
    /// </summary>
    [Fact]
    public void TheGiftRuleSwitchIsSavedEachTimeItChangesAndAddingALoginNeedsAnEmployee()
    {
        // The gift rule loads as true. Setting it to 0 and then clicking it flips it back, so both
        // values must be sent.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Employees + @", 'setting.SysSetting.get [\'gift_rule_shop_role_control\']': {'json_value': 'true'}}}"),
            "open EmployeeRightWindow", "click #btn_add_login", "check #employee_list tr[rec_id=3]", "set #gift_rule_shop_role_control 0", "click #btn_save",
            "click #gift_rule_shop_role_control", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Adding a login before any employee is checked only alerts.
        Assert.Contains("> click #btn_add_login\nALERT 请选择员工", output);
        // The first save sends 0 from the set command.
        Assert.Contains("CALL setting.SysSetting.set [\"gift_rule_shop_role_control\",0,\"system\"]", output);
        // The click turns the box back on, and the next save sends 1.
        Assert.Contains("CALL setting.SysSetting.set [\"gift_rule_shop_role_control\",1,\"system\"]", output);
    }

    /// <summary>
    /// Covers the right-group window: creating groups inline, adding and removing members, auto
    /// auth, rights tabs, reordering, and deleting a group that is in use.
    /// </summary>
    [Fact]
    public void RightGroupsAreAddedFilledAndSaved()
    {
        // Each insert key carries its group title, so 仓管组 gets id 7 and 财务组 gets id 8. The delete
        // result is an error with code 1451, and the window must turn that into its own in-use
        // alert.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Employees + @", 'setting.EmployeeRightGroup.insert [\'仓管组\']': {'json_value': '7'},
            'setting.EmployeeRightGroup.insert [\'财务组\']': {'json_value': '8'},
            'setting.EmployeeRightGroup.getAutoAuthByGroupId': {'json_value': '{\'shop_auto_auth\': false, \'warehouse_auto_auth\': true}'},
            'setting.EmployeeRightGroup.getEmployeeList': [{'rec_id': 3, 'employee_no': 'E3', 'fullname': 'Amy'}],
            'setting.EmployeeRightGroup.getRightList': {'json_value': '[\'purchase_order_new_save\']'}, 'setting.EmployeeRightGroup.get': {'field_rights': 9},
            'setting.EmployeeRightGroup.getGroupDecodeLimit': {'json_value': '50'}, 'setting.Employee.checkEmployeeIsDisabled': {'json_value': 'false'},
            'setting.EmployeeRightGroup.delete': {'error': 'in use', 'code': 1451}}}"),
            "open RightGroupWindow", "click #btn_chg_group", "click #btn_add_group", "set option[edit]>edit ", "key option[edit]>edit Enter",
            "click #btn_add_group", "set option[edit]>edit 仓管组", "key option[edit]>edit Enter",
            "click #btn_add_group", "set option[edit]>edit 财务组", "key option[edit]>edit Enter",
            "click #right_group option[value=7]", "click #btn_add_employee", "check #employee_table_detail tr[rec_id=4]", "click #btn_ok", "click #btn_save",
            "click #btn_delete_employee", "check #employee_list tr[rec_id=3]", "click #btn_delete_employee",
            "set #shop_auto_auth 1", "click #btn_save",
            "click #right .strip > [panel=pc_rights]", "dump #pc_rights_tree", "click #right .strip > [panel=field]", "dump #field_list", "dump #other_rights_list",
            "click #btn_moveup", "click #right_group option[value=8]", "click #btn_moveup", "click #btn_movedown", "click #btn_del_group", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Changing a group's members or settings needs a selected group.
        Assert.Contains("> click #btn_chg_group\nALERT 请选择权限组", output);
        // An empty new group goes away unsent; each named one takes the id it is given.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.EmployeeRightGroup.insert"));
        // Selecting group 7 loads its auto auth by the id that insert returned.
        Assert.Contains("CALL setting.EmployeeRightGroup.getAutoAuthByGroupId [7]", output);
        // New members are checked for disabled employees before the picker closes with 1, and only
        // then is employee 4 added to group 7.
        Assert.Contains("CALL setting.Employee.checkEmployeeIsDisabled [\"[4]\"]\nCLOSE EmployeeMultiSelectWindow 1\nCALL setting.EmployeeRightGroup.addEmployee [7,\"[4]\"]", output);
        // Removing members needs a checked member row.
        Assert.Contains("> click #btn_delete_employee\nALERT 请选择员工\n>", output);
        // The removal alert names the removed member's full name from the group's employee list.
        Assert.Contains("CALL setting.EmployeeRightGroup.deleteEmployee [7,\"[3]\"]\nALERT 已从权限组移除员工'Amy'", output);
        // The auto authorisations go as one mask: shop bit 0, warehouse bit 1.
        Assert.Contains("CALL setting.EmployeeRightGroup.changeAutoAuth [7,3]\nALERT 保存成功！", output);
        // Group rights load as a plain list of right codes, and each code listed appears checked
        // in the tree.
        Assert.Contains("option[value=purchase_order_new_save][oval=1] {checked}", output);
        // The group's field_rights 9 still leaves the field list at 0 in this dump.
        Assert.Contains("widget[type=select][multiple]#field_list = 0\n", output);
        // The same 9 leaves the other rights list at 3.
        Assert.Contains("#other_rights_list = 3\n", output);
        // The first group doesn't move up; the second swaps places with it, and back down.
        Assert.Contains("> click #btn_moveup\n> click #right_group option[value=8]", output);
        // Both moves swap the same two groups, so each sends group 8 with neighbour 7 in that
        // order, and the count must be exactly two.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.EmployeeRightGroup.changePriority [8,7]"));
        // The delete call is sent even though the backend refuses it.
        Assert.Contains("CALL setting.EmployeeRightGroup.delete [", output);
        // The 1451 refusal becomes an in-use message rather than a raw error, which keeps the run
        // free of "ERROR".
        Assert.Contains("ALERT 使用中，不能删除！", output);
    }

    /// <summary>
    /// Covers open API keys: the required key field, create and update payloads, secret display and
    /// reset, a declined delete, and a stale id.
    /// </summary>
    [Fact]
    public void OpenApiKeysAreCreatedEditedResetAndDeleted()
    {
        // get returns key 5 for any id except 9, which returns an empty list. create and
        // resetSecret each return a secret string that the window must show.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.OpenApi.all': [{'rec_id': 5, 'key': 'k5', 'name': 'n5'}],
            'setting.OpenApi.get': {'rec_id': 5, 'key': 'k5', 'name': 'n5', 'is_disabled': 0, 'remark': ''}, 'setting.OpenApi.get [9]': [],
            'setting.OpenApi.create': {'json_value': '\'S-NEW\''}, 'setting.OpenApi.resetSecret': {'json_value': '\'S-RESET\''}}}"),
            "open OpenApiWindow", "click #btn_modify_api", "click #btn_new_api", "click #btn_save", "set [field=key] k6", "set [field=name] 对接", "click #btn_save",
            "dump #message", "close", "check #api_list tr[rec_id=5]", "click #btn_modify_api", "set [field=name] n55", "click #btn_save",
            "check #api_list tr[rec_id=5]", "click #btn_reset_secret", "dump #message", "close", "answer no", "click #btn_delete_api", "click #btn_delete_api",
            "open OpenApiDetailWindow 9", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Modifying before any key is checked only alerts.
        Assert.Contains("> click #btn_modify_api\nALERT 请选择接口", output);
        // A save with the key still empty is stopped by the required field, and no call follows.
        Assert.Contains("> click #btn_save\nINVALID input[type=text][field=key][required]\n>", output);
        // Create sends the whole form as one JSON string, with is_disabled as a boolean and remark
        // empty. The non-ASCII name arrives JSON-escaped.
        Assert.Contains("CALL setting.OpenApi.create [\"{\\\"key\\\":\\\"k6\\\",\\\"name\\\":\\\"\\\\u5bf9\\\\u63a5\\\",\\\"is_disabled\\\":false,\\\"remark\\\":\\\"\\\"}\"]", output);
        // The secret returned by create is shown.
        Assert.Contains("S-NEW", output);
        // Closing the detail window with 1 reloads the list.
        Assert.Contains("CLOSE OpenApiDetailWindow 1\nCALL setting.OpenApi.all []", output);
        // Update sends the same fields as create plus rec_id 5, so the name change rides with the
        // unchanged key.
        Assert.Contains("CALL setting.OpenApi.update [\"{\\\"key\\\":\\\"k5\\\",\\\"name\\\":\\\"n55\\\",\\\"is_disabled\\\":false,\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":5}\"]", output);
        // Resetting confirms with the key's name and then sends the rec_id.
        Assert.Contains("CONFIRM 确定重置接口“k5”的密钥吗? -> yes\nCALL setting.OpenApi.resetSecret [5]", output);
        // The new secret from resetSecret is shown to the user.
        Assert.Contains("S-RESET", output);
        // The first delete is declined by the "answer no" before it.
        Assert.Contains("CONFIRM 确定删除接口“k5”吗? -> no", output);
        // The second delete is confirmed by default, so exactly one delete is sent.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.OpenApi.delete [5]"));
        // A key that is gone closes its editor without a success.
        Assert.Contains("CALL setting.OpenApi.get [9]\nALERT 无效的参数传递\nCLOSE OpenApiDetailWindow", output);
    }

    /// <summary>
    /// The security center loads a report page and a risk summary, lists the risks, and lets each
    /// risk's button switch its setting or jump.
    /// </summary>
    [Fact]
    public void TheSecurityCenterShowsTheRisksAndSwitchesTheirSettings()
    {
        // Three risks at levels 1 to 3, one for each operate_type (1, 0, 2). The third has no
        // setting key. The JSON sits inside a JSON string, hence the doubled escaping.
        var risks = "{\\'high_risk_count\\': 2, \\'middle_risk_count\\': 1, \\'low_risk_count\\': 1, \\'risk_count\\': 4, "
            + "\\'#risk1\\': {\\'risk_type\\': 1, \\'operate_type\\': 1, \\'name\\': \\'未开启安全登录\\', \\'setting_key\\': \\'login_enable_ip_control\\'}, "
            + "\\'#risk2\\': {\\'risk_type\\': 2, \\'operate_type\\': 0, \\'name\\': \\'允许弱密码\\', \\'setting_key\\': \\'login_weak_pwd\\'}, "
            + "\\'#risk3\\': {\\'risk_type\\': 3, \\'operate_type\\': 2, \\'name\\': \\'异常登录\\', \\'setting_key\\': \\'\\'}}";
        // buildUrl returns a fixed address, which the host's browser must then open.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'system.Core.buildUrl': {'json_value': '\'http://erp.local/security/center/show\''},
            'setting.LoginSafe.systemRiskBriefInfo': {'json_value': '" + risks + @"'}}}"),
            "open SecurityCenterWindow", "click .risk_project_button", "dump #risk_project", "dump #high_risk_count", "answer no", "click #risk1_button", "click #risk2_button",
            "click #risk3_button", "open DataTrendWindow", "open DataTrackWindow", "quit");
        // Every button click below must end in a set, a declined confirm or an alert, never in an
        // error.
        Assert.DoesNotContain("ERROR", output);
        // The start date is six days before today, so with today the page covers seven days.
        // Because it is computed from the clock, the assertion is built the same way.
        Assert.Contains("CALL system.Core.buildUrl [\"/security/center/show\",\"{\\\"start_date\\\":\\\"" + System.DateTime.Now.AddDays(-6).ToString("yyyy-MM-dd") + "\\\"}\",1]\nHOST WebBrowser.Navigate http://erp.local/security/center/show", output);
        // At most three risks are listed, each with its level and the action its type offers.
        Assert.Contains("span#risk1_type (color:red) \"【高】\"", output);
        // operate_type 1 labels its button with 立即开启 and carries type 1 and the setting key on the
        // button itself.
        Assert.Contains("button.risk_project_button#risk1_button[type=1][setting_key=login_enable_ip_control] \"立即开启\"", output);
        // operate_type 0 labels its button with 立即关闭.
        Assert.Contains("button.risk_project_button#risk2_button[type=0][setting_key=login_weak_pwd] \"立即关闭\"", output);
        // Risk type 3 is shown in green as 低.
        Assert.Contains("span#risk3_type (color:green) \"【低】\"", output);
        // The summary counts come straight from the risk summary.
        Assert.Contains("span#high_risk_count \"2\"", output);
        // Risk 1's confirm is declined, so its setting stays unsent.
        Assert.Contains("CONFIRM 确定要修改系统配置吗？ -> no\n>", output);
        // Risk 2 has operate_type 0, so confirming it writes 0 to its setting key.
        Assert.Contains("CALL setting.SysSetting.set [\"login_weak_pwd\",0,\"system\"]", output);
        // Exactly one set proves that neither the declined risk 1 nor the jump-only risk 3 wrote a
        // setting.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.set"));
        // Risk 3 has type 2 and no key, so its button only alerts a jump.
        Assert.Contains("ALERT 跳转", output);
        Assert.Contains("OPEN DataTrendWindow", output);
        Assert.Contains("OPEN DataTrackWindow", output);
    }

    /// <summary>
    /// Covers login safety: the confirmed control switch, the IP whitelist and blacklist with range
    /// checks, the account whitelist, importing from the login log, and clearing disk counts.
    /// </summary>
    [Fact]
    public void LoginSafetyKeepsIpAndAccountWhitelistsAndRefusesBadAddresses()
    {
        // The control loads as 0. The stored whitelist entry is a range from .1 to .9, and the log
        // holds one address, which is then imported.
        var output = HostRunner.Run(HostRunner.Json(@"{'login': {'uid': 3, 'username': 'amy'}, 'calls': {'setting.SysSetting.get [\'login_enable_ip_control\']': {'value': '0'},
            'system.Core.getMyIP': {'json_value': '\'10.0.0.2\''}, 'setting.LoginSafe.allIpWhitelist': [{'rec_id': 1, 'ip': '10.0.0.1', 'is_disabled': 0}],
            'setting.LoginSafe.getIpWhitelist': {'ip_min': '10.0.0.1', 'ip_max': '10.0.0.9', 'is_disabled': 1, 'remark': '办公室'},
            'setting.LoginSafe.allUserWhitelist': [{'rec_id': 3, 'employee_id': 3, 'shortname': 'amy'}],
            'setting.Employee.allPerson': [{'id': 3, 'name': 'amy'}, {'id': 4, 'name': 'bob'}], 'setting.LoginSafe.ipManLog': [{'rec_id': 1, 'ip': '1.2.3.4'}]}}"),
            "open LoginSafeWindow", "dump #cur_client_ip", "answer no", "set #enable_login_ctl 1", "set #enable_login_ctl 1",
            "click #btn_new_ip", "click #btn_save", "set #ip_ipvalue 10.0.0.300", "click #btn_save", "set #ip_ipvalue 10.0.0.30", "click #btn_save",
            "check #ip_list tr[rec_id=1]", "click #btn_modify_ip", "dump #ip_range", "dump #ip_maxvalue", "set #ip_minvalue 10.0.0.20", "click #btn_save", "close",
            "click #login_tabs .strip > [panel=ip_blacklist]", "click #btn_new_black_ip", "click #ip_range", "set #ip_minvalue 10.0.0.1", "click #btn_save",
            "set #ip_maxvalue 10.0.0.5", "click #btn_save",
            "click #login_tabs .strip > [panel=user_whitelist]", "click #btn_new_user", "set [field=employee_id] 4", "click #btn_save",
            "check #user_list tr[rec_id=3]", "click #btn_delete_user",
            "click #login_tabs .strip > [panel=login_ip_log]", "check #login_ip_log tr[rec_id=1]", "click #btn_add_whitelist",
            "click #login_tabs .strip > [panel=disk_login_log]", "click #btn_delete_disk", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The client's own address from getMyIP is shown on the form.
        Assert.Contains("span#cur_client_ip \"10.0.0.2\"", output);
        // Turning the control on is confirmed first; refused, nothing is set.
        Assert.Contains("CONFIRM 确定开启安全登录控制吗？ -> no\n>", output);
        // The first set is declined and the second confirmed, so the enable call is sent exactly
        // once.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.set [\"login_enable_ip_control\",1,\"system\"]"));
        // A save with no address alerts before any format check.
        Assert.Contains("ALERT IP地址不能为空", output);
        Assert.Contains("ALERT 请输入正确的IP地址", output);
        // A single address is stored as a range whose start and end are equal, with 0 and an empty
        // remark. Closing with 1 reloads the list.
        Assert.Contains("CALL setting.LoginSafe.insertIpWhitelist [\"10.0.0.30\",\"10.0.0.30\",0,\"\"]\nALERT 保存成功！\nCLOSE LoginIpDetailWindow 1\nCALL setting.LoginSafe.allIpWhitelist []", output);
        // A stored range opens as a range; its start may not pass its end.
        Assert.Contains("input[type=radio]#ip_range[field=iptype][value=2] = true {checked}", output);
        // The stored end .9 is loaded into the end field.
        Assert.Contains("#ip_maxvalue[disabled] = 10.0.0.9\n", output);
        // The new start, .20, is greater than the end, .9, so the save is refused.
        Assert.Contains("ALERT 起始IP不能大于结束IP!", output);
        // No update may follow that refusal.
        Assert.DoesNotContain("updateIpWhitelist", output);
        // The blacklist is saved once the range has an end, so the insert carries start .1 and end
        // .5.
        Assert.Contains("CALL setting.LoginSafe.insertIpBlacklist [\"10.0.0.1\",\"10.0.0.5\",0,\"\"]", output);
        // The new account whitelist entry is keyed by the employee id picked in the field, here 4,
        // with 0.
        Assert.Contains("CALL setting.LoginSafe.setUserWhitelist [4,0]", output);
        // Deleting a user whitelist entry confirms with its short name and sends its rec_id.
        Assert.Contains("CONFIRM 确定删除用户白名单”amy” -> yes\nCALL setting.LoginSafe.deleteUserWhitelist [3]", output);
        // An address imported from the log goes in with an empty end, not a copy of the start.
        Assert.Contains("CALL setting.LoginSafe.insertIpWhitelist [\"1.2.3.4\",\"\",0,\"\"]\nALERT 导入IP白名单成功!", output);
        // Clearing disk counts takes no arguments and reports completion.
        Assert.Contains("CALL setting.LoginSafe.deleteDiskCount []\nALERT 清除完成！", output);
    }

    /// <summary>
    /// Covers login accounts from the employee window: creation with password checks, built-in
    /// account limits, renaming, password change, the dynamic code, WeChat binding and batch
    /// creation.
    /// </summary>
    [Fact]
    public void LoginAccountsArePasswordedDisabledAndMadeInBatches()
    {
        // The login is uid 3. Account 1, "admin", belongs to employee 1, and account 8 to employee
        // 4. batchInsert reports one failure for employee 4.
        var output = HostRunner.Run(HostRunner.Json(@"{'login': {'uid': 3, 'username': 'amy'}, 'calls': {" + Employees + @",
            'setting.LoginAccount.all': [{'rec_id': 1, 'account': 'admin', 'employee_id': 1}, {'rec_id': 8, 'account': 'bob', 'employee_id': 4}],
            'setting.LoginAccount.getByRecIdAdapter': {'rec_id': 8, 'account': 'bob2', 'employee_id': 4},
            'setting.Employee.allPerson': [{'id': 3, 'name': 'amy'}, {'id': 4, 'name': 'bob'}],
            'setting.Employee.getAdapter': {'rec_id': 4, 'employee_no': 'E4', 'shortname': 'bob', 'fullname': 'Bob', 'mobile_no': '', 'qq': '', 'email': 'b@x', 'has_password': 0},
            'setting.LoginAccount.getDyncode': {'json_value': '\'ABCD\''}, 'setting.MinProgram.wxQrCodeForAttach': {'json_value': '\'image/png;base64,AA\''},
            'setting.LoginAccount.batchInsert': {'json_value': '[{\'employee_id\': 4, \'employee_name\': \'bob\', \'error\': \'已有账号\'}]'}}}"),
            "open EmployeeManageWindow", "check #employee_table_detail tr[rec_id=4]", "click #mnu_show_login_account", "click #btn_modify_account",
            "click #btn_new_account", "dump #select_account", "set #pwd Abc", "set \"#pwd > popup\" Abd", "click #btn_save", "set \"#pwd > popup\" Abc", "click #btn_save",
            "set #pwd Abcdef1!x", "set \"#pwd > popup\" Abcdef1!x", "set #select_account bob", "click #btn_save",
            "check #account_detail tr[rec_id=1]", "click #mnu_disabled_account", "click #mnu_modify_secrect", "close",
            "click #mnu_show_login_account", "check #account_detail tr[rec_id=8]",
            "click #btn_modify_account", "set #select_account bob3", "click #btn_save", "click #mnu_modify_secrect", "set #pwd Abcdef1!y", "set \"#pwd > rule\" Abcdef1!y",
            "click #btn_save", "close", "click #mnu_show_dyncode_secret", "dump #dyncode1", "click #reset_secret", "close", "click #mnu_bind_weixin", "dump #weixin", "close",
            "check #employee_table_detail tr[rec_id=3]", "click #btn_batch_create_login_account", "set #pwd Abcdef1!x", "set \"#pwd > popup\" Abcdef1!x", "click #btn_save",
            "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Showing accounts filters by the checked employee, 4, passed as a JSON string.
        Assert.Contains("CALL setting.LoginAccount.all [\"{\\\"employee_id\\\":4}\"]", output);
        // Editing with no account row checked only alerts.
        Assert.Contains("> click #btn_modify_account\nALERT 请先选择要编辑的帐号!", output);
        // The account box offers the employee's number and names, once each.
        Assert.Contains("widget[type=text]#select_account[field=account] = \n    option \"E4\"\n    option \"bob\"\n    option \"Bob\"\n    option \"b@x\"\n", output);
        // The confirm box differs from the password, so the first save is refused.
        Assert.Contains("ALERT 两次输入的密码不一致！", output);
        // "Abc" matches its confirm but is too short and lacks a digit and a symbol, so the second
        // save is refused.
        Assert.Contains("ALERT 请使用强密码！至少8个字符,包含大写字母、小写字母、数字和特殊符号组合", output);
        // Only the third, strong password reaches insert, so insert must appear once.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.LoginAccount.insert"));
        // The typed password is not sent as typed: the insert carries the employee id, the chosen
        // account name and a 32-character value. The same password gives the same value in the
        // batch below.
        Assert.Contains("CALL setting.LoginAccount.insert [4,\"bob\",\"11ccd6b3f02261abf8a7a162076968e2\"]", output);
        // Account rec 1 is refused as built in, before any disable call.
        Assert.Contains("ALERT 系统内置账号，不能停用！", output);
        // Another employee's built-in account can't have its password changed by a plain user.
        Assert.Contains("> click #mnu_modify_secrect\nALERT 权限不足，请联系管理员或售后", output);
        // An account edited shows its own employee, whose names the account box offers.
        Assert.Contains("CALL setting.LoginAccount.getByRecIdAdapter [8]\nCALL setting.Employee.allPerson []\nCALL setting.Employee.getAdapter [4]", output);
        // Renaming sends an empty password, so only the name changes. Closing with 1 reloads the
        // edited account.
        Assert.Contains("CALL setting.LoginAccount.update [8,\"{\\\"account\\\":\\\"bob3\\\",\\\"password\\\":\\\"\\\"}\"]\nALERT 保存成功！\nCLOSE AccountEditWindow 1\nCALL setting.LoginAccount.getByRecIdAdapter [8]", output);
        // A password change sends only the rec_id and the converted password, not the account
        // name.
        Assert.Contains("CALL setting.LoginAccount.changeAccountPasswd [8,\"915d288bde5b7c6364533f4b0fcbedd9\"]", output);
        // The code image is a barcode of an otpauth TOTP URI that holds the account name and the
        // secret ABCD from getDyncode, URL-encoded.
        Assert.Contains("img#dyncode1[src=barcode:encoding=58;notext=1;value=otpauth%3A%2F%2Ftotp%2FLORREZO-V3%3Abob%3Fsecret%3DABCD%26issuer%3DLORREZO-V3]", output);
        // A reset regenerates the secret for employee 4 and then reloads it before alerting.
        Assert.Contains("CALL setting.LoginAccount.resetDyncode [4]\nCALL setting.LoginAccount.getDyncode [4]\nALERT 重置成功", output);
        // The returned type and base64 string become a data URI.
        Assert.Contains("img#weixin[src=data:image/png;base64,AA]", output);
        // The batch reports the failed employees and counts the rest.
        Assert.Contains("CALL setting.LoginAccount.batchInsert [\"[3,4]\",\"11ccd6b3f02261abf8a7a162076968e2\"]", output);
        // Employee 4 was already checked, and checking 3 adds it, so both go in one call. Two were
        // sent and one came back failed, so the success count is 1.
        Assert.Contains("ALERT 成功为1位员工创建初始登录账户！", output);
        // Each failed employee is listed with the error text the backend gave.
        Assert.Contains("td[field=error] \"已有账号\"", output);
    }

    /// <summary>
    /// Turning a group's shop auto auth on and then off again must produce two saves.
    /// </summary>
    [Fact]
    public void RightGroupAutoAuthorisationTurnedBackOffIsSavedAgain()
    {
        // The group row here has id and name fields, and its auto auth loads as both false.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRightGroup.all': [{'id': 7, 'name': '仓管组'}],
            'setting.EmployeeRightGroup.getAutoAuthByGroupId': {'json_value': '{\'shop_auto_auth\': false, \'warehouse_auto_auth\': false}'}}}"),
            "open RightGroupWindow", "click #right_group option[value=7]", "click #shop_auto_auth", "click #btn_save",
            "click #shop_auto_auth", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first click turns shop on, so the mask is 1.
        Assert.Contains("CALL setting.EmployeeRightGroup.changeAutoAuth [7,1]", output);
        // The second save still sends 0 although it matches the first load, so the change is
        // judged against the last saved value, not the first load.
        Assert.Contains("CALL setting.EmployeeRightGroup.changeAutoAuth [7,0]", output);
    }
}
