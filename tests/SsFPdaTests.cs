/*
 * Drives the supplying-cart and wrong-barcode windows against one shared table of canned replies.
 * The cart test creates, views, edits and releases carts. The barcode test searches and deletes,
 * then reopens the window as a picker that hands a checked row back and closes.
 */
using Xunit;

// Sales stock-out, pda and barcodes (stock/stock_sales): supplying carts (query, new/edit, release, disable)
// and the wrong-barcode list (query, delete, pick for the barcode printer).
public class SsFPdaTests
{
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
        'wms.stockout.SupplyingCart.query': [{'rec_id': 6, 'cart_no': 'C6', 'status': 0}, {'rec_id': 7, 'cart_no': 'C7', 'status': 1}],
        'wms.StockBarcode.queryWrongBarcode': [{'rec_id': 3, 'barcode': 'B3', 'spec_id': 30}]}}";

    [Fact]
    public void SupplyingCartsAreCreatedForAWarehouseAndReleasedByNumber()
    {
        // The first new is refused because no warehouse is chosen yet. Cart 7 has status 1, so
        // modifying it is refused as not idle, while releasing it still goes ahead by its cart
        // number.
        var output = HostRunner.Run(HostRunner.Json(Data), "open SupplyingCartQueryWindow", "click #btn_new", "set #sel_warehouse 1",
            "click #btn_new", "set [field=cart_no] C8", "click #btn_save", "check #cart_list > tr[rec_id=7]", "click #cart_list > tr[rec_id=7]",
            "click #btn_modify", "click #btn_release", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请指定仓库", output);
        Assert.Contains("CALL wms.stockout.SupplyingCart.insertOrUpdate [\"{\\\"cart_no\\\":\\\"C8\\\",\\\"remark\\\":\\\"\\\",\\\"cart_id\\\":0,\\\"warehouse_id\\\":1}\"]", output);
        Assert.Contains("CALL wms.stockout.SupplyingCart.getLog [7]", output);
        Assert.Contains("ALERT 非空闲状态不可修改", output);
        Assert.Contains("CALL wms.stockout.SupplyingCart.releaseSupplyCart [\"C7\"]", output);
        Assert.Contains("ALERT 补货车'C7'释放成功!", output);
    }

    [Fact]
    public void WrongBarcodesRefuseReversedDatesDeleteCheckedAndHandBackSpecs()
    {
        // A from-date later than the to-date must be refused. The picker is opened with is_select
        // 1, and its first ok, with nothing checked, is refused.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockWrongBarcodeWindow", "set [qp=created_from] 2026-02-01",
            "set [qp=created_to] 2026-01-01", "click #btn_search", "click #btn_delete", "check #wrong_barcode_list > tr[rec_id=3]", "click #btn_delete",
            "close",
            "open StockWrongBarcodeWindow {\"warehouse_id\": 1, \"type\": 2, \"is_select\": 1}", "click #btn_ok",
            "check #wrong_barcode_list > tr[rec_id=3]", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 创建时间不正确，请重新输入!", output);
        // The count spans both openings of the window, so it includes the picker's query checked
        // further down.
        Assert.Equal(3, HostRunner.Count(output, "CALL wms.StockBarcode.queryWrongBarcode"));
        Assert.Contains("ALERT 请选择要删除的记录", output);
        Assert.Contains("CALL wms.StockBarcode.deleteWrongBarcode [0,\"[3]\"]", output);
        Assert.Contains("CALL wms.StockBarcode.queryWrongBarcode [\"{\\\"warehouse_id\\\":1,\\\"type\\\":2,\\\"is_select\\\":1}\"]", output);
        Assert.Contains("ALERT 请选择记录", output);
        Assert.Contains("CLOSE StockWrongBarcodeWindow", output);
    }
}
