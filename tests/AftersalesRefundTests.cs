/*
 * Drives the aftersales refund windows through scripted sessions and checks the text log each run
 * returns. Each test hands Run the canned replies for named server calls plus script steps: open a
 * window, set or check a field, click, queue an answer to a confirm, dump an element, quit. The
 * log is then searched for CALL lines with the exact JSON arguments sent, ALERT and CONFIRM texts,
 * and OPEN/CLOSE of windows. The shared reply sets Counts, Refunds, Editor and Raw are
 * concatenated or extended per test, and each test first asserts that no ERROR follows a line
 * break in the log.
 */
using Xunit;

// Aftersales refunds (aftersales/refund): the refund manager (search, merge and its rules), the refund
// editor, raw refunds and platform exchanges, the supplement and in-sale refund dialogs, the returned
// goods picker, the refund split and the cash refund.
public class AftersalesRefundTests
{
    /// <summary>
    /// Both badge counts the refund manager asks for are answered with zero; every test that opens
    /// RefundMgrWindow puts these replies in front of its own.
    /// </summary>
    const string Counts = "'aftersales.refund.RawExchange.getExceptionExchangeCount': {'json_value': '0'}, 'aftersales.refund.RawRefund.getSyncFailCount': {'json_value': '0'}";
    /// <summary>
    /// Four refunds from one buyer and shop: 11 and 12 can merge (type 2, from_type 1), 13 differs
    /// only in type, and 14 differs only in from_type 3, which the merge rules refuse as
    /// distributor-pushed; the get reply is refund 11's record.
    /// </summary>
    const string Refunds = Counts + @", 'aftersales.refund.Refund.query': [
        {'rec_id': 11, 'refund_no': 'TK11', 'type': 2, 'status': 20, 'buyer_nick': 'amy', 'customer_id': 3, 'warehouse_id': 1, 'shop_id': 2, 'shop_name': 'S', 'from_type': 1},
        {'rec_id': 12, 'refund_no': 'TK12', 'type': 2, 'status': 20, 'buyer_nick': 'amy', 'customer_id': 3, 'warehouse_id': 1, 'shop_id': 2, 'shop_name': 'S', 'from_type': 1},
        {'rec_id': 13, 'refund_no': 'TK13', 'type': 1, 'status': 20, 'buyer_nick': 'amy', 'customer_id': 3, 'warehouse_id': 1, 'shop_id': 2, 'shop_name': 'S', 'from_type': 1},
        {'rec_id': 14, 'refund_no': 'TK14', 'type': 2, 'status': 20, 'buyer_nick': 'amy', 'customer_id': 3, 'warehouse_id': 1, 'shop_id': 2, 'shop_name': 'S', 'from_type': 3}],
        'aftersales.refund.Refund.get': {'rec_id': 11, 'refund_no': 'TK11', 'type': 2, 'status': 20}";

    /// <summary>
    /// Wraps the given comma-separated reply entries into a {'calls': {...}} object, so callers
    /// pass only the entries, then runs the script steps against it and returns the whole log.
    /// </summary>
    static string Run(string calls, params string[] script)
    {
        return HostRunner.Run(HostRunner.Json("{'calls': {" + calls + "}}"), script);
    }

    [Fact]
    public void RefundManagerSearchesAndMergesTheCheckedRefundsIntoTheChosenMainOne()
    {
        // With both rows checked, the merge dialog opens; picking option 12 in #main_refund makes
        // 12 the main refund even though 11 was checked first.
        var output = Run(Refunds, "open RefundMgrWindow", "set [qp=buyer_nick] amy", "click #btn_search",
            "check #refund_list>tr[rec_id=11]", "check #refund_list>tr[rec_id=12]", "click #btn_merge",
            "dump #merge_info", "click #main_refund>popup>option[value=12]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL aftersales.refund.Refund.query [\"{\\\"buyer_nick\\\":\\\"amy\\\"}\"]", output);
        Assert.Contains("span[field=shop_name] \"S\"", output);
        // Merge arguments are the main id, then the checked ids as a JSON array string,
        // [12,"[11,12]"]; a get of 12 is expected afterwards.
        Assert.Contains("CALL aftersales.refund.Refund.merge [12,\"[11,12]\"]", output);
        Assert.Contains("CALL aftersales.refund.Refund.get [12]", output);
    }

    [Fact]
    public void RefundMergeRefusesOneRefundOtherTypesAndDistributorRefunds()
    {
        // Checking 11 alone trips the two-row rule; checking 13 as well pairs type 2 with type 1,
        // so the type rule fires and names TK13.
        var output = Run(Refunds, "open RefundMgrWindow", "click #btn_search",
            "check #refund_list>tr[rec_id=11]", "click #btn_merge",
            "check #refund_list>tr[rec_id=13]", "click #btn_merge", "quit");
        // A separate run, because 11 and 14 share the type and only from_type 3 separates them.
        var fenxiao = Run(Refunds, "open RefundMgrWindow", "click #btn_search",
            "check #refund_list>tr[rec_id=11]", "check #refund_list>tr[rec_id=14]", "click #btn_merge", "quit");
        Assert.DoesNotContain("\nERROR", output + fenxiao);
        Assert.Contains("ALERT 合并的订单至少选两个以上", output);
        Assert.Contains("ALERT 退货单TK13类型不一致不能合并", output);
        Assert.Contains("ALERT 退货单TK14是分销端推送生成的退换单不能合并", fenxiao);
        // None of the refused cases may reach the merge dialog.
        Assert.DoesNotContain("OPEN RefundMergeWindow", output + fenxiao);
    }

    [Fact]
    public void RefundStopWaitForcesTheFailedRefundsByTheirIds()
    {
        // Refund 11 is in status 31 with version 5; stopWait replies with an error row for it,
        // which fills #error_list for the forced retry.
        var output = Run(Counts + @", 'aftersales.refund.Refund.query': [{'rec_id': 11, 'refund_no': 'TK11', 'type': 2, 'status': 31, 'version_id': 5}],
            'aftersales.refund.Refund.stopWait': [{'order_id': 11, 'order_no': 'TK11', 'error': '已入库'}]",
            "open RefundMgrWindow", "click #btn_search", "check #refund_list>tr[rec_id=11]", "click #mnu_stop_wait", "set div.text>edit r", "click #btn_ok",
            "check #error_list>tr[rec_id=11]", "click #btn_force_stop_wait", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first call maps each refund id to its version, {"11":5}, with the typed reason r and
        // force flag 0; the forced retry repeats the same map and reason with flag 1.
        Assert.Contains("CALL aftersales.refund.Refund.stopWait [\"{\\\"11\\\":5}\",\"r\",0]", output);
        Assert.Contains("CALL aftersales.refund.Refund.stopWait [\"{\\\"11\\\":5}\",\"r\",1]", output);
    }

    [Fact]
    public void ForcedLogisticsReferenceSendsOnlyTheRowsSelectedAtThatClick()
    {
        // The reply key carries the arguments of the first, unforced call, [`[11]`,0], and returns
        // two failed rows, 11 and 12, although only 11 was checked in the list.
        var output = Run(Counts + @", 'aftersales.refund.Refund.query': [{'rec_id': 11, 'refund_no': 'TK11', 'type': 2, 'status': 20}],
            'aftersales.refund.Refund.refLogisticsNo [`[11]`,0]': [{'order_id': 11, 'order_no': 'TK11', 'error': 'e'}, {'order_id': 12, 'order_no': 'TK12', 'error': 'e'}]",
            "open RefundMgrWindow", "click #btn_search", "check #refund_list>tr[rec_id=11]", "click #mnu_reference_sales_trade_logistics_no",
            "check #error_list>tr[rec_id=11]", "answer no", "click #btn_force_reference_sales_trade_logistics_no",
            "check #error_list>tr[rec_id=12]", "click #btn_force_reference_sales_trade_logistics_no", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The queued no declines the confirm of the first forced click; the second click, made
        // with error row 12 chosen, is expected to send ["[12]",1].
        Assert.Contains("CALL aftersales.refund.Refund.refLogisticsNo [\"[12]\",1]", output);
    }

    const string Editor = @"'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},
        'aftersales.refund.Refund.get': {'rec_id': 11, 'refund_no': 'TK11', 'type': 2, 'status': 20, 'stockin_status': 0, 'customer_id': 3, 'version_id': 4, 'from_type': 1, 'buyer_nick': 'amy', 'return_warehouse_id': 1, 'reason_id': 0, 'remark': 'r'},
        'aftersales.refund.Refund.getOrderAdapterNoPage': [{'rec_id': 21, 'trade_id': 7, 'trade_order_id': 71, 'spec_id': 5, 'sto_spec_id': 5, 'spec_no': 'A1', 'goods_no': 'G1', 'num': 2, 'refund_num': 1, 'price': 10, 'refund_amount': 10, 'is_guarantee': 0, 'trade_no': 'JY7'}],
        'aftersales.refund.Refund.getAmountDetailAdapter': [{'rec_id': 31, 'is_return': 1, 'refund_type': 1, 'refund_amount': 10, 'is_guarantee': 0}],
        'sales.TradeQuery.get': {'trade_id': 7, 'trade_no': 'JY7', 'buyer_nick': 'amy', 'pay_account': 'p', 'shop_platform_id': 1}";

    [Fact]
    public void RefundEditorLoadsARefundAndSavesItWithItsVersionGoodsAndAmounts()
    {
        // The open argument is written with single quotes and switched to double quotes to form
        // the window's JSON argument.
        var output = Run(Editor, "open RefundWindow {'RefundId': 11, 'TradeIdList': []}".Replace('\'', '"'),
            "set #logistics_info>[field=return_logistics_no] SF9", "set #return_list>tr[rec_id=21]>td[field=refund_num] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN RefundWindow", output);
        // The update JSON starts with the refund's type and buyer and must end with refund_id 11
        // and the version_id 4 it was loaded with.
        Assert.Contains("CALL aftersales.refund.Refund.update [\"{\\\"type\\\":2,\\\"buyer_nick\\\":\\\"amy\\\"", output);
        Assert.Contains("\\\"return_logistics_no\\\":\\\"SF9\\\",\\\"return_logistics_name\\\":\\\"\\\",\\\"from_type\\\":1,\\\"refund_id\\\":11,\\\"version_id\\\":4}", output);
        // Goods line ids go out as strings while spec_id stays a number.
        Assert.Contains("\\\"rec_id\\\":\\\"21\\\",\\\"trade_id\\\":\\\"7\\\",\\\"trade_order_id\\\":\\\"71\\\",\\\"spec_id\\\":5", output);
        // The typed count is sent, with the amount it gives.
        Assert.Contains("\\\"refund_num\\\":\\\"2\\\",\\\"refund_amount\\\":\\\"20\\\"", output);
        // Saving alerts success and the editor closes itself.
        Assert.Contains("ALERT 保存成功", output);
        Assert.Contains("CLOSE RefundWindow", output);
    }

    [Fact]
    public void RefundEditorWarnsWhenMoreIsReturnedThanWasBoughtAndRepricesTheLine()
    {
        // Sets 3 on a line bought twice; the click on #remark_title comes after the typed count
        // and before the dump.
        var output = Run(Editor, "open RefundWindow {'RefundId': 11, 'TradeIdList': []}".Replace('\'', '"'),
            "set #return_list>tr[rec_id=21]>td[field=refund_num] 3", "click #remark_title", "dump #return_list>tr[rec_id=21]>td[field=refund_amount]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The warning names the offending line by its spec_no A1.
        Assert.Contains("ALERT 货品退款数量不可大于购买数量--商家编码：A1", output);
        // The amount becomes 3 × 10 = 30 anyway, so the warning does not roll the count back to 2.
        Assert.Contains("td[field=refund_amount][edit_td] (color:black) \"30\"", output);
    }

    [Fact]
    public void AnAmountTypedOnALineReturningNoneIsZeroedInsteadOfFailing()
    {
        // Count 0 is set first, then an amount of 5 is typed on that same line.
        var output = Run(Editor, "open RefundWindow {'RefundId': 11, 'TradeIdList': []}".Replace('\'', '"'),
            "set #return_list>tr[rec_id=21]>td[field=refund_num] 0", "click #remark_title", "set #return_list>tr[rec_id=21]>td[field=refund_amount] 5",
            "click #remark_title", "dump #return_list>tr[rec_id=21]>td[field=refund_amount]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The cell carries the changed mark but shows 0: the typed 5 is replaced by zero instead
        // of raising an error.
        Assert.Contains("td[field=refund_amount][edit_td][changed] (color:black) \"0\"", output);
    }

    [Fact]
    public void SharingTheRefundKeepsTheLastPricedLineItsOwnShareWhenAZeroPricedLineFollows()
    {
        // This reply, keyed with refund id 11, gives four lines each returning one: 21 to 23 at
        // price 10 and 24 at price 0; the editor's single amount line of 10 is what gets shared.
        var output = Run(Editor + @", 'aftersales.refund.Refund.getOrderAdapterNoPage [11]': [{'rec_id': 21, 'trade_id': 7, 'refund_num': 1, 'price': 10, 'is_guarantee': 0},
            {'rec_id': 22, 'trade_id': 7, 'refund_num': 1, 'price': 10, 'is_guarantee': 0}, {'rec_id': 23, 'trade_id': 7, 'refund_num': 1, 'price': 10, 'is_guarantee': 0},
            {'rec_id': 24, 'trade_id': 7, 'refund_num': 1, 'price': 0, 'is_guarantee': 0}]",
            "open RefundWindow {'RefundId': 11, 'TradeIdList': []}".Replace('\'', '"'), "click #btn_share_main_refund_amount", "dump #return_list>tr[rec_id=23]>td[field=refund_amount]", "quit");
        // Row 23 is dumped because it is the last priced line: 10 − 3.3333 − 3.3333 = 3.3334.
        Assert.DoesNotContain("\nERROR", output);
        // 10 shared over three lines of 10 and a gift: the last priced line takes its third plus what rounding left.
        Assert.Contains("td[field=refund_amount][edit_td] \"3.3334\"", output);
    }

    /// <summary>
    /// Raw refund 41 is the failed one (process_status 20) and carries raw_bridge_id 6, while 42 is
    /// in status 30; there is one platform exchange, 51, and deliverSome replies with an empty
    /// list.
    /// </summary>
    const string Raw = @"'aftersales.refund.RawRefund.query': [{'rec_id': 41, 'refund_no': 'R41', 'process_status': 20, 'raw_bridge_id': 6}, {'rec_id': 42, 'refund_no': 'R42', 'process_status': 30}],
        'aftersales.refund.RawExchange.query': [{'rec_id': 51, 'refund_no': 'E51', 'tid': 'T5', 'oid': 'O5', 'platform_id': 3}], 'aftersales.refund.RawExchange.deliverSome': []";

    [Fact]
    public void RawRefundsFilteredByStateGetTheLastThirtyDaysAndOnlyFailedOnesAreMarkedHandled()
    {
        var output = Run(Raw, "open RawRefundWindow", "set [qp=process_status] 20", "click #btn_search",
            "check #refund_list>tr[rec_id=42]", "click #mnu_set_handled", "check #refund_list>tr[rec_id=41]", "click #mnu_set_handled", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The search JSON must carry refund_from right after the chosen state, although the script
        // never sets it.
        Assert.Contains("CALL aftersales.refund.RawRefund.query [\"{\\\"process_status\\\":\\\"20\\\",\\\"refund_from\\\":\\\"", output);
        Assert.Contains("ALERT 请选择递交失败的原始退款单", output);
        // Row 42 is refused with the alert above; row 41 then goes out with its own id and its
        // raw_bridge_id as two arrays, [41] and [6].
        Assert.Contains("CALL aftersales.refund.RawRefund.refundSetHandled [\"[41]\",\"[6]\"]", output);
        Assert.Contains("ALERT 处理完成", output);
    }

    [Fact]
    public void PlatformExchangesAreDeliveredOnlyWhenChecked()
    {
        // The first deliver click has nothing checked and only alerts.
        var output = Run(Raw, "open RawExchangeWindow", "click #mnu_deliver", "check #exchange_list>tr[rec_id=51]", "click #mnu_deliver", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择换货单", output);
        Assert.Contains("CALL aftersales.refund.RawExchange.deliverSome [\"[51]\"]", output);
        // Exactly two empty-filter queries are expected over the whole run, which fixes how many
        // reloads opening and the two deliver clicks may cause between them.
        Assert.Equal(2, HostRunner.Count(output, "CALL aftersales.refund.RawExchange.query [\"{}\",null]"));
    }

    [Fact]
    public void SupplementIsRefusedWithoutARowAndForAnOrderNoLongerWaitingForTheSeller()
    {
        // One supplement row, 61, and a status check that answers false.
        var output = Run(@"'aftersales.refund.Refund.queryAftersaleSupplement': [{'rec_id': 61, 'aftersale_no': 'AS61', 'tid': 'T6', 'platform_id': 69}],
            'aftersales.refund.Refund.checkAftersaleStatus': {'json_value': 'false'}",
            "open AftersalesSupplementWindow", "click #btn_aftersales_supplement", "check #aftersale_supplement_list>tr[rec_id=61]", "click #aftersale_supplement_list>tr[rec_id=61]",
            "click #btn_aftersales_supplement", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择订单", output);
        Assert.Contains("CALL aftersales.refund.Refund.queryAftersaleSupplementOrder [61]", output);
        // Clicking the checked row loads its orders by id 61; the button then asks
        // checkAftersaleStatus for 61 and, on false, stops with the alert before any reissue
        // check.
        Assert.Contains("CALL aftersales.refund.Refund.checkAftersaleStatus [61]", output);
        Assert.Contains("ALERT 仅支持待商家发货的补寄单使用该功能", output);
        Assert.DoesNotContain("sales.TradeManual.hasReissue", output);
    }

    [Fact]
    public void InSaleRefundIsConfirmedForTheGivenOrders()
    {
        // The same-oid lookup returns only 81 of the two orders given, yet the refund is still
        // created for both ids as passed.
        var output = Run("'sales.TradeQuery.getTradeOrdersOfSameOid': [{'rec_id': 81, 'oid': 'O8'}]",
            "open InsaleRefundWindow {\"orderList\": [81, 82]}", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL sales.TradeQuery.getTradeOrdersOfSameOid [\"[81,82]\"]", output);
        Assert.Contains("CALL aftersales.refund.Refund.createInsaleRefund [\"[81,82]\"]", output);
        Assert.Contains("CLOSE InsaleRefundWindow", output);
    }

    [Fact]
    public void ReturnedGoodsPickerNeedsAPickedLine()
    {
        var output = Run(@"'aftersales.refund.Refund.queryTradeDetailForRefund': [{'rec_id': 71, 'trade_no': 'JY7', 'buyer_nick': 'amy', 'receiver_name': 'A', 'spec_no': 'A1', 'num': 2, 'customer_id': 3, 'trade_id': 7, 'refund_status': 0}]",
            "open RefundGoodsWindow {\"TradeIdList\": [7]}", "click #btn_ok", "check #trade_detail_list>tr[rec_id=71]", "click #mnu_select",
            "dump #refund_goods_list", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Opened for trade 7, the picker queries that trade's details with trade_ids as an array.
        Assert.Contains("CALL aftersales.refund.Refund.queryTradeDetailForRefund [\"{\\\"trade_ids\\\":[7]}\"]", output);
        // #btn_ok before any line is moved alerts; #mnu_select then copies the checked detail into
        // #refund_goods_list, where it shows by its spec_no A1.
        Assert.Contains("ALERT 请选择货品", output);
        Assert.Contains("td[field=spec_no] \"A1\"", output);
        Assert.Contains("CLOSE RefundGoodsWindow", output);
    }

    [Fact]
    public void RefundSplitKeepsOneGoodsOnTheOldRefundAndSendsTheSplitLines()
    {
        // One line returning 3 with split_num 0, on refund 11 at version 4 with remark m.
        var output = Run(@"'aftersales.refund.Refund.get': {'rec_id': 11, 'refund_no': 'TK11', 'version_id': 4, 'reason_id': 0, 'remark': 'm'},
            'aftersales.refund.Refund.getOrderAdapterNoPage': [{'rec_id': 21, 'spec_no': 'A1', 'refund_num': 3, 'split_num': 0, 'total_amount': 30, 'refund_amount': 30}]",
            "open RefundSplitWindow {\"RefundId\": 11}", "click #btn_generate_new_refund",
            "set #main_return_goods_list>tr[rec_id=21]>td>[field=split_num] 3", "click #btn_generate_new_refund",
            "set #main_return_goods_list>tr[rec_id=21]>td>[field=split_num] 1", "click #btn_generate_new_refund", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // split_num 0 alerts that at least one must be split, 3 alerts that the old refund must
        // keep one, and 1 passes.
        Assert.Contains("ALERT 至少要拆出一件退款货品", output);
        Assert.Contains("ALERT 原订单至少要保留一件退款货品", output);
        // Arguments are refund 11, version 4, the split lines with the split count as refund_num
        // 1.0 and an empty remark, then 0, the refund's remark m, and 0.
        Assert.Contains("CALL aftersales.refund.Refund.refundManualSplit [11,4,\"[{\\\"rec_id\\\":21,\\\"refund_num\\\":1.0,\\\"remark\\\":\\\"\\\"}]\",0,\"m\",0]", output);
        Assert.Contains("ALERT 拆分成功", output);
    }

    [Fact]
    public void CashRefundNeedsAReturnWarehouseAndSendsTheGoodsAndRefundLines()
    {
        // One sales line of trade 9 with expire_num 2 at price 5, and a single warehouse to pick.
        var output = Run(@"'sales.TradeQuery.get': {'buyer_nick': 'amy', 'pay_account': 'p'},
            'aftersales.refund.Refund.getSalesOrderById': [{'rec_id': 91, 'tid': 'T9', 'trade_no': 'JY9', 'expire_num': 2, 'price': 5, 'trade_order_id': 92, 'trade_id': 9, 'is_guarantee': 0, 'spec_id': 5, 'goods_no': 'G9', 'num': 2}],
            'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}]",
            "open SalesTradeCashRefundWindow {\"TradeId\": 9}", "click #btn_save", "set [field=return_warehouse_id] 1", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first save has no warehouse and alerts; after picking 1, the goods amount is 2 × 5 =
        // 10, sent as return_goods_amount and again as the refund line's amount.
        Assert.Contains("ALERT 请选择退货入库仓库", output);
        Assert.Contains("CALL aftersales.refund.Refund.createCashRefund [\"{\\\"buyer_nick\\\":\\\"amy\\\",\\\"reason_id\\\":0,\\\"return_warehouse_id\\\":1,\\\"return_goods_amount\\\":\\\"10\\\"", output);
        // stockin_num 2.0 equals the line's expire_num 2.
        Assert.Contains("\\\"trade_order_id\\\":\\\"92\\\",\\\"trade_id\\\":\\\"9\\\",\\\"spec_id\\\":\\\"5\\\",\\\"stockin_num\\\":2.0}]\",\"[{\\\"is_return\\\":1,\\\"refund_type\\\":1,\\\"refund_amount\\\":\\\"10\\\"", output);
        Assert.Contains("CLOSE SalesTradeCashRefundWindow", output);
    }

    [Fact]
    public void CashRefundRefusesANegativeReturnQuantity()
    {
        var output = Run(@"'sales.TradeQuery.get': {'buyer_nick': 'amy', 'pay_account': 'p'},
            'aftersales.refund.Refund.getSalesOrderById': [{'rec_id': 91, 'trade_no': 'JY9', 'expire_num': 2, 'price': 5, 'trade_order_id': 92, 'trade_id': 9, 'spec_id': 5, 'num': 2}],
            'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}]",
            "open SalesTradeCashRefundWindow {\"TradeId\": 9}", "set [field=return_warehouse_id] 1", "set #return_list>tr[rec_id=91]>td[field=refund_num] -1", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A count of -1 alerts that the inbound count must be above 0 and stops before
        // createCashRefund.
        Assert.Contains("ALERT 退货入库量必须大于0", output);
        Assert.DoesNotContain("CALL aftersales.refund.Refund.createCashRefund", output);
    }

    [Fact]
    public void SyncFailuresAreQueriedByTheirKindAndArchivedRefundsAreRestored()
    {
        // The history list holds refund 5 with a note count of 2.
        var output = Run("'aftersales.refund.HisRefund.hisQuery': [{'rec_id': 5, 'refund_no': 'H5', 'note_count': 2}]",
            "open SyncFailRefundWindow 0", "set #sync_fail_type 4", "click #btn_search",
            "open RefundHistoryWindow", "click #refund_list>tr[rec_id=5]", "dump #note_count", "click #mnu_unfile", "check #refund_list>tr[rec_id=5]", "click #mnu_unfile", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Opened with 0, the window queries plain sync failures with an empty filter; choosing
        // kind 4 and searching switches to the remark-sync failure query.
        Assert.Contains("CALL aftersales.refund.RawRefund.querySyncFail [\"\"]", output);
        Assert.Contains("CALL aftersales.refund.RawRefund.querySyncRemarkFail [\"\"]", output);
        // Clicking history row 5 loads its goods and shows note_count 2; the checked row is
        // unfiled as "[5]".
        Assert.Contains("CALL aftersales.refund.HisRefund.getHisOrderAdapter [5]", output);
        Assert.Contains("span#note_count \"2\"", output);
        Assert.Contains("CALL aftersales.refund.HisRefund.batchRefundUnFile [\"[5]\"]", output);
    }

    [Fact]
    public void RefundPickerSendsTheCallersStatesAndReadsTheBuyerOfThePickedRefund()
    {
        // One refund for customer 3, and that customer's record.
        var output = Run(@"'aftersales.refund.Refund.query': [{'rec_id': 11, 'refund_no': 'TK11', 'customer_id': 3, 'shop_name': 'S'}],
            'crm.Customer.get': {'customer_no': 'KH3', 'nickname': 'amy'}",
            "open TradeRefundSelectWindow {\"Status\": [20, 30], \"Type\": [2], \"PreStockinId\": 5}", "click #btn_search", "click #btn_ok",
            "check #refund_list>tr[rec_id=11]", "click #bottom_tabs>.strip>[panel=apigoods_list]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The Status and Type arrays from the open argument are joined into comma strings,
        // pre_stockin_id stays a number, and is_contain_pre_stockin_goods is sent as "1".
        Assert.Contains("CALL aftersales.refund.Refund.query [\"{\\\"is_contain_pre_stockin_goods\\\":\\\"1\\\",\\\"status\\\":\\\"20,30\\\",\\\"type\\\":\\\"2\\\",\\\"pre_stockin_id\\\":5}\"]", output);
        Assert.Contains("ALERT 请选择退款单", output);
        // Switching to the apigoods_list tab loads the checked refund's raw trade; confirming
        // reads customer 3, the picked refund's customer_id, before closing.
        Assert.Contains("CALL aftersales.refund.Refund.getRawTradeAdapter [11]", output);
        Assert.Contains("CALL crm.Customer.get [3]", output);
        Assert.Contains("CLOSE TradeRefundSelectWindow", output);
    }

    [Fact]
    public void InterceptKeysAreSavedAndAnExchangeByNumberStaysWithinTheReturnedCount()
    {
        var output = Run("", "open InsaleRefundInterceptAppKeyWindow", "set #waybill_intercept_for_refund_app_key k1", "click #btn_save",
            "open RefundChangeGoodsByNumWindow {\"changeNum\": 2}", "click #btn_save", "set [field=change_num] 3", "click #btn_save",
            "set [field=change_num] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Saving key k1 writes key and secret as two system settings, the untouched secret as an
        // empty string.
        Assert.Contains("CALL setting.SysSetting.setNoSaveLog [\"waybill_intercept_for_refund_app_key\",\"k1\",\"system\"]", output);
        Assert.Contains("CALL setting.SysSetting.setNoSaveLog [\"waybill_intercept_for_refund_app_secret\",\"\",\"system\"]", output);
        // Opened with changeNum 2: an empty count alerts, 3 exceeds the returned 2 and alerts, and
        // 2 saves and closes.
        Assert.Contains("ALERT 换出数量不允许为空", output);
        Assert.Contains("ALERT 不能超过退货数量", output);
        Assert.Contains("CLOSE RefundChangeGoodsByNumWindow", output);
    }
}
