using System;
using Xunit;

// Sales stock-out (stock/stock_sales) queries and the multi-logistics editor: package use (包装使用明细),
// pick shortages (拣货缺货记录), no-barcode picks (无码拣货记录), pick progress (拣货进度) and
// extra waybills for one stock-out (多物流单编辑).
public class SsCQueryTests
{
    const string Warehouses = "'setting.Warehouse.mine': [{'warehouse_id': 3, 'name': '主仓'}]";
    const string Carriers = "'setting.Logistics.salesAll': [{'logistics_id': 5, 'logistics_name': '顺丰', 'ebill_api': 0, 'logistics_type': 1},"
        + " {'logistics_id': 6, 'logistics_name': '中通', 'ebill_api': 1, 'logistics_type': 103}],"
        + " 'setting.Logistics.checkIsSupportParentWaybill': {'json_value': 'false'}";

    const string Allowed = ", 'setting.Logistics.checkAllowAppendWaybill': {'json_value': '``'}";

    static string Run(string calls, params string[] script)
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + calls + "}}"), script);
        Assert.DoesNotContain("\nERROR", output);
        return output;
    }

    // package use: the consign range defaults to today and the search sends it with the warehouse.
    [Fact]
    public void PackageQuerySearchesTodaysConsignsOfTheWarehouse()
    {
        var output = Run(Warehouses, "open StockSalesPackageQueryWindow", "set [qp=warehouse_id] 3", "click #btn_search", "quit");
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        Assert.Contains("CALL wms.stockout.Sales.packageQuery [\"{\\\"consign_from\\\":\\\"" + today + " 00:00:00\\\",\\\"consign_to\\\":\\\""
            + today + " 23:59:59\\\",\\\"warehouse_id\\\":\\\"3\\\"}\"]", output);
    }

    // pick shortages: by order, by spec when grouped, and the chart page when the chart is switched on.
    [Fact]
    public void PickLackQueriesDetailsBySpecAndAsChart()
    {
        var output = Run(Warehouses + ", 'system.Core.buildUrl': {'json_value': '`http://127.0.0.1/stock/sales/pick_lack_detail`'}",
            "open StockSalesPickLackWindow", "set #warehouse_id 3", "check [qp=group_by_spec]", "click #btn_search", "click #table_chart", "dump #chart_body", "quit");
        Assert.Contains("CALL wms.stockout.Sales.getPickLackDetail [\"{\\\"warehouse_id\\\":\\\"3\\\",\\\"group_by_spec\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.getPickLackDetailBySpec [\"{\\\"warehouse_id\\\":\\\"3\\\",\\\"group_by_spec\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL system.Core.buildUrl [\"/stock/sales/pick_lack_detail\",\"{\\\"warehouse_id\\\":\\\"3\\\",\\\"group_by_spec\\\":\\\"1\\\"}\",1]", output);
        Assert.Contains("HOST WebBrowser.Navigate http://127.0.0.1/stock/sales/pick_lack_detail", output);
    }

    // no-barcode picks: a caller's filters go to the query as given; a warehouse change searches again.
    [Fact]
    public void NoBarcodePicksQueryTheCallersFiltersThenTheChosenWarehouse()
    {
        var output = Run(Warehouses, "open StockSalesPickNoBarCodeWindow {\"warehouse_id\": 3, \"start_date\": \"2026-01-01\", \"end_date\": \"2026-01-02\"}",
            "set #warehouse_id 3", "quit");
        Assert.Contains("CALL wms.stockout.Sales.getNoBarRecode [\"{\\\"warehouse_id\\\":3,\\\"start_date\\\":\\\"2026-01-01\\\",\\\"end_date\\\":\\\"2026-01-02\\\"}\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.getNoBarRecode [\"{\\\"warehouse_id\\\":\\\"3\\\"}\"]", output);
    }

    // pick progress: a range over 90 days or an end without a start is refused; a valid range is sent.
    [Fact]
    public void PickScheduleRefusesBadRangesAndSendsAValidOne()
    {
        var output = Run(Warehouses, "open StockSalesPickScheduleQueryWindow",
            "set [qp=dl_from] 2026-01-01 00:00:00", "set [qp=dl_to] 2026-05-01 00:00:00", "click #btn_search",
            "set [qp=dl_to] 2026-02-01 00:00:00", "set [qp=pt_to] 2026-02-01 00:00:00", "click #btn_search",
            "set [qp=pt_from] 2026-01-15 00:00:00", "click #btn_search", "quit");
        Assert.Contains("ALERT 发货时间最大可选三个月内数据", output);
        Assert.Contains("ALERT 支付时间请选择开始时间", output);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(output, "CALL wms.PickSchedule.queryPickSchedule"));
        Assert.Contains("\\\"dl_from\\\":\\\"2026-01-01 00:00:00\\\",\\\"dl_to\\\":\\\"2026-02-01 00:00:00\\\"", output);
        Assert.Contains("\\\"pt_from\\\":\\\"2026-01-15 00:00:00\\\",\\\"pt_to\\\":\\\"2026-02-01 00:00:00\\\"", output);
    }

    // multi-logistics: the typed waybill, count, rule and remark are added to the stock-out and the dialog closes.
    [Fact]
    public void MultiLogisticsAddsTheTypedWaybills()
    {
        var output = Run(Carriers + Allowed, "open StockSalesMultiLogisticsWindow {\"stockoutID\": 11, \"logisticsID\": 5}",
            "set #count 3", "set #auto_inc_val 2", "set #logistics_no SF100", "set #weight 1.5", "set #remark r1", "click #btn_ok", "quit");
        Assert.Contains("CALL setting.Logistics.checkAllowAppendWaybill [\"[11]\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.addLogisticsOrder [11,5,\"1.5\",\"SF100\",3,0,2,\"r1\",0,0]", output);
        Assert.Contains("CLOSE StockSalesMultiLogisticsWindow", output);
    }

    // multi-logistics refusals: more waybills than the setting allows; a stock-out the server refuses closes the dialog.
    [Fact]
    public void MultiLogisticsRefusesTooManyWaybillsAndARefusedStockout()
    {
        var output = Run(Carriers + Allowed + ", 'setting.SysSetting.get': {'value': '2'}",
            "open StockSalesMultiLogisticsWindow {\"stockoutID\": 11, \"logisticsID\": 5}", "set #count 3", "click #btn_ok", "quit");
        Assert.Contains("ALERT 一次生成不得超过2单", output);
        Assert.DoesNotContain("addLogisticsOrder", output);
        output = Run(Carriers + ", 'setting.Logistics.checkAllowAppendWaybill': {'json_value': '`已发货`'}",
            "open StockSalesMultiLogisticsWindow {\"stockoutID\": 11, \"logisticsID\": 5}", "quit");
        Assert.Contains("ALERT 已发货", output);
        Assert.Contains("CLOSE StockSalesMultiLogisticsWindow", output);
    }
}
