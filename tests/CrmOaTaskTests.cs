/*
 * Scripts the OA windows against canned backend answers and asserts on the transcript of calls,
 * alerts, confirms and window changes. The Tasks data feeds three tests: task 21 has status 10 and
 * responsible employee 2, task 22 has status 30 and none, and the state checks hinge on that
 * split. Actions on a selection send the ids as a JSON array string, while single-task calls such
 * as getLog and changeCaseAmount send the bare id.
 */
using Xunit;

// OA (oa): the service case (task) handling list with its append-handle and amount dialogs, the task picker, the
// employee messages, task templates, task classes and notifications.
public class CrmOaTaskTests
{
    /// <summary>
    /// changeStatus answers an error row for TK22, which is what makes submitting open the error
    /// list; allPerson fills the employee list with ids 2 and 3.
    /// </summary>
    const string Tasks = "{'calls': {'oa.Task.query': [{'rec_id': 21, 'task_no': 'TK21', 'title': '破损', 'status': 10, 'order_no': 'T1', 'order_type': 1, 'order_id': 0,"
        + " 'shop_name': 'S', 'shop_id': 2, 'warehouse_id': 1, 'object_name': 'amy', 'object_id': 5, 'object_type': 3, 'order_amount': 12.5, 'responsible_id': 2, 'image_urls': '', 'body_item': '内容', 'flag_id': 0},"
        + " {'rec_id': 22, 'task_no': 'TK22', 'title': '丢件', 'status': 30, 'order_no': 'T2', 'order_type': 1, 'order_id': 0, 'shop_name': 'S', 'object_name': 'bob', 'object_id': 6,"
        + " 'object_type': 3, 'order_amount': 3, 'responsible_id': 0, 'image_urls': '', 'body_item': '', 'flag_id': 0}],"
        + "'oa.Task.changeStatus': [{'order_id': 22, 'order_no': 'TK22', 'error': '状态不正确'}], 'oa.Task.affectTask': [],"
        + "'setting.Employee.allPerson': [{'id': 2, 'name': '小王'}, {'id': 3, 'name': '小李'}]}}";

    [Fact]
    public void TasksAreHandedOnSubmittedAcceptedAndTheirAmountChanged()
    {
        // Task 21 is opened, handed on to employee 3, submitted together with task 22, accepted
        // alone, and finally has its amount changed to 20.5.
        var output = HostRunner.Run(HostRunner.Json(Tasks),
            "open ServiceCaseHandleWindow", "check #task_list>tr[rec_id=21]", "click #task_list>tr[rec_id=21]", "dump #task_title",
            "click button[change_status_to=0]", "set #employee_list 3", "set #content 再处理", "click #btn_save",
            "check #task_list>tr[rec_id=21]", "check #task_list>tr[rec_id=22]", "answer yes", "click button[change_status_to=1]", "close",
            "check #task_list>tr[rec_id=21]", "answer yes", "click button[change_status_to=6]",
            "check #task_list>tr[rec_id=21]", "click #mnu_chg_order_amount", "set edit[field=chg_amount] 20.5", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking a row loads its log by the bare task id.
        Assert.Contains("CALL oa.Task.getLog [21]", output);
        Assert.Contains("input[type=text]#task_title = 破损", output);
        // The chosen employee and the text follow the id list, and the dialog closes with result
        // 1.
        Assert.Contains("CALL oa.Task.appendHandle [\"[21]\",3,\"再处理\"]\nCLOSE OaTaskAppendHandleWindow 1", output);
        // Task 22 is sent despite its status 30; the refusal comes back as the error row and shows
        // in the error list rather than stopping the call.
        Assert.Contains("CONFIRM 确定要提交审核选定的事务吗？ -> yes\nCALL oa.Task.changeStatus [\"[21,22]\",1]\nOPEN ErrorListWindow", output);
        // Status target 6 accepts the task through affectTask instead of changeStatus.
        Assert.Contains("CONFIRM 接收选定的事务吗？ -> yes\nCALL oa.Task.affectTask [\"[21]\"]", output);
        // The amount goes as the typed text, not as a number.
        Assert.Contains("CALL oa.Task.changeCaseAmount [21,\"20.5\"]\nCLOSE SCOrderAmountChgWindow 1", output);
    }

    [Fact]
    public void TaskActionsCheckTheTaskState()
    {
        // Every action here is refused: first with nothing selected, then on task 22 for each
        // state-bound action, and last for a 257-character handling text in an append dialog
        // opened directly.
        var output = HostRunner.Run(HostRunner.Json(Tasks),
            "open ServiceCaseHandleWindow", "click button[change_status_to=1]", "check #task_list>tr[rec_id=22]", "click button[change_status_to=0]",
            "click button[change_status_to=3]", "click #mnu_chg_order_amount", "click #btn_clean_image", "click #btn_task_modify",
            "open OaTaskAppendHandleWindow {\"TaskIds\": [21], \"ResponsibleId\": 2}", "set #content " + new string('长', 257), "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择事务！", output);
        Assert.Contains("ALERT 事务非处理中！", output);
        // Two of the state-bound actions on task 22 share this refusal.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 事务状态不正确"));
        Assert.Contains("ALERT 事务状态不是待接收、处理中", output);
        Assert.Contains("ALERT 非待接收事务，禁止修改", output);
        // 257 characters exceed the 256 limit, so appendHandle is never called.
        Assert.Contains("ALERT 输入内容长度不能超过256个字！", output);
        Assert.DoesNotContain("CALL oa.Task.appendHandle", output);
    }

    [Fact]
    public void TaskPickerReturnsTheChosenTask()
    {
        // OK is tried first with no task checked; then type 1 is searched, then type 0.
        var output = HostRunner.Run(HostRunner.Json(Tasks),
            "open OaSelectWindow {}", "click #btn_ok", "set #order_type 1", "click #btn_search", "set #order_type 0", "click #btn_search",
            "check #task_list>tr[rec_id=21]", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Type 0 goes to oa.Task.query with the three region fields at 0.
        Assert.Contains("CALL oa.Task.query [\"{\\\"order_type\\\":\\\"0\\\",\\\"province\\\":\\\"0\\\",\\\"city\\\":\\\"0\\\",\\\"district\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("ALERT 请选择事务！", output);
        // Type 1 switches the search to querySales.
        Assert.Contains("CALL oa.Task.querySales [\"{\\\"order_type\\\":\\\"1\\\",", output);
        // With task 21 checked, OK closes the picker directly after the click, with no alert in
        // between.
        Assert.Contains("> click #btn_ok\nCLOSE OaSelectWindow\n", output);
    }

    [Fact]
    public void MessagesAreReadTheirLinksOpenedAndAllMarkedRead()
    {
        // The message body carries a link, which the window shows as an .hlink element.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'oa.EmployeeMessage.pageQuery': [{'rec_id': 31, 'created': '2026-12-01 10:00:00', 'is_read': 0, 'msg_type': 1,"
            + " 'title': '新事务', 'message': '请处理 <a href=`https://erp.example/t/21`>事务</a>'}]}}"),
            "open MessageManageWindow", "click #msg_list>option", "wait 600", "dump #msg", "click .hlink", "set [qp=is_read] 0", "click #btn_handle_read", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first page loads on open: both filters at -1, page 0, 20 rows.
        Assert.Contains("CALL oa.EmployeeMessage.pageQuery [{\"msg_type\":\"-1\",\"is_read\":\"-1\",\"current\":0,\"limit\":20}]", output);
        // Clicking the unread message 31 marks it read by its id.
        Assert.Contains("CALL oa.EmployeeMessage.handleRead [31]", output);
        Assert.Contains("span#when \"2026-12-01 10:00:00\"", output);
        // Clicking the link hands its href to the shell.
        Assert.Contains("SHELL https://erp.example/t/21", output);
        // Mark-all sends the current filters, with is_read now 0, instead of message ids.
        Assert.Contains("CALL oa.EmployeeMessage.handleReadByParams [\"{\\\"msg_type\\\":\\\"-1\\\",\\\"is_read\\\":\\\"0\\\"}\"]", output);
    }

    [Fact]
    public void TaskTemplatesAreCreatedFromOptionsEditedAndDeleted()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'oa.TaskModel.query': [{'rec_id': 41, 'model_name': 'M41', 'model_type': 1}],"
            + "'oa.TaskModel.getModelByID': {'rec_id': 41, 'model_name': 'M41', 'model_type': 1, 'title': 'T', 'responsible_ids': '', 'copy_list': '', 'model_info': 'x', 'data': '1,3'}}}"),
            "open ServiceCaseModelWindow", "click #btn_modify", "click #btn_new", "set [field=model_name] 模板", "set #model_type 1",
            "click #options>btn[tid=\"1\"]", "click #btn_save", "check #model_list>tr[rec_id=41]", "click #btn_modify", "click #btn_display", "click #btn_save",
            "answer yes", "check #model_list>tr[rec_id=41]", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Modify with no template checked is refused.
        Assert.Contains("ALERT 请选择要修改的模板", output);
        // A new template is sent with rec_id 0, and picking option 1 puts its text between {. and
        // .} in model_info.
        Assert.Contains("CALL oa.TaskModel.insert [\"{\\\"model_name\\\":\\\"\\\\u6a21\\\\u677f\\\",\\\"model_type\\\":1,\\\"title\\\":\\\"\\\",\\\"responsible_ids\\\":\\\"\\\",\\\"copy_list\\\":\\\"\\\",\\\"prop1\\\":\\\"\\\",\\\"model_info\\\":\\\"{.\\\\u8ba2\\\\u5355\\\\u7f16\\\\u53f7.}\\\",\\\"rec_id\\\":0,\\\"data\\\":\\\"\\\"}\"]", output);
        // Editing template 41 resends its fetched fields, data 1,3 included, under rec_id 41.
        Assert.Contains("\\\"model_info\\\":\\\"x\\\",\\\"rec_id\\\":41,\\\"data\\\":\\\"1,3\\\"}\"]\nALERT 保存成功", output);
        // The yes queued earlier lets the delete through, with the id list as a JSON string.
        Assert.Contains("CALL oa.TaskModel.delete [\"[41]\"]", output);
    }

    [Fact]
    public void TaskClassesAreAddedUnderGroupsOnly()
    {
        // The backend answers 51 as the id of the inserted class.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'oa.TaskClass.insert': [{'json_value': '51'}]}}"),
            "open TaskClassWindow", "click #btn_new_class", "click #btn_new_class", "set #task_class>option>option>edit 售后",
            "key #task_class>option>option Enter", "click #btn_new_group", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 只能在分组节点下创建分类！", output);
        // Enter on the edited node saves the class name with the arguments 1 and 0.
        Assert.Contains("CALL oa.TaskClass.insert [\"售后\",1,0]", output);
        // With the new class node selected, adding a group is refused.
        Assert.Contains("ALERT 只能在分组节点下创建分组！", output);
    }

    [Fact]
    public void NotificationsAreSentToTheChosenEmployeesEditedAndDeleted()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'oa.Notification.queryAll': [{'rec_id': 61, 'title': '放假', 'content': '通知', 'sender_name': 'amy'}],"
            + "'oa.Notification.getByRecID': {'rec_id': 61, 'title': '放假', 'content': '通知', 'receiver_name': 'bob', 'dd_chat_ids': '', 'dd_mem_ids': '', 'wx_chat_ids': '', 'wx_mem_ids': ''},"
            + "'setting.Employee.allPerson': [{'id': 2, 'name': '小王'}, {'id': 3, 'name': '小李'}]}}"),
            "open NotificationManageWindow", "click #btn_new_message", "set [field=title] 会议", "click #receive_new>option[value=3]", "click #btn_save",
            "check #notification_list>tr[rec_id=61]", "click #btn_modify", "set [field=content] 改期", "click #btn_save",
            "check #notification_list>tr[rec_id=61]", "answer yes", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The new notice goes as a JSON string with sender 1 and every chat and member id field;
        // the chosen employee 3 goes as a separate id list.
        Assert.Contains("CALL oa.Notification.insert [\"{\\\"title\\\":\\\"\\\\u4f1a\\\\u8bae\\\",\\\"content\\\":\\\"\\\",\\\"sender\\\":1,", output);
        Assert.Contains("\\\"wx_mem_ids\\\":\\\"\\\"}\",\"[3]\"]\nALERT 保存成功！", output);
        // Update resends the fetched title with the edited content.
        Assert.Contains("CALL oa.Notification.update [\"{\\\"title\\\":\\\"\\\\u653e\\\\u5047\\\",\\\"content\\\":\\\"\\\\u6539\\\\u671f\\\",", output);
        // The yes queued before the delete lets it send the id list.
        Assert.Contains("CALL oa.Notification.delete [\"[61]\"]", output);
    }
}
