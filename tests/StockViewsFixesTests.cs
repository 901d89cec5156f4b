using Xunit;

// Stock screens whose views now hold what their classes read: the goods stock query's warning row, list headers
// that binds and clears keep, the QC record's dates, the position count dialogs' rows and a new batch's count.
public class StockViewsFixesTests
{
    [Fact]
    public void TheStockWarningRowShowsItsCountsAndAClickedItemFiltersTheList()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.StockSpec.queryStockGoodsWarning': {'json_value': '{`presale_shortage_num`:4,`inventory_backlog_num`:5,`sell_out_num`:6,`class_return_rate_red`:7,`class_return_rate_alert`:8,`overtime_sku_count`:9,`overtime_and_lack_sku_count`:3}'},
            'setting.SysSetting.getBatch': {'json_value': '{`refresh_stat_goods_class_return_rate_alarm_red_rate`:`30`,`refresh_stat_goods_class_return_rate_alarm_alert_rate`:`20`}'},
            'wms.StockSpec.queryStockGoodsForSku': [{'rec_id': 1, 'spec_no': 'S1'}, {'rec_id': 2, 'spec_no': 'S2'}]}}"),
            "open StockGoodsQueryWindow", "wait 50", "click #ysqh", "click #kcjy", "click #thl", "click #cqdd", "click #sq", "dump #dashboards", "dump #total_count", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("> click #sq\nCALL wms.StockSpec.queryStockGoodsForSku [\"{\\\"stock_goods_warning\\\":\\\"3\\\"}\"]", output);
        Assert.Contains("> click #cqdd\nCALL wms.StockSpec.queryStockGoodsForSku [\"{\\\"stock_goods_warning\\\":\\\"6\\\"}\"]", output);
        Assert.Contains("span#sq_num \"6\"", output);
        Assert.Contains("span#thl_red_rate \"30\"", output);
        Assert.Contains("span#thl_alert_rate \"20\"", output);
        Assert.Contains("span#cc_lack_num \"3\"", output);
        Assert.Contains("#total_count = 2", output);
    }
}
