/*
 * Drives the unique-code stock-out inspection window and the hot goods lock dialog through
 * HostRunner scripts, then checks the logged calls, alerts and dumps. Inspection tests build their
 * canned answers with Data from the shared Trade template, whose SN and NUM placeholders set spec
 * 6's serial type and quantity, and turn their scan lists into scripts with Scan. The lock tests
 * share the Lock answers instead.
 */
using Xunit;

// Sales stock-out (ss-scplus): inspection with unique scan codes (出库验货(唯一码)): an order number
// or a unique code loads the order, its goods, unique codes and serials are scanned and the full
// check is submitted; and the hot goods lock dialog (爆款锁定), which gathers the goods and picking
// groups to lock.
public class SsScplusTests
{
    // Stockout 31: spec 5 twice (both with unique codes), spec 6 once.
    const string Trade = "{`status`:55,`stockout_id`:31,`stockout_no`:`CK31`,`src_order_no`:`T100`,`is_sc_code`:false,`wall_id`:7,`wall_no`:`W7`,"
        + "`sc_code_list`:[{`sc_code`:`SC0000000001`,`spec_id`:5},{`sc_code`:`SC0000000002`,`spec_id`:5}],`stockout_id_list`:[31],"
        + "`warehouse_id`:2,`shop_id`:4,`logistics_id`:3,`logistics_no`:`YT1`,`logistics_print_status`:1,`is_split`:false,`picker_id`:0,`package_id`:0,`consign_status`:0,"
        + "`details`:[{`rec_id`:1,`spec_id`:5,`suite_id`:0,`is_not_need_examine`:0,`sn_type`:0,`num`:2,`check_num`:0,`barcode`:`B5`,`spec_no`:`S5`,`goods_label`:0},"
        + "{`rec_id`:2,`spec_id`:6,`suite_id`:0,`is_not_need_examine`:0,`sn_type`:SN,`num`:NUM,`check_num`:0,`barcode`:`B6`,`spec_no`:`S6`,`goods_label`:0}]}";

    /// <summary>
    /// Gives one trade for both order lookups, an empty batchExamine result and a plain one-unit
    /// scanGoods answer for spec 6. extra is spliced just before the calls object closes, so it
    /// must start with a comma; an entry keyed with arguments, such as a name followed by
    /// [`T110`,0,0,0], answers that call with those arguments. local fills the config array, where
    /// the stockout_inspection_use_sc_code key turns unique-code mode on.
    /// </summary>
    static string Data(string trade, string extra = "", string local = "")
    {
        return HostRunner.Json("{'calls': {'setting.EmployeeRights.hasRight': {'json_value': 'true'}, 'setting.SysSetting.getBatch': {'json_value': '{`sc_open`:`1`}'},"
            + "'setting.CustomAttr.getGoodsLabelMask': {'json_value': '[]'}, 'wms.stockout.Sales.getTradeAndDetailForExamine': {'json_value': '" + trade + "'},"
            + "'wms.stockout.Sales.getTradeForScCodeExamine': {'json_value': '" + trade + "'}, 'wms.stockout.Sales.batchExamine': {'json_value': '[]'},"
            + "'wms.stockout.Base.scanGoods': [{'is_suite': 0, 'target_id': 6, 'sn_type': 0, 'sn_id': 0, 'sn_no': '', 'target_num': 1, 'defect': 0}]" + extra + "},"
            + "'local': {'config': [" + local + "]}}");
    }

    /// <summary>
    /// Entries starting with "set ", "dump" or "click " pass through as commands, so a code with
    /// such a start would be misread; any other entry is typed into the scan box and submitted.
    /// Scan("T100", "dump #goods_list") gives open, set #edt_scan_no T100, click
    /// #btn_input_scan_no, dump #goods_list, quit.
    /// </summary>
    static string[] Scan(params string[] codes)
    {
        var lines = new System.Collections.Generic.List<string> { "open StockSalesInspectionWithScCodePlusWindow" };
        foreach (var c in codes)
        {
            if (c.StartsWith("set ") || c.StartsWith("dump") || c.StartsWith("click ")) lines.Add(c);
            else { lines.Add("set #edt_scan_no " + c); lines.Add("click #btn_input_scan_no"); }
        }
        lines.Add("quit");
        return lines.ToArray();
    }

    /// <summary>
    /// Each full-check test ends on this exact call, so it proves unique-code and barcode scans are
    /// summed per spec: two units of spec 5, one of spec 6.
    /// </summary>
    const string Submitted = "CALL wms.stockout.Sales.batchExamine [\"[31]\",\"[{\\\"spec_id\\\":5,\\\"num\\\":2,\\\"scan_type\\\":1,\\\"stockout_id\\\":31},"
        + "{\\\"spec_id\\\":6,\\\"num\\\":1,\\\"scan_type\\\":1,\\\"stockout_id\\\":31}]\",0,0,null,-1,0,\"-1\",0]";

    [Fact]
    public void AnOrderIsLoadedItsCodesScannedAndTheCheckSubmitted()
    {
        // The two unique codes cover both units of spec 5 and B6 the one unit of spec 6. The last
        // needed scan submits the check at once, which the adjacent scanGoods and batchExamine
        // lines enforce.
        var output = HostRunner.Run(Data(Trade.Replace("SN", "0").Replace("NUM", "1")),
            Scan("T100", "dump #goods_list", "SC0000000001", "SC0000000002", "B6", "dump #error_tip", "dump #txt_tradecount"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getTradeAndDetailForExamine [\"T100\",0,0,0]", output);
        Assert.Contains("td[field=spec_no] \"S5\"", output);
        // The unique codes resolve locally; only the plain barcode asks the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Base.scanGoods"));
        Assert.Contains("CALL wms.stockout.Base.scanGoods [31,\"B6\"]\n" + Submitted, output);
        Assert.Contains("div#error_tip (color:blue) \"验货完成\"", output);
        Assert.Contains("span#txt_tradecount \"1\"", output);
    }

    [Fact]
    public void ScansOutOfTurnAndCodesNotOfTheOrderAreRefusedBeforeAnythingIsSubmitted()
    {
        // Only the T110 lookup gets status 110, which is reported as a finished document. Order
        // matters: B5 before any order gets the order-first tip, and only after T100 loads are B5,
        // the unknown SC0000000009 and a repeated SC0000000001 refused.
        var output = HostRunner.Run(Data(Trade.Replace("SN", "0").Replace("NUM", "1"),
            ", 'wms.stockout.Sales.getTradeAndDetailForExamine [`T110`,0,0,0]': {'json_value': '{`status`:110}'}"),
            Scan("set #control_list 3", "B5", "dump #error_tip", "set #control_list 2", "click #btn_input_scan_no", "dump #error_tip", "T110", "dump #goods_list",
                "T100", "B5", "SC0000000009", "SC0000000001", "SC0000000001"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#error_tip (color:red) \"请先扫描订单\"", output);
        Assert.Contains("div#error_tip (color:red) \"输入不能为空\"", output);
        Assert.Contains("ALERT 单据已完成\n", output);
        // Both units of spec 5 carry unique codes, so its plain barcode has none left to check.
        Assert.Contains("> set #edt_scan_no B5\n> click #btn_input_scan_no\nALERT 该条码不可验！", output);
        Assert.Contains("ALERT 扫描的条码不是当前订单的唯一码", output);
        Assert.Contains("ALERT 当前唯一码已扫描过", output);
        // Every refusal here is decided without a server scan or submission.
        Assert.DoesNotContain("CALL wms.stockout.Base.scanGoods", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.batchExamine", output);
    }

    [Fact]
    public void InUniqueCodeModeTheFirstCodeFindsItsOrderAndTheModeStaysUntilTheCheckEnds()
    {
        // With is_sc_code set and the config key on, the selector reads 3 and the first code finds
        // its trade through getTradeForScCodeExamine; the trade's wall W7 is then checked.
        // Clicking the mode checkbox mid-check is refused.
        var output = HostRunner.Run(Data(Trade.Replace("`is_sc_code`:false", "`is_sc_code`:true").Replace("SN", "0").Replace("NUM", "1"), "",
            "{'key': 'stockout_inspection_use_sc_code', 'value': '1'}"),
            Scan("dump #control_list", "SC0000000001", "dump #wall_list", "click #stockout_inspection_use_sc_code", "SC0000000002", "B6"));
        // Only a line starting with ERROR fails this test.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("select#control_list = 3", output);
        Assert.Contains("CALL wms.stockout.Sales.getTradeForScCodeExamine [\"SC0000000001\"]", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.getTradeAndDetailForExamine", output);
        Assert.Contains("option[value=7] {checked} \"W7\"", output);
        Assert.Contains("ALERT 当前验货未完成，无法修改", output);
        // The code that found the order counts as scanned.
        Assert.Contains(Submitted, output);
    }

    [Fact]
    public void InUniqueCodeModeAGoodsBarcodeFindsItsWallAndTheWallItsOrder()
    {
        // B5 resolves to spec 5, whose walls are 7 and 8, so the tip asks for a wall. W9 is not
        // among them and is refused; W7 leads to findScCodeTradeByWallAndSpecId [7,5], and its
        // order CK31 is loaded by number.
        var output = HostRunner.Run(Data(Trade.Replace("`is_sc_code`:false", "`is_sc_code`:true").Replace("SN", "0").Replace("NUM", "1"),
            ", 'wms.stockout.Base.scan': {'json_value': '{`multiple`:false,`is_suite`:false,`target_id`:5,`target_num`:1,`sn_type`:0,`sn_id`:0,`sn_no`:``,`defect`:0,`extracted_barcode`:``}'},"
            + "'wms.stockout.Sales.getWallListByGoods': [{'id': 7, 'name': 'W7'}, {'id': 8, 'name': 'W8'}], 'goods.Goods.getByTarget': {'barcode': 'B5', 'spec_no': 'S5'},"
            + "'wms.stockout.Sales.findScCodeTradeByWallAndSpecId': {'json_value': '{`orders`:[{`stockout_id`:31,`stockout_no`:`CK31`}],`details`:[{`stockout_id`:31,`stockout2num`:{`5`:2,`6`:1}}]}'}",
            "{'key': 'stockout_inspection_use_sc_code', 'value': '1'}"),
            Scan("B5", "dump #error_tip", "W9", "W7", "dump #goods_list", "SC0000000002", "B6"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Base.scan [0,\"B5\",0]\nCALL wms.stockout.Sales.getWallListByGoods [5]", output);
        Assert.Contains("div#error_tip (color:red) \"请选择/扫描分拣墙\"", output);
        Assert.Contains("ALERT 该分拣墙上没有该货品，请换一个墙!", output);
        Assert.Contains("CALL wms.stockout.Sales.findScCodeTradeByWallAndSpecId [7,5]\nCALL wms.stockout.Sales.getTradeAndDetailForExamine [\"CK31\",0,0,0]", output);
        // The goods scanned before the order was found counts on the order's row.
        Assert.Contains("[status=examining]\n", output);
        Assert.Contains(Submitted, output);
    }

    [Fact]
    public void AUniqueCodeOrderIsNotMarkedShortAndIsHeldWithItsFullyCheckedRowsOnly()
    {
        // After both codes spec 5 has check_num 2 of 2, so the hang sends that row only and leaves
        // unscanned spec 6 out. The Substring checks only the dump after the hang.
        var output = HostRunner.Run(Data(Trade.Replace("`is_sc_code`:false", "`is_sc_code`:true").Replace("SN", "0").Replace("NUM", "1"), "",
            "{'key': 'stockout_inspection_use_sc_code', 'value': '1'}"),
            Scan("SC0000000001", "click #btn_pick_lack", "SC0000000002", "click #btn_hang", "dump #goods_list"));
        // The refusal is logged as the program shows an AlertException; no command fails.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 唯一码验货，无法标记缺货", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.examineRegisterPickLack", output);
        Assert.Contains("CALL wms.stockout.Sales.examineHang [31,\"[{\\\"spec_id\\\":5,\\\"scan_type\\\":0,\\\"check_num\\\":2}]\"]", output);
        Assert.DoesNotContain("td[field=spec_no]", output.Substring(output.IndexOf("> dump #goods_list")));
    }

    [Fact]
    public void StrongSerialGoodsTakeOnlyTheirSerialsEachOnceAndSendThem()
    {
        // Spec 6 becomes strong-serial (sn_type 1) with two units, the unique-code list is emptied
        // and sc_open is cut from the settings text. B5 counts both spec 5 units at once
        // (target_num 2); B6 returns no serial and is refused; N1 twice asks to register a pick
        // error for stockout 31 yet lists N1 once, and both serials reach sn_list.
        var output = HostRunner.Run(Data(Trade.Replace("SN", "1").Replace("NUM", "2").Replace("`sc_code_list`:[{`sc_code`:`SC0000000001`,`spec_id`:5},{`sc_code`:`SC0000000002`,`spec_id`:5}]", "`sc_code_list`:[]"),
            ", 'wms.stockout.Base.scanGoods [31,`B6`]': [{'is_suite': 0, 'target_id': 6, 'sn_type': 1, 'sn_id': 0, 'sn_no': '', 'target_num': 1, 'defect': 0}],"
            + "'wms.stockout.Base.scanGoods [31,`N1`]': [{'is_suite': 0, 'target_id': 6, 'sn_type': 1, 'sn_id': 9, 'sn_no': 'N1', 'target_num': 1, 'defect': 0}],"
            + "'wms.stockout.Base.scanGoods [31,`N2`]': [{'is_suite': 0, 'target_id': 6, 'sn_type': 1, 'sn_id': 10, 'sn_no': 'N2', 'target_num': 1, 'defect': 0}],"
            + "'wms.stockout.Base.scanGoods [31,`B5`]': [{'is_suite': 0, 'target_id': 5, 'sn_type': 0, 'sn_id': 0, 'sn_no': '', 'target_num': 2, 'defect': 0}]")
            .Replace("\\\"sc_open\\\":\\\"1\\\"", ""),
            Scan("T100", "B5", "B6", "N1", "N1", "dump #stockout_sn_list", "set #control_list 3", "N2"));
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 所选货品为强序列号货品，请扫描序列号", output);
        Assert.Contains("CONFIRM 商家编码:S6条码: B6订单该货品序列号已经扫描, 确定该订单拣货出错吗？ -> yes\nCALL wms.stockout.Sales.registerPickError [\"[31]\",null]", output);
        Assert.Equal(1, HostRunner.Count(output, "td \"N1\""));
        Assert.Contains("\\\"sn_list\\\":[\\\"N1\\\",\\\"N2\\\"]", output);
    }

    [Fact]
    public void EscapeWithVideoRecordingOffLeavesTheHiddenVideoPanelAloneHereAndInQuickRefundStockIn()
    {
        // The SN and NUM placeholders stay unreplaced, which matters not here since no order is
        // looked up. The video panel must still be display:none after Escape.
        var output = HostRunner.Run(Data(Trade), "open StockSalesInspectionWithScCodePlusWindow", "key #edt_scan_no Escape", "dump #video_show",
            "open SmartRefundStockinWindow", "key #search_value Escape", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#video_show (display:none)\n", output);
    }

    /// <summary>
    /// Suite TZ8 (rec_id 8), picking groups 3 and 4, and the suite's goods S5 with num 2 and S6
    /// with num 1. The string's only "]}}" is where the second lock test splices in a querySpec
    /// answer.
    /// </summary>
    const string Lock = "{'calls': {'goods.Suite.query': [{'rec_id': 8, 'suite_no': 'TZ8', 'suite_name': '套装甲'}], 'setting.CommonFlag.queryPickGroup': [{'id': 3, 'name': 'A组'}, {'id': 4, 'name': 'B组'}],"
        + "'goods.Suite.getSuiteSimpleDetailAdapter': [{'spec_id': 5, 'spec_no': 'S5', 'goods_no': 'G5', 'spec_code': '', 'goods_name': '杯子', 'spec_name': '红', 'num': 2},"
        + "{'spec_id': 6, 'spec_no': 'S6', 'goods_no': 'G6', 'spec_code': '', 'goods_name': '碗', 'spec_name': '', 'num': 1}]}}";

    [Fact]
    public void AHotSuiteIsLockedWithItsGoodsAndPickingGroups()
    {
        // Picking suite 8 closes the picker and fetches that suite's goods; the regex checks S5
        // precedes S6 and that the goods_num cell after S5's defect cell holds the suite's num 2.
        // With group 4 chosen, save closes the dialog with nothing logged between.
        var output = HostRunner.Run(HostRunner.Json(Lock), "open IdenticalGoodsLockWindow {\"WarehouseId\": 2, \"IsSuite\": true}",
            "click #btn_add_goods_suite", "check #goodssuite_list > tr[rec_id=8]", "click #btn_ok", "dump #spec_select_list",
            "set #sel_group_pick 4", "dismiss #sel_group_pick", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CLOSE GoodsSuiteSelectWindow 1\nCALL goods.Suite.getSuiteSimpleDetailAdapter [8]", output);
        Assert.Matches("td\\[field=spec_no\\] \"S5\"[\\s\\S]*td\\[field=defect\\] \"0\"\\n.*td\\[field=goods_num\\] \"2\"[\\s\\S]*td\\[field=spec_no\\] \"S6\"", output);
        Assert.Contains("> click #btn_save\nCLOSE IdenticalGoodsLockWindow", output);
    }

    [Fact]
    public void TheLockNeedsGoodsAndAPickingGroupAndShowsOnlyTheAddButtonOfItsKind()
    {
        // Each mode hides the other kind's add button. In spec mode, saving with no goods, then
        // with goods but no picking group, is refused; the last check looks only for a close right
        // before quit, so closing the first dialog before the next open does not count.
        var output = HostRunner.Run(HostRunner.Json(Lock.Replace("]}}", "], 'sales.TradeQuery.querySpec': [{'rec_id': 5, 'spec_id': 5, 'spec_no': 'S5', 'goods_no': 'G5', 'goods_name': '杯子', 'defect': 0}]}}")),
            "open IdenticalGoodsLockWindow {\"WarehouseId\": 2, \"IsSuite\": true}", "dump #btn_add_spec", "close",
            "open IdenticalGoodsLockWindow {\"WarehouseId\": 2, \"IsSuite\": false}", "dump #btn_add_goods_suite", "click #btn_save",
            "click #btn_add_spec", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]", "click #btn_save", "dump #spec_select_list", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("button#btn_add_spec (display:none)", output);
        Assert.Contains("button#btn_add_goods_suite (display:none)", output);
        Assert.Contains("ALERT 请选择货品", output);
        // A single spec picked in the spec picker is listed with its picker columns.
        Assert.Contains("CLOSE OmsGoodsSpecSelectWindow 1", output);
        Assert.Contains("td[field=goods_no] \"G5\"", output);
        Assert.Contains("ALERT 请选择拣货分组", output);
        Assert.DoesNotContain("CLOSE IdenticalGoodsLockWindow\n> quit", output);
    }
}
