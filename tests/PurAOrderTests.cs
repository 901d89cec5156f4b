/*
 * Runs the purchase order windows through HostRunner with canned call answers and checks the calls
 * they make, the alerts they raise and the values they show. Two shared data blocks are built up
 * in layers: Base serves the provider and warehouse lookups, and Editor adds what the order editor
 * needs for spec 11. Several tests answer one call differently for each argument by adding the
 * argument list to the key. Most tests send a faulty input first to reach an alert, then fix it
 * and check that the call made afterwards carries the fixed values.
 */
using Xunit;

// Purchase orders (purchase/purchase_order): the order manager (check, merge, quantity confirm, JD
// stock-in booking), the order editor with its spec and mixed-colour pickers.
public class PurAOrderTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).
    internal const string Base = "'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'setting.SysSetting.getBatch': {'json_value': '{}'},"
        + "'setting.PurchaseProvider.listByRight': [{'id': 3, 'name': 'P3'}], 'setting.Warehouse.mine': [{'id': 0, 'name': '请选择'}, {'id': 2, 'name': 'W2'}],";

    /// <summary>
    /// Spec 11 is priced at 10 with a tax rate of 0 and a unit ratio of 1, so any quantity of it
    /// costs ten times that quantity with or without tax. The warehouse detail has an empty
    /// receive_pur_address but a filled address.
    /// </summary>
    const string Editor = Base + "'setting.Employee.allPerson': [{'id': 1, 'name': 'amy'}], 'setting.PurchaseProvider.get': {'logistics_id': 0, 'pay_type': 1},"
        + "'setting.Warehouse.getDetail': {'purchase_contact': '小李', 'purchase_telno': '139', 'receive_pur_address': '', 'address': '仓库路1号'},"
        + "'purchase.ProviderGoods.querySpec': [{'rec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11'}],"
        + "'purchase.PurchaseOrder.querySpecInfoAdapter': {'spec_no': 'S11', 'goods_name': 'G11', 'price': '10', 'discount': '1', 'dis_price': '10', 'tax_rate': '0', 'tax_price': '10', 'unit_ratio': '1', 'base_unit_name': '无', 'weight': '0.5', 'safe_stock_upper': '100', 'avaliable_send_num': '3'},"
        + "'goods.GoodsSpec.queryBySpecId': {'json_value': '{`weight`: 0.5}'},";

    [Fact]
    public void EditorCreatesAnOrderOfThePickedSpecsForTheChosenProviderAndWarehouse()
    {
        // noExistProviderGoods reports spec 11 as missing from provider 3's goods, which leads to
        // the create-provider-goods confirm. The create answer returns purchase_id 88, which the
        // editor then uses to reload the order.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor
            + "'purchase.ProviderGoods.noExistProviderGoods': [{'spec_id': 11}], 'purchase.ProviderGoods.createdProviderGoodsBySpecId': [],"
            + "'purchase.PurchaseOrder.create': {'json_value': '{`purchase_id`: 88}'},"
            + "'purchase.PurchaseOrder.queryOneOrderInfoAdapter': {'purchase_no': 'CG88', 'provider_id': 3, 'warehouse_id': 2, 'status': 20},"
            + "'purchase.PurchaseOrder.queryOrderAllDetail': [{'rec_id': 901, 'spec_id': 11, 'spec_no': 'S11', 'goods_name': 'G11', 'num': '4', 'base_unit_name': '无'}]}}"),
            "open PurchaseOrderNewWindow", "click #btn_add_spec", "set [qp=provider_id] 3", "click #btn_add_spec",
            "set #sel_warehouse_list 2", "click #btn_add_spec", "check #goods_list > tr[rec_id=11]", "click #mnu_select", "click #btn_save",
            "set \"#purchase_order_detail > tr > td[field=num]\" 0", "click #btn_save", "set \"#purchase_order_detail > tr > td[field=num]\" 4", "dump #goods_count", "dump #edt_total", "click #btn_save", "quit");
        // The newline in "\nERROR" lets the expected "LOG [ERROR]" line pass while any line that
        // starts with ERROR still fails the test.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("LOG [ERROR] [采购量应大于0]\nALERT 采购量应大于0", output);
        // Save is clicked three times, but only the last save, with a quantity of 4, reaches
        // create; the empty and zero quantities are stopped before it.
        Assert.Equal(1, HostRunner.Count(output, "CALL purchase.PurchaseOrder.create"));
        // Once the provider is set, adding specs is still refused until the inbound warehouse is
        // chosen.
        Assert.Contains("> click #btn_add_spec\nALERT 请选择预计入库仓库", output);
        Assert.Contains("CALL setting.Warehouse.getDetail [2]", output);
        // The spec lookup is called with warehouse 2, provider 3 and spec 11, in that order.
        Assert.Contains("CALL purchase.PurchaseOrder.querySpecInfoAdapter [2,3,11]", output);
        Assert.Contains("CONFIRM 是否创建供应商货品？ -> yes\nCALL purchase.ProviderGoods.createdProviderGoodsBySpecId [3,\"[{\\\"spec_id\\\":11}]\"]\nALERT 创建成功", output);
        Assert.Contains("span#goods_count \"4\"", output);
        // The total is 4 × 10 = 40, shown in a read-only field.
        Assert.Contains("input[type=text]#edt_total[readonly] = 40 {readonly}", output);
        Assert.Contains("CALL purchase.PurchaseOrder.create [\"{\\\"warehouse_id\\\":2,\\\"purchaser_id\\\":1,", output);
        Assert.Contains("\\\"receive_address\\\":\\\"\\\\u4ed3\\\\u5e93\\\\u8def1\\\\u53f7\\\"", output);
        // warehouse_list goes as the string "2", and the detail quantity goes as the string "4".
        Assert.Contains("\\\"provider_id\\\":3,\\\"warehouse_list\\\":\\\"2\\\",\\\"copy\\\":false}\",\"[{\\\"num\\\":\\\"4\\\"", output);
        Assert.Contains("\\\"amount\\\":\\\"40\\\",\\\"tax_amount\\\":\\\"40\\\"", output);
        Assert.Contains("ALERT 保存成功！", output);
        // After creation, the editor reloads the details of the new order 88.
        Assert.Contains("CALL purchase.PurchaseOrder.queryOrderAllDetail [88]", output);
    }

    [Fact]
    public void TheSingleSpecPickerAsksForAGoodsRowWhenSelectIsPickedWithNoneChecked()
    {
        // With Multiple false the picker takes a single row. Select with nothing checked alerts;
        // select with row 11 checked closes the window.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base + "'purchase.ProviderGoods.querySpec': [{'rec_id': 11, 'spec_no': 'S11'}]}}"),
            "open ProviderSpecSelectWindow {\"Multiple\": false}", "click #mnu_select", "check #goods_list > tr[rec_id=11]", "click #mnu_select", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("> click #mnu_select\nALERT 请选择货品", output);
        Assert.Contains("> click #mnu_select\nCLOSE ProviderSpecSelectWindow", output);
    }

    /// <summary>
    /// Orders 5 and 6 share provider 3 and status 20. Order 7 has status 40 and carries the
    /// wms_code and expected arrival used by the booking test.
    /// </summary>
    const string Orders = "'purchase.PurchaseOrder.query': [{'rec_id': 5, 'purchase_no': 'CG5', 'status': 20, 'provider_id': 3, 'warehouse_id': 2, 'purchaser_id': 1, 'purchaser_name': 'amy'},"
        + " {'rec_id': 6, 'purchase_no': 'CG6', 'status': 20, 'provider_id': 3, 'warehouse_id': 2, 'purchaser_id': 1, 'purchaser_name': 'amy'},"
        + " {'rec_id': 7, 'purchase_no': 'CG7', 'status': 40, 'stockin_status': 0, 'provider_id': 3, 'warehouse_id': 2, 'wms_code': 'W7', 'expect_arrive_time': '2026-12-20'}],";

    [Fact]
    public void ManagerMergesOrdersOfOneProviderAndShowsWhyACheckFailed()
    {
        // The check answer returns an error row for order 5, which is expected to open the error
        // list rather than report success.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base + Orders
            + "'purchase.PurchaseOrder.queryOneOrderInfoAdapter': {'purchase_id': 5, 'purchase_no': 'CG5', 'status': 20},"
            + "'purchase.PurchaseOrder.check': [{'order_id': 5, 'order_no': 'CG5', 'error': '货品无价格'}], 'setting.EmployeeRights.hasRight': {'json_value': 'true'}}}"),
            "open PurchaseOrderMgrWindow", "set [qp=status] 20", "click #btn_search",
            "check #purchase_order_list > tr[rec_id=5]", "check #purchase_order_list > tr[rec_id=6]", "click #btn_merge", "click #btn_ok",
            "dump #purchase_order_list > tr[rec_id=6]", "click #btn_check", "close",
            "check #purchase_order_list > tr[rec_id=7]", "click #btn_merge", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The status filter is sent as the string "20".
        Assert.Contains("CALL purchase.PurchaseOrder.query [\"{\\\"status\\\":\\\"20\\\"", output);
        Assert.Contains("OPEN PurchaseOrderMerge modal", output);
        // Merging 5 and 6 opens the merge dialog, and its OK sends the id list "[5,6]". The dialog
        // closes with result 1 before the completion alert.
        Assert.Contains("CALL purchase.PurchaseOrder.mergeOrder [5,\"[5,6]\"]\nCLOSE PurchaseOrderMerge 1\nALERT 合并完成!", output);
        // Nothing follows the window line in the dump, so row 6 is gone from the list after the
        // merge.
        Assert.Contains("> dump #purchase_order_list > tr[rec_id=6]\nWINDOW PurchaseOrderMgrWindow \"采购单管理\"\n>", output);
        Assert.Contains("CONFIRM 确定要审核吗？ -> yes\nCALL purchase.PurchaseOrder.check [\"[5]\",0,\"\"]\nOPEN ErrorListWindow", output);
        // With order 7 (status 40) in the selection, the merge is refused with the status message.
        Assert.Contains("ALERT 合并失败：采购单状态必须为“编辑中” ", output);
    }

    [Fact]
    public void ConfirmTakesNoNegativeQuantityAndSendsTheChangedRows()
    {
        // The answers keyed with [5] and [6] let one call answer each order differently. Order 6
        // has stockin_status 1, and order 5 has 0 and version_id 3.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base
            + "'purchase.PurchaseOrder.queryOneOrderInfoAdapter [5]': {'purchase_no': 'CG5', 'status': 40, 'stockin_status': 0, 'version_id': 3},"
            + "'purchase.PurchaseOrder.queryOneOrderInfoAdapter [6]': {'purchase_no': 'CG6', 'status': 40, 'stockin_status': 1},"
            + "'purchase.PurchaseOrder.queryOrderDetail': [{'rec_id': 51, 'spec_no': 'S1', 'num': '5'}, {'rec_id': 52, 'spec_no': 'S2', 'num': '2'}],"
            + "'purchase.PurchaseOrder.confirmPurchaseNum': {'json_value': '{`version_id`: 4}'}}}"),
            "open PurchaseOrderConfirmWindow 6", "open PurchaseOrderConfirmWindow 5",
            "set \"#purchase_order_detail > tr[rec_id=52] > td[field=confirm_num]\" -1", "click #btn_save",
            "set \"#purchase_order_detail > tr[rec_id=51] > td[field=confirm_num]\" 5", "set \"#purchase_order_detail > tr[rec_id=52] > td[field=confirm_num]\" 1", "dump #goods_count", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Order 6 is rejected on opening and its window closes straight away.
        Assert.Contains("ALERT 采购单状态必须是已审核未入库才能进行采购量确认！\nCLOSE PurchaseOrderConfirmWindow", output);
        // A confirmed quantity of -1 is logged and alerted, and nothing is sent.
        Assert.Contains("LOG [ERROR] [采购确认量应不小于0]\nALERT 采购确认量应不小于0", output);
        // The goods count sums the confirmed quantities: 5 + 1 = 6.
        Assert.Contains("span#goods_count \"6\"", output);
        // Only the second save sends the confirmation.
        Assert.Equal(1, HostRunner.Count(output, "CALL purchase.PurchaseOrder.confirmPurchaseNum"));
        // version_id is sent as the string "3" taken from the order header. Each row goes with its
        // rec_id and its confirm_num as a string.
        Assert.Contains("CALL purchase.PurchaseOrder.confirmPurchaseNum [\"{\\\"version_id\\\":\\\"3\\\",\\\"purchase_id\\\":5}\",\"[{\\\"confirm_num\\\":\\\"5\\\",\\\"rec_id\\\":51},{\\\"confirm_num\\\":\\\"1\\\",\\\"rec_id\\\":52}]\"]\nALERT 保存成功！\nCLOSE PurchaseOrderConfirmWindow\n", output);
    }

    [Fact]
    public void JdBookingNeedsDateProviderCodeAndAccountAndSendsTheBookingType()
    {
        // The window opens with purchase 7, its wms code W7 and provider code JP1 already filled
        // in.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base
            + "'purchase.PurchaseOrder.subscribeStockIn': {'json_value': '{`message`: `预约成功`, `isSuccess`: true}'}}}"),
            "open PurchaseJdSubscribeStockinWindow {\"purchaseID\": 7, \"wmsCode\": \"W7\", \"jdProviderNo\": \"JP1\"}", "click #btn_save",
            "set [field=jd_expect_date] 2026-12-20 10:00:00", "set #jd_provider_no", "click #btn_save", "set #jd_provider_no JP1", "click #btn_save",
            "set #jd_mall_account pin9", "set [field=jd_business_type] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first save stops at the empty booking date.
        Assert.Contains("> click #btn_save\nALERT 预约日期不能为空", output);
        // Clearing the provider code stops the next save.
        Assert.Contains("ALERT 供应商编码不能为空", output);
        // With the code restored, the save stops at the empty mall account.
        Assert.Contains("ALERT 商城账号不能为空", output);
        // Business type 2 is sent as po_type "big", next to the date, the supplier code, the user
        // pin, the purchase id and the wms code.
        Assert.Contains("CALL purchase.PurchaseOrder.subscribeStockIn [\"{\\\"po_type\\\":\\\"big\\\",\\\"book_date\\\":\\\"2026-12-20 10:00:00\\\",\\\"supplier_code\\\":\\\"JP1\\\",\\\"user_pin\\\":\\\"pin9\\\",\\\"purchase_id\\\":7,\\\"wms_code\\\":\\\"W7\\\"}\"]\nALERT 预约成功\nCLOSE PurchaseJdSubscribeStockinWindow\n", output);
    }

    [Fact]
    public void MixedColourPickerAddsTheSpecsOfTheChosenMixAndHistoryShowsTheRowsPrices()
    {
        // Mix 61 has a count of 2 and resolves to spec 11 with a quantity of 6.0. The history
        // answer gives one earlier price of 9.5.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Editor
            + "'goods.GoodsDrp.query': [{'rec_id': 61, 'drp_no': 'M61', 'drp_name': '混色一', 'drp_num': '2'}], 'goods.GoodsDrp.getAdapter': [{'drp_id': 61, 'drp_no': 'M61', 'drp_num': '2'}],"
            + "'goods.GoodsDrp.getSpecIdsInfoAdapter': {'json_value': '[11]'}, 'goods.GoodsDrp.getSpecNumsInfoAdapter': {'json_value': '[6.0]'},"
            + "'purchase.PurchaseOrder.queryHistoryPurchasePrice': [{'purchase_no': 'CG1', 'price': '9.5'}]}}"),
            "open PurchaseOrderNewWindow", "set [qp=provider_id] 3", "set #sel_warehouse_list 2", "click #btn_add_drp", "click #btn_drp_save",
            "check #drps_list > tr[rec_id=61]", "click #mnu_drp_select", "click #mnu_drp_select", "dump #drp_select_list > tr > td[field=drp_num]", "click #btn_drp_save",
            "dump #purchase_order_detail > tr > td[field=num]", "click #history_purchase_price", "dump #purchase_price_list > tr > td[field=price]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL goods.GoodsDrp.query [\"{}\"]", output);
        // Saving the mix picker with no mix selected alerts.
        Assert.Contains("> click #btn_drp_save\nALERT 请选择混色商品", output);
        // Selecting mix 61 twice fetches it once; the second select adds to the count of the row
        // already there.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsDrp.getAdapter"));
        // The row's count goes from 2 to 4.0 after the second select.
        Assert.Contains("td[field=drp_num] \"4.0\"", output);
        // The spec ids and quantities are asked for with the mix list and the counts "[4.0]". The
        // returned spec 11 is then looked up as in a normal spec add.
        Assert.Contains("CALL goods.GoodsDrp.getSpecIdsInfoAdapter [\"[61]\",\"[4.0]\"]\nCALL goods.GoodsDrp.getSpecNumsInfoAdapter [\"[61]\",\"[4.0]\"]\nCALL purchase.PurchaseOrder.querySpecInfoAdapter [2,3,11]", output);
        // Spec 11 takes the returned quantity, 6, as its order line quantity.
        Assert.Contains("td[field=num][filter=0~9.] \"6\"", output);
        // The price history window is queried with spec 11 from the chosen detail row.
        Assert.Contains("OPEN HistoryPurchasePriceWindow modal\nCALL purchase.PurchaseOrder.queryHistoryPurchasePrice [11]", output);
        Assert.Contains("td[field=price] \"9.5\"", output);
    }

    [Fact]
    public void ManagerOpensGoodsSummaryDeliveryInfoAndActualStockInOfTheChosenOrder()
    {
        // Order 6 has push_status 30 and order 5 has push_status 5; only order 6 is allowed to
        // show delivery info. Detail row 71 carries the spec, warehouse and purchase ids that the
        // stock history query needs.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base
            + "'purchase.PurchaseOrder.query': [{'rec_id': 6, 'purchase_no': 'CG6', 'status': 40, 'push_status': 30}, {'rec_id': 5, 'purchase_no': 'CG5', 'status': 40, 'push_status': 5}],"
            + "'purchase.PurchaseOrder.queryOrderDetailForTab': [{'rec_id': 71, 'spec_id': 11, 'warehouse_id': 2, 'purchase_id': 6, 'spec_no': 'S11', 'actual_stockin_num': '3'}],"
            + "'purchase.PurchaseOrder.getPurchaseGoodsSummary': [{'spec_no': 'S11', 'num': '8'}],"
            + "'purchase.PurchaseOrder.queryDeliveryInfo': {'json_value': '[{`logistics_no`: `SF1`, `purchase_order_delivery_detail_list`: [{`spec_no`: `S11`, `num`: 2}]}]'},"
            + "'wms.StockSpec.stockChangeHistoryQuery': [{'order_no': 'RK1', 'num': '3'}]}}"),
            "open PurchaseOrderMgrWindow", "click #btn_purchase_goods_summary", "check #purchase_order_list > tr[rec_id=5]", "click #mnu_query_delivery_info",
            "click #btn_purchase_goods_summary", "dump #purchase_goods_list > tr > td[field=num]", "close",
            "check #purchase_order_list > tr[rec_id=6]", "click #purchase_order_list > tr[rec_id=6]", "click #mnu_query_delivery_info", "dump #context", "close",
            "check #purchase_order_detail_list > tr[rec_id=71]", "dblclick #purchase_order_detail_list > tr[rec_id=71] > td[field=actual_stockin_num]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The goods summary with no order checked alerts.
        Assert.Contains("> click #btn_purchase_goods_summary\nALERT 请选择要进行汇总的采购单", output);
        // Delivery info for order 5 (push_status 5) is refused as not pushed.
        Assert.Contains("ALERT 采购单未推送供销平台", output);
        // The summary is asked for with the checked ids as the JSON text "[5]".
        Assert.Contains("CALL purchase.PurchaseOrder.getPurchaseGoodsSummary [\"[5]\"]", output);
        Assert.Contains("td[field=num] \"8\"", output);
        // Clicking row 6 loads its details into the lower tab.
        Assert.Contains("CALL purchase.PurchaseOrder.queryOrderDetailForTab [6]", output);
        // For order 6 the delivery window opens and queries with the order id.
        Assert.Contains("OPEN QueryPurchaseDeliveryWindow modal\nCALL purchase.PurchaseOrder.queryDeliveryInfo [6]", output);
        Assert.Contains("span[field=logistics_no] \"SF1\"", output);
        Assert.Contains("td[field=spec_no] \"S11\"", output);
        // Double-clicking the actual stock-in cell sends that row's spec 11, warehouse 2 and
        // purchase 6 as a filter object.
        Assert.Contains("OPEN PurchaseActualStockChangeWindow modal\nCALL wms.StockSpec.stockChangeHistoryQuery [\"{\\\"spec_id\\\":11,\\\"warehouse_id\\\":2,\\\"purchase_id\\\":6}\"]", output);
    }

    [Fact]
    public void PrePurchaseTakesTheGatheredLackAsTheFinalQuantityAndAddsPickedSpecs()
    {
        // The gathered lack row is spec 11 with a lack of 7. The spec picker offers 11 and 12, and
        // only spec 12's detail carries goods and provider ids.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Base
            + "'statistic.StaTradeGatherLack.getTradeGatherInfoBySpec': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'S11', 'warehouse_name': 'W2', 'lack_count': '7', 'provider_name': 'P3'}],"
            + "'goods.GoodsSpec.batchQuery': [{'rec_id': 11, 'spec_no': 'S11'}, {'rec_id': 12, 'spec_no': 'S12'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 11}, {'spec_id': 12}],"
            + "'goods.GoodsSpec.queryDetailAdatper': [{'spec_id': 11, 'spec_no': 'S11'}, {'spec_id': 12, 'spec_no': 'S12', 'goods_id': 4, 'provider_id': 3}]}}"),
            "open StaTradeGatherQueryWindow", "click #btn_search", "check #tradegoods_gather > tr[rec_id=11]", "click #opt_select_pre_purchase",
            "click #btn_add_spec", "check #goods_list > tr[rec_id=11]", "check #goods_list > tr[rec_id=12]", "dblclick #goods_list > tr[rec_id=12]", "click #btn_save",
            "dump #pre_purchase_order", "dump #total_count", "answer no", "click #btn_purchase",
            "check #pre_purchase_order > tr[data-spec_id=11]", "check #pre_purchase_order > tr[data-spec_id=12]", "click #btn_del_goods", "click #btn_purchase", "close",
            "set [qp=warehouse_id] 2", "click [qp=provider_id] option[value=3]", "click #opt_all_pre_purchase", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN PrePurchaseOrderWindow modal", output);
        // Both picked specs are looked up in one detail query.
        Assert.Contains("CALL goods.GoodsSpec.queryDetailAdatper [\"[11,12]\"]", output);
        // A final quantity of 8.0 is expected once spec 11, gathered with a lack of 7, has been
        // picked again.
        Assert.Contains("input[type=text]#final_purchase_num[filter=0~9.] = 8.0\n", output);
        // The added spec 12 row is marked new and carries goods 4, provider 3 and warehouse 0.
        Assert.Contains("tr[new][data-spec_id=12][data-goods_id=4][data-provider_id=3][data-warehouse_id=0]", output);
        // A row added by hand has no gathered lack and shows "-".
        Assert.Contains("td[field=lack_count] \"-\"", output);
        Assert.Contains("span#total_count \"2\"", output);
        Assert.Contains("CONFIRM 请确认供应商、最终采购量是否正确 -> no", output);
        // With both rows deleted, the purchase is refused because no spec is left.
        Assert.Contains("> click #btn_purchase\nALERT 请添加需要采购的单品", output);
        // Neither the "no" answer to the confirm nor the empty list ever creates a purchase.
        Assert.DoesNotContain("createPurchaseOnSelectBySpec", output);
        // From the whole search result: the chosen warehouse and providers filter the lack that is pre-allocated.
        Assert.Contains("CALL statistic.StaTradeGatherLack.getTradeGatherInfoBySpec [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"provider_id\\\":\\\"3\\\"}\"]", output);
    }
}
