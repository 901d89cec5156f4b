using Xunit;

// Strategy settings (setting/strategy), third part: package rules ... return visit rules.
public class StrategyTests3
{
    const string PackageData = @"{""calls"": {""setting.strategy.Package.query"": [{""rec_id"": 5, ""name"": ""小件"", ""package_type"": 1, ""min_value"": 0, ""max_value"": 2}],
        ""setting.strategy.Package.get"": {""rec_id"": 5, ""name"": ""组合"", ""package_type"": 3, ""min_value"": 0, ""max_value"": 0, ""packing_ratio"": 0.5, ""spec_id"": 8}}}";

    [Fact]
    public void PackageRuleIsEditedFromTheListAndTheStrategySwitchAsksFirst()
    {
        var output = HostRunner.Run(PackageData,
            "open PackageRuleWindow", "click #btn_edit", "check #package_rule_list > tr[rec_id=5]", "click #btn_edit", "dump #packing_ratio_div",
            "set widget[field=packing_ratio] 0.8", "click #btn_save",
            "click #enable_package_strategy", "answer no", "click #enable_package_strategy", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要编辑的策略", output);
        Assert.Contains("CALL setting.strategy.Package.get [5]", output);
        Assert.Contains("div#packing_ratio_div (display:block)", output);
        Assert.Contains("CALL setting.strategy.Package.insertOrUpdate [5,\"{\\\"name\\\":\\\"\\\\u7ec4\\\\u5408\\\",\\\"package_type\\\":3,\\\"min_value\\\":0,\\\"max_value\\\":0,\\\"packing_ratio\\\":0.8,\\\"spec_id\\\":8}\"]", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.Package.query"));
        Assert.Contains("CALL setting.SysSetting.set [\"open_package_strategy\",1,\"system\"]", output);
        Assert.Contains("CONFIRM 确定关闭包装策略吗？ -> no", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.set"));
    }

    [Fact]
    public void PackageRuleRefusesBadRatiosMissingPackingAndMinNotBelowMax()
    {
        var output = HostRunner.Run(PackageData,
            "open PackageRuleEditWindow 5", "set widget[field=packing_ratio] 2", "click #btn_save",
            "set widget[field=packing_ratio] 1", "set [field=spec_id] 0", "click #btn_save", "close",
            "open PackageRuleEditWindow 0", "click #btn_save", "set [field=name] 大件", "set [field=spec_id] 9",
            "set widget[field=min_value] 3", "set widget[field=max_value] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 录入的值不是有效数字", output);
        Assert.Contains("ALERT 请选择包装物", output);
        Assert.Contains("INVALID input", output);
        Assert.Contains("ALERT 最小值应小于最大值", output);
        Assert.DoesNotContain("CALL setting.strategy.Package.insertOrUpdate", output);
    }

    const string VisitData = @"{""calls"": {""setting.strategy.ReturnVisitRule.query"": [{""rec_id"": 4, ""rule_no"": ""HF01"", ""rule_name"": ""签收回访""}],
        ""setting.OperationReason.queryByClass"": [{""id"": 2, ""title"": ""满意度""}],
        ""setting.strategy.ReturnVisitRule.get"": {""rec_id"": 4, ""rule_no"": ""HF01"", ""rule_name"": ""签收回访"", ""visit_type"": 2, ""rule_type"": 37, ""sign_days"": 3},
        ""setting.strategy.ReturnVisitRule.ruleGoods"": [{""rec_id"": 11, ""spec_no"": ""A1"", ""is_suite"": 0}],
        ""setting.SysNoCfg.getSysNO"": {""json_value"": ""\""HF02\""""}}}";

    [Fact]
    public void ReturnVisitRuleShowsItsConditionMaskAndSavesItBackWithTheRemovedGoods()
    {
        var output = HostRunner.Run(VisitData,
            "open ReturnVisitRuleWindow", "check #rule_list > tr[rec_id=4]", "click #btn_mdy", "dump #sel_rule", "dump #condition",
            "check #goods_list > tr[rec_id=11]", "click #btn_del", "click #sel_rule option[value=6]", "click #sel_rule option[value=5]", "click #btn_save",
            "answer no", "click #btn_del", "click #btn_del", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.OperationReason.queryByClass [7]", output);
        Assert.Contains("#sel_rule[field=rule_type] = 1,3,6", output);
        Assert.Contains("div[type=1]\n", output);
        Assert.Contains("div[type=4][deleted]", output);
        Assert.Contains("CALL setting.strategy.ReturnVisitRule.update [4,\"{\\\"rule_no\\\":\\\"HF01\\\",\\\"rule_name\\\":\\\"\\\\u7b7e\\\\u6536\\\\u56de\\\\u8bbf\\\",\\\"visit_type\\\":2,\\\"rule_type\\\":21,", output);
        Assert.Contains("\"[{\\\"spec_id\\\":11,\\\"is_suite\\\":0,\\\"deleted\\\":1}]\"]", output);
        Assert.Contains("CALL setting.strategy.ReturnVisitRule.getCurrent [\"[4]\"]", output);
        Assert.Contains("CONFIRM 确定删除所选回访策略吗？ -> no", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.ReturnVisitRule.delete [4]"));
    }

    [Fact]
    public void NewReturnVisitRuleStartsWithShopAndWarehouseAndNeedsAConditionAndGoodsForTheGoodsCondition()
    {
        var output = HostRunner.Run(VisitData,
            "open ReturnVisitRuleEditWindow 0", "dump #sel_rule", "set [field=rule_name] 催评", "click #sel_rule option[value=6]", "click #btn_save",
            "click #sel_rule option[value=6]", "click #sel_rule option[value=1]", "click #sel_rule option[value=2]", "click #btn_save",
            "click #sel_rule option[value=4]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#sel_rule[field=rule_type] = 1,2", output);
        Assert.Contains("ALERT 请选择货品", output);
        Assert.Contains("ALERT 请选择赠品规则条件", output);
        Assert.Contains("CALL setting.strategy.ReturnVisitRule.insert [\"{\\\"rule_no\\\":\\\"HF02\\\",\\\"rule_name\\\":\\\"\\\\u50ac\\\\u8bc4\\\",\\\"visit_type\\\":2,\\\"rule_type\\\":8,", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.ReturnVisitRule.insert"));
    }

    [Fact]
    public void PresellTimeRulesSaveTheEditedRowsAfterTheirChecks()
    {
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
        Assert.Contains("CALL setting.strategy.PresellTimeRule.save [\"[{\\\"goods_keyword\\\":\\\"\\\\u5b9a\\\\u91d1\\\",\\\"spec_keyword\\\":\\\"\\\",\\\"keyword_type\\\":2,\\\"date_type\\\":1,\\\"date_postfix\\\":\\\"\\\",\\\"shop_list\\\":\\\"3\\\",\\\"priority\\\":null,\\\"is_deleted\\\":false,\\\"delay_time\\\":\\\"3\\\",\\\"rec_id\\\":0}]\"]", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.PresellTimeRule.delete [3]"));
    }

    [Fact]
    public void RefundReturnWarehouseStrategyOpensFromSysConfigByModeAndSavesTheChangedRows()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.getBatch"": {""json_value"": ""{}""},
            ""setting.SysSettingPair.queryRefundReturnWarehous"": [{""rec_id"": 1, ""from_id"": 0, ""name"": ""全局"", ""to_id"": 2}, {""rec_id"": 2, ""from_id"": 9, ""name"": ""天猫店"", ""to_id"": 2}],
            ""setting.Warehouse.mine"": [{""id"": 2, ""name"": ""主仓""}, {""id"": 5, ""name"": ""退货仓""}]}}",
            "open SysConfigWindow", "set [key=sales_refund_return_warehouse_mode] 1", "click #btn_sales_refund_return_warehouse", "dump #btn_apply_all",
            "set tr[rec_id=1]>td>[field=to_id] 5", "click #btn_save",
            "open RefundReturnWarehouseStrategyWindow 2", "dump .header", "set tr[rec_id=2]>td>[field=to_id] 5", "click #btn_apply_all", "click #btn_save",
            "open RefundReturnWarehouseStrategyWindow 7", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.SysSettingPair.queryRefundReturnWarehous [1]", output);
        Assert.Contains("button#btn_apply_all (display:none)", output);
        Assert.Contains("CALL setting.SysSettingPair.changeRefundReturnWarehous [\"[{\\\"rec_id\\\":1,\\\"type\\\":1,\\\"from_id\\\":0,\\\"to_id\\\":5}]\"]", output);
        Assert.Contains("td[hf=name] \"店铺\"", output);
        Assert.Contains("CALL setting.SysSettingPair.changeRefundReturnWarehous [\"[{\\\"rec_id\\\":1,\\\"type\\\":2,\\\"from_id\\\":0,\\\"to_id\\\":5},{\\\"rec_id\\\":2,\\\"type\\\":2,\\\"from_id\\\":9,\\\"to_id\\\":5}]\"]", output);
        Assert.Contains("ALERT 错误的设置模式\nCLOSE RefundReturnWarehouseStrategyWindow", output);
    }

    [Fact]
    public void RemarkUploadSavesItsSwitchesAndTheReissueTemplateAppendsTheClickedItem()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.getBatch"": {""json_value"": ""{\""sales_reissue_auto_upload_remark\"":\""0\"",\""refund_stockin_upload_remark\"":\""1\""}""},
            ""setting.SysSetting.get [\""sales_reissue_auto_upload_remark_template\""]"": {""value"": ""单号{.订单编号.}""}}}",
            "open RemarkUploadWindow", "dump [key=refund_stockin_upload_remark]", "click [key=sales_reissue_auto_upload_remark]",
            "click #btn_sales_reissue_auto_upload_remark_template", "click #options > button:nth-child(2)", "click #btn_save",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("[key=refund_stockin_upload_remark] = true", output);
        Assert.Contains("CALL setting.SysSetting.set [\"sales_reissue_auto_upload_remark_template\",\"单号{.订单编号.}{.物流单号.}\",\"system\"]", output);
        Assert.Contains("CALL setting.SysSetting.set [\"sales_reissue_auto_upload_remark\",\"1\",\"system\"]", output);
        Assert.DoesNotContain("CALL setting.SysSetting.set [\"refund_stockin_upload_remark\"", output);
    }
}
