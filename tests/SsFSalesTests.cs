/*
 * Runs five sales stock-out windows against one shared table of canned replies. Each test opens
 * its window with its own arguments and checks the calls, alerts and dumped values. Refusals are
 * tried before the valid action, so each test shows both the guard and the request sent once the
 * guard passes.
 */
using Xunit;

// Sales stock-out (stock/stock_sales): goods without a default position, the sort's mark-lack count, the
// pick-list orders waiting for examination, the identical-goods zone order and pick setting, and the batch
// logistics change after delivery.
public class SsFSalesTests
{
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
        'wms.StockSpecAbnormal.query': [{'rec_id': 21, 'spec_id': 21, 'spec_no': 'A21', 'position_id': 0}],
        'wms.StockSpecAbnormal.queryAll': [{'rec_id': 21, 'spec_id': 21, 'spec_no': 'A21', 'position_id': 0}],
        'wms.stockout.Sales.getWaitExamineInPool': [{'rec_id': 31, 'stockout_no': 'CK31', 'logistics_id': 2}],
        'setting.Warehouse.getOutZoneSequence': [{'rec_id': 41, 'zone_no': 'A', 'priority': 1}, {'rec_id': 42, 'zone_no': 'B', 'priority': 2}],
        'wms.stockout.SalesPick.getIdenticalGoodsPickInfo': {'pick_order_size': 10, 'weight': 2, 'pick_remark': 'r'},
        'setting.Logistics.salesAll': [{'id': 5, 'name': '顺丰'}]}}";

    [Fact]
    public void GoodsWithoutDefaultPositionQueryByModeAndRefuseAnEmptyCapacity()
    {
        // Delete-related is tried before a warehouse is chosen and again after. Both query and
        // queryAll must appear, the latter after query mode 1 is chosen. Setting the default
        // position with the capacity left empty must alert and must send no setDefaultPositin
        // call.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSpecAbnormalWindow", "click #btn_delete_related", "set #warehouse_list 1",
            "click #opt_query_mode>option[mode=1]", "check #abnormal_goods_list > tr[rec_id=21]", "click #abnormal_goods_list > tr[rec_id=21]",
            "click #btn_set_default_position", "click #btn_delete_related", "quit");
        // This looks only for ERROR at the start of a line, so the word inside other output does
        // not fail the test.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择仓库", output);
        Assert.Contains("CALL wms.StockSpecAbnormal.query [\"{\\\"warehouse_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL wms.StockSpecAbnormal.queryAll [\"{\\\"warehouse_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL wms.StockSpecAbnormal.getOrderList [21]", output);
        Assert.Contains("ALERT “最大容量”不能为0", output);
        Assert.DoesNotContain("setDefaultPositin", output);
        Assert.Contains("CALL wms.StockSpecAbnormal.batchDeleteRelated [1]", output);
    }

    [Fact]
    public void MarkLackCountStaysWithinTheSortedCount()
    {
        // The window opens with sortCount 2, and plus cannot take the count past it. A typed 5 is
        // refused on confirm. Minus from 1 reaches 0, after which confirm closes the window.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesMarkLackWindow {\"sortCount\": 2, \"basketsSeq\": 3}", "click #plus",
            "dump #sort_count", "set #sort_count 5", "click #btn_confirm", "set #sort_count 1", "click #minus", "dump #sort_count", "click #btn_confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#sort_count = 2", output);
        Assert.Contains("ALERT 分货数量超过限制", output);
        Assert.Contains("#sort_count[changed] = 0", output);
        Assert.Contains("CLOSE StockSalesMarkLackWindow", output);
    }

    [Fact]
    public void OrdersWaitingForExaminationAreExaminedOneByOne()
    {
        // The first examine, with nothing checked, is refused. The checked row 31 is then examined
        // by its id.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesMultiPickListWaitExamineWindow {\"warehouseId\": 1}", "click #btn_examine",
            "check #trade_list > tr[rec_id=31]", "click #btn_examine", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getWaitExamineInPool [\"{\\\"warehouse_id\\\":1}\"]", output);
        Assert.Contains("ALERT 请选择要验货的单据", output);
        Assert.Contains("CALL wms.stockout.Sales.examineStockoutOrderInPool [31,0,-1]", output);
    }

    [Fact]
    public void IdenticalGoodsZoneOrderAndPickSettingAreSaved()
    {
        // Moving zone 42 up swaps the priorities, so the update lists 42 at 1 and 41 at 2. The
        // second save, with no zone chosen, is refused. The pick setting opens with countPerBox 4,
        // and adding a whole box raises the loaded pick_order_size from 10 to 14.
        var output = HostRunner.Run(HostRunner.Json(Data), "open chooseZoneSequenceWindow {\"WarehouseId\": 1, \"Type\": 1}",
            "check #zone_out_sequence_list > tr[rec_id=42]", "click #btn_zone_moveup", "click #btn_save_zone_sequence", "click #btn_save", "close",
            "open IdenticalGoodsPickSetting {\"WarehouseId\": 1, \"recId\": 8, \"countPerBox\": 4}", "click #btn_add_whole_box", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Warehouse.getOutZoneSequence [1,2]", output);
        Assert.Contains("CALL setting.Warehouse.updateOutZoneSequence [\"[{\\\"item1\\\":42,\\\"item2\\\":1},{\\\"item1\\\":41,\\\"item2\\\":2}]\",1,2]", output);
        Assert.Contains("ALERT 请选择需要分配的货区", output);
        Assert.Contains("CALL wms.stockout.SalesPick.updateIdenticalGoodsPickSetting [\"{\\\"pick_order_size\\\":\\\"14\\\",", output);
        Assert.Contains("\\\"rec_id\\\":8}\"]", output);
    }

    [Fact]
    public void BatchLogisticsChangeNeedsALogisticsAndSendsTheOrders()
    {
        // Ok with no logistics chosen is refused. The second ok sends both ids from
        // stockoutIDList, logistics 5 and the remark, then closes the window.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesBatchChangeLogisticsWindow {\"stockoutIDList\": [31, 32], \"count\": 2}",
            "click #btn_ok", "set #logistics_id 5", "set #remark 改", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择变更的物流公司", output);
        Assert.Contains("CALL wms.stockout.Sales.updateBatchChangeLogisticsId [\"[31,32]\",5,\"改\"]", output);
        Assert.Contains("CLOSE StockSalesBatchChangeLogisticsWindow", output);
    }
}
