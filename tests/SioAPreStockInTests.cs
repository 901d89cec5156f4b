/*
 * Drives the pre-stock-in windows through HostRunner scripts against canned service replies, then
 * checks the returned transcript of service calls, alerts, confirms and opened or closed windows.
 * Most tests share Data; the editor test brings its own replies. Each test first asserts that no
 * ERROR line follows a newline, so an unhandled failure fails before the specific checks.
 */
using Xunit;

// Pre-stock-ins (stock/stock_in/pre_stockin): the pre-stock-in list (search, turning into other
// stock-ins), its split dialog, the quick refund from a pre-stock-in, the forced detail query and the export,
// and the new and copied pre-stock-in editors.
public class SioAPreStockInTests
{
    /// <summary>
    /// Order 91 has three goods and is the one split, turned and refunded; order 92 has one good,
    /// so the split must refuse it. The transfer reply keyed with the arguments [91],0 carries the
    /// returner error behind the confirm. quickCreateStockInOrder answers with trade id 5, which
    /// the refund window then loads through sales.TradeQuery.get.
    /// </summary>
    const string Data = @"{'calls': {
        'wms.stockin.PreStockin.query': [{'rec_id': 91, 'stockin_id': 91, 'stockin_no': 'YR91', 'goods_count': 3, 'version_id': 4, 'status': 80, 'warehouse_id': 2},
            {'rec_id': 92, 'stockin_id': 92, 'stockin_no': 'YR92', 'goods_count': 1, 'status': 30}],
        'wms.stockin.PreStockin.transferToStockInOtherOrder [`[91]`,0]': [{'order_id': 91, 'order_no': 'YR91', 'error': '有退货人', 'error_code': 501}],
        'wms.stockin.PreStockin.queryOrdersSplit': [{'rec_id': 101, 'spec_no': 'A1', 'num': 3, 'remark': 'r'}],
        'wms.stockin.PreStockin.quickCreateStockInOrder': {'json_value': '{`tradeIdList`: [5], `tradeOrderIdList`: [6]}'},
        'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},
        'sales.TradeQuery.get': {'trade_id': 5, 'trade_no': 'JY5', 'customer_id': 3, 'platform_id': 0, 'shop_platform_id': 1, 'buyer_nick': 'amy', 'pay_account': 'p', 'receiver_name': 'r',
            'receiver_mobile': '1', 'receiver_telno': '', 'receiver_address': 'a', 'receiver_area': 'x', 'logistics_id': 0, 'src_tids': 'T1', 'shop_name': 's', 'shop_id': 1, 'warehouse_id': 2}}}";

    [Fact]
    public void ListSearchesByLogisticsAndTurnsIntoOtherStockInAfterTheReturnerConfirm()
    {
        // The typed logistics number becomes the only key of the JSON filter sent to query.
        // Checking row 91 before the menu click gives the transfer its id list.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreStockinQueryWindow", "set [qp=logistics_no] SF1", "click #btn_search",
            "check #stockin_order_list>tr[rec_id=91]", "click #mnu_stockin_to_other_in", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.PreStockin.query [\"{\\\"logistics_no\\\":\\\"SF1\\\"}\"]", output);
        // The first transfer is unforced with 0. Its returner error must raise the confirm, and
        // the yes answer repeats the call with 1.
        Assert.Contains("CALL wms.stockin.PreStockin.transferToStockInOtherOrder [\"[91]\",0]\nCONFIRM 单据存在退货人姓名、网名、手机号，确定要转为其它入库？ -> yes", output);
        Assert.Contains("CALL wms.stockin.PreStockin.transferToStockInOtherOrder [\"[91]\",1]", output);
    }

    [Fact]
    public void SplitRefusesASingleGoodsOrderAndTooManyAndSendsTheSplitRows()
    {
        // Row 92 is tried first and must be refused before any split query. Row 91 then opens the
        // split window, where saving with no split rows is refused. A split number of 4 exceeds
        // the line's 3 and fills the error tip, while 2 is accepted before generating and saving.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreStockinQueryWindow", "check #stockin_order_list>tr[rec_id=92]", "click #mnu_stockin_split",
            "check #stockin_order_list>tr[rec_id=91]", "click #mnu_stockin_split", "click #btn_save", "set tr[rec_id=101]>td>[field=split_num] 4", "dump #error_tip",
            "set tr[rec_id=101]>td>[field=split_num] 2", "click #btn_generate_new_stockin", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 入库单的货品数量小于2,不可拆分", output);
        Assert.Contains("CALL wms.stockin.PreStockin.queryOrdersSplit [91]", output);
        Assert.Contains("ALERT 请拆分订单", output);
        Assert.Contains("div#error_tip \"拆分数量不能大于货品数量\"", output);
        // The split line keeps the detail id of the line it is split from.
        Assert.Contains("CALL wms.stockin.PreStockin.Split [91,4,\"[{\\\"rec_id\\\":101,\\\"num\\\":2.0,\\\"remark\\\":\\\"r\\\"}]\"]\nCLOSE StockinSplitWindow 1", output);
    }

    [Fact]
    public void QuickRefundNeedsANumberAndOpensTheRefundOfTheCreatedTrade()
    {
        // The first save has no order number and is refused. With T1 the create call gets the
        // order id 91, T1 and an empty system number, and its trade id 5 is what the refund window
        // loads.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreStockinQueryWindow", "check #stockin_order_list>tr[rec_id=91]", "click #mnu_quick_new_refund",
            "click #btn_save", "set [field=tid] T1", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请至少填写一个原始单号/系统单号", output);
        Assert.Contains("CALL wms.stockin.PreStockin.quickCreateStockInOrder [91,\"T1\",\"\"]\nOPEN RefundWindow modal", output);
        Assert.Contains("CALL sales.TradeQuery.get [5]", output);
    }

    [Fact]
    public void ForcedDetailsAndExportSearchTheirLists()
    {
        // The forced detail window queries on open with an empty filter and two nulls. The search
        // field and button then act on the export window opened after it, so only its queryDetail
        // carries SF2.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreStockinForceDetailWindow", "open ExportPreStockInWindow", "set [qp=logistics_no] SF2", "click #btn_search", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.stockin.PreStockin.getStockinDetail [\"{}\",null,null]", output);
        Assert.Contains("CALL wms.stockin.PreStockin.queryDetail [\"{\\\"logistics_no\\\":\\\"SF2\\\"}\"]", output);
    }

    [Fact]
    public void NewPreStockInNeedsAWarehouseAndGoodsAndACopyIsCreatedFromTheShownOrder()
    {
        var data = @"{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.SysSetting.getBatch': {'json_value': '{}'}, 'wms.stockin.Base.isSetStrongSNInterceptRule': {'json_value': 'false'},
            'wms.stockin.PreStockin.query': [{'rec_id': 91, 'stockin_id': 91, 'stockin_no': 'YR91', 'status': 20, 'warehouse_id': 2}],
            'wms.stockin.PreStockin.get': {'rec_id': 91, 'stockin_no': 'YR91', 'version_id': 4, 'status': 20, 'warehouse_id': 2, 'buyer_nick': 'amy', 'goods_count': 1},
            'wms.stockin.PreStockin.getDetail': [{'rec_id': 911, 'spec_id': 7, 'spec_no': 'A1', 'num': 1, 'base_unit_name': '个', 'unit_ratio': 1}],
            'wms.stockin.PreStockin.copyCreate': {'json_value': '95'}}}";
        // The new editor is saved without a warehouse and then without goods, and each save is
        // refused. After close, the copy menu on checked row 91 opens the copy editor filled from
        // PreStockin.get and getDetail, and its save needs no further input.
        var output = HostRunner.Run(HostRunner.Json(data), "open PreStockinQueryWindow", "click #btn_new", "click #btn_save", "set #warehouse_list 2", "click #btn_save",
            "close", "check #stockin_order_list>tr[rec_id=91]", "click #mnu_stockin_copy", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("OPEN StockinPreOrderWindow modal", output);
        Assert.Contains("ALERT 请选择入库仓库", output);
        Assert.Contains("ALERT 请选择要入库的单品", output);
        Assert.Contains("OPEN StockinPreOrderCopyWindow modal", output);
        // The copied header keeps warehouse 2 and buyer amy from the shown order and names
        // pre-stock-in 91 as its source through phone_from and phone_from_id.
        Assert.Contains("CALL wms.stockin.PreStockin.copyCreate [\"{\\\"warehouse_id\\\":2,\\\"buyer_nick\\\":\\\"amy\\\",", output);
        Assert.Contains("\\\"phone_from\\\":\\\"pre_stockin_order\\\",\\\"phone_from_id\\\":91}\",\"[{", output);
    }

    [Fact]
    public void CopyAsksForAnOrderWhenNoneIsChecked()
    {
        // No row is checked, so the copy item reached through the context menu must stop at the
        // alert and open nothing.
        var output = HostRunner.Run(HostRunner.Json(Data), "open PreStockinQueryWindow", "popup #stock_ctx_menu", "click #mnu_stockin_copy", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择入库单", output);
        Assert.DoesNotContain("OPEN StockinPreOrderCopyWindow", output);
    }
}
