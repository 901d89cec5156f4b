/*
 * Runs the order check screen in scripted sessions against canned server replies. Clicking an
 * order fetches its goods into the detail tab, and goods commands act on the checked goods rows.
 * Other tabs fetch their data only when they are selected. Merging two checked orders goes through
 * a modal dialog.
 */
using Xunit;

// The order screens' detail tabs (sales/trade_check 审核, TradeCheckWindow): a clicked order loads the goods tab, a
// goods command acts on the rows shown, another tab loads on a switch; two checked orders merge.
public class OrderTabsTests
{
    /// <summary>
    /// Both orders share buyer and receiver but differ in delay_to_time, which raises the merge
    /// warning about planned ship times; the rights check answers false.
    /// </summary>
    const string Data = "{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{`sys_open_fenxiao_module`:`0`}'},"
        + "'sales.TradeCheck.query': [{'rec_id': 601, 'trade_no': 'JY601', 'buyer_nick': 'bob', 'receiver_name': 'Bob', 'receiver_area': 'ZJ HZ', 'trade_status': 30, 'delay_to_time': '2026-12-20 10:00:00'},"
        + " {'rec_id': 602, 'trade_no': 'JY602', 'buyer_nick': 'bob', 'receiver_name': 'Bob', 'receiver_area': 'ZJ HZ', 'trade_status': 30, 'delay_to_time': '2026-12-21 10:00:00'}],"
        + "'sales.TradeQuery.get': {'rec_id': 601, 'trade_no': 'JY601', 'trade_status': 30, 'cs_remark': '', 'print_remark': ''},"
        + "'sales.TradeQuery.getAllPlainInfoForInternalHandel': {'json_value': '{`receiver_mobile`:`138`,`receiver_name`:`Bob`,`receiver_address`:`Rd 1`}'},"
        + "'sales.TradeQuery.checkIsCpsTradeWhenMerge': {'json_value': '``'},"
        + "'sales.TradeQuery.queryOrdersAdapter': [{'rec_id': 71, 'spec_no': 'S71', 'goods_name': 'Cup', 'num': 2}, {'rec_id': 72, 'spec_no': 'S72', 'goods_name': 'Bowl', 'num': 1}]}}";

    [Fact]
    public void AClickedOrderShowsItsGoodsWhichTheGoodsMenuDeletesAndATabSwitchLoadsTheLog()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open TradeCheckWindow", "click #btn_search", "click #trade_list>tr[rec_id=601]",
            "dump #goods_list", "check #goods_list>tr[rec_id=71]", "answer no", "click #goods_mnu_delete", "click #goods_mnu_delete",
            "click #bottom_tabs>.strip>[panel=trade_log]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Selecting a row first calls setting.Employee.allPerson, then fetches the goods of order
        // 601 with a second argument of 0.
        Assert.Contains("> click #trade_list>tr[rec_id=601]\nCALL setting.Employee.allPerson []\nCALL sales.TradeQuery.queryOrdersAdapter [601,0]\n", output);
        Assert.Contains("td[field=spec_no] \"S71\"\n      td[field=goods_no]\n      td[field=goods_name] \"Cup\"", output);
        // Deleting a goods row is sent as an update of order 601 that sets the checked row 71 to
        // num 0; answer no declines the first confirmation, so only the second click reaches the
        // server.
        Assert.Contains("> click #goods_mnu_delete\nCONFIRM 确定删除所选货品? -> no\n> click #goods_mnu_delete\nCONFIRM 确定删除所选货品? -> yes\n"
            + "CALL sales.TradeEdit.update [601,0,null,\"[{\\\"rec_id\\\":71,\\\"num\\\":0}]\",0]", output);
        // The log tab's data is fetched for order 601 only when the user switches to that tab.
        Assert.Contains("> click #bottom_tabs>.strip>[panel=trade_log]\nCALL sales.TradeQuery.getLog [601]\n", output);
    }

    [Fact]
    public void TwoCheckedOrdersMerge()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open TradeCheckWindow", "click #btn_search", "check #trade_list>tr[rec_id=601]",
            "check #trade_list>tr[rec_id=602]", "click #btn_merge", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 计划发货时间不同，合并后计划发货时间会取更早的时间，是否继续合并？ -> yes", output);
        // OK in the merge dialog sends both checked ids with 601 as the second argument, then the
        // dialog closes with result 1.
        Assert.Contains("OPEN TradeMergeWindow modal\n> click #btn_ok\nCALL sales.TradeEdit.merge [0,601,\"[601,602]\"]\nCLOSE TradeMergeWindow 1", output);
    }
}
