/*
 * Tests drive the second group of settlement windows by giving HostRunner.Run a table of canned
 * answers, keyed by remote call name, and a script of UI commands. They then search the returned
 * transcript for substrings: CALL lines with their JSON arguments, ALERT and CONFIRM lines with
 * the answer given, OPEN and CLOSE of windows, and dumps of widgets. Confirms are answered yes
 * unless an "answer no" command comes before them, and that answer covers one confirm only.
 * PurchaseList and PurchaseEdit are answer fragments shared by several purchase tests. Every test
 * first checks that the transcript holds no ERROR.
 */
using Xunit;

// Settlements (finance/settle), second half: purchase, purchase-return, process, sales refund, defect change, stock
// count and transfer settlements: their lists, editors and detail exports.
public class FinanceSettle2Tests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    const string PurchaseList = "'finance.settle.Purchase.query': [{'rec_id': 5, 'settle_no': 'JS001', 'tax_goods_amount': 0, 'status': 10, 'flag_id': 1},"
        + " {'rec_id': 6, 'settle_no': 'JS002', 'tax_goods_amount': 12.5, 'status': 20, 'flag_id': 0}],"
        + " 'setting.CommonFlag.queryByClass': [{'rec_id': 1, 'flag_name': '红'}]";

    /// <summary>
    /// The list test runs one script through row loading, flag lookup, submit, merge and check, so
    /// each later step works on the selection the earlier steps left behind.
    /// </summary>
    [Fact]
    public void PurchaseSettleListQueriesOneWarehouseAndSubmitsWithTheFailuresListed()
    {
        // The answer for submit names order 5 with an error, which makes the window show the
        // failure list. Because JS001 has a goods total of 0, every action on it first raises the
        // zero-total confirm.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurchaseList + ","
            + "'finance.settle.Purchase.submit': [{'order_id': 5, 'order_no': 'JS001', 'error': '状态错误'}]}}"),
            "open PurchaseSettleMgrWindow", "dump .flat_bar", "check #settle_order_list > tr[rec_id=5]", "click #settle_order_list > tr[rec_id=5]",
            "dump #purchase_settle_flag", "click #btn_submit", "close", "click #mnu_merge",
            "check #settle_order_list > tr[rec_id=6]", "answer no", "click #btn_check", "quit");
        // An ERROR line would mean the window code failed somewhere in the script, even if every
        // expected line was also printed.
        Assert.DoesNotContain("ERROR", output);
        // With no answer for setting.SysSetting.get, the warehouse filter is rendered but hidden.
        Assert.Contains("select#warehouse_list[qp=warehouse_id][delay_fill=setting.Warehouse.mine] =  (display:none)", output);
        // The stock-in number search button stays hidden under the same missing setting.
        Assert.Contains("button#btn_search_by_stockin_no_list (display:none)", output);
        // While the warehouse filter is hidden, the query still sends warehouse_id as the string
        // "0". Compare the "{}" query in the stock-in search test, where the setting is present.
        Assert.Contains("CALL finance.settle.Purchase.query [\"{\\\"warehouse_id\\\":\\\"0\\\"}\"]", output);
        // Clicking a checked row loads that settlement's detail lines by its rec_id.
        Assert.Contains("CALL finance.settle.Purchase.getDetail [5]", output);
        // The flag select is filled lazily: the class lookup runs only when the dump first touches
        // it, so the CALL prints just before the dump command.
        Assert.Contains("CALL setting.CommonFlag.queryByClass [\"38\"]\n> dump #purchase_settle_flag", output);
        // Row 5 has flag_id 1, so option 1 is the one checked.
        Assert.Contains("option[value=1][data-rec_id=1][data-flag_name=红] {checked} \"红\"", output);
        // The zero-total confirm comes before the submit confirm, and the ids are sent as a JSON
        // array string. The returned failure opens ErrorListWindow, and only then is row 5
        // refreshed through batchQuery.
        Assert.Contains("CONFIRM 结算单:JS001,货品总额为0,是否继续操作？ -> yes\nCONFIRM 确定递交所选结算单吗? -> yes\nCALL finance.settle.Purchase.submit [\"[5]\"]\nOPEN ErrorListWindow\n"
            + "CALL finance.settle.Purchase.batchQuery [\"[5]\"]", output);
        // After the error list is closed, merge runs with only row 5 checked and stops at the
        // alert that asks for two or more settlements.
        Assert.Contains("ALERT 请至少选择2个结算单", output);
        // The merge alert fires before any remote call is made.
        Assert.DoesNotContain("Purchase.merge", output);
        // With rows 5 and 6 checked, check asks the zero-total question about JS001 only, since
        // JS002 has 12.5. Refusing it ends the action, and the next command in the transcript is
        // quit.
        Assert.Contains("CONFIRM 结算单:JS001,货品总额为0,是否继续操作？ -> no\n> quit", output);
        // A refused zero-total confirm stops the whole batch before any check call is sent.
        Assert.DoesNotContain("Purchase.check", output);
    }

    /// <summary>
    /// Row 6 has status 20, so it cannot be opened for editing, but its invoices can still be
    /// edited in the side panel.
    /// </summary>
    [Fact]
    public void PurchaseSettleInvoicesAreSavedWithDeletionsAndAnEmptyNumberIsRefused()
    {
        // Invoice 22 carries an all-zeros time, which the save turns into null.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurchaseList + ","
            + "'finance.settle.Purchase.getPuchaseInvoice': [{'rec_id': 21, 'invoice_no': 'FP-OLD', 'invoice_amount': 10, 'invoice_time': '2026-01-02 00:00:00'},"
            + " {'rec_id': 22, 'invoice_no': 'FP-2', 'invoice_amount': 3, 'invoice_time': '0000-00-00 00:00:00'}]}}"),
            "open PurchaseSettleMgrWindow", "check #settle_order_list > tr[rec_id=6]", "dblclick #settle_order_list > tr[rec_id=6]",
            "click #settle_order_list > tr[rec_id=6]", "click [panel=settle_invoice]",
            "check #settle_invoice_list > tr[rec_id=21]", "click #btn_del_invoice", "check #settle_invoice_list > tr[rec_id=22]", "click #btn_chg_invoice",
            "click #btn_add_invoice", "click #btn_save_invoice", "set \"#settle_invoice_list > tr:last-child [field=invoice_no]\" FP-NEW", "click #btn_save_invoice",
            "set #purchase_settle_flag -1", "dump #purchase_settle_flag", "quit");
        // The invalid first save must raise only a field mark, not an error.
        Assert.DoesNotContain("ERROR", output);
        // Double-clicking a settlement whose status is not 10 gives this alert instead of opening
        // the editor.
        Assert.Contains("ALERT 结算单状态不是'编辑中'", output);
        // The refused double-click must not open the editor window at all.
        Assert.DoesNotContain("OPEN PurchaseSettleWindow", output);
        // Opening the invoice panel loads the invoices of the clicked row, not the checked one.
        Assert.Contains("CALL finance.settle.Purchase.getPuchaseInvoice [6]", output);
        // The added row's empty invoice number fails validation, so the first save sends nothing.
        Assert.Contains("INVALID widget[type=text][field=invoice_no]", output);
        // Only the second save, made after the number is typed, reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "savePurchaseInvoiceOrder"));
        // The deleted invoice is sent with only rec_id, invoice_no and deleted 1. Kept rows carry
        // deleted 0. The new row goes out with rec_id 0, amount 0 and an empty time string, and a
        // success alert follows the call.
        Assert.Contains("CALL finance.settle.Purchase.savePurchaseInvoiceOrder [6,\"[{\\\"rec_id\\\":21,\\\"invoice_no\\\":\\\"FP-OLD\\\",\\\"deleted\\\":1},"
            + "{\\\"invoice_no\\\":\\\"FP-2\\\",\\\"invoice_amount\\\":3,\\\"invoice_time\\\":null,\\\"rec_id\\\":22,\\\"deleted\\\":0},"
            + "{\\\"invoice_no\\\":\\\"FP-NEW\\\",\\\"invoice_amount\\\":0,\\\"invoice_time\\\":\\\"\\\",\\\"rec_id\\\":0,\\\"deleted\\\":0}]\"]\nALERT 保存成功", output);
        // A flag option marked unuse is taken back, and nothing is changed.
        Assert.Contains("select#purchase_settle_flag[delay_fill=setting.CommonFlag.queryByClass][bind_args=38][loaded][changed] = 0", output);
        // The refused flag value makes no changeFlag call at all.
        Assert.DoesNotContain("changeFlag", output);
    }

    /// <summary>
    /// A setting value of '1' shows the warehouse filter and the stock-in search. The search then
    /// sends the numbers typed in the dialog together with the chosen warehouse.
    /// </summary>
    [Fact]
    public void PurchaseSettlementsAreSearchedByImportedStockInNumbersInTheChosenWarehouse()
    {
        // The only setting answer is value '1', which decides whether the hidden filters appear.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get': {'value': '1'}, 'setting.Warehouse.mine': [{'warehouse_id': 1, 'name': '主仓'}], " + PurchaseList + "}}"),
            "open PurchaseSettleMgrWindow", "set [qp=warehouse_id] 1", "click #btn_search_by_stockin_no_list",
            "set [field=tids_separator] 3", "set #src_tids RK01,RK02", "click #btn_save",
            "click #btn_search_by_stockin_no_list", "set #src_tids RK0123456789012345678901234567890123456789", "click #btn_save", "quit");
        // Both searches and the refused long number must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // With the filter shown but nothing chosen yet, the first query sends an empty object
        // rather than warehouse_id "0".
        Assert.Contains("CALL finance.settle.Purchase.query [\"{}\"]", output);
        // Separator choice 3 splits "RK01,RK02" into two numbers. They are sent as an array next
        // to the warehouse_id picked before the dialog opened.
        Assert.Contains("CALL finance.settle.Purchase.query [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"purchase_stockin_no_list\\\":[\\\"RK01\\\",\\\"RK02\\\"]}\"]", output);
        // The 42-character entry is taken as a single number that is too long, so the dialog
        // raises this alert.
        Assert.Contains("ALERT 入库单号过长，请检查分隔符是否正确。", output);
        // Choosing the warehouse does not query by itself, and the refused long entry sends
        // nothing. That leaves the opening query and the one search.
        Assert.Equal(2, HostRunner.Count(output, "CALL finance.settle.Purchase.query"));
    }

    /// <summary>
    /// The stock-in dialog starts with the numbers returned by getDefaultStockinNoList ticked. A
    /// click toggles an option, and the result is confirmed before it is sent.
    /// </summary>
    [Fact]
    public void StockInNumbersOfOneSettlementStartFromItsOwnAndAnEmptyChoiceIsRefused()
    {
        // The default list holds only 71, so 71 is ticked when the dialog opens.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurchaseList + ", 'finance.settle.Purchase.getDefaultStockinNoList': {'json_value': '[71]'},"
            + "'finance.settle.Purchase.getStockinNoList': [{'id': 71, 'stockin_no': 'RK71'}, {'id': 72, 'stockin_no': 'RK72'}]}}"),
            "open PurchaseSettleMgrWindow", "check #settle_order_list > tr[rec_id=5]", "click #mnu_modify_stockin",
            "click .dd_checks option[value=72]", "click #btn_ok",
            "check #settle_order_list > tr[rec_id=5]", "click #mnu_modify_stockin", "click .dd_checks option[value=71]", "click #btn_ok",
            "check #settle_order_list > tr:not(.header)", "click #mnu_modify_stockin", "quit");
        // All three dialog runs, including the refused ones, must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The choices offered are loaded for the checked settlement's rec_id.
        Assert.Contains("CALL finance.settle.Purchase.getStockinNoList [5]", output);
        // Clicking 72 adds it to the pre-ticked 71, and the confirmed list is sent with the
        // settlement id.
        Assert.Contains("CONFIRM 确认选中的入库单号? -> yes\nCALL finance.settle.Purchase.modifyStockinNos [5,\"[71,72]\"]", output);
        // On the second opening, clicking 71 unticks the only default. The confirm is still asked,
        // but the empty result is then refused.
        Assert.Contains("CONFIRM 确认选中的入库单号? -> yes\nALERT 选择的入库单号为空", output);
        // The empty selection sends nothing, so only the first run calls modifyStockinNos.
        Assert.Equal(1, HostRunner.Count(output, "modifyStockinNos"));
        // The menu needs exactly one checked settlement; with both data rows checked it only
        // alerts.
        Assert.Contains("ALERT 请选择一条采购结算记录", output);
    }

    /// <summary>
    /// Flags are changed two ways. The menu item changes them directly, while a new value in the
    /// dropdown changes them only after a confirm.
    /// </summary>
    [Fact]
    public void PurchaseSettlementFlagsAreEditedAndChangedFromTheMenuOrTheDropdownWhenConfirmed()
    {
        // "answer no" refuses only the confirm raised by setting 1. Setting 0 afterwards is
        // confirmed and goes through.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurchaseList + "}}"),
            "open PurchaseSettleMgrWindow", "click #btn_flag", "click #btn_save", "check #settle_order_list > tr[rec_id=5]", "click #mnu_chg_flag>li[value=1]",
            "check #settle_order_list > tr[rec_id=6]", "answer no", "set #purchase_settle_flag 1", "set #purchase_settle_flag 0", "quit");
        // Opening the flag dialog, the menu change and both dropdown changes must run without an
        // ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The flag editor asks for the same class with a second argument 0.
        Assert.Contains("OPEN FlagWindow modal\nCALL setting.CommonFlag.queryByClass [38,0]", output);
        // The flag menu refills with the settlements' flags when the dialog closes.
        Assert.Contains("CLOSE FlagWindow 1\nCALL setting.CommonFlag.queryByClass [\"38\"]", output);
        // The menu sends the checked ids and the chosen flag value with no confirm in between.
        Assert.Contains("CALL finance.settle.Purchase.changeFlag [\"[5]\",1]", output);
        // The dropdown change to 1 is refused, so no changeFlag is sent for it.
        Assert.Contains("CONFIRM 确认修改采购结算单标记吗？ -> no", output);
        // Only row 6 is sent for the dropdown change that follows the menu change on row 5.
        Assert.Contains("CALL finance.settle.Purchase.changeFlag [\"[6]\",0]", output);
        // Two calls means the menu change and the confirmed dropdown change, not the refused one.
        Assert.Equal(2, HostRunner.Count(output, "changeFlag"));
    }

    /// <summary>
    /// The print dialog offers the printers and templates of type purchase_settle. It fetches the
    /// print data for the checked ids and the chosen print type, renders the template, and logs the
    /// print afterwards.
    /// </summary>
    [Fact]
    public void PurchaseSettlementsPrintInTheChosenOrderAndLogThePrint()
    {
        // The template has one node bound to settle_no with the text prefix shown, and
        // getPrintData returns one record for it.
        var output = HostRunner.Run(HostRunner.Json("{'printers': ['P1'], 'calls': {" + PurchaseList + ", 'setting.SysSetting.getBatch': {'json_value': '{}'},"
            + "'setting.PrintTemplate.getAvailableByType': [{'id': 7, 'title': '结算单模板'}],"
            + "'setting.PrintTemplate.get': {'json': '{`width`:100,`height`:30,`nodes`:[{`field`:`settle_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`单号:`,`height`:5}]}', 'is_disabled': 0},"
            + "'finance.settle.Purchase.getPrintData': {'json_value': '[{`settle_no`:`JS001`}]'}}}"),
            "open PurchaseSettleMgrWindow", "click #btn_print", "check #settle_order_list > tr[rec_id=5]", "set #print_purchase_settle_type 1",
            "click #btn_print_more", "set #printer_list P1", "set #template_list 7", "click #btn_print", "quit");
        // Printing with nothing checked, and the dialog run that follows, must run without an
        // ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // Print with no checked settlement stops at this alert before any template is loaded.
        Assert.Contains("ALERT 请选择要打印的采购结算单", output);
        // Only templates of the purchase_settle type are offered in the dialog.
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"purchase_settle\"]", output);
        // The second argument is the value chosen in #print_purchase_settle_type before the dialog
        // opened.
        Assert.Contains("CALL finance.settle.Purchase.getPrintData [\"[5]\",1]", output);
        // The page text is the node's text followed by the record's settle_no. The print log call
        // is made only after the page is printed.
        Assert.Contains("PRINT P1 采购结算单 page 1: 单号: JS001\nCALL finance.settle.Purchase.setPrintLog [\"[5]\"]", output);
    }

    /// <summary>
    /// Editor answers: one settlement in status 10 with a zero total, price calculation type 1, and
    /// a header with is_share_post_fee 1 and is_share_other 0. Row 1 has a 10% tax rate and no
    /// price yet; row 2 is priced at 10 with no tax. The last entry is a totals row that carries
    /// only a label.
    /// </summary>
    internal const string PurchaseEdit = "'finance.settle.Purchase.query': [{'rec_id': 5, 'settle_no': 'JS001', 'tax_goods_amount': 0, 'status': 10}],"
        + "'setting.SysSetting.getBatch': {'json_value': '{`purchase_order_price_calculate_type`:1}'},"
        + "'finance.settle.Purchase.get': {'json_value': '{`is_share_post_fee`:1,`is_share_other`:0}'},"
        + "'finance.settle.Purchase.getDetailAdapter': ["
        + "{'rec_id': 1, 'purchase_id': 8, 'spec_id': 31, 'spec_no': 'A1', 'expect_num': 10, 'expect_num2': 10, 'expect_normal_num': 10, 'expect_normal_num2': 10, 'settle_num': 10,"
        + " 'settle_normal_num': 10, 'invoice_num': 10, 'unit_ratio': 1, 'discount': 1, 'tax_rate': 0.1, 'tax_price': 5.5, 'total_tax_amount': 5, 'tax_total_amount': 55},"
        + "{'rec_id': 2, 'purchase_id': 8, 'spec_id': 32, 'spec_no': 'B1', 'expect_num': 4, 'expect_num2': 4, 'expect_normal_num': 4, 'expect_normal_num2': 4, 'settle_num': 4,"
        + " 'settle_normal_num': 4, 'invoice_num': 4, 'unit_ratio': 1, 'price': 10, 'discount': 1, 'dis_price': 10, 'tax_rate': 0, 'tax_price': 10, 'total_amount': 40,"
        + " 'total_tax_amount': 0, 'tax_total_amount': 40}, {'spec_no': '合计'}]";

    /// <summary>
    /// Setting a price recalculates the row and the header totals. The post fee is shared across
    /// rows after a confirm, and the save sends the header and the shared rows, then closes the
    /// editor and refreshes the list row.
    /// </summary>
    [Fact]
    public void PurchaseSettleEditorRecalculatesSharesThePostFeeAndSaves()
    {
        // The post fee of 19 is typed before the share, so the share divides 19.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurchaseEdit + "}}"),
            "open PurchaseSettleMgrWindow", "check #settle_order_list > tr[rec_id=5]", "dblclick #settle_order_list > tr[rec_id=5]",
            "set \"#goods_list > tr[rec_id=1] [field=price]\" 6", "dump [field=tax_amount]", "set [field=post_fee] 19", "click #btn_share",
            "set [field=invoice_type] 1", "click #btn_save", "quit");
        // Editing, sharing and saving must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The editor loads its lines by the settlement's rec_id.
        Assert.Contains("CALL finance.settle.Purchase.getDetailAdapter [5]", output);
        // Price 6 at 10% tax on 10 pieces: 60 + 6 tax; the other row adds 40.
        Assert.Contains("widget[type=decimal][field=tax_amount][dyn_calc][readonly] = 6.0", output);
        // The share asks before it overwrites the rows' share_post_fee.
        Assert.Contains("CONFIRM 确定按金额分摊邮费吗? -> yes", output);
        // goods_amount is 60 from row 1 at price 6 plus 40 from row 2. The logistics, warehouse
        // and invoice number fields default to 0 or an empty string.
        Assert.Contains("CALL finance.settle.Purchase.save [5,\"{\\\"logistics_id\\\":0,\\\"logistics_no_list\\\":\\\"\\\",\\\"warehouse_id\\\":0,\\\"invoice_type\\\":1,"
            + "\\\"invoice_no\\\":\\\"\\\",\\\"goods_amount\\\":100,\\\"tax_amount\\\":6.0,\\\"post_fee\\\":19,", output);
        // The header's share flags are sent as booleans, although they were loaded as 1 and 0.
        Assert.Contains("\\\"is_share_post_fee\\\":true,\\\"is_share_other\\\":false}\"", output);
        // The post fee goes by the after-tax amounts 66 and 40, the rounding rest to the last row.
        Assert.Contains("\\\"share_post_fee\\\":\\\"11.8302\\\"", output);
        // 19 × 66 / 106 = 11.8302 to four places, and the last row takes 19 − 11.8302 = 7.1698, so
        // the shares add up to exactly 19.
        Assert.Contains("\\\"share_post_fee\\\":\\\"7.1698\\\"", output);
        // Each of the two goods rows sends its purchase_id as a string.
        Assert.Equal(2, HostRunner.Count(output, "\\\"purchase_id\\\":\\\"8\\\""));
        // A successful save closes the editor with result 1, and the list then refreshes only that
        // settlement.
        Assert.Contains("CLOSE PurchaseSettleWindow 1\nCALL finance.settle.Purchase.batchQuery [\"[5]\"]", output);
    }

    /// <summary>
    /// Save checks run in order: invoice type, quantity over what can be settled, then the
    /// non-defective quantity over its own limit. The prepayment check is a separate button.
    /// </summary>
    [Fact]
    public void PurchaseSettleSaveRefusesMissingInvoiceTypeOverSettlingAndOverpaying()
    {
        // Each wrong value is put back before the next one is tried, so every alert has a single
        // cause.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurchaseEdit + "}}"),
            "open PurchaseSettleMgrWindow", "check #settle_order_list > tr[rec_id=5]", "dblclick #settle_order_list > tr[rec_id=5]",
            "set \"#goods_list > tr[rec_id=1] [field=price]\" 6", "click #btn_save", "set [field=invoice_type] 1",
            "set \"#goods_list > tr[rec_id=2] [field=settle_num]\" 5", "click #btn_save", "set \"#goods_list > tr[rec_id=2] [field=settle_num]\" 4",
            "set \"#goods_list > tr[rec_id=2] [field=settle_normal_num]\" 5", "click #btn_save", "set \"#goods_list > tr[rec_id=2] [field=settle_normal_num]\" 4",
            "set [field=use_amount] 5", "click #btn_check_pay", "quit");
        // Every refused save must still run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The first save fails on the missing invoice type before the quantities are looked at.
        Assert.Contains("> click #btn_save\nALERT 请选择发票类型", output);
        // Row 2 can settle at most 4 (expect_num), so 5 is refused.
        Assert.Contains("ALERT 结算数量不能超过可结算数量", output);
        // settle_normal_num is checked against expect_normal_num (4) separately from the total.
        Assert.Contains("ALERT 结算数量[非残品]不能超过可结算数量[非残品]", output);
        // The use amount of 5 is refused; no prepayment figure appears in this test's answers.
        Assert.Contains("ALERT 使用预付款大于可用预付款", output);
        // None of the refused saves sends the settlement.
        Assert.DoesNotContain("Purchase.save", output);
    }

    /// <summary>
    /// The return editor refuses a zero settle quantity and quantities over what was returned. It
    /// confirms when the after-tax price differs from the return order by more than the configured
    /// percentage, and a refused confirm leaves the settlement unsaved.
    /// </summary>
    [Fact]
    public void PurchaseReturnSettleEditorChecksQuantitiesAndPriceDeviationBeforeSaving()
    {
        // The settings turn the price check on with a difference of 10, and the single line
        // expects 5 pieces at an after-tax price of 11.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.PurchaseReturn.query': [{'rec_id': 30, 'settle_no': 'TH01', 'goods_amount': 0, 'status': 10}],"
            + "'setting.SysSetting.getBatch': {'json_value': '{`fa_settle_price_check`:1,`fa_settle_price_check_diff`:10,`fa_settle_price_check_window`:`1,2`,`purchase_order_price_calculate_type`:1}'},"
            + "'setting.Logistics.purchaseList': [{'logistics_id': 3, 'logistics_name': '顺丰'}],"
            + "'finance.settle.PurchaseReturn.get': [{'rec_id': 30, 'provider_id': 3, 'provider_name': '甲', 'logistics_id': 3, 'post_fee': 2, 'remark': 'r'}],"
            + "'finance.settle.PurchaseReturn.getDetailAdapter': [{'rec_id': 1, 'return_id': 70, 'spec_id': 31, 'defect': 0, 'spec_no': 'A1', 'expect_num': 5, 'expect_num2': 5,"
            + " 'unit_ratio': 1, 'tax_rate': 0.1, 'tax_price': 11}]}}"),
            "open PurchaseReturnSettleMgrWindow", "check #settle_order_list > tr[rec_id=30]", "dblclick #settle_order_list > tr[rec_id=30]",
            "click #btn_save", "set \"#goods_list > tr[rec_id=1] [field=settle_num]\" 6", "click #btn_save",
            "set \"#goods_list > tr[rec_id=1] [field=settle_num]\" 5", "set \"#goods_list > tr[rec_id=1] [field=price]\" 12",
            "answer no", "click #btn_save", "click #btn_submit", "quit");
        // All the refused saves and the final save must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The header is loaded by the settlement's rec_id, and its provider, logistics, post fee
        // and remark are sent back on save.
        Assert.Contains("CALL finance.settle.PurchaseReturn.get [30]", output);
        // A zero goods total asks first. Even when answered yes, a row with no settle quantity is
        // then refused.
        Assert.Contains("CONFIRM 货品总额为0,是否继续操作？ -> yes\nALERT 结算数量不能为0", output);
        // 6 is over the expected 5, so this save is refused as well.
        Assert.Contains("ALERT 结算数量不能超过可结算数量", output);
        // 12 at 10% tax is 13.2 a piece, 20% off the return order's 11: asked, refused once, then accepted.
        Assert.Contains("CONFIRM 税后单价与业务单差额大于10%（已标红），是否继续？ -> no", output);
        // Only the save after the refused price confirm goes through.
        Assert.Equal(1, HostRunner.Count(output, "PurchaseReturn.save"));
        // goods_amount is 5 × 12 = 60 and tax_amount is 5 × 13.2 = 66. The header keeps the loaded
        // logistics_id, post fee, remark and provider_id.
        Assert.Contains("CALL finance.settle.PurchaseReturn.save [30,\"{\\\"logistics_id\\\":3,\\\"logistics_no_list\\\":\\\"\\\",\\\"invoice_type\\\":0,"
            + "\\\"goods_amount\\\":60.0,\\\"tax_amount\\\":66.0,\\\"post_fee\\\":2,\\\"remark\\\":\\\"r\\\",\\\"provider_id\\\":3}\",\"[{\\\"settle_num\\\":5,\\\"price\\\":12,", output);
        // Rows carry return_id, spec_id and defect as strings. The call ends with the argument 1,
        // and the editor closes with 1.
        Assert.Contains("\\\"return_id\\\":\\\"70\\\",\\\"spec_id\\\":\\\"31\\\",\\\"defect\\\":\\\"0\\\"}]\",1]\nCLOSE PurchaseReturnSettleWindow 1", output);
    }

    /// <summary>
    /// Revert needs a checked settlement and a confirm, and refreshes the list when it returns no
    /// failures. After the export button, a search sends its filters to the queryExport call of
    /// that settlement kind.
    /// </summary>
    [Fact]
    public void PurchaseReturnSettleListBatchesAndExportsDetailsOfEachSettlement()
    {
        // Revert returns an empty list, which should not open the failure window. The script then
        // opens the purchase and transfer lists to check their exports too.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.PurchaseReturn.query': [{'rec_id': 30, 'settle_no': 'TH01', 'goods_amount': 8, 'status': 20}],"
            + "'finance.settle.PurchaseReturn.revert': []}}"),
            "open PurchaseReturnSettleMgrWindow", "click #mnu_revert", "check #settle_order_list > tr[rec_id=30]", "click #settle_order_list > tr[rec_id=30]",
            "click [panel=settle_order_log]", "dblclick #settle_order_list > tr[rec_id=30]", "click #mnu_revert",
            "click #btn_export", "set [qp=provider_name] 甲", "click #btn_search", "click #btn_export", "close",
            "open PurchaseSettleMgrWindow", "click #btn_export", "set [qp=settle_no] JS9", "click #btn_search", "close",
            "open StockTransferSettleMgrWindow", "click #btn_export", "dump .flat_bar", "set [qp=settle_no] DB01", "click #btn_search", "quit");
        // The revert, the three exports and the hidden transfer filters must run without an ERROR
        // line.
        Assert.DoesNotContain("ERROR", output);
        // Revert with nothing checked gives this alert before anything is sent.
        Assert.Contains("> click #mnu_revert\nALERT 请选择结算单", output);
        // Clicking the row loads its detail lines.
        Assert.Contains("CALL finance.settle.PurchaseReturn.getDetail [30]", output);
        // Switching to the log panel loads that settlement's log.
        Assert.Contains("CALL finance.settle.PurchaseReturn.getLog [30]", output);
        // Status 20 keeps the return settlement out of the editor.
        Assert.Contains("ALERT 结算单状态不是'编辑中'", output);
        // After a confirmed revert, the list is queried again straight away.
        Assert.Contains("CONFIRM 确定驳回所选结算单吗? -> yes\nCALL finance.settle.PurchaseReturn.revert [\"[30]\"]\nCALL finance.settle.PurchaseReturn.query", output);
        // An empty revert answer means no failure list is shown.
        Assert.DoesNotContain("OPEN ErrorListWindow", output);
        Assert.Contains("CALL finance.settle.PurchaseReturn.queryExport [\"{\\\"provider_name\\\":\\\"\\\\u7532\\\"}\"]", output);
        // The second export click asks the host to export the #purchase_return_list view.
        Assert.Contains("HOST Window.ExportListView [\"#purchase_return_list\",true]", output);
        // The purchase list sends only settle_no here, since its warehouse filter stays hidden.
        Assert.Contains("CALL finance.settle.Purchase.queryExport [\"{\\\"settle_no\\\":\\\"JS9\\\"}\"]", output);
        // The transfer list hides its source-warehouse filter the same way the purchase list hides
        // its warehouse.
        Assert.Contains("select#warehouse_list_from[qp=from_warehouse_id][delay_fill=setting.Warehouse.mine] =  (display:none)", output);
        // The transfer list's export search sends only the settle_no typed.
        Assert.Contains("CALL finance.settle.Transfer.queryExport [\"{\\\"settle_no\\\":\\\"DB01\\\"}\"]", output);
    }

    /// <summary>
    /// A new process settlement is built from a chosen production order, with cost shared by
    /// quantity. Loading an existing one with other_fee 6 and is_share_other_fee 1 refuses to save
    /// until both the proportions and the other fee have been shared.
    /// </summary>
    [Fact]
    public void ProcessSettlementSharesCostsByQuantityAndNeedsTheOtherFeeShared()
    {
        // Settlement 9 loads rows with no proportions and an other fee of 6 that is marked to be
        // shared.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'process.Process.querySelect': [{'rec_id': 50, 'process_no': 'SC50', 'warehouse_id': 1, 'producer_id': 4}],"
            + "'finance.settle.Process.getProcessBySettle': [{'process_no': 'SC50', 'producer_id': 4, 'producer_name': '工厂', 'material_amount': 100, 'process_fee': 20, 'other_fee': 0}],"
            + "'finance.settle.Process.getDetailBySettle': [{'rec_id': 1, 'spec_id': 31, 'defect': 0, 'spec_no': 'A1', 'settle_num': 10, 'cost_price': 8},"
            + " {'rec_id': 2, 'spec_id': 32, 'defect': 0, 'spec_no': 'B1', 'settle_num': 5, 'cost_price': 6}],"
            + "'finance.settle.Process.get': [{'rec_id': 9, 'process_id': 50, 'producer_id': 4, 'material_amount': 100, 'process_fee': 20, 'other_fee': 6, 'is_share_other_fee': 1}],"
            + "'finance.settle.Process.getDetailAdapter': [{'rec_id': 1, 'spec_id': 31, 'defect': 0, 'settle_num': 10}, {'rec_id': 2, 'spec_id': 32, 'defect': 0, 'settle_num': 5}]}}"),
            "open ProcessSettleWindow 0", "click #btn_save", "click #btn_select", "check #process_list > tr[rec_id=50]", "click #btn_ok", "click #btn_check",
            "open ProcessSettleWindow 9", "click #btn_save", "click #btn_process_share_bynum", "click #btn_save", "click #btn_other_share", "click #btn_submit", "quit");
        // The new settlement, the refused saves and the submit must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The new settlement cannot be saved before a production order is chosen.
        Assert.Contains("> click #btn_save\nALERT 请选择生产单", output);
        // The picker lists production orders with inout_type 0.
        Assert.Contains("CALL process.Process.querySelect [\"{\\\"inout_type\\\":0}\"]", output);
        // 120 of material and process fee over 10 and 5 pieces: the ratio is cut to 4 places, the rest goes to the last row.
        Assert.Contains("CALL finance.settle.Process.save [0,\"{\\\"material_amount\\\":100,\\\"process_fee\\\":20,\\\"other_fee\\\":0,\\\"remark\\\":\\\"\\\",\\\"producer_id\\\":\\\"4\\\","
            + "\\\"process_id\\\":\\\"50\\\",\\\"is_share_other_fee\\\":false}\",\"[{\\\"settle_num\\\":\\\"10\\\",\\\"proportion\\\":\\\"0.6666\\\",\\\"cost\\\":\\\"7.9992\\\","
            + "\\\"cost_total\\\":\\\"79.9920\\\",", output);
        // 10 / 15 = 0.66666 is cut to 0.6666, so row 1 gets 120 × 0.6666 = 79.992. The last row
        // gets 0.3334 and the rest: 120 − 79.992 = 40.008, which is 8.0016 a piece.
        Assert.Contains("\\\"proportion\\\":\\\"0.3334\\\",\\\"cost\\\":\\\"8.0016\\\",\\\"cost_total\\\":\\\"40.0080\\\",", output);
        // Opening settlement 9 loads its lines by that id.
        Assert.Contains("CALL finance.settle.Process.getDetailAdapter [9]", output);
        // The loaded rows have no proportions, so their sum is far from 1 and the save is refused.
        Assert.Contains("> click #btn_save\nALERT 分配比例之和误差不超过0.01", output);
        // After the quantity share, the other fee of 6 is still unshared, so the save is refused
        // again.
        Assert.Contains("> click #btn_save\nALERT 分摊其他费用之和与其他费用不等！", output);
        // The other fee is shared only after a confirm.
        Assert.Contains("CONFIRM 确定按成本金额分摊么 -> yes", output);
        Assert.Contains("\\\"share_other_fee\\\":\\\"3.9996\\\"", output);
        // 6 × 0.6666 = 3.9996, and the last row takes 6 − 3.9996 = 2.0004.
        Assert.Contains("\\\"share_other_fee\\\":\\\"2.0004\\\"", output);
        // One save comes from the new settlement and one from the submit of settlement 9.
        Assert.Equal(2, HostRunner.Count(output, "CALL finance.settle.Process.save"));
    }

    /// <summary>
    /// The header sends the typed fee and remark as strings. Sharing by planned cost replaces the
    /// proportions the rows were loaded with before they are sent.
    /// </summary>
    [Fact]
    public void AProcessSettlementSendsTheTypedFeeRemarkAndTheSharesItShows()
    {
        // Planned cost is settle_num × cost_price: 10 × 6 = 60 and 5 × 18 = 90.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.Process.get': [{'rec_id': 9, 'process_id': 50, 'producer_id': 4, 'material_amount': 100, 'process_fee': 50, 'other_fee': 0}],"
            + "'finance.settle.Process.getDetailAdapter': [{'rec_id': 1, 'spec_id': 31, 'defect': 0, 'settle_num': 10, 'cost_price': 6, 'proportion': 0.5, 'cost': 7.5, 'cost_total': 75, 'share_other_fee': 0},"
            + " {'rec_id': 2, 'spec_id': 32, 'defect': 0, 'settle_num': 5, 'cost_price': 18, 'proportion': 0.5, 'cost': 15, 'cost_total': 75, 'share_other_fee': 0}]}}"),
            "open ProcessSettleWindow 9", "set [field=process_fee] 60", "set [field=remark] 十二月", "click #btn_process_share", "click #btn_save", "quit");
        // Editing the fee, sharing and saving must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The header sends the fee and remark typed, with the loaded process and producer.
        Assert.Contains("CALL finance.settle.Process.save [9,\"{\\\"material_amount\\\":\\\"100\\\",\\\"process_fee\\\":\\\"60\\\",\\\"other_fee\\\":\\\"0\\\",\\\"remark\\\":\\\"\\\\u5341\\\\u4e8c\\\\u6708\\\",\\\"process_id\\\":\\\"50\\\",\\\"producer_id\\\":\\\"4\\\",", output);
        // 160 shared by planned cost (60 and 90 of 150): the rows send 0.4 and 0.6 of it, not the halves they were loaded with.
        Assert.Contains("[{\\\"settle_num\\\":\\\"10\\\",\\\"proportion\\\":\\\"0.4000\\\",\\\"cost\\\":\\\"6.4000\\\",\\\"cost_total\\\":\\\"64.0000\\\",", output);
        // Material 100 plus the typed fee 60 is 160. 160 × 0.4 = 64 over 10 pieces gives 6.4, and
        // 160 × 0.6 = 96 over 5 pieces gives 19.2.
        Assert.Contains("{\\\"settle_num\\\":\\\"5\\\",\\\"proportion\\\":\\\"0.6000\\\",\\\"cost\\\":\\\"19.2000\\\",\\\"cost_total\\\":\\\"96.0000\\\",", output);
    }

    /// <summary>
    /// The refund query sends only the filters that were set. Auto-settle is confirmed each time,
    /// and only the accepted run calls the server and reports that the task was submitted.
    /// </summary>
    [Fact]
    public void SalesRefundSettlementsAreQueriedAndAutoSettledOnlyWhenConfirmed()
    {
        // The first auto-settle is refused and the second is accepted.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.Refund.query': [{'rec_id': 11, 'refund_no': 'TK01', 'amount': 9.5, 'status': 10}]}}"),
            "open SalesRefundSettleMgrWindow", "set [qp=refund_no] TK01", "set [qp=status] 10", "click #btn_search",
            "check #settle_order_list > tr[rec_id=11]", "click #settle_order_list > tr[rec_id=11]",
            "answer no", "click #btn_auto_settle", "click #btn_auto_settle", "quit");
        // The filtered search, the row click and both auto-settle runs must run without an ERROR
        // line.
        Assert.DoesNotContain("ERROR", output);
        // The status filter is sent as the string "10".
        Assert.Contains("CALL finance.settle.Refund.query [\"{\\\"refund_no\\\":\\\"TK01\\\",\\\"status\\\":\\\"10\\\"}\"]", output);
        // Clicking the refund row loads its detail by rec_id.
        Assert.Contains("CALL finance.settle.Refund.getDetail [11]", output);
        // Auto-settle takes no arguments, and the alert directly follows the call only on the
        // accepted run.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.settle.Refund.autoSettle []\nALERT 结算任务已提交,请稍后"));
    }

    /// <summary>
    /// The defect change editor shows the goods cost plus the other amount as its total. Submit
    /// sends total_cost without the other amount. A new settlement needs a change order before
    /// saving, and check sends the checked settlement and lists what the server returns as failed.
    /// </summary>
    [Fact]
    public void DefectChangeSettlementLoadsTheChangeTotalsTheCostAndSaves()
    {
        // Settlement 16 has status 20, and the check answer reports it as failed.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.DefectChange.query': [{'rec_id': 15, 'settle_no': 'ZC01', 'status': 10}, {'rec_id': 16, 'settle_no': 'ZC02', 'status': 20}],"
            + "'setting.Warehouse.mine': [{'warehouse_id': 2, 'name': '二仓'}],"
            + "'finance.settle.DefectChange.get': {'json_value': '{`change_id`:44,`defect_change_no`:`DC44`,`warehouse_id`:2,`type`:1,`type_string`:`残转正`,`other_amount`:3,`remark`:`r`}'},"
            + "'finance.settle.DefectChange.getDetailByEdit': [{'rec_id': 1, 'spec_id': 31, 'defect': 1, 'spec_no': 'A1', 'settle_num': 10, 'avg_cost': 2.5, 'total_price': 25},"
            + " {'rec_id': 2, 'spec_id': 32, 'defect': 1, 'spec_no': 'B1', 'settle_num': 4, 'avg_cost': 5, 'total_price': 20}],"
            + "'finance.settle.DefectChange.check': [{'order_id': 16, 'order_no': 'ZC02', 'error': '成本未确认'}]}}"),
            "open StockDefectChangeSettleMgrWindow", "check #settle_order_list > tr[rec_id=15]", "dblclick #settle_order_list > tr[rec_id=15]",
            "dump [field=total_amount]", "set [field=other_amount] 5", "set [field=remark] r2", "dump [field=total_amount]", "click #btn_submit",
            "click #btn_new", "click #btn_save", "close",
            "check #settle_order_list > tr[rec_id=16]", "dblclick #settle_order_list > tr[rec_id=16]", "click #btn_check", "quit");
        // Loading, submitting, the refused new save and the check must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The editor's lines come from getDetailByEdit, not getDetail.
        Assert.Contains("CALL finance.settle.DefectChange.getDetailByEdit [15]", output);
        // 10 x 2.5 + 4 x 5 = 45 of cost, then the other amount on top.
        Assert.Contains("widget[type=decimal][field=total_amount][readonly] = 48.0", output);
        // With other_amount set to 5, the same 45 of cost becomes a total of 50.
        Assert.Contains("widget[type=decimal][field=total_amount][readonly] = 50.0", output);
        // total_cost is the 45 from the rows alone; the other amount and remark are sent as typed.
        // The rows send settle_num, avg_cost and their keys as strings.
        Assert.Contains("CALL finance.settle.DefectChange.save [15,\"{\\\"warehouse_id\\\":2,\\\"type\\\":1,\\\"total_cost\\\":45.0,\\\"other_amount\\\":5,\\\"remark\\\":\\\"r2\\\",\\\"change_id\\\":44}\","
            + "\"[{\\\"settle_num\\\":\\\"10\\\",\\\"avg_cost\\\":\\\"2.5\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"31\\\",\\\"defect\\\":\\\"1\\\"},", output);
        // Submit ends the call with 1 and closes the editor with 1.
        Assert.Contains("\\\"defect\\\":\\\"1\\\"}]\",1]\nCLOSE StockDefectChangeSettleWindow 1", output);
        // A new settlement saved with no change order chosen gives this alert.
        Assert.Contains("> click #btn_save\nALERT 请选择正餐转换单", output);
        // The status 20 settlement is not opened for editing.
        Assert.Contains("ALERT 结算单状态不是'编辑中'", output);
        // Check sends the checked id, and the returned failure opens the error list.
        Assert.Contains("CALL finance.settle.DefectChange.check [\"[16]\"]\nOPEN ErrorListWindow", output);
    }

    /// <summary>
    /// The stock count editor requires a cost price on every line, and every compensation amount
    /// must be above 0. The loss left is the loss value minus the compensations. A partner picked
    /// twice appears only once, and the count summary panel loads by the count order id.
    /// </summary>
    [Fact]
    public void StockCountSettlementNeedsCostPricesAndPositiveCompensations()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.Pd.query': [{'rec_id': 7, 'settle_no': 'PJ01', 'pd_no': 'PD01', 'yk_amount': -30, 'status': 10}],"
            + "'finance.settle.Pd.get': [{'rec_id': 7, 'pd_order_id': 40, 'pd_no': 'PD01', 'yk_amount': -30, 'compensate_amount': 0, 'lose_amount': 30, 'remark': ''}],"
            + "'finance.settle.Pd.getDetail': [{'rec_id': 1, 'spec_id': 31, 'defect': 0, 'spec_no': 'A1', 'yk_num': -3}],"
            + "'finance.settle.Pd.getCompensateList': [{'rec_id': 3, 'object_id': 9, 'object_no': 'W9', 'object_name': '张三'}],"
            + "'finance.CurrentAccount.queryObjectMap': [{'rec_id': 12, 'object_id': 12, 'object_no': 'G12', 'object_name': '乙'}, {'rec_id': 9, 'object_id': 9, 'object_no': 'W9', 'object_name': '张三'}]}}"),
            "open StockPdSettleMgrWindow", "check #settle_order_list > tr[rec_id=7]", "dblclick #settle_order_list > tr[rec_id=7]",
            "click #btn_save", "set \"#cost_adjust_list > tr[rec_id=1] [field=cost_price]\" 12", "click #btn_save",
            "set \"#compensate_list > tr[rec_id=3] [field=amount]\" 5", "click #btn_add_compensate", "check #current_object_list > tr[rec_id=9]", "click #btn_select",
            "click #btn_add_compensate", "check #current_object_list > tr[rec_id=12]", "click #btn_select", "set \"#compensate_list > tr[data-object_id=12] [field=amount]\" 2",
            "dump #pd_order_info", "dump #compensate_list", "click #btn_yk_expense", "click [panel=pd_collect]", "click #btn_save", "quit");
        // All refused saves, the picks and the final save must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The cost lines come from getDetail of the settlement.
        Assert.Contains("CALL finance.settle.Pd.getDetail [7]", output);
        // The first save stops at the line with no cost price.
        Assert.Contains("> click #btn_save\nALERT 未知成本价", output);
        // Once the price is set, the compensation row with no amount stops the save.
        Assert.Contains("> click #btn_save\nALERT 赔付金额必须大于0", output);
        // -3 at 12 is -36 of loss; 5 + 2 of it is compensated. A partner picked twice stands once.
        Assert.Contains("widget[type=decimal][field=yk_amount][dyn_calc][readonly] = -36", output);
        // 36 − 5 − 2 = 29 of loss remains after both compensations.
        Assert.Contains("widget[type=decimal][field=lose_amount][readonly] = 29", output);
        // The picker was opened and closed with 1 twice, once for each partner chosen.
        Assert.Equal(2, HostRunner.Count(output, "CLOSE CurrentObjectMapWindow 1"));
        // The partner already on the list is only marked changed and checked when picked again.
        Assert.Contains("[data-object_id=9][data-object_no=W9][data-object_name=张三][changed] {checked}", output);
        // The repeated partner still has just one row in the compensation list.
        Assert.Equal(1, HostRunner.Count(output, "td[field=object_no] \"W9\""));
        // The summary panel loads by pd_order_id 40, not by the settlement's rec_id.
        Assert.Contains("CALL finance.settle.Pd.getCollect [40]", output);
        // The header sends the recalculated loss and the 7 compensated, and the line is sent with
        // is_expense true after the expense button. Compensations go out as a third array, and the
        // call ends with 0 before the editor closes with 1.
        Assert.Contains("CALL finance.settle.Pd.save [7,\"{\\\"yk_amount\\\":-36,\\\"compensate_amount\\\":7,\\\"remark\\\":\\\"\\\",\\\"pd_order_id\\\":40}\","
            + "\"[{\\\"yk_num\\\":\\\"-3\\\",\\\"cost_price\\\":12,\\\"total_cost\\\":\\\"-36\\\",\\\"is_expense\\\":true,\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"31\\\",\\\"defect\\\":\\\"0\\\"}]\","
            + "\"[{\\\"amount\\\":\\\"5\\\",\\\"remark\\\":\\\"\\\",\\\"object_id\\\":\\\"9\\\"},{\\\"amount\\\":\\\"2\\\",\\\"remark\\\":\\\"\\\",\\\"object_id\\\":\\\"12\\\"}]\",0]\nCLOSE StockPdSettleWindow 1", output);
    }

    /// <summary>
    /// The transfer editor reads a stock-cost setting before it checks prices. It refuses empty and
    /// zero prices, shares the post cost by goods cost, and saves only when the submit confirm is
    /// accepted.
    /// </summary>
    [Fact]
    public void TransferSettlementNeedsPricesAboveZeroAndSharesThePostCost()
    {
        // The source warehouse is 1. The two lines move 3 and 1 pieces, with no cost prices yet.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.Transfer.query': [{'rec_id': 25, 'settle_no': 'DB01', 'total_cost': 0, 'status': 10, 'from_warehouse_id': 1}],"
            + "'finance.settle.Transfer.get': [{'rec_id': 25, 'transfer_order_id': 60, 'from_warehouse_id': 1, 'to_warehouse_id': 2, 'transfer_no': 'TR60', 'post_cost': 12, 'other_fee': 0, 'remark': ''}],"
            + "'finance.settle.Transfer.getDetail': [{'rec_id': 1, 'spec_id': 31, 'defect': 0, 'spec_no': 'A1', 'num': 3, 'out_num': 3, 'in_num': 3},"
            + " {'rec_id': 2, 'spec_id': 32, 'defect': 0, 'spec_no': 'B1', 'num': 1, 'out_num': 1, 'in_num': 1}]}}"),
            "open StockTransferSettleMgrWindow", "check #settle_order_list > tr[rec_id=25]", "click #settle_order_list > tr[rec_id=25]",
            "dblclick #settle_order_list > tr[rec_id=25]", "click #btn_save",
            "set \"#goods_list > tr[rec_id=1] [field=cost_price]\" 10", "set \"#goods_list > tr[rec_id=2] [field=cost_price]\" 0", "click #btn_save",
            "set \"#goods_list > tr[rec_id=2] [field=cost_price]\" 6", "click #btn_share", "answer no", "click #btn_submit", "click #btn_submit", "quit");
        // The refused saves, the share and the accepted submit must run without an ERROR line.
        Assert.DoesNotContain("ERROR", output);
        // The detail is loaded with the settlement's rec_id and its from_warehouse_id.
        Assert.Contains("CALL finance.settle.Transfer.getDetail [25,1]", output);
        // The setting is read before the empty-price check, and is read again on every save.
        Assert.Contains("> click #btn_save\nCALL setting.SysSetting.get [\"fa_auto_settle_stock_cost_typelist\"]\nALERT 单价不能为空", output);
        Assert.Contains("ALERT 录入入库结算单价必须大于0（货品未录入成本将按单价自动录入）", output);
        // The first submit is refused, so nothing is saved by it.
        Assert.Contains("CONFIRM 确定要提交调拨结算吗? -> no", output);
        // Only the second, accepted submit saves.
        Assert.Equal(1, HostRunner.Count(output, "Transfer.save"));
        // 30 and 6 of goods cost share the post cost of 12 as 10 and 2.
        Assert.Contains("CALL finance.settle.Transfer.save [25,\"{\\\"total_cost\\\":36,\\\"post_cost\\\":12,\\\"other_fee\\\":0,\\\"remark\\\":\\\"\\\",\\\"transfer_order_id\\\":60,"
            + "\\\"is_share_post_fee\\\":false,\\\"is_share_other\\\":false}\",\"[{\\\"out_num\\\":\\\"3\\\",\\\"in_num\\\":\\\"3\\\",\\\"cost_price\\\":10,\\\"share_post_fee\\\":\\\"10.0\\\",", output);
        Assert.Contains("\\\"cost_price\\\":6,\\\"share_post_fee\\\":\\\"2.0\\\",", output);
        // The submitting save ends with 1 and closes the editor with 1.
        Assert.Contains("\",1]\nCLOSE StockTransferSettleWindow 1", output);
    }
}
