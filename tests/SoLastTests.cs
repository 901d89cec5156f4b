using Xunit;

// Stock count list (stock/stock_pd): search with the remark option, the order's tabs, applying a count.
public class SoLastTests
{
    const string Data = @"{'calls': {'wms.StockPd.query': [{'rec_id': 5, 'pd_no': 'PD5', 'warehouse_name': '主仓', 'status': 50, 'note_count': 2, 'remark': 'r'}],
        'wms.StockPd.getPdGoods': [{'rec_id': 1, 'goods_no': 'G1'}]}}";

    [Fact]
    public void StockCountsAreSearchedShownAndApplied()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockPdQueryWindow", "set [qp=remark_option] 2", "set [qp=remark] abc",
            "click #btn_search", "click #btn_apply_pd", "check #order_list > tr[rec_id=5]", "click #order_list > tr[rec_id=5]",
            "click #btn_apply_pd", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The remark text filters only with the "typed remark" option; the default option leaves it out.
        Assert.Contains("CALL wms.StockPd.query [\"{\\\"remark_option\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("CALL wms.StockPd.query [\"{\\\"remark_option\\\":\\\"2\\\",\\\"remark\\\":\\\"abc\\\"}\"]", output);
        Assert.Contains("ALERT 请选择盘点单", output);
        Assert.Contains("CALL wms.StockPd.getPdGoods [5]", output);
        Assert.Contains("CALL wms.StockPd.apply [5]", output);
        Assert.Contains("CALL wms.StockPd.batchQuery [\"[5]\"]", output);
        Assert.Contains("span#note_count \"2\"", output);
        Assert.Contains("ALERT 已成功按盘点单更新系统库存", output);
    }
}
