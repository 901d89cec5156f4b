/*
 * Drives the sales windows for cash sales, raw order download and manual trades through
 * HostRunner, each with a block of canned call answers. The Script helper joins a shared opening
 * sequence of steps with each test's own steps, so the cash tests and the manual tests start from
 * the same goods and payment state. Several tests edit the shared data with string.Replace,
 * splicing in extra answers before a known key. The assertions check the alerts raised, the values
 * in the payloads sent and which calls are never made.
 */
using Xunit;

// Sales/trade_new (sales-a): cash sales (现款销售), the manual download of raw orders (手工下载) and
// creating a trade by hand (手工建单).
public class SalesATradeNewTests
{
    /// <summary>
    /// Spec 11 sells at 20 with a discount ratio of 1, and newCash answers with order 77.
    /// </summary>
    const string CashData = @"{'calls': {'setting.Shop.mine': [{'id': 3, 'name': '门店A'}], 'setting.strategy.ShopWarehouse.get': [{'id': 9, 'name': '主仓'}],
        'setting.FinancialAccount.mine': [{'id': 4, 'name': '现金'}],
        'sales.TradeQuery.querySpec': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'A1', 'goods_name': '杯子'}],
        'sales.TradeManual.getGoodsSpecAdapter': {'target_id': 11, 'is_suite': 0, 'gift_type': 0, 'spec_no': 'A1', 'goods_name': '杯子', 'price': 20, 'discount_ratio': 1, 'share_price': 20, 'sn_type': 0},
        'sales.TradeManual.newCash': [{'order_id': 77}]}}";
    /// <summary>
    /// The first add-spec click comes before the shop and warehouse are set, which produces the
    /// warehouse alert. Two pieces are then picked and the picker is saved.
    /// </summary>
    static readonly string[] CashGoods = { "open TradeCashSalesWindow", "click #btn_add_spec", "set #shop_id 3", "set #warehouse_id 9", "click #btn_add_spec",
        "check #goods_list > tr[rec_id=11]", "click #mnu_select", "set #spec_select_list>tr>td>[field=goods_num] 2", "click #btn_save" };

    /// <summary>
    /// Returns a new array with head followed by tail, leaving head unchanged, so CashGoods and
    /// ManualGoods can be reused by every test.
    /// </summary>
    static string[] Script(string[] head, params string[] tail)
    {
        var all = new string[head.Length + tail.Length];
        head.CopyTo(all, 0);
        tail.CopyTo(all, head.Length);
        return all;
    }

    [Fact]
    public void ACashSaleIsCreatedFromThePickedGoodsAndThePayment()
    {
        // The sale price is lowered to 18 and 36 is paid, exactly the receivable, into account 4.
        var output = HostRunner.Run(HostRunner.Json(CashData), Script(CashGoods, "set #spec_select_list>tr>td>[field=share_price] 18",
            "set #direct_paid 36", "set [field=account_id] 4", "click #btn_save", "dump #btn_print_bill", "quit"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 仓库不能为空", output);
        // The spec lookup is called with spec 11 and warehouse 9 around a 0.
        Assert.Contains("CALL sales.TradeManual.getGoodsSpecAdapter [11,0,9]", output);
        Assert.Contains("CONFIRM 未填写客户信息是否继续? -> yes", output);
        // The header totals come from the line: 2 x 20 sold at 18 gives 40, a discount of 4 and 36 due.
        Assert.Contains("CALL sales.TradeManual.newCash [\"{\\\"shop_id\\\":3,\\\"warehouse_id\\\":9,", output);
        Assert.Contains("\\\"goods_amount\\\":40,\\\"discount\\\":4,\\\"receivable\\\":36,\\\"direct_paid\\\":36,\\\"account_id\\\":4,", output);
        Assert.Contains("\\\"customer_id\\\":0,\\\"trade_status\\\":30}\",\"[{\\\"spec_no\\\":\\\"A1\\\",\\\"price\\\":\\\"20\\\",\\\"num\\\":2,\\\"share_amount\\\":36,", output);
        Assert.Contains("ALERT 新建成功", output);
        // Printing the receipt is open once the order is made.
        Assert.Contains("button#btn_print_bill[disabled] \"打印小票\"", output);
    }

    [Fact]
    public void ACashSaleNeedsAnAccountAndNoOverpaymentAndACustomerForWhatIsOwed()
    {
        // The price stays at 20, so 40 is due. Paying 40 with no account alerts, 50 is more than
        // is due, and 30 leaves 10 owed with no customer chosen.
        var output = HostRunner.Run(HostRunner.Json(CashData), Script(CashGoods, "set #direct_paid 40", "click #btn_save", "set [field=account_id] 4",
            "set #direct_paid 50", "click #btn_save", "set #direct_paid 30", "click #btn_save", "quit"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择收款帐户", output);
        Assert.Contains("ALERT 实收金额不能超过合计应收金额", output);
        Assert.Contains("ALERT 应收金额与实收金额不一致,请选择记录客户信息", output);
        // None of the three faulty saves creates the sale.
        Assert.DoesNotContain("CALL sales.TradeManual.newCash", output);
    }

    /// <summary>
    /// The status download answer carries an error text, which is expected to be appended to the
    /// log line; the other answers carry only counts.
    /// </summary>
    const string SyncData = @"{'calls': {'setting.Shop.mine': [{'id': 3, 'shop_name': '淘宝店'}],
        'sales.RawTrade.syncByTime': {'json_value': '{`scan`: 5, `new`: 2, `chg`: 1}'},
        'sales.RawTrade.syncByStatus': {'json_value': '{`scan`: 3, `new`: 0, `chg`: 3, `error`: `限流`}'},
        'sales.RawTrade.syncByTid': {'json_value': '{`scan`: 1, `new`: 1, `chg`: 0}'},
        'aftersales.refund.RawExchange.syncByTime': {'json_value': '{`scan`: 0, `new`: 0, `chg`: 0}'}}}";

    [Fact]
    public void RawOrdersAreDownloadedForTheChosenShopAndTimeRange()
    {
        // The first download click comes before any shop is checked and must alert.
        var output = HostRunner.Run(HostRunner.Json(SyncData), "open TradeManSyncWindow", "dump #tip", "click #btn_download_trade",
            "check #shop_list > tr[rec_id=3]", "set [field=time_from] 2026-12-14 08:00:00", "set [field=time_to] 2026-12-14 09:00:00",
            "click #btn_download_trade", "dump #trade_log", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Automatic download is off, so the hint shows.
        Assert.Contains("div#tip[style=display:none] (display:block)", output);
        Assert.Contains("ALERT 请选择店铺", output);
        // The time download sends the shop id and both time bounds as written.
        Assert.Contains("CALL sales.RawTrade.syncByTime [3,\"2026-12-14 08:00:00\",\"2026-12-14 09:00:00\"]", output);
        // The log first announces the shop name and range, then reports the scan, new and changed
        // counts from the answer.
        Assert.Contains("div \"准备开始下载,店铺:淘宝店 时间从2026-12-14 08:00:00到2026-12-14 09:00:00 ......\"\n    div \"本次扫描订单数-5  新订单数-2 更新订单数-1\"", output);
    }

    [Fact]
    public void EachOrderKindDownloadsOnlyByTheModesItHas()
    {
        // The steps switch from status mode to outer-number mode (sync_mode 1) and then to
        // sync_mode 2, trying each order kind in each mode.
        var output = HostRunner.Run(HostRunner.Json(SyncData), "open TradeManSyncWindow", "check #shop_list > tr[rec_id=3]",
            "set [field=time_from] 2026-12-14 08:00:00", "set [field=time_to] 2026-12-14 09:00:00", "click #status_download", "set #trade_status 40",
            "click #btn_download_trade", "click #btn_download_exchange", "click [name=sync_mode][value=1]", "click #btn_download_trade",
            "set [field=tid] T100", "click #btn_download_consign_order", "click #btn_download_trade", "click [name=sync_mode][value=2]",
            "click #btn_download_refund", "dump #trade_log", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Status download is for raw trades only: the exchange of the same range goes by time.
        Assert.Contains("CALL sales.RawTrade.syncByStatus [3,\"2026-12-14 08:00:00\",\"2026-12-14 09:00:00\",40]", output);
        Assert.Contains("CALL aftersales.refund.RawExchange.syncByTime [3,\"2026-12-14 08:00:00\",\"2026-12-14 09:00:00\"]", output);
        // The error text from the answer follows the counts in the log.
        Assert.Contains("div \"本次扫描订单数-3  新订单数-0 更新订单数-3  错误信息-限流\"", output);
        // In outer-number mode, a trade download with no number entered alerts.
        Assert.Contains("ALERT 请输入原始单号", output);
        Assert.Contains("ALERT 不支持通过单号下载发货单", output);
        // Once T100 is entered, the trade download sends the shop and that number.
        Assert.Contains("CALL sales.RawTrade.syncByTid [3,\"T100\"]", output);
        // sync_mode 2 is refused for refunds.
        Assert.Contains("ALERT 不支持通过网名下载原始单据", output);
    }

    /// <summary>
    /// The shop warehouse answer is keyed by warehouse_id, and the flag list is answered only for
    /// class 1. The local delivery_term config is set to 1.
    /// </summary>
    const string ManualData = @"{'calls': {'setting.Shop.mine': [{'id': 3, 'name': '门店A'}], 'setting.strategy.ShopWarehouse.get': [{'warehouse_id': 9, 'name': '主仓'}],
        'setting.FinancialAccount.mine': [{'id': 4, 'name': '现金'}], 'system.Data.getRequestId': {'json_value': '`req1`'},
        'setting.SysSetting.getBatch': {'json_value': '{}'}, 'sales.TradeQuery.getSpecPrice': {'price': 20},
        'sales.TradeQuery.querySpec': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'A1', 'goods_name': 'Cup'}],
        'sales.TradeManual.getGoodsSpecAdapter': {'target_id': 11, 'is_suite': 0, 'gift_type': 0, 'spec_no': 'A1', 'goods_name': 'Cup', 'price': 20,
          'discount_ratio': 1, 'share_price': 20, 'unit_ratio': 1, 'orderable_num': 10},
        'sales.TradeManual.create': [{'order_id': 88}], 'sales.TradeManual.createPreorder': [{'order_id': 89}], 'setting.CommonFlag.queryByClass [`1`]': [{'id': 6, 'name': '加急'}]},
        'local': {'config': [{'key': 'delivery_term', 'value': '1'}]}}";
    /// <summary>
    /// Two pieces of spec 11 at 18 against a list price of 20 give 40 in goods and 36 receivable.
    /// The receiver and account are filled and 30 is paid, leaving 6 unpaid.
    /// </summary>
    static readonly string[] ManualGoods = { "open TradeManualWindow", "set #shop_id 3", "set #warehouse_id 9", "click #btn_add_spec",
        "check #goods_list > tr[rec_id=11]", "click #mnu_select", "set #spec_select_list>tr>td>[field=goods_num] 2",
        "set #spec_select_list>tr>td>[field=share_price] 18", "click #btn_save", "set [field=receiver_province] 1", "set [field=receiver_city] 2",
        "set [field=receiver_district] 3", "set [field=receiver_address] Road1", "set [field=receiver_name] Zhang", "set [field=account_id] 4",
        "set [field=direct_paid] 30" };

    [Fact]
    public void AManualTradeIsCreatedFromTheReceiverGoodsAndPayment()
    {
        // Two outer numbers are given, separated by a comma, along with flag 6.
        var output = HostRunner.Run(HostRunner.Json(ManualData), Script(ManualGoods, "set [field=tid] T1234567,T2", "set [field=flag_id] 6", "click .btn_save_handle[preorder=0]", "quit"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeManual.getGoodsSpecAdapter [11,0,9]", output);
        // The second confirm reports 36 − 30 = 6.0 still unpaid.
        Assert.Contains("CONFIRM 未在系统里选客户, 是否继续创建新订单? -> yes\nCONFIRM 还有6.0元未收款,是否后续收款? -> yes", output);
        // Only the first of several outer numbers is kept; a new trade (trade_from 2) waits for its check (30).
        Assert.Contains("CALL sales.TradeManual.create [\"{\\\"shop_id\\\":3,\\\"warehouse_id\\\":9,", output);
        Assert.Contains("\\\"tid\\\":\\\"T1234567\\\",", output);
        // The flag is one of the sales order flags (class 1).
        Assert.Contains("\\\"flag_id\\\":6,", output);
        // post_amount goes as null here, and the receivable is written as 36.0.
        Assert.Contains("\\\"goods_amount\\\":40,\\\"post_amount\\\":null,\\\"discount\\\":4,\\\"receivable\\\":36.0,\\\"direct_paid\\\":30,\\\"account_id\\\":4,", output);
        Assert.Contains("\\\"trade_status\\\":30,\\\"source_trade_id\\\":0,\\\"cod_amount\\\":0,\\\"request_id\\\":\\\"req1\\\",", output);
        Assert.Contains("\\\"trade_from\\\":2}\",\"[{\\\"spec_no\\\":\\\"A1\\\",\\\"goods_name\\\":\\\"Cup\\\",\\\"spec_name\\\":\\\"\\\",\\\"price\\\":\\\"20\\\",\\\"num\\\":2,\\\"gift_type\\\":\\\"0\\\",\\\"share_amount\\\":36,", output);
        Assert.Contains("ALERT 新建成功", output);
    }

    [Fact]
    public void AnAmountAppliedToAllGoodsLeavesARowOfNoListPriceAtNoDiscount()
    {
        // The Replace splices a second picker row and an answer for spec 12's lookup in front of
        // the create answer. Spec 12 has a price and share price of 0.
        var output = HostRunner.Run(HostRunner.Json(ManualData.Replace("'sales.TradeManual.create'", @"'sales.TradeQuery.querySpec': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'A1'}, {'rec_id': 12, 'spec_id': 12, 'spec_no': 'A2'}],
            'sales.TradeManual.getGoodsSpecAdapter [12,0,9]': {'target_id': 12, 'is_suite': 0, 'gift_type': 0, 'spec_no': 'A2', 'price': 0, 'discount_ratio': 1, 'share_price': 0, 'unit_ratio': 1},
            'sales.TradeManual.create'")), "open TradeManualWindow", "set #shop_id 3", "set #warehouse_id 9", "click #btn_add_spec",
            "check #goods_list > tr[rec_id=11]", "click #mnu_select", "check #goods_list > tr[rec_id=12]", "click #mnu_select", "click #btn_save",
            "set \"#goods_list > tr[data-target_id=11] [field=share_amount]\" 30", "click #btn_apply_to_all", "dump #goods_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The free row takes the amount as its price; with no list price its discount ratio is 0.
        Assert.Contains("tr[data-target_id=12][data-is_suite=0][data-gift_type=0][data-spec_no=A2][data-price=0][data-discount_ratio=0][data-share_price=30]", output);
    }

    [Fact]
    public void AManualTradeNeedsAReceiverAnAccountAndAFullOuterNumberAndCanBeAPreorder()
    {
        // The first run saves three times, adding only the shop and then the warehouse, to reach
        // each alert in turn.
        var output = HostRunner.Run(HostRunner.Json(ManualData), "open TradeManualWindow", "click .btn_save_handle[preorder=0]", "set #shop_id 3",
            "click .btn_save_handle[preorder=0]", "set #warehouse_id 9", "click .btn_save_handle[preorder=0]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 店铺不能为空", output);
        Assert.Contains("ALERT 仓库不能为空", output);
        Assert.Contains("ALERT 请添加订单货品", output);
        // The second run starts from the full goods state and breaks one field at a time: province
        // 0, then account 0, then a short outer number.
        output = HostRunner.Run(HostRunner.Json(ManualData), Script(ManualGoods, "set [field=receiver_province] 0", "click .btn_save_handle[preorder=0]",
            "set [field=receiver_province] 1", "set [field=account_id] 0", "click .btn_save_handle[preorder=0]", "set [field=account_id] 4",
            "set [field=tid] T123", "click .btn_save_handle[preorder=0]", "set [field=tid] ", "click .btn_save_handle[preorder=1]", "quit"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择收件人省份", output);
        Assert.Contains("ALERT 请选择收款帐户", output);
        // "T123" has four characters, below the minimum of 8.
        Assert.Contains("ALERT 原始单号长度要在8到40位之间", output);
        // The trailing space keeps createPreorder from matching, so this checks that no normal
        // create happened.
        Assert.DoesNotContain("CALL sales.TradeManual.create ", output);
        // A preorder is made through its own call and waits as a pending preorder (25).
        Assert.Contains("CALL sales.TradeManual.createPreorder [", output);
        Assert.Contains("\\\"trade_status\\\":25,", output);
    }

    [Fact]
    public void APreOrderOfAnotherShopAndWarehouseIsTakenIntoAManualAndACashOrder()
    {
        // The pre-order belongs to shop 5 and warehouse 8, while each window starts on shop 3 and
        // warehouse 9.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 3, 'name': '门店A'}, {'id': 5, 'name': '门店B'}],
            'setting.strategy.ShopWarehouse.get': [{'id': 9, 'name': '主仓'}, {'id': 8, 'name': '二仓'}], 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'system.Data.getRequestId': {'json_value': '`req1`'},
            'sales.PreTrade.query': [{'rec_id': 4, 'pre_trade_id': 4, 'pre_trade_no': 'YY4', 'buyer_nick': '', 'shop_id': 5, 'shop_name': '门店B', 'warehouse_id': 8, 'warehouse_name': '二仓'}]}}"),
            "open TradeManualWindow", "set #shop_id 3", "set #warehouse_id 9", "click #choice_pre_trade", "dblclick #pre_trade_list > tr[rec_id=4]", "close",
            "open TradeCashSalesWindow", "set #shop_id 3", "set #warehouse_id 9", "click #choice_pre_trade", "dblclick #pre_trade_list > tr[rec_id=4]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Each screen names the shop and warehouse chosen from their dropdowns' captions, then takes the pre-order's.
        Assert.Equal(2, HostRunner.Count(output, "当前店铺：门店A\t 预约单店铺：门店B\n  当前仓库：主仓\t 预约单仓库：二仓"));
        // Each window reloads the warehouses for the pre-order's shop 5.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.ShopWarehouse.get [5]"));
    }

    [Fact]
    public void AReissueCopiesItsSourceTradeFreeOfChargeAndWritesBackTheRemark()
    {
        // The Replace adds the source trade 5 with customer 21, its one order line of 2 × 20, the
        // reissue create answer of order 90 and the remark upload answer.
        var output = HostRunner.Run(HostRunner.Json(ManualData.Replace("'sales.TradeManual.create'", @"'sales.TradeQuery.get': {'trade_id': 5, 'oaid_md5': '',
            'shop_platform_id': 0, 'shop_id': 3, 'customer_id': 21, 'warehouse_id': 9, 'tid': 'T1234567', 'buyer_nick': 'amy', 'is_disabled': 0, 'receiver_province': 1,
            'receiver_city': 2, 'receiver_district': 3, 'receiver_address': 'Road1', 'receiver_name': 'Zhang', 'cs_remark': 'r', 'print_remark': '', 'buyer_message': '', 'direct_paid': 20, 'delivery_term': 1,
            'trade_type': 1, 'invoice_type': 0},
          'sales.TradeManual.getTradeOrders': [{'rec_id': 1, 'target_id': 11, 'is_suite': 0, 'gift_type': 0, 'spec_no': 'A1', 'goods_name': 'Cup', 'price': 20, 'num': 2,
            'discount_ratio': 1, 'share_price': 20, 'share_amount': 40, 'unit_ratio': 1}],
          'sales.TradeManual.copyOrReissueCreate': [{'order_id': 90}], 'sales.TradeQuery.autoUploadRemark': {'json_value': '``'}, 'sales.TradeManual.create'")),
            "open TradeManualWindow {\"TradeId\": 5, \"Type\": 6, \"Tid\": \"T7654321\"}", "click .btn_save_handle[preorder=0]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeQuery.get [5]", output);
        // The source lines are loaded for trade 5 and warehouse 9.
        Assert.Contains("CALL sales.TradeManual.getTradeOrders [5,9]", output);
        // The reissue keeps the source's receiver and customer, takes the new outer number and is sent as a reissue (6) of trade 5.
        Assert.Contains("CALL sales.TradeManual.copyOrReissueCreate [\"{\\\"shop_id\\\":3,\\\"warehouse_id\\\":9,", output);
        Assert.Contains("\\\"tid\\\":\\\"T7654321\\\",", output);
        Assert.Contains("\\\"buyer_nick\\\":\\\"amy\\\",\\\"receiver_name\\\":\\\"Zhang\\\",", output);
        // The whole 40 is discounted, so 0 is receivable. direct_paid goes as 0 even though the
        // source trade had 20.
        Assert.Contains("\\\"goods_amount\\\":40,\\\"post_amount\\\":0,\\\"discount\\\":40,\\\"receivable\\\":0.0,\\\"direct_paid\\\":0,", output);
        Assert.Contains("\\\"customer_id\\\":21,\\\"trade_status\\\":30,\\\"source_trade_id\\\":5,", output);
        Assert.Contains("\\\"trade_from\\\":6,", output);
        // The remark is uploaded for new order 90 against source 5 before the success alert, and
        // the window then closes.
        Assert.Contains("CALL sales.TradeQuery.autoUploadRemark [90,5]\nALERT 新建成功\nCLOSE TradeManualWindow", output);
    }

    [Fact]
    public void ABatchPickedOnARowIsNotSentAfterTheWarehouseChanges()
    {
        // The Replace adds warehouse 8 to the shop's warehouses and answers the warehouse check,
        // the batch stock check and the batch list.
        var output = HostRunner.Run(HostRunner.Json(ManualData.Replace("{'warehouse_id': 9, 'name': '主仓'}]", @"{'warehouse_id': 9, 'name': '主仓'}, {'warehouse_id': 8, 'name': '二仓'}],
            'setting.Warehouse.mine': [{'id': 9, 'name': '主仓'}], 'sales.TradeCheck.checkWarehouse': {'json_value': 'true'}, 'sales.TradeManual.checkBatchStock': {'json_value': '10'},
            'wms.GoodsBatch.getBatchByStockSpec': [{'rec_id': 5, 'batch_no': 'B5'}]")), Script(ManualGoods, "click #goods_list > tr .btn_sel_batch",
            "dblclick #stock_goods_batch_list > tr[rec_id=5]", "set #warehouse_id 8", "click .btn_save_handle[preorder=0]", "quit"));
        Assert.DoesNotContain("ERROR", output);
        // The batch stock check sends warehouse 9, spec 11, batch 5 and an empty string.
        Assert.Contains("CALL sales.TradeManual.checkBatchStock [9,11,5,\"\"]", output);
        // After switching to warehouse 8, the saved line carries batch_id 0 instead of batch 5.
        Assert.Contains("\\\"batch_id\\\":0}]\"", output);
    }
}
