/*
 * Drives the CRM customer windows through scripted sessions and searches the returned log for sent
 * calls, alerts, confirms, and window opens and closes. Each test builds its canned call replies
 * with HostRunner.Json, either inline or from the shared Attr and Archive sets, runs its steps,
 * and asserts that the text ERROR appears nowhere in the log. Quick-date results are compared
 * against HostRunner.SessionNow.
 */
using Xunit;

// CRM customers (crm/customer): custom CRM attributes and their editor, the customer archive (search, disable,
// SMS to the chosen customers) with its customer editor, customer classes and the class strategies with their node setting.
public class CrmOaCustomerTests
{
    /// <summary>
    /// One enabled attribute, 4, both in the list reply and in the single-attribute reply the edit
    /// dialog loads.
    /// </summary>
    const string Attr = "'crm.Customer.queryCrmAttr': [{'rec_id': 4, 'prop_key': 1, 'prop_name': '生日', 'prop_type': 0, 'is_disabled': 0}],"
        + "'crm.Customer.getCrmAttr': {'rec_id': 4, 'prop_key': 1, 'prop_name': '生日', 'prop_type': 0, 'default_prop_value': '', 'prop_values': '', 'is_disabled': 0}";

    [Fact]
    public void AReturnVisitQuickDateButtonPlansTheVisitThatManyDaysAhead()
    {
        // The saved quick inputs are 3, 7 and 15 days, and #btn_qt2 is the second button, so the
        // expected time is SessionNow plus 7 days.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.UserCfgData.getByCode': {'data': '3,7,15'}}}"),
            "open ReturnVisitNewWindow {}", "click #btn_qt2", "dump #visit_time", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("[field=expect_time] = " + HostRunner.SessionNow.AddDays(7).ToString("yyyy-MM-dd"), output);
    }

    // A user who never set the quick inputs gets the dialog with its own buttons.
    [Fact]
    public void AReturnVisitWithNoSavedQuickInputsKeepsItsButtons()
    {
        // No call replies at all: the second quick button must still give 7 days, and the visit
        // window's setting button opens the quick-input setup as a modal.
        var output = HostRunner.Run("{}", "open ReturnVisitNewWindow {}", "click #btn_qt2", "dump #visit_time", "close",
            "open ReturnVisitWindow {\"visitId\": 4}", "click #btn_text_set", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("[field=expect_time] = " + HostRunner.SessionNow.AddDays(7).ToString("yyyy-MM-dd"), output);
        Assert.Contains("OPEN QuickInputsSetWindow modal", output);
    }

    [Fact]
    public void AttributesAreCreatedEditedAndDeleted()
    {
        // The typed values 甜，咸 use a full-width comma; #btn_comma turns it into the ASCII comma
        // seen in prop_values.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Attr + "}}"),
            "open CustomerAttrWindow", "click #btn_add", "set #edt_attr_name 喜好", "set [field=prop_values] 甜，咸", "click #btn_comma", "click #btn_save",
            "check #crm_prop_attributes_list>tr[rec_id=4]", "click #btn_modify", "set #edt_attr_name 生日2", "click #btn_save",
            "check #crm_prop_attributes_list>tr[rec_id=4]", "answer yes", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL crm.Customer.createCrmAttr [\"{\\\"prop_key\\\":1,\\\"prop_name\\\":\\\"\\\\u559c\\\\u597d\\\",\\\"prop_type\\\":0,\\\"default_prop_value\\\":\\\"\\\",\\\"prop_values\\\":\\\"\\\\u751c,\\\\u54b8\\\",\\\"is_disabled\\\":false}\"]\nCLOSE CustomerAttrEditWindow 1", output);
        Assert.Contains("CALL crm.Customer.getCrmAttr [4]", output);
        // The edit sends the same shape with attr_id 4 appended last.
        Assert.Contains("\\\"attr_id\\\":4}\"]\nCLOSE CustomerAttrEditWindow 1", output);
        // Delete goes out after the queued yes answers the confirm.
        Assert.Contains("CALL crm.Customer.deleteCrmAttr [4]", output);
    }

    [Fact]
    public void AttributeNamesMustBeGivenAndShortAndRowsChosen()
    {
        // Modify and delete with no row checked, save with no name, then save a 22-character name.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Attr + "}}"),
            "open CustomerAttrWindow", "click #btn_modify", "click #btn_delete", "click #btn_add", "click #btn_save",
            "set #edt_attr_name 会员等级名称很长很长很长很长很长很长很长很长", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选中要修改的属性", output);
        Assert.Contains("ALERT 请选中要删除的属性", output);
        Assert.Contains("ALERT 属性名称不可以为空!", output);
        Assert.Contains("ALERT 属性名过长", output);
        // None of the refused saves reaches createCrmAttr.
        Assert.DoesNotContain("createCrmAttr", output);
    }

    [Fact]
    public void ClassesAreCountedRenamedAndADuplicateNameIsNamed()
    {
        // insertClass replies with a duplicate-key error on the class-name index, with code 101.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.Customer.classList': [{'rec_id': 2, 'class_name': 'VIP', 'logistics_id': 0, 'is_system_class': 0}],"
            + "'crm.Customer.countCustomerByClassId': [{'json_value': '12'}],"
            + "'crm.Customer.insertClass': {'error': 'Duplicate entry for key \\u0027UX_customer_class_name\\u0027', 'code': 101}}}"),
            "open CustomerClassListWindow", "click #total_customer_num", "check #customer_class>tr[rec_id=2]", "click #total_customer_num",
            "click #btn_modify", "set edit VIP2", "click #btn_ok", "click #btn_add", "set edit VIP", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择一个标签属性进行统计", output);
        // Counting needs a checked class; with class 2 checked, the reply 12 is shown under its
        // name VIP.
        Assert.Contains("CALL crm.Customer.countCustomerByClassId [2]\nALERT ”VIP“的客户数量 = 12", output);
        Assert.Contains("CALL crm.Customer.updateClass [2,\"VIP2\",0]", output);
        // The duplicate-key reply becomes a same-name alert instead of an ERROR line.
        Assert.Contains("CALL crm.Customer.insertClass [\"VIP\",0]\nALERT 同名标签已经存在！", output);
    }

    [Fact]
    public void ClassStrategiesAreAddedSavedAndDeletedAndTheNodeIsSet()
    {
        // One existing strategy, 7, plus two trade labels and one class for the row pickers.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.Customer.classStrategyList': [{'rec_id': 7, 'rule_name': 'R7', 'trade_label': 1, 'customer_class_id': 2, 'label_expire_date': '', 'disabled': 0}],"
            + "'setting.TradeLabel.query': [{'id': 1, 'name': 'L1'}, {'id': 3, 'name': 'L3'}], 'crm.Customer.classList': [{'id': 2, 'name': 'VIP'}]}}"),
            "open CustomerClassStrategyListWindow", "click #btn_save", "click #btn_add", "click #btn_save",
            "set #customer_class_strategy_list>tr:last-child>td>input[field=rule_name] R8",
            "set #customer_class_strategy_list>tr:last-child>td>widget[field=trade_label] 3",
            "set #customer_class_strategy_list>tr:last-child>td>widget[field=customer_class_id] 2", "click #btn_save",
            "check #customer_class_strategy_list>tr[rec_id=7]", "answer yes", "click #btn_del",
            "click #btn_strategy_setting", "set [field=type] 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving before any edit alerts that nothing changed; saving the blank added row alerts
        // that the rule name, trade label or class is missing.
        Assert.Contains("ALERT 数据未修改，无需保存", output);
        Assert.Contains("ALERT 规则名称或者订单标签或者客户标签不能为空", output);
        // Only the new row is sent, with rec_id 0, alongside an empty second array.
        Assert.Contains("CALL crm.Customer.updateClassStrategy [\"[{\\\"rule_name\\\":\\\"R8\\\",\\\"trade_label\\\":3,\\\"customer_class_id\\\":2,\\\"label_expire_date\\\":\\\"\\\",\\\"disabled\\\":0,\\\"rec_id\\\":0}]\",\"[]\"]\nALERT 保存成功", output);
        Assert.Contains("CONFIRM 确定要删除选中客户标签规则? -> yes", output);
        // The node setting writes crm_class_strategy_type 1 as a system setting and closes with 1.
        Assert.Contains("CALL setting.SysSetting.set [\"crm_class_strategy_type\",1,\"system\"]\nCLOSE CustomerStrategyTypeSettingWindow 1", output);
    }

    /// <summary>
    /// Accurate search off, one customer 5 with mobile 138, one address, and the SMS mobile lookup
    /// for that customer.
    /// </summary>
    const string Archive = "{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`crm_archive_accurate_search`:`0`}'},"
        + "'crm.Customer.query': [{'rec_id': 5, 'customer_no': 'C5', 'nickname': 'amy', 'name': '艾米', 'mobile': '138', 'qq': '', 'is_disabled': 0}],"
        + "'crm.Customer.getAddress': [{'rec_id': 1, 'name': '艾米', 'mobile': '138', 'address': '杭州'}],"
        + "'crm.Sms.getMobileByCustomerId': [{'rec_id': 5, 'nickname': 'amy', 'mobile': '138'}]}}";

    [Fact]
    public void ArchiveFindsCustomersAndSendsAnSmsToTheChosenOnes()
    {
        var output = HostRunner.Run(HostRunner.Json(Archive),
            "open CustomerArchiveWindow", "set [qp=mobile] 138", "click #btn_search", "check #customer_list>tr[rec_id=5]",
            "click #customer_list>tr[rec_id=5]", "click #mnu_relate_msg", "click #btn_send", "set #message 你好", "click #btn_send",
            "answer yes", "click #btn_disable", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search adds customer_type "-1" beside the typed mobile, with null as the second
        // argument.
        Assert.Contains("CALL crm.Customer.query [\"{\\\"mobile\\\":\\\"138\\\",\\\"customer_type\\\":\\\"-1\\\"}\",null]", output);
        // Clicking row 5 loads its addresses with an empty second argument.
        Assert.Contains("CALL crm.Customer.getAddress [5,\"\"]", output);
        Assert.Contains("CONFIRM 确定停用？ -> yes\nCALL crm.Customer.setDisable [5,1]", output);
        Assert.Contains("CALL crm.Sms.getMobileByCustomerId [\"[5]\"]", output);
        Assert.Contains("ALERT 短信内容不能为空！", output);
        // An empty message alerts first; the send then goes to the checked ids and the dialog
        // closes.
        Assert.Contains("CALL crm.Sms.smsForCustomers [\"[5]\",\"你好\"]\nALERT 短信发送成功！\nCLOSE MsgSendWindow", output);
    }

    [Fact]
    public void CustomersAreCreatedAndEditedWithMaskedDetailsKept()
    {
        // Replace hits only the closing braces at Archive's end, so the extra replies for the
        // number generator and a masked customer 5 join its calls.
        var output = HostRunner.Run(HostRunner.Json(Archive.Replace("}}", ", 'setting.SysNoCfg.getSysNO': [{'json_value': '`C9`'}],"
            + "'crm.Customer.get': {'rec_id': 5, 'customer_no': 'C5', 'type': 2, 'nickname': 'amy', 'name': '艾米', 'mobile': '138****0000', 'telno': '', 'address': '杭州',"
            + " 'salesman_id': 0, 'class_id': '', 'price_type': 1, 'prop1': '', 'json_data': '{}'}}}")),
            "open CustomerArchiveWindow", "click #btn_new", "set #nickname bob", "set #mobile 139a0000", "set #customer_type 2", "click #btn_save",
            "click #btn_search", "check #customer_list>tr[rec_id=5]", "click #btn_modify", "dump #mobile", "set #name 艾米2", "click #btn_save",
            "check #customer_list>tr[rec_id=5]", "click #btn_modify", "click #btn_prop", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The new customer takes number C9 from the generator; the typed 139a0000 reaches insert
        // as 1390000, with the letter dropped.
        Assert.Contains("CALL crm.Customer.insert [\"{\\\"customer_no\\\":\\\"C9\\\",\\\"type\\\":2,\\\"salesman_id\\\":null,\\\"nickname\\\":\\\"bob\\\",\\\"name\\\":\\\"\\\",\\\"mobile\\\":\\\"1390000\\\",", output);
        Assert.Contains("\\\"price_type\\\":0,\\\"prop1\\\":\\\"\\\"}\",\"[0]\"]\nALERT 保存成功！\nCLOSE CustomerEditWindow 1", output);
        // The stored masked mobile shows read-only in the editor, and the update sends it back
        // unchanged.
        Assert.Contains("input[type=text]#mobile[field=mobile][filter=*0~9][fuzzy=true] = 138****0000 {readonly}", output);
        Assert.Contains("CALL crm.Customer.update [5,\"[0]\",\"{\\\"customer_no\\\":\\\"C5\\\",\\\"type\\\":2,\\\"salesman_id\\\":null,\\\"nickname\\\":\\\"amy\\\",\\\"name\\\":\\\"\\\\u827e\\\\u7c732\\\",\\\"mobile\\\":\\\"138****0000\\\",", output);
        Assert.Contains("OPEN CustomerAttrInfoWindow modal", output);
    }

    [Fact]
    public void ArchivePropertySearchNeedsWholesaleCustomersAndRowActionsNeedARow()
    {
        // A prop1 search alone is refused until customer_type is 2; the row actions then run with
        // nothing checked.
        var output = HostRunner.Run(HostRunner.Json(Archive),
            "open CustomerArchiveWindow", "set [qp=prop1] x", "click #btn_search", "set [qp=customer_type] 2", "click #btn_search",
            "click #btn_disable", "click #btn_modify", "click #mnu_relate_qq", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 此搜索项需要将客户类型修改为线下批发", output);
        Assert.Contains("CALL crm.Customer.query [\"{\\\"customer_type\\\":\\\"2\\\",\\\"prop1\\\":\\\"x\\\"}\",null]", output);
        Assert.Contains("ALERT 请选择要停用的条目！", output);
        Assert.Contains("ALERT 请选择要编辑的条目！", output);
        Assert.Contains("ALERT 请先选择！", output);
        // Only the wholesale search reaches crm.Customer.query, so the refused search sends
        // nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL crm.Customer.query"));
    }
}
