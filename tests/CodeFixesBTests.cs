/*
 * Checks screens that must carry a chosen value into what they send or show, each driven by
 * scripted user steps against canned replies. Every test gives HostRunner.Json a single-quoted
 * config of server replies, sometimes with local config, provinces or host returns. It then runs
 * one window through clicks, checks and sets. The transcript is matched for exact CALL arguments,
 * dumped elements, or their absence. Many assertions pin a call's JSON down to key order, escaping
 * and whether a value is a string or a number, so changing any of these breaks them.
 */
using Xunit;

// Screens whose code read a value under another name or in another form than it was kept: the rights save, the
// store goods, the receiver areas, the virtual stock and lack filters, the restrict rule's resellers, the purchase
// order logistics, apply and provider goods, the production order's producer, the spec generator, the carrier
// change's cancel and the video settings' first camera.
public class CodeFixesBTests
{
    [Fact]
    public void EmployeeRightsCanBeSavedOnceARightChangesAfterAnEmployeeIsClicked()
    {
        // Only employee 3 is listed, and its auto-auth reply is a JSON object carried as a string
        // inside json_value.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Employee.query': [{'rec_id': 3, 'employee_no': 'E3', 'shortname': 'amy'}],
            'setting.Employee.getAutoAuthByEmpId': {'json_value': '{`shop_auto_auth`: false, `warehouse_auto_auth`: false}'}}}"),
            "open EmployeeRightWindow", "click #employee_list tr[rec_id=3]", "dump #btn_save", "click #field_list option[value=1]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Right after the employee click, save is still disabled; only the field option click may
        // enable it.
        Assert.Contains("button#btn_save {disabled}", output);
        // The save must reach changeFieldRight for employee 3 straight after the click, and then
        // report success.
        Assert.Contains("> click #btn_save\nCALL setting.EmployeeRights.changeFieldRight [3,2,127]\nALERT 保存成功！", output);
    }

    [Fact]
    public void OuterCodeMapListsTheClickedStoresGoodsAndDeletesTheChosenOnes()
    {
        // Map row 5 belongs to shop 12, and two goods, 71 and 72, come back for it.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.OuterCodeMap.query': [{'rec_id': 5, 'outer_code': 'M01', 'shop_id': 12}],
            'setting.OuterCodeMap.queryGoods': [{'rec_id': 71, 'goods_no': 'G71'}, {'rec_id': 72, 'goods_no': 'G72'}]}}"),
            "open OuterCodeMapWindow 0", "click #outer_code_list > tr[rec_id=5]", "check #store_goods_detail > tr[rec_id=72]", "click #btn_delete_goods", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Clicking the row lists its goods by the map id 5 and the row's own shop_id 12.
        Assert.Contains("> click #outer_code_list > tr[rec_id=5]\nCALL setting.OuterCodeMap.queryGoods [5,12]", output);
        // Only checked goods are deleted: shop 12 and a JSON array holding just 72.
        Assert.Contains("CALL setting.OuterCodeMap.deleteGoods [12,\"[72]\"]", output);
    }

    [Fact]
    public void ACheckedReceiverAreaIsSavedWithItsTypeAndProvince()
    {
        // Provinces come from local data, and the server's level list already holds province 1
        // before province 2 is checked.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'province': [{'province_id': 1, 'name': '浙江'}, {'province_id': 2, 'name': '江苏'}]},
            'calls': {'setting.strategy.TradeReceiverAreaHandle.getLevel': [{'province_id': 1, 'city_id': 0, 'level': 1}]}}"),
            "open TradeReceiverAreaWindow", "check #area_tree option[value=2]", "click #btn_save", "quit");
        // The insert sends a single four-item tuple whose second item is the checked province 2,
        // followed by the success alert.
        Assert.Contains("CALL setting.strategy.TradeReceiverAreaHandle.insert [{\"Item1\":1,\"Item2\":2,\"Item3\":0,\"Item4\":0}]\nALERT 保存成功", output);
    }

    [Fact]
    public void FiltersKeepTheChosenWarehouseAndTheCallersShop()
    {
        // The window opens on spec 5 with virtual warehouse 7 and system warehouse 1; the script
        // then picks warehouse 2 and virtual warehouse 8.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'goods.GoodsSpec.get': {'json_value': '{`spec_no`: `S1`, `goods_no`: `G1`, `spec_code`: ``, `goods_name`: `杯`, `spec_name`: `大`}'},
            'setting.Warehouse.virtualWarehouseCorrEntity': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}],
            'setting.strategy.VirtualWarehouse.warehouseQuery': [{'id': 7, 'name': '虚一'}, {'id': 8, 'name': '虚二'}]}}"),
            "open VirtualStockChangeWindow {\"specId\": 5, \"virWarehouseId\": 7, \"sysWarehouseId\": 1}", "click #warehouse_list option[value=2]",
            "click #vir_warehouse_list option[value=8]", "quit");
        // Choosing virtual warehouse 8 reloads its linked warehouses, then queries history with 8
        // and with the warehouse 2 chosen earlier, both as strings.
        Assert.Contains("CALL setting.Warehouse.virtualWarehouseCorrEntity [8]\nCALL setting.strategy.VirtualWarehouse.changeHistoryQuery [\"{\\\"virtual_warehouse_id\\\":\\\"8\\\",\\\"warehouse_id\\\":\\\"2\\\",", output);

        // A separate run checks the lack detail screen on its own config.
        output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 12, 'name': '北店'}, {'id': 13, 'name': '南店'}]}}"),
            "open LackTradeDetailWindow {\"shop_id\": 12}", "quit");
        // The shop_id given at open, 12, is sent as a string beside operator_id 1.
        Assert.Contains("CALL statistic.StaTradeGatherLack.getLackTradeDetail [\"{\\\"shop_id\\\":\\\"12\\\",\\\"operator_id\\\":1}\"]", output);
    }

    [Fact]
    public void AnEditedRestrictRuleShowsAndKeepsItsResellers()
    {
        // The rule holds resellers F30 and F32 out of the three listed, and has an empty goods
        // list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'fenxiao.account.FenxiaoRelation.allFenxiaoList': [{'fenxiao_nick_no': 'F30', 'fenxiao_nick_name': '三十'},
            {'fenxiao_nick_no': 'F31', 'fenxiao_nick_name': '三一'}, {'fenxiao_nick_no': 'F32', 'fenxiao_nick_name': '三二'}],
            'fenxiao.goods.InProviderGoods.getRestrictGoodsRule': {'json_value': '{`rule_name`:`A`,`remark`:``,`fenxiao_list`:[{`nick_no`:`F30`,`nick_name`:`三十`},{`nick_no`:`F32`,`nick_name`:`三二`}],`goods_list`:[]}'}}}"),
            "open FenxiaoGoodsRuleEditWindow 6", "dump #fenxiao_list>caption", "click #btn_save", "quit");
        // The caption joins the rule's reseller names with commas.
        Assert.Contains("caption \"三十,三二\"", output);
        Assert.Contains("\"[{\\\"nick_no\\\":\\\"F30\\\",\\\"nick_name\\\":\\\"\\\\u4e09\\\\u5341\\\"},{\\\"nick_no\\\":\\\"F32\\\",", output);
    }

    [Fact]
    public void APurchaseOrdersChosenLogisticsRecordIsDeletedAndChanged()
    {
        // Order 5 has one logistics record, 81, with logistics 4, fee 6 and stock-in RK1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'setting.SysSetting.getBatch': {'json_value': '{}'},
            'purchase.PurchaseOrder.query': [{'rec_id': 5, 'purchase_no': 'CG5', 'status': 40, 'provider_id': 3, 'warehouse_id': 2}],
            'purchase.PurchaseOrder.queryPurchaseLogistics': [{'rec_id': 81, 'logistics_id': 4, 'logistics_no': 'SF81', 'post_fee': '6', 'stockin_nos': 'RK1'}],
            'setting.Logistics.purchaseList': [{'id': 4, 'name': '顺丰'}]}}"),
            "open PurchaseOrderMgrWindow", "click #purchase_order_list > tr[rec_id=5]", "click #bottom_tabs .strip > [panel=purchase_order_logistics]",
            "check #purchase_order_logistics_list > tr[rec_id=81]", "click #btn_del_logistics",
            "check #purchase_order_logistics_list > tr[rec_id=81]", "click #btn_chg_logistics", "click #btn_ok", "quit");
        // Deleting the checked record asks for confirmation, then sends only the record's id.
        Assert.Contains("CONFIRM 确认删除所选物流记录？ -> yes\nCALL purchase.PurchaseOrder.deletePurchaseLogistics [81]", output);
        // Confirming the change dialog unchanged sends the record's own values back, with pay type
        // 0 and rec_id 81: logistics_id as a number and post_fee as a string.
        Assert.Contains("CALL purchase.PurchaseOrder.updatePurchaseLogistics [\"{\\\"logistics_no\\\":\\\"SF81\\\",\\\"logistics_id\\\":4,\\\"stockin_nos\\\":\\\"RK1\\\",\\\"postfee_pay_type\\\":0,\\\"post_fee\\\":\\\"6\\\",\\\"rec_id\\\":81,", output);
    }

    [Fact]
    public void AnOrderMadeFromOneApplyIsCreatedWithTheApplysLines()
    {
        // PurAOrderTests.Base supplies shared replies ahead of the window's own; apply 41 has one
        // line of spec 11 with real_num 4.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {" + PurAOrderTests.Base + @"
            'setting.Employee.allPerson': [{'id': 1, 'name': 'amy'}], 'setting.PurchaseProvider.get': {'logistics_id': 0, 'pay_type': 1},
            'purchase.PurchaseOrder.querySpecInfoAdapter': {'spec_no': 'S11', 'price': '10', 'discount': '1', 'dis_price': '10', 'tax_rate': '0', 'tax_price': '10', 'unit_ratio': '1', 'base_unit_name': '无', 'weight': '0.5'},
            'purchase.PurchaseApply.query': [{'rec_id': 41, 'purchase_apply_no': 'SQ41', 'warehouse_id': 2}],
            'purchase.PurchaseApply.getDetail': [{'rec_id': 411, 'spec_id': 11, 'spec_no': 'S11', 'real_num': '4', 'ref_num': '0', 'provider_id': 3}],
            'purchase.PurchaseOrder.create': {'json_value': '{`purchase_id`: 9}'}}}"),
            "open PurchaseOrderNewWindow", "set [qp=provider_id] 3", "set #sel_ware 2", "click #btn_use_purchase_apply", "dump #btn_ok",
            "click #purchase_apply_list > tr[rec_id=41]", "click #btn_ok", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The picker's OK button is dumped before choosing, to check its label.
        Assert.Contains("button#btn_ok \"选择申请单\"", output);
        // The created order's line starts with num 4 taken from the apply line.
        Assert.Contains("\"[{\\\"num\\\":\\\"4\\\",", output);
        // The line ends with spec 11 and rec_id 0 for a new line, and the call then gets the apply
        // ids [41] and 0.
        Assert.Contains("\\\"spec_id\\\":\\\"11\\\",\\\"rec_id\\\":0}]\",\"[41]\",0]", output);
    }

    [Fact]
    public void NewProviderGoodsAreInsertedWithTheTypedPrice()
    {
        // Provider 6 is the one picked in the dialog, and spec 11 comes back at a stock price of
        // 5, which the script then overwrites.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},
            'setting.EmployeeRights.hasRight': {'json_value': 'true'}, 'setting.PurchaseProvider.queryDisabled': [{'rec_id': 6, 'provider_name': '木材厂'}],
            'setting.PurchaseProvider.get': {'json_value': '{`provider_name`: `木材厂`}'}, 'goods.GoodsSpec.batchQuery': [{'rec_id': 11, 'spec_no': 'A1'}],
            'goods.GoodsSpec.getAdapter': [{'spec_id': 11, 'spec_no': 'A1'}], 'wms.StockSpec.getBySpecForPurprovider': [{'spec_id': 11, 'spec_no': 'A1', 'price': '5'}]}}"),
            "open PurchaseProviderGoodsWindow", "click #btn_new", "check #provider_list > tr[rec_id=6]", "click #btn_ok",
            "check #goods_list > tr[rec_id=11]", "dblclick #goods_list > tr[rec_id=11]", "click #btn_save",
            "set #purchase_providerlist>tr[rec_id=0]>td>widget[field=price] 6", "click #btn_save", "quit");
        // The insert must carry the typed price 6 as a number, not the fetched 5.
        Assert.Contains("CALL purchase.ProviderGoods.insert [\"[{\\\"provider_goods_no\\\":\\\"\\\",\\\"price\\\":6,", output);
        // Each new line ends with the picked provider 6, spec 11 and rec_id 0, all inside one JSON
        // string.
        Assert.Contains("\\\"provider_id\\\":6,\\\"spec_id\\\":11,\\\"rec_id\\\":0}]\"]", output);
    }

    [Fact]
    public void TheProductionOrderOpensWithTheRememberedProducer()
    {
        // Producer 3 is remembered in local config, and the server reports it as not disabled.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'process_producer_id', 'value': '3'}]},
            'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Producer.get': {'id': 3, 'is_disabled': 0}}}"),
            "open ProcessNewWindow", "dump [field=producer_id]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The select bound to producer_id shows 3 as soon as the window opens.
        Assert.Contains("select#sel_creator[field=producer_id] = 3", output);
    }

    [Fact]
    public void GeneratedSpecsTakeThePickedPropertyValues()
    {
        // Two properties each offer one value, 11 and 21; picking both must build the spec name
        // from them in property order.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'goods.Category.getGoodsAttr': {'json_value': '{`cat_id`:0}'},
            'goods.GoodsProp.groupList': [{'prop_id': 1, 'prop_name': '尺码'}, {'prop_id': 2, 'prop_name': '颜色'}],
            'goods.GoodsProp.query': [{'prop_id': 1, 'prop_value': 'XXL', 'prop_code': 'C1', 'prop_value_id': 11}, {'prop_id': 2, 'prop_value': '蓝', 'prop_code': 'B', 'prop_value_id': 21}]}}"),
            "open GoodsEditWindow {\"isNew\": true}", "set [field=goods_no] N1", "click #btn_spec_gen", "click #spec_info > div[rec_id=1] option[value=11]",
            "click #spec_info > div[rec_id=2] option[value=21]", "click #btn_save", "dump #goods_spec_list>tr[changed] [field=spec_name]", "quit");
        // Saving with the picked values must not raise the input-format alert.
        Assert.DoesNotContain("ALERT 请检查是否符合输入格式", output);
        // The changed spec row's name is the two picked values joined with nothing between, XXL
        // then 蓝.
        Assert.Contains("widget[type=text][field=spec_name] = XXL蓝", output);
    }

    [Fact]
    public void ACancelledCarrierChangeIsNotReportedAsChanged()
    {
        // One order, 31, is listed after choosing warehouse 2 and shop 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': 'W2'}], 'setting.Shop.mine': [{'id': 1, 'name': '店A'}],
            'wms.stockout.Sales.getLogisticsOrderBasicInfoList': [{'rec_id': 31, 'order_no': 'CK31'}]}}"),
            "open StockSalesFetchLogisticsInfoWindow", "set #warehouse_list 2", "set #shop_list 1", "click #btn_search", "check #order_list > tr[rec_id=31]",
            "click #btn_change_logistics", "click #btn_cancel", "quit");
        // The change window opens modal, and cancelling it must not produce the success text.
        Assert.Contains("OPEN StockSalesBatchChangeLogisticsWindow modal", output);
        Assert.DoesNotContain("变更成功", output);
    }

    [Fact]
    public void VideoSettingsOpenTheFirstCameraWhenNoneIsStored()
    {
        // No camera is stored; 'returns' answers host services rather than server calls, here two
        // devices and one resolution.
        var output = HostRunner.Run(HostRunner.Json(@"{'returns': {'FtpService.GetCurPath': '/tmp/video', 'VideoService.GetVideoDeviceList': [{'id': 1, 'name': 'Cam A'}, {'id': 2, 'name': 'Cam B'}],
            'VideoService.GetVideoResolutionList': [{'id': 0, 'name': '640x480'}], 'VideoService.SetVideoResolution': true}}"),
            "open VideoConfigWindow", "quit");
        Assert.DoesNotContain("ALERT", output);
        // The first device's name is set, and no alert may be raised along the way.
        Assert.Contains("HOST VideoService.SetVideoDevice [\"Cam A\"]", output);
    }
}
