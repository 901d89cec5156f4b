/*
 * Checks the stock-out logistics editor, the stock cost change screen and the purchase settlement
 * collect. Each test scripts a HostRunner session against canned call results and checks the
 * recorded calls, alerts and window changes. Expected params use the Q helper from StaATests.
 */
using Xunit;

// Screens of WindowExtension2.cs (sta-a): the non-sales stock-out logistics editor, stock cost changes and the
// purchase settlement collect (the platform goods sales statistics are in StaASellQueryTests).
public class StaAWindowExtensionTests
{
    /// <summary>
    /// Single-quote helper shared with StaATests.
    /// </summary>
    static string Q(string s) { return StaATests.Q(s); }

    [Fact]
    public void StockOutLogisticsNeedsACarrierANumberAndAtMostAThousandOrders()
    {
        // The window opens for stockout 9, source type 14 and order CT9, with no carrier. The
        // first OK lacks a carrier, the second lacks a number, and the third asks for 1001 orders,
        // one over the limit. The count is then cut to 3, the source remark is fetched, and the
        // rule and increment are set.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Logistics.purchaseAll': [{'id': 6, 'name': '顺丰'}], 'setting.Logistics.otherList': [{'id': 6, 'name': '顺丰'}], 'wms.stockout.Pack.getSrcOrderRemark': {'json_value': '`加急`'}}}"),
            "open StockOutMultiLogisticsWindow {\"stockoutId\": 9, \"srcOrderType\": 14, \"srcOrderNo\": \"CT9\", \"logisticsID\": 0}", "dump #rule",
            "click #btn_ok", "set #logistics_id 6", "click #btn_ok", "set #count 1001", "set #logistics_no ZT100", "click #btn_ok", "set #count 3",
            "click #btn_use_src_order_remark", "set #rule 0", "set #auto_inc_val 1", "set #weight 1.5", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Logistics.purchaseAll []", output);
        // The rule select starts at -1 and disabled.
        Assert.Contains("select#rule = -1 {disabled}", output);
        Assert.Contains("ALERT 请选择物流公司", output);
        Assert.Contains("ALERT 请填写物流单号", output);
        Assert.Contains("ALERT 一次生成不得超过1000单", output);
        Assert.Contains("CALL wms.stockout.Pack.getSrcOrderRemark [14,\"CT9\"]", output);
        // The arguments are stockout 9, carrier 6, the weight as text, the number, count 3, rule
        // 0, increment 1 and the fetched remark, and the window closes after the call.
        Assert.Contains("CALL wms.stockout.Pack.addLogisticsOrder [9,6,\"1.5\",\"ZT100\",3,0,1,\"加急\"]\nCLOSE StockOutMultiLogisticsWindow", output);
    }

    [Fact]
    public void StockCostChangesOfferTheSourceOrdersOfTheTypeAndDropEmptyDates()
    {
        // The cleared end date is left out of the params. Search type 0 uses the change detail
        // query, and type 2 offers source types and uses the in-out detail query.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`fa_calculate_cost_by_multiple_warehouse`]': {'value': '1'}}}"),
            "open StockCostChangeMgrWindow", "set #start_date 2024-03-01", "set #end_date", "click #btn_search", "set #search_type 2",
            "dump [qp=src_order_type]", "set [qp=src_order_type] 21", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL finance.StockCost.queryStockCostChangeDetail [\"{'start_date':'2024-03-01','search_type':'0'}\"]"), output);
        Assert.Contains("option[value=21] \"其它出库\"", output);
        Assert.Contains(Q("CALL finance.StockCost.queryStockCostInOutDetail [\"{'start_date':'2024-03-01','search_type':'2','src_order_type':'21'}\"]"), output);
    }

    [Fact]
    public void PurchaseSettleCollectChartsTheSpecOfTheRow()
    {
        // The chart URL is built from the search params plus spec_id taken from the row's rec_id
        // 12. The host browser is then sent to the URL returned.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'system.Core.buildUrl': {'json_value': '`http://127.0.0.1/p`'},"
            + " 'statistic.PurchaseStatistic.purchaseSettleCollectBySpec': [{'rec_id': 12, 'spec_no': 'SP12'}]}}"),
            "open PurchaseSettleCollectWindow", "dump #warehouse_search", "set [qp=spec_no] SP12", "click #btn_search", "click #table_chart", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouse filter span is hidden in this session.
        Assert.Contains("span#warehouse_search (display:none)", output);
        Assert.Contains(Q("CALL statistic.PurchaseStatistic.purchaseSettleCollectBySpec [\"{'spec_no':'SP12'}\"]"), output);
        Assert.Contains(Q("CALL system.Core.buildUrl [\"/stat/purchase/purchase_settle_rank\",\"{'spec_no':'SP12','spec_id':12}\",1]\nHOST WebBrowser.Navigate http://127.0.0.1/p"), output);
    }
}
