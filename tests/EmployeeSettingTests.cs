/*
 * Runs the employee setting windows through scripted sessions and checks the transcript of calls,
 * alerts, confirms and element dumps. Query is the canned answer for setting.Employee.query and is
 * spliced into several data strings, so employees 3 and 4 are the rows most scripts check. Some
 * tests run a second session into the same output variable, so each block of assertions reads only
 * the session run just before it. A confirm with no queued answer is taken as yes, as the repeated
 * clicks after an answer no show.
 */
using Xunit;

// The employee settings (setting/employee): employees, departments, positions, recycle bins, mobile checks and the employee pickers;
// EmployeeSettingTestsSafety.cs holds those of setting/safety.
public partial class EmployeeSettingTests
{
    // Data files are written with ' for " to keep them readable.

    const string Query = "'setting.Employee.query': [{'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy', 'fullname': 'Amy', 'mobile_no': '139'}, {'rec_id': 4, 'employee_no': 'E4', 'shortname': 'bob', 'fullname': 'Bob'}]";

    [Fact]
    public void EmployeesAreAddedWithTheirRolesEditedAndDeleted()
    {
        // The empty-number save is tried before any field is set; then E9 is saved with roles 1
        // and 4, employee 3 is disabled, and finally employees 3 and 4 are deleted.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Query + @", 'setting.Employee.allPosition': [{'rec_id': 1, 'title': '经理'}],
            'setting.Employee.getAdapter': {'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy', 'position_id': 1, 'roles_mask': '2', 'is_system_user': 0, 'is_disabled': 0, 'mobile_no': '139'},
            'setting.Employee.checkEmployeeIsDuty': {'json_value': 'false'}}}"),
            "open EmployeeManageWindow", "set [qp=shortname] am", "click #btn_search",
            "click #btn_em_add_employee", "click #btn_save", "set [field=employee_no] E9", "set [field=shortname] cat",
            "click [field=roles_mask] option[value=1]", "click [field=roles_mask] option[value=4]", "click #btn_save",
            "check #employee_table_detail tr[rec_id=3]", "click #btn_em_edit_employee", "set [field=is_disabled] 1", "click #btn_save",
            "check #employee_table_detail tr[rec_id=4]", "click #btn_em_del_employee", "dump #employee_table_detail", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The filled search field goes as a JSON string with 0 after it; the deleted-employee list
        // sends 1 in that place.
        Assert.Contains("CALL setting.Employee.query [\"{\\\"shortname\\\":\\\"am\\\"}\",0]", output);
        // A new employee without its number is refused before anything is sent; the roles are summed into one mask.
        Assert.Contains("> click #btn_save\nINVALID input[type=text][field=employee_no][required]\n>", output);
        // Roles 1 and 4 give 1 + 4 = 5; fields left empty go as empty text, and position_id goes
        // as null.
        Assert.Contains("CALL setting.Employee.insertOrUpdate [0,{\"employee_no\":\"E9\",\"shortname\":\"cat\",\"fullname\":\"\",\"mobile_no\":\"\",\"position_id\":null,\"roles_mask\":5,\"is_system_user\":0,\"is_disabled\":0}]", output);
        // The rights checks use id 0, the same id the insert was given for a new employee.
        Assert.Contains("CALL setting.EmployeeRights.checkEmpShopRights [0]\nCALL setting.EmployeeRights.checkEmpWarehouseRights [0]\nALERT 保存成功！\nCLOSE EmployeeEditWindow 1", output);
        // A disabled employee is saved without the rights checks, and only its row is bound again.
        Assert.Contains("\"roles_mask\":2,\"is_system_user\":0,\"is_disabled\":1}]\nALERT 保存成功！\nCLOSE EmployeeEditWindow 1\nCALL setting.Employee.getDetail [3]", output);
        // Checked rows accumulate: row 3, checked for the edit, is still checked, so both 3 and 4
        // are deleted.
        Assert.Contains("CALL setting.Employee.delete [\"[3,4]\"]", output);
        // The dump taken after the delete holds no employee rows.
        Assert.DoesNotContain("tr[rec_id=", output.Substring(output.LastIndexOf("> dump")));
    }

    [Fact]
    public void ADisabledEmployeeWithDutiesIsSavedOnlyWhenTheDutiesMayGo()
    {
        // checkEmployeeIsDuty answers true, so disabling the employee asks before saving.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.getAdapter': {'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy', 'is_system_user': 0, 'is_disabled': 0},
            'setting.Employee.checkEmployeeIsDuty': {'json_value': 'true'}}}"),
            "open EmployeeEditWindow 3", "set [field=is_disabled] 1", "answer no", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first save is answered no and sends nothing; the second, with no answer queued, goes
        // through.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Employee.insertOrUpdate"));
        Assert.Contains("CONFIRM 该账号关联职责分配，停用会移除所有职责分配，是否强制关闭? -> no\n>", output);
        // Duties are cleared before the employee is saved, both calls with id 3.
        Assert.Contains("-> yes\nCALL setting.Employee.clearEmployeeDuty [3]\nCALL setting.Employee.insertOrUpdate [3,", output);

        // A system user's form is locked except for its disabled switch.
        output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.getAdapter': {'rec_id': 1, 'employee_no': 'sys', 'is_system_user': 1, 'is_disabled': 0}}}"),
            "open EmployeeEditWindow 1", "dump #employee", "quit");
        Assert.Contains("  div {disabled}", output);
        // The switch reads the fetched is_disabled 0 as false.
        Assert.Contains("input[type=checkbox][field=is_disabled] = false", output);
    }

    [Fact]
    public void DepartmentsAreAddedRenamedDeletedAndRestored()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Query + @", 'setting.Employee.insertOrUpdateDepartment': {'json_value': '12'},
            'setting.Employee.queryDepartment': [{'rec_id': 20, 'title': '旧部门'}]}}"),
            "open EmployeeManageWindow", "click #btn_em_del_department",
            "click #btn_em_add_department", "set option[edit]>edit 全部", "key option[edit]>edit Enter",
            "set option[edit]>edit 销售部", "key option[edit]>edit Enter",
            "click #department_tree option[value=12]", "click #btn_em_edit_department", "set option[edit]>edit 市场部",
            "key option[edit]>edit Enter", "dblclick #department_tree option[value=12]", "dump #department_tree",
            "key option[edit]>edit Escape", "click #btn_em_del_department",
            "click #btn_department_deleted", "click #btn_restore", "check #department_table_detail tr[rec_id=20]", "click #btn_restore", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Deleting with no department selected is refused before any call.
        Assert.Contains("> click #btn_em_del_department\nALERT 请选择要删除的项目！", output);
        // The name 全部 is taken by the root; a new department goes under it and takes the id it is given.
        Assert.Contains("ALERT 存在同名节点！", output);
        // The insert sends id 0, then the name and father_id 0 as a JSON string.
        Assert.Contains("CALL setting.Employee.insertOrUpdateDepartment [0,\"{\\\"title\\\":\\\"\\\\u9500\\\\u552e\\\\u90e8\\\",\\\"father_id\\\":0}\"]", output);
        // Clicking the new department 12 lists its employees, with the id sent as text.
        Assert.Contains("CALL setting.Employee.query [\"{\\\"department_id\\\":\\\"12\\\"}\",0]", output);
        // The rename sends only the title, as an object rather than the JSON string that the
        // insert used.
        Assert.Contains("CALL setting.Employee.insertOrUpdateDepartment [12,{\"title\":\"市场部\"}]", output);
        // A double click on a department opens it for renaming; Escape puts the old name back.
        Assert.Contains("option[value=12][edit]", output);
        // The confirm names the department by its new name, so the rename held.
        Assert.Contains("CONFIRM 确定删除部门“市场部”？ -> yes\nCALL setting.Employee.deleteDepartment [12]", output);
        // The deleted-department window queries with 1 as its second argument.
        Assert.Contains("CALL setting.Employee.queryDepartment [\"{}\",1]", output);
        // Restore with nothing checked is refused.
        Assert.Contains("> click #btn_restore\nALERT 请选择要恢复的部门！", output);
        // With row 20 checked, its id goes as a JSON list.
        Assert.Contains("CALL setting.Employee.restoreDepartment [\"[20]\"]", output);
    }

    [Fact]
    public void DeletedEmployeesAreRestoredWithTheirRightsChecked()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Query + @"}}"),
            "open EmployeeManageWindow", "click #btn_deleted", "check #employee_table_detail tr[rec_id=3]", "check #employee_table_detail tr[rec_id=4]",
            "answer no", "click #btn_restore", "click #btn_restore", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The deleted list opens modal and queries with 1 as its second argument.
        Assert.Contains("OPEN EmployeeDeletedWindow modal\nCALL setting.Employee.query [\"{}\",1]", output);
        // The first restore is answered no, so only the second one sends.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Employee.restore "));
        // After the restore, shop then warehouse rights are checked for each id in order, and then
        // the list reloads.
        Assert.Contains("CALL setting.Employee.restore [\"[3,4]\"]\nCALL setting.EmployeeRights.checkEmpShopRights [3]\nCALL setting.EmployeeRights.checkEmpWarehouseRights [3]\n"
            + "CALL setting.EmployeeRights.checkEmpShopRights [4]\nCALL setting.EmployeeRights.checkEmpWarehouseRights [4]\nCALL setting.Employee.query [\"{}\",1]", output);
    }

    [Fact]
    public void PositionsAreAddedEditedAndDeletedFromTheEmployeeForm()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.allPosition': [{'rec_id': 1, 'title': '经理', 'level': 2}],
            'setting.Employee.getPosition': {'title': '总监', 'level': 1}}}"),
            "open EmployeeEditWindow 0", "click #btn_add_position", "click #btn_modify",
            "click #btn_new_position", "set edit:not([filter]) 主管", "set edit[filter] 3a", "click #btn_ok",
            "check #position_list tr[rec_id=1]", "click #btn_modify", "set edit:not([filter]) 总监", "set edit[filter] 1", "click #btn_ok",
            "answer no", "click #btn_delete", "click #btn_delete", "dump #position_list", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening the position window loads every position.
        Assert.Contains("OPEN AddPositionWindow modal\nCALL setting.Employee.allPosition []", output);
        // Modify with nothing checked is refused; a new position then goes with the name as key
        // and the level as value.
        Assert.Contains("> click #btn_modify\nALERT 请选择要编辑的行！", output);
        // A new position is id 0; its level keeps only digits.
        Assert.Contains("CALL setting.Employee.insertOrUpdatePosition [0,\"{\\\"key\\\":\\\"\\\\u4e3b\\\\u7ba1\\\",\\\"value\\\":\\\"3\\\"}\"]\nCALL setting.Employee.allPosition []", output);
        // Position 1 is saved under its own id.
        Assert.Contains("CALL setting.Employee.insertOrUpdatePosition [1,", output);
        // Editing fetches position 1 by its id.
        Assert.Contains("CALL setting.Employee.getPosition [1]", output);
        // The first delete is answered no, so only the second reaches the backend.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Employee.deletePosition [1]"));
        // The deleted position is gone from the list.
        Assert.DoesNotContain("tr[rec_id=1]", output.Substring(output.LastIndexOf("> dump")));
    }

    [Fact]
    public void ChangingOnesOwnMobileNeedsTheOldThenTheNewNumberVerified()
    {
        // Login uid 3 is the edited employee 3, which takes the own-number path; the second
        // session logs in as 7 to take the other path.
        var output = HostRunner.Run(HostRunner.Json(@"{'login': {'uid': 3, 'username': 'amy'},
            'calls': {'setting.Employee.getAdapter': {'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy', 'mobile_no': '139', 'is_check_mobile': 1, 'is_system_user': 0, 'is_disabled': 0}}}"),
            "open EmployeeEditWindow 3", "set [field=mobile_no] 137", "set [field=fullname] Amy", "dump #phone", "click #btn_confirm",
            "click #btn_send", "wait 2000", "dump #btn_send", "set #authcode 1234", "click #btn_confirm",
            "click #btn_send", "set #authcode 5678", "click #btn_confirm", "set [field=mobile_no] 1370", "set [field=fullname] Amy2", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The current number is offered locked; a code is asked for before anything is checked.
        Assert.Contains("caption[readonly=true] {disabled,readonly} \"139\"", output);
        // Confirm with no code is refused before any call.
        Assert.Contains("> click #btn_confirm\nALERT 请输入验证码\n>", output);
        // The first code goes to the old number, 139.
        Assert.Contains("CALL system.Core.sendAuthCodeByMobile [\"139\"]", output);
        // Two seconds after sending, the button is disabled with 58s left on its countdown.
        Assert.Contains("button#btn_send {focus,disabled} \"58s之后获取\"", output);
        // The old number's code is checked, that dialog closes with 1, and a second one opens for
        // the new number.
        Assert.Contains("CALL system.Core.extraAuthByMobile [\"1234\",0]\nCLOSE EmployeeEditAuthWindow 1\nOPEN EmployeeEditAuthWindow modal", output);
        // The second code goes to the new number, 137.
        Assert.Contains("CALL system.Core.sendAuthCodeByMobile [\"137\"]", output);
        // A number holding one already verified needs no new check.
        Assert.Equal(2, HostRunner.Count(output, "OPEN EmployeeEditAuthWindow"));

        // Another employee's new number is only confirmed; refused, the old one comes back.
        output = HostRunner.Run(HostRunner.Json(@"{'login': {'uid': 7, 'username': 'boss'},
            'calls': {'setting.Employee.getAdapter': {'rec_id': 3, 'mobile_no': '139', 'is_check_mobile': 1, 'is_system_user': 0, 'is_disabled': 0}}}"),
            "open EmployeeEditWindow 3", "set [field=mobile_no] 137", "answer no", "set [field=fullname] Amy", "dump [field=mobile_no]", "quit");
        // For another employee, the change only needs confirming.
        Assert.Contains("CONFIRM 修改之后，该用户下次登录时需要重新验证 -> no", output);
        // Refusing puts 139 back, and the field stays marked changed.
        Assert.Contains("[field=mobile_no][changed] = 139", output);
        // No verification dialog opens for another employee.
        Assert.DoesNotContain("EmployeeEditAuthWindow", output);
    }

    [Fact]
    public void TheEmployeePickersReturnTheChosenEmployees()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Query + @"}}"),
            "open CurrentObjectMapWindow {}", "click #btn_add_employee", "click #btn_ok", "check #employee_table_detail tr[rec_id=4]",
            "dblclick #employee_table_detail tr[rec_id=4]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // OK with nothing checked is refused.
        Assert.Contains("> click #btn_ok\nALERT 请选择员工！", output);
        // Double-clicking row 4 picks it, and the picker closes with 1 before the object is
        // created.
        Assert.Contains("CLOSE EmployeeSelectWindow 1\nCALL finance.CurrentAccount.createObject [", output);
        // The created object ends with employee id 4.
        Assert.Contains(",4]", output);

        // Several employees: picked rows go to the chosen list once each; a disabled one is refused.
        output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Query + @", 'setting.Employee.getEmployeeInfoByIdList': [{'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy'}],
            'setting.Employee.checkEmployeeIsDisabled [\'[3,4]\']': {'json_value': 'true'}, 'setting.Employee.checkEmployeeIsDisabled': {'json_value': 'false'}}}"),
            "open EmployeeMultiSelectWindow {\"Multiple\":true,\"initEmployeeIds\":[3]}", "check #employee_table_detail tr[rec_id=4]", "click #btn_ok", "click #btn_ok",
            "dump #employee_select_list", "click #btn_save", "click #btn_delete", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The initial ids are fetched to fill the chosen list.
        Assert.Contains("CALL setting.Employee.getEmployeeInfoByIdList [\"[3]\"]", output);
        // Row 4 shows once in the chosen list, although OK was clicked twice.
        Assert.Equal(1, HostRunner.Count(output, "    tr[rec_id=4]"));
        // The data answers true only for the argument list [3,4], so saving both is refused.
        Assert.Contains("CALL setting.Employee.checkEmployeeIsDisabled [\"[3,4]\"]\nALERT 员工账号状态不正确，请先启用！", output);
        // After btn_delete leaves [3], the check answers false and the picker closes.
        Assert.Contains("CALL setting.Employee.checkEmployeeIsDisabled [\"[3]\"]\nCLOSE EmployeeMultiSelectWindow", output);
    }
}
