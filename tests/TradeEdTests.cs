/*
 * Each test opens one trade list window over the shared Data answers, checks trades, clicks an
 * action, and asserts on the CALL lines it produces. A list query's first argument is the status
 * it filters by: 23 for exceptions, 27 for the pre-order queue, "0" for the trade query. The
 * filter object follows as JSON, then a trailing null. Status-carrying actions pass the same
 * status on.
 */
using Xunit;

// The trade editor base (TradeEditableWindow) and its lists: the trade query (sales/trade_query) with its
// batch archive, the exception trades moved on to pre-orders, and the pre-order queue sent back to handling
// with its smart transfer settings and lack gather (待分配缺货汇总), and finance check (sales/trade_check 财务审核); batch actions refuse before any call when no trade is chosen.
public class TradeEdTests
{
    /// <summary>
    /// Each list query answers one trade, with statuses 30, 27 and 35.
    /// </summary>
    const string Data = "{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{`batch_search_use_page_param`:`0`}'},"
        + "'sales.RawTrade.getInvalidGoodsCount': {'json_value': '0'}, 'sales.TradePeriodDelivery.getRefreshTimeTaskCount': {'json_value': '0'},"
        + "'sales.TradeQuery.query': [{'rec_id': 11, 'trade_id': 11, 'trade_no': 'JY11', 'buyer_nick': 'amy', 'trade_status': 30}],"
        + "'sales.TradePreorder.query': [{'rec_id': 31, 'trade_id': 31, 'trade_no': 'JY31', 'trade_status': 27}],"
        + "'sales.TradeFaCheck.query': [{'rec_id': 41, 'trade_id': 41, 'trade_no': 'JY41', 'trade_status': 35}]}}";

    [Fact]
    public void TradeQuerySearchesAndArchivesTheChosenTrades()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open TradeQueryWindow", "set [qp=buyer_nick] amy", "click #btn_search",
            "check #trade_list>tr[rec_id=11]", "click #mnu_file", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeQuery.query [\"0\",\"{\\\"buyer_nick\\\":\\\"amy\\\"}\",null]", output);
        // Archiving the checked trade is followed by re-reading that trade by id.
        Assert.Contains("CALL sales.HisTradeQuery.batchFile [\"[11]\"]\nCALL sales.TradeQuery.batchQuery [\"[11]\"]", output);
    }

    [Fact]
    public void ExceptionTradesMoveToPreOrdersAndBatchesRefuseWithoutTrades()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open TradeExceptionWindow", "click #btn_to_preorder",
            "check #trade_list>tr[rec_id=11]", "click #btn_to_preorder", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeQuery.query [\"23\",\"{}\",null]", output);
        // With no trade checked, the move is refused before any call.
        Assert.Contains("> click #btn_to_preorder\nALERT 请选择订单\n>", output);
        Assert.Contains("CALL sales.TradeEdit.exceptionToHandingPreorder [23,\"[11]\"]", output);
    }

    [Fact]
    public void PreOrderQueueGoesBackToHandlingAndOpensTheSmartTransferSettings()
    {
        // The smart transfer dialog is run twice: once with its defaults, once with area, split
        // and split type chosen.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreOrderQueueWindow", "check #trade_list>tr[rec_id=31]",
            "click #mnu_to_handing", "click #btn_intelligent_transfer", "dump", "click #confirm", "check #trade_list>tr[rec_id=31]", "click #btn_intelligent_transfer",
            "click [name=transfer_area][value=2]", "click [name=split_transfer][value=1]", "click [name=split_type][value=2]", "click #confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradePreorder.query [27,\"{}\",null]", output);
        // Sending back to handling cancels the queue entry of the checked order.
        Assert.Contains("CALL sales.TradePreorder.cancelQueue [\"[31]\"]", output);
        // With the defaults the dialog submits a stock allocation task with 0 and closes with
        // result 1.
        Assert.Contains("CALL sales.TradePreorder.allocateQueuingStock [0]\nALERT 自动分配库存任务已提交,请稍后查看\nCLOSE IntelligentTransferSettingWindow 1", output);
        // The areas are offered in the order of their values (0 the whole queue, 1 the list's filters, 2 the checked orders), as are the split types;
        // 选中订单 moves only the checked orders, here split by quantity.
        Assert.Contains("div \"执行范围\n    全部订单\n    按筛选条件\n    选中订单\"", output);
        Assert.Contains("div#split_type {disabled} \"拆分方式\n    按货品拆分\n    按数量拆分\"", output);
        // No answer is scripted here, and the transcript shows the confirm taken as yes.
        Assert.Contains("CONFIRM 确定要将所选订单按数量拆分,自动占用库存? -> yes\nCALL sales.TradePreorder.moveToCheck [27,\"[31]\",\"\",2,0,0,1]", output);
    }

    [Fact]
    public void PreOrderSplitFromTheErrorListShowsTheOrdersThatFailedToSplit()
    {
        // The Replace inserts both answers ahead of the pre-order query key, so Data's other
        // answers stay as they are.
        var data = Data.Replace("'sales.TradePreorder.query'", "'sales.TradePreorder.moveToCheck': [{'order_id': 31, 'order_no': 'JY31', 'error': '库存不足'}],"
            + "'sales.TradeEdit.stockLackSplit': [{'order_id': 31, 'order_no': 'JY31', 'error': '拆分失败'}], 'sales.TradePreorder.query'");
        var output = HostRunner.Run(HostRunner.Json(data), "open PreOrderQueueWindow", "check #trade_list>tr[rec_id=31]", "click #btn_to_check",
            "check #error_list>tr[rec_id=31]", "click #btn_split_goods", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The split-goods action passes the queue status 27 and the checked order from the error
        // list.
        Assert.Contains("CALL sales.TradeEdit.stockLackSplit [27,\"[31]\",0,1]", output);
        // The split's own error replaces the row's earlier error.
        Assert.Contains("td[field=error] \"拆分失败\"", output);
    }

    [Fact]
    public void FinanceCheckChecksTheChosenTrades()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open TradeFaCheckWindow", "check #trade_list>tr[rec_id=41]", "click #mnu_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The finance list sends no status argument, only the filter and a trailing null.
        Assert.Contains("CALL sales.TradeFaCheck.query [\"{}\",null]", output);
        Assert.Contains("CALL sales.TradeFaCheck.check [\"[41]\",null]", output);
    }

    [Fact]
    public void PreOrderGatherSumsLackingGoodsByTheChosenMode()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreOrderGatherWindow {}", "click #opt_query_mode>option[mode=4]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Choosing mode 4 re-queries with type 4; zone and warehouse stay "0".
        Assert.Contains("CALL sales.PreTrade.queryGatherForGoods [\"{\\\"zone_id\\\":\\\"0\\\",\\\"warehouse_id\\\":\\\"0\\\",\\\"type\\\":4}\",null]", output);
    }

    [Fact]
    public void PreOrderGatherOpenAlreadySumsTheNewlyChosenTrades()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreOrderQueueWindow", "click #btn_trade_gather", "open PreOrderQueueWindow",
            "check #trade_list>tr[rec_id=31]", "click #btn_select_gather", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Selection gather sends type 0 and the checked order ids.
        Assert.Contains("> click #btn_select_gather\nCALL sales.PreTrade.queryGatherForSpec [\"{\\\"zone_id\\\":\\\"0\\\",\\\"warehouse_id\\\":\\\"0\\\",\\\"type\\\":0}\",\"[31]\"]", output);
    }
}
