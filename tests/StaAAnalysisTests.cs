/*
 * Each test hands HostRunner.Run a JSON map of canned service results, keyed by method name, and a
 * script of UI commands. It then asserts on the text transcript that comes back. In that
 * transcript, service calls appear as CALL lines with their arguments, and alerts and opened
 * windows as ALERT and OPEN lines. Dumped elements appear with their selectors and state.
 */
using Xunit;

// Statistic trade analysis, cloud warehouse and live anchors (sta-a: statistic/sta_trade_analysis, sta_wms,
// stat_anchor): trade logs, flow chart execution logs with their analysis, cloud warehouse orders with retries,
// the anchor performance and profit reports and the live order details.
public class StaAAnalysisTests
{
    /// <summary>
    /// Forwards to StaATests.Q. Expected lines that embed a JSON argument with quoted keys go
    /// through it; lines holding only numbers or already escaped quotes are asserted as written.
    /// </summary>
    static string Q(string s) { return StaATests.Q(s); }

    [Fact]
    public void TradeLogShowsTheFilterOfItsOperationAndMarksTheLogChosen()
    {
        // Row rec_id 5 carries trade_id 50, and clicking it sends 50, not 5, to getLogByTradeId.
        // The detail rows returned are matched back to the chosen row by rec_id.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.StaTradeAnalysis.staTradeLog': [{'rec_id': 5, 'trade_id': 50, 'trade_no': 'T50'}],"
            + " 'statistic.StaTradeAnalysis.getLogByTradeId': [{'rec_id': 4, 'message': 'a'}, {'rec_id': 5, 'message': 'b'}]}}"),
            "open TradelogWindow", "set #operation_type 1", "dump #finance_check_type", "set #operation_type 2", "dump #message", "set [qp=trade_no] T50",
            "click #btn_search", "check #trade_log_list>tr[rec_id=5]", "click #trade_log_list>tr[rec_id=5]", "dump #trade_log_detail>tr[rec_id=5]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#finance_check_type (display:block)", output);
        Assert.Contains("span#message (display:block)", output);
        Assert.Contains(Q("CALL statistic.StaTradeAnalysis.staTradeLog [\"{'operation_type':'2','trade_no':'T50'}\"]"), output);
        Assert.Contains("CALL statistic.StaTradeAnalysis.getLogByTradeId [50]", output);
        // Of the two detail rows, only rec_id 5, the id of the chosen trade log, gets every
        // current marker, shown here on its message cell "b".
        Assert.Contains("td[field=message][current][current-top][current-bottom][current-left][current-right] \"b\"", output);
    }

    [Fact]
    public void FlowChartLogsNeedAnOrderNumberAndOpenTheAnalysisOfAnalysedRuns()
    {
        // The first search has no src_tid and must stop at the alert. Row 10 has check_analysis 0
        // and row 9 has 1, so only row 9's analysis cell opens the detail window.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.StaTradeFlowChartLog.query': [{'rec_id': 9, 'check_analysis': 1, 'analysis': '查看'}, {'rec_id': 10, 'check_analysis': 0, 'analysis': '无'}],"
            + " 'statistic.StaTradeFlowChartLog.get': {'flow_chart_name': 'F1', 'trade_no': 'T9'}}}"),
            "open TradeFlowChartLogWindow", "click #btn_search", "set [qp=src_tid] S9", "click #btn_search", "click #trade_flow_chart_log_list>tr[rec_id=10]>td[field=analysis]",
            "click #trade_flow_chart_log_list>tr[rec_id=9]>td[field=analysis]", "dump #base", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请输入原始单号或系统订单编号（任一）进行日志查询", output);
        Assert.Contains(Q("CALL statistic.StaTradeFlowChartLog.query [\"{'src_tid':'S9'}\"]"), output);
        // A count of one shows the click on row 10 opened nothing.
        Assert.Equal(1, HostRunner.Count(output, "OPEN TradeFlowChartDetailLogWindow"));
        // The detail window loads its header with get before detailQuery, and both calls are keyed
        // by the chosen rec_id 9.
        Assert.Contains("CALL statistic.StaTradeFlowChartLog.get [9]\nCALL statistic.StaTradeFlowChartLog.detailQuery [9]", output);
        Assert.Contains("span[field=flow_chart_name] \"F1\"", output);
    }

    [Fact]
    public void CloudWarehouseOrdersRetryOnlyFailedErpPushes()
    {
        // Rows 1 to 3 trip the retry checks in turn: 1 succeeded, 2 failed with 3 as the middle
        // part of order_type, and 3 failed with 2 there. Only row 3 is retried.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.StockCollect.wmsOrderQuery': [{'rec_id': 1, 'status': '成功', 'order_type': 'x.1.y'},"
            + " {'rec_id': 2, 'status': '失败', 'order_type': 'x.3.y'}, {'rec_id': 3, 'status': '失败', 'order_type': 'x.2.y'}],"
            + " 'wms.StockCollect.wmsRetry': [{'order_no': 'W3', 'error': '超时'}]}}"),
            "open WmsOrderQueryWindow", "click #btn_retry", "set [qp=order_no] W", "click #btn_search", "check #wms_order_list>tr[rec_id=1]", "click #btn_retry",
            "click #btn_search", "check #wms_order_list>tr[rec_id=2]", "click #btn_retry", "click #btn_search", "check #wms_order_list>tr[rec_id=3]",
            "click #menu_retry", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要重试的单据！", output);
        Assert.Contains(Q("CALL wms.StockCollect.wmsOrderQuery [\"{'order_no':'W'}\"]"), output);
        Assert.Contains("ALERT 请选择失败状态的单据！", output);
        Assert.Contains("ALERT 仅能对ERP发起的推送或取消操作进行重试！", output);
        // The ids go out as a JSON array string, "[3]", and the returned rows open in
        // ErrorListWindow.
        Assert.Contains("CALL wms.StockCollect.wmsRetry [\"[3]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("\"超时\"", output);
    }

    [Fact]
    public void AnchorPerformanceFollowsItsGroupingAndRefreshesCommissions()
    {
        // With getAnchorCount giving 20000, the anchor dropdown is removed and the anchor filter
        // is typed into the qp fields instead.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.strategy.anchor.Anchor.getAnchorCount': {'json_value': '20000'}, 'setting.strategy.anchor.Anchor.querySelect': [{'id': 7, 'name': 'A7'}],"
            + " 'setting.strategy.LiveBroadcast.checkAnchorNum': {'json_value': '5'}}}"),
            "open StatAnchorSalesPerformanceWindow", "dump #anchor_dropdown", "set [qp=anchor_name] A1", "set [qp=anchor_id] 7", "click #opt_query_mode>option[mode=4]", "dump #shop_list",
            "set #refresh_date 7", "click #btn_cal_commission", "click #btn_live_mgr", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#anchor_dropdown[deleted]", output);
        // Picking mode 4 queries at once: anchor_id and anchor_name stay strings, and type is sent
        // as the number 4.
        Assert.Contains(Q("CALL statistic.StatAnchorSalesStatistic.statAnchorPerformanceByAssist [\"{'anchor_id':'7','anchor_name':'A1','type':4}\"]"), output);
        Assert.Contains("span#shop_list[deleted]", output);
        // The refresh takes the day count from refresh_date as a number.
        Assert.Contains("CALL statistic.StatAnchorSalesStatistic.refreshStatAnchorInfos [7]", output);
        Assert.Contains("OPEN LiveBroadcastWindow", output);
    }

    [Fact]
    public void AnchorProfitReportQueriesByShopAndLiveDetailsNeedATimeRange()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.strategy.anchor.Anchor.querySelect': [{'id': 7, 'name': 'A7'}]}}"), "open StatAnchorSalesProfitReportWindow", "dump #anchor_selector", "set [qp=anchor_id] 7", "click #opt_query_mode>option[mode=2]",
            "open StatAnchorSalesDetailWindow", "click #btn_search", "set #live_from", "set #live_to", "click #btn_search", "click .clear_search", "quit");
        // Matches only lines that begin with ERROR, so the word may still occur inside other
        // lines.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("span#anchor_selector[deleted]", output);
        Assert.Contains(Q("CALL statistic.StatAnchorSalesStatistic.statSalesProfitReportByShop [\"{'anchor_id':'7','type':2}\"]"), output);
        // The first detail search sends a default live_from in yyyy-MM-dd form. Inner quotes are
        // backslash-escaped in the transcript, hence the doubled escapes in the pattern.
        Assert.Matches("CALL statistic.StatAnchorSalesStatistic.statAnchorDetail \\[\"{\\\\\"live_from\\\\\":\\\\\"\\d{4}-\\d\\d-\\d\\d\\\\\",\\\\\"live_to\\\\\":", output);
        Assert.Contains("ALERT 请选择时间范围", output);
        // The emptied range raises an alert instead of a call, so the three searches leave two
        // detail queries.
        Assert.Equal(2, HostRunner.Count(output, "CALL statistic.StatAnchorSalesStatistic.statAnchorDetail"));
    }
}
