/*
 * Runs the pre-order queue's split to check by query through a scripted host session. It picks
 * extract choice 0 in the split-extract dialog and saves, then checks that the dialog closes and
 * that the query-to-check call is sent.
 */
using Xunit;

// Elements that screens read and their views lacked (issue 27): the split-extract dialog's blocks for the
// split-and-check callers.
public class ViewsScreenElementsDTests
{
    [Fact]
    public void PreOrderQueueSplitsToCheckByQueryWithTheExtractChoice()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{`batch_search_use_page_param`:`0`}'},"
            + "'sales.RawTrade.getInvalidGoodsCount': {'json_value': '0'}, 'sales.TradePeriodDelivery.getRefreshTimeTaskCount': {'json_value': '0'}}}"),
            "open PreOrderQueueWindow", "click #btn_query_split_to_check", "check [name=extract6][value=\"0\"]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The call must come straight after the dialog closes with result 1, so one save both
        // closes the dialog and starts the query.
        Assert.Contains("CLOSE TradeSplitNeedExtractWindow 1\nCALL sales.TradePreorder.queryToCheck [27,\"{}\",null,1,0,0]", output);
    }
}
