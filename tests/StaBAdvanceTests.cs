/*
 * Tests the advanced analysis screens through scripted HostRunner sessions with canned settings
 * and results. They cover the weight sections and chart switching of the delivery analysis and the
 * time window and range checks of the custom sections dialog. They also cover the masks and totals
 * of the package and order goods analyses, the reservation of the goods relation refresh, and the
 * refund and shelving queries. Dates that depend on the session are built from
 * HostRunner.SessionNow, and the section dialog test follows the machine's clock.
 */
using System;
using Xunit;

// Statistic advanced analyses (sta_advance): delivery logistics by weight section and its custom
// sections, the order goods and send package analyses with their query model, refund analysis,
// refund daily figures, refund stock-in details, goods relations and shelving.
public class StaBAdvanceTests
{
    /// <summary>
    /// Canned section value 1 with a count of 2, which gives two weight columns per figure: below
    /// 1kg and 1kg and over.
    /// </summary>
    const string Sections = "'setting.SysSetting.get [\\'original_weight_section_value\\']': {'value': '1'}, 'setting.SysSetting.get [\\'original_weight_section_num\\']': {'value': '2'}";

    [Fact]
    public void DeliveryLogisticsSearchesByWeightSectionsAndSwitchesBetweenListAndChart()
    {
        // A start date is typed and searched, and the list and chart views are then switched in
        // mode 0 and again in mode 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Sections + @", 'system.Core.buildUrl': {'json_value': '`http://erp.local/chart`'},
            'statistic.DeliveryLogisticsAnalysis.getResultByWeight': [{'logistics_name': '顺丰', 'package_num': 3}]}}"),
            "open DeliveryLogisticsAnalysisWindow", "set [qp=start_date] 2026-12-01", "click #btn_search", "dump #logistics_list",
            "click #table_chart", "dump #chart_body", "click #opt_query_mode>option[mode=2]", "click #table_chart", "dump #chart_body", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With value 1 and count 2, the list is attached with a package count, a postage cost and
        // a cost share for each of the two sections.
        Assert.Contains("XCALL table#logistics_list attach2 [\"statistic.DeliveryLogisticsAnalysis.getResultByWeight\",{\"package_num1\":\"0--1kg包裹数量\",\"package_num2\":\">=1kg包裹数量\","
            + "\"postage_cost1\":\"0--1kg邮费成本\",\"postage_cost2\":\">=1kg邮费成本\",\"postage_cost_percent1\":\"0--1kg邮费成本占比\",\"postage_cost_percent2\":\">=1kg邮费成本占比\"}]", output);
        Assert.Contains("CALL statistic.DeliveryLogisticsAnalysis.getResultByWeight [\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\"]", output);
        Assert.Contains("td[field=logistics_name] \"顺丰\"", output);
        Assert.Contains("CALL system.Core.buildUrl [\"/delivery/logistic/analyse/show_delivery_chart\",\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\",1]\nHOST WebBrowser.Navigate http://erp.local/chart", output);
        // In mode 0 the chart click builds the delivery chart URL and shows the chart body.
        Assert.Contains("div#chart_body[style=display:none] (display:block)", output);
        Assert.Contains("CALL system.Core.buildUrl [\"/delivery/logistic/analyse/show_logistic_warehouse_delivery_chart\"", output);
        Assert.Contains("CALL statistic.DeliveryLogisticsAnalysis.getResultByLogisticAndWarehouse [\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\"]", output);
        // In mode 2 the list queries by carrier and warehouse, the chart URL changes, and the
        // chart body is hidden again.
        Assert.Contains("div#chart_body[style=display:none] (display:none)", output);
    }

    [Fact]
    public void CustomSectionsAreSetOnlyByDayWithinRangeAndWhenChanged()
    {
        // The stored section value 0.5 and count 4 are loaded. Saving them unchanged is refused, 0
        // and 101 are out of range, and 1.5 is accepted.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.get [\'new_weight_section_value\']': {'value': '0.5'},
            'setting.SysSetting.get [\'new_weight_section_num\']': {'value': '4'}}}"),
            "open CustomSectionSettingWindow", "click #btn_save", "set [qp=weight_value] 0", "click #btn_save", "set [qp=weight_value] 101", "click #btn_save",
            "set [qp=weight_value] 1.5", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The dialog goes by the machine's clock: settings are open from 8 to 20 o'clock only.
        if (DateTime.Now.Hour < 8 || DateTime.Now.Hour > 20)
        {
            // Outside the open hours, all four saves get the closed alert and nothing is written.
            Assert.Equal(4, HostRunner.Count(output, "ALERT 当前时间暂未开放设置，请等待"));
            Assert.DoesNotContain("CALL setting.SysSetting.set", output);
            return;
        }
        Assert.Contains("ALERT 重量区间值和重量区间的数量以及取值类型暂未修改，请重新设置新值！", output);
        Assert.Equal(2, HostRunner.Count(output, "ALERT 重量区间值需要大于0,小于等于100,请重新设置"));
        // The accepted save writes the value as text, the count as 4 and the type as 0, then
        // closes the dialog.
        Assert.Contains("CALL setting.SysSetting.set [\"new_weight_section_value\",\"1.5\",\"system\"]\nCALL setting.SysSetting.set [\"new_weight_section_num\",4,\"system\"]\n"
            + "CALL setting.SysSetting.set [\"new_weight_section_type\",0,\"system\"]\nALERT 设置成功\nCLOSE CustomSectionSettingWindow", output);
    }

    [Fact]
    public void PackageAndOrderGoodsAnalysesNeedFieldsOrStatisticsAndTotalTheirDataColumns()
    {
        // The send package masks are loaded as 1 and 3, and the order goods masks as 4 and 1. Both
        // windows pass through the search model dialog before searching. Across the two windows,
        // the field alert is expected three times.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.get [\'sta_packager_analysis_group_mask\']': {'value': '1'},
            'setting.SysSetting.get [\'sta_packager_analysis_data_mask\']': {'value': '3'},
            'statistic.AdvanceAnalysisStatistic.newSendPackagerAnalysis': [{'logistics_id': '顺丰', 'num': 2, 'receivable': '10.5'}, {'logistics_id': '圆通', 'num': 3, 'receivable': '4'}],
            'setting.SysSetting.get [\'sta_order_goods_analysis_group_mask1\']': {'value': '4'}, 'setting.SysSetting.get [\'sta_order_goods_analysis_data_mask\']': {'value': '1'},
            'statistic.AdvanceAnalysisStatistic.newOrderGoodsAnalysis': [{'shop_id': '淘宝店', 'num': 2}, {'shop_id': '京东店', 'num': 3}]}}"),
            "open SendPackAnalysisWindow", "click #btn_search", "click #search_model", "set [qp=search_type] 1", "click #btn_save",
            "click #btn_search", "dump #trade_list>tfoot>tr", "click #btn_analyse",
            "open OrderGoodsAnalysisWindow", "click #btn_search", "click #search_model", "set [qp=search_type] 1", "click #btn_save",
            "set #time_from 2026-12-01 00:00:00", "click #btn_search", "dump #trade_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Equal(3, HostRunner.Count(output, "ALERT 请选择要查询的字段"));
        // The loaded send package masks go out as groupmask 1 and datamask 3.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.newSendPackagerAnalysis [\"{\\\"groupmask\\\":1,\\\"datamask\\\":3}\"]", output);
        // The footer leaves the group column empty and totals the data columns: num 2+3 = 5 and
        // receivable 10.5+4 = 14.5.
        Assert.Contains("  td[field=logistics_id][group_by]\n  td[field=num] \"5\"\n  td[field=receivable] \"14.5\"", output);
        // The order goods call sends the typed start time with maskgroup1 2, maskgroup2 0 and
        // maskdata 1.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.newOrderGoodsAnalysis [\"{\\\"time_from\\\":\\\"2026-12-01 00:00:00\\\",\\\"maskgroup1\\\":2,\\\"maskgroup2\\\":0,\\\"maskdata\\\":1}\"]", output);
        Assert.Contains("tr.header\n      td[hf=shop_id] \"店铺\"\n      td[hf=num] \"数量\"", output);
        Assert.Contains("td[field=shop_id][group_by] \"京东店\"", output);
        // Its footer totals num as 2+3 = 5.
        Assert.Contains("    td[field=shop_id][group_by]\n    td[field=num] \"5\"", output);
    }

    [Fact]
    public void GoodsRelationReservationNeedsBothDatesOfAPeriodAndItsSearchAWarehouse()
    {
        // The end-date button is clicked and analyse is tried with no start date and then with no
        // end date. The first full confirm is answered no and the second is confirmed by default.
        // Search without a warehouse is refused, and with warehouse 2 it queries.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}]}}"),
            "open StockGoodsRelationAnalyseWindow", "click #btn_statistics_end_date", "click #btn_analyse", "set #statistics_start_date 2026-12-01", "click #btn_analyse",
            "set #statistics_end_date 2026-12-09", "answer no", "click #btn_analyse", "click #btn_analyse", "dump #btn_analyse", "dump #btn_statistics_end_date",
            "click #btn_search", "set #warehouse_id 2", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请设置统计开始日期，或取消统计截止日期", output);
        Assert.Contains("ALERT 请设置统计截止日期，或取消统计截止日期", output);
        Assert.Contains("CONFIRM 确认统计开始时间：2026-12-01 截止时间：2026-12-09 -> no", output);
        // Exactly one registration goes out, since the first confirm was refused.
        Assert.Equal(1, HostRunner.Count(output, "CALL statistic.AdvanceAnalysisStatistic.registerRefreshStockoutGoodsRelation"));
        Assert.Contains("CONFIRM 确认统计开始时间：2026-12-01 截止时间：2026-12-09 -> yes\nCALL statistic.AdvanceAnalysisStatistic.registerRefreshStockoutGoodsRelation [\"2026-12-01\",\"2026-12-09\"]", output);
        // Once reserved, the analyse button shows the reserved caption with its icon.
        Assert.Contains("(background-image:url(/theme/menu-ico/fix.png)) \"已预约\"", output);
        Assert.Contains("button#btn_statistics_end_date[type=0] \"设置预约时间段\"", output);
        Assert.Contains("> click #btn_search\nALERT 请选择仓库", output);
        Assert.Contains("CALL setting.SysSetting.get [\"refresh_stockout_goods_relation_datetime2\"]", output);
        // With warehouse 2 chosen, the search reads the refresh time setting and queries with the
        // warehouse.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.goodsRelationAnalysis [\"{\\\"warehouse_id\\\":\\\"2\\\"}\"]", output);
    }

    [Fact]
    public void RefundReportsQueryByTheirModeTypeAndImportedNumbers()
    {
        // The expected dates come from the session's own clock, so they match the window defaults
        // on any day.
        var today = HostRunner.SessionNow.ToString("yyyy-MM-dd");
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '二仓'}], 'setting.Shop.mine': [{'id': 5, 'name': '淘宝店'}]}}"),
            "open RefundGoodsAnalyseWindow", "set #analyse_type 4", "open SellBackDailyWindow", "set [qp=shop_id] 5", "click #btn_search",
            "open SellBackOrderStockinDetailWindow", "click #btn_search_by_refund_id", "set #src_tids R1", "click #btn_save",
            "click #opt_query_mode>option[mode=0]", "click #btn_search", "dump #sales_refund_order_detail_list>tr.header",
            "open StockShelveAnalyseWindow", "wait 20", "set #warehouse_id 2", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Analyse type 4 queries the whole of the session's current day.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.refundGoodsAnalysisByOperatorAndReason [4,\"" + today + " 00:00:00\",\"" + today + " 23:59:59\"]", output);
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.staSellBackDailyByShop [\"{\\\"shop_id\\\":\\\"5\\\"}\"]", output);
        // After the import window closes with 1, the query sends the default range from 32 days
        // back to today, the kind 2 and the imported refund numbers as a JSON array string.
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL statistic.SellBackOrderStockinDetail.staSellbackOrderStockInDetail [\"{\\\"statistic_from\\\":\\\""
            + HostRunner.SessionNow.AddDays(-32).ToString("yyyy-MM-dd") + " 00:00:00\\\",\\\"statistic_to\\\":\\\"" + today + " 23:59:59\\\"}\",2,\"[\\\"R1\\\"]\"]", output);
        // Mode 0 queries the dynamic detail with empty params.
        Assert.Contains("CALL statistic.SellBackOrderStockinDetail.dynSellbackOrderStockInDetail [\"{}\"]", output);
        Assert.Contains("[title=正常退货入库单据的入库审核时间或预入库单关联的时间] \"统计时间\"", output);
        // Shelving is queried with empty params after the wait, and again with the warehouse once
        // warehouse 2 is chosen.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.shelveAnalysis [\"{}\"]", output);
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.shelveAnalysis [\"{\\\"warehouse_id\\\":\\\"2\\\"}\"]", output);
    }
}
