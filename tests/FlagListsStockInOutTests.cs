using Xunit;

// Stock-in and stock-out screens list their flags from the server by the stock-out / stock-in flag class.
public class FlagListsStockInOutTests
{
    [Fact]
    public void AStockOutFlagPickedFromTheContextMenuIsSetOnTheCheckedOrder()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.OtherQuery.query': [{'rec_id': 5, 'stockout_no': 'CK5', 'status': 48}],
            'setting.CommonFlag.queryByClass': [{'id': 3, 'name': '红旗'}]}}"),
            "open StockOutOtherQueryWindow", "check #stockout_order_list>tr[rec_id=5]", "click #mnu_chg_flag > li[value=3]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.CommonFlag.queryByClass [\"5\"]", output);
        Assert.Contains("CALL wms.stockout.Base.changeFlag [\"[5]\",3]", output);
    }
}
