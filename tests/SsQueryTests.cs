using System;
using Xunit;

// Sales stock-out query (销售出库单查询, StockSalesQueryWindow): the search with its status picker, jumps
// and number imports, the chosen order's tabs, and the row actions with their dialogs and error lists.
public class SsQueryTests
{
    const string Orders = "'wms.stockout.Sales.stockoutQuery': [{'id': 11, 'stockout_no': 'CK11', 'src_order_no': 'JY1', 'src_order_id': 101, 'note_count': 2, 'receiver_mobile': '138****1234'},"
        + " {'id': 12, 'stockout_no': 'CK12', 'src_order_no': 'JY2', 'src_order_id': 102}], 'sales.TradeQuery.getLogisticsNum': {'json_value': '2'},"
        + " 'setting.OperationReason.queryByClass': [{'id': 4, 'name': '缺货'}]";
    const string Unfinished = "50,51,52,53,54,58,60,61,63,65,70,73,75,77,79,90";

    static string Run(string calls, params string[] script)
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Orders + calls + "}}"), script);
        Assert.DoesNotContain("ERROR", output);
        return output;
    }

    // query: the filter bar is searched, the checked order's tabs show it, and a freeze sends the reason chosen.
    [Fact]
    public void QueryShowsTheChosenOrderAndFreezesItWithTheChosenReason()
    {
        var output = Run("", "open StockSalesQueryWindow", "wait 200", "set [qp=stockout_no] CK11", "click #btn_search",
            "check #stock_sales_list > tr[rec_id=11]", "click #stock_sales_list > tr[rec_id=11]", "click #bottom_tabs .strip > [panel=sales_trade]",
            "wait 10", "dump #bottom_tabs", "click #mnu_freeze", "set #sel_item 4", "click #btn_save", "quit");
        Assert.Contains("CALL wms.stockout.Sales.stockoutQuery [\"{\\\"status\\\":\\\"-1," + Unfinished + "\\\",\\\"prop\\\":\\\"0\\\"", output);
        Assert.Contains("CALL wms.stockout.Sales.stockoutQuery [\"{\\\"stockout_no\\\":\\\"CK11\\\",\\\"status\\\":\\\"-1," + Unfinished + "\\\"", output);
        Assert.Contains("CALL sales.TradeQuery.getLogisticsNum [101]\nCALL wms.stockout.Sales.getDetail [11]", output);
        Assert.Contains("span#note_count \"2\"", output);
        Assert.Contains("span#logistic_count \"2\"", output);
        Assert.Contains("input[type=text][field=src_order_no] = JY1", output);
        Assert.Contains("#receiver_mobile[fuzzy] = 138****1234", output);
        Assert.Contains("CLOSE ReasonSelectWindow 1\nCALL wms.stockout.Sales.freeze [\"[11]\",4]\nCALL wms.stockout.Sales.batchQuery [\"[11]\"]\nALERT 冻结成功", output);
    }

    // status picker: 正常 (-1) brings every unfinished status with it; taking one of them off takes 正常 off with it.
    [Fact]
    public void StatusPickerWidensNormalToTheUnfinishedStatusesAndDropsItWithOne()
    {
        var output = Run("", "open StockSalesQueryWindow", "wait 200", "click #reset_stockout_status", "set #stockout_status 50",
            "set #stockout_status 50,-1", "dump #stockout_status", "set #stockout_status -1," + Unfinished.Replace(",90", ""), "click #btn_search", "quit");
        Assert.Contains("#stockout_status[qp=status][changed][novalue=全部] = -1," + Unfinished + " ", output);
        Assert.Contains("CALL wms.stockout.Sales.stockoutQuery [\"{\\\"status\\\":\\\"" + Unfinished.Replace(",90", "") + "\\\"", output);
    }

    // jump: the type's range starts today and its statuses and flag are sent with the warehouse, even when
    // big lists don't load on open; the next search by hand keeps the range and statuses but not the flag.
    [Fact]
    public void AJumpSearchesTodaysRangeWithTheStatusesOfItsType()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var output = Run(", 'setting.Warehouse.mine': [{'warehouse_id': 3, 'name': '主仓'}], 'setting.SysSetting.get [`sys_not_show_bigdata_onload`]': {'value': '1'}",
            "open StockSalesQueryWindow {\"type\": \"Weighed\", \"warehouse_id\": \"3\"}", "wait 200", "click #btn_search", "quit");
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.stockout.Sales.stockoutQuery [\"{\\\"warehouse_id\\\":\\\"3\\\",\\\"status\\\":\\\"54,58,60,61,63,65,70,73,75,77,79,90,110\\\""));
        Assert.Contains("\\\"wt_from\\\":\\\"" + today + "\\\",\\\"wt_to\\\":\\\"" + today + " 23:59:59\\\",\\\"is_weighed\\\":1}", output);
        Assert.Equal(1, HostRunner.Count(output, "is_weighed"));
        Assert.DoesNotContain("XCALL table#stock_sales_list", output);
    }

    // import by number: the imported numbers alone are searched, and numbers not found are shown.
    [Fact]
    public void ImportedNumbersAreSearchedAndTheMissingOnesShown()
    {
        var output = Run(", 'sales.TradeQuery.checkBatchFindNo': {'json_value': '`T9`'}", "open StockSalesQueryWindow", "wait 200",
            "click #btn_search_by_tid", "set [field=tids_separator] 3", "set #src_tids T1,T9", "click #btn_save", "close", "quit");
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL wms.stockout.Sales.stockoutQuery [\"{\\\"import_no_type\\\":1}\",\"[\\\"T1\\\",\\\"T9\\\"]\"]\n"
            + "CALL sales.TradeQuery.checkBatchFindNo [\"[\\\"T1\\\",\\\"T9\\\"]\",1]\nOPEN ImportSelectLackWindow modal", output);
    }

    // revert: the failures are listed; the checked ones are forced with the typed password.
    [Fact]
    public void RevertFailuresAreForcedWithThePassword()
    {
        var output = Run(", 'setting.SysSetting.isSet': {'json_value': 'true'}, 'wms.stockout.Sales.revertToCheck [`[11]`,4,null,30,0]': [{'order_id': 11, 'order_no': 'CK11', 'error': '已打印'}]",
            "open StockSalesQueryWindow", "wait 200", "check #stock_sales_list > tr[rec_id=11]", "click #mnu_revert_check", "set #sel_item 4", "click #btn_save",
            "click #btn_force_revert", "check #error_list > tr[rec_id=11]", "click #btn_force_revert", "set edit pw1", "click #btn_ok", "quit");
        Assert.Contains("OPEN ErrorListWindow", output);
        Assert.Contains("ALERT 选择要驳回的订单", output);
        Assert.Contains("CLOSE TextInputWindow 1\nCALL wms.stockout.Sales.revertToCheck [\"[11]\",4,\"pw1\",30,0]", output);
    }

    // consign: the failures are listed; the checked ones are shipped by force with the typed password.
    [Fact]
    public void ConsignFailuresAreForcedWithThePassword()
    {
        var output = Run(", 'wms.stockout.Sales.consign [`[11,12]`,``]': [{'order_id': 12, 'order_name': '2', 'order_no': 'SF2', 'error': '缺货'}]",
            "open StockSalesQueryWindow", "wait 200", "check #stock_sales_list > tr[rec_id]", "click #mnu_confirm",
            "check #error_list > tr[rec_id=12]", "click #btn_force_confirm", "set edit pw2", "click #btn_ok", "quit");
        Assert.Contains("CONFIRM 确定完成发货吗？ -> yes\nCALL wms.stockout.Sales.consign [\"[11,12]\",\"\"]", output);
        Assert.Contains("CLOSE TextInputWindow 1\nCALL wms.stockout.Sales.consign [\"[12]\",\"pw2\"]\nCALL wms.stockout.Sales.batchQuery [\"[12]\"]", output);
    }

    // package weight: a multi-package order gets one weight a package, refused out of range.
    [Fact]
    public void PackageWeightsOfOneOrderAreSentPerPackageWithinRange()
    {
        var calls = ", 'wms.stockout.Sales.checkMultipleLogistics': {'json_value': '{`901`: `SF1,1.5`, `902`: `SF2,2`}'}";
        var output = Run(calls, "open StockSalesQueryWindow", "wait 200", "check #stock_sales_list > tr[rec_id=11]", "click #mnu_update_package_weight",
            "set \"div.number:nth-child(1) > edit\" 3", "click #btn_ok", "quit");
        Assert.Contains("CALL wms.stockout.Sales.updateMultiplePackageWeight [\"{\\\"901\\\":3.0,\\\"902\\\":2.0}\"]\nALERT 更新包裹重量成功", output);
        output = Run(calls, "open StockSalesQueryWindow", "wait 200", "check #stock_sales_list > tr[rec_id=11]", "click #mnu_update_package_weight",
            "set \"div.number:nth-child(2) > edit\" 100001", "click #btn_ok", "quit");
        Assert.Contains("ALERT 输入的重量需在0 ~ 100000之间", output);
        Assert.DoesNotContain("updateMultiplePackageWeight", output);
    }

    // refusals: actions with no order checked, a bad logistics number, no warehouse for the push,
    // several orders for the postage, several warehouses for the batch pick; nothing is sent.
    [Fact]
    public void RowActionsRefuseNoSelectionAndBadInput()
    {
        var output = Run(", 'setting.Warehouse.mine': [{'warehouse_id': 3, 'name': '主仓'}, {'warehouse_id': 4, 'name': '二仓'}]",
            "open StockSalesQueryWindow", "wait 200", "click #mnu_checkin", "click #btn_stock_goods_gather",
            "check #stock_sales_list > tr[rec_id]", "click #wms_force_delivery", "set edit SF-1", "click #btn_ok",
            "click #mnu_push_lbdj > li[value=0]", "click #mnu_update_post_cost", "set [qp=warehouse_id] 3,4", "click #mnu_batch_picked", "quit");
        Assert.Contains("ALERT 请选择订单", output);
        Assert.Contains("ALERT 请选择出库单！", output);
        Assert.Contains("ALERT 物流单号不合法，限于数字、大小写英文字符并且长度不少于3位！", output);
        Assert.Contains("ALERT 请选择鲁班仓库", output);
        Assert.Contains("ALERT 不支持批量更新!", output);
        Assert.Contains("ALERT 请选择单一仓库(批量补拣仅允许选择单一仓库)", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.checkin", output);
        Assert.DoesNotContain("wmsForceDelivery", output);
        Assert.DoesNotContain("fetchBatchPickedStockoutOrder", output);
    }
}
