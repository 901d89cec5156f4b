using Xunit;

// JIT sales (sales/jit): PO and pick order query, pick split, refunds, warehouses, cooperations,
// account details and import, platform goods with their sync rules, export and download, real-time
// JIT orders, and the history (archived) lists.
public class JitSalesTests
{
    [Fact]
    public void PoQueryListsPosAndTheirPickOrdersAndAsksForAShopBeforeDownloading()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.getInvalidGoodsCount': [{'json_value': '1500'}],
            'sales.jit.JitPo.queryPoList': [{'rec_id': 3, 'po_no': 'PO3', 'shop_id': 2}], 'sales.jit.JitPo.queryOrderList': [{'rec_id': 8, 'status': 10, 'src_tids': 'T1'}]}}"),
            "open JitPoQueryWindow", "dump #invalid_goods_num", "click #btn_po_download", "set [qp=pick_no] P1",
            "check #po_list>tr[rec_id=3]", "click #po_list>tr[rec_id=3]", "check #pick_list>tr[rec_id=8]", "click #pick_list>tr[rec_id=8]",
            "click #pick_bottom_tabs>.strip>[panel=pick_log]", "set #vip_shop_sel 2", "click #btn_po_download", "set edit 1001", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // More than 999 invalid goods show as 999﹢.
        Assert.Contains("span#invalid_goods_num \"999﹢\"", output);
        Assert.Contains("ALERT 请在左边选择框中选择相应的店铺！", output);
        // A PO row shows its log and limits the pick orders to its PO number.
        Assert.Contains("CALL sales.jit.JitPo.getPoLog [3]\nCALL sales.jit.JitPo.queryOrderList [\"{\\\"pick_no\\\":\\\"P1\\\",\\\"po_no_list\\\":\\\"PO3\\\"}\"]", output);
        Assert.Contains("CALL sales.jit.JitPo.getOrderDetailList [8]", output);
        Assert.Contains("CALL sales.jit.JitPo.getOrderLog [8]", output);
        Assert.Contains("CALL sales.jit.JitPo.queryPoList [\"{\\\"shop_id\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("CALL sales.jit.JitPo.downloadPo [2,\"1001\"]\nALERT 下载成功!", output);
    }

    [Fact]
    public void PickSplitMovesTheSplitNumbersToANewPickAndRefusesOverSplits()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.getPick': {'order_no': 'JP8', 'goods_num': 5},
            'sales.jit.JitPo.queryOrdersSplitAdapter': [{'rec_id': 21, 'spec_no': 'A1', 'num': 3, 'split_num': 0, 'left_num': 3, 'suite_id': 0},
              {'rec_id': 22, 'spec_no': 'B2', 'num': 2, 'split_num': 0, 'left_num': 2, 'suite_id': 4}]}}"),
            "open PickSplitWindow 8", "click #btn_save", "click #btn_generate_new_trade", "set #main_goods_list>tr[rec_id=21]>td>[field=split_num] 4", "dump #error_tip",
            "set #main_goods_list>tr[rec_id=21]>td>[field=split_num] 3", "set #main_goods_list>tr[rec_id=22]>td>[field=split_num] 2", "click #btn_generate_new_trade",
            "set #main_goods_list>tr[rec_id=21]>td>[field=split_num] 1", "click #btn_generate_new_trade", "dump #new_info", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请拆分订单", output);
        Assert.Contains("ALERT 至少要拆出一件货品", output);
        Assert.Contains("span#error_tip \"拆分数量不能大于货品数量\"", output);
        Assert.Contains("ALERT 原订单至少要保留一件货品", output);
        Assert.Contains("span[field=goods_num] \"3\"", output);
        Assert.Contains("CALL sales.jit.JitPo.manualSplit [8,\"[{\\\"rec_id\\\":21,\\\"num\\\":1.0,\\\"suite_id\\\":0},{\\\"rec_id\\\":22,\\\"num\\\":2.0,\\\"suite_id\\\":4}]\"]\nALERT 拆分成功\nCLOSE PickSplitWindow", output);
    }

    [Fact]
    public void RefundsShowTheirTabsAndBatchActionsReportTheOrdersThatFailed()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitRefund.queryRefundList': [{'rec_id': 5, 'jit_refund_no': 'R5', 'status': 10}, {'rec_id': 6, 'jit_refund_no': 'R6', 'status': 25}],
            'sales.jit.JitRefund.checkRefundOrder': [{'order_id': 6, 'order_no': 'R6', 'error': '状态不正确'}]}}"),
            "open JitRefundMgrWindow", "check #refund_list>tr[rec_id=5]", "click #refund_list>tr[rec_id=5]", "click #bottom_tabs>.strip>[panel=jit_refund_log]",
            "popup #refund_menu", "dump #refund_menu", "answer no", "click #mnu_refund_cancle", "click #mnu_chg_warehouse>li",
            "check #refund_list>tr[rec_id=6]", "click #btn_refund_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL sales.jit.JitRefund.getRefundDetailByJitRefundNo [\"R5\"]", output);
        Assert.Contains("CALL sales.jit.JitRefund.getRefundOrderLog [5]", output);
        // A refund waiting to be handed in (10) can be handed in and cancelled but not checked.
        Assert.Contains("li#mnu_refund_check {disabled}", output);
        Assert.Contains("li#mnu_refund_deliver \"递交\"", output);
        Assert.Contains("li#mnu_refund_cancle \"取消\"", output);
        Assert.Contains("CONFIRM 确定取消选中的1个退货单吗？ -> no\n> click", output);
        Assert.DoesNotContain("cancelJitRefund", output);
        Assert.Contains("CALL sales.jit.JitRefund.changeRefundStockInWarehouse [1,\"[5]\"]", output);
        Assert.Contains("ALERT 修改仓库成功！", output);
        Assert.Contains("CALL sales.jit.JitRefund.checkRefundOrder [\"[6]\"]\nCALL sales.jit.JitRefund.queryRefundList [\"{\\\"status\\\":\\\"0\\\"}\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void WarehousesAreAddedAndChangedAndTheRequiredFieldsAreAskedFor()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitWarehouse.warehouseQuery': [{'rec_id': 4, 'warehouse_no': 'VIP_NH', 'warehouse_name': '南海仓'}],
            'sales.jit.JitWarehouse.getWarehouseDetailById': {'warehouse_no': 'VIP_NH', 'warehouse_name': '南海仓', 'contact': '王', 'telno': '1', 'address': 'a', 'created': '2026-01-01'}}}"),
            "open JitWarehouseMgrWindow", "click #btn_chg", "click #btn_new", "click #btn_save", "set [field=warehouse_no] VIP_SH", "set [field=warehouse_name] SH",
            "click #btn_save", "check #warehouse_list>tr[rec_id=4]", "dblclick #warehouse_list>tr[rec_id=4]", "set [field=contact] Li", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 选择的仓库无效,请重新选择!", output);
        Assert.Contains("INVALID input[type=text][field=warehouse_no][required]", output);
        Assert.Contains("CALL sales.jit.JitWarehouse.warehouseInsert [\"{\\\"warehouse_no\\\":\\\"VIP_SH\\\",\\\"warehouse_name\\\":\\\"SH\\\",\\\"contact\\\":\\\"\\\",\\\"telno\\\":\\\"\\\",\\\"address\\\":\\\"\\\",\\\"warehouse_id\\\":0}\"]\nCLOSE JitWarehouseEditWindow 1\nCALL sales.jit.JitWarehouse.warehouseQuery", output);
        Assert.Contains("CALL sales.jit.JitWarehouse.getWarehouseDetailById [4]", output);
        Assert.Contains("CALL sales.jit.JitWarehouse.warehouseUpdate [\"{\\\"warehouse_no\\\":\\\"VIP_NH\\\",\\\"warehouse_name\\\":\\\"\\\\u5357\\\\u6d77\\\\u4ed3\\\",\\\"contact\\\":\\\"Li\\\",\\\"telno\\\":\\\"1\\\",\\\"address\\\":\\\"a\\\",\\\"warehouse_id\\\":4}\"]", output);
    }

    [Fact]
    public void CooperationsNeedAShopAndACodeAndAskBeforeSavingWithoutAWarehouse()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitApiGoods.getCooperation': [{'rec_id': 9, 'cooperation_no': 'C9', 'brand_no': 'B1', 'rule_name': 'R'}],
            'sales.jit.JitApiGoods.getCooperationById': {'cooperation_no': 'C9', 'brand_no': 'B1', 'warehouse_id': 1, 'stock_syn_rule_id': 7}}}"),
            "open JitCooperationDetailWindow", "click #btn_save", "set #shop_id 2", "click #btn_save", "set #cooperation_no C10", "set [qp=syn_rule_id] 7",
            "answer no", "click #btn_save", "set #warehouse_id 1", "click #btn_save", "check #cooperation_list>tr[rec_id=9]", "click #mun_disabled",
            "check #cooperation_list>tr[rec_id=9]", "dblclick #cooperation_list>tr[rec_id=9]", "set [field=brand_no] B2", "click #btn_save",
            "check #cooperation_list>tr[rec_id=9]", "click #mnu_ref_stock_template>li", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择店铺", output);
        Assert.Contains("ALERT 请填写常态编码", output);
        Assert.Contains("CONFIRM 仓库为“无”，是否保存? -> no\n> set", output);
        // The chosen rule's caption is saved as its name.
        Assert.Contains("CALL sales.jit.JitApiGoods.saveCooperation [\"{\\\"shop_id\\\":\\\"2\\\",\\\"cooperation_no\\\":\\\"C10\\\",\\\"warehouse_id\\\":\\\"1\\\",\\\"syn_rule_id\\\":\\\"7\\\",\\\"rule_name\\\":\\\"\\\\u5e38\\\\u6001\\\\u7b56\\\\u75657\\\"}\"]\nALERT 保存成功", output);
        Assert.Contains("CALL sales.jit.JitApiGoods.disableCooperation [1,\"[9]\"]", output);
        Assert.Contains("CALL sales.jit.JitApiGoods.saveCooperation [\"{\\\"cooperation_no\\\":\\\"C9\\\",\\\"brand_no\\\":\\\"B2\\\",\\\"warehouse_id\\\":1,\\\"stock_syn_rule_id\\\":7,\\\"rec_id\\\":9,", output);
        Assert.Contains("CALL sales.jit.JitApiGoods.updateCooperationSynRule [9,7]\nALERT 引用同步策略完成", output);
    }
}
