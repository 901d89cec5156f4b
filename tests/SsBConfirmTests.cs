/*
 * Scans numbers into the consign confirmation window against two canned singleConsign replies, one
 * a success carrying a gift flag and one an error. It checks the prompt, the shown order, the
 * messages and the confirmed count.
 */
using Xunit;

// Sales stock-out (stock/stock_sales) consign confirmation: a scanned logistics or stock-out number
// is consigned, the gift warning and the error message box follow their switches.
public class SsBConfirmTests
{
    [Fact]
    public void ScannedNumberIsConsignedAndCountedWithGiftWarningAndErrorsShown()
    {
        // SF1 returns a stock-out with gift_mask 1, and SF2 returns an error. The gift-tip switch
        // is clicked before SF1 and the message-box switch before SF2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {
            'wms.stockout.Sales.singleConsign [`SF1`,0,0,0]': {'stockout_id': 5, 'logistics_no': 'SF1', 'logistics_id': 2, 'gift_mask': 1, 'trade_no': 'JY1', 'receiver_name': '张*', 'receiver_address': '北京'},
            'wms.stockout.Sales.singleConsign [`SF2`,0,0,0]': {'error': '已发货', 'code': 1}}}"),
            "open StockSalesConfirmWindow", "click #btn_confirm", "dump #txt_tradeerror",
            "click widget[lp_key=stockout_sales_gift_tip]", "set #edt_trade_no SF1", "click #btn_confirm", "dump #trade_info", "dump #txt_tradeerror",
            "click widget[lp_key=stockout_sales_consign_msgbox]", "set #edt_trade_no SF2", "click #btn_confirm", "dump #txt_confirm_count", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Confirming an empty box sends nothing and shows the red prompt for a number.
        Assert.Contains("> click #btn_confirm\n> dump #txt_tradeerror\nWINDOW StockSalesConfirmWindow \"发货确认\"\n  div#txt_tradeerror (color:red) \"请输入物流单号或出库单号\"", output);
        // The consigned order's receiver is shown in a read-only field.
        Assert.Contains("input[type=text][field=receiver_name][fuzzy] = 张* {readonly}", output);
        Assert.Contains("div#txt_tradeerror (color:blue) \"发货成功！注意有赠品！！\"", output);
        // With the message-box switch clicked, the SF2 error appears as an ALERT.
        Assert.Contains("CALL wms.stockout.Sales.singleConsign [\"SF2\",0,0,0]\nALERT 已发货", output);
        // The count stays at 1 because the failed SF2 adds nothing.
        Assert.Contains("span#txt_confirm_count \"1\"", output);
    }
}
