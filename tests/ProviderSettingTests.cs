/*
 * End-to-end tests for the provider, shared-logistics and related settings windows. Each test
 * builds a canned server reply table with HostRunner.Json and passes it to HostRunner.Run together
 * with a script of UI commands such as open, set, check, click, answer and dump. The tests then
 * assert on the returned transcript, whose lines record server calls, alerts, confirms, closed
 * windows and dumped widgets in the order they happened. Most tests chain success and refusal
 * paths in one script, so the order of the commands matters.
 */
using System.Linq;
using Xunit;

// Shared logistics (setting/gxmd: the provider's users and their logistics, the user's providers and bound
// logistics, waybill records, own info and apply code), outer code maps, producers, providers and provider
// groups, purchase accounts, sender info and the auto-check / delay / finance-check settings.
public class ProviderSettingTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    const string Auth = "'setting.SysSetting.get [`sys_gxmd_auth`]': {'value': 'N1'}";

    /// <summary>
    /// Runs the provider side of shared logistics end to end: reviewing a pending user, adding a
    /// logistics entry for it, topping up waybills, stopping the entry and approving the user.
    /// </summary>
    [Fact]
    public void ProviderAddsSharedLogisticsToTheCheckedUserAndTopsUpItsWaybills()
    {
        // The add-logistics form is saved three times: with no shop, with the system logistics
        // left at -1, and with 9. Only the last save may reach the server. "1a00" is typed into
        // the top-up amount to show that the non-digit is dropped.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Auth + ","
            + "'setting.gxmd.GxmdRelation.queryGxmdUserList': [{'rec_id': 4, 'user_merchant_no': 'U9', 'user_nick_name': '小王', 'cooperate_State': '待审核'}],"
            + "'setting.gxmd.GxmdRelation.getUserMerchantLogisticsQuery': [{'rec_id': 21, 'auth_id': 'shareshop-12', 'shop_name': '店12', 'logistics_code': 'SF', 'waybill_source': 2, 'logistics_type': 2, 'branch_code': 'B1', 'status': 0}],"
            + "'setting.Shop.mine': [{'id': 12, 'name': '店12'}], 'setting.Shop.get': {'platform_id': 1},"
            + "'setting.gxmd.GxmdRelation.getGxmdLogisticsList': [{'code': '-1', 'name': '请选择'}, {'code': 'SF', 'name': '顺丰'}],"
            + "'setting.gxmd.GxmdRelation.getGxmdBranchList': [{'id': 'B1', 'name': '杭州网点', 'branch_code': 'B1', 'segment_code': 'S1', 'settlement_code': 'T1'}],"
            + "'setting.gxmd.GxmdRelation.getGxmdBranchAddressList': [{'id': 7, 'name': '浙江杭州'}],"
            + "'setting.gxmd.GxmdLogistics.getErpLogisticsInfoByGxmdInfo': {'json_value': '{`gxmd`:true,`ebillApi`:5,`logisticsType`:2}'},"
            + "'setting.gxmd.GxmdRelation.getGxmdCfgLogistics': [{'id': -1, 'name': '请选择'}, {'id': 9, 'name': '系统顺丰'}],"
            + "'setting.gxmd.GxmdRelation.getWaybillCodeBalance': {'code': '200', 'data': '50'}}}"),
            "open GxmdProviderRelationWindow", "check #gxmd_list > tr[rec_id=4]", "click #gxmd_list > tr[rec_id=4]", "dump #btn_check",
            "click #btn_add", "click #btn_save", "set #edit_shop_name 12", "set #edit_logistics_name SF", "set #edit_branch_name B1",
            "set #edit_branch_address 7", "set #edit_cfg_logistics -1", "click #btn_save", "set #edit_cfg_logistics 9", "click #btn_save",
            "click #gxmd_account_logistics_list > tr[rec_id=21] > td.add_charge", "dump #can_add_num", "set #add_num 1a00", "set #memo 首充", "click #btn_save",
            "check #gxmd_account_logistics_list > tr[rec_id=21]", "click #logistic_stop", "click #btn_check", "quit");
        // Any ERROR line in the transcript fails the test, so an unmatched call or a script step
        // that finds no target is caught here as well.
        Assert.DoesNotContain("ERROR", output);
        // On the provider side, the user list is queried with provider_flag true in a JSON string
        // argument.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.queryGxmdUserList [\"{\\\"provider_flag\\\":true}\"]", output);
        Assert.Contains("CALL setting.gxmd.GxmdRelation.getUserMerchantLogisticsQuery [\"{\\\"merchant_no\\\":\\\"U9\\\"}\"]", output);
        // The pending cooperate_State of user 4 must leave the review button black and labelled
        // for review.
        Assert.Contains("button#btn_check (color:black) \"审核\"", output);
        Assert.Contains("> click #btn_save\nALERT 请先选择共享物流的店铺", output);
        // Picking shop 12 registers it through logisticShopAdd and then loads logistics under the
        // auth_id "shareshop-12" from the logistics query row.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.logisticShopAdd [12,\"{}\"]\nCALL setting.gxmd.GxmdRelation.getGxmdLogisticsList [\"shareshop-12\"]", output);
        // The arguments 5 and 2 are taken from ebillApi and logisticsType in the
        // getErpLogisticsInfoByGxmdInfo answer.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.getGxmdCfgLogistics [5,2]", output);
        // Branch B1's segment_code S1 and settlement_code T1 are forwarded from the branch list
        // row to the address lookup.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.getGxmdBranchAddressList [\"shareshop-12\",\"SF\",\"B1\",\"S1\",\"T1\"]", output);
        Assert.Contains("ALERT 请选择系统物流名称", output);
        // The count must be exactly 1: the saves without a shop and with system logistics -1 stop
        // at their alerts.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.gxmd.GxmdRelation.cooperationLogisticAdd"));
        // Argument order is auth_id, user merchant U9, logistics SF, branch B1, address id 7, an
        // empty string, segment S1, system logistics 9 and settlement T1. The add window closes
        // only after the call.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.cooperationLogisticAdd [\"shareshop-12\",\"U9\",\"SF\",\"B1\",7,\"\",\"S1\",9,\"T1\"]\nCLOSE GxmdLogisticsAddWindow 1", output);
        Assert.Contains("ALERT 添加成功!", output);
        // The balance query uses the row's auth_id, branch and logistics code, plus rec_id 21. Its
        // data '50' is shown read-only in #can_add_num.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.getWaybillCodeBalance [\"shareshop-12\",\"B1\",\"SF\",21]", output);
        Assert.Contains("#can_add_num[readonly] = 50", output);
        // "1a00" reaches providerAddCharge as 100, together with rec_id 21 and the memo.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.providerAddCharge [21,100,\"首充\"]\nALERT 充值成功!", output);
        Assert.Contains("CALL setting.gxmd.GxmdRelation.logisticStatusUpdate [21,1]", output);
        // Approving user 4 sends rec_id 4, then 2, then the merchant number, and then alerts
        // success.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.getGxmdAuthority [4,2,\"U9\"]\nALERT 审核成功!", output);
    }

    /// <summary>
    /// Covers the user side: applying with a cooperation code, then binding shared row 31 to system
    /// logistics 8 after a declined and a repeated save.
    /// </summary>
    [Fact]
    public void UserAppliesWithACodeAndBindsASharedLogisticsToASystemOne()
    {
        // checkIsUseLogistics answers true, so saving the binding asks whether an already used
        // logistics should become shared.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Auth + ","
            + "'setting.gxmd.GxmdRelation.getMerchantLogisticsQuery': [{'rec_id': 31, 'shop_name': '店12', 'waybill_source': 2, 'logistics_name': '顺丰', 'logistics_code': 'SF',"
            + " 'branch_name': '杭州网点', 'province': '浙江省', 'city': '杭州市', 'district': '西湖区', 'detail': '文三路1号'}],"
            + "'setting.gxmd.GxmdRelation.getSelectLogistics': [{'id': 0, 'name': '请选择'}, {'id': 8, 'name': '顺丰速运'}],"
            + "'setting.Logistics.get': {'logistics_no': 'SF01'}, 'setting.Logistics.checkIsUseLogistics': {'json_value': 'true'}}}"),
            "open GxmdRelationWindow", "click #btn_apply", "click #btn_apply", "set [field=gxmd_apply_code] C123", "click #btn_apply",
            "open GxmdUserLogisticsWindow", "check #gxmd_list > tr[rec_id=31]", "click #gxmd_list > tr[rec_id=31]", "click #btn_create",
            "set #bind_type 1", "click #btn_save", "set #edit_logistics_name 8", "set #sender_name 老李", "answer no", "click #btn_save", "click #btn_save",
            "click #btn_detail", "dump #branch_address", "quit");
        // GxmdRelationWindow on the user side lists providers with provider_flag false.
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.gxmd.GxmdRelation.queryGxmdProviderList [\"{\\\"provider_flag\\\":false}\"]", output);
        // The first click opens the apply window. The second click, with the code field still
        // empty, alerts before any server call.
        Assert.Contains("ALERT 输入的合作码为空!", output);
        Assert.Contains("CALL setting.gxmd.GxmdRelation.userApplyShareCode [\"C123\"]\nCLOSE GxmdUserApplyWindow 1\nALERT 申请成功!", output);
        // Opening the create form for row 31 loads the shared system logistics by rec_id 31.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.getSharedSystemLogistics [31]", output);
        // The select list is loaded with the row's logistics_code SF and waybill_source 2.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.getSelectLogistics [\"SF\",2]", output);
        // With bind_type 1 and no logistics chosen, saving only alerts.
        Assert.Contains("> click #btn_save\nALERT 请选择物流!", output);
        // The bare prompt right after the declined confirm proves that nothing else ran in that
        // save.
        Assert.Contains("CONFIRM 当前物流已使用过，是否将其修改为共享物流? -> no\n>", output);
        Assert.Contains("CALL setting.gxmd.GxmdRelation.addUserSharedLogistics [31,8,\"\",\"老李\",\"\",\"SF01\",\"SF\",2,\"{\\\"province\\\":\\\"\\\\u6d59\\\\u6c5f\\\\u7701\\\",", output);
        // Only the repeated save after the declined confirm adds the binding, so exactly one call
        // is expected.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.gxmd.GxmdRelation.addUserSharedLogistics"));
        // The detail view joins province, city, district and detail with single spaces.
        Assert.Contains("#branch_address[readonly] = 浙江省 杭州市 西湖区 文三路1号", output);
    }

    /// <summary>
    /// Opens the three waybill record windows and checks their default date range and which side
    /// each one queries for.
    /// </summary>
    [Fact]
    public void WaybillRecordsSearchTheLastThirtyDaysOnTheirOwnSide()
    {
        // Only the auth setting is answered, so every record query returns nothing. This test
        // checks request shapes alone.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Auth + "}}"),
            "open GxmdProviderLogisticGetRecordWindow", "open GxmdProviderWaybillGetRecordWindow",
            "open GxmdWaybillGetRecordWindow", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Takes the first logistics record query line and extracts its two date-time stamps.
        var line = output.Split('\n').First(l => l.StartsWith("CALL setting.gxmd.GxmdRelation.queryGxmdLogisticRecord"));
        var days = System.Text.RegularExpressions.Regex.Matches(line, @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d").Cast<System.Text.RegularExpressions.Match>()
            .Select(m => System.DateTime.Parse(m.Value)).ToList();
        // Precision 0 rounds the day difference, so a default range of exactly 30 days passes even
        // with small clock offsets.
        Assert.Equal(30, (days[1] - days[0]).TotalDays, 0);
        // This query carries no provider_flag at all, unlike the waybill get-record queries.
        Assert.DoesNotContain("\\\"provider_flag", line);
        // The provider waybill get-record window queries on open with provider_flag false.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.queryGxmdWaybillGetRecord [\"{\\\"provider_flag\\\":false,", output);
        // The get record under users opens empty and searches only when asked.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.gxmd.GxmdRelation.queryGxmdWaybillGetRecord"));
        // The search click is immediately followed by the second get-record query.
        Assert.Contains("> click #btn_search\nCALL setting.gxmd.GxmdRelation.queryGxmdWaybillGetRecord", output);
        // The last get-record query, the one made by the search, ends with provider_flag true.
        Assert.Contains("\\\"provider_flag\\\":true}\"]", output.Substring(output.LastIndexOf("CALL setting.gxmd.GxmdRelation.queryGxmdWaybillGetRecord")));
    }

    /// <summary>
    /// Saves own company info and renews the apply code. A second run shows that saved info locks
    /// the form.
    /// </summary>
    [Fact]
    public void OwnInfoIsSavedOnceAndTheApplyCodeRenewsOnlyWhenConfirmed()
    {
        // saveCompanyInfo answers N77. The apply window shows A1 from searchProviderApplyCode
        // until a renewal returns A2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.gxmd.GxmdRelation.saveCompanyInfo': {'json_value': '`N77`'},"
            + "'setting.gxmd.GxmdRelation.searchProviderApplyCode': {'json_value': '`A1`'}, 'setting.gxmd.GxmdRelation.getProviderApplyCode': {'json_value': '`A2`'}}}"),
            "open GxmdOwnInfoWindow", "set [field=company_name] 甲公司", "set [field=nick_name] 甲", "click #btn_save",
            "open GxmdProviderApplyWindow", "answer no", "click #btn_apply", "dump #apply_code", "click #btn_apply", "dump #apply_code", "quit");
        // The first renew click is declined through the queued answer no, so it must not call the
        // server.
        Assert.DoesNotContain("ERROR", output);
        // The N77 returned by the save is stored as sys_gxmd_auth with scope "system" before the
        // success alert.
        Assert.Contains("CALL setting.gxmd.GxmdRelation.saveCompanyInfo [\"甲公司\",\"甲\"]\nCALL setting.SysSetting.set [\"sys_gxmd_auth\",\"N77\",\"system\"]\nALERT 保存成功!", output);
        Assert.Contains("[field=gxmd_apply_code][readonly] = A1", output);
        // Exactly one renewal call means the declined click made none.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.gxmd.GxmdRelation.getProviderApplyCode"));
        Assert.Contains("[field=gxmd_apply_code][readonly] = A2", output);

        // With sys_gxmd_auth present and company info returned, the window opens in its saved
        // state.
        output = HostRunner.Run(HostRunner.Json("{'calls': {" + Auth + ", 'setting.gxmd.GxmdRelation.getCompanyInfo': {'company_name': '甲公司', 'nick_name': '甲'}}}"),
            "open GxmdOwnInfoWindow", "dump", "quit");
        // The dump shows the panel disabled while it still displays the loaded company name.
        Assert.Contains("div#panel {disabled}\n    input[type=text][field=company_name] = 甲公司", output);
        Assert.Contains("button#btn_save {disabled}", output);
    }

    /// <summary>
    /// Covers outer code maps: the match-by-shop toggle refusal, required shop and warehouse checks
    /// on insert, and relating platform goods to map 5.
    /// </summary>
    [Fact]
    public void OuterCodeMapsAreSavedWithTheirShopAndRelatedToChosenPlatformGoods()
    {
        // setMatchWarehouseByShop answers false, so ticking the option must be undone.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.OuterCodeMap.query': [{'rec_id': 5, 'outer_code': 'M01', 'shop_id': 12, 'shop_name': '店12'}],"
            + "'setting.OuterCodeMap.setMatchWarehouseByShop': {'json_value': 'false'}, 'setting.Shop.mine': [{'id': 12, 'name': '店12'}],"
            + "'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}],"
            + "'setting.OuterCodeMap.queryApiGoods': [{'rec_id': 1, 'goods_id': 'G1', 'goods_no': 'A1'}, {'rec_id': 2, 'goods_id': 'G2', 'goods_no': 'A2'}]}}"),
            "open OuterCodeMapWindow 2", "click [key=auto_wms_match_warehouse_by_shop]", "dump #view_auto_wms_match_warehouse", "close",
            "open OuterCodeMapWindow 0", "click #btn_new", "set [field=outer_code] M02", "click #btn_save",
            "set [field=outer_yc_owner_code] YC1", "set [field=shop_id] 12", "click #btn_save", "set #uc_warehouse_list 1", "click #btn_save",
            "check #outer_code_list > tr[rec_id=5]", "click #btn_associate", "click #btn_save",
            "check #store_goods_list > tr[rec_id=1]", "dblclick #store_goods_list > tr[rec_id=1]", "check #store_goods_list > tr[rec_id=2]",
            "dblclick #store_goods_list > tr[rec_id=2]", "dblclick #store_goods_list > tr[rec_id=2]", "click #btn_save", "quit");
        // The extra argument opens the window with type 2, which is passed to the query.
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.OuterCodeMap.query [\"{\\\"type\\\":2}\"]", output);
        // The refused toggle sends 1 and then alerts that a shop-warehouse match rule is needed
        // first.
        Assert.Contains("CALL setting.OuterCodeMap.setMatchWarehouseByShop [1]\nALERT 请先建立一条外部编号为“空”的店铺仓库匹配策略，勾选动作无效", output);
        // After the refusal the checkbox is back to false and is marked changed.
        Assert.Contains("[key=auto_wms_match_warehouse_by_shop][changed] = false", output);
        // Saving with only the outer code set fails on the missing shop.
        Assert.Contains("ALERT 请选择店铺", output);
        // Once an owner code YC1 is entered, an empty initial-warehouse list blocks the save.
        Assert.Contains("ALERT 天猫优仓/猫享库存初始化仓库不能为空", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.OuterCodeMap.insert"));
        // The single insert carries shop 12, warehouse_id 0, type 0 and uc_warehouse_list as the
        // string "1", then closes the edit window.
        Assert.Contains("CALL setting.OuterCodeMap.insert [\"{\\\"outer_code\\\":\\\"M02\\\",\\\"shop_id\\\":12,\\\"warehouse_id\\\":0,\\\"outer_yc_owner_code\\\":\\\"YC1\\\",\\\"type\\\":0,\\\"uc_warehouse_list\\\":\\\"1\\\"}\"]\nCLOSE OuterCodeMapEditWindow 1", output);
        // Associating map 5 loads platform goods with an empty filter, the map rec_id and its shop
        // 12.
        Assert.Contains("CALL setting.OuterCodeMap.queryApiGoods [\"{}\",5,12]", output);
        // Saving the goods picker with nothing chosen alerts.
        Assert.Contains("ALERT 请选择货品", output);
        // Row 2 was double-clicked twice, yet G2 appears only once in the related list, after G1.
        Assert.Contains("CLOSE StoreGoodsSelectWindow 1\nCALL setting.OuterCodeMap.relateGoods [5,12,\"[\\\"G1\\\",\\\"G2\\\"]\"]", output);
    }

    /// <summary>
    /// Covers producers: required name validation, insert and edit, a declined then confirmed
    /// delete, and multi-select preloaded from a value.
    /// </summary>
    [Fact]
    public void ProducersAreCreatedEditedDeletedAndPicked()
    {
        // getBatch resolves the preset Value "4" to producer 乙厂 for the select window.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Producer.query': [{'rec_id': 3, 'producer_no': 'P3', 'producer_name': '甲厂'}, {'rec_id': 4, 'producer_no': 'P4', 'producer_name': '乙厂'}],"
            + "'setting.Producer.queryOne': {'rec_id': 3, 'producer_no': 'P3', 'producer_name': '甲厂'},"
            + "'setting.Producer.getBatch': {'json_value': '[{`producer_id`:4,`producer_no`:`P4`,`producer_name`:`乙厂`,`contact`:`李`}]'}}}"),
            "open ProducerManageWindow", "click #btn_new", "click #btn_save", "set [field=producer_name] 丙厂", "click #btn_save",
            "check #detail > tr[rec_id=3]", "click #btn_chg", "set [field=producer_name] 甲厂二", "click #btn_save",
            "answer no", "click #btn_delete", "click #btn_delete",
            "open ProducerSelectWindow {\"Multiple\":true,\"Value\":\"4\"}", "check #producer_list > tr[rec_id=3]", "click #btn_ok",
            "check #producer_list > tr[rec_id=4]", "click #btn_ok", "dump #producer_select_list", "quit");
        // Saving an empty new producer marks the required name field invalid instead of calling
        // the server.
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("INVALID input[type=text][field=producer_name][required]", output);
        Assert.Contains("CALL setting.Producer.insert [\"{\\\"producer_no\\\":\\\"\\\",\\\"producer_name\\\":\\\"\\\\u4e19\\\\u5382\\\",", output);
        // After editing producer 3 and saving, the editor closes and row 3 is reloaded with
        // queryOne.
        Assert.Contains("\\\"producer_id\\\":3}\"]\nALERT 保存成功！\nCLOSE ProducerEditWindow 1\nCALL setting.Producer.queryOne [3]", output);
        // The first delete is declined, so only one delete call for rec 3 is expected.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Producer.delete [3]"));
        // The preset ids are sent as a JSON array of strings, followed by a producer query with
        // is_disabled "1".
        Assert.Contains("CALL setting.Producer.getBatch [\"[\\\"4\\\"]\"]\nCALL setting.Producer.query [\"{\\\"is_disabled\\\":\\\"1\\\"}\"]", output);
        // Producer 4 was both preset and checked, yet 乙厂 is listed once. 甲厂 from row 3 is listed
        // once as well.
        Assert.Equal(1, HostRunner.Count(output, "td[field=producer_name] \"乙厂\""));
        Assert.Equal(1, HostRunner.Count(output, "td[field=producer_name] \"甲厂\""));
    }

    /// <summary>
    /// Covers providers: priority swap, refusals on a deleted and disabled row, restore, group
    /// membership edits, the remark length limit and an empty provider number.
    /// </summary>
    [Fact]
    public void ProvidersAreReorderedRestoredAndEditedWithTheirGroup()
    {
        // Row 3 is both disabled and deleted, and only row 1 has a down_time.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.PurchaseProvider.query': [{'rec_id': 1, 'provider_no': 'S1', 'priority': 10, 'is_disabled': 0, 'deleted': 0, 'down_time': '2000-01-01'},"
            + " {'rec_id': 2, 'provider_no': 'S2', 'priority': 20, 'is_disabled': 0, 'deleted': 0}, {'rec_id': 3, 'provider_no': 'S3', 'priority': 30, 'is_disabled': 1, 'deleted': 1}],"
            + "'setting.PurchaseProvider.get': {'rec_id': 2, 'provider_no': 'S2', 'provider_name': '二号', 'provider_group': '华东', 'remark': ''},"
            + "'setting.PurchaseProvider.queryGroupProviders': [{'rec_id': 7, 'provider_no': 'S7'}],"
            + "'setting.PurchaseProvider.queryDisabled': [{'rec_id': 8, 'provider_no': 'S8', 'provider_name': '八号'}], 'setting.PurchaseProvider.restore': {'json_value': '[]'}}}"),
            "open ProviderManageWindow", "dump #provider_list > tr[rec_id=1] > td[field=down_time]", "click #btn_purchase_cooperate",
            "check #provider_list > tr[rec_id=2]", "click #btn_moveup", "click #btn_save",
            "check #provider_list > tr[rec_id=3]", "click #btn_modify", "click #btn_moveup", "click #btn_restore",
            "check #provider_list > tr[rec_id=2]", "click #btn_modify", "set [field=provider_name] 二号厂",
            "click #btn_provider_group", "check #provider_group_list > tr[rec_id=7]", "click #btn_delete", "click #btn_add",
            "check #provider_list > tr[rec_id=8]", "click #btn_ok", "close",
            "set [field=remark] " + new string('长', 256), "click #btn_save", "set [field=remark] 备注", "set [field=provider_no] ",
            "answer no", "click #btn_save", "click #btn_save", "quit");
        // With no cooperation setting answered, the cooperation button only alerts.
        Assert.DoesNotContain("ERROR", output);
        // The down_time cell is rendered with a colour attribute.
        Assert.Contains("td[field=down_time][color] \"2000-01-01\"", output);
        Assert.Contains("ALERT 协同功能未开启", output);
        // Moving row 2 above row 1 swaps their priorities: 2 takes 10 and 1 takes 20, sent as
        // key/value pairs.
        Assert.Contains("CALL setting.PurchaseProvider.updatePriority [\"[{\\\"key\\\":2,\\\"value\\\":10},{\\\"key\\\":1,\\\"value\\\":20}]\"]\nALERT 保存成功", output);
        // Deleted row 3 cannot be edited.
        Assert.Contains("ALERT 已删除供应商不能修改！", output);
        // Row 3 cannot be moved either, because it is disabled.
        Assert.Contains("ALERT 已停用的供应商不可移动！", output);
        // Restore sends the selected ids as a JSON array string.
        Assert.Contains("CALL setting.PurchaseProvider.restore [\"[3]\"]", output);
        Assert.Contains("CALL setting.PurchaseProvider.removeGroupProvider [\"[7]\"]", output);
        // Provider 8 picked in the select window is added to group 华东, which comes from the
        // provider_group returned by get.
        Assert.Contains("CLOSE ProviderSelectWindow 1\nCALL setting.PurchaseProvider.addProviderToGroup [8,\"华东\"]", output);
        // A remark of 256 characters is refused, because the limit is 255.
        Assert.Contains("ALERT 备注长度不能超过255", output);
        // An empty provider number asks whether to generate one. The queued answer is no.
        Assert.Contains("CONFIRM 未填写供应商编号，是否自动生成? -> no", output);
        // Across the declined and the repeated save, exactly one insertOrUpdate reaches the
        // server.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.PurchaseProvider.insertOrUpdate"));
        Assert.Contains("CALL setting.PurchaseProvider.insertOrUpdate [2,\"{\\\"provider_no\\\":\\\"\\\",\\\"provider_name\\\":\\\"\\\\u4e8c\\\\u53f7\\\\u5382\\\",", output);
        // After the save the editor closes and provider 2 is reloaded through newGet.
        Assert.Contains("CLOSE ProviderEditWindow 1\nCALL setting.PurchaseProvider.newGet [2]", output);
    }

    /// <summary>
    /// Opens the type picker with no providers and with providers 1 and 2.
    /// </summary>
    [Fact]
    public void ProviderTypeIsSetForTheGivenProvidersAndRefusedWithoutAny()
    {
        // An empty string stands in for the canned replies because no server answers are needed.
        var output = HostRunner.Run("{}", "open ProviderTypeSelectWindow {\"providerIds\":[]}", "close",
            "open ProviderTypeSelectWindow {\"providerIds\":[1,2]}", "set #provider_type 1", "click #btn_save", "quit");
        // An empty providerIds list triggers the choose-a-provider alert.
        Assert.Contains("ALERT 请选择供应商", output);
        // The ids are passed on as the JSON array string "[1,2]" together with type 1.
        Assert.Contains("CALL setting.PurchaseProvider.batchModifyProviderType [\"[1,2]\",1]", output);
    }

    /// <summary>
    /// Covers purchase accounts, platform logistics mapping and the cooperation window, all opened
    /// from the provider list.
    /// </summary>
    [Fact]
    public void PurchaseAccountsLogisticsAndCooperationOpenFromTheProviderList()
    {
        // Login uid 7 and sid s1 feed the authorization state. The cooperation settings are
        // switched on here, unlike in the provider test.
        var output = HostRunner.Run(HostRunner.Json("{'login': {'uid': 7, 'sid': 's1'}, 'calls': {'setting.PurchasePlatform.accountList': [{'rec_id': 5, 'platform_id': 1, 'name': '采购号'}],"
            + "'setting.PurchasePlatform.getAccountSecret': {'json_value': '`k9`'}, 'setting.PurchasePlatform.logisticsList': [{'rec_id': 11, 'platform_logistics_name': '中通'}],"
            + "'setting.Logistics.salesList': [{'id': 0, 'name': '无'}, {'id': 4, 'name': '中通快递'}],"
            + "'setting.SysSetting.get [`fx_nick_name`]': {'value': '小店'}, 'setting.SysSetting.get [`fx_nick_no`]': {'value': 'FX1'},"
            + "'setting.SysSetting.get [`is_open_purchase_coorperation`]': {'value': '1'}, 'setting.SysSetting.get [`sys_open_fenxiao_module`]': {'value': '1'},"
            + "'fenxiao.account.Account.getInviteUrlNull': {'json_value': '`https://fx.example/i/1`'}}}"),
            "open ProviderManageWindow", "click #btn_platform_account", "click #btn_auth", "check #account_list > tr[rec_id=5]", "click #btn_select",
            "set [field=name] 新名", "click #btn_save", "click #btn_add", "set [field=name] 二号", "click #btn_save",
            "check #account_list > tr[rec_id=5]", "answer no", "click #btn_auth", "click #btn_auth", "close",
            "click #btn_platform_logistics", "set tr[rec_id=11]>td>select 4", "answer no", "close", "click #btn_save",
            "click #btn_purchase_cooperate", "dump .text_wrapper", "click #copy_url", "quit");
        // No command in this flow should produce an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The account window opens modally.
        Assert.Contains("OPEN PurchaseAccountWindow modal", output);
        // Authorizing with no account checked alerts first.
        Assert.Contains("ALERT 请先选择帐号！", output);
        Assert.Contains("CALL setting.PurchasePlatform.getAccount [5]", output);
        // Renaming account 5 sends its rec_id and the new name.
        Assert.Contains("CALL setting.PurchasePlatform.updateAccount [5,\"新名\"]", output);
        // A new account is added with platform_id 1 and its name.
        Assert.Contains("CALL setting.PurchasePlatform.addAccount [1,\"二号\"]", output);
        // The declined authorization confirm ends that click with no further output.
        Assert.Contains("CONFIRM 确认对帐号【采购号】授权？ -> no\n>", output);
        // The second authorization opens a link whose state begins with sid, uid, platform and
        // account: s1-7-1-5-.
        Assert.Contains("SHELL https://erp.example/purchase_auth_forward.php?p=1&state=s1-7-1-5-", output);
        // Closing with the unsaved mapping change asks first, and answering no refuses the close.
        Assert.Contains("CONFIRM 有未保存的修改项，是否继续退出? -> no\nCLOSE refused PurchasePlatformLogisticsWindow", output);
        // The mapping is saved with system logistics 4 for row 11, whose rec_id is sent as a
        // string.
        Assert.Contains("CALL setting.PurchasePlatform.updatelogistics [\"[{\\\"system_logistics_id\\\":4,\\\"rec_id\\\":\\\"11\\\"}]\"]", output);
        // The cooperation window checks the role right after opening modally.
        Assert.Contains("OPEN PurchaseCooperateWindow modal\nCALL fenxiao.account.Account.checkRole []", output);
        // The invite link returned by getInviteUrlNull is shown in #invite2.
        Assert.Contains("p#invite2 \"专属邀请链接：https://fx.example/i/1\"", output);
        // The copy button puts the same link on the clipboard.
        Assert.Contains("CLIPBOARD https://fx.example/i/1", output);
    }

    /// <summary>
    /// Covers sender info: refusals without a selection and on a disabled sender, re-enabling, and
    /// a new sender with required fields.
    /// </summary>
    [Fact]
    public void SenderInfoIsEditedWhileEnabledAndItsRequiredFieldsChecked()
    {
        // Sender 1 is disabled and sender 2 is enabled.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SenderInfo.query': [{'rec_id': 1, 'sender_name': '老王', 'is_disabled': 1}, {'rec_id': 2, 'sender_name': '老李', 'is_disabled': 0}]}}"),
            "open SenderInfoManageWindow", "click #btn_disabled", "check #sender_info_list > tr[rec_id=1]", "click #btn_chg", "click #btn_undisabled",
            "click #btn_new", "click #btn_save", "set [field=sender_name] 小张", "set [field=sender_mobile] 13800000000", "set [field=sender_address] 文三路", "click #btn_save", "quit");
        // The script must run without ERROR lines.
        Assert.DoesNotContain("ERROR", output);
        // Disabling with no row checked alerts.
        Assert.Contains("ALERT 请选择寄件信息！", output);
        // Disabled sender 1 cannot be edited.
        Assert.Contains("ALERT 寄件人已停用，不能修改！", output);
        // Re-enabling sends ids as a JSON array string with flag 0, then alerts success.
        Assert.Contains("CALL setting.SenderInfo.updateIsDisabled [\"[1]\",0]\nALERT 启用成功", output);
        // An empty new sender fails required-field validation on its name.
        Assert.Contains("INVALID input[type=text][field=sender_name][required]", output);
        // The insert carries the escaped name and the mobile number as typed.
        Assert.Contains("CALL setting.SenderInfo.insertOrUpdate [\"{\\\"sender_name\\\":\\\"\\\\u5c0f\\\\u5f20\\\",\\\"sender_mobile\\\":\\\"13800000000\\\",", output);
        // The insert call ends with argument 0, and the edit window then closes.
        Assert.Contains(",0]\nCLOSE SenderInfoEditWindow 1", output);
    }

    /// <summary>
    /// Covers auto-check delays: the 4320-minute cap on global and per-shop values, one rule per
    /// shop, and saving only what changed.
    /// </summary>
    [Fact]
    public void AutoCheckSettingsKeepDelaysWithinThreeDaysAndOneRulePerShop()
    {
        // The global delays load as 30 and 60. Shop 12 already has rule 3.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`sales_auto_check_delay_minute`:`30`,`sales_auto_check_preorder_delay_minute`:`60`}'},"
            + "'setting.Shop.getShopAutoCheckSetting': [{'rec_id': 3, 'shop_id': 12, 'shop_name': '店12', 'sub_type': 0, 'delay_time': 10}],"
            + "'setting.Shop.mine': [{'id': 12, 'name': '店12'}, {'id': 13, 'name': '店13'}]}}"),
            "open TradeAutoCheckConfigWindow", "set [key=sales_auto_check_delay_minute] 5000", "dump [key=sales_auto_check_delay_minute]",
            "set [key=sales_auto_check_preorder_delay_minute] 90",
            "click #btn_shop_check_setting", "click #btn_new", "click #btn_save", "set tr[changed]>td>select[field=shop_id] 12",
            "set tr[changed]>td>widget[field=delay_time] 20", "click #btn_save", "set tr[changed]>td>select[field=shop_id] 13",
            "set tr[changed]>td>widget[field=delay_time] 4321", "click #btn_save", "set tr[changed]>td>widget[field=delay_time] 20", "click #btn_save",
            "check #shop_auto_check > tr[rec_id=3]", "click #btn_modify", "set tr[rec_id=3]>td>widget[field=delay_time] 15", "click #btn_save",
            "click #btn_del", "close", "click #btn_save", "quit");
        // The script must run without ERROR lines.
        Assert.DoesNotContain("ERROR", output);
        // 5000 minutes exceeds 4320 (three days of 1440 minutes) and is refused as soon as it is
        // set.
        Assert.Contains("> set [key=sales_auto_check_delay_minute] 5000\nALERT 延迟时间最多4320分钟(3天)", output);
        // After the refusal the field falls back to its loaded 30.
        Assert.Contains("[key=sales_auto_check_delay_minute][changed] = 30", output);
        // Saving a new rule without a shop alerts.
        Assert.Contains("ALERT 请选择店铺", output);
        // A second rule for shop 12 duplicates rule 3 and is refused.
        Assert.Contains("ALERT 店12  店铺存在重复规则", output);
        // 4321 minutes, one over the cap, is refused on save.
        Assert.Contains("> click #btn_save\nALERT 延迟时间最多4320分钟(3天)", output);
        // The new rule for shop 13 is sent with rec_id 0.
        Assert.Contains("CALL setting.Shop.insertOrUpdateShopAutoCheckSetting [\"[{\\\"shop_id\\\":13,\\\"sub_type\\\":0,\\\"delay_time\\\":20,\\\"rec_id\\\":0}]\"]", output);
        // Editing rule 3 sends delay 15 with its shop 12 and rec_id 3.
        Assert.Contains("CALL setting.Shop.insertOrUpdateShopAutoCheckSetting [\"[{\\\"sub_type\\\":0,\\\"delay_time\\\":15,\\\"shop_id\\\":12,\\\"rec_id\\\":3}]\"]", output);
        // The delete click after these saves alerts that no rule is selected.
        Assert.Contains("ALERT 请选择要删除的店铺自动审核配置", output);
        // Only the preorder delay of 90 is written on the final save. The refused 5000 never
        // reaches the server.
        Assert.Contains("CALL setting.SysSetting.set [\"sales_auto_check_preorder_delay_minute\",\"90\",\"system\"]\nCLOSE TradeAutoCheckConfigWindow", output);
    }

    /// <summary>
    /// Covers per-shop delayed check and unpaid wait times, plus turning on the finance check.
    /// </summary>
    [Fact]
    public void ShopDelaysNeedOneTimeAboveZeroAndTheFinanceCheckSettingIsSaved()
    {
        // Shop 12 already has a delay row, and trade_fa_check starts at 0.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Shop.getShopDelaySetting': [{'rec_id': 12, 'shop_name': '店12', 'delay_check_time': 5, 'wait_unpay_time': 0}],"
            + "'setting.Shop.mine': [{'id': 12, 'name': '店12'}, {'id': 13, 'name': '店13'}], 'setting.SysSetting.getBatch': {'json_value': '{`trade_fa_check`:`0`}'}}}"),
            "open TradeDelivery1ConfigWindow", "click #btn_new", "set tr[changed]>td>select[field=shop_id] 12", "set tr[changed]>td>widget[field=delay_check_time] 3",
            "click #btn_save", "set tr[changed]>td>select[field=shop_id] 13", "set tr[changed]>td>widget[field=delay_check_time] 0", "click #btn_save",
            "set tr[changed]>td>widget[field=wait_unpay_time] 5000", "click #btn_save", "set tr[changed]>td>widget[field=wait_unpay_time] 30", "click #btn_save",
            "open TradeFaCheckConfigWindow", "click [key=trade_fa_check]", "click #btn_save", "quit");
        // The script must run without ERROR lines.
        Assert.DoesNotContain("ERROR", output);
        // A new row for shop 12 is refused because each shop may have only one row.
        Assert.Contains("ALERT 每个店铺只能维护一条延时审核、等未付时间配置", output);
        // Shop 13 with both times at 0 is refused, because at least one must be above 0.
        Assert.Contains("ALERT 延时审核时间与等未付时间至少维护一个大于0的", output);
        // An unpaid wait of 5000 exceeds the 4320-minute cap.
        Assert.Contains("ALERT 延时审核时间、等未付时最多4320分钟(3天)", output);
        // Only the save with both times valid reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.Shop.updateShopDelaySetting"));
        // One row becomes two entries: type 2 carries the delayed check time 0, and type 3 carries
        // the unpaid wait 30.
        Assert.Contains("CALL setting.Shop.updateShopDelaySetting [\"[{\\\"shop_id\\\":13,\\\"delay_time\\\":0,\\\"type\\\":2},{\\\"shop_id\\\":13,\\\"delay_time\\\":30,\\\"type\\\":3}]\"]", output);
        // Ticking the finance check turns 0 into "1", which is saved with scope "system" before
        // the window closes.
        Assert.Contains("CALL setting.SysSetting.set [\"trade_fa_check\",\"1\",\"system\"]\nCLOSE TradeFaCheckConfigWindow", output);
    }
}
