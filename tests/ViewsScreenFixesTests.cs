/*
 * Drives several editors through scripted host sessions and checks the calls they send. Each test
 * gives canned call results and runs open, set, click and check commands. It then asserts on the
 * output text, where calls, alerts, confirms and window opens and closes appear as lines. The
 * asserted values come from the canned rows, so a filter, a list choice, an added goods row, a
 * downloaded file, a fee, a flag, a remark or a tolerance must reach its call as typed or chosen.
 * Most tests reject "\nERROR" rather than "ERROR", so only an ERROR that begins an output line
 * after the first fails them.
 */
using Xunit;

// Elements that screens read: filters with the values the editors save, lists filled from their calls and used,
// the custom split's goods rows, the export task list, postage fees, purchase flags, the return editor's loaded
// rows and the amount tolerance of the system settings.
public class ViewsScreenFixesTests
{
    [Fact]
    public void HeldResponsibilityModelsAreFilteredByTheTypeTheEditorSaves()
    {
        var output = HostRunner.Run("{}", "open HeldResponsibleModelWindow", "set #model_type 3", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Only the type is set, so the query's filter holds just model_type, sent as the string
        // "3".
        Assert.Contains("> set #model_type 3\nCALL oa.HeldResponsibleModel.query [\"{\\\"model_type\\\":\\\"3\\\"}\"]", output);
    }

    // A held responsibility's type, a customer's tags and an employee department are chosen from their filled lists.
    [Fact]
    public void TypeTagsAndDepartmentAreChosenFromTheirFilledLists()
    {
        // The canned lists supply the options that the clicks pick: reason 4 for the
        // responsibility type, classes 3 and 5 for the customer's tags and department 8 for the
        // employee filter.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},
            'setting.SysNoCfg.getSysNO': {'json_value': '`N9`'}, 'setting.OperationReason.queryByClassAdapter': [{'id': 4, 'title': '发错货'}],
            'crm.Customer.classList': [{'id': 3, 'class_name': 'VIP'}, {'id': 5, 'class_name': '批发'}],
            'setting.Employee.queryDepartment': [{'id': 8, 'name': '仓储部'}]}}"),
            "open HeldResponsibleMgrWindow", "click #btn_new", "click #responsible_type option[value=4]", "click #btn_save",
            "open CustomerArchiveWindow", "click #btn_new", "set [field=customer_no] C1", "click #class_id option[value=3]",
            "click #class_id option[value=5]", "click #btn_save",
            "open EmployeeManageWindow", "click #department_tree option[value=8]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The responsibility type is saved as the number 4, not as a string.
        Assert.Contains("\\\"responsible_type\\\":4,", output);
        Assert.Contains("CLOSE HeldResponsibleNewWindow 1", output);
        Assert.Contains("CALL crm.Customer.insert [\"{\\\"customer_no\\\":\\\"C1\\\",", output);
        // Both clicked classes reach the insert together as its last argument, "[3,5]", right
        // before the success alert.
        Assert.Contains(",\"[3,5]\"]\nALERT 保存成功！", output);
        // A department clicked in the tree filters the employee query by its id as the string "8",
        // with 0 as the second argument.
        Assert.Contains("CALL setting.Employee.query [\"{\\\"department_id\\\":\\\"8\\\"}\",0]", output);
    }

    [Fact]
    public void CustomSplitAddsGoodsRowsAndSendsTheChosenModeAndReason()
    {
        // getTradeCommonSpec offers spec 7, goods.GoodsSpec.get fills that row, and the split
        // reason list offers only reason 4.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'sales.TradeEdit.getTradeCommonSpec': {'json_value': '[7]'},
            'goods.GoodsSpec.get': {'spec_id': 7, 'spec_no': 'A7', 'goods_name': '杯'}, 'setting.OperReason.getSplitReason': [{'id': 4, 'title': '缺货'}]}}"),
            "open TradeAutoSplitWindow {\"TradeIds\":[1,2]}", "set #split_type 2", "click #btn_add_common_spec",
            "set \"#goods_list>tr[rec_id=7] [field=num]\" 2", "set #split_mode 2", "set #split_reason 4", "click #btn_ok", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The goods row is sent with target_type 1, the typed count as 2.0 and an empty remark,
        // after the trade ids "[1,2]". The chosen reason goes last as the string "4".
        Assert.Contains("CALL sales.TradeEdit.autoSplit [\"[1,2]\",\"[{\\\"target_id\\\":7,\\\"target_type\\\":1,\\\"num\\\":2.0,\\\"remark\\\":\\\"\\\"}]\",2,1,2,0,\"4\"]", output);
    }

    [Fact]
    public void ExportTasksAreListedAndARowsFileIsDownloaded()
    {
        // The task row reports progress 100 and download 1. The zip path and the download URL are
        // canned, and returns fixes the path that the host's Utils.GetSaveFile gives back.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'system.Data.queryExportTask': [{'id': 5, 'created': '2026-12-01 10:00:00', 'progress': 100, 'image_field': '', 'download': 1}],
            'system.Data.getZipPath': {'json_value': '`a.zip`'}, 'system.Data.getOssUrl2': {'json_value': '`http://x/a`'}},
            'local': {'config': [{'key': 'levitated_auto_open', 'value': '0'}]}, 'returns': {'Utils.GetSaveFile': '/tmp/out.xlsx'}}"),
            "open ExportTaskWindow", "click #task_list>tr[rec_id=5] .download_own", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL system.Data.queryExportTask []", output);
        // The suggested file name is the task's created time with its dashes, space and colons
        // turned into underscores, plus .xlsx. For example, 10:00:00 becomes 10_00_00. The
        // download then targets the zip's name, a.zip, in the folder of the chosen file.
        Assert.Contains("\"2026_12_01_10_00_00.xlsx\"]\nCALL system.Data.getZipPath [5]\nCALL system.Data.getOssUrl2 [5]\nHOST Utils.HttpDownload [\"3\",\"http://x/a\",\"/tmp/a.zip\",false]", output);
    }

    [Fact]
    public void ATypedFeeOfAStoredAreaMarksItChangedAndIsSaved()
    {
        // One stored fee row for area 32 is loaded for carrier 5, and typing 9 into its first fee
        // is the only change made.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.salesList': [{'rec_id': 5, 'logistics_name': '顺丰'}], 'setting.strategy.LogisticsFee.parseArea': [{'json_value': '`江苏`'}],
            'setting.strategy.LogisticsFee.queryByLogistics': [{'postage_id': 9, 'area': '32', 'diff_trunc_mode': 0, 'except_words_weight': '', 'trunc_mode': 1,
                'weight_begin': 0, 'weight_end': 0, 'first_weight': 1, 'first_fee': 8, 'additional_weight': 1, 'additional_fee': 2}]}}"),
            "open LogisticsPostageNewWindow {\"LogisticsId\": 5}", "set \"#logistics_fee_list [field=first_fee]\" 9", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The no-change alert must not appear: the typed fee alone has to mark the stored row as
        // changed.
        Assert.DoesNotContain("ALERT 没有修改资费", output);
        // Every fee field is sent as a string, and the saved data is followed by the argument "n"
        // before the success alert.
        Assert.Contains("\\\"first_fee\\\":\\\"9\\\",\\\"additional_weight\\\":\\\"1\\\",\\\"additional_fee\\\":\\\"2\\\"}]}]\",\"n\"]\nALERT 保存成功！", output);
    }

    // A flag is chosen from the order list's flag submenu and from its flag select, both filled with the flags.
    [Fact]
    public void PurchaseOrderFlagsAreChosenFromTheFilledFlags()
    {
        // PurAOrderTests.Base supplies the purchase calls shared with that class. Order 5 is the
        // one listed order and flag 6 the one canned flag.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurAOrderTests.Base
            + "'purchase.PurchaseOrder.query': [{'rec_id': 5, 'purchase_no': 'CG5', 'status': 20}], 'setting.CommonFlag.queryByClass': [{'id': 6, 'flag_name': '加急'}]}}"),
            "open PurchaseOrderMgrWindow", "check #purchase_order_list > tr[rec_id=5]", "click #mnu_chg_flag > li[value=6]", "set #purchase_flag 6", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The submenu click and the select each confirm and send changeFlag for order 5 with flag
        // 6, so that text must appear exactly twice.
        Assert.Equal(2, HostRunner.Count(output, "CONFIRM 确定修改采购单标记吗？ -> yes\nCALL purchase.PurchaseOrder.changeFlag [\"[5]\",6]"));
    }

    [Fact]
    public void ReturnEditorOpensWithItsLoadedRowsAndSavesTheTypedRemark()
    {
        // The detail row holds spec 11 with 2 to return, and the amount call answers 4 for spec
        // 11.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + PurAOrderTests.Base + "'setting.EmployeeRights.hasRight': {'json_value': 'true'},"
            + "'purchase.PurchaseReturn.query': [{'rec_id': 21, 'return_no': 'TH21', 'status': 20, 'provider_id': 3, 'warehouse_id': 2}],"
            + "'purchase.PurchaseReturn.queryOne': {'rec_id': 21, 'status': 20, 'provider_id': 3, 'warehouse_id': 2, 'remark': ''},"
            + "'purchase.PurchaseReturn.getDetail': [{'rec_id': 31, 'spec_id': 11, 'spec_no': 'S11', 'num': 2, 'base_unit_name': '无', 'avaliable_num': 5}],"
            + "'purchase.PurchaseReturn.getPurchaseReturnAmount': {'json_value': '{`11`: 4}'}, 'purchase.PurchaseReturn.updateOrder': {'json_value': '6'}}}"),
            "open PurchaseReturnMgrWindow", "dblclick #purchase_return_list > tr[rec_id=21]", "dump #purchase_return_detail > tr[rec_id=31]",
            "set \"#purchase_return [field=remark]\" 坏货", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The returnable amount is asked for warehouse 2, provider 3 and the detail rows' spec ids
        // as a JSON list.
        Assert.Contains("CALL purchase.PurchaseReturn.getPurchaseReturnAmount [2,3,\"[11]\"]", output);
        Assert.Contains("td[field=unit_ratio] \"1.00\"", output);
        // The row has no unit ratio, and the ratio cell shows 1.00. The return count cell is
        // read-only and shows the 4 from the amount call, not the row's num of 2.
        Assert.Contains("td[field=purchase_return_num].readonly \"4\"", output);
        // The typed remark is saved over the loaded one.
        Assert.Contains("CALL purchase.PurchaseReturn.updateOrder [\"{\\\"provider_id\\\":3,\\\"warehouse_id\\\":2,", output);
        Assert.Contains("\\\"remark\\\":\\\"\\\\u574f\\\\u8d27\\\"", output);
    }

    [Fact]
    public void SystemSettingsSaveTheTypedAmountTolerance()
    {
        // The stored tolerance is 0.5, so typing 0.2 is a real change.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.SysSetting.queryByClass': [{'key': 'fa_amount_error', 'value': '0.5'}]}}"),
            "open SysConfigWindow", "set [key=fa_amount_error] 0.2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The setting is saved as the string "0.2" under the system class before the window
        // closes.
        Assert.Contains("CALL setting.SysSetting.set [\"fa_amount_error\",\"0.2\",\"system\"]", output);
        Assert.Contains("CLOSE SysConfigWindow", output);
    }
}
