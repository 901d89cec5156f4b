/*
 * Drives the statistics windows through HostRunner with scripted commands and checks the
 * transcript of CALL, HOST, XCALL and dump lines that each step produces. The first test covers
 * the two dashboards, whose URLs come from a canned system.Core.buildUrl reply. It also shows that
 * the order progress window keeps its query mode across a close and reopen. The second test covers
 * the service case export, the goods sales filters and the unsold spec query, which switches
 * target with sta_type.
 */
using System;
using Xunit;

// Statistic schedules, service cases and goods sales (sta_schedules, sta_oa, sta_goods): the
// dashboards, the order progress by its remembered mode, the order matters, the service case
// statistics and the best and worst selling goods and specs.
public class StaBScheduleTests
{
    [Fact]
    public void DashboardsShowTheirPagesAndOrderProgressKeepsItsMode()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'system.Core.buildUrl': {'json_value': '`http://erp.local/dash`'}}}"),
            "open SysDashboardWindow", "open NewSysDashboardWindow", "open StaSalesTradeProcessWindow", "click #btn_search", "click #opt_query_mode>option[mode=2]",
            "close", "open StaSalesTradeProcessWindow", "dump #btn_query_type", "open StaTradeSchedulesWindow", "set #start_date 2026-12-01", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The old dashboard sends a start date fourteen days before today, so the expected text is
        // built from DateTime.Now when the test runs. The navigation line must follow the buildUrl
        // call directly.
        Assert.Contains("CALL system.Core.buildUrl [\"/stat/dashboard/show\",\"{\\\"start_date\\\":\\\"" + DateTime.Now.AddDays(-14).ToString("yyyy-MM-dd") + "\\\"}\",1]\nHOST WebBrowser.Navigate http://erp.local/dash", output);
        // The new dashboard sends an empty filter object and is sent to the same canned URL.
        Assert.Contains("CALL system.Core.buildUrl [\"/new/stat/dashboard/show\",\"{}\",1]\nHOST WebBrowser.Navigate http://erp.local/dash", output);
        Assert.Contains("CALL statistic.StaSchedulesStatistic.statSalesDayForShopByWareShop [\"{}\"]", output);
        Assert.Contains("CALL statistic.StaSchedulesStatistic.staSalesTradeProcessByWarehouse [\"{}\"]", output);
        // Mode 2 was picked before the close, so after reopening, the progress table is attached
        // to the by-warehouse query rather than the default one.
        Assert.Contains("XCALL table#sta_sales_process attach [\"statistic.StaSchedulesStatistic.staSalesTradeProcessByWarehouse\"]", output);
        // The mode button's caption is dumped after the reopen, which proves the remembered mode
        // reached the button as well as the query.
        Assert.Contains("button#btn_query_type \"按仓库\"", output);
        // Only the typed start_date appears in the filter. The other fields were never set and are
        // not sent.
        Assert.Contains("CALL statistic.StaSchedulesStatistic.statSalesTradeSchedules [\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\"]", output);
    }

    [Fact]
    public void ServiceCasesAndGoodsSalesQueryTheirFiltersAndUnsoldSpecsGoByShopOrWarehouse()
    {
        var output = HostRunner.Run("{}",
            "open StaServiceCaseWindow", "wait 20", "click #btn_export", "open StaGoodsMarketableWindow", "set #sell_count 5", "click #btn_search",
            "open StaGoodsUnmarketableWindow", "set #stock_count 10", "click #btn_search", "open StaSpecMarketableWindow",
            "open StaSpecUnmarketableWindow", "click #btn_search", "set #sta_type 1", "click #btn_search", "dump #shop_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL statistic.ServiceCaseStatistic.query [\"{}\"]", output);
        Assert.Contains("HOST Window.ExportListView [\"#task_list\",false]", output);
        // A typed number goes into the filter as a string, as sell_count 5 shows.
        Assert.Contains("CALL statistic.GoodsStatistic.goodsMarketableQuery [\"{\\\"sell_count\\\":\\\"5\\\"}\"]", output);
        // Only the tail of the unsold goods filter is matched, so any keys before stock_count are
        // left unchecked.
        Assert.Contains(",\\\"stock_count\\\":\\\"10\\\"}\"]", output);
        Assert.Contains("CALL statistic.GoodsStatistic.specMarketableQuery", output);
        // On the first search sta_type is 0 and the by-warehouse query runs. After #sta_type is
        // set to 1, the plain query runs.
        Assert.Contains("CALL statistic.GoodsStatistic.specUnmarketableQueryByWarehouse [\"{\\\"sta_type\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("CALL statistic.GoodsStatistic.specUnmarketableQuery [\"{\\\"sta_type\\\":\\\"1\\\"}\"]", output);
        // The shop list names setting.Shop.mine as its delay_fill source and shop_id as its query
        // parameter.
        Assert.Contains("select#shop_list[qp=shop_id][delay_fill=setting.Shop.mine] = ", output);
    }
}
