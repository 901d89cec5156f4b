/*
 * Drives the setting and strategy screens through HostRunner scripts. Each test gives backend
 * responses in a JSON 'calls' map, plus 'local' region tables or a 'login' where needed. It then
 * runs UI steps and checks the text transcript for alerts, refused inputs, confirms with their
 * answers, window opens, host calls and the exact arguments sent to the backend. Validation tests
 * save step by step, so each alert is reached in turn before a final save goes through. A scripted
 * 'answer no' sets the reply to the next confirm, and the confirms after it read yes in these
 * transcripts.
 */
using Xunit;

// The strategy screens of st-1 (setting/strategy, abnormal address ... gift rules): anchors and live
// broadcasts with their commission strategies, blacklists, area aliases, blind boxes, deposit
// supplements, goods change by priority, export timing and the pre-count gift rules.
public class StrategyTests1
{
    // Data files are written with ' for " to keep them readable.

    [Fact]
    public void AnchorsAreCreatedEditedGivenAStrategyAndDeleted()
    {
        // The anchor row carries strategy 5. queryOne answers with role 2, platform 69 and salary
        // 5000, the values the edit step later sends back.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.anchor.Anchor.query': [{'id': 3, 'anchor_id': 3, 'anchor_name': '小美', 'role': 0, 'strategy_id': 5}],
            'setting.strategy.CommissionStrategy.querySelect': [{'id': 5, 'name': '策略A'}, {'id': 6, 'name': '策略B'}],
            'setting.strategy.anchor.Anchor.queryOne': {'anchor_id': 3, 'anchor_name': '小美', 'role': 2, 'platform_id': 69, 'month_salary': 5000}}}"),
            "open AnchorManageWindow", "click #btn_disable", "click #btn_new", "set [field=anchor_name] ", "click #btn_save",
            "set [field=anchor_name] 新", "set [field=month_salary] 12a3", "click #btn_save",
            "check #detail > tr[rec_id=3]", "click #btn_chg", "set [field=anchor_name] 小丽", "click #btn_save",
            "check #detail > tr[rec_id=3]", "dblclick #detail > tr[rec_id=3]", "set #detail>tr[rec_id=3]>td>widget 6", "click #btn_save",
            "check #detail > tr[rec_id=3]", "answer no", "click #btn_delete", "click #btn_delete", "quit");
        // ERROR is matched only after a newline, so only a transcript line starting with ERROR
        // fails these tests.
        Assert.DoesNotContain("\nERROR", output);
        // Disable with no row checked is refused before any call.
        Assert.Contains("ALERT 请选择要停用/启用的主播", output);
        // An empty name is refused before anything is sent.
        Assert.Contains("INVALID input[type=text][field=anchor_name][required]", output);
        // The typed salary 12a3 is sent as "123", with the letter dropped. A new anchor goes out
        // with role 0, platform 0 and an empty platform anchor id, and with no anchor_id.
        Assert.Contains("CALL setting.strategy.anchor.Anchor.create [\"{\\\"anchor_name\\\":\\\"\\\\u65b0\\\",\\\"role\\\":0,\\\"platform_id\\\":0,\\\"platform_anchor_id\\\":\\\"\\\",\\\"month_salary\\\":\\\"123\\\"}\"]", output);
        // An edit sends the id it was opened with.
        Assert.Contains("\\\"month_salary\\\":\\\"5000\\\",\\\"anchor_id\\\":3}\"]", output);
        // Double-clicking the row opens an inline strategy picker. Choosing 6 sends only the
        // anchor id and the new strategy id.
        Assert.Contains("CALL setting.strategy.anchor.Anchor.updateAnchor [\"{\\\"anchor_id\\\":3,\\\"strategy_id\\\":6}\"]", output);
        // The first delete is declined and the second confirmed, so the delete call appears once,
        // with the checked id as a JSON array string.
        Assert.Contains("CONFIRM 确定删除选中的主播吗? -> no\n> click #btn_delete\nCONFIRM", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.anchor.Anchor.delete [\"[3]\"]"));
    }

    [Fact]
    public void LiveBroadcastsAreEditedConfirmedDeletedAndTheirRowsSaved()
    {
        // Session 8 is pending (status 0) and session 9 is not (status 1). checkAnchorNum answers
        // 5, and session 8's stored goods collection is "11,12".
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.LiveBroadcast.checkAnchorNum': {'json_value': '5'},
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
        // Edit with no session checked is refused.
        Assert.Contains("ALERT 未选择直播场次", output);
        // Only a session waiting for confirmation is edited.
        Assert.Contains("ALERT 场次状态不是待确认状态", output);
        // Clicking session 8 loads its log.
        Assert.Contains("CALL setting.strategy.LiveBroadcast.getLog [8]", output);
        // The collection string is split into string ids, so the lookup receives ["11","12"], not
        // numbers.
        Assert.Contains("CALL setting.strategy.LiveBroadcast.queryGoodsSpecByIds [\"[\\\"11\\\",\\\"12\\\"]\"]", output);
        // Saving the edit sends the collection back joined as before, with the session id as
        // studio_id and select_goods_type 0.
        Assert.Contains("\\\"specify_goods_collection\\\":\\\"11,12\\\",\\\"studio_id\\\":8,\\\"select_goods_type\\\":0}\"]", output);
        // A new session takes the anchor's own strategy; platform goods need a shop first.
        Assert.Contains("ALERT 请先选择一个直播店铺", output);
        // Anchor 3 answered queryOne with strategy 6, so the new session's strategy_id is "6",
        // sent as a string beside the anchor id.
        Assert.Contains("{\\\"studio_name\\\":\\\"\\\\u65b0\\\\u573a\\\",\\\"anchor_id\\\":\\\"3\\\",\\\"strategy_id\\\":\\\"6\\\"", output);
        // An estimated refund ratio of 120 is refused; 30 is then accepted.
        Assert.Contains("ALERT 预估退款率为整数值且范围应在 0 到 100 之间", output);
        // The inline row save keeps session 9's strategy 5 and sends a zero other_fee, with the
        // row id as studio_id.
        Assert.Contains("CALL setting.strategy.LiveBroadcast.updateLiveBraodcast [\"{\\\"estimate_refund_ratio\\\":\\\"30\\\",\\\"strategy_id\\\":5,\\\"other_fee\\\":0.0,\\\"studio_id\\\":9,", output);
        // After the first confirm is declined, one delete goes out for both checked sessions, and
        // the json_value answer is followed by the success alert.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LiveBroadcast.delete [\"[8,9]\"]"));
        Assert.Contains("ALERT 场次删除成功！", output);
        // The anchor-manage button opens the anchor window from this screen.
        Assert.Contains("OPEN AnchorManageWindow", output);
    }

    [Fact]
    public void CommissionStrategiesCheckTheirRatiosAndLadders()
    {
        // Strategy 5 waits to be enabled (status 2) and 6 does not (status 1). Strategy 5's detail
        // stores a ladder whose top level starts at 100, and goods slot 1 as codes, a slash, then
        // ids.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.CommissionStrategy.query': [{'id': 5, 'strategy_name': '策略A', 'status': 2}, {'id': 6, 'strategy_name': '策略B', 'status': 1}],
            'setting.strategy.CommissionStrategy.getDetail': {'json_value': '{\'strategy_name\': \'策略A\', \'type\': 3, \'rule\': 1, \'ladder_start1\': 0, \'ladder_end1\': 100, \'ladder_ratio1\': 5, \'ladder_start5\': 100, \'goodscfg_spec1\': \'A1,A2/11,12\', \'goodscfg_ratio1\': 3}'}}}"),
            "open CommissionStrategyWindow", "check #commission_strategy_list > tr[rec_id=6]", "click #btn_chg", "click #btn_disable",
            "check #commission_strategy_list > tr[rec_id=5]", "click #btn_chg", "click #btn_save",
            "click #btn_add", "set [key=strategy_name] 新策略", "set [key=type] 2", "set [key=rule] 1", "set #rule_ratio_edit 120", "click #btn_save",
            "set [key=type] 3", "click #btn_add5", "set [key=ladder_end1] 100", "set [key=ladder_ratio1] 5", "click #btn_add1",
            "set [key=ladder_start2] 50", "click #btn_add2", "set [key=ladder_start2] 100", "set [key=ladder_end2] 200", "set [key=ladder_ratio2] 6",
            "set [key=ladder_start5] 150", "click #btn_save", "set [key=ladder_start5] 200", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Editing strategy 6 is refused because it is not waiting to be enabled, yet disable still
        // works on it.
        Assert.Contains("ALERT 佣金策略不是待启用状态", output);
        // Disable sends the checked ids as a JSON array string, then 0.
        Assert.Contains("CALL setting.strategy.CommissionStrategy.enableOrDisable [\"[6]\",0]", output);
        // An edit keeps the goods ids behind the codes it shows.
        Assert.Contains("\\\"ladder_end1\\\":\\\"100\\\",\\\"ladder_ratio1\\\":5.0,\\\"ladder_start5\\\":\\\"100\\\",\\\"ladder_ratio5\\\":0.0,\\\"goodscfg_spec1\\\":\\\"11,12\\\",\\\"goodscfg_ratio1\\\":3.0", output);
        // A type 2 strategy with rule 1 and a ratio of 120 is refused, because ratios must lie
        // within 0 to 100.
        Assert.Contains("ALERT 分佣提成百分比应在 0 到 100 之间", output);
        // Adding a level after level 2 was given only a start of 50, inside level 1's 0 to 100
        // range and with no end, is refused.
        Assert.Contains("ALERT 请输入正确的起止金额范围，且提成比例在 0 到 100 之间", output);
        // The top level must start at or above the last level's end.
        Assert.Contains("ALERT 请输入正确的起止金额范围（结束金额需大于起始金额", output);
        // Once level 2 runs from 100 to 200 at 6 and the top level starts at 200, the save goes
        // through. Ratios are sent as numbers and bounds as strings.
        Assert.Contains("\\\"ladder_start2\\\":\\\"100\\\",\\\"ladder_end2\\\":\\\"200\\\",\\\"ladder_ratio2\\\":6.0,\\\"ladder_start5\\\":\\\"200\\\"", output);
        // Only two saves succeed: the edit of strategy 5 and the finished new ladder.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.CommissionStrategy.insertOrUpdate"));
    }

    [Fact]
    public void ACommissionGoodsCodeIsRefusedOnlyWhereAnotherSlotHoldsThatWholeCode()
    {
        // Slot 1 already holds code A12 with id 12. The spec picker offers A1 (id 11) and A12 (id
        // 12).
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.CommissionStrategy.query': [{'id': 5, 'strategy_name': '策略A', 'status': 2}],
            'setting.strategy.CommissionStrategy.getDetail': {'json_value': '{\'strategy_name\': \'策略A\', \'type\': 3, \'goodscfg_spec1\': \'A12/12\', \'goodscfg_ratio1\': 3}'},
            'setting.strategy.LiveBroadcast.queryGoodsSpec': [{'id': 11, 'spec_id': 11, 'spec_no': 'A1'}, {'id': 12, 'spec_id': 12, 'spec_no': 'A12'}]}}"),
            "open CommissionStrategyWindow", "check #commission_strategy_list > tr[rec_id=5]", "click #btn_chg", "click #btn_select_goods2",
            "check #goods_spec_list > tr[rec_id=11]", "dblclick #goods_spec_list > tr[rec_id=11]", "click #btn_save", "dump [key=goodscfg_spec2]",
            // A refused pick leaves the slot's codes counted: A1, still in slot 2, is refused in slot 3.
            "click #btn_select_goods2", "check #goods_spec_list > tr[rec_id=12]", "dblclick #goods_spec_list > tr[rec_id=12]", "click #btn_save",
            "click #btn_select_goods3", "check #goods_spec_list > tr[rec_id=11]", "dblclick #goods_spec_list > tr[rec_id=11]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A12 picked for slot 2 is refused because slot 1 holds that whole code.
        Assert.Contains("ALERT 存在已经设置过提成比例的商品: A12", output);
        // The trailing newline pins this alert to exactly A1, so the A12 alert cannot satisfy it.
        Assert.Contains("ALERT 存在已经设置过提成比例的商品: A1\n", output);
        // A1 was accepted into slot 2 although it is the start of A12, since only whole codes
        // clash. The slot is read-only and keeps id 11 beside the code.
        Assert.Contains("[key=goodscfg_spec2][readonly][ids=11] = A1", output);
    }

    [Fact]
    public void LiveBroadcastGoodsArePickedAsSpecsSuitePartsOrPlatformGoods()
    {
        // checkAnchorNum answers 200 and the shop setting currently holds 2. Suite 30's parts are
        // specs 11 and 13, and 11 is also picked directly as a spec.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.LiveBroadcast.checkAnchorNum': {'json_value': '200'}, 'setting.Shop.mine': [{'id': 1, 'name': '店1'}, {'id': 2, 'name': '店2'}],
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
        // Spec 11 is looked up once, for its own pick; the suite adds only 13.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LiveBroadcast.queryGoodsSpecById [\"11\"]"));
        // Platform goods are refused until a shop is set. After that the query goes out with that
        // shop id as a string and four nulls.
        Assert.Contains("ALERT 请先选择一个直播店铺", output);
        Assert.Contains("CALL goods.ApiGoods.query [\"{\\\"shop_id\\\":\\\"1\\\"}\",null,null,null,null]", output);
        // Worked through: spec 11 plus suite parts 11 and 13 give the collection 11,13. It is
        // saved with select_goods_type 1 from the chosen radio and studio_id 0 for a new session.
        Assert.Contains("\\\"specify_goods_collection\\\":\\\"11,13\\\",\\\"studio_id\\\":0,\\\"select_goods_type\\\":1}\"]", output);
    }

    [Fact]
    public void AbnormalAddressesAndBlacklistEntriesAreAddedEditedAndDeleted()
    {
        // The blacklist delete answers with an error object, code 1451, instead of a value.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.AbnormalAddress.query': [{'id': 4, 'abnormal_addr': '某路1号', 'remark': 'r'}],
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
        // A new address goes with id 0 and an empty remark, and an edit of row 4 resends its
        // stored address and remark.
        Assert.Contains("CALL setting.strategy.AbnormalAddress.insertOrUpdate [0,\"新地址\",\"\"]", output);
        Assert.Contains("CALL setting.strategy.AbnormalAddress.insertOrUpdate [4,\"某路1号\",\"r\"]", output);
        // Delete with no row checked alerts. Once row 4 is checked, its id is sent as a JSON array
        // string.
        Assert.Contains("ALERT 请先选中要删除的异常地址数据!", output);
        Assert.Contains("CALL setting.strategy.AbnormalAddress.delete [\"[4]\"]", output);
        // An empty data field blocks the blacklist save.
        Assert.Contains("INVALID input[type=text][field=data][required]", output);
        // Arguments run id, type, data, remark, then group name, so the edit of row 6 goes as 6,
        // 2, 138, x, g.
        Assert.Contains("CALL setting.strategy.BlackList.insertOrUpdate [0,3,\"某地\",\"\",\"\"]", output);
        Assert.Contains("CALL setting.strategy.BlackList.insertOrUpdate [6,2,\"138\",\"x\",\"g\"]", output);
        // A refused delete leaves the list as it was.
        Assert.Contains("CALL setting.strategy.BlackList.delete [\"[6]\"]\nALERT 删除失败\n> quit", output);
    }

    [Fact]
    public void AreaAliasesAreSavedPerLevelOrInheritedFromAbove()
    {
        // 'local' gives one province, city and district. The alias query answers with a level 2
        // alias for whatever region is asked.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'province': [{'province_id': 33, 'name': '浙江'}], 'city': [{'city_id': 3301, 'name': '杭州', 'province_id': 33}],
            'district': [{'district_id': 330106, 'name': '西湖区', 'city_id': 3301}]}, 'calls': {'setting.Logistics.salesList': [{'id': 2, 'name': '顺丰'}],
            'setting.strategy.LogisticsAreaAlias.query': {'json_value': '{\'alias_name\': \'杭州市\', \'level\': 2}'}}}"),
            "open AreaAliasWindow", "click #btn_save", "click #region_tree option[value=3301]", "click #btn_save", "set #logistics 2",
            "click #region_tree option[value=330106]", "dump #inputs", "click #inherit", "set #edt_alias 西湖", "click #btn_save",
            "answer no", "click #inherit", "click #inherit", "click #area_alias_export", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Saving with no region, then with no logistics company, is refused in that order.
        Assert.Contains("ALERT 请选择地区", output);
        Assert.Contains("ALERT 请选择物流公司", output);
        // A district opens with its city's alias, inherited and locked.
        Assert.Contains("CALL setting.strategy.LogisticsAreaAlias.query [2,33,3301,330106]\n> dump #inputs\nWINDOW AreaAliasWindow \"地区别名设置\"\n  div#inputs {disabled}\n    input[type=text]#edt_alias = 杭州市", output);
        // After inherit is unchecked, the district's own alias is inserted at level 3 with all
        // three region ids and the logistics id.
        Assert.Contains("CALL setting.strategy.LogisticsAreaAlias.insert [\"{\\\"logistics_id\\\":2,\\\"level\\\":3,\\\"alias_name\\\":\\\"\\\\u897f\\\\u6e56\\\",\\\"province_id\\\":33,\\\"city_id\\\":3301,\\\"district_id\\\":330106}\"]", output);
        // With the answer no set before the next inherit click, the two clicks leave exactly one
        // delete of the district's alias.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LogisticsAreaAlias.delete [2,33,3301,330106]"));
        // Export goes through the host's SQL export, named by the alias export query.
        Assert.Contains("HOST Window.ExportBySQL [\"setting.strategy.LogisticsAreaAlias.aliasExport\"", output);
    }

    [Fact]
    public void BlindBoxRulesSaveTheirGoodsListsAndChangeStatus()
    {
        // Rule 7 is listed with status 1 but get answers 0. Its goods come as two lists, a plain
        // row (is_suite 否) and a suite row (是), each with its own group and choice type.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.BlindBoxRule.query': [{'id': 7, 'rule_no': 'B1', 'status': 1}, {'id': 8, 'rule_no': 'B2', 'status': 0}],
            'setting.strategy.BlindBoxRule.get': {'id': 7, 'rule_no': 'B1', 'status': 0},
            'setting.strategy.BlindBoxRule.getAdapter': [{'id': 7, 'rule_no': 'B1', 'rule_name': '盲盒1', 'shop_list': '1', 'rule_type': 1}],
            'setting.strategy.BlindBoxRule.getBlindBoxGoods': {'json_value': '[[{\'rec_id\': 91, \'spec_id\': 21, \'is_suite\': \'否\', \'num\': 2, \'choose_type\': 1, \'group_id\': 1, \'max_send_count\': 5, \'priority\': 1}],
                [{\'rec_id\': 92, \'spec_id\': 22, \'is_suite\': \'是\', \'num\': 1, \'choose_type\': 0, \'group_id\': 2, \'max_send_count\': 1, \'priority\': 1}]]'},
            'setting.Shop.mine': [{'shop_id': 1, 'shop_name': '店1'}], 'setting.Shop.hasRightList': [{'shop_id': 1}]}}"),
            "open BlindBoxRuleWindow", "click #btn_mdy", "check #rule_list > tr[rec_id=8]", "popup #blind_box_rule_menu", "dump #blind_box_rule_menu",
            "answer no", "click #mnu_stop", "click #btn_disable", "check #rule_list > tr[rec_id=8]",
            "check #rule_list > tr[rec_id=7]", "click #rule_list > tr[rec_id=7]", "click #btn_mdy",
            "set #goods_gourp_list>.goods_list_div>table>tr>td>[field=num] 0", "click #btn_save",
            "set #goods_gourp_list>.goods_list_div>table>tr>td>[field=num] 3", "click #btn_save",
            "click #btn_add", "click #btn_save", "set [field=rule_no] B9", "set [field=rule_name] 新盒", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Edit with no rule checked alerts.
        Assert.Contains("ALERT 请先选择要编辑的盲盒规则", output);
        // Clicking rule 7 loads its log.
        Assert.Contains("CALL setting.strategy.BlindBoxRule.getLog [7]", output);
        // A row with quantity 0 blocks the save.
        Assert.Contains("ALERT 盲盒列表不能存在数量为0的货品", output);
        // Only the changed row is sent, in its list's group and choice type; the rule stays in editing (1).
        Assert.Contains("CALL setting.strategy.BlindBoxRule.update [7,\"{\\\"rule_no\\\":\\\"B1\\\",\\\"rule_name\\\":\\\"\\\\u76f2\\\\u76d21\\\",\\\"shop_list\\\":\\\"1\\\",\\\"rule_type\\\":1,\\\"blind_box_goods\\\":\\\"\\\",\\\"remark\\\":\\\"\\\",\\\"status\\\":1,\\\"crm_prop_json\\\":\\\"\\\"}\",\"[]\",\"[{\\\"num\\\":3,\\\"is_suite\\\":\\\"0\\\",\\\"priority\\\":1,\\\"rec_id\\\":\\\"91\\\",\\\"spec_id\\\":21,\\\"group_id\\\":1,\\\"choose_type\\\":1,\\\"max_send_count\\\":5,\\\"cur_send_count\\\":0,\\\"deleted\\\":0}]\"]", output);
        // Closing the edit window with 1 re-reads rule 7. The sent row's is_suite 否 went out as
        // "0" and its rec_id as the string "91".
        Assert.Contains("CLOSE BlindBoxEditWindow 1\nCALL setting.strategy.BlindBoxRule.get [7]", output);
        // An enabled rule can be stopped or sent back to editing, not enabled again.
        Assert.Contains("    li#mnu_use {disabled} \"启用\"\n    li#mnu_stop \"停用\"\n    li#mnu_edit \"返回编辑中\"", output);
        // The menu's stop is declined, and the toolbar disable, then confirmed, sends rule 8
        // alone.
        Assert.Contains("CONFIRM 确定要停用策略吗? -> no\n> click #btn_disable\nCONFIRM 确定要停用策略吗? -> yes\nCALL setting.strategy.BlindBoxRule.disable [\"[8]\"]", output);
        // A new rule needs its number first, then at least one goods row.
        Assert.Contains("INVALID input[type=text][field=rule_no][required]", output);
        Assert.Contains("ALERT 请选择盲盒中货品", output);
    }

    [Fact]
    public void GoodsChangePrioritiesNeedAPriorityAndTwoDifferentSpecs()
    {
        // Row 3 swaps S5 out for S6 at priority 1. The spec picker offers only spec 5, so both
        // sides get the same code.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeEdit.getChangeGoodsPriority': [{'id': 3, 'out_spec_no': 'S5', 'in_spec_no': 'S6', 'priority': 1}],
            'sales.TradeEdit.getChangeGoodsPriorityStrategy': {'json_value': '{\'out_spec_no\': \'S5\', \'out_spec_id\': 5, \'in_spec_no\': \'S6\', \'in_spec_id\': 6, \'priority\': 1, \'is_disabled\': 0}'},
            'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5'}]}}"),
            "open ChangeGoodsByPrioritySelectWindow", "click #btn_new", "click #btn_out_spec_new", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]",
            "click #btn_in_spec_new", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]", "click #btn_save",
            "set [field=priority] 2", "click #btn_save", "close", "check #goods_list > tr[rec_id=3]", "click #btn_new", "set [field=priority] 4", "click #btn_save",
            "click #mnu_delete_sel", "check #goods_list > tr[rec_id=3]", "click #mnu_delete_sel", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first save is refused for the missing priority, the next for the out and in specs
        // being the same code.
        Assert.Contains("ALERT 请填写优先级", output);
        Assert.Contains("ALERT 商家编码不能相同!", output);
        // With row 3 checked, New loads that strategy for editing.
        Assert.Contains("CALL sales.TradeEdit.getChangeGoodsPriorityStrategy [3]", output);
        // The save sends out spec 5, in spec 6, the typed priority 4, and is_disabled 0 turned
        // into false.
        Assert.Contains("CALL sales.TradeEdit.insertOrUpdateChangeGoodsByPriority [\"{\\\"out_spec\\\":5,\\\"in_spec\\\":6,\\\"priority\\\":4,\\\"is_disabled\\\":false}\"]", output);
        // The first delete finds no row selected; checking row 3 again lets the delete send its
        // id.
        Assert.Contains("ALERT 请选择策略!", output);
        Assert.Contains("CALL sales.TradeEdit.deleteChangeGoodsByPriority [\"[3]\"]", output);
    }

    [Fact]
    public void DepositSupplementRulesCheckTheirGoodsTimesAndAmounts()
    {
        // Rule 2 has deposit goods 41 and no supplement goods (0), and goods 41 is matched to
        // target 5 with type 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.DepositSupplement.queryRule': [{'id': 2, 'rule_no': 'D1', 'status': 0, 'deposit_rec_id': 41, 'supplement_rec_id': 0}],
            'goods.ApiGoods.get': {'pic_url': '', 'match_target_type': 2, 'match_target_id': 5}, 'sales.DepositSupplement.getRule': {'id': 2, 'status': 1},
            'setting.Shop.mine': [{'id': 1, 'name': '店1'}], 'goods.ApiGoods.query': [{'rec_id': 41, 'goods_name': '衬衫'}],
            'goods.ApiGoods.getAdapter': [{'rec_id': 41, 'goods_name': '衬衫', 'goods_id': '900', 'spec_id': '901'}],
            'sales.DepositSupplement.queryRecord': [{'id': 6, 'rule_no': 'D1'}]}}"),
            "open DepositSupplementRuleWindow", "check #rule_list > tr[rec_id=2]", "click #rule_list > tr[rec_id=2]", "click [panel=supplement_goods_list]",
            "popup #rule_menu", "answer no", "click #mnu_enable",
            "click #btn_add", "click #btn_add_deposit", "set #shop_id 1", "set [field=rule_no] D9", "set [field=rule_name] 定金", "click #btn_save",
            "set [field=deposit_start_time] 2026-12-01 10:00:00", "click #btn_save",
            "click #btn_add_deposit", "click #btn_search", "check #api_goods_list > tr[rec_id=41]", "dblclick #api_goods_list > tr[rec_id=41]",
            "set [field=amount_down] 50", "set [field=amount_up] 10", "click #btn_save", "set [field=amount_up] 100", "click #btn_save",
            "set [field=supplement_start_time] 2026-11-01 10:00:00", "click #btn_add_supplement", "click #btn_search", "check #api_goods_list > tr[rec_id=41]",
            "dblclick #api_goods_list > tr[rec_id=41]", "click #btn_save", "set [field=supplement_start_time] 2026-12-02 10:00:00", "click #btn_save", "close",
            "open DepositSupplementRecordWindow", "click #btn_search", "check #record_list > tr[rec_id=6]", "click #record_list > tr[rec_id=6]", "click [panel=supplement_list]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The deposit goods' system match shows as a suite; a rule without supplement goods clears that tab.
        Assert.Contains("CALL goods.ApiGoods.get [41]\nCALL goods.Suite.apiMatchGet [5,1]", output);
        Assert.Contains("HOST ImageService.SetElement [\"<img id=\\\"supplement_img\\\">\",\" \",false]", output);
        // Enable asks whether to refresh matches; answered no, it sends 0 and re-reads the rule.
        Assert.Contains("CONFIRM 启用策略后,是否立即执行刷新补款订单匹配情况? -> no\nCALL sales.DepositSupplement.enableRule [2,0]\nALERT 启用成功\nCALL sales.DepositSupplement.getRule [2]", output);
        // The new rule is checked in order: shop, deposit start time, deposit goods, amount
        // bounds, supplement goods, then supplement start.
        Assert.Contains("ALERT 请给策略指定店铺", output);
        Assert.Contains("ALERT 请选择定金付款开始时间", output);
        Assert.Contains("ALERT 请添加定金款货品", output);
        // A lower bound of 50 over an upper bound of 10 is refused; an upper bound of 100 passes.
        Assert.Contains("ALERT 补款金款下限不能高于补款金额上限", output);
        // Supplement amounts call for supplement goods and a start no earlier than the deposit's.
        Assert.Contains("ALERT 请添加补款货品", output);
        // A supplement start a month before the deposit start is refused, and one a day after
        // passes.
        Assert.Contains("ALERT 补款付款开始时间不能早于定金付款开始时间", output);
        // The saved ids are goods 41's platform goods_id and spec_id strings, used on both sides.
        Assert.Contains("CALL sales.DepositSupplement.createRule [\"{\\\"rule_no\\\":\\\"D9\\\",\\\"rule_name\\\":\\\"\\\\u5b9a\\\\u91d1\\\",\\\"shop_id\\\":1,\\\"deposit_start_time\\\":\\\"2026-12-01 10:00:00\\\",\\\"supplement_start_time\\\":\\\"2026-12-02 10:00:00\\\",\\\"amount_down\\\":\\\"50\\\",\\\"amount_up\\\":\\\"100\\\",\\\"deposit_goods_id\\\":\\\"900\\\",\\\"deposit_spec_id\\\":\\\"901\\\",\\\"supplement_goods_id\\\":\\\"900\\\",\\\"supplement_spec_id\\\":\\\"901\\\"}\"]", output);
        // Clicking record 6 loads its deposit trades, and the supplement tab loads its supplement
        // trades.
        Assert.Contains("CALL sales.DepositSupplement.queryDepositTradeList [6]", output);
        Assert.Contains("CALL sales.DepositSupplement.querySupplementTradeList [6]", output);
    }

    [Fact]
    public void ExportTimingStrategiesFollowTheirPageAndCycleAndOnlyTheCreatorEdits()
    {
        // Login uid 7 matches strategy 4's operator but not strategy 5's (8). Strategy 4 has
        // warehouse ids and no shop ids; strategy 5 has the reverse.
        var output = HostRunner.Run(HostRunner.Json(@"{'login': {'uid': 7}, 'calls': {'setting.strategy.ExportTiming.query': [{'id': 4, 'statistic_page': 3}, {'id': 5, 'statistic_page': 1}],
            'setting.strategy.ExportTiming.getDetail [4]': {'strategy_name': '月库存', 'operator_id': 7, 'statistic_page': 3, 'statistic_dimension': 2, 'export_cycle': 2, 'export_time': 15, 'email': 'a@b.c', 'shop_ids': null, 'warehouse_ids': '1'},
            'setting.strategy.ExportTiming.getDetail [5]': {'strategy_name': '订单', 'operator_id': 8, 'statistic_page': 1, 'export_cycle': 1, 'export_time': 3, 'email': 'a@b.c', 'shop_ids': '1', 'warehouse_ids': null},
            'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'setting.strategy.VirtualWarehouse.mineAll': [{'id': 9, 'name': '虚拟仓'}]}}"),
            "open ExportTimingSettingWindow", "click #btn_chg", "click #btn_new", "set [field=strategy_name] 新策略", "set [field=statistic_page] 6",
            "set [field=export_cycle] 0", "click #btn_save", "set [field=email] x@y.z", "click #btn_save",
            "check #export_strategy_list > tr[rec_id=4]", "click #btn_chg", "dump [field=statistic_dimension]", "click #btn_save",
            "check #export_strategy_list > tr[rec_id=5]", "click #btn_chg", "click #btn_save", "close", "click #btn_del", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Edit with no row checked alerts.
        Assert.Contains("ALERT 请选择一行", output);
        // A virtual-warehouse page lists virtual warehouses; a daily export has no export time.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.mineAll []", output);
        // A new strategy without an email is blocked.
        Assert.Contains("INVALID input[type=text][field=email][required]", output);
        // Cycle 0 sends export_time 0. Both lists go as null, and so do the unset dimension and
        // type.
        Assert.Contains("CALL setting.strategy.ExportTiming.create [null,null,\"{\\\"strategy_name\\\":\\\"\\\\u65b0\\\\u7b56\\\\u7565\\\",\\\"statistic_page\\\":6,\\\"statistic_dimension\\\":null,\\\"statistic_type\\\":null,\\\"export_cycle\\\":0,\\\"export_time\\\":0,\\\"email\\\":\\\"x@y.z\\\"}\"]", output);
        // Strategy 4's stored dimension 2 is shown checked.
        Assert.Contains("option[value=2] {checked} \"按照货品分类统计\"", output);
        // Warehouse ids "1" go as "[1]" in the second argument and the null shop ids as null in
        // the first, with the id added as rec_id.
        Assert.Contains("CALL setting.strategy.ExportTiming.updateInfo [null,\"[1]\",\"{\\\"strategy_name\\\":\\\"\\\\u6708\\\\u5e93\\\\u5b58\\\",\\\"statistic_page\\\":3,\\\"statistic_dimension\\\":2,\\\"statistic_type\\\":null,\\\"export_cycle\\\":2,\\\"export_time\\\":15,\\\"email\\\":\\\"a@b.c\\\",\\\"rec_id\\\":4}\"]", output);
        // Strategy 5 belongs to operator 8, so the logged-in uid 7 may not change it.
        Assert.Contains("ALERT 当前账号非此策略的创建者,不能修改", output);
        // After the editor closes, delete uses the still-checked row 5.
        Assert.Contains("CALL setting.strategy.ExportTiming.deleteInfo [5]\nALERT 删除成功", output);
    }

    [Fact]
    public void PreCountGiftRulesCheckSessionsTradePoolsAndQueues()
    {
        // The one-pool trade cap is 100. Session 3 is enabled with manual release, and session 4
        // is executed (status 3) without it. Pool 30 under session 3 may queue 50 trades and has
        // one queued.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'pre_gift_max_one_trade_condition_count\': \'100\'}'},
            'setting.strategy.PreGift.queryTimeRound': [{'id': 3, 'status': 1, 'time_type': 1, 'manual_release': 1}, {'id': 4, 'status': 3, 'manual_release': 0}],
            'setting.strategy.PreGift.queryTimeSubConditions': [{'id': 30, 'time_id': 3, 'status': 1, 'max_trade_count': 50, 'manual_check': 1}],
            'setting.Shop.mine': [{'id': 1, 'name': '店1'}], 'setting.SysSetting.get [\'pre_gift_max_one_trade_condition_count\']': {'value': '100'},
            'setting.strategy.PreGift.queryQueueTradeByCondition': [{'id': 70, 'trade_no': 'T70'}],
            'setting.strategy.PreGift.existsQueueTradeByTimeId': {'json_value': 'false'}, 'setting.strategy.PreGift.manualExecuteTimeRound': {'json_value': 'null'}}}"),
            "open GiftPreCountRuleWindow", "answer no", "click #btn_enable", "click #btn_enable", "dump #rule_status",
            "check #session_list > tr[rec_id=4]", "click #btn_modify_time_round", "click #mnu_after_execute_release", "check #session_list > tr[rec_id=4]",
            "click #btn_add_time_round", "click #btn_save", "set [field=execute_time] 2020-01-01 10:00:00", "click #btn_save",
            "set [field=execute_time] 2030-01-01 10:00:00", "click #btn_save",
            "check #session_list > tr[rec_id=3]", "click #session_list > tr[rec_id=3]", "click #btn_add_trade_condition", "click #btn_save",
            "set [field=shop_list] 1", "set #max_trade_count 500", "click #btn_save", "set #max_trade_count 50", "click #btn_save",
            "set [field=start_time] 2030-01-01 10:00:00", "set [field=end_time] 2030-01-02 11:00:00", "click #btn_save",
            "set [field=end_time] 2030-01-01 20:00:00", "click #btn_save",
            "check #condition_list > tr[rec_id=30]", "click #mnu_query_trade_queue", "answer no", "click #btn_confirm", "click #btn_confirm",
            "click #mnu_pre_execute_time_round", "set [key=pre_gift_max_one_trade_condition_count] 200", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Enable asks twice: the first try is declined, and the second passes both confirms before
        // the call.
        Assert.Contains("CONFIRM 启用会删除上一次排队产生的订单池，是否继续？ -> no\n> click #btn_enable\nCONFIRM 启用会删除上一次排队产生的订单池，是否继续？ -> yes\nCONFIRM 启用后不可再添加活动场，是否继续？ -> yes\nCALL setting.strategy.PreGift.enable []", output);
        // The status dump shows the rule enabled afterwards.
        Assert.Contains("option[value=1] {checked} \"启用\"", output);
        // An executed session is locked; only a session set to manual release is released by hand.
        Assert.Contains("ALERT 执行之后不能修改活动", output);
        Assert.Contains("ALERT 活动场未选择手动解冻订单，无需手动释放", output);
        // An execution time is required and must be later than now.
        Assert.Contains("ALERT 请录入执行时间！", output);
        Assert.Contains("ALERT 执行时间需要比现在大！", output);
        // A new session goes with rec_id 0 and manual_release false.
        Assert.Contains("CALL setting.strategy.PreGift.insertOrUpdateTimeRound [\"{\\\"execute_time\\\":\\\"2030-01-01 10:00:00\\\",\\\"manual_release\\\":false,\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":0}\"]", output);
        // A pool needs a shop and a count above 0 and at most the cap, so 500 against 100 is
        // refused and 50 passes.
        Assert.Contains("ALERT 请选择店铺！", output);
        Assert.Contains("ALERT 执行前N策略排队订单数量需大于0/不能大于！100", output);
        // Start and end are required and may be at most 24 hours apart. A day and an hour apart is
        // refused; ten hours passes.
        Assert.Contains("ALERT 请录入开始时间/结束时间", output);
        Assert.Contains("ALERT 开始和结束时间不能超过24小时", output);
        // The pool takes the session's time type.
        Assert.Contains("CALL setting.strategy.PreGift.insertOrUpdateTradeCondition [\"{\\\"time_type\\\":1,\\\"shop_list\\\":[1],\\\"start_time\\\":\\\"2030-01-01 10:00:00\\\",\\\"end_time\\\":\\\"2030-01-01 20:00:00\\\",\\\"max_trade_count\\\":50,\\\"manual_check\\\":false,\\\"rec_id\\\":0,\\\"time_id\\\":3}\"]", output);
        // One queued trade is fewer than the pool's 50, so confirming asks; the first confirm is
        // declined and the second goes through.
        Assert.Contains("CONFIRM 订单池当前排队订单数量小于执行策略订单数量，是否还要继续手动确认 -> no", output);
        Assert.Contains("CALL setting.strategy.PreGift.confirmQueueTradeCondition [3,30]\nALERT 手动确认成功", output);
        // With no queued trades for session 3, running it ahead asks before executing.
        Assert.Contains("CONFIRM 该活动场没有排队订单，是否继续执行（执行后所有筛选池不可继续排队） -> yes\nCALL setting.strategy.PreGift.manualExecuteTimeRound [3]", output);
        // The new cap is saved as a system setting string.
        Assert.Contains("CALL setting.SysSetting.set [\"pre_gift_max_one_trade_condition_count\",\"200\",\"system\"]", output);
    }

    [Fact]
    public void AnchorPickerKeepsEachChosenAnchorOnce()
    {
        // Anchor 5 is preset. The list offers 3 and 5, and getBatchAnchor answers with anchor 5's
        // role as 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.anchor.Anchor.query': [{'id': 3, 'anchor_name': '小美', 'role': '主播'}, {'id': 5, 'anchor_name': '小丽', 'role': '助播'}],
            'setting.strategy.anchor.Anchor.getBatchAnchor': {'json_value': '[{\'anchor_id\': 5, \'anchor_name\': \'小丽\', \'role\': 2, \'platform_anchor_id\': \'p5\', \'platform_name\': \'淘宝\'}]'}}}"),
            "open AnchorSelectWindow {\"Multiple\": true, \"Value\": \"5\"}", "check #anchor_list > tr[rec_id=3]", "check #anchor_list > tr[rec_id=5]",
            "click #btn_ok", "dump #anchor_select_list", "click #btn_delete", "dump #anchor_select_list", "close",
            "open AnchorSelectWindow {}", "dump .hide_multi", "click #btn_ok", "check #anchor_list > tr[rec_id=3]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The preset ids come back with their role named; picking an anchor already chosen selects it instead of adding it again.
        Assert.Contains("CALL setting.strategy.anchor.Anchor.getBatchAnchor [\"[\\\"5\\\"]\"]", output);
        // After OK, preset 5 is checked rather than added again, and 3 follows it. Role 2 shows as
        // 助播, the same text the list gives anchor 5.
        Assert.Contains("    tr[rec_id=5] {checked}\n      td[field=anchor_name] \"小丽\"\n      td[field=role] \"助播\"\n      td[field=platform_anchor_id] \"p5\"\n      td[field=platform_name] \"淘宝\"\n    tr[rec_id=3]\n", output);
        // Delete removes the checked row 5, leaving 3.
        Assert.Contains("> click #btn_delete\n> dump #anchor_select_list\nWINDOW AnchorSelectWindow \"选择主播\"\n  table#anchor_select_list\n    tr.header\n      th \"姓名\"\n      th \"角色\"\n      th \"平台ID\"\n      th \"平台\"\n    tr[rec_id=3]\n", output);
        // Opened with no options, the multiple-choice part is hidden.
        Assert.Contains("div.hide_multi (display:none)", output);
        // In single mode, OK with nothing checked alerts, and with 3 checked it closes the window.
        Assert.Contains("> click #btn_ok\nALERT 请选择主播\n> check #anchor_list > tr[rec_id=3]\n> click #btn_ok\nCLOSE AnchorSelectWindow", output);
    }
}
