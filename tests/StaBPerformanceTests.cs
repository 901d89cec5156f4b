/*
 * Drives the performance windows through scripted HostRunner sessions and checks which statistic
 * query each combination of filters selects. The all-performance list hides the columns of job
 * types that were not chosen. Choosing several types over a long range turns a search into an
 * export through an import dialog. The staff windows search once on open and then pick a by-date
 * or by-shop variant. The new picker list offers a recount and a way back to the old list. The old
 * list chooses among several queries from order type, statistic type, pick group and the by-date
 * box. The salesman detail is built from the chosen row.
 */
using Xunit;

// Statistic performance (sta_performance): the all-performance list and its export dialog, the
// staff performance queries (checker, consigner, packager, examiner, picker ...), the new picker
// performance with its recount, and the salesman performance with its detail.
public class StaBPerformanceTests
{
    [Fact]
    public void AllPerformanceShowsOnlyTheChosenTypesColumnsAndExportsSeveralTypesOverAWeek()
    {
        // The fixture row has an empty string for checker_count. This is what the dash check
        // further down relies on.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'statistic.PerformStatistic.allPerform': [
            {'rec_id': 1, 'employee_name': 'amy', 'sales_count': 3, 'checker_count': '', 'picker_count': 2}]}}"),
            "open AllPerformListWindow", "set [qp=perform_type] 1", "click #btn_search", "dump #all_perform_list",
            "set [qp=perform_type] 0,1", "set #date_to 2026-12-30", "answer no", "click #btn_search", "click #btn_search",
            "set [qp=date_from] 2026-12-01", "set [qp=perform_type] 5,6", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With type 1 chosen, the search sends only perform_type, as a string.
        Assert.Contains("CALL statistic.PerformStatistic.allPerform [\"{\\\"perform_type\\\":\\\"1\\\"}\"]", output);
        // With type 1 chosen, the sales_count header is marked not_show and measured at 66px. The
        // checker_count header keeps its title.
        Assert.Contains("td[hf=sales_count][field=sales_count][style=width:60px][not_show] (width:66px)", output);
        Assert.Contains("td[hf=checker_count][field=checker_count][style=width:60px] \"审单数\"", output);
        Assert.Contains("td[field=sales_count][not_show] \"3\"", output);
        // The empty checker_count value is shown as "-".
        Assert.Contains("td[field=checker_count] \"-\"", output);
        // Each search with types 0,1 and a set date_to raises the prompt that several job types
        // may not span more than seven days. Answering no ends that search. The next prompt is the
        // one that leads to the single import dialog.
        Assert.Equal(2, HostRunner.Count(output, "CONFIRM 选择多个工种时，查询时间不能超过7天，是否导出？"));
        Assert.Equal(1, HostRunner.Count(output, "OPEN AllPerformanceImportWindow modal"));
        // The dialog's OK closes it with 1, then queries with is_import 1, the dialog's date_from,
        // an empty date_end, types 5,6 and group_by_date false. It then exports #all_perform_list.
        Assert.Contains("CLOSE AllPerformanceImportWindow 1\nCALL statistic.PerformStatistic.allPerform [\"{\\\"date_end\\\":\\\"\\\",\\\"perform_type\\\":\\\"5,6\\\",\\\"is_import\\\":1,"
            + "\\\"date_from\\\":\\\"2026-12-01\\\",\\\"group_by_date\\\":false}\"]\nHOST Window.ExportListView [\"#all_perform_list\",false]", output);
    }

    [Fact]
    public void StaffPerformanceSearchesOnLoadThenByShopAndDateAndRemembersTheWarehouses()
    {
        // The fixture gives two warehouses, one shop and one packager row. Choosing warehouses 1,2
        // and shop 5 with by-date checked should select the by-date-and-shop query.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}],
            'setting.Shop.mine': [{'id': 5, 'name': '淘宝店'}],
            'statistic.PerformStatistic.packagePerformByDateAndShopIds': [{'rec_id': 1, 'packager_name': 'amy', 'package_count': 4}]}}"),
            "open PackagerPerformWindow", "wait 20", "set #sel_warehouse 1,2", "set #sel_shop 5", "check #chk_by_date", "click #btn_search",
            "dump #packager_perform_list", "close", "open PackagerPerformWindow", "dump #sel_warehouse",
            "open CheckerPerformWindow", "wait 20", "check #chk_by_date", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening the packager window searches once with an empty filter, before any choice is
        // made.
        Assert.Contains("CALL statistic.PerformStatistic.packagePerform [\"{}\"]", output);
        // Both choices are sent as strings, so the warehouse list travels as "1,2" rather than as
        // an array.
        Assert.Contains("CALL statistic.PerformStatistic.packagePerformByDateAndShopIds [\"{\\\"warehouse_id\\\":\\\"1,2\\\",\\\"shop_id\\\":\\\"5\\\"}\"]", output);
        Assert.Contains("td[field=package_count] \"4\"", output);
        Assert.Contains("td[hf=package_count][field=package_count][title=有效包裹数+发货后物流变更包裹数]", output);
        // After the window is closed and opened again, the warehouse select still holds 1,2 and is
        // marked loaded. The choice is therefore kept between openings.
        Assert.Contains("select#sel_warehouse[qp=warehouse_id][multiple][delay_fill=setting.Warehouse.mine][loaded] = 1,2", output);
        Assert.Contains("CALL statistic.PerformStatistic.checkerPerform [\"{}\"]", output);
        // The checker window follows the same pattern: an empty load query first, then the by-date
        // variant once the box is checked. No shop is chosen, so no shop variant is used.
        Assert.Contains("CALL statistic.PerformStatistic.checkerPerformByDate [\"{}\"]", output);
    }

    [Fact]
    public void PickerRecountNeedsBothDatesAndTheNewListOpensTheOldOne()
    {
        // The fixture is empty, so every service reply here comes from HostRunner's defaults.
        var output = HostRunner.Run("{}",
            "open PickerPerformNewWindow", "click #btn_recount", "set #recount_start_time 2026-12-01", "set #recount_end_time 2026-12-02", "click #btn_recount",
            "set #order_type 1", "click #return_old", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A recount with either date missing stops at the "please select the time" alert. The
        // count of 1 on the next line confirms that it made no call.
        Assert.Contains("> click #btn_recount\nALERT 请选择时间\n", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL statistic.PerformStatistic.recalculationStockPerformStatistic"));
        Assert.Contains("CALL statistic.PerformStatistic.recalculationStockPerformStatistic [\"2026-12-01\",\"2026-12-02\"]\nALERT 开始重算", output);
        // Setting order type 1 on the new list switches it to the by-pick-order query, which
        // receives order_type as a string.
        Assert.Contains("CALL statistic.PerformStatistic.pickPerformNewByPickOrder [\"{\\\"order_type\\\":\\\"1\\\"}\"]", output);
        // The return button opens the old PickerPerformWindow.
        Assert.Contains("> click #return_old\nOPEN PickerPerformWindow", output);
    }

    [Fact]
    public void OldPickerPerformanceChoosesItsQueryByOrderTypeStatisticGroupAndDate()
    {
        // Order type 1 with stat_type 0 is the load default. After that the script changes the
        // pick group, statistic type, order type and by-date box step by step.
        var output = HostRunner.Run("{}",
            "open PickerPerformWindow", "wait 20", "set [qp=pick_group] A", "set #stat_type 2", "click #btn_search", "set #order_type 2",
            "check #chk_by_date", "click #btn_search", "set #order_type 3", "dump #picker_perform_list>tr.header", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The load query sends order_type 1, stat_type 0 and type 0, all as strings.
        Assert.Contains("CALL statistic.PerformStatistic.pickerPerform [\"{\\\"order_type\\\":\\\"1\\\",\\\"stat_type\\\":\\\"0\\\",\\\"type\\\":\\\"0\\\"}\"]", output);
        // After pick group A and statistic type 2 are set, the search goes to the
        // by-date-and-pick-group query carrying both values.
        Assert.Contains("CALL statistic.PerformStatistic.pickerPerformByDateAndPickGroup [\"{\\\"order_type\\\":\\\"1\\\",\\\"stat_type\\\":\\\"2\\\",\\\"type\\\":\\\"0\\\",\\\"pick_group\\\":\\\"A\\\"}\"]", output);
        // Order type 2 moves to the pick-order queries. pick_by_date is 0 before the by-date box
        // is checked and 1 after, which selects the ByDate variant.
        Assert.Contains("CALL statistic.PerformStatistic.pickerPerformByPickOrderAndPickGroup [\"{\\\"order_type\\\":\\\"2\\\",\\\"stat_type\\\":\\\"2\\\",\\\"pick_by_date\\\":\\\"0\\\"", output);
        Assert.Contains("CALL statistic.PerformStatistic.pickerPerformByPickOrderByDateAndPickGroup [\"{\\\"order_type\\\":\\\"2\\\",\\\"stat_type\\\":\\\"2\\\",\\\"pick_by_date\\\":\\\"1\\\"", output);
        // Order type 3 switches to the by-date summary query.
        Assert.Contains("CALL statistic.PerformStatistic.pickerPerformSummaryByDate [\"{\\\"order_type\\\":\\\"3\\\"", output);
        // The dumped header for order type 3 includes the strategy score column at 100px. Its
        // title gives the score as order points plus wave points plus tier points.
        Assert.Contains("td[hf=strategy_total_score][field=strategy_total_score][title=策略汇总积分=单据积分+波次积分+阶梯积分] (width:100px)", output);
    }

    [Fact]
    public void SalesmanDetailTakesTheChosenRowsSalesmanAndDay()
    {
        // The by-date row carries salesman 7 and a single sales day. The double-click should copy
        // both values into the detail query.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'statistic.SalesmanPerformStatisic.salesmanPerformByDate': [
            {'rec_id': 1, 'salesman_id': 7, 'salesman_name': 'amy', 'sales_date': '2026-12-10', 'trade_count': 2}]}}"),
            "open SalesManPerformWindow", "check [qp=sales_by_date]", "click #btn_search",
            "dblclick #salesman_perform_list>tr[rec_id=\"1\"]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL statistic.SalesmanPerformStatisic.salesmanPerformByDate [\"{\\\"sales_by_date\\\":\\\"1\\\"}\"]", output);
        // The detail reuses the list's sales_by_date filter and sets check_from and check_end both
        // to the row's sales_date. salesman_id is sent as the number 7.
        Assert.Contains("OPEN SalesManPerformDetailWindow modal\nCALL statistic.SalesmanPerformStatisic.salesmanPerformDetails "
            + "[\"{\\\"sales_by_date\\\":\\\"1\\\",\\\"check_from\\\":\\\"2026-12-10\\\",\\\"check_end\\\":\\\"2026-12-10\\\",\\\"salesman_id\\\":7}\"]", output);
    }
}
