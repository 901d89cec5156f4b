/*
 * Drives the purchase statistic windows through scripted HostRunner sessions and checks the
 * queries they send. The summary window keeps a level in a type field: providers are 0, goods 1
 * and specs 2. Double-clicking a row goes one level down, carrying that row's keys. The return
 * button goes back up one level by re-running the query of the level above. The second test covers
 * the detail filters with custom attribute columns, the provider waiting data (refreshed before it
 * is shown), logistics and the purchaser analysis.
 */
using Xunit;

// Statistic purchases (sta_purchase): the purchase summary that drills from providers to goods to
// specs and back, purchase details with custom property columns, purchase logistics, provider
// waiting times with their data refresh, and the purchaser analysis.
public class StaBPurchaseTests
{
    /// <summary>
    /// This is a provider fixture fragment spliced into both tests' call maps. It makes provider 6
    /// available wherever a provider list is loaded.
    /// </summary>
    const string Providers = "'setting.Provider.mine': [{'id': 6, 'name': '供应商A'}]";

    [Fact]
    public void PurchaseSummaryDrillsFromProviderToGoodsToSpecsAndReturnsStepByStep()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Providers + @",
            'statistic.PurchaseStatistic.purchaseCollectByProvider': [{'rec_id': 1, 'provider_id': 6, 'provider_name': '供应商A', 'num': 5}],
            'statistic.PurchaseStatistic.purchaseCollectByGoods': [{'rec_id': 2, 'provider_id': 6, 'goods_no': 'G9', 'num': 5}]}}"),
            "open PurchaseCollectWindow", "click #btn_search", "check #goods_sell_list>tr[rec_id=\"1\"]", "dblclick #goods_sell_list>tr[rec_id=\"1\"]",
            "check #goods_sell_list>tr[rec_id=\"2\"]", "dblclick #goods_sell_list>tr[rec_id=\"2\"]", "dump body", "click #btn_return", "click #btn_return", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search at the top level sends only type 0.
        Assert.Contains("> click #btn_search\nCALL statistic.PurchaseStatistic.purchaseCollectByProvider [\"{\\\"type\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("CALL statistic.PurchaseStatistic.purchaseCollectByGoods [\"{\\\"type\\\":\\\"1\\\",\\\"provider_id\\\":\\\"6\\\"}\"]", output);
        // Spec level: the goods row's goods_no G9 is added to the provider_id taken from the level
        // above.
        Assert.Contains("CALL statistic.PurchaseStatistic.purchaseCollectBySpec [\"{\\\"type\\\":\\\"2\\\",\\\"provider_id\\\":\\\"6\\\",\\\"goods_no\\\":\\\"G9\\\"}\"]", output);
        // While drilled down, the body switches to show_mode displayConditions.
        Assert.Contains("body[show_mode=displayConditions]", output);
        // The goods query is expected twice: once on the way down and once on the first return
        // from the spec level.
        Assert.Equal(2, HostRunner.Count(output, "CALL statistic.PurchaseStatistic.purchaseCollectByGoods [\"{\\\"type\\\":\\\"1\\\",\\\"provider_id\\\":\\\"6\\\"}\"]"));
        Assert.Contains("> click #btn_return\nCALL statistic.PurchaseStatistic.purchaseCollectByProvider [\"{\\\"type\\\":\\\"0\\\"}\"]", output);
    }

    [Fact]
    public void PurchaseReportsSendTheirFiltersAndCustomColumnsAndWaitingTimesRefreshBeforeTheyShow()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Providers + @", 'setting.CustomAttr.getByType': [{'attr_key': 1, 'attr_name': '颜色'}],
            'statistic.PurchaseStatistic.queryWaitingForProvider': [{'rec_id': 1, 'provider_id': 6, 'provider_name': '供应商A'}]}}"),
            "open PurchaseCollectDetailWindow", "set [qp=spec_no] A1", "click #btn_search",
            "open PurchaseProviderWaitingWindow", "set .cmdbar>[qp=start_date] 2026-12-01", "click #btn_collect", "check #goods_list>tr[rec_id=\"1\"]", "dblclick #goods_list>tr[rec_id=\"1\"]",
            "open PurchaseLogisticsWindow", "wait 20", "open PurchaserAnalysisWindow", "set #start_date 2020-01-05 00:00:00", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Custom attribute 1, named 颜色, becomes the title of three columns: prop1, gsprop1 and
        // poprop1. These titles are passed when the detail table is attached.
        Assert.Contains("XCALL table#goods_sell_list attach2 [\"statistic.PurchaseStatistic.purchaseCollectDetail\",{\"prop1\":\"颜色\",\"gsprop1\":\"颜色\",\"poprop1\":\"颜色\"}]", output);
        Assert.Contains("CALL statistic.PurchaseStatistic.purchaseCollectDetail [\"{\\\"spec_no\\\":\\\"A1\\\"}\"]", output);
        // Collecting first refreshes the waiting data for the chosen start date. It then reloads
        // the provider level and only afterwards alerts "update complete".
        Assert.Contains("CALL statistic.PurchaseStatistic.refreshProviderWaitingData [\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\"]\n"
            + "CALL statistic.PurchaseStatistic.queryWaitingForProvider [\"{\\\"type\\\":\\\"0\\\"}\"]\nALERT 更新完成", output);
        Assert.Contains("CALL statistic.PurchaseStatistic.queryWaitingForGoods [\"{\\\"type\\\":\\\"1\\\",\\\"provider_id\\\":\\\"6\\\"}\"]", output);
        Assert.Contains("CALL statistic.PurchaseStatistic.queryCollectLogistics [\"{}\"]", output);
        // The analysis date is sent exactly as typed, time part included.
        Assert.Contains("CALL statistic.PurchaseStatistic.queryPurchaserAnalysis [\"{\\\"start_date\\\":\\\"2020-01-05 00:00:00\\\"}\"]", output);
    }
}
