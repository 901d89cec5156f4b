/*
 * Each test opens a stock window with canned replies and clicks a row in the main list, then
 * checks that the detail tabs call their backend with that row's id. Other tests check several
 * rows and verify that the batch call lists all their ids. Tabs other than the first load only
 * when switched to, so each test clicks the tab strip before dumping that tab's list.
 */
using Xunit;

// Stock screens: the detail tabs a row click binds, the lists of several checked rows, and the
// repair list's parts and flag submenu.
public class StockTabsAndListsTests
{
    /// <summary>
    /// Shared reply for the settings batch lookup: an empty JSON object, so the screens read no
    /// settings.
    /// </summary>
    const string Settings = "'setting.SysSetting.getBatch': {'json_value': '{}'}";

    [Fact]
    public void OtherStockInOrderClickedShowsItsDetailAndTheLogTabLoadsOnSwitch()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Settings + @",
            'wms.stockother.InQuery.query': [{'rec_id': 42, 'order_no': 'QR42', 'status': 1}],
            'wms.stockother.InQuery.getDetail': [{'rec_id': 7, 'spec_no': 'S-7', 'num': 3}],
            'wms.stockother.InQuery.getLog': [{'rec_id': 1, 'message': '创建'}]}}"),
            "open StockOtherInQueryWindow", "click #order_list > tr[rec_id=42]", "dump #other_in_detail_list > tr[rec_id=7]",
            "click #bottom_tabs > .strip > [panel=order_log]", "dump #order_log_list > tr[rec_id=1]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking order 42 loads its detail with the order's rec_id, not the ids of the detail
        // rows.
        Assert.Contains("CALL wms.stockother.InQuery.getDetail [42]", output);
        Assert.Contains("td[field=spec_no] \"S-7\"", output);
        // The log is fetched for the same order only after the order_log tab is clicked.
        Assert.Contains("CALL wms.stockother.InQuery.getLog [42]", output);
        Assert.Contains("td[field=message] \"创建\"", output);
    }

    [Fact]
    public void StockDetailsSpecClickedLoadsItsTabsAndASoldOrderOpensItsScreen()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Settings + @",
            'wms.StockSpec.detailQuery': [{'rec_id': 72, 'spec_id': 72, 'spec_no': 'S72', 'defect': 0}],
            'wms.StockSpec.getPositionStockBySpecIDAdapter': [{'rec_id': 3, 'position_no': 'A-1', 'stock_num': 5}],
            'wms.StockSpec.purchasingStockSpecAdapter': [{'rec_id': 9, 'purchase_no': 'CG009', 'num': 4}],
            'wms.StockSpec.sellingStockSpecWithNumAdapter': [{'rec_id': 8, 'trade_no': 'JY008', 'trade_status': 30}]}}"),
            "open StockDetailQueryWindow", "click #btn_search", "click #stock_spec_list > tr[rec_id=72]", "dump #goods_position_stock_list > tr[rec_id=3]",
            "click #bottom_tabs > .strip > [panel=purchasing_detail]", "dump #purchasing_detail_list > tr[rec_id=9]",
            "click #bottom_tabs > .strip > [panel=selling_detail]", "click #selling_detail_list > tr[rec_id=8]", "click #mnu_turnto_trade_query_page", "quit");
        // All three spec tabs pass spec 72 and an empty string; the position and selling queries
        // also add a trailing 0.
        Assert.Contains("CALL wms.StockSpec.getPositionStockBySpecIDAdapter [72,\"\",0]", output);
        Assert.Contains("td[field=position_no] \"A-1\"", output);
        Assert.Contains("CALL wms.StockSpec.purchasingStockSpecAdapter [72,\"\"]", output);
        // purchase_no is rendered as a nested text node under its cell, not as plain cell text.
        Assert.Contains("td[field=purchase_no]\n      text \"CG009\"", output);
        Assert.Contains("CALL wms.StockSpec.sellingStockSpecWithNumAdapter [72,\"\",0]", output);
        // The menu item on a selected sold order opens the trade screen.
        Assert.Contains("OPEN TradeCheckWindow", output);
    }

    [Fact]
    public void RepairHandleShowsItsPartsAndTheFlagSubmenuFlagsEveryCheckedOrder()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {
            'wms.stockrepair.StockRepairQ.query': [{'rec_id': 5, 'repair_no': 'BX5', 'repair_status': 40}, {'rec_id': 6, 'repair_no': 'BX6', 'repair_status': 40}],
            'aftersales.repair.TradeRepairQ.getRepairGoods': [{'rec_id': 1, 'spec_no': 'G-1', 'error_remark': '不开机'}],
            'aftersales.repair.TradeRepairQ.listRepairHandle': [{'rec_id': 11, 'handle_type': '换件'}],
            'aftersales.repair.TradeRepairQ.listHandleDetail': [{'rec_id': 21, 'spec_no': 'P-1', 'num': 2}],
            'aftersales.repair.TradeRepairQ.listValidHandleDetail': [{'rec_id': 22, 'spec_no': 'P-2', 'num': 3}],
            'setting.CommonFlag.queryByClass': [{'id': 3, 'name': '加急'}]}}"),
            "open StockRepairWindow", "click #repair_order_list > tr[rec_id=5]", "click #bottom_tabs > .strip > [panel=repair_order_handle]",
            "click #repair_order_handle_list > tr[rec_id=11]", "dump #repair_order_parts > tr[rec_id=21]",
            "click #bottom_tabs > .strip > [panel=repair_order_all_parts]", "dump #repair_order_all_parts > tr[rec_id=22]",
            "check #repair_order_list > tr[rec_id=6]", "click #mnu_chg_flag > li[value=3]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Handle details are fetched with the clicked handle id 11, while the all-parts tab uses
        // the repair order id 5.
        Assert.Contains("CALL aftersales.repair.TradeRepairQ.listHandleDetail [11]", output);
        Assert.Contains("td[field=spec_no] \"P-1\"", output);
        Assert.Contains("CALL aftersales.repair.TradeRepairQ.listValidHandleDetail [5]", output);
        Assert.Contains("td[field=spec_no] \"P-2\"", output);
        // The clicked row 5 and the checked row 6 are both sent, as a JSON array string, followed
        // by flag id 3 from the submenu item.
        Assert.Contains("CALL aftersales.repair.TradeRepair.batchChangeFlag [\"[5,6]\",3]", output);
    }

    [Fact]
    public void JitPackQueryPrintsEveryCheckedBox()
    {
        // The fixture offers printer P1 and template 7, whose JSON uses backticks for its inner
        // quotes.
        var output = HostRunner.Run(HostRunner.Json("{'printers': ['P1'], 'calls': {" + Settings + @",
            'wms.stockout.JitOrder.query': [{'rec_id': 31, 'order_no': 'X31'}, {'rec_id': 33, 'order_no': 'X33'}],
            'setting.PrintTemplate.getAvailableByType': [{'id': 7, 'title': '装箱单模板'}],
            'setting.PrintTemplate.get': {'json': '{`width`:100,`height`:30,`nodes`:[]}', 'is_disabled': 0},
            'wms.stockout.JitOrder.getPrintData': {'json_value': '[]'}}}"),
            "open JitStockoutPackQueryWindow", "check #stock_pack_list > tr[rec_id=31]", "check #stock_pack_list > tr[rec_id=33]",
            "click #btn_print_more", "set #printer_list P1", "set #template_list 7", "click #btn_print", "quit");
        // Both checked boxes go to a single getPrintData call as one JSON array string.
        Assert.Contains("CALL wms.stockout.JitOrder.getPrintData [\"[31,33]\"]", output);
    }
}
