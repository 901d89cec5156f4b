using Xunit;

// Flag lists of the statistic and stock screens: their flag selects and menus are filled with the server's flags
// of the screen's flag class (setting.CommonFlag.queryByClass), so a flag can be picked and set.
public class FlagListsStockTests
{
    [Fact]
    public void StockListFlagMenuOffersTheStockFlagsAndSetsThePickedOne()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + " 'setting.CommonFlag.queryByClass': [{'id': 3, 'name': '红旗'}], 'wms.StockSpec.query': [{'rec_id': 71, 'spec_no': 'A1', 'flag_id': 0}]}}"),
            "open StockQueryWindow", "set #warehouse_list 3", "click #btn_search", "check #stock_spec_list>tr[rec_id=71]",
            "click #mnu_chg_flag > li[value=3]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.CommonFlag.queryByClass [\"7\"]", output);
        Assert.Contains("CONFIRM 确定要修改标记吗? -> yes\nCALL wms.StockSpec.chgFlag [\"[71]\",3]", output);
    }
}
