/*
 * Scripts the marketing plan, data mining, SMS record and member windows, and asserts on the
 * calls, alerts and validation messages in the logged output. The Plans fixture supplies plan 3,
 * its one result customer and an SMS template. The Members fixture supplies member 8, customer 5,
 * level 2 and the level defaults that a new member copies. Refused cases are driven before the
 * valid ones, and several tests also assert that the refused action never reached the service.
 */
using Xunit;

// CRM marketing and members (crm/marketing, crm/member): marketing plans and their editor, data mining into a plan,
// the SMS send records; members with their editor and customer pick, and the member levels.
public class CrmOaMarketingTests
{
    /// <summary>
    /// The content from getTemplate becomes the msg_content of a new plan once template 2 is
    /// chosen.
    /// </summary>
    const string Plans = "{'calls': {'crm.marketingcenter.MarketingManage.planQuery': [{'rec_id': 3, 'plan_name': '双十一', 'status': 1, 'msg_content': 'hi', 'remark': ''}],"
        + "'crm.marketingcenter.MarketingManage.planGet': {'rec_id': 3, 'plan_name': '双十一', 'status': 1, 'msg_content': 'hi', 'remark': ''},"
        + "'crm.marketingcenter.MarketingManage.resultQuery': [{'rec_id': 9, 'nickname': 'amy', 'mobile': '138', 'trade_amount': 10}],"
        + "'setting.strategy.SmsRule.getTemplateByType': [{'id': 2, 'name': 'T2'}], 'setting.strategy.SmsRule.getTemplate': {'content': '亲，{name}'}}}";

    [Fact]
    public void PlansAreCreatedEditedStartedAndTheirCustomersRemoved()
    {
        var output = HostRunner.Run(HostRunner.Json(Plans),
            "open MarketingPlanWindow", "click #btn_new", "click #btn_save", "set [field=plan_name] 春节", "set #msg_template 2", "click #btn_save",
            "check #plan_list>tr[rec_id=3]", "click #plan_list>tr[rec_id=3]", "click #btn_modify", "set [field=remark] r", "click #btn_save",
            "answer yes", "click #btn_start", "check #marketing_result>tr[rec_id=9]", "answer yes", "click #btn_delete_result", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving with an empty name is stopped by the required-field check before any call is
        // made.
        Assert.Contains("INVALID input[type=text][field=plan_name][required]", output);
        Assert.Contains("CALL crm.marketingcenter.MarketingManage.insertOrUpdate [-1,\"{\\\"plan_name\\\":\\\"\\\\u6625\\\\u8282\\\",\\\"msg_content\\\":\\\"\\\\u4eb2\\\\uff0c{name}\\\",\\\"remark\\\":\\\"\\\"}\"]\nCLOSE MarketingPlanEditWindow 1", output);
        // Clicking plan 3 loads its result customers by plan id.
        Assert.Contains("CALL crm.marketingcenter.MarketingManage.resultQuery [3]", output);
        // Editing plan 3 resends the fields loaded by planGet with only the remark changed.
        Assert.Contains("CALL crm.marketingcenter.MarketingManage.insertOrUpdate [3,\"{\\\"plan_name\\\":\\\"\\\\u53cc\\\\u5341\\\\u4e00\\\",\\\"msg_content\\\":\\\"hi\\\",\\\"remark\\\":\\\"r\\\"}\"]", output);
        // startMarketing runs only after the confirm, and the completion alert follows it.
        Assert.Contains("CALL crm.marketingcenter.MarketingManage.startMarketing [3]\nALERT 营销完成", output);
        // Removed result customers are sent as a JSON array string of their ids.
        Assert.Contains("CALL crm.marketingcenter.MarketingManage.deleteCustomer [\"[9]\"]", output);
    }

    [Fact]
    public void PlanActionsNeedAPlanAndImportsNeedANewOne()
    {
        // Start, modify and delete are each tried with no plan chosen, and then the import is
        // tried on plan 3.
        var output = HostRunner.Run(HostRunner.Json(Plans),
            "open MarketingPlanWindow", "click #btn_start", "click #btn_modify", "click #btn_delete_result",
            "check #plan_list>tr[rec_id=3]", "click [import_code=marketing_import_customer]>button", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择营销方案", output);
        Assert.Contains("ALERT 请选择要修改的行！", output);
        Assert.Contains("ALERT 请选择您要删除的记录！", output);
        // Plan 3 has status 1, which the import refuses.
        Assert.Contains("ALERT 营销方案状态不正确", output);
        Assert.DoesNotContain("startMarketing", output);
    }

    [Fact]
    public void DataMiningAddsTheChosenOrAllFoundCustomersToThePlan()
    {
        // The window is opened with the plan id that customers are added to: 3 for the chosen
        // path, 4 for the add-all path.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.marketingcenter.MarketingManage.queryAnalysis': [{'rec_id': 5, 'nickname': 'amy', 'trade_count': 3, 'trade_amount': 99}]}}"),
            "open DataMiningWindow 3", "set [qp=trade_count_from] 2", "click #btn_search", "click #btn_chosen_to_plan",
            "check #customer_sales>tr[rec_id=5]", "click #btn_chosen_to_plan", "open DataMiningWindow 4", "click #btn_search_to_plan", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search sends the typed count as a string filter.
        Assert.Contains("\\\"trade_count_from\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("ALERT 请选择要添加的客户！", output);
        // Adding the checked customer passes plan 3 and its id list, then closes the mining
        // window.
        Assert.Contains("CALL crm.marketingcenter.MarketingManage.addCustomer [3,\"[5]\"]\nCLOSE DataMiningWindow", output);
        // The add-all path needs no checked rows and still targets plan 4.
        Assert.Contains("CALL crm.marketingcenter.MarketingManage.addAllCustomer [4,", output);
    }

    [Fact]
    public void SmsRecordsShowTheBalanceAndAreCancelled()
    {
        // The value from getBalance fills the balance label, and getAfterSalesSupportURL supplies
        // the address that the recharge button opens.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.Sms.getBalance': [{'json_value': '88'}],"
            + "'crm.marketingcenter.SmsSendRecord.query': [{'rec_id': 6, 'mobile': '138', 'content': 'hi', 'status': 2}],"
            + "'oa.Notification.getAfterSalesSupportURL': [{'json_value': '`https://sms.example/pay`'}]}}"),
            "open SmsRecordWindow", "dump #sms_count", "click #btn_sms_record_cancel", "click #resend_meg", "check #msg_result>tr[rec_id=6]",
            "answer yes", "click #btn_sms_record_cancel", "click #btn_recharge", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#sms_count \"88\"", output);
        Assert.Contains("ALERT 请选择发送记录", output);
        Assert.Contains("ALERT 请选择要重新发送的短信", output);
        // Cancel asks for a confirm and then sends the checked record ids.
        Assert.Contains("CALL crm.marketingcenter.SmsSendRecord.cancel [\"[6]\"]", output);
        Assert.Contains("SHELL https://sms.example/pay", output);
    }

    /// <summary>
    /// curSelect and Customer.get feed the edit form of member 8. crm_member_level_get supplies the
    /// discount and score that a new member takes from its level.
    /// </summary>
    const string Members = "{'calls': {'crm.Member.query': [{'rec_id': 8, 'member_no': 'M8', 'nickname': 'amy', 'customer_id': 5, 'level_name': '金卡', 'discount': 0.9, 'total_score': 100}],"
        + "'crm.Member.curSelect': {'rec_id': 8, 'member_no': 'M8', 'customer_id': 5, 'level_id': 2, 'discount': 0.9, 'total_score': 100, 'cost_score': 0, 'remark': ''},"
        + "'crm.Customer.get': {'rec_id': 5, 'nickname': 'amy', 'name': '艾米', 'mobile': '138'},"
        + "'crm.Member.levelQuery': [{'rec_id': 2, 'level_name': '金卡', 'discount': 0.9, 'satisfy_score': 100}], 'crm.Member.insertLevel': [{'json_value': '11'}],"
        + "'setting.SysNoCfg.getSysNO': [{'json_value': '`M9`'}], 'crm_member_level_get': {'discount': 0.8, 'satisfy_score': 50},"
        + "'crm.Customer.query': [{'rec_id': 5, 'customer_no': 'C5', 'nickname': 'amy'}]}}";

    [Fact]
    public void MembersAreCreatedForAPickedCustomerAndEdited()
    {
        var output = HostRunner.Run(HostRunner.Json(Members),
            "open MemberQueryWindow", "click #btn_new", "click #btn_select_customer", "click #btn_search", "check #customer_list>tr[rec_id=5]",
            "dblclick #customer_list>tr[rec_id=5]", "set #level_id 2", "click #btn_save",
            "check #member_list>tr[rec_id=8]", "click #btn_modify", "set [field=remark] vip", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Double-clicking a customer closes the pick window with result 1 and then loads that
        // customer by id.
        Assert.Contains("CLOSE CustomerSelectWindow 1\nCALL crm.Customer.get [5]", output);
        // Picking level 2 copies 0.8 and 50 from crm_member_level_get into discount and
        // total_score, and member_no M9 comes from getSysNO. The discount and scores are sent as
        // strings, while level_id and customer_id are sent as numbers.
        Assert.Contains("CALL crm.Member.insert [\"{\\\"member_no\\\":\\\"M9\\\",\\\"level_id\\\":2,\\\"discount\\\":\\\"0.8\\\",\\\"total_score\\\":\\\"50\\\",\\\"cost_score\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"customer_id\\\":5}\"]\nALERT 新建成功", output);
        // The update keeps member 8's loaded values, changes only the remark, and passes the
        // member id as a second argument.
        Assert.Contains("CALL crm.Member.update [\"{\\\"member_no\\\":\\\"M8\\\",\\\"level_id\\\":2,\\\"discount\\\":\\\"0.9\\\",\\\"total_score\\\":\\\"100\\\",\\\"cost_score\\\":\\\"0\\\",\\\"remark\\\":\\\"vip\\\",\\\"customer_id\\\":5}\",8]\nALERT 修改成功", output);
    }

    [Fact]
    public void MemberNeedsCustomerLevelAndDiscountAndConvertsScoreWithTheRatio()
    {
        // A score ratio of 10 is added as the reply to that setting read.
        var output = HostRunner.Run(HostRunner.Json(Members.Replace("}}", ", 'setting.SysSetting.get [`crm_member_score_ratio`]': {'value': '10'}}}")),
            "open MemberEditWindow 0", "click #btn_save", "click #btn_select_customer", "click #btn_search", "check #customer_list>tr[rec_id=5]",
            "dblclick #customer_list>tr[rec_id=5]", "click #btn_save", "set #level_id 2", "set #discount 0", "click #btn_save",
            "set #cost_amount 5", "dump #cost_score", "set #cost_score>edit 20", "dump #cost_amount", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The checks fire in order: first the customer, then the level, then a discount of 0.
        Assert.Contains("ALERT 请选择用户", output);
        Assert.Contains("ALERT 请选择会员等级", output);
        Assert.Contains("ALERT 请输入折扣", output);
        // An amount of 5 times the ratio 10 gives a score of 50.0.
        Assert.Contains("edit[field=cost_score][filter=0~9] \"50.0\"", output);
        // A score of 20 divided by the ratio 10 gives an amount of 2, and the field is marked
        // changed.
        Assert.Contains("input[type=text]#cost_amount[filter=0~9.][changed] = 2", output);
        Assert.DoesNotContain("crm.Member.insert", output);
    }

    [Fact]
    public void LevelsAreAddedWithADiscountOfOneAtMost()
    {
        // The first save, with discount 1.5, is refused. Changing it to 1 lets the same row
        // through, so insertLevel is called once.
        var output = HostRunner.Run(HostRunner.Json(Members),
            "open MemberQueryWindow", "click #btn_level", "click #btn_new", "set #level_list>tr:last-child>td>input[field=level_name] 银卡",
            "set #level_list>tr:last-child>td>input[field=discount] 1.5", "click #btn_save",
            "set #level_list>tr:last-child>td>input[field=discount] 1", "click #btn_save", "close", "answer yes", "answer yes", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 折扣不能大于1", output);
        // A new level is sent with level_id 0 and an empty satisfy_score.
        Assert.Contains("CALL crm.Member.insertLevel [\"{\\\"level_name\\\":\\\"\\\\u94f6\\\\u5361\\\",\\\"discount\\\":\\\"1\\\",\\\"satisfy_score\\\":\\\"\\\",\\\"level_id\\\":0}\"]\nALERT 保存成功", output);
        // Closing after a level change asks twice before Member.refresh runs.
        Assert.Contains("CONFIRM 会员等级有变化 是否刷新等级？ -> yes\nCONFIRM 确定要刷新等级吗？ -> yes\nCALL crm.Member.refresh []\n", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL crm.Member.insertLevel"));
    }
}
