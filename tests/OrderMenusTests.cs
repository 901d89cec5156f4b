using Xunit;

// The order screens' menu items reached from the menu of the list they act on: the trade list's menu (an item and
// a submenu holder's choice, each sending the call its handler makes) and the goods list's menu.
public class OrderMenusTests
{
    const string CheckData = "{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{`sys_open_fenxiao_module`:`0`}'},"
        + " 'sales.TradeCheck.query': [{'rec_id': 21, 'trade_id': 21, 'trade_no': 'JY21', 'shop_id': 3, 'warehouse_id': 2}],"
        + " 'setting.SenderInfo.query': [{'id': 3, 'name': '南仓寄件人'}]}}";

    [Fact]
    public void TheCheckScreensTradeMenuChangesTheCheckedOrdersSenderAndTurnsThemIntoExceptions()
    {
        var output = HostRunner.Run(HostRunner.Json(CheckData),
            "open TradeCheckWindow", "click #btn_search", "check #trade_list>tr[rec_id=21]", "popup #trade_menu",
            "click #trade_menu>li>#mnu_chg_trade_sender>li[value=3]", "click #trade_menu>#mnu_to_exception", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.SenderInfo.query []", output);
        Assert.Contains("CALL sales.TradeEdit.changeTradeSender [30,\"[21]\",3]", output);
        Assert.Contains("CONFIRM 确定将订单转入异常单吗？ -> yes\nCALL sales.TradeEdit.toExceptionTrade [30,\"[21]\"]", output);
    }

    [Fact]
    public void TheCheckScreensGoodsMenuAsksForTheGoodsToHoldResponsible()
    {
        var output = HostRunner.Run(HostRunner.Json(CheckData),
            "open TradeCheckWindow", "click #btn_search", "check #trade_list>tr[rec_id=21]", "popup #goods_menu",
            "click #goods_menu>#mnu_new_goods_held_responsible", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #goods_menu>#mnu_new_goods_held_responsible\nALERT 请选择货品\n", output);
    }
}
