using Xunit;

// Multi pick list examine (多波次验货): scanned pick lists merge into the warehouse's examine pool, and
// each item scan examines a single-item order of the pool.
public class SsExamineMultiTests
{
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}],
        'wms.stockout.Sales.examineSingleGoodsInPool': {'json_value': '{`stockout_ids`:[41],`error_list`:[],`is_strong_sn`:false}'},
        'wms.stockout.Sales.examineSingleGoodsInPool [2,`B88`,0,0,-1]': {'json_value': '{`stockout_ids`:[43,44],`error_list`:[],`is_strong_sn`:false}'},
        'wms.stockout.Sales.examineSingleGoodsOrderInfo': [{'rec_id': 41, 'trade_no': 'T41', 'logistics_no': 'SF41', 'logistics_id': 3}]}}";

    [Fact]
    public void AScannedPickListJoinsThePoolAndAnItemScanExaminesAnOrderOfIt()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesMultiPickListExamine", "set #warehouse_list 2", "set #edt_scan_no FJ1",
            "click #btn_input_scan_no", "dump #txt_error", "set #scan_type 1", "set #edt_scan_no B77", "click #btn_input_scan_no", "dump #trade_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.mergePickListToExaminePool [2,\"FJ1\"]", output);
        Assert.Contains("\"合并成功\"", output);
        Assert.Contains("CALL wms.stockout.Sales.examineSingleGoodsInPool [2,\"B77\",0,0,-1]", output);
        Assert.Contains("CALL wms.stockout.Sales.examineSingleGoodsOrderInfo [\"[41]\"]", output);
        Assert.Contains("td[field=trade_no] \"T41\"", output);
    }

    [Fact]
    public void ScansNeedAWarehouseAndAResultThatMissesOrdersIsAFailure()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesMultiPickListExamine", "set #scan_type 1", "set #edt_scan_no B77",
            "click #btn_input_scan_no", "dump #txt_error", "set #warehouse_list 2", "set #edt_scan_no B88", "click #btn_input_scan_no", "dump #txt_error", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("\"请选择仓库\"", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.examineSingleGoodsInPool [2,\"B77\"", output);
        Assert.Contains("CALL wms.stockout.Sales.examineSingleGoodsOrderInfo [\"[43,44]\"]", output);
        Assert.Contains("订单异常\"", output);
    }
}
