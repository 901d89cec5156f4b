/*
 * Each test fills a list, select, menu or tree from a canned reply and then clicks into what was
 * filled. This proves the click reaches the right handler with the right argument. Settings is
 * spliced into the setups whose windows read their settings in one batch.
 */
using Xunit;

// Stand-in host: values written into cells that hold a text element, delay_fill menus and selects filled where
// their views put the items (a menu's one div, a select's root item), and delay_fill selects refilled by a refresh.
public class HostFillsAndTextCellsTests
{
    /// <summary>
    /// An empty JSON object as the getBatch reply, shared by three setups.
    /// </summary>
    const string Settings = "'setting.SysSetting.getBatch': {'json_value': '{}'}";

    [Fact]
    public void StockDetailsTradeAndPurchaseNumbersOpenTheirOrders()
    {
        // Clicking the text inside a purchase_no or trade_no cell opens that order's window, which
        // queries by the clicked number: CG009 in PurchaseOrderMgrWindow and JY008 in
        // TradeCheckWindow.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'purchase_order_first_open_changed_menu_bar', 'value': '0'},
            {'key': 'trade_check_first_open_changed_menu_bar', 'value': '0'}]}, 'calls': {" + Settings + @",
            'wms.StockSpec.detailQuery': [{'rec_id': 72, 'spec_id': 72, 'spec_no': 'S72', 'defect': 0}],
            'wms.StockSpec.purchasingStockSpecAdapter': [{'rec_id': 9, 'purchase_no': 'CG009', 'num': 4}],
            'wms.StockSpec.sellingStockSpecWithNumAdapter': [{'rec_id': 8, 'trade_no': 'JY008', 'trade_status': 30}],
            'sales.RawTrade.getInvalidGoodsCount': {'json_value': '0'}, 'sales.TradePeriodDelivery.getRefreshTimeTaskCount': {'json_value': '0'},
            'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}}}"),
            "open StockDetailQueryWindow", "click #btn_search", "click #stock_spec_list > tr[rec_id=72]",
            "click #bottom_tabs > .strip > [panel=purchasing_detail]", "click #purchasing_detail_list > tr[rec_id=9] > td[field=purchase_no] > text",
            "close", "click #bottom_tabs > .strip > [panel=selling_detail]",
            "click #selling_detail_list > tr[rec_id=8] > td[field=trade_no] > text", "wait 200", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN TradeCheckWindow", output);
        Assert.Contains("CALL sales.TradeCheck.query [\"{\\\"trade_no\\\":\\\"JY008\\\"}\",null]", output);
        Assert.Contains("OPEN PurchaseOrderMgrWindow", output);
        // Only the start of this query is asserted, because more filter fields follow the purchase
        // number.
        Assert.Contains("CALL purchase.PurchaseOrder.query [\"{\\\"purchase_no\\\":\\\"CG009\\\"", output);
    }

    [Fact]
    public void ATagChosenFromTheCustomerArchiveTagMenuIsSent()
    {
        // classList fills #mnu_add_class. After the confirm, changeClass receives the selected
        // customer ids as the JSON text [5] and the chosen value 4.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`crm_archive_accurate_search`:`0`}'},
            'crm.Customer.query': [{'rec_id': 5, 'customer_no': 'C5', 'nickname': 'amy', 'is_disabled': 0}],
            'crm.Customer.classList': [{'id': 3, 'name': 'VIP'}, {'id': 4, 'name': '老客'}]}}"),
            "open CustomerArchiveWindow", "click #btn_search", "click #customer_list > tr[rec_id=5]", "popup #cxt_customer_list",
            "click #mnu_add_class li[value=4]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 确定要修改所选客户的标签吗？ -> yes\nCALL crm.Customer.changeClass [\"[5]\",4]", output);
    }

    [Fact]
    public void ADepartmentFilledUnderTheEmployeeTreeRootIsDeleted()
    {
        // Department 9 has parent 8, yet it is clicked as a plain option of #department_tree. Its
        // id goes to deleteDepartment after the confirm.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + Settings + @",
            'setting.Employee.queryDepartment': [{'id': 8, 'name': '仓储部', 'parent_id': 0}, {'id': 9, 'name': '打包组', 'parent_id': 8}]}}"),
            "open EmployeeManageWindow", "click #department_tree option[value=9]", "click #btn_em_del_department", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 确定删除部门“打包组”？ -> yes\nCALL setting.Employee.deleteDepartment [9]", output);
    }

    [Fact]
    public void ThePurchaseFlagSelectAndMenuAskForTheFlagsAgainAfterTheFlagDialogCloses()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'purchase_order_first_open_changed_menu_bar', 'value': '0'}]},
            'calls': {" + Settings + @", 'setting.CommonFlag.queryByClass': [{'id': 3, 'name': '加急'}]}}"),
            "open PurchaseOrderMgrWindow", "click #purchase_flag", "click #btn_flag", "close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // IndexOf returns -1 if FlagWindow never closes, and Substring(-1) then throws, so the
        // test fails at this line. Counting only after the close leaves out the calls made while
        // the windows were opening.
        var closed = output.Substring(output.IndexOf("CLOSE FlagWindow"));
        // One call refills the flag select, one the flag menu.
        Assert.Equal(2, HostRunner.Count(closed, "CALL setting.CommonFlag.queryByClass [\"3\"]"));
    }
}
