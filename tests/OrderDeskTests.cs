/*
 * Drives the stock-out order screen through one scripted session and checks its trace. A row click
 * fills the mid bar and the detail tab from the queried order. A flag change asks for confirmation
 * before a single chgFlag call that covers every marked order.
 */
using Xunit;

// The order desk (单据处理, StockSalesPrintWindow): a clicked order shows its details in the mid bar and the detail
// tab, and a stock-out flag from the server's list is set on the checked orders from the menu and the select.
public class OrderDeskTests
{
    /// <summary>
    /// Order 81 has full receiver and source fields while 82 has few, so only 81's details are
    /// checked; flag 3 is the only flag the select can offer.
    /// </summary>
    const string Data = "{'local': {'config': [{'key': 'stock_sales_first_open_changed_menu_bar', 'value': '0'}]},"
        + " 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Warehouse.mine': [{'id': 1, 'name': '仓A'}],"
        + " 'wms.stockout.Sales.query': [{'rec_id': 81, 'trade_id': 601, 'src_order_id': 601, 'stockout_no': 'CK81', 'src_order_no': 'JY601', 'src_tids': 'T601',"
        + " 'buyer_nick': 'bob', 'receiver_name': 'Bob', 'receiver_area': 'ZJ HZ', 'receiver_address': 'Rd 1', 'logistics_no': 'SF1', 'warehouse_id': 1},"
        + " {'rec_id': 82, 'trade_id': 602, 'stockout_no': 'CK82', 'src_order_no': 'JY602', 'buyer_nick': 'amy', 'receiver_area': 'SH', 'warehouse_id': 1}],"
        + " 'setting.CommonFlag.queryByClass': [{'id': 3, 'name': '加急'}]}}";

    [Fact]
    public void AClickedOrderShowsItsDetailsAndAFlagIsSetOnTheCheckedOrders()
    {
        // answer no declines only the next confirmation, so the menu attempt is refused and the
        // later change through the select is accepted.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockSalesPrintWindow", "wait 200", "click #trade_list>tr[rec_id=81]",
            "dump #mid_bar>div", "dump #trade_detail", "check #trade_list>tr[rec_id=82]", "answer no", "click #flag_list>li[value=3]",
            "set #stockout_flag 3", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("edit[field=src_order_no][readonly] {readonly} \"JY601\"\n    edit[field=src_tids][readonly] {readonly} \"T601\"", output);
        // The address field joins receiver_area and receiver_address with a space: ZJ HZ and Rd 1
        // give ZJ HZ Rd 1.
        Assert.Contains("widget[type=text][field=receiver_address][readonly] = ZJ HZ Rd 1 {readonly}", output);
        Assert.Contains("input[type=text]#buyer_nick[field=buyer_nick][readonly] = bob {readonly}", output);
        Assert.Contains("option[value=3][data-id=3][data-name=加急] \"加急\"", output);
        // The id list holds both the clicked row 81 and the checked row 82.
        Assert.Contains("CONFIRM 确定修改出库单标记吗？ -> no\n> set #stockout_flag 3\nCONFIRM 确定修改出库单标记吗？ -> yes\n"
            + "CALL wms.stockout.Sales.chgFlag [\"[81,82]\",3]", output);
        // A single chgFlag call proves that the declined menu attempt sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Sales.chgFlag"));
    }
}
