/*
 * Drives the live boards and the board settings dialog through HostRunner.Run, which takes a
 * fixture of canned service replies and a script of UI commands and returns a transcript. The
 * tests then check that transcript for CALL, ALERT, CLOSE and dump lines. Each test first asserts
 * that no ERROR line appears, so the later Contains checks are only trusted on a run that went
 * through cleanly.
 */
using System;
using Xunit;

// Statistic live boards (sta_live_view): the packing, picking, scanning, supply and sales boards
// that reload every five minutes, and the board settings with their staff filters and monitor.
public class StaBLiveViewTests
{
    [Fact]
    public void BoardsAskForTodaysFiguresOnLoadOnRefreshAndEveryFiveMinutes()
    {
        // The packing board is opened, dumped, left for 300000 ms (five minutes) and then
        // refreshed with #ref_no. Its query should therefore appear three times: once on open,
        // once from the timer and once from the button.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'statistic.LiveViewStatistic.packagePerformance': [
            {'seq_no': 1, 'employee_name': 'amy', 'num': 9}, {'seq_no': 2, 'employee_name': 'bob', 'num': 5}]}}"),
            "open PackagePerformWindow", "dump #package_performance", "wait 300000", "click #ref_no", "close",
            "open PickPerformWindow", "close", "open ScanPerformWindow", "close", "open SupplyPerformWindow", "close", "open SellPerformWindow", "dump #title_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The expected argument is a one-element array holding a JSON string whose consignTime is
        // midnight of the session day. The backslashes are stacked because JSON text sits inside a
        // JSON string inside a C# string.
        var today = "[\"{\\\"consignTime\\\":\\\"" + HostRunner.SessionNow.ToString("yyyy-MM-dd") + " 00:00:00\\\"}\"]";
        Assert.Equal(3, HostRunner.Count(output, "CALL statistic.LiveViewStatistic.packagePerformance " + today));
        // The header row is dumped as disabled, and the second fixture row (bob) is rendered, so
        // every row in the reply reaches the table.
        Assert.Contains("tr.header {disabled}", output);
        Assert.Contains("td[field=employee_name] \"bob\"", output);
        Assert.Contains("CALL statistic.LiveViewStatistic.pickPerformance " + today, output);
        Assert.Contains("CALL statistic.LiveViewStatistic.scanPerformance " + today, output);
        Assert.Contains("CALL statistic.LiveViewStatistic.supplyPerformance " + today, output);
        Assert.Contains("CALL statistic.LiveViewStatistic.sellPerformance " + today, output);
        // The sales board, opened last, is checked only for its title text ("sales live board").
        Assert.Contains("span#title_info \"销售实时看板\"", output);
    }

    [Fact]
    public void BoardSettingsRefuseBadCountsAndRepeatedRangesAndKeepStaffFiltersAndTheMonitor()
    {
        // The window is opened with two monitors keyed 0 and 1. The script opens it a second time
        // at the end to see what the save kept.
        const string Open = "open AllPerformSettingWindow {\"monitor\": {\"0\": \"显示器1\", \"1\": \"显示器2\"}}";
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.query': [{'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy'},
            {'rec_id': 4, 'employee_no': 'E4', 'shortname': 'bob'}], 'setting.Employee.checkEmployeeIsDisabled': {'json_value': 'false'}}}"),
            Open, "set #roll_num 0", "click #btn_save", "set #roll_num 5", "set #roll_second 0", "click #btn_save", "set #roll_second 3",
            "click #employeeMain>.btn_filter_employee", "set #employeeMain>.filter_range 1,2", "click #employeeMain>.btn_filter_employee",
            "check #employee_table_detail tr[rec_id=4]", "click #btn_ok", "click #btn_save",
            "click #btn_add_filter_employee", "set #employee>.employee_row:nth-child(2)>.filter_range 2", "click #employee>.employee_row:nth-child(2)>.btn_filter_employee",
            "set #employee>.employee_row:nth-child(2)>.filter_range 3", "click #employee>.employee_row:nth-child(2)>.btn_filter_employee",
            "check #employee_table_detail tr[rec_id=3]", "click #btn_ok", "click #btn_save",
            "set #employee>.employee_row:nth-child(2)>.filter_range 2,3", "click #btn_save", "set #employee>.employee_row:nth-child(2)>.filter_range 3",
            "click #monitor>popup>option[value=1]", "click #btn_save", Open, "dump #employee", "dump #monitor", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 行数必须大于0", output);
        Assert.Contains("ALERT 滚动间隔必须大于0", output);
        Assert.Contains("ALERT 请先设置屏蔽范围", output);
        Assert.Contains("ALERT 该屏蔽范围内存在已经设置过的类型！", output);
        Assert.Contains("ALERT 屏蔽范围存在重复的类型！", output);
        // Several saves are clicked but only one CLOSE may appear, so each refused save has to
        // leave the window open. The refused saves are the zero row count, the zero scroll
        // interval and the repeated range 2,3.
        Assert.Equal(1, HostRunner.Count(output, "CLOSE AllPerformSettingWindow"));
        Assert.Contains("select.filter_range[multiple] = 1,2", output);
        Assert.Contains("input[type=hidden].filter_employee_id = 4", output);
        Assert.Contains("input[type=text].filter_employee[readonly] = amy {readonly}", output);
        Assert.Contains("option[value=1] {checked} \"显示器2\"", output);
    }
}
