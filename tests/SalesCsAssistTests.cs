/*
 * Drives the sales cs assistant window through scripted steps against canned server replies and
 * checks the recorded output for server calls, dumped controls and opened windows. The output
 * records each call as a CALL line with its arguments, so the order of those lines shows the order
 * the window sends its requests.
 */
using Xunit;

// Sales cs assistant (sales/sales_cs_assist): a trade searched by tid or nick with its remarks and
// goods; a status change searching again, nothing found leaving the tabs unbound, and goods of a
// trade past editing locked; a follow-up task made from a task row with no trade checked.
public class SalesCsAssistTests
{
    [Fact]
    public void SearchShowsTheFirstTradeWithItsRemarksGoodsAndNoteCount()
    {
        // The search reply carries flag_id 2 and note_count 2, and the trade's id 7 is what the
        // later order and detail requests are expected to carry.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuery.queryByTidOrNick': [{'trade_id': 7, 'rec_id': 7, 'trade_status': 30, 'note_count': 2, 'flag_id': 2}], " +
            "'setting.CommonFlag.queryByClass': [{'id': 1, 'name': '红旗'}, {'id': 2, 'name': '绿旗'}], " +
            "'sales.TradeQuery.get': [{'trade_id': 7, 'trade_status': 30, 'buyer_message': '快点', 'cs_remark': '', 'print_remark': ''}], " +
            "'sales.TradeQuery.queryOrdersAdapter': [{'rec_id': 1, 'spec_id': 5}]}}"),
            "open SalesCsAssistWindow", "set #search_no T100", "click #btn_search", "dump #buyer_message", "dump #note_count", "dump #goods_list", "dump #trade_flag", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search goes out with status 0 because no status has been picked yet; the flag list
        // comes next, then the goods and detail of the first trade found.
        Assert.Contains("CALL sales.TradeQuery.queryByTidOrNick [\"T100\",0]\nCALL setting.CommonFlag.queryByClass [\"1\"]\nCALL sales.TradeQuery.queryOrdersAdapter [7]\nCALL sales.TradeQuery.get [7]", output);
        Assert.Contains("textarea#buyer_message = 快点", output);
        Assert.Contains("span#note_count \"2\"", output);
        Assert.Contains("td[field=spec_id] \"5\"\n", output);
        Assert.Contains("option[value=2][data-id=2][data-name=绿旗] {checked} \"绿旗\"", output);
    }

    [Fact]
    public void StatusChangeSearchesAgainAndLocksGoodsOfAConsignedTradeWhileNothingFoundBindsNoTab()
    {
        // This search reply is keyed to the arguments T100 and 30, so the first search, sent with
        // status 0, gets no reply and finds nothing.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuery.queryByTidOrNick [`T100`,30]': [{'trade_id': 8, 'rec_id': 8, 'trade_status': 95}], " +
            "'sales.TradeQuery.get': [{'trade_id': 8, 'trade_status': 95, 'buyer_message': '', 'cs_remark': '', 'print_remark': ''}], " +
            "'sales.TradeQuery.queryOrdersAdapter': [{'rec_id': 1, 'spec_id': 5}]}}"),
            "open SalesCsAssistWindow", "set #search_no T100", "click #btn_search", "click #trade_status option[value=30]", "dump #goods_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Nothing found: the next output line after the first search is the following click, with
        // no flag, goods or detail request in between.
        Assert.Contains("CALL sales.TradeQuery.queryByTidOrNick [\"T100\",0]\n> click", output);
        Assert.Contains("CALL sales.TradeQuery.queryByTidOrNick [\"T100\",30]\nCALL setting.CommonFlag.queryByClass [\"1\"]\nCALL sales.TradeQuery.queryOrdersAdapter [8]", output);
        // The trade found on the second search has status 95, and its goods rows come out
        // disabled.
        Assert.Contains("td[field=spec_id] {disabled} \"5\"", output);
    }

    [Fact]
    public void FollowUpTaskMadeWhileNoTradeIsCheckedOpensUnlinkedWithTheTaskRowsShop()
    {
        // The task reply gives the row shop 2 and its name, which the new case window is expected
        // to show.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuery.queryByTidOrNick [`T100`,0]': [{'trade_id': 7, 'rec_id': 7, 'trade_no': 'JY7', 'trade_status': 30}], " +
            "'sales.TradeQuery.get': [{'trade_id': 7, 'trade_status': 30, 'buyer_message': '', 'cs_remark': '', 'print_remark': ''}], " +
            "'oa.Task.getBySales': [{'rec_id': 3, 'status': 10, 'shop_id': 2, 'shop_name': '店A', 'object_id': 9, 'object_name': '买家甲', 'object_type': 3}]}}"),
            "open SalesCsAssistWindow", "set #search_no T100", "click #btn_search", "click .strip > [panel=task_list]",
            "click #trade_status option[value=30]", "check #task_list > tr[rec_id=3]", "click #task_menu > li[change_status_to=5]",
            "dump edit[field=order_no]", "dump edit[field=shop_name]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN NewServiceCaseWindow modal", output);
        // With no trade row checked, the new case carries order id 0 and an empty order number;
        // only the shop comes from the task row.
        Assert.Contains("edit[field=order_no][readonly][order_id=0] {readonly}\n", output);
        Assert.Contains("edit[field=shop_name][readonly][shop_id=2] {readonly} \"店A\"", output);
    }
}
