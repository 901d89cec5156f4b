/*
 * Runs the lack-stock gather, pick-zone gather, pre-order list and editor, and the related
 * pre-order picker against canned replies, asserting on the transcript of alerts, server calls and
 * dumped fields. Windows open with JSON arguments such as trade ids, gather type and warehouse id,
 * and those values reappear as arguments of the expected calls. Gather and PreTrades supply the
 * gather rows, zones and one pre-order with two goods lines.
 */
using Xunit;

// Sales pre-trade (sales/pretrade): the lack-stock gathers (selected stock-out orders, their pick
// zones), pre-orders with their detail editor, and the pre-order picker of related orders.
public class SalesBPretradeTests
{
    /// <summary>
    /// Row 31 has no provider (0) and row 32 has provider 6, which decides which rows can become a
    /// purchase order.
    /// </summary>
    const string Gather = @"{'calls': {'wms.stockout.Sales.queryGather': [{'rec_id': 31, 'spec_no': 'A1', 'lack_count': 3, 'provider_id': 0}, {'rec_id': 32, 'spec_no': 'B1', 'lack_count': 2, 'provider_id': 6}],
        'setting.Warehouse.wareHouseExceptWW': [{'id': 2, 'name': '仓B'}], 'setting.WarehousePosition.getZoneList': [{'id': 9, 'name': '备货区1'}, {'id': 10, 'name': '备货区2'}]}}";

    [Fact]
    public void LackStockGatherOfSelectedOrdersMakesPurchaseOrdersOnlyForGoodsWithAProvider()
    {
        // Tries purchase with no row, with row 31 only, then with row 32 added; the later attempts
        // answer the text prompt with 2, which insertPurchase later receives as its first
        // argument.
        var output = HostRunner.Run(HostRunner.Json(Gather), "open SalesPrintLackStockWindow {\"tradeIds\":[1,2],\"type\":1,\"warehouseId\":\"3\"}",
            "click #mnu_purchase_batch", "check #tradegoods_gather > tr[rec_id=31]", "click #mnu_purchase_batch", "set widget 2", "click #btn_ok",
            "check #tradegoods_gather > tr[rec_id=32]", "click #mnu_purchase_batch", "set widget 2", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first argument carries no filter, the second the trade ids and the third the gather
        // type 1.
        Assert.Contains("CALL wms.stockout.Sales.queryGather [\"{\\\"query_params\\\":null}\",\"[1,2]\",1]", output);
        Assert.Contains("> click #mnu_purchase_batch\nALERT 请选择要采购的货品", output);
        // With only row 31 checked, which has no provider, nothing is made.
        Assert.Contains("CLOSE TextInputWindow 1\nALERT 请选择有供应商信息的单品进行采购单生成", output);
        // Rows 31 and 32 are both checked, but only row 32 with provider 6 is sent, its lack of 2
        // as the quantity.
        Assert.Contains("CALL purchase.PurchaseAlarm.insertPurchase [2,\"[{\\\"provider_id\\\":6,\\\"spec_id\\\":32,\\\"num\\\":2.0,\\\"purchase_page\\\":\\\"PreOrderGather\\\"}]\"]", output);
    }

    [Fact]
    public void PickZoneGathersAskForAZoneFirst()
    {
        // Type 2 in the lack-stock window and the separate pick-order gather window both need a
        // zone before searching.
        var output = HostRunner.Run(HostRunner.Json(Gather), "open SalesPrintLackStockWindow {\"tradeIds\":[1,2],\"type\":2,\"warehouseId\":\"3\"}",
            "set [qp=zone_id] 10", "click #btn_search", "close",
            "open PickOrderGatherWindow {\"tradeIds\":[1,2],\"warehouseId\":3}", "set [qp=zone_id] 9", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouse id keeps the string form it had in the open arguments.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [\"3\",3]", output);
        Assert.Contains("CALL wms.stockout.Sales.queryGather [\"{\\\"zone_id\\\":\\\"10\\\",\\\"warehouse_id\\\":\\\"3\\\",\\\"total_num_type\\\":0,\\\"query_params\\\":null}\",\"[1,2]\",2]", output);
        // The pick-order window passes its warehouse id as a number.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [3,2]", output);
        Assert.Contains("CALL wms.stockout.Sales.queryPickZoneGather [9,\"[1,2]\"]", output);
        // With no canned replies and no zone chosen, both windows refuse to search.
        var none = HostRunner.Run("{}", "open PickOrderGatherWindow {\"tradeIds\":[1],\"warehouseId\":3}", "click #btn_search",
            "open SalesPrintLackStockWindow {\"tradeIds\":[1],\"type\":7,\"warehouseId\":\"3\"}", "click #btn_search", "quit");
        Assert.Equal(2, HostRunner.Count(none, "ALERT 请选择货区！"));
        Assert.DoesNotContain("queryPickZoneGather", none);
        Assert.DoesNotContain("queryGather", none);
    }

    /// <summary>
    /// Pre-order 4 is in status 20, and its two lines are 2 of A1 at 10 sold at 8 and 1 of B1 at 5,
    /// so the total is 2 x 8 + 5 = 21; getSysNO supplies YY9 for a new pre-order.
    /// </summary>
    const string PreTrades = @"{'calls': {'sales.PreTrade.query': [{'rec_id': 4, 'pre_trade_id': 4, 'pre_trade_no': 'YY4', 'pre_trade_status': 20, 'shop_id': 1, 'shop_name': '店A', 'warehouse_id': 2, 'warehouse_name': '仓B', 'buyer_nick': 'amy', 'customer_id': 8}],
        'setting.SysNoCfg.getSysNO': [{'json_value': '`YY9`'}], 'setting.Shop.list': [{'id': 1, 'name': '店A'}], 'setting.strategy.ShopWarehouse.get': [{'id': 2, 'name': '仓B'}],
        'sales.PreTrade.get': {'pre_trade_id': 4, 'pre_trade_no': 'YY4', 'shop_id': 1, 'warehouse_id': 2, 'buyer_nick': 'amy', 'receiver_mobile': '138', 'pre_trade_status': 20},
        'sales.PreTrade.getTradeOrder': [{'rec_id': 51, 'spec_no': 'A1', 'goods_name': '杯', 'spec_name': '红', 'num': 2, 'price': 10, 'share_price': 8, 'target_id': 31, 'is_suite': 0, 'gift_type': 0},
            {'rec_id': 52, 'spec_no': 'B1', 'goods_name': '盘', 'spec_name': '蓝', 'num': 1, 'price': 5, 'share_price': 5, 'target_id': 32, 'is_suite': 0, 'gift_type': 0}]}}";

    [Fact]
    public void PreOrdersAreCreatedAndEditedWithTheirGoodsPricesAndDeletions()
    {
        var output = HostRunner.Run(HostRunner.Json(PreTrades), "open PreTradeWindow", "click #btn_new_pre", "dump [field=pre_trade_no]",
            "set #shop_id 1", "set #warehouse_id 2", "set [field=buyer_nick] bob", "click #btn_save",
            "check #pre_trade_list > tr[rec_id=4]", "dblclick #pre_trade_list > tr[rec_id=4]", "dump #total_price",
            "check #spec_select_list > tr[rec_id=52]", "click #btn_del_spec", "set \"#spec_select_list > tr[rec_id=51] [field=share_price]\" 9",
            "dump #spec_select_list > tr[rec_id=51] [field=discount_ratio]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A new pre-order takes its number from the system numbering and shows it read-only.
        Assert.Contains("[field=pre_trade_no][readonly][not_update] = YY9", output);
        Assert.Contains("CALL sales.PreTrade.insert [\"{\\\"shop_id\\\":1,\\\"warehouse_id\\\":2,\\\"buyer_nick\\\":\\\"bob\\\",", output);
        // A new pre-order is sent with an empty goods list; after the success alert the editor
        // closes and the list is queried again.
        Assert.Contains("\\\"customer_id\\\":0,\\\"phoneFrom\\\":null,\\\"phoneFrom_id\\\":0}\",\"[]\"]\nALERT 保存成功！\nCLOSE PreTradeEditWindow 1\nCALL sales.PreTrade.query", output);
        Assert.Contains("span#total_price \"21\"", output);
        // The discount ratio follows the share price: 9 over the price of 10 gives 0.9.
        Assert.Contains("[field=discount_ratio] = 0.9", output);
        Assert.Contains("\\\"phoneFrom\\\":\\\"preTrade\\\",\\\"phoneFrom_id\\\":0}\",\"[{\\\"rec_id\\\":51,\\\"spec_no\\\":\\\"A1\\\",\\\"goods_name\\\":\\\"\\\\u676f\\\",\\\"spec_name\\\":\\\"\\\\u7ea2\\\",\\\"spec_id\\\":31,\\\"spec_type\\\":1,\\\"num\\\":2.0,\\\"price\\\":9.0,\\\"gift_type\\\":0,\\\"remark\\\":\\\"\\\"}]\",\"[52]\"]", output);
    }

    [Fact]
    public void PreOrderInAnotherStateIsShownReadOnlyAndNotSaved()
    {
        // Only the status in the get reply changes to 30, so the editor opens the pre-order
        // outside its editable state.
        var output = HostRunner.Run(HostRunner.Json(PreTrades.Replace("'receiver_mobile': '138', 'pre_trade_status': 20", "'receiver_mobile': '138', 'pre_trade_status': 30")),
            "open PreTradeEditWindow {\"PreTradeId\":4,\"PreTradeStatus\":30}", "dump #div_buttons", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#div_buttons (display:none)", output);
        // Here the reply still says 20 while the window is opened with status 30, and the save is
        // still refused.
        var saved = HostRunner.Run(HostRunner.Json(PreTrades), "open PreTradeEditWindow {\"PreTradeId\":4,\"PreTradeStatus\":30}", "click #btn_save", "quit");
        Assert.Contains("ALERT 预约单处于非编辑状态，不能保存！", saved);
        Assert.DoesNotContain("sales.PreTrade.update", saved);
    }

    [Fact]
    public void RelatedPreOrderIsPickedFromTheDeliveredOnes()
    {
        // PreTradeType 1 is sent with status 30 on every query, and the typed buyer nick joins the
        // second one.
        var output = HostRunner.Run(HostRunner.Json(PreTrades), "open PreTradeWaitListWindow {\"PreTradeType\":1}",
            "set [qp=buyer_nick] amy", "click #btn_search", "check #pre_trade_list > tr[rec_id=4]", "dblclick #pre_trade_list > tr[rec_id=4]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.PreTrade.query [\"{\\\"pre_trade_status\\\":\\\"30\\\",\\\"pre_trade_type\\\":1}\"]", output);
        Assert.Contains("CALL sales.PreTrade.query [\"{\\\"buyer_nick\\\":\\\"amy\\\",\\\"pre_trade_status\\\":\\\"30\\\",\\\"pre_trade_type\\\":1}\"]", output);
        // Double-clicking the row picks it and closes the picker.
        Assert.Contains("> dblclick #pre_trade_list > tr[rec_id=4]\nCLOSE PreTradeWaitListWindow", output);
    }
}
