/*
 * Scripts the system configuration screen and the setting dialogs reached from it, such as
 * numbering, barcode extraction, pick limits, group chats, notice frequency, user-defined stock,
 * flags, pick groups, quality inspection, serial-number goods, invoice labels and the picture
 * folder, against canned server and host replies. Each test runs the host with open, set, click,
 * check, dump, answer and quit commands, then asserts on the logged CALL, HOST, ALERT, CONFIRM,
 * OPEN and CLOSE lines and on dumped widget states. The shared fragments Cfg, Chats and Flags are
 * spliced into several tests' data, so editing one changes every test that uses it.
 */
using Xunit;

// The system configuration screen (setting/sys_config) and the setting dialogs around it.
public class SysSettingTests
{
    // Data files are written with ' for " to keep them readable.

    const string Cfg = "'setting.SysSetting.getBatch': {'json_value': '{\\'sc_provider_symbol\\':\\'@\\',\\'sc_spec_split_symbol\\':\\'1\\'}'}";

    [Fact]
    public void SystemConfigLoadsItsSettingsAndSavesOnlyTheChangedOnes()
    {
        // sys_available_stock 5 is binary 101. Clicking figure 2 adds its bit value 2, so 5 + 2 =
        // 7, and both saves write 7.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Cfg + @", 'setting.SysSetting.queryByClass': [{'key': 'sys_available_stock', 'value': '5'},
            {'key': 'order_file_interval', 'value': '120'}, {'key': 'sales_stock_supply_goods_by_zone', 'value': '1'}]}}"),
            "open SysConfigWindow", "dump #condition", "dump [key=stockout_order_allocation_position_mode]", "dump #sc_spec_split_symbol_label",
            "click #condition widget[stock=2]", "set [key=order_file_interval] 60", "click #btn_save",
            "set [key=order_file_interval] 100", "set [key=barcode_prefix] 69", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Bits 1 and 3 of 5 check the first and third stock figures; zone supply locks the allocation mode at 1.
        Assert.Contains("widget[type=checkbox][stock=1] = true {checked}", output);
        Assert.Contains("widget[type=checkbox][stock=2] = false", output);
        Assert.Contains("widget[type=checkbox][stock=3] = true {checked}", output);
        Assert.Contains("[key=stockout_order_allocation_position_mode] = 1 {disabled}", output);
        // The split symbol stored as '1' in Cfg shows as "-" on its label.
        Assert.Contains("span#sc_spec_split_symbol_label \"-\"", output);
        // An archive interval under 90 days keeps the window open; keys met before it are already written.
        Assert.Contains("CALL setting.SysSetting.set [\"sys_available_stock\",7,\"system\"]\nALERT 自动归档时间最小为90天\n> set", output);
        // The second save writes sys_available_stock again, then barcode_prefix and
        // order_file_interval. Together with the one key from the first save and the load's reset,
        // this makes the five set calls counted below.
        Assert.Contains("> click #btn_save\nCALL setting.SysSetting.set [\"sys_available_stock\",7,\"system\"]\nCALL setting.SysSetting.set [\"barcode_prefix\",\"69\",\"system\"]\nCALL setting.SysSetting.set [\"order_file_interval\",100,\"system\"]\nCLOSE SysConfigWindow", output);
        // Besides the load's own reset of the clear-zero-position switch, only the changed keys are written.
        Assert.Equal(5, HostRunner.Count(output, "CALL setting.SysSetting.set"));
    }

    [Fact]
    public void SystemConfigRefusesConflictingSettings()
    {
        // List 1 already holds shops 1 and 2. Each conflict is cleared before the next one is set
        // up: B1 ends the code clash, and the second click unticks the split, so every save meets
        // exactly one refusal.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Cfg + @", 'setting.SysSetting.queryByClass': [{'key': 'logistics_auto_sync_shoplist_1', 'value': '1,2'}],
            'setting.Shop.mine': [{'shop_id': 1, 'shop_name': '甲店'}, {'shop_id': 2, 'shop_name': '乙店'}, {'shop_id': 3, 'shop_name': '丙店'}]}}"),
            "open SysConfigWindow",
            "set [key=stock_sales_pack_consign_unblock_code] A1", "set [key=stockout_package_start_barcode_instruction] A1", "click #btn_save",
            "set [key=stockout_package_start_barcode_instruction] B1",
            "click [key=raw_refund_update_logistics_no_auto_merge]", "click [key=sales_refund_split_by_trade_order]", "click #btn_save",
            "click [key=sales_refund_split_by_trade_order]",
            "set [key=stock_sellcount_7day] 10", "set [key=stock_sellcount_14day] 5", "set [key=stock_sellcount_30day] 30",
            "set [key=stock_sellcount_60day] 60", "set [key=stock_sellcount_90day] 90", "click #btn_save",
            "set [key=stock_sellcount_14day] 14",
            // A shop already in another sync list is taken out of the new choice; save waits while the list is open.
            "popup [key=logistics_auto_sync_shoplist_2]", "set [key=logistics_auto_sync_shoplist_2] 2,3", "click #btn_save",
            "dismiss [key=logistics_auto_sync_shoplist_2]", "dump [key=logistics_auto_sync_shoplist_2]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // These two stop the save before anything is written.
        Assert.Contains("> click #btn_save\nALERT 打包出错解除码与开启多人打包发货条码指令不能相同!\n>", output);
        Assert.Contains("> click #btn_save\nALERT 退换单自动合并和自动拆分配置不允许同时勾选\n>", output);
        // Sales-count days out of order stop each of the five keys (the others are written) and keep the window open.
        Assert.Equal(5, HostRunner.Count(output, "ALERT 自定义7/14/30/60/90天销量，天数设置必须从小到大"));
        // At that save the days are 10, 5, 30, 60 and 90, with 7 days above 14 days. The 14-day
        // value is only corrected after the save.
        Assert.DoesNotContain("CALL setting.SysSetting.set [\"stock_sellcount", output);
        Assert.DoesNotContain("CLOSE SysConfigWindow", output);
        Assert.Contains("> click #btn_save\n> dismiss", output);
        // Choosing shops 2 and 3 for list 2 meets shop 2 already in list 1, and the alert names
        // that shop.
        Assert.Contains("ALERT 店铺： 乙店 已经设置在同步时间为 08:00 的特殊处理店铺列表中，请取消后再添加！", output);
        // After the dismiss, list 2 holds only shop 3 and is marked changed.
        Assert.Contains("[key=logistics_auto_sync_shoplist_2][multiple][delay_fill=setting.Shop.mine][loaded][changed] = 3", output);
    }

    [Fact]
    public void SystemConfigOpensThePurchasePanelAndItsSettingDialogs()
    {
        // Every right check answers false. The window's argument opens it on the purchase panel.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'weixin_qic_use_insure_type\':\'0\',\'weixin_qic_use_back_up_insure_type\':\'0\'}'},
            'setting.EmployeeRights.hasRight': {'json_value': 'false'}}}"),
            "open SysConfigWindow \"purchase\"", "wait 10", "dump .strip",
            "click #btn_goto_blacklist", "click #flowchart",
            "click #btn_setting_extract_barcode", "close", "click #btn_setting_no_barcode_pick_num_limit_by_employee", "close",
            "click #btn_user_define_stock_spec", "close", "click #btn_second_sn_goods", "close", "click #btn_goto_qic_config", "close",
            "dump #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("div[panel=purchase][style=display:block][selected] {current}", output);
        // The two refused right checks alert instead of opening their screens.
        Assert.Contains("ALERT 无审单黑名单权限", output);
        Assert.Contains("ALERT 无进财审条件权限", output);
        // Each of the five setting buttons opens its own modal dialog, and the script closes each
        // one before pressing the next.
        foreach (var dialog in new[] { "SysExtractBarcodeWindow", "SysNoBarcodePickNumLimitByEmployeeWindow", "UserDefinedStockSpecWindow", "GoodsSnSyncWindow", "QicConfigWindow" })
            Assert.Contains("OPEN " + dialog + " modal", output);
        // The refused blacklist right keeps its window from opening at all.
        Assert.DoesNotContain("OPEN BlackListWindow", output);
    }

    [Fact]
    public void SystemConfigEditsTheWmsPushLogisticsRowsAndAsksTheServerBeforeChangingCosting()
    {
        // Stored row 7 uses logistics 5. The stored running cost is 1, and the server refuses a
        // change with a message.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Cfg + @", 'setting.Logistics.wmsPushTypeSetting': [{'rec_id': 7, 'ebill_api': 1, 'fill_logistics_id': '5', 'sub_type': ''}],
            'setting.Logistics.wmsTypeApi': [{'id': 5, 'name': '顺丰'}, {'id': 6, 'name': '中通'}],
            'setting.SysSetting.get [\'fa_system_running_cost\']': {'value': '1'},
            'setting.SysSetting.checkSystemRunningCostConfig': {'json_value': '{\'success\':false,\'msg\':\'有未结算单据\'}'}}}"),
            "open SysConfigWindow", "dump #logistics_list tr[rec_id=7]", "click #delete_logistics_setting", "check #logistics_list tr[rec_id=7]", "click #add_logistics_setting",
            "set \"#logistics_list tr:last-child [field=ebill_api]\" 2", "set \"#logistics_list tr:last-child [field=sub_type]\" 2", "click #delete_logistics_setting",
            "click #save_logistics_setting", "set [key=fa_system_running_cost] 2", "dump [key=fa_system_running_cost]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Stored rows show their logistics and are locked.
        Assert.Contains("widget[type=select-dropdown][field=logistics_id][multiple] = 5 {disabled}", output);
        // Delete with no row checked alerts before anything changes.
        Assert.Contains("ALERT 请选中要处理的值", output);
        // Setting ebill_api to 2 on the new row reloads that row's carrier list for 2.
        Assert.Contains("CALL setting.Logistics.wmsTypeApi [2]", output);
        // Row 7, checked earlier, is removed by id first. The new row is then saved with an empty
        // logistics_id, since none was picked, and with sub_type as a string, and the list is
        // reloaded.
        Assert.Contains("CALL setting.Logistics.delelteWmsPushTypeSetting [\"[7]\"]\nCALL setting.Logistics.saveWmsPushTypeSetting [\"[{\\\"ebill_api\\\":2,\\\"logistics_id\\\":\\\"\\\",\\\"sub_type\\\":\\\"2\\\"}]\"]\nCALL setting.Logistics.wmsPushTypeSetting []", output);
        // A running mode the server refuses goes back to the stored one.
        Assert.Contains("CALL setting.SysSetting.checkSystemRunningCostConfig [2]\nALERT 有未结算单据", output);
        // The value reverted to 1 still carries the changed mark.
        Assert.Contains("#fa_system_running_cost[key=fa_system_running_cost][changed] = 1", output);
    }

    [Fact]
    public void NumberingSavesTheEditedRowAndRefusesBadLengths()
    {
        // Both rows are stored number rules; every edit goes to row 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysNoCfg.all': [{'rec_id': 1, 'name': '订单', 'prefix': 'JY', 'date_form': 1, 'postfix_len': 4},
            {'rec_id': 2, 'name': '采购单', 'prefix': 'CG', 'date_form': 2, 'postfix_len': 5}]}}"),
            "open SysNoWindow", "click #btn_save", "check #sys_no_list tr[rec_id=2]", "click #btn_chg",
            "set \"#sys_no_list tr[rec_id=2] [field=prefix]\" CGX", "set \"#sys_no_list tr[rec_id=2] [field=date_form]\" 0",
            "set \"#sys_no_list tr[rec_id=2] [field=postfix_len]\" 11", "click #btn_save",
            "set \"#sys_no_list tr[rec_id=2] [field=postfix_len]\" 0", "click #btn_save",
            "set \"#sys_no_list tr[rec_id=2] [field=postfix_len]\" 6", "click #btn_save", "dump #sys_no_list tr[rec_id=2] [field=date_form]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A save before any edit makes no call.
        Assert.Contains("ALERT 没有任何修改", output);
        // A postfix length of 11 is refused as over 10, and 0 as not above zero; 6 then passes.
        Assert.Contains("ALERT 自增值位数不能大于10", output);
        Assert.Contains("ALERT 自增值位数要大于零", output);
        // The update sends the rec_id as a string and the date form and length as numbers; the
        // refused saves leave it as the single update.
        Assert.Contains("CALL setting.SysNoCfg.update [\"2\",\"CGX\",0,6]\nALERT 保存成功", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysNoCfg.update"));
        // After the save, row 2's date form reads 0 and is disabled again.
        Assert.Contains("[field=date_form][disabled][changed] = 0 {disabled}", output);
    }

    [Fact]
    public void BarcodeExtractionRulesAreTestedSavedAndDeleted()
    {
        // The window opens with an empty argument and queries rule set 1. Stored rule 4 uses way 0
        // with a regular expression and priority 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getSysExtractBarcode [1]': [{'rec_id': 4, 'extract_way': 0, 'regular_expression': '^69', 'regular_expression_group': 1, 'priority': 1}],
            'goods.Barcode.extractBarcodeTest': {'json_value': '\'12345\''}}}"),
            "open SysExtractBarcodeWindow \"\"", "dump #extract_barcode_list tr[rec_id=4] [field=barcode_length]", "click #btn_new_extract_barcode",
            "set \"#extract_barcode_list tr:nth-child(3) [field=extract_way]\" 1", "set \"#extract_barcode_list tr:nth-child(3) [field=barcode_length]\" 13",
            "set \"#extract_barcode_list tr:nth-child(3) [field=start_intercept_position]\" 2", "click #btn_save",
            "set \"#extract_barcode_list tr:nth-child(3) [field=intercept_length]\" 5", "set \"#extract_barcode_list tr:nth-child(3) [field=priority]\" 1", "click #btn_save",
            "set \"#extract_barcode_list tr:nth-child(3) [field=priority]\" 2", "set #test_barcode 6912345", "click #btn_extract_barcode_test", "dump #barcode_value",
            "check #extract_barcode_list tr[rec_id=4]", "click #btn_delete_extract_barcode", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A regular-expression rule locks the position fields, which the position way unlocks.
        Assert.Contains("[field=barcode_length] =  {disabled} (background:#D3D3D3)", output);
        // The first save lacks intercept_length. The second gives priority 1, which row 4 already
        // holds.
        Assert.Contains("ALERT 截取长度不能为空，请检查", output);
        Assert.Contains("ALERT 优先级存在重复值，请检查", output);
        // The test sends every row, stored and new, with zeros or empty strings in unused fields,
        // rec_id 0 for the new row and type 1 on all.
        Assert.Contains("CALL goods.Barcode.extractBarcodeTest [\"6912345\",\"[{\\\"extract_way\\\":0,\\\"regular_expression\\\":\\\"^69\\\",\\\"regular_expression_group\\\":1,\\\"barcode_length\\\":0,\\\"start_intercept_position\\\":0,\\\"intercept_length\\\":0,\\\"priority\\\":1,\\\"rec_id\\\":4,\\\"type\\\":1},{\\\"extract_way\\\":1,\\\"regular_expression\\\":\\\"\\\",\\\"regular_expression_group\\\":0,\\\"barcode_length\\\":13,\\\"start_intercept_position\\\":2,\\\"intercept_length\\\":5,\\\"priority\\\":2,\\\"rec_id\\\":0,\\\"type\\\":1}]\"]", output);
        // The dumped result shows the server's reply, not a value worked out in the window.
        Assert.Contains("widget[type=text]#barcode_value = 12345", output);
        // Rule 4 is checked and deleted, so the save sends its id first and then only the new
        // position-way row. The refused saves sent nothing, which leaves one save call.
        Assert.Contains("CALL setting.SysSetting.deleteSysExtractBarcode [\"[4]\"]", output);
        Assert.Contains("CALL setting.SysSetting.saveSysExtractBarcode [\"[{\\\"extract_way\\\":1,", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.saveSysExtractBarcode"));
    }

    [Fact]
    public void NoBarcodePickLimitsSaveTheWholeLimitAndRefuseBadGroups()
    {
        // A single stored row: group 0 for everybody, with a limit of 3.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getSysNoBarcodePickNumLimitByEmployee': [{'group_id': 0, 'employees': '全部', 'num_limit_everyday': 3}]}}"),
            "open SysNoBarcodePickNumLimitByEmployeeWindow \"\"", "check #employee_pick_num_limit_list tr:nth-child(2)", "click #btn_chg",
            "set \"#employee_pick_num_limit_list tr:nth-child(2) [field=num_limit_everyday]\" -1", "click #btn_save",
            "set \"#employee_pick_num_limit_list tr:nth-child(2) [field=num_limit_everyday]\" 5", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A limit of -1 is refused with an alert naming that row; 5 passes.
        Assert.Contains("ALERT '全部'无码拣货次数配置不合法，请检查", output);
        // With only the everybody row, the save writes the limit as one system key and does not
        // send a group list.
        Assert.Contains("CALL setting.SysSetting.set [\"pda_no_barcode_pick_everyday_num\",5,\"system\"]\nALERT 保存成功！", output);

        // A new group turns the whole limit into the "others" group; a new group needs its employees, picked from its own row.
        output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getSysNoBarcodePickNumLimitByEmployee': [{'group_id': 0, 'employees': '全部', 'num_limit_everyday': 3}],
            'setting.Employee.query': [{'rec_id': 4, 'employee_no': 'E4', 'shortname': 'bob', 'fullname': 'Bob'}], 'setting.Employee.checkEmployeeIsDisabled': {'json_value': 'false'}}}"),
            "open SysNoBarcodePickNumLimitByEmployeeWindow \"\"", "click #btn_new", "dump #employee_pick_num_limit_list", "click #btn_save",
            "click #employee_pick_num_limit_list tr:nth-child(2) .btn_sel_choose_employee", "check #employee_table_detail tr[rec_id=4]", "click #btn_ok", "click #btn_save",
            "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // After New, the converted row is dumped as editable and changed, with group -1.
        Assert.Contains("tr[edit][can_update=1][group_id=-1][changed=true]", output);
        Assert.Contains("[field=employees][readonly] = 其它", output);
        // The first save stops because the new row has no employees.
        Assert.Contains("ALERT 存在新增的配置，未设置员工，请检查\n> click", output);
        // After employee 4 is picked on the new row, the save sends that row with limit 0, then
        // the others row keeping its limit of 3 and an empty employee set.
        Assert.Contains("CALL setting.SysSetting.saveSysNoBarcodePickNumLimitByEmployee [\"[{\\\"group_id\\\":-10,\\\"num_limit_everyday\\\":0,\\\"employee_id_set\\\":[4]},"
            + "{\\\"group_id\\\":-1,\\\"num_limit_everyday\\\":3,\\\"employee_id_set\\\":[]}]\"]\nALERT 保存成功！", output);
    }

    /// <summary>
    /// Chat 3 has one member, 8. getPhoneByName answers the same number for any name, and create
    /// returns 9.
    /// </summary>
    const string Chats = @"'setting.DutyArrange.query': [{'rec_id': 3, 'chat_name': '值班群', 'webhook': 'https://hook/3'}],
        'setting.DutyArrange.queryGroupChatOne': [{'chat_name': '值班群', 'webhook': 'https://hook/3', 'secret': 'S3'}],
        'setting.DutyArrange.queryGroupChatMember': [{'rec_id': 8, 'member_id': 8, 'name': 'amy', 'mobile': '13800000000'}],
        'setting.DutyArrange.getPhoneByName': {'mobile': '13900000000'}, 'setting.DutyArrange.create': {'json_value': '9'}";

    [Fact]
    public void GroupChatsAreEditedWithTheirMembers()
    {
        // Modify with nothing checked alerts. After member 8 is deleted, a save with no members is
        // refused; a new member with only a name is then saved.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Chats + "}}"),
            "open ThirdMessageSettingWindow true", "click #btn_modify", "check #group_chat_list tr[rec_id=3]", "click #btn_modify",
            "check #group_chat_member_list tr[rec_id=8]", "click #btn_delete", "click #btn_save",
            "click #btn_new", "set \"#group_chat_member_list tr:last-child [field=name]\" bob", "click #btn_save", "check #group_chat_list tr[rec_id=3]", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Opening with true queries chat type 1.
        Assert.Contains("CALL setting.DutyArrange.query [1]", output);
        Assert.Contains("ALERT 请选择群聊!", output);
        Assert.Contains("ALERT 请添加群聊成员明细", output);
        // The member's phone comes from the employee of that name.
        Assert.Contains("CALL setting.DutyArrange.getPhoneByName [\"bob\"]\nCALL setting.DutyArrange.updateGroupChat [\"{\\\"chat_name\\\":\\\"\\\\u503c\\\\u73ed\\\\u7fa4\\\",\\\"webhook\\\":\\\"https://hook/3\\\",\\\"secret\\\":\\\"S3\\\",\\\"type\\\":1,\\\"chat_id\\\":3}\",\"[{\\\"name\\\":\\\"bob\\\",\\\"mobile\\\":\\\"13900000000\\\",\\\"member_id\\\":0}]\",\"[8]\"]", output);
        // After the save the edit dialog closes with result 1 and the list is queried again.
        Assert.Contains("CLOSE GroupChatEditWindow 1\nCALL setting.DutyArrange.query [1]", output);
        Assert.Contains("CONFIRM 确定删除群聊？ -> yes\nCALL setting.DutyArrange.delete [3]", output);
    }

    [Fact]
    public void GroupChatsNeedAWebhookSecretOnlyForDingTalkAndANameAndPhoneForEachMember()
    {
        // The first run demands a secret: the first save stops on it. With secret S set, the
        // member row holding only a mobile stops on the name-or-phone check. The second run opens
        // with false.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Chats + "}}"),
            "open ThirdMessageSettingWindow true", "click #btn_new", "set [field=chat_name] 新群", "click #btn_new", "click #btn_save",
            "set \"#group_chat_member_list tr:last-child [field=mobile]\" 1", "set [field=secret] S", "click #btn_save", "close", "close",
            "open ThirdMessageSettingWindow false", "click #btn_new", "dump #secret", "set [field=chat_name] 企微群", "click #btn_new",
            "set \"#group_chat_member_list tr:last-child [field=mobile]\" 137", "set \"#group_chat_member_list tr:last-child [field=name]\" cat", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("> click #btn_save\nALERT secret不允许为空", output);
        Assert.Contains("ALERT 名字或者手机号不能为空", output);
        // Opening with false queries chat type 0 and hides the secret field.
        Assert.Contains("CALL setting.DutyArrange.query [0]", output);
        Assert.Contains("div#secret (display:none)", output);
        // The created chat has type 2 and an empty webhook and secret. Create is called once,
        // since the first run never got past its checks.
        Assert.Contains("CALL setting.DutyArrange.create [\"{\\\"chat_name\\\":\\\"\\\\u4f01\\\\u5fae\\\\u7fa4\\\",\\\"webhook\\\":\\\"\\\",\\\"secret\\\":\\\"\\\",\\\"type\\\":2}\"", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.DutyArrange.create"));
    }

    [Fact]
    public void NoticeFrequencyRefusesAPopupRateUnderTheSystemRateAndWritesEachKey()
    {
        // Only sys_notice_frequency is stored, at 3; the popup key has no reply.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.get [\'sys_notice_frequency\']': {'value': '3'}}}"),
            "open NoticeFrequencySettingWindow", "dump [key=pop_notice_frequency]", "set [key=pop_notice_frequency] 2", "click #btn_save",
            "set [key=pop_notice_frequency] 4", "set [key=third_auto_send_message_start_time] 08:30:00", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A missing frequency falls back to 1.
        Assert.Contains("widget[type=integer][key=pop_notice_frequency] = 1", output);
        // A popup value of 2 against the system value of 3 is refused; 4 passes.
        Assert.Contains("> click #btn_save\nALERT 系统弹窗频率不能大于系统消息频率\n>", output);
        // The save writes the start time, an end time defaulting to 00:00:00, then the three
        // frequencies with third_notice_frequency at its default of 1, and only then alerts and
        // closes.
        Assert.Contains("CALL setting.SysSetting.set [\"third_auto_send_message_start_time\",\"08:30:00\",\"system\"]\nCALL setting.SysSetting.set [\"third_auto_send_message_end_time\",\"00:00:00\",\"system\"]\n"
            + "CALL setting.SysSetting.set [\"sys_notice_frequency\",3,\"system\"]\nCALL setting.SysSetting.set [\"pop_notice_frequency\",4,\"system\"]\n"
            + "CALL setting.SysSetting.set [\"third_notice_frequency\",1,\"system\"]\nALERT 保存成功\nCLOSE NoticeFrequencySettingWindow", output);
    }

    [Fact]
    public void UserDefinedStockFiguresAreBitMasksAndOnlyChangedOnesAreSaved()
    {
        // stock1 is 5, binary 101, so figures 1 and 3 start checked; stock2 is 0.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.queryByUserDefineStock': [{'key': 'sys_user_define_stock1', 'value': '5'},
            {'key': 'sys_user_define_stock2', 'value': '0'}, {'key': 'sys_user_define_stock1_name', 'value': '可售'}]}}"),
            "open UserDefinedStockSpecWindow", "dump [key=sys_user_define_stock1]", "dump [key=sys_user_define_stock1_name]",
            "click [key=sys_user_define_stock2] widget[stock2=3]", "click [key=sys_user_define_stock1] widget[stock1=1]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("widget[type=checkbox][stock1=1] = true {checked}", output);
        Assert.Contains("widget[type=checkbox][stock1=2] = false", output);
        Assert.Contains("widget[type=checkbox][stock1=3] = true {checked}", output);
        Assert.Contains("[key=sys_user_define_stock1_name] = 可售", output);
        // Clicking figure 1 of stock1 clears bit value 1, so 5 - 1 = 4. Clicking figure 3 of
        // stock2 sets bit value 4, so 0 + 4 = 4. The unchanged name is not written.
        Assert.Contains("CALL setting.SysSetting.set [\"sys_user_define_stock1\",4,\"system\"]\nCALL setting.SysSetting.set [\"sys_user_define_stock2\",4,\"system\"]\nCLOSE UserDefinedStockSpecWindow", output);
    }

    /// <summary>
    /// Row 1 is built in with priority 30. Rows 2 and 3 are custom, with priorities 20 and 10, and
    /// a row with higher priority sits above one with lower.
    /// </summary>
    const string Flags = @"'setting.CommonFlag.queryByClass': [{'rec_id': 1, 'flag_name': '内置', 'bg_color': '#ff0000', 'font_color': '#000000', 'is_builtin': 1, 'is_disabled': 0, 'priority': 30},
        {'rec_id': 2, 'flag_name': '加急', 'bg_color': '#00ff00', 'font_color': '#000000', 'is_builtin': 0, 'is_disabled': 0, 'priority': 20},
        {'rec_id': 3, 'flag_name': '缓发', 'bg_color': '#0000ff', 'font_color': '#ffffff', 'is_builtin': 0, 'is_disabled': 0, 'priority': 10}]";

    [Fact]
    public void FlagsAreAddedMovedAndSavedWithTheirPriorities()
    {
        // Opening with 4 queries flag class 4, and new rows are later stamped with flag_class 4.
        // The long name has 33 characters, one over the limit.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Flags + "}}"),
            "open FlagWindow 4", "dump #flag_list tr[rec_id=1] [field=flag_name]", "check #flag_list tr[rec_id=3]", "click #btn_moveup", "click #btn_moveup",
            "click #btn_new", "set \"#flag_list tr:last-child [field=flag_name]\" 一二三四五六七八九十一二三四五六七八九十一二三四五六七八九十一二三", "click #btn_save",
            "set \"#flag_list tr:last-child [field=flag_name]\" 新标记", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.CommonFlag.queryByClass [4,0]", output);
        Assert.Contains("widget[type=text][field=flag_name] = 内置 {readonly}", output);
        // The first move swaps priorities with the row above; the built-in row above that cannot move.
        Assert.Contains("> click #btn_moveup\n> click #btn_moveup\nALERT 不允许调整内置标记或已停用标记的位置", output);
        Assert.Contains("ALERT 标记名称不能超过32个字", output);
        // After the move, row 3 carries 20 and row 2 carries 10. The built-in row is not sent, so
        // there are three calls: rows 3 and 2 and the new row.
        Assert.Contains("CALL setting.CommonFlag.insertOrUpdate [\"{\\\"flag_name\\\":\\\"\\\\u7f13\\\\u53d1\\\",\\\"bg_color\\\":\\\"#0000ff\\\",\\\"font_color\\\":\\\"#ffffff\\\",\\\"font_name\\\":\\\"\\\",\\\"is_underline\\\":false,\\\"is_italic\\\":false,\\\"is_bold\\\":false,\\\"is_disabled\\\":false,\\\"flag_id\\\":3,\\\"priority\\\":20}\"]", output);
        Assert.Contains("\\\"flag_id\\\":2,\\\"priority\\\":10}", output);
        // A new row gets a white background, a black font, no flag_id and the window's flag_class.
        Assert.Contains("CALL setting.CommonFlag.insertOrUpdate [\"{\\\"flag_name\\\":\\\"\\\\u65b0\\\\u6807\\\\u8bb0\\\",\\\"bg_color\\\":\\\"#ffffff\\\",\\\"font_color\\\":\\\"#000000\\\",\\\"font_name\\\":\\\"\\\",\\\"is_underline\\\":false,\\\"is_italic\\\":false,\\\"is_bold\\\":false,\\\"is_disabled\\\":false,\\\"flag_class\\\":4}\"]\nCLOSE FlagWindow", output);
        Assert.Equal(3, HostRunner.Count(output, "CALL setting.CommonFlag.insertOrUpdate"));
    }

    [Fact]
    public void FlagsWithAnEmptyNameAreSkippedOnlyWhenConfirmedAndBuiltInOnesDoNotSwap()
    {
        // Swapping built-in row 1 with row 2 is refused. The empty new row raises the confirmation
        // on each save; the first is answered no, which stops that save.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Flags + "}}"),
            "open FlagWindow 4", "check #flag_list tr[rec_id=1]", "check #flag_list tr[rec_id=2]", "click #btn_swap",
            "click #btn_new", "answer no", "click #btn_save", "set \"#flag_list tr[rec_id=2] [field=font_name]\" 宋体", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 不允许调整内置标记或已停用标记的位置", output);
        Assert.Contains("CONFIRM 存在标记名称为空的行，是否忽略该行继续保存？ -> no\n>", output);
        Assert.Contains("CONFIRM 存在标记名称为空的行，是否忽略该行继续保存？ -> yes\nCALL setting.CommonFlag.insertOrUpdate [\"{\\\"flag_name\\\":\\\"\\\\u52a0\\\\u6025\\\"", output);
        // Only row 2, whose font changed, is sent. The empty row is skipped and the built-in row
        // is not saved.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.CommonFlag.insertOrUpdate"));
    }

    [Fact]
    public void PickGroupFlagNamesAndPauseTimesAreSaved()
    {
        // Pick group names are custom attributes of type 25, and two are stored.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.CustomAttr.getByType': {'json_value': '[{\'attr_key\':1,\'attr_name\':\'A组\'},{\'attr_key\':2,\'attr_name\':\'B组\'}]'}}}"),
            "open StockoutQueuePickGroupFlagWindow false", "dump [attr_key=1]", "set \"[attr_key=2] edit\" C组", "click #btn_save",
            "open SetTimeWindow {\"startTime\":\"01:00:00\",\"endTime\":\"02:00:00\"}", "dump #pause_fetch_picklist_end_time", "answer no", "click #btn_save",
            "set #pause_fetch_picklist_end_time 03:00:00", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.CustomAttr.getByType [25]", output);
        Assert.Contains("edit \"A组\"", output);
        // The update sends keys 1 to 3, with the third value empty even though no third name was
        // stored.
        Assert.Contains("CALL setting.CustomAttr.update [25,\"[{\\\"key\\\":1,\\\"value\\\":\\\"A\\\\u7ec4\\\"},{\\\"key\\\":2,\\\"value\\\":\\\"C\\\\u7ec4\\\"},{\\\"key\\\":3,\\\"value\\\":\\\"\\\"}]\"]", output);
        // SetTimeWindow fills its times from its JSON argument.
        Assert.Contains("widget[type=time]#pause_fetch_picklist_end_time = 02:00:00", output);
        Assert.Contains("CONFIRM 确认要使用所设置的时间吗？ -> no\n>", output);
        // After the no, changing the end time to 03:00:00 and saving again sends both times to be
        // checked, and the window closes.
        Assert.Contains("CALL setting.CommonFlag.checkPickGroupPauseFetchPicklistTime [\"01:00:00\",\"03:00:00\"]\nCLOSE SetTimeWindow", output);
    }

    [Fact]
    public void QicConfigNeedsItsCarriersAndAnInsureTypeWhereTheCarrierInsures()
    {
        // Carrier 11 insures and carrier 12 does not; an insure-type list is given for 11 alone.
        // The stored shop 5 is what the download uses.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'weixin_qic_use_shop\':\'5\',\'weixin_qic_use_delivery_product\':\'11\',\'weixin_qic_express_insure_proportion\':\'0.5\',\'weixin_qic_use_insure_type\':\'0\',\'weixin_qic_use_backup_delivery_product\':\'0\',\'weixin_qic_use_back_up_insure_type\':\'0\'}'},
            'setting.QicSetting.deliveryProductEnableInsure [11]': {'json_value': 'true'}, 'setting.QicSetting.deliveryProductEnableInsure [12]': {'json_value': 'false'},
            'setting.QicSetting.queryDeliveryInsureType [11]': [{'id': 0, 'name': '请选择'}, {'id': 2, 'name': '足额保价'}], 'setting.Shop.mine': [{'shop_id': 5, 'shop_name': '质检店'}]}}"),
            "open QicConfigWindow", "click #download_base_info", "click #btn_save", "set [key=weixin_qic_use_insure_type] 2", "click #btn_save",
            "set [key=weixin_qic_use_backup_delivery_product] 12", "dump #back_up_insure_ratio", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.QicSetting.download [5]\nALERT 下载完成", output);
        // Saves stop first on the missing insure type for carrier 11, then on the backup carrier
        // still at 0.
        Assert.Contains("ALERT 请指定质检机构发货保价服务类型", output);
        Assert.Contains("ALERT 请指定质检机构代发物流公司(备用)", output);
        // A carrier without insurance locks its ratio.
        Assert.Contains("#back_up_insure_ratio[key=weixin_qic_back_up_express_insure_proportion] =  {disabled}", output);
        // The two changed keys are written in order, as strings.
        Assert.Contains("CALL setting.SysSetting.set [\"weixin_qic_use_insure_type\",\"2\",\"system\"]\nCALL setting.SysSetting.set [\"weixin_qic_use_backup_delivery_product\",\"12\",\"system\"]", output);
        Assert.Contains("CLOSE QicConfigWindow", output);
    }

    [Fact]
    public void QicBoxRulesNeedABoxAndASpecAndAreDeleted()
    {
        // Rule 6 is stored. The new row becomes the table's second row.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.QicSetting.queryBoxRule': [{'rec_id': 6, 'spec_id': 60, 'spec_no': 'A60', 'box_id': 3, 'box_name': '小盒', 'num': 2}]}}"),
            "open QicBoxRuleWindow", "check #box_rule tr[rec_id=6]", "click #btn_modify", "click #btn_save", "set \"#box_rule tr[rec_id=6] [field=num]\" 4", "click #btn_save",
            "click #btn_new", "click #btn_save", "set \"#box_rule tr:nth-child(2) [field=box_id]\" 3", "click #btn_save",
            "check #box_rule tr[rec_id=6]", "click #btn_del", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Only a changed row is saved; a stored row keeps its box.
        Assert.Contains("> click #btn_save\n> set", output);
        // The changed num of 4 is saved with spec_id as a string and box_id as a number, and the
        // rules are then reloaded.
        Assert.Contains("\\\"spec_id\\\":\\\"60\\\",\\\"box_id\\\":3,\\\"rec_id\\\":6}]\"]\nCALL setting.QicSetting.queryBoxRule []\nALERT 保存成功", output);
        // The new row is refused first for its box and, once box 3 is set, for its spec. That
        // leaves the num change as the only insertOrUpdateRuleSetting call.
        Assert.Contains("ALERT 请选择包装", output);
        Assert.Contains("ALERT 请选择单品", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.QicSetting.insertOrUpdateRuleSetting"));
        // Deleting the checked rule 6 sends its id as a number.
        Assert.Contains("CALL setting.QicSetting.deleteRule [6]", output);
    }

    [Fact]
    public void GoodsSnSyncSearchesAndRemovesTheCheckedGoods()
    {
        // Both goods come back for the SN2 filter.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'goods.GoodsSpec.querySyncSecondSnGoods': [{'rec_id': 21, 'spec_no': 'SN21', 'goods_name': '手机'}, {'rec_id': 22, 'spec_no': 'SN22', 'goods_name': '平板'}]}}"),
            "open GoodsSnSyncWindow", "set [qp=spec_no] SN2", "click #btn_search", "click #btn_delete", "check #goods_list tr[rec_id=22]", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL goods.GoodsSpec.querySyncSecondSnGoods [\"{\\\"spec_no\\\":\\\"SN2\\\"}\"]", output);
        // Delete with nothing checked alerts before any confirmation.
        Assert.Contains("ALERT 请选择单品", output);
        // Removal sends the checked id list with 0, then repeats the search with the same filter
        // before the success alert.
        Assert.Contains("CONFIRM 确定删除？ -> yes\nCALL goods.GoodsSpec.adjustSyncSecondSnGoods [\"[22]\",0]\nCALL goods.GoodsSpec.querySyncSecondSnGoods [\"{\\\"spec_no\\\":\\\"SN2\\\"}\"]\nALERT 删除成功", output);
    }

    [Fact]
    public void InvoiceLimitLabelRulesAreSavedOneAtATimeWithTheirScope()
    {
        // Rule 2 is stored. The scope holds shops 1 and 2 and warehouse 3, out of shops 1 and 2
        // and warehouses 3 and 4.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.InvoiceLimitRule.all': [{'rec_id': 2, 'rule_name': '超额', 'trade_label': 2, 'max_tag_amount': '1000', 'priority': 1, 'is_deleted': 0}],
            'setting.strategy.InvoiceLimitRule.queryCondition': {'json_value': '{\'shop_list\':\'1,2\',\'warehouse_list\':\'3\'}'},
            'setting.Shop.all': [{'id': 1, 'name': '甲店'}, {'id': 2, 'name': '乙店'}], 'setting.Warehouse.list': [{'id': 3, 'name': '主仓'}, {'id': 4, 'name': '副仓'}]}}"),
            "open InvoiceLimitOrderLabelsWindow", "click #btn_save", "click #btn_modify", "click #btn_new", "click #btn_new",
            "set \"#rule_list tr:last-child [field=max_tag_amount]\" 500", "click #btn_save",
            "set \"#rule_list tr:last-child [field=rule_name]\" 小额", "set \"#rule_list tr:last-child [field=trade_label]\" 1", "click #btn_save",
            "click #btn_menu_setting", "dump .dd_checks", "click .dd_checks option[value=4]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A save with no edits alerts, and so does modify with nothing checked.
        Assert.Contains("ALERT 数据未修改，无需保存", output);
        Assert.Contains("ALERT 请选择策略", output);
        // A second New before the first new rule is saved is refused.
        Assert.Contains("ALERT 请先保存已添加或已修改的规则", output);
        // Saving the new row with an amount but no name marks rule_name invalid.
        Assert.Contains("INVALID widget[type=text][field=rule_name][required]", output);
        // The saved rule has label 1, amount 500 as a number, a null priority and rec_id 0, and
        // the rules are reloaded. The refused saves leave this as the only save call.
        Assert.Contains("CALL setting.strategy.InvoiceLimitRule.save [\"{\\\"rule_name\\\":\\\"\\\\u5c0f\\\\u989d\\\",\\\"trade_label\\\":1,\\\"max_tag_amount\\\":500,\\\"priority\\\":null,\\\"is_deleted\\\":false,\\\"rec_id\\\":0}\"]\nCALL setting.strategy.InvoiceLimitRule.all []\nALERT 保存成功", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.InvoiceLimitRule.save ["));
        // The stored scope is checked in the dialog; the saved scope is what it closes with.
        Assert.Contains("widget[type=select-dropdown].dd_checks = 1,2", output);
        // Clicking warehouse 4 adds it to the stored 3. The dialog closes with 1, and the save
        // sends shops [1,2] and warehouses [3,4].
        Assert.Contains("CLOSE TextInputWindow 1\nCALL setting.strategy.InvoiceLimitRule.saveCondition [\"[1,2]\",\"[3,4]\"]\nALERT 保存成功", output);
    }

    // A stored scope with no shops yet opens with none checked, and the chosen ones are saved.
    [Fact]
    public void InvoiceLimitScopeWithNoShopsYetOpensAndSaves()
    {
        // An empty shop_list string leaves every shop unchecked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.InvoiceLimitRule.queryCondition': {'json_value': '{\'shop_list\':\'\',\'warehouse_list\':\'3\'}'},
            'setting.Shop.all': [{'id': 1, 'name': '甲店'}, {'id': 2, 'name': '乙店'}], 'setting.Warehouse.list': [{'id': 3, 'name': '主仓'}, {'id': 4, 'name': '副仓'}]}}"),
            "open InvoiceLimitOrderLabelsWindow", "click #btn_menu_setting", "click .dd_checks option[value=2]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN TextInputWindow", output);
        // Picking shop 2 and keeping warehouse 3 saves [2] and [3].
        Assert.Contains("CLOSE TextInputWindow 1\nCALL setting.strategy.InvoiceLimitRule.saveCondition [\"[2]\",\"[3]\"]\nALERT 保存成功", output);
    }

    [Fact]
    public void PicturePathRefusesAnEmptyOrUnwritableFolder()
    {
        // The host reports /tmp/pics as the stored folder and refuses a new one.
        var output = HostRunner.Run(HostRunner.Json(@"{'returns': {'ImageService.GetImageDir': '/tmp/pics', 'ImageService.SetImageDir': false}}"),
            "open PicturePathWindow", "dump #path", "set #path", "click #btn_save", "set #path /ro", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("widget[type=text]#path = /tmp/pics", output);
        // An emptied path is refused before the host is asked, so /ro is the only folder that
        // reaches SetImageDir.
        Assert.Contains("> click #btn_save\nALERT 请选择正确的图片路径！", output);
        Assert.Contains("HOST ImageService.SetImageDir [\"/ro\"]\nALERT 该目录不可写，请选择其它目录", output);
        Assert.Equal(1, HostRunner.Count(output, "HOST ImageService.SetImageDir"));

        // In a second run the host accepts the folder, and the window closes right after the call.
        output = HostRunner.Run(HostRunner.Json(@"{'returns': {'ImageService.SetImageDir': true}}"), "open PicturePathWindow", "set #path /data/pics", "click #btn_save", "quit");
        Assert.Contains("HOST ImageService.SetImageDir [\"/data/pics\"]\nCLOSE PicturePathWindow", output);
    }
}
