/*
 * Drives the held-responsibility windows through scripted host sessions and checks the logged text
 * for the alerts, confirms and service calls that each action produces. Every test passes
 * HostRunner.Run a fixture of canned replies keyed by call name and a list of UI steps, then
 * asserts on the returned output, starting with the absence of ERROR. An answer step is queued
 * before the click that raises its confirm, and the CONFIRM line shows the answer being used by
 * that prompt. The shared Held fixture holds record 71 at status 10 and record 72 at status 20, so
 * the status actions can be both allowed and refused.
 */
using Xunit;

// OA held responsibility (oa/held_responsible): the responsibility list with its status actions, red records and
// detail list, the batch new dialog, the amount and goods statistics, the templates with their editor and order,
// and the carrier rights of employees.
public class CrmOaHeldTests
{
    /// <summary>
    /// Two records with different statuses let one fixture cover both sides of the status checks.
    /// Tests that need more replies splice extra call entries in by replacing the closing braces.
    /// </summary>
    const string Held = "{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`batch_search_use_page_param`:`0`}'},"
        + "'oa.HeldResponsible.query': [{'rec_id': 71, 'responsible_no': 'HR71', 'status': 10, 'order_no': 'T1', 'object_name': 'amy', 'amount': 9, 'info': '破损追责', 'image_urls': '', 'trade_id': 0, 'flag_id': 0},"
        + " {'rec_id': 72, 'responsible_no': 'HR72', 'status': 20, 'order_no': 'T2', 'object_name': 'bob', 'amount': 5, 'info': '', 'image_urls': '', 'trade_id': 0, 'flag_id': 0}],"
        + "'oa.HeldResponsible.changeStatus': [], 'oa.HeldResponsible.redRecord': [], 'oa.HeldResponsible.queryDynamicOperation': [{'rec_id': 1, 'name': '扣款'}],"
        + "'oa.HeldResponsible.getGoodsList': [{'rec_id': 1, 'spec_no': 'A1', 'goods_name': '杯子', 'num': 1, 'amount': 9}]}}";

    [Fact]
    public void ResponsibilitiesAreShownAuditedRedRecordedAndDetailed()
    {
        // Record 71 is audited from its context menu. A fresh window then red-records 72 and runs
        // the detail search after export.
        var output = HostRunner.Run(HostRunner.Json(Held),
            "open HeldResponsibleMgrWindow", "check #responsible_list>tr[rec_id=71]", "click #responsible_list>tr[rec_id=71]", "dump #held_responsible_info",
            "click [panel=goods_list]", "popup #responsible_ctx_menu", "dump #responsible_ctx_menu", "answer yes", "click #mnu_check", "close",
            "open HeldResponsibleMgrWindow", "check #responsible_list>tr[rec_id=72]", "answer yes", "click #btn_red",
            "click #btn_export", "set [qp=responsible_no] HR", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With no filter set, the first query sends order_type and status as -1.
        Assert.Contains("CALL oa.HeldResponsible.query [\"{\\\"order_type\\\":\\\"-1\\\",\\\"status\\\":\\\"-1\\\"", output);
        Assert.Contains("plaintext#held_responsible_info[readonly] {readonly} \"破损追责\"", output);
        // Opening the goods panel loads the goods of the clicked record by its id alone.
        Assert.Contains("CALL oa.HeldResponsible.getGoodsList [71]", output);
        // Row 71 is already at status 10. The submit entry that would move it to 10 is disabled,
        // while audit, which moves it to 20, stays enabled.
        Assert.Contains("li#mnu_submit[change_status_to=10] {disabled} \"提交\"\n    li#mnu_check[change_status_to=20] \"审核\"", output);
        // Entries from queryDynamicOperation are added to the menu, each with its rec_id as the
        // value.
        Assert.Contains("li[value=1] \"扣款\"", output);
        // After the status change, the changed ids are read again with batchQuery.
        Assert.Contains("CONFIRM 确定要审核选中的追责记录吗？ -> yes\nCALL oa.HeldResponsible.changeStatus [\"[71]\",20]\nCALL oa.HeldResponsible.batchQuery [\"[71]\"]", output);
        Assert.Contains("CONFIRM 确定要冲红所选单据吗？ -> yes\nCALL oa.HeldResponsible.redRecord [\"[72]\"]", output);
        // The detail search sends only the responsible_no typed in, without the -1 defaults of the
        // main query.
        Assert.Contains("CALL oa.HeldResponsible.detailQuery [\"{\\\"responsible_no\\\":\\\"HR\\\"}\"]", output);
    }

    [Fact]
    public void ActionsNeedRowsRedRecordsNeedCompletedOnesAndBatchesNeedAPersonAndOrders()
    {
        // Each guard is hit in turn. Audit and modify run with nothing checked, and the red record
        // runs with 71, at status 10, among the checked rows. A batch is then saved first with no
        // person, and then with employee 2 picked but no orders.
        var output = HostRunner.Run(HostRunner.Json(Held.Replace("}}", ", 'setting.Employee.query': [{'rec_id': 2, 'fullname': '小王', 'shortname': '小王'}]}}")),
            "open HeldResponsibleMgrWindow", "click #mnu_check", "click #btn_modify", "check #responsible_list>tr[rec_id=71]", "check #responsible_list>tr[rec_id=72]",
            "click #btn_red", "click #btn_batch_new", "click #btn_save", "set widget[field=object_type] 5", "click #btn_object_name",
            "check #employee_table_detail>tr[rec_id=2]", "click #btn_ok", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择追责记录！", output);
        Assert.Contains("ALERT 请选择需要修改的追责记录", output);
        Assert.Contains("ALERT 单据状态不是已完成", output);
        Assert.Contains("ALERT 请选择相应责任人名称！", output);
        Assert.Contains("ALERT 请选择关联单据！", output);
        // None of the refused actions may reach the service.
        Assert.DoesNotContain("changeStatus", output);
        Assert.DoesNotContain("redRecord", output);
        Assert.DoesNotContain("batchInsert", output);
    }

    [Fact]
    public void ABatchForACustomerPickedByAddressOrOkShowsTheUnmaskedNickname()
    {
        // The customer is picked twice, once by double-clicking an address row and once with OK in
        // the list. Both paths must fetch the unmasked nickname for id 5 instead of keeping the
        // masked list value.
        var output = HostRunner.Run(HostRunner.Json(Held.Replace("}}", ", 'crm.Customer.query': [{'rec_id': 5, 'nickname': 'a**'}],"
            + " 'crm.Customer.getAddress': [{'rec_id': 9, 'address': '杭州'}], 'crm.Customer.getUnFuzzyInfo': {'json_value': '`amy`'}}}")),
            "open HeldResponsibleMgrWindow", "click #btn_batch_new", "set widget[field=object_type] 3", "click #btn_object_name", "click #btn_search",
            "check #customer_list>tr[rec_id=5]", "click #customer_list>tr[rec_id=5]", "check #address_info>tr[rec_id=9]", "dblclick #address_info>tr[rec_id=9]",
            "dump edit[field=object_name]", "click #btn_object_name", "click #btn_search", "check #customer_list>tr[rec_id=5]", "click #btn_ok", "dump edit[field=object_name]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A count of 2 means each pick path makes exactly one getUnFuzzyInfo call.
        Assert.Equal(2, HostRunner.Count(output, "CALL crm.Customer.getUnFuzzyInfo [5,\"nickname\",0,0,\"\"]"));
        // After each pick, the name field is readonly and carries object_id 5.
        Assert.Equal(2, HostRunner.Count(output, "[object_id=5] {readonly} (display:block) \"amy\""));
    }

    [Fact]
    public void StatisticsAreQueriedByTheirFilters()
    {
        // Each statistics window sends only the filter that was set, as a JSON string.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'oa.HeldResponsible.amountStatics': [{'object_name': 'amy', 'order_count': 2, 'amount': 15}],"
            + "'oa.HeldResponsible.goodsStatics': [{'spec_no': 'A1', 'goods_name': '杯子', 'num': 3, 'amount': 27}]}}"),
            "open HeldResponsibleAmountStaticsWindow", "set [qp=object_type] 1", "click #btn_search",
            "open HeldResponsibleGoodsStaticsWindow", "set [qp=spec_no] A1", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL oa.HeldResponsible.amountStatics [\"{\\\"object_type\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL oa.HeldResponsible.goodsStatics [\"{\\\"spec_no\\\":\\\"A1\\\"}\"]", output);
    }

    [Fact]
    public void TemplatesAreCreatedReorderedAndEdited()
    {
        // Priorities 10 and 20 give the reorder a worked case.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'oa.HeldResponsibleModel.query': [{'rec_id': 91, 'model_name': 'A', 'model_type': 2, 'priority': 10},"
            + " {'rec_id': 92, 'model_name': 'B', 'model_type': 2, 'priority': 20}],"
            + "'oa.HeldResponsibleModel.getModelByID': {'model_name': 'A', 'model_type': 2, 'model_object_type': 6, 'model_info': 'x', 'responsible_type': 0, 'duty_list': '3'},"
            + "'setting.Logistics.allList': [{'id': 3, 'name': '顺丰'}], 'setting.Employee.allPerson': [{'id': 2, 'name': '小王'}]}}"),
            "open HeldResponsibleModelWindow", "click #btn_new", "set [field=name] 模板C", "set #model_type 2", "set [field=object_type] 1",
            "set [field=duty_list] 2", "click #options>btn[tid=\"2\"]", "click #btn_save", "check #model_list>tr[rec_id=92]", "click #btn_moveup",
            "click #btn_save", "check #model_list>tr[rec_id=91]", "click #btn_modify", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL oa.HeldResponsibleModel.insert [\"{\\\"rec_id\\\":0,\\\"model_type\\\":2,\\\"model_name\\\":\\\"\\\\u6a21\\\\u677fC\\\",\\\"duty_list\\\":\\\"2\\\",\\\"model_object_type\\\":1,\\\"model_info\\\":\\\"{.\\\\u8ba2\\\\u5355\\\\u7f16\\\\u53f7.}\\\",\\\"responsible_type\\\":0}\"]", output);
        // Moving 92 up swaps the two priorities: 92 takes 10 and 91 takes 20, and both pairs are
        // sent in one call.
        Assert.Contains("CALL oa.HeldResponsibleModel.updatePriority [\"[{\\\"recid\\\":92,\\\"priority\\\":10},{\\\"recid\\\":91,\\\"priority\\\":20}]\"]", output);
        Assert.Contains("CALL setting.Logistics.allList []", output);
        // Modifying 91 loads its fields through getModelByID. The update therefore repeats name A,
        // duty_list 3 and object type 6 from that reply unchanged.
        Assert.Contains("CALL oa.HeldResponsibleModel.update [\"{\\\"rec_id\\\":91,\\\"model_type\\\":2,\\\"model_name\\\":\\\"A\\\",\\\"duty_list\\\":\\\"3\\\",\\\"model_object_type\\\":6,", output);
    }

    [Fact]
    public void EmployeeCarrierRightsAreSaved()
    {
        // Employee 2 already holds carrier 7 from getLogisticsRights, and carrier 8 is the one the
        // test adds.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'oa.HeldResponsibleRight.queryEmployee': [{'rec_id': 2, 'employee_no': 'E2', 'shortname': '小王'}],"
            + "'oa.HeldResponsibleRight.getLogisticsRights': [{'right_id': 7}], 'setting.Logistics.allList': [{'id': 7, 'name': '顺丰'}, {'id': 8, 'name': '圆通'}]}}"),
            "open HeldResponsibleRightMgrWindow", "click #btn_save", "set #logistics_list 8", "check #employee_list>tr[rec_id=2]",
            "click #employee_list>tr[rec_id=2]", "dump #prompt_info", "click #logistics_list>option[value=8]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving before any employee is chosen is refused.
        Assert.Contains("ALERT 请选择要修改权限的员工", output);
        Assert.Contains("span#prompt_info \"当前显示的是员工【小王】的权限列表！\"", output);
        // Clicking option 8 adds it to the held right 7, so both ids are saved for employee 2 and
        // the rights list is then read again.
        Assert.Contains("CALL oa.HeldResponsibleRight.insertOrUpdate [\"[2]\",\"[7,8]\",0]\nCALL oa.HeldResponsibleRight.queryList [\"[2]\"]", output);
    }
}
