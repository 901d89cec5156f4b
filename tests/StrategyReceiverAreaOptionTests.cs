/*
 * Drives the receiver-area option window, both when it is opened from the cold-chain package rule
 * and when it is opened on its own. The tests check the option and area calls it makes. The Areas
 * constant sits under a 'local' key beside the canned calls and supplies the province and city
 * tables that fill the area tree.
 */
using Xunit;

// setting/strategy: the receiver-area options that the cold-chain package rule's 设置地区 opens.
public class StrategyReceiverAreaOptionTests
{
    /// <summary>
    /// Two provinces with one city each, so city 3201 sits under province 32 and city 3301 under
    /// province 33.
    /// </summary>
    const string Areas = @"'local': {'province': [{'province_id': 32, 'name': '江苏'}, {'province_id': 33, 'name': '浙江'}],
        'city': [{'city_id': 3201, 'name': '南京', 'province_id': 32}, {'city_id': 3301, 'name': '杭州', 'province_id': 33}]}";

    [Fact]
    public void TheRuleEditorsAreaButtonShowsTheFirstOptionsAreasAndSavesItsNewNameAndAddedCity()
    {
        // getLevel answers that option 3 already holds city 3201 at level 2. The script then
        // checks city 3301, renames option 3 inline and saves. After that it refuses the full
        // import and runs the update import.
        var output = HostRunner.Run(HostRunner.Json("{" + Areas + @", 'calls': {'setting.strategy.ColdChainPackage.getReceiverArea': [{'rec_id': 3, 'option_name': '江浙'}],
            'setting.strategy.TradeReceiverArea.getLevel': [{'province_id': 32, 'city_id': 3201, 'level': 2}],
            'setting.strategy.TradeReceiverArea.insert': {'json_value': '3'}}}"),
            "open PackageForColdChainWindow", "click #btn_add", "click #btn_set_receiver_district", "dump #area_tree",
            "check #area_tree option[value=3301]", "dblclick #option_list>tr[rec_id=3]", "set #option_list>tr[rec_id=3]>td 江浙沪", "click #btn_save", "answer no", "click [import_code=trade_receiver_area] button",
            "click [import_code=trade_receiver_area_update] button", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The window opens modally, loads its options and then the areas of the first option, id
        // 3, without any click.
        Assert.Contains("OPEN OptionTradeReceiverAreaWindow modal\nCALL setting.strategy.ColdChainPackage.getReceiverArea []\nCALL setting.strategy.TradeReceiverArea.getLevel [3]", output);
        Assert.Contains("option[value=3201][level=2][p] {checked,collapsed} \"南京\"", output);
        Assert.Contains("CALL setting.strategy.TradeReceiverArea.updateOption [{\"rec_id\":3,\"option_name\":\"江浙沪\"}]", output);
        // Only the newly checked city is stored; the saved one stays as it is.
        Assert.Contains("CALL setting.strategy.TradeReceiverArea.insert [\"{\\\"option_id\\\":3,\\\"province_id\\\":33,\\\"city_id\\\":3301,\\\"district_id\\\":0,", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.TradeReceiverArea.insert"));
        Assert.DoesNotContain("TradeReceiverArea.delete", output);
        Assert.Contains("ALERT 保存成功", output);
        // A refused full import leaves the list; the update import asks nothing and reloads it.
        Assert.Contains("CONFIRM 导入操作将覆盖原有数据，是否继续？ -> no", output);
        // Three option loads are counted over the whole script, the opening load included.
        Assert.Equal(3, HostRunner.Count(output, "CALL setting.strategy.ColdChainPackage.getReceiverArea"));
    }

    [Fact]
    public void ANewOptionNeedsAChosenRowAndANameThenGetsItsIdAndCanBeDeleted()
    {
        // Matches the option rows but skips the header and filter rows, so a check lands on the
        // new row.
        const string row = "#option_list>tr:not(.header):not(.lv_filter)";
        // insertOption answers 8, which becomes the new option's id in the area insert and in the
        // delete.
        var output = HostRunner.Run(HostRunner.Json("{" + Areas + @", 'calls': {'setting.strategy.TradeReceiverArea.insertOption': {'json_value': '8'},
            'setting.strategy.TradeReceiverArea.insert': {'json_value': '8'}}}"),
            "open OptionTradeReceiverAreaWindow", "click #btn_save", "click #btn_option_del", "click #btn_option_new", "check " + row,
            "click #btn_save", "set " + row + ">td>input " + new string('名', 101), "click #btn_save", "set " + row + ">td>input 华东", "click #btn_save",
            "check #area_tree option[value=3201]", "click #btn_save", "answer no", "click #btn_option_del", "click #btn_option_del", "dump #option_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Save and delete on the empty window each alert before any row exists.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择选项"));
        Assert.Contains("ALERT 请填写选项名称", output);
        // A name of 101 characters is refused as too long.
        Assert.Contains("ALERT 名称过长，请修改名称", output);
        Assert.Contains("CALL setting.strategy.TradeReceiverArea.insertOption [\"{\\\"option_name\\\":\\\"\\\\u534e\\\\u4e1c\\\"}\"]", output);
        Assert.Contains("CALL setting.strategy.TradeReceiverArea.insert [\"{\\\"option_id\\\":8,\\\"province_id\\\":32,\\\"city_id\\\":3201,\\\"district_id\\\":0,", output);
        // The queued no refuses the first delete's confirm, so deleteOption [8] is sent once, by
        // the second click.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.TradeReceiverArea.deleteOption [8]"));
        Assert.Contains("ALERT 删除成功", output);
        // After the delete, the row with id 8 is gone from the dumped list.
        Assert.DoesNotContain("tr[rec_id=8]", output);
    }
}
