/*
 * Each test passes HostRunner.Run a JSON object and a list of UI steps such as open, click, set,
 * check, answer and dump, then asserts on the text it returns. In the JSON, a "calls" map holds
 * canned results keyed by service method, and an optional "local" block holds config. The
 * assertions match CALL lines with their exact serialized arguments, along with ALERT, CONFIRM,
 * OPEN, CLOSE, SHELL and dump output, so argument order and JSON key order are part of what is
 * checked. An "answer" step is queued ahead of the click whose confirm it answers; in these
 * scripts, a confirm with nothing queued shows "-> yes". The shared row constants are spliced into
 * the calls map as JSON members, so they must stay valid object members.
 */
using System.Linq;
using Xunit;

// Finance costs: stock costs and their editors, planned costs, specific costs, historical costs,
// cost and incoming records, the profit report and profit projects, the virtual-number bill,
// serial-number out costs and the redirect page.
public class FinanceCostTests
{
    /// <summary>
    /// Two stock-cost rows. Rec 3 has planned cost 10 and defect 0; rec 4 has planned cost 0 and
    /// defect 1. Both use warehouse 0, which the multi-warehouse test relies on.
    /// </summary>
    const string StockRows = @"""finance.StockCost.query"": [
        {""rec_id"": 3, ""spec_id"": 9, ""warehouse_id"": 0, ""defect"": 0, ""spec_no"": ""A1"", ""goods_name"": ""衬衫"", ""spec_name"": ""红"", ""planned_cost"": ""10"", ""avg_cost"": ""9.5""},
        {""rec_id"": 4, ""spec_id"": 10, ""warehouse_id"": 0, ""defect"": 1, ""spec_no"": ""A2"", ""goods_name"": ""衬衫"", ""spec_name"": ""蓝"", ""planned_cost"": ""0"", ""avg_cost"": ""7""}]";

    /// <summary>
    /// Save is clicked three times. The first leaves the cost equal to the planned 10 and only
    /// alerts. The second, with 13, raises the big-change confirm, which is answered no. The third,
    /// with 10.5 and a remark, saves, so exactly one adjustPlannedPrice call is expected.
    /// </summary>
    [Fact]
    public void StockCostPlannedCostEditRefusesAnUnchangedCostAndAsksBeforeABigChange()
    {
        var output = HostRunner.Run("{\"calls\": {" + StockRows + "}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id=\"3\"]", "dblclick #stock_cost_list>tr[rec_id=\"3\"]>td",
            "click #btn_save", "set [field=cost] 13", "answer no", "click #btn_save", "set [field=cost] 10.5", "set [field=remark] 调价", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A search with untouched filters sends each type as "-1", warehouse "0" and an empty
        // show_warehouse_deleted_spec, in this key order.
        Assert.Contains("CALL finance.StockCost.query [\"{\\\"avg_cost_type\\\":\\\"-1\\\",\\\"planned_cost_type\\\":\\\"-1\\\",\\\"compare_type\\\":\\\"-1\\\",\\\"show_warehouse_deleted\\\":\\\"0\\\",\\\"warehouse_id\\\":\\\"0\\\",\\\"show_warehouse_deleted_spec\\\":\\\"\\\"}\"]", output);
        Assert.Contains("ALERT 成本无变化，无需保存", output);
        Assert.Contains("CONFIRM 成本价改动幅度比较大,确定修改吗? -> no", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.StockCost.adjustPlannedPrice"));
        // The arguments are warehouse 0, spec_id 9 (not rec_id 3), defect 0, the cost as a string,
        // a 0 flag and the remark. After the editor closes, only the edited rec 3 is reloaded
        // through batchQuery.
        Assert.Contains("CALL finance.StockCost.adjustPlannedPrice [0,9,0,\"10.5\",0,\"调价\"]\nCLOSE StockCostEditWindow 1\nCALL finance.StockCost.batchQuery [\"[3]\"]", output);
    }

    /// <summary>
    /// The average-cost list editor copies one typed value to every checked row through apply-all.
    /// The remark editor then takes a single text for all checked rows.
    /// </summary>
    [Fact]
    public void StockCostBatchEditAppliesTheLastEditToEveryRowAndSavesAverageCostsAndRemarks()
    {
        var output = HostRunner.Run("{\"calls\": {" + StockRows + "}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id]", "click #mnu_modify_avgcost",
            "set tr>td>edit[field=avg_cost] 8", "click #btn_apply_all", "click #btn_save", "click #mnu_modify_remark", "set div.text>edit  新备注 ", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Each row is sent with a null warehouse_id, spec_id as a string, and defect turned into a
        // boolean, so rec 4's 1 becomes true. The remark stays empty because only avg_cost was
        // edited.
        Assert.Contains("CALL finance.StockCost.batchUpdateAvgCost [\"[{\\\"warehouse_id\\\":null,\\\"spec_id\\\":\\\"9\\\",\\\"defect\\\":false,\\\"avg_cost\\\":\\\"8\\\",\\\"remark\\\":\\\"\\\"},"
            + "{\\\"warehouse_id\\\":null,\\\"spec_id\\\":\\\"10\\\",\\\"defect\\\":true,\\\"avg_cost\\\":\\\"8\\\",\\\"remark\\\":\\\"\\\"}]\"]", output);
        Assert.Contains("CLOSE StockCostListEditWindow 1\nCALL finance.StockCost.batchQuery [\"[3,4]\"]", output);
        // The remark, typed with surrounding spaces, is sent trimmed. Both rec ids 3 and 4 are
        // reloaded after each batch change.
        Assert.Contains("CLOSE TextInputWindow 1\nCALL finance.StockCost.batchUpdateRemark [\"[3,4]\",\"新备注\"]\nCALL finance.StockCost.batchQuery [\"[3,4]\"]", output);
    }

    /// <summary>
    /// SysSetting.get returning "1" makes both the batch planned-cost adjust and the single edit
    /// demand a warehouse. Rec 4 has warehouse 0, so neither save reaches its service call.
    /// </summary>
    [Fact]
    public void MultiWarehouseCostsNeedAWarehouseBeforeAnythingIsSaved()
    {
        var output = HostRunner.Run("{\"calls\": {\"setting.SysSetting.get\": {\"value\": \"1\"}, " + StockRows + "}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id=\"4\"]",
            "click #mnu_adjust_planned", "click #btn_save", "close",
            "dblclick #stock_cost_list>tr[rec_id=\"4\"]>td", "click #btn_save", "quit");
        // The batch editor prefixes its alert with the offending row's spec_no A2, while the
        // single edit alerts without it.
        Assert.Contains("ALERT A2请选择仓库", output);
        Assert.Contains("ALERT 请选择仓库", output);
        Assert.DoesNotContain("CALL finance.StockCost.batchAdjustPlannedPrice", output);
        Assert.DoesNotContain("CALL finance.StockCost.adjustPlannedPrice", output);
    }

    /// <summary>
    /// Opening cost change for rec 3 queries details with cost_id 3 alone. Switching to the diff
    /// tab adds type 3, and a later search puts start_date ahead of those keys.
    /// </summary>
    [Fact]
    public void StockCostChangeTabsQueryTheirChangeTypeAndAverageCostCopyListsFailures()
    {
        var output = HostRunner.Run("{\"calls\": {" + StockRows + @", ""goods.GoodsSpec.get"": {""spec_no"": ""A1"", ""goods_name"": ""衬衫""},
            ""finance.StockCost.transferAvgCost"": [{""order_id"": 2, ""order_no"": ""二号仓"", ""error"": ""仓库已有成本""}], ""setting.Warehouse.mine"": [{""id"": 2, ""name"": ""二号仓""}]}}",
            "open StockCostWindow", "click #btn_search", "check #stock_cost_list>tr[rec_id=\"3\"]", "click #mnu_cost_change",
            "dump #spec_info", "click #bottom_tabs>.strip>[panel=stock_cost_diff_list]", "set [qp=start_date] 2026-12-01", "click #btn_search", "close",
            "click #mnu_transfer_warehouse_list>li", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.StockCost.queryDetail [\"{\\\"cost_id\\\":3}\"]", output);
        Assert.Contains("span[field=spec_no] \"A1\"", output);
        Assert.Contains("CALL finance.StockCost.queryDetail [\"{\\\"cost_id\\\":3,\\\"type\\\":3}\"]", output);
        Assert.Contains("CALL finance.StockCost.queryDetail [\"{\\\"start_date\\\":\\\"2026-12-01\\\",\\\"cost_id\\\":3,\\\"type\\\":3}\"]", output);
        // The average-cost transfer sends rec id 3 and warehouse id 2, which comes from
        // Warehouse.mine behind the menu item. Rows that fail come back with an error text and are
        // listed in a modal error window.
        Assert.Contains("CALL finance.StockCost.transferAvgCost [3,2]\nOPEN ErrorListWindow modal", output);
        Assert.Contains("仓库已有成本", output);
    }

    /// <summary>
    /// Compare type 1 fills a threshold of 100 and type 2 a threshold of 30. Average-cost type 1
    /// sends avg_cost "0" because nothing was typed, while the typed planned cost 5 is kept.
    /// </summary>
    [Fact]
    public void StockCostFiltersGetTheirDefaultThresholdsAndImportedCodesJoinTheFiltersOnlyOnUnion()
    {
        var output = HostRunner.Run("{}",
            "open StockCostWindow", "set #compare_type 1", "dump #compare_value", "set #compare_type 2", "set #avg_cost_type 1", "set #planned_cost 5", "set #planned_cost_type 2",
            "set [qp=spec_no] A", "click #btn_search_by_spec_no", "set #src_tids A1", "click #btn_save",
            "click #btn_search_by_spec_no", "check #union", "set #src_tids A2", "click #btn_save",
            "answer no", "click #btn_carry_planned_cost", "click #btn_carry_planned_cost", "click [import_code='stock_avgcost_update']>button", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("#compare_value[qp=compare_value] = 100", output);
        // Without union checked, an imported code list replaces the filters: only warehouse "0" is
        // sent, alongside the field name and the code list.
        Assert.Contains("CALL finance.StockCost.query [\"{\\\"warehouse_id\\\":\\\"0\\\"}\",\"spec_no\",\"[\\\"A1\\\"]\"]", output);
        // With union checked, the same import carries every filter set above, plus the default
        // show_warehouse_deleted.
        Assert.Contains("CALL finance.StockCost.query [\"{\\\"spec_no\\\":\\\"A\\\",\\\"avg_cost_type\\\":\\\"1\\\",\\\"avg_cost\\\":\\\"0\\\",\\\"planned_cost_type\\\":\\\"2\\\",\\\"planned_cost\\\":\\\"5\\\","
            + "\\\"compare_type\\\":\\\"2\\\",\\\"compare_value\\\":\\\"30\\\",\\\"show_warehouse_deleted\\\":\\\"0\\\",\\\"warehouse_id\\\":\\\"0\\\"}\",\"spec_no\",\"[\\\"A2\\\"]\"]", output);
        // The queued no cancels the first carry-forward click at its confirm. Only the second
        // click calls carryPlannedCost, with no arguments, and then alerts that it is done.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.StockCost.carryPlannedCost []"));
        Assert.Contains("ALERT 结转完成", output);
        Assert.Contains("XCALL div[import_code=stock_avgcost_update] import [[true]]", output);
    }

    /// <summary>
    /// Picked specs are loaded through getAdapter by their rec ids and edited in a modal list
    /// editor, where defect starts unchecked. The save passes the rows and a trailing 1.
    /// </summary>
    [Fact]
    public void NewCostsAreEnteredForPickedSpecsAtMostAHundredAtATime()
    {
        const string picked = @"""goods.GoodsSpec.batchQuery"": [{""rec_id"": 5, ""spec_no"": ""S5""}, {""rec_id"": 6, ""spec_no"": ""S6""}], ""goods.GoodsSpec.getAdapter"": ";
        var script = new[] { "open StockCostWindow", "click #btn_add", "check #goods_list>tr[rec_id=\"5\"]", "check #goods_list>tr[rec_id=\"6\"]", "dblclick #goods_list>tr[rec_id=\"6\"]",
            "click #btn_save", "dump [field=defect]", "set tr>td>edit[field=avg_cost] 6", "click #btn_apply_all", "click #btn_save", "quit" };
        var output = HostRunner.Run("{\"calls\": {" + picked + @"[{""spec_id"": 5, ""spec_no"": ""S5"", ""goods_name"": ""衬衫"", ""spec_name"": ""红""},
            {""spec_id"": 6, ""spec_no"": ""S6"", ""goods_name"": ""衬衫"", ""spec_name"": ""蓝""}]}}", script);
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL goods.GoodsSpec.getAdapter [\"[5,6]\"]\nOPEN StockCostListEditWindow modal", output);
        Assert.Contains("WINDOW StockCostListEditWindow \"录入成本\"\n  input[type=checkbox][field=defect] = false\n", output);
        Assert.Contains("CALL finance.StockCost.batchAdjustPlannedPrice [\"[{\\\"warehouse_id\\\":null,\\\"spec_id\\\":\\\"5\\\",\\\"defect\\\":false,\\\"avg_cost\\\":\\\"6\\\",\\\"remark\\\":\\\"\\\"},"
            + "{\\\"warehouse_id\\\":null,\\\"spec_id\\\":\\\"6\\\",\\\"defect\\\":false,\\\"avg_cost\\\":\\\"6\\\",\\\"remark\\\":\\\"\\\"}]\",1]\nCLOSE StockCostListEditWindow 1", output);
        // 101 adapter rows exceed the limit of 100, so the editor never opens and an alert asks
        // for smaller batches.
        var many = string.Join(",", Enumerable.Range(1, 101).Select(i => "{\"spec_id\": " + i + ", \"spec_no\": \"S" + i + "\", \"goods_name\": \"g\", \"spec_name\": \"s\"}"));
        output = HostRunner.Run("{\"calls\": {" + picked + "[" + many + "]}}", script);
        Assert.Contains("ALERT 批量录入货品成本数量太多，单次录入最多100，请分批录入", output);
        Assert.DoesNotContain("OPEN StockCostListEditWindow", output);
    }

    /// <summary>
    /// The local config planned_cost_query_type_config = "1" makes the window open in all-abnormal
    /// mode: it calls queryAllAbnormalSpec and labels the mode button to match. Picking mode 0
    /// switches to queryAbnormalSpec.
    /// </summary>
    [Fact]
    public void PlannedCostsOpenInTheSavedModeAndEnterANewCostForTheChosenSpec()
    {
        var spec = @"[{""rec_id"": 6, ""spec_id"": 9, ""warehouse_id"": 0, ""defect"": 0, ""spec_no"": ""A1"", ""goods_name"": ""衬衫"", ""spec_name"": ""红""}]";
        var output = HostRunner.Run(@"{""local"": {""config"": [{""key"": ""planned_cost_query_type_config"", ""value"": ""1""}]},
            ""calls"": {""finance.StockCost.queryAbnormalSpec"": " + spec + @", ""finance.StockCost.queryAllAbnormalSpec"": " + spec + "}}",
            "open PlannedCostWindow", "dump #btn_query_type", "click #opt_query_mode>option[mode=\"0\"]",
            "check #abnormal_spec_list>tr[rec_id=\"6\"]", "click #abnormal_spec_list>tr[rec_id=\"6\"]>td", "click #bottom_tabs>.strip>[panel=abnormal_refund_list]",
            "click #mnu_add_cost", "dump [field=spec_no]", "set [field=cost] 12", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.StockCost.queryAllAbnormalSpec [\"{\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("button#btn_query_type \"全部异常货品\"", output);
        Assert.Contains("CALL finance.StockCost.queryAbnormalSpec [\"{\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
        // Clicking the row loads its abnormal trades by rec id 6, and the refund tab loads refunds
        // by the same id.
        Assert.Contains("CALL finance.StockCost.queryAbnormalTrade [6]", output);
        Assert.Contains("CALL finance.StockCost.queryAbnormalRefund [6]", output);
        Assert.Contains("span[field=spec_no] \"A1\"", output);
        // A cost entered here goes through the same adjustPlannedPrice as the stock-cost editor,
        // but with 1 as the fifth argument instead of 0.
        Assert.Contains("CALL finance.StockCost.adjustPlannedPrice [0,9,0,\"12\",1,\"\"]\nCLOSE StockCostEditWindow 1", output);
    }

    /// <summary>
    /// Clearing with nothing checked alerts, and clearing 51 checked rows alerts the limit of 50.
    /// Neither path reaches delAbnormalSpecById.
    /// </summary>
    [Fact]
    public void PlannedCostRecordsAreClearedAtMostFiftyAtATimeAndImportedCodesJoinTheFilters()
    {
        var rows = string.Join(",", Enumerable.Range(1, 51).Select(i => "{\"rec_id\": " + i + ", \"spec_no\": \"S" + i + "\"}"));
        var output = HostRunner.Run("{\"calls\": {\"finance.StockCost.queryAbnormalSpec\": [" + rows + "]}}",
            "open PlannedCostWindow", "click #mnu_del_goods", "check #abnormal_spec_list>tr[rec_id]", "click #mnu_del_goods",
            "set [qp=spec_no] S", "click #btn_search_by_spec_no", "set #src_tids S1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要清除的记录", output);
        Assert.Contains("ALERT 一次最多可清除50条", output);
        Assert.DoesNotContain("delAbnormalSpecById", output);
        // Unlike the stock-cost window, an imported code list here joins the typed spec_no filter
        // as no_list inside the one JSON argument.
        Assert.Contains("CALL finance.StockCost.queryAbnormalSpec [\"{\\\"spec_no\\\":\\\"S\\\",\\\"no_list\\\":[\\\"S1\\\"],\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
    }

    /// <summary>
    /// One specific-cost row, rec 5, holding 4 units. The relation test replaces the 4 with -2 so
    /// that the relation check lets it through.
    /// </summary>
    const string SpecificRows = @"""finance.SpecificCost.query"": [{""rec_id"": 5, ""spec_id"": 9, ""warehouse_id"": 1, ""defect"": 0, ""spec_no"": ""A1"", ""goods_name"": ""衬衫"", ""spec_name"": ""红"",
        ""batch_no"": ""B1"", ""expire_date"": ""2027-01-01"", ""stockin_no"": ""RK1"", ""num"": 4, ""cost"": ""10.5"", ""src_order_type"": 1}]";

    /// <summary>
    /// Opening the change view queries by specific_id 5, and the out tab adds inout "5". The price
    /// editor saves each row, and a positive remaining quantity blocks the relation menu.
    /// </summary>
    [Fact]
    public void SpecificCostChangeTabsFilterByMovementAndThePriceEditSendsEachRow()
    {
        var output = HostRunner.Run("{\"calls\": {" + SpecificRows + @", ""finance.SpecificCost.getSpecificCostById"": {""spec_no"": ""A1"", ""batch_no"": ""B1""}}}",
            "open SpecificCostWindow", "set [qp=batch_no] B1", "click #btn_search", "check #specific_cost_list>tr[rec_id=\"5\"]",
            "click #mnu_specific_cost_change", "dump #spec_info", "click #bottom_tabs>.strip>[panel=specific_cost_diff_out_list]", "close",
            "click #mnu_adjust_price", "set tr>td>edit[field=cost] 11", "set tr>td>edit[field=remark] 调价", "click #btn_save",
            "check #specific_cost_list>tr[rec_id=\"5\"]", "click #mnu_relation_specific_price", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.SpecificCost.query [\"{\\\"batch_no\\\":\\\"B1\\\"}\"]", output);
        Assert.Contains("span[field=batch_no] \"B1\"", output);
        Assert.Contains("CALL finance.SpecificCost.queryDetail [\"{\\\"specific_id\\\":5}\"]", output);
        Assert.Contains("CALL finance.SpecificCost.queryDetail [\"{\\\"specific_id\\\":5,\\\"inout\\\":\\\"5\\\"}\"]", output);
        Assert.Contains("CALL finance.SpecificCost.batchUpdateCost [\"[{\\\"rec_id\\\":\\\"5\\\",\\\"stockin_no\\\":\\\"RK1\\\",\\\"cost\\\":\\\"11\\\",\\\"remark\\\":\\\"\\\\u8c03\\\\u4ef7\\\"}]\"]\nCLOSE SpecificCostListEditWindow 1", output);
        // With a remaining quantity of 4 on a row of src_order_type 1, the relation menu only
        // alerts and queryRelationPrice is never called.
        Assert.Contains("ALERT 该功能仅支持盘亏类型或者剩余数量为负数的单据关联批次成本", output);
        Assert.DoesNotContain("queryRelationPrice", output);
    }

    /// <summary>
    /// The first save, made before any relation_num is typed, only alerts, because no row has a
    /// related quantity above 0.
    /// </summary>
    [Fact]
    public void RelatedBatchCostsAreSentInBatchesOfAtMostFiveThousandWhenSplitting()
    {
        // The SPLIT marker becomes the SysSetting.get value: "1" turns batch splitting on and "0"
        // sends everything in one call.
        var data = "{\"calls\": {" + SpecificRows.Replace("\"num\": 4", "\"num\": -2") + @", ""setting.SysSetting.get"": {""value"": ""SPLIT""},
            ""finance.SpecificCost.queryRelationPrice"": [{""rec_id"": 7, ""batch_no"": ""B2"", ""num"": 12000}, {""rec_id"": 8, ""batch_no"": ""B3"", ""num"": 3}]}}";
        var script = new[] { "open SpecificCostWindow", "click #btn_search", "check #specific_cost_list>tr[rec_id=\"5\"]", "click #mnu_relation_specific_price",
            "click #btn_save", "set tr[rec_id=\"7\"]>td>edit[field=relation_num] 11000", "set tr[rec_id=\"8\"]>td>edit[field=relation_num] 2", "click #btn_save", "quit" };
        var output = HostRunner.Run(data.Replace("SPLIT", "1"), script);
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.SpecificCost.queryRelationPrice [5]", output);
        Assert.Contains("ALERT 不存在关联数量大于0的记录", output);
        // Worked split: rec 7 has num 12000 with 11000 related, and rec 8 has num 3 with 2
        // related. The first batch takes 5000 of rec 7 at num 12000, and the second takes 5000 at
        // num 7000 (12000 - 5000). The third takes the remaining 1000 at num 2000 together with
        // rec 8's 2, since 1002 fits under 5000. Quantities here are sent as numbers.
        Assert.Contains("CALL finance.SpecificCost.saveRelationPrice [5,\"[{\\\"rec_id\\\":\\\"7\\\",\\\"relation_num\\\":5000,\\\"num\\\":12000}]\"]\n"
            + "CALL finance.SpecificCost.saveRelationPrice [5,\"[{\\\"rec_id\\\":\\\"7\\\",\\\"relation_num\\\":5000,\\\"num\\\":7000}]\"]\n"
            + "CALL finance.SpecificCost.saveRelationPrice [5,\"[{\\\"rec_id\\\":\\\"7\\\",\\\"relation_num\\\":1000,\\\"num\\\":2000},{\\\"rec_id\\\":\\\"8\\\",\\\"relation_num\\\":2,\\\"num\\\":3}]\"]\n"
            + "CLOSE SpecificCostRelationPriceWindow 1", output);
        output = HostRunner.Run(data.Replace("SPLIT", "0"), script);
        // Without splitting, one call carries both rows, with num and relation_num as strings and
        // num written first.
        Assert.Contains("CALL finance.SpecificCost.saveRelationPrice [5,\"[{\\\"rec_id\\\":\\\"7\\\",\\\"num\\\":\\\"12000\\\",\\\"relation_num\\\":\\\"11000\\\"},{\\\"rec_id\\\":\\\"8\\\",\\\"num\\\":\\\"3\\\",\\\"relation_num\\\":\\\"2\\\"}]\"]\nCLOSE", output);
    }

    /// <summary>
    /// The historical change view first loads the cost by id 5. Its in-change tab sends inout "1"
    /// after the typed end_date.
    /// </summary>
    [Fact]
    public void HistoricalCostsQueryChangesByTabDetailsAndMovementsByDocumentType()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.HisSpecificCost.query"": [{""rec_id"": 5, ""spec_id"": 9, ""spec_no"": ""A1""}]}}",
            "open HisSpecificCostWindow", "set [qp=spec_no] A1", "click #btn_search", "check #specific_cost_list>tr[rec_id=\"5\"]", "click #mnu_specific_cost_change",
            "click #bottom_tabs>.strip>[panel=specific_in_change_list]", "set [qp=end_date] 2026-12-31", "click #btn_search", "close",
            "open HisSpecificCostDetailMgrWindow", "set [qp=src_order_no] CG1", "click #btn_search",
            "open HisStockCostChangeMgrWindow", "click #btn_search", "set #start_date ", "click #btn_search", "set #search_type 2", "dump [qp=src_order_type]", "set [qp=src_order_type] 21", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.HisSpecificCost.query [\"{\\\"spec_no\\\":\\\"A1\\\"}\"]", output);
        Assert.Contains("CALL finance.HisSpecificCost.getSpecificCostById [5]", output);
        Assert.Contains("CALL finance.HisSpecificCost.queryDetail [\"{\\\"end_date\\\":\\\"2026-12-31\\\",\\\"specific_id\\\":5,\\\"inout\\\":\\\"1\\\"}\"]", output);
        Assert.Contains("CALL finance.HisSpecificCost.queryDetail [\"{\\\"src_order_no\\\":\\\"CG1\\\"}\"]", output);
        // The stock change manager searches with a default start_date. Clearing start_date leaves
        // only end_date in the next query.
        Assert.Contains("CALL finance.HisStockCost.queryStockCostChangeDetail [\"{\\\"start_date\\\":\\\"2026-", output);
        Assert.Contains("CALL finance.HisStockCost.queryStockCostChangeDetail [\"{\\\"end_date\\\":\\\"2026-", output);
        // Search type 2 switches to in/out details, whose document-type list offers 21 but not 20;
        // the query then goes to queryStockCostInOutDetail.
        Assert.Contains("option[value=21] \"其它出库\"", output);
        Assert.DoesNotContain("option[value=20]", output);
        Assert.Contains("CALL finance.HisStockCost.queryStockCostInOutDetail [\"{\\\"src_order_type\\\":\\\"21\\\",\\\"end_date\\\":\\\"2026-", output);
    }

    /// <summary>
    /// Posting selected with none checked alerts, and posting all with no period chosen alerts. The
    /// queued no cancels the menu post at its confirm, so the button post sends only rec 11.
    /// </summary>
    [Fact]
    public void CostAndIncomingRecordsArePostedBySelectionOrByAChosenPeriodAfterConfirming()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.IncomingCost.queryCost"": [{""rec_id"": 11}, {""rec_id"": 12}],
            ""finance.IncomingCost.queryIncoming"": [{""rec_id"": 21}, {""rec_id"": 22}]}}",
            "open CostRecordWindow", "click #btn_post_selected", "click #btn_post_all", "check #cost_list>tr[rec_id=\"11\"]",
            "answer no", "click #mnu_post_selected", "click #btn_post_selected", "set [qp=period_id] 202612", "click #btn_post_all",
            "open IncomingRecordWindow", "check #incoming_list>tr[rec_id]", "click #mun_post_selected", "set [qp=period_id] 202612", "answer no", "click #btn_post_all", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The record list first loads with period_id "0".
        Assert.Contains("CALL finance.IncomingCost.queryCost [\"{\\\"period_id\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("ALERT 请选择成本记录", output);
        Assert.Contains("ALERT 请选择要结转的期间", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.IncomingCost.carryCost"));
        Assert.Contains("CALL finance.IncomingCost.carryCost [\"[11]\"]\nALERT 结转成功", output);
        Assert.Contains("CONFIRM 确定结转期间202612下所有成本吗? -> yes\nCALL finance.IncomingCost.carryAllCost [202612]", output);
        // Incoming records are posted by the checked ids 21 and 22. Posting all incoming for the
        // period is declined at its confirm, so carryAllIncoming is never called.
        Assert.Contains("CALL finance.IncomingCost.carryIncoming [\"[21,22]\"]", output);
        Assert.Contains("CONFIRM 确定结转期间202612下所有收入吗? -> no", output);
        Assert.DoesNotContain("carryAllIncoming", output);
    }

    /// <summary>
    /// Settling needs a checked period. Clicking the row loads the incoming summary by its rec_id,
    /// and the cost summary tab lists the returned names.
    /// </summary>
    [Fact]
    public void ProfitReportShowsThePeriodSummariesAndClosesAPeriodOnlyAfterTwoConfirmations()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.IncomingCost.queryProfit"": [{""rec_id"": 202611}], ""finance.IncomingCost.getCostSummary"": [{""name"": ""采购成本"", ""amount"": ""100""}]}}",
            "open ProfitRecordWindow", "click #btn_settle", "check #profit_list>tr[rec_id=\"202611\"]", "click #profit_list>tr[rec_id=\"202611\"]>td",
            "click #bottom_tabs>.strip>[panel=cost_summary_info]", "dump #cost_summary_info", "answer yes", "answer no", "click #btn_settle", "click #btn_settle", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择期间", output);
        Assert.Contains("CALL finance.IncomingCost.getIncomingSummary [202611]", output);
        Assert.Contains("td[field=name] \"采购成本\"", output);
        // The first settle uses the queued yes and then no across its two confirms, and stops; the
        // next output line is the second click. That click's confirms go through, so carryPeriod
        // runs once, followed by the success alert.
        Assert.Contains("-> no\n> click #btn_settle", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.IncomingCost.carryPeriod [202611]"));
        Assert.Contains("CONFIRM 注意,结账前,请务必将期间202611单据结算完,否则期间数据将不正确!! -> yes\nCALL finance.IncomingCost.carryPeriod [202611]\nALERT 结算成功", output);
    }

    /// <summary>
    /// A name that already exists under the type alerts before any call. A new name is inserted
    /// under type 2, and the returned id 9 becomes an option whose info is then loaded.
    /// </summary>
    [Fact]
    public void ProfitProjectsAreAddedUnderATypeRenamedInPlaceAndEditedInTheInfoPanel()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.ProfitProject.insertProfitProject"": {""json_value"": ""9""},
            ""finance.ProfitProject.getProjectInfoById"": {""name"": ""支出"", ""type"": 2}}}",
            "open ProfitProjectWindow", "click #profit_project>option[value=\"2\"]", "click #btn_add_item",
            "set option[edit]>edit 全部", "key option[edit]>edit Enter", "set option[edit]>edit 包材", "key option[edit]>edit Enter",
            "click option[value=\"9\"]", "click #btn_add_item",
            "click #profit_project>option[value=\"2\"]", "click #btn_chg_item", "set option[edit]>text ", "key option[edit]>text Enter",
            "set option[edit]>text 物流支出", "key option[edit]>text Enter",
            "set edit[field=name] ", "click #btn_save", "set edit[field=name] 物流支出", "set widget[field=type] 1", "answer no", "click #btn_save",
            "click #profit_project>option[value=\"1\"]", "click #btn_chg_item", "click #btn_match", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 同名项目已经存在！", output);
        Assert.Contains("CALL finance.ProfitProject.insertProfitProject [2,\"包材\"]", output);
        Assert.Contains("CALL finance.ProfitProject.getProjectInfoById [9]", output);
        // Adding while child 9 is selected alerts, because children can be added only under a
        // type.
        Assert.Contains("ALERT 只能在项目下创建子项目！", output);
        Assert.Contains("ALERT 内容不能为空,请重新输入！", output);
        // Renaming happens in place: empty text alerts, while a non-empty name sends the type id 2
        // and the new name.
        Assert.Contains("CALL finance.ProfitProject.updateProfitProjectName [2,\"物流支出\"]", output);
        Assert.Contains("ALERT 项目名称不能为空", output);
        // In the info panel, an empty name alerts first. Changing the type then asks for
        // confirmation, and declining leaves updateProfitProject uncalled.
        Assert.Contains("CONFIRM 更改收付类型,会导致之前匹配过的静态数据不准确，确认更改？ -> no", output);
        Assert.DoesNotContain("CALL finance.ProfitProject.updateProfitProject ", output);
        // Type 1 is built in, so changing it alerts. The match button opens the rule window.
        Assert.Contains("ALERT 内置项目不可修改", output);
        Assert.Contains("OPEN ProfitProjectMatchWindow", output);
    }

    /// <summary>
    /// Picking parent item 1 fills the sub-item list from getItemsAdapter [1]. The list has a 0
    /// entry ahead of the loaded items, and each loaded option carries data-id and data-name.
    /// </summary>
    [Fact]
    public void ProfitMatchRulesQueryByItemFillSubItemsAndShowARulesLog()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.ProfitProject.queryMatch"": [{""rec_id"": 41, ""name"": ""运费"", ""profit_project_id"": 3}],
            ""finance.AlipayMatchRule.getItemsAdapter"": [{""id"": 3, ""name"": ""物流费""}]}}",
            "open ProfitProjectMatchWindow", "set #match_parent_item 1", "set #match_item 3", "dump #match_item", "click #btn_search",
            "check #profit_project_list>tr[rec_id=\"41\"]", "click #profit_project_list>tr[rec_id=\"41\"]>td", "click #btn_save", "set #match_parent_item 0", "dump #match_item", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The initial load sends the parent and item ids as "0" strings.
        Assert.Contains("CALL finance.ProfitProject.queryMatch [\"{\\\"parent_id\\\":\\\"0\\\",\\\"item_id\\\":\\\"0\\\"}\"]", output);
        Assert.Contains("CALL finance.AlipayMatchRule.getItemsAdapter [1]", output);
        Assert.Contains("select#match_item[qp=item_id][changed] = 3 {focus}\n    option[value=0] \"全部\"\n    option[value=3][data-id=3][data-name=物流费] {checked} \"物流费\"", output);
        Assert.Contains("CALL finance.ProfitProject.queryMatch [\"{\\\"parent_id\\\":\\\"1\\\",\\\"item_id\\\":\\\"3\\\"}\"]", output);
        // Clicking rule 41 loads its log with a trailing 1. Saving with nothing changed alerts
        // without any call.
        Assert.Contains("CALL finance.ProfitProject.getProjectLogs [41,1]", output);
        Assert.Contains("ALERT 无任何修改，无需保存", output);
        // Setting the parent back to 0 clears the sub-items down to the 0 entry.
        Assert.Contains("select#match_item[qp=item_id][changed] = 0\n    option[value=0] {checked} \"全部\"\n", output);
    }

    /// <summary>
    /// SecretBill query and totalCost both receive the filter JSON and a null list, and the
    /// returned total is shown in #total_cost. The serial-number page names its prop column from
    /// CustomAttr and searches by document type or imported logistics numbers.
    /// </summary>
    [Fact]
    public void VirtualNumberBillsAndSerialNumberCostsSearchByFiltersOrImportedNumbers()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.other.SecretBill.totalCost"": {""json_value"": ""12.5""},
            ""setting.CustomAttr.getByType"": [{""attr_key"": 1, ""attr_name"": ""颜色""}]}}",
            "open SecretBillWindow", "set #start_date 2026-12-01", "click #btn_search", "dump #total_cost", "click #btn_search_by_tid", "set #src_tids T1", "click #btn_save",
            "open StockSnSpecificWindow", "dump #prop1", "set [qp=src_order_type] 1", "click #btn_search", "dump #goods_sell_list",
            "set [qp=src_order_type] 2", "click #btn_search", "dump #goods_sell_list", "click #btn_search_by_sns_logistics_no", "set #src_tids L1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.other.SecretBill.query [\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\",null]\nCALL finance.other.SecretBill.totalCost [\"{\\\"start_date\\\":\\\"2026-12-01\\\"}\",null]", output);
        Assert.Contains("span#total_cost \"12.5\"", output);
        // Importing order ids sends empty filters plus the id list, so the typed start date is
        // dropped.
        Assert.Contains("CALL finance.other.SecretBill.query [\"{}\",\"[\\\"T1\\\"]\"]", output);
        Assert.Contains("th#prop1 \"颜色\"", output);
        // For document type 1 the table carries fuzzy fields and a reveal method. After switching
        // to type 2, the dump shows the bare table.
        Assert.Contains("table#goods_sell_list[fuzzy_fields=receiver_mobile,buyer_nick,receiver_name,receiver_address][reveal_fuzzy=wms.stockout.Sales.getUnFuzzyInfo]", output);
        // Imported logistics numbers go inside the filter JSON with no_list_type "logistics_no",
        // unlike the bill's separate list argument.
        Assert.Contains("CALL finance.SpecificCost.queryStockoutSNDetail [\"{\\\"src_order_type\\\":\\\"2\\\",\\\"no_list_type\\\":\\\"logistics_no\\\",\\\"no_list\\\":[\\\"L1\\\"]}\"]", output);
        Assert.Contains("WINDOW StockSnSpecificWindow \"序列号出库成本明细\"\n  table#goods_sell_list\n", output);
    }

    /// <summary>
    /// Each page name is used as the Redirect method name. Status 0 opens the returned url through
    /// the shell and closes the page; status 3 alerts the returned message and closes. A page with
    /// no canned answer alerts a generic login error.
    /// </summary>
    [Fact]
    public void RedirectPageOpensTheAddressTheServerGivesOrShowsItsMessage()
    {
        var output = HostRunner.Run(@"{""calls"": {""finance.Redirect.login"": {""json_value"": ""{\""status\"":0,\""url\"":\""https://hjy.example/sso?t=1\""}""},
            ""finance.Redirect.bill"": {""json_value"": ""{\""status\"":3,\""message\"":\""未开通\""}""}}}",
            "open RedirectPageWindow \"login\"", "open RedirectPageWindow \"bill\"", "open RedirectPageWindow \"other\"", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.Redirect.login []\nSHELL https://hjy.example/sso?t=1\nCLOSE RedirectPageWindow", output);
        Assert.Contains("CALL finance.Redirect.bill []\nALERT 未开通\nCLOSE RedirectPageWindow", output);
        Assert.Contains("CALL finance.Redirect.other []\nALERT 登陆异常", output);
    }
}
