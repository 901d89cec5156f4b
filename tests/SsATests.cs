using Xunit;

// Sales stock-out (ss-a): splitting a pick wave (分拣波次拆分), the basket batching dialog (分筐成批),
// the offline logistics sync results (执行结果) and the low waybill balance reminder (电子面单余量过低提醒).
public class SsATests
{
    [Fact]
    public void PickWaveSplitRefusesCountsOutsideTwoToTheOrderCount()
    {
        var output = HostRunner.Run("{}", "open PickOrderSplit {\"pickId\": 9, \"orderCount\": 3}", "set #split_count 1", "click #btn_save",
            "set #split_count 4", "click #btn_save", "set #split_count 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 拆分数量应大于1\n> set #split_count 4\n> click #btn_save\nALERT 拆分数量不能超过出库单总量\n", output);
        Assert.Contains("CALL wms.stockout.Sales.splitPickOrder [9,3]\nALERT 拆分完成\nCLOSE PickOrderSplit", output);
        Assert.Equal(1, HostRunner.Count(output, "splitPickOrder"));
    }

    [Fact]
    public void BasketBatchingFallsBackToTheServersBasketCountAndKeepsTheChoices()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockout.SalesPick.getBkPickGroupBasket': [{'json_value': '6'}]}}"),
            "open MergePickBasketWindow", "dump #max_basket_count", "set #max_basket_count 4", "click #is_sort_by_identical_seq",
            "click #btn_create_pick", "open MergePickBasketWindow", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#max_basket_count[filter=0~9] = 6", output);
        // Once saved, the local choice is used and the server is not asked again.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.SalesPick.getBkPickGroupBasket"));
        Assert.Contains("#max_basket_count[filter=0~9] = 4", output);
        Assert.Contains("#is_sort_by_identical_seq = true {checked}", output);
    }

    [Fact]
    public void OfflineSyncResultsListEachRowAndTheReminderSavesBothOptions()
    {
        var output = HostRunner.Run("{}", "open SalesLogisticsSyncOfflineWindow [{\"trade_no\":\"T1\",\"tid\":\"P1\",\"logistics_no\":\"L1\",\"stockout_no\":\"S1\",\"message\":\"ok\"}]",
            "dump #sync_offline_list", "open RemindBeforeLogisticsPrint {\"list\": []}", "set #remind_time 4", "click #remind_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("td[field=trade_no] \"T1\"\n    td[field=tid] \"P1\"\n    td[field=logistics_no] \"L1\"\n    td[field=stockout_no] \"S1\"\n    td[field=message] \"ok\"", output);
        Assert.Contains("CALL setting.Logistics.updateNextCheckTime [\"[]\",4,0]\n> click #remind_check\nCALL setting.Logistics.updateNextCheckTime [\"[]\",4,1]", output);
    }
}
