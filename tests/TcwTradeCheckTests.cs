/*
 * Runs the order check window through scripted commands and checks the printed transcript. With no
 * trade chosen, the check and collection menus alert and call nothing. A search and a chosen row
 * then feed trade id 21 into the check and collection calls, and the identical goods analysis
 * opens only once a warehouse is set.
 */
using Xunit;

// The order check (sales/trade_check 审核, TradeCheckWindow) with the goods collection and the identical goods
// analysis it opens; the check, the collection and the analysis refuse before any call when nothing is chosen.
public class TcwTradeCheckTests
{
    const string Data = "{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{`sys_open_fenxiao_module`:`0`}'},"
        + "'setting.Warehouse.mine': [{'id': 2, 'name': 'W2'}], 'sales.TradeCheck.query': [{'rec_id': 21, 'trade_id': 21, 'trade_no': 'JY21', 'buyer_nick': 'bob', 'trade_status': 30}]}}";

    [Fact]
    public void TradeCheckChecksTheChosenTradesAndCollectsTheirGoods()
    {
        // The check is clicked once before the search and once after the collection window is
        // closed, so row 21, chosen earlier, is still held when the second click sends it.
        var output = HostRunner.Run(HostRunner.Json(Data), "open TradeCheckWindow", "click #mnu_check", "click #btn_select_collection",
            "click #btn_search", "check #trade_list>tr[rec_id=21]", "click #btn_select_collection", "click #btn_query_available_stock",
            "close", "click #mnu_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #mnu_check\nALERT 请选择订单\n> click #btn_select_collection\nALERT 请选择订单！\n", output);
        Assert.Contains("CALL sales.TradeCheck.query [\"{}\",null]", output);
        Assert.Contains("CALL sales.TradeCheck.check [\"[21]\",null]", output);
        Assert.Contains("OPEN TradeGoodsCollecteWindow", output);
        Assert.Contains("CALL sales.TradeCheck.tradeCollecte [\"[21]\",null,0]", output);
        Assert.Contains("ALERT 请选择查看可发库存的仓库", output);
    }

    [Fact]
    public void IdenticalGoodsAnalysisNeedsOneWarehouseAndAChosenTrade()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open TradeCheckWindow", "click #btn_identical_goods_analyse",
            "set [qp=warehouse_id] 2", "click #btn_identical_goods_analyse", "click #btn_select", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择一个仓库", output);
        // The warehouse set as the text 2 reaches the call as the number 2 inside the JSON
        // argument.
        Assert.Contains("OPEN TradeIdenticalGoodsAnalyseWindow\nCALL sales.TradeQuery.identicalGoodsAnalyseForWaitCheckOrderPerform [\"{\\\"warehouse_id\\\":2}\"]", output);
        Assert.Contains("ALERT 请选择要操作的订单", output);
    }
}
