/*
 * Each test gives the host canned results keyed by call name, some keyed by name plus argument
 * list so that only that call matches, then drives the windows by script and checks the CALL,
 * ALERT, CONFIRM, OPEN and CLOSE lines and element dumps it prints. A CONFIRM line shows the reply
 * given: a script's "answer no" makes the next one reply no, while the others in these tests reply
 * yes. Dates expected from today come from HostRunner.SessionNow, so they follow the host's clock
 * rather than the machine's.
 */
using Xunit;

// Sales history, period delivery, raw trades and payments (sales/trade_history, sales/trade_period,
// sales/raw_trade, sales/payment): history orders with their details and unarchiving, the standard
// and enterprise history lists, period-delivery plan times and receivers, raw trades, and sales
// payment orders.
public class JitTradeTests
{
    [Fact]
    public void HistoryOrdersSearchTheArchiveWindowShowTheOrderAndReportFailedUnarchives()
    {
        // The list row carries masked buyer and address values and a note count, getHisTradePlain
        // answers with the plain buyer nick, and batchUnFile answers with one failure row for
        // trade 71.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.salesList': [{'id': 3, 'name': '顺丰'}], 'sales.HisTradeQuery.hisQuery': [{'rec_id': 71, 'trade_no': 'JY71', 'buyer_nick': 'a***', 'receiver_name': 'Zhang',
              'receiver_area': 'ZJ HZ', 'receiver_address': 'W*Rd', 'buyer_message': 'fast', 'cs_remark': '', 'print_remark': '', 'logistics_id': 3, 'note_count': 2}],
            'sales.HisTradeQuery.getHisTradePlain': [{'json_value': '{`pdd_decode`:0,`pwd`:`alice`}'}],
            'sales.HisTradeQuery.batchUnFile': [{'order_id': 71, 'order_no': 'JY71', 'error': 'exists'}]}}"),
            "open TradeHistoryWindow", "wait 200", "check #trade_list>tr[rec_id=71]", "click #trade_list>tr[rec_id=71]", "dump #mid_bar",
            "click .show_plain[plainType=0]", "dump #mid_bar>edit[field=buyer_nick]", "click #mnu_unfile", "quit");
        // Matches ERROR only at the start of a line, as the host prints its errors.
        Assert.DoesNotContain("\nERROR", output);
        // The default range is the archive interval (at least 90 days) plus 31 days back from today.
        var from = HostRunner.SessionNow.AddDays(-121).ToString("yyyy-MM-dd");
        // Worked: 90 + 31 = 121 days, so with a session date of 2026-03-31 the search sends
        // pt_from 2025-11-30 and pt_to 2026-03-31.
        Assert.Contains("CALL sales.HisTradeQuery.hisQuery [\"{\\\"pt_from\\\":\\\"" + from + "\\\",\\\"pt_to\\\":\\\"" + HostRunner.SessionNow.ToString("yyyy-MM-dd") + "\\\"}\"]", output);
        // Clicking the checked row loads its goods by the row's rec_id.
        Assert.Contains("CALL sales.HisTradeQuery.getHisTradeOrders [71]", output);
        // Masked values mark their fields; the address is shown with its area.
        Assert.Contains("edit[field=buyer_nick][fuzzy] \"a***\"", output);
        Assert.Contains("button.show_plain[plaintype=0][fuzzy]", output);
        Assert.Contains("edit[field=receiver_address][data-tmp_area=ZJ HZ] \"ZJ HZ W*Rd\"", output);
        Assert.Contains("select#trade_logistics[delay_fill=setting.Logistics.salesList][loaded] = 3", output);
        Assert.Contains("span#note_count \"2\"", output);
        // Clicking the show_plain button of plainType 0 asks for trade 71's buyer_nick; the answer
        // replaces the masked text, and the next check finds the edit without [fuzzy].
        Assert.Contains("CALL sales.HisTradeQuery.getHisTradePlain [71,\"buyer_nick\",0,0,null]", output);
        Assert.Contains("edit[field=buyer_nick] \"alice\"", output);
        // The checked ids go as a JSON array string; the failure row in the answer then opens the
        // error list.
        Assert.Contains("CONFIRM 确定反归档所选中的记录？ -> yes\nCALL sales.HisTradeQuery.batchUnFile [\"[71]\"]", output);
        Assert.Contains("OPEN ErrorListWindow", output);
    }

    [Fact]
    public void HistoryDetailListsSearchOnlyOnRequestWhenBigDataLoadingIsOff()
    {
        // The setting is keyed by its argument, so only sys_not_show_bigdata_onload reads as 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.get [`sys_not_show_bigdata_onload`]': {'value': '1'},
            'sales.TradeQuery.hisDetailQueryV2': [{'rec_id': 5, 'trade_no': 'T5'}]}}"),
            "open TradeDetailHistoryWindow", "set [qp=spec_no] S1", "click #btn_search", "open TradeHistoryWindowV1", "set [qp=trade_no] T1", "click #btn_search",
            "open TradeHistoryWindowV2", "click #btn_search", "check #trade_list>tr[rec_id=5]", "click #trade_list>tr[rec_id=5]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // With the setting on, opening only attaches the list to its query call: the next printed
        // line is the echoed script command, so no query ran on open.
        Assert.Contains("XCALL table#trade_list attach [\"sales.HisTradeQuery.hisDetailQuery\"]\n> set", output);
        Assert.Contains("CALL sales.HisTradeQuery.hisDetailQuery [\"{\\\"spec_no\\\":\\\"S1\\\"}\"]", output);
        Assert.Contains("XCALL table#trade_list attach [\"sales.TradeQuery.hisDetailQueryV1\"]\n> set", output);
        Assert.Contains("CALL sales.TradeQuery.hisDetailQueryV1 [\"{\\\"trade_no\\\":\\\"T1\\\"}\"]", output);
        // Exactly one V2 query, the one from the search click, proves the V2 window also skipped
        // its load on open.
        Assert.Equal(1, HostRunner.Count(output, "CALL sales.TradeQuery.hisDetailQueryV2"));
        Assert.Contains("CALL sales.TradeQuery.getHisTradeOrdersV2 [5]", output);
    }

    /// <summary>
    /// Three trades of one task, 7 days apart; T2 holds two goods groups, and the first row's
    /// interval is 0.
    /// </summary>
    const string PeriodTrades = @"'sales.TradePeriodDelivery.querySameGroupTradeByTask': [
        {'rec_id': 1, 'trade_no': 'T1', 'goods_group': 'A', 'delay_to_time': '2026-12-01 10:00:00', 'to_delay_to_time': '2026-12-01 10:00:00', 'interval_days': 0},
        {'rec_id': 2, 'trade_no': 'T2', 'goods_group': 'A,B', 'delay_to_time': '2026-12-08 10:00:00', 'to_delay_to_time': '2026-12-08 10:00:00', 'interval_days': 7},
        {'rec_id': 3, 'trade_no': 'T3', 'goods_group': 'A', 'delay_to_time': '2026-12-15 10:00:00', 'to_delay_to_time': '2026-12-15 10:00:00', 'interval_days': 7}]";

    [Fact]
    public void PeriodPlanTimesMoveByTheDelayAndByEachRowsIntervalFromTheRowBefore()
    {
        // The first refresh runs with no task checked and must alert; after task 4 is checked and
        // clicked, the second refresh opens the modal editor on that task's trades.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradePeriodDelivery.queryWaitRefreshTimeTask': [{'rec_id': 4, 'task_no': 'K4'}], " + PeriodTrades + "}}"),
            "open TradePeriodRefreshTimeWindow", "click #btn_refresh", "check #task_list>tr[rec_id=4]", "click #task_list>tr[rec_id=4]", "click #btn_refresh",
            "dump #trade_list>tr[rec_id=2]", "set #delay_days 2", "click #btn_delay", "set #trade_list>tr[rec_id=3]>td>[field=interval_days] 10",
            "dump #trade_list>tr[rec_id=1]", "answer no", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择要刷新的信息", output);
        Assert.Contains("CALL sales.TradePeriodDelivery.getTaskDetail [4]", output);
        Assert.Contains("OPEN TradeModifyDeliverTimeWindow modal\nCALL sales.TradePeriodDelivery.querySameGroupTradeByTask [4]", output);
        // A row of several goods groups is red; the first row's interval can't be edited.
        Assert.Contains("[data-interval_days=7] (color:red)", output);
        // The first row's interval input shows 0 and is disabled, since no row before it gives it
        // a base.
        Assert.Contains("input[type=text][field=interval_days][filter=-0~9] = 0 {disabled}", output);
        // Worked: the 2-day delay moves T1 from 12-01 to 12-03; T2 is T1 + 7 = 12-10; T3, whose
        // interval was set to 10, is T2 + 10 = 12-20. After saving, the modal closes with 1 and
        // the task list is queried again.
        Assert.Contains("CONFIRM 是否释放订单的占用库存? -> no\nCALL sales.TradePeriodDelivery.chgPeriodDeliverTime [4,\"[{\\\"trade_id\\\":1,\\\"trade_no\\\":\\\"T1\\\",\\\"delay_to_time\\\":\\\"2026-12-03 10:00:00\\\"},"
            + "{\\\"trade_id\\\":2,\\\"trade_no\\\":\\\"T2\\\",\\\"delay_to_time\\\":\\\"2026-12-10 10:00:00\\\"},{\\\"trade_id\\\":3,\\\"trade_no\\\":\\\"T3\\\",\\\"delay_to_time\\\":\\\"2026-12-20 10:00:00\\\"}]\",0,0]\nCLOSE TradeModifyDeliverTimeWindow 1\nCALL sales.TradePeriodDelivery.queryWaitRefreshTimeTask", output);
    }

    [Fact]
    public void PeriodReceiversNeedAChangeAndAPhoneAndCopyAnEditToOtherRows()
    {
        // The window opens with TradeIds [2]; both rows share a receiver but come from different
        // raw trades, P1 and P2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradePeriodDelivery.queryForChangeReceiver': [
            {'rec_id': 1, 'trade_no': 'T1', 'src_tids': 'P1', 'receiver_name': 'Z', 'receiver_mobile': '138', 'receiver_telno': '', 'province': 'ZJ', 'city': 'HZ', 'district': 'XH', 'receiver_address': 'A1'},
            {'rec_id': 2, 'trade_no': 'T2', 'src_tids': 'P2', 'receiver_name': 'Z', 'receiver_mobile': '138', 'receiver_telno': '', 'province': 'ZJ', 'city': 'HZ', 'district': 'XH', 'receiver_address': 'A1'}]}}"),
            "open TradeModifyPeriodReceiverWindow {\"TradeIds\":[2]}", "dump #trade_list>tr[rec_id=2]", "click #btn_save", "set #trade_list>tr[rec_id=1]>td>[field=receiver_mobile] ",
            "click #btn_save", "set #trade_list>tr[rec_id=1]>td>[field=receiver_address] A8", "click #btn_apply_all",
            "set #trade_list>tr[rec_id=1]>td>[field=receiver_mobile] 139", "click #btn_apply_same_tid", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The dump is of row 2, the trade passed in TradeIds.
        Assert.Contains("(color:blue)", output);
        // Saving before any edit is refused.
        Assert.Contains("ALERT 未修改收件信息，无需保存", output);
        // Clearing T1's mobile while its telno is empty blocks the save and names the trade.
        Assert.Contains("ALERT 单据T1收件人手机号和固话至少要有一个！", output);
        // The address goes to every row, the mobile only to rows of the same raw trade.
        Assert.Contains("CALL sales.TradePeriodDelivery.batchChangeReceiverInfo [\"[{\\\"trade_no\\\":\\\"T1\\\",\\\"receiver_name\\\":\\\"Z\\\",\\\"receiver_mobile\\\":\\\"139\\\",\\\"receiver_telno\\\":\\\"\\\",\\\"province\\\":\\\"ZJ\\\",\\\"city\\\":\\\"HZ\\\",\\\"district\\\":\\\"XH\\\",\\\"receiver_address\\\":\\\"A8\\\",\\\"trade_id\\\":1},"
            + "{\\\"trade_no\\\":\\\"T2\\\",\\\"receiver_name\\\":\\\"Z\\\",\\\"receiver_mobile\\\":\\\"138\\\",\\\"receiver_telno\\\":\\\"\\\",\\\"province\\\":\\\"ZJ\\\",\\\"city\\\":\\\"HZ\\\",\\\"district\\\":\\\"XH\\\",\\\"receiver_address\\\":\\\"A8\\\",\\\"trade_id\\\":2}]\"]", output);
    }

    /// <summary>
    /// The script first delivers with nothing checked, then delivers trade 81, then tries the batch
    /// consign delivery without and then with a pay-time filter.
    /// </summary>
    [Fact]
    public void RawTradesDeliverTheCheckedOnesAndBatchDeliverOnlyWithAPayTime()
    {
        // The stubs deny the right, answer deliverSome with a failure for TB81, give a count of
        // 12, and list one finished batch operation.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasRight': [{'json_value': 'false'}],
            'setting.SysSetting.getBatch': [{'json_value': '{`batch_search_use_page_param`:`1`,`consign_raw_trade_delivery_warehouse_id`:`3`}'}],
            'sales.RawTrade.query': [{'rec_id': 81, 'tid': 'TB81', 'platform_id': 1, 'buyer_message': 'hi', 'remark': 'r1'}],
            'sales.RawTrade.deliverSome': [{'order_no': 'TB81', 'error': 'no goods'}], 'sales.RawTrade.getTradeCount': [{'json_value': '12'}],
            'sales.SysBatchOperate.query': [{'rec_id': 1, 'operate_type': 'deliver', 'status': 2}]}}"),
            "open RawTradeWindow", "dump #mnu_deliver_consign", "click #btn_deliver", "check #trade_list>tr[rec_id=81]", "click #trade_list>tr[rec_id=81]",
            "dump #cs_remark", "click #btn_deliver", "close", "click #btn_batch_deliver_consign", "set [qp=pay_time_from] 2026-12-01", "answer no",
            "click #btn_batch_deliver_consign", "click #btn_batch_operate_process", "click #record_list>tr>#operate2", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Without the submit right the consign delivery is hidden.
        Assert.Contains("li#mnu_deliver_consign (display:none)", output);
        // The opening search sends the default filter, with null as its second argument.
        Assert.Contains("CALL sales.RawTrade.query [\"{\\\"process_status\\\":\\\"0\\\",\\\"bad_reason\\\":\\\"-1\\\"}\",null]", output);
        Assert.Contains("ALERT 请选择订单", output);
        // Clicking the row loads its sub-orders by the row's platform_id and tid.
        Assert.Contains("CALL sales.RawTrade.subOrderAdapter [1,\"TB81\"]", output);
        Assert.Contains("span#cs_remark \"r1\"", output);
        Assert.Contains("CALL sales.RawTrade.deliverSome [\"[81]\"]\nOPEN ErrorListWindow", output);
        // A batch consign delivery without a pay-time filter is refused.
        Assert.Contains("ALERT 请指定支付时间条件", output);
        // With the filter set, the count is asked first, with process_status 70 and trade statuses
        // 50,60,70 added, and the answer 12 goes into the confirm.
        Assert.Contains("CALL sales.RawTrade.getTradeCount [\"{\\\"process_status\\\":\\\"70\\\",\\\"bad_reason\\\":\\\"-1\\\",\\\"pay_time_from\\\":\\\"2026-12-01\\\",\\\"trade_status\\\":\\\"50,60,70\\\"}\"]\nCONFIRM 此次操作预计涉及12单,确认执行? -> no", output);
        // Answering no sends no batch delivery.
        Assert.DoesNotContain("batchDeliverConsign", output);
        // The process record and its detail open in modals, the detail queried with the record's
        // rec_id and -1.
        Assert.Contains("OPEN SysBatchOperateResultWindow modal\nCALL sales.SysBatchOperate.query [1]", output);
        Assert.Contains("OPEN SysBatchOperateResultDetailWindow modal\nCALL sales.SysBatchOperate.detailQuery [1,-1]", output);
    }

    [Fact]
    public void PaymentsAreSettledWithinTheAmountStillToVerifyAndNeedASellerAccount()
    {
        // Payment 91 is a receipt (is_refund 0) with 100 received and 40 already verified, and no
        // seller account (account_id 0).
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.Payment.allPayAccount': [{'id': 6, 'name': '支付宝'}], 'setting.CommonFlag.queryByClass': [{'id': 2, 'name': '红色'}], 'sales.Payment.query': [{'rec_id': 91, 'payment_no': 'SK91', 'status': 30, 'is_refund': 0, 'receive_amount': 100, 'refund_amount': 0, 'version_id': 3, 'flag_id': 2}],
            'sales.Payment.get': {'rec_id': 91, 'payment_no': 'SK91', 'status': 30, 'is_refund': 0, 'receive_amount': 100, 'refund_amount': 0, 'verify_amount': 40, 'version_id': 3,
              'account_id': 0, 'pay_account': 'buyer@x', 'account_bank': '', 'account_name': 'B', 'buyer_nick': 'b1', 'remark': ''}}}"),
            "open SalesPaymentMgrWindow", "check #payment_list>tr[rec_id=91]", "click #payment_list>tr[rec_id=91]", "dump #slaes_payment_flag", "click #btn_refund",
            "click #btn_receive", "dump #verify_info", "click #btn_pay", "set #account_id 6", "set [field=pay_amount] 70", "click #btn_pay",
            "set [field=pay_amount] 50", "click #btn_pay", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL sales.Payment.log [91]", output);
        // The flag class goes as the string "45".
        Assert.Contains("CALL setting.CommonFlag.queryByClass [\"45\"]", output);
        Assert.Contains("option[value=2][data-id=2][data-name=红色] {checked} \"红色\"", output);
        // A receipt can't be refunded.
        Assert.Contains("ALERT 此收付单是收款单", output);
        // Matches receive_amount 100 less verify_amount 40.
        Assert.Contains("span[field=wait_verify] \"60.0\"", output);
        // The first pay attempt runs while account_id is still 0.
        Assert.Contains("ALERT 卖家账户为默认时，无法进行保存或者结算，请选择卖家账户", output);
        // 70 exceeds the 60 still to verify; 50 then passes.
        Assert.Contains("ALERT 核销金额不可超过待核销金额", output);
        // The pay call sends the amount as the typed string "50", the version 3 and account 6 with
        // the payer's details; the edit window closes with 1 and the list re-reads row 91.
        Assert.Contains("CALL sales.Payment.pay [91,1,\"50\",3,6,\"buyer@x\",\"\",\"B\"]\nCLOSE SalesPaymentEditWindow 1\nCALL sales.Payment.batchQuery [\"[91]\"]", output);
    }

    [Fact]
    public void BatchPaymentsSendOnlyRowsWithAnAmountAndListTheFailures()
    {
        // Both rows start with a pay_amount of 0, so the first confirm must be refused.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.Payment.allPayAccount': [{'id': 6, 'name': '支付宝'}], 'sales.Payment.batchQuery': [{'rec_id': 91, 'payment_no': 'SK91', 'account_id': 6, 'pay_amount': 0, 'version_id': 3},
              {'rec_id': 92, 'payment_no': 'SK92', 'account_id': 6, 'pay_amount': 0, 'version_id': 4}],
            'sales.Payment.batchPay': [{'order_id': 92, 'order_no': 'SK92', 'error': 'no balance'}]}}"),
            "open SalesPaymentSelectWindow [91,92]", "click #btn_confirm", "set #payment_list>tr[rec_id=92]>td>[field=pay_amount] 30", "click #btn_confirm", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请填写核销金额(核销金额不能全部为0)", output);
        // Row 91, still at 0, is left out; row 92's 30 goes as a number, with the batch flag 1,
        // and its failure row opens the error list.
        Assert.Contains("CALL sales.Payment.batchPay [\"[{\\\"account_id\\\":6,\\\"payment_id\\\":92,\\\"version_id\\\":4,\\\"verify_amount\\\":30.0,\\\"pay_account\\\":\\\"\\\",\\\"account_name\\\":\\\"\\\",\\\"account_bank\\\":\\\"\\\"}]\",1]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void BatchPaymentsStillSendTheRowsWithAnAccountWhenTheLastRowHasNone()
    {
        // Both rows have amounts, but the last one, 92, has account_id 0.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.Payment.allPayAccount': [{'id': 6, 'name': '支付宝'}], 'sales.Payment.batchQuery': [{'rec_id': 91, 'payment_no': 'SK91', 'account_id': 6, 'pay_amount': 30, 'version_id': 3},
              {'rec_id': 92, 'payment_no': 'SK92', 'account_id': 0, 'pay_amount': 20, 'version_id': 4}]}}"),
            "open SalesPaymentSelectWindow [91,92]", "click #btn_confirm", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Only the start of the payload is checked, so row 91 must be sent first.
        Assert.Contains("CALL sales.Payment.batchPay [\"[{\\\"account_id\\\":6,\\\"payment_id\\\":91,", output);
    }
}
