using Xunit;

// Stand-in host: how a click reaches the program's handlers (an option's handled mouse down, a handler registered for two events
// of one click run once) and the windows that a view's widget[wnd_class] docks.
public class HostClicksAndDockingTests
{
    [Fact]
    public void AClickOnAnOptionReachesItsHandledMouseDownHandler()
    {
        // Assigning a project to a checked bill: the project list's option handles the mouse down.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.AlipayPerspectiveQuery.queryDetail': [{'rec_id': 3001, 'bill_no': 'B3001'}],"
            + "'finance.AlipayMatchRule.getItemsAdapter': [{'id': 12, 'name': '运费'}]}}"),
            "open AlipayPerspectiveDetailQueryWindow", "click #btn_search", "check #detail_list>tr[rec_id=3001]", "popup #item_list",
            "click #item_list option[value=12]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 确定要指定项目吗？ -> yes\nCALL finance.AlipayPerspectiveQuery.manualMatch [\"[3001]\",12]", output);
    }

    [Fact]
    public void AHandlerOfBothTheClickAndTheMouseClickRunsOncePerClick()
    {
        var output = HostRunner.Run("{}", "open TradeInvalidGoodsWindow", "click #btn_match_spec", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Equal(1, HostRunner.Count(output, "ALERT 请选择要关联的无效货品！"));
    }

    [Fact]
    public void AWidgetNamingAWindowClassDocksThatWindowInIt()
    {
        var output = HostRunner.Run(HostRunner.Json("{'returns': {'FtpService.GetCurPath': '/tmp/video', 'VideoService.GetVideoDeviceList': [{'id': 1, 'name': 'Cam A'}],"
            + "'VideoService.GetVideoResolutionList': [{'id': 0, 'name': '640x480'}]}}"), "open VideoConfigWindow", "windows", "close", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN VideoConfigWindow\nOPEN PlaybackVideoSettingWindow docked\n", output);
        // The docked window is part of its container's window: commands act on that one, and it closes with it.
        Assert.Contains("WINDOW VideoConfigWindow current\n", output);
        Assert.Contains("CLOSE VideoConfigWindow\nCLOSE PlaybackVideoSettingWindow\n", output);
    }

    [Fact]
    public void TheOrderCheckDocksTheSavedSearchesOfItsKey()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'user_data': [{'key': 'qc_trade_check--3--5', 'data': '{`memo`:`待审核`}', 'parent_tag': '0', 'user_id': 1},
            {'key': 'qc_trade_query--3--6', 'data': '{`memo`:`已发货`}', 'parent_tag': '0', 'user_id': 1}]},
            'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}}}"),
            "open TradeCheckWindow", "dump [search_shortcut]", "dump #search_tree", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN SearchConditionWindow docked", output);
        Assert.Contains("option[value=5][data={\"memo\":\"待审核\"}]", output);
        // dump SELECTOR finds the docked window's elements too.
        Assert.Contains("> dump #search_tree\nWINDOW TradeCheckWindow \"订单审核\"\n  widget#search_tree\n", output);
        Assert.DoesNotContain("已发货", output);
    }
}
