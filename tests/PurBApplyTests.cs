/*
 * Tests the purchase apply windows through HostRunner, each with its own server answers and
 * script, and checks the resulting transcript. The list test walks one session: submit, split by
 * provider, the row menu, the editor opened by double-click, export and virtual warehouse linking.
 * The other tests open the editor for an existing apply and for a new one, and open the detail
 * picker that a purchase order uses.
 */
using Xunit;

// purchase/purchase_apply: the purchase apply list (采购申请单管理) with its batch actions, split by provider
// (按供应商生成采购单) and detail export (导出采购申请单明细); the apply editor (采购申请单); the apply detail picker
// (引用采购申请单明细) that a purchase order takes apply lines from.
public class PurBApplyTests
{
    [Fact]
    public void ApplyListSubmitsSplitsByProviderEditsAndExports()
    {
        // Apply 7 has status 23 and apply 8 has status 10, and submit fails for 8. The split
        // answer has two lines, one with provider 6 and one with provider 0.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'purchase.PurchaseApply.query': [{'rec_id': 7, 'purchase_apply_no': 'CS7', 'warehouse_id': 3, 'status': 23, 'remark': 'r7'}, {'rec_id': 8, 'purchase_apply_no': 'CS8', 'warehouse_id': 3, 'status': 10}],"
            + "'purchase.PurchaseApply.submit': [{'order_id': 8, 'order_no': 'CS8', 'error': '状态已变'}],"
            + "'purchase.PurchaseApply.queryGoodsDetailSplitByProvider': [{'rec_id': 71, 'provider_id': 6, 'spec_id': 11, 'spec_no': 'A1', 'num': '5', 'remark': ''}, {'rec_id': 72, 'provider_id': 0, 'spec_id': 12, 'spec_no': 'A2', 'num': '1', 'remark': ''}],"
            + "'purchase.PurchaseApply.queryOne': [{'rec_id': 8, 'status': 10, 'warehouse_id': 3, 'remark': 'r8', 'version_id': 4}],"
            + "'purchase.PurchaseApply.getDetailToUpdate': [{'rec_id': 80, 'spec_id': 11, 'spec_no': 'A1', 'num': '2', 'real_num': '2', 'recommand_num': '2'}],"
            + "'purchase.PurchaseApply.update': {'json_value': '5'}, 'purchase.PurchaseApply.relationVirtualWarehouse': {'json_value': '3'},"
            + "'goods.Suite.getStaWarehouseById': {'json_value': '`主仓`'}, 'setting.strategy.VirtualWarehouse.sysWarehouseRelationVirtualWarehouse': [{'id': 21, 'name': '虚拟仓A'}]}}"),
            "open PurchaseApplyMgrWindow", "check #purchase_apply_list>tr[rec_id=7]", "click #purchase_apply_list>tr[rec_id=7]",
            "check #purchase_apply_list>tr[rec_id=8]", "click #btn_submit", "close",
            "check #purchase_apply_list>tr[rec_id=8]", "click #mnu_purchase_apply_split_by_provider",
            "check #purchase_apply_list>tr[rec_id=7]", "popup #purchase_apply_menu", "dump #purchase_apply_menu", "click #mnu_purchase_apply_split_by_provider",
            "check #purchase_detail_list>tr[rec_id=72]", "click #btn_delete", "click #btn_save",
            "check #purchase_apply_list>tr[rec_id=8]", "dblclick #purchase_apply_list>tr[rec_id=8]", "click #btn_save",
            "click #btn_export", "close", "check #purchase_apply_list>tr[rec_id=7]", "click #btn_relation_virtual_warehouse", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking apply 7 loads its lines, with a trailing 0.
        Assert.Contains("CALL purchase.PurchaseApply.getDetail [7,0]", output);
        Assert.Contains("CONFIRM 确定提交选中的申请单？ -> yes\nCALL purchase.PurchaseApply.submit [\"[7,8]\"]", output);
        // The failure reported for apply 8 opens the error list.
        Assert.Contains("OPEN ErrorListWindow", output);
        // Only a pending (23) or partly referenced (25) apply is split.
        Assert.Contains("> click #mnu_purchase_apply_split_by_provider\nALERT 采购申请单状态不是待引用或部分引用", output);
        // For apply 7 the menu shows reject and greys out submit.
        Assert.Contains("li#mnu_purchase_apply_back \"驳回\"", output);
        Assert.Contains("li#mnu_purchase_apply_submit {disabled}", output);
        // Splitting apply 7 reads its lines, with 1 as the second argument.
        Assert.Contains("CALL purchase.PurchaseApply.queryGoodsDetailSplitByProvider [7,1]", output);
        // The line with rec 72 was deleted, so only rec 71 is saved, under apply 7's warehouse and
        // remark. Its provider and spec ids go out as strings, and the call ends with apply id 7.
        Assert.Contains("CALL purchase.PurchaseApply.saveSplitPurchaseApply [\"{\\\"warehouse_id\\\":3,\\\"remark\\\":\\\"r7\\\"}\",\"[{\\\"spec_no\\\":\\\"A1\\\",\\\"num\\\":\\\"5\\\",\\\"remark\\\":\\\"\\\",\\\"provider_id\\\":\\\"6\\\",\\\"spec_id\\\":\\\"11\\\",\\\"rec_id\\\":71}]\",7]\nALERT 保存成功\nCLOSE PurchaseApplySplitByProviderWindow 1", output);
        // Double-clicking apply 8 opens the editor, which reads the recommended-number setting
        // before the apply itself.
        Assert.Contains("OPEN PurchaseApplyWindow modal\nCALL setting.SysSetting.get [\"purchase_apply_recommand_num\"]\nCALL purchase.PurchaseApply.queryOne [8]", output);
        // The warehouse from queryOne is sent as the string "3".
        Assert.Contains("CALL purchase.PurchaseApply.update [\"{\\\"warehouse_id\\\":\\\"3\\\",", output);
        // The version from queryOne goes out as "4", followed by two empty lists and a trailing 0,
        // and the editor closes with 1.
        Assert.Contains("\\\"remark\\\":\\\"r8\\\",\\\"version_id\\\":\\\"4\\\",\\\"virtual_warehouse_id\\\":0,\\\"rec_id\\\":8}\",\"[]\",\"[]\",0]\nALERT 保存成功！\nCLOSE PurchaseApplyWindow 1", output);
        // Linking apply 7 first calls the server, then opens the picker of virtual warehouses.
        Assert.Contains("CALL purchase.PurchaseApply.relationVirtualWarehouse [\"[7]\"]\nOPEN VirtualWarehouseRelationCommonOrder modal", output);
        // Saving links apply 7 to the listed virtual warehouse 21.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.setVirtualWarehouseRelationOrder [\"[7]\",21]\nCLOSE VirtualWarehouseRelationCommonOrder 1", output);
        // Export queries with warehouse "0" when none is chosen.
        Assert.Contains("OPEN ExportPurchaseApplyDetailWindow modal\nCALL purchase.PurchaseApply.queryDetailExport [\"{\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
    }

    [Fact]
    public void AnExistingApplySendsItsEditedWarehouseAndRemarkWithItsVersion()
    {
        // Apply 71 starts at warehouse 5 with version 3, and the script moves it to warehouse 6
        // and changes the remark.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'purchase.PurchaseApply.queryOne': [{'rec_id': 71, 'status': 10, 'warehouse_id': 5, 'remark': '旧备注', 'version_id': 3}],"
            + "'purchase.PurchaseApply.getDetailToUpdate': [{'rec_id': 80, 'spec_id': 11, 'spec_no': 'A1', 'num': '2', 'real_num': '2', 'recommand_num': '2'}],"
            + "'wms.StockSpec.getStockNumNotCheckWarehouse': [{'stock_num': 4}],"
            + "'setting.Warehouse.mine': [{'id': 5, 'name': '一仓'}, {'id': 6, 'name': '二仓'}], 'purchase.PurchaseApply.update': {'json_value': '5'}}}"),
            "open PurchaseApplyWindow {\"ApplyId\": 71}", "set #apply_warehouse_id 6", "set [field=remark] 新备注", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL purchase.PurchaseApply.update [\"{\\\"warehouse_id\\\":\\\"6\\\",\\\"creator_id\\\":0,\\\"expected_time\\\":\\\"0000-00-00\\\",\\\"remark\\\":\\\"\\\\u65b0\\\\u5907\\\\u6ce8\\\",\\\"version_id\\\":\\\"3\\\",", output);
    }

    [Fact]
    public void NewApplyTakesScannedGoodsAndRefusesAZeroQuantity()
    {
        // Scanning the barcode finds spec 11, which the adapter fills with stock 2 for warehouse
        // 3, and create answers id 9.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'goods.Barcode.scan': [{'target_id': 11, 'type': 1, 'sn_type': 0}],"
            + "'purchase.PurchaseApply.getSpecForApplyAdapter': [{'spec_id': 11, 'spec_no': 'A1', 'goods_name': '杯子', 'stock_num': '2'}],"
            + "'purchase.PurchaseApply.create': {'json_value': '9'}}}"),
            "open PurchaseApplyWindow", "click #btn_save", "set #edt_barcode 690", "click #btn_barcode", "set #apply_warehouse_id 3",
            "click #btn_barcode", "set #edt_barcode 690", "click #btn_barcode", "dump #goods_count",
            "set #purchase_apply_detail>tr>td>widget[field=num] 0", "click #btn_save",
            "set #purchase_apply_detail>tr>td>widget[field=num] 5", "set #purchase_apply>div>input[field=remark] 急", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving an apply with no lines is refused.
        Assert.Contains("> click #btn_save\nALERT 请添加采购申请明细", output);
        // Scanning before a warehouse is chosen is refused.
        Assert.Contains("> click #btn_barcode\nALERT 请先选择仓库", output);
        // A second scan of the same goods adds to its row.
        Assert.Equal(1, HostRunner.Count(output, "CALL purchase.PurchaseApply.getSpecForApplyAdapter [11,3]"));
        // Two scans of one barcode make one row of 2.
        Assert.Contains("span#goods_count \"2\"", output);
        // Quantity 0 is refused, followed by the failed-save alert.
        Assert.Contains("ALERT 采购量应大于0\nALERT 保存失败！", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL purchase.PurchaseApply.create"));
        // For a new apply creator_id is null and the quantities are sent unquoted, with num,
        // recommand_num and real_num all 5. The new id 9 is then read back.
        Assert.Contains("CALL purchase.PurchaseApply.create [\"{\\\"warehouse_id\\\":3,\\\"creator_id\\\":null,\\\"expected_time\\\":\\\"0000-00-00\\\",\\\"remark\\\":\\\"\\\\u6025\\\",\\\"virtual_warehouse_id\\\":0}\",\"[{\\\"num\\\":5,\\\"recommand_num\\\":5,\\\"real_num\\\":5,\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"11\\\",\\\"rec_id\\\":0,\\\"provider_id\\\":0}]\",0]\nALERT 保存成功！\nCALL purchase.PurchaseApply.queryOne [9]", output);
    }

    [Fact]
    public void ApplyDetailPickerTakesEachLineOnceAndAsksForAProviderWhenTheyDiffer()
    {
        // Both apply lines belong to apply 7, and the multi-line answer gives them providers 6 and
        // 9, which differ.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'purchase.PurchaseApply.queryApplyDetail': [{'rec_id': 70, 'apply_id': 7, 'purchase_apply_no': 'CS7', 'spec_no': 'A1'}, {'rec_id': 71, 'apply_id': 7, 'purchase_apply_no': 'CS7', 'spec_no': 'A2'}],"
            + "'purchase.PurchaseApply.queryApplyDetailMul': {'json_value': '[{`spec_id`:11,`num`:5.0,`remark`:`a`,`provider_id`:6},{`spec_id`:12,`num`:1.5,`remark`:``,`provider_id`:9}]'},"
            + "'setting.PurchaseProvider.listByRight': [{'id': 6, 'name': '木材厂'}, {'id': 9, 'name': '铁厂'}]}}"),
            "open PurchaseApplyDetailSelectWindow {\"warehouseID\":3}", "click #btn_detail_ok", "check #purchase_apply_detail_list>tr[rec_id=70]",
            "click #btn_detail_ok", "check #purchase_apply_detail_list>tr[rec_id=71]", "click #btn_detail_ok", "dump #purchase_apply_detail_select_list",
            "click #btn_save", "set widget 9", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The picker filters by the caller's warehouse 3, provider "0" and statuses 23 and 25.
        Assert.Contains("CALL purchase.PurchaseApply.queryApplyDetail [\"{\\\"warehouse_id\\\":\\\"3\\\",\\\"provider_id\\\":\\\"0\\\",\\\"status\\\":\\\"23,25\\\"}\"]", output);
        // OK with no line checked is refused.
        Assert.Contains("> click #btn_detail_ok\nALERT 请选择采购申请单明细", output);
        // A line that is already taken is refused with the number of its apply.
        Assert.Contains("ALERT 采购申请明细已经引用过，申请单号：CS7", output);
        Assert.Equal(1, HostRunner.Count(output, " tr[data-class_id=无][data-brand_id=无][data-apply_id=7][rec_id=70]\n"));
        // Saving reads the chosen lines together, and because their providers differ, a text input
        // asks for one.
        Assert.Contains("CALL purchase.PurchaseApply.queryApplyDetailMul [\"[70,71]\"]\nOPEN TextInputWindow modal", output);
        // Setting provider 9 and pressing OK closes the prompt with 1, then closes the picker.
        Assert.Contains("CLOSE TextInputWindow 1\nCLOSE PurchaseApplyDetailSelectWindow", output);
    }
}
