/*
 * Drives the picture-examine window through scripted runs against canned service replies, then
 * checks the calls, alerts and dumped elements in the output. Data builds every reply from one
 * order template, varying only its status, the detail's serial-number type and the examine reply,
 * so each test changes just the field it needs. The cases are a full scan-and-save, the refusals
 * for a finished order and a serial-number order, a failed examine, and a refused order that must
 * leave nothing loaded.
 */
using Xunit;

// Picture examine (图片验货): a scanned order shows its goods as picture cards and is examined as a whole.
public class SsExaminePictureTests
{
    const string Order = "'status':55,'examiner':'','trade_no':'T1','receiver_name':'张三','stockout_id_list':[41],'stockout_id':41,'logistics_id':3,'shop_id':1,'is_split':false,'picker_id':0,"
        + "'details':[{'sn_type':#,'num':2.0,'spec_no':'A77','img_url':'http://img/77.png','spec_name':'红','goods_name':'T恤','spec_id':77,'scan_type':0}]";

    /// <summary>
    /// The defaults give a loadable order: status 55, serial-number type 0 and an empty examine
    /// result list. The '#' placeholder in the template receives snType.
    /// </summary>
    static string Data(string status = "55", string snType = "0", string examined = "[]")
    {
        // The status is replaced before the quotes are swapped, because the search text still uses
        // single quotes. The order's single quotes then become backticks, so they cannot end the
        // single-quoted json_value string the order is embedded in.
        var order = Order.Replace("'status':55", "'status':" + status).Replace("#", snType).Replace('\'', '`');
        return HostRunner.Json("{'calls': {'wms.stockout.Sales.getTradeAndDetailForExamine': {'json_value': '{" + order + "}'},"
            + " 'wms.stockout.Sales.pictureExamine': {'json_value': '" + examined + "'}}}");
    }

    [Fact]
    public void AScannedOrderShowsItsGoodsAndIsExamined()
    {
        // The receiver name is expected masked. Saving is expected to raise the trade count to 1
        // and the scanned goods count to the detail's num of 2.
        var output = HostRunner.Run(Data(), "open StockSalesPictureWindow", "set #edt_scan_no T1", "click #btn_input_scan_no",
            "dump #sales_trade_base_info", "dump ul", "click #btn_save", "dump #error_tip", "dump #txt_tradecount", "dump #txt_scan_goodscount", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getTradeAndDetailForExamine [\"T1\",0,0,1]", output);
        Assert.Contains("span#edt_sendto[field=receiver_name][fuzzy] \"张***\"", output);
        Assert.Contains("span.numbersize[field=num] (font-size:6.0px) \"2\"", output);
        Assert.Contains("HOST ImageService.SetElement [\"<img field=\\\"img_url\\\">\",\"http://img/77.png\",false]", output);
        Assert.Contains("CALL wms.stockout.Sales.pictureExamine [\"[41]\",0,null]", output);
        Assert.Matches(@"#error_tip\S* = 验货完成 .*\(color:blue\)", output);
        Assert.Contains("span#txt_tradecount \"1\"", output);
        Assert.Contains("span#txt_scan_goodscount \"2\"", output);
    }

    [Fact]
    public void FinishedOrSerialNumberOrdersAreRefusedAndAFailedExamineIsShown()
    {
        // Saving before any scan must alert 请选择订单. The status 110 order is then refused when it is
        // scanned.
        var done = HostRunner.Run(Data("110"), "open StockSalesPictureWindow", "click #btn_save", "set #edt_scan_no T1", "click #btn_input_scan_no", "quit");
        Assert.Contains("ALERT 请选择订单", done);
        Assert.Contains("ALERT 单据已完成", done);
        var sn = HostRunner.Run(Data(snType: "1"), "open StockSalesPictureWindow", "set #edt_scan_no T1", "click #btn_input_scan_no", "quit");
        Assert.Contains("ALERT 包含序列号管理货品，无法图片验货", sn);
        // An examine reply carrying an error is shown as an alert and counts no trade, so
        // txt_tradecount stays 0.
        var failed = HostRunner.Run(Data(examined: "[{`order_id`:41,`error`:`已验货`}]"), "open StockSalesPictureWindow", "set #edt_scan_no T1",
            "click #btn_input_scan_no", "click #btn_save", "dump #txt_tradecount", "quit");
        Assert.Contains("ALERT 已验货", failed);
        Assert.Contains("span#txt_tradecount \"0\"", failed);
        Assert.DoesNotContain("pictureExamine", done + sn);
        Assert.DoesNotContain("ERROR", done + sn + failed);
    }

    // a refused serial-number order stays unloaded: saving afterwards examines nothing.
    [Fact]
    public void SavingAfterARefusedSerialNumberOrderExaminesNothing()
    {
        var output = HostRunner.Run(Data(snType: "1"), "open StockSalesPictureWindow", "set #edt_scan_no T1", "click #btn_input_scan_no", "click #btn_save", "quit");
        Assert.Contains("ALERT 请选择订单", output);
        Assert.DoesNotContain("pictureExamine", output);
        Assert.DoesNotContain("ERROR", output);
    }
}
