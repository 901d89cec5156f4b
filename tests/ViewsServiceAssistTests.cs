/*
 * Runs the service assistant on one searched trade, trade 7, and checks the calls that its trade
 * menu and task list send. Run puts the opening and search commands first and quit last. It also
 * adds a batchQuery result to the canned data, so every test starts with trade 7 found and its
 * commands act on it. Each menu action confirms first, answered yes unless the script answers no,
 * and then calls with "[7]" as its trade list.
 */
using Xunit;

// The service assistant's (sales/sales_cs_assist) trade menu moves, stock reservation, planned ship time,
// offline refund and remark settings on the checked trade, and its task list's menu.
public class ViewsServiceAssistTests
{
    /// <summary>
    /// Canned results: the trade search, the trade itself in status 95, one task 11 in status 20
    /// tied to customer 9, field rights granted, and reason 4 for the reason list.
    /// </summary>
    const string Trade = @"{'calls': {'sales.TradeQuery.queryByTidOrNick': [{'trade_id': 7, 'rec_id': 7, 'trade_no': 'JY7', 'shop_name': '天猫店', 'platform_id': 1, 'shop_id': 3, 'customer_id': 9, 'warehouse_id': 2}],
        'sales.TradeQuery.get': {'trade_id': 7, 'trade_no': 'JY7', 'trade_status': 95, 'trade_type': 1, 'platform_id': 1, 'shop_platform_id': 1, 'warehouse_id': 2, 'buyer_nick': 'amy', 'customer_id': 9, 'shop_id': 3, 'logistics_no': '', 'buyer_message': '', 'cs_remark': '', 'print_remark': ''},
        'oa.Task.getBySales': [{'rec_id': 11, 'status': 20, 'shop_id': 3, 'shop_name': '天猫店', 'object_id': 9, 'object_name': 'amy', 'object_type': 3, 'responsible_id': 2}],
        'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'oa.Task.exsitsCount': {'json_value': '0'},
        'setting.OperationReason.queryByClass': [{'id': 4, 'title': '重复'}]}}";

    static string Run(params string[] script)
    {
        // The array has four slots beyond the caller's commands: three leading commands and the
        // closing quit. For example, two commands give length 6, land at indices 3 and 4, and
        // leave quit at index 5.
        var s = new string[script.Length + 4];
        s[0] = "open SalesCsAssistWindow"; s[1] = "set #search_no T100"; s[2] = "click #btn_search";
        script.CopyTo(s, 3);
        s[s.Length - 1] = "quit";
        // Batch moves rebind their trades from sales.TradeQuery.batchQuery: it gives the same row back.
        var data = Trade.Replace("{'calls': {", "{'calls': {'sales.TradeQuery.batchQuery': [{'trade_id': 7, 'rec_id': 7, 'trade_no': 'JY7', 'platform_id': 1}], ");
        return HostRunner.Run(HostRunner.Json(data), s);
    }

    [Fact]
    public void CheckedTradeMovesToExceptionAndBetweenPreorderStates()
    {
        // Pre-order check and back to handling take the trade out of the list: it is searched again between them.
        var output = Run("click #mnu_to_exception", "click #mnu_to_handing_preorder", "click #mnu_to_queue_preorder",
            "click #mnu_to_exchange_preorder", "click #mnu_next_step", "click #btn_search", "click #mnu_to_handing");
        // Here ERROR anywhere in the output fails the test, not only at the start of a line.
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 确定将订单转入异常单吗？ -> yes\nCALL sales.TradeEdit.toExceptionTrade [0,\"[7]\"]", output);
        Assert.Contains("CONFIRM 确定将订单转入待处理预订单吗? -> yes\nCALL sales.TradeEdit.toHandingPreorder [25,\"[7]\"]", output);
        Assert.Contains("CONFIRM 确定将订单转入待分配预订单吗? -> yes\nCALL sales.TradeEdit.toQueuePreorder [25,\"[7]\",null]", output);
        Assert.Contains("CONFIRM 确定将订单转入换货预订单吗? -> yes\nCALL sales.TradeEdit.toExchangePreorder [25,\"[7]\"]", output);
        // The next step calls presellCheck at once, with no confirm before it.
        Assert.Contains("> click #mnu_next_step\nCALL sales.TradePreorder.presellCheck [\"[7]\",null,19]", output);
        // After the trade is searched again, moving it from queue back to handling confirms and
        // cancels the queue.
        Assert.Contains("CONFIRM 确定待分配 -> 待处理? -> yes\nCALL sales.TradePreorder.cancelQueue [\"[7]\"]", output);
    }

    [Fact]
    public void PlannedShipTimeIsSetByDateOrDaysAndNotBeforeToday()
    {
        // First a past date is set, then a future date with the release question answered no, then
        // a day count of 1.5.
        var output = Run("click #mnu_set_delay_to_time > li[type=0]", "set widget[type=date] 2020-01-01", "click #btn_ok",
            "click #mnu_set_delay_to_time > li[type=0]", "set widget[type=date] 2099-01-01", "answer no", "click #btn_ok",
            "click #mnu_set_delay_to_time > li[type=1]", "set edit 1.5", "click #btn_ok");
        Assert.DoesNotContain("ERROR", output);
        // The past date closes the input window and is refused with an alert, which is why only
        // two setDelayTime calls are counted.
        Assert.Contains("CLOSE TextInputWindow 1\nALERT 设置计划发货时间不能早于今天", output);
        Assert.Contains("CONFIRM 是否释放订单的占用库存? -> no\nOPEN AProgressWindow\nCALL sales.TradePreorder.setDelayTime [\"[7]\",25,\"2099-01-01", output);
        // The answer to the release question is given before the progress window opens. The
        // day-count call sends a computed time, so only its start is matched.
        Assert.Contains("CONFIRM 是否释放订单的占用库存? -> yes\nOPEN AProgressWindow\nCALL sales.TradePreorder.setDelayTime [\"[7]\",25,\"20", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL sales.TradePreorder.setDelayTime"));
    }

    [Fact]
    public void StockIsReservedFirstCancelledOrReleasedForTheCheckedTrade()
    {
        // answer no meets only the first reserve confirm, and the second reserve click is answered
        // yes. The last argument of csReserveStock tells the actions apart: reserve first is 0,
        // cancel is 1 and release is 2.
        var output = Run("answer no", "click #mnu_reserve_stock_cs", "click #mnu_reserve_stock_cs", "click #mnu_cancel_prior_reserve_cs", "click #mnu_release_stock_cs");
        Assert.DoesNotContain("ERROR", output);
        // Refused, the first reserve makes no call: the next echoed command follows its confirm
        // directly.
        Assert.Contains("CONFIRM 确定所选订单优先占用库存吗？ -> no\n> click", output);
        Assert.Contains("CONFIRM 确定所选订单优先占用库存吗？ -> yes\nCALL sales.TradeEdit.csReserveStock [\"[7]\",0]\nALERT 处理完成", output);
        Assert.Contains("CONFIRM 确定所选订单取消优先占用库存吗？ -> yes\nCALL sales.TradeEdit.csReserveStock [\"[7]\",1]", output);
        Assert.Contains("CONFIRM 确定所选订单释放占用库存吗？ -> yes\nCALL sales.TradeEdit.csReserveStock [\"[7]\",2]", output);
    }

    [Fact]
    public void OfflineRefundIsSentForTheCheckedTrade()
    {
        var output = Run("click #mnu_offline_refund");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 确定进行线下退款操作? -> yes\nCALL sales.TradeEdit.offlineRefund [0,\"[7]\"]", output);
    }

    [Fact]
    public void PrintAndServiceRemarksAreSetOnTheCheckedTrade()
    {
        // The print remark acts on the trade found by the search, and the trade is checked again
        // before the service remark is set.
        var output = Run("click #mnu_print_remark_set", "set #message 加急", "click #btn_save",
            "check #trade_list > tr[rec_id=7]", "click #mnu_cs_remark_set", "set #message 送礼", "click #btn_save");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeEdit.changePrintRemark [\"[7]\",\"加急\",\"\",1]\nCLOSE TradePrintRemarkWindow 1", output);
        // The print remark is sent with an empty second text and 1. The service remark is sent
        // with 0 first and the string "0" after its text.
        Assert.Contains("CALL sales.TradeEdit.changeCsRemark [0,\"[7]\",\"送礼\",\"0\",1]\nCLOSE TradeCsRemarkWindow 1", output);
    }

    [Fact]
    public void TaskMenuNeedsATaskInStateAndStartsANewCaseFromIt()
    {
        // Each task command refreshes the task list, so the task is checked again before the next one.
        const string Check = "check #task_list > tr[rec_id=11]";
        // The panel click loads the tasks. The first status-5 click has no task checked, status 0
        // is refused for task 11 in status 20, status 1 submits it, and status 3 cancels it with
        // reason 4. The final status-5 click opens a new case.
        var output = Run("click div[panel=task_list]", "click #task_menu > li[change_status_to=\"5\"]",
            Check, "click #task_menu > li[change_status_to=\"0\"]", Check, "click #task_menu > li[change_status_to=\"1\"]",
            Check, "click #task_menu > li[change_status_to=\"3\"]", "set #sel_item 4", "click #btn_save",
            Check, "click #task_menu > li[change_status_to=\"5\"]", "dump");
        Assert.DoesNotContain("ERROR", output);
        // The task list is loaded with 0 and the trade id 7.
        Assert.Contains("CALL oa.Task.getBySales [0,7]", output);
        Assert.Contains("> click #task_menu > li[change_status_to=\"5\"]\nALERT 请选择事务！", output);
        Assert.Contains("> click #task_menu > li[change_status_to=\"0\"]\nALERT 事务状态不正确！", output);
        Assert.Contains("CONFIRM 确定要提交审核选定的事务吗？ -> yes\nCALL oa.Task.changeStatus [\"[11]\",1]", output);
        Assert.Contains("CLOSE ReasonSelectWindow 1\nCALL oa.Task.cancel [\"11\",4]", output);
        Assert.Contains("OPEN NewServiceCaseWindow modal", output);
        // The new case's fields are filled read-only from trade 7, shop 3 and the task's object,
        // as the final dump shows.
        Assert.Contains("edit[field=order_no][readonly][order_id=7] {readonly} \"JY7\"", output);
        Assert.Contains("edit[field=shop_name][readonly][shop_id=3] {readonly} \"天猫店\"", output);
        Assert.Contains("edit[field=object_name][readonly] {readonly} \"amy\"", output);
    }
}
