/*
 * Three runs on the trade query and trade check screens share the Settings stubs and the Trade
 * row. The first sends the chosen statuses and shows a clicked row's fields in the mid bar. The
 * second checks two trades, one of which the server fails. The third filters the check list by a
 * warehouse taken from the user's own list.
 */
using Xunit;

// The sales and after-sales views against their screens: an order list's row shown in its mid bar, the
// statuses chosen sent with the search, a partly failed check's failure list, and lists of server records
// filled from the server with one of the user's own entries chosen and sent.
public class ViewsSalesTests
{
    /// <summary>
    /// Ends in a comma and a space so it can sit ahead of a run's other stub entries inside the
    /// calls object.
    /// </summary>
    const string Settings = "'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'sales.RawTrade.getInvalidGoodsCount': {'json_value': '0'},"
        + " 'sales.TradePeriodDelivery.getRefreshTimeTaskCount': {'json_value': '0'}, ";
    /// <summary>
    /// A full trade row with id 11, reused as the first row of both trade lists.
    /// </summary>
    const string Trade = "{'rec_id': 11, 'trade_id': 11, 'trade_no': 'JY11', 'src_tids': 'T1', 'buyer_nick': 'amy', 'receiver_name': 'Ann',"
        + " 'receiver_area': '北京 朝阳区', 'receiver_address': '路1号', 'logistics_no': 'SF1', 'pay_account': 'a@x', 'buyer_message': '快发',"
        + " 'cs_remark': '', 'print_remark': '', 'invoice_content': ''}";

    [Fact]
    public void TradeQuerySendsTheChosenStatusesAndShowsAClickedRowInTheMidBar()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Settings + "'sales.TradeQuery.query': [" + Trade + "],"
            + " 'sales.TradeQuery.getLogisticsNum': {'json_value': '1'}, 'sales.TradeQuery.getRefundNum': {'json_value': '0'}}}"), "open TradeQueryWindow",
            "set [qp=trade_status] 30,55", "click #btn_search", "click #trade_list>tr[rec_id=11]", "dump #mid_bar", "dump #buyer_message", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The statuses typed as 30,55 go out unchanged as the query's first argument.
        Assert.Contains("CALL sales.TradeQuery.query [\"30,55\",", output);
        Assert.Contains("edit[field=trade_no] \"JY11\"", output);
        Assert.Contains("edit[field=src_tids] \"T1\"", output);
        // The address shown is the area, a space, then the street: 北京 朝阳区 followed by 路1号.
        Assert.Contains("edit[field=receiver_address][data-tmp_area=北京 朝阳区] \"北京 朝阳区 路1号\"", output);
        Assert.Contains("edit[field=logistics_no] \"SF1\"", output);
        Assert.Contains("div#buyer_message \"快发\"", output);
    }

    [Fact]
    public void APartlyFailedCheckShowsItsFailureList()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Settings + "'sales.TradeCheck.query': [" + Trade + ", {'rec_id': 12, 'trade_id': 12, 'trade_no': 'JY12'}],"
            + " 'sales.TradeCheck.check': [{'order_id': 12, 'order_no': 'JY12', 'error': '库存不足'}]}}"), "open TradeCheckWindow", "click #btn_search",
            "check #trade_list>tr[rec_id=11]", "check #trade_list>tr[rec_id=12]", "click #mnu_check", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Both checked ids go in one JSON array, with null as the second argument.
        Assert.Contains("CALL sales.TradeCheck.check [\"[11,12]\",null]", output);
        Assert.Contains("OPEN ErrorListWindow", output);
        // Only row 12, the one the check stub reports, appears in the failure list with its order
        // number and error.
        Assert.Contains("tr[rec_id=12]\n      td[field=order_no][first] \"JY12\"\n      td[field=error] \"库存不足\"", output);
    }

    [Fact]
    public void TheCheckListsOrdersOfAWarehouseChosenFromTheUsersOwn()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Settings + "'setting.Warehouse.mine': [{'id': 6, 'name': '退货仓'}, {'id': 7, 'name': '二仓'}]}}"),
            "open TradeCheckWindow", "set [qp=warehouse_id] 6", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Warehouse.mine []", output);
        // The chosen warehouse 6 is sent as the string "6" inside the JSON filter.
        Assert.Contains("CALL sales.TradeCheck.query [\"{\\\"warehouse_id\\\":\\\"6\\\"}\",null]", output);
    }
}
