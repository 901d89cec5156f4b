/*
 * Drives the sales query windows through HostRunner, the same way as the analysis tests. A JSON
 * map of canned results and a command script go in, and the returned transcript of CALL, ALERT,
 * OPEN, HOST and dump lines is asserted. Many windows build their filters from the qp fields, so a
 * query argument holds only what the script set, plus fixed mode or type keys. Chart clicks send
 * the same filter through system.Core.buildUrl with a chart path and then navigate the embedded
 * browser. Where a check fails, the test asserts the alert and the missing call.
 */
using Xunit;

// Statistic sales queries (sta-a, statistic/sta_sell): customer distribution, customer trade analysis with the
// customer goods summary, daily sales (by goods, shop, warehouse, date; virtual warehouses; platform goods), the
// sales rank, sales by time, the sales trend with its purchases, the suite sales collect, the other sales queries
// (discounts, below cost, titles, period trades, processing time) and the order lack gather with its analysis,
// lack trade details and purchase result list.
public class StaASellQueryTests
{
    /// <summary>
    /// Forwards to StaATests.Q, as in the analysis tests, for expected lines that embed a JSON
    /// argument.
    /// </summary>
    static string Q(string s) { return StaATests.Q(s); }
    const string Url = "'system.Core.buildUrl': {'json_value': '`http://127.0.0.1/stat`'}";

    [Fact]
    public void CustomerDistributionNeedsADateAndChartsTheShopChosen()
    {
        // Three searches walk through the checks. With no shop it alerts for the shop; with shop 4
        // but no date it alerts for the date. Only the third search queries.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Url + ", 'setting.Shop.mine': [{'id': 3, 'name': 'S3'}, {'id': 4, 'name': 'S4'}]}}"), "open CustomerDistributionWindow", "click #btn_search",
            "set [qp=shop_id] 4", "click #btn_search", "set [qp=consign_time] 2024-03-01", "click #btn_search", "click #table_chart", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择店铺", output);
        Assert.Contains("ALERT 请选择日期", output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statProvinceDaySellQueryByShop [\"{'shop_id':'4','consign_time':'2024-03-01'}\"]"), output);
        // The chart reuses the query filter, passing it after the chart path and followed by 1.
        // The navigation comes straight after the buildUrl call.
        Assert.Contains(Q("CALL system.Core.buildUrl [\"/stat/customerDistribution/show\",\"{'shop_id':'4','consign_time':'2024-03-01'}\",1]\nHOST WebBrowser.Navigate http://127.0.0.1/stat"), output);
    }

    [Fact]
    public void CustomerTradeAnalysisOpensTheCustomerGoodsSummaryAndRefusesARefreshWithoutDates()
    {
        // The search passes the date filter plus a null second argument. The refresh sends both
        // dates as separate strings. The row's detail link opens a modal window whose query adds
        // customer_id 42 from the row's customer_id, not its rec_id 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.StatSalesStatistic.queryStatCustomTradeAnalysis': [{'rec_id': 1, 'customer_id': 42, 'customer_no': 'C42'}]}}"),
            "open CustomerTradeAnalysisWindow", "set #start_date 2024-03-01", "set #end_date 2024-03-31", "click #btn_search", "click #btn_refresh",
            "click #trade_stat_list>tr[rec_id=1] #custom_trade_detail_stat", "close", "set #end_date", "click #btn_refresh", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.queryStatCustomTradeAnalysis [\"{'start_date':'2024-03-01','end_date':'2024-03-31'}\",null]"), output);
        Assert.Contains("CALL statistic.StatSalesStatistic.refreshStatCustomTradeAnalysis [\"2024-03-01\",\"2024-03-31\"]\nALERT 刷新任务已提交，请稍后查看", output);
        Assert.Contains(Q("OPEN CustomerTradeDetailStatWindow modal\nCALL statistic.StatSalesStatistic.queryStatCustomTradeDetail [\"{'start_date':'2024-03-01','end_date':'2024-03-31','customer_id':42}\"]"), output);
        // With end_date cleared, the refresh alerts about the time format instead of calling.
        Assert.Contains("ALERT 时间格式异常，请检查", output);
        // A single refresh call shows the second refresh never reached the server.
        Assert.Equal(1, HostRunner.Count(output, "refreshStatCustomTradeAnalysis"));
    }

    [Fact]
    public void DailySalesQueriesFollowTheirModeOrTimeType()
    {
        // Four windows in one run. Switching StatSalesDayWindow to mode 2 re-queries through
        // statSalesDayForWarehouse with the same start_date, and its chart uses the
        // /stat/sales_send/day path. The other windows each map their filter to their own method.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Url + "}}"),
            "open StatSalesDayWindow", "set #start_date 2024-03-01", "click #btn_search", "click #opt_query_mode>option[mode=2]", "click #table_chart",
            "open StatVirtualSalesDayWindow", "set #start_date 2024-03-01", "click #btn_search",
            "open StaVirtualWarehouseSpecDaySell", "set [qp=spec_no] SP1", "click #btn_search",
            "open StatApiGoodsWindow", "wait 20", "set [qp=type] 1", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesDay [\"{'start_date':'2024-03-01'}\"]"), output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesDayForWarehouse [\"{'start_date':'2024-03-01'}\"]"), output);
        Assert.Contains("CALL system.Core.buildUrl [\"/stat/sales_send/day\"", output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statVirtualSalesDay [\"{'start_date':'2024-03-01'}\"]"), output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statVirtualSpecDaysellQuery [\"{'spec_no':'SP1'}\"]"), output);
        // statSalesApiGoods runs with type '0' before the script sets a type. Once type is set to
        // 1, the query goes to statSalesApiGoodsForPayTime instead, so the type picks the method.
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesApiGoods [\"{'type':'0'}\"]"), output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesApiGoodsForPayTime [\"{'type':'1'}\"]"), output);
    }

    [Fact]
    public void SalesRankCountsGoodsWithoutLabelAndChartsTheRowChosen()
    {
        // Picking label option 0 sends goods_label '0', temp_goods_label '1' and
        // contain_no_goods_label true. Mode 1 adds type as a number.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Url + ", 'statistic.StatSalesStatistic.statSpecSalesRankByPay': [{'rec_id': 31, 'spec_no': 'SP31'}]}}"),
            "open StaSpecSalesRank", "click [qp=goods_label] option[value='0']", "click #opt_query_mode>option[mode=1]", "click #table_chart", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSpecSalesRankByPay [\"{'goods_label':'0','temp_goods_label':'1','type':1,'contain_no_goods_label':true}\"]"), output);
        // The chart adds spec_id 31, taken from the returned row's rec_id, to the query filter.
        Assert.Contains(Q("CALL system.Core.buildUrl [\"/stat/sales_send/sales_rank\",\"{'goods_label':'0','temp_goods_label':'1','type':1,'contain_no_goods_label':true,'spec_id':31}\",1]"), output);
    }

    [Fact]
    public void SalesByTimeNeedsAShopAndChartsTheGoodsChecked()
    {
        // The first search lacks a shop and alerts. After shop 3 is set, mode 2 queries with the
        // shop id as a string and type as a number.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Url + ", 'setting.Shop.mine': [{'id': 3, 'name': 'S3'}, {'id': 4, 'name': 'S4'}], 'statistic.StatSalesStatistic.statSalesTimeByGoods': [{'rec_id': 31, 'goods_id': 7}]}}"),
            "open StaSalesTimeWindow", "click #btn_search", "set [qp=shop_id] 3", "click #opt_query_mode>option[mode=2]", "set [qp=columns2_type] 2", "click #table_chart", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择店铺", output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesTimeByGoods [\"{'shop_id':'3','type':2}\"]"), output);
        // The chart sends goodsspec_ids '7' from the row's goods_id, not its rec_id 31. It also
        // sends columns1_type 1, which the script never set, and the columns2_type 2 chosen.
        Assert.Contains(Q("CALL system.Core.buildUrl [\"/stat/sales_send/sales_time\",\"{'shop_id':'3','type':2,'goodsspec_ids':'7','columns1_type':1,'columns2_type':2}\",1]"), output);
    }

    [Fact]
    public void SalesTrendColoursItsChangesAndBulkPurchasesTheCheckedSpecsOfAMainProvider()
    {
        // Row 31 has provider 9 and row 32 has provider 0. Bulk purchase is tried four times:
        // before any search, with nothing checked, after checking row 32, and after also checking
        // row 31. The first three each end in their own alert.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`stock_sellcount_use_custom_day`:0}'}, 'setting.Warehouse.mine': [{'id': 1, 'name': 'W1'}, {'id': 2, 'name': 'W2'}],"
            + " 'statistic.StaSalesTrend.query': [{'rec_id': 31, 'provider_id': 9, 'day_mom': '1.5', 'yesterday_mom': '-2', 'day7_mom': '0', 'day14_mom': '3', 'day30_mom': '-1', 'min_purchase_num': '12'},"
            + " {'rec_id': 32, 'provider_id': 0, 'day_mom': '1', 'yesterday_mom': '1', 'day7_mom': '1', 'day14_mom': '1', 'day30_mom': '1', 'min_purchase_num': '4'}],"
            + " 'purchase.PurchaseAlarm.insertPurchase': [{'purchase_no': 'CG01', 'provider_name': 'P9', 'provider_no': 'P9', 'goods_type_count': 1, 'goods_count': 12, 'goods_fee': 120}]}}"),
            "open StaSalesTrendWindow", "click #btn_bulk_purchase", "set #warehouse_id 2", "click #btn_search", "dump #sta_sales_trend_list>tr[rec_id=31]",
            "click #btn_bulk_purchase", "check #sta_sales_trend_list>tr[rec_id=32]", "click #btn_bulk_purchase", "check #sta_sales_trend_list>tr[rec_id=31]",
            "click #btn_bulk_purchase", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择一个仓库并重新计算", output);
        Assert.Contains(Q("CALL statistic.StaSalesTrend.query [\"{'warehouse_id':'2','temp_goods_label':'0','is_query_for_main_provider':false}\"]"), output);
        // Positive changes are red and negative ones green, as seen on day_mom 1.5 and
        // yesterday_mom -2.
        Assert.Contains("td[field=day_mom] (color:red) \"1.5\"\n    td[field=yesterday_mom] (color:green) \"-2\"", output);
        Assert.Contains("ALERT 请选择要采购的货品", output);
        Assert.Contains("ALERT 请选择有主供应商信息的单品进行采购单生成", output);
        // The purchase goes to warehouse 2 and holds only row 31. min_purchase_num '12' becomes
        // the number 12.0, and purchase_page is fixed.
        Assert.Contains(Q("CALL purchase.PurchaseAlarm.insertPurchase [2,\"[{'provider_id':9,'spec_id':31,'num':12.0,'purchase_page':'purchaseDayWarning'}]\"]"), output);
        // The returned purchase rows fill the error list, and the first row is marked first.
        Assert.Contains("td[field=purchase_no][first] \"CG01\"", output);
    }

    [Fact]
    public void SuiteSalesCollectPicksItsQueryByGroupingAndTimeAndSearchesImportedNumbers()
    {
        // No canned results are given. Grouping 2 with time type 2 goes to
        // queryShopWarehouseByTrade, and grouping 3 with time type 1 goes to queryByConsign. Only
        // time_type enters the filter.
        var output = HostRunner.Run("{}", "open StaSuiteSalesCollectWindow", "set #sta_type 2", "set #sta_time_type 2", "click #btn_search",
            "dump td[hf='sum_cost_weight_price']", "set #sta_type 3", "set #sta_time_type 1", "click #btn_search",
            "click #btn_search_by_suite_no", "set [field=tids_separator] 3", "set #src_tids SU1,SU2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.SuiteSalesCollectQuery.queryShopWarehouseByTrade [\"{'time_type':'2'}\"]"), output);
        // Under grouping 2, the weighted cost column header gets an explanatory title.
        Assert.Contains("[title=统计时间内单个成本（多仓加权平均）*实际付款量]", output);
        Assert.Contains(Q("CALL statistic.SuiteSalesCollectQuery.queryByConsign [\"{'time_type':'1'}\"]"), output);
        // With separator option 3, the imported text SU1,SU2 is split at the comma into a
        // query_suite_no list sent to queryByConsign.
        Assert.Contains(Q("CALL statistic.SuiteSalesCollectQuery.queryByConsign [\"{'query_suite_no':['SU1','SU2']}\"]"), output);
    }

    [Fact]
    public void OtherSalesQueriesSendTheFiltersTyped()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Url + "}}"),
            "open StaDiscountWindow", "set #start_date 2024-01-01", "click #btn_search",
            "open StatSalesBelowGoodsCostWindow", "set [qp=trade_no] T3", "click #btn_search",
            "open StatSalesTitleWindow", "set [qp=title] abc", "click #btn_search",
            "open PeriodTradeDetailWindow", "wait 20", "set [qp=trade_no] T2", "click #btn_search",
            "open StatSalesUsingTimeDetail", "set [qp=trade_no] T1", "click #btn_search",
            "open StatSalesUsingTime", "set #sta_type 2", "dump #shop_list", "set #start_date 2024-01-01", "click #table_chart", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statDiscount [\"{'start_date':'2024-01-01'}\"]"), output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesBelowCost [\"{'trade_no':'T3'}\"]"), output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.queryStatSalesTitle [\"{'title':'abc'}\"]"), output);
        // PeriodTradeDetailWindow queries with an empty filter before trade_no is set, then again
        // with it.
        Assert.Contains("CALL sales.TradeQuery.periodDetailQuery [\"{}\"]", output);
        Assert.Contains(Q("CALL sales.TradeQuery.periodDetailQuery [\"{'trade_no':'T2'}\"]"), output);
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesUsingTimeDetail [\"{'trade_no':'T1'}\"]"), output);
        // sta_type 2 sends type as the string '2' to the by-warehouse method, and the shop list is
        // displayed.
        Assert.Contains(Q("CALL statistic.StatSalesStatistic.statSalesUsingTimeByWarehouse [\"{'type':'2'}\"]"), output);
        Assert.Contains("span#shop_list[display]", output);
        // The chart sends start_date with type as the number 0.
        Assert.Contains(Q("CALL system.Core.buildUrl [\"/stat/sales_send/using_time\",\"{'start_date':'2024-01-01','type':0}\",1]"), output);
    }

    [Fact]
    public void LackGatherSearchesStartsTheAnalysisAndListsLackTradesAndPurchaseResults()
    {
        // getMessage's text becomes the title's tooltip on opening. The SP1 search queries by
        // spec. btn_analyse opens StaWayWindow, where time type, shop and start date are chosen
        // before saving.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Shop.mine': [{'id': 3, 'name': 'S3'}, {'id': 4, 'name': 'S4'}], 'statistic.StaTradeGatherLack.getMessage': {'json_value': '`付款时间 2024-03-01`'},"
            + " 'statistic.StaTradeGatherLack.startStaTradeGatherLack': {'json_value': '`ok`'},"
            + " 'statistic.StaTradeGatherLack.createPurchaseOnSearch': [{'detail': '{`spec_no`:`SP1`,`msg`:`已生成`}'}]}}"),
            "open StaTradeGatherQueryWindow", "dump #title", "set [qp=spec_no] SP1", "click #btn_search", "click #btn_analyse", "set #sta_time_type 2",
            "set [qp=shop_id] 3", "set #start_date 2024-03-01 00:00:00", "click #btn_save", "dump #title",
            "click #btn_show_lack_trade", "close", "click #opt_all_purchase", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#title[title=付款时间 2024-03-01]", output);
        Assert.Contains(Q("CALL statistic.StaTradeGatherLack.getTradeGatherInfoBySpec [\"{'spec_no':'SP1'}\"]"), output);
        // Saving closes StaWayWindow with 1 before the analysis starts.
        Assert.Contains("CLOSE StaWayWindow 1\nCALL statistic.StaTradeGatherLack.startStaTradeGatherLack", output);
        // The start argument is JSON held inside a JSON string, so its quotes show up doubly
        // escaped. It carries type 2, the typed start date, shopids [3] and status 1.
        Assert.Contains("\\\"type\\\":2,\\\"startdate\\\":\\\"2024-03-01 00:00:00\\\"", output);
        Assert.Contains("\\\"shopids\\\":[3],\\\"status\\\":1}\"]\nALERT 服务器已开始数据统计，此操作较为耗时，请注意消息提示！", output);
        // After the analysis starts, the title shows the chosen time type and the start of the
        // range.
        Assert.Contains("span#title[title=统计方式：下单时间 | 最后统计日期范围：2024-03-01 00:00:00 - ", output);
        Assert.Contains(Q("CALL statistic.StaTradeGatherLack.getLackTradeDetail [\"{'operator_id':1}\"]"), output);
        // Purchasing all sends the current spec_no filter. The JSON in each returned row's detail
        // is spread into columns, so msg shows the message.
        Assert.Contains("CALL statistic.StaTradeGatherLack.createPurchaseOnSearch [{\"spec_no\":\"SP1\"}]", output);
        Assert.Contains("td[field=msg] \"已生成\"", output);
    }
}
