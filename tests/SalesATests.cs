/*
 * Drives the sales windows against mocked replies and checks the transcript. Each action refuses
 * an empty selection or value with an alert, then posts the checked rec_ids or trade ids and
 * refreshes what it changed. The logistics dialogs reload their row with get after saving. The
 * gift picker and balance-payment trades send failures into an error list. The mobile window
 * passes the decrypt reply and the chosen use to a host call, and smart packaging spreads one
 * chosen package to all rows.
 */
using Xunit;

// Sales (sales-a): the logistics sync list (物流同步) with its change-logistics (修改物流) and
// home-installer (修改家装服务商) dialogs, the gift goods picker (单品选择), showing a marketplace
// order's real mobile number (查看真实手机号), supplement gifts (赠品补赠), balance-payment
// trades (补款订单) and smart packaging (智能包装推荐).
public class SalesATests
{
    /// <summary>
    /// One sync row for trade 50 at shop 3. get returns logistics number SF1 instead of the listed
    /// L5, so a cell showing SF1 proves the row was reloaded.
    /// </summary>
    const string SyncData = @"{'calls': {'sales.LogisticsSync.query': [{'rec_id': 5, 'trade_id': 50, 'shop_id': 3, 'trade_no': 'T5', 'logistics_no': 'L5', 'sync_status': 2}],
        'sales.LogisticsSync.get': {'rec_id': 5, 'trade_id': 50, 'shop_id': 3, 'trade_no': 'T5', 'logistics_no': 'SF1', 'sync_status': 0},
        'setting.Logistics.mine': [{'id': 7, 'name': '顺丰'}, {'id': 8, 'name': '圆通'}],
        'sales.LogisticsSync.queryInstallerByShop': [{'id': 2, 'name': '安装甲'}, {'id': 4, 'name': '安装乙'}]}}";

    [Fact]
    public void LogisticsSyncSearchesAndResetsTheCheckedRecords()
    {
        var output = HostRunner.Run(HostRunner.Json(SyncData), "open LogisticsSyncWindow", "click #mnu_syn_again",
            "check #trade_list > tr[rec_id=5]", "click #mnu_syn_again", "click #mnu_syn_set_fail", "click #mnu_syn_cancel", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first search runs at load over the last 31 days.
        Assert.Contains("CALL sales.LogisticsSync.query [\"{\\\"shop_id\\\":\\\"0\\\",\\\"sync_status\\\":\\\"-1\\\",\\\"modified_from\\\":\\\"", output);
        Assert.Contains("ALERT 请选择要重新同步的物流记录", output);
        // A retry is followed by batchQuery for the same ids, which reloads those rows.
        Assert.Contains("CALL sales.LogisticsSync.retrySync [\"[5]\"]\nCALL sales.LogisticsSync.batchQuery [\"[5]\"]", output);
        // The status menus carry the status they set.
        Assert.Contains("CALL sales.LogisticsSync.changedSyncStatus [\"[5]\",2]", output);
        // Cancelling sends only the ids, with no status.
        Assert.Contains("CALL sales.LogisticsSync.cancelSync [\"[5]\"]", output);
    }

    [Fact]
    public void ChangeLogisticsRefusesAnEmptyNumberAndRebindsTheRow()
    {
        var output = HostRunner.Run(HostRunner.Json(SyncData), "open LogisticsSyncWindow", "click #btn_chg_logsitics",
            "check #trade_list > tr[rec_id=5]", "click #btn_chg_logsitics", "click #btn_save", "set #logistics_id 8", "set #logistics_no SF1",
            "click #btn_save", "dump #trade_list > tr[rec_id=5] > [field=logistics_no]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要修改的订单！", output);
        // The empty-number check runs inside the modal, before any call.
        Assert.Contains("OPEN LogisticsSyncChgLogisticsWindow modal\n> click #btn_save\nALERT 物流单号不能为空", output);
        // After the dialog closes with result 1, the row is reloaded with get [5].
        Assert.Contains("CALL sales.LogisticsSync.chgLogistics [5,8,\"SF1\"]\nCLOSE LogisticsSyncChgLogisticsWindow 1\nCALL sales.LogisticsSync.get [5]", output);
        // SF1 in the cell comes from the reloaded row, not from the list reply.
        Assert.Contains("td[field=logistics_no] \"SF1\"", output);
    }

    [Fact]
    public void TheInstallerIsPickedFromTheShopsInstallers()
    {
        var output = HostRunner.Run(HostRunner.Json(SyncData), "open LogisticsSyncWindow", "check #trade_list > tr[rec_id=5]",
            "click #mnu_syn_set_install", "set #install_list 4", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The installer list is queried only after the dialog opens, with shop_id 3 of the checked
        // row.
        Assert.Contains("OPEN LogisticsSyncChgInstallWindow modal\nCALL sales.LogisticsSync.queryInstallerByShop [3]", output);
        // As with logistics, the row is reloaded after the dialog closes.
        Assert.Contains("CALL sales.LogisticsSync.setInstaller [5,4]\nALERT 设置成功\nCLOSE LogisticsSyncChgInstallWindow 1\nCALL sales.LogisticsSync.get [5]", output);
    }

    /// <summary>
    /// getSpecForSales prices the spec at 10, and batchInsertTradeOrder reports order 50 as failed,
    /// which opens the error list.
    /// </summary>
    const string GiftData = @"{'calls': {'sales.TradeQuery.querySpec': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'A1', 'goods_name': '杯子'}],
        'sales.TradeEdit.getSpecForSales': {'spec_no': 'A1', 'goods_no': 'G1', 'goods_name': '杯子', 'spec_name': '大', 'spec_code': '', 'price': 10,
          'order_price': 10, 'discount': 0, 'share_amount': 10, 'receivable': 10},
        'sales.TradeEdit.batchInsertTradeOrder': [{'order_id': 50, 'order_no': 'T50', 'error': '订单已审核'}]}}";
    /// <summary>
    /// Opens the picker for trades 50 and 51, with numbers shown and lines marked as gifts.
    /// </summary>
    const string GiftOpen = "open GiftGoodsSpecSelectWindow {\"WithNumber\": true, \"IDS\": [50, 51], \"isGift\": true}";

    [Fact]
    public void GiftSpecsAreAddedToTheOrdersAndFailuresForcedFromTheList()
    {
        var output = HostRunner.Run(HostRunner.Json(GiftData), GiftOpen, "check #goods_list > tr[rec_id=11]", "click #mnu_select", "click #mnu_select",
            "set #spec_select_list>tr>td>[field=remark] gift", "click #btn_save", "check #error_list > tr[rec_id=50]", "click #btn_force_insert", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A spec picked twice is one line of two.
        Assert.Equal(1, HostRunner.Count(output, "CALL sales.TradeEdit.getSpecForSales [11,1,1,0]"));
        // The line carries num 2.0, the remark, amount 10.0 from the spec reply, and the spec as
        // new_target_id with type 1. is_gift comes from the opening argument.
        const string lines = "\"[{\\\"num\\\":2.0,\\\"remark\\\":\\\"gift\\\",\\\"amount\\\":10.0,\\\"new_target_id\\\":11,\\\"is_gift\\\":true,\\\"new_target_type\\\":1}]\"";
        Assert.Contains("CALL sales.TradeEdit.batchInsertTradeOrder [\"[50,51]\"," + lines + ",0]\nOPEN ErrorListWindow", output);
        Assert.Contains("CONFIRM 确定强制添加货品/赠品吗？ -> yes\nCALL sales.TradeEdit.batchInsertTradeOrder [\"[50]\"," + lines + ",1]", output);
    }

    [Fact]
    public void GiftLinesNeedAPositiveNumber()
    {
        var output = HostRunner.Run(HostRunner.Json(GiftData), GiftOpen, "click #btn_save", "check #goods_list > tr[rec_id=11]", "click #mnu_select",
            "set #spec_select_list>tr>td>[field=goods_num] 0", "click #btn_save", "click #btn_delete", "click #btn_delete", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 商品数量必须大于0", output);
        Assert.Contains("ALERT 请选择要删除的记录", output);
        Assert.DoesNotContain("CALL sales.TradeEdit.batchInsertTradeOrder", output);
    }

    [Fact]
    public void TheRealMobileIsDecryptedForTheChosenUse()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeQuery.getPddOneEncryptData': {'json_value':
              '{`pdd_decode`: true, `shop_id`: 3, `tid`: `P1`, `pwd`: `~enc~`, `field`: `receiver_mobile`, `account`: `acc`}'}},
            'returns': {'Utils.CallPddGetPlain': '13812345678'}}"),
            "open PddDecryptTipsWindow {\"source_id\": 50, \"source_type\": \"trade\", \"virtual_number\": \"13800000000#12\", \"decrypt_success_close\": \"false\"}",
            "click #decrypt_explain", "dump #get_phone_number", "click #report_decrypt", "click #choose2", "click #jump_pdd", "click #decrypt_info",
            "dump #mobile", "click #copy", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A virtual number holding # can be given its phone number.
        Assert.Contains("div#get_phone_number (display:inline)", output);
        // Reporting opens the report page in the shell, with type 1.
        Assert.Contains("SHELL https://fuwu.pinduoduo.com/redirect/columbine/isv/decrypt/report?type=1", output);
        // The chosen use (2) goes to the decrypt call.
        Assert.Contains("CALL sales.TradeQuery.getPddOneEncryptData [50,\"receiver_mobile\",\"trade\"]\nHOST Utils.CallPddGetPlain [\"3\",\"P1\",\"~enc~\",\"receiver_mobile\",\"acc\",\"2\"]", output);
        // The plain number is shown in a modal window of its own.
        Assert.Contains("OPEN PddMobileNuberWindow modal", output);
        // The mobile field is read-only and holds the host reply.
        Assert.Contains("input[type=text]#mobile[readonly] = 13812345678 {readonly}", output);
        // Copying puts the same number on the clipboard.
        Assert.Contains("CLIPBOARD 13812345678", output);
    }

    [Fact]
    public void SupplementGiftsAreCalculatedWithTheChosenRuleSetAndReissued()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.SupplementGift.query': [{'rec_id': 31, 'buyer_nick': 'amy'}],
            'setting.strategy.GiftRule.getRuleSetList': [{'id': 7, 'name': '双十一补赠'}, {'id': 8, 'name': '会员补赠'}]}}"),
            "open SupplementGiftWindow", "click #btn_calc_gift", "click #btn_search", "check #customer_list > tr[rec_id=31]", "click #btn_calc_gift",
            "click widget.dd_search option[value=8]", "click #btn_ok", "answer no", "click #btn_generate_trade", "click #btn_generate_trade", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择记录", output);
        // The rule sets are loaded only after the dialog opens.
        Assert.Contains("OPEN GiftTextInputWindow modal\nCALL setting.strategy.GiftRule.getRuleSetList []", output);
        // A first calculation (false) with rule set 8.
        Assert.Contains("CLOSE GiftTextInputWindow 1\nCALL sales.SupplementGift.giftReissue [\"[31]\",1,1,8,0]\nALERT 开始计算补赠赠品！", output);
        // Two clicks on generate give exactly one creation call.
        Assert.Equal(1, HostRunner.Count(output, "CALL sales.SupplementGift.reissueGiftTradeCreate [\"[31]\"]"));
    }

    [Fact]
    public void BalancePaymentTradesWriteBackRemarkAndFlagAndRefuseSplitsTheyCannotTake()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.DepositSupplement.query': [{'rec_id': 42, 'trade_id': 42, 'goods_count': 3, 'is_sealed': 1},
            {'rec_id': 41, 'trade_id': 41, 'goods_count': 1, 'is_sealed': 0}],
            'sales.TradeQuery.uploadRemark': [{'order_id': 42, 'order_no': 'T42', 'error': '平台拒绝'}]}}"),
            "open SupplementTradeWindow", "click #supplement_list > tr[rec_id=41]", "check #supplement_list > tr[rec_id=41]", "click #btn_split",
            "check #supplement_list > tr[rec_id=42]", "click #btn_split", "click #mnu_upload_remark", "click widget option[value=2]", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking row 41 loads its orders by trade id.
        Assert.Contains("CALL sales.TradeQuery.queryOrdersAdapter [41]", output);
        // Row 41 has goods_count 1, under the 2 needed for a split.
        Assert.Contains("ALERT 订单中的货品数量小于2,不可拆分", output);
        // Row 42 has is_sealed 1.
        Assert.Contains("ALERT 订单已标记为不可拆分订单", output);
        // The ids go in list order, 42 before 41. The failure for T42 opens the error list, and
        // the list is searched again.
        Assert.Contains("CLOSE TextInputWindow 1\nCALL sales.TradeQuery.uploadRemark [\"[42,41]\",2,\"\"]\nOPEN ErrorListWindow\nCALL sales.DepositSupplement.query", output);
    }

    [Fact]
    public void SmartPackagingTakesTheMarkedPackageAndAppliesItToAllTrades()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradePackageSmart.query': [{'rec_id': 51, 'warehouse_id': 9, 'stockout_md5': 'm5', 'package_id': 0},
            {'rec_id': 52, 'warehouse_id': 9, 'stockout_md5': 'm6', 'package_id': 0}],
            'sales.TradePackageSmart.details': [{'rec_id': 1, 'package_id': 0, 'package_name': '无'}, {'rec_id': 2, 'package_id': 6, 'package_name': '小箱'}],
            'setting.Package.mine': [{'id': 6, 'name': '小箱'}]}}"),
            "open TradePackageSmartWindow", "check #trade_package_smart_list > tr[rec_id=51]", "click #trade_package_smart_list > tr[rec_id=51]",
            "click #trade_package_smart_detail > tr[rec_id=1] widget", "click #trade_package_smart_detail > tr[rec_id=2] widget", "click #btn_apply_all",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Details are asked for by the warehouse_id and stockout_md5 of the clicked row.
        Assert.Contains("CALL sales.TradePackageSmart.details [9,\"m5\"]", output);
        // Detail 1 has package_id 0 and cannot be chosen as the package.
        Assert.Contains("ALERT 不能设为包装", output);
        // Applying to all gives package 6 to row 52 too, though only row 51 was checked.
        Assert.Contains("CALL sales.TradePackageSmart.batchUpdatePackages [\"[{\\\"rec_id\\\":51,\\\"package_id\\\":6},{\\\"rec_id\\\":52,\\\"package_id\\\":6}]\"]\nALERT 保存成功！", output);
    }
}
