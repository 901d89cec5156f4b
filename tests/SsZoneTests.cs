/*
 * Drives the pick-zone windows and the production-settlement windows against canned replies and
 * checks their transcripts. All tests share one zone map (Map), and Cell turns a row into the
 * selector prefix of a drawn position cell so assertions can pin each cell's wall flags, size and
 * pixel offsets. The live map reacts to pushed activity messages. The wave view pages through
 * orders. The thermogram colours positions by order counts and unfolds a shelf row as a wall.
 * Picking analysis opens one shared position map. Settlement tests check the confirms and alerts
 * around each batch action. Then joins the shared Search steps with each thermogram test's own.
 */
using Xunit;

// Pick zones and their neighbours in pick_zone_map.cs: the live pick zone map (拣货区动态), a wave's goods
// distribution (分拣波次货品分布), the pick zone thermogram with its wall view (拣货区热力图), picking analysis
// opening the position map (拣货分析 / 货位分布) and production settlement (生产结算管理, 生产结算明细).
public class SsZoneTests
{
    // Zone 9 is 20 x 10; sub-zone 5 has 3 rows (an aisle after the first) of 4 columns; positions 201 and 202 stand
    // in row 0 and 211 in row 1, the other cells are idle.
    const string Map = @"'setting.Warehouse.mine': [{'id': 1, 'name': '一号仓'}],
        'setting.WarehousePosition.getZoneListByTypes': [{'id': 8, 'name': 'A区'}, {'id': 9, 'name': 'B区'}],
        'setting.WarehousePosition.getZoneList': [{'id': 8, 'name': 'A区'}, {'id': 9, 'name': 'B区'}],
        'setting.WarehousePosition.getZoneDist': {'json_value': '{`width`:20,`length`:10,`sub_zones`:[{`id`:5,`direction`:1,`shelf_dir`:1,`rows`:3,`columns`:4,`layers`:2,
            `row_space`:1.5,`shelf_length`:1.0,`shelf_width`:1.0,`x`:2,`y`:0,`close_entry`:1,`positions`:[[201,0,0],[202,0,1],[211,1,0]]}]}'}";
    /// <summary>
    /// {0} is the row; {1} fills both data-wall_pos and data-now_shelf_dir, so the two always match
    /// in these tests.
    /// </summary>
    const string Pos = "div[pos][data-sub_zone_id=5][data-row={0}][data-columns=4][data-layers=2][data-wall_pos={1}][data-now_shelf_dir={1}][use]";

    static string Run(string calls, params string[] script)
    {
        // Unlike the packager tests, an empty calls string adds no comma, and every run also gets
        // a printer named P1.
        return HostRunner.Run(HostRunner.Json("{'printers': ['P1'], 'calls': {" + Map + (calls == "" ? "" : ", " + calls) + "}}"), script);
    }
    /// <summary>
    /// Row 1 gets 2 for both flags and every other row gets 1; Cell(1, "[act=check]") yields
    /// data-row=1, data-wall_pos=2, data-now_shelf_dir=2 followed by the suffix.
    /// </summary>
    static string Cell(int row, string rest) { return string.Format(Pos, row, row == 1 ? 2 : 1) + rest; }

    [Fact]
    public void LiveMapShowsPickersAtTheirPositionsAndRanksThem()
    {
        // Four pickers come back from statisticSalesPack in rank order. The pushes mark 201 as
        // picked and 202 as short (999 is not on the map). Then 211 is marked as checked and the
        // map waits ten seconds.
        var output = Run(@"'wms.stockout.SalesPick.statisticSalesPack': [{'order_num': 12.0, 'fullname': 'amy', 'picker_id': 3},
            {'order_num': 5.0, 'fullname': 'bob', 'picker_id': 4}, {'order_num': 4.0, 'fullname': 'cat', 'picker_id': 5}, {'order_num': 1.0, 'fullname': 'dan', 'picker_id': 6}]",
            "open PickZoneActivityWindow", "set [field=warehouse_id] 1", "set [field=zone_id] 9", "dump #ranking_list",
            "push {\"type\": 41, \"action\": \"pick\", \"position\": 201, \"user\": 3, \"from_name\": \"amy\"}",
            "push {\"type\": 41, \"action\": \"lack\", \"position\": \"202,999\", \"user\": 3, \"from_name\": \"amy\"}",
            "push {\"type\": 41, \"action\": \"check\", \"position\": 211, \"user\": 4, \"from_name\": \"bob\"}",
            "dump #pick_area", "wait 10000", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Choosing a zone first drops the old subscription, then loads the map, subscribes to
        // warehouse 1 zone 9 and fetches the ranking.
        Assert.Contains("> set [field=zone_id] 9\nCALL wms.stockout.SalesPick.unadvisePickActivities []\nCALL setting.WarehousePosition.getZoneDist [9]\n"
            + "CALL wms.stockout.SalesPick.advisePickActivities [1,9]\nCALL wms.stockout.SalesPick.statisticSalesPack [1,9,1]", output);
        // The top picker gets the first-place picture and no rank number; the order count 12.0 is
        // shown as 12.
        Assert.Contains("picture[src=map/first.png]\n      span#no\n      span[field=fullname] \"amy\"\n      span[field=order_num] \"12\"", output);
        // The fourth picker's picture is hidden and the rank number 4 shows instead.
        Assert.Contains("picture (display:none)\n      span#no \"4\"\n      span[field=fullname] \"dan\"", output);
        // 998 x 499 px hold the 20 x 10 zone at 49.9 px a unit; the sub-zone starts 2 units in.
        Assert.Contains(Cell(0, "[act=pick] (width:49px;height:49px;top:0px;left:99px)\n      img[src=map/ripple.gif]"), output);
        // Only 202 is marked from "202,999", and a lack cell has no ripple image after it, unlike
        // pick and check.
        Assert.Contains(Cell(0, "[act=lack] (width:49px;height:49px;top:0px;left:149px)\n"), output);
        // Row 1's top of 124 px is 2.5 units (one row plus the 1.5 row space) at 49.9 px, rounded
        // down from 124.75.
        Assert.Contains(Cell(1, "[act=check] (width:49px;height:49px;top:124px;left:99px)\n      img"), output);
        // A picker marker sits just below the position it acts on: left matches 201's cell and top
        // is one unit (49 px) down.
        Assert.Contains("div[person][show] (width:49px;height:49px;left:99px;top:49px)\n      div \"amy\"", output);
        Assert.Contains("div[person][show] (width:49px;height:49px;left:99px;top:74px)\n      div \"bob\"", output);
        // The ten-second wait renews the subscription, and closing the window drops it.
        Assert.Contains("> wait 10000\nCALL wms.stockout.SalesPick.advisePickActivities [1,9]\n> close\nCALL wms.stockout.SalesPick.unadvisePickActivities []", output);
    }

    [Fact]
    public void LiveMapRemembersTheZoneShowsItsErrorsAndMovesPickersOffTakenPositions()
    {
        // Zone 8's map load and zone 9's subscription both fail in this test, so the two error
        // paths can be seen one after the other.
        var output = Run(@"'setting.WarehousePosition.getZoneDist [8]': {'error': '货区不是拣货区', 'code': 1},
            'wms.stockout.SalesPick.advisePickActivities [1,9]': {'error': '订阅失败', 'code': 1}",
            "open PickZoneActivityWindow", "set [field=warehouse_id] 1", "set [field=zone_id] 8", "set [field=zone_id] 9", "dump #tip",
            "push {\"type\": 41, \"action\": \"pick\", \"position\": 201, \"user\": 3, \"from_name\": \"amy\"}",
            "push {\"type\": 41, \"action\": \"lack\", \"position\": 202, \"user\": 3, \"from_name\": \"amy\"}",
            "push {\"type\": 41, \"action\": \"fill\", \"position\": 202, \"user\": 4, \"from_name\": \"bob\"}",
            "push {\"type\": 41, \"action\": \"move\", \"position\": 211, \"user\": 5, \"from_name\": \"cat\"}",
            "dump #pick_area div[act]", "dump #pick_area div[person]", "close", "open PickZoneActivityWindow", "set [field=warehouse_id] 1", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A failed map load is reported as an alert carrying the reply's error text.
        Assert.Contains("CALL setting.WarehousePosition.getZoneDist [8]\nALERT 货区不是拣货区", output);
        // A failed subscription is shown in the tip element instead of an alert.
        Assert.Contains("div#tip \"订阅失败\"", output);
        // amy's earlier position is cleared when she moves; bob takes her position and she is hidden; a move is no activity.
        Assert.Contains("WINDOW PickZoneActivityWindow \"拣货区动态\"\n  " + Cell(0, "[act=fill] (width:49px;height:49px;top:0px;left:149px)\n    img") + "[src=map/ripple.gif][width=115%][style=position:relative;margin:auto;]\n> dump", output);
        // Both markers share 202's spot; only the later picker keeps the show flag.
        Assert.Contains("  div[person] (width:49px;height:49px;left:149px;top:49px)\n    div \"amy\"\n  div[person][show] (width:49px;height:49px;left:149px;top:49px)\n    div \"bob\"\n> close", output);
        // Reopened, the warehouse's last zone (9) comes back.
        var reopened = output.Substring(output.LastIndexOf("> set [field=warehouse_id] 1"));
        // The window remembers the last zone per warehouse, so choosing warehouse 1 again reloads
        // zone 9's map and subscription without a zone step.
        Assert.Contains("CALL setting.WarehousePosition.getZoneDist [9]\nCALL wms.stockout.SalesPick.advisePickActivities [1,9]", reopened);
    }

    [Fact]
    public void WaveDistributionLightsTheWavesPositionsAndPagesItsOrders()
    {
        // The wave reply names the warehouse and zone and lists three orders' positions; 999 is
        // not on the map and is skipped.
        var output = Run(@"'wms.stockout.Sales.getPickOrderDist': {'json_value': '{`warehouse_id`:1,`zone_id`:9,`orders`:[{`positions`:[201,202]},{`positions`:[211]},{`positions`:[202,999]}]}'}",
            "open PickOrderDistWindow 77", "wait 200", "dump #pick_area div[light]", "dump #next_order", "click #next_order_btn", "click #next_order_btn",
            "dump #pick_area div[current]", "dump .flat_bar", "click #next_order_btn", "dump #next_order", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The wave reply's warehouse and zone drive the lookups, so the map loads without any
        // selection by the user.
        Assert.Contains("CALL wms.stockout.Sales.getPickOrderDist [77]\nCALL setting.Warehouse.mine []\nCALL setting.WarehousePosition.getZoneListByTypes [1,\"[2,3,6]\"]\n"
            + "CALL setting.WarehousePosition.getZoneDist [9]\n> dump", output);
        // All positions of the wave light up, and the first order's two positions also carry
        // current.
        Assert.Contains("  " + Cell(0, "[light][current] (width:49px;height:49px;top:0px;left:99px)\n  ") + Cell(0, "[light][current] (width:49px;height:49px;top:0px;left:149px)\n  ")
            + Cell(1, "[light] (width:49px;height:49px;top:124px;left:99px)\n>"), output);
        Assert.Contains("span#next_order \"1/3\"", output);
        // After two clicks only the third order's position 202 is current.
        Assert.Contains("WINDOW PickOrderDistWindow \"分拣波次货品分布\"\n  " + Cell(0, "[light][current] (width:49px;height:49px;top:0px;left:149px)\n>"), output);
        // The zone selector shows the wave's zone and is locked.
        Assert.Contains("select[field=zone_id] = 9 {disabled}", output);
        // On the last order the button turns to 第一单 (first order).
        Assert.Contains("span#next_order \"3/3\"\n    button#next_order_btn {focus} \"第一单\"", output);
        // One more click wraps back to the first of three.
        Assert.Contains("span#next_order \"1/3\"\n> quit", output);
    }

    // Page 0 of the thermogram for zone 9 over 2024-05-01..02: A-01 twice (9 and 4 orders), A-02 and B-01 once, and a row outside the map.
    const string Thermo = @"'statistic.AdvanceAnalysisStatistic.getThermogramData [{`start_date`:`2024-05-01`,`end_date`:`2024-05-02`,`warehouse_id`:`1`,`zone_id`:`9`,`show_type`:0,`add_show`:0,`page_num`:0}]': [
            {'position_id': 201, 'position_no': 'A-01', 'spec_no': 'S1', 'spec_name': '红', 'spec_code': 'R', 'short_name': '衫', 'goods_name': '衬衫', 'order_num': 9, 'sub_zone_id': 5, 'row': 0, 'column': 0, 'layer': 0},
            {'position_id': 201, 'position_no': 'A-01', 'spec_no': 'S2', 'spec_name': '', 'spec_code': 'B', 'short_name': '裤', 'goods_name': '长裤', 'order_num': 4, 'sub_zone_id': 5, 'row': 0, 'column': 0, 'layer': 0},
            {'position_id': 202, 'position_no': 'A-02', 'spec_no': 'S3', 'spec_name': '蓝', 'spec_code': 'L', 'short_name': '帽', 'goods_name': '帽子', 'order_num': 6, 'sub_zone_id': 5, 'row': 0, 'column': 1, 'layer': 1},
            {'position_id': 211, 'position_no': 'B-01', 'spec_no': 'S4', 'spec_name': '白', 'spec_code': 'W', 'short_name': '袜', 'goods_name': '袜子', 'order_num': 2, 'sub_zone_id': 5, 'row': 1, 'column': 0, 'layer': 0},
            {'position_id': 299, 'position_no': 'Z', 'spec_no': 'S9', 'spec_name': '', 'spec_code': '', 'short_name': '', 'goods_name': '', 'order_num': 50, 'sub_zone_id': 5, 'row': 7, 'column': 7, 'layer': 0}],
        'setting.WarehousePosition.queryWallForPos': [{'position_id': 201, 'position_no': 'A-01', 'column': 0, 'layer': 0},
            {'position_id': 202, 'position_no': 'A-02', 'column': 1, 'layer': 1}, {'position_id': 203, 'position_no': 'A-03', 'column': 1, 'layer': 1}]";
    /// <summary>
    /// Shared search prefix: dates, warehouse 1 and zone 9, then a search.
    /// </summary>
    static readonly string[] Search = { "open PositionThermogramWindow", "set [qp=start_date] 2024-05-01", "set [qp=end_date] 2024-05-02",
        "set #warehouse_id 1", "set #zone_id 9", "click #btn_search" };
    /// <summary>
    /// Returns a new array holding first's steps followed by then's, leaving both inputs unchanged.
    /// </summary>
    static string[] Then(string[] first, params string[] then)
    {
        var all = new string[first.Length + then.Length];
        first.CopyTo(all, 0);
        then.CopyTo(all, first.Length);
        return all;
    }

    [Fact]
    public void ThermogramColoursPositionsByTheirOrdersAndUnfoldsAShelfRowAsAWall()
    {
        // The script searches, clicks a cell and opens the wall view of its shelf row, then clicks
        // a wall cell for its detail. It ends by switching the show type and searching again.
        var output = Run(Thermo, Then(Search, "dump #pick_area div[use]", "click #pick_area div[pos]", "dump #wall_area",
            "dblclick #pick_area div[pos]", "dump #top_list", "dump #wall_area div[data-x=1][data-y=1]", "click #wall_area div[data-x=0][data-y=0]", "dump #detail_info",
            "click [btn_show_type=1]", "click #btn_search", "close", "quit"));
        Assert.DoesNotContain("ERROR", output);
        // The first search's request sends show_type 0 and add_show 0.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.getThermogramData [{\"start_date\":\"2024-05-01\",\"end_date\":\"2024-05-02\",\"warehouse_id\":\"1\",\"zone_id\":\"9\",\"show_type\":0,\"add_show\":0,\"page_num\":1}]", output);
        // The most ordered position (A-01, 9) is in the 10% band's place of three: bands 10/20/30/40 give cut-offs 0, 0, 1, 3.
        Assert.Contains(Cell(0, "[title=货位信息:\nA-01 S1 9\nA-01 S2 4] (width:49px;height:49px;top:0px;left:99px;background-color:#3245D8;padding:-1px -1px -2px -2px)"), output);
        Assert.Contains(Cell(0, "[title=货位信息:\nA-02 S3 6] (width:49px;height:49px;top:0px;left:149px;background-color:#394388;"), output);
        Assert.Contains("div[data-x=0][data-y=0] (left:7;top:6;background-color:#3245D8)", output);
        Assert.Contains("div[data-x=1][data-y=1] (left:18;top:17;background-color:#394388)", output);
        // Double-clicking a cell opens the wall view modally, loads zones and then the wall of
        // sub-zone 5, row 0.
        Assert.Contains("OPEN pickWallUnfoldWindow modal\nCALL setting.WarehousePosition.getZoneList [1,2]\nCALL setting.WarehousePosition.queryWallForPos [5,0]", output);
        Assert.Contains("div[div_type=1]\n      span[span_2][title=A-01] \"A-01\"\n      span[span_3][title=9] \"9\"\n    div[div_not_type=1] (display:none)", output);
        // A-02 and A-03 share column 1 and layer 1, so one wall cell lists both, shortened to the
        // first with an ellipsis.
        Assert.Contains("div[div_type=2]\n      span[span_2][title=A-02,A-03] \"A-02...\"\n      span[span_3][title=6] \"6\"", output);
        // The shared wall cell's tooltip joins both numbers, then the thermogram row for A-02 with
        // its spec name, code, short name, goods name, spec number and count.
        Assert.Contains("[data-position_ids=202,203][data-position_nos=A-02,A-03][title_info=A-02,A-03\n\n货位信息:\nA-02 蓝,L,帽,帽子,S3~6][title=A-02,A-03] (left:171;top:171;background-color:#394388)\n    span \"6\n……\"", output);
        // The detail joins each spec's name and count per line; S2's empty spec_name leaves only
        // its 4.
        Assert.Contains("div[detail_title] \"A-01\"\n    div[detail_text] \"红 9\n  4\"", output);
        // With the show type switched to 1, the request gains color_type and the open wall is
        // fetched again.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.getThermogramData [{\"start_date\":\"2024-05-01\",\"end_date\":\"2024-05-02\",\"warehouse_id\":\"1\",\"zone_id\":\"9\",\"show_type\":1,\"add_show\":0,\"page_num\":0,\"color_type\":0}]\n"
            + "CALL setting.WarehousePosition.queryWallForPos [5,0]", output);
    }

    [Fact]
    public void ThermogramRefusesLegendsOver100AndSumsOrRangesThePositionsCounts()
    {
        // The script tries legend bands of 50 and 60, then 40 and 20 with add_show 2. Next it
        // colours by quantity between 3 and 20.
        var output = Run(Thermo, Then(Search, "set [qp=legend_1] 50", "set [qp=legend_2] 60", "dump [qp=legend_4]", "click #btn_search",
            "set [qp=legend_1] 40", "set [qp=legend_2] 20", "click [btn_add_show=2]", "click #btn_search", "dump #pick_area div[use]",
            "click [name=color_type][value=1]", "set [qp=num_min] 3", "set [qp=num_max] 20", "click #btn_search", "dump #pick_area div[use]", "quit"));
        Assert.DoesNotContain("ERROR", output);
        // The last band is what is left of 100: with the third at its default 30, 100 - 50 - 60 -
        // 30 = -40, shown in red.
        Assert.Contains("input[type=number][qp=legend_4][value=40][defval=40][readonly] = -40.0 {readonly} (color:#FF0000)", output);
        // Bands that add up past 100 are refused with an alert.
        Assert.Contains("ALERT 图例比例录入错误，请不要超过100%", output);
        // The whole transcript has two thermogram fetches, so the refused search sent no request.
        Assert.Equal(2, HostRunner.Count(output, "getThermogramData"));
        // Summed, A-01 has 13 orders and takes the first band.
        Assert.Contains("A-01 S2 4] (width:49px;height:49px;top:0px;left:99px;background-color:#F42823;", output);
        Assert.Contains("A-02 S3 6] (width:49px;height:49px;top:0px;left:149px;background-color:#3245D8;", output);
        // By quantity 3..20: 13 is the darkest, 6 the lightest, and B-01's 2 stays uncoloured.
        Assert.Contains("A-01 S2 4] (width:49px;height:49px;top:0px;left:99px;background-color:#FF0000;", output);
        Assert.Contains("A-02 S3 6] (width:49px;height:49px;top:0px;left:149px;background-color:#FFEEEE;", output);
        // B-01's 2 falls below the quantity minimum of 3, so its cell has no background colour at
        // all.
        Assert.Contains("B-01 S4 2] (width:49px;height:49px;top:124px;left:99px)\n> quit", output);
    }

    [Fact]
    public void PickingAnalysisQueriesPositionsAndShowsThePickedOnesOnOneMap()
    {
        // The script queries positions, asks for the map with none picked and then picks two. It
        // adds a third from a new open of the analysis window, then toggles the version switch and
        // reopens to see it remembered.
        var output = Run(@"'statistic.AdvanceAnalysisStatistic.pickAnalysis': [{'rec_id': 201, 'position_no': 'A-01', 'pick_num': 9},
            {'rec_id': 202, 'position_no': 'A-02', 'pick_num': 6}, {'rec_id': 211, 'position_no': 'B-01', 'pick_num': 2}]",
            "open StockPickAnalyseWindow", "set #warehouse_id 1", "set #zone_id 9", "set #start_date 2024-05-01", "click #btn_search", "click #mnu_pos_dist",
            "check #position_list > tr[rec_id=201]", "check #position_list > tr[rec_id=202]", "click #mnu_pos_dist", "dump #pick_area div[light]",
            "open StockPickAnalyseWindow", "check #position_list > tr[rec_id=211]", "click #mnu_pos_dist", "wait 600", "windows", "dump #pick_area div[light]",
            "open StockPickAnalyseWindow", "click #switch", "click #btn_search", "close", "open StockPickAnalyseWindow", "dump #switch", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The position table is attached to the pickAnalysis query and has a context menu bound to
        // it.
        Assert.Contains("XCALL table#position_list[multiple][style=context-menu: selector(#position_menu)] attach [\"statistic.AdvanceAnalysisStatistic.pickAnalysis\"]", output);
        // This window loads its zone list with -2 as the second argument, where the wall view
        // passed 2.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [1,-2]", output);
        // The query is sent as one JSON string with version false until the switch is clicked.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.pickAnalysis [\"{\\\"start_date\\\":\\\"2024-05-01\\\",\\\"warehouse_id\\\":\\\"1\\\",\\\"zone_id\\\":\\\"9\\\",\\\"version\\\":false}\"]", output);
        // Asking for the map with no position ticked gives this alert and opens nothing.
        Assert.Contains("ALERT 请选择货位", output);
        // Two map requests open the position map only once; the second reuses it.
        Assert.Equal(1, HostRunner.Count(output, "OPEN PickPositionMapWindow"));
        Assert.Contains("WINDOW PickPositionMapWindow \"货位分布\"\n  " + Cell(0, "[light] (width:49px;height:49px;top:0px;left:99px)\n  ") + Cell(0, "[light] (width:49px;height:49px;top:0px;left:149px)\n>"), output);
        // The second choice adds 211 to the same map, which comes to the top.
        Assert.Contains("WINDOW StockPickAnalyseWindow\nWINDOW PickPositionMapWindow current", output);
        Assert.Contains(Cell(1, "[light] (width:49px;height:49px;top:124px;left:99px)"), output);
        // After the switch is clicked the query carries version true.
        Assert.Contains("\\\"version\\\":true}\"]", output);
        // A fresh open of the window shows the switch with 切换旧版 (switch to old version) as its
        // label, so the choice persists.
        Assert.Contains("button#switch \"切换旧版\"\n> quit", output);
    }

    /// <summary>
    /// SC06 is in status 10 with zero material amount and fee; SC07 is in status 20. The check
    /// reply fails SC06.
    /// </summary>
    const string Settle = @"'finance.settle.Process.query': [{'id': 6, 'settle_no': 'SC06', 'status': 10, 'material_amount': '0', 'process_fee': '0'},
            {'id': 7, 'settle_no': 'SC07', 'status': 20, 'material_amount': '5', 'process_fee': '3'}],
        'finance.settle.Process.check': {'json_value': '[{`order_id`:6,`order_no`:`SC06`,`error`:`状态不正确`}]'},
        'finance.settle.Process.submit': {'json_value': '[]'},
        'finance.settle.Process.getDetail': [{'id': 1, 'spec_no': 'G1', 'settle_num': '2', 'cost_price': '3.5', 'stockin_price': '4'}],
        'finance.settle.Process.queryExport': [{'id': 1, 'settle_no': 'SC06', 'process_no': 'SC-P1', 'spec_no': 'G1', 'settle_num': '2'}],
        'setting.PrintTemplate.getAvailableByType': [{'id': 7, 'title': '结算单模板'}],
        'setting.PrintTemplate.get': {'json': '{`width`:100,`height`:30,`nodes`:[{`field`:`settle_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`单号:`,`height`:5}]}', 'is_disabled': 0},
        'finance.settle.Process.getPrintData': {'json_value': '[{`settle_no`:`SC06`}]'}, 'setting.SysSetting.getBatch': {'json_value': '{}'}";

    [Fact]
    public void ProductionSettlementsAreQueriedCheckedWithTheirFailuresListedExportedAndPrinted()
    {
        // The script searches, ticks every row and checks them. It reopens the window to view
        // SC07's detail and export filtered rows, then ticks SC06 as well and prints with template
        // 7 on P1.
        var output = Run(Settle, "open ProcessSettleMgrWindow", "set [qp=settle_no] SC", "set [qp=status] 10", "click #btn_search",
            "check #settle_order_list > tr[rec_id]", "click #btn_check", "dump #error_list", "close",
            "open ProcessSettleMgrWindow", "check #settle_order_list > tr[rec_id=7]", "click #settle_order_list > tr[rec_id=7]", "dump #settle_order_detail_list",
            "click #btn_export", "set [qp=process_no] SC-P1", "click #btn_search", "dump #settle_detail_list", "close",
            "check #settle_order_list > tr[rec_id=6]", "click #btn_print_more", "set #printer_list P1", "set #template_list 7", "click #btn_print", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Only the filled filters are sent, as a JSON string.
        Assert.Contains("CALL finance.settle.Process.query [\"{\\\"settle_no\\\":\\\"SC\\\",\\\"status\\\":\\\"10\\\"}\"]", output);
        // A second confirm appears because a chosen settlement's total is zero. After the check,
        // failures open an error list and the list is queried again.
        Assert.Contains("CONFIRM 确定审核所选结算单吗? -> yes\nCONFIRM 存在总货款为0的结算单，确定审核所选结算单吗? -> yes\nCALL finance.settle.Process.check [\"[6,7]\"]\nOPEN ErrorListWindow\nCALL finance.settle.Process.query", output);
        Assert.Contains("tr[rec_id=6]\n      td[field=order_no][first] \"SC06\"\n      td[field=error] \"状态不正确\"", output);
        Assert.Contains("CALL finance.settle.Process.getDetail [7]", output);
        // The cost_price column header carries a tooltip explaining how that reference cost is
        // used when the total is split by cost price.
        Assert.Contains("td[field=cost_price][hf=cost_price][title=生产单审核时该货品的存货成本，在选择【按成本价比例分摊】总成本及费用时，作为计算分配比例的依据] \"参考成本\"", output);
        Assert.Contains("td[field=stockin_price] \"4\"", output);
        // The export dialog opens modally and queries with an empty filter before any is set.
        Assert.Contains("OPEN ExportProcessSettleWindow modal\nCALL finance.settle.Process.queryExport [\"{}\"]", output);
        Assert.Contains("CALL finance.settle.Process.queryExport [\"{\\\"process_no\\\":\\\"SC-P1\\\"}\"]", output);
        Assert.Contains("td[field=process_no] \"SC-P1\"", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"goods_process_settle\"]", output);
        // Printing renders the template's single node for the print data, then logs the print for
        // both ticked settlements.
        Assert.Contains("PRINT P1 生产结算单 page 1: 单号: SC06\nCALL finance.settle.Process.setPrintLog [\"[6,7]\"]", output);
    }

    [Fact]
    public void OnlyEditedSettlementsAreModifiedAndEachBatchStepNeedsAChoiceAndAYes()
    {
        // The script clicks submit, revert and print with nothing chosen, then opens the context
        // menu for SC07. It double-clicks SC07, declines a submit, and cancels both settlements.
        // It then double-clicks SC06 and finally opens a new settlement.
        var output = Run(Settle, "open ProcessSettleMgrWindow", "click #btn_submit", "click #mnu_revert", "click #btn_print",
            "check #settle_order_list > tr[rec_id=7]", "popup #order_context_menu", "dump #order_context_menu",
            "dblclick #settle_order_list > tr[rec_id=7]", "check #settle_order_list > tr[rec_id=6]", "answer no", "click #btn_submit",
            "answer yes", "popup #order_context_menu", "click #mnu_cancel", "check #settle_order_list > tr[rec_id=6]", "dblclick #settle_order_list > tr[rec_id=6]", "close",
            "click #btn_new", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Submit and revert with no settlement ticked each give this alert.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择结算单"));
        Assert.Contains("ALERT 请选择要打印的生产结算单", output);
        // For SC07 in status 20 only check and revert are enabled in the context menu.
        Assert.Contains("li#mnu_modify {disabled} \"修改\"\n    li#mnu_submit {disabled} \"递交\"\n    li#mnu_check \"审核\"\n    li#mnu_revert \"驳回\"\n    li#mnu_cancel {disabled} \"取消\"", output);
        // Double-clicking a settlement that is not being edited is refused.
        Assert.Contains("ALERT 结算单状态不是'编辑中'", output);
        // Declining the confirm stops the submit, so no submit call appears anywhere.
        Assert.Contains("CONFIRM 确定递交所选结算单吗? -> no\n> answer yes", output);
        Assert.DoesNotContain("Process.submit", output);
        // Cancel is sent for both ticked settlements once confirmed.
        Assert.Contains("CONFIRM 确定取消所选结算单吗? -> yes\nCALL finance.settle.Process.cancel [\"[6,7]\"]", output);
        // Double-clicking the editable SC06 opens the edit window, which loads the amount
        // precision and then the settlement.
        Assert.Contains("OPEN ProcessSettleWindow modal\nCALL setting.SysSetting.get [\"gbl_amount_precision\"]\nCALL finance.settle.Process.get [6]", output);
        // The new button opens the same edit window, giving two opens in all.
        Assert.Equal(2, HostRunner.Count(output, "OPEN ProcessSettleWindow modal"));
    }
}
