/*
 * Scripts the cargo settings window and its sub-windows through HostRunner and asserts on the
 * CALL, ALERT, CONFIRM and dump lines of the output. Run starts every script by opening the window
 * on warehouse 1 and merges the Base replies with each test's own. Zone prepends selecting one
 * zone row, so position actions apply to that zone. E lets long expected JSON be written with
 * backticks.
 */
using Xunit;

// Cargo settings (setting/cargo): zones, positions, districts, special positions, position sizes,
// allocation strategies, the position layout and position printing, from the 货位设置 screen.
public class CargoSettingTests
{
    // Data files are written with ' for " and, inside a json_value, ` for \"; expected calls use ` for \".
    static string E(string s) { return s.Replace("`", "\\\""); }

    /// <summary>
    /// Zone 11 has type 2, zone 12 is the staging zone ZANCUN with type 1, and zone 13 has type 3.
    /// The supply-priority, staging-lock and batch-create tests depend on these types.
    /// </summary>
    const string Base = @"'setting.Warehouse.mine': [{'id': 1, 'name': '一号仓'}, {'id': 2, 'name': '二号仓'}],
        'setting.WarehousePosition.queryZone': [{'rec_id': 11, 'zone_no': 'A', 'name': '拣货A区', 'type': 2, 'warehouse_id': 1},
            {'rec_id': 12, 'zone_no': 'ZANCUN', 'name': '暂存区', 'type': 1, 'warehouse_id': 1},
            {'rec_id': 13, 'zone_no': 'B', 'name': '备货B区', 'type': 3, 'warehouse_id': 1}],
        'setting.WarehousePosition.query': [{'rec_id': 101, 'position_no': 'A-01', 'use_state': 0}, {'rec_id': 102, 'position_no': 'A-02', 'use_state': 1}]";

    /// <summary>
    /// The script gets two fixed leading commands. An empty calls string leaves Base alone;
    /// otherwise the test's replies are joined after a comma into the same calls object.
    /// </summary>
    static string Run(string calls, params string[] script)
    {
        var all = new string[script.Length + 2];
        all[0] = "open CargoSettingWindow";
        all[1] = "set [qp=warehouse_id] 1";
        script.CopyTo(all, 2);
        return HostRunner.Run(HostRunner.Json("{'calls': {" + Base + (calls == "" ? "" : ", " + calls) + "}}"), all);
    }
    /// <summary>
    /// Checking the row and then clicking it both selects the zone and makes it current. Its
    /// positions are then listed, as the zoneid 11 query in the positions test shows.
    /// </summary>
    static string[] Zone(int id, params string[] then)
    {
        var all = new string[then.Length + 2];
        all[0] = "check #zone_list > tr[rec_id=" + id + "]";
        all[1] = "click #zone_list > tr[rec_id=" + id + "]";
        then.CopyTo(all, 2);
        return all;
    }

    [Fact]
    public void ZonesAreListedByWarehouseAndSavedWithTheRelationshipTheirRadiosGive()
    {
        // The new zone C with type 0 is saved with radios strategy78 and autobind1, which
        // insertZone shows as relationship_id 8. Zone 13, loaded with relationship_id 4, shows
        // release value 2 and bind value 4 checked. Picking strategy56 and strategy6 then saves 6.
        // Because of "answer no", the first delete is refused, so deleteZone [11] appears exactly
        // once.
        var output = Run(@"'setting.WarehousePosition.getZone': {'rec_id': 13, 'zone_no': 'B', 'name': 'B', 'type': 3, 'warehouse_id': 1, 'is_disabled': 0, 'relationship_id': 4}",
            "click #btn_add_zone", "set [field=zone_no] C", "set [field=name] C", "set [field=type] 0",
            "click #strategy78", "click #autobind1", "click #btn_save",
            "check #zone_list > tr[rec_id=13]", "click #btn_chg_zone", "dump #strategy34", "dump #strategy4",
            "set [field=is_disabled] 1", "click #strategy56", "click #strategy6", "click #btn_save",
            "check #zone_list > tr[rec_id=11]", "answer no", "click #btn_del_zone", "click #btn_del_zone", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.WarehousePosition.queryZone [\"{\\\"warehouse_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CONFIRM 请确认货区类型是否正确, 添加后不可修改！！ -> yes", output);
        // Fields never set go out as their defaults: aisle_no_len null and is_disabled 0.
        Assert.Contains(E("CALL setting.WarehousePosition.insertZone [\"{`warehouse_id`:1,`type`:0,`zone_no`:`C`,`name`:`C`,`aisle_no_len`:null,`is_disabled`:0,`relationship_id`:8}\"]"), output);
        Assert.Contains("input[type=radio][name=release]#strategy34[value=2] = true {checked}", output);
        Assert.Contains("input[type=radio][name=bind]#strategy4[value=4] = true {checked}", output);
        Assert.Contains("CONFIRM 停用货区将停用该货区所有正在使用的货位！！ -> yes", output);
        Assert.Contains(E("CALL setting.WarehousePosition.updateZone [13,\"{`warehouse_id`:1,`type`:3,`zone_no`:`B`,`name`:`B`,`aisle_no_len`:null,`is_disabled`:1,`relationship_id`:6}\"]"), output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.WarehousePosition.deleteZone [11]"));
    }

    [Fact]
    public void ZoneSaveNeedsABindChoiceAndAShortAisleNumberAndTheStagingZoneIsLocked()
    {
        // The bind alert appears once. The first save, with aisle length 128, stops at the limit
        // of 127. The second, with length 2 and strategy12, still lacks a bind choice, so nothing
        // is inserted. Selecting staging zone 12 switches the bottom tabs to special positions.
        // Editing, adding, printing and importing are then each refused before any backend call.
        var output = Run("",
            "click #btn_add_zone", "set [field=zone_no] C", "set [field=name] C", "set [field=aisle_no_len] 128", "click #btn_save",
            "set [field=aisle_no_len] 2", "click #strategy12", "click #btn_save", "close",
            "check #zone_list > tr[rec_id=12]", "click #zone_list > tr[rec_id=12]", "dump #bottom_tabs > .strip",
            "click #btn_chg_zone", "click #btn_multi_position", "click #btn_zone_print", "click #btn_export", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Equal(1, HostRunner.Count(output, "ALERT 请选择移位时默认货位配置"));
        Assert.Contains("ALERT 过道编号长度不能超过127", output);
        Assert.DoesNotContain("insertZone", output);
        Assert.Contains("CALL setting.WarehouseSpecialPosition.querySpecialPosition [1]", output);
        Assert.Contains("div[panel=zone_position]#zone_position (display:none)", output);
        Assert.Contains("div[panel=special_position]#special_position {current} (display:block)", output);
        Assert.Contains("ALERT 暂存区无法修改", output);
        Assert.Contains("ALERT 暂存区无法添加货位", output);
        Assert.Contains("ALERT 暂存区无法打印货位", output);
        Assert.Contains("ALERT 暂存区无法导入货位分布", output);
        Assert.DoesNotContain("getPrintDataCountByZoneId", output);
    }

    [Fact]
    public void PositionsOfTheChosenZoneAreAddedEditedAndDisabled()
    {
        // The add dialog first flags the empty required position code. The edit dialog loads
        // getPosition, whose position_goods_type 0 shows as the one_to_one radio. Disabling all
        // checked rows returns failures, which are listed in the error table.
        var output = Run(@"'setting.WarehousePosition.getSubZoneList': [{'id': 5, 'no': 'S1'}, {'id': 6, 'no': 'S2'}],
            'setting.WarehousePosition.getPosition': {'position_no': 'A-01', 'sort_no': '1', 'sub_zone_id': 6, 'row': 1, 'column': 2, 'layer': 3, 'position_goods_type': 0},
            'setting.WarehousePosition.disable': [{'id': 101, 'no': 'A-01', 'error': '货位有库存'}]",
            Zone(11, "check #show_disabled", "click #btn_add_position", "click #btn_save", "set [field=position_no] B-01", "set [field=sub_zone_id] 6",
                "click #btn_save", "check #position_list > tr[rec_id=101]", "click #btn_edit_position", "dump #one_to_one",
                "set [field=sort_no] 9", "click #btn_save", "check #position_list > tr[rec_id]", "click #li_disable_pos", "dump #error_list", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains(E("CALL setting.WarehousePosition.query [\"{`zoneid`:11,`warehouseid`:1,`use_state`:1,`showtoassign`:false}\"]"), output);
        Assert.Contains("INVALID input[type=text][field=position_no][required]", output);
        // Unset row, column and layer are sent as null, and a new position defaults
        // position_goods_type to 1.
        Assert.Contains(E("CALL setting.WarehousePosition.create [\"{`position_no`:`B-01`,`sort_no`:``,`sub_zone_id`:6,`row`:null,`column`:null,`layer`:null,`warehouse_id`:1,`zone_id`:11,`position_goods_type`:1}\"]"), output);
        Assert.Contains("#one_to_one[value=0] = true {checked}", output);
        // The update keeps the loaded values, adds position_id 101 and sends the edited sort_no as
        // the string "9".
        Assert.Contains(E("CALL setting.WarehousePosition.update [\"{`position_no`:`A-01`,`sort_no`:`9`,`sub_zone_id`:6,`row`:1,`column`:2,`layer`:3,`position_id`:101,`position_goods_type`:0}\"]"), output);
        Assert.Contains("CALL setting.WarehousePosition.disable [\"[101,102]\"]", output);
        Assert.Contains("td[field=no][first] \"A-01\"", output);
        Assert.Contains("td[field=error] \"货位有库存\"", output);
    }

    [Fact]
    public void PriorityAisleAndRelationshipChangesGoToTheSelectedPositionsOnlyWhenValid()
    {
        // Supply priority is refused because zone 11 is type 2, not the stock-up zone. Picking
        // priority "5x" is refused as not an integer, and 3 is accepted. The aisle window, opened
        // directly with ids, flags an empty aisle number and sends "07" as a string, keeping the
        // leading zero.
        var output = Run("", Zone(11,
            "check #position_list > tr[rec_id]", "click #li_supply_priority", "click #li_position_priority", "set edit 5x", "click #btn_ok",
            "click #li_identical_position_priority", "set edit 3", "click #btn_ok",
            "open AisleNoModifyWindow [101,102]", "click #btn_save", "set #aisle_no 07", "click #btn_save",
            "check #position_list > tr[rec_id]", "click #li_position_relationship", "click #one_to_one", "click #btn_save", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 只有备货区的货位，可以设置补货优先级", output);
        Assert.Contains("ALERT 货位拣货优先级只可以是整数", output);
        Assert.DoesNotContain("batchModifySupplyingPriority", output);
        Assert.Contains("CALL setting.WarehousePosition.batchModifyPickingPriority [\"[101,102]\",3,1]", output);
        Assert.Contains("INVALID input[type=text]#aisle_no[field=aisle_no][required]", output);
        Assert.Contains("CALL setting.WarehousePosition.modifyAisleNo [\"[101,102]\",\"07\"]", output);
        Assert.Contains("CALL setting.WarehousePosition.batchModifyPositionRelationship [\"[101,102]\",0]", output);
    }

    [Fact]
    public void BatchCreatePreviewsTheLastCodeAndCountAndSendsTheRowsInReverse()
    {
        // Addresses the widget in row n, column m of the rule table, followed by the value to
        // type.
        const string row = "\"#rule > tr:nth-child({0}) > td:nth-child({1}) widget\" {2}";
        var output = Run(@"'setting.WarehousePosition.getZone': {'json_value': '{`name`:`备货B区`}'}, 'setting.WarehousePosition.allSize': [{'id': 1, 'name': '小'}]",
            Zone(13, "click #btn_multi_position", "dump #zone_name",
                "set " + string.Format(row, 2, 1, "A"), "set " + string.Format(row, 2, 2, "a"), "set " + string.Format(row, 2, 3, "c"),
                "set " + string.Format(row, 3, 1, "-"), "set " + string.Format(row, 3, 2, "1"), "set " + string.Format(row, 3, 3, "12"),
                "set " + string.Format(row, 3, 4, "3"), "dump #tip", "set #position_size 1", "click #btn_save", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("input[type=text]#zone_name[readonly] = 备货B区", output);
        // The preview shows the last code and the count. Prefix A with letters a to c gives Ac.
        // Separator - with numbers 1 to 12 at width 3 gives -012. The count is 3 letters times 12
        // numbers, 36.
        Assert.Contains("div#tip \"Ac-012　　　个数:36\"", output);
        Assert.Contains("CONFIRM 即将生成36个货位，请仔细核查输入是否正确，确认立即生成? -> yes", output);
        // The rule rows arrive in reverse, the numeric row first. The letter range a to c is sent
        // as 65 and 67, the character codes of A and C. The chosen size 1 is the last argument.
        Assert.Contains("CALL setting.WarehousePosition.batchCreate [13,\"[[\\\"-\\\",\\\"1\\\",\\\"12\\\",3,true],[\\\"A\\\",\\\"65\\\",\\\"67\\\",0,false]]\",1]", output);
    }

    [Fact]
    public void BatchCreateRefusesIncompleteReversedOrTooLargeRules()
    {
        const string row = "\"#rule > tr:nth-child({0}) > td:nth-child({1}) widget\" {2}";
        // Each save meets the next refusal: no rule rows filled, then an end without a start, then
        // start 10 above end 9, then a missing end. The last, 1 to 200 times 1 to 60, makes 12000
        // positions, above the 10000 limit. The table's third row is reported as row 2.
        var output = Run(@"'setting.WarehousePosition.getZone': {'json_value': '{`name`:`B`}'}",
            Zone(13, "click #btn_multi_position", "click #btn_save",
                "set " + string.Format(row, 3, 3, "9"), "click #btn_save",
                "set " + string.Format(row, 3, 2, "10"), "dump #tip", "click #btn_save",
                "set " + string.Format(row, 3, 2, "1"), "set " + string.Format(row, 3, 3, ""), "click #btn_save",
                "set " + string.Format(row, 3, 3, "200"), "set " + string.Format(row, 4, 2, "1"), "set " + string.Format(row, 4, 3, "60"), "click #btn_save", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 货架选择行数不得小于1", output);
        Assert.Contains("ALERT 请设置起始值", output);
        Assert.Contains("div#tip \"终止数值必须大于起始数值\"", output);
        Assert.Contains("ALERT 第2行起始数值要小于终止数值", output);
        Assert.Contains("ALERT 第2行填写不全", output);
        Assert.Contains("ALERT 批量创建货位一次不能超过10000个", output);
        Assert.DoesNotContain("batchCreate", output);
    }

    [Fact]
    public void DistrictsArePickedForPositionsAndManagedPerWarehouse()
    {
        // Choosing a supply district for position 102 opens a picker with type fixed at 1. With
        // both districts checked, choosing is refused, and choosing none clears after a confirm.
        // In the manager, a new district is sent with open_flag manage and type 1. An edited one,
        // loaded as type 2, keeps type 2, gets district_id 31 and has its zone select disabled.
        var output = Run(@"'setting.WarehousePosition.getZoneList': [{'id': 11, 'name': 'A'}, {'id': 13, 'name': 'B'}],
            'setting.WarehouseDistrict.query': [{'rec_id': 31, 'district_no': 'P1', 'district_type': 2}, {'rec_id': 32, 'district_no': 'P2', 'district_type': 2}],
            'setting.WarehouseDistrict.getDistrict': {'json_value': '{`warehouse_id`:1,`warehouse_name`:`一号仓`,`zone_id`:13,`district_type`:2,`district_no`:`P1`}'}",
            Zone(13, "check #position_list > tr[rec_id=102]", "click #li_modify_supply_district_no", "dump #type", "check #district_list > tr[rec_id]", "click #btn_choose_district", "click #btn_no_choose",
                "click #btn_manage_district", "dump #warehouse_name", "click #btn_add_district", "set #zone_list 13", "set #district_no R1", "click #btn_save",
                "check #district_list > tr[rec_id=31]", "click #btn_chg_district", "dump #zone_list", "set #district_no P9", "click #btn_save", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.WarehouseDistrict.query [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"zone_id\\\":\\\"13\\\",\\\"district_type\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("select#type[qp=district_type][disabled=disabled] = 1", output);
        Assert.Contains("ALERT 请指定一个片区", output);
        Assert.Contains("CONFIRM 确定清空片区吗？ -> yes", output);
        // The flag 0 clears the district, and the trailing 1 is the district type the picker was
        // fixed to.
        Assert.Contains("CALL setting.WarehousePosition.batchModifyDistrictNo [\"[102]\",0,1]", output);
        Assert.Contains("input[type=text]#warehouse_name[readonly] = 一号仓", output);
        Assert.Contains(E("CALL setting.WarehouseDistrict.createOrUpdate [\"{`warehouse_id`:1,`warehouse_name`:`\\\\u4e00\\\\u53f7\\\\u4ed3`,`open_flag`:`manage`,`zone_id`:13,`type`:1,`district_no`:`R1`}\"]"), output);
        Assert.Contains("select#zone_list = 13 {disabled}", output);
        Assert.Contains(E("CALL setting.WarehouseDistrict.createOrUpdate [\"{`district_id`:31,`warehouse_id`:1,`warehouse_name`:`\\\\u4e00\\\\u53f7\\\\u4ed3`,`zone_id`:13,`type`:2,`district_no`:`P9`}\"]"), output);
    }

    [Fact]
    public void SpecialPositionsAreListedForTheWarehouseAndTheirTypeChanged()
    {
        // Special positions are queried per warehouse, and zone_type 6 is shown with the staging
        // label. Both new and edited entries go to update as warehouse, position id and type. In
        // edit mode the position id is disabled, so the save resends -3 and its type 6 unchanged.
        var output = Run(@"'setting.WarehouseSpecialPosition.query': [{'rec_id': -3, 'position_id': -3, 'position_no': 'ZC-01', 'zone_type': 6}]",
            "click #btn_special_position", "dump #special_position_info", "click #btn_new_special_position", "set #position_id -5", "set #zone_type 5", "click #btn_save",
            "check #special_position_info > tr[rec_id]", "click #btn_chg_special_position", "dump #position_id", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.WarehouseSpecialPosition.query [\"{\\\"warehouse_id\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("td[field=zone_type] \"暂存区\"", output);
        Assert.Contains("CALL setting.WarehouseSpecialPosition.update [1,-5,5]", output);
        Assert.Contains("input[type=number]#position_id = -3 {disabled}", output);
        Assert.Contains("CALL setting.WarehouseSpecialPosition.update [1,-3,6]", output);
    }

    [Fact]
    public void PositionSizesAreAddedAndSetOnTheSelectedPositions()
    {
        // Saving unchanged sizes raises an alert. The two added rows are typed in table rows 3 and
        // 4 and sent with id 0. A size menu click without a checked position raises an alert;
        // after position 101 is checked, the menu value 2 is sent as the size id.
        var output = Run(@"'setting.WarehousePosition.allSize': [{'rec_id': 2, 'name': 'S'}]",
            Zone(11, "click #btn_position_size", "click #btn_save", "click #btn_add", "click #btn_add", "set \"#position_size_list > tr:nth-child(3) widget\" XL",
                "set \"#position_size_list > tr:nth-child(4) widget\" XXL", "click #btn_save",
                "click #mnu_position_size > li[value=2]", "check #position_list > tr[rec_id=101]", "click #mnu_position_size > li[value=2]", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 没有修改,无需保存", output);
        Assert.Contains("CALL setting.WarehousePosition.saveSize [\"[[0,\\\"XL\\\"],[0,\\\"XXL\\\"]]\"]", output);
        Assert.Contains("ALERT 请选择货位", output);
        Assert.Contains("CALL setting.WarehousePosition.setSize [\"[101]\",2]", output);
    }

    [Fact]
    public void StrategyRowsSwapPrioritiesAndSaveTheirOrderNames()
    {
        const string rows = @"[{'priority': 1, 'alloc_position_strategy_name': '货位编号', 'alloc_position_strategy_type': 1, 'order_type': 1},
            {'priority': 2, 'alloc_position_strategy_name': '库存', 'alloc_position_strategy_type': 2, 'order_type': 0}]";
        // Both lists start from the same rows, but the supply copy gives 库存 order_type -1. Moving
        // up with no row checked raises an alert. Moving priority 2 up puts 库存 first. The widget
        // then set to 1 belongs to 库存 and turns its order_type 0 into 1. The type is sent as a
        // string.
        var output = Run("'setting.Warehouse.getAllocPositionStrategySequence': " + rows + ", 'setting.Warehouse.getSupplyAllocPositionStrategySequence': " + rows.Replace("'order_type': 0", "'order_type': -1"),
            Zone(13, "click #alloc_position_strategy", "click #btn_strategy_moveup", "check #alloc_position_strategy_list > tr[data-priority=2]",
                "click #btn_strategy_moveup", "set \"#alloc_position_strategy_list > tr[data-priority=1] widget\" 1", "click #btn_save_strategy_sequence",
                "click div[panel=supply_alloc_position_strategy]", "check #supply_alloc_position_strategy_list > tr[data-priority=1]",
                "click #btn_supply_strategy_movedown", "click #btn_save_supply_strategy_sequence", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.Warehouse.getAllocPositionStrategySequence [1,13,0]", output);
        Assert.Contains("ALERT 请选择行！", output);
        // 库存 moved up takes priority 1; its order 1 is descending (由多到少) in the allocation list.
        Assert.Contains(E("CALL setting.Warehouse.updateAllocPositionStrategySequence [\"[{`warehouse_id`:1,`zone_id`:13,`alloc_position_strategy_name`:`\\\\u5e93\\\\u5b58`,`alloc_position_strategy_type`:`2`,`order_name`:`\\\\u7531\\\\u591a\\\\u5230\\\\u5c11`,`order_type`:1,`priority`:1},{`warehouse_id`:1,`zone_id`:13,`alloc_position_strategy_name`:`\\\\u8d27\\\\u4f4d\\\\u7f16\\\\u53f7`,`alloc_position_strategy_type`:`1`,`order_name`:`\\\\u7531\\\\u5927\\\\u5230\\\\u5c0f`,`order_type`:1,`priority`:2}]\"]"), output);
        // In the supply list, moving 货位编号 down from priority 1 swaps the two rows and keeps each
        // row's order_type.
        Assert.Contains("CALL setting.Warehouse.getSupplyAllocPositionStrategySequence [1,13]", output);
        // In the supply list 1 is ascending (由小到大) and -1 descending (由多到少).
        Assert.Contains(E("CALL setting.Warehouse.updateSupplyAllocPositionStrategySequence [\"[{`warehouse_id`:1,`zone_id`:13,`alloc_position_strategy_name`:`\\\\u5e93\\\\u5b58`,`alloc_position_strategy_type`:`2`,`order_name`:`\\\\u7531\\\\u591a\\\\u5230\\\\u5c11`,`order_type`:-1,`priority`:1},{`warehouse_id`:1,`zone_id`:13,`alloc_position_strategy_name`:`\\\\u8d27\\\\u4f4d\\\\u7f16\\\\u53f7`,`alloc_position_strategy_type`:`1`,`order_name`:`\\\\u7531\\\\u5c0f\\\\u5230\\\\u5927`,`order_type`:1,`priority`:2}]\"]"), output);
    }

    // Zone 13 is 20 x 10; sub-zone S1 has 3 rows (an aisle after the first) of 4 columns and 1 layer; R1-01, R1-02
    // and R2-01 are placed, the other R<row>-<column> positions and ZC1 are not.
    const string Layout = @"'setting.WarehousePosition.getZoneDist': {'json_value': '{`width`:20,`length`:10,`positions`:{`R1-01`:201,`R1-02`:202,`R1-03`:203,`R1-04`:204,`R2-01`:211,`R2-02`:212,`R3-01`:221,`R3-02`:222,`ZC1`:299},`sub_zones`:[{`id`:5,`no`:`S1`,`direction`:1,`shelf_dir`:1,`rows`:3,`columns`:4,`layers`:1,`row_space`:1.5,`shelf_length`:1.0,`shelf_width`:1.0,`x`:2,`y`:0,`close_entry`:2,`positions`:[[201,0,0,0],[202,0,1,0],[211,1,0,0]]}]}'}";

    [Fact]
    public void LayoutFillsAPickedRangeOfARowFromTwoSampleCodesAndSavesTheMovedPositions()
    {
        // Double-clicking row 0 opens the row editor, and slots 3 and 4 pick the range. Find lists
        // the two sample codes, and OK fills them in. Closing with unsaved changes is refused
        // once, then a save succeeds and the close goes through.
        var output = Run(Layout, Zone(13, "click #li_pos_layout", "dump #zone",
            "dblclick div[row=0]", "click #arow div[pos]:nth-child(3)", "click #arow div[pos]:nth-child(4)",
            "set #edit_first_position R1-03", "set #edit_second_position R1-04", "click #btn_find", "dump #positions", "click #btn_ok",
            "dump #arow", "answer no", "close", "click #btn_save", "close", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.WarehousePosition.getZoneDist [13,1]", output);
        // 996 x 496 px hold the 20 x 10 zone at 49.6 px a unit; S1 starts 2 units in and is 4 units wide, 1+1.5+2 deep.
        Assert.Contains("div#zone (height:496px;width:992px)", output);
        Assert.Contains("div[subzone=5][close_right] (left:100px;top:1px;width:196px;height:221px)", output);
        // Row 1 sits 124px down: one shelf unit plus the 1.5-unit aisle is 2.5 units at 49.6 px.
        // Rows 0 and 1 are part filled, with two and one of four placed, and row 2 is empty.
        Assert.Contains("div[row=0][subzone_id=5][title=1][status=part] (left:0px;top:0px;width:198px;height:48px)", output);
        Assert.Contains("div[row=1][subzone_id=5][title=2][status=part] (left:0px;top:124px;width:198px;height:48px)", output);
        Assert.Contains("div[row=2][subzone_id=5][title=3][status=empty]", output);
        Assert.Contains("div#positions\n    div \"R1-03\"\n    div \"R1-04\"\n", output);
        Assert.Equal(4, HostRunner.Count(output, "div[pos][filled"));
        Assert.Contains("CONFIRM 修改还没保存,确定放弃并退出吗? -> no\nCLOSE refused PositionLayoutWindow", output);
        // Each entry is position id, sub-zone 5, row, column and layer, counted from 0. Only 203
        // and 204, placed in this run, are sent.
        Assert.Contains("CALL setting.WarehousePosition.savePositionLayout [\"[[203,5,0,2,0],[204,5,0,3,0]]\"]", output);
        Assert.Contains("ALERT 保存成功\n> close\nCLOSE PositionLayoutWindow", output);
    }

    [Fact]
    public void SmartInputChecksTheSampleCodesAndStopsAtTheLastOneAndTheSideViewContinuesTwoRows()
    {
        // Clicking slot 1, which holds R1-01, prefills the first code. Find then checks in order:
        // an empty first code, the unknown code X9, and ZC1, which exists but has the wrong
        // format. R1-01, R1-02 and last R1-03 give 3 positions. Escape leaves the row editor, and
        // the side view's slots 1 and 2 pick two rows to continue the pattern.
        var output = Run(Layout, Zone(13, "click #li_pos_layout", "dblclick div[row=0]", "click #arow div[pos]:nth-child(1)", "click #arow div[pos]:nth-child(4)",
            "dump #edit_first_position", "set #edit_first_position ", "click #btn_find", "set #edit_first_position X9", "click #btn_find",
            "set #edit_first_position R1-01", "set #edit_second_position ZC1", "click #btn_find",
            "set #edit_second_position R1-02", "set #edit_last_position R1-03", "click #btn_find", "dump #tip", "click #btn_ok", "dump #arow",
            "key body Escape", "dblclick div[subzone]", "click #side div[spos]:nth-child(1)", "click #side div[spos]:nth-child(2)", "click #btn_save", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("input[type=text]#edit_first_position = R1-01", output);
        Assert.Contains("ALERT 请填写第一个货位", output);
        Assert.Contains("ALERT 货位\"X9\"不存在", output);
        Assert.Contains("ALERT 货位格式不正确", output);
        Assert.Contains("div#tip \"货位数: 3\"", output);
        // Three codes over four slots take columns 1, 3 and 4 (R1-02 moves to column 3) and column 2 is left empty.
        Assert.Contains("div[pos] (width:50px;height:50px)\n        text \"2\"", output);
        Assert.Equal(3, HostRunner.Count(output, "div[pos][filled=false]"));
        Assert.Contains("CONFIRM 将自动填充所选行，请确认! -> yes", output);
        // One position is filled: R3-01 (221) goes to row 2, column 0, following the first row's
        // pattern.
        Assert.Contains("ALERT 完成1个货位填充", output);
        // The save holds every position placed by both fills, including 201, which kept its slot.
        Assert.Contains("CALL setting.WarehousePosition.savePositionLayout [\"[[201,5,0,0,0],[202,5,0,2,0],[203,5,0,3,0],[221,5,2,0,0]]\"]", output);
    }

    [Fact]
    public void PositionsOfTheSelectedZonesArePrintedWithTheChosenTemplate()
    {
        // Its own queryZone replaces Base, so it calls HostRunner directly. Printing with no zone
        // checked raises an alert. Checking both zones sends their ids together, and the
        // template's single node prints each position's code after its label.
        var output = HostRunner.Run(HostRunner.Json(@"{'printers': ['P1'], 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},
            'setting.WarehousePosition.queryZone': [{'rec_id': 11, 'zone_no': 'A', 'type': 2, 'warehouse_id': 1}, {'rec_id': 13, 'zone_no': 'B', 'type': 3, 'warehouse_id': 1}],
            'setting.WarehousePosition.getPrintDataCountByZoneId': {'json_value': '2'},
            'setting.PrintTemplate.getAvailableByType': [{'id': 7, 'title': 'T'}],
            'setting.PrintTemplate.get': {'json': '{`width`:60,`height`:20,`nodes`:[{`field`:`position_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`货位:`,`height`:5}]}', 'is_disabled': 0},
            'setting.WarehousePosition.getPrintDataByZoneId': {'json_value': '[{`position_no`:`A-01`},{`position_no`:`B-01`}]'}}}"),
            "open CargoSettingWindow", "click #btn_zone_print", "check #zone_list > tr[rec_id]", "click #btn_zone_print_more",
            "set #printer_list P1", "set #template_list 7", "click #btn_print", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择货区", output);
        // The count query gets all checked zone ids as one JSON array string.
        Assert.Contains("CALL setting.WarehousePosition.getPrintDataCountByZoneId [\"[11,13]\"]", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"position\"]", output);
        Assert.Contains("PRINT P1 货位打印 page 1: 货位: A-01\nPRINT P1 货位打印 page 1: 货位: B-01\nALERT 打印完成", output);
    }

    [Fact]
    public void ZoneToolsSearchByImportedCodesExportImportAndOpenTheShelfDesigner()
    {
        // Searching by imported codes sends position_no as sort_no, with the typed codes as a list
        // and use_state -2. Export opens a modal task window, which the two closes dismiss.
        var output = Run(@"'system.Core.buildUrl': {'json_value': '`http://127.0.0.1/setting/shelf?zone_id=13`'}",
            Zone(13, "click #btn_search_by_sort_no", "set #src_tids 7", "click #btn_save", "click #btn_export", "close", "close",
                "click [import_code=position_dist] button", "click #li_design_shelf", "close", "click #li_design_shelf_in_browser", "click #li_calc_distance", "quit"));
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains(E("CALL setting.WarehousePosition.query [\"{`zoneid`:13,`warehouseid`:1,`use_state`:-2,`showtoassign`:false,`position_no`:`sort_no`,`position_no_values`:[`7`]}\"]"), output);
        Assert.Contains("CALL setting.WarehousePosition.exportPositionDistribution [13]\nOPEN ExportTaskWindow modal", output);
        // The import confirm names the current zone B, and the import then receives zone id 13.
        Assert.Contains("CONFIRM 确定导入货位分布到货区\"B\"吗? -> yes\nXCALL div[import_code=position_dist] import [[13]]", output);
        Assert.Contains("CALL system.Core.buildUrl [\"/setting/shelf?zone_id=13\",null,1]", output);
        // buildUrl is called with the relative shelf path, null and 1. The designer navigates the
        // host browser to the returned URL, while the in-browser item hands the same URL to the
        // shell.
        Assert.Contains("HOST WebBrowser.Navigate http://127.0.0.1/setting/shelf?zone_id=13", output);
        Assert.Contains("SHELL http://127.0.0.1/setting/shelf?zone_id=13", output);
        Assert.Contains("CALL setting.WarehousePosition.buildTopologyDistance [13]\nALERT 刷新成功", output);
    }
}
