/*
 * Opens the multi pick list examine window with canned pool replies. The first test merges pick
 * list FJ1 into warehouse 2's pool and then examines by item scan. The second checks that a scan
 * without a warehouse sends nothing, and that a result whose orders are missing from the order
 * info is shown as a failure. The third turns on package scanning after examine and checks that a
 * package other than the order's must be scanned twice before one register call.
 */
using Xunit;

// Multi pick list examine (多波次验货): scanned pick lists merge into the warehouse's examine pool, and
// each item scan examines a single-item order of the pool.
public class SsExamineMultiTests
{
    /// <summary>
    /// The unkeyed pool reply examines stockout 41. The reply keyed for B88 gives 43 and 44, but
    /// order info returns only 41's row.
    /// </summary>
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}],
        'wms.stockout.Sales.examineSingleGoodsInPool': {'json_value': '{`stockout_ids`:[41],`error_list`:[],`is_strong_sn`:false}'},
        'wms.stockout.Sales.examineSingleGoodsInPool [2,`B88`,0,0,-1]': {'json_value': '{`stockout_ids`:[43,44],`error_list`:[],`is_strong_sn`:false}'},
        'wms.stockout.Sales.examineSingleGoodsOrderInfo': [{'rec_id': 41, 'trade_no': 'T41', 'logistics_no': 'SF41', 'logistics_id': 3}]}}";

    [Fact]
    public void AScannedPickListJoinsThePoolAndAnItemScanExaminesAnOrderOfIt()
    {
        // Scan type stays at its default for the pick list FJ1 and is set to 1 for the item scan
        // B77.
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
        // The first item scan has no warehouse and must not be sent. B88 with warehouse 2 comes
        // back with orders 43 and 44, whose info lists neither, and this is shown as an abnormal
        // order.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesMultiPickListExamine", "set #scan_type 1", "set #edt_scan_no B77",
            "click #btn_input_scan_no", "dump #txt_error", "set #warehouse_list 2", "set #edt_scan_no B88", "click #btn_input_scan_no", "dump #txt_error", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("\"请选择仓库\"", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.examineSingleGoodsInPool [2,\"B77\"", output);
        Assert.Contains("CALL wms.stockout.Sales.examineSingleGoodsOrderInfo [\"[43,44]\"]", output);
        Assert.Contains("订单异常\"", output);
    }

    [Fact]
    public void AnotherPackageThanTheOrdersMustBeScannedTwiceBeforeTheOrderIsExamined()
    {
        // With the package-after-examine config, the match reply names package 5 for order 41.
        // Barcode P8 resolves to package 8, which is a different package.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'stockout_multi_picklist_examine_scan_package_after_examine', 'value': '1'}]},
            'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'goods.Goods.allPackage': [{'id': 5, 'name': '小箱'}, {'id': 8, 'name': '大箱'}],
            'wms.stockout.Sales.matchSingleGoodsInPool': {'json_value': '{`stockout_ids`:[41],`order_package_id`:5}'}, 'goods.Barcode.getPackage': {'json_value': '[{`target_id`:8}]'},
            'wms.stockout.Sales.examineAndRegisterPackageSingleGoodsInPool': {'json_value': '{`stockout_ids`:[41],`error_list`:[]}'},
            'wms.stockout.Sales.examineSingleGoodsOrderInfo': [{'rec_id': 41, 'trade_no': 'T41'}]}}"), "open StockSalesMultiPickListExamine",
            "set #warehouse_list 2", "set #scan_type 1", "set #edt_scan_no B77", "click #btn_input_scan_no", "dump [field=package_id]",
            "set #edt_barcode P8", "click #btn_input_barcode", "dump #txt_error", "set #edt_barcode P8", "click #btn_input_barcode", "dump [field=package_id]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.matchSingleGoodsInPool [2,\"B77\",0]", output);
        Assert.Contains("[loaded] = 5", output);
        // The first P8 scan only warns, and the second scan confirms package 8.
        Assert.Contains("\"当前选择包装为非指定包装，请重复扫描该包装以确认使用该包装\"", output);
        // Exactly one register call shows that the warning scan sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Sales.examineAndRegisterPackageSingleGoodsInPool"));
        Assert.Contains("CALL wms.stockout.Sales.examineAndRegisterPackageSingleGoodsInPool [\"[41]\",8,0,-1]", output);
        // The package field moves from the order's 5 to the confirmed 8.
        Assert.Contains("[loaded] = 8", output);
    }
}
