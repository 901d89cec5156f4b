/*
 * Drives the position optimize windows through HostRunner.Run with scripted user commands and
 * canned server replies, then reads the text transcript for the server calls, alerts,
 * confirmations and windows that each step must produce. All four tests share the Data replies,
 * and a reply listed under a bare method name answers every call to that method. The order list,
 * the order editor, the settings wizard and the heat setting each start from their own open
 * command, so every test depends only on its own command sequence.
 */
using Xunit;

// Position optimize (stock/position_optimize): the optimize order list (search, cancel with its
// failure list, forced finish), the order editor (one-click optimize and save), the settings wizard
// (goods heat, layout, swap) and the position heat setting.
public class SoDPositionOptimizeTests
{
    /// <summary>
    /// Canned replies keyed by server method. The query reply holds order 7 at status 40, which is
    /// the row the list test cancels and then force-finishes. batchCancel reports order 7 as
    /// failed, which is why an error list opens. The zone list offers only zone 5. The settings and
    /// ABC replies carry the 14 and the 4 that the wizard test reads back.
    /// </summary>
    const string Data = @"{'calls': {
        'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}],
        'wms.PositionOptimize.query': [{'rec_id': 7, 'optimize_no': 'TY7', 'status': 40, 'warehouse_id': 2}, {'rec_id': 8, 'optimize_no': 'TY8', 'status': 20}],
        'wms.PositionOptimize.batchCancel': [{'id': 7, 'no': 'TY7', 'error': '调优中不能取消'}],
        'setting.WarehousePosition.getZoneList': [{'zone_id': 5, 'zone_name': '拣货区A'}],
        'wms.PositionCapacity.isDefaultPositionOneToOne': {'json_value': 'true'},
        'wms.PositionOptimize.getPendingOptimizeGoods': [{'rec_id': 1, 'position_id': 11, 'spec_id': 21, 'goods_sales': 3, 'optimize_position_id': 12, 'optimize_spec_id': 22, 'optimize_goods_sales': 9}],
        'setting.SysSetting.getBatch': {'json_value': '{`position_optimize_indicator_value_range`: `14`}'},
        'wms.PositionOptimize.goodsABCNumQuery': {'json_value': '{`a_hot_goods_num`: 4, `b_hot_goods_num`: 5, `c_hot_goods_num`: 6}'},
        'setting.WarehousePosition.positionHotNumQuery': {'json_value': '{`a_hot_positions_num`: 1}'},
        'setting.WarehousePosition.queryPositionHot': [{'rec_id': 31, 'position_no': 'A-01'}, {'rec_id': 32, 'position_no': 'A-02'}]}}";

    [Fact]
    public void OrderListCancelsWithItsFailureListAndForceFinishesAnOrderStillOptimizing()
    {
        // The status filter is 40 and no warehouse is chosen, so the query sends warehouse_id as
        // the string 0. Row 7 stays checked after the error list is closed, so the finish button
        // acts on it.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PositionOptimizeQueryWindow", "set [qp=status] 40", "click #btn_search",
            "check #optimize_order_list>tr[rec_id=7]", "click #btn_do_cancel", "close", "click #btn_finish", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.PositionOptimize.query [\"{\\\"warehouse_id\\\":\\\"0\\\",\\\"status\\\":\\\"40\\\"}\"]", output);
        // The newline in the expected text fixes the order of events: the failure list opens right
        // after batchCancel returns.
        Assert.Contains("CALL wms.PositionOptimize.batchCancel [\"[7]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("CONFIRM 调优单未完成，是否强制完成？ -> yes\nCALL wms.PositionOptimize.batchFinish [\"[7]\"]", output);
    }

    [Fact]
    public void EditorNeedsAZoneThenOptimizesAndSavesTheNewOrder()
    {
        // Choosing warehouse 2 loads its zones. The first optimize click has no zone yet and must
        // be refused before any optimize call is made.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PositionOptimizeQueryWindow", "click #btn_create", "set #warehouse_list 2",
            "click #btn_optimize", "set #zone_id 5", "click #btn_optimize", "set #remark r1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [2,2]\n> click #btn_optimize\nALERT 请选择拣货区", output);
        Assert.Contains("CALL wms.PositionCapacity.isDefaultPositionOneToOne [2,5]\nCALL wms.PositionOptimize.getPendingOptimizeGoods [2,5]", output);
        // The new order is sent with an empty optimize_no, operator 0 and the typed remark. The
        // pending goods rows follow it, and the first row carries goods_sales 3 from the canned
        // reply.
        Assert.Contains("CALL wms.PositionOptimize.create [\"{\\\"optimize_no\\\":\\\"\\\",\\\"warehouse_id\\\":2,\\\"zone_id\\\":5,\\\"operator_id\\\":0,\\\"remark\\\":\\\"r1\\\"}\",\"[{\\\"goods_sales\\\":\\\"3\\\"", output);
        Assert.Contains("ALERT 保存成功", output);
    }

    [Fact]
    public void SettingsWizardSavesChangedKeysStepByStep()
    {
        // Each wizard step saves only the keys it changed. Here the value range goes from 14 to
        // 30, and the next step writes it before the layout window opens.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PositionOptimizeWindow", "set #warehouse_list 2", "set #zone_id 5",
            "click #btn_optimize_setting", "wait 5", "dump [key=position_optimize_indicator_value_range]", "set [key=position_optimize_indicator_value_range] 30",
            "click #get_goods_abc_analysis", "click #goods_hot_next", "wait 5", "dump #a_hot_goods_num", "click #calculate_layout", "click #positions_setting_next",
            "set [key=position_optimize_exclude_goods] G1", "click #positions_setting_swap_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("[key=position_optimize_indicator_value_range][value=7] = 14", output);
        // The ABC analysis already uses the edited 30, with reference indicator 1, before anything
        // is saved.
        Assert.Contains("CALL wms.PositionOptimize.getGoodsABCAnalysisSales [\"{\\\"warehouse_id\\\":2,\\\"position_optimize_hot_classify_reference_indicator\\\":1,\\\"position_optimize_indicator_value_range\\\":30,", output);
        Assert.Contains("CALL setting.SysSetting.set [\"position_optimize_indicator_value_range\",\"30\",\"system\"]\nOPEN PositionOptimizeSettingLayoutWindow modal", output);
        Assert.Contains("span#a_hot_goods_num \"4\"", output);
        Assert.Contains("CALL wms.PositionOptimize.calculateLayout [2,5]", output);
        Assert.Contains("CALL wms.PositionOptimize.set [\"position_optimize_exclude_goods\",\"G1\",\"排除商品\"]", output);
    }

    [Fact]
    public void HeatSettingNeedsAGradeAndSavesTheChosenPositions()
    {
        // Saving an empty list is refused first. After the search, a checked position is also
        // refused while no grade is chosen, so grade b must be set before the batch select takes
        // effect.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PositionsHotSettingWindow", "click #position_hot_save", "click #btn_search",
            "check #position_hot_list>tr[rec_id=31]", "click #batch_select", "set #position_hot_classify_tree b",
            "check #position_hot_list>tr[rec_id=31]", "click #batch_select", "click #position_hot_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 列表没有数据，无需保存", output);
        Assert.Contains("ALERT 请先选择左边的货位热度分类!", output);
        // Only position 31 was selected, so the saved list holds that single row with grade b,
        // even though the search also returned 32.
        Assert.Contains("CALL setting.WarehousePosition.batchModifyPositionHot [\"[{\\\"rec_id\\\":31,\\\"position_hot\\\":\\\"b\\\"}]\"]", output);
    }
}
