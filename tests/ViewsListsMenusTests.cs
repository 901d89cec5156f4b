/*
 * Five independent runs check that list cells, row menus and totals reach the calls behind them.
 * They cover a verification amount typed into a document row, a BOM material row edited after a
 * repeat pick, attribute names typed into two kinds of attribute window, a settlement check over
 * two checked rows, and the raw payment totals panel.
 */
using Xunit;

// Views whose lists, cells and menus reach their handlers: an edited cell is the one its handler reads, a list's
// menu opens from the list it acts on, a list acts on every checked row where its code does, and a count is shown.
public class ViewsListsMenusTests
{
    [Fact]
    public void AVerificationAmountTypedInADocumentsCellIsTotalledAndSaved()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.CurrentAccount.getUnverifyCount': {'json_value': '2'},
            'finance.CurrentAccount.queryOrderForPaymentAdapter': [{'rec_id': 72, 'src_order_no': 'CG72', 'left_amount': 30, 'src_order_type': 10},
                {'rec_id': 73, 'src_order_no': 'CG73', 'left_amount': 20, 'src_order_type': 10}]}}"),
            "open VerifyOrderWindow {\"OrderId\": 3, \"ObjectId\": 22, \"CurrentType\": 2, \"OrderType\": 10, \"UnverifyAmount\": 40}",
            "set #verify_list>tr[rec_id=72]>td[field=amount] 25", "dump [field=balance]", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The balance is UnverifyAmount 40 less the 25 typed into row 72, which gives 15.0.
        Assert.Contains("span[field=balance] \"15.0\"", output);
        // Only row 72, the one given an amount, is sent, with its amount as a decimal. The window
        // closes straight after the save call.
        Assert.Contains("CALL finance.CurrentAccount.save [3,\"[{\\\"rec_id\\\":72,\\\"amount\\\":25.0,\\\"src_order_type\\\":10}]\"]\nCLOSE VerifyOrderWindow", output);
    }

    [Fact]
    public void AStoredBomRowTakesAPickedRepeatOfItsMaterialAndATypedQuantity()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'process.Bom.query': [{'rec_id': 3, 'bom_no': 'B3', 'bom_name': '桌子', 'fee': '5'}],
            'process.Bom.getDetail': [{'spec_id': 7, 'spec_no': 'M7', 'num': '2', 'remark': ''}], 'setting.SysSetting.get': {'value': '1'},
            'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},
            'goods.GoodsSpec.batchQuery': [{'rec_id': 7, 'spec_no': 'M7'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 7, 'spec_no': 'M7'}]}}"),
            "open BomProcessWindow", "dblclick #bom_list>tr[rec_id=3]",
            "click #btn_add_bom", "check #goods_list > tr[rec_id=7]", "dblclick #goods_list > tr[rec_id=7]", "click #btn_save",
            "dump #material_list>tr[data-spec_id=7]>td>edit[field=num]", "set #material_list>tr[data-spec_id=7]>td>edit[field=num] 5", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The stored material num of 2 reads 3 once the same spec 7 is picked again through the
        // add dialog.
        Assert.Contains("edit[field=num][type=decimal] \"3\"", output);
        Assert.Contains("CALL process.Bom.update", output);
        // The typed 5 and spec id 7 go out as strings, while is_product goes as the number 0.
        Assert.Contains("{\\\"num\\\":\\\"5\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"7\\\",\\\"is_product\\\":0}", output);
    }

    [Fact]
    public void ACustomAttributeNameTypedIsSaved()
    {
        // The getByType stub carries its argument list [2] in its key, while getStockoutLabel is
        // stubbed by name alone.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.CustomAttr.getByType [2]': [{'attr_key': 1, 'attr_name': '产地'}],
            'setting.CustomAttr.getStockoutLabel': [{'attr_key': 2, 'attr_name': '加急'}]}}"),
            "open CustomPropNameWindow 2", "set #div_prop>div[type=2]>div[attr_key=2]>input 季节", "click #btn_save",
            "open CustomPropNameWindow 15", "set #div_prop>div[type=15]>div>div[attr_key=3]>input 易碎", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The no-change message must not appear, so the typed inputs have to count as edits.
        Assert.DoesNotContain("没有修改", output);
        // Window type 2 sends the stubbed key 1 with its name and key 2 with the typed name, both
        // keys as numbers. The type-15 window below sends its key 3 as the string "3".
        Assert.Contains("CALL setting.CustomAttr.update [2,\"[{\\\"key\\\":1,\\\"value\\\":\\\"\\\\u4ea7\\\\u5730\\\"},{\\\"key\\\":2,\\\"value\\\":\\\"\\\\u5b63\\\\u8282\\\"},", output);
        Assert.Contains("{\\\"key\\\":\\\"3\\\",\\\"value\\\":\\\"\\\\u6613\\\\u788e\\\"}", output);
    }

    [Fact]
    public void ASettlementListsMenuActsOnBothCheckedOrders()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.settle.Transfer.query': [{'rec_id': 51, 'settle_no': 'JS51', 'total_cost': '10', 'status': 10},
            {'rec_id': 52, 'settle_no': 'JS52', 'total_cost': '0', 'status': 10}]}}"),
            "open StockTransferSettleMgrWindow", "check #settle_order_list>tr[rec_id=51]", "check #settle_order_list>tr[rec_id=52]", "click #mnu_check", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Of the two checked settlements only 52 has a total_cost of 0, so the first confirmation
        // counts 1. After both confirmations are answered yes, both ids go to check in one array.
        Assert.Contains("CONFIRM 您有1个结算单货品总额为0,是否继续操作？ -> yes\nCONFIRM 确定审核所选结算单吗? -> yes\nCALL finance.settle.Transfer.check [\"[51,52]\"]", output);
    }

    [Fact]
    public void RawPaymentTotalsCountTheBillsFoundAndAskForTheirSums()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.RawPayment.query': [{'rec_id': 41, 'order_no': 'ZD41', 'in_amount': '10'}, {'rec_id': 42, 'order_no': 'ZD42', 'in_amount': '5'}],
            'finance.RawPayment.queryTotalRawPaymentInfo': {'in_amount': '15', 'out_amount': '2'}}}"),
            "open RawPaymentMgrWindow", "click #total_click", "dump #total_info", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL finance.RawPayment.queryTotalRawPaymentInfo", output);
        // The count 2 matches the two rows the query returned. The in and out amounts are the ones
        // the queryTotalRawPaymentInfo stub returns.
        Assert.Contains("span#total_count \"2\"\n    span#total_in_amount \"15\"\n    span#total_out_amount \"2\"", output);
    }
}
