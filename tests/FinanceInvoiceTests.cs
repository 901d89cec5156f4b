/*
 * Exercises the invoice windows end to end through HostRunner. Each test supplies canned answers
 * for the finance.invoice calls, runs a UI script, and asserts on the transcript of calls, alerts,
 * confirms, opened and closed windows and dumped widgets. Mgr opens the invoice manager over
 * MgrBase, which grants the right and lists invoices 5 and 6. Editor opens the invoice editor for
 * trade 11 over Trade, which supplies a payee, a provider and the trade's two detail rows. Extra
 * calls passed to either helper are appended after the shared ones.
 */
using System.Linq;
using Xunit;

// Invoices (finance/invoice): the invoice manager with its batch actions and menu rules, the invoice
// editor, the detail and statistics queries, payees, payers, service providers and their authorization,
// shop invoice settings, raw invoice download, tax goods codes and the auto-made invoice tasks.
public class FinanceInvoiceTests
{
    // Data files are written with ' for " and, inside a json_value, ` for \".

    const string Rights = "'setting.EmployeeRights.hasRight': [{'json_value': 'true'}]";
    /// <summary>
    /// Invoice 5 has status 10, no mask and a file address. Invoice 6 has status 60, is red, has
    /// mask 128 and an empty file address, which the download test below depends on.
    /// </summary>
    const string MgrBase = Rights + ", 'finance.invoice.InvoiceOrder.getWaitFlushRedInvoiceCount': [{'json_value': '3'}],"
        + " 'finance.invoice.InvoiceOrder.query': [{'rec_id': 5, 'invoice_order_no': 'FP005', 'status': 10, 'invoice_type': 2, 'invoice_kind': 1, 'is_red': 0, 'invoice_mask': 0, 'file_url': 'http://f/5.pdf'},"
        + " {'rec_id': 6, 'invoice_order_no': 'FP006', 'status': 60, 'invoice_type': 2, 'invoice_kind': 1, 'is_red': 1, 'invoice_mask': 128, 'file_url': ''}]";

    /// <summary>
    /// Adds the extra calls to MgrBase, leaving the joining comma out when none are given, and puts
    /// opening the manager ahead of the given script.
    /// </summary>
    static string Mgr(string calls, params string[] script)
    {
        return HostRunner.Run(HostRunner.Json("{'calls': {" + MgrBase + (calls == "" ? "" : ", " + calls) + "}}"), new[] { "open InvoiceMgrWindow" }.Concat(script).ToArray());
    }

    [Fact]
    public void ManagerSearchesTheMonthSoFarAndLoadsTheTabsOfTheClickedInvoice()
    {
        // Picks mask option 0 and a number prefix and searches, then clicks invoice 5 to load its
        // tabs. It then opens the log panel, runs the wait-for-flush-red search, and opens and
        // closes the face recognition window.
        var output = Mgr("'finance.invoice.InvoiceOrder.getWaitFlushRedInvoiceCount': [{'json_value': '-1'}]",
            "click [qp=invoice_mask] > option[value='0']", "set [qp=invoice_order_no] FP", "click #btn_search",
            "check #invoice_list > tr[rec_id=5]", "click #invoice_list > tr[rec_id=5]", "dump #mid_bar",
            "click [panel=invoice_log_list]", "click #btn_search_wait_flush_red_invoice", "dump #wait_flush_red_num", "dump .cmdbar", "click #face_recognition", "click #btn_close", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search starts at the first of the current month, so the expected text is built from
        // the clock, and the end date is left open by matching only a prefix.
        var month = System.DateTime.Now.ToString("yyyy-MM-01 00:00:00");
        Assert.Contains("CALL finance.invoice.InvoiceOrder.query [\"{\\\"start_date\\\":\\\"" + month + "\\\",\\\"end_date\\\":\\\"", output);
        Assert.Contains("\\\"invoice_order_no\\\":\\\"FP\\\",\\\"invoice_mask\\\":\\\"0\\\",\\\"contain_no_invoice_mask\\\":true}\",null]", output);
        Assert.Contains("input[type=text][field=file_url] = http://f/5.pdf", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.getDetailAdapter [5]\n", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.getLog [5]\n", output);
        // The wait-for-flush-red search sends mask 1024 in place of the filter chosen earlier.
        Assert.Contains("\\\"invoice_mask\\\":1024}\",null]", output);
        Assert.Contains("span#wait_flush_red_num \"*\"", output);
        // Raw invoice download is off unless the setting allows it.
        Assert.Contains("button#face_recognition", output);
        Assert.DoesNotContain("button#btn_raw_invoice", output);
        // Face recognition opens as a modal window, and its close button closes it with 2.
        Assert.Contains("OPEN InvoiceFaceRecognition modal\n> click #btn_close\nCLOSE InvoiceFaceRecognition 2", output);
    }

    [Fact]
    public void MenuFollowsTheFirstCheckedInvoicesStatusRedMarkAndRights()
    {
        // The first window shows the menu of invoice 5. The manager is then reopened so that only
        // invoice 6 is checked for the second menu.
        var output = Mgr("", "check #invoice_list > tr[rec_id=5]", "popup #invoice_menu", "dump #invoice_menu",
            "close", "open InvoiceMgrWindow", "check #invoice_list > tr[rec_id=6]", "popup #invoice_menu", "dump #invoice_menu", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first menu is taken as the text between the first and the last dump, so nothing from
        // the second menu can match here.
        var draft = output.Substring(output.IndexOf("> dump"), output.LastIndexOf("> dump") - output.IndexOf("> dump"));
        // A draft may be submitted, merged, cancelled or given a trade; nothing else that depends on the status.
        Assert.Contains("li#mnu_submit \"提交\"", draft);
        Assert.Contains("li#mnu_merge \"整合开票\"", draft);
        Assert.Contains("li#mnu_check {disabled}", draft);
        Assert.Contains("li#mnu_batch_download_invoice {disabled}", draft);
        // The second menu, that of invoice 6, is everything after the last dump.
        var red = output.Substring(output.LastIndexOf("> dump"));
        // An issued red invoice with bit 128 set: resync and download, but no flush red or re-upload.
        Assert.Contains("li#mnu_resync \"", red);
        Assert.Contains("li#mnu_batch_download_invoice \"", red);
        Assert.Contains("li#mnu_flush_red {disabled}", red);
        Assert.Contains("li#mnu_re_upload {disabled}", red);

        // Replacing 'true' only touches the rights answer, its one occurrence in MgrBase, so the
        // same list is shown to a user without the right.
        var norights = HostRunner.Run(HostRunner.Json("{'calls': {" + MgrBase.Replace("'true'", "'false'") + "}}"),
            "open InvoiceMgrWindow", "check #invoice_list > tr[rec_id=5]", "popup #invoice_menu", "dump #mnu_send_email", "dblclick #invoice_list > tr[rec_id=5]", "quit");
        // Both the menu popup and the double click report the missing right, and the double click
        // opens no editor.
        Assert.Equal(2, HostRunner.Count(norights, "ALERT 没有增值税普票电子发票权限"));
        Assert.Contains("li#mnu_send_email {disabled}", norights);
        Assert.DoesNotContain("OPEN InvoiceWindow", norights);
    }

    [Fact]
    public void BatchActionsSendTheCheckedInvoicesAndListWhatFailed()
    {
        // batchSubmit reports invoice 6 as failed, and batchQuery then answers the refreshed
        // statuses of both rows. Operation reason 3 is the only one offered when cancelling the
        // void mark.
        var output = Mgr("'finance.invoice.InvoiceOrder.batchSubmit': [{'order_id': 6, 'order_no': 'FP006', 'error': '状态不正确'}],"
            + " 'finance.invoice.InvoiceOrder.batchQuery': [{'invoice_order_id': 5, 'invoice_order_no': 'FP005', 'status': 20}, {'invoice_order_id': 6, 'invoice_order_no': 'FP006', 'status': 60}],"
            + " 'setting.OperationReason.queryByClass': [{'rec_id': 3, 'title': '开错抬头'}]",
            "click #mnu_submit", "check #invoice_list > tr[rec_id]", "click #mnu_submit", "dump #error_list", "close",
            "check #invoice_list > tr[rec_id=5]", "click #mnu_merge", "set #type 1", "click #btn_confirm",
            "check #invoice_list > tr[rec_id=5]", "check #invoice_list > tr[rec_id=6]", "click #mnu_re_forlink",
            "click #mnu_cancel_invalid", "click #mnu_batch_download_invoice", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Submitting with nothing checked is refused before any call. The selector tr[rec_id] then
        // checks every row, here 5 and 6.
        Assert.Contains("> click #mnu_submit\nALERT 请选择要处理的发票", output);
        // After a batch submit, the touched rows are queried again with the same id array.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.batchSubmit [\"[5,6]\"]\nCALL finance.invoice.InvoiceOrder.batchQuery [\"[5,6]\"]", output);
        Assert.Contains("td[field=order_no][first] \"FP006\"", output);
        // Merging sends the checked id array and the type 1 chosen in the merge dialog.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.mergeInvoice [\"[5]\",1]", output);
        // Re-fetching links sends both ids with 50, and cancelling the void mark sends them with
        // reason 3.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.uploadFailHandle [\"[5,6]\",50]\nALERT 重新获取链接成功", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.batchMarkInvalid [\"[5,6]\",3]\nALERT 取消待作废成功", output);
        // Each invoice opens its file; one with no address is listed instead.
        Assert.Contains("SHELL http://f/5.pdf", output);
        Assert.Contains("td[field=error] \"发票链接为空\"", output);
    }

    [Fact]
    public void MergeCancelledSendsNothingFlushRedSendsItsReasonAndEmailAddressesAreCheckedAndLimited()
    {
        // Eleven invoices with status 60, one more than the email update accepts at once.
        var many = string.Join(", ", Enumerable.Range(1, 11).Select(i => "{'rec_id': " + i + ", 'status': 60, 'invoice_type': 2, 'invoice_kind': 1}"));
        // checkEmail answers false, so the typed address is refused. batchQuery gives invoice 1
        // status 65 after its flush red.
        var output = Mgr("'finance.invoice.InvoiceOrder.query': [" + many + "], 'finance.invoice.InvoiceOrder.checkEmail': [{'json_value': 'false'}],"
            + " 'finance.invoice.InvoiceOrder.batchQuery': [{'invoice_order_id': 1, 'status': 65}]",
            "check #invoice_list > tr[rec_id=1]", "click #mnu_merge", "click #btn_cancel",
            "click #btn_flush_red", "set #sel_item 2", "click #btn_save",
            "check #invoice_list > tr[rec_id=1]", "click #mnu_send_email_update", "set #mailAttr bad", "click #btn_ok", "close",
            "check #invoice_list > tr[rec_id]", "click #mnu_send_email_update", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Cancelling the merge dialog sends nothing, while invoice 1 stays checked for the flush
        // red that follows.
        Assert.DoesNotContain("mergeInvoice", output);
        // The reason window closes before the flush red call, which carries the chosen reason 2.
        Assert.Contains("CLOSE FlushRedReasonSelectWindow 1\nCALL finance.invoice.InvoiceOrder.batchFlushRed [\"[1]\",2]", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.checkEmail [\"bad\"]\nALERT 指定发送邮箱的地址格式不正确，请检查", output);
        // With all eleven rows checked, the email update stops at the limit and
        // sendEmailForUpdateAddress is never called.
        Assert.Contains("ALERT 一次最多选择10条记录", output);
        Assert.DoesNotContain("sendEmailForUpdateAddress", output);
    }

    [Fact]
    public void ImportedOrderNumbersAreSearchedWithoutTheFilterBar()
    {
        // With separator choice 3, the text JY1,JY2 is split into two order numbers.
        var output = Mgr("", "click #btn_search_by_tradenos", "set [field=tids_separator] 3", "set #src_tids JY1,JY2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The numbers go as a JSON array in the second argument. The filter object holds only
        // import_no_type 2, not the bar's dates or mask.
        Assert.Contains("CLOSE ExcelColumnImportWindow 1\nCALL finance.invoice.InvoiceOrder.query [\"{\\\"import_no_type\\\":2}\",\"[\\\"JY1\\\",\\\"JY2\\\"]\"]", output);
    }

    [Fact]
    public void AFailedInvoiceReturnsToEditOnlyOnceConfirmedAndMarksAreClearedByTheirBit()
    {
        // Invoice 5 is given status 80 here, and batchQuery returns it at status 10 after a call.
        var output = Mgr("'finance.invoice.InvoiceOrder.query': [{'rec_id': 5, 'invoice_order_no': 'FP005', 'status': 80, 'invoice_type': 2, 'invoice_kind': 1}],"
            + " 'finance.invoice.InvoiceOrder.batchQuery': [{'invoice_order_id': 5, 'status': 10}]",
            "check #invoice_list > tr[rec_id=5]", "answer no", "click #mnu_return_edit", "click #mnu_return_edit",
            "check #invoice_list > tr[rec_id=5]", "answer no", "click #mnu_clear_change_sign", "click #mnu_clear_change_sign",
            "check #invoice_list > tr[rec_id=5]", "click #mun_clear_same_amount", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Return to edit and clear change sign each ask first. The first ask of each is answered
        // no and sends nothing, so each call appears once.
        Assert.Equal(2, HostRunner.Count(output, "CONFIRM 发票编号FP005可能存在以下情况："));
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.invoice.InvoiceOrder.batchReturnEdit [\"[5]\"]"));
        // Clearing the change sign sends bit 64. The same-amount mark is cleared through the same
        // call with 256.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.invoice.InvoiceOrder.batchClearInfoChangeSign [\"[5]\",64]\nALERT 清除完毕"));
        Assert.Contains("CALL finance.invoice.InvoiceOrder.batchClearInfoChangeSign [\"[5]\",256]", output);
    }

    /// <summary>
    /// Trade gives a payee with three named people, a provider with platform 401 and kind 1,
    /// dimension 0, and trade 11 with two rows. Row one is 2 at 50, making 100, split as 88.50 plus
    /// 11.50 of tax at 0.13. Row two is 1 at 200, split as 176.99 plus 23.01.
    /// </summary>
    const string Trade = Rights + ", 'finance.invoice.Payee.query': [{'rec_id': 3, 'payee_name': '甲公司'}],"
        + " 'finance.invoice.Payee.get': [{'json_value': '{`operator_name`:`张三`,`receiver_name`:`李四`,`checker_name`:`王五`}'}],"
        + " 'finance.invoice.InvoiceProvider.query': [{'rec_id': 8, 'provider_name': '百望'}],"
        + " 'finance.invoice.InvoiceProvider.get': [{'json_value': '{`platform_type`:401,`invoice_kind`:1}'}],"
        + " 'finance.invoice.InvoiceOrder.getTradeDimension': [{'json_value': '0'}],"
        + " 'finance.invoice.InvoiceOrder.makeInvoiceByTradeAdapter': [{'json_value': '{`shop_id`:2,`dimension`:0,`invoice_id`:0,`trade_no`:`JY01`,`payer_name`:`客户`,`business_type`:1,"
        + "`payee_id`:3,`provider_id`:8,`invoice_type`:2,`invoice_kind`:1,`detail_list`:["
        + "{`trade_id`:11,`platform_id`:1,`tid`:`T1`,`oid`:`O1`,`item_name`:`杯子`,`unit_name`:`个`,`num`:2,`price`:50,`sum_price`:`88.50`,`tax_rate`:`0.13`,`tax`:`11.50`,`sum_amount`:100,"
        + "`discount`:0,`discount_tax`:0,`discount_amount`:0,`platform_discount`:0,`share_amount`:0,`invoice_mask`:0,`spec_id`:4,`post_amount`:0},"
        + "{`trade_id`:11,`platform_id`:1,`tid`:`T1`,`oid`:`O2`,`item_name`:`碗`,`unit_name`:`个`,`num`:1,`price`:200,`sum_price`:`176.99`,`tax_rate`:`0.13`,`tax`:`23.01`,`sum_amount`:200,"
        + "`discount`:0,`discount_tax`:0,`discount_amount`:0,`platform_discount`:0,`share_amount`:0,`invoice_mask`:0,`spec_id`:5,`post_amount`:0}]}'}]";

    /// <summary>
    /// Opens the editor on trade 11 over Trade plus any extra calls, the same way Mgr does for the
    /// manager.
    /// </summary>
    static string Editor(string calls, params string[] script)
    {
        return HostRunner.Run(HostRunner.Json("{'calls': {" + Trade + (calls == "" ? "" : ", " + calls) + "}}"),
            new[] { "open InvoiceWindow {\"TradeId\": 11}" }.Concat(script).ToArray());
    }

    [Fact]
    public void EditorMakesTheInvoiceOfATradeSharesTheDiscountAndCreatesIt()
    {
        // Shares a 10.00 discount, sets the first detail row's rate to 0.06 (nth-child(2), the
        // first data row, 杯子) and shares again by type 1. It then tries to submit as business type
        // 2, first without and then with a tax number.
        var output = Editor("", "dump #payee_info", "set [field=total_discount] 10", "click #btn_share",
            "set \"#invoice_detail > tr:nth-child(2) > td[field=tax_rate]\" 0.06", "click [btn_share_type=1]", "dump #invoice_detail", "dump #amount_info",
            "set [field=business_type] 2", "click #btn_submit", "set [field=payer_register_no] 91330", "click #btn_submit", "dump #trade_ext", "dump #invoice_detail", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The trade is turned into an invoice with 11 followed by four zeros.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.makeInvoiceByTradeAdapter [11,0,0,0,0]", output);
        // The payee's people and the provider's kind come with the trade; Baiwang hides the digital kind.
        Assert.Contains("edit[field=payee_operator] \"张三\"", output);
        Assert.Contains("option#digital_e_inovice[value=2] (display:none)", output);
        // By quantity (2 and 1 of 3) the 10.00 discount is 6.67 and 3.33, each split by its own rate.
        Assert.Contains("td[field=discount] \"6.29\"\n      td[field=discount_tax] \"0.38\"\n      td[field=discount_amount] \"6.67\"", output);
        Assert.Contains("td[field=discount] \"2.95\"\n      td[field=discount_tax] \"0.38\"\n      td[field=discount_amount] \"3.33\"", output);
        // 300.00 across the two rows less the 10.00 discount gives 290.00.
        Assert.Contains("input[type=decimal][field=invoice_amount] = 290.00", output);
        // Business type 2 needs the payer's tax number, so the first submit stops at this alert.
        Assert.Contains("ALERT 付款方纳税人识别编号不能为空", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.create [\"{\\\"business_type\\\":2,", output);
        Assert.Contains("\\\"payer_register_no\\\":\\\"91330\\\"", output);
        // Goods amount and tax add up the rows before discount: 94.34 + 176.99 = 271.33 and 5.66 +
        // 23.01 = 28.67, together 300.00. The invoice amount is the discounted 290.00.
        Assert.Contains("\\\"invoice_amount\\\":290.00,\\\"goods_amount\\\":271.33,\\\"goods_tax\\\":28.67,", output);
        // The first row's 100 at 0.06 is resent as 94.34 of price and 5.66 of tax.
        Assert.Contains("\\\"sum_price\\\":\\\"94.34\\\",\\\"tax_rate\\\":\\\"0.06\\\",\\\"tax\\\":\\\"5.66\\\"", output);
        // Row fields such as trade_id, spec_id and post_amount go out as strings, and a row not
        // yet saved has rec_id "0".
        Assert.Contains("\\\"tid\\\":\\\"T1\\\",\\\"oid\\\":\\\"O2\\\",\\\"trade_id\\\":\\\"11\\\"", output);
        Assert.Contains("\\\"spec_id\\\":\\\"5\\\",\\\"post_amount\\\":\\\"0\\\",\\\"rec_id\\\":\\\"0\\\"}]", output);
        // The create call ends with the arguments 1 and 0 and is followed by the
        // saved-and-submitted alert.
        Assert.Contains("\",1,0]\nALERT 保存并提交成功", output);
        // The editor is cleared for the next invoice.
        Assert.Contains("plaintext[name=trade_no][field=trade_no]\n", output);
        // The last dump ends on the detail table's header cell, so no detail rows are left.
        Assert.EndsWith("td[hf=remark] \"备注\"\n", output.Substring(0, output.LastIndexOf("> quit")));
    }

    // A row whose quantity was left at 0 still gets its tax worked out again when its rate or total is edited.
    [Fact]
    public void EditorRecalculatesTheTaxOfARowWithZeroQuantity()
    {
        // Setting the first row's quantity to 0 raises an alert, after which its rate and then its
        // total are changed and the discount is reset to 0.
        var output = Editor("", "set \"#invoice_detail > tr:nth-child(2) > td[field=num]\" 0",
            "set \"#invoice_detail > tr:nth-child(2) > td[field=tax_rate]\" 0.06", "set \"#invoice_detail > tr:nth-child(2) > td[field=sum_amount]\" 106",
            "set [field=total_discount] 0", "dump #invoice_detail", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 数量不能为空或者0", output);
        // 106 at the new rate of 6% is 100.00 and 6.00 of tax; the unit price is left as it was.
        Assert.Contains("td[field=price] \"50\"\n      td[field=sum_price] \"100.0\"\n      td[field=tax_rate][changed] \"0.06\"\n      td[field=tax] \"6.0\"", output);
    }

    [Fact]
    public void EditorRefusesMissingProviderMismatchedDiscountAndOverInvoicing()
    {
        // Clears the provider and saves, then gives the first row a discount of 1 against a total
        // of 2. It then matches the total but raises the row to 3 where the trade has 2, and
        // finally asks to share 900.
        var output = Editor("'setting.SysSetting.get': {'value': '1'}",
            "set [field=provider_id] 0", "click #btn_save", "set [field=provider_id] 8",
            "set \"#invoice_detail > tr:nth-child(2) > td[field=discount_amount]\" 1", "set [field=total_discount] 2", "click #btn_save",
            "set [field=total_discount] 1", "set \"#invoice_detail > tr:nth-child(2) > td[field=num]\" 3", "click #btn_save",
            "set [field=total_discount] 900", "click #btn_share", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择服务商!", output);
        Assert.Contains("ALERT 明细折扣与总折扣不匹配", output);
        Assert.Contains("ALERT [杯子] 的开票数量已超过当前可开票数量，不允许保存，请修改后重试。", output);
        // 900 is more than the 300.00 being invoiced, so sharing is refused.
        Assert.Contains("ALERT 折扣总额必须小于开票金额", output);
        // All four refusals stop before saving, so no create call is ever sent.
        Assert.DoesNotContain("InvoiceOrder.create", output);
    }

    [Fact]
    public void EditorPicksTheSourceOrderOfAMergedTradeAndAPayerFromTheList()
    {
        // Dimension 1 makes the editor ask for a source order. The trade has T1 on platform 1 and
        // T2 on platform 3, and the invoice made from T2 has no detail rows.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Rights + ", 'finance.invoice.InvoiceOrder.getTradeDimension': [{'json_value': '1'}],"
            + " 'finance.invoice.InvoiceOrder.getTradeTidList': [{'rec_id': 1, 'src_tid': 'T1', 'platform_id': 1}, {'rec_id': 2, 'src_tid': 'T2', 'platform_id': 3}],"
            + " 'finance.invoice.InvoiceOrder.makeInvoiceByTid': [{'json_value': '{`shop_id`:2,`dimension`:1,`invoice_id`:5,`detail_list`:[]}'}],"
            + " 'finance.invoice.Payer.query': [{'rec_id': 9, 'payer_name': '丙公司'}],"
            + " 'finance.invoice.Payer.get': [{'json_value': '{`business_type`:2,`payer_name`:`丙公司`,`payer_register_no`:`9150`}'}]}}"),
            "open InvoiceWindow {\"TradeId\": 11}", "click #btn_select", "check #trade_tid_list > tr[rec_id=2]", "click #btn_select",
            "click #btn_ref", "dump #btn_select", "check #payer_list > tr[rec_id=9]", "click #btn_select", "dump #payer_info", "click #btn_add_all", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Selecting with no source order checked is refused.
        Assert.Contains("> click #btn_select\nALERT 请选择要开票的原始单", output);
        // The chosen tid and its platform 3 come before trade id 11 and four zeros.
        Assert.Contains("CLOSE InvoiceSelectTidWindow 1\nCALL finance.invoice.InvoiceOrder.makeInvoiceByTid [\"T2\",3,11,0,0,0,0]", output);
        // The payer list's select button, hidden by its style, is shown when the list is opened
        // from the editor.
        Assert.Contains("button#btn_select[style=display:none] (display:block)", output);
        Assert.Contains("CLOSE InvoicePayerMgrWindow 1\nCALL finance.invoice.Payer.get [9]", output);
        Assert.Contains("edit[field=payer_register_no] \"9150\"", output);
        // Adding all rows is refused because the made invoice has an empty detail list.
        Assert.Contains("ALERT 原始单没有需要开票的明细", output);
    }

    [Fact]
    public void AnIssuedInvoiceOpensReadOnlyWithItsDetails()
    {
        // Invoice 5 is read back with status 60, special type 3 and kind 2, with one detail row,
        // id 70, and opened with platformType 402.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Rights + ","
            + " 'finance.invoice.InvoiceOrder.getInvoiceForAdapter': [{'json_value': '{`trade_id`:11,`shop_id`:2,`invoice_mask`:0,`dimension`:0,`status`:60,`payer_name`:`丁`,`trade_no`:`JY11`,`invoice_type`:3,`invoice_kind`:2}'}],"
            + " 'finance.invoice.InvoiceOrder.getInvoiceOrderDetail': [{'rec_id': 70, 'trade_id': 11, 'platform_id': 0, 'share_amount': 0, 'tid': 'T1', 'item_name': '杯子', 'num': 1, 'tax_rate': '0.13', 'platform_discount': 0, 'invoice_mask': 0, 'spec_id': 4, 'post_amount': 0}]}}"),
            "open InvoiceWindow {\"InvoiceId\": 5, \"platformType\": 402}", "dump", "quit");
        Assert.DoesNotContain("ERROR", output);
        // An existing invoice opens under the modify title with its payer block disabled.
        Assert.Contains("WINDOW InvoiceWindow \"修改发票\"", output);
        Assert.Contains("div#payer_info {disabled}", output);
        Assert.Contains("plaintext[name=trade_no][field=trade_no] \"JY11\"", output);
        Assert.Contains("tr[rec_id=70]", output);
        // Quantity is read-only, and no available-quantity column is shown.
        Assert.Contains("td[field=num].readonly {disabled} \"1\"", output);
        Assert.DoesNotContain("available_num", output);
        // A special invoice of the international provider can't be on paper.
        Assert.Contains("option#paper_invoice[value=0] (display:none)", output);
    }

    [Fact]
    public void DetailAndStatisticsQueriesSendTheirFilters()
    {
        // No calls are supplied. Setting the start date to all zeros leaves create_from out of the
        // second detail query, which then begins with create_to.
        var output = HostRunner.Run("{}", "open InvoiceDetailWindow", "set #start_date 0000-00-00 00:00:00", "click #btn_search",
            "open InvoiceStatAmountWindow", "set [qp=shop_name] tm", "click #btn_search",
            "open InvoiceStatPeriodWindow", "set [qp=days] 7", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        var month = System.DateTime.Now.ToString("yyyy-MM-01 00:00:00");
        // The first query, made as the window opens, starts at the first of the current month.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.queryDetail [\"{\\\"create_from\\\":\\\"" + month + "\\\",\\\"create_to\\\":", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.queryDetail [\"{\\\"create_to\\\":", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.queryStatInvoiceAmount [\"{\\\"shop_name\\\":\\\"tm\\\"}\"]", output);
        // The period window attaches its query to the table, then searches with days sent as the
        // string "7".
        Assert.Contains("XCALL table#invoice_list attach [\"finance.invoice.InvoiceOrder.queryStatInvoicePeriod\"]", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.queryStatInvoicePeriod [\"{\\\"days\\\":\\\"7\\\"}\"]", output);
    }

    [Fact]
    public void PayeesAreCreatedCopiedAsNewEditedAndDeleted()
    {
        // Payee 3 is listed, and loading it gives its tax number 9133 and an operator name.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.invoice.Payee.query': [{'rec_id': 3, 'payee_name': '甲公司'}],"
            + " 'finance.invoice.Payee.get': {'rec_id': 3, 'payee_name': '甲公司', 'register_no': '9133', 'operator_name': '张三'}}}"),
            "open InvoicePayeeMgrWindow", "click #btn_new", "click #btn_save", "set [field=payee_name] 乙", "set [field=register_no] 9144",
            "set [field=operator_name] 赵", "click #btn_save", "click #btn_copy", "check #payee_list > tr[rec_id=3]", "click #mnu_copy", "click #btn_save",
            "check #payee_list > tr[rec_id=3]", "dblclick #payee_list > tr[rec_id=3]", "click #btn_save", "check #payee_list > tr[rec_id=3]", "answer no", "click #btn_delete", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first save with no name is marked invalid, and the second creates a payee with 9144.
        Assert.Contains("INVALID input[type=text][field=payee_name][required]", output);
        Assert.Contains("\\\"register_no\\\":\\\"9144\\\",", output);
        Assert.Contains("ALERT 请选择要复制的开票方", output);
        // Copying payee 3 sends its fields once with payee_id 0, so it is saved as a new payee.
        // Empty fields go as empty strings.
        Assert.Equal(1, HostRunner.Count(output, "\\\"register_no\\\":\\\"9133\\\",\\\"address\\\":\\\"\\\",\\\"phone\\\":\\\"\\\",\\\"bank\\\":\\\"\\\",\\\"account\\\":\\\"\\\",\\\"operator_name\\\":\\\"\\\\u5f20\\\\u4e09\\\",\\\"receiver_name\\\":\\\"\\\",\\\"checker_name\\\":\\\"\\\",\\\"payee_id\\\":0}"));
        // Editing payee 3 keeps payee_id 3 and closes the editor.
        Assert.Contains("\\\"payee_id\\\":3}\"]\nCLOSE InvoicePayeeEditWindow 1", output);
        Assert.Contains("CONFIRM 确定删除开票方甲公司? -> no", output);
        // The first delete is answered no, so only the second sends the delete.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.invoice.Payee.delete [3]"));
    }

    [Fact]
    public void PayersAreKeptInTheirListAndFilledIntoTheInvoicesPayerForm()
    {
        // Two payers, 9 and 10, listed in both runs of this test.
        const string List = "'finance.invoice.Payer.query': [{'rec_id': 9, 'payer_name': '丙公司'}, {'rec_id': 10, 'payer_name': '丁'}]";
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + List + ", 'finance.invoice.Payer.get': {'rec_id': 9, 'business_type': 2, 'payer_name': '丙公司'}}}"),
            "open InvoicePayerMgrWindow", "dump #btn_select", "click #btn_new", "click #btn_save", "set [field=payer_name] 戊", "click #btn_save",
            "check #payer_list > tr[rec_id=9]", "dblclick #payer_list > tr[rec_id=9]", "click #btn_save", "check #payer_list > tr[rec_id]", "answer no", "click #btn_delete", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opened on its own, the payer list keeps its select button hidden.
        Assert.Contains("button#btn_select[style=display:none] \"引用\"", output);
        Assert.Contains("INVALID input[type=text][field=payer_name][required]", output);
        // A new payer defaults to business type 1.
        Assert.Contains("CALL finance.invoice.Payer.save [\"{\\\"business_type\\\":1,\\\"payer_name\\\":\\\"\\\\u620a\\\",", output);
        Assert.Contains("\\\"payer_id\\\":0}\"]\nCLOSE InvoicePayerEditWindow 1", output);
        // Editing payer 9 resends its loaded type 2 and its id 9.
        Assert.Contains("CALL finance.invoice.Payer.get [9]\n> click #btn_save\nCALL finance.invoice.Payer.save [\"{\\\"business_type\\\":2,", output);
        Assert.Contains("\\\"payer_id\\\":9}\"]", output);
        Assert.Contains("CONFIRM 确认要删除所选的2条付款方信息吗？ -> no", output);
        // Deleting both checked rows asks once with the count 2. Only the second click, after the
        // no, deletes 9 and 10 as one array.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.invoice.Payer.delete [\"[9,10]\"]"));

        // The payer form of an order: a company needs its tax number; filled from a payer picked in the list, confirmed once its name is given.
        var info = HostRunner.Run(HostRunner.Json("{'calls': {" + List + ", 'finance.invoice.Payer.get': [{'json_value': '{`business_type`:2,`payer_name`:`丙公司`,`payer_register_no`:`9150`,`payer_email`:`c@d.e`}'}]}}"),
            "open InvoicePayerInfoWindow {\"payerId\": 0}", "click #btn_confirm", "set [field=payer_name] 丁", "set [field=business_type] 2", "click #btn_confirm", "click #btn_select", "click #btn_select",
            "check #payer_list > tr[rec_id=9]", "dblclick #payer_list > tr[rec_id=9]", "dump #payer_info", "click #btn_confirm", "quit");
        Assert.DoesNotContain("ERROR", info);
        Assert.Contains("INVALID input[type=text][field=payer_name][required]", info);
        // A name with type 2 but no tax number is refused on confirm.
        Assert.Contains("> click #btn_confirm\nALERT 纳税人识别号不能为空", info);
        // The first select opens the payer list; the second, with nothing checked, is refused.
        Assert.Contains("ALERT 请选择要引用的付款方", info);
        Assert.Contains("CLOSE InvoicePayerMgrWindow 1\nCALL finance.invoice.Payer.get [9]", info);
        Assert.Contains("input[type=text][field=payer_email] = c@d.e", info);
        // Once filled from payer 9, the form confirms and closes.
        Assert.Contains("> click #btn_confirm\nCLOSE InvoicePayerInfoWindow", info);
    }

    [Fact]
    public void ProvidersAreEditedWithTheirPlatformsRulesAndAuthorization()
    {
        // Provider 8 has platform 405, kind 2 and a stored key json. For a new provider the
        // platform answers an empty object as its key, and update answers a message that becomes
        // an alert.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.invoice.InvoiceProvider.query': [{'rec_id': 8, 'provider_name': '诺诺', 'platform_type': 405}],"
            + " 'finance.invoice.InvoiceProvider.get': {'rec_id': 8, 'provider_name': '诺诺', 'platform_type': 405, 'invoice_kind': 2, 'is_disabled': 0,"
            + " 'app_key': '{`key`:`k1`,`key_secret`:`s1`,`session`:`*****`}'},"
            + " 'finance.invoice.InvoiceProvider.getAppKeyJsonFromPlatform': [{'json_value': '`{}`'}],"
            + " 'finance.invoice.InvoiceProvider.update': [{'json_value': '`重名`'}]}}"),
            "open InvoiceServiceProviderMgrWindow", "click #btn_new", "dump #invoice_kind", "set #provider_type 201", "dump #invoice_kind",
            "set #provider_type 404", "set [field=provider_name] 五福", "click #btn_authorize", "click #btn_save", "set [field=key] a",
            "set [field=key_secret] b", "click #btn_save", "click #btn_save",
            "check #provider_list > tr[rec_id=8]", "click #btn_confirm", "dump #provider_type", "click #btn_authorize", "dump #auther_info",
            "set [field=key] k2", "click #btn_apply", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A new provider starts on kind 1 with the kind locked. After switching to platform 201
        // the kind is still 1 but can be chosen.
        Assert.Contains("widget[type=select-dropdown]#invoice_kind[field=invoice_kind] = 1 {disabled}", output);
        Assert.Contains("widget[type=select-dropdown]#invoice_kind[field=invoice_kind] = 1\n", output);
        // Authorizing with no key is refused.
        Assert.Contains("ALERT AppKey必填!", output);
        // The typed key and secret go to the platform together with 0 and the chosen platform 404.
        Assert.Contains("CALL finance.invoice.InvoiceProvider.getAppKeyJsonFromPlatform [\"{\\\"key\\\":\\\"a\\\",\\\"key_secret\\\":\\\"b\\\"}\",0,404]", output);
        // The saved provider carries the platform's answer as its app_key, with id 0 and kind 2.
        // The update's message is alerted and the editor still closes.
        Assert.Contains("\\\"platform_type\\\":404,\\\"invoice_kind\\\":2,\\\"is_disabled\\\":false,\\\"provider_id\\\":0,\\\"app_key\\\":\\\"{}\\\"}\"]\nALERT 重名\nCLOSE InvoiceServiceProviderEditWindow 1", output);
        // Editing an existing provider locks its platform, and the session row stays hidden.
        Assert.Contains("select#provider_type[field=platform_type] = 405 {disabled}", output);
        Assert.Contains("div.with_label (display:none) \"session:\"", output);
        // Apply hands back only masks, never what was typed.
        Assert.Contains("\\\"key\\\":\\\"*****\\\",\\\"key_secret\\\":\\\"*****\\\"", output);
        Assert.DoesNotContain("k2", output.Substring(output.IndexOf("> click #btn_apply")));
    }

    [Fact]
    public void ShopInvoiceSettingsAreCreatedEditedAndDeleted()
    {
        // One setting, 4, for shop 2 with goods ratio 1 and freight ratio 0.5. SysSetting answers
        // 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.invoice.InvoiceSetting.query': [{'rec_id': 4, 'shop_name': '天猫店'}],"
            + " 'finance.invoice.InvoiceSetting.get': [{'rec_id': 4, 'shop_id': 2, 'goods_ratio': '1', 'freight_ratio': '0.5'}],"
            + " 'setting.Shop.mine': [{'rec_id': 2, 'name': '天猫店'}], 'setting.SysSetting.get': {'value': '1'}}}"),
            "open InvoiceSettingWindow", "click #btn_modify", "click #btn_delete", "click #btn_new", "set [field=shop_id] 2", "set [field=goods_ratio] 0.9", "click #btn_save",
            "check #setting_list > tr[rec_id=4]", "dblclick #setting_list > tr[rec_id=4]", "dump #setting_info", "set [field=freight_ratio] 0.3", "click #btn_save",
            "check #setting_list > tr[rec_id=4]", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Modify and delete with nothing checked are refused before any setting is made.
        Assert.Contains("ALERT 请选择要修改的店铺开票设置", output);
        Assert.Contains("ALERT 请选择要删除的店铺开票设置", output);
        // A new setting sends the shop and the goods ratio as numbers.
        Assert.Contains("CALL finance.invoice.InvoiceSetting.create [\"{\\\"shop_id\\\":2,\\\"goods_ratio\\\":0.9,", output);
        // On edit the shop is locked and the freight ratio block, hidden by its style, is shown.
        Assert.Contains("widget[type=select-dropdown][field=shop_id][delay_fill=setting.Shop.mine][loaded] = 2 {disabled}", output);
        Assert.Contains("div#freight_ratio[style=display:none] (display:block)", output);
        // The update keeps goods ratio 1, takes freight ratio 0.3, sends install_ratio as null and
        // adds rec_id 4.
        Assert.Contains("CALL finance.invoice.InvoiceSetting.update [\"{\\\"shop_id\\\":2,\\\"goods_ratio\\\":1,\\\"freight_ratio\\\":0.3,\\\"install_ratio\\\":null,\\\"rec_id\\\":4}\"]", output);
        // The delete confirm goes through and sends the checked ids as one array.
        Assert.Contains("CONFIRM 确定要删除所选店铺的开票设置? -> yes\nCALL finance.invoice.InvoiceSetting.batchDelete [\"[4]\"]", output);
    }

    [Fact]
    public void RawInvoicesAreAskedForByTheFirstHundredOrderNumbers()
    {
        // 101 numbers joined by semicolons, one past the limit.
        var tids = string.Join(";", Enumerable.Range(1, 101).Select(i => "T" + i));
        // SysSetting answers 1, and the raw invoice button, which the first manager test finds
        // absent, can be clicked here.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + MgrBase + ", 'setting.SysSetting.get': {'value': '1'}, 'setting.Shop.mine': [{'rec_id': 2, 'name': '天猫店'}]}}"),
            "open InvoiceMgrWindow", "click #btn_raw_invoice", "click #btn_save", "set #shop_id 2", "set [field=tids_separator] 4",
            "set #src_tids " + tids, "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving with no numbers is refused.
        Assert.Contains("ALERT 请输入数据", output);
        // Numbers over 100 are warned about and then dropped.
        Assert.Contains("ALERT 系统只会保存前100个数据,超过部分忽略", output);
        // The shop id comes first, then the numbers as a JSON array string running from T1 to
        // T100.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.queryByRawInvoice [2,\"[\\\"T1\\\",", output);
        Assert.Contains("\\\"T100\\\"]\"]\nCLOSE RawInvoiceWindow 1\nALERT 原始发票下载完成", output);
    }

    [Fact]
    public void TaxCodesAreChosenGivenACustomRateAndSaved()
    {
        // Code 30 is already selected once, as a master row with rate 13, and the search offers
        // codes 30 and 31.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.invoice.TaxGoods.getTaxCodeDetailList': [{'rec_id': 1, 'tax_goods_code_id': 30, 'is_master': 1, 'tax_code': '101', 'name': '茶', 'tax_general_rate': '13'}],"
            + " 'finance.invoice.TaxGoods.query': [{'rec_id': 30, 'tax_code': '101', 'name': '茶', 'tax_general_rate': '13'}, {'rec_id': 31, 'tax_code': '102', 'name': '酒', 'tax_general_rate': '13'}]}}"),
            "open TaxGoodsCodeSelectWindow", "set [qp=tax_code] 10", "click #btn_search", "check #goods_taxcode_list > tr[rec_id=30]", "check #goods_taxcode_list > tr[rec_id=31]", "click #mnu_select",
            "check #tax_code_selected_list > tr[rec_id=1]", "click #btn_cutomize", "click #btn_cutomize",
            "set \"#tax_code_selected_list > tr:nth-child(2) > td[field=tax_general_rate]\" 120", "click #btn_save",
            "set \"#tax_code_selected_list > tr:nth-child(2) > td[field=tax_general_rate]\" 6", "click #btn_delete", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The code filter is sent as a string.
        Assert.Contains("CALL finance.invoice.TaxGoods.query [\"{\\\"tax_code\\\":\\\"10\\\"}\"]", output);
        // Customizing row 1 a second time is refused because a custom row already exists for its
        // code.
        Assert.Contains("ALERT 税务编码已设置过自定义税务", output);
        Assert.Contains("ALERT 税率不能为空", output);
        // Deleting checked row 1 asks first, then sends its id array and 0.
        Assert.Contains("CONFIRM 确定要删除所选的税务编码吗？ -> yes\nCALL finance.invoice.TaxGoods.deleteTaxCode [\"[1]\",0]", output);
        // Code 30 is listed once as a master; 31 is added; the custom rate row stays.
        Assert.Contains("CALL finance.invoice.TaxGoods.updateTaxCode [\"[{\\\"tax_code\\\":\\\"101\\\",\\\"tax_general_rate\\\":\\\"6\\\",\\\"is_master\\\":\\\"0\\\",\\\"tax_goods_code_id\\\":\\\"30\\\"},"
            + "{\\\"tax_code\\\":\\\"102\\\",\\\"tax_general_rate\\\":\\\"13\\\",\\\"is_master\\\":\\\"1\\\",\\\"tax_goods_code_id\\\":\\\"31\\\"}]\"]", output);
    }

    [Fact]
    public void AutoMadeInvoicesRunByTypeAndListBatchFailures()
    {
        // 101 tasks of type 1 and status 0 on trade 11, one past the batch limit.
        var rows = string.Join(", ", Enumerable.Range(1, 101).Select(i => "{'rec_id': " + i + ", 'type': 1, 'status': 0, 'trade_id': 11}"));
        // Four tasks: 6 of type 0 on trade 11, 7 of type 2, 8 of type 1 with status 20 and 9 of
        // type 1 with status 0. The batch run reports 6 as failed.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Trade + ", 'finance.invoice.InvoiceOrder.queryAutoMake': [{'rec_id': 6, 'type': 0, 'status': 0, 'trade_id': 11},"
            + " {'rec_id': 7, 'type': 2, 'status': 0}, {'rec_id': 8, 'type': 1, 'status': 20}, {'rec_id': 9, 'type': 1, 'status': 0}],"
            + " 'finance.invoice.InvoiceOrder.batchExecuteAutoMake': [{'order_id': 6, 'order_no': 'JY6', 'error': '无开票方'}]}}"),
            "open InvoiceAutoMakeMgr", "check [field=delete]", "click #btn_search",
            // The first checked task is the one run: the later ones in the list are checked first.
            "check #invoice_auto_list > tr[rec_id=9]", "click #mnu_make", "check #invoice_auto_list > tr[rec_id=8]", "click #mnu_make",
            "check #invoice_auto_list > tr[rec_id=7]", "click #mnu_make", "check #invoice_auto_list > tr[rec_id=6]", "click #mnu_make", "click #btn_save",
            "check #invoice_auto_list > tr[rec_id]", "click #mnu_batch_make", "dump #error_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Checking the delete field adds delete 1 to the query.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.queryAutoMake [\"{\\\"delete\\\":1}\"]", output);
        // Of the four single runs, two are refused with these alerts and send nothing.
        Assert.Contains("ALERT 冲红重开无法手动执行", output);
        Assert.Contains("ALERT 开票任务已删除", output);
        // Task 9 runs as a manual flush red with its own id.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.manualFlushRed [9]", output);
        Assert.Contains("CALL finance.invoice.InvoiceOrder.create [", output);
        // Task 6 opens the invoice editor on its trade. Saving creates the invoice with 0 and the
        // task id 6, closes the editor and reads the tasks again.
        Assert.Contains("\",0,6]\nCLOSE InvoiceWindow 1\nCALL finance.invoice.InvoiceOrder.queryAutoMake", output);
        // The batch run sends every checked id in list order.
        Assert.Contains("CALL finance.invoice.InvoiceOrder.batchExecuteAutoMake [\"[6,7,8,9]\"]", output);
        Assert.Contains("td[field=error] \"无开票方\"", output);

        var many = HostRunner.Run(HostRunner.Json("{'calls': {'finance.invoice.InvoiceOrder.queryAutoMake': [" + rows + "]}}"),
            "open InvoiceAutoMakeMgr", "check #invoice_auto_list > tr[rec_id]", "click #mnu_batch_make", "quit");
        // With all 101 checked, the batch run stops at the limit and sends nothing.
        Assert.Contains("ALERT 一次处理开票的个数不得多于100", many);
        Assert.DoesNotContain("batchExecuteAutoMake", many);
    }
}
