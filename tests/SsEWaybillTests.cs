/*
 * Covers three windows. The raw parent waybill window fills waybill numbers for checked stockouts.
 * The recipient parent waybill window groups stockouts by shop and receiver before asking. The
 * right-click re-pick window regroups stockout ids into a wave in a chosen zone. Each test checks
 * the request sent, or the refusal that stops it.
 */
using Xunit;

// Sales stock-out (ss-e): parent/child waybills per original order and per recipient, and the
// right-click regrouping of stockouts into a new picking wave.
public class SsEWaybillTests
{
    /// <summary>
    /// Carrier 5 has a nonzero ebill_api and carrier 6 has 0. The tests show 5 allowed and 6
    /// refused for parent/child waybills.
    /// </summary>
    const string Logistics = "'setting.Logistics.salesAll': [{'id': 5, 'logistics_name': '顺丰', 'ebill_api': 2}, {'id': 6, 'logistics_name': '邮政', 'ebill_api': 0}]";

    [Fact]
    public void RawParentWaybillsAreAskedForCheckedRowsAndFilledIn()
    {
        // Row 11 has no waybill and row 12 already has SF9. Only row 11 is checked and sent, as
        // its tid and stockout id, with carrier 5.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Logistics + @",
            'wms.stockout.Sales.getRawParentTradeList': [{'rec_id': 11, 'src_tids': 'T11', 'stockout_logistics_no': ''}, {'rec_id': 12, 'src_tids': 'T12', 'stockout_logistics_no': 'SF9'}],
            'wms.stockout.Sales.getRawParentWaybill': {'json_value': '{`order_id_no_pairs`: [{`order_id`: 11, `order_no`: `SF100`}], `error_messages`: []}'}}}"),
            "open StockSalesRawParentWaybillWindow {\"orders\": [11, 12], \"logisticsId\": 5}", "check #trade_list > tr[rec_id=11]", "click #btn_fill",
            "dump #trade_list > tr[rec_id=11]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stockout.Sales.getRawParentTradeList [\"[11,12]\"]", output);
        Assert.Contains("CALL wms.stockout.Sales.getRawParentWaybill [\"[{\\\"tid\\\":\\\"T11\\\",\\\"stockout_id\\\":11}]\",5]", output);
        Assert.Contains("ALERT 获取成功", output);
        Assert.Contains("td[field=stockout_logistics_no] \"SF100\"", output);
        // A filled row is left checked, disabled and grey, so it cannot be sent again.
        Assert.Contains("{checked,disabled} (background:gray)", output);
    }

    [Fact]
    public void RawParentWaybillsRefuseNoRowsNumberedRowsAndLogisticsWithoutThem()
    {
        // Three refusals in order: filling with nothing checked, filling with the numbered row 12
        // checked, and, in a second window on carrier 6, filling a row whose carrier has no
        // parent/child support.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Logistics + @",
            'wms.stockout.Sales.getRawParentTradeList': [{'rec_id': 11, 'src_tids': 'T11', 'stockout_logistics_no': ''}, {'rec_id': 12, 'src_tids': 'T12', 'stockout_logistics_no': 'SF9'}]}}"),
            "open StockSalesRawParentWaybillWindow {\"orders\": [11, 12], \"logisticsId\": 5}", "click #btn_fill",
            "check #trade_list > tr[rec_id=12]", "click #btn_fill", "close",
            "open StockSalesRawParentWaybillWindow {\"orders\": [11], \"logisticsId\": 6}", "check #trade_list > tr[rec_id=11]", "click #btn_fill", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 选择单据的数量不能小于1", output);
        Assert.Contains("ALERT 不允许勾选已经获取过物流的订单", output);
        Assert.Contains("ALERT 该单据所选物流不支持子母单业务", output);
        Assert.DoesNotContain("CALL wms.stockout.Sales.getRawParentWaybill ", output);
    }

    [Fact]
    public void RecipientParentWaybillsGroupRowsByShopAndTrimmedReceiverAndListErrors()
    {
        // Rows 11 and 12 differ only by a trailing space in the name and a leading space in the
        // address, so after trimming they form one group of shop 3. Row 13 has the same receiver
        // but shop 4 and forms its own group.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Logistics + @",
            'wms.stockout.waybill.SubParentWaybill.getRecipientParentTradeList': [{'rec_id': 11, 'stockout_id': 11, 'shop_id': 3, 'receiver_name': '李 ', 'receiver_address': '路5', 'stockout_logistics_no': ''},
                {'rec_id': 12, 'stockout_id': 12, 'shop_id': 3, 'receiver_name': '李', 'receiver_address': ' 路5', 'stockout_logistics_no': ''}, {'rec_id': 13, 'stockout_id': 13, 'shop_id': 4, 'receiver_name': '李', 'receiver_address': '路5', 'stockout_logistics_no': ''}],
            'wms.stockout.waybill.SubParentWaybill.getRecipientParentWaybill': {'json_value': '{`order_id_no_pairs`: [{`order_id`: 13, `order_no`: `SF7`}], `error_messages`: [{`no`: `T11`, `error`: `超重`}]}'}}}"),
            "open StockSalesRecipientParentWaybillWindow {\"orders\": [11, 12, 13], \"logisticsId\": 5, \"warehouseId\": 2}", "click #btn_fill", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Groups are sent as shop id to stockout ids, followed by carrier 5 and warehouse 2.
        Assert.Contains("CALL wms.stockout.waybill.SubParentWaybill.getRecipientParentWaybill [\"[{\\\"3\\\":[11,12]},{\\\"4\\\":[13]}]\",5,2,3]", output);
        // Any error message opens the error list, and no success alert is shown, even though order
        // 13 got SF7.
        Assert.Contains("OPEN ErrorListWindow", output);
        Assert.Contains("\"超重\"", output);
        Assert.DoesNotContain("ALERT 获取成功", output);
    }

    [Fact]
    public void RecipientParentWaybillsRefuseNumberedRows()
    {
        // Even a single row that already has a waybill blocks the whole request.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Logistics + @",
            'wms.stockout.waybill.SubParentWaybill.getRecipientParentTradeList': [{'rec_id': 11, 'stockout_id': 11, 'shop_id': 3, 'receiver_name': '李', 'receiver_address': '路5', 'stockout_logistics_no': 'SF1'}]}}"),
            "open StockSalesRecipientParentWaybillWindow {\"orders\": [11], \"logisticsId\": 5, \"warehouseId\": 2}", "click #btn_fill", "quit");
        Assert.Contains("ALERT 不允许已经获取物流单号的订单再次获取子母单号", output);
        Assert.DoesNotContain("CALL wms.stockout.waybill.SubParentWaybill.getRecipientParentWaybill", output);
    }

    [Fact]
    public void RePickRegroupsStockoutsInTheChosenZoneAndNeedsAZone()
    {
        // Zones are canned only for warehouse 2, so confirming on warehouse 4 finds no zone and
        // must alert. On warehouse 2, zone 8 is used with radio value 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}, {'id': 4, 'name': '分仓'}],
            'setting.WarehousePosition.getZoneListByTypes [2,\""[2,3,6]\""]': [{'id': 8, 'name': 'A区'}],
            'wms.stockout.Sales.createdPickOrderForRePickRightClick': {'json_value': '{`error_list`: [], `pick_no`: `BC01`}'}}}"),
            "open StockSalesRePickWindow {\"stockoutIds\": [11, 12]}", "set [qp=warehouse_id] 4", "click #btn_confirm",
            "set [qp=warehouse_id] 2", "click widget[type=radio][value=1]", "click #btn_confirm", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择货区", output);
        Assert.Contains("CALL wms.stockout.Sales.createdPickOrderForRePickRightClick [2,\"[11,12]\",0,8,1]", output);
        // An empty error list gives the success alert with the new wave number and closes the
        // window.
        Assert.Contains("ALERT 重组波次成功，波次号：BC01", output);
        Assert.Contains("CLOSE StockSalesRePickWindow", output);
    }
}
