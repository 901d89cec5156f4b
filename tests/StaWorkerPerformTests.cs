/*
 * Exercises the three worker performance windows. Each loads warehouses from a canned
 * setting.Warehouse.mine reply and picks between a plain query and a by-date query according to
 * #chk_by_date. The shelver and stock-in worker tests close and reopen their window to show that
 * the chosen warehouse filter is kept and sent by the first query after the wait. The supplyer
 * test shows type 4 moving the search onto the pack variants.
 */
using Xunit;

// Statistic performance (sta_performance): the shelver, stock-in worker and supplyer performance queries.
public class StaWorkerPerformTests
{
    /// <summary>
    /// Fragment spliced into each test's calls map, giving two warehouses with ids 1 and 2.
    /// </summary>
    const string Warehouses = "'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}]";

    [Fact]
    public void ShelverPerformanceSearchesTheChosenWarehousesByDateAndRemembersThem()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ","
            + "'statistic.PerformStatistic.shelvePerformByDate': [{'rec_id': 1, 'shelver_name': 'amy', 'order_count': 3}]}}"),
            "open ShelvePerformWindow", "wait 20", "set #warehouse_list 1,2", "check #chk_by_date", "click #btn_search",
            "dump #shelve_perform_list", "close", "open ShelvePerformWindow", "wait 20", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first load runs right after the wait with an empty filter. The same prefix appears
        // again after the reopen, but then it carries warehouse_id, which is how the two loads are
        // told apart.
        Assert.Contains("> wait 20\nCALL statistic.PerformStatistic.shelvePerform [\"{}\"]", output);
        // The two chosen warehouses go as one comma-joined string, 1,2.
        Assert.Contains("CALL statistic.PerformStatistic.shelvePerformByDate [\"{\\\"warehouse_id\\\":\\\"1,2\\\"}\"]", output);
        Assert.Contains("td[field=order_count] \"3\"", output);
        Assert.Contains("> wait 20\nCALL statistic.PerformStatistic.shelvePerform [\"{\\\"warehouse_id\\\":\\\"1,2\\\"}\"]", output);
    }

    [Fact]
    public void StockinWorkerPerformanceSearchesAsTheWarehouseChangesAndKeepsItForTheNextOpen()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + "}}"),
            "open StockinWorkerPerformWindow", "wait 20", "set #warehouse_list 2", "check #chk_by_date", "click #btn_search",
            "close", "open StockinWorkerPerformWindow", "wait 20", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Setting the warehouse on its own starts a query, before the search button is ever
        // clicked.
        Assert.Contains("> set #warehouse_list 2\nCALL statistic.PerformStatistic.queryStockinWorkerform [\"{\\\"warehouse_id\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("CALL statistic.PerformStatistic.queryByDateStockinWorkerform [\"{\\\"warehouse_id\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("> wait 20\nCALL statistic.PerformStatistic.queryStockinWorkerform [\"{\\\"warehouse_id\\\":\\\"2\\\"}\"]", output);
    }

    [Fact]
    public void SupplyerPerformanceCountsByPackFromTypeFourWithOrWithoutDates()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + "}}"),
            "open SupplyerPerformWindow", "wait 20", "set [qp=type] 4", "click #btn_search", "check #chk_by_date", "click #btn_search",
            "set [qp=type] 0", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Every supplyer call sends warehouse_id -1 although no warehouse is set. Type 0 goes to
        // the plain queries and type 4 to the ByPack ones, with or without the date split.
        Assert.Contains("CALL statistic.PerformStatistic.supplyerPerform [\"{\\\"warehouse_id\\\":\\\"-1\\\",\\\"type\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("CALL statistic.PerformStatistic.supplyerPerformByPack [\"{\\\"warehouse_id\\\":\\\"-1\\\",\\\"type\\\":\\\"4\\\"}\"]", output);
        Assert.Contains("CALL statistic.PerformStatistic.supplyerPerformByDatePack [\"{\\\"warehouse_id\\\":\\\"-1\\\",\\\"type\\\":\\\"4\\\"}\"]", output);
        Assert.Contains("CALL statistic.PerformStatistic.supplyerPerformByDate [\"{\\\"warehouse_id\\\":\\\"-1\\\",\\\"type\\\":\\\"0\\\"}\"]", output);
    }
}
