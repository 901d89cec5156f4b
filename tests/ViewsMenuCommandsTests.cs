/*
 * Five runs, one per screen, click context-menu items of a list both with nothing checked and with
 * a row checked. With no row, the handler answers with an alert and no call, which shows as the
 * ALERT line directly after the click. With a row checked, the item opens its dialog or sends its
 * call with that row's id. Confirmations in these transcripts read -> yes unless an answer is
 * queued first.
 */
using Xunit;

// Items of the screens' context menus that their [Command] handlers act on: each is a menu item (li) of the menu
// that its list pops up, as the engine sends its MENU_ITEM_CLICK.
public class ViewsMenuCommandsTests
{
    [Fact]
    public void TheCheckMenuParsesTheChosenTradesRemarksAndTheGoodsMenuRefusesWithoutATradeOrGoods()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{`sys_open_fenxiao_module`:`0`}'},"
            + " 'sales.TradeCheck.query': [{'rec_id': 21, 'trade_id': 21, 'trade_no': 'JY21'}]}}"),
            "open TradeCheckWindow", "click #btn_search", "check #trade_list>tr[rec_id=21]", "answer yes", "answer no", "click #mun_split_remark_to_suborder",
            "click #sales_check_mnu_to_apply", "click #goods_mnu_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.TradeCheck.splitRemarkToSuborder [\"[21]\"]\nCONFIRM 成功解析1条订单，是否立即审核? -> no", output);
        // Each alert comes directly after its click, with no CALL line between them.
        Assert.Contains("> click #sales_check_mnu_to_apply\nALERT 请选择订单\n> click #goods_mnu_delete\nALERT 订单至少要包含一件有效货品\n", output);
    }

    [Fact]
    public void TheQuerysMenusOpenTheCashRefundOfTheChosenTradeAndRefuseWithoutOne()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'sales.RawTrade.getInvalidGoodsCount': {'json_value': '0'},"
            + " 'sales.TradePeriodDelivery.getRefreshTimeTaskCount': {'json_value': '0'}, 'sales.TradeQuery.query': [{'rec_id': 4, 'trade_id': 4, 'trade_no': 'JY4', 'trade_type': 7, 'trade_status': 110}],"
            + " 'sales.TradeQuery.get': [{'buyer_nick': 'bob', 'pay_account': 'p1'}]}}"),
            "open TradeQueryWindow", "click #btn_search", "click #goods_mnu_cash_refund", "click #sales_check_mnu_recompute_gift",
            "click #sales_check_mnu_to_apply", "check #trade_list>tr[rec_id=4]", "click #goods_mnu_cash_refund", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The three items clicked before any row is checked each alert, with nothing between the
        // click and its alert.
        Assert.Contains("> click #goods_mnu_cash_refund\nALERT 请选择订单\n> click #sales_check_mnu_recompute_gift\nALERT 请选择要重新计算赠品的订单！\n"
            + "> click #sales_check_mnu_to_apply\nALERT 请选择订单\n", output);
        // With row 4 checked, the cash refund dialog opens and loads that trade by its id.
        Assert.Contains("OPEN SalesTradeCashRefundWindow modal\nCALL sales.TradeQuery.get [4]", output);
    }

    [Fact]
    public void TheStockDetailsMenusShowTheChosenSpecsPurchasesAndRefuseWithoutARow()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.StockSpec.detailQuery': [{'rec_id': 71, 'spec_id': 71, 'spec_no': 'S71'}]}}"),
            "open StockDetailQueryWindow", "click #btn_search", "click #mnu_set_default_position", "click #mnu_open_api_goods_page",
            "check #stock_spec_list>tr[rec_id=71]", "click #mnu_purchase_detail", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #mnu_set_default_position\nALERT 请选择单品\n> click #mnu_open_api_goods_page\nALERT 请选择线上平台货品\n", output);
        Assert.Contains("OPEN SpecDetailTypeWindow modal", output);
        // The purchase detail call gets a JSON filter that begins with the checked row's spec_id
        // 71.
        Assert.Contains("CALL wms.StockSpec.purchaseDetailBySpecIdAdapter [\"{\\\"spec_id\\\":71,", output);
    }

    [Fact]
    public void TheAlarmListsMenuChangesTheChosenAlarmsInBatch()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.StockSpec.queryAlarm': [{'rec_id': 8, 'spec_id': 81, 'warehouse_id': 2}]}}"),
            "open StockAlarmWindow", "click #btn_search", "wait 500", "click #mnu_batch_chg", "check #stock_alarm_list>tr[rec_id=8]", "click #mnu_batch_chg", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #mnu_batch_chg\nALERT 请选择要批量修改的记录\n", output);
        // The batch change dialog loads by the alarm row's rec_id 8, not by its spec_id 81.
        Assert.Contains("OPEN SpecAlarmBatchChgWindow modal\nCALL wms.StockSpec.getAlarmAdapter [8]", output);
    }

    [Fact]
    public void TheCooperationMenuEditsTheChosenCooperation()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'sales.jit.JitApiGoods.getCooperation': [{'rec_id': 9, 'cooperation_no': 'C9'}]}}"),
            "open JitCooperationDetailWindow", "click #btn_chg", "check #cooperation_list>tr[rec_id=9]", "click #btn_chg", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // With no cooperation checked the edit button alerts. Once row 9 is checked, the same
        // click opens the edit dialog.
        Assert.Contains("> click #btn_chg\nALERT 请选择常态\n", output);
        Assert.Contains("OPEN JitCooperationEditWindow modal", output);
    }
}
