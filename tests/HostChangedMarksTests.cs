/*
 * Two tests: the edited field of a loaded record is the value that gets saved, and a checked row's
 * columns feed the confirm shown before deleting.
 */
using Xunit;

// Stand-in host: a field the user edits is marked [changed] itself, and a row bound without a call keeps its columns as data-*.
public class HostChangedMarksTests
{
    [Fact]
    public void ATypedLowerBoundIsSaved()
    {
        // Only safe_stock changes, from 4 to 6, and it goes out as a number. The neighbouring
        // alarm fields go out as loaded, and the window closes after saving.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.StockSpec.getAlarmAdapter': {'rec_id': 5, 'spec_id': 11, 'warehouse_id': 6, 'alarm_type': 3,"
            + " 'sales_rate_type': 0, 'cycle_days': 30, 'max_days': 2, 'min_days': 2, 'num7_weight': 50, 'num14_weight': 30, 'num30_weight': 20,"
            + " 'alarm_days': 7, 'alarm_days_upper': 15, 'safe_stock': 4, 'safe_stock_upper': 9}}}"),
            "open SpecChgAlarmStockWindow 5", "set #safe_stock 6", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.StockSpec.updateAlarmStock [\"{\\\"alarm_days\\\":7,\\\"alarm_days_upper\\\":15,\\\"safe_stock\\\":6,\\\"safe_stock_upper\\\":9,", output);
        Assert.Contains("CLOSE SpecChgAlarmStockWindow", output);
    }

    [Fact]
    public void DeletingAMainCarriersFeesAsksAgain()
    {
        // The row carries main_logistics_id -1. The confirm quotes its logistics_name before
        // deleteByLogistics is called.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.strategy.LogisticsFee.queryLogistics': [{'logistics_id': 5, 'logistics_name': '顺丰', 'main_logistics_id': -1}]}}"),
            "open LogisticsMatchFeeNewWindow", "check #logistics_list > tr[rec_id=5]", "click #btn_del_fee", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 顺丰 是主物流，确定要删除物流资费吗？ -> yes", output);
        Assert.Contains("CALL setting.strategy.LogisticsFee.deleteByLogistics", output);
    }
}
