/*
 * Four tests each fill a select, tree or menu and then act on it. Each asserts that the resulting
 * call carries the item the user chose, alongside the items the fill had to keep.
 */
using Xunit;

// The stand-in host's selects, trees and menus that the program or the server fills: a select the program binds keeps its list,
// a check-box tree keeps its checks when an item is clicked, a tree's filled rows go under its root, a menu lists the server's rows.
public class HostMenusAndTreesTests
{
    [Fact]
    public void ATransferToAWarehouseOfTheProgramsOwnListKeepsThatList()
    {
        // stock_transfer_to_warehouse_all 1 brings in transferList, whose warehouse 9 is missing
        // from mine. Warehouse 9 still reaching create shows that the select kept the program's
        // own list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{`stock_transfer_to_warehouse_all`:`1`}'},
            'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},
            'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}], 'setting.Warehouse.transferList': [{'id': 1, 'name': '仓库1'}, {'id': 9, 'name': '外仓9'}],
            'setting.Warehouse.getSimple': {'rec_id': 1, 'type': 1, 'contact': 'Li', 'mobile': '138', 'address': 'A1', 'province': 'P', 'city': 'C', 'district': 'D'},
            'wms.stocktransfer.Edit.queryBySpec': [{'rec_id': 1, 'spec_id': 11, 'spec_no': 'S11', 'stock_num': 5, 'avaliable_num': 5, 'available_send_num': 5,
            'position_available_num': 5, 'unit_ratio': 1, 'defect': 0, 'batch_id': 0, 'unit_name': '无'}], 'wms.stocktransfer.Edit.create': {'json_value': '77'}}}"),
            "open StockTransferWindow", "set #from_warehouse_id 1", "set #to_warehouse_id 9", "check #stock_goods_list>tr[rec_id=1]", "click #btn_add",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Warehouse.transferList []", output);
        Assert.Contains("CALL wms.stocktransfer.Edit.create [\"{\\\"mode\\\":0,\\\"from_warehouse_id\\\":1,\\\"to_warehouse_id\\\":9,", output);
    }

    [Fact]
    public void ACityClickedToShowItsDistrictsLeavesTheOtherChecksAndBothAreSaved()
    {
        // City 3201 is checked whole, and 3301 is only clicked to show its districts. District
        // 330106 is then checked, and the save sends one insert per checked place.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'province': [{'province_id': 32, 'name': '江苏'}, {'province_id': 33, 'name': '浙江'}],
            'city': [{'city_id': 3201, 'name': '南京', 'province_id': 32}, {'city_id': 3301, 'name': '杭州', 'province_id': 33}],
            'district': [{'district_id': 330102, 'name': '上城', 'city_id': 3301}, {'district_id': 330106, 'name': '西湖', 'city_id': 3301}]},
            'calls': {'setting.strategy.ColdChainPackage.getReceiverArea': [{'rec_id': 3, 'option_name': '江浙'}],
            'setting.strategy.TradeReceiverArea.insert': {'json_value': '3'}}}"),
            "open PackageForColdChainWindow", "click #btn_add", "click #btn_set_receiver_district", "check #area_tree option[value=3201]",
            "click #area_tree option[value=3301]", "check #area_tree option[value=330106]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A whole city is saved with district_id 0.
        Assert.Contains("CALL setting.strategy.TradeReceiverArea.insert [\"{\\\"option_id\\\":3,\\\"province_id\\\":32,\\\"city_id\\\":3201,\\\"district_id\\\":0,", output);
        Assert.Contains("CALL setting.strategy.TradeReceiverArea.insert [\"{\\\"option_id\\\":3,\\\"province_id\\\":33,\\\"city_id\\\":3301,\\\"district_id\\\":330106,", output);
        // Exactly two inserts, so the click on 3301 added no entry of its own.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.TradeReceiverArea.insert"));
    }

    [Fact]
    public void ALoadedRightGroupIsRenamedAndDeleted()
    {
        // Group 8 is renamed through the option's edit text and Enter, and then group 7 is
        // deleted. Both ids come from the options filled by all.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRightGroup.all': [{'rec_id': 7, 'title': '仓管组'}, {'rec_id': 8, 'title': '财务组'}],
            'setting.EmployeeRightGroup.getAutoAuthByGroupId': {'json_value': '{`shop_auto_auth`: false, `warehouse_auto_auth`: false}'}}}"),
            "open RightGroupWindow", "click #right_group option[value=8]", "click #btn_chg_group", "set option[edit]>text 财务二组", "key option[edit]>text Enter",
            "click #right_group option[value=7]", "click #btn_del_group", "dump #right_group", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The new title is the text typed into the edited option.
        Assert.Contains("CALL setting.EmployeeRightGroup.update [8,\"财务二组\",-1]", output);
        Assert.Contains("CALL setting.EmployeeRightGroup.delete [7]\nALERT 删除成功", output);
        // Searching from the echoed dump command looks only at the list printed after the delete,
        // not at the earlier transcript.
        Assert.DoesNotContain("仓管组\"", output.Substring(output.IndexOf("> dump")));
    }

    [Fact]
    public void AMenuThatNamesItsCallListsTheServersRowsAndTheClickedOneIsSent()
    {
        // The menu is filled from getStockoutLabel. attr_key becomes each item's value, and every
        // column is kept as a data-* attribute, as the dump shows.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '二仓'}],
            'setting.WarehousePosition.getZoneList': [{'id': 4, 'name': '备货区'}],
            'setting.CustomAttr.getStockoutLabel': [{'attr_key': 1, 'attr_name': '易碎'}, {'attr_key': 2, 'attr_name': '加急'}],
            'setting.CommonFlag.queryPositionStockoutOrderlabels': [{'rec_id': 8, 'position_no': 'A-2', 'labels': ''}]}}"),
            "open PositionStockoutOrderLabelsWindow", "set [qp=warehouse_id] 2", "set [qp=zone_id] 4", "check #position_list>tr[rec_id=8]",
            "popup #position_menu", "dump #mnu_add_label", "click #mnu_add_label > li[value=2]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("li[value=1][data-attr_key=1][data-attr_name=易碎] \"易碎\"", output);
        // With position 8 checked, clicking item 2 saves labels [2] for position_id 8, in place of
        // its empty labels.
        Assert.Contains("CALL setting.CommonFlag.savePositionStockoutOrderlabels [\"[{\\\"labels\\\":[2],\\\"position_id\\\":8}]\"]", output);
    }
}
