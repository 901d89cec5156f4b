/*
 * Opens the reprint window and confirms with no number to get the inline error. Then it loads
 * stockout 51 by its waybill number and checks the stockout number, the masked receiver and the
 * multi-carrier label.
 */
using Xunit;

// Sales stock-out (ss-e): reprinting documents (重打单据): a scanned logistics or stockout number
// loads its order, its receiver shown blurred.
public class SsEReprintTests
{
    [Fact]
    public void AScannedNumberLoadsItsOrderAndAnEmptyOneIsRefused()
    {
        // is_multi is 1 here, which brings up the multi-carrier label. The receiver name keeps its
        // first character and the rest is masked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.Sales.getTrade': {'json_value': '{`stockout_id`: 51, `stockout_no`: `CK51`, `logistics_id`: 5, `logistics_no`: `SF51`, `logistics_order_rec_id`: 0, `is_multi`: 1, `receiver_name`: `赵六`, `receiver_address`: `路2`, `pick_list_no`: ``}'}}}"),
            "open StockSalesReprintWindow", "click #btn_confirm", "dump #txt_tradeerror", "set #edt_trade_no SF51", "click #btn_confirm", "dump #trade_info", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#txt_tradeerror (color:red) \"请输入物流单号或出库单号\"", output);
        Assert.Contains("CALL wms.stockout.Sales.getTrade [\"SF51\",8]", output);
        Assert.Contains("span[field=stockout_no] \"CK51\"", output);
        Assert.Contains("[fuzzy] \"赵***\"", output);
        Assert.Contains("span#multi \"多物流\"", output);
    }
}
