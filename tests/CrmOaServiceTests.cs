/*
 * Runs the return visit, call center, card notice and evaluation windows through scripted host
 * sessions, and checks the calls, alerts and window closes they log. Visits supplies visit 4 at
 * status 10 and visit 6 at status 20 with customer 5, plus an exists reply of true that makes a
 * new visit ask before inserting. Notices supplies three records: a failed one from an open shop,
 * a sent one, and a failed one from a disabled shop. The call center settings test adds a local
 * config map next to the call replies, and the port field is read from it.
 */
using Xunit;

// CRM service (crm/return_visit, crm/call_center, crm/card_notice, crm/evaluate): return visits (query, new, handle,
// history), the call center listener setting, incoming call handling and call query, message card notice records with their failed-send
// list, and the medium/negative evaluations with their reply dialog.
public class CrmOaServiceTests
{
    /// <summary>
    /// Visit 6 exists only to hit the status refusals, and visit 4 is the one that is edited,
    /// handled and assigned.
    /// </summary>
    const string Visits = "{'calls': {'crm.ReturnVisit.query': [{'rec_id': 4, 'visit_no': 'V4', 'nickname': 'amy', 'status': 10, 'operator_id': 0, 'customer_id': 5, 'note_count': 2, 'flag_id': 0},"
        + " {'rec_id': 6, 'visit_no': 'V6', 'nickname': 'bob', 'status': 20, 'operator_id': 0, 'customer_id': 7, 'note_count': 0, 'flag_id': 0}],"
        + "'setting.UserCfgData.getByCode': {'data': '3,7,15'}, 'setting.SysNoCfg.getSysNO': [{'json_value': '`RV9`'}],"
        + "'crm.ReturnVisit.curGet': {'rec_id': 4, 'visit_no': 'V4', 'customer_id': 5, 'visit_type': 0, 'flag_id': 0, 'remark': ''},"
        + "'crm.Customer.get': {'rec_id': 5, 'nickname': 'amy', 'name': '艾米', 'mobile': '138'},"
        + "'crm.Customer.query': [{'rec_id': 5, 'customer_no': 'C5', 'nickname': 'amy'}], 'crm.ReturnVisit.exists': [{'json_value': 'true'}]}}";

    [Fact]
    public void VisitsAreCreatedForAPickedCustomerAndHandled()
    {
        var output = HostRunner.Run(HostRunner.Json(Visits),
            "open ReturnVisitQueryWindow", "click #btn_new", "set #date_type 1", "set [field=expect_after_time] 3", "click #btn_select_customer",
            "click #btn_search", "check #customer_list>tr[rec_id=5]", "dblclick #customer_list>tr[rec_id=5]", "answer yes", "click #btn_save",
            "check #visit_list>tr[rec_id=4]", "click #visit_list>tr[rec_id=4]", "click #btn_visit", "set #pt_visitinfo 已回访", "click #btn_text_qt1",
            "click #is_end", "set #next_date 2026-12-20", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The new-visit form loads its flag list before anything is saved.
        Assert.Contains("CALL setting.CommonFlag.queryByClass [22,1]", output);
        // exists returns true, so a confirm comes before the insert. The customer list goes as a
        // JSON string and the visit fields as an object, with visit_no RV9 from getSysNO.
        Assert.Contains("CONFIRM 客户已有回访任务是否新建？ -> yes\nCALL crm.ReturnVisit.insert [\"[5]\",{\"visit_no\":\"RV9\",\"visit_type\":0,\"flag_id\":0,\"date_type\":1,", output);
        Assert.Contains("\"expect_after_time\":\"3\",\"remark\":\"\",\"customer_id\":5}]\nALERT 新建成功", output);
        // The quick-text button leaves the sent info ending in 3 after the typed text. handle
        // sends visit 4's number with visit_id 4, and the window then closes with result 1.
        Assert.Contains("CALL crm.ReturnVisit.handle [\"{\\\"visit_no\\\":\\\"V4\\\",\\\"flag_id\\\":0,\\\"visit_info\\\":\\\"\\\\u5df2\\\\u56de\\\\u8bbf3\\\",\\\"is_end\\\":true,\\\"next_date\\\":\\\"2026-12-20\\\",\\\"visit_id\\\":4}\"]\nALERT 保存成功\nCLOSE ReturnVisitWindow 1", output);
    }

    [Fact]
    public void VisitsNeedDaysACustomerAWaitingStateAndANextDate()
    {
        // Visit 6 has status 20, and visit, modify and cancel all refuse it with the same alert.
        // Opening the window directly with visitId 4 and saving after is_end with no next date is
        // refused too.
        var output = HostRunner.Run(HostRunner.Json(Visits),
            "open ReturnVisitQueryWindow", "click #btn_new", "click #btn_save", "set [field=expect_after_time] 3", "click #btn_save", "close",
            "check #visit_list>tr[rec_id=6]", "click #btn_visit", "click #btn_modify", "click #mnu_cancel", "close",
            "open ReturnVisitWindow {\"visitId\": 4}", "click #is_end", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请输入天数", output);
        Assert.Contains("ALERT 请选择客户", output);
        // A count of 3 ties one alert to each of visit, modify and cancel.
        Assert.Equal(3, HostRunner.Count(output, "ALERT 回访单状态不正确"));
        Assert.Contains("ALERT 请输入下次回访日期", output);
        Assert.DoesNotContain("crm.ReturnVisit.insert", output);
        Assert.DoesNotContain("crm.ReturnVisit.handle", output);
    }

    [Fact]
    public void VisitsAreEditedCancelledAndAssigned()
    {
        var output = HostRunner.Run(HostRunner.Json(Visits),
            "open ReturnVisitQueryWindow", "check #visit_list>tr[rec_id=4]", "click #btn_modify", "set [field=remark] x", "click #btn_save",
            "check #visit_list>tr[rec_id=4]", "answer yes", "click #mnu_cancel", "click #mnu_assign>li", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL crm.ReturnVisit.update [\"{\\\"visit_no\\\":\\\"V4\\\",", output);
        Assert.Contains("\\\"remark\\\":\\\"x\\\",\\\"customer_id\\\":5}\",4]\nALERT 修改成功", output);
        Assert.Contains("CALL crm.ReturnVisit.cancel [4]", output);
        // Assigning to the first menu entry sends 0 as the second argument, then reads the
        // assigned visit again.
        Assert.Contains("CALL crm.ReturnVisit.assign [\"[4]\",0]\nCALL crm.ReturnVisit.refreshSelect [\"[4]\"]", output);
    }

    [Fact]
    public void VisitHistoryIsQueriedForTheCustomer()
    {
        // No replies are needed here. The customer id from the open step leads the call, and the
        // filter goes as an object, not a JSON string.
        var output = HostRunner.Run("{}", "open ReturnVisitHisWindow {\"customerId\": 5}", "set [qp=visit_from] 2026-01-01", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL crm_return_visit_his_query [5,{\"visit_from\":\"2026-01-01\"}]", output);
    }

    [Fact]
    public void CallCenterPortChangeRestartsTheListenerAndCallsAreAnnotated()
    {
        // The local config supplies port 8000 and startup 1 to the settings window.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.callcenter.CallQuery.query': [{'rec_id': 3, 'tel_no': '0571', 'customer_name': 'amy', 'customer_id': 5, 'trade_id': 0, 'note_count': 1}],"
            + "'crm.callcenter.CallQuery.detail': {'rec_id': 3, 'prop1': 'a', 'prop2': '', 'remark': ''},"
            + "'crm.Customer.get': {'rec_id': 5, 'nickname': 'amy', 'name': '艾米', 'mobile': '138', 'prop1': ''}},"
            + "'local': {'config': [{'key': 'cfg_crm_callcenter_port', 'value': '8000'}, {'key': 'cfg_crm_callcenter_startup', 'value': '1'}]}}"),
            "open CallCenterSettingWindow", "dump #port", "set #port 8010", "set #telkey abc", "click #btn_save",
            "open CallQueryWindow", "check #crm_call_list>tr[rec_id=3]", "click #crm_call_list>tr[rec_id=3]", "set [field=remark] 回电", "click #btn_save_prop",
            "click [panel=customer_info]", "set #customer_info>input[field=name] 艾", "click #btn_save_cusinfo", "click [panel=note_list]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("input[type=text]#port[filter=0~9] = 8000", output);
        // Saving a new port restarts the listener through the host with 8010 and closes the
        // settings window.
        Assert.Contains("HOST MainWindow.RestartCallCenter [8010]\nCLOSE CallCenterSettingWindow", output);
        // updateProp merges the typed remark with prop1 and prop2 as loaded by detail, and passes
        // call 3 last.
        Assert.Contains("CALL crm.callcenter.CallQuery.updateProp [\"{\\\"prop1\\\":\\\"a\\\",\\\"prop2\\\":\\\"\\\",\\\"remark\\\":\\\"\\\\u56de\\\\u7535\\\"}\",3]\nALERT 保存成功", output);
        // The customer save sends id 5 first, then the edited name with mobile and prop1 as
        // loaded.
        Assert.Contains("CALL crm.Customer.update [5,\"{\\\"name\\\":\\\"\\\\u827e\\\",\\\"mobile\\\":\\\"138\\\",\\\"prop1\\\":\\\"\\\"}\"]", output);
        // The note panel queries notes with 26 and the call id 3.
        Assert.Contains("CALL setting.CommonNote.queryByOrder [26,3]", output);
    }

    [Fact]
    public void SavingACallsPropertiesOrCustomerWithNoCallChosenAsksForACall()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.callcenter.CallQuery.query': [{'rec_id': 3, 'tel_no': '0571', 'customer_id': 5}]}}"),
            "open CallQueryWindow", "click #btn_save_prop", "click [panel=customer_info]", "click #btn_save_cusinfo", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Both saves stop with the same alert when no call row is chosen.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择来电记录"));
        Assert.DoesNotContain("updateProp", output);
    }

    [Fact]
    public void IncomingCallShowsTheCallersOrderAndIsRecorded()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.callcenter.CallHandle.salesTradeInfoGetByTel': {'trade_id': 81, 'trade_no': 'T81', 'buyer_nick': 'amy', 'shop_id': 1, 'customer_id': 5, 'trade_count': 3},"
            + "'crm.Customer.get': {'rec_id': 5, 'name': '艾米', 'mobile': '13800000000', 'prop1': ''},"
            + "'crm.callcenter.CallQuery.query': [{'rec_id': 3, 'call_no': 'C3', 'tel_no': '13800000000', 'trade_id': 81, 'prop1': ''}],"
            + "'setting.CommonNote.queryByOrder': [{'rec_id': 1, 'message': '已回电'}], 'sales.TradeQuery.get': {'trade_type': 7}}}"),
            "open CallHandleWindow {\"telno\": \"+8613800000000\"}", "dump #trade_info", "click [panel=his_call]", "check #his_call>tr[rec_id=3]",
            "click #his_call>tr[rec_id=3]", "click #btn_new_sellback", "click #btn_new_customer", "set #pt_handleinfo 已处理", "click #btn_save",
            "set #edt_tel 123", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The +86 prefix is stripped from +8613800000000, so the lookup uses 13800000000.
        Assert.Contains("CALL crm.callcenter.CallHandle.salesTradeInfoGetByTel [\"13800000000\"]", output);
        Assert.Contains("span[field=trade_no] \"T81\"", output);
        // The history panel searches calls by the same stripped number.
        Assert.Contains("CALL crm.callcenter.CallQuery.query [\"{\\\"mobile\\\":\\\"13800000000\\\"}\"]", output);
        Assert.Contains("CALL setting.CommonNote.queryByOrder [26,3]", output);
        // The sellback button is refused for this order, and the new-customer button is refused
        // because customer 5 is already known.
        Assert.Contains("ALERT 现款销售单据请使用现款退货功能", output);
        Assert.Contains("ALERT 客户已存在", output);
        // The record carries the handle text, customer 5, and trade 81 with number T81 from the
        // lookup.
        Assert.Contains("CALL crm.callcenter.CallHandle.insertCallList [{\"reason_id\":0,\"handle_info\":\"已处理\",\"customer_id\":5,\"trade_id\":81,\"trade_no\":\"T81\",", output);
        Assert.Contains("ALERT 新建成功", output);
        // Number 123 is rejected, so the second save makes no call and insertCallList appears
        // once.
        Assert.Contains("ALERT 无效的电话号码", output);
        Assert.Equal(1, HostRunner.Count(output, "insertCallList"));
    }

    [Fact]
    public void AHistoryCallDoubleClickedShowsItsOrder()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.callcenter.CallQuery.query': [{'rec_id': 3, 'call_no': 'C3', 'tel_no': '13800000000', 'trade_id': 81, 'prop1': ''}],"
            + "'sales.TradeQuery.get': {'trade_id': 81, 'trade_no': 'T81', 'buyer_nick': 'amy'}}}"),
            "open CallHandleWindow {\"telno\": \"+8613800000000\"}", "click [panel=his_call]", "check #his_call>tr[rec_id=3]",
            "dblclick #his_call>tr[rec_id=3]", "dump #trade_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Double-clicking history call 3 fetches its trade_id 81 and shows that order's number.
        Assert.Contains("CALL sales.TradeQuery.get [81]", output);
        Assert.Contains("span[field=trade_no] \"T81\"", output);
    }

    /// <summary>
    /// Rows 1 and 3 failed, but row 3 has is_disabled 1, and row 2 succeeded.
    /// </summary>
    const string Notices = "{'calls': {'crm.cardnotice.MsgCardNoticeRecord.query': [{'rec_id': 1, 'trade_no': 'T1', 'shop_id': 'S1', 'send_status': '失败', 'is_disabled': 0},"
        + " {'rec_id': 2, 'trade_no': 'T2', 'shop_id': 'S2', 'send_status': '成功', 'is_disabled': 0}, {'rec_id': 3, 'trade_no': 'T3', 'shop_id': 'S3', 'send_status': '失败', 'is_disabled': 1}],"
        + "'crm.cardnotice.MsgCardNoticeRecord.getErrorList': [{'rec_id': 1, 'trade_no': 'T1', 'error_msg': '超时'}],"
        + "'crm.cardnotice.MsgCardNoticeRecord.reSendRecord': [{'json_value': '[1]'}], 'setting.strategy.MsgCardNotice.getNoticeShopAll': [{'id': 9, 'name': '店9'}]}}";

    [Fact]
    public void FailedNoticesAreResentFromTheirErrorList()
    {
        var output = HostRunner.Run(HostRunner.Json(Notices),
            "open MsgCardNoticeRecordWindow", "set [qp=notice_scene] 2", "click #btn_search", "check #message_card_record_list>tr[rec_id=1]",
            "click #btn_resend", "click #btn_resend", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Setting scene 2 reloads the shop list for that scene, and the query sends the scene as
        // its only filter.
        Assert.Contains("CALL setting.strategy.MsgCardNotice.getNoticeShopAll [2]", output);
        Assert.Contains("CALL crm.cardnotice.MsgCardNoticeRecord.query [\"{\\\"notice_scene\\\":\\\"2\\\"}\"]", output);
        // The first resend opens the error list for the checked id and the scene. The second, from
        // that window, calls reSendRecord.
        Assert.Contains("CALL crm.cardnotice.MsgCardNoticeRecord.getErrorList [\"[1]\",2]", output);
        // The [1] reply is reported in the failure alert, and the error window then closes with
        // result 1.
        Assert.Contains("CALL crm.cardnotice.MsgCardNoticeRecord.reSendRecord [\"[1]\",2]\nALERT 订单1,发送失败\nCLOSE CardErrorRecordWindow 1", output);
    }

    [Fact]
    public void OnlyFailedNoticesOfOpenShopsAreResent()
    {
        var output = HostRunner.Run(HostRunner.Json(Notices),
            "open MsgCardNoticeRecordWindow", "click #btn_search", "click #btn_resend", "check #message_card_record_list>tr[rec_id=3]", "click #btn_resend",
            "check #message_card_record_list>tr[rec_id=2]", "click #btn_resend", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Each refusal names its cause: nothing checked, then the disabled shop S3, then a record
        // that did not fail.
        Assert.Contains("ALERT 请选中要发送的列", output);
        Assert.Contains("ALERT S3,权限关闭，无法重新发送", output);
        Assert.Contains("ALERT 只有发送状态为失败的订单才可以进行重新发送", output);
        // No refused case may open the error list window.
        Assert.DoesNotContain("OPEN CardErrorRecordWindow", output);
    }

    [Fact]
    public void EvaluationsAreRepliedBlacklistedAndFlagged()
    {
        // batchReply returns one error entry for T12, which is why the error list opens after the
        // reply.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.evaluate.Evaluate.query': [{'rec_id': 11, 'tid': 'T11', 'buyer_nick': 'amy', 'result': '差评', 'content': '慢', 'flag_id': 0},"
            + " {'rec_id': 12, 'tid': 'T12', 'buyer_nick': 'bob', 'result': '中评', 'content': '一般', 'flag_id': 3}],"
            + "'crm.evaluate.Evaluate.batchReply': [{'no': 'T12', 'error': '已回复'}]}}"),
            "open MedNegEvaluateMgrWindow", "click #btn_add_reply", "click #btn_add_blacklist", "check #evaluate_list>tr[rec_id=11]",
            "check #evaluate_list>tr[rec_id=12]", "click #btn_add_reply", "set [field=content] 抱歉", "click #btn_ok", "close", "close",
            "answer yes", "click #btn_add_blacklist", "set #evaluate_flag 0", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择需回复订单", output);
        Assert.Contains("ALERT 请选择需要添加黑名单的订单", output);
        // The reply sends both checked ids, 1 and the typed content.
        Assert.Contains("CALL crm.evaluate.Evaluate.batchReply [\"[11,12]\",1,\"抱歉\"]\nOPEN ErrorListWindow", output);
        // The blacklist runs only after its confirm and reports success.
        Assert.Contains("CALL crm.evaluate.Evaluate.insertBlackList [\"[11,12]\"]\nALERT 黑名单添加成功", output);
        // Setting the flag to 0 asks first, then changes both checked records.
        Assert.Contains("CONFIRM 确定修改评价标记吗？ -> yes\nCALL crm.evaluate.Evaluate.changeFlag [\"[11,12]\",0]", output);
    }
}
