/*
 * Fills logistics numbers for two chosen stock-outs through the fill dialog. It checks the
 * empty-number question, the error list the service returns and the forced save that follows.
 */
using Xunit;

// Sales stock-out (stock/stock_sales) logistics numbers: the fill dialog that saves typed numbers
// for the chosen stock-outs, asks once about empty ones and offers a forced save of refused ones.
public class SsBFillLogisticsTests
{
    [Fact]
    public void TypedNumbersAreSavedAfterTheEmptyNumberQuestionAndRefusedOnesCanBeForced()
    {
        // Carrier 2 has logistics_type 3 and ebill_api 0. The service refuses CK6 for a duplicate
        // number. Only stock-out 5 gets a number. The first save's empty-number question is
        // answered no; the second is accepted by default.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.salesAll': [{'id': 2, 'logistics_name': '顺丰', 'logistics_type': 3, 'ebill_api': 0}],
            'wms.stockout.Sales.fetchForFillLogistics': [{'rec_id': 5, 'src_order_no': 'CK5'}, {'rec_id': 6, 'src_order_no': 'CK6'}],
            'wms.stockout.Sales.fillLogistics': [{'json_value': '[{`order_id`: 6, `order_no`: `CK6`, `order_name`: ``, `error`: `单号重复`}]'}]}}"),
            "open StockSalesFillLogisticsWindow {\"orders\": [5, 6], \"logisticsId\": 2, \"printBtn\": false}", "dump #rule", "dump #btn_print",
            "set #trade_list>tr[rec_id=5]>td>[field=logistics_no] SF5", "answer no", "click #btn_save", "click #btn_save", "click #btn_force_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.fetchForFillLogistics [\"[5,6]\"]", output);
        Assert.Contains("select#rule = 2", output);
        // With printBtn false in the open arguments, the print button is hidden.
        Assert.Contains("button#btn_print (display:none)", output);
        Assert.Contains("CONFIRM 有物流单号未填，是否继续保存？ -> no\n> click #btn_save\nCONFIRM", output);
        // The empty number for stock-out 6 is still sent, as an empty string, and the service's
        // refusal opens the error list.
        Assert.Contains("CALL wms.stockout.Sales.fillLogistics [\"[{\\\"order_id\\\":5,\\\"order_no\\\":\\\"SF5\\\"},{\\\"order_id\\\":6,\\\"order_no\\\":\\\"\\\"}]\",2,0]\nOPEN ErrorListWindow", output);
        // The forced save repeats the call with a last argument of 1 instead of 0.
        Assert.Contains("\",2,1]", output);
    }
}
