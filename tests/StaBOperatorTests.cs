/*
 * Exercises the operator reports through scripted HostRunner sessions and checks the service calls
 * and alerts that appear in the transcript. The first test starts from one link profit row and
 * follows it into its shop profit detail, its SKU analysis, the manual data refresh, the API SKU
 * export and the new shop profit report. The second test covers the class return rate settings:
 * only changed keys are written, and a refresh with unsaved changes first asks whether to save
 * them.
 */
using Xunit;

// Statistic operator reports (sta_operator): the link profit report with its shop profit detail,
// SKU analysis and SKU exports, the new shop profit report, and the class return rates with their
// settings.
public class StaBOperatorTests
{
    [Fact]
    public void LinkProfitRowsOpenTheirShopProfitDetailAndSkuAnalysisForTheRowsGoodsAndDates()
    {
        // The fixture gives exactly one profit row, with shop 5 and goods G1. Every later detail
        // call is expected to carry these values.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 5, 'name': '淘宝店'}],
            'setting.SysSetting.getBatch': {'json_value': '{`refresh_stat_operator_analyze_time`:0,`stat_link_profit_show_refresh_btn`:`true`}'},
            'statistic.OperatorAnalyze.queryLinkProfits': [{'rec_id': 1, 'shop_id': 5, 'api_goods_id': 'G1', 'show_date': '2026-12-01至2026-12-07', 'profit': '9.5', 'type': 1}],
            'statistic.OperatorAnalyze.queryInfo': {'json_value': '{`head`:[`项目`,`金额`],`datas`:[[`销售额：`,`100`],[`a-b-退款`,null]]}'}}}"),
            "open StatLinkProfitWindow", "click #link_info", "wait 20", "check #profit_list>tr[rec_id=\"1\"]", "click #profit_list>tr[rec_id=\"1\"]",
            "click #link_info", "dump #profit_list", "close", "click #sku_analyze", "close",
            "click #btn_refresh", "set #refresh_start_date 2026-12-01", "set #refresh_end_date 2026-12-02", "click #btn_refresh",
            "click #btn_export_api_sku", "set [qp=goods_id] G1", "click #btn_search", "close",
            "open StaShopProfitNewWindow", "set [qp=shop_id] 5", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Before any row is checked, the link detail button only raises an alert ("select the data
        // to operate on") and calls nothing.
        Assert.Contains("> click #link_info\nALERT 请选择要操作的数据", output);
        Assert.Contains("CALL statistic.OperatorAnalyze.queryLinkProfits [\"{\\\"type\\\":\\\"1\\\",\\\"is_collect\\\":\\\"1\\\"}\"]", output);
        // The platform SKU detail receives the row's show_date, shop_id, type, api_goods_id and
        // profit, in that order. Traced from the fixture row these are "2026-12-01至2026-12-07", 5,
        // 1, "G1" and "9.5".
        Assert.Contains("CALL statistic.OperatorAnalyze.getPlatformSkuDetail [\"2026-12-01至2026-12-07\",5,1,\"G1\",\"9.5\"]", output);
        Assert.Contains("OPEN StaShopProfitWindow modal", output);
        // The shop profit detail opens as a modal and queries with the row's shop, type and goods,
        // plus table_type 1.
        Assert.Contains("CALL statistic.OperatorAnalyze.queryInfo [\"{\\\"shop_id\\\":\\\"5\\\",\\\"type\\\":\\\"1\\\",\\\"table_type\\\":\\\"1\\\",\\\"goods_id\\\":\\\"G1\\\"}\"]", output);
        Assert.Contains("tr#tr_data[bgcolor=#CBCBCB]\n      td[field=项目][data_type=string] \"销售额：\"", output);
        // The datas row labelled a-b-退款 is expected to render as 退款 with process=b.exe, and its
        // null amount as 0.0000.
        Assert.Contains("tr#tr_data[bgcolor].dll[process=b.exe]\n      td[field=项目][data_type=string] \"退款\"\n      td[field=金额][data_type=string] \"0.0000\"", output);
        Assert.Contains("OPEN SkuAnalyzeWindow modal\nCALL setting.Shop.mine []\nCALL statistic.OperatorAnalyze.skuAnalyze [\"{\\\"shop_id\\\":\\\"5\\\",\\\"type\\\":\\\"1\\\",\\\"goods_id\\\":\\\"G1\\\"}\"]", output);
        // The first refresh click, with no dates filled, alerts "time format abnormal". Once both
        // dates are set, the second click submits manualFixOperaStatistic with the start and end
        // dates.
        Assert.Contains("> click #btn_refresh\nALERT 时间格式异常，请检查", output);
        Assert.Contains("CALL statistic.OperatorAnalyze.manualFixOperaStatistic [\"2026-12-01\",\"2026-12-02\"]\nALERT 刷新任务已提交，请稍后查看", output);
        // The API SKU window loads with an empty filter. It then queries again with the goods_id
        // typed into it.
        Assert.Contains("OPEN ApiSkuWindow modal\nCALL statistic.OperatorAnalyze.queryApiSku [\"{}\"]", output);
        Assert.Contains("CALL statistic.OperatorAnalyze.queryApiSku [\"{\\\"goods_id\\\":\\\"G1\\\"}\"]", output);
        Assert.Contains("CALL statistic.OperatorAnalyze.shopStat [\"{}\"]", output);
        Assert.Contains("CALL statistic.OperatorAnalyze.shopStat [\"{\\\"shop_id\\\":\\\"5\\\"}\"]", output);
    }

    [Fact]
    public void ReturnRateSettingsSaveOnlyChangedKeysAndRefreshAsksToSaveThemFirst()
    {
        // The fixture gives a start time and a 30-day period. The script deletes the end time,
        // changes the day to 15, declines the save-first prompt and then saves by hand.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value':
            '{`refresh_stat_goods_class_return_rate_start_time`:`2026-12-01`,`stat_goods_class_return_rate_day`:`30`}'}}}"),
            "open StatGoodsClassReturnRateWindow", "wait 20", "click #btn_setting_rate_day", "set [key=stat_goods_class_return_rate_day] 15",
            "key [key=refresh_stat_goods_class_return_rate_end_time] Delete", "answer no", "click #btn_refresh", "click #btn_save",
            "click #btn_setting_rate_day", "set [key=stat_goods_class_return_rate_day] 20", "click #btn_refresh", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL statistic.OperatorAnalyze.queryGoodsClassReturnRate []", output);
        // Only the changed keys are written: the cleared end time goes out as 0000-00-00 and the
        // day as the number 15. The unchanged start time is never sent, and a declined prompt runs
        // no refresh.
        Assert.Contains("CONFIRM 有配置修改未保存，保存后刷新？ -> no\n> click #btn_save\n"
            + "CALL setting.SysSetting.set [\"refresh_stat_goods_class_return_rate_end_time\",\"0000-00-00\",\"\"]\n"
            + "CALL setting.SysSetting.set [\"stat_goods_class_return_rate_day\",15,\"\"]\nCLOSE StatGoodsClassReturnRateSettingWindow 1", output);
        // The second prompt has no scripted answer and is recorded as yes. The window therefore
        // saves the new day before it refreshes, and the count of 1 shows that the declined first
        // refresh never ran.
        Assert.Contains("CONFIRM 有配置修改未保存，保存后刷新？ -> yes\nCALL setting.SysSetting.set [\"stat_goods_class_return_rate_day\",20,\"\"]\n"
            + "CALL statistic.OperatorAnalyze.refGoodsClassReturnRate []\nALERT 刷新任务已提交", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL statistic.OperatorAnalyze.refGoodsClassReturnRate"));
    }
}
