/*
 * Drives three screens in one host run. The other stock-in and stock-out settlement editors each
 * open their order picker from btn_select, and the batch stock-in opens the in-order picker
 * straight from its button. The stubbed InQuery and OutQuery lists fill the pickers. In the
 * transcript each settlement picker closes with result 1, then the settlement asks the server
 * about the picked order's rec_id, and the editor's readonly order-number field takes that order's
 * number.
 */
using Xunit;

// The other stock-in/out order pickers (stock/stock_other), as the other stock-in and stock-out settlements and the batch stock-in open them.
public class Views39StockTests
{
    [Fact]
    public void TheOtherStockInAndOutPickersHandTheChosenOrderToTheSettlement()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {
            'wms.stockother.InQuery.query': [{'rec_id': 31, 'other_in_no': 'QR31', 'warehouse_id': 2, 'version_id': 3, 'remark': '借入'}, {'rec_id': 32, 'other_in_no': 'QR32', 'version_id': 1}],
            'wms.stockother.OutQuery.query': [{'rec_id': 70, 'other_out_no': 'QO70', 'warehouse_id': 2, 'version_id': 1, 'remark': '借出'}]}}"),
            "open OtherInSettleMgrWindow", "click #btn_new", "click #btn_select", "check #order_list>tr[rec_id=31]", "click #btn_ok", "dump [field=other_in_no]", "close",
            "open OtherOutSettleMgrWindow", "click #btn_new", "click #btn_select", "check #order_list>tr[rec_id=70]", "click #btn_ok", "dump [field=other_out_no]", "close",
            "open StockInOtherQueryWindow", "click #btn_batch_create_stockin", "check #order_list>tr[rec_id=31]", "check #order_list>tr[rec_id=32]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The in-order picker asks only for orders of status 20 or 60, and the out picker below
        // asks only for 65. Each filter goes as a JSON string.
        Assert.Contains("CALL wms.stockother.InQuery.query [\"{\\\"status\\\":\\\"20,60\\\"}\"]", output);
        Assert.Contains("CLOSE StockOtherInSelectWindow 1\nCALL finance.settle.OtherIn.getDetailBySettle [31]", output);
        Assert.Contains("[field=other_in_no][readonly] = QR31", output);
        Assert.Contains("CALL wms.stockother.OutQuery.query [\"{\\\"status\\\":\\\"65\\\"}\"]", output);
        Assert.Contains("CLOSE StockOtherOutSelectWindow 1\nCALL finance.settle.OtherOut.getPostFee [70]", output);
        Assert.Contains("[field=other_out_no][readonly] = QO70", output);
        // The batch stock-in takes every order checked in the picker.
        Assert.Contains("CALL wms.stockin.Other.batchCreateByOtherOrder [\"[31,32]\"]", output);
    }
}
