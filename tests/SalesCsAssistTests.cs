/*
 * Drives the sales customer-service assistant through HostRunner with canned replies for each
 * server call, then checks which calls were made, in what order, and what the window renders. The
 * first test covers a search that finds a trade; the second covers a status change that searches
 * again.
 */
using Xunit;

// Sales cs assistant (sales/sales_cs_assist): a trade searched by tid or nick with its remarks and
// goods; a status change searching again, nothing found leaving the tabs unbound, and goods of a
// trade past editing locked.
public class SalesCsAssistTests
{
    [Fact]
    public void SearchShowsTheFirstTradeWithItsRemarksGoodsAndNoteCount()
    {
        // The search for T100 returns trade 7 with flag_id 2. Of the two flags offered, only the
        // one with id 2 (绿旗) should come out checked, and note_count 2 should be shown as it
        // stands.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuery.queryByTidOrNick': [{'trade_id': 7, 'rec_id': 7, 'trade_status': 30, 'note_count': 2, 'flag_id': 2}], " +
            "'setting.CommonFlag.queryByClass': [{'id': 1, 'name': '红旗'}, {'id': 2, 'name': '绿旗'}], " +
            "'sales.TradeQuery.get': [{'trade_id': 7, 'trade_status': 30, 'buyer_message': '快点', 'cs_remark': '', 'print_remark': ''}], " +
            "'sales.TradeQuery.queryOrdersAdapter': [{'rec_id': 1, 'spec_id': 5}]}}"),
            "open SalesCsAssistWindow", "set #search_no T100", "click #btn_search", "dump #buyer_message", "dump #note_count", "dump #goods_list", "dump #trade_flag", "quit");
        Assert.DoesNotContain("ERROR", output);
        // This pins the order on one search: the trade lookup, the flag list for class "1", the
        // goods by rec_id 7, and only then the trade detail by trade_id 7.
        Assert.Contains("CALL sales.TradeQuery.queryByTidOrNick [\"T100\",0]\nCALL setting.CommonFlag.queryByClass [\"1\"]\nCALL sales.TradeQuery.queryOrdersAdapter [7]\nCALL sales.TradeQuery.get [7]", output);
        Assert.Contains("textarea#buyer_message = 快点", output);
        Assert.Contains("span#note_count \"2\"", output);
        // The newline right after "5" proves that this goods row carries no {disabled} mark, so a
        // trade in status 30 can still be edited.
        Assert.Contains("td[field=spec_id] \"5\"\n", output);
        Assert.Contains("option[value=2][data-id=2][data-name=绿旗] {checked} \"绿旗\"", output);
    }

    [Fact]
    public void StatusChangeSearchesAgainAndLocksGoodsOfAConsignedTradeWhileNothingFoundBindsNoTab()
    {
        // Only the search with status 30 has a reply. The first search, sent with status 0,
        // therefore finds nothing.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.TradeQuery.queryByTidOrNick [`T100`,30]': [{'trade_id': 8, 'rec_id': 8, 'trade_status': 95}], " +
            "'sales.TradeQuery.get': [{'trade_id': 8, 'trade_status': 95, 'buyer_message': '', 'cs_remark': '', 'print_remark': ''}], " +
            "'sales.TradeQuery.queryOrdersAdapter': [{'rec_id': 1, 'spec_id': 5}]}}"),
            "open SalesCsAssistWindow", "set #search_no T100", "click #btn_search", "click #trade_status option[value=30]", "dump #goods_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Nothing found: the next transcript line is the next command, so no flag, goods or detail
        // call follows.
        Assert.Contains("CALL sales.TradeQuery.queryByTidOrNick [\"T100\",0]\n> click", output);
        Assert.Contains("CALL sales.TradeQuery.queryByTidOrNick [\"T100\",30]\nCALL setting.CommonFlag.queryByClass [\"1\"]\nCALL sales.TradeQuery.queryOrdersAdapter [8]", output);
        // Trade 8 is in status 95, so its goods row is rendered disabled.
        Assert.Contains("td[field=spec_id] {disabled} \"5\"", output);
    }
}
