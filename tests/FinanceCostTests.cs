using Xunit;

// Finance costs: stock costs and their editors, planned costs, specific costs, historical costs,
// cost and incoming records, the profit report and profit projects, the virtual-number bill,
// serial-number out costs and the redirect page.
public class FinanceCostTests
{
    const string StockRows = @"""finance.StockCost.query"": [
        {""rec_id"": 3, ""spec_id"": 9, ""warehouse_id"": 0, ""defect"": 0, ""spec_no"": ""A1"", ""goods_name"": ""衬衫"", ""spec_name"": ""红"", ""planned_cost"": ""10"", ""avg_cost"": ""9.5""},
        {""rec_id"": 4, ""spec_id"": 10, ""warehouse_id"": 0, ""defect"": 1, ""spec_no"": ""A2"", ""goods_name"": ""衬衫"", ""spec_name"": ""蓝"", ""planned_cost"": ""0"", ""avg_cost"": ""7""}]";

    [Fact]
    public void StockCostPlannedCostEditRefusesAnUnchangedCostAndAsksBeforeABigChange()
    {
        var output = HostRunner.Run("{\"calls\": {" + StockRows + "}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id=\"3\"]", "dblclick #stock_cost_list>tr[rec_id=\"3\"]>td",
            "click #btn_save", "set [field=cost] 13", "answer no", "click #btn_save", "set [field=cost] 10.5", "set [field=remark] 调价", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.StockCost.query [\"{\\\"avg_cost_type\\\":\\\"-1\\\",\\\"planned_cost_type\\\":\\\"-1\\\",\\\"compare_type\\\":\\\"-1\\\",\\\"show_warehouse_deleted\\\":\\\"0\\\",\\\"warehouse_id\\\":\\\"0\\\",\\\"show_warehouse_deleted_spec\\\":\\\"\\\"}\"]", output);
        Assert.Contains("ALERT 成本无变化，无需保存", output);
        Assert.Contains("CONFIRM 成本价改动幅度比较大,确定修改吗? -> no", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.StockCost.adjustPlannedPrice"));
        Assert.Contains("CALL finance.StockCost.adjustPlannedPrice [0,9,0,\"10.5\",0,\"调价\"]\nCLOSE StockCostEditWindow 1\nCALL finance.StockCost.batchQuery [\"[3]\"]", output);
    }

    [Fact]
    public void StockCostBatchEditAppliesTheLastEditToEveryRowAndSavesAverageCosts()
    {
        var output = HostRunner.Run("{\"calls\": {" + StockRows + "}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id]", "click #mnu_modify_avgcost",
            "set tr>td>edit[field=avg_cost] 8", "click #btn_apply_all", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.StockCost.batchUpdateAvgCost [\"[{\\\"warehouse_id\\\":null,\\\"spec_id\\\":\\\"9\\\",\\\"defect\\\":false,\\\"avg_cost\\\":\\\"8\\\",\\\"remark\\\":\\\"\\\"},"
            + "{\\\"warehouse_id\\\":null,\\\"spec_id\\\":\\\"10\\\",\\\"defect\\\":true,\\\"avg_cost\\\":\\\"8\\\",\\\"remark\\\":\\\"\\\"}]\"]", output);
        Assert.Contains("CLOSE StockCostListEditWindow 1\nCALL finance.StockCost.batchQuery [\"[3,4]\"]", output);
    }

    [Fact]
    public void MultiWarehouseCostsNeedAWarehouseBeforeAnythingIsSaved()
    {
        var output = HostRunner.Run("{\"calls\": {\"setting.SysSetting.get\": {\"value\": \"1\"}, " + StockRows + "}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id=\"4\"]",
            "click #mnu_adjust_planned", "click #btn_save", "close",
            "dblclick #stock_cost_list>tr[rec_id=\"4\"]>td", "click #btn_save", "quit");
        Assert.Contains("ALERT A2请选择仓库", output);
        Assert.Contains("ALERT 请选择仓库", output);
        Assert.DoesNotContain("CALL finance.StockCost.batchAdjustPlannedPrice", output);
        Assert.DoesNotContain("CALL finance.StockCost.adjustPlannedPrice", output);
    }

    [Fact]
    public void StockCostChangeTabsQueryTheirChangeTypeAndAverageCostCopyListsFailures()
    {
        var output = HostRunner.Run("{\"calls\": {" + StockRows + @", ""goods.GoodsSpec.get"": {""spec_no"": ""A1"", ""goods_name"": ""衬衫""},
            ""finance.StockCost.transferAvgCost"": [{""order_id"": 2, ""order_no"": ""二号仓"", ""error"": ""仓库已有成本""}]}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id=\"3\"]", "click #mnu_cost_change",
            "dump #spec_info", "click #bottom_tabs>.strip>[panel=stock_cost_diff_list]", "set [qp=start_date] 2026-12-01", "click #btn_search", "close",
            "click #mnu_transfer_warehouse_list>li", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.StockCost.queryDetail [\"{\\\"start_date\\\":\\\"\\\",\\\"end_date\\\":\\\"\\\",\\\"cost_id\\\":3}\"]", output);
        Assert.Contains("span[field=spec_no] \"A1\"", output);
        Assert.Contains("CALL finance.StockCost.queryDetail [\"{\\\"start_date\\\":\\\"\\\",\\\"end_date\\\":\\\"\\\",\\\"cost_id\\\":3,\\\"type\\\":3}\"]", output);
        Assert.Contains("CALL finance.StockCost.queryDetail [\"{\\\"start_date\\\":\\\"2026-12-01\\\",\\\"end_date\\\":\\\"\\\",\\\"cost_id\\\":3,\\\"type\\\":3}\"]", output);
        Assert.Contains("CALL finance.StockCost.transferAvgCost [3,2]\nOPEN ErrorListWindow modal", output);
        Assert.Contains("仓库已有成本", output);
    }
}
