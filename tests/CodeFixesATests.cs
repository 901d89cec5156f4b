/*
 * Runs unrelated screens through scripted user steps against canned server replies, then checks
 * the transcript the run prints. Each test builds a config whose 'calls' map gives the reply for
 * each server method and passes it through HostRunner.Json. HostRunner.Run then takes commands
 * such as open, click, check, set, dblclick and dump. The assertions match CALL lines with their
 * exact JSON arguments, ALERT and CONFIRM lines, echoed "> command" lines and dumped elements.
 * Each test starts a fresh run from its own config.
 */
using Xunit;

// Screens whose jobs were spoilt by a value kept under one name and read under another, a test that could never
// hold, or a hook left empty: each is run as a user would and checked by what it sends and shows.
public class CodeFixesATests
{
    [Fact]
    public void AnAllStockOutsRowClickedShowsItsDetailsAndItsNotesTab()
    {
        // The two rows differ only in id and src_order_type (2 and 21), so the detail load must
        // follow the row actually clicked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.Base.getStockoutAllDetail': [{'rec_id': 1, 'stockout_no': 'A1', 'src_order_type': 2, 'status': 50},
            {'rec_id': 2, 'stockout_no': 'A2', 'src_order_type': 21, 'status': 50}]}}"),
            "open StockOutAllWindow", "click #stockout_order_list>tr[rec_id=2]", "click [panel=note_list]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Nothing may come between the echoed click and these two calls: the flag class query
        // first, then the detail of row 2.
        Assert.Contains("> click #stockout_order_list>tr[rec_id=2]\nCALL setting.CommonFlag.queryByClass [\"5\"]\nCALL wms.stockout.Base.getStockoutOrderDetailById [2]\n", output);
        // Exactly one detail load, so opening the notes tab afterwards must not fetch the detail
        // again.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Base.getStockoutOrderDetailById"));
        // The notes tab queries by order type 31 and the clicked row's id 2.
        Assert.Contains("CALL setting.CommonNote.queryByOrder [31,2]", output);
    }

    [Fact]
    public void ANewMemberLevelSavedTwiceIsUpdatedAndDeletedByItsId()
    {
        // insertLevel replies 7, the id the new level must keep so that the second save and the
        // delete act on it.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'crm.Member.insertLevel': {'json_value': '7'}}}"),
            "open MemberQueryWindow", "click #btn_level", "click #btn_new", "set #level_list>tr>td>[field=level_name] 金卡",
            "set #level_list>tr>td>[field=discount] 0.9", "click #btn_save", "set #level_list>tr>td>[field=discount] 0.8", "click #btn_save",
            "check #level_list>tr[rec_id=7]", "click #btn_del", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Only the first save inserts; the second, after the discount changes from 0.9 to 0.8,
        // must go to updateLevel instead.
        Assert.Equal(1, HostRunner.Count(output, "CALL crm.Member.insertLevel"));
        Assert.Contains("CALL crm.Member.updateLevel [\"{\\\"level_name\\\":\\\"\\\\u91d1\\\\u5361\\\",\\\"discount\\\":\\\"0.8\\\",\\\"satisfy_score\\\":\\\"\\\",\\\"level_id\\\":7}\"]", output);
        // The delete is confirmed first, and the run answers yes; only then is id 7, taken from
        // the insert reply, sent.
        Assert.Contains("CONFIRM 确定要删除此等级吗？ -> yes\nCALL crm.Member.levelDelete [7]", output);
    }

    [Fact]
    public void ANoteAddedToACallIsTheOneItsListsShow()
    {
        // The call list holds call 3 and the note insert replies 4, so one note can be followed
        // from the call query window into the call handle window's history.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'crm.callcenter.CallQuery.query': [{'rec_id': 3, 'tel_no': '0571', 'customer_id': 5, 'trade_id': 0}],
            'crm.callcenter.CallQuery.detail': {'rec_id': 3, 'prop1': 'a'}, 'setting.CommonNote.insert': {'json_value': '4'}}}"),
            "open CallQueryWindow", "click #crm_call_list>tr[rec_id=3]", "click [panel=note_list]", "click #btn_add_note", "set #message 回电", "click #btn_save",
            "open CallHandleWindow {\"telno\": \"0571\"}", "click [panel=his_call]", "click #his_call>tr[rec_id=3]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The note is inserted under order type 26 and call 3, the edit window closes with result
        // 1, and the notes list reloads with the same pair.
        Assert.Contains("CALL setting.CommonNote.insert [26,3,\"回电\"]\nCLOSE NoteEditWindow 1\nCALL setting.CommonNote.queryByOrder [26,3]", output);
        // Clicking the same call in the handle window's history must query notes with the same 26
        // and 3, so both lists show the note just added.
        Assert.Contains("> click #his_call>tr[rec_id=3]\nCALL setting.CommonNote.queryByOrder [26,3]", output);
    }

    [Fact]
    public void ASerialNumberDeliveryRowWithoutASerialIsRefused()
    {
        // The single imported row has every field present but an empty sn.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.stockout.Base.importSnListSendInfo': [{'stockout_id': 5, 'trade_no': 'T5', 'stockout_no': 'SO5',
            'spec_id': 9, 'spec_no': 'S9', 'stockout_order_detail_id': 51, 'sn': '', 'src_tids': '', 'warehouse_name': '', 'logistics_name': '', 'logistics_no': '',
            'logistics_print_status_name': '', 'goods_no': '', 'goods_name': '', 'spec_code': '', 'spec_name': '', 'api_goods_name': '', 'api_spec_name': '', 'sn_type_name': '', 'error_info': ''}]},
            'returns': {'importQuery': 3}}"),
            "open SNSendWindow", "click [import_code=sn_list_send] button", "click #btn_send", "dump #order_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Sending stops before any usedSNAndConsign call, because the row already fails its own
        // check.
        Assert.DoesNotContain("usedSNAndConsign", output);
        // The failure is reported twice: once as an alert and once in the row's error_info cell,
        // shown in red.
        Assert.Contains("ALERT 发货失败，失败原因见异常信息列！", output);
        Assert.Contains("td[field=error_info] (color:red) \"序列号不能为空\"", output);
    }

    [Fact]
    public void ActionsOnNoCheckedRowAreRefused()
    {
        // Each window gets an action with no row checked or chosen; only the subtitle list has
        // data, and none of it is checked.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Video.queryHikVideoSubtitle': [{'rec_id': 4, 'order_type': 2, 'subtitle': 'stockout_no'}]}}"),
            "open WarehousePickAllocStrategyWindow", "click #btn_delete", "open GoodsDeletedWindow", "click #btn_restore", "click #btn_reset",
            "open VideoSubtitleSettingWindow", "click #btn_delete", "open WarehouseManageWindow", "click #mnu_open_outer_sn_manage", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The strategy refusal must come straight after the delete click, with no call in between.
        Assert.Contains("> click #btn_delete\nALERT 请单选要删除的策略\n", output);
        // Both restore and reset in the deleted goods window give the same goods refusal, so it
        // appears exactly twice.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 请选择货品\n"));
        Assert.Contains("ALERT 请选中要删除的字幕设置\n", output);
        Assert.Contains("ALERT 选择的仓库无效,请重新选择!\n", output);
        // With nothing checked, no action may ask for confirmation or reach its server call.
        Assert.DoesNotContain("CONFIRM", output);
        Assert.DoesNotContain("allocDelete", output);
        Assert.DoesNotContain("goods.Goods.restore", output);
        Assert.DoesNotContain("clearGoodsClassAndBrand", output);
    }

    [Fact]
    public void AGoodScannedAgainRaisesItsAmountAndTheOrderTotal()
    {
        // The scan resolves B9 to spec 9 at one unit per scan, and the adapter prices that spec at
        // 4.5.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},
            'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'system.Data.getRequestId': {'json_value': '`req1`'}, 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}],
            'goods.Barcode.scan': [{'target_id': 9, 'is_suite': 0, 'target_num': 1, 'sn_type': 0}], 'goods.GoodsSpec.queryBySpecId': {'json_value': '{`weight`: 0.5}'},
            'wms.stockin.Purchase.getSpecForNewOrderQuickAdapter': {'spec_id': 9, 'spec_no': 'S9', 'goods_name': '杯', 'purchase_price': 4.5, 'base_unit_name': '无', 'unit_ratio': 1}}}"),
            "open QuickPurchaseStockinWindow", "set #warehouse_list 1", "set #edt_barcode B9", "click #btn_barcode", "set #edt_barcode B9", "click #btn_barcode",
            "dump #goods_list>tr>td[field=purchase_amount]", "dump [field=purchase_sum_price]", "quit");
        // Two scans at 4.5 each must give 9.0 on the row and on the order total, so the second
        // scan has to raise the existing row and refresh the sum; the match is a prefix, so
        // trailing digits are allowed.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("td[field=purchase_amount] \"9.0", output);
        Assert.Contains("span[field=purchase_sum_price] \"9.0", output);
    }

    [Fact]
    public void AGoodAddedAgainWeighsItsWholeQuantityAndAWarehouseSwitchDropsItsPosition()
    {
        // A second warehouse lets the run switch before submitting; the adapter gives the good a
        // weight of 0.5 and position 7 (A-7).
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},
            'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'}, 'system.Data.getRequestId': {'json_value': '`req1`'}, 'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}],
            'purchase.ProviderGoods.querySpec': [{'rec_id': 9, 'spec_id': 9, 'spec_no': 'S9'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 9, 'spec_no': 'S9'}],
            'wms.stockin.Purchase.getProviderBySpecIds': {'json_value': '3'}, 'wms.stockin.Purchase.quickCreate': {'json_value': '55'},
            'wms.stockin.Purchase.getSpecForNewOrderQuickAdapter': {'spec_id': 9, 'spec_no': 'S9', 'goods_name': '杯', 'purchase_price': 4.5, 'unit_ratio': 1, 'sn_type': 0, 'weight': 0.5, 'position_id': 7, 'position_no': 'A-7'}}}"),
            "open QuickPurchaseStockinWindow", "set #warehouse_list 1", "click #btn_add_goods_quick", "dblclick #goods_list > tr[rec_id=9]", "dblclick #goods_list > tr[rec_id=9]", "click #btn_save",
            "click #btn_add_goods_quick", "dblclick #goods_list > tr[rec_id=9]", "click #btn_save", "dump #goods_list>tr>td[field=weight]",
            "set #warehouse_list 2", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // 2 and then 1 more of a good of 0.5 weigh 1.5, not the earlier total times the new quantity.
        Assert.Contains("td[field=weight] \"1.5\"", output);
        // The position of the warehouse left is not saved with the new one.
        Assert.Contains("CALL wms.stockin.Purchase.quickCreate [\"{\\\"warehouse_id\\\":2,", output);
        // spec_id and sn_type go as strings, and position_id as the string 0 rather than the 7 the
        // adapter gave.
        Assert.Contains("\\\"spec_id\\\":\\\"9\\\",\\\"sn_type\\\":\\\"0\\\",\\\"position_id\\\":\\\"0\\\"", output);
    }

    [Fact]
    public void TheTypedFiltersOfAWindowAreSent()
    {
        // An empty config is enough, because only the sent queries are checked.
        var output = HostRunner.Run("{}", "open TradePeriodRefreshTimeWindow", "set [qp=task_no] T7", "click #btn_search",
            "open RawExchangeWindow", "set [qp=tid] 88", "set [qp=process_status] 20", "click #btn_search", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The query JSON holds only the typed task_no, and nothing else.
        Assert.Contains("CALL sales.TradePeriodDelivery.queryWaitRefreshTimeTask [\"{\\\"task_no\\\":\\\"T7\\\"}\"]", output);
        // The exchange query carries both typed filters as strings in the order they were set,
        // followed by a second argument of null.
        Assert.Contains("CALL aftersales.refund.RawExchange.query [\"{\\\"tid\\\":\\\"88\\\",\\\"process_status\\\":\\\"20\\\"}\",null]", output);
    }

    [Fact]
    public void AResellersFlowRecordsAreOfTheResellerChosen()
    {
        // The window's own nick number GX001 is stored locally, and the recharge account list
        // offers only FX1.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'config': [{'key': 'fx_role_mask', 'value': '3'}, {'key': 'fx_nick_no', 'value': 'GX001'}]},
            'calls': {'fenxiao.account.Account.getBusinessMerchantMobile': {'json_value': '`13800000000`'},
            'fenxiao.account.FenxiaoRelation.allFenxiaoList': [{'fenxiao_nick_no': 'FX1', 'fenxiao_nick_name': '甲店'}, {'fenxiao_nick_no': 'FX2', 'fenxiao_nick_name': '乙店'}],
            'fenxiao.finance.AccountRecharge.queryFxAccount': [{'fenxiao_nick_no': 'FX1', 'fenxiao_nick_name': '甲店'}]}}"),
            "open ProviderFinanceMgrWindow", "check #fenxiao_list > tr[data-fenxiao_nick_no=FX1]", "click #btn_query_checked_order", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The checked-order dialog opens modal and loads the reseller list, then queries flows
        // with type 0 for the checked FX1 rather than GX001.
        Assert.Contains("OPEN ProviderRechargeCheckedOrder modal\nCALL fenxiao.account.FenxiaoRelation.allFenxiaoList []\n"
            + "CALL fenxiao.finance.AccountRecharge.gxQueryCheckedFlow [\"{\\\"type\\\":0,\\\"fenxiao_nick_no\\\":\\\"FX1\\\"}\"]", output);
    }

    [Fact]
    public void AShopsSwitchesTurnFromTheShopsOwnState()
    {
        // Shop 8 starts disabled with trade download off, while shop 5 starts enabled with
        // download on, so each switch must turn from its own row's state.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.NewShop.getEnableShopsNum': {'json_value': '3'}, 'setting.NewShop.getWaitExpireShopsNum': {'json_value': '1'},
            'setting.NewShop.getInvalidShopsNum': {'json_value': '2'}, 'setting.EmployeeRights.hasRight': {'json_value': 'true'}, 'setting.SysSetting.get': {'value': '9'},
            'setting.NewShop.query': [{'rec_id': 5, 'shop_name': '甲店', 'is_disabled': 0, 'undownload_trade': 0, 'priority': 30, 'auth_state': 1},
                {'rec_id': 8, 'shop_name': '北店', 'is_disabled': 1, 'undownload_trade': 1, 'priority': 5, 'auth_state': 1}]}}"),
            "open ShopManageNewWindow", "click #shop_list tr[rec_id=8] #btn_disabled", "click #shop_list tr[rec_id=8] #btn_disabled",
            "click #shop_list tr[rec_id=8] #btn_undownload_trade", "click #shop_list tr[rec_id=5] #btn_undownload_trade", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Two clicks on shop 8 first enable it (0) and then disable it again (1), so the second
        // click starts from the state the first left.
        Assert.Contains("CONFIRM 确定要启用北店店铺吗? -> yes\nCALL setting.NewShop.changeIsDisabled [8,0]", output);
        Assert.Contains("CONFIRM 确定要停用北店店铺吗? -> yes\nCALL setting.NewShop.changeIsDisabled [8,1]", output);
        // Each confirm names the clicked row's shop, and the two download switches go opposite
        // ways because the shops started opposite.
        Assert.Contains("CONFIRM 确定要启用北店店铺抓单状态吗? -> yes\nCALL setting.NewShop.changeUndownloadTrade [8,0]", output);
        Assert.Contains("CONFIRM 确定要停用甲店店铺抓单状态吗? -> yes\nCALL setting.NewShop.changeUndownloadTrade [5,1]", output);
    }
}
