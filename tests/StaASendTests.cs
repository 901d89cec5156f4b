/*
 * Exercises the logistics tracking screens through HostRunner scripts against canned call results.
 * The scripts check and click rows, answer confirms and type filters, and the assertions read the
 * calls, alerts and opened windows from the recorded output. Several tests share
 * SalesLogisticsTraceWindow but each run is a fresh session. Expected JSON parameters are written
 * with the Q helper from StaATests.
 */
using Xunit;

// Statistic sending (sta-a, statistic/sta_send): logistics tracking with its flags, trace queries and pushes, the
// tracking methods appointed per shop or carrier, tracking authorization, return and to-received keywords, the
// package collect with its packager details and the batch export of tracking records.
public class StaASendTests
{
    /// <summary>
    /// Same single-quote helper as in the other statistic tests.
    /// </summary>
    static string Q(string s) { return StaATests.Q(s); }

    [Fact]
    public void LogisticsTrackingQueriesByOrderTypeFetchesTracesAndChangesFlags()
    {
        // Row 71 carries flag 1 and has a push failure status, while row 72 has a signed status.
        // The canned trace result gives an error entry for 71. After the error list window is
        // closed, push-again is tried with each of the two rows in turn. The flag is then cleared,
        // and the order type and number are changed before a final search.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Logistics.allList': [{'id': 5, 'name': '中通'}, {'id': 6, 'name': '顺丰'}], 'setting.CommonFlag.queryByClass': [{'id': 1, 'name': '标记1'}],"
            + " 'statistic.GoodsSendStatistic.querySalesLogisticsTrace': [{'rec_id': 71, 'logistics_no': 'ZT1', 'status_name': '推送失败', 'flag_id': 1}, {'rec_id': 72, 'logistics_no': 'ZT2', 'status_name': '已签收'}],"
            + " 'statistic.GoodsSendStatistic.manualLogisticsTraceInfo': [{'id': 71, 'no': 'ZT1', 'error': '单号不存在'}]}}"),
            "open SalesLogisticsTraceWindow", "wait 20", "check #sales_logistics_trace_list>tr[rec_id=71]", "click #sales_logistics_trace_list>tr[rec_id=71]",
            "dump #logistics_trace_flag", "click #mnu_logistics_trace_send", "close", "click #push_agin_for_status_failed",
            "check #sales_logistics_trace_list>tr[rec_id=72]", "click #push_agin_for_status_failed", "set #logistics_trace_flag 0",
            "set #order_type 12", "dump [qp=logistics_id]", "set [qp=logistics_no] ZT9", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With no filter touched, the opening query sends only logistics_status -1.
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.querySalesLogisticsTrace [\"{'logistics_status':'-1'}\"]"), output);
        Assert.Contains("CALL statistic.GoodsSendStatistic.getLogisticsDetail [71]", output);
        // The flag class goes to the call as the string 46.
        Assert.Contains("CALL setting.CommonFlag.queryByClass [\"46\"]", output);
        // Flag 1 is shown checked because the clicked row 71 carries flag_id 1.
        Assert.Contains("option[value=1][data-id=1][data-name=标记1] {checked} \"标记1\"", output);
        // An error entry for id 71 gives the partial-success alert and opens the error list.
        Assert.Contains("CALL statistic.GoodsSendStatistic.manualLogisticsTraceInfo [\"[71]\"]\nALERT 部分查询成功\nOPEN ErrorListWindow", output);
        Assert.Contains("ALERT 请选择信息", output);
        // With row 72 checked, push-again is refused with the alert naming the statuses it
        // accepts.
        Assert.Contains("ALERT 请选择待查询、未订阅、推送失败的单据", output);
        // Setting the flag box to 0 asks first; once answered yes, it changes the flag of row 72
        // to 0 and then runs a batch query for the same row.
        Assert.Contains("CONFIRM 确定修改标记吗？ -> yes\nCALL statistic.GoodsSendStatistic.changeFlag [\"[72]\",0]\nCALL statistic.GoodsSendStatistic.logisticsTraceBatchQuery [\"[72]\"]", output);
        // Order type 12 fills the carrier filter from the full carrier list, headed by option 0.
        Assert.Contains("option[value=0] \"无\"\n    option[value=5] \"中通\"\n    option[value=6] \"顺丰\"", output);
        // With order type 12 the search goes to the return trace query, carrying the typed number
        // next to the status.
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.queryReturnLogisticsTrace [\"{'logistics_status':'-1','logistics_no':'ZT9'}\"]"), output);
    }

    [Fact]
    public void InterceptionSendsTheReturnWayChosenAndOpensTheCarrierKeySetting()
    {
        // The queued no answers the first interception confirm. The second attempt is confirmed by
        // default and opens the way dialog, where .dd_search chooses way 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.GoodsSendStatistic.querySalesLogisticsTrace': [{'rec_id': 71, 'logistics_no': 'ZT1'}],"
            + " 'statistic.GoodsSendStatistic.manualInterceptLogisticsByTraceIds': [{'id': 71, 'order_no': 'ZT1', 'error': '已通知'}]}}"),
            "open SalesLogisticsTraceWindow", "wait 20", "check #sales_logistics_trace_list>tr[rec_id=71]", "answer no", "click #mnu_logistics_intercept",
            "click #mnu_logistics_intercept", "set .dd_search 1", "click #btn_ok", "click #Intercept_set_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The refused confirm makes no call; the next recorded line is already the following
        // click.
        Assert.Contains("是否确定拦截？ -> no\n> click", output);
        // The call carries the checked id and the chosen way 1, and the per-row results open the
        // error list.
        Assert.Contains("CALL statistic.GoodsSendStatistic.manualInterceptLogisticsByTraceIds [\"[71]\",1]\nOPEN ErrorListWindow", output);
        // The key setting link opens the carrier key window modally.
        Assert.Contains("OPEN InsaleRefundInterceptAppKeyWindow modal", output);
    }

    [Fact]
    public void TrackingMethodsAreAppointedBySalesShopOrCarrierAndEditedOnReturns()
    {
        // On the sales tab, bind type 2 with carrier 5 and trace type 3 is saved as a new record.
        // The refund tab then loads record 3 by id on double-click and saves it with trace type 1
        // before deleting it. The canned by-id record holds shop 0 and carrier 6.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Logistics.salesList': [{'id': 5, 'name': '中通'}], 'setting.Logistics.allList': [{'id': 5, 'name': '中通'}, {'id': 6, 'name': '顺丰'}],"
            + " 'statistic.GoodsSendStatistic.queryLogisticsAppoint': [{'rec_id': 3, 'shop_or_logistics_name': 'S3', 'trace_type': 1}],"
            + " 'statistic.GoodsSendStatistic.queryLogisticsAppointById': {'json_value': '{`shop_id`:0,`logistics_id`:6,`trace_type`:2}'}}}"),
            "open AppointLogisticsTraceWindow", "click #btn_sales_add", "set #bind_type 2", "set #logistics_id 5", "set #trace_type 3", "click #btn_add",
            "click .strip>[panel=refund]", "dump #refund_order_table>tr.header", "check #refund_order_table>tr[rec_id=3]", "dblclick #refund_order_table>tr[rec_id=3]",
            "dump #logistics_id", "set #trace_type 1", "click #btn_add", "check #refund_order_table>tr[rec_id=3]", "click #mnu_logistics_trace_del", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The sales tab lists with order type 1, and the refund tab saves with 12.
        Assert.Contains("CALL statistic.GoodsSendStatistic.queryLogisticsAppoint [1]", output);
        // Binding by carrier sends shop_id 0 with carrier 5, trace type 3 and the sales order type
        // 1, all as numbers.
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.logisticsAppointSave [\"{'shop_id':0,'logistics_id':5,'trace_type':3,'order_type':1}\"]\nALERT 保存成功"), output);
        // On the refund tab the shop-or-carrier column header is hidden.
        Assert.Contains("th[field=shop_or_logistics_name][hf=shop_or_logistics_name] (display:none)", output);
        Assert.Contains("CALL statistic.GoodsSendStatistic.queryLogisticsAppointById [3]", output);
        // When a record is edited, the carrier comes from the loaded record and its select is
        // disabled.
        Assert.Contains("widget[type=select]#logistics_id[field=logistics_id] = 6 {disabled}", output);
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.logisticsAppointSave [\"{'shop_id':0,'logistics_id':6,'trace_type':1,'order_type':12}\"]"), output);
        // The delete goes out with the checked record's id as a number.
        Assert.Contains("CALL statistic.GoodsSendStatistic.logisticsAppointDelete [3]", output);
    }

    [Fact]
    public void TrackingAuthorizationNeedsAKeyExceptForTheSecretOnlyType()
    {
        // Type 2 and type 3 each open the authorization window with an empty canned authorization.
        // Type 2 shows its customer field as readonly, and saving it with nothing filled is
        // refused. Type 3 shows its key field as readonly instead, and saves once a customer is
        // typed.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.GoodsSendStatistic.queryTraceType': [{'rec_id': 2, 'name': '51tracking'}, {'rec_id': 3, 'name': '快递100'}],"
            + " 'statistic.GoodsSendStatistic.getLogisticsTraceAuth': {'json_value': '``'}}}"),
            "open LogisticsTraceChoiseWindow", "click #logistics_trace_appoint_list>tr[rec_id=2] #btn_auth", "dump #customer", "click #btn_save", "close",
            "click #logistics_trace_appoint_list>tr[rec_id=3] #btn_auth", "dump #apiKey", "set #customer S2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL statistic.GoodsSendStatistic.getLogisticsTraceAuth [2]", output);
        // For type 2 the customer field is empty and readonly, with a placeholder naming that
        // type.
        Assert.Contains("input#customer[novalue=51tracking无需填写] =  {readonly}", output);
        Assert.Contains("ALERT 请填写授权信息", output);
        Assert.Contains("input#apiKey[novalue=无需填写] =  {readonly}", output);
        // The save sends all three fields, with the untouched ones as empty strings, plus type id
        // 3. It then closes the authorization window with result 1 and the choice window after it.
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.saveLogisticsTraceAuth [\"{'api_key':'','customer':'S2','back_url':''}\",3]\nALERT 保存成功\nCLOSE LogisticsTraceAuthorizeWindow 1\nCLOSE LogisticsTraceChoiseWindow"), output);
    }

    [Fact]
    public void ReturnAndToReceivedKeywordsAreSaved()
    {
        // The stored return keywords are loaded into the dialog, extended with one more keyword
        // and saved. The to-received dialog is then saved with a keyword typed with a trailing
        // space.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`logistics_trace_keywords`]': {'value': '退回,拒收'}}}"),
            "open SalesLogisticsTraceWindow", "click #btn_trace_keyword", "dump #keyword", "set #keyword 退回,拒收,破损", "click #btn_save",
            "click #btn_to_received_keyword", "set #keyword 代收 ", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("plaintext#keyword \"退回,拒收\"", output);
        // The space typed after the to-received keyword is gone from the call.
        Assert.Contains("CALL statistic.GoodsSendStatistic.insertOrUpdateLogisticsTraceKeyWork [\"退回,拒收,破损\"]\nALERT 保存成功", output);
        Assert.Contains("CALL statistic.GoodsSendStatistic.insertOrUpdateToReceivedKeyWork [\"代收\"]\nALERT 保存成功", output);
    }

    [Fact]
    public void PackageCollectGroupsByTheChoiceAndOpensThePackagersOfTheCheckedRow()
    {
        // Query type 1 hides the consign time, and the search goes to the warehouse collect with
        // the group choice. Double-clicking the only row then opens its packager details.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.GoodsSendStatistic.packageSendCollectForWarehouse': [{'rec_id': 1, 'warehouse_id': 2, 'spec_no': 'SP1'}]}}"),
            "open PackageSendCollectWindow", "set #query_type 1", "dump #consign_time", "set [qp=group_by] 1", "set #send_from 2024-03-01", "click #btn_search",
            "dblclick #collect_list>tr[rec_id=1]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Choosing query type 1 hides the consign time span.
        Assert.Contains("span#consign_time (display:none)", output);
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.packageSendCollectForWarehouse [\"{'query_type':'1','send_from':'2024-03-01','group_by':'1'}\"]"), output);
        // The detail call repeats the search filters and adds the row's spec_no and its
        // warehouse_id under warehouse_idcheck, as a number.
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.packagerDetailCollect [\"{'query_type':'1','send_from':'2024-03-01','group_by':'1','spec_no':'SP1','warehouse_idcheck':2}\"]"), output);
    }

    [Fact]
    public void BatchExportSearchesTheFiltersAndImportedLogisticsNumbers()
    {
        // No calls are canned, so only the parameters sent are checked. The filter search runs
        // first, then the import search with one logistics number.
        var output = HostRunner.Run("{}", "open BatchExportSalesLogisticsTraceRecordsWindow", "set [qp=consign_from] 2024-03-01 00:00:00", "click #btn_search",
            "click #btn_search_by_logistics", "set #src_tids ZT1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.GoodsSendStatistic.querySalesLogisticsTraceAndDetail [\"{'consign_from':'2024-03-01 00:00:00'}\"]"), output);
        // The imported numbers travel as a JSON array string nested inside the params string, so
        // their quotes are escaped twice. Q covers only one level, which is why this text is
        // written out in full.
        Assert.Contains("CALL statistic.GoodsSendStatistic.querySalesLogisticsTraceAndDetail [\"{\\\"consign_from\\\":\\\"2024-03-01 00:00:00\\\",\\\"logistics_list\\\":\\\"[\\\\\\\"ZT1\\\\\\\"]\\\"}\"]", output);
    }
}
