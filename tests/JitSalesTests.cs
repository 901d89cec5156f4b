/*
 * Each test opens a JIT sales window through HostRunner.Run with canned replies and walks one user
 * path, refusals first, then the valid case. Where order matters, the assertions join transcript
 * lines with \n, so any call, alert or window line slipped between them breaks the test. A CONFIRM
 * answers yes unless an answer no step comes before it. A calls key followed by an argument list
 * answers only the call with those arguments, and the plain key answers the rest.
 */
using Xunit;

// JIT sales (sales/jit): PO and pick order query, pick split, refunds, warehouses, cooperations,
// account details and import, platform goods with their sync rules, export and download, real-time
// JIT orders, and the history (archived) lists.
public class JitSalesTests
{
    [Fact]
    public void PoQueryListsPosAndTheirPickOrdersAndAsksForAShopBeforeDownloading()
    {
        // getInvalidGoodsCount answers 1500, which is over the badge's 999. The first download
        // comes before any shop is chosen and is refused. Once vip_shop_sel is set to 2, the
        // second download asks for a number in an edit and sends it.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 2, 'name': '唯品会店'}], 'sales.jit.JitPo.getInvalidGoodsCount': [{'json_value': '1500'}],
            'sales.jit.JitPo.queryPoList': [{'rec_id': 3, 'po_no': 'PO3', 'shop_id': 2}], 'sales.jit.JitPo.queryOrderList': [{'rec_id': 8, 'status': 10, 'src_tids': 'T1'}]}}"),
            "open JitPoQueryWindow", "dump #invalid_goods_num", "click #btn_po_download", "set [qp=pick_no] P1",
            "check #po_list>tr[rec_id=3]", "click #po_list>tr[rec_id=3]", "check #pick_list>tr[rec_id=8]", "click #pick_list>tr[rec_id=8]",
            "click #pick_bottom_tabs>.strip>[panel=pick_log]", "set #vip_shop_sel 2", "click #btn_po_download", "set edit 1001", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // More than 999 invalid goods show as 999﹢.
        Assert.Contains("span#invalid_goods_num \"999﹢\"", output);
        Assert.Contains("ALERT 请在左边选择框中选择相应的店铺！", output);
        // A PO row shows its log and limits the pick orders to its PO number.
        Assert.Contains("CALL sales.jit.JitPo.getPoLog [3]\nCALL sales.jit.JitPo.queryOrderList [\"{\\\"pick_no\\\":\\\"P1\\\",\\\"po_no_list\\\":\\\"PO3\\\"}\"]", output);
        // Clicking pick 8 loads its detail lines, and its log tab loads the log.
        Assert.Contains("CALL sales.jit.JitPo.getOrderDetailList [8]", output);
        Assert.Contains("CALL sales.jit.JitPo.getOrderLog [8]", output);
        // Choosing shop 2 requeries the PO list with the shop id as text.
        Assert.Contains("CALL sales.jit.JitPo.queryPoList [\"{\\\"shop_id\\\":\\\"2\\\"}\"]", output);
        // downloadPo takes the shop as a number and the typed PO number as text.
        Assert.Contains("CALL sales.jit.JitPo.downloadPo [2,\"1001\"]\nALERT 下载成功!", output);
    }

    [Fact]
    public void PickSplitMovesTheSplitNumbersToANewPickAndRefusesOverSplits()
    {
        // Pick 9 holds one goods and is refused. Pick 8 holds five, split over row 21 (3 goods, no
        // suite) and row 22 (2 goods, suite 4). The steps then walk every refusal of the split
        // dialog before making a valid split.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.getInvalidGoodsCount': [{'json_value': '0'}],
            'sales.jit.JitPo.queryOrderList': [{'rec_id': 8, 'status': 10, 'src_tids': '', 'goods_count': 5}, {'rec_id': 9, 'status': 10, 'src_tids': '', 'goods_count': 1}],
            'sales.jit.JitPo.getPick': {'order_no': 'JP8', 'goods_num': 5},
            'sales.jit.JitPo.queryOrdersSplitAdapter': [{'rec_id': 21, 'spec_no': 'A1', 'num': 3, 'split_num': 0, 'left_num': 3, 'suite_id': 0},
              {'rec_id': 22, 'spec_no': 'B2', 'num': 2, 'split_num': 0, 'left_num': 2, 'suite_id': 4}]}}"),
            "open JitPoQueryWindow", "click #pick_show>.flat_bar>#btn_search", "check #pick_list>tr[rec_id=9]", "click #mnu_split", "check #pick_list>tr[rec_id=8]", "click #mnu_split",
            "click #btn_save", "click #btn_generate_new_trade", "set #main_goods_list>tr[rec_id=21]>td>[field=split_num] 4", "dump #error_tip",
            "set #main_goods_list>tr[rec_id=21]>td>[field=split_num] 3", "set #main_goods_list>tr[rec_id=22]>td>[field=split_num] 2", "click #btn_generate_new_trade",
            "set #main_goods_list>tr[rec_id=21]>td>[field=split_num] 1", "click #btn_generate_new_trade", "dump #new_info", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // goods_count 1 is below the 2 a split needs.
        Assert.Contains("ALERT 订单中的货品数量小于2,不可拆分", output);
        Assert.Contains("CALL sales.jit.JitPo.checkSplit [8]\nOPEN PickSplitWindow modal\nCALL sales.jit.JitPo.getPick [8]", output);
        // btn_save before any split has been generated is refused.
        Assert.Contains("ALERT 请拆分订单", output);
        // Generating with every split_num still at 0 is refused.
        Assert.Contains("ALERT 至少要拆出一件货品", output);
        // Typing 4 for row 21, which holds 3, sets the inline tip.
        Assert.Contains("span#error_tip \"拆分数量不能大于货品数量\"", output);
        // Splitting 3 and 2 would move all five goods and leave the original pick empty.
        Assert.Contains("ALERT 原订单至少要保留一件货品", output);
        // With 1 and 2 the new pick shows 3 goods, and the original keeps 2 of row 21 and none of
        // row 22.
        Assert.Contains("span[field=goods_num] \"3\"", output);
        // Each row goes with its suite_id and its count written as 1.0 or 2.0. Closing the dialog
        // with 1 requeries the pick list.
        Assert.Contains("CALL sales.jit.JitPo.manualSplit [8,\"[{\\\"rec_id\\\":21,\\\"num\\\":1.0,\\\"suite_id\\\":0},{\\\"rec_id\\\":22,\\\"num\\\":2.0,\\\"suite_id\\\":4}]\"]\nALERT 拆分成功\nCLOSE PickSplitWindow 1\nCALL sales.jit.JitPo.queryOrderList", output);
    }

    [Fact]
    public void RefundsShowTheirTabsAndBatchActionsReportTheOrdersThatFailed()
    {
        // Refund 5 waits at status 10 and refund 6 is at 25. checkRefundOrder answers one failure
        // for 6, and that failure opens ErrorListWindow after the list is reread with status "0".
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitRefund.queryRefundList': [{'rec_id': 5, 'jit_refund_no': 'R5', 'status': 10}, {'rec_id': 6, 'jit_refund_no': 'R6', 'status': 25}],
            'sales.jit.JitRefund.checkRefundOrder': [{'order_id': 6, 'order_no': 'R6', 'error': '状态不正确'}], 'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}]}}"),
            "open JitRefundMgrWindow", "check #refund_list>tr[rec_id=5]", "click #refund_list>tr[rec_id=5]", "click #bottom_tabs>.strip>[panel=jit_refund_log]",
            "popup #refund_menu", "dump #refund_menu", "answer no", "click #mnu_refund_cancle", "click #mnu_chg_warehouse>li",
            "check #refund_list>tr[rec_id=6]", "click #btn_refund_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL sales.jit.JitRefund.getRefundDetailByJitRefundNo [\"R5\"]", output);
        Assert.Contains("CALL sales.jit.JitRefund.getRefundOrderLog [5]", output);
        // A refund waiting to be handed in (10) can be handed in and cancelled but not checked.
        Assert.Contains("li#mnu_refund_check {disabled}", output);
        Assert.Contains("li#mnu_refund_deliver \"递交\"", output);
        Assert.Contains("li#mnu_refund_cancle \"取消\"", output);
        // answer no refuses the cancel, so no cancel call follows.
        Assert.Contains("CONFIRM 确定取消选中的1个退货单吗？ -> no\n> click", output);
        Assert.DoesNotContain("cancelJitRefund", output);
        // The item for warehouse 1, the only one mine returns, moves refund 5, with the ids sent
        // as JSON text.
        Assert.Contains("CALL sales.jit.JitRefund.changeRefundStockInWarehouse [1,\"[5]\"]", output);
        Assert.Contains("ALERT 修改仓库成功！", output);
        Assert.Contains("CALL sales.jit.JitRefund.checkRefundOrder [\"[6]\"]\nCALL sales.jit.JitRefund.queryRefundList [\"{\\\"status\\\":\\\"0\\\"}\"]\nOPEN ErrorListWindow", output);
    }

    [Fact]
    public void WarehousesAreAddedAndChangedAndTheRequiredFieldsAreAskedFor()
    {
        // btn_chg with nothing checked is refused, and an empty save from btn_new marks
        // warehouse_no invalid. Then a filled new warehouse and an edited existing one each save
        // and close.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitWarehouse.warehouseQuery': [{'rec_id': 4, 'warehouse_no': 'VIP_NH', 'warehouse_name': '南海仓'}],
            'sales.jit.JitWarehouse.getWarehouseDetailById': {'warehouse_no': 'VIP_NH', 'warehouse_name': '南海仓', 'contact': '王', 'telno': '1', 'address': 'a', 'created': '2026-01-01'}}}"),
            "open JitWarehouseMgrWindow", "click #btn_chg", "click #btn_new", "click #btn_save", "set [field=warehouse_no] VIP_SH", "set [field=warehouse_name] SH",
            "click #btn_save", "check #warehouse_list>tr[rec_id=4]", "dblclick #warehouse_list>tr[rec_id=4]", "set [field=contact] Li", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 选择的仓库无效,请重新选择!", output);
        Assert.Contains("INVALID input[type=text][field=warehouse_no][required]", output);
        // A new warehouse sends empty text for the untouched fields and warehouse_id 0. Closing
        // the editor with 1 rereads the list.
        Assert.Contains("CALL sales.jit.JitWarehouse.warehouseInsert [\"{\\\"warehouse_no\\\":\\\"VIP_SH\\\",\\\"warehouse_name\\\":\\\"SH\\\",\\\"contact\\\":\\\"\\\",\\\"telno\\\":\\\"\\\",\\\"address\\\":\\\"\\\",\\\"warehouse_id\\\":0}\"]\nCLOSE JitWarehouseEditWindow 1\nCALL sales.jit.JitWarehouse.warehouseQuery", output);
        Assert.Contains("CALL sales.jit.JitWarehouse.getWarehouseDetailById [4]", output);
        Assert.Contains("CALL sales.jit.JitWarehouse.warehouseUpdate [\"{\\\"warehouse_no\\\":\\\"VIP_NH\\\",\\\"warehouse_name\\\":\\\"\\\\u5357\\\\u6d77\\\\u4ed3\\\",\\\"contact\\\":\\\"Li\\\",\\\"telno\\\":\\\"1\\\",\\\"address\\\":\\\"a\\\",\\\"warehouse_id\\\":4}\"]", output);
    }

    [Fact]
    public void CooperationsNeedAShopAndACodeAndAskBeforeSavingWithoutAWarehouse()
    {
        // The first three saves trace the order of checks: shop, then cooperation code, then a
        // confirm for a missing warehouse, answered no so the window stays open. Later steps reuse
        // cooperation 9 for disabling, editing and applying the stock template.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 2, 'name': '唯品会店'}], 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'sales.jit.JitApiGoods.getCooperation': [{'rec_id': 9, 'cooperation_no': 'C9', 'brand_no': 'B1', 'rule_name': 'R'}],
            'sales.jit.JitApiGoods.getCooperationById': {'cooperation_no': 'C9', 'brand_no': 'B1', 'warehouse_id': 1, 'stock_syn_rule_id': 7},
            'setting.strategy.StockSyncTemplate.query': [{'rec_id': 7, 'rule_name': '常态策略7'}]}}"),
            "open JitCooperationDetailWindow", "click #btn_save", "set #shop_id 2", "click #btn_save", "set #cooperation_no C10", "set [qp=syn_rule_id] 7",
            "answer no", "click #btn_save", "set #warehouse_id 1", "click #btn_save", "check #cooperation_list>tr[rec_id=9]", "click #mun_disabled",
            "check #cooperation_list>tr[rec_id=9]", "dblclick #cooperation_list>tr[rec_id=9]", "set [field=brand_no] B2", "click #btn_save",
            "check #cooperation_list>tr[rec_id=9]", "click #mnu_ref_stock_template>li", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择店铺", output);
        Assert.Contains("ALERT 请填写常态编码", output);
        Assert.Contains("CONFIRM 仓库为“无”，是否保存? -> no\n> set", output);
        // The chosen rule's caption is saved as its name.
        Assert.Contains("CALL sales.jit.JitApiGoods.saveCooperation [\"{\\\"shop_id\\\":\\\"2\\\",\\\"cooperation_no\\\":\\\"C10\\\",\\\"warehouse_id\\\":\\\"1\\\",\\\"syn_rule_id\\\":\\\"7\\\",\\\"rule_name\\\":\\\"\\\\u5e38\\\\u6001\\\\u7b56\\\\u75657\\\"}\"]\nALERT 保存成功", output);
        // #mun_disabled sends 1 with the checked ids as JSON text.
        Assert.Contains("CALL sales.jit.JitApiGoods.disableCooperation [1,\"[9]\"]", output);
        // Editing resends the loaded values as numbers plus rec_id, with the typed brand_no.
        Assert.Contains("CALL sales.jit.JitApiGoods.saveCooperation [\"{\\\"cooperation_no\\\":\\\"C9\\\",\\\"brand_no\\\":\\\"B2\\\",\\\"warehouse_id\\\":1,\\\"stock_syn_rule_id\\\":7,\\\"rec_id\\\":9,", output);
        // Choosing the template item sends cooperation 9 with rule 7.
        Assert.Contains("CALL sales.jit.JitApiGoods.updateCooperationSynRule [9,7]\nALERT 引用同步策略完成", output);
    }

    [Fact]
    public void AccountReceiptsAreCheckedLocallyThenByTheServerAndTheRowIsReread()
    {
        // The receipt reply carries sys_code 1 and a sys_message, which is alerted. received 60 in
        // the fa_jit_check_get reply is what the list shows after the dialog closes.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.Payment.allPayAccount': [{'id': 2, 'name': '银行账户'}], 'fa_jit_check_query': [{'rec_id': 11, 'po_no': 'PO11', 'amount': 100}],
            'fa_jit_check_get': {'rec_id': 11, 'po_no': 'PO11', 'amount': 100, 'received': 60}, 'fa_jit_check_receive_return_amount': {'sys_code': 1, 'sys_message': '余额不足'}}}"),
            "open JitAccountDetailWindow", "click #mnu_li_receive", "check #account_detail_list>tr[rec_id=11]", "click #account_detail_list>tr[rec_id=11]",
            "click #mnu_li_receive", "dump #type", "click #btn_save", "set #amount 60", "click #btn_save", "set #account_id 2", "click #btn_save", "close",
            "dump #account_detail_list>tr", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first receipt click has no row checked.
        Assert.Contains("ALERT 请选择需要收款的PO单", output);
        Assert.Contains("CALL jit_get_po_goods_list_by_po_no [\"PO11\"]", output);
        // A receipt opens the dialog as type 3.
        Assert.Contains("option[value=3] {checked} \"收款\"", output);
        // Saving with no amount fails the number check before the account is checked.
        Assert.Contains("ALERT 输入金额不是有效数字", output);
        Assert.Contains("ALERT 请选择结算账户", output);
        // The request holds the field values as text, with type "3" from the dialog's preselected
        // option, and obj_id 0 with an empty obj_name.
        Assert.Contains("CALL fa_jit_check_receive_return_amount [11,{\"type\":\"3\",\"amount\":\"60\",\"account_id\":\"2\",\"pay_receipt\":\"5\",\"obj_id\":0,\"obj_name\":\"\"}]\nALERT 余额不足", output);
        // Closing the dialog, here with 2, rereads row 11 so its received column updates.
        Assert.Contains("CLOSE JitReceivePayWindow 2\nCALL fa_jit_check_get [11]", output);
        Assert.Contains("td[field=received] \"60\"", output);
    }

    [Fact]
    public void AccountImportReportsItsResultAndOnlyOpenStatementsAreSettledOrDeleted()
    {
        // The returns entry makes the import button's call answer an error, which is alerted as it
        // stands. Statement 2 starts open at status 10, and its reread after checking answers
        // status 20.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'jit_accounts_query': [{'rec_id': 1, 'account_no': 'A1', 'status': 20}, {'rec_id': 2, 'account_no': 'A2', 'status': 10}],
            'jit_accounts_get_by_id': {'rec_id': 2, 'account_no': 'A2', 'status': 20}}, 'returns': {'import': {'error': '第2行金额错误'}}}"),
            "open JitAccountImportWindow", "click [import_code=jit_accounts_detail]>button", "click #btn_check", "check #accounts_list>tr[rec_id=2]",
            "click #accounts_list>tr[rec_id=2]", "answer no", "click #btn_delete", "click #btn_check", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("XCALL div[import_code=jit_accounts_detail] import [0]\nALERT 第2行金额错误", output);
        Assert.Contains("ALERT 请选择结账单", output);
        Assert.Contains("CALL jit_accounts_detail_get [2]", output);
        // answer no keeps the statement on the first delete. The check then rereads row 2, and
        // because it is no longer status 10, the second delete is refused before any call.
        Assert.Contains("CONFIRM 确定删除记录？ -> no\n> click #btn_check\nCALL jit_accounts_check [2]\nCALL jit_accounts_get_by_id [2]\n> click #btn_delete\nALERT 单据状态不正确", output);
    }

    [Fact]
    public void PlatformGoodsShowTheMatchedGoodsAndSyncOnlyMatchedOnesByHand()
    {
        // Goods 31 is matched to the single spec 55 (match_type 1), and goods 32 is not matched.
        // Clicking 31 shows that spec and its stock, and the later actions run with both goods
        // checked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitApiGoods.query': [{'rec_id': 31, 'goods_no': 'G1', 'spec_no': 'S1', 'match_status': 30, 'spec_id': 55, 'match_type': 1},
              {'rec_id': 32, 'goods_no': 'G2', 'spec_no': 'S2', 'match_status': 10, 'spec_id': 0, 'match_type': 0}],
            'goods.GoodsSpec.get': {'spec_no': 'S1', 'goods_name': 'Shirt'}, 'sales.jit.JitApiGoods.autoMatch': [{'json_value': '1'}],
            'sales.jit.JitApiGoods.exportQuery': [{'rec_id': 42, 'goods_no': 'G42'}]}}"),
            "open JitApiGoodsWindow", "check #api_goods_list>tr[rec_id=31]", "click #api_goods_list>tr[rec_id=31]", "dump #sys_goods_detail",
            "click #bottom_tabs>.strip>[panel=syn_stock_detail]", "click #mnu_syn_stock", "check #api_goods_list>tr[rec_id=32]", "click #btn_sync_manual",
            "click #mnu_auto_match", "click #btn_export", "click #btn_seleted", "check #api_goods_list>tr[rec_id=42]", "click #btn_seleted", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // A single-spec match shows the spec, not a suite.
        Assert.Contains("CALL goods.GoodsSpec.get [55]", output);
        Assert.Contains("span[field=is_suite] \"否\"", output);
        Assert.Contains("CALL wms.StockSpec.queryStockBySpecId [\"{\\\"spec_id\\\":55}\"]", output);
        // A sync of the matched goods is followed by rereading just those rows.
        Assert.Contains("CALL sales.jit.JitApiGoods.stockSync [\"[31]\"]\nALERT 操作已提交,请查看同步日志\nCALL sales.jit.JitApiGoods.batchQuery [\"[31]\"]", output);
        // With 32 also checked, the manual sync is refused, because 32 has spec_id 0.
        Assert.Contains("ALERT 存在未匹配的系统货品", output);
        // autoMatch receives both checked ids, and its reply 1 is the count shown in the alert.
        Assert.Contains("CALL sales.jit.JitApiGoods.autoMatch [\"[31,32]\"]\nALERT 自动完成“1”个货品匹配", output);
        // The export window shows its choice in the goods list.
        Assert.Contains("OPEN ExportJitApiGoodsWindow\nCALL sales.jit.JitApiGoods.exportQuery [\"{\\\"goods_type\\\":\\\"0\\\"}\",null]", output);
        // The export window's pick button with no row checked.
        Assert.Contains("ALERT 请选择要操作的货品", output);
        // The chosen ids go as JSON text in the third argument of query.
        Assert.Contains("CALL sales.jit.JitApiGoods.query [\"{}\",null,\"[42]\"]", output);
    }

    [Fact]
    public void SyncRulesCheckWarehousesAndLimitsAndSaveTheStockMaskOrRestoreTheDefault()
    {
        // Goods 31 loads with no warehouses, min and max both 0, and mask 524293. Saves are
        // refused for the missing warehouse and for a max of 5 equal to the min of 5, then pass
        // with max 0.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'sales.jit.JitApiGoods.get': {'goods_no': 'G1', 'stock_syn_rule_id': 41, 'stock_syn_warehouses': null,
            'stock_syn_min': 0, 'stock_syn_max': 0, 'stock_syn_mask': 524293, 'stock_syn_rule_no': 'R3'}}}"),
            "open JitSynRuleEditWindow [31]", "dump #condition", "click #btn_save", "set [field=stock_syn_warehouses] 1", "set [field=stock_syn_min] 5",
            "set [field=stock_syn_max] 5", "click #btn_save", "set [field=stock_syn_max] 0", "check #condition>div>widget[stock=2]", "click #btn_save",
            "open JitSynRuleEditWindow [31,32]", "click widget[name=bUserRule][value=1]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Mask 524293: boxes 1 and 3 ticked; the inverted bit of box 20 leaves it unticked.
        Assert.Contains("widget[type=checkbox][stock=1] = true {checked}", output);
        Assert.Contains("widget[type=checkbox][stock=3] = true {checked}", output);
        // 524293 is 524288 + 4 + 1. Bits 0 and 2 tick boxes 1 and 3, and bit 19 belongs to box 20.
        // Ticking box 2 adds 2, so the mask is saved as 524295 with the other bits kept.
        Assert.Contains("widget[type=checkbox][stock=20] = false", output);
        Assert.Contains("ALERT 请选择仓库", output);
        Assert.Contains("ALERT 最大库存不能小于或等于最小库存", output);
        // A maximum of 0 is no maximum.
        Assert.Contains("CALL sales.jit.JitApiGoods.updateSynRule [\"[31]\",\"{\\\"stock_syn_warehouses\\\":\\\"1\\\",\\\"stock_syn_min\\\":\\\"5\\\",\\\"stock_syn_max\\\":\\\"0\\\",\\\"stock_syn_mask\\\":524295}\"]\nALERT 设置成功！", output);
        // Opened for two goods, choosing bUserRule 1 restores both goods rather than saving a
        // rule.
        Assert.Contains("CALL sales.jit.JitApiGoods.restoreSynRule [\"[31,32]\"]", output);
    }

    [Fact]
    public void InvalidGoodsAreMatchedToASpecAndOnlyWaitingRawPicksAreDelivered()
    {
        // The invalid goods X3 is matched by double-clicking spec 5 in the picker. The raw pick
        // list is then tried with pick 7 (status 20), and a fresh window with pick 8 (status 10).
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.getInvalidGoodsCount': [{'json_value': '2'}],
            'sales.jit.JitPo.queryInvalidGoods': [{'rec_id': 3, 'spec_no': 'X3', 'match_status': 1}], 'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5'}],
            'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5'}], 'sales.jit.JitPo.deliveryJitPickOrder': [],
            'sales.jit.JitPo.queryRawJitOrderList': [{'rec_id': 7, 'tid': 'RT7', 'status': 20}, {'rec_id': 8, 'tid': 'RT8', 'status': 10}]}}"),
            "open JitPoQueryWindow", "click #btn_invalid_goods", "check #invalidgoods_list>tr[rec_id=3]", "click #invalidgoods_list>tr[rec_id=3]",
            "click #btn_match_spec", "check #goods_list>tr[rec_id=5]", "dblclick #goods_list>tr[rec_id=5]", "close", "click #btn_raw_order_query",
            "check #raw_order_list>tr[rec_id=7]", "click #mnu_deliver", "close", "open RawJitOrderWindow", "check #raw_order_list>tr[rec_id=8]",
            "click #raw_order_list>tr[rec_id=8]", "click #mnu_deliver", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Clicking the invalid goods lists the raw picks for its spec_no.
        Assert.Contains("CALL sales.jit.JitPo.getRawPicksByInvalidGoods [\"X3\"]", output);
        // Closing the picker with 1 sends the checked invalid ids, the spec, and 1.
        Assert.Contains("CLOSE GoodsSpecSelectWindow 1\nCALL sales.jit.JitPo.manualGoodsMatch [\"[3]\",5,1]\nALERT 关联成功", output);
        // Closing the invalid goods rereads the badge.
        Assert.Contains("CLOSE JitPickInvalidGoodsWindow 2\nCALL sales.jit.JitPo.getInvalidGoodsCount []", output);
        // Raw picks open on the waiting ones (10); a delivered one can't be delivered again.
        Assert.Contains("CALL sales.jit.JitPo.queryRawJitOrderList [\"{\\\"status\\\":\\\"10\\\"}\"]", output);
        Assert.Contains("ALERT 原始拣货单必须为待递交状态", output);
        // The raw pick's detail is read by its tid, not by rec_id.
        Assert.Contains("CALL sales.jit.JitPo.getRawJitOrderDetailList [\"RT8\"]", output);
        Assert.Contains("CALL sales.jit.JitPo.deliveryJitPickOrder [\"[8]\"]\nALERT 递交成功！", output);
    }

    [Fact]
    public void PickDeliveryInfoNeedsWaybillAndDatesAndPicksAreRelatedToAnotherPick()
    {
        // There are two queryOrderList replies: the key with {"shop_id":0} answers the pick list
        // search, and the plain key answers the relation picker. The pick loads with logistics 5
        // and no waybill or arrival time, so the first save names both missing fields in one
        // alert.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.getInvalidGoodsCount': [{'json_value': '0'}],
            'sales.jit.JitPo.queryOrderList [`{\\`shop_id\\`:0}`]': [{'rec_id': 8, 'status': 20, 'warehouse_id': 3, 'warehouse_type': 1, 'receive_warehouse_id': 4, 'src_tids': '', 'jit_stockin_no': '', 'po_no_list': 'PO3'}],
            'sales.jit.JitPo.queryOrderList': [{'rec_id': 9, 'pick_no': 'JP9', 'jit_stockin_no': ''}],
            'sales.jit.JitPo.getSalesJitOrderById': {'pick_no': 'JP8', 'status': 20, 'logistics_id': 5, 'logistics_no': '', 'esti_consign_time': '2026-12-15'},
            'sales.jit.JitPo.isGetLogisticsFromVip': [{'json_value': 'false'}], 'setting.Logistics.salesList': [{'id': 5, 'name': '顺丰'}]}}"),
            "open JitPoQueryWindow", "click #pick_show>.flat_bar>#btn_search", "check #pick_list>tr[rec_id=8]", "click #mnu_delivery_new", "click #btn_save",
            "set [field=logistics_no] SF1", "set [field=esti_arrive_time] 2026-12-18", "click #btn_save", "check #pick_list>tr[rec_id=8]", "click #mnu_order_relation",
            "click #btn_ok", "check #jit_pick_list>tr[rec_id=9]", "click #jit_pick_list>tr[rec_id=9]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN JitDeliveryEditWindow modal\nCALL sales.jit.JitPo.getSalesJitOrderById [8]\nCALL setting.Logistics.salesList []\nCALL sales.jit.JitPo.isGetLogisticsFromVip [5]", output);
        Assert.Contains("ALERT 请填写运单号；预计到货时间不能为空；", output);
        // The saved info carries the loaded ids and consign time, the typed waybill and arrival
        // time, logistics_mode 1, and an empty remark.
        Assert.Contains("CALL sales.jit.JitPo.saveOrderDeliveryInfo [\"{\\\"logistics_id\\\":5,\\\"logistics_no\\\":\\\"SF1\\\",\\\"logistics_mobile\\\":\\\"\\\",\\\"esti_consign_time\\\":\\\"2026-12-15\\\",\\\"esti_arrive_time\\\":\\\"2026-12-18\\\",\\\"logistics_mode\\\":1,\\\"stockout_remark\\\":\\\"\\\",\\\"rec_id\\\":8}\"]\nALERT 保存成功！\nCLOSE JitDeliveryEditWindow 1", output);
        // A checked pick of a JITX warehouse (type 1) is related among checked and later picks of its warehouse.
        Assert.Contains("CALL sales.jit.JitPo.queryOrderList [\"{\\\"status\\\":\\\"20,30\\\",\\\"warehouse_id\\\":3,\\\"relation_main_id\\\":0,\\\"receive_warehouse_id\\\":4,\\\"exclude_rec_id\\\":8}\"]", output);
        // btn_ok in the picker with nothing chosen.
        Assert.Contains("ALERT 请选择拣货单", output);
        Assert.Contains("CALL sales.jit.JitPo.getOrderDetailList [9]", output);
        // Closing the picker with 1 relates pick 8 to the chosen pick 9.
        Assert.Contains("CLOSE JitOrderSelectWindow 1\nCALL sales.jit.JitPo.relationOrderNo [8,9]\nALERT 关联成功!", output);
    }

    // A carrier that takes its waybill from the platform makes the number optional only while it stays chosen.
    [Fact]
    public void DeliveryNeedsAWaybillNumberAgainAfterSwitchingToAnOrdinaryCarrier()
    {
        // The pick loads with carrier 6, whose isGetLogisticsFromVip answers true. Switching to
        // carrier 5 asks again and gets false, so the save demands the waybill even though both
        // dates are set.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.getSalesJitOrderById': {'pick_no': 'JP8', 'status': 20, 'logistics_id': 6, 'logistics_no': '', 'esti_consign_time': '2026-12-15', 'esti_arrive_time': '2026-12-18'},
            'sales.jit.JitPo.isGetLogisticsFromVip [6]': [{'json_value': 'true'}], 'sales.jit.JitPo.isGetLogisticsFromVip [5]': [{'json_value': 'false'}],
            'setting.Logistics.salesList': [{'id': 5, 'name': '顺丰'}, {'id': 6, 'name': '唯品会物流'}]}}"),
            "open JitDeliveryEditWindow 8", "set #jit_logistics 5", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The save reads jit_skip_check_logistics_to_wms before raising the waybill alert.
        Assert.Contains("CALL sales.jit.JitPo.isGetLogisticsFromVip [5]\n> click #btn_save\nCALL setting.SysSetting.get [\"jit_skip_check_logistics_to_wms\"]\nALERT 请填写运单号；", output);
        Assert.DoesNotContain("saveOrderDeliveryInfo", output);
    }

    [Fact]
    public void RealTimeOrdersAreArchivedAndArchivedPicksOrdersAndRefundsAreBroughtBack()
    {
        // The test walks four windows. It archives a real-time order, and unarchives a history
        // pick and browses its raw picks. It answers no to the history trade confirm, and
        // unarchives a history refund after first trying with none checked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitPo.queryJitTrade': [{'rec_id': 61, 'cooperation_no': 'C1', 'spec_no': 'S1'}],
            'sales.jit.HisJitPo.batchJitInstantOrderFile': [{'order_id': 61, 'order_no': 'C1 -- S1', 'error': 'open'}],
            'sales.jit.HisJitPo.queryHisOrderList': [{'rec_id': 8, 'pick_no': 'JP8', 'src_tids': 'T8'}], 'sales.jit.HisJitPo.queryHisRawJitOrderList': [{'rec_id': 2, 'tid': 'RT2'}],
            'sales.jit.HisJitPo.queryHisJitTrade': [{'rec_id': 62, 'cooperation_no': 'C2'}], 'sales.jit.HisJitPo.queryRefundList': [{'rec_id': 5, 'jit_refund_no': 'R5'}]}}"),
            "open JitTradeQueryWindow", "click #mnu_file", "check #jit_trade_list>tr[rec_id=61]", "click #jit_trade_list>tr[rec_id=61]", "click #mnu_file",
            "open JitPoQueryHistoryWindow", "click #btn_search", "check #pick_list>tr[rec_id=8]", "click #pick_list>tr[rec_id=8]",
            "click #pick_bottom_tabs>.strip>[panel=raw_pick]", "click #mnu_unfile", "click #btn_raw_order_query", "set [qp=status] 20",
            "check #raw_order_list>tr[rec_id=2]", "click #raw_order_list>tr[rec_id=2]", "close",
            "open JitTradeQueryHistoryWindow", "check #jit_trade_list>tr[rec_id=62]", "answer no", "click #mnu_file",
            "open JitRefundMgrHistoryWindow", "click #mnu_unfile", "check #refund_list>tr[rec_id=5]", "click #refund_list>tr[rec_id=5]", "click #mnu_unfile", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择jit实时订单", output);
        // Real-time orders show what they reserve as order type 60.
        Assert.Contains("CALL wms.StockSpec.queryReserveByOrderId [61,60]", output);
        // The reply's single entry with an error is what opens ErrorListWindow after archiving.
        Assert.Contains("CONFIRM 确定归档？ -> yes\nCALL sales.jit.HisJitPo.batchJitInstantOrderFile [\"[61]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("CALL sales.jit.HisJitPo.getHisRawOrderList [\"T8\"]", output);
        // Unarchiving pick 8 rereads the history pick list.
        Assert.Contains("CALL sales.jit.HisJitPo.batchJitOrderUnFile [\"[8]\"]\nCALL sales.jit.HisJitPo.queryHisOrderList", output);
        Assert.Contains("CALL sales.jit.HisJitPo.queryHisRawJitOrderList [\"{\\\"status\\\":\\\"20\\\"}\"]", output);
        Assert.Contains("CALL sales.jit.HisJitPo.getHisRawJitOrderDetailList [\"RT2\"]", output);
        // answer no leaves the history trade alone, so the next transcript line is the next
        // command.
        Assert.Contains("CONFIRM 确定反归档？ -> no\n> open JitRefundMgrHistoryWindow", output);
        Assert.Contains("ALERT 请选择jit退换单", output);
        Assert.Contains("CALL sales.jit.HisJitPo.getRefundDetailByJitRefundNo [\"R5\"]", output);
        // Refund 5 is unarchived after its detail is read by refund number.
        Assert.Contains("CALL sales.jit.HisJitPo.batchJitRefundUnFile [\"[5]\"]\nALERT 反归档成功！", output);
    }

    [Fact]
    public void ManualStockSyncListsEachGoodsOnceAndRefusesRowsWithoutANumber()
    {
        // Opened with ids 31, 32 and 31, the window fetches each goods once. getStockApiGoods
        // answers a map from rec_id to platform stock, which is shown in jit_leaving_num. Goods 31
        // loads with an empty manual_num and goods 32 with 5.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitApiGoods.getStockManualInfoAdapter [31]': {'rec_id': 31, 'spec_no': 'S1', 'manual_num': ''},
            'sales.jit.JitApiGoods.getStockManualInfoAdapter [32]': {'rec_id': 32, 'spec_no': 'S2', 'manual_num': '5'},
            'sales.jit.JitApiGoods.getStockApiGoods': [{'json_value': '{`31`:`7`,`32`:`9`}'}], 'sales.jit.JitApiGoods.updateManualStock': []}}"),
            "open JitSynManualEditWindow [31,32,31]", "click #btn_get_api_stock", "dump #goods_list>tr[data-rec_id=32]", "click #btn_update",
            "set #goods_list>tr[data-rec_id=31]>td>[field=manual_num] 3", "click #btn_update_inc", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL sales.jit.JitApiGoods.getStockManualInfoAdapter [31]"));
        Assert.Contains("td[field=jit_leaving_num].readonly \"9\"", output);
        // btn_update is refused while goods 31 still has an empty number.
        Assert.Contains("ALERT 存在同步数量为空的行!", output);
        // After 3 is typed, the increment button sends each id's number written as 3.0 or 5.0,
        // with 1 as the second argument.
        Assert.Contains("CALL sales.jit.JitApiGoods.updateManualStock [\"{\\\"31\\\":3.0,\\\"32\\\":5.0}\",1]", output);
    }

    [Fact]
    public void GoodsAndJitxWarehousesDownloadForTheChosenCooperationsShop()
    {
        // Both downloads go through a dialog in which cooperation 9 selects shop 2 through
        // getShopById. The goods dialog also takes a begin time, while the warehouse dialog hides
        // it.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitApiGoods.getCooperation': [{'rec_id': 9, 'cooperation_no': 'C9', 'shop_id': 2}],
            'setting.Shop.getShopById': [{'id': 2, 'name': 'VIP'}]}}"),
            "open JitApiGoodsWindow", "click #btn_download", "set #cooperation_id 9", "set [qp=begin_time] 2026-12-01 00:00:00", "click #btn_save",
            "open JitCooperationDetailWindow", "click #btn_down_warehouse", "dump #div_begin_time", "set #cooperation_id 9", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL setting.Shop.getShopById [2]", output);
        Assert.Contains("CALL sales.jit.JitApiGoods.downloadApiGoods [\"{\\\"shop_id\\\":\\\"2\\\",\\\"begin_time\\\":\\\"2026-12-01 00:00:00\\\",", output);
        // Cooperation 9 is the last argument. The goods dialog alerts before it closes, whereas
        // the warehouse dialog closes before its alert.
        Assert.Contains(",9]\nALERT 下载成功\nCLOSE JitGoodsDownloadWindow 1", output);
        // The warehouse download has no time range.
        Assert.Contains("div#div_begin_time (display:none)", output);
        Assert.Contains("CALL sales.jit.JitApiGoods.downloadJitxWarehouse [", output);
        Assert.Contains("CLOSE JitxWarehouseDownloadWindow 1\nALERT 下载仓库成功", output);
    }

    [Fact]
    public void RefundDownloadNeedsAWarehouseAShopAndAStartBeforeAnEnd()
    {
        // Each download click adds one field. With nothing set it gives the warehouse alert, with
        // only the warehouse the shop alert, and with an end time but no start the time alert. The
        // fourth click succeeds.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.mine': [{'id': 2, 'name': '唯品会店'}], 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}], 'sales.jit.JitRefund.queryRefundList': [{'rec_id': 5, 'jit_refund_no': 'R5'}]}}"),
            "open JitRefundMgrWindow", "click #btn_download", "click #btn_download", "set [qp=warehouse_id] 1", "click #btn_download", "set [qp=shop_id] 2",
            "set [qp=time_to] 2026-12-10 00:00:00", "click #btn_download", "set [qp=time_from] 2026-12-01 00:00:00", "set [field=refund_no] R9", "click #btn_download",
            "click #btn_detail_export", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请输入仓库！", output);
        Assert.Contains("ALERT 请选择店铺！", output);
        Assert.Contains("ALERT 填写结束时间后，起始时间为必填!", output);
        // The dialog closes before the call. Shop and warehouse go as numbers, time_from goes as
        // begin_time, and time_to goes as out_time_start.
        Assert.Contains("CLOSE JitRefundDownloadWindow 1\nCALL sales.jit.JitRefund.downloadRefundByJitNo [\"{\\\"shop_id\\\":2,\\\"warehouse_id\\\":1,\\\"jit_refund_no\\\":\\\"R9\\\",\\\"begin_time\\\":\\\"2026-12-01 00:00:00\\\",\\\"out_time_start\\\":\\\"2026-12-10 00:00:00\\\"}\"]\nALERT 下载成功", output);
        // The detail export opens its window and queries with an empty filter.
        Assert.Contains("OPEN JitRefundDetailWindow modal\nCALL sales.jit.JitRefund.queryDetail [\"{}\"]", output);
    }

    [Fact]
    public void RefundAndPickPickersKeepTheCallersFiltersAndTakeTheRelationsMainPick()
    {
        // The refund picker is opened with status 30, and its bar holds jit_refund_no R. The pick
        // picker is opened with an empty filter. Each OK is first tried with nothing chosen.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitRefund.queryRefundList': [{'rec_id': 5, 'jit_refund_no': 'R5', 'status': 30}],
            'sales.jit.JitPo.queryOrderList': [{'rec_id': 8, 'order_no': 'JP8', 'warehouse_id': 3, 'warehouse_name': 'W3', 'stockout_remark': 'r'}],
            'wms.stockout.JitOrder.returnRelationMainOrder': [{'json_value': '{`rec_id`:7,`order_no`:`JP7`,`warehouse_id`:3,`warehouse_name`:`W3`,`stockout_remark`:`m`}'}],
            'wms.stockout.JitOrder.returnRelationOrderStr': [{'json_value': '`JP7,JP8`'}]}}"),
            "open JitRefundSelectWindow {\"status\":\"30\"}", "set [qp=jit_refund_no] R", "click #btn_search", "click #btn_ok", "check #refund_list>tr[rec_id=5]",
            "click #refund_list>tr[rec_id=5]", "dblclick #refund_list>tr[rec_id=5]", "open JitPickOrderSelectWindow {}", "click #btn_ok",
            "check #stockout_order_list>tr[rec_id=8]", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The caller's filter wins over the bar's.
        Assert.Contains("CALL sales.jit.JitRefund.queryRefundList [\"{\\\"jit_refund_no\\\":\\\"R\\\",\\\"status\\\":\\\"30\\\"}\"]", output);
        Assert.Contains("ALERT 请选择JIT退货单", output);
        // A click loads the refund's detail by its number, and the double-click closes the picker.
        Assert.Contains("CALL sales.jit.JitRefund.getRefundDetailByJitRefundNo [\"R5\"]\n> dblclick #refund_list>tr[rec_id=5]\nCLOSE JitRefundSelectWindow", output);
        // Even with an empty caller filter, the pick picker lists statuses 20 and 30.
        Assert.Contains("CALL sales.jit.JitPo.queryOrderList [\"{\\\"status\\\":\\\"20,30\\\"}\"]", output);
        Assert.Contains("ALERT 请选择拣货单", output);
        // Choosing pick 8 asks for its relation's main pick, 7. The id of that main pick, not 8,
        // then drives the call for the relation text.
        Assert.Contains("CALL wms.stockout.JitOrder.returnRelationMainOrder [8]\nCALL wms.stockout.JitOrder.returnRelationOrderStr [7]\nCLOSE JitPickOrderSelectWindow", output);
    }

    [Fact]
    public void SyncRuleOfAGoodsOnTheDefaultLoadsAsTheDefaultAndSavesAsIs()
    {
        // Rule id 0 with mask 0 loads as the default: the default radio is checked and the rule
        // detail is disabled. Saving without changes restores the default rather than updating it.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.jit.JitApiGoods.get': {'goods_no': 'G1', 'stock_syn_rule_id': 0, 'stock_syn_mask': 0}}}"),
            "open JitSynRuleEditWindow [31]", "dump #rule_info", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("widget[type=radio][name=bUserRule][value=1] = true {checked}", output);
        Assert.Contains("div#rule_detail {disabled}", output);
        Assert.Contains("CALL sales.jit.JitApiGoods.restoreSynRule [\"[31]\"]\nALERT 设置成功！", output);
    }
}
