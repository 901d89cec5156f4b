/*
 * Covers the trade and goods change submenus on the check screen and the query screen, each run
 * against stubbed lists. The value of a clicked li becomes the id argument of the change call,
 * placed after the checked trade ids. Items clicked with no trade or goods checked end in an alert
 * instead.
 */
using Xunit;

// The order screens' change submenus: items of a submenu of the trade (or goods) menu, filled from the server's lists
// (delay_fill) or by the screen itself, the chosen item's value sent with the change.
public class ViewsOrderSubmenusTests
{
    /// <summary>
    /// Shared by the three check-screen runs. It holds one trade row with shop 3 and warehouse 2,
    /// plus the lists the warehouse, logistics, flag, salesman, package and responsibility-model
    /// submenus are filled from. Each li value the tests click matches an id in one of these lists.
    /// </summary>
    const string CheckData = "{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`sys_open_fenxiao_module`:`0`}'},"
        + " 'sales.TradeCheck.query': [{'rec_id': 21, 'trade_id': 21, 'trade_no': 'JY21', 'shop_id': 3, 'warehouse_id': 2}],"
        + " 'setting.EmployeeRights.hasRight': {'json_value': 'true'}, 'setting.Warehouse.mine': [{'id': 5, 'name': '北仓'}, {'id': 6, 'name': '南仓'}],"
        + " 'setting.Logistics.salesList': [{'id': 8, 'name': '顺丰'}], 'setting.Logistics.mine': [{'id': 16, 'name': '韵达'}],"
        + " 'setting.strategy.ShopWarehouse.get': [{'warehouse_id': 7, 'name': '店仓'}],"
        + " 'setting.Warehouse.getWarehouseBindLogisticsList': [{'logistics_id': 9, 'logistics_name': '圆通'}],"
        + " 'setting.CommonFlag.queryByClass': [{'id': 4, 'name': '红旗'}], 'setting.Employee.allPerson': [{'id': 12, 'fullname': 'amy'}],"
        + " 'goods.Goods.allPackage': [{'id': 15, 'name': '箱A'}],"
        + " 'oa.HeldResponsibleModel.getModelByType': [{'id': 33, 'name': '破损'}]}}";

    [Fact]
    public void TheCheckScreenChangesTheOrdersWarehouseAndLogisticsFromTheListsItsMenuShows()
    {
        // The script pops up the trade menu and its warehouse-and-logistics submenu before
        // clicking the items inside them.
        var output = HostRunner.Run(HostRunner.Json(CheckData),
            "open TradeCheckWindow", "click #btn_search", "check #trade_list>tr[rec_id=21]", "popup #trade_menu", "popup #mnu_chg_warehouse_logistics",
            "click #mnu_chg_warehouse>li[value=6]", "click #mnu_chg_personal_warehouse>li[value=5]", "click #mnu_chg_shop_to_warehouse li[value=7]",
            "click #mnu_chg_logistics>li[value=8]", "click #mnu_chg_personal_logistics>li[value=16]", "click #mnu_warehouse_logistics_list>li[value=9]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The shop-to-warehouse list is asked for with the checked row's shop_id 3. The
        // bound-logistics list is asked for with its warehouse_id 2 followed by 1.
        Assert.Contains("CALL setting.strategy.ShopWarehouse.get [3]", output);
        Assert.Contains("CALL setting.Warehouse.getWarehouseBindLogisticsList [2,1]", output);
        // Every check-screen change leads with 30, then the checked ids as a JSON array string,
        // then the chosen id, with a trailing 0 where shown.
        Assert.Contains("CONFIRM 确定修改订单的仓库吗？ -> yes\nCALL sales.TradeEdit.changeWarehouse [30,\"[21]\",6,0]", output);
        // Personal warehouse 5 and shop warehouse 7 go through the same changeWarehouse call as 6;
        // only the id differs.
        Assert.Contains("CALL sales.TradeEdit.changeWarehouse [30,\"[21]\",5,0]", output);
        Assert.Contains("CALL sales.TradeEdit.changeWarehouse [30,\"[21]\",7,0]", output);
        Assert.Contains("CONFIRM 确定修改订单物流方式吗？ -> yes\nCALL sales.TradeEdit.changeLogistics [30,\"[21]\",8,0]", output);
        // Logistics 16 from the user's own list uses changeToMyLogistics. Logistics 9 from the
        // warehouse's bound list uses plain changeLogistics, like 8.
        Assert.Contains("CALL sales.TradeEdit.changeToMyLogistics [30,\"[21]\",16,0]", output);
        Assert.Contains("CALL sales.TradeEdit.changeLogistics [30,\"[21]\",9,0]", output);
    }

    [Fact]
    public void TheCheckScreenChangesTheOrdersFlagSalesmanPackageAndSuitePrintFromItsSubmenus()
    {
        var output = HostRunner.Run(HostRunner.Json(CheckData),
            "open TradeCheckWindow", "click #btn_search", "check #trade_list>tr[rec_id=21]", "click #mnu_chg_flag>li[value=4]",
            "click #mnu_chg_salesman>li[value=12]", "click #mnu_chg_trade_package>li[value=15]", "click #mnu_goods_batch_change_print>li[value=2]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The flag list is asked for with the class "1" as a string.
        Assert.Contains("CALL setting.CommonFlag.queryByClass [\"1\"]", output);
        Assert.Contains("CALL sales.TradeEdit.changeFlag [30,\"[21]\",4]", output);
        Assert.Contains("CALL sales.TradeEdit.changeSalesman [30,\"[21]\",12]", output);
        Assert.Contains("CALL sales.TradeEdit.changeTradePackage [30,\"[21]\",15]", output);
        // The print mode 2 is followed by an empty string argument.
        Assert.Contains("CALL sales.TradeEdit.batchChangeSuitePrintMode [30,\"[21]\",2,\"\"]", output);
    }

    [Fact]
    public void TheCheckScreensModelAndPrintSubmenusRefuseWithoutAnOrderOrGoods()
    {
        // No row is checked in this run, so each of the four items refuses.
        var output = HostRunner.Run(HostRunner.Json(CheckData),
            "open TradeCheckWindow", "click #btn_search", "click #mnu_held_responsible_model>li[value=33]", "click #mnu_goods_batch_change_print>li[value=0]",
            "click #mnu_goods_change_print>li[value=1]", "click #mnu_goods_held_responsible_model>li[value=33]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The responsibility-model submenu still fetches its list before the alert, and each later
        // alert follows its own click.
        Assert.Contains("CALL oa.HeldResponsibleModel.getModelByType []\nALERT 请选择订单\n> click #mnu_goods_batch_change_print>li[value=0]\n"
            + "ALERT 请选择要进行修改组合装打印方式的的订单！\n> click #mnu_goods_change_print>li[value=1]\nALERT 请选择要更改的未退款组合装货品\n"
            + "> click #mnu_goods_held_responsible_model>li[value=33]\nALERT 请选择货品\n", output);
    }

    [Fact]
    public void TheQueryScreenChangesTheOrdersWarehouseThroughItsOwnCallAndRefusesWithoutAnOrder()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'sales.RawTrade.getInvalidGoodsCount': {'json_value': '0'},"
            + " 'sales.TradePeriodDelivery.getRefreshTimeTaskCount': {'json_value': '0'}, 'setting.Warehouse.mine': [{'id': 6, 'name': '南仓'}],"
            + " 'sales.TradeQuery.query': [{'rec_id': 4, 'trade_id': 4, 'trade_no': 'JY4', 'trade_status': 30, 'new_trade_label': '0'}], 'setting.CommonFlag.queryByClass': [{'id': 4, 'name': '红旗'}]}}"),
            "open TradeQueryWindow", "click #btn_search", "click #mnu_chg_warehouse>li[value=6]", "check #trade_list>tr[rec_id=4]", "popup #trade_menu",
            "click #mnu_chg_warehouse>li[value=6]", "set #trade_flag 4", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouse list is fetched even though the first click, made with no row checked,
        // ends in an alert.
        Assert.Contains("CALL setting.Warehouse.mine []\nALERT 请选择订单\n", output);
        // The query screen uses changeAutoWmsWarehouse and leads with 21, where the check screen
        // leads with 30.
        Assert.Contains("CONFIRM 确定修改订单的仓库吗？ -> yes\nCALL sales.TradeEdit.changeAutoWmsWarehouse [21,\"[4]\",6,0]", output);
        // Setting the flag field with row 4 checked sends changeFlag with 0 first and flag id 4
        // last.
        Assert.Contains("CALL sales.TradeEdit.changeFlag [0,\"[4]\",4]", output);
    }
}
