/*
 * Runs the quick refund stock-in end to end. A logistics-number search loads one refund with one
 * goods row, and a barcode search matches that row through the scan stub's target_id 5. The swap
 * dialog opened from btn_save_swap_goods then copies the goods and has its row's spec dropdown
 * switched to spec 6 before saving. The local config fixes the refund warehouse at 2 and turns off
 * filling the stock-in count. getSpecsByGoods supplies the two options the dropdown lists.
 */
using Xunit;

// The swap goods dialog of the quick refund stock-in (选择换出货品, SmartRefundCreateSwapOrderWindow), which no other test runs.
public class Views43ATests
{
    [Fact]
    public void ASwapOrderSendsTheSpecPickedInItsRowDropdown()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '退货仓'}],
            'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasRight': {'json_value': 'false'},
            'wms.stockin.SmartRefund.findRefundListByLogisticsNo': {'json_value': '[{`customer_id`: 8, `ref_trade_id`: 30, `buyer_nick`: `amy`, `trade_count`: 1, `receiver_mobile`: `138`, `receiver_name`: `Amy`, `raw_cs_remark`: ``, `raw_refund_reason`: ``, `refund_type_info`: `换货`, `shop_name`: `店1`, `tid`: `T100`, `return_logistics_name`: `顺丰`, `reason_id`: 0, `trade_logistics`: 1, `remark`: ``,
                `goods_list`: [{`spec_id`: 5, `refund_num`: 1, `trade_order_id`: 41, `trade_id`: 30, `goods_label`: 0, `spec_no`: `A1`, `goods_name`: `杯子`, `barcode`: `690001`, `spec_remark`: ``, `trade_no`: `JY1`}]}]'},
            'wms.stockin.SmartRefund.getStockNumList': {'json_value': '{}'}, 'wms.stockin.SmartRefund.checkCreate': {'json_value': 'null'},
            'goods.Barcode.scan': [{'target_id': 5, 'type': 1, 'sn_type': 0}],
            'setting.Shop.mine': [{'id': 3, 'name': '店1'}], 'setting.strategy.ShopWarehouse.get': [{'id': 9, 'name': '主仓'}],
            'sales.TradeQuery.get': {'json_value': '{`shop_id`: 3, `warehouse_id`: 9, `customer_id`: 8, `receiver_name`: `Amy`, `receiver_mobile`: `138`}'},
            'aftersales.refund.Refund.getGoodsInfoAdapter': {'goods_no': 'G1', 'goods_name': '杯子', 'price': 15.5, 'spec_code': '', 'merchant_no': 'A1'},
            'goods.GoodsSpec.get': {'goods_id': 2, 'spec_code': 'C6', 'spec_no': 'A6'}, 'goods.GoodsSpec.getSpecsByGoods': [{'id': 5, 'name': '红色'}, {'id': 6, 'name': '蓝色'}]},
            'local': {'config': [{'key': 'smart_refund_warehouse_id', 'value': '2'}, {'key': 'smart_refund_fill_stockin_num', 'value': '0'}]}}"),
            "open SmartRefundStockinWindow", "set #search_value SF123", "click #btn_search", "set #search_value 690001", "click #btn_search",
            "click #btn_save_swap_goods", "click #btn_copy_goods", "click #swapout_list [field=target_id] option[value=6]", "click #btn_save", "quit");
        // With no leading newline, this fails on ERROR anywhere in the transcript, not only at the
        // start of a line as the "\nERROR" checks elsewhere do.
        Assert.DoesNotContain("ERROR", output);
        // The swap row goes out as the spec picked (6) under the name its dropdown shows.
        Assert.Contains("CLOSE SmartRefundCreateSwapOrderWindow 1", output);
        // The picked spec id goes out as the string "6", quoted inside the escaped JSON payload.
        Assert.Contains("\\\"target_id\\\":\\\"6\\\",", output);
        Assert.Contains("\\\"spec_name\\\":\\\"\\\\u84dd\\\\u8272\\\"}]\"", output);
    }
}
