/*
 * Exercises purchase, JIT refund and refund stock-in windows, return logistics registration and
 * its list, returned parcels, adjusted numbers and the quick refund settings. Each runs through
 * HostRunner scripts and checks the service calls, alerts, dumps and window changes in the
 * transcript. Most tests bring their own canned replies. The two JIT box tests share JitData, and
 * the settings test runs on an empty object, relying on the first save to be shown when the window
 * opens again.
 */
using Xunit;

// Stock-in (stock/stock_in): purchase stock-in (batch stock-in from several purchase orders), JIT
// stock-in (by refund number and box) and sales refund stock-in (return logistics registration and
// its list, the quick refund stock-in settings).
public class SioBStockInTests
{
    [Fact]
    public void BatchPurchaseStockInSplitsTheNumberOverTheChosenOrdersInTheirOrder()
    {
        // Two purchase orders for spec 9 ask for 3 and 2 with versions 4 and 6, grouped into one
        // line of 5 with none received. Picking orders is refused until a provider and then a
        // warehouse are set. After both orders are picked, a save with no received number is
        // refused; then 4 is typed, a logistics number and company are set, and the save goes
        // through.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': [{'json_value': '{`stockin_date_type`: 0}'}], 'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}],
            'setting.PurchaseProvider.listByRight': [{'id': 3, 'name': '供货商3'}], 'setting.Logistics.purchaseList': [{'id': 5, 'name': '顺丰'}],
            'purchase.PurchaseOrder.getPurchaseOrderEstimateCount': {'json_value': '2'},
            'purchase.PurchaseOrder.query': [{'rec_id': 11, 'purchase_no': 'CG11', 'version_id': 4}, {'rec_id': 12, 'purchase_no': 'CG12', 'version_id': 6}],
            'purchase.PurchaseOrder.queryGroupDetailByPurchaseIDsWithBatchExpire': [{'rec_id': 9, 'spec_id': 9, 'spec_no': 'A1', 'num': 5, 'in_num': 0}],
            'purchase.PurchaseOrder.queryBatchPurchaseAdapter': [{'rec_id': 11, 'purchase_no': 'CG11'}, {'rec_id': 12, 'purchase_no': 'CG12'}],
            'purchase.PurchaseOrder.queryDetailByPurchaseIDs': [{'purchase_id': 11, 'spec_id': 9, 'num': 3, 'remark': ''}, {'purchase_id': 12, 'spec_id': 9, 'num': 2, 'remark': ''}]}}"),
            "open BatchPurchaseStockinWindow", "click #btn_select_order", "set [qp=provider_id] 3", "click #btn_select_order", "set #warehouse_list 1",
            "click #btn_select_order", "check #purchase_order_list>tr[rec_id=11]", "check #purchase_order_list>tr[rec_id=12]", "click #btn_ok", "click #btn_save",
            "set #order_detail_list>tr:nth-child(2)>td>[field=in_num] 4", "set [field=logistics_no] SF9", "set #logistics_list 5", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择供货商", output);
        Assert.Contains("ALERT 请选择入库仓库", output);
        // Status 40 and stock-in statuses 0, 1 and 5 are never set by the script, so the window
        // adds them to the provider and warehouse filter.
        Assert.Contains("\"provider_id\\\":\\\"3\\\",\\\"status\\\":\\\"40\\\",\\\"stockin_status\\\":\\\"0,1,5\\\",\\\"warehouse_id\\\":1", output);
        Assert.Contains("ALERT 请先填写货品入库数量", output);
        // 4 received: the first order takes its 3, the next the 1 left; each keeps its version.
        Assert.Contains("CALL wms.stockin.Purchase.batchCreatePurchase [1,\"[{\\\"num\\\":\\\"3\\\",\\\"in_num\\\":\\\"3\\\",\\\"version_id\\\":4,\\\"spec_id\\\":9,\\\"purchase_id\\\":11,", output);
        Assert.Contains("{\\\"num\\\":\\\"2\\\",\\\"in_num\\\":\\\"1\\\",\\\"version_id\\\":6,\\\"spec_id\\\":9,\\\"purchase_id\\\":12,", output);
        // The split lines are followed by the chosen order ids, an empty string, logistics company
        // 5 and the typed number SF9.
        Assert.Contains("\"[11,12]\",\"\",5,\"SF9\",0]\nALERT 保存成功", output);
    }

    [Fact]
    public void PurchaseStockInListQueriesEditingAndWaitingTogetherAndOffersOnlyTheRowStatesActions()
    {
        // Status -2 is sent as 20,30, and the window adds warehouse 0 to the filter. Clicking row
        // 21 loads its detail. At status 20 it can be submitted but neither checked nor corrected.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockin.Purchase.query': [{'rec_id': 21, 'stockin_no': 'RK21', 'status': 20}, {'rec_id': 22, 'stockin_no': 'RK22', 'status': 80}]}}"),
            "open PurchaseStockInQueryWindow", "set [qp=status] -2", "set [qp=purchase_no] CG1", "click #btn_search", "check #stockin_order_list>tr[rec_id=21]",
            "click #stockin_order_list>tr[rec_id=21]", "popup #stock_ctx_menu", "dump #stock_ctx_menu", "click #mnu_stockin_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Purchase.query [\"{\\\"purchase_no\\\":\\\"CG1\\\",\\\"warehouse_id\\\":\\\"0\\\",\\\"status\\\":\\\"20,30\\\"}\"]", output);
        Assert.Contains("CALL wms.stockin.Base.getDetail [21]", output);
        Assert.Contains("li#mnu_stockin_submit \"递交\"", output);
        Assert.Contains("li#mnu_stockin_check {disabled}", output);
        Assert.Contains("li#mnu_stockin_correct {disabled}", output);
        Assert.Contains("CALL wms.stockin.Purchase.submit [\"[21]\"]", output);
    }

    [Fact]
    public void PurchaseStockInEditorSavesTheOrderWithItsVersionAndLocksACheckedOne()
    {
        // Order 21 is status 20 with version 5 from purchase 11. Order 22 is status 30 and is
        // answered by the reply keyed with its id.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},
            'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.stockin.Purchase.get': {'json_value': '{`rec_id`: 21, `purchase_logistics_id`: 0, `status`: 20, `src_order_id`: 11, `version_id`: 5, `warehouse_id`: 2, `goods_count`: 3, `post_fee`: 0}'},
            'wms.stockin.Purchase.get [22]': {'json_value': '{`rec_id`: 22, `purchase_logistics_id`: 0, `status`: 30, `src_order_id`: 11, `version_id`: 2, `warehouse_id`: 2, `goods_count`: 3, `post_fee`: 0}'},
            'purchase.PurchaseOrder.queryWarehouseList': [{'warehouse_id': 2}],
            'wms.stockin.Purchase.getDetail': [{'rec_id': 211, 'spec_id': 7, 'spec_no': 'A1', 'expect_num': 5, 'num': 3, 'sn_type': 0, 'unit_ratio': 1, 'weight': 0.5}, {'rec_id': 0, 'spec_no': 'sum', 'num': 3}]}}"),
            "open StockInPurchaseWindow {\"StockinOrderId\": 21}", "set tr[rec_id=211]>td>[field=num] 4", "click #btn_save", "open StockInPurchaseWindow {\"StockinOrderId\": 22}", "dump #btn_serial", "dump #edt_barcode", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Source type 10 goes with purchase 11 and the loaded version 5, so the save targets the
        // order as loaded.
        Assert.Contains("\\\"src_order_id\\\":11,\\\"src_order_type\\\":10,\\\"version_id\\\":5,\\\"stockin_id\\\":21,", output);
        // Detail values are sent as strings here, unlike the numeric header values.
        Assert.Contains("\\\"spec_id\\\":\\\"7\\\",\\\"sn_type\\\":\\\"0\\\",\\\"batch_id\\\":\\\"0\\\",\\\"rec_id\\\":211}]", output);
        Assert.Contains("ALERT 保存成功\nCLOSE StockInPurchaseWindow", output);
        // A checked order opens read-only: barcode and serial entry are disabled.
        Assert.Contains("button#btn_serial {disabled}", output);
        Assert.Contains("input[type=text]#edt_barcode =  {disabled}", output);
    }

    /// <summary>
    /// Refund R1 has boxes B1 and B2, refund id 7 and warehouse 3. The box detail has one cup
    /// expecting 2, and create answers with stock-in id 88.
    /// </summary>
    const string JitData = @"{'calls': {'wms.stockin.JitRefund.findRefundBoxListByRefundNo': [{'json_value': '[{`box_no`: `B1`}, {`box_no`: `B2`}]'}],
        'wms.stockin.JitRefund.getWarehouseIdByRefundNo': {'rec_id': 7, 'warehouse_id': 3},
        'wms.stockin.JitRefund.getDetailByJitRefundIdAndBoxNo': [{'rec_id': 51, 'spec_id': 9, 'spec_no': 'A1', 'goods_name': 'Cup', 'barcode': '690', 'expect_num': 2, 'num': 0, 'base_unit_name': '无'}],
        'wms.stockin.JitRefund.getPackAndPackedNum': [{'json_value': '{`pack_num`: 2, `packed_num`: 0}'}],
        'wms.stockin.JitRefund.create': [{'json_value': '88'}]}}";

    [Fact]
    public void JitStockInByBoxCreatesTheBoxStockInChecksItAndGoesToTheNextBox()
    {
        // The first search value is the refund number and the second the box. After 2 cups are
        // set, check-in creates the box stock-in, then submits and checks it. The yes to the
        // next-box confirm loads B2, the box after B1 in the refund's list.
        var output = HostRunner.Run(HostRunner.Json(JitData),
            "open SmartJitStockInWindow", "set #search_value R1", "click #btn_search", "set #search_value B1", "click #btn_search",
            "set #goods_list>tr:nth-child(2)>td>[field=num] 2", "click #btn_check_in", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.JitRefund.findRefundBoxListByRefundNo [\"R1\"]\nCALL wms.stockin.JitRefund.getWarehouseIdByRefundNo [\"R1\"]", output);
        Assert.Contains("CALL wms.stockin.JitRefund.getDetailByJitRefundIdAndBoxNo [7,\"B1\"]", output);
        // The create header and detail values, warehouse 3 included, are sent as strings.
        Assert.Contains("CALL wms.stockin.JitRefund.create [\"{\\\"src_order_id\\\":7,\\\"src_order_no\\\":\\\"R1\\\",\\\"warehouse_id\\\":\\\"3\\\",\\\"box_no\\\":\\\"B1\\\"}\",\"[{\\\"rec_id\\\":\\\"51\\\",\\\"spec_id\\\":\\\"9\\\",\\\"expect_num\\\":\\\"2\\\",\\\"num\\\":\\\"2\\\",", output);
        Assert.Contains("CALL wms.stockin.JitRefund.submitAndCheck [\"[88]\",0,0,0]\nCONFIRM 校验并入库成功, 是否进入下一箱? -> yes\nCALL wms.stockin.JitRefund.getDetailByJitRefundIdAndBoxNo [7,\"B2\"]", output);
    }

    [Fact]
    public void JitStockInRefusesAnOverCountAndAnEmptyBoxBeforeSending()
    {
        // Check-in before any refund is scanned only shows the scan tip. Then 3 against an
        // expected 2 is refused as over the count. Finally 0 with the check button first asks
        // about unscanned goods, then refuses the empty box.
        var output = HostRunner.Run(HostRunner.Json(JitData),
            "open SmartJitStockInWindow", "click #btn_check_in", "dump #jit_refund_no_tip>div", "set #search_value R1", "click #btn_search", "set #search_value B1", "click #btn_search",
            "set #goods_list>tr:nth-child(2)>td>[field=num] 3", "click #btn_check_in", "dump #jit_refund_no_tip>div",
            "set #goods_list>tr:nth-child(2)>td>[field=num] 0", "click #btn_check", "dump #jit_refund_no_tip>div", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("div \"请扫描退货单\"", output);
        Assert.Contains("div \"商品 Cup(A1) 超过预期数量\"", output);
        // Nothing scanned: the check asks about the unscanned goods, then refuses an empty box.
        Assert.Contains("CONFIRM 商品 Cup(A1)存在未扫描完货品", output);
        Assert.Contains("div \"请先扫描货品\"", output);
        // None of these refusals may reach the create call.
        Assert.DoesNotContain("JitRefund.create", output);
    }

    [Fact]
    public void JitRefundStockInEditorUpdatesTheOrderAsAJitReturnWithItsBoxes()
    {
        // Order 42 comes from source 9 with version 1 and one line of 1 expecting 2. Raising the
        // line to 2 and saving sends an update.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},
            'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.stockin.JitRefund.get': {'rec_id': 42, 'status': 20, 'src_order_id': 9, 'version_id': 1, 'warehouse_id': 2, 'goods_count': 1},
            'wms.stockin.JitRefund.getOrderDetailAdapter': [{'rec_id': 421, 'spec_id': 7, 'spec_no': 'A1', 'num': 1, 'expect_num': 2, 'sn_type': 0, 'unit_ratio': 1, 'weight': 0.5}]}}"),
            "open StockInJitRefundWindow {\"StockinOrderId\": 42}", "set tr[rec_id=421]>td>[field=num] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.JitRefund.update [\"{\\\"warehouse_id\\\":2,", output);
        // Source type 13 goes with the loaded version 1 and id 42, and the header carries an empty
        // box_no.
        Assert.Contains("\\\"src_order_id\\\":9,\\\"src_order_type\\\":13,\\\"version_id\\\":1,\\\"stockin_id\\\":42}", output);
        Assert.Contains("\\\"box_no\\\":\\\"\\\",", output);
        Assert.Contains("\\\"rec_id\\\":421}]\",\"[]\",0,0]\nALERT 保存成功", output);
    }

    [Fact]
    public void ReturnLogisticsRegistrationSendsEachNumberWithItsCompanyFlagAndRemark()
    {
        // Adding without a company is refused. SF1 is added with company 1, and later adds of SF1
        // are refused as already entered. SF2 is added with company 2, so the count shows 2. As
        // the sent list shows, the remark set on nth-child(2) lands on SF1 and the flag set on
        // nth-child(3) on SF2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.salesReturnList': [{'id': 1, 'name': '顺丰速运'}, {'id': 2, 'name': '中通快递'}], 'wms.stockin.RefundLogistics.saveLogistics': [{'order_no': 'SF2', 'error': 'dup'}]}}"),
            "open RefundLogisticsEditWindow", "set #logistics_no SF1", "click #btn_add", "set #logistics_id 1", "click #btn_add", "set #logistics_no SF1", "click #btn_add",
            "set #logistics_no SF1", "click #btn_add", "set #logistics_id 2", "set #logistics_no SF2", "click #btn_add",
            "set #refund_logistics_list>tr:nth-child(2)>td>[field=remark] box", "set #refund_logistics_list>tr:nth-child(3)>td>[field=stockin_flag] 1",
            "dump #logistics_count", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择物流公司", output);
        Assert.Contains("ALERT SF1此物流单号已录入", output);
        Assert.Contains("span#logistics_count \"2\"", output);
        // Each row carries its number, flag, remark and company id as a string. The reply's error
        // for SF2 opens the error list.
        Assert.Contains("CALL wms.stockin.RefundLogistics.saveLogistics [\"[{\\\"logistics_no\\\":\\\"SF1\\\",\\\"stockin_flag\\\":0,\\\"remark\\\":\\\"box\\\",\\\"logistics_id\\\":\\\"1\\\"},"
            + "{\\\"logistics_no\\\":\\\"SF2\\\",\\\"stockin_flag\\\":1,\\\"remark\\\":\\\"\\\",\\\"logistics_id\\\":\\\"2\\\"}]\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void ReturnLogisticsRegistrationRefusesANumberCutByAKeywordTwice()
    {
        // With the keyword setting '-', SF12345678-1 is cut at the dash and kept as SF12345678.
        // The second add is therefore refused as a duplicate of the cut number, and only one row
        // is saved.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.salesReturnList': [{'id': 1, 'name': '顺丰速运'}],
            'setting.SysSetting.get [`smart_stockin_filter_logistics_keywords`]': {'value': '-'}}}"),
            "open RefundLogisticsEditWindow", "set #logistics_id 1", "set #logistics_no SF12345678-1", "click #btn_add",
            "set #logistics_no SF12345678-1", "click #btn_add", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT SF12345678此物流单号已录入", output);
        Assert.Contains("CALL wms.stockin.RefundLogistics.saveLogistics [\"[{\\\"logistics_no\\\":\\\"SF12345678\\\",\\\"stockin_flag\\\":0,\\\"remark\\\":\\\"\\\",\\\"logistics_id\\\":\\\"1\\\"}]\"]", output);
    }

    [Fact]
    public void ReturnLogisticsListQueriesStockedInAsBothStatesAndDisablesOnlyUnusedNumbers()
    {
        // Logistics 4 is tied to refund TK4 and 5 has none. The package count reply is 2, and the
        // re-read of 5 shows it disabled.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockin.RefundLogistics.query': [{'rec_id': 4, 'logistics_no': 'SF4', 'refund_no': 'TK4', 'is_disabled': 0},
            {'rec_id': 5, 'logistics_no': 'SF5', 'refund_no': '', 'is_disabled': 0}], 'wms.stockin.RefundLogistics.queryPackageNum': [{'json_value': '2'}],
            'wms.stockin.RefundLogistics.get': {'rec_id': 5, 'logistics_no': 'SF5', 'is_disabled': 1}}}"),
            "open RefundLogisticsWindow", "set [qp=logistics_no] SF", "set [qp=stockin_status] -2", "click #btn_search", "dump #total_package",
            "check #refund_logistics_list>tr[rec_id=5]", "click #mnu_disable", "check #refund_logistics_list>tr[rec_id=4]", "click #mnu_disable", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Stock-in status -2 is sent as 20,30, as in the purchase list.
        Assert.Contains("CALL wms.stockin.RefundLogistics.query [\"{\\\"logistics_no\\\":\\\"SF\\\",\\\"stockin_status\\\":\\\"20,30\\\"}\"]", output);
        Assert.Contains("span#total_package \"2\"", output);
        // Disabling 5 sends the flag 1 with its id, then re-reads the row. For 4, which has a
        // refund, the alert follows the click directly with no call between.
        Assert.Contains("CALL wms.stockin.RefundLogistics.updateDisableDisable [1,5]\nCALL wms.stockin.RefundLogistics.get [5]", output);
        Assert.Contains("> click #mnu_disable\nALERT 存在正在使用的物流单", output);
    }

    [Fact]
    public void ReturnedParcelsNeedASelectionAndGoToTheChosenWarehouseAtItsPositions()
    {
        // Saving with no order checked is refused. Warehouse 1 is chosen for the return, both
        // parcels are checked, and printing still asks for stock-outs to print. The save sends
        // both ids, and the SF62 error opens the error list.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}], 'wms.stockout.Sales.returnLogisticsStopQuery': [{'rec_id': 61, 'stockout_no': 'CK61'}, {'rec_id': 62, 'stockout_no': 'CK62'}],
            'wms.stockout.Sales.batchReturnLogisticsStop': [{'no': 'SF62', 'error': 'bad'}]}}"),
            "open ReturnLogsiticsStopWindow", "click #btn_save", "set #return_warehouse 1", "dump #position_type", "check #stockout_order_list>tr[rec_id=61]",
            "check #stockout_order_list>tr[rec_id=62]", "click #btn_print", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择需要退回的订单", output);
        // Another warehouse than the sender's takes the parcels at its default positions only.
        Assert.Contains("select#position_type = 0 {disabled}", output);
        Assert.Contains("> click #btn_print\nALERT 请选择需要打印的出库单", output);
        Assert.Contains("CALL wms.stockout.Sales.batchReturnLogisticsStop [\"[61,62]\",0,1]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void AdjustedStockInNumbersRefuseZeroAndSendOnlyTheChangedRows()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockin.Base.getDetailWithAdjustedNum': [{'rec_id': 71, 'spec_no': 'A1', 'num': 5, 'adjusted_num': 5},
            {'rec_id': 72, 'spec_no': 'B2', 'num': 2, 'adjusted_num': 2}]}}"),
            "open StockInDetailListEditWindow 30", "set tr[rec_id=71]>td[field=adjusted_num] 0", "click #btn_save", "set tr[rec_id=71]>td[field=adjusted_num] 4", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Base.getDetailWithAdjustedNum [30]", output);
        Assert.Contains("ALERT 调整后数量不能为0！", output);
        // rec_id goes as a string while both numbers are doubles, which the exact match depends
        // on.
        Assert.Contains("CALL wms.stockin.Base.updateStockinDetailAdjustedNum [\"[{\\\"spec_no\\\":\\\"A1\\\",\\\"rec_id\\\":\\\"71\\\",\\\"old_adjusted_num\\\":5.0,\\\"adjusted_num\\\":4.0}]\"]\nCLOSE", output);
    }

    [Fact]
    public void RefundStockInListShowsTheRowsDetailAndRefundAndOpensTheFailedSyncs()
    {
        // Clicking the row loads its detail, and the refund tab loads refund 9 from src_order_id.
        // The failed-sync button opens its window, which queries with an empty string.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockin.Refund.query': [{'rec_id': 41, 'stockin_no': 'TH41', 'status': 20, 'src_order_id': 9}]}}"),
            "open RefundStockInQueryWindow", "check #stockin_order_list>tr[rec_id=41]", "click #stockin_order_list>tr[rec_id=41]",
            "click #bottom_tabs>.strip>[panel=refund_order_info]", "click #btn_sync_fail", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.Base.getDetail [41]", output);
        Assert.Contains("CALL aftersales.refund.Refund.get [9]", output);
        Assert.Contains("OPEN StockinSyncFailRefundWindow modal\nCALL aftersales.refund.RawRefund.queryFxStockinFail [\"\"]", output);
    }

    [Fact]
    public void QuickRefundSettingsRefuseTheSameShortcutTwiceAndKeepWhatIsSaved()
    {
        // The data is empty, so the reopened window's value reflects the first window's save. F2
        // for both shortcuts is refused, and F3 for printing is accepted and shown again as
        // Alt+F3.
        var output = HostRunner.Run("{}",
            "open SmartRefundSetWindow", "set #refund_shortcut F2", "set #print_shortcut F2", "click #btn_save", "set #print_shortcut F3",
            "click #btn_save", "open SmartRefundSetWindow", "dump #print_shortcut", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 存在相同的快捷键，请重新设置", output);
        Assert.Contains("CLOSE SmartRefundSetWindow", output);
        Assert.Contains("#print_shortcut[filter=0~9a~zA~Z+] = Alt+F3", output);
    }
}
