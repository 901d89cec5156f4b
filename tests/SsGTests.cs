using Xunit;

// Sales stock-out (ss-g): the missed-scan statistics (漏单数据统计) and multi-operator packing and consigning
// (多人打包发货).
public class SsGTests
{
    [Fact]
    public void MissedScanStatisticsDeletesOnlyTheCheckedLogisticsNumbers()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.Sales.getMissingValidationData': [" +
            "{'picklist_no': 'P1', 'logistics_no': 'L1', 'stockout_id': 11}, {'picklist_no': 'P1', 'logistics_no': 'L2', 'stockout_id': 12}]}}"),
            "open StockSalesMissingValidationWindow", "click #btn_delete", "check #trade_list > tr[data-logistics_no=L2]", "click #btn_delete",
            "dump #trade_list", "click #btn_clean", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getMissingValidationData [\"{\\\"isnowdate\\\":\\\"\\\"}\"]", output);
        // Nothing checked: refused before anything is sent.
        Assert.Contains("> click #btn_delete\nALERT 请选择需要删除的单据\n", output);
        Assert.Contains("CALL wms.stockout.Sales.deleteMissingValidationDataByLogisticsNo [\"[\\\"L2\\\"]\",1]", output);
        Assert.Contains("data-logistics_no=L1", output);
        Assert.DoesNotContain("data-logistics_no=L2", output.Substring(output.IndexOf("> dump")));
        Assert.Contains("CALL wms.stockout.Sales.cleanMissingValidationData []", output);
    }

    [Fact]
    public void MultiOperatorConsignAsksForItsBarcodeSettingsAndLoadsThePackers()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Employee.getByRole': [{'employee_no': 'E1', 'employee_id': '3'}]}}"),
            "open StockSalesMultipleConsignWindow", "wait 20", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Employee.getByRole [\"packager;consigner\"]", output);
        Assert.Contains("ALERT 请设置出错解除码\nALERT 请设置多人打包发货条码指令\n", output);
    }
}
