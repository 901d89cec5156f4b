/*
 * Each test opens a warehouse or logistics settings window through HostRunner.Run with canned
 * server answers and a command script. It then checks the returned output for the exact calls,
 * alerts, window openings and closings, and element dumps. The shared Warehouses answer lists
 * warehouses 1 and 2 of type 1 and a disabled warehouse 3 of type 3, with priorities 10, 20 and
 * 30. AuthHeader feeds both authorization header calls. Many scripts first try a save that must be
 * refused and then a valid one, and a Count of 1 checks that only the valid save reached the
 * server.
 */
using Xunit;

// The warehouse settings (setting/warehouse): the warehouse list with its outbound, pick group and zone
// processes, the warehouse editor, its authorization, mapping, WMS logistics, warehouse download, the WMS
// stock detail switch, and the logistics editor that stands in the same file.
public class WarehouseSettingTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    const string Warehouses = "'setting.Warehouse.query': [{'rec_id': 1, 'name': '主仓', 'type': 1, 'is_disabled': 0, 'priority': 10},"
        + " {'rec_id': 2, 'name': '二仓', 'type': 1, 'is_disabled': 0, 'priority': 20}, {'rec_id': 3, 'name': '奇门仓', 'type': 3, 'is_disabled': 1, 'priority': 30}]";

    /// <summary>
    /// Warehouse 2 is selected and its outbound process loaded. Saving without a change only
    /// alerts, while a changed overweight value of 0.5 is saved. The copy menu then needs a target
    /// warehouse before it copies warehouse 2's process to warehouse 5.
    /// </summary>
    [Fact]
    public void WarehouseListSavesTheOutboundProcessOfTheCheckedWarehouseAndCopiesItToOthers()
    {
        // The base config answers critical type 1 and overweight 0.2, and the inner warehouse list
        // offers 1 and 5 as copy targets.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ","
            + "'setting.Warehouse.getWarehouseBaseConfig': {'json_value': '{`stockout_examine_goods`:1,`stockout_examine_auto_consign`:0,`stockout_examine_logistics_sync`:0,"
            + "`stockout_weight_goods`:1,`stockout_weight_auto_consign`:0,`stockout_weight_logistics_sync`:0,`stockout_examine_before_weight`:1,`stockout_pick_before_sort`:0,"
            + "`stockout_alarm_weight_exceed_range`:true,`stockout_print_logistics_before_consign`:false,`stockout_weight_forbid`:false,`stockout_weight_forbid_type`:0,"
            + "`stockout_alarm_weight_exceed_type`:1,`stockout_weight_critical`:`1.5`,`stockout_weight_critical_type`:1,`stockout_weight_over`:`0.2`,`stockout_weight_low`:`0.1`,"
            + "`stockout_weight_percent_over`:`10`,`stockout_weight_percent_low`:`5`,`stockout_weight_over_weight`:`3`}'},"
            + "'setting.Warehouse.queryInnerWarehouseList': [{'rec_id': 1, 'name': '主仓'}, {'rec_id': 5, 'name': '五仓'}]}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=2]", "click #warehouse_list > tr[rec_id=2]",
            "dump [name=stockout_weight_critical_type]", "click #btn_save_warehouse_process_control",
            "set #stockout_weight_over 0.5", "click #btn_save_warehouse_process_control",
            "click #mnu_copy_stockout_process", "click #btn_save", "check #sel_warehouse_list > option[value=5]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // On opening, the list is queried with is_disabled given as the string "-1", and the
        // disabled warehouse 3 is in the answer.
        Assert.Contains("CALL setting.Warehouse.query [\"{\\\"is_disabled\\\":\\\"-1\\\"}\"]", output);
        // Clicking row 2 loads its process with the warehouse id as the argument; the next test
        // only checks rows 1 and 2, and no such call appears there.
        Assert.Contains("CALL setting.Warehouse.getWarehouseBaseConfig [2]", output);
        // The radio whose value matches the loaded critical type 1 is the checked one.
        Assert.Contains("widget[type=radio][name=stockout_weight_critical_type][field=stockout_weight_critical_type][value=1] = true {checked}", output);
        // The first save, with nothing edited, stops at this alert.
        Assert.Contains("ALERT 出库流程未修改，无需保存！", output);
        // The loaded critical type goes back as the string "1", while the edited overweight goes
        // as the number 0.5.
        Assert.Contains("\\\"stockout_weight_critical_type\\\":\\\"1\\\",\\\"stockout_weight_over\\\":0.5,", output);
        // The process is saved for warehouse 2, and the success alert directly follows the call.
        Assert.Contains("\\\"warehouse_id\\\":2}\"]\nALERT 保存成功", output);
        // The copy menu asks for the inner warehouses, passing the source warehouse 2.
        Assert.Contains("CALL setting.Warehouse.queryInnerWarehouseList [2]", output);
        // The \n ties the alert to a save click made before any target was checked.
        Assert.Contains("> click #btn_save\nALERT 请选择仓库", output);
        // Traced: checking option 5 and saving closes the chooser with 1, then copies from 2 to
        // the list [5], and the copy alert follows.
        Assert.Contains("CLOSE ChooseWarehouseWindow 1\nCALL setting.Warehouse.copyWarehouseConfig [2,\"[5]\"]\nALERT 复制成功", output);
    }

    /// <summary>
    /// Warehouse 1 is moved below 2 and the order saved, and a second move down ends in the alert
    /// that disabled warehouses cannot move. The download button only alerts. Reopening on
    /// warehouse 3 shows that a type 3 warehouse has no outbound process to load, save or copy.
    /// </summary>
    [Fact]
    public void ListOrderSkipsDisabledWarehousesAndOutsourcedOnesKeepNoProcess()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + "}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=1]", "click #btn_movedown", "click #btn_save",
            "check #warehouse_list > tr[rec_id=2]", "click #btn_movedown", "click #btn_down_warehouse", "close",
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=3]", "click #warehouse_list > tr[rec_id=3]",
            "dump #btn_save_warehouse_process_control", "click #mnu_copy_stockout_process", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Traced: warehouse 1 at priority 10 moved below warehouse 2 at 20, so the saved list
        // gives 2 priority 10 and 1 priority 20, and warehouse 3 is not sent.
        Assert.Contains("CALL setting.Warehouse.updatePriority [\"[{\\\"rec_id\\\":2,\\\"priority\\\":10},{\\\"rec_id\\\":1,\\\"priority\\\":20}]\"]", output);
        Assert.Contains("ALERT 已停用的仓库不可移动！", output);
        // The download button only answers with an alert to contact after-sales support for
        // creating an external warehouse.
        Assert.Contains("ALERT 创建外部仓库,请联系星辰售后", output);
        // Rows 1 and 2 were only checked, never clicked, and the click on warehouse 3 loads
        // nothing, so no base config call appears anywhere.
        Assert.DoesNotContain("getWarehouseBaseConfig", output);
        // For warehouse 3, the process save button is disabled.
        Assert.Contains("btn#btn_save_warehouse_process_control {disabled}", output);
        // The copy menu is refused for warehouse 3, because only internal warehouses may copy an
        // outbound process.
        Assert.Contains("ALERT 只有内部仓库，才能复制出库流程！", output);
    }

    /// <summary>
    /// On warehouse 2 the pick group panel is opened, and a save before any change only alerts.
    /// Group 21 is then selected, its weigh-goods flag set to 1 and saved. On the zone panel, row
    /// 42 cannot move below the last zone but can move up, and the new order is saved.
    /// </summary>
    [Fact]
    public void PickGroupProcessAndZoneOrderAreSavedForTheWarehouse()
    {
        // Zone 43, with zone_id -4, is last at priority 3, and the zone panel requires it to stay
        // last.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ","
            + "'setting.Warehouse.queryWarehousePickGroupList': [{'rec_id': 21, 'pick_group_id': 4, 'name': 'A组', 'stockout_examine_goods': 1}],"
            + "'setting.Warehouse.getOutZoneSequence': [{'rec_id': 41, 'zone_id': 1, 'zone_name': '拣货区', 'priority': 1},"
            + " {'rec_id': 42, 'zone_id': 2, 'zone_name': '备货区', 'priority': 2}, {'rec_id': 43, 'zone_id': -4, 'zone_name': '盘亏暂存', 'priority': 3}]}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=2]", "click #warehouse_list > tr[rec_id=2]",
            "click [panel=pick_group_process_control]", "click #btn_warehouse_pick_group_save",
            "check #warehouse_pick_group_list > tr[rec_id=21]", "click #warehouse_pick_group_list > tr[rec_id=21]", "dump #pick_group_stockout_examine_goods",
            "set #pick_group_stockout_weight_goods 1", "click #btn_warehouse_pick_group_save",
            "click [panel=zone_out_sequence]", "check #zone_out_sequence_list > tr[rec_id=42]", "click #btn_zone_movedown",
            "click #btn_zone_moveup", "click #btn_save_zone_sequence", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening the panel loads the pick groups of warehouse 2.
        Assert.Contains("CALL setting.Warehouse.queryWarehousePickGroupList [2]", output);
        Assert.Contains("ALERT 未对分组做修改，无需保存！", output);
        // The group's loaded examine flag of 1 shows in the panel's select.
        Assert.Contains("widget[type=select]#pick_group_stockout_examine_goods[field=stockout_examine_goods] = 1", output);
        // The config goes as an object keyed by the group row's rec_id 21. Flags the answer did
        // not carry are sent as 0 and the edited weigh-goods flag as 1, and the group's
        // pick_group_id 4 is added along with the warehouse.
        Assert.Contains("CALL setting.Warehouse.updateWarehousePickGroupConfig [2,\"{\\\"21\\\":{\\\"stockout_examine_goods\\\":1,\\\"stockout_examine_auto_consign\\\":0,"
            + "\\\"stockout_examine_logistics_sync\\\":0,\\\"stockout_weight_goods\\\":1,\\\"stockout_weight_auto_consign\\\":0,\\\"stockout_weight_logistics_sync\\\":0,"
            + "\\\"stockout_examine_before_weight\\\":0,\\\"stockout_pick_before_sort\\\":0,\\\"warehouse_id\\\":2,\\\"pick_group_id\\\":4}}\"]", output);
        // The zone order is loaded for warehouse 2 with a second argument of 1, which the save
        // passes back.
        Assert.Contains("CALL setting.Warehouse.getOutZoneSequence [2,1]", output);
        // Moving 42 down would swap it with the -4 zone, which must stay last, so the move is
        // refused.
        Assert.Contains("ALERT 盘亏暂存必须在最后", output);
        // Traced: after 42 moves up above 41, the saved list gives 42 priority 1 and 41 priority 2
        // under the key recid, and the -4 zone is not sent.
        Assert.Contains("CALL setting.Warehouse.updateOutZoneSequence [\"[{\\\"recid\\\":42,\\\"priority\\\":1},{\\\"recid\\\":41,\\\"priority\\\":2}]\",2,1]", output);
    }

    /// <summary>
    /// Warehouse 2's flow config loads a delay of 3 minutes, which the first supply save refuses,
    /// and 10 is then saved. On the other flow panel, an expiry distance of 120 draws an alert, and
    /// clearing the field saves it as 0.
    /// </summary>
    [Fact]
    public void SupplyDelayMustLieBetweenFiveAndThirtyMinutesAndAnEmptyExpiryDayIsSavedAsZero()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'setting.Warehouse.getWarehouseFlowConfig': {'json_value': '{`pda_supply_type`:1,"
            + "`supply_order_size`:20,`is_delay_supply`:1,`pick_lack_delay_supply_time`:3,`is_expiration_goods_auto_transfer`:true,`auto_transfer_distance_expire_date`:30,"
            + "`auto_transfer_type`:1,`auto_transfer_to_warehouse_id`:2,`is_open_auto_pd_stock_num`:0,`auto_pd_min_num`:1,`auto_pd_num`:2}'}}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=2]", "click #warehouse_list > tr[rec_id=2]",
            "click [panel=warehouse_supply_flow_control]", "click #btn_save_warehouse_supply_flow_control",
            "set #pick_lack_delay_supply_time 10", "click #btn_save_warehouse_supply_flow_control",
            "click [panel=warehouse_other_flow_control]", "set #auto_transfer_distance_expire_date 120", "set #auto_transfer_distance_expire_date ",
            "click #btn_save_warehouse_other_flow_control", "dump #auto_transfer_distance_expire_date", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Warehouse.getWarehouseFlowConfig [2]", output);
        // The loaded delay of 3 is outside the allowed range, so the first supply save stops here.
        Assert.Contains("ALERT 延迟补货时间应大于5分钟并且小于30分钟", output);
        // Only the save with 10 reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Warehouse.updateWarehouseSupplyFlowConfig"));
        // is_delay_supply, loaded as 1, goes back as true, with the delay 10 as a number and the
        // warehouse id 2.
        Assert.Contains("\\\"is_delay_supply\\\":true,\\\"pick_lack_delay_supply_time\\\":10,\\\"warehouse_id\\\":2}\"]", output);
        // Setting 120 draws the percent-mode limit of 100.
        Assert.Contains("ALERT 百分比模式下有效期最大值为100", output);
        // The emptied expiry distance is sent as the number 0.
        Assert.Contains("CALL setting.Warehouse.updateWarehouseOtherFlowConfig [\"{\\\"is_expiration_goods_auto_transfer\\\":true,\\\"auto_transfer_distance_expire_date\\\":0,", output);
        // After the save, the field itself shows 0 and is marked changed.
        Assert.Contains("#auto_transfer_distance_expire_date[field=auto_transfer_distance_expire_date][changed] = 0", output);
    }

    /// <summary>
    /// A new warehouse is refused first for its missing required number, then as an incomplete type
    /// 3 warehouse, and then for a queue of 596.1 hours. With 595.2 it is inserted. Opening
    /// warehouse 3 and saving at once sends an update.
    /// </summary>
    [Fact]
    public void WarehouseEditorRefusesIncompleteOutsourcedWarehousesAndOverlongQueuesThenInserts()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.getSubType': [{'id': 0, 'name': '普通'}, {'id': 1, 'name': '门店'}],"
            + "'setting.Warehouse.insert': {'json_value': '12'},"
            + "'setting.Warehouse.getDetail': [{'warehouse_no': 'WH3', 'name': '奇门仓', 'type': 3, 'sub_type': 1, 'contact': '王', 'mobile': '138', 'province': '浙江省',"
            + " 'city': '杭州市', 'district': '西湖区', 'address': '文一路1号', 'max_queue_hours': 5, 'max_queue_hours1': 0, 'max_queue_hours2': 0}]}}"),
            "open WarehouseEditWindow 0", "click #btn_save", "set [field=warehouse_no] WH9", "set [field=name] 新仓", "set #type 3", "click #btn_save",
            "set [field=contact] 李", "set [field=mobile] 139", "set [field=province] 浙江省", "set [field=city] 杭州市", "set [field=district] 西湖区",
            "set [field=address] 文三路", "set [field=max_queue_hours] 596.1", "click #btn_save", "set [field=max_queue_hours] 595.2", "click #btn_save",
            "open WarehouseEditWindow 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With nothing filled, the required warehouse_no input is reported invalid.
        Assert.Contains("INVALID input[type=text][field=warehouse_no][required]", output);
        // Choosing type 3 loads the sub types for that type.
        Assert.Contains("CALL setting.Warehouse.getSubType [3]", output);
        // With only the number, name and type filled, a type 3 warehouse lacks a contact, mobile,
        // region and address, so the save alerts.
        Assert.Contains("ALERT 委外仓库，仓库编号、仓库名称、联系人、手机、省市区、地址信息未填写完整，不允许保存", output);
        // 596.1 is above the limit of 596, so this save is refused, whereas 595.2 is below it.
        Assert.Contains("ALERT 排队超时小时数不能大于596", output);
        // Only the 595.2 save inserts.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Warehouse.insert"));
        // The decimal queue hours are sent unrounded.
        Assert.Contains("\\\"max_queue_hours\\\":595.2,", output);
        // Traced: insert answers 12, and that new id goes straight to the employee rights call
        // before the success alert.
        Assert.Contains("\\\"warehouse_id\\\":0}\",\"[]\"]\nCALL setting.EmployeeRights.changeEmpListWarehouseRight [12]\nALERT 保存成功，请设置仓库出库流程！", output);
        // The sub type loaded with the warehouse is chosen again after the type's sub types are bound.
        Assert.Contains("CALL setting.Warehouse.update [\"{\\\"warehouse_no\\\":\\\"WH3\\\",\\\"name\\\":\\\"\\\\u5947\\\\u95e8\\\\u4ed3\\\",\\\"type\\\":3,\\\"sub_type\\\":1,", output);
    }

    /// <summary>
    /// A new warehouse cannot open the hot-item lock settings. For warehouse 1 the loaded rules are
    /// rule 5, a range of 1 to 3 with 10 locked, and default rule 6 with 20 locked. A new range of
    /// 5 to 3 is refused, the max is raised to 8, rule 5 is deleted, and the save goes through.
    /// </summary>
    [Fact]
    public void HotItemLockRulesAreSavedWithTheDeletedOnesAndABadRangeIsRefused()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.queryWarehouseBKLockRule': {'json_value': '[{`rec_id`:5,`default_type`:0,`min_goods_type_count`:1,"
            + "`max_goods_type_count`:3,`lock_num`:10},{`rec_id`:6,`default_type`:1,`lock_num`:20}]'}}}"),
            "open WarehouseEditWindow 0", "click #bk_lock_num_setting", "close",
            "open BKLockNumSettingWindow {\"warehouse_id\":1}", "dump tr[rec_id=6]", "click #btn_new_region",
            "set \"#ladder_region_list > tr:nth-child(3) [field=less_value]\" 5", "set \"#ladder_region_list > tr:nth-child(3) [field=max_value]\" 3",
            "set \"#ladder_region_list > tr:nth-child(3) [field=lock_num]\" 7", "click #btn_save",
            "set \"#ladder_region_list > tr:nth-child(3) [field=max_value]\" 8", "click tr[rec_id=5] #btn_deleted_region", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Warehouse 0 is unsaved, so the lock button only alerts.
        Assert.Contains("ALERT 请保存仓库后，在设置爆款锁定单量", output);
        // The default_type 1 row shows a fixed label instead of a range.
        Assert.Contains("td (text-align:center;height:50px) \"其他\"", output);
        // A min of 5 against a max of 3 fails the min-below-max rule.
        Assert.Contains("ALERT 存在未填写或最小值大于等于最大值或格式不正确", output);
        // The first save saves nothing and keeps the dialog open.
        Assert.Contains("ALERT 存在未填写或最小值大于等于最大值或格式不正确\n> set", output);
        // Only the second save, with max 8, is sent.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Warehouse.saveWarehouseBKLockRule"));
        // Traced: less_value and max_value go out as min_goods_type_count 5 and
        // max_goods_type_count 8, with rec_id 0 for the new row. Rule 6 keeps its rec_id and lock
        // of 20, the deleted rule 5 is listed separately as [5], and the window closes.
        Assert.Contains("CALL setting.Warehouse.saveWarehouseBKLockRule [1,\"[{\\\"min_goods_type_count\\\":5,\\\"max_goods_type_count\\\":8,\\\"lock_num\\\":7,\\\"default_type\\\":0,\\\"rec_id\\\":0},"
            + "{\\\"lock_num\\\":20,\\\"default_type\\\":1,\\\"rec_id\\\":6}]\",\"[5]\"]\nCLOSE BKLockNumSettingWindow", output);
    }

    // The authorization parameter template is a JSON string inside the json_value answer, so its quotes are escaped once more.
    const string AuthHeader = "'`[{\\\\`name\\\\`:\\\\`owner_code\\\\`,\\\\`title\\\\`:\\\\`货主编码\\\\`},{\\\\`name\\\\`:\\\\`customer_id\\\\`,\\\\`title\\\\`:\\\\`客户ID\\\\`}]`'";

    /// <summary>
    /// Warehouse 3's authorization window lists platform 1's stored authorization. A new one for
    /// the same platform is refused until customer_id is filled, and is then added. Saving the list
    /// needs a default to be checked, and the editor's final save sends the default authorization's
    /// info as its api_key.
    /// </summary>
    [Fact]
    public void AuthorizationAddsAPlatformAndHandsTheDefaultOneToTheWarehouse()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.getSubType': [{'id': 0, 'name': '普通'}],"
            + "'setting.Warehouse.getDetail': [{'warehouse_no': 'WH3', 'name': '奇门仓', 'type': 3, 'contact': '王', 'mobile': '138', 'province': '浙江省', 'city': '杭州市',"
            + " 'district': '西湖区', 'address': '文一路1号', 'ext_warehouse_no': 'EXT1', 'api_key': ''}],"
            + "'setting.Warehouse.getAuthApiKeyList': {'json_value': '[{`rec_id`:31,`platform_id`:1,`is_default`:0,`api_key`:`{\\\\`ext_warehouse_no\\\\`:\\\\`EXT1\\\\`,\\\\`owner_code\\\\`:\\\\`OC1\\\\`,\\\\`customer_id\\\\`:\\\\`C1\\\\`}`}]'},"
            + "'setting.Warehouse.getMaxAuthParamHeader': {'json_value': " + AuthHeader + "},"
            + "'setting.Warehouse.getAuthParamTemplate': {'json_value': " + AuthHeader + "},"
            + "'setting.Warehouse.addAuthPlatformWarehouse': {'json_value': '32'}, 'setting.Warehouse.updateAuthPlatformWarehouse': {'json_value': '1'}}}"),
            "open WarehouseEditWindow 3", "click #btn_authorize", "dump #auth_table",
            "click #btn_new", "set [field=owner_code] OC2", "click #btn_save", "set [field=customer_id] C2", "click #btn_save",
            "click #btn_save", "check [field=is_default]", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div[outer] \"奇门\"", output);
        Assert.Contains("edit[field=ext_warehouse_no] \"EXT1\"", output);
        // With owner_code filled and customer_id still empty, the new authorization is refused.
        Assert.Contains("ALERT 仓库授权信息不能为空", output);
        // Traced: the new authorization takes ext_warehouse_no EXT1 from the warehouse plus the
        // typed OC2 and C2. It is added for platform 1 and warehouse 3, and the platform window
        // closes with 1.
        Assert.Contains("CALL setting.Warehouse.addAuthPlatformWarehouse [\"{\\\"platform_id\\\":1,\\\"warehouse_id\\\":3,\\\"authorize_info\\\":{\\\"ext_warehouse_no\\\":\\\"EXT1\\\","
            + "\\\"owner_code\\\":\\\"OC2\\\",\\\"customer_id\\\":\\\"C2\\\"}}\"]\nCLOSE WarehouseAuthorizeSelectPlatformWindow 1", output);
        // The stored row has is_default 0 and none is checked yet, so the list save asks for a
        // default.
        Assert.Contains("ALERT 请选择默认授权", output);
        // After is_default is checked, the rows are updated with is_default 1.
        Assert.Contains("CALL setting.Warehouse.updateAuthPlatformWarehouse [\"[{\\\"platform_id\\\":1,\\\"warehouse_id\\\":3,\\\"is_default\\\":1,", output);
        Assert.Contains("CLOSE WarehouseAuthorizeWindow 1", output);
        // The editor's save sends the stored default's OC1 and C1 as api_key, a JSON string inside
        // the JSON argument, so its quotes are escaped once more.
        Assert.Contains("\\\"api_key\\\":\\\"{\\\\\\\"ext_warehouse_no\\\\\\\":\\\\\\\"EXT1\\\\\\\",\\\\\\\"owner_code\\\\\\\":\\\\\\\"OC1\\\\\\\",\\\\\\\"customer_id\\\\\\\":\\\\\\\"C1\\\\\\\"}\\\"", output);
    }

    /// <summary>
    /// The stored authorization is already the default, so the list save goes out at once; the
    /// server answers 0, and the window must stay open.
    /// </summary>
    [Fact]
    public void AuthorizationThatTheServerDoesNotSaveKeepsTheDialogOpen()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.getDetail': [{'warehouse_no': 'WH3', 'name': '奇门仓', 'type': 3, 'ext_warehouse_no': 'EXT1', 'api_key': ''}],"
            + "'setting.Warehouse.getAuthApiKeyList': {'json_value': '[{`rec_id`:31,`platform_id`:1,`is_default`:1,`api_key`:`{\\\\`ext_warehouse_no\\\\`:\\\\`EXT1\\\\`,\\\\`owner_code\\\\`:\\\\`OC1\\\\`,\\\\`customer_id\\\\`:\\\\`C1\\\\`}`}]'},"
            + "'setting.Warehouse.getMaxAuthParamHeader': {'json_value': " + AuthHeader + "}, 'setting.Warehouse.getAuthParamTemplate': {'json_value': " + AuthHeader + "},"
            + "'setting.Warehouse.updateAuthPlatformWarehouse': {'json_value': '0'}}}"),
            "open WarehouseEditWindow 3", "click #btn_authorize", "click #btn_save", "windows", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Warehouse.updateAuthPlatformWarehouse [\"[{\\\"platform_id\\\":1,\\\"warehouse_id\\\":3,\\\"is_default\\\":1,", output);
        // The windows command shows the authorization window still open, modal and current.
        Assert.Contains("WINDOW WarehouseAuthorizeWindow modal current", output);
    }

    /// <summary>
    /// Searching by the code WMS lists mapping 4, and editing with no row checked alerts. After row
    /// 4 is checked, the edit window changes its code to WMS02 and saves.
    /// </summary>
    [Fact]
    public void MappingListEditsTheSelectedMapping()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.queryWarehouseMapping': [{'rec_id': 4, 'warehouse_id': 1, 'virtual_warehouse_id': 9,"
            + " 'warehouse_mapping_code': 'WMS01', 'is_disabled': 0, 'warehouse_name': '主仓'}]}}"),
            "open VirtualWarehouseMappingWindow 0", "set [qp=warehouse_mapping_code] WMS", "click #btn_search", "click #btn_edit",
            "check #warehouse_mapping_list > tr[rec_id=4]", "click #btn_edit", "set #warehouse_mapping_code WMS02", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The typed code is sent as the only filter.
        Assert.Contains("CALL setting.Warehouse.queryWarehouseMapping [\"{\\\"warehouse_mapping_code\\\":\\\"WMS\\\"}\"]", output);
        Assert.Contains("ALERT 未选择行！", output);
        // warehouse_id and virtual_warehouse_id go as the strings "1" and "9" from the edited row.
        Assert.Contains("CALL setting.Warehouse.insertOrCreatedWarehouseMapping [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"virtual_warehouse_id\\\":\\\"9\\\",\\\"warehouse_mapping_code\\\":\\\"WMS02\\\"", output);
        // The row's rec_id 4 is sent with the edit; the edit window closes with 1, and the list is
        // queried again.
        Assert.Contains("\\\"rec_id\\\":4}\"]\nCLOSE WarehouseMappintEditWindow 1\nCALL setting.Warehouse.queryWarehouseMapping", output);
    }

    /// <summary>
    /// The inner window for warehouse 1 shows its stored carrier 11. A new row of type 2 set to 11
    /// is refused as a repeat; set to 12, it takes carrier 12's bill setting, and after it is moved
    /// up the list is bound. The outer WMS window for warehouse 3 adds a mapping YD, which is
    /// refused until a system carrier 12 and type 2 are set.
    /// </summary>
    [Fact]
    public void WmsLogisticsOfInnerAndOuterWarehousesRefuseUnchosenAndRepeatedCarriers()
    {
        // Logistics.get answers carrier 12 with ebill_api 2, which the new row shows.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ","
            + "'setting.Warehouse.getWarehouseBindLogisticsList': [{'rec_id': 1, 'logistics_id': 11, 'logistics_type': 2, 'ebill_api': 1}],"
            + "'setting.Logistics.getLogisticsByType': [{'logistics_id': 11, 'logistics_name': '顺丰'}, {'logistics_id': 12, 'logistics_name': '圆通'}],"
            + "'setting.Logistics.get': [{'logistics_id': 12, 'logistics_type': 1, 'ebill_api': 2}],"
            + "'setting.Warehouse.getWmsLogisticsList': [{'rec_id': 8, 'name': '顺丰WMS', 'logistics_code': 'SF', 'type': 1, 'logistics_id': 11}],"
            + "'setting.Logistics.wmsType': [{'logistics_id': 11, 'logistics_name': '顺丰'}, {'logistics_id': 12, 'logistics_name': '圆通'}]}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=1]", "click #btn_wms_logistics", "dump #logistics_list > tr[rec_id=1] [field=logistics_id]",
            "click #btn_add", "set \"#logistics_list > tr:nth-child(3) [field=logistics_type]\" 2",
            "set \"#logistics_list > tr:nth-child(3) [field=logistics_id]\" 11", "click #btn_save",
            "set \"#logistics_list > tr:nth-child(3) [field=logistics_id]\" 12", "dump #logistics_list > tr:nth-child(3) [field=ebill_api]",
            "check #logistics_list > tr:nth-child(3)", "click #btn_moveup", "click #btn_save",
            "open WmsLogisticsWindow 3", "dump #logistics_list > tr[rec_id=8]", "click #btn_add", "set \"div.text > edit\" 韵达WMS",
            "set \"div.text ~ div.text > edit\" YD", "click #btn_ok", "click #btn_save",
            "set \"#logistics_list > tr:nth-child(3) [field=type]\" 2", "set \"#logistics_list > tr:nth-child(3) [field=logistics_id]\" 12", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The button opens the inner-warehouse window for the checked warehouse 1 and loads its
        // bound carriers.
        Assert.Contains("OPEN InnerWmsLogisticsWindow modal\nCALL setting.Warehouse.getWarehouseBindLogisticsList [1]", output);
        // A stored carrier shows in its row as an added one does: chosen among the carriers.
        Assert.Contains("] = 11 {disabled}\n    option[value=0][selected] \"请选择\"\n    option[value=11][data-logistics_id=11][data-logistics_name=顺丰] {checked} \"顺丰\"", output);
        // Setting the new row's type to 2 loads the carriers of that type.
        Assert.Contains("CALL setting.Logistics.getLogisticsByType [\"{\\\"logistics_type\\\":2}\"]", output);
        // Carrier 11 is already on the stored row, so this save is refused.
        Assert.Contains("ALERT 该物流在列表中已存在", output);
        Assert.Contains("ALERT 存在没有选择的物流，请选择物流或者删除", output);
        // Choosing carrier 12 reads its details.
        Assert.Contains("CALL setting.Logistics.get [12]", output);
        // The ebill_api select takes 2 from that answer and is disabled.
        Assert.Contains("widget[type=select][field=ebill_api][disabled] = 2", output);
        // Traced: the moved-up new row's carrier 12 comes before the stored 11, and the window
        // closes with 1.
        Assert.Contains("CALL setting.Warehouse.warehouseBindLogistics [1,\"[12,11]\"]\nCLOSE InnerWmsLogisticsWindow 1", output);
        // The outer window shows mapping 8 with its system carrier 11.
        Assert.Contains("widget[type=select][field=logistics_id] = 11", output);
        // The mapping added through the dialog has no system carrier yet, so the save is refused.
        Assert.Contains("ALERT 存在物流映射没有选择系统物流，请选择物流或者删除该映射", output);
        Assert.Contains("CALL setting.Warehouse.updateWmsLogistics [3,\"[{\\\"rec_id\\\":8,\\\"logistics_id\\\":11,\\\"type\\\":1}]\","
            + "\"[{\\\"logistics_code\\\":\\\"YD\\\",\\\"logistics_id\\\":\\\"12\\\",\\\"type\\\":\\\"2\\\",\\\"name\\\":\\\"\\\\u97f5\\\\u8fbeWMS\\\"}]\"]", output);
    }

    /// <summary>
    /// The download window queries shops once on opening and again when type 6 is chosen. The
    /// seller number block stays hidden, and the download sends shop 7 and type 6. The auto-flow
    /// chooser lists warehouses and closes on save.
    /// </summary>
    [Fact]
    public void DownloadAsksForTheShopsOfTheWarehouseTypesPlatformAndAutoFlowPicksAWarehouse()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Shop.queryByPlatform': [{'shop_id': 7, 'shop_name': '店铺'}],"
            + "'setting.Warehouse.listExclude': [{'rec_id': 3, 'name': '三仓'}]}}"),
            "open WarehouseDownloadWindow 0", "set #warehouse_type_list 6", "dump #seller_no_div", "click #btn_download",
            "open AutoWmsChooseWarehouseWindow {\"WarehouseId\":0}", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first shop query uses 3, and after type 6 is set a second query uses 69.
        Assert.Contains("CALL setting.Shop.queryByPlatform [3]", output);
        Assert.Contains("CALL setting.Shop.queryByPlatform [69]", output);
        // For type 6, the seller number block is hidden.
        Assert.Contains("div#seller_no_div[style=display:none]", output);
        // Shop 7 from the answer and type 6 are sent with an empty seller number.
        Assert.Contains("CALL setting.Warehouse.downloadWarehouse [7,6,\"\"]\nALERT 下载成功", output);
        // The chooser, opened with WarehouseId 0, lists warehouses with the argument 1.
        Assert.Contains("CALL setting.Warehouse.listExclude [1]", output);
        Assert.Contains("CLOSE AutoWmsChooseWarehouseWindow", output);
    }

    /// <summary>
    /// With batches off, the menu only opens a description window and never calls the open action.
    /// With batches and expiry records on, a confirmation is answered yes, the not_goods choice 1
    /// is picked, and OK opens the detail for warehouse 3.
    /// </summary>
    [Fact]
    public void OuterStockDetailOpensOnlyWithBatchesOnAndSendsBothAnswersAsOneFlag()
    {
        var off = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'setting.SysSetting.getBatch': {'json_value': '{`wms_batch_open`:`0`}'}}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=3]", "click #mnu_open_outer_stock_spec_detail", "dump #second", "quit");
        Assert.DoesNotContain("ERROR", off);
        Assert.Contains("OPEN WmsStockDetailConfigDescWindow modal", off);
        // The #second block is hidden in the off case.
        Assert.Contains("div#second[style=display:none] (display:block)", off);
        // No openOuterStockSpecDetail call of any kind appears when batches are off.
        Assert.DoesNotContain("openOuterStockSpecDetail", off);

        // Every setting reads "0": the paid serial-number switch stays off, and the start and end of the allowed time
        // window are both "0", which no "HH:mm" time equals, so the check lets any time of day through.
        var on = HostRunner.Run(HostRunner.Json("{'calls': {" + Warehouses + ", 'setting.SysSetting.get': {'value': '0'},"
            + "'setting.SysSetting.getBatch': {'json_value': '{`wms_batch_open`:`1`,`wms_batch_expire_record`:`1`}'},"
            + "'setting.Warehouse.openOuterStockSpecDetailShow': {'json_value': 'true'}}}"),
            "open WarehouseManageWindow", "check #warehouse_list > tr[rec_id=3]", "click #mnu_open_outer_stock_spec_detail",
            "click widget[name=not_goods][value=1]", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", on);
        // The runner answers the confirmation with yes.
        Assert.Contains("CONFIRM 开启该配置将进行外仓批次、效期库存同步，同步期间无法与外仓进行推单、回传操作。 -> yes", on);
        // Traced: the info window closes with 1, and then the call sends the checked warehouse as
        // [3] together with the single flag 3.
        Assert.Contains("CLOSE WmsOpenDetailInfoWindow 1\nCALL setting.Warehouse.openOuterStockSpecDetail [\"[3]\",3]", on);
    }

    /// <summary>
    /// A new logistics of type 89 is authorized, which reads its bill info and alerts about the
    /// bill number type. A commission ratio of 1.5 is refused, and turning the volume ratio switch
    /// on then requires a threshold. With threshold 100 and ratio 6000, the logistics is inserted.
    /// </summary>
    [Fact]
    public void LogisticsEditorChecksCommissionAndVolumeRatioBeforeInserting()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Logistics.getLogisticsEbllInfo': {'json_value': '{`auth_params`:`[1]`,`edit_mask`:0,`is_preset_no`:true}'}}}"),
            "open LogisticsEditWindow {\"LogisticsId\":0,\"ServiceType\":1}", "set [field=logistics_name] 顺丰", "set [field=logistics_type] 89",
            "click #btn_logistics_authorize", "click [field=is_support_cod]", "set [field=commission_ratio] 1.5", "click #btn_save",
            "set [field=commission_ratio] 0.05", "click [field=volume_weight_ratio_switch]", "click #btn_save",
            "set [field=volume_threshold] 100", "set [field=volume_weight_ratio_special] 6000", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The arguments are the unsaved logistics id 0 and the type 89.
        Assert.Contains("CALL setting.Logistics.getLogisticsEbllInfo [0,89]", output);
        Assert.Contains("ALERT '菜鸟智选物流'类型对应的单号类型只能为'线下热敏单号'", output);
        // 1.5 is above the limit of 1.
        Assert.Contains("ALERT 佣金比例不能大于1", output);
        // Turning the volume ratio on without a threshold refuses the save.
        Assert.Contains("ALERT 体积/长宽高之和阈值必须填写且大于0", output);
        // Of the three saves, only the last inserts.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Logistics.insert"));
        // COD is sent as true, and the commission as the number 0.05.
        Assert.Contains("\\\"is_support_cod\\\":true,\\\"commission_ratio\\\":0.05,", output);
        // The threshold and the special ratio go as the strings typed.
        Assert.Contains("\\\"volume_threshold\\\":\\\"100\\\",\\\"volume_weight_ratio_special\\\":\\\"6000\\\",", output);
        // The service type 1 given on opening is saved, and the window closes after the success
        // alert.
        Assert.Contains("\\\"service_type\\\":1}\"]\nALERT 保存成功！\nCLOSE LogisticsEditWindow", output);
    }
}

