using Xunit;

// The system configuration screen (setting/sys_config) and the setting dialogs around it.
public class SysSettingTests
{
    // Data files are written with ' for " to keep them readable.
    static string D(string json) { return json.Replace('\'', '"'); }

    const string Cfg = "'setting.SysSetting.getBatch': {'json_value': '{\\'sc_provider_symbol\\':\\'@\\',\\'sc_spec_split_symbol\\':\\'1\\'}'}";

    [Fact]
    public void SystemConfigLoadsItsSettingsAndSavesOnlyTheChangedOnes()
    {
        var output = HostRunner.Run(D(@"{'calls': {" + Cfg + @", 'setting.SysSetting.queryByClass': [{'key': 'sys_available_stock', 'value': '5'},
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
        Assert.Contains("span#sc_spec_split_symbol_label \"-\"", output);
        // An archive interval under 90 days keeps the window open; keys met before it are already written.
        Assert.Contains("CALL setting.SysSetting.set [\"sys_available_stock\",7,\"system\"]\nALERT 自动归档时间最小为90天\n> set", output);
        Assert.Contains("> click #btn_save\nCALL setting.SysSetting.set [\"sys_available_stock\",7,\"system\"]\nCALL setting.SysSetting.set [\"barcode_prefix\",\"69\",\"system\"]\nCALL setting.SysSetting.set [\"order_file_interval\",100,\"system\"]\nCLOSE SysConfigWindow", output);
        // Besides the load's own reset of the clear-zero-position switch, only the changed keys are written.
        Assert.Equal(5, HostRunner.Count(output, "CALL setting.SysSetting.set"));
    }

    [Fact]
    public void SystemConfigRefusesConflictingSettings()
    {
        var output = HostRunner.Run(D(@"{'calls': {" + Cfg + @", 'setting.SysSetting.queryByClass': [{'key': 'logistics_auto_sync_shoplist_1', 'value': '1,2'}]}}"),
            "open SysConfigWindow",
            "set [key=stock_sales_pack_consign_unblock_code] A1", "set [key=stockout_package_start_barcode_instruction] A1", "click #btn_save",
            "set [key=stockout_package_start_barcode_instruction] B1",
            "click [key=raw_refund_update_logistics_no_auto_merge]", "click [key=sales_refund_split_by_trade_order]", "click #btn_save",
            "click [key=sales_refund_split_by_trade_order]",
            "set [key=stock_sellcount_7day] 10", "set [key=stock_sellcount_14day] 5", "set [key=stock_sellcount_30day] 30",
            "set [key=stock_sellcount_60day] 60", "set [key=stock_sellcount_90day] 90", "click #btn_save",
            "set [key=stock_sellcount_14day] 14",
            // A shop already in another sync list is taken out of the new choice; save waits while the list is open.
            "popup [key=logistics_auto_sync_shoplist_2]", "click [key=logistics_auto_sync_shoplist_2] option[value=2]",
            "click [key=logistics_auto_sync_shoplist_2] option[value=3]", "click #btn_save",
            "dismiss [key=logistics_auto_sync_shoplist_2]", "dump [key=logistics_auto_sync_shoplist_2]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // These two stop the save before anything is written.
        Assert.Contains("> click #btn_save\nALERT 打包出错解除码与开启多人打包发货条码指令不能相同!\n>", output);
        Assert.Contains("> click #btn_save\nALERT 退换单自动合并和自动拆分配置不允许同时勾选\n>", output);
        // Sales-count days out of order stop each of the five keys (the others are written) and keep the window open.
        Assert.Equal(5, HostRunner.Count(output, "ALERT 自定义7/14/30/60/90天销量，天数设置必须从小到大"));
        Assert.DoesNotContain("CALL setting.SysSetting.set [\"stock_sellcount", output);
        Assert.DoesNotContain("CLOSE SysConfigWindow", output);
        Assert.Contains("> click #btn_save\n> dismiss", output);
        Assert.Contains("ALERT 店铺： 乙店 已经设置在同步时间为 08:00 的特殊处理店铺列表中，请取消后再添加！", output);
        Assert.Contains("[key=logistics_auto_sync_shoplist_2][multiple][changed] = 3", output);
    }

    [Fact]
    public void SystemConfigOpensThePurchasePanelAndItsSettingDialogs()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'weixin_qic_use_insure_type\':\'0\',\'weixin_qic_use_back_up_insure_type\':\'0\'}'},
            'setting.EmployeeRights.hasRight': {'json_value': 'false'}}}"),
            "open SysConfigWindow \"purchase\"", "wait 10", "dump .strip",
            "click #btn_goto_blacklist", "click #flowchart",
            "click #btn_setting_extract_barcode", "close", "click #btn_setting_no_barcode_pick_num_limit_by_employee", "close",
            "click #btn_user_define_stock_spec", "close", "click #btn_second_sn_goods", "close", "click #btn_goto_qic_config", "close",
            "dump #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("div[panel=purchase][style=display:block][selected] {current}", output);
        Assert.Contains("ALERT 无审单黑名单权限", output);
        Assert.Contains("ALERT 无进财审条件权限", output);
        foreach (var dialog in new[] { "SysExtractBarcodeWindow", "SysNoBarcodePickNumLimitByEmployeeWindow", "UserDefinedStockSpecWindow", "GoodsSnSyncWindow", "QicConfigWindow" })
            Assert.Contains("OPEN " + dialog + " modal", output);
        Assert.DoesNotContain("OPEN BlackListWindow", output);
    }

    [Fact]
    public void NumberingSavesTheEditedRowAndRefusesBadLengths()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.SysNoCfg.all': [{'rec_id': 1, 'name': '订单', 'prefix': 'JY', 'date_form': 1, 'postfix_len': 4},
            {'rec_id': 2, 'name': '采购单', 'prefix': 'CG', 'date_form': 2, 'postfix_len': 5}]}}"),
            "open SysNoWindow", "click #btn_save", "check #sys_no_list tr[rec_id=2]", "click #btn_chg",
            "set \"#sys_no_list tr[rec_id=2] [field=prefix]\" CGX", "set \"#sys_no_list tr[rec_id=2] [field=date_form]\" 0",
            "set \"#sys_no_list tr[rec_id=2] [field=postfix_len]\" 11", "click #btn_save",
            "set \"#sys_no_list tr[rec_id=2] [field=postfix_len]\" 0", "click #btn_save",
            "set \"#sys_no_list tr[rec_id=2] [field=postfix_len]\" 6", "click #btn_save", "dump #sys_no_list tr[rec_id=2] [field=date_form]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 没有任何修改", output);
        Assert.Contains("ALERT 自增值位数不能大于10", output);
        Assert.Contains("ALERT 自增值位数要大于零", output);
        Assert.Contains("CALL setting.SysNoCfg.update [\"2\",\"CGX\",0,6]\nALERT 保存成功", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysNoCfg.update"));
        Assert.Contains("[field=date_form][disabled] = 0 {disabled}", output);
    }

    [Fact]
    public void BarcodeExtractionRulesAreTestedSavedAndDeleted()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.SysSetting.getSysExtractBarcode [1]': [{'rec_id': 4, 'extract_way': 0, 'regular_expression': '^69', 'regular_expression_group': 1, 'priority': 1}],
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
        Assert.Contains("ALERT 截取长度不能为空，请检查", output);
        Assert.Contains("ALERT 优先级存在重复值，请检查", output);
        Assert.Contains("CALL goods.Barcode.extractBarcodeTest [\"6912345\",\"[{\\\"extract_way\\\":0,\\\"regular_expression\\\":\\\"^69\\\",\\\"regular_expression_group\\\":1,\\\"barcode_length\\\":0,\\\"start_intercept_position\\\":0,\\\"intercept_length\\\":0,\\\"priority\\\":1,\\\"rec_id\\\":4,\\\"type\\\":1},{\\\"extract_way\\\":1,\\\"regular_expression\\\":\\\"\\\",\\\"regular_expression_group\\\":0,\\\"barcode_length\\\":13,\\\"start_intercept_position\\\":2,\\\"intercept_length\\\":5,\\\"priority\\\":2,\\\"rec_id\\\":0,\\\"type\\\":1}]\"]", output);
        Assert.Contains("widget[type=text]#barcode_value = 12345", output);
        Assert.Contains("CALL setting.SysSetting.deleteSysExtractBarcode [\"[4]\"]", output);
        Assert.Contains("CALL setting.SysSetting.saveSysExtractBarcode [\"[{\\\"extract_way\\\":1,", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.saveSysExtractBarcode"));
    }

    [Fact]
    public void NoBarcodePickLimitsSaveTheWholeLimitAndRefuseBadGroups()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.SysSetting.getSysNoBarcodePickNumLimitByEmployee': [{'group_id': 0, 'employees': '全部', 'num_limit_everyday': 3}]}}"),
            "open SysNoBarcodePickNumLimitByEmployeeWindow \"\"", "check #employee_pick_num_limit_list tr:nth-child(2)", "click #btn_chg",
            "set \"#employee_pick_num_limit_list tr:nth-child(2) [field=num_limit_everyday]\" -1", "click #btn_save",
            "set \"#employee_pick_num_limit_list tr:nth-child(2) [field=num_limit_everyday]\" 5", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT '全部'无码拣货次数配置不合法，请检查", output);
        Assert.Contains("CALL setting.SysSetting.set [\"pda_no_barcode_pick_everyday_num\",5,\"system\"]\nALERT 保存成功！", output);

        // A new group turns the whole limit into the "others" group; a new group needs its employees.
        output = HostRunner.Run(D(@"{'calls': {'setting.SysSetting.getSysNoBarcodePickNumLimitByEmployee': [{'group_id': 0, 'employees': '全部', 'num_limit_everyday': 3}]}}"),
            "open SysNoBarcodePickNumLimitByEmployeeWindow \"\"", "click #btn_new", "dump #employee_pick_num_limit_list", "click #btn_save", "quit");
        Assert.Contains("tr[edit][can_update=1][group_id=-1][changed=true]", output);
        Assert.Contains("[field=employees][readonly] = 其它", output);
        Assert.Contains("ALERT 存在新增的配置，未设置员工，请检查", output);
        Assert.DoesNotContain("CALL setting.SysSetting.s", output);
    }

    const string Chats = @"'setting.DutyArrange.query': [{'rec_id': 3, 'chat_name': '值班群', 'webhook': 'https://hook/3'}],
        'setting.DutyArrange.queryGroupChatOne': [{'chat_name': '值班群', 'webhook': 'https://hook/3', 'secret': 'S3'}],
        'setting.DutyArrange.queryGroupChatMember': [{'rec_id': 8, 'member_id': 8, 'name': 'amy', 'mobile': '13800000000'}],
        'setting.DutyArrange.getPhoneByName': {'mobile': '13900000000'}, 'setting.DutyArrange.create': {'json_value': '9'}";

    [Fact]
    public void GroupChatsAreEditedWithTheirMembers()
    {
        var output = HostRunner.Run(D("{'calls': {" + Chats + "}}"),
            "open ThirdMessageSettingWindow true", "click #btn_modify", "check #group_chat_list tr[rec_id=3]", "click #btn_modify",
            "check #group_chat_member_list tr[rec_id=8]", "click #btn_delete", "click #btn_save",
            "click #btn_new", "set \"#group_chat_member_list tr:last-child [field=name]\" bob", "click #btn_save", "check #group_chat_list tr[rec_id=3]", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.DutyArrange.query [1]", output);
        Assert.Contains("ALERT 请选择群聊!", output);
        Assert.Contains("ALERT 请添加群聊成员明细", output);
        // The member's phone comes from the employee of that name.
        Assert.Contains("CALL setting.DutyArrange.getPhoneByName [\"bob\"]\nCALL setting.DutyArrange.updateGroupChat [\"{\\\"chat_name\\\":\\\"\\\\u503c\\\\u73ed\\\\u7fa4\\\",\\\"webhook\\\":\\\"https://hook/3\\\",\\\"secret\\\":\\\"S3\\\",\\\"type\\\":1,\\\"chat_id\\\":3}\",\"[{\\\"name\\\":\\\"bob\\\",\\\"mobile\\\":\\\"13900000000\\\",\\\"member_id\\\":0}]\",\"[8]\"]", output);
        Assert.Contains("CLOSE GroupChatEditWindow 1\nCALL setting.DutyArrange.query [1]", output);
        Assert.Contains("CONFIRM 确定删除群聊？ -> yes\nCALL setting.DutyArrange.delete [3]", output);
    }

    [Fact]
    public void GroupChatsNeedAWebhookSecretOnlyForDingTalkAndANameAndPhoneForEachMember()
    {
        var output = HostRunner.Run(D("{'calls': {" + Chats + "}}"),
            "open ThirdMessageSettingWindow true", "click #btn_new", "set [field=chat_name] 新群", "click #btn_new", "click #btn_save",
            "set \"#group_chat_member_list tr:last-child [field=mobile]\" 1", "set [field=secret] S", "click #btn_save", "close", "close",
            "open ThirdMessageSettingWindow false", "click #btn_new", "dump #secret", "set [field=chat_name] 企微群", "click #btn_new",
            "set \"#group_chat_member_list tr:last-child [field=mobile]\" 137", "set \"#group_chat_member_list tr:last-child [field=name]\" cat", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("> click #btn_save\nALERT secret不允许为空", output);
        Assert.Contains("ALERT 名字或者手机号不能为空", output);
        Assert.Contains("CALL setting.DutyArrange.query [0]", output);
        Assert.Contains("div#secret (display:none)", output);
        Assert.Contains("CALL setting.DutyArrange.create [\"{\\\"chat_name\\\":\\\"\\\\u4f01\\\\u5fae\\\\u7fa4\\\",\\\"webhook\\\":\\\"\\\",\\\"secret\\\":\\\"\\\",\\\"type\\\":2}\"", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.DutyArrange.create"));
    }
}
