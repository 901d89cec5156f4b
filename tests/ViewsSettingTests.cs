/*
 * Checks that the right-group and carrier-sender settings build their lists from the server's
 * calls and save what is chosen in them.
 */
using Xunit;

// Setting views whose lists of server records are filled from the server's calls: an entry is chosen and sent.
public class ViewsSettingTests
{
    [Fact]
    public void RightGroupsShopsAndWarehousesComeFromTheServerAndTheChosenOnesAreSaved()
    {
        // Group 8 owns shop 3 and warehouse 5. Shop 4 and warehouse 2 are the server's but not the
        // group's.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRightGroup.all': [{'rec_id': 7, 'title': '仓管组'}, {'rec_id': 8, 'title': '财务组'}],
            'setting.EmployeeRightGroup.getAutoAuthByGroupId': {'json_value': '{\'shop_auto_auth\': false, \'warehouse_auto_auth\': false}'},
            'setting.Shop.all': [{'shop_id': 3, 'shop_name': '天猫店'}, {'shop_id': 4, 'shop_name': '京东店'}],
            'setting.Warehouse.all': [{'warehouse_id': 2, 'name': '北仓'}, {'warehouse_id': 5, 'name': '南仓'}],
            'setting.EmployeeRightGroup.getShopList [8]': {'json_value': '[3]'}, 'setting.EmployeeRightGroup.getWarehouseList [8]': {'json_value': '[5]'}}}"),
            "open RightGroupWindow", "set #shop_list 4", "set #right_group 8", "dump #right_group",
            "click #right .strip > [panel=shop]", "dump #shop_list", "click #shop .btn_rsel", "click #btn_save", "close",
            "open RightGroupWindow", "set #warehouse_list 2", "set #right_group 8", "click #right .strip > [panel=warehouse]", "dump #warehouse_list",
            "click #warehouse .btn_sel_all", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.EmployeeRightGroup.all []", output);
        // Choosing group 8 checks its option, which carries the record's fields as data
        // attributes, and loads its auto-authorisation flags.
        Assert.Contains("option[value=8][data-rec_id=8][data-title=财务组] {checked}\n        text \"财务组\"", output);
        Assert.Contains("CALL setting.EmployeeRightGroup.getAutoAuthByGroupId [8]", output);
        // The group's own shops and warehouses are the checked ones among the server's.
        Assert.Contains("option[value=3][data-shop_id=3][data-shop_name=天猫店] {checked}", output);
        Assert.Contains("option[value=2][data-warehouse_id=2][data-name=北仓] \"北仓\"\n    option[value=5][data-warehouse_id=5][data-name=南仓] {checked}", output);
        // Each save sends every listed shop or warehouse as an Item1 and Item2 pair of its id and
        // 0 or 1. Replace turns the backticks into the escaped quotes of that JSON string
        // argument.
        Assert.Contains("CALL setting.EmployeeRightGroup.changeShop [8,\"[{`Item1`:3,`Item2`:1},{`Item1`:4,`Item2`:0}]\"]\nALERT 保存成功！".Replace("`", "\\\""), output);
        Assert.Contains("CALL setting.EmployeeRightGroup.changeWarehouse [8,\"[{`Item1`:2,`Item2`:0},{`Item1`:5,`Item2`:0}]\"]\nALERT 保存成功！".Replace("`", "\\\""), output);
    }

    [Fact]
    public void ACarrierRowAddsItsSenderAddressFromTheShopsNetSiteAddresses()
    {
        // Carrier 7 of shop 3 has one net-site address and a stored sender. The address and sender
        // calls are keyed with their arguments, [7,3] and [7].
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.LogisticsSetting.hasFivePlatformLogisticsSetting': [{'json_value': '2'}],
            'setting.LogisticsSetting.list2': [{'logistics_id': 7, 'shop_id': 3, 'shop_name': '天猫店', 'logistics_name': '顺丰'}],
            'setting.LogisticsSetting.listPlatformShopNetSiteAddress [7,3]': {'json_value': '[{\'key\': \'浙江 杭州 西湖 转塘 一路1号\'}]'},
            'setting.LogisticsSetting.get [7]': {'json_value': '{\'contact\': \'张三\', \'mobile\': \'\'}'}, 'setting.LogisticsSetting.updateSender': {'json_value': 'true'}}}"),
            "open LogisticsNewSettingWindow", "click #new_setting_table_list span[field=add_address]",
            "set [qp=sender_name] 李四", "set [qp=sender_phone] 13900000000", "click #address_info_redio > widget", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The add-address link loads the addresses for the row's carrier and shop before the modal
        // editor opens.
        Assert.Contains("CALL setting.LogisticsSetting.listPlatformShopNetSiteAddress [7,3]\nOPEN EditLogisticsAddressWindow modal", output);
        Assert.Contains("CALL setting.LogisticsSetting.updateSender [7,", output);
        // After a successful update, the editor closes with result 1 and the carrier list is
        // reloaded.
        Assert.Contains("ALERT 修改成功\nCLOSE EditLogisticsAddressWindow 1\nCALL setting.LogisticsSetting.list2", output);
    }
}
