/*
 * Drives the package, return visit, presell time, refund return warehouse, remark upload, message
 * card notice, remark extract and performance strategy windows through HostRunner.Run. Run takes a
 * JSON table of canned answers keyed by call name plus a script of UI commands, and returns a text
 * log. Each test reads that log for alerts, confirms, window closes and CALL lines with their
 * serialized arguments. The data constants are shared by several tests, so changing one changes
 * what each of them sees. Counts taken with HostRunner.Count pin how many times a call may be
 * sent.
 */
using Xunit;

// Strategy settings (setting/strategy), third part: package rules ... return visit rules.
public class StrategyTests3
{
    /// <summary>
    /// Rule 5 is listed by query, and get returns it with package type 3, packing ratio 0.5 and
    /// spec 8. The edit tests start from these values.
    /// </summary>
    const string PackageData = @"{""calls"": {""setting.strategy.Package.query"": [{""rec_id"": 5, ""name"": ""小件"", ""package_type"": 1, ""min_value"": 0, ""max_value"": 2}],
        ""setting.strategy.Package.get"": {""rec_id"": 5, ""name"": ""组合"", ""package_type"": 3, ""min_value"": 0, ""max_value"": 0, ""packing_ratio"": 0.5, ""spec_id"": 8}}}";

    [Fact]
    public void PackageRuleIsEditedFromTheListAndTheStrategySwitchAsksFirst()
    {
        // The first edit click comes with nothing checked, so it must alert; the second follows
        // checking row 5. After the save the strategy switch is clicked twice: the first click
        // turns it on without asking, and the queued answer no refuses the confirm that the second
        // click raises to turn it off.
        var output = HostRunner.Run(PackageData,
            "open PackageRuleWindow", "click #btn_edit", "check #package_rule_list > tr[rec_id=5]", "click #btn_edit", "dump #packing_ratio_div",
            "set widget[field=packing_ratio] 0.8", "click #btn_save",
            "click #enable_package_strategy", "answer no", "click #enable_package_strategy", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要编辑的策略", output);
        Assert.Contains("CALL setting.strategy.Package.get [5]", output);
        // The ratio container is expected to be visible for package type 3, the type that get
        // returned.
        Assert.Contains("div#packing_ratio_div (display:block)", output);
        // Only packing_ratio changes, from 0.5 to 0.8; every other field goes back as get returned
        // it, with the non-ASCII name written as JSON escapes.
        Assert.Contains("CALL setting.strategy.Package.insertOrUpdate [5,\"{\\\"name\\\":\\\"\\\\u7ec4\\\\u5408\\\",\\\"package_type\\\":3,\\\"min_value\\\":0,\\\"max_value\\\":0,\\\"packing_ratio\\\":0.8,\\\"spec_id\\\":8}\"]", output);
        // There are two list queries: one when the window opens and one when the save refreshes
        // it.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.Package.query"));
        Assert.Contains("CALL setting.SysSetting.set [\"open_package_strategy\",1,\"system\"]", output);
        Assert.Contains("CONFIRM 确定关闭包装策略吗？ -> no", output);
        // A single set call shows that the declined confirm sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.set"));
    }

    [Fact]
    public void PackageRuleRefusesBadRatiosMissingPackingAndMinNotBelowMax()
    {
        // Ratio 2 is refused as not a valid number. Ratio 1 passes, but spec 0 leaves the rule
        // without packing. The new rule (id 0) is then saved with no name, and later with min 3
        // and max 3, which fails because min must be strictly below max.
        var output = HostRunner.Run(PackageData,
            "open PackageRuleEditWindow 5", "set widget[field=packing_ratio] 2", "click #btn_save",
            "set widget[field=packing_ratio] 1", "set [field=spec_id] 0", "click #btn_save", "close",
            "open PackageRuleEditWindow 0", "click #btn_save", "set [field=name] 大件", "set [field=spec_id] 9",
            "set widget[field=min_value] 3", "set widget[field=max_value] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 录入的值不是有效数字", output);
        Assert.Contains("ALERT 请选择包装物", output);
        // The save with an empty name shows up as an INVALID marking on an input rather than as an
        // alert.
        Assert.Contains("INVALID input", output);
        Assert.Contains("ALERT 最小值应小于最大值", output);
        // Every save in this script is refused, so no insertOrUpdate may reach the log.
        Assert.DoesNotContain("CALL setting.strategy.Package.insertOrUpdate", output);
    }

    /// <summary>
    /// Rule 4 comes back with rule_type 37, a bit mask of its conditions, and getSysNO supplies
    /// HF02 as the number for a new rule.
    /// </summary>
    const string VisitData = @"{""calls"": {""setting.strategy.ReturnVisitRule.query"": [{""rec_id"": 4, ""rule_no"": ""HF01"", ""rule_name"": ""签收回访""}],
        ""setting.OperationReason.queryByClass"": [{""id"": 2, ""title"": ""满意度""}],
        ""setting.strategy.ReturnVisitRule.get"": {""rec_id"": 4, ""rule_no"": ""HF01"", ""rule_name"": ""签收回访"", ""visit_type"": 2, ""rule_type"": 37, ""sign_days"": 3},
        ""setting.strategy.ReturnVisitRule.ruleGoods"": [{""rec_id"": 11, ""spec_no"": ""A1"", ""is_suite"": 0}],
        ""setting.SysNoCfg.getSysNO"": {""json_value"": ""\""HF02\""""}}}";

    [Fact]
    public void ReturnVisitRuleShowsItsConditionMaskAndSavesItBackWithTheRemovedGoods()
    {
        // After rule 4 loads, option 6 is switched off and option 5 on before the save. The queued
        // no refuses the first delete confirm, and the second delete goes through.
        var output = HostRunner.Run(VisitData,
            "open ReturnVisitRuleWindow", "check #rule_list > tr[rec_id=4]", "click #btn_mdy", "dump #sel_rule", "dump #condition",
            "check #goods_list > tr[rec_id=11]", "click #btn_del", "click #sel_rule option[value=6]", "click #sel_rule option[value=5]", "click #btn_save",
            "answer no", "click #btn_del", "click #btn_del", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.OperationReason.queryByClass [7]", output);
        // Option n stands for bit 2^(n-1). 37 is 32+4+1, so options 6, 3 and 1 are shown as
        // selected.
        Assert.Contains("#sel_rule[field=rule_type] = 1,3,6", output);
        // The condition block of type 1 must appear with no further marker, while the block of
        // type 4 carries the deleted marker.
        Assert.Contains("div[type=1]\n", output);
        Assert.Contains("div[type=4][deleted]", output);
        // Dropping option 6 (32) and adding option 5 (16) turns 37 into 1+4+16 = 21.
        Assert.Contains("CALL setting.strategy.ReturnVisitRule.update [4,\"{\\\"rule_no\\\":\\\"HF01\\\",\\\"rule_name\\\":\\\"\\\\u7b7e\\\\u6536\\\\u56de\\\\u8bbf\\\",\\\"visit_type\\\":2,\\\"rule_type\\\":21,", output);
        // The removed goods row 11 is sent under spec_id with deleted set to 1, as the last
        // argument of update.
        Assert.Contains("\"[{\\\"spec_id\\\":11,\\\"is_suite\\\":0,\\\"deleted\\\":1}]\"]", output);
        // After the update, the saved rule is fetched again through getCurrent with its id list.
        Assert.Contains("CALL setting.strategy.ReturnVisitRule.getCurrent [\"[4]\"]", output);
        Assert.Contains("CONFIRM 确定删除所选回访策略吗？ -> no", output);
        // Two delete clicks produce one delete call, because the first confirm was answered no.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.ReturnVisitRule.delete [4]"));
    }

    [Fact]
    public void NewReturnVisitRuleStartsWithShopAndWarehouseAndNeedsAConditionAndGoodsForTheGoodsCondition()
    {
        // A new rule starts with options 1 and 2 (mask 3). Adding option 6 makes the save ask for
        // goods. Clearing options 6, 1 and 2 leaves no condition, so that save asks for one.
        // Option 4 alone then saves.
        var output = HostRunner.Run(VisitData,
            "open ReturnVisitRuleEditWindow 0", "dump #sel_rule", "set [field=rule_name] 催评", "click #sel_rule option[value=6]", "click #btn_save",
            "click #sel_rule option[value=6]", "click #sel_rule option[value=1]", "click #sel_rule option[value=2]", "click #btn_save",
            "click #sel_rule option[value=4]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#sel_rule[field=rule_type] = 1,2", output);
        Assert.Contains("ALERT 请选择货品", output);
        Assert.Contains("ALERT 请选择赠品规则条件", output);
        // Option 4 alone is 2^3 = 8, and the rule number is the HF02 supplied by getSysNO.
        Assert.Contains("CALL setting.strategy.ReturnVisitRule.insert [\"{\\\"rule_no\\\":\\\"HF02\\\",\\\"rule_name\\\":\\\"\\\\u50ac\\\\u8bc4\\\",\\\"visit_type\\\":2,\\\"rule_type\\\":8,", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.ReturnVisitRule.insert"));
    }

    [Fact]
    public void PresellTimeRulesSaveTheEditedRowsAfterTheirChecks()
    {
        // The first save has nothing changed. The new row then fails for lacking a shop, then for
        // the non-integer delay abc, then for pairing keyword_type 2 with a spec keyword. Clearing
        // that keyword lets the fourth save through. Row 3 is deleted after one declined confirm.
        var output = HostRunner.Run(@"{""calls"": {""setting.strategy.PresellTimeRule.all"": [{""rec_id"": 3, ""goods_keyword"": ""预售"", ""shop_list"": ""1,2"", ""delay_time"": ""2""}]}}",
            "open PresellTimeRuleWindow", "click #btn_save", "click #btn_new", "click #btn_save",
            "set tr[edit]>td>[field=goods_keyword] 定金", "set tr[edit]>td>[field=shop_list] 3", "set tr[edit]>td>[field=delay_time] abc", "click #btn_save",
            "set tr[edit]>td>[field=delay_time] 3", "set tr[edit]>td>[field=spec_keyword] 红", "set tr[edit]>td>[field=keyword_type] 2", "click #btn_save",
            "set tr[edit]>td>[field=spec_keyword] ", "click #btn_save",
            "check #rule_list>tr[rec_id=3]", "answer no", "click #btn_delete", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 数据未修改，无需保存", output);
        Assert.Contains("ALERT 请指定策略生效店铺", output);
        Assert.Contains("ALERT 延后天数只能为整数", output);
        Assert.Contains("ALERT 提取来源为‘从编号中提取’时,不可填写规格关键字", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.PresellTimeRule.save"));
        // Only the new row is sent, with rec_id 0; the loaded row 3 is left out because it was not
        // changed. Its untouched fields go out as date_type 1, an empty date_postfix, null
        // priority and is_deleted false, and delay_time stays a string.
        Assert.Contains("CALL setting.strategy.PresellTimeRule.save [\"[{\\\"goods_keyword\\\":\\\"\\\\u5b9a\\\\u91d1\\\",\\\"spec_keyword\\\":\\\"\\\",\\\"keyword_type\\\":2,\\\"date_type\\\":1,\\\"date_postfix\\\":\\\"\\\",\\\"shop_list\\\":\\\"3\\\",\\\"priority\\\":null,\\\"is_deleted\\\":false,\\\"delay_time\\\":\\\"3\\\",\\\"rec_id\\\":0}]\"]", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.PresellTimeRule.delete [3]"));
    }

    [Fact]
    public void RefundReturnWarehouseStrategyOpensFromSysConfigByModeAndSavesTheChangedRows()
    {
        // The first window opens from the settings window with mode 1, the second directly with
        // mode 2, and the third with 7, which matches neither mode.
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.getBatch"": {""json_value"": ""{}""},
            ""setting.SysSettingPair.queryRefundReturnWarehous"": [{""rec_id"": 1, ""from_id"": 0, ""name"": ""全局"", ""to_id"": 2}, {""rec_id"": 2, ""from_id"": 9, ""name"": ""天猫店"", ""to_id"": 2}],
            ""setting.Warehouse.mine"": [{""id"": 2, ""name"": ""主仓""}, {""id"": 5, ""name"": ""退货仓""}]}}",
            "open SysConfigWindow", "set [key=sales_refund_return_warehouse_mode] 1", "click #btn_sales_refund_return_warehouse", "dump #btn_apply_all",
            "set tr[rec_id=1]>td>[field=to_id] 5", "click #btn_save",
            "open RefundReturnWarehouseStrategyWindow 2", "dump .header", "set tr[rec_id=2]>td>[field=to_id] 5", "click #btn_apply_all", "click #btn_save",
            "open RefundReturnWarehouseStrategyWindow 7", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The mode set in the settings window is passed to the pair query.
        Assert.Contains("CALL setting.SysSettingPair.queryRefundReturnWarehous [1]", output);
        // Apply-all is hidden in mode 1.
        Assert.Contains("button#btn_apply_all (display:none)", output);
        // Only row 1, whose to_id changed from 2 to 5, is sent, tagged with type 1.
        Assert.Contains("CALL setting.SysSettingPair.changeRefundReturnWarehous [\"[{\\\"rec_id\\\":1,\\\"type\\\":1,\\\"from_id\\\":0,\\\"to_id\\\":5}]\"]", output);
        Assert.Contains("td[hf=name] \"店铺\"", output);
        // Apply-all copies row 2's new warehouse 5 to row 1, so both rows are sent as changed with
        // type 2.
        Assert.Contains("CALL setting.SysSettingPair.changeRefundReturnWarehous [\"[{\\\"rec_id\\\":1,\\\"type\\\":2,\\\"from_id\\\":0,\\\"to_id\\\":5},{\\\"rec_id\\\":2,\\\"type\\\":2,\\\"from_id\\\":9,\\\"to_id\\\":5}]\"]", output);
        // Mode 7 alerts, and the window closes immediately after.
        Assert.Contains("ALERT 错误的设置模式\nCLOSE RefundReturnWarehouseStrategyWindow", output);
    }

    [Fact]
    public void RemarkUploadSavesItsSwitchesAndTheReissueTemplateAppendsTheClickedItem()
    {
        // The batch read has reissue upload at 0 and refund upload at 1, and the template starts
        // as a single order-number macro.
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.getBatch"": {""json_value"": ""{\""sales_reissue_auto_upload_remark\"":\""0\"",\""refund_stockin_upload_remark\"":\""1\""}""},
            ""setting.SysSetting.get [\""sales_reissue_auto_upload_remark_template\""]"": {""value"": ""单号{.订单编号.}""}}}",
            "open RemarkUploadWindow", "dump [key=refund_stockin_upload_remark]", "click [key=sales_reissue_auto_upload_remark]",
            "click #btn_sales_reissue_auto_upload_remark_template", "click #options > button:nth-child(2)", "click #btn_save",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The refund switch loads as checked from its stored 1.
        Assert.Contains("[key=refund_stockin_upload_remark] = true", output);
        // The template dialog's save stores the template with the second option's macro appended
        // at its end.
        Assert.Contains("CALL setting.SysSetting.set [\"sales_reissue_auto_upload_remark_template\",\"单号{.订单编号.}{.物流单号.}\",\"system\"]", output);
        // The main save writes the reissue switch, clicked from 0 to on, as the string 1.
        Assert.Contains("CALL setting.SysSetting.set [\"sales_reissue_auto_upload_remark\",\"1\",\"system\"]", output);
        // The refund switch was not clicked, so its key is not written.
        Assert.DoesNotContain("CALL setting.SysSetting.set [\"refund_stockin_upload_remark\"", output);
    }

    [Fact]
    public void MessageCardNoticeLoadsEachSceneAndSavesWithTheRequiredItemsInFront()
    {
        // The reissue scene is open with content 1,2,3,4,6 and shop 3. The platform lookup offers
        // shops 3 and 4, and the shop list adds shop 7.
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.get [\""reissue_message_card_notice_open\""]"": {""value"": ""1""},
            ""setting.SysSetting.get [\""reissue_message_card_notice_content\""]"": {""value"": ""1,2,3,4,6""},
            ""setting.strategy.MsgCardNotice.getNoticeShop [1]"": [{""shop_id"": 3}],
            ""setting.strategy.MsgCardNotice.getShopByPlatformId"": [{""shop_id"": 3}, {""shop_id"": 4}],
            ""setting.Shop.mine"": [{""id"": 3, ""name"": ""天猫店""}, {""id"": 4, ""name"": ""淘宝店""}, {""id"": 7, ""name"": ""京东店""}]}}",
            "open ReissueMsgCardNoticeSettingWindow", "dump [qp=shop_id]", "set #address_notice_status 1", "set #delay_notice_status 1", "set [qp=delay_shop_id] ",
            "click #btn_save", "set [qp=delay_shop_id] 7", "set [field=delay_send_message] 3", "set #address_notice_status 0", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Shop 3 from getNoticeShop fills the reissue shop picker.
        Assert.Contains("[qp=shop_id][delay_fill=setting.Shop.mine][loaded] = 3\n", output);
        // With the address scene switched on, shops 3 and 4 from the platform lookup are saved
        // under scene 2.
        Assert.Contains("CALL setting.strategy.MsgCardNotice.saveNoticeShop [\"[3,4]\",2]", output);
        // With the delay scene on and its shop cleared, the save alerts.
        Assert.Contains("ALERT 请选择延迟发货场景的店铺", output);
        // The reissue content is stored as its item ids followed by two item names, each after a
        // semicolon.
        Assert.Contains("CALL setting.SysSetting.set [\"reissue_message_card_notice_content\",\"1,2,3,4,6;订单编号;订单编号\",\"system\"]", output);
        // With the address scene switched off again, its shop list is sent as null.
        Assert.Contains("CALL setting.strategy.MsgCardNotice.saveNoticeShop [null,2]", output);
        // The delay scene stores its own id list and its own pair of names.
        Assert.Contains("CALL setting.SysSetting.set [\"delay_message_card_notice_content\",\"1,2,3;订单编号;物流单号\",\"system\"]", output);
        // Scene 3 is saved with shop 7, and the success alert comes directly after that call.
        Assert.Contains("CALL setting.strategy.MsgCardNotice.saveNoticeShop [\"[7]\",3]\nALERT 保存成功！", output);
    }

    [Fact]
    public void MessageCardNoticeReopensWithTheSavedItemsOfItsStoredContent()
    {
        // Content that already ends with its names must come back unchanged on save, without the
        // names being added a second time.
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.get [\""reissue_message_card_notice_content\""]"": {""value"": ""1,2,3,4,6;订单编号;订单编号""}}}",
            "open ReissueMsgCardNoticeSettingWindow", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.SysSetting.set [\"reissue_message_card_notice_content\",\"1,2,3,4,6;订单编号;订单编号\",\"system\"]", output);
    }

    /// <summary>
    /// Rule 6 is a keyword rule of type 1 with stored target flag 4 and is_disabled 1. Exchange
    /// mode 1 and affix 2 are read for the exchange settings.
    /// </summary>
    const string RemarkData = @"{""calls"": {""setting.strategy.RemarkExtract.all [1]"": [{""rec_id"": 6, ""keyword"": ""加急"", ""type"": 1}],
        ""setting.strategy.RemarkExtract.get"": {""json_value"": ""{\""keyword\"": \""加急\"", \""type\"": 1, \""target\"": 4, \""is_disabled\"": 1}""},
        ""setting.CommonFlag.queryByClass"": [{""id"": 4, ""name"": ""加急""}, {""id"": 5, ""name"": ""发票""}],
        ""setting.SysSetting.get [\""remark_exchange_mode\""]"": {""value"": ""1""}, ""setting.SysSetting.get [\""remark_exchange_affix\""]"": {""value"": ""2""}}}";

    [Fact]
    public void RemarkExtractRuleIsEditedWithItsFlagAndNewRulesNeedAKeywordAndAWay()
    {
        // Rule 6 is edited from the first list. A new rule is then started from the second list
        // and saved three times: without a keyword, without a way, and with way 3. The two deletes
        // end with nothing deleted.
        var output = HostRunner.Run(RemarkData,
            "open RemarkExtractWindow", "dump #prefix", "check #cs_remarkrule_list>tr[rec_id=6]", "click #btn_cs_modify", "dump #flag_list",
            "set #keyword 特急", "set #flag_list 5", "click #btn_save",
            "click #btn_c_new", "click #btn_save", "set #keyword 发票", "click #btn_save", "click widget[value=3]", "click #btn_save",
            "click #btn_c_delete", "answer no", "click #btn_cs_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#prefix[readonly] = ##", output);
        Assert.Contains("WINDOW RemarkExtractEditWindow \"客服备注提取\"", output);
        // The stored target 4 checks flag 4 in the flag list.
        Assert.Contains("option[value=4][data-id=4][data-name=加急] {checked}", output);
        // The edit sends remark_class 1, the new keyword, flag 5 as target, and is_disabled as
        // true, converted from the stored 1.
        Assert.Contains("CALL setting.strategy.RemarkExtract.insertOrUpdate [6,\"{\\\"remark_class\\\":1,\\\"keyword\\\":\\\"\\\\u7279\\\\u6025\\\",\\\"type\\\":1,\\\"target\\\":5,\\\"is_disabled\\\":true}\"]", output);
        Assert.Contains("ALERT 请输入关键词", output);
        Assert.Contains("ALERT 请选择处理方式", output);
        // The new rule goes out with id 0, remark_class 2, the clicked way 3, and target 0 because
        // no flag was chosen.
        Assert.Contains("CALL setting.strategy.RemarkExtract.insertOrUpdate [0,\"{\\\"remark_class\\\":2,\\\"keyword\\\":\\\"\\\\u53d1\\\\u7968\\\",\\\"type\\\":3,\\\"target\\\":0,\\\"is_disabled\\\":false}\"]", output);
        Assert.Contains("CALL setting.strategy.RemarkExtract.all [2]", output);
        // The delete on the second list finds no rule selected. The delete on the first list is
        // declined by the queued no, so no delete call is sent.
        Assert.Contains("ALERT 请选择备注策略", output);
        Assert.DoesNotContain("CALL setting.strategy.RemarkExtract.delete", output);
    }

    [Fact]
    public void RemarkExchangeSettingsCheckTheirSeparatorsAndAskBeforeAModeChange()
    {
        // The goods exchange save is refused first and then declined at the mode-change confirm.
        // The simple exchange save is refused twice before it passes. The salesman macro gets only
        // a begin sign.
        var output = HostRunner.Run(RemarkData,
            "open RemarkExtractWindow", "click #btn_exchange_save", "set #goods_extract_sign 1", "set #remark_exchange_mode 0", "answer no", "click #btn_exchange_save",
            "click #btn_simple_exchange_save", "set #sub_number 4", "click #btn_simple_exchange_save", "set #extract_scope 2", "click #btn_simple_exchange_save",
            "set #salesman_begin [", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 未设置货品分隔符", output);
        Assert.Contains("CONFIRM 修改换货模式，换货符需要重新维护，请确定？ -> no", output);
        // Declining the confirm leaves both keys unwritten, including the separator that had
        // passed its check.
        Assert.DoesNotContain("CALL setting.SysSetting.set [\"goods_extract_sign\"", output);
        Assert.DoesNotContain("CALL setting.SysSetting.set [\"remark_exchange_mode\"", output);
        Assert.Contains("ALERT '开始/结束符'和'截取位数'需设置一个", output);
        Assert.Contains("ALERT 请设置提取范围", output);
        // The sub number is written as a number, not a string.
        Assert.Contains("CALL setting.SysSetting.set [\"simple_remark_exchange_sub_number\",4,\"system\"]", output);
        // Scope 2 is stored followed by the names of both remark kinds, each after a semicolon.
        Assert.Contains("CALL setting.SysSetting.set [\"simple_remark_exchange_extract_scope\",\"2;客服备注;客户备注\",\"system\"]", output);
        Assert.Contains("ALERT 请输入完整前后缀", output);
        // An incomplete begin/end pair writes nothing.
        Assert.DoesNotContain("CALL setting.SysSetting.set [\"salesman_macro_begin\"", output);
    }

    /// <summary>
    /// Rules 1 and 3 are enabled and rule 2 is disabled; the switch test depends on this mix.
    /// </summary>
    const string PerformanceData = @"{""calls"": {""setting.strategy.PerformanceStrategy.query"": [{""rec_id"": 1, ""rule_name"": ""拣货积分"", ""is_disabled"": 0}, {""rec_id"": 2, ""rule_name"": ""打包积分"", ""is_disabled"": 1}, {""rec_id"": 3, ""rule_name"": ""验货"", ""is_disabled"": 0}],
        ""setting.strategy.PerformanceStrategy.queryGoodsScoreList"": [{""rec_id"": 8, ""spec_no"": ""A1"", ""score"": 2}],
        ""setting.strategy.PerformanceStrategy.getPerformanceContrast"": {""total_score"": 100},
        ""setting.strategy.PerformanceStrategy.queryPickerPerformanceContrast"": [{""rec_id"": 1, ""employee_name"": ""张三"", ""score"": 10}]}}";

    [Fact]
    public void PerformanceRulesSwitchTogetherOnlyWhenTheyShareAStatusAndShowTheirLogs()
    {
        // The switch is pressed first with nothing checked, then with rules 1 and 3, and last
        // after rule 2 joins the checked rows, mixing disabled and enabled rules.
        var output = HostRunner.Run(PerformanceData,
            "open PerformanceRuleQueryWindow", "click #btn_open_stop", "check #rule_list>tr[rec_id=1]", "click #rule_list>tr[rec_id=1]", "check #rule_list>tr[rec_id=3]",
            "click #btn_open_stop", "check #rule_list>tr[rec_id=2]", "check #rule_list>tr[rec_id=1]",
            "click #btn_open_stop", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要启用/停用的策略", output);
        // Clicking row 1 loads its log.
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.queryRuleLogs [1]", output);
        Assert.Contains("ALERT 同时存在停用和启用的策略，请确认", output);
        // Rules 1 and 3 share is_disabled 0, so they switch together in one call.
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.disableEndbaleRule [\"[1,3]\"]", output);
        Assert.Contains("ALERT 启用/停用成功", output);
        // The press with mixed statuses sends nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.PerformanceStrategy.disableEndbaleRule"));
    }

    [Fact]
    public void ScoreRecalculationChecksItsDatesAndFixedRunsSpanAtMost31Days()
    {
        // The real-time attempt has the start after the end. The fixed attempt spans two months,
        // over the limit. Moving the start to eleven days before the end and picking employee type
        // 2 passes. The dialog is then reopened and run at once with its defaults.
        var output = HostRunner.Run(PerformanceData,
            "open PerformanceRuleQueryWindow", "click #btn_recal_score", "set [field=start_time] 2026-12-01", "set [field=end_time] 2026-11-01", "click #btn_real_time_recal_score",
            "set [field=start_time] 2026-10-01", "set [field=end_time] 2026-12-01", "click #btn_fixed_time_recal_score",
            "set [field=start_time] 2026-11-20", "click [field=employee_type] option[value=2]", "click #btn_fixed_time_recal_score",
            "click #btn_recal_score", "click #btn_real_time_recal_score", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 开始时间必须大于结束时间", output);
        Assert.Contains("ALERT 定时计算最多31天", output);
        // The employee type goes out as the string 2, and the success alert follows directly.
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.setFixedTimeRecalScore [\"2026-11-20\",\"2026-12-01\",\"2\"]\nALERT 重算时间设置成功", output);
        // With nothing set, both dates are the session day and all four employee types 1,2,3,4 are
        // sent.
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.realTimeRecalScore [\"" + HostRunner.SessionNow.ToString("yyyy-MM-dd") + "\",\"" + HostRunner.SessionNow.ToString("yyyy-MM-dd") + "\",\"1,2,3,4\"]", output);
        // Each of the two accepted runs closes the dialog.
        Assert.Equal(2, HostRunner.Count(output, "CLOSE PerformanceRuleRecalScoreWindow 1"));
    }

    [Fact]
    public void GoodsScoresAndPerformanceContrastQueryWithTheirFilters()
    {
        var output = HostRunner.Run(PerformanceData,
            "open PerformanceRuleQueryWindow", "click #btn_setting_goods_score", "set [qp=spec_no] A1", "click #btn_search", "key #goods_score_list F5",
            "dblclick #goods_score_list > tr[rec_id=8]", "set [field=score] 4", "click #btn_save", "close",
            "open PerformanceContrastWindow 1", "dump #perform_list2", "set [qp=start_time] 2026-12-01", "answer no", "click #btn_search", "click #btn_search", "dump #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The goods score table is attached to its query by call name, with multiple selection and
        // a context menu.
        Assert.Contains("XCALL table#goods_score_list[multiple][style=context-menu: selector(#goods_score_menu)] attach [\"setting.strategy.PerformanceStrategy.queryGoodsScoreList\"]", output);
        // Only the typed spec_no goes into the filter.
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.queryGoodsScoreList [\"{\\\"spec_no\\\":\\\"A1\\\"}\"]", output);
        // The spec's score dialog sends the score typed for the spec double-clicked, then the list is asked again.
        Assert.Contains("CALL goods.Goods.setScore [\"[{\\\"score\\\":4.0,\\\"spec_id\\\":8.0}]\"]\nCLOSE GoodsSpecScoreWindow 1\nCALL setting.strategy.PerformanceStrategy.queryGoodsScoreList", output);
        // The contrast window queries with employee_type 1 when it opens.
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.queryPickerPerformanceContrast [\"{\\\"employee_type\\\":1}\"]", output);
        Assert.Contains("table#perform_list2 (display:none)", output);
        // Of the two search clicks after the queued no, one calculation call is sent, carrying the
        // typed start time and employee type 1.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.PerformanceStrategy.calPerformanceContrastScore"));
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.calPerformanceContrastScore [\"{\\\"start_time\\\":\\\"2026-12-01\\\",\\\"employee_type\\\":1}\"]", output);
        // While the calculation runs, the search button stays focused and disabled and shows the
        // in-progress label.
        Assert.Contains("button#btn_search {focus,disabled} \"计算中...\"", output);
    }

    [Fact]
    public void PerformanceRuleDetailSavesTheRuleAndKeepsItsDefaultDetail()
    {
        // Detail 7 is the only detail of rule 1, and the editor shows it as the default detail.
        var output = HostRunner.Run(@"{""calls"": {""setting.strategy.PerformanceStrategy.query"": [{""rec_id"": 1, ""rule_name"": ""拣货积分"", ""employee_type"": 1, ""order_type"": 1, ""score_type"": 1, ""is_disabled"": 0}],
            ""setting.strategy.PerformanceStrategy.get"": {""rec_id"": 1, ""rule_name"": ""拣货积分"", ""order_type"": 1, ""score_type"": 1, ""start_time"": ""2026-12-01""},
            ""setting.strategy.PerformanceStrategy.getTradeScoreFormulaRuleList"": [{""rec_id"": 7, ""trade_options_display"": ""全部"", ""score_formula_display"": ""订单数*1""}]}}",
            "open PerformanceRuleQueryWindow", "click #btn_edit", "check #rule_list>tr[rec_id=1]", "click #btn_edit", "dump #rule_detail_list>tr[rec_id=7]",
            "check #rule_detail_list>tr[rec_id=7]", "click #btn_deleted_detail", "set #non_ladder_rule_info>[field=rule_name] 新拣货", "click #btn_save",
            "click #btn_new_deail", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要修改的策略!", output);
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.getTradeScoreFormulaRuleList [1]", output);
        // The default detail's row shows a notice instead of its trade options.
        Assert.Contains("td[field=trade_options_display] \"兜底策略明细不允许操作\"", output);
        Assert.Contains("ALERT 不允许删除默认策略明细", output);
        // The rename is sent together with the loaded fields, is_disabled false and rec_id 1,
        // followed by an empty list.
        Assert.Contains("CALL setting.strategy.PerformanceStrategy.modify [1,\"{\\\"rule_name\\\":\\\"\\\\u65b0\\\\u62e3\\\\u8d27\\\",\\\"order_type\\\":1,\\\"employee_type\\\":1,\\\"score_type\\\":1,\\\"start_time\\\":\\\"2026-12-01\\\",\\\"is_disabled\\\":false,\\\"rec_id\\\":1}\",\"[]\",", output);
        // A second detail with no conditions is refused alongside the default one.
        Assert.Contains("ALERT 只能允许一条策略明细，不包含任何条件", output);
        // Only the first save reaches modify.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.PerformanceStrategy.modify"));
    }
}
