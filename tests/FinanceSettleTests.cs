/*
 * Drives the finance settlement screens through HostRunner.Run, mostly with data documents built
 * by HostRunner.Json, replaying UI scripts and asserting on the transcript of calls, alerts,
 * confirms, prints and closings. Most tests try list-level guards first (nothing selected, wrong
 * status, zero totals), then open one settlement and follow its editor to a save, submit or check.
 * They assert the exact JSON each save sends, which pins key order and number formats such as
 * 15.0. Many assertions join transcript lines with \n to fix the order of a call and the step or
 * alert beside it.
 */
using Xunit;

// Finance settlements (finance/settle), first half: postage settlements and their logistics bills, other
// stock-in/out settlements, outer stock-in/out adjustment settlements with their order pickers, the detail
// exports and the import errors.
public class FinanceSettleTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    [Fact]
    public void PostageSettlementListChecksAfterThePreCheckWarningAndListsTheFailures()
    {
        // Runs the postage settlement list through a calculation with nothing selected, a
        // calculation of settlement 4, a check after a declined pre-check warning, the check's
        // failures, and an import that answers an error. checkBefore's json_value is a quoted
        // string that becomes the confirm text.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.Logistics.query': [{'id': 3, 'settle_id': 3, 'settle_no': 'YZ01', 'status': 10},"
            + " {'id': 4, 'settle_id': 4, 'settle_no': 'YZ02', 'status': 20}],"
            + "'finance.settle.Logistics.checkBefore': {'json_value': '`有未匹配的物流单`'},"
            + "'finance.settle.Logistics.check': [{'order_id': 4, 'order_no': 'YZ02', 'error': '已审核'}]},"
            + "'returns': {'import': {'error': '文件格式不对'}}}"),
            "open LogisticsSettleMgrWindow", "click #btn_calculation", "check #settle_order_list>tr[rec_id=4]", "click #settle_order_list>tr[rec_id=4]",
            "click #btn_calculation", "dblclick #settle_order_list>tr[rec_id=4]", "answer no", "click #btn_check", "click #btn_check", "dump #error_list", "close",
            "click [import_code=logistics_settle] button", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL finance.settle.Logistics.query [\"{}\"]", output);
        Assert.Contains("ALERT 请至少选择一行数据进行计算!", output);
        // Clicking row 4 loads its detail with an empty filter.
        Assert.Contains("CALL finance.settle.Logistics.getDetail [4,\"{}\"]", output);
        // Calculation sends the checked id and reports that the work runs in the background.
        Assert.Contains("CALL finance.settle.Logistics.calculationType [\"[4]\"]\nALERT 提交成功！数据将在后台进行计算", output);
        // Double-clicking settlement 4, whose status is 20, is refused as not in editing.
        Assert.Contains("ALERT 结算单状态不是'编辑中'", output);
        // Declining the warning stops the check, and the transcript moves straight to the next
        // click.
        Assert.Contains("CONFIRM 有未匹配的物流单 -> no\n> click #btn_check", output);
        // Only the second check reaches the service, with id 4.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.settle.Logistics.check [\"[4]\"]"));
        // The failed settlement is listed with its error.
        Assert.Contains("td[field=error] \"已审核\"", output);
        // An import error is alerted, and then the list is queried again.
        Assert.Contains("ALERT 文件格式不对\nCALL finance.settle.Logistics.query", output);
    }

    /// <summary>
    /// Creates a postage settlement from the fee import: a save without bills, an import without a
    /// logistics type, then one with type 1, a filter by difference limits, the failure list, a
    /// bill deletion, and the check.
    /// </summary>
    [Fact]
    public void PostageSettlementIsCreatedByTheFeeImportAndItsBillsAreFlaggedByTheDifferenceLimits()
    {
        // getImportErrorNum answers 2, and returns.import gives 3, the settlement that get and
        // getDetail then load.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.get': {'value': '1'}, 'finance.ImportError.getImportErrorNum': {'json_value': '2'},"
            + "'finance.settle.Logistics.get': {'id': 3, 'settle_no': 'YZ01', 'logistics_type': 1, 'import_postage': '12.5', 'real_postage': '0'},"
            + "'finance.settle.Logistics.getDetail': [{'id': 8, 'logistics_no': 'SF1', 'weight_diff': '0.2', 'postage_diff': '-3'},"
            + " {'id': 9, 'logistics_no': 'SF2', 'weight_diff': '-0.8', 'postage_diff': '1'}]},"
            + "'returns': {'import': 3}}"),
            "open LogisticsSettleMgrWindow", "click #btn_new", "click #btn_save", "click [import_code=logistics_fee] button",
            "set [field=logistics_type] 1", "click [import_code=logistics_fee] button", "dump [field=real_postage]",
            "set [qp=weight_diff_lt] 0.5", "set [qp=postage_diff_gt] 2", "click #btn_search", "dump #logistics_no_list>tr",
            "click #btn_stock_fail", "close", "check #logistics_no_list>tr[rec_id=9]", "click #btn_delete",
            "set [field=invoice_no] FP1", "click #btn_check", "quit");
        Assert.DoesNotContain("ERROR", output);
        // On opening, the import error count is asked for settlement 0, the unsaved one.
        Assert.Contains("CALL finance.ImportError.getImportErrorNum [0]", output);
        Assert.Contains("ALERT 请导入物流单号", output);
        Assert.Contains("ALERT 请选择物流类别", output);
        // The import sends the header form with settle_id 0 and then loads settlement 3.
        Assert.Contains("import [[{\"logistics_type\":1,\"real_postage\":null,\"invoice_no\":\"\",\"remark\":\"\",\"settle_id\":0}]]\nCALL finance.settle.Logistics.get [3]", output);
        // real_postage is filled from the loaded import_postage of 12.5, not from real_postage 0.
        Assert.Contains("input[type=decimal][field=real_postage] = 12.5", output);
        // The limits are sent as the typed strings.
        Assert.Contains("CALL finance.settle.Logistics.getDetail [3,\"{\\\"weight_diff_lt\\\":\\\"0.5\\\",\\\"postage_diff_gt\\\":\\\"2\\\"}\"]", output);
        // Both flag sets can appear only if differences are compared by size: bill 8 (0.2 under
        // 0.5, 3 over 2) gets both flags, and bill 9 (0.8 and 1) gets none.
        Assert.Contains("[data-weight_lt=1][data-weight_gt=0][data-postage_lt=0][data-postage_gt=1]", output);
        Assert.Contains("[data-weight_lt=0][data-weight_gt=0][data-postage_lt=0][data-postage_gt=0]", output);
        // The failure button looks up import errors for settlement 3 with business_type 25.
        Assert.Contains("CALL finance.ImportError.findImportErrorRecord [\"{\\\"settle_id\\\":3,\\\"business_type\\\":25}\"]", output);
        // Deleting sends the settlement id and the checked bill.
        Assert.Contains("CALL finance.settle.Logistics.deleteLogisticsNo [3,\"[9]\"]", output);
        // The delete reloads the header, whose real postage is 0 again, so the check asks about it.
        Assert.Contains("CONFIRM 确定要审核邮资结算吗? -> yes\nCONFIRM 实际邮资为0,是否继续保存? -> yes\nCALL finance.settle.Logistics.save [\"{\\\"real_postage\\\":0,\\\"invoice_no\\\":\\\"FP1\\\",\\\"remark\\\":\\\"\\\",\\\"settle_id\\\":3}\",2]", output);
        // After the check, the editor closes with 1 and the list reloads.
        Assert.Contains("CLOSE LogisticsSettleWindow 1\nCALL finance.settle.Logistics.query", output);
    }

    /// <summary>
    /// Searches logistics bills by day, totals the same filter, lists deleted bills, recalculates
    /// fees with a discount of 0.9, and searches by bill numbers.
    /// </summary>
    [Fact]
    public void LogisticsBillsAreSearchedByDayTotalledAndRecalculatedWithTheDiscount()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.Logistics.queryLogistics': [{'id': 1, 'logistics_no': 'SF1'}, {'id': 2, 'logistics_no': 'SF2'}],"
            + "'finance.settle.Logistics.queryTotalLogistics': {'json_value': '{`total_import_postage`:11,`total_postage`:12,`total_postage_diff`:1,"
            + "`total_import_weight`:2,`total_weight`:2.5,`total_weight_diff`:0.5}'}}}"),
            "open LogisticsMgrWindow", "set #created_start_date 2026-12-01", "click #btn_search", "click #total_click", "dump #total_info",
            "click #btn_delete_logistics", "click #btn_logistics", "click #btn_reset", "set .number>edit 0.9", "click #btn_ok",
            "click #btn_search_by_logistics", "set #src_tids SF1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("XCALL table#logistics_list[multiple][total_count=#total_count] attach", output);
        // Both date bounds default to the session's day, so the expected filter is built from
        // HostRunner.SessionNow.
        var today = HostRunner.SessionNow.ToString("yyyy-MM-dd");
        var search = "[\"{\\\"start_date\\\":\\\"" + today + "\\\",\\\"end_date\\\":\\\"" + today + "\\\",\\\"created_start_date\\\":\\\"2026-12-01\\\",\\\"is_delete\\\":0}\"]";
        // The totals query reuses the exact filter of the search just before it.
        Assert.Contains("CALL finance.settle.Logistics.queryLogistics " + search + "\n> click #total_click\nCALL finance.settle.Logistics.queryTotalLogistics " + search, output);
        // The total_postage of 12 comes from the totals answer.
        Assert.Contains("span#total_postage \"12\"", output);
        // The deleted-bills button queries with is_delete 1 only.
        Assert.Contains("CALL finance.settle.Logistics.queryLogistics [\"{\\\"is_delete\\\":1}\"]", output);
        // The recalculation sends the rate typed after reset, 0.9, with an all-zero end date, then
        // alerts that the task was submitted.
        Assert.Contains("\\\"created_end_date\\\":\\\"0000-00-00\\\",\\\"post_fee_rate\\\":0.9}\"]\nALERT 重算任务已提交，请稍后", output);
        // The search by numbers sends import_no_type 2 and the pasted numbers as a list.
        Assert.Contains("CALL finance.settle.Logistics.queryLogistics [\"{\\\"is_delete\\\":0,\\\"import_no_type\\\":2,\\\"tid_logistics_List\\\":[\\\"SF1\\\"]}\"]", output);
    }

    /// <summary>
    /// After a recalculation, the totals still use the filter of the last search.
    /// </summary>
    [Fact]
    public void LogisticsBillTotalsAfterAFeeRecalculationAreThoseOfTheListShown()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.Logistics.queryLogistics': [{'id': 1, 'logistics_no': 'SF1'}],"
            + "'finance.settle.Logistics.queryTotalLogistics': {'json_value': '{`total_import_postage`:1,`total_postage`:1,`total_postage_diff`:0,`total_import_weight`:1,`total_weight`:1,`total_weight_diff`:0}'}}}"),
            "open LogisticsMgrWindow", "click #btn_search", "click #btn_reset", "click #btn_ok", "click #total_click", "quit");
        Assert.DoesNotContain("ERROR", output);
        var today = HostRunner.SessionNow.ToString("yyyy-MM-dd");
        Assert.Contains("> click #total_click\nCALL finance.settle.Logistics.queryTotalLogistics [\"{\\\"start_date\\\":\\\"" + today + "\\\",\\\"end_date\\\":\\\"" + today + "\\\",\\\"is_delete\\\":0}\"]", output);
    }

    /// <summary>
    /// Tries a new settlement without a business order, then a submit with one zero total, first
    /// declined and then accepted. It then edits settlement 3 with last prices, one price applied
    /// to all lines, and postage shared by quantity.
    /// </summary>
    [Fact]
    public void OtherInSettlementAsksAboutZeroTotalsAndItsEditorPricesSharesAndSavesTheLines()
    {
        // getPriceBySpec maps spec 11 to 3 and spec 12 to 4. The lines settle 2 and 1 pieces, and
        // the post fee is 9.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.OtherIn.query': [{'id': 3, 'settle_id': 3, 'settle_no': 'QR01', 'status': 10, 'total_cost': '0'},"
            + " {'id': 4, 'settle_id': 4, 'settle_no': 'QR02', 'status': 10, 'total_cost': '8'}],"
            + "'finance.settle.OtherIn.get': {'id': 3, 'other_id': 77, 'other_in_no': 'QT01', 'logistics_id': 2, 'post_fee': '9', 'is_share_post_fee': 0},"
            + "'finance.settle.OtherIn.getDetailByEdit': [{'id': 1, 'spec_id': 11, 'defect': 0, 'settle_num': '2'}, {'id': 2, 'spec_id': 12, 'defect': 0, 'settle_num': '1'}],"
            + "'finance.settle.OtherIn.getPriceBySpec': {'11': 3, '12': 4}}}"),
            "open OtherInSettleMgrWindow", "click #btn_new", "click #btn_save", "close",
            "check #settle_order_list>tr[rec_id]", "answer no", "click #btn_submit", "check #settle_order_list>tr[rec_id]", "click #btn_submit",
            "check #settle_order_list>tr[rec_id=3]", "dblclick #settle_order_list>tr[rec_id=3]", "dump #btn_share_type",
            "click #opt_last_price", "dump #goods_list>tr>td[field=total_price]",
            "set #goods_list>tr[rec_id=2]>td[field=price] 5", "click #btn_apply_to_all", "click #is_share_post_fee", "click #btn_share_bynum", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving a new settlement without its business order alerts before the window is closed.
        Assert.Contains("ALERT 请选择其他入库业务单\n> close", output);
        // QR01 has a total of 0, so submit asks first, and the "no" answer stops it.
        Assert.Contains("CONFIRM 结算单:QR01,货品总额为0,是否继续操作？ -> no\n> check", output);
        Assert.Contains("CONFIRM 确定递交所选结算单吗? -> yes\nCALL finance.settle.OtherIn.submit [\"[3,4]\"]", output);
        // The share-type button is disabled while the loaded header has sharing off.
        Assert.Contains("span#btn_share_type {disabled}", output);
        // Last price asks for the prices of both line specs, 11 and 12.
        Assert.Contains("CALL finance.settle.OtherIn.getPriceBySpec [\"[11,12]\",2,0,0]", output);
        // Line totals are quantity × price: 2 × 3 = 6 and 1 × 4 = 4.
        Assert.Contains("td[field=total_price] \"6\"\n  td[field=total_price] \"4\"", output);
        // Price 5 applied to all lines gives 2 × 5 + 1 × 5 = 15.0. The post fee of 9 shared by
        // quantity 2 : 1 gives 6.0 and 3.0, and ids are sent as strings.
        Assert.Contains("CALL finance.settle.OtherIn.save [3,\"{\\\"object_id\\\":null,\\\"warehouse_id\\\":null,\\\"logistics_id\\\":\\\"2\\\",\\\"logistics_no_list\\\":\\\"\\\",\\\"post_fee\\\":\\\"9\\\","
            + "\\\"total_cost\\\":\\\"15.0\\\",\\\"remark\\\":\\\"\\\",\\\"other_id\\\":\\\"77\\\",\\\"is_share_post_fee\\\":true}\",\"[{\\\"settle_num\\\":\\\"2\\\",\\\"stockin_price\\\":\\\"\\\","
            + "\\\"price\\\":\\\"5.0\\\",\\\"share_post_fee\\\":\\\"6.0\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"11\\\",\\\"defect\\\":\\\"0\\\"},{\\\"settle_num\\\":\\\"1\\\",\\\"stockin_price\\\":\\\"\\\","
            + "\\\"price\\\":\\\"5.0\\\",\\\"share_post_fee\\\":\\\"3.0\\\",", output);
        // A successful save closes the editor with 1 and reloads the list.
        Assert.Contains("CLOSE OtherInSettleWindow 1\nCALL finance.settle.OtherIn.query", output);
    }

    /// <summary>
    /// Prints with nothing selected, then prints with a printer and template. It then saves prices
    /// of 0 where one line has no average cost, and submits after a zero-postage warning.
    /// </summary>
    [Fact]
    public void OtherOutSettlementPrintsWithItsLogAndRefusesAZeroPriceWithoutCost()
    {
        var output = HostRunner.Run(HostRunner.Json("{'printers': ['P1'], 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},"
            + "'setting.PrintTemplate.getAvailableByType': [{'id': 7, 'title': '结算单模板'}],"
            + "'setting.PrintTemplate.get': {'json': '{`width`:100,`height`:30,`nodes`:[{`field`:`settle_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`单号:`,`height`:5}]}', 'is_disabled': 0},"
            + "'finance.settle.OtherOut.getPrintData': {'json_value': '[{`settle_no`:`QC01`}]'},"
            + "'finance.settle.OtherOut.query': [{'id': 6, 'settle_id': 6, 'settle_no': 'QC01', 'status': 10}],"
            + "'finance.settle.OtherOut.get': {'id': 6, 'other_id': 70, 'other_out_no': 'QO1', 'logistics_id': 4, 'post_fee': '0'},"
            + "'finance.settle.OtherOut.getDetailByEdit': [{'id': 1, 'spec_id': 11, 'defect': 0, 'settle_num': '2', 'avg_cost': ''},"
            + " {'id': 2, 'spec_id': 12, 'defect': 0, 'settle_num': '1', 'avg_cost': '3.5'}]}}"),
            "open OtherOutSettleMgrWindow", "click #btn_print", "check #settle_order_list>tr[rec_id=6]", "click #btn_print_more",
            "set #printer_list P1", "set #template_list 7", "click #btn_print",
            "check #settle_order_list>tr[rec_id=6]", "dblclick #settle_order_list>tr[rec_id=6]",
            "set #goods_list>tr[rec_id=1]>td[field=price] 0", "set #goods_list>tr[rec_id=2]>td[field=price] 0", "click #btn_save",
            "set #goods_list>tr[rec_id=1]>td[field=price] 2.5", "answer no", "click #btn_submit", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要打印的出库业务结算单", output);
        // The template list is asked for the otherout_settle type.
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"otherout_settle\"]", output);
        // The print is logged for settlement 6 after the page goes out.
        Assert.Contains("PRINT P1 其它出库业务结算单 page 1: 单号: QC01\nCALL finance.settle.OtherOut.setPrintLog [\"[6]\"]", output);
        Assert.Contains("ALERT 录入单价必须大于0（货品未录入成本将按单价自动录入）", output);
        // Postage 0 with a logistics company asks first, and declining stops the submit.
        Assert.Contains("CONFIRM 邮费为0，选择物流公司不会创建对应的应付账单,是否继续？ -> no\n> click #btn_submit", output);
        // Only one save occurs in total: the accepted second submit.
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.settle.OtherOut.save"));
        Assert.Contains("CALL finance.settle.OtherOut.save [6,\"{\\\"warehouse_id\\\":null,\\\"logistics_id\\\":\\\"4\\\",\\\"logistics_no_list\\\":\\\"\\\",\\\"post_fee\\\":\\\"0\\\","
            + "\\\"total_cost\\\":\\\"5.0\\\",\\\"remark\\\":\\\"\\\",\\\"other_id\\\":\\\"70\\\"}\",\"[{\\\"settle_num\\\":\\\"2\\\",\\\"price\\\":\\\"2.5\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"11\\\",\\\"defect\\\":\\\"0\\\"},"
            + "{\\\"settle_num\\\":\\\"1\\\",\\\"price\\\":\\\"0\\\",", output);
    }

    /// <summary>
    /// Refuses a settlement with status 20 and declines its zero total, then builds a new
    /// settlement from order 5 with the postage shared by amount.
    /// </summary>
    [Fact]
    public void OuterInSettlementIsMadeFromThePickedOrderWithThePostageSharedByAmount()
    {
        // The picked order supplies warehouse 2, logistics 3, number SF9 and remark R1 for the
        // header.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.OuterIn.query': [{'id': 6, 'settle_id': 6, 'settle_no': 'RT01', 'status': 20, 'total_cost': '0'}],"
            + "'wms.outer.OuterIn.query': [{'id': 5, 'outer_in_no': 'WR01', 'warehouse_id': 2, 'logistics_id': 3, 'logistics_no': 'SF9', 'remark': 'R1'}],"
            + "'finance.settle.OuterIn.getDetailBySettle': [{'id': 1, 'spec_id': 11, 'defect': 0, 'settle_num': '2', 'stockin_price': '3'},"
            + " {'id': 2, 'spec_id': 12, 'defect': 0, 'settle_num': '1', 'stockin_price': '4'}]}}"),
            "open OuterStockInSettleMgrWindow", "check #settle_order_list>tr[rec_id=6]", "dblclick #settle_order_list>tr[rec_id=6]", "answer no", "click #btn_check",
            "click #btn_new", "click #btn_save", "click #btn_select", "dump .flat_bar>span", "click #btn_ok",
            "check #order_list>tr[rec_id=5]", "click #order_list>tr[rec_id=5]", "click #btn_ok",
            "set #goods_list>tr[rec_id=1]>td[field=price] 4", "set #goods_list>tr[rec_id=2]>td[field=price] 1", "set [field=post_fee] 9",
            "click #is_share_post_fee", "dump span[field=total_cost]", "click #btn_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 结算单状态不是'编辑中'", output);
        Assert.Contains("CONFIRM 结算单:RT01,货品总额为0,是否继续操作？ -> no\n> click #btn_new", output);
        // Saving before an order is picked is refused.
        Assert.Contains("ALERT 请选择入库调整单", output);
        // The picker lists orders with status 40 and types 0 and 4.
        Assert.Contains("CALL wms.outer.OuterIn.query [\"{\\\"status\\\":\\\"40\\\",\\\"order_type\\\":\\\"0,4\\\"}\"]", output);
        // The status label in the picker bar is disabled.
        Assert.Contains("span {disabled} \"状态：\"", output);
        // OK with nothing checked alerts in this picker.
        Assert.Contains("ALERT 请选择单据", output);
        // Picking order 5 loads its lines.
        Assert.Contains("CALL wms.outer.OuterIn.getDetail [5]", output);
        // Sharing asks whether to split by amount, answered yes.
        Assert.Contains("CONFIRM 确定按总价金额比例分摊么 -> yes", output);
        // The goods total is 2 × 4 + 1 × 1 = 9.0.
        Assert.Contains("span[field=total_cost] \"9.0\"", output);
        // Settlement id 0 marks a new settlement, and other_id carries order 5. The post fee of 9
        // split by amounts 8 and 1 gives 8.0 and 1.0.
        Assert.Contains("CALL finance.settle.OuterIn.save [0,\"{\\\"warehouse_id\\\":2,\\\"logistics_id\\\":3,\\\"logistics_no_list\\\":\\\"SF9\\\",\\\"post_fee\\\":9,\\\"total_cost\\\":\\\"9.0\\\","
            + "\\\"remark\\\":\\\"R1\\\",\\\"other_id\\\":\\\"5\\\",\\\"is_share_post_fee\\\":true}\",\"[{\\\"settle_num\\\":\\\"2\\\",\\\"stockin_price\\\":\\\"3\\\",\\\"price\\\":\\\"4\\\",\\\"share_post_fee\\\":\\\"8.0\\\","
            + "\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"11\\\",\\\"defect\\\":\\\"0\\\"},{\\\"settle_num\\\":\\\"1\\\",\\\"stockin_price\\\":\\\"4\\\",\\\"price\\\":\\\"1\\\",\\\"share_post_fee\\\":\\\"1.0\\\",", output);
        // The submit closes the editor with 1 and reloads the list.
        Assert.Contains("CLOSE OuterInSettleWindow 1\nCALL finance.settle.OuterIn.query", output);
    }

    /// <summary>
    /// Clicks OK in the picker with nothing checked, picks order 5 by double-click, and then saves
    /// with empty, zero and finally valid prices.
    /// </summary>
    [Fact]
    public void OuterOutSettlementRefusesEmptyAndZeroPricesOfLinesWithoutCost()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'finance.settle.OuterOut.query': [{'id': 6, 'settle_id': 6, 'settle_no': 'CT01', 'status': 10}],"
            + "'wms.outer.OuterOut.query': [{'id': 5, 'outer_out_no': 'WC01', 'warehouse_id': 2, 'logistics_id': 0, 'logistics_no': '', 'remark': ''}],"
            + "'finance.settle.OuterOut.getDetailBySettle': [{'id': 1, 'spec_id': 11, 'defect': 0, 'settle_num': '2', 'avg_cost': ''},"
            + " {'id': 2, 'spec_id': 12, 'defect': 0, 'settle_num': '1', 'avg_cost': '3.5'}]}}"),
            "open OuterStockOutSettleMgrWindow", "click #btn_new", "click #btn_select", "click #btn_ok", "check #order_list>tr[rec_id=5]", "dblclick #order_list>tr[rec_id=5]",
            "click #btn_save", "set #goods_list>tr[rec_id=2]>td[field=price] 0", "set #goods_list>tr[rec_id=1]>td[field=price] 0", "click #btn_save",
            "set #goods_list>tr[rec_id=1]>td[field=price] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The picker stays open silently when nothing is checked.
        Assert.Contains("> click #btn_ok\n> check", output);
        // The double-click closes the picker with 1 and loads order 5's lines.
        Assert.Contains("CLOSE StockOuterOutSelectWindow 1\nCALL finance.settle.OuterOut.getDetailBySettle [5]", output);
        // The first save, with no prices yet, alerts at once.
        Assert.Contains("> click #btn_save\nALERT 单价不允许为空", output);
        Assert.Contains("ALERT 结算单价不允许为0", output);
        // 2 × 2 + 1 × 0 = 4.0, and logistics 0 comes from the order.
        Assert.Contains("CALL finance.settle.OuterOut.save [0,\"{\\\"warehouse_id\\\":2,\\\"logistics_id\\\":0,\\\"logistics_no_list\\\":\\\"\\\",\\\"post_fee\\\":0,\\\"total_cost\\\":\\\"4.0\\\"", output);
        // A line with a cost may settle at 0.
        Assert.Contains("{\\\"settle_num\\\":\\\"1\\\",\\\"price\\\":\\\"0\\\",", output);
        // The accepted save closes the editor with 1 and reloads the list.
        Assert.Contains("CLOSE OuterOutSettleWindow 1\nCALL finance.settle.OuterOut.query", output);
    }

    /// <summary>
    /// Each settlement list opens its own export window, which queries at once with an empty filter
    /// and again with the filter typed into it.
    /// </summary>
    [Fact]
    public void SettlementDetailsAreExportedWithTheirOwnFilters()
    {
        // No service answers are given; "{}" is passed directly without HostRunner.Json.
        var output = HostRunner.Run("{}", "open OtherInSettleMgrWindow", "click #btn_export", "set [qp=settle_no] QR01", "click #btn_search", "close",
            "open OtherOutSettleMgrWindow", "click #btn_export", "close", "open OuterStockInSettleMgrWindow", "click #btn_export", "close",
            "open OuterStockOutSettleMgrWindow", "click #btn_export", "set [qp=outer_no] WC01", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN ExportOtherInSettleWindow modal\nCALL finance.settle.OtherIn.queryExport [\"{}\"]", output);
        Assert.Contains("CALL finance.settle.OtherIn.queryExport [\"{\\\"settle_no\\\":\\\"QR01\\\"}\"]", output);
        Assert.Contains("OPEN ExportOtherOutSettleWindow modal\nCALL finance.settle.OtherOut.queryExport [\"{}\"]", output);
        Assert.Contains("OPEN ExportOuterInSettleWindow modal\nCALL finance.settle.OuterIn.queryExport [\"{}\"]", output);
        Assert.Contains("CALL finance.settle.OuterOut.queryExport [\"{\\\"outer_no\\\":\\\"WC01\\\"}\"]", output);
    }
}
