/*
 * Drives the overdue order warning screens through HostRunner scripts and checks the text they
 * record. Each test gives canned call results as JSON and a list of steps that open windows, set
 * fields and click or check rows. It then looks for the CALL, ALERT, CONFIRM, OPEN and CLOSE lines
 * the screens wrote. Every Run starts its own session, so the tests share nothing but the Q helper
 * taken from StaATests.
 */
using Xunit;

// Statistic sales (sta-a, statistic/sta_sell): overdue order warnings with their consign, logistics and invoice
// timeout settings and the time type dialog.
public class StaASellTests
{
    /// <summary>
    /// Lets expected call parameters be written with single quotes where the output holds escaped
    /// double quotes.
    /// </summary>
    static string Q(string s) { return StaATests.Q(s); }

    [Fact]
    public void ConsignTimeoutSettingsAddDeleteAndSaveForTheTradeTypeChosen()
    {
        // The first #btn_del click comes before any row is checked, which is what gives the
        // select-at-least-one alert. Only after rec_id 5 is checked does the delete go out with
        // [5]. The first #btn_save belongs to the time type dialog opened by #btn_time, and the
        // second saves the consign rows.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Shop.mine': [{'id': 3, 'name': 'S3'}, {'id': 4, 'name': 'S4'}], 'statistic.OverdueOrderWarning.queryConsignSetting': [{'rec_id': 5, 'shop_id': 3, 'shop_name': 'S3', 'warning_time': 24, 'abnormal_time': 48}]}}"),
            "open ConsignOutTimeWindow", "set [qp=trade_type] 1", "set [qp=shop_id] 4", "set [qp=warning_time] 12", "set [qp=abnormal_time] 36", "click #btn_add",
            "click #btn_del", "check #shop_list>tr[rec_id=5]", "click #btn_del", "click #is_remind_logistics_abnormal",
            "click #btn_time", "set [field=presell_trade] 2", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The trailing 1 is the trade type set before the add, so the list is asserted as queried
        // for that trade type.
        Assert.Contains("CALL statistic.OverdueOrderWarning.queryConsignSetting [1]", output);
        Assert.Contains(Q("CALL statistic.OverdueOrderWarning.addConsignSetting [\"{'trade_type':'1','shop_id':'4','warning_time':'12','abnormal_time':'36'}\"]\nALERT 添加成功"), output);
        Assert.Contains("ALERT 请选择至少一条数据", output);
        Assert.Contains("CALL statistic.OverdueOrderWarning.deletedConsignSetting [\"[5]\"]\nALERT 删除成功", output);
        // The single click on the checkbox writes the logistics abnormal reminder as 0 under the
        // system class.
        Assert.Contains("CALL setting.SysSetting.set [\"is_remind_logistics_abnormal\",0,\"system\"]", output);
        Assert.Contains("CALL setting.SysSetting.setNoSaveLog [\"overdue_warning_presell_time_type\",2,\"system\"]\nALERT 设置成功！\nCLOSE OrderWarningTimeTypeWindow 1", output);
        // The canned row goes back with its times and shop as strings and rec_id as a number,
        // followed by the trade type 1.
        Assert.Contains(Q("CALL statistic.OverdueOrderWarning.saveConsignSetting [\"[{'warning_time':'24','abnormal_time':'48','shop_id':'3','rec_id':5}]\",1]\nALERT 保存成功！"), output);
    }

    [Fact]
    public void InvoiceAbnormalSettingsUseTheirOwnLink()
    {
        // The invoice window queries through queryLogisticsSetting with 5 as its argument, and the
        // assertions below expect the same trailing 5 on add and save as well.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Shop.mine': [{'id': 3, 'name': 'S3'}, {'id': 4, 'name': 'S4'}], 'statistic.OverdueOrderWarning.queryLogisticsSetting': [{'rec_id': 5, 'shop_id': 3, 'warning_time': 24, 'over_time': 48}]}}"),
            "open InvoiceAbnormalWindow", "set [qp=shop_id] 4", "set [qp=warning_time] 12", "set [qp=over_time] 36", "click #btn_add",
            "check #shop_list>tr[rec_id=5]", "click #btn_del", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL statistic.OverdueOrderWarning.queryLogisticsSetting [5]", output);
        Assert.Contains(Q("CALL statistic.OverdueOrderWarning.addLogisticsSetting [\"{'shop_id':'4','warning_time':'12','over_time':'36'}\",5]"), output);
        Assert.Contains("CALL statistic.OverdueOrderWarning.deleteLogisticsSetting [\"[5]\"]", output);
        Assert.Contains(Q("CALL statistic.OverdueOrderWarning.saveLogisticsSetting [\"[{'warning_time':'24','over_time':'48','shop_id':'3','rec_id':5}]\",5]"), output);
    }

    [Fact]
    public void LogisticsTimeoutSettingsFollowTheModeAndApplyOneRowToItsPlatform()
    {
        // Rows 5 and 6 are on platform 1 and row 7 is on platform 2. Apply-all is clicked three
        // times: with nothing checked, with only row 5 checked, and with rows 5 and 6 both
        // checked. The first and last clicks end in the two alerts about the base row, and only
        // the middle one copies row 5's 24/48 onto the other platform 1 row.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.OverdueOrderWarning.queryLogisticsSetting': [{'rec_id': 5, 'shop_id': 3, 'platform_id': 1, 'warning_time': 24, 'over_time': 48},"
            + " {'rec_id': 6, 'shop_id': 4, 'platform_id': 1, 'warning_time': 2, 'over_time': 4}, {'rec_id': 7, 'shop_id': 8, 'platform_id': 2, 'warning_time': 2, 'over_time': 4}]}}"),
            "open LogisticsOutTimeWindow", "click #btn_apply_all", "click #opt_query_mode>option[mode=1]", "check #shop_list>tr[rec_id=5]",
            "click #btn_apply_all", "dump #shop_list", "check #shop_list>tr[rec_id=6]", "click #btn_apply_all", "set #rule_time>widget 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The opening query runs with mode 0, and picking mode 1 queries again with 1 as its first
        // argument.
        Assert.Contains("CALL statistic.OverdueOrderWarning.queryLogisticsSetting [0,0]", output);
        Assert.Contains("CALL statistic.OverdueOrderWarning.queryLogisticsSetting [1,0]", output);
        Assert.Contains("ALERT 请选中【应用同平台所在行】的基准行！", output);
        Assert.Contains("ALERT 【应用同平台所在行】的基准行只能选中一行！", output);
        // Row 6 keeps its loaded values in its data attributes but gets the green background,
        // while row 7 on the other platform stays white.
        Assert.Contains("[data-platform_id=1][data-warning_time=2][data-over_time=4] (background-color:#C8FFC8)", output);
        Assert.Contains("[data-platform_id=2][data-warning_time=2][data-over_time=4] (background-color:white)", output);
        // Exactly two cells show 24: row 5's own value and the one copied onto row 6.
        Assert.Equal(2, HostRunner.Count(output, "td[field=warning_time] \"24\""));
        // The save call ends with mode 1 and 0, and the rule time type 2 set on the widget is
        // written right after it, before the success alert.
        Assert.Contains("]\",1,0]\nCALL setting.SysSetting.set [\"logistics_abnormal_rule_time_type\",2,\"system\"]\nALERT 保存成功！", output);
    }

    [Fact]
    public void OverdueWarningCountersQueryTheirRuleAndRowsAreRemovedOrRefused()
    {
        // The dashboard result carries its counters as a JSON string, and its fhyc_num of 5 is
        // what the readonly input shows.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`order_abnormal_dashboards_switch`]': {'value': '1'},"
            + " 'statistic.OverdueOrderWarning.queryAbnormalDashboard': {'json_value': '{`fhyj_num`:2,`fhyc_num`:5,`lsyj_num`:1}'},"
            + " 'statistic.OverdueOrderWarning.queryConsignAbnormal': [{'rec_id': 11, 'trade_id': 101, 'trade_no': 'T101', 'trade_status': '待客审'}]}}"),
            "open OverdueOrderWarning", "dump #fhyc_num", "click #fahuoyichang", "check #abnormal_list>tr[rec_id=11]", "click #mnu_to_fincheck", "click #remove",
            "click #btn_logistics_abnormal", "set #logistics_type 7", "click #btn_search", "click #abnormal_refresh_btn", "click #help", "close",
            "open CustomerInfoWindow 42", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("input#fhyc_num[readonly] = 5", output);
        // Clicking the consign abnormal counter queries with consign_type 2, change_hour 0 and
        // rule_type 2, all as strings.
        Assert.Contains(Q("CALL statistic.OverdueOrderWarning.queryConsignAbnormal [\"{'consign_type':'2','change_hour':'0','rule_type':'2'}\"]"), output);
        // Moving the checked row, whose canned status is shown above, to financial check ends in
        // this alert rather than a call.
        Assert.Contains("ALERT 请先选中待财审的订单", output);
        // No answer is queued before the removal, so the confirm is answered yes and the checked
        // id 11 is removed.
        Assert.Contains("CONFIRM 是否确认移除？移除后数据将不可见 -> yes\nCALL statistic.OverdueOrderWarning.removeConsignInfo [\"[11]\"]", output);
        // Unlike the consign query, rule_type and transition_type go out here as numbers next to
        // the chosen logistics_type 7.
        Assert.Contains(Q("CALL statistic.OverdueOrderWarning.queryLogisticsAbnormal [\"{'consign_type':'2','logistics_type':'7','change_hour':'0','rule_type':2,'transition_type':2}\"]"), output);
        Assert.Contains("CALL statistic.OverdueOrderWarning.refreshLogisticsAbnormal []", output);
        Assert.Contains("OPEN OrderWarningHelpAlertWindow modal", output);
        // The argument given when the customer window is opened is the id passed to the customer
        // lookup.
        Assert.Contains("CALL crm.CustomerEntry.get [42]", output);
    }
}
