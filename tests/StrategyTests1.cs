using Xunit;

// The strategy screens of st-1 (setting/strategy, abnormal address ... gift rules): anchors and live
// broadcasts with their commission strategies, blacklists, area aliases, blind boxes, deposit
// supplements, goods change by priority, export timing and the pre-count gift rules.
public class StrategyTests1
{
    // Data files are written with ' for " to keep them readable.
    static string D(string json) { return json.Replace('\'', '"'); }

    [Fact]
    public void AnchorsAreCreatedEditedGivenAStrategyAndDeleted()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.strategy.anchor.Anchor.query': [{'id': 3, 'anchor_id': 3, 'anchor_name': '小美', 'role': 0, 'strategy_id': 5}],
            'setting.strategy.CommissionStrategy.querySelect': [{'id': 5, 'name': '策略A'}, {'id': 6, 'name': '策略B'}],
            'setting.strategy.anchor.Anchor.queryOne': {'anchor_id': 3, 'anchor_name': '小美', 'role': 2, 'platform_id': 69, 'month_salary': 5000}}}"),
            "open AnchorManageWindow", "click #btn_disable", "click #btn_new", "set [field=anchor_name] ", "click #btn_save",
            "set [field=anchor_name] 新", "set [field=month_salary] 12a3", "click #btn_save",
            "check #detail > tr[rec_id=3]", "click #btn_chg", "set [field=anchor_name] 小丽", "click #btn_save",
            "check #detail > tr[rec_id=3]", "dblclick #detail > tr[rec_id=3]", "set #detail>tr[rec_id=3]>td>widget 6", "click #btn_save",
            "check #detail > tr[rec_id=3]", "answer no", "click #btn_delete", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择要停用/启用的主播", output);
        // An empty name is refused before anything is sent.
        Assert.Contains("INVALID input[type=text][field=anchor_name][required]", output);
        Assert.Contains("CALL setting.strategy.anchor.Anchor.create [\"{\\\"anchor_name\\\":\\\"\\\\u65b0\\\",\\\"role\\\":0,\\\"platform_id\\\":0,\\\"platform_anchor_id\\\":\\\"\\\",\\\"month_salary\\\":\\\"123\\\"}\"]", output);
        // An edit sends the id it was opened with.
        Assert.Contains("\\\"month_salary\\\":\\\"5000\\\",\\\"anchor_id\\\":3}\"]", output);
        Assert.Contains("CALL setting.strategy.anchor.Anchor.updateAnchor [\"{\\\"anchor_id\\\":3,\\\"strategy_id\\\":6}\"]", output);
        Assert.Contains("CONFIRM 确定删除选中的主播吗? -> no\n> click #btn_delete\nCONFIRM", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.anchor.Anchor.delete [\"[3]\"]"));
    }

    [Fact]
    public void LiveBroadcastsAreEditedConfirmedDeletedAndTheirRowsSaved()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.strategy.LiveBroadcast.checkAnchorNum': {'json_value': '5'},
            'setting.strategy.LiveBroadcast.query': [{'id': 8, 'studio_name': '晚场', 'status': 0, 'strategy_id': 5, 'estimate_refund_ratio': 20}, {'id': 9, 'studio_name': '早场', 'status': 1, 'strategy_id': 5}],
            'setting.strategy.CommissionStrategy.querySelect': [{'id': 5, 'name': '策略A'}, {'id': 6, 'name': '策略B'}],
            'setting.strategy.anchor.Anchor.querySelect': [{'id': 3, 'name': '小美'}], 'setting.strategy.anchor.Anchor.queryOne': {'anchor_id': 3, 'strategy_id': 6},
            'setting.Shop.mine': [{'id': 1, 'name': '店1'}], 'setting.strategy.LiveBroadcast.delete': {'json_value': '2'},
            'setting.strategy.LiveBroadcast.getDetail': {'json_value': '{\'studio_name\': \'晚场\', \'anchor_id\': 3, \'shop_id\': 1, \'is_specify_goods\': 1, \'specify_goods_collection\': \'11,12\'}'},
            'setting.strategy.LiveBroadcast.queryGoodsSpecByIds': [{'id': 11, 'spec_no': 'A1'}, {'id': 12, 'spec_no': 'A2'}]}}"),
            "open LiveBroadcastWindow", "click #btn_chg", "check #live_broadcast_mgr > tr[rec_id=9]", "click #btn_chg",
            "check #live_broadcast_mgr > tr[rec_id=8]", "click #live_broadcast_mgr > tr[rec_id=8]", "click #btn_chg", "click #btn_save",
            "click #btn_add", "set #live_broadcast_info>[qp=studio_name] 新场", "set #live_broadcast_info>[qp=anchor_id] 3", "click #btn_add_api_goods_spec", "click #btn_save",
            "check #live_broadcast_mgr > tr[rec_id=9]", "dblclick #live_broadcast_mgr > tr[rec_id=9]",
            "set #live_broadcast_mgr>tr[rec_id=9]>td>[field=estimate_refund_ratio] 120", "click #btn_save",
            "check #live_broadcast_mgr > tr[rec_id=9]", "dblclick #live_broadcast_mgr > tr[rec_id=9]",
            "set #live_broadcast_mgr>tr[rec_id=9]>td>[field=estimate_refund_ratio] 30", "click #btn_save",
            "check #live_broadcast_mgr > tr[rec_id=8]", "check #live_broadcast_mgr > tr[rec_id=9]", "answer no", "click #btn_delete", "click #btn_delete",
            "click #btn_anchor_mgr", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 未选择直播场次", output);
        // Only a session waiting for confirmation is edited.
        Assert.Contains("ALERT 场次状态不是待确认状态", output);
        Assert.Contains("CALL setting.strategy.LiveBroadcast.getLog [8]", output);
        Assert.Contains("CALL setting.strategy.LiveBroadcast.queryGoodsSpecByIds [\"[\\\"11\\\",\\\"12\\\"]\"]", output);
        Assert.Contains("\\\"specify_goods_collection\\\":\\\"11,12\\\",\\\"studio_id\\\":8,\\\"select_goods_type\\\":0}\"]", output);
        // A new session takes the anchor's own strategy; platform goods need a shop first.
        Assert.Contains("ALERT 请先选择一个直播店铺", output);
        Assert.Contains("{\\\"studio_name\\\":\\\"\\\\u65b0\\\\u573a\\\",\\\"anchor_id\\\":\\\"3\\\",\\\"strategy_id\\\":\\\"6\\\"", output);
        Assert.Contains("ALERT 预估退款率为整数值且范围应在 0 到 100 之间", output);
        Assert.Contains("CALL setting.strategy.LiveBroadcast.updateLiveBraodcast [\"{\\\"estimate_refund_ratio\\\":\\\"30\\\",\\\"strategy_id\\\":5,\\\"other_fee\\\":0.0,\\\"studio_id\\\":9,", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LiveBroadcast.delete [\"[8,9]\"]"));
        Assert.Contains("ALERT 场次删除成功！", output);
        Assert.Contains("OPEN AnchorManageWindow", output);
    }

    [Fact]
    public void CommissionStrategiesCheckTheirRatiosAndLadders()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.strategy.CommissionStrategy.query': [{'id': 5, 'strategy_name': '策略A', 'status': 2}, {'id': 6, 'strategy_name': '策略B', 'status': 1}],
            'setting.strategy.CommissionStrategy.getDetail': {'json_value': '{\'strategy_name\': \'策略A\', \'type\': 3, \'rule\': 1, \'ladder_start1\': 0, \'ladder_end1\': 100, \'ladder_ratio1\': 5, \'ladder_start5\': 100, \'goodscfg_spec1\': \'A1,A2/11,12\', \'goodscfg_ratio1\': 3}'}}}"),
            "open CommissionStrategyWindow", "check #commission_strategy_list > tr[rec_id=6]", "click #btn_chg", "click #btn_disable",
            "check #commission_strategy_list > tr[rec_id=5]", "click #btn_chg", "click #btn_save",
            "click #btn_add", "set [key=strategy_name] 新策略", "set [key=type] 2", "set [key=rule] 1", "set #rule_ratio_edit 120", "click #btn_save",
            "set [key=type] 3", "click #btn_add5", "set [key=ladder_end1] 100", "set [key=ladder_ratio1] 5", "click #btn_add1",
            "set [key=ladder_start2] 50", "click #btn_add2", "set [key=ladder_start2] 100", "set [key=ladder_end2] 200", "set [key=ladder_ratio2] 6",
            "set [key=ladder_start5] 150", "click #btn_save", "set [key=ladder_start5] 200", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 佣金策略不是待启用状态", output);
        Assert.Contains("CALL setting.strategy.CommissionStrategy.enableOrDisable [\"[6]\",0]", output);
        // An edit keeps the goods ids behind the codes it shows.
        Assert.Contains("\\\"ladder_end1\\\":\\\"100\\\",\\\"ladder_ratio1\\\":5.0,\\\"ladder_start5\\\":\\\"100\\\",\\\"ladder_ratio5\\\":0.0,\\\"goodscfg_spec1\\\":\\\"11,12\\\",\\\"goodscfg_ratio1\\\":3.0", output);
        Assert.Contains("ALERT 分佣提成百分比应在 0 到 100 之间", output);
        Assert.Contains("ALERT 请输入正确的起止金额范围，且提成比例在 0 到 100 之间", output);
        // The top level must start at or above the last level's end.
        Assert.Contains("ALERT 请输入正确的起止金额范围（结束金额需大于起始金额", output);
        Assert.Contains("\\\"ladder_start2\\\":\\\"100\\\",\\\"ladder_end2\\\":\\\"200\\\",\\\"ladder_ratio2\\\":6.0,\\\"ladder_start5\\\":\\\"200\\\"", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.CommissionStrategy.insertOrUpdate"));
    }

    [Fact]
    public void LiveBroadcastGoodsArePickedAsSpecsSuitePartsOrPlatformGoods()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.strategy.LiveBroadcast.checkAnchorNum': {'json_value': '200'}, 'setting.Shop.mine': [{'id': 1, 'name': '店1'}, {'id': 2, 'name': '店2'}],
            'setting.SysSetting.get [\'auto_create_not_live_broadcast_shop\']': {'value': '2'},
            'setting.strategy.LiveBroadcast.queryGoodsSpec': [{'id': 11, 'spec_id': 11, 'spec_no': 'A1'}],
            'setting.strategy.LiveBroadcast.queryGoodsSuite': [{'id': 30, 'suite_id': 30, 'suite_no': 'S1'}],
            'goods.Suite.getSuiteSimpleDetailAdapter': [{'spec_id': 11, 'spec_no': 'A1'}, {'spec_id': 13, 'spec_no': 'A3'}],
            'setting.strategy.LiveBroadcast.queryGoodsSpecById [\'11\']': {'id': 11}, 'setting.strategy.LiveBroadcast.queryGoodsSpecById [\'13\']': {'id': 13},
            'goods.ApiGoods.query': [{'rec_id': 70, 'goods_id': 'g70'}], 'setting.strategy.LiveBroadcast.queryApiGoodsSpecById': {'rec_id': 70}}}"),
            "open LiveBroadcastWindow", "dump .flat_bar", "click #btn_auto_create_window", "set [key=auto_create_not_live_broadcast_shop] 1", "click #btn_save",
            "click #btn_add", "set #is_specify_goods 1", "click #btn_add_goods_spec", "check #goods_spec_list > tr[rec_id=11]", "dblclick #goods_spec_list > tr[rec_id=11]", "click #btn_save",
            "click #btn_add_goods_suite", "check #goods_spec_list > tr[rec_id=30]", "dblclick #goods_spec_list > tr[rec_id=30]", "click #btn_save",
            "click #btn_add_api_goods_spec", "set #shop_id>[qp=shop_id] 1", "click [name=select_goods_type][value=\"1\"]", "click #btn_add_api_goods_spec",
            "check #api_goods_spec_list > tr[rec_id=70]", "dblclick #api_goods_spec_list > tr[rec_id=70]", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // More than 100 anchors: the anchor is typed instead of chosen.
        Assert.Contains("#select_anchor[qp=anchor_id][delay_fill=setting.strategy.anchor.Anchor.querySelect] =  (display:none)", output);
        // The shop setting keeps the old and new shop names beside the value.
        Assert.Contains("CALL setting.SysSetting.set [\"auto_create_not_live_broadcast_shop\",\"1;店2;店1\",\"system\"]", output);
        // A suite brings its parts; a part already chosen is not added twice.
        Assert.Contains("CALL goods.Suite.getSuiteSimpleDetailAdapter [30]", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LiveBroadcast.queryGoodsSpecById [\"11\"]"));
        Assert.Contains("ALERT 请先选择一个直播店铺", output);
        Assert.Contains("CALL goods.ApiGoods.query [\"{\\\"shop_id\\\":\\\"1\\\"}\",null,null,null,null]", output);
        Assert.Contains("\\\"specify_goods_collection\\\":\\\"11,13\\\",\\\"studio_id\\\":0,\\\"select_goods_type\\\":1}\"]", output);
    }

    [Fact]
    public void AbnormalAddressesAndBlacklistEntriesAreAddedEditedAndDeleted()
    {
        var output = HostRunner.Run(D(@"{'calls': {'setting.strategy.AbnormalAddress.query': [{'id': 4, 'abnormal_addr': '某路1号', 'remark': 'r'}],
            'setting.strategy.BlackList.query': [{'id': 6, 'type': 2, 'data': '138', 'group_name': 'g', 'remark': 'x'}],
            'setting.strategy.BlackList.delete': {'error': 'in use', 'code': 1451}}}"),
            "open AbnormalAddressWindow", "click #btn_new_blacklist", "click #btn_ok", "set div.text>edit 新地址", "click #btn_ok",
            "check #abnormal_address_list > tr[rec_id=4]", "dblclick #abnormal_address_list > tr[rec_id=4]", "click #btn_ok", "click #btn_del",
            "check #abnormal_address_list > tr[rec_id=4]", "click #btn_del", "close",
            "open BlackListWindow", "click #btn_new_blacklist", "click #btn_save", "set [field=type] 3", "set [field=data] 某地", "click #btn_save",
            "check #blacklist_query > tr[rec_id=6]", "click #mnu_modify", "click #btn_save", "check #blacklist_query > tr[rec_id=6]", "click #btn_del", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The address is required; the remark is not.
        Assert.Contains("ALERT 请输入有效值", output);
        Assert.Contains("CALL setting.strategy.AbnormalAddress.insertOrUpdate [0,\"新地址\",\"\"]", output);
        Assert.Contains("CALL setting.strategy.AbnormalAddress.insertOrUpdate [4,\"某路1号\",\"r\"]", output);
        Assert.Contains("ALERT 请先选中要删除的异常地址数据!", output);
        Assert.Contains("CALL setting.strategy.AbnormalAddress.delete [\"[4]\"]", output);
        Assert.Contains("INVALID input[type=text][field=data][required]", output);
        Assert.Contains("CALL setting.strategy.BlackList.insertOrUpdate [0,3,\"某地\",\"\",\"\"]", output);
        Assert.Contains("CALL setting.strategy.BlackList.insertOrUpdate [6,2,\"138\",\"x\",\"g\"]", output);
        // A refused delete leaves the list as it was.
        Assert.Contains("CALL setting.strategy.BlackList.delete [\"[6]\"]\nALERT 删除失败\n> quit", output);
    }

    [Fact]
    public void AreaAliasesAreSavedPerLevelOrInheritedFromAbove()
    {
        var output = HostRunner.Run(D(@"{'local': {'province': [{'province_id': 33, 'name': '浙江'}], 'city': [{'city_id': 3301, 'name': '杭州', 'province_id': 33}],
            'district': [{'district_id': 330106, 'name': '西湖区', 'city_id': 3301}]}, 'calls': {'setting.Logistics.salesList': [{'id': 2, 'name': '顺丰'}],
            'setting.strategy.LogisticsAreaAlias.query': {'json_value': '{\'alias_name\': \'杭州市\', \'level\': 2}'}}}"),
            "open AreaAliasWindow", "click #btn_save", "click #region_tree option[value=3301]", "click #btn_save", "set #logistics 2",
            "click #region_tree option[value=330106]", "dump #inputs", "click #inherit", "set #edt_alias 西湖", "click #btn_save",
            "answer no", "click #inherit", "click #inherit", "click #area_alias_export", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择地区", output);
        Assert.Contains("ALERT 请选择物流公司", output);
        // A district opens with its city's alias, inherited and locked.
        Assert.Contains("CALL setting.strategy.LogisticsAreaAlias.query [2,33,3301,330106]\n> dump #inputs\nWINDOW AreaAliasWindow \"地区别名设置\"\n  div#inputs {disabled}\n    input[type=text]#edt_alias = 杭州市", output);
        Assert.Contains("CALL setting.strategy.LogisticsAreaAlias.insert [\"{\\\"logistics_id\\\":2,\\\"level\\\":3,\\\"alias_name\\\":\\\"\\\\u897f\\\\u6e56\\\",\\\"province_id\\\":33,\\\"city_id\\\":3301,\\\"district_id\\\":330106}\"]", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LogisticsAreaAlias.delete [2,33,3301,330106]"));
        Assert.Contains("HOST Window.ExportBySQL [\"setting.strategy.LogisticsAreaAlias.aliasExport\"", output);
    }
}
