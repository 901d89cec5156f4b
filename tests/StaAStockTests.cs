/*
 * Checks the stock statistic screens by scripting them through HostRunner and reading back the
 * calls and alerts they produce. The tests cover the grouping and mode switches that pick which
 * service method is called. They also cover the push messages that end a server-run stock account
 * and the import searches that add code lists to the filters. Each Run is a separate session with
 * its own canned results.
 */
using Xunit;

// Statistic stock (sta-a, statistic/sta_stock): the stock account (by day or month, and the server-run one
// with its push), stock age, batch expiry with its stock details, the stock-in collect and its selected orders,
// and the stock-in instant cost with its notes and detail export.
public class StaAStockTests
{
    static string Q(string s) { return StaATests.Q(s); }

    [Fact]
    public void StockAccountQueriesByDayOrMonthAndAsksBeforeOtherGroupings()
    {
        // Grouping 0 queries by spec. The first switch to grouping 1 is answered no, and its
        // repeat, confirmed by default, queries by brand. The stock change menu is then refused
        // because the grouping is not by spec. Mode 1 hides the flag filter and sends grouping 3
        // to StockAccountCollectOld.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.StockAccountCollect.queryForBrand': [{'rec_id': 1, 'spec_id': 3}]}}"),
            "open StockAccountWindow", "dump #average_stock", "set #start_day 2024-03-01", "click #btn_search", "answer no", "set #zalnoza_type 1",
            "set #zalnoza_type 1", "check #account_list>tr[rec_id=1]", "click #mnu_stock_change", "click #opt_query_mode>option[mode=1]",
            "dump #qp_flag_id", "set #zalnoza_type 3", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The average stock span starts hidden.
        Assert.Contains("span#average_stock (display:none)", output);
        Assert.Contains(Q("CALL statistic.StockAccountCollect.queryForSpec [\"{'start_day':'2024-03-01','zalnoza_type':'0'}\"]"), output);
        // The refused confirm stops the switch, and the recorded output moves straight on to the
        // next set step.
        Assert.Contains("CONFIRM 统计方式建议按照单品统计，由于数据量过大，其他统计方式可能出现异常 -> no\n> set", output);
        Assert.Contains(Q("CALL statistic.StockAccountCollect.queryForBrand [\"{'start_day':'2024-03-01','zalnoza_type':'1'}\"]"), output);
        Assert.Contains("ALERT 只有在按单品统计时才可查看明细", output);
        Assert.Contains("span#qp_flag_id[style=display:none;]", output);
        // After mode 1 is picked, the query goes to StockAccountCollectOld rather than
        // StockAccountCollect.
        Assert.Contains(Q("CALL statistic.StockAccountCollectOld.queryForWarehouse [\"{'start_day':'2024-03-01','zalnoza_type':'3'}\"]"), output);
    }

    [Fact]
    public void ServerRunStockAccountWaitsForItsPushAndStopsForAnotherClients()
    {
        // The multi-warehouse cost setting is canned as 0. The search then waits for type 37
        // pushes: the first one interrupts with the other-client alert, and the second re-enables
        // the button.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`fa_calculate_cost_by_multiple_warehouse`]': {'value': '0'}}}"),
            "open StockAccountWindow3", "set #start_day 2024-03-01", "click #btn_search", "dump #btn_search", "push {\"type\": 37, \"msg\": \"done;999\"}",
            "push {\"type\": 37, \"msg\": \"complete\"}", "dump #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The params also carry behavior_type 0 and a now_code that the test does not fix, so only
        // the start of the call is matched.
        Assert.Contains(Q("CALL statistic.StockAccountCollect.queryForSpec [\"{'start_day':'2024-03-01','zalnoza_type':'0','behavior_type':0,'now_code':'"), output);
        // While waiting, the search button is disabled and shows its busy caption.
        Assert.Contains("button#btn_search {focus,disabled} \"查询中\"", output);
        Assert.Contains("ALERT 有其他客户端正在操作台账，当前操作已中断", output);
        // After the complete push, the button is enabled again with its start caption.
        Assert.Contains("button#btn_search {focus} \"开始查询\"", output);
        // A second session with nothing canned shows the plain search caption. There, switching to
        // grouping 2 queries StockAccountCollect3 at once.
        var many = HostRunner.Run("{}", "open StockAccountWindow3", "dump #btn_search", "set #zalnoza_type 2", "quit");
        Assert.DoesNotContain("ERROR", many);
        Assert.Contains("button#btn_search \"搜索\"", many);
        Assert.Contains("CALL statistic.StockAccountCollect3.queryForClass [\"{\\\"zalnoza_type\\\":\\\"2\\\",\\\"behavior_type\\\":0}\"]", many);
    }

    [Fact]
    public void StockAgeKeepsTheWarehousesChosen()
    {
        // The local config preselects warehouse 2. Clicking warehouse 1 adds it, so the query
        // sends both ids joined by a comma.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': 'W1'}, {'id': 2, 'name': 'W2'}]}, 'local': {'config': [{'key': 'stock_age_warehouse', 'value': '2'}]}}"),
            "open StockAgeWindow", "click #warehouse_list option[value='1']", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains(Q("CALL statistic.StockoutCollect.queryStockAge [\"{'warehouse_id':'1,2'}\"]"), output);
    }

    [Fact]
    public void BatchExpiryQueriesTheFiltersOrImportedCodesAndOpensTheStockDetails()
    {
        // The opening query after the wait sends empty params. The filter search sends the
        // warehouse and the start date. The export dialog's detail query carries only the
        // warehouse. The spec import keeps the warehouse, drops the date and adds the imported
        // codes as no_list.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': 'W1'}, {'id': 2, 'name': 'W2'}]}}"), "open StockExpireCollectWindow", "wait 10", "set #stat_from 2024-03-01", "set #warehouse_list 2",
            "click #btn_search", "click #btn_export", "close", "click #btn_search_by_spec_no", "set #src_tids SP9", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.StockSpec.queryWmsExpire [\"{}\"]", output);
        Assert.Contains(Q("CALL wms.StockSpec.queryWmsExpire [\"{'warehouse_id':'2','stat_from':'2024-03-01'}\"]"), output);
        Assert.Contains(Q("OPEN ExportExpireStockDetailWindow modal\nCALL wms.ExpireQuery.exportDetailListQuery [\"{'warehouse_id':'2'}\"]"), output);
        Assert.Contains(Q("CALL wms.StockSpec.queryWmsExpire [\"{'warehouse_id':'2','no_list':['SP9']}\"]"), output);
    }

    [Fact]
    public void StockinCollectTiesReasonsToOtherStockinAndFollowsItsTimeAndGrouping()
    {
        // After the wait, the defaults are queried. Choosing reason 5 switches the source type to
        // 20, and setting the source type to 1 then resets the reason. Mode 1 and time type 2
        // select the by-warehouse queries, and the import adds stockin numbers. The selected
        // window is opened with two ids.
        var output = HostRunner.Run("{}", "open StockinCollectWindow", "wait 20", "set #reason_id 5", "dump #src_order_type", "set #src_order_type 1", "dump #reason_id",
            "click #opt_query_mode>option[mode=1]", "set #sta_time_type 2", "dump #provider", "click #btn_search_by_stockin_nos", "set #src_tids RK1", "click #btn_save",
            "open StockinCollectSelectedWindow [5,6]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The opening query sends time_type 1, src_order_type 0, reason -100 and group_type 0.
        Assert.Contains(Q("CALL statistic.StockinCollect.queryStockinCollect [\"{'time_type':'1','src_order_type':'0','reason_id':'-100','group_type':0}\"]"), output);
        // Picking a reason checks source type 20 in the select.
        Assert.Contains("option[value=20] {checked} \"其他入库\"", output);
        // Changing the source type to 1 puts the reason back to -100.
        Assert.Contains("option[value=-100] {checked} \"无\"", output);
        // Mode 1 sends group_type 1 and queries by warehouse, and time type 2 moves the same query
        // to queryStaStockinCollectByWarehouse.
        Assert.Contains(Q("CALL statistic.StockinCollect.queryStockinCollectByWarehouse [\"{'time_type':'1','src_order_type':'1','reason_id':'-100','group_type':1}\"]"), output);
        Assert.Contains(Q("CALL statistic.StockinCollect.queryStaStockinCollectByWarehouse [\"{'time_type':'2','src_order_type':'1','reason_id':'-100','group_type':1}\"]"), output);
        Assert.Contains("span#provider (display:none)", output);
        // Imported stockin numbers are appended as no_list, with no_list_type naming the kind.
        Assert.Contains(Q("'group_type':1,'no_list_type':'stockin_no','no_list':['RK1']}\"]"), output);
        // The selected window sends the ids it was opened with, unchanged, as a JSON array string.
        Assert.Contains("CALL statistic.StockinCollect.queryStockinCollectSelected [\"[5,6]\"]", output);
    }

    [Fact]
    public void StockinCostRefusesReasonsOutsideOtherStockinAndKeepsNotesOfTheOrderChosen()
    {
        // Reason 5 with the default source type is refused, but the search succeeds once the
        // source type is 20. Adding a note with no order checked is refused, and clicking order 81
        // loads its cost detail and note count. Editing a note with no note checked is refused,
        // while the checked note opens with its message. Export and a search with source type 10
        // follow.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'statistic.StockinCollect.queryCost': [{'rec_id': 81, 'stockin_no': 'RK81', 'note_count': 2}],"
            + " 'setting.CommonNote.queryByOrder': [{'rec_id': 4, 'message': 'hello'}]}}"),
            "open StockInCostQueryWindow", "wait 20", "set [qp=reason_id] 5", "click #btn_search", "set #src_order_type 20", "click #btn_search",
            "click #btn_add_note", "check #stockin_order_list>tr[rec_id=81]", "click #stockin_order_list>tr[rec_id=81]", "dump #note_count",
            "click .strip>[panel=note_list]", "click #btn_chg_note", "check #note_list>tr[rec_id=4]", "click #btn_chg_note", "dump #message", "close",
            "click #btn_export", "set #src_order_type 10", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The opening query sends src_order_type -1 only.
        Assert.Contains("CALL statistic.StockinCollect.queryCost [\"{\\\"src_order_type\\\":\\\"-1\\\"}\"]", output);
        Assert.Contains("ALERT 必须选择其他入库才可以进行原因筛选", output);
        // Choosing source type 20 fetches the other-carrier list.
        Assert.Contains("CALL setting.Logistics.otherList []", output);
        Assert.Contains(Q("CALL statistic.StockinCollect.queryCost [\"{'src_order_type':'20','reason_id':'5'}\"]"), output);
        Assert.Contains("ALERT 请选择入库单", output);
        // Clicking row 81 loads its cost detail by rec_id.
        Assert.Contains("CALL statistic.StockinCollect.getCostDetail [81]", output);
        Assert.Contains("span#note_count \"2\"", output);
        // Notes are fetched with 30 and the order's id 81.
        Assert.Contains("CALL setting.CommonNote.queryByOrder [30,81]", output);
        Assert.Contains("ALERT 请选择便签", output);
        Assert.Contains("textarea#message = hello", output);
        Assert.Contains("OPEN ExportStockinCostDetailWindow modal", output);
        // With source type 10 the reason is no longer sent.
        Assert.Contains(Q("CALL statistic.StockinCollect.queryDetailExport [\"{'src_order_type':'10'}\"]"), output);
    }
}
