/*
 * Each run opens the service assistant and searches T100, so the queryByTidOrNick stub lists trade
 * 7, then plays its own clicks through the Run helper. The Trade stubs answer the trade, its one
 * goods row, rights, reasons and SMS data, so each button or menu item can reach its call. The
 * assertions check the confirm text, the call made with trade 7, and any dialog that opens.
 */
using Xunit;

// The service assistant's (sales/sales_cs_assist) buttons and its trade and goods menus: held trades turned
// to check, lacking stock split off, stock-out intercepted, refunds, SMS and a goods service case.
public class ViewsScreenElementsATests
{
    const string Trade = @"{'calls': {'sales.TradeQuery.queryByTidOrNick': [{'trade_id': 7, 'rec_id': 7, 'trade_no': 'JY7', 'shop_name': '天猫店', 'platform_id': 1, 'shop_id': 3, 'customer_id': 9, 'warehouse_id': 2}],
        'sales.TradeQuery.get': {'trade_id': 7, 'trade_no': 'JY7', 'trade_status': 95, 'trade_type': 1, 'platform_id': 1, 'shop_platform_id': 1, 'warehouse_id': 2, 'buyer_nick': 'amy', 'pay_account': 'p', 'customer_id': 9, 'shop_id': 3, 'logistics_name': '', 'logistics_no': '', 'buyer_message': '', 'cs_remark': '', 'print_remark': ''},
        'sales.TradeQuery.queryOrdersAdapter': [{'rec_id': 1, 'spec_id': 5, 'spec_no': 'S5', 'goods_no': 'G5', 'goods_name': '杯子', 'spec_code': 'C5', 'num': 2}],
        'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'sales.Payment.isCompensateCheck': {'json_value': 'false'},
        'sales.TradeQuery.getUnFuzzyInfo': {'json_value': '`amy`'}, 'oa.Task.exsitsCount': {'json_value': '0'}, 'setting.OperationReason.queryByClass': [{'id': 4, 'title': '缺货'}],
        'sales.TradeQuery.getTradeForSmsAdapter': [{'json_value': '{`receiver_name`: `张三`, `mobiles`: {`11`: `138****0001`}, `logistics_no_list`: `SF1`}'}]}}";

    /// <summary>
    /// Builds the full script: the three opening commands, the given commands from index 3, and
    /// quit last, so the array is the script's length plus 4. For example, two given commands make
    /// six entries, with the commands at 3 and 4 and quit at 5.
    /// </summary>
    static string Run(params string[] script)
    {
        var s = new string[script.Length + 4];
        s[0] = "open SalesCsAssistWindow"; s[1] = "set #search_no T100"; s[2] = "click #btn_search";
        script.CopyTo(s, 3);
        s[s.Length - 1] = "quit";
        return HostRunner.Run(HostRunner.Json(Trade), s);
    }

    [Fact]
    public void DelayedAndUnpaidTradesTurnToCheck()
    {
        var output = Run("click #btn_cancel_delay", "click #btn_cancel_all_delay", "click #btn_cancel_wait_unpay",
            "check #trade_list > tr[rec_id=7]", "click #btn_cancel_wait_unpay");
        Assert.DoesNotContain("ERROR", output);
        // The delay cancel sends [7] though no row has been checked in this run, while the unpaid
        // cancel alerts until row 7 is checked.
        Assert.Contains("CONFIRM 确定将所选延时审核订单转审核? -> yes\nCALL sales.TradeEdit.cancelDelayCheck [\"[7]\"]", output);
        Assert.Contains("CONFIRM 确定将所有延时审核订单转审核? -> yes\nCALL sales.TradeEdit.cancelAllDelayCheck []", output);
        Assert.Contains("> click #btn_cancel_wait_unpay\nALERT 请选择订单", output);
        Assert.Contains("CONFIRM 确定将所选等未付订单转审核? -> yes\nCALL sales.TradeEdit.cancelWaitUnpay [\"[7]\"]", output);
    }

    [Fact]
    public void LackingStockIsSplitOffAndTheTradeChecked()
    {
        var output = Run("click #mnu_stock_split_add_check");
        Assert.DoesNotContain("ERROR", output);
        // The split call puts 0 before and after the trade list, and smartCheck for trade 7
        // follows immediately.
        Assert.Contains("CALL sales.TradeEdit.stockLackSplit [0,\"[7]\",0]\nCALL sales.TradeEdit.smartCheck [7,\"\"]", output);
    }

    [Fact]
    public void StockOutIsInterceptedWithTheChosenReason()
    {
        var output = Run("click #mnu_intercept_stockout", "set #sel_item 4", "click #btn_save");
        Assert.DoesNotContain("ERROR", output);
        // Reason 4, the only one the OperationReason stub gives, is chosen and sent with the trade
        // ids once the reason window closes with 1.
        Assert.Contains("CLOSE ReasonSelectWindow 1\nCALL sales.TradeEdit.blockStockOut [\"[7]\",4]", output);
    }

    [Fact]
    public void RefundAndExtraPaymentEditorsOpenForTheTrade()
    {
        var output = Run("click #mnu_sales_refund_new", "close", "click #mnu_sales_extra_refund");
        Assert.DoesNotContain("ERROR", output);
        // The refund editor loads the trade before it opens. The extra payment editor first calls
        // isCompensateCheck and loads its base info only after opening.
        Assert.Contains("> click #mnu_sales_refund_new\nCALL sales.TradeQuery.get [7]\nOPEN RefundWindow modal", output);
        Assert.Contains("CALL sales.Payment.isCompensateCheck [7]\nOPEN SalesPaymentEditWindow modal\nCALL sales.Payment.getBaseInfoByTrade [7]", output);
    }

    [Fact]
    public void SmsScreenOpensForTheCheckedTrade()
    {
        var output = Run("click #mnu_relate_sms", "close");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN SmsSendByTradeWindow modal", output);
        // The SMS data is asked for with the trade ids as a JSON array string.
        Assert.Contains("CALL sales.TradeQuery.getTradeForSmsAdapter [\"[7]\"]", output);
    }

    [Fact]
    public void GoodsServiceCaseNeedsAGoodsRowAndDescribesIt()
    {
        var output = Run("click #mnu_new_goods_servicecase", "check #goods_list > tr[rec_id=1]", "click #mnu_new_goods_servicecase", "dump");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #mnu_new_goods_servicecase\nALERT 请选择订单货品", output);
        // The case opens only after goods row 1 is checked, and only after the buyer_nick of trade
        // 7 has been fetched.
        Assert.Contains("CALL sales.TradeQuery.getUnFuzzyInfo [7,\"buyer_nick\",0,0,\"\"]\nOPEN NewServiceCaseWindow modal", output);
        Assert.Contains("edit[field=shop_name][readonly][shop_id=3] {readonly} \"天猫店\"", output);
        // The body joins the row's spec_no S5, goods_no G5, goods name and spec_code C5, each
        // behind its label, with the spacing shown.
        Assert.Contains("textarea[field=body] = 商家编码:S5   货品编码:G5    货品名称:杯子    规格码:C5", output);
    }
}
