/*
 * Runs the logistics settings screens under HostRunner with canned call results and scripted UI
 * commands, then checks the transcript. Each test builds a JSON data string: a "local" area list
 * when regions are picked, and a "calls" map of answers keyed by service method. It passes that
 * string with a script to Run, which always appends a final quit. The assertions match transcript
 * lines of the forms CALL method [args], ALERT text, CONFIRM text -> answer, OPEN or CLOSE window,
 * and dumped elements. Every test first requires that no line starts with ERROR.
 */
using Xunit;

// Logistics settings: carriers, their selection, matching, fees and postage, stop-deliver areas,
// authorization and warehouse split weights.
public class LogisticsSettingTests
{
    /// <summary>
    /// A property fragment, not a whole object: callers wrap it as "{" + Areas + ", \"calls\":
    /// {...}}". City 3201 sits under province 32, city 3301 under 33, and district 330106 under
    /// 3301, so picking 3301 lets the screens derive province 33.
    /// </summary>
    const string Areas = @"""local"": {""province"": [{""province_id"": 32, ""name"": ""江苏""}, {""province_id"": 33, ""name"": ""浙江""}],
        ""city"": [{""city_id"": 3201, ""name"": ""南京"", ""province_id"": 32}, {""city_id"": 3301, ""name"": ""杭州"", ""province_id"": 33}],
        ""district"": [{""district_id"": 330106, ""name"": ""西湖"", ""city_id"": 3301}]}";
    /// <summary>
    /// Fragment for the "calls" map answering setting.Logistics.salesList: rows 5 and 6 are the
    /// carriers the tests pick, besides row 0.
    /// </summary>
    const string Carriers = @"""setting.Logistics.salesList"": [{""rec_id"": 0, ""logistics_name"": ""无""}, {""rec_id"": 5, ""logistics_name"": ""顺丰""}, {""rec_id"": 6, ""logistics_name"": ""圆通""}]";
    /// <summary>
    /// Answer to setting.Logistics.query: rows 11 and 12 are enabled with priorities 1 and 2, and
    /// row 13 is disabled. The tests rely on row 11's ebill_api being accepted for outlet lookup
    /// and row 12's being refused.
    /// </summary>
    const string CarrierRows = @"""setting.Logistics.query"": [
        {""rec_id"": 11, ""logistics_no"": ""SF"", ""logistics_name"": ""顺丰"", ""is_disabled"": 0, ""priority"": 1, ""ebill_api"": 2},
        {""rec_id"": 12, ""logistics_no"": ""YTO"", ""logistics_name"": ""圆通"", ""is_disabled"": 0, ""priority"": 2, ""ebill_api"": 1},
        {""rec_id"": 13, ""logistics_no"": ""ZTO"", ""logistics_name"": ""中通"", ""is_disabled"": 1, ""priority"": 3, ""ebill_api"": 9}]";

    /// <summary>
    /// Copies the caller's script into a new list and adds "quit" at the end, so no test lists it
    /// and the params array is left unchanged.
    /// </summary>
    static string Run(string data, params string[] script)
    {
        var list = new System.Collections.Generic.List<string>(script) { "quit" };
        return HostRunner.Run(data, list.ToArray());
    }

    // carriers: priorities swapped and saved; a carrier's outlet address is looked up and applied.
    [Fact]
    public void CarrierPriorityIsSavedAndAnOutletAddressIsApplied()
    {
        // Checking row 12 and moving it up swaps it with row 11 before saving. The outlet button
        // is pressed twice: the first press acts in the manage window, and the second, with the
        // same selector, in the outlet dialog it opened.
        var output = Run("{\"calls\": {" + CarrierRows + @",
            ""setting.Logistics.getLogisticsId"": [{""logistics_id"": 11, ""name"": ""顺丰""}],
            ""setting.Logistics.queryWaybillAddress"": [{""province"": ""浙江"", ""city"": ""杭州"", ""district"": ""西湖"", ""address"": ""文三路1号"", ""site_name"": ""西湖网点"", ""site_code"": ""X1"", ""remark"": """"}]}}",
            "open LogisticsManageWindow", "check #logistics_list > tr[rec_id=12]", "click #btn_moveup", "click #btn_save",
            "check #logistics_list > tr[rec_id=11]", "click #btn_search_logistics_address", "click #btn_search_logistics_address",
            "check #logistics_address_list > tr:nth-child(2)", "dblclick #logistics_address_list > tr:nth-child(2) > td");
        Assert.DoesNotContain("\nERROR", output);
        // The manage window sends both filters as the string "-1", unlike the select dialog's
        // empty filter checked further down.
        Assert.Contains("CALL setting.Logistics.query [\"{\\\"service_type\\\":\\\"-1\\\",\\\"is_disabled\\\":\\\"-1\\\"}\"]", output);
        // The swap is sent as rec_id/priority pairs under Item1 and Item2 keys: row 12 takes
        // priority 1 and row 11 takes 2.
        Assert.Contains("CALL setting.Logistics.changePriority [\"[{\\\"Item1\\\":12,\\\"Item2\\\":1},{\\\"Item1\\\":11,\\\"Item2\\\":2}]\"]", output);
        // The argument 2 equals row 11's ebill_api. The logistics_id 11 returned here is then the
        // argument of queryWaybillAddress.
        Assert.Contains("CALL setting.Logistics.getLogisticsId [2]", output);
        Assert.Contains("CALL setting.Logistics.queryWaybillAddress [11]", output);
        Assert.Contains("CONFIRM 确定应用该地址吗? -> yes", output);
        Assert.Contains("CALL setting.Logistics.updateAddress [11,\"{\\\"province\\\":\\\"\\\\u6d59\\\\u6c5f\\\",", output);
        Assert.Contains("\\\"site_code\\\":\\\"X1\\\"", output);
    }

    /// <summary>
    /// Row 11 already has priority 1, so moving it up changes nothing, and the save after it must
    /// send no changePriority. The disabled-carrier alert can only come from moving row 12 down
    /// toward row 13, the one disabled row. Row 12's ebill_api is refused for outlets, so no outlet
    /// dialog opens.
    /// </summary>
    [Fact]
    public void TopOrDisabledCarriersDoNotMoveAndOnlyWaybillPlatformsHaveOutlets()
    {
        var output = Run("{\"calls\": {" + CarrierRows + "}}",
            "open LogisticsManageWindow", "click #btn_moveup", "check #logistics_list > tr[rec_id=11]", "click #btn_moveup", "click #btn_save", "close",
            "open LogisticsManageWindow", "check #logistics_list > tr[rec_id=12]", "click #btn_movedown", "click #btn_search_logistics_address");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择物流公司！", output);
        Assert.Contains("ALERT 已停用的物流不可移动！", output);
        Assert.DoesNotContain("changePriority", output);
        Assert.Contains("ALERT 只支持菜鸟(云栈)", output);
        Assert.DoesNotContain("OPEN LogisticsOutletAddressQueryWindow", output);
    }

    // selection: a carrier must be chosen before the dialog ends.
    [Fact]
    public void SelectionNeedsACheckedCarrier()
    {
        // The dialog is opened with an empty JSON argument, which is passed through as the query
        // filter.
        var output = Run("{\"calls\": {" + CarrierRows + "}}",
            "open LogisticsSelectWindow {}", "click #btn_ok", "check #logistics_list > tr[rec_id=12]", "click #btn_ok");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.Logistics.query [\"{}\"]", output);
        Assert.Contains("ALERT 请选择物流公司！", output);
        Assert.Contains("CLOSE LogisticsSelectWindow", output);
    }

    // matching: by amount, a threshold needs a carrier and thresholds must rise.
    [Fact]
    public void AmountMatchingNeedsACarrierAndRisingThresholds()
    {
        // The loaded match row has paid_weight 0 and no extra carrier, so it becomes the first
        // paid row. The script's nth-child(2) and nth-child(3) are the two rows added after it.
        var output = Run("{" + Areas + ", \"calls\": {" + Carriers + @",
            ""setting.strategy.LogisticsMatch.query"": [{""logistics_id"": 5, ""except_logistics_id"": 0, ""except_words"": """", ""except_logistics_id2"": 0, ""except_words2"": """", ""remark"": """", ""type"": 0, ""paid_weight"": 0, ""logistics_id_ex"": 0, ""level"": 2}]}}",
            "open LogisticsMatchWindow", "click #region_tree option[value=3301]", "click #calc_logistics_by_weight",
            "click #btn_add_paid", "set \"#paid_div>div:nth-child(2) [field=paid_weight]\" 50", "click #btn_save_region",
            "set \"#paid_div>div:nth-child(2) [field=logistics_id_ex]\" 6", "click #btn_add_paid",
            "set \"#paid_div>div:nth-child(3) [field=paid_weight]\" 30", "set \"#paid_div>div:nth-child(3) [field=logistics_id_ex]\" 5", "click #btn_save_region",
            "click #paid_div>div:nth-child(3) #btn_delete2", "click #btn_save_region");
        Assert.DoesNotContain("\nERROR", output);
        // Clicking city 3301 queries with its parent province 33, district 0 and level 2; the
        // level matches the city's depth in the tree.
        Assert.Contains("CALL setting.strategy.LogisticsMatch.query [{\"target_id\":0,\"province\":33,\"city\":3301,\"district\":0,\"level\":2}]", output);
        Assert.Contains("CONFIRM 再次确定启用按金额/重量匹配物流吗？ -> yes", output);
        // Raised by the first save: row 2 has amount 50 but its carrier is still unset.
        Assert.Contains("ALERT 存在一行应收金额已设置，对应物流未设置,请将此行应收金额填写为0", output);
        // Raised by the second save: row 3's 30 is below row 2's 50. Deleting row 3 leaves a valid
        // list for the third save.
        Assert.Contains("ALERT 应收金额必须大于上一条!", output);
        // Of the three saves, only the last passes validation, so exactly one insertOrUpdate is
        // sent.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LogisticsMatch.insertOrUpdate"));
        // The region path joins a "0#" root, the province and the city with commas.
        Assert.Contains("\\\"path\\\":\\\"0#,33,3301\\\",\\\"level\\\":2,\\\"target_id\\\":0", output);
        // Amounts are sent as strings and carriers as numbers, in row order: the loaded row 0/0,
        // then 50 with carrier 6.
        Assert.Contains("\"[{\\\"paid_weight\\\":\\\"0\\\",\\\"logistics_id_ex\\\":0},{\\\"paid_weight\\\":\\\"50\\\",\\\"logistics_id_ex\\\":6}]\"", output);
    }

    // match and fee copy: targets are required and may not hold the source.
    [Fact]
    public void CopiesNeedTargetsOtherThanTheSource()
    {
        // Three warehouses let the fee copy name two targets besides source warehouse 1.
        const string data = @"{""calls"": {""setting.SysSetting.get"": {""value"": ""1""}, ""setting.Warehouse.mine"": [{""warehouse_id"": 1, ""name"": ""主仓""}, {""warehouse_id"": 2, ""name"": ""分仓""}, {""warehouse_id"": 3, ""name"": ""三仓""}]}}";
        // The match copy tries no target, then a target list holding the source, then warehouse 2
        // alone; only the last is sent.
        var output = Run(data, "open LogisticsMatchCopy", "set #warehouse_list 1", "click #btn_logistics_copy",
            "set #warehouse_list_get 1,2", "click #btn_logistics_copy", "set #warehouse_list_get 2", "click #btn_logistics_copy",
            "open LogisticsFeeCopy", "set #warehouse_list 1", "set #warehouse_list_get 2,3", "click #btn_logistics_copy");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 至少要选择一个仓库", output);
        Assert.Contains("ALERT 目标仓库中包含了原仓库", output);
        Assert.Contains("CALL setting.strategy.LogisticsMatch.matchCopy [1,1,\"[2]\"]", output);
        Assert.Contains("ALERT 复制匹配策略成功", output);
        // The fee copy sends one call per target, in the order given, each with a one-element
        // array.
        Assert.Contains("CALL setting.strategy.LogisticsFee.feeCopy [1,1,\"[2]\"]\nCALL setting.strategy.LogisticsFee.feeCopy [1,1,\"[3]\"]", output);
        Assert.Contains("ALERT 复制物流资费成功", output);
    }

    // fees by region: a fee's weight intervals end at 0 only on the last one; the trial needs a full area and a carrier.
    [Fact]
    public void RegionFeeIntervalsAndPostageTrial()
    {
        // The query row supplies postage_id 8, which the later save reuses. The stored JSON gives
        // two weight intervals, 0–3 and 3–0; a last interval ending at 0 means it is open-ended.
        var output = Run("{" + Areas + ", \"calls\": {" + Carriers + @",
            ""setting.strategy.LogisticsFee.query"": [{""postage_id"": 8, ""logistics_id"": 5, ""main_logistics_id"": -1, ""is_inherit"": 0, ""postage_method"": 0, ""weight_begin"": 0, ""weight_end"": 0, ""first_weight"": 1, ""first_fee"": 10, ""additional_weight"": 1, ""additional_fee"": 2}],
            ""setting.strategy.LogisticsFee.get"": [{""json_value"": ""{\""postage_method\"":0,\""logistics_id\"":5,\""package_price\"":\""\"",\""except_words_weight\"":\""\"",\""trunc_mode\"":0,\""weight_detail\"":[{\""weight_begin\"":0,\""weight_end\"":3,\""first_weight\"":1,\""first_fee\"":10,\""additional_weight\"":1,\""additional_fee\"":2},{\""weight_begin\"":3,\""weight_end\"":0,\""first_weight\"":1,\""first_fee\"":12,\""additional_weight\"":1,\""additional_fee\"":3}]}""}],
            ""setting.strategy.LogisticsFee.insertOrUpdate"": [{""json_value"": ""8""}],
            ""sales.TradeCheck.postageTrialFee"": [{""json_value"": ""12.5""}]}}",
            "open LogisticsMatchFeeWindow {\"old\":1}", "click #btn_add_fee", "click #region_tree option[value=3301]", "dump .logistics_fee", "click #btn_chg_fee",
            "set \"#logistics_fee>div:nth-child(1) [field=weight_end]\" 0", "click #btn_save",
            "set \"#logistics_fee>div:nth-child(1) [field=weight_end]\" 3", "set \"#logistics_fee>div:nth-child(2) [field=weight_end]\" 5", "click #btn_save",
            "set \"#logistics_fee>div:nth-child(2) [field=weight_end]\" 0", "click #btn_save",
            "click #postage_trial", "set [field=province] 33", "set [field=city] 3301", "click #compute",
            "set [field=district] 330106", "click #compute", "set [field=logistics_id] 5", "set [field=weight] 2", "click #compute", "dump #total_coust");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择地址", output);
        // After region 3301 is picked, the fee block is captioned with the queried carrier's id
        // and name.
        Assert.Contains("caption[data-rec_id=5][data-logistics_name=顺丰] \"顺丰\"", output);
        // The assertion pins both the inline style and the display value the dump reports in
        // parentheses.
        Assert.Contains("span.main_logistics_tip[style=display:none] (display:block) \"主物流\"", output);
        // First save: setting interval 1's end to 0 puts an open end on a row that is not last.
        Assert.Contains("ALERT 重量结束范围不能为0或空!", output);
        // Second save: interval 1 ends at 3 again, but the last interval now ends at 5 instead of
        // 0.
        Assert.Contains("ALERT 最后一条-重量结束范围必须为0!", output);
        // Only the third save, with ends 3 and 0, is sent.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.LogisticsFee.insertOrUpdate"));
        Assert.Contains("CALL setting.strategy.LogisticsFee.insertOrUpdate [8,\"{\\\"type\\\":0,\\\"logistics_id\\\":5,", output);
        // Fee paths add "#" and the carrier id after the region: 0#,33,3301 then #5. Match paths
        // stop at the city.
        Assert.Contains("\\\"path\\\":\\\"0#,33,3301,#5\\\"}\",\"[{\\\"weight_begin\\\":\\\"0\\\",\\\"weight_end\\\":\\\"3\\\"", output);
        // With a province and a city but no district, the trial refuses to compute.
        Assert.Contains("ALERT 省市区信息选择有误，请检查后重新试算", output);
        Assert.Contains("ALERT 请选择物流", output);
        // Shop and warehouse go as 0. The weight typed as 2 is serialized as 2.0, and the canned
        // answer 12.5 is shown as the total.
        Assert.Contains("CALL sales.TradeCheck.postageTrialFee [\"{\\\"logisticsid\\\":5,\\\"shopid\\\":0,\\\"warehouseid\\\":0,\\\"receiverprovince\\\":33,\\\"receivercity\\\":3301,\\\"receiverdistrict\\\":330106,\\\"weight\\\":2.0}\"]", output);
        Assert.Contains("span#total_coust \"12.5\"", output);
    }

    // fees by carrier: a new postage gets its areas from the area dialog and complete, closed intervals; a carrier's fees copy to others.
    [Fact]
    public void CarrierPostageIsAddedByAreaAndCopied()
    {
        // parseArea names the area for a path, isExitLogistics returns an empty string, and
        // isExitLogisticsPostage returns true; the last makes the batch copy ask before
        // overwriting.
        var output = Run("{" + Areas + ", \"calls\": {" + Carriers + @",
            ""setting.strategy.LogisticsFee.queryLogistics"": [{""logistics_id"": 5, ""logistics_name"": ""顺丰"", ""main_logistics_id"": -1}],
            ""setting.strategy.LogisticsFee.parseArea"": [{""json_value"": ""\""江苏\""""}],
            ""setting.strategy.LogisticsFee.isExitLogistics"": [{""json_value"": ""\""\""""}],
            ""setting.strategy.LogisticsFee.isExitLogisticsPostage"": [{""json_value"": ""true""}]}}",
            "open LogisticsMatchFeeNewWindow", "click #btn_add_fee", "click #btn_save", "set [field=logistics_id] 6", "click #btn_save",
            "click #btn_add_area", "click .province .box", "click #btn_save", "click #btn_add_area", "dump #area", "close", "click #btn_save",
            "set \"#logistics_fee_list [field=weight_end]\" 0", "click #btn_save",
            "set \"#logistics_fee_list [field=first_weight]\" 1", "set \"#logistics_fee_list [field=first_fee]\" 8",
            "set \"#logistics_fee_list [field=additional_weight]\" 1", "set \"#logistics_fee_list [field=additional_fee]\" 2", "click #btn_save",
            "check #logistics_list > tr[rec_id=5]", "click #mnu_copy_batch", "click #btn_logistics_copy", "set #target_logistics_list 6", "click #btn_logistics_copy");
        Assert.DoesNotContain("\nERROR", output);
        // The new fee screen lists carriers with the argument 0, the same leading 0 the batch copy
        // sends.
        Assert.Contains("CALL setting.strategy.LogisticsFee.queryLogistics [0]", output);
        Assert.Contains("ALERT 请选择物流公司", output);
        // With carrier 6 chosen but no area or rule set, the save finds nothing changed.
        Assert.Contains("ALERT 没有修改资费", output);
        // The area dialog closes with result 1 when its save succeeds.
        Assert.Contains("CLOSE ChooseAreaWindow 1", output);
        // The area dialog opened again shows the area already priced as taken at once.
        Assert.Contains("div[value=32].item.hori\n        div.arrow\n        div.box[disable]\n", output);
        // A save while the rule row still has blank weights or fees is refused. Only the save
        // after all four fields are filled inserts.
        Assert.Contains("ALERT 不能跳行或者空格填写！", output);
        // A new postage sends originArea "n", where a stored area sends its own path. The single
        // interval 0–0 is open at both ends.
        Assert.Contains("CALL setting.strategy.LogisticsFee.insertByLogistics [\"[{\\\"postage\\\":{\\\"target_id\\\":\\\"0\\\",\\\"logistics_id\\\":6,\\\"type\\\":0,\\\"except_words_weight\\\":\\\"\\\",\\\"trunc_mode\\\":1,\\\"path\\\":\\\"32\\\",\\\"originArea\\\":\\\"n\\\"},\\\"detail\\\":[{\\\"weight_begin\\\":\\\"0\\\",\\\"weight_end\\\":\\\"0\\\",\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"8\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"2\\\"}]}]\"]", output);
        Assert.Contains("CLOSE LogisticsPostageNewWindow 1", output);
        // Copy pressed with no target chosen.
        Assert.Contains("ALERT 请选择复制对象", output);
        Assert.Contains("CONFIRM 目标物流已存在资费规则，是否进行覆盖 -> yes", output);
        // Arguments are the leading 0, source carrier 5, and the target list.
        Assert.Contains("CALL setting.strategy.LogisticsFee.batchCopyLogisticsFee [0,5,\"[6]\"]", output);
        Assert.Contains("ALERT 复制成功", output);
    }

    // area dialog: a province ticked whole, one of whose cities another region holds, leaves that city out.
    [Fact]
    public void AProvinceTickedWholeLeavesOutACityAnotherRegionHolds()
    {
        // Own areas: one province with two cities, so ticking the province can be split into its
        // cities.
        var output = Run(@"{""local"": {""province"": [{""province_id"": 32, ""name"": ""江苏""}],
            ""city"": [{""city_id"": 3201, ""name"": ""南京"", ""province_id"": 32}, {""city_id"": 3202, ""name"": ""无锡"", ""province_id"": 32}]},
            ""calls"": {" + Carriers + @", ""setting.strategy.LogisticsFee.parseArea"": [{""json_value"": ""\""江苏\""""}]}}",
            "open LogisticsMatchFeeNewWindow", "click #btn_add_fee", "set [field=logistics_id] 6",
            "click #btn_add_area", "click div[value=3201] .box", "click #btn_save",
            "click #btn_add_area", "click div[value=32] > .box", "click #btn_save");
        Assert.DoesNotContain("\nERROR", output);
        // The first region ticks only city 3201; the path is province, then city.
        Assert.Contains("CALL setting.strategy.LogisticsFee.parseArea [\"32,3201\"]", output);
        // The second region ticks province 32 whole. 3201 is held by the first region, so only
        // 3202 is left and parsed as 32,3202.
        Assert.Contains("CALL setting.strategy.LogisticsFee.parseArea [\"32,3202\"]", output);
    }

    // carriers: the online template asks for a carrier first; value-added services without headers are reported as none.
    [Fact]
    public void OnlineTemplateNeedsACarrierAndServicesWithoutHeadersAreReportedAsNone()
    {
        // The value-added service answer has null headers and no records.
        var output = Run("{\"calls\": {" + CarrierRows + @",
            ""setting.Logistics.queryWaybillVas"": {""json_value"": ""{\""headers\"": null, \""records\"": []}""}}}",
            "open LogisticsManageWindow", "click #logistics_print_web", "check #logistics_list > tr[rec_id=11]", "click #logistics_value_added_service");
        Assert.DoesNotContain("\nERROR", output);
        // The alert follows the click line directly, so no call is made before a carrier is
        // checked.
        Assert.Contains("> click #logistics_print_web\nALERT 请选择物流公司！", output);
        // The alert follows the call directly: null headers are reported as no services.
        Assert.Contains("CALL setting.Logistics.queryWaybillVas [11]\nALERT 无增值服务信息！", output);
    }

    // fees by carrier: a rule row deleted from a stored area, with no other edit, is saved.
    [Fact]
    public void ARuleRowDeletedFromAStoredAreaIsSaved()
    {
        // Common prefix of the three stored rule rows, all in area 32. It ends with a comma so
        // each row adds its own interval, fees and closing brace.
        var row = @"{""postage_id"": 9, ""area"": ""32"", ""diff_trunc_mode"": 0, ""except_words_weight"": """", ""trunc_mode"": 1, ""first_weight"": 1, ""additional_weight"": 1, ";
        var output = Run(@"{""calls"": {""setting.Logistics.salesList"": [{""rec_id"": 5, ""logistics_name"": ""顺丰""}],
            ""setting.strategy.LogisticsFee.parseArea"": [{""json_value"": ""\""江苏\""""}],
            ""setting.strategy.LogisticsFee.queryByLogistics"": [" + row + @"""weight_begin"": 0, ""weight_end"": 1, ""first_fee"": 8, ""additional_fee"": 2},
                " + row + @"""weight_begin"": 1, ""weight_end"": 3, ""first_fee"": 7, ""additional_fee"": 1},
                " + row + @"""weight_begin"": 3, ""weight_end"": 0, ""first_fee"": 6, ""additional_fee"": 1}]}}",
            "open LogisticsPostageNewWindow {\"LogisticsId\": 5}", "click #logistics_fee_list .content-rule:nth-child(2) #del_row", "click #btn_save");
        Assert.DoesNotContain("\nERROR", output);
        Assert.DoesNotContain("ALERT 没有修改资费", output);
        // The remaining rows are 0–1 and what was 3–0. The latter now begins at 1, where the
        // deleted row began, keeps its own fees 6 and 1, and stays open-ended. originArea is the
        // stored path "32", and a trailing "n" follows the list.
        Assert.Contains("CALL setting.strategy.LogisticsFee.updateByLogistics [\"[{\\\"postage\\\":{\\\"target_id\\\":\\\"0\\\",\\\"logistics_id\\\":5,\\\"type\\\":0,\\\"except_words_weight\\\":\\\"\\\",\\\"trunc_mode\\\":1,\\\"path\\\":\\\"32\\\",\\\"originArea\\\":\\\"32\\\"},"
            + "\\\"detail\\\":[{\\\"weight_begin\\\":\\\"0\\\",\\\"weight_end\\\":\\\"1\\\",\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"8\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"2\\\"},"
            + "{\\\"weight_begin\\\":\\\"1\\\",\\\"weight_end\\\":\\\"0\\\",\\\"first_weight\\\":\\\"1\\\",\\\"first_fee\\\":\\\"6\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"1\\\"}]}]\",\"n\"]\nALERT 保存成功！", output);
    }

    // stop-deliver areas: the first carrier's areas are loaded; changed areas are saved, copied and cleared.
    [Fact]
    public void StopDeliverAreasAreSavedCopiedAndCleared()
    {
        // getLevel answers with province 33 stored whole at level 1 for the first carrier.
        var output = Run("{" + Areas + @", ""calls"": {""setting.Logistics.salesList"": [{""rec_id"": 5, ""logistics_name"": ""顺丰""}, {""rec_id"": 6, ""logistics_name"": ""圆通""}],
            ""setting.strategy.LogisticsStopDeliverArea.getLevel"": [{""province_id"": 33, ""city_id"": 0, ""district_id"": 0, ""level"": 1}]}}",
            "open LogisticsStopDeliverAreaWindow", "dump #area_tree", "check #area_tree option[value=3201]", "click #btn_save",
            "click #btn_copy", "click #btn_save", "check #logistics_list>tr[rec_id=6]>td>widget", "click #btn_save", "click #btn_clear");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.strategy.LogisticsStopDeliverArea.getLevel [5]", output);
        // The stored province shows as checked and collapsed.
        Assert.Contains("option[value=33][level=1][p] {checked,collapsed} \"浙江\"", output);
        // The insert carries only the newly checked city: district 0, with the carrier's id and
        // name.
        Assert.Contains("CALL setting.strategy.LogisticsStopDeliverArea.insert [{\"logisticsId\":5,\"province_id\":32,\"city_id\":3201,\"district_id\":0,\"logisticsName\":\"顺丰\"}]", output);
        // Province 33, already stored, is not sent again with the change.
        Assert.DoesNotContain("\"province_id\":33,", output);
        // The copy window name is spelled as the screens use it. It opens once.
        Assert.Equal(1, HostRunner.Count(output, "OPEN LogistcsStopDeliverAreaCopyWindow"));
        // Arguments are source id, target ids, source name, then target name.
        Assert.Contains("CALL setting.strategy.LogisticsStopDeliverArea.copy [5,\"[6]\",\"顺丰\",\"圆通\"]", output);
        Assert.Contains("CALL setting.strategy.LogisticsStopDeliverArea.clear [5,\"顺丰\"]", output);
    }

    // authorization: every service must be chosen and the platform's shop given before the check is sent.
    [Fact]
    public void AuthorizationNeedsChosenServicesAndTheShop()
    {
        // The template asks for partner_id and for a shop of shop_type 3; queryByPlatform offers
        // shop 3 for it.
        var output = Run(@"{""calls"": {
            ""setting.Logistics.getAuthParamTemplate"": [{""json_value"": ""\""[{\\\""name\\\"":\\\""partner_id\\\"",\\\""title\\\"":\\\""客户编码\\\""},{\\\""name\\\"":\\\""shop_id\\\"",\\\""title\\\"":\\\""授权店铺\\\"",\\\""shop_type\\\"":3}]\""""}],
            ""setting.Shop.queryByPlatform"": [{""shop_id"": 3, ""shop_name"": ""拼多多店""}],
            ""setting.Logistics.ebillLogisticsUsed"": [{""json_value"": ""false""}]}}",
            "open LogisticAuthorizeWindow {\"logistics_type\":5,\"ebill_api\":4,\"logistics_id\":9,\"authorize_info\":\"{\\\"partner_id\\\":\\\"P1\\\"}\"}",
            "dump #logistics_auther_info", "click #btn_save", "set [field=shop_id] 0", "set [field=transmit_weight] 1", "click #btn_save",
            "set [field=shop_id] 3", "set [field=partner_id] K9", "click #btn_save");
        Assert.DoesNotContain("\nERROR", output);
        // The stored authorization fills the form.
        Assert.Contains("edit[field=partner_id] \"P1\"", output);
        // First save: transmit_weight is still unchosen.
        Assert.Contains("ALERT 存在未选择的增值服务, 请选择后再保存", output);
        // Shop 0 counts as not given.
        Assert.Contains("ALERT 请填写：授权店铺", output);
        // Only the third save, with service, shop and partner all set, is sent.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.LogisticsAppKey.check"));
        // ebill_api and logistics_type from the open argument come first. shop_id and
        // transmit_weight are numbers, partner_id a string.
        Assert.Contains("CALL setting.LogisticsAppKey.check [4,5,\"{\\\"partner_id\\\":\\\"K9\\\",\\\"shop_id\\\":3,\\\"transmit_weight\\\":1}\"]", output);
        Assert.Contains("CLOSE LogisticAuthorizeWindow", output);
    }

    // split weights: rows are filled from the top, each warehouse once, with at most four decimals and one standard warehouse.
    [Fact]
    public void SplitWeightsFollowTheirRules()
    {
        // Two warehouses, enough for one duplicate and one skipped row.
        const string data = @"{""calls"": {""setting.Warehouse.mine"": [{""warehouse_id"": 1, ""name"": ""主仓""}, {""warehouse_id"": 2, ""name"": ""分仓""}]}}";
        // The stored row fills nth-child(2); "priorty" is spelled as the dialog reads it. Setting
        // nth-child(4) leaves row 3 empty, hence the skip alert.
        var output = Run(data, "open LogisticsWeightSplitWindow {\"str\":\"[{\\\"priorty\\\":1,\\\"warehouse_id\\\":1,\\\"weight\\\":2.5,\\\"float_value\\\":0.5,\\\"is_stand\\\":true}]\"}",
            "set \"#logistics_weight>tr:nth-child(4) [field=warehouse_id]\" 2", "click #btn_save",
            "set \"#logistics_weight>tr:nth-child(3) [field=warehouse_id]\" 1", "click #btn_save",
            "close", "open LogisticsWeightSplitWindow {}", "set \"#logistics_weight>tr:nth-child(2) [field=warehouse_id]\" 2",
            "set \"#logistics_weight>tr:nth-child(2) [field=weight]\" 1.23456", "click #btn_save",
            "set \"#logistics_weight>tr:nth-child(2) [field=weight]\" 1.5", "click #btn_save",
            "check #logistics_weight>tr:nth-child(2)>td>widget", "click #btn_save");
        Assert.DoesNotContain("\nERROR", output);
        // In the empty second dialog, filling nth-child(2) alone raises no skip alert, so it is
        // the top row.
        Assert.Contains("ALERT 不允许跳行填写", output);
        // Row 3 is then set to warehouse 1, which row 2 already holds.
        Assert.Contains("ALERT 仓库不能重复", output);
        // 1.23456 has five decimals; 1.5 passes.
        Assert.Contains("ALERT 重量/向下兼容重量(小数点后最多保留四位)", output);
        // The 1.5 row has no standard warehouse until its widget is checked.
        Assert.Contains("ALERT 必须设置一个标准仓库", output);
        // One close comes from the explicit "close" and one from the save that passes every rule.
        Assert.Equal(2, HostRunner.Count(output, "CLOSE LogisticsWeightSplitWindow"));
    }

    // new setting: the wizard authorizes the shop's carriers, skips a missing template on confirm and needs a sender and an outlet address.
    [Fact]
    public void SetupWizardAuthorizesAndNeedsTheSender()
    {
        // hasFivePlatformLogisticsSetting answers 1 here and 2 in the table test; the first script
        // walks the wizard and the second works on the table.
        var output = Run(@"{""calls"": {""setting.LogisticsSetting.hasFivePlatformLogisticsSetting"": [{""json_value"": ""1""}],
            ""setting.LogisticsSetting.authShop"": [{""shop_id"": 3, ""shop_name"": ""天猫店""}],
            ""setting.LogisticsSetting.authShopAutoGetLogistics"": [{""json_value"": ""{\""list\"":[{\""shop_id\"":3}],\""error\"":\""\""}""}],
            ""setting.LogisticsSetting.successTable"": [{""shop_id"": 3, ""shop_name"": ""天猫店"", ""logistics_name"": ""顺丰"", ""logistics_type"": ""5"", ""ebill_api"": 2}],
            ""setting.LogisticsSetting.inserts"": [{""json_value"": ""\""L001\""""}],
            ""setting.LogisticsSetting.one"": [{""logistics_id"": 7, ""ebill_api"": 2}],
            ""setting.LogisticsSetting.getLogisticsInfo"": {""platformName"": ""菜鸟""},
            ""setting.LogisticsSetting.listPlatformShopNetSiteAddress"": [{""json_value"": ""[{\""key\"":\""文三路1号\""}]""}],
            ""setting.LogisticsSetting.updateSender"": [{""json_value"": ""true""}]}}",
            "open LogisticsNewSettingWindow", "click #auth_shop", "check #success_logistics_list>tr:nth-child(2)", "click #btn_save",
            "click #next", "click #next", "dump #five_shop_name_span", "dump #plateform_name", "click #next", "set #sender_name 张三", "set #sender_phone 13800000000", "click #next",
            "click #address_info>widget", "click #next", "click #OK");
        Assert.DoesNotContain("\nERROR", output);
        // app_key is the JSON of the shop entry authShopAutoGetLogistics returned. logistics_type
        // stays the string "5" from successTable.
        Assert.Contains("CALL setting.LogisticsSetting.inserts [\"[{\\\"logistics_name\\\":\\\"\\\\u987a\\\\u4e30\\\",\\\"logistics_type\\\":\\\"5\\\",\\\"ebill_api\\\":2,\\\"app_key\\\":\\\"{\\\\\\\"shop_id\\\\\\\":3}\\\"}]\"]", output);
        // The id returned by inserts is looked up; logistics_id 7 then keys the later calls.
        Assert.Contains("CALL setting.LogisticsSetting.one [\"L001\"]", output);
        Assert.Contains("CONFIRM 未设置模板，确定跳转下一步? -> yes", output);
        // The shop name from the authorized success row.
        Assert.Contains("span#five_shop_name_span \"天猫店\"", output);
        Assert.Contains("\"模板平台：菜鸟\"", output);
        // Arguments are the new logistics_id 7 and shop 3.
        Assert.Contains("CALL setting.LogisticsSetting.listPlatformShopNetSiteAddress [7,3]", output);
        // Raised by a next press before the sender fields are set.
        Assert.Contains("ALERT 请输入正确的发件人姓名", output);
        // The address widget is clicked only after this alert.
        Assert.Contains("ALERT 请选择发货人地址", output);
        // key is the chosen address entry; contact and phone come from the sender fields, and
        // telno is left empty.
        Assert.Contains("CALL setting.LogisticsSetting.updateSender [7,\"{\\\"key\\\":\\\"\\\\u6587\\\\u4e09\\\\u8def1\\\\u53f7\\\",\\\"contact\\\":\\\"\\\\u5f20\\\\u4e09\\\",\\\"phone\\\":\\\"13800000000\\\",\\\"telno\\\":\\\"\\\"}\"]", output);
        // Confirming closes the toast with 1, and the table is then listed with an empty filter.
        Assert.Contains("CLOSE SettingToastView 1\nCALL setting.LogisticsSetting.list2 [\"{}\"]", output);
    }

    // new setting: the carrier table is searched, refreshed, and a carrier disabled from its row; the disable control needs the right.
    [Fact]
    public void SettingTableDisablesACarrierFromItsRow()
    {
        // The only quoted "true" is the hasRight answer, so the Replace further down flips just
        // that right.
        const string data = @"{""calls"": {""setting.LogisticsSetting.hasFivePlatformLogisticsSetting"": [{""json_value"": ""2""}],
            ""setting.LogisticsSetting.list2"": [{""logistics_id"": 7, ""shop_id"": 3, ""shop_name"": ""天猫店"", ""logistics_name"": ""顺丰""}],
            ""setting.LogisticsSetting.refreshQuantity2"": [{""json_value"": ""\""余量接口超时\""""}],
            ""setting.EmployeeRights.hasRight"": [{""json_value"": ""true""}]}}";
        // "answer no" sets the reply to the next confirm, so the first stop click is declined and
        // the second goes through.
        var output = Run(data, "open LogisticsNewSettingWindow", "set [qp=logistics_type_select] 快递", "click #btn_search", "click .f5_count",
            "dump #new_setting_table_list span[field=ex_die]", "answer no", "click #new_setting_table_list span[field=ex_die]", "click #new_setting_table_list span[field=ex_die]");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.LogisticsSetting.list2 [\"{\\\"logistics_type_select\\\":\\\"\\\\u5feb\\\\u9012\\\"}\"]", output);
        // The refresh answers with a message string, which is shown as an alert.
        Assert.Contains("ALERT 余量接口超时", output);
        Assert.Contains("span[field=ex_die].op[logistics_id=7] \"停用\"", output);
        Assert.Contains("CONFIRM 是否停用此物流? -> no", output);
        // Exactly one disable call: the declined confirm sends nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.LogisticsSetting.updateDisable [7,1]"));
        Assert.Contains("ALERT 停用成功!", output);
        output = Run(data.Replace("\"true\"", "\"false\""), "open LogisticsNewSettingWindow", "dump #new_setting_table_list span[field=ex_die]");
        // Without the right, the control stays in place but is hidden and lacks the op class.
        Assert.Contains("span[field=ex_die][logistics_id=7] (visibility:hidden) \"停用\"", output);
    }

    // fees: the old screen hands over to the new one unless the new one was switched off, and each switches to the other.
    [Fact]
    public void FeeScreensSwitchBetweenVersions()
    {
        // Each "wait 10" gives a window time to hand over before "windows" lists the open ones.
        var output = Run("{}", "open LogisticsMatchFeeWindow", "wait 10", "windows", "click #switch", "wait 10", "windows", "close", "open LogisticsMatchFeeWindow", "wait 10", "windows");
        Assert.DoesNotContain("\nERROR", output);
        // The old screen closes itself and opens the new one.
        Assert.Contains("> wait 10\nCLOSE LogisticsMatchFeeWindow\nOPEN LogisticsMatchFeeNewWindow", output);
        // Switching from the new screen closes it and makes the old one current.
        Assert.Contains("> wait 10\nCLOSE LogisticsMatchFeeNewWindow\n> windows\nWINDOW MainWindow\nWINDOW MainWindowHook hidden\nWINDOW LogisticsMatchFeeWindow current", output);
        // After the switch, reopening the old screen no longer hands over, so the new one opens
        // only once.
        Assert.Equal(1, HostRunner.Count(output, "OPEN LogisticsMatchFeeNewWindow"));
    }
}
