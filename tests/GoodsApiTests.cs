/*
 * Drives whole screens through HostRunner: each test hands Run a JSON table of canned server
 * replies keyed by method name, then a script of UI commands, and gets back a text transcript. The
 * assertions search that transcript for CALL lines (the server calls made, with their JSON-encoded
 * arguments), and for ALERT, CONFIRM, OPEN, CLOSE, SHELL and HOST lines and dumped widget states.
 * The tests cover the platform goods list, download, matching, stock sync strategies and
 * templates, exports, write-back jobs and the 1688 mapping. Each test checks both the refused
 * paths and the one accepted request, and asserts exact call counts where a screen must refuse
 * several attempts before making one call.
 */
using Xunit;

// Platform goods (goods/api_goods): the goods list, download, matching, stock sync strategies and
// templates, exports and write-back jobs; and the 1688 goods mapping (goods/1688).
public class GoodsApiTests
{
    /// <summary>
    /// Canned replies for the shop and warehouse lists, spliced into the calls object of several
    /// tests. It offers shops 1 and 2 so a screen can be narrowed to shop 2.
    /// </summary>
    const string Shops = @"""setting.Shop.mine"": [{""shop_id"": 1, ""shop_name"": ""店1""}, {""shop_id"": 2, ""shop_name"": ""店2""}], ""setting.Warehouse.mine"": [{""warehouse_id"": 1, ""name"": ""主仓""}]";

    [Fact]
    public void GoodsListQueriesByShopAndAsksBeforeChangingTheStrategyOfAreaGoodsAmongTheChecked()
    {
        // The -1 fail count, the shop 2 filter and two rows are stubbed; row 6 carries mask 4,
        // which makes it the area goods here. The queued "answer no" refuses the confirm raised by
        // the batch strategy click.
        var output = HostRunner.Run(@"{""calls"": {" + Shops + @", ""goods.ApiGoods.getStockFailNum"": {""json_value"": ""-1""},
            ""goods.ApiGoods.query"": [{""rec_id"": 5, ""goods_name"": ""T恤"", ""mask"": 0}, {""rec_id"": 6, ""goods_name"": ""裤"", ""mask"": 4}]}}",
            "open ApiGoodsWindow", "set #one_shop 2", "set [qp=goods_name] 裤", "click #btn_search", "dump #stock_fail_num",
            "check #api_goods_list>tr[rec_id]", "click #mnu_open_syn_stock", "answer no", "click #bat_set_syn_spec", "quit");
        // An ERROR line starting a transcript line marks a script step that failed, so every test
        // first rules these out.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL goods.ApiGoods.query [\"{\\\"shop_id\\\":\\\"2\\\",\\\"goods_name\\\":\\\"\\\\u88e4\\\"}\",null,null,null,null]", output);
        // A stubbed failure count of -1 is shown as "*", not as a number.
        Assert.Contains("span#stock_fail_num \"*\"", output);
        // Switching sync on for the checked rows sends both ids in one call with 0 as the second
        // argument, and no confirm is asked first.
        Assert.Contains("CALL goods.ApiGoods.setSynStockStatus [\"[5,6]\",0]", output);
        // The area goods is the second checked row: the check walks past the plain first one.
        Assert.Contains("CONFIRM 包含区域库存货品，是否继续修改普通库存同步策略? -> no", output);
        // Because the confirm was refused, the strategy editor never opens.
        Assert.DoesNotContain("OPEN SynRuleEditWindow", output);
    }

    [Fact]
    public void DetailTabsFollowTheClickedGoodsAndPictureUpdatesAnswerTheirPushMessages()
    {
        // The clicked row is matched to spec 21 with target type 1, and it has a picture URL. Two
        // push messages of type 36 follow the picture update: status -1 for a running update and
        // -2 with a message.
        var output = HostRunner.Run(@"{""calls"": {" + Shops + @", ""goods.ApiGoods.getStockFailNum"": {""json_value"": ""0""},
            ""goods.ApiGoods.query"": [{""rec_id"": 5, ""match_target_type"": 1, ""match_target_id"": 21, ""pic_url"": ""http://p/5.jpg""}],
            ""goods.GoodsSpec.get"": {""spec_no"": ""A1"", ""goods_name"": ""衫""}, ""goods.ApiGoods.get"": {""stock_syn_rule_no"": ""R1""}}}",
            "open ApiGoodsWindow", "check #api_goods_list>tr[rec_id=5]", "click #api_goods_list>tr[rec_id=5]", "dump #sys_goods_detail",
            "click [panel=syn_rule]", "dump #syn_rule_detail", "click #mnu_update_pic_url",
            "push {\"type\":36,\"status\":-1}", "push {\"type\":36,\"status\":-2,\"msg\":\"图片太大\"}", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The detail tab asks for the target as [id, type], and only then is the row's picture
        // loaded into the picture element.
        Assert.Contains("CALL goods.GoodsSpec.get [21,1]\nHOST ImageService.SetElement [\"<picture id=\\\"img\\\">\",\"http://p/5.jpg\",false]", output);
        Assert.Contains("span[field=spec_no] \"A1\"", output);
        // The stubbed spec has no is_suite field, yet the tab shows "否" for it.
        Assert.Contains("span[field=is_suite] \"否\"", output);
        // Opening the strategy panel fetches the platform goods again by its rec_id, separately
        // from the spec detail.
        Assert.Contains("CALL goods.ApiGoods.get [5]", output);
        Assert.Contains("span[field=stock_syn_rule_no] \"R1\"", output);
        Assert.Contains("CALL goods.ApiGoods.updateGoodsPic [\"[5]\",0]", output);
        Assert.Contains("CONFIRM 上一次更新正在执行中，是否中止并更新当前选中的平台货品图片 -> yes", output);
        // After the status -1 push is confirmed, the update is re-sent with 1 in place of the
        // first request's 0.
        Assert.Contains("CALL goods.ApiGoods.updateGoodsPic [\"[5]\",1]", output);
        // A status -2 push shows its msg text as an alert.
        Assert.Contains("ALERT 图片太大", output);
    }

    [Fact]
    public void DownloadNeedsAShopAndAWayAndKeepsDateRangesWithinThirtyDays()
    {
        // Platform 0 is stubbed but never listed. Download is clicked four times: with no shop,
        // with a shop but no way, with a two-month range under way 4, and by ids under way 2. Only
        // the last of these passes.
        var output = HostRunner.Run(@"{""calls"": {""setting.Shop.platformList"": [{""platform_id"": 0, ""name"": ""线下""}, {""platform_id"": 1, ""name"": ""淘宝""}, {""platform_id"": 3, ""name"": ""京东""}],
            ""setting.Shop.allShop"": [{""platform_id"": 1, ""shop_id"": 11, ""shop_name"": ""淘宝店""}, {""platform_id"": 3, ""shop_id"": 12, ""shop_name"": ""京东店""}],
            ""goods.ApiGoods.downloadGoods"": {""json_value"": ""{\""new\"":2,\""chg\"":1}""}}}",
            "open ApiGoodsDownloadWindow", "click #btn_download", "click #platform_list>ul>li[platform_id=3]", "dump #shop_list",
            "click #shop_list>ul>li[shop_id=12]", "click #btn_download",
            "click [name=download_type][value=4]", "set #down_start 2026-01-01", "set #down_end 2026-03-01", "click #btn_download",
            "click [name=download_type][value=2]", "set #download_info  123,456 ", "click #btn_download", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The platform with id 0 does not appear anywhere in the transcript, so it is never
        // offered.
        Assert.DoesNotContain("线下", output);
        Assert.Contains("li[platform_id=3][shop_id=12] \"京东店\"", output);
        // Only the transcript from the "> dump" text onward is searched, so the other platform's
        // shop must be absent from the dumped shop list.
        Assert.DoesNotContain("淘宝店", output.Substring(output.IndexOf("> dump")));
        Assert.Contains("ALERT 请选择要下载货品的店铺", output);
        Assert.Contains("ALERT 请选择下载方式", output);
        Assert.Contains("ALERT 选择天数大于30天", output);
        // The three refused clicks make no server call, which leaves exactly one download.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.ApiGoods.downloadGoods"));
        // The spaces around the typed ids are trimmed before sending. The reply's new and chg
        // counts, 2 and 1, fill the completion alert.
        Assert.Contains("CALL goods.ApiGoods.downloadGoods [12,2,\"123,456\"]\nALERT 下载完成：新增数量2 更新数量1", output);
    }

    [Fact]
    public void MatchingGeneratesGoodsFromTheEditedRowsAndBindsAChosenSpec()
    {
        // Spec 22 has goods_type 9 and spec 21 has goods_type 1. Generate is clicked once before
        // any search, then again after row 5's name is edited and the pre-generation has filled
        // row 6.
        var output = HostRunner.Run(@"{""calls"": {""goods.ApiGoods.getApiGoodsInfo"": {""goods_name"": ""平台T恤""},
            ""goods.ApiGoods.queryUnMatchGoods"": [{""rec_id"": 5, ""api_goods_name"": ""T恤"", ""spec_outer_id"": ""T1""}, {""rec_id"": 6, ""api_goods_name"": ""T恤"", ""spec_outer_id"": ""T2"", ""pic_url"": ""http://p/1.jpg""}],
            ""goods.ApiGoods.preGenerateGoods"": [{""rec_id"": 6, ""goods_name"": ""T恤"", ""goods_no"": ""G1"", ""spec_name"": ""蓝"", ""barcode"": ""69"", ""spec_no"": ""G1-2""}],
            ""goods.GoodsSpec.batchQuery"": [{""rec_id"": 21, ""spec_no"": ""A1"", ""goods_no"": ""G9"", ""goods_name"": ""衫"", ""spec_name"": ""红"", ""goods_type"": 1}, {""rec_id"": 22, ""goods_type"": 9}]}}",
            "open ApiGoodsMatchWindow", "click #btn_generate_goods", "click #btn_search",
            "set \"tr[rec_id=5] edit[field=goods_name]\" 新名", "click #btn_apply_all", "click #btn_pre_generate_goods", "click #btn_generate_goods",
            "check #api_goods_list>tr[rec_id=6]", "click #btn_match", "check #goods_list>tr[rec_id=22]", "dblclick #goods_list>tr[rec_id=22]",
            "check #goods_list>tr[rec_id=21]", "dblclick #goods_list>tr[rec_id=21]", "dump #api_goods_list>tr[rec_id=6]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // With the list still empty, generating only alerts.
        Assert.Contains("ALERT 没有需要生成系统货品的平台货品", output);
        // Row 5 keeps the edited name and empty fields, while row 6 takes the pre-generated
        // values. Every field, rec_id included, is sent as a string.
        Assert.Contains("CALL goods.ApiGoods.generateGoods [\"[{\\\"spec_outer_id\\\":\\\"T1\\\",\\\"goods_name\\\":\\\"\\\\u65b0\\\\u540d\\\",\\\"goods_no\\\":\\\"\\\",\\\"spec_name\\\":\\\"\\\",\\\"spec_no\\\":\\\"\\\",\\\"barcode\\\":\\\"\\\",\\\"rec_id\\\":\\\"5\\\"},{\\\"spec_outer_id\\\":\\\"T2\\\",\\\"goods_name\\\":\\\"T\\\\u6064\\\",\\\"goods_no\\\":\\\"G1\\\",\\\"spec_name\\\":\\\"\\\\u84dd\\\",\\\"spec_no\\\":\\\"G1-2\\\",\\\"barcode\\\":\\\"69\\\",\\\"rec_id\\\":\\\"6\\\"}]\"]", output);
        // Matching row 6 first shows its picture, then fetches its platform goods info.
        Assert.Contains("HOST ImageService.SetElement [\"<picture>\",\"http://p/1.jpg\",false]\nCALL goods.ApiGoods.getApiGoodsInfo [6]", output);
        // Double-clicking the goods_type 9 spec is refused with this alert, and the selector stays
        // open.
        Assert.Contains("ALERT 不可选择周期送商品", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.ApiGoods.manualMatch"));
        // The accepted spec 21 is matched to row 6 in one call, then the selector closes with
        // result 1.
        Assert.Contains("CALL goods.ApiGoods.manualMatch [1,21,\"[6]\"]\nCLOSE GoodsSpecMatchWindow 1", output);
        // After the match, row 6 shows the chosen spec's goods name and spec number.
        Assert.Contains("edit[field=goods_name] \"衫\"", output);
        Assert.Contains("edit[field=spec_no] \"A1\"", output);
    }

    [Fact]
    public void StrategyEditorDecodesTheStockMaskAndRefusesBadLimitsBeforeSaving()
    {
        // The rule id is -1 and the mask is 524289, which is 0x80001. The save is tried four
        // times: with the percent cleared, with min equal to max (both 5), with high frequency
        // 501, and finally with valid values.
        var output = HostRunner.Run(@"{""calls"": {" + Shops + @",
            ""goods.ApiGoods.get"": {""rec_id"": 5, ""stock_syn_rule_id"": -1, ""stock_syn_mask"": 524289, ""stock_syn_warehouses"": ""1"", ""stock_syn_percent"": 90}}}",
            "open SynRuleEditWindow [5]", "dump #condition", "set [field=stock_syn_percent] ", "click #btn_save",
            "set [field=stock_syn_percent] 80", "set [field=stock_syn_min] 5", "set [field=stock_syn_max] 5", "click #btn_save",
            "set [field=stock_syn_max] 0", "check widget[stock=3]", "set [field=stock_syn_high_frequency] 501", "click #btn_save",
            "set [field=stock_syn_high_frequency] 0", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Bit 0 checks the first condition; the set 0x80000 bit leaves condition 20 unchecked.
        Assert.Contains("widget[type=checkbox][stock=1] = true {checked}", output);
        Assert.Contains("widget[type=checkbox][stock=20] = false", output);
        // An empty required percent marks the field invalid, and nothing is saved.
        Assert.Contains("INVALID input[type=number][field=stock_syn_percent][required]", output);
        // Max 0 passes the check on the later saves, so a zero max is not compared with the min of
        // 5.
        Assert.Contains("ALERT 最大库存不能小于或等于最小库存", output);
        Assert.Contains("ALERT 高频同步可填写的数量范围在0-500之间", output);
        // Only the last attempt reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.ApiGoods.updateSynRule"));
        // Checking condition 3 adds bit 2 to the loaded mask: 524289 + 4 = 524293. The other bits
        // are kept.
        Assert.Contains("CALL goods.ApiGoods.updateSynRule [\"[5]\",\"{\\\"stock_syn_warehouses\\\":\\\"1\\\",\\\"stock_syn_mask\\\":524293,\\\"stock_syn_percent\\\":80,", output);
        Assert.Contains("CLOSE SynRuleEditWindow", output);
    }

    [Fact]
    public void AreaTemplatesAreCreatedAndEditedWithTheirWarehousesAndMask()
    {
        // Template type 2 is opened. A new template is saved first without warehouses, then
        // without shops, then without platform warehouses, and last with all three and condition 2
        // checked. Template 4 is then edited, and template 7 is deleted twice, once with the
        // confirm refused.
        var output = HostRunner.Run(@"{""calls"": {" + Shops + @",
            ""setting.strategy.StockSyncTemplate.areaQuery"": [{""rec_id"": 4, ""rule_no"": ""R4""}, {""rec_id"": 7, ""rule_no"": ""R7""}],
            ""setting.Shop.queryShopBySetting"": [{""shop_id"": 1, ""shop_name"": ""店1""}],
            ""setting.strategy.StockSyncTemplate.apiWarehouseList"": [{""id"": 3, ""name"": ""平台仓""}],
            ""setting.strategy.StockSyncTemplate.get"": {""rec_id"": 4, ""rule_no"": ""R4"", ""rule_name"": ""华东"", ""stock_syn_mask"": 5, ""stock_syn_warehouses"": ""1"", ""stock_syn_percent"": 100, ""api_warehouse_list"": ""3""}}}",
            "open StockSyncTemplateWindow 2", "set [qp=rule_name] 华", "click #btn_search", "click #btn_add_template",
            "set [field=rule_no] R9", "set [field=rule_name] 西北", "set [field=stock_syn_percent] 100", "click #btn_save",
            "set widget[field=stock_syn_warehouses] 1", "click #btn_save", "set widget[field=shop_list] 1", "click #btn_save", "set widget[field=api_warehouse_list] 3", "check widget[stock=2]", "click #btn_save",
            "check #template_list>tr[rec_id=4]", "dblclick #template_list>tr[rec_id=4]", "dump #condition", "set widget[field=shop_list] 1", "click #btn_save",
            "check #template_list>tr[rec_id=7]", "answer no", "click #btn_delete_template", "click #btn_delete_template", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The search filter carries the typed name together with the screen's type 2.
        Assert.Contains("CALL setting.strategy.StockSyncTemplate.areaQuery [\"{\\\"rule_name\\\":\\\"\\\\u534e\\\",\\\"type\\\":2}\"]", output);
        Assert.Contains("ALERT 仓库不能为空！", output);
        Assert.Contains("ALERT 店铺不能为空", output);
        Assert.Contains("ALERT 平台仓库不能为空", output);
        // A new template is saved with id 0.
        Assert.Contains("CALL setting.strategy.StockSyncTemplate.insertOrUpdate [0,\"{\\\"rule_no\\\":\\\"R9\\\",", output);
        // Lists are sent as arrays of numbers, and checking only condition 2 gives mask 2, so
        // condition n maps to bit n-1.
        Assert.Contains("\\\"api_warehouse_list\\\":[3],\\\"stock_syn_warehouses\\\":[1],\\\"stock_syn_mask\\\":2,", output);
        // Priority and remark default to 0 and an empty string. The edit window closes with 1
        // after the save.
        Assert.Contains("\\\"priority\\\":0,\\\"remark\\\":\\\"\\\",\\\"type\\\":2}\"]\nCLOSE StockSyncTemplateEditWindow 1", output);
        Assert.Contains("ALERT 添加后的策略一定要点击[应用所有策略]功能才可生效", output);
        Assert.Contains("widget[type=checkbox][stock=3] = true {checked}", output);
        // Condition 20 reads the 0x80000 bit inverted: it is checked for mask 5, which lacks that
        // bit.
        Assert.Contains("widget[type=checkbox][stock=20] = true {checked}", output);
        // Editing saves under the template's own id 4. The shop list had to be set again because
        // the loaded template brings none.
        Assert.Contains("CALL setting.strategy.StockSyncTemplate.insertOrUpdate [4,\"{\\\"rule_no\\\":\\\"R4\\\"", output);
        // Saving without changes keeps the loaded mask of 5, even with condition 20 shown checked.
        Assert.Contains("\\\"stock_syn_mask\\\":5,", output);
        // The first delete is refused at its confirm, so only one delete call is made.
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.StockSyncTemplate.delete"));
        // The delete passes the screen type 2 and re-runs the area query afterwards.
        Assert.Contains("CALL setting.strategy.StockSyncTemplate.delete [\"[7]\",2]\nCALL setting.strategy.StockSyncTemplate.areaQuery", output);
    }

    [Fact]
    public void CustomAreaTemplatesAreBatchEditedAndPickedFromTheSelector()
    {
        // Type 5 templates are loaded from areaTemplateQuery. The batch confirm is clicked three
        // times: empty, with min 3 over max 2, and with max 0.
        var output = HostRunner.Run(@"{""calls"": {""setting.strategy.StockSyncTemplate.areaTemplateQuery"": [{""rec_id"": 4, ""rule_no"": ""R4""}, {""rec_id"": 7, ""rule_no"": ""R7""}]}}",
            "open StockSyncTemplateWindow 5", "dump #btn_batch_chg_template", "check #template_list>tr[rec_id]", "click #btn_batch_chg_template",
            "click #btn_confirm_code", "set [field=stock_syn_percent] 90", "set [field=stock_syn_min] 3", "set [field=stock_syn_max] 2", "click #btn_confirm_code",
            "set [field=stock_syn_max] 0", "click #btn_confirm_code",
            "open StockSyncTemplateSelectWindow {\"type\":5}", "click #btn_confirm", "check #template_list>tr[rec_id=7]", "click #btn_confirm", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The button is hidden in its markup, but its computed display is block on a type 5
        // screen.
        Assert.Contains("button#btn_batch_chg_template[style=display:none] (display:block)", output);
        Assert.Contains("ALERT 最小库存值不能大于或等于最大库存", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.StockSyncTemplate.batchEdit"));
        // The edit covers both checked ids, and a max of 0 passes the min check.
        Assert.Contains("CALL setting.strategy.StockSyncTemplate.batchEdit [\"[4,7]\",\"{\\\"stock_syn_percent\\\":90,\\\"stock_syn_min\\\":3,\\\"stock_syn_max\\\":0}\"]\nALERT 修改成功", output);
        // The selector passes its type 5 to the same query the list screen uses.
        Assert.Contains("CALL setting.strategy.StockSyncTemplate.areaTemplateQuery [\"{\\\"type\\\":5}\"]", output);
        // Confirming with no row checked alerts; the selector closes only once a row is checked.
        Assert.Contains("ALERT 请选择选中的策略", output);
        Assert.Contains("CLOSE StockSyncTemplateSelectWindow", output);
    }

    [Fact]
    public void TemplateListsOpenFromTheSteppedStockNoticeAndTheFenxiaoGoods()
    {
        // No replies are stubbed, and the notice window is opened with an empty string argument.
        var output = HostRunner.Run("{}", "open StartEchelonNoticeWindow \"\"", "click #go", "dump #btn_warehouse_percent",
            "open FenxiaoGoodsWindow", "click #btn_sync_template", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The notice closes before the template list opens non-modally, and the list queries with
        // an empty filter.
        Assert.Contains("CLOSE StartEchelonNoticeWindow\nOPEN StockSyncTemplateWindow\nCALL setting.strategy.StockSyncTemplate.query [\"{}\"]", output);
        // The percent button's style hides it, and no computed display overrides that here.
        Assert.Contains("button#btn_warehouse_percent[style=display:none] \"", output);
        // From the fenxiao goods screen, the template list opens modally and uses the fenxiao
        // template query with type 4.
        Assert.Contains("OPEN StockSyncTemplateWindow modal\nCALL fenxiao.sync.FenxiaoStockSyncRule.templateQuery [\"{\\\"type\\\":4}\"]", output);
    }

    [Fact]
    public void AreaRuleEditorSavesTheRuleForTheChosenRecords()
    {
        // The rule is loaded through the adapter call for area records [3]. It is saved with min 2
        // and max 1, then with max 9.
        var output = HostRunner.Run(@"{""calls"": {" + Shops + @",
            ""goods.AreaStockGoods.getSyncRuleAdapter"": {""stock_syn_mask"": 524290, ""stock_syn_warehouses"": ""1"", ""stock_syn_percent"": 70}}}",
            "open AreaSyncRuleEditWindow {\"AreaRecIds\":[3]}", "set [field=stock_syn_min] 2", "set [field=stock_syn_max] 1", "click #btn_save",
            "set [field=stock_syn_max] 9", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // This editor rejects a max not above the min, with its own wording.
        Assert.Contains("ALERT 最大库存必须大于最小库存", output);
        // The saved rule has rec_id 0 and keeps the adapter's mask 524290 unchanged. Warehouses go
        // as an array of numbers.
        Assert.Contains("CALL goods.AreaStockGoods.changeSyncRuleByRecIds [\"[3]\",\"{\\\"rec_id\\\":0,\\\"stock_syn_warehouses\\\":[1],\\\"stock_syn_mask\\\":524290,\\\"stock_syn_percent\\\":70,", output);
        // The rule number is empty, and the window closes once the save is done.
        Assert.Contains("\\\"rule_no\\\":\\\"\\\"}\"]\nCLOSE AreaSyncRuleEditWindow", output);
    }

    [Fact]
    public void FailedSyncRecordsAreDeletedAndTryCalculationsShowTheServersFigures()
    {
        // One failure record is stubbed, along with a single-spec figure and an area list of
        // per-warehouse figures.
        var output = HostRunner.Run(@"{""calls"": {""goods.ApiGoods.getStockFailRecord"": [{""rec_id"": 8, ""error_msg"": ""超时""}],
            ""sales.StockSync.tryCalcStock"": {""spec_no"": ""A1"", ""syn_stock"": 12}, ""sales.StockSync.tryCalcAreaStock"": [{""warehouse_name"": ""主仓"", ""syn_stock"": 4}]}}",
            "open StockFailRecordWindow", "click #mnu_del_fail_record", "check #stock_fail_list>tr[rec_id=8]", "click #mnu_del_fail_record",
            "open StockSyncTryCalcWindow 5", "dump #syn_calc", "open AreaStockSyncTryCalcWindow 5", "dump #calc_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择数据", output);
        // A delete is followed by a reload of the records.
        Assert.Contains("CALL goods.ApiGoods.delStockFailRecord [\"[8]\"]\nCALL goods.ApiGoods.getStockFailRecord", output);
        // Both calculation windows pass their argument 5 straight through to the server.
        Assert.Contains("CALL sales.StockSync.tryCalcStock [5]", output);
        Assert.Contains("span[field=syn_stock] \"12\"", output);
        Assert.Contains("CALL sales.StockSync.tryCalcAreaStock [5]", output);
        Assert.Contains("td[field=syn_stock] \"4\"", output);
    }

    [Fact]
    public void PlatformSharesAreCopiedFromTheEditedCellAndSavedForEveryRow()
    {
        // Rows 5 and 6 start at 50 and 30. Row 6 is set to 80 before "apply all".
        var output = HostRunner.Run(@"{""calls"": {""goods.ApiGoods.queryByRecId"": [{""rec_id"": 5, ""percent"": 50}, {""rec_id"": 6, ""percent"": 30}]}}",
            "open ApiGoodsBatchEditWindow {\"recIdList\":[5,6]}", "set \"tr[rec_id=6]>td[field=percent]\" 80", "click #btn_apply_all", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL goods.ApiGoods.queryByRecId [\"[5,6]\"]", output);
        // "Apply all" copied 80 into row 5, so the save sends 80 for both rows as targetid and
        // stocksynpercent pairs.
        Assert.Contains("CALL goods.ApiGoods.updateGoodsSpecExt [\"[{\\\"targetid\\\":5,\\\"stocksynpercent\\\":80},{\\\"targetid\\\":6,\\\"stocksynpercent\\\":80}]\"]\nALERT 保存成功！", output);
    }

    [Fact]
    public void ExportOpensForTheListsShopAndShowsTheChosenGoodsInTheList()
    {
        // The list is narrowed to shop 2 before the export window opens. "Show selected" is
        // clicked once with nothing checked and once after checking the export rows.
        var output = HostRunner.Run(@"{""calls"": {" + Shops + @", ""goods.ApiGoods.getStockFailNum"": {""json_value"": ""0""}, ""goods.ApiGoods.exportQuery"": [{""rec_id"": 5, ""goods_id"": ""g1""}]}}",
            "open ApiGoodsWindow", "set #one_shop 2", "click #btn_export", "click #goods_type>option[value=0]", "dump [qp=class_id]",
            "click #btn_search", "click #btn_seleted", "check #api_goods_list>tr[rec_id]", "click #btn_seleted", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The export query takes the list's shop. Picking goods type option 0 sends "0,1", and the
        // picture filter defaults to "-1".
        Assert.Contains("CALL goods.ApiGoods.exportQuery [\"{\\\"shop_id\\\":\\\"2\\\",\\\"goods_type\\\":\\\"0,1\\\",\\\"contain_picture\\\":\\\"-1\\\"}\",null]", output);
        // The class filter is disabled after that pick.
        Assert.Contains("input[type=text][qp=class_id] =  {disabled}", output);
        Assert.Contains("ALERT 请选择要操作的货品", output);
        // The chosen ids go as the third query argument with an empty filter, so the main list
        // shows just those goods.
        Assert.Contains("CALL goods.ApiGoods.query [\"{}\",null,\"[5]\",null,null]", output);
    }

    [Fact]
    public void FailedWriteBackJobsAreMatchedToTheirTargets()
    {
        // Two failed jobs are stubbed with different types and targets. Match is clicked first
        // with nothing checked, then with both rows checked.
        var output = HostRunner.Run(@"{""calls"": {""goods.ApiGoods.queryErrorRewriteJob"": [{""rec_id"": 1, ""api_goodsspec_id"": 31, ""type"": 1, ""target_id"": 21}, {""rec_id"": 2, ""api_goodsspec_id"": 32, ""type"": 2, ""target_id"": 8}]}}",
            "open RewriteSpecNoErrorJobMgrWindow", "click #btn_match", "check #error_job_list>tr[rec_id]", "click #btn_match", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // In a separate run with no replies, the upload button's computed display is none.
        Assert.Contains("button#btn_upload_specno (display:none)", HostRunner.Run("{}", "open RewriteSpecNoErrorJobMgrWindow", "dump #btn_upload_specno", "quit"));
        Assert.Contains("ALERT 请选择行！", output);
        // Each job is sent as its api_goodsspec_id, type and target_id, and the job list is
        // re-queried afterwards.
        Assert.Contains("CALL goods.ApiGoods.BatchManualMatch [\"[{\\\"api_goodsspec_id\\\":31,\\\"type\\\":1,\\\"target_id\\\":21},{\\\"api_goodsspec_id\\\":32,\\\"type\\\":2,\\\"target_id\\\":8}]\"]\nCALL goods.ApiGoods.queryErrorRewriteJob", output);
    }

    [Fact]
    public void GenerateRulesAreSavedWithThePreviousAndNewFilterNames()
    {
        // The stored settings give rule "2", filter "1" with keyword "色", and four other rules.
        // The save follows picking sign type 2 and the filter word "码".
        var output = HostRunner.Run(@"{""calls"": {""setting.SysSetting.getBatch"": {""json_value"": ""{\""goods_spec_no_pre_generate_rule\"":\""2\"",\""goods_spec_no_pre_generate_spec_name_filter\"":\""1\"",\""goods_spec_no_pre_generate_spec_name_filter_keyword\"":\""色\"",\""goods_goods_name_pre_generate_rule\"":\""a\"",\""goods_spec_name_pre_generate_rule\"":\""b\"",\""goods_goods_no_pre_generate_rule\"":\""c\"",\""goods_barcode_pre_generate_rule\"":\""d\""}""}}}",
            "open GoodsGenerateRuleWindow", "click #sign_type>option[value=2]", "set #filter_word 码", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The rule is saved as the number 2, under the "system" scope.
        Assert.Contains("CALL setting.SysSetting.set [\"goods_spec_no_pre_generate_rule\",2,\"system\"]", output);
        // The filter setting combines the sign type 2 with two names, separated by semicolons.
        Assert.Contains("CALL setting.SysSetting.set [\"goods_spec_no_pre_generate_spec_name_filter\",\"2;颜色;尺码\",\"system\"]", output);
        // The keyword setting keeps only the new word, and the window closes after the last set.
        Assert.Contains("CALL setting.SysSetting.set [\"goods_spec_no_pre_generate_spec_name_filter_keyword\",\"码\",\"system\"]\nCLOSE GoodsGenerateRuleWindow", output);
    }

    [Fact]
    public void OrdersAreNotReplacedWithoutGoodsOrMatchingOrders()
    {
        // A zero trade count is stubbed, but with no goods chosen it is never asked for.
        var output = HostRunner.Run(@"{""calls"": {""sales.TradeCheck.getTradeCount"": {""json_value"": ""{\""count\"":0}""}}}",
            "open TradeReplaceByApiSpecIdWindow {\"ShopId\":1,\"SpecId\":\"s1\",\"TradeStatus\":\"30\"}", "click #btn_replace", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择换入货品", output);
        // No sales.* call of any kind is made, the trade count one included.
        Assert.DoesNotContain("CALL sales.", output);
    }

    [Fact]
    public void PlatformPageOfASpecOpensDirectlyOrIsPickedAmongSeveral()
    {
        // Spec 9 belongs to a platform 3 shop and has two listed platform goods. The third tr is
        // checked, which is the second of them, assuming the list shows them in order.
        var output = HostRunner.Run(@"{""calls"": {""setting.Shop.getBrief"": {""platform_id"": 3, ""sub_platform_id"": 0},
            ""goods.ApiGoods.getBySpecId"": [{""shop_id"": 1, ""goods_id"": ""g1"", ""shop_name"": ""店1"", ""goods_name"": ""T"", ""spec_name"": ""红"", ""outer_id"": ""o"", ""spec_outer_id"": ""so"", ""spec_id"": ""s1""}, {""shop_id"": 1, ""goods_id"": ""g2"", ""shop_name"": ""店1"", ""goods_name"": ""T"", ""spec_name"": ""蓝"", ""outer_id"": ""o"", ""spec_outer_id"": ""so"", ""spec_id"": ""s2""}]}}",
            "open SelectOpenPageWindow 9", "check #link_list>tr:nth-child(3)", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A JD page is opened by the platform spec id of the listed row, not the system spec's.
        Assert.Contains("SHELL http://item.jd.com/s2.html", output);
        // Picking from several rows opens the page but leaves the selector open.
        Assert.DoesNotContain("CLOSE SelectOpenPageWindow", output);
        // With a single listed goods, no pick is needed.
        var one = HostRunner.Run(@"{""calls"": {""setting.Shop.getBrief"": {""platform_id"": 3, ""sub_platform_id"": 0},
            ""goods.ApiGoods.getBySpecId"": [{""shop_id"": 1, ""goods_id"": ""g1"", ""spec_id"": ""s1""}]}}", "open SelectOpenPageWindow 9", "quit");
        // That one page opens at once, and then the window closes.
        Assert.Contains("SHELL http://item.jd.com/s1.html\nCLOSE SelectOpenPageWindow", one);
        var none = HostRunner.Run("{}", "open SelectOpenPageWindow 9", "quit");
        // With no platform goods, the window alerts and closes.
        Assert.Contains("ALERT 没有对应平台货品\nCLOSE SelectOpenPageWindow", none);
    }

    [Fact]
    public void GoodsOf1688AreMappedInRatiosOnceAndSavedForTheBoundProvider()
    {
        // The parse reply is bound to system provider 4. The script tries to parse and to save
        // before a URL is given. It then tries quantities 0, "两" and 2, repeats the confirm,
        // saves, parses again, maps again and saves a second time.
        var output = HostRunner.Run(@"{""calls"": {""goods.GoodsSpec.querySysSpecFor1688"": [{""rec_id"": 3, ""spec_id"": 3, ""spec_no"": ""A1"", ""goods_name"": ""杯""}],
            ""setting.PurchasePlatform.query1688PurchaseAccount"": {""json_value"": ""[7]""},
            ""purchase.ProviderGoods.parse1688Url"": {""json_value"": ""{\""spec_list\"":[{\""spec_id\"":\""k1\"",\""spec_name\"":\""大号\"",\""price\"":2.5,\""cargo_number\"":\""c1\"",\""image_url\"":\""u\""}],\""product_id\"":11,\""member_id\"":\""m\"",\""subject\"":\""杯子\"",\""bind_sys_provider\"":true,\""provider_name\"":\""甲\"",\""sys_provider_id\"":4}""}}}",
            "open Map1688GoodsWindow {\"sysSpecIdList\":[3]}", "click #btn_parse_url", "click #save",
            "set \"[qp='1688_url']\" http://x", "click #btn_parse_url", "check #sys_spec_list>tr[rec_id=3]", "check #api_spec_list>tr:nth-child(2)",
            "set [qp=api_num] 0", "click #confirm_select", "set [qp=api_num] 两", "click #confirm_select", "set [qp=api_num] 2", "click #confirm_select", "click #confirm_select", "click #save",
            "click #btn_parse_url", "check #api_spec_list>tr:nth-child(2)", "click #confirm_select", "click #save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL goods.GoodsSpec.querySysSpecFor1688 [\"[3]\"]", output);
        // Parsing with no URL alerts before any call is made.
        Assert.Contains("ALERT 请输入地址", output);
        // Saving before any parse is refused.
        Assert.Contains("ALERT 请先填写url解析", output);
        // The parse sends the first purchase account from the [7] list along with the URL.
        Assert.Contains("CALL purchase.ProviderGoods.parse1688Url [7,\"http://x\"]", output);
        // Both the zero and the non-numeric quantity get the same alert.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 数量必须为大于0的整数"));
        // The pair is refused again before the save, and mapped again after it.
        Assert.Equal(1, HostRunner.Count(output, "ALERT 您已选择了相同的映射"));
        // Both saves send a mapping list, so the save does not clear the ability to map the same
        // pair again.
        Assert.Equal(2, HostRunner.Count(output, "CALL purchase.ProviderGoods.save1688Goods [\"[{"));
        // A quantity of 2 becomes ratio "2/1". All fields go as strings, and the call adds the
        // bound provider 4, the product id, the URL and the subject.
        Assert.Contains("CALL purchase.ProviderGoods.save1688Goods [\"[{\\\"api_spec_name\\\":\\\"\\\\u5927\\\\u53f7\\\",\\\"ratio\\\":\\\"2/1\\\",\\\"sys_spec_id\\\":\\\"3\\\",\\\"api_spec_id\\\":\\\"k1\\\",\\\"img_url\\\":\\\"u\\\",\\\"price\\\":\\\"2.5\\\",\\\"cargo_number\\\":\\\"c1\\\"}]\",4,\"11\",\"http://x\",\"杯子\"]", output);
    }

    [Fact]
    public void AnUnbound1688ProviderIsCreatedFromItsShopDomainWithTheMappedGoods()
    {
        // The reply has bind_sys_provider false. The provider domain is confirmed first while
        // empty, then as "cup.1688.com".
        var output = HostRunner.Run(@"{""calls"": {""goods.GoodsSpec.querySysSpecFor1688"": [{""rec_id"": 3, ""spec_id"": 3, ""spec_no"": ""A1""}],
            ""setting.PurchasePlatform.query1688PurchaseAccount"": {""json_value"": ""[7]""},
            ""purchase.ProviderGoods.save1688GoodsForNotProvider"": {""json_value"": ""{\""provider_name\"":\""杯厂\""}""},
            ""purchase.ProviderGoods.parse1688Url"": {""json_value"": ""{\""spec_list\"":[{\""spec_id\"":\""k1\"",\""spec_name\"":\""大号\"",\""price\"":2.5,\""cargo_number\"":\""c1\"",\""image_url\"":\""u\""}],\""product_id\"":11,\""member_id\"":\""m\"",\""subject\"":\""杯子\"",\""bind_sys_provider\"":false}""}}}",
            "open Map1688GoodsWindow {\"sysSpecIdList\":[3]}", "set \"[qp='1688_url']\" http://x", "click #btn_parse_url", "check #sys_spec_list>tr[rec_id=3]",
            "check #api_spec_list>tr:nth-child(2)", "click #confirm_select", "click #save", "dump #tips_msg", "click #btn_left", "click #btn_ok", "set edit cup.1688.com", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Saving for an unbound provider shows this tip instead of calling save1688Goods.
        Assert.Contains("span#tips_msg \"当前1688供应商未绑定系统供应商\"", output);
        // An empty domain is refused, and only the filled one leads to the single call.
        Assert.Contains("ALERT 请输入有效值", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL purchase.ProviderGoods.save1688GoodsForNotProvider"));
        // No quantity was typed, so the ratio defaults to "1/1".
        Assert.Contains("CALL purchase.ProviderGoods.save1688GoodsForNotProvider [\"[{\\\"api_spec_name\\\":\\\"\\\\u5927\\\\u53f7\\\",\\\"ratio\\\":\\\"1/1\\\",\\\"sys_spec_id\\\":\\\"3\\\",\\\"api_spec_id\\\":\\\"k1\\\"", output);
        // The call passes null, then account 7, then the product details as a JSON string with its
        // id as a string.
        Assert.Contains("\",null,7,\"{\\\"product_id\\\":\\\"11\\\",\\\"product_url\\\":\\\"http://x\\\",", output);
        // The typed domain is the last argument, and a modal message window opens after the call.
        Assert.Contains(",\"cup.1688.com\"]\nOPEN MessageWindow modal", output);
    }
}
