/*
 * Scripts several dialogs: a saved-search tree, a pick-group score formula editor, an area tree, a
 * probability picker, a goods process setting and a notice window. The tests check either the
 * server call each one sends or the refusal it shows instead. The saved-search tests share one
 * fixture. Its login uid and stored user_data supply an existing entry, the hasRight reply grants
 * the permission, and the insertMenu reply supplies the tag and priority that a newly saved search
 * shows after refresh.
 */
using Xunit;

// The common dialogs: saved searches, the area selector, probability picker, warehouse process
// flags and the missing-component notice.
public class CommonSelectTests
{
    /// <summary>
    /// The stored entry appears in the tree as option value 5. The insertMenu reply's tag 9 and
    /// priority 3 become the new node's value and priority.
    /// </summary>
    const string SearchData = @"{""login"": {""uid"": 7},
        ""local"": {""user_data"": [
            {""key"": ""qc_trade_check--3--5"", ""data"": ""{\""memo\"":\""我的分组\""}"", ""parent_tag"": ""0"", ""user_id"": 7, ""priority"": 2}]},
        ""calls"": {""setting.EmployeeRights.hasRight"": {""json_value"": ""true""},
                  ""setting.UserCfgData.insertMenu"": {""tag"": 9, ""priority"": 3}}}";

    /// <summary>
    /// The qps text is spliced in unquoted, so the caller must pass valid JSON. That object is what
    /// gets saved inside the search's data.
    /// </summary>
    static string OpenSearch(string qps)
    {
        return "open SearchConditionWindow {\"key\":\"trade_check\",\"dockable\":false,\"parent\":2,\"qps\":" + qps + "}";
    }

    [Fact]
    public void CurrentQuerySavedUnderTheRootIsSentAndListedAfterRefresh()
    {
        // Edit mode, then btn_cur_query, adds an editable node. Typing a name and pressing Enter
        // saves it. The data argument is a JSON string holding the typed memo and the qps given
        // when opening.
        var output = HostRunner.Run(SearchData, OpenSearch("{\"status\":55,\"shop_id\":3}"),
            "click #btn_edit_mode", "click #btn_cur_query", "set \"#search_tree option[edit] > text\" 已发货",
            "key #search_tree option[edit] Enter", "click #btn_refresh", "dump #search_tree", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.UserCfgData.insertMenu [3,\"qc_trade_check\",1,0,\"{\\\"memo\\\":\\\"已发货\\\",\\\"qps\\\":{\\\"status\\\":55,\\\"shop_id\\\":3}}\",\"\"]", output);
        Assert.Contains("option[value=9][data={\"memo\":\"已发货\",\"qps\":{\"status\":55,\"shop_id\":3}}][parent_tag=0][is_builtin=0][priority=3][permission][leaf] {expanded} \"已发货\"", output);
        Assert.Contains("option[value=5]", output);
    }

    [Fact]
    public void SearchWithNoNameIsDroppedAndOneOverTheLimitRefusedWithoutSaving()
    {
        // A 4100-character remark makes the saved data too long. The first Enter has no name, so
        // the node is dropped silently. The second, named "备注", is refused with the too-long
        // alert, and neither sends insertMenu.
        var output = HostRunner.Run(SearchData, OpenSearch("{\"remark\":\"" + new string('x', 4100) + "\"}"),
            "click #btn_edit_mode", "click #btn_cur_query", "key #search_tree option[edit] Enter",
            "click #btn_cur_query", "set \"#search_tree option[edit] > text\" 备注", "key #search_tree option[edit] Enter",
            "click #btn_refresh", "dump #search_tree", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 数据超长", output);
        Assert.DoesNotContain("insertMenu", output);
        // Text after the last WINDOW line is only the final tree dump, so the refused name must be
        // absent after refresh.
        Assert.DoesNotContain("备注", output.Substring(output.LastIndexOf("WINDOW")));
    }

    /// <summary>
    /// Group 3's formula uses goods_count, which the editor knows. Group 4's uses weight, which the
    /// editor rejects.
    /// </summary>
    const string PickGroups = @"{""calls"": {""setting.CommonFlag.queryPickGroupScore"": [
        {""rec_id"": 3, ""name"": ""A组"", ""score_formula"": ""goods_count*2""},
        {""rec_id"": 4, ""name"": ""B组"", ""score_formula"": ""weight*2""}]}}";

    [Fact]
    public void FormulaBuiltInTheEditorIsSavedForThePickGroupAndShownByFieldNames()
    {
        // Double-clicking the row opens FormulaWindow. btn_clear empties it, and each element
        // click appends its token, so order_count, * and goods_count build
        // "order_count*goods_count". The cell keeps that raw formula in data-formula and shows
        // display names.
        var output = HostRunner.Run(PickGroups, "open PickGroupScoreWindow", "dblclick #pick_flag_list tr[rec_id='3'] td",
            "click #btn_clear", "click #elements div[v='order_count']", "click #elements div[v='*']", "click #elements div[v='goods_count']",
            "click #btn_save", "dump #pick_flag_list tr[rec_id='3']", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.CommonFlag.savePickGroupFormula [3,\"order_count*goods_count\"]", output);
        Assert.Contains("CLOSE FormulaWindow 1", output);
        Assert.Contains("td[field=score_formula][data-formula=order_count*goods_count] \"单数*SKU数量\"", output);
    }

    [Fact]
    public void FormulaNamingAnUnknownFieldIsRefusedByTheEditor()
    {
        // The unknown name is shown raw as "weight*2". Opening the editor on it reports the field
        // as invalid and saves nothing.
        var output = HostRunner.Run(PickGroups, "open PickGroupScoreWindow", "dump #pick_flag_list tr[rec_id='4']",
            "dblclick #pick_flag_list tr[rec_id='4'] td", "quit");
        Assert.Contains("td[field=score_formula][data-formula=weight*2] \"weight*2\"", output);
        Assert.Contains("无效weight", output);
        Assert.DoesNotContain("savePickGroupFormula", output);
    }

    [Fact]
    public void AreaInvertTicksEveryAreaAndInvertingAllClearsThem()
    {
        // Two provinces, each with one city. Inverting with nothing ticked ticks every province
        // and city. Inverting again unticks all of them.
        var output = HostRunner.Run(@"{""local"": {
            ""province"": [{""province_id"": 11, ""name"": ""北京""}, {""province_id"": 31, ""name"": ""上海""}],
            ""city"": [{""city_id"": 1101, ""name"": ""北京市"", ""province_id"": 11}, {""city_id"": 3101, ""name"": ""上海市"", ""province_id"": 31}]}}",
            "open AreaSelectNewWindow {\"Title\":\"省市区选择\"}", "click #btn_invert", "dump #area_tree", "click #btn_invert", "dump #area_tree", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Each dump begins with a WINDOW line, so the last one splits the first dump's text from
        // the second's.
        var first = output.Substring(0, output.LastIndexOf("WINDOW"));
        var second = output.Substring(output.LastIndexOf("WINDOW"));
        Assert.Contains("option[value=31][level=1] {checked,collapsed} \"上海\"", first);
        Assert.Contains("option[value=3101][level=2] {checked,collapsed} \"上海市\"", first);
        Assert.Contains("option[value=3101][level=2] {collapsed} \"上海市\"", second);
        Assert.DoesNotContain("checked", second);
    }

    [Fact]
    public void EmptyChoicesAreRefused()
    {
        // Each save is refused because nothing was chosen. The windows listing taken afterwards
        // still shows the probability picker, so the refusal leaves the dialog open.
        var output = HostRunner.Run("{}",
            "open SelectProBabilityWindow {\"sql\":\"setting.strategy.StrategyPolicy.warehouseAction\",\"maxCount\":3}", "click #btn_save",
            "open GoodsSpecWmsProcessSetWindow {\"goodsType\":1}", "click #btn_save", "windows", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 总概率不为100", output);
        Assert.Contains("ALERT 没有选择单品", output);
        Assert.DoesNotContain("CALL goods.GoodsSpec", output);
        Assert.Contains("WINDOW SelectProBabilityWindow", output.Substring(output.LastIndexOf("> windows")));
    }

    [Fact]
    public void MissingComponentNoticeShowsItsMarkupAndOpensTheLink()
    {
        // The Html value is rendered as markup, so the b element shows as its own node, and
        // clicking the link hands Href to the shell.
        var output = HostRunner.Run("{}", "open ComponentMissingWindow {\"Html\":\"缺少<b>打印组件</b>\",\"Href\":\"http://localhost/help\"}",
            "dump #info", "click #link", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("b \"打印组件\"", output);
        Assert.Contains("SHELL http://localhost/help", output);
    }
}
