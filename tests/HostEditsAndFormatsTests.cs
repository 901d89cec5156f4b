/*
 * Each test runs the host on canned call results and a command script, then searches its printed
 * lines for the calls, alerts and dumps that show how the program read back what the script edited
 * or clicked. Transfer is a shared set of call results that the transfer test wraps in braces, and
 * HostRunner.Json turns its backticks into escaped quotes, so getWarehouseById answers with a JSON
 * string.
 */
using Xunit;

// Stand-in host: what the user's edits leave on the rows and controls the program reads back (a bound row's data-* following
// an <edit>, boxes ticked by a click marked [changed]), the list select that is always open, and the host's own value formats.
public class HostEditsAndFormatsTests
{
    /// <summary>
    /// queryBySpec answers with the one stock row, rec_id 1, that the script checks and adds to the
    /// selected goods.
    /// </summary>
    const string Transfer = "'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},"
        + "'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}, {'id': 2, 'name': '仓库2'}],"
        + "'setting.Warehouse.getSimple': {'rec_id': 1, 'type': 1, 'contact': 'Li', 'mobile': '138', 'address': 'A1', 'province': 'P', 'city': 'C', 'district': 'D'},"
        + "'setting.Warehouse.getWarehouseById': {'json_value': '{`rec_id`:2,`type`:1}'},"
        + "'wms.stocktransfer.Edit.create': {'json_value': '77'},"
        + "'wms.stocktransfer.Edit.queryBySpec': [{'rec_id': 1, 'spec_id': 11, 'spec_no': 'S11', 'goods_name': '杯子', 'stock_num': 5, 'avaliable_num': 5,"
        + " 'available_send_num': 5, 'position_available_num': 5, 'unit_ratio': 1, 'defect': 0, 'batch_id': 0, 'unit_name': '无'}]";

    [Fact]
    public void ATransferRowSendsTheCountTypedInItsEditBox()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Transfer + "}}"),
            "open StockTransferWindow", "set #from_warehouse_id 1", "set #to_warehouse_id 2", "check #stock_goods_list>tr[rec_id=1]", "click #btn_add",
            "set #select_goods_list>tr>td>edit[field=num] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL wms.stocktransfer.Edit.create", output);
        // The create payload is a JSON string inside the call's argument list, so its quotes print
        // escaped; the count goes as the string "3", as typed.
        Assert.Contains("\\\"num\\\":\\\"3\\\"", output);
        // Rules out the row being saved with a num of 1 in place of the typed count.
        Assert.DoesNotContain("\\\"num\\\":\\\"1\\\"", output);
    }

    [Fact]
    public void BoxesTickedByAClickAreMarkedChangedAndTheirRowsSaved()
    {
        // The flag screen saves only the rows marked changed; the duty screen only its changed message types.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.CommonFlag.queryByClass': [{'rec_id': 4, 'flag_name': '急', 'is_bold': 0, 'is_disabled': 0}]}}"),
            "open FlagWindow 1", "click #flag_list>tr[rec_id=4] [field=is_bold]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.CommonFlag.insertOrUpdate", output);

        // Second run, with no canned results: the click ticks the box in the third cell of the
        // message-type row with type 2, and saving must not raise the 没有修改 alert.
        output = HostRunner.Run("{}", "open DutyArrangeWindow", "click tr[type=2] > td:nth-child(3) > widget", "click #btn_save", "quit");
        Assert.Contains("CALL setting.DutyArrange.update", output);
        Assert.DoesNotContain("没有修改", output);
    }

    [Fact]
    public void AnAlwaysOpenListSelectIsFilledAsItsViewShowsAndAClickedOptionIsMarkedChanged()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Shop.all': [{'id': 52, 'name': '北店'}, {'id': 53, 'name': '南店'}]}}"),
            "open EmployeeRightWindow", "click #shop_list option[value=53]", "dump #shop_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("option[value=52][data-id=52][data-name=北店] \"北店\"", output);
        // Only the clicked option gains [changed], along with focus and checked; option 52, from
        // the same fill, shows neither.
        Assert.Contains("option[value=53][data-id=53][data-name=南店][changed] {focus,checked} \"南店\"", output);
    }

    [Fact]
    public void AnAmountSharedIsRoundedToThePrecisionSetting()
    {
        // A post fee of 19 shared by the after-tax amounts 66 and 40, at 2 decimals: 11.83 and the rest, 7.17.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get [`gbl_amount_precision`]': {'value': '2'}," + FinanceSettle2Tests.PurchaseEdit + "}}"),
            "open PurchaseSettleMgrWindow", "check #settle_order_list > tr[rec_id=5]", "dblclick #settle_order_list > tr[rec_id=5]",
            "set \"#goods_list > tr[rec_id=1] [field=price]\" 6", "set [field=post_fee] 19", "click #btn_share",
            "set [field=invoice_type] 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Worked: 19 × 66 / 106 = 11.830…, which rounds at 2 decimals to 11.83; the last row takes
        // 19 − 11.83 = 7.17.
        Assert.Contains("\\\"share_post_fee\\\":\\\"11.83\\\"", output);
        Assert.Contains("\\\"share_post_fee\\\":\\\"7.17\\\"", output);
    }
}
