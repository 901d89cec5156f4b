using Xunit;

// Pre-packed goods query (stock-sales hot goods and pre-packing, 预打包订单, PreGoodsGoodsQueryWindow): the
// pre-package strategies of a warehouse, a strategy's goods, a pick wave created from it, its zone chosen by
// hand; the checks on the strategies chosen and the batch size, and the forced creation after a stock shortage.
public class SioRefundPreGoodsTests
{
    const string Strategies = @"'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'setting.EmployeeRights.hasRight': {'json_value': 'true'},
        'setting.WarehousePosition.getZoneList': [{'id': 6, 'name': '预打包区'}],
        'wms.PrePackage.queryPrePackage': [{'rec_id': 3, 'strategy_no': 'YD3', 'order_count': 600}, {'rec_id': 4, 'strategy_no': 'YD4', 'order_count': 20}, {'rec_id': 5, 'strategy_no': 'YD5', 'order_count': 3001}]";

    [Fact]
    public void AStrategyOfTheWarehouseShowsItsGoodsAndMakesAPickWaveOfTheBatchSize()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Strategies + @",
            'wms.PrePackage.getPrePackageGoodsDetail': [{'spec_no': 'A1', 'goods_name': '杯子', 'num': 1}],
            'wms.PrePackage.createPrePackageGoodsPickList': {'rec_id': 55}, 'setting.WarehousePosition.queryZone': [{'rec_id': 7, 'zone_no': 'Y7'}]}}"),
            "open PreGoodsGoodsQueryWindow", "set #warehouse_id 1", "check #identical_goods_list>tr[rec_id=3]", "click #identical_goods_list>tr[rec_id=3]",
            "dump #goods_list", "set #zone_id 6", "set #batch_size 200", "click #btn_split_pick",
            "click #select_zone_assistant", "check #zone_list>tr[rec_id=7]", "dblclick #zone_list>tr[rec_id=7]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The zone list offers the warehouse's pre-package zones (-8).
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [1,-8]\nCALL wms.PrePackage.queryPrePackage [\"{\\\"warehouse_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL wms.PrePackage.getPrePackageGoodsDetail [3]", output);
        Assert.Contains("td[field=spec_no] \"A1\"", output);
        Assert.Contains("CALL wms.PrePackage.createPrePackageGoodsPickList [\"[{\\\"rec_id\\\":3,\\\"warehouse_id\\\":\\\"1\\\"}]\",200,6,0,\"\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.getPickOrderDetail [55]\nALERT 分拣单无明细", output);
        // The strategy's zone is chosen by hand from the warehouse's zones.
        Assert.Contains("OPEN ZoneSelectWindow modal", output);
        Assert.Contains("CLOSE ZoneSelectWindow 1\nCALL wms.PrePackage.chooseZoneManual [3,7]\nCALL wms.PrePackage.queryPrePackage", output);
    }

    [Fact]
    public void WavesNeedTheRightStrategiesAndABatchSizeInRangeAndAShortageIsForcedOnlyWithThePassword()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Strategies + @",
            'wms.PrePackage.createPrePackageGoodsPickList': {'error': '[{`spec_no`: `A1`, `num`: 2}]', 'code': 1, 'sub_code': 'stock_num'},
            'wms.PrePackage.createPrePackageGoodsPickList [`[{\\`rec_id\\`:4,\\`warehouse_id\\`:\\`0\\`},{\\`rec_id\\`:5,\\`warehouse_id\\`:\\`0\\`}]`,3000,0,0,`pw`]': {'rec_id': 56}}}"),
            "open PreGoodsGoodsQueryWindow", "click #btn_split_pick", "set #batch_size 5000", "dump #batch_size", "set #batch_size 0", "dump #batch_size",
            "set #batch_size 3000", "check #identical_goods_list>tr[rec_id=4]", "click #btn_batch_split_pick",
            "check #identical_goods_list>tr[rec_id=5]", "click #btn_batch_pick", "click #btn_merge_pick", "set edit pw", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请单选要拣货的预打包策略", output);
        // The batch size stays between 1 and the wave limit (3000 by default).
        Assert.Contains("#batch_size[value=500][changed] = 3000", output);
        Assert.Contains("#batch_size[value=500][changed] = 1", output);
        Assert.Contains("ALERT 请使用切分单批", output);
        Assert.Contains("ALERT 单条单量超最大限度3000", output);
        Assert.Contains("OPEN TextInputWindow modal", output);
        // A merged wave takes all the strategies checked, up to the wave limit; after a shortage only the password forces it.
        Assert.Contains("CALL wms.PrePackage.createPrePackageGoodsPickList [\"[{\\\"rec_id\\\":4,\\\"warehouse_id\\\":\\\"0\\\"},{\\\"rec_id\\\":5,\\\"warehouse_id\\\":\\\"0\\\"}]\",3000,0,0,\"\"]", output);
        Assert.Contains("CLOSE TextInputWindow 1\nCALL wms.PrePackage.createPrePackageGoodsPickList [\"[{\\\"rec_id\\\":4,\\\"warehouse_id\\\":\\\"0\\\"},{\\\"rec_id\\\":5,\\\"warehouse_id\\\":\\\"0\\\"}]\",3000,0,0,\"pw\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.getPickOrderDetail [56]", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.PrePackage.createPrePackageGoodsPickList"));
    }

    [Fact]
    public void ABatchPickForcesOnlyTheStrategyThePasswordWasGivenFor()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Strategies + @",
            'wms.PrePackage.createPrePackageGoodsPickList': {'error': '[{`spec_no`: `A1`, `num`: 2}]', 'code': 1, 'sub_code': 'stock_num'},
            'wms.PrePackage.createPrePackageGoodsPickList [`[{\\`rec_id\\`:3,\\`warehouse_id\\`:\\`0\\`}]`,3000,0,0,`pw`]': {'rec_id': 56},
            'wms.PrePackage.createPrePackageGoodsPickList [`[{\\`rec_id\\`:4,\\`warehouse_id\\`:\\`0\\`}]`,3000,0,0,``]': {'rec_id': 57},
            'wms.PrePackage.createPrePackageGoodsPickList [`[{\\`rec_id\\`:4,\\`warehouse_id\\`:\\`0\\`}]`,3000,0,0,`pw`]': {'rec_id': 58}}}"),
            "open PreGoodsGoodsQueryWindow", "check #identical_goods_list>tr[rec_id=3]", "check #identical_goods_list>tr[rec_id=4]", "click #btn_batch_pick",
            "set edit pw", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CLOSE TextInputWindow 1\nCALL wms.PrePackage.createPrePackageGoodsPickList [\"[{\\\"rec_id\\\":3,\\\"warehouse_id\\\":\\\"0\\\"}]\",3000,0,0,\"pw\"]", output);
        // The next strategy is asked for without the password; its shortage would need a password of its own.
        Assert.Contains("CALL wms.PrePackage.createPrePackageGoodsPickList [\"[{\\\"rec_id\\\":4,\\\"warehouse_id\\\":\\\"0\\\"}]\",3000,0,0,\"\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.getPickOrderDetail [57]", output);
        Assert.Equal(3, HostRunner.Count(output, "CALL wms.PrePackage.createPrePackageGoodsPickList"));
    }
}
