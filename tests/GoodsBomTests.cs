/*
 * Scripts the production and outsourced-production windows through HostRunner and checks the
 * returned transcript for backend calls with exact arguments, alerts, confirms, opened and closed
 * windows, and dumped widgets. The shared Orders, Bom and ExtOrders strings give canned answers
 * keyed by backend method name, and each test adds its own. Commands run strictly in order, so a
 * row is checked before a row command. Each dialog is saved or closed before the script turns back
 * to the window beneath it. Many asserts trace quantities and fees through the arithmetic the
 * windows perform.
 */
using Xunit;

// Goods BOM and production (goods/bom_process): production orders and their producing dialog, the order editor
// with its BOM pickers, the BOM editor, outsourced production orders (editor, split, remind settings, material
// collection), product processes, the order picker and the exports.
public class GoodsBomTests
{
    // Data files in single-quoted JSON; ` stands for a quote inside a JSON string (json_value answers).

    const string Orders = "'process.Process.query': [{'process_id': 5, 'rec_id': 5, 'process_no': 'SC01', 'status': 30, 'note_count': 2},"
        + " {'process_id': 6, 'rec_id': 6, 'process_no': 'SC02', 'status': 45}]";
    /// <summary>
    /// Answers for the BOM pickers. Bill 3 has fee 12.5, needs material spec 7 twice and yields
    /// product spec 8 once. Stock 5 and 0 are given for the rows that getDetailByBom and
    /// getDetailByBom2 return to the order editor.
    /// </summary>
    const string Bom = "'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.Producer.get': {'json_value': 'null'},"
        + "'process.Bom.query': [{'bom_id': 3, 'rec_id': 3, 'bom_no': 'B3', 'bom_name': '桌', 'fee': '12.5', 'remark': 'r'}],"
        + "'process.Bom.getDetail': [{'spec_id': 7, 'spec_no': 'M7', 'goods_name': '木板', 'num': '2'}],"
        + "'process.Bom.getDetail [1,3]': [{'spec_id': 8, 'spec_no': 'P8', 'goods_name': '桌子', 'num': '1'}],"
        + "'process.Process.getDetailByBom': [{'spec_id': 7, 'rec_id': 7, 'spec_no': 'M7', 'goods_name': '木板', 'num': '2', 'available_num': '5', 'position_no': ''}],"
        + "'process.Process.getDetailByBom2': [{'spec_id': 8, 'rec_id': 8, 'spec_no': 'P8', 'goods_name': '桌子', 'num': '1', 'available_num': '0', 'validity_days': 0, 'position_no': '', 'batch_no': ''}]";

    /// <summary>
    /// Check is first clicked with no order, then for order 5. Producing is tried on order 5, whose
    /// status 30 it refuses. The goods-type filter is set before spec_no.
    /// </summary>
    [Fact]
    public void ProductionOrdersAreCheckedWithTheirFailuresListedAndSpecFiltersWaitForAGoodsType()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Orders + ", 'process.Process.check': [{'order_id': 5, 'order_no': 'SC01', 'error': '库存不足'}]}}"),
            "open ProcessMgrWindow", "dump [qp=spec_no]", "click #btn_check", "check #process_list>tr[rec_id=5]", "click #process_list>tr[rec_id=5]",
            "click #btn_producing", "click #btn_check", "dump #error_list", "close",
            "set [qp=is_product] 1", "set [qp=spec_no] M7", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // spec_no starts disabled. It is enabled only after is_product is set, which lets the
        // final search carry spec_no M7.
        Assert.Contains("input[type=text][qp=spec_no] =  {disabled}", output);
        Assert.Contains("ALERT 请选择生产单", output);
        // Clicking order 5 loads its materials for the lower panel.
        Assert.Contains("CALL process.Process.getMaterialDetail [5]", output);
        Assert.Contains("ALERT 生产单状态不正确", output);
        Assert.Contains("CONFIRM 确定要审核选中的生产单吗？ -> yes", output);
        // After check, the checked orders are reloaded with querySome. Only then are the failures
        // returned by check listed in ErrorListWindow.
        Assert.Contains("CALL process.Process.check [\"[5]\"]\nCALL process.Process.querySome [\"[5]\"]\nOPEN ErrorListWindow", output);
        Assert.Contains("td[field=error] \"库存不足\"", output);
        // The search sends both the goods type and the spec filter as strings.
        Assert.Contains("CALL process.Process.query [\"{\\\"is_product\\\":\\\"1\\\",\\\"spec_no\\\":\\\"M7\\\"}\"]", output);
    }

    [Fact]
    public void ProductionOrdersPrintInTheChosenSortAndGoodsTypeAndLogThePrint()
    {
        // A template with two nodes, a static text and process_no with its label. The backticks
        // become quotes in the JSON, and together the nodes give the printed line asserted below.
        var template = "{`width`:100,`height`:30,`nodes`:[{`field`:`StaticText`,`desc`:``,`dtype`:``,`t`:``,`value`:`生产单`,`height`:5},"
            + "{`field`:`process_no`,`desc`:``,`dtype`:``,`t`:``,`nv`:true,`text`:`单号:`,`height`:5}]}";
        // A single printer P1 is offered. getPrintData answers one row for order SC01.
        var output = HostRunner.Run(HostRunner.Json("{'printers': ['P1'], 'calls': {" + Orders + ", 'setting.SysSetting.getBatch': {'json_value': '{}'},"
            + "'setting.PrintTemplate.getAvailableByType': [{'id': 7, 'title': '生产单模板'}], 'setting.PrintTemplate.get': {'json': '" + template + "', 'is_disabled': 0},"
            + "'process.Process.getPrintData': {'json_value': '[{`process_no`:`SC01`}]'}}}"),
            "open ProcessMgrWindow", "click #btn_print", "check #process_list>tr[rec_id=5]", "set #print_process_sort_type 1", "set #print_process_goods_type 2",
            "click #btn_print", "set #template_list 7", "click #btn_print", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first print click has nothing checked.
        Assert.Contains("ALERT 请选择要打印的生产单单", output);
        Assert.Contains("CALL setting.PrintTemplate.getAvailableByType [\"goods_process\"]", output);
        // getPrintData receives the checked ids, then the sort type 1 and the goods type 2 taken
        // from the two selectors.
        Assert.Contains("CALL process.Process.getPrintData [\"[5]\",1,2]", output);
        // The print log is written only after the page has printed, and the completion alert
        // follows it.
        Assert.Contains("PRINT P1 生产单 page 1: 生产单 单号: SC01\nCALL process.Process.setPrintLog [\"[5]\"]\nALERT 打印完成", output);
    }

    /// <summary>
    /// Order 6 (status 45) is produced with a count of 3. The damaged count is first set too high,
    /// then corrected before saving.
    /// </summary>
    [Fact]
    public void ProducingScalesMaterialsAndProductsByTheCountAndRefusesMoreDamagedThanProduced()
    {
        // The material row needs temp_num 2 per unit and the product row yields 1 per unit. The
        // counts asserted below are built from these.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Orders + ","
            + "'process.Process.querySome': [{'process_id': 6, 'rec_id': 6, 'process_no': 'SC02', 'status': 45}],"
            + "'process.Process.getMaterialDetail': [{'rec_id': 11, 'spec_id': 7, 'spec_no': 'M7', 'temp_num': '2', 'num': '0', 'stock_num': '100'}],"
            + "'process.Process.getProductDetail': [{'rec_id': 12, 'spec_id': 8, 'spec_no': 'P8', 'temp_num': '1', 'num': '0', 'stock_num': '3'}]}}"),
            "open ProcessMgrWindow", "check #process_list>tr[rec_id=6]", "click #btn_producing", "set #reality_count 3",
            "dump #material_list td[field=num]", "set '#product_list > tr [field=bad_num]' 4", "click #reality_count",
            "set '#product_list > tr [field=bad_num]' 1", "click #reality_count", "dump #product_list td[field=num]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Material num is temp_num times the count: 2 × 3 = 6.
        Assert.Contains("td[field=num] \"6\"", output);
        // A damaged count of 4 exceeds the 1 × 3 = 3 produced, so it is refused.
        Assert.Contains("ALERT 成品损坏数量大于生产出的数量，请重新输入", output);
        // With 1 damaged, the product row holds 3 − 1 = 2.
        Assert.Contains("td[field=num] \"2\"", output);
        // The save sends the header and both rows. The material has bad_num 0, the product has
        // bad_num 1, and is_product tells them apart. Success closes the dialog with result 1.
        Assert.Contains("CALL process.Process.producing [\"{\\\"process_id\\\":6,\\\"reality_count\\\":3,\\\"remark\\\":\\\"\\\"}\","
            + "\"[{\\\"num\\\":\\\"6\\\",\\\"bad_num\\\":\\\"0\\\",\\\"stock_num\\\":\\\"100\\\",\\\"rec_id\\\":11,\\\"is_product\\\":0},"
            + "{\\\"num\\\":\\\"2\\\",\\\"bad_num\\\":\\\"1\\\",\\\"rec_id\\\":12,\\\"is_product\\\":1}]\"]\nALERT 生产成功\nCLOSE ProcessProducingWindow 1", output);
    }

    /// <summary>
    /// An order is built from bill 3 with a count of 3. The first save lacks a producer. create
    /// answers the new id 41, which is then reloaded.
    /// </summary>
    [Fact]
    public void ProductionOrderFromABillOfMaterialsIsMultipliedByTheProcessCountAndNeedsAProducer()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Orders + ", " + Bom + ", 'process.Process.create': {'json_value': '41'},"
            + "'process.Process.querySome': [{'process_id': 41, 'rec_id': 41, 'status': 20, 'process_type': 1, 'process_count': '3', 'in_warehouse_id': 0, 'out_warehouse_id': 0}],"
            + "'setting.Employee.allPerson': [{'employee_id': 1, 'fullname': '系统'}]}}"),
            "open ProcessMgrWindow", "click #btn_new", "click #btn_add_process", "check #bom_list>tr[rec_id=3]", "dblclick #bom_list>tr[rec_id=3]",
            "set #process_count 3", "dump #material_list td[field=total_num]", "dump #edt_total", "click #btn_save", "set #sel_creator 3", "set [field=operator_id] 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Picking the bill closes BomSelectWindow and loads its rows through two calls. They
        // differ only in the last argument: 0 for the materials from getDetailByBom and 1 for the
        // products from getDetailByBom2.
        Assert.Contains("CLOSE BomSelectWindow 1\nCALL process.Process.getDetailByBom [1,0,3,0]\nCALL process.Process.getDetailByBom2 [1,0,3,1]", output);
        // 2 per bill × process_count 3 = 6.
        Assert.Contains("td[field=total_num] \"6\"", output);
        // The total shows the bill fee times the count: 12.5 × 3 = 37.5.
        Assert.Contains("widget[type=decimal]#edt_total[field=total_fee][value=0] = 37.5", output);
        // The first save has no producer chosen and is refused.
        Assert.Contains("ALERT 请选择生产员！", output);
        // process_count goes out as the number 3.0. bom_fee keeps the fee of a single bill, 12.5,
        // next to the total of 37.5.
        Assert.Contains("CALL process.Process.create [\"{\\\"process_type\\\":1,\\\"out_warehouse_id\\\":0,\\\"in_warehouse_id\\\":0,\\\"producer_id\\\":3,"
            + "\\\"operator_id\\\":1,\\\"process_count\\\":3.0,\\\"total_fee\\\":37.5,\\\"remark\\\":\\\"\\\",\\\"bom_fee\\\":12.5}\"", output);
        // The material row is sent with position_id 0 and rec_id 7.
        Assert.Contains("{\\\"num\\\":\\\"2\\\",\\\"spec_id\\\":\\\"7\\\",\\\"is_product\\\":0,\\\"position_id\\\":0,\\\"rec_id\\\":7}", output);
        // After the save, order 41 (the id create answered) is reloaded with querySome.
        Assert.Contains("ALERT 保存成功！\nCALL process.Process.querySome [\"[41]\"]", output);
    }

    /// <summary>
    /// Batch selection is tried empty, then with bill 3 picked twice and its count set to 3. Multi
    /// mode then picks bill 3 once and creates orders with save-and-submit.
    /// </summary>
    [Fact]
    public void BatchBomSelectionTotalsMaterialsByCountAndCreatesOrdersInMultiMode()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Bom + ", 'process.Process.batchCreateByBom': {'json_value': '2'},"
            + "'process.Bom.getAdapter': [{'bom_id': 3, 'bom_no': 'B3', 'bom_name': '桌', 'fee': '12.5', 'process_count': 1, 'total_fee': '12.5'}],"
            + "'setting.Warehouse.mine': [{'warehouse_id': 1, 'name': '主仓'}]}}"),
            "open ProcessNewWindow", "click #btn_batch_add_process", "click #btn_save", "check #bom_list>tr[rec_id=3]",
            "dblclick #bom_list>tr[rec_id=3]", "dblclick #bom_list>tr[rec_id=3]", "set '#bom_selected_list>tr[rec_id=3] edit' 3",
            "dump #bom_selected_list>tr[rec_id=3]", "dump #material_selected_list>tr", "click #btn_save",
            "dump #material_list edit[field=num]", "dump #header",
            "click #btn_batch_add_multiprocess", "check #bom_list>tr[rec_id=3]", "dblclick #bom_list>tr[rec_id=3]", "set #process_type 1",
            "set [field=warehouse_id] 1", "click #btn_save_and_submit", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Saving the batch selection with no bill picked is refused.
        Assert.Contains("ALERT 请选择物料清单", output);
        // A bill picked again only counts up; it is not fetched a second time.
        Assert.Contains("> dblclick #bom_list>tr[rec_id=3]\nXCALL table#bom_selected_list[multiple][style=context-menu: selector(#bom_selected_menu)] unselect_all []", output);
        // Count 3 × fee 12.5 = 37.5.
        Assert.Contains("td.readonly[field=total_fee] \"37.5\"", output);
        // In the selection dialog the material total is 2 per bill × 3 = 6.0. The editor's num
        // edit later shows 6.
        Assert.Contains("td[field=num] \"6.0\"", output);
        Assert.Contains("CLOSE BomBatchSelectWindow 1", output);
        Assert.Contains("edit[type=decimal][field=num] \"6\"", output);
        // After a batch pick the header's bom_name holds a fixed label instead of a bill name.
        Assert.Contains("edit#bom_name[field=bom_name][not_update] \"批量引用物料单\"", output);
        // batchCreateByBom receives the header and a map from bill id to count; here bill 3 was
        // picked once. The number of created orders in the alert comes from the answer's
        // json_value 2.
        Assert.Contains("CALL process.Process.batchCreateByBom [\"{\\\"process_type\\\":1,\\\"warehouse_id\\\":1,\\\"remark\\\":\\\"\\\"}\",\"{\\\"3\\\":1}\"]\nALERT 共成功生成2张生产单", output);
    }

    [Fact]
    public void BomEditorRefusesAnUnnamedOrEmptyBillMergesImportedMaterialsAndBlocksADuplicate()
    {
        // Fields shared by both import rows, appended to each of them.
        const string R = ", 'goods_name': '木', 'goods_no': 'G', 'spec_name': '', 'retail_price': '0', 'remark': '', 'barcode': '', 'sn_type': 0, 'spec_code': ''";
        // EmployeeRights.hasFieldRight answers true, so costs are shown. querySameBom answers the
        // existing bill B9, which makes the final save a duplicate.
        var output = HostRunner.Run(HostRunner.Json("{'returns': {'importQuery': 9}, 'calls': {'setting.EmployeeRights.hasFieldRight': {'json_value': 'true'},"
            + "'setting.SysSetting.get': {'value': '0'}, 'process.Bom.querySameBom': {'json_value': '`B9`'},"
            + "'process.Bom.queryImport': [{'spec_id': 7, 'spec_no': 'M7', 'num': '2', 'cost': '3', 'is_product': 0" + R + "},"
            + " {'spec_id': 8, 'spec_no': 'P8', 'num': '1', 'cost': '20', 'is_product': 1" + R + "}]}}"),
            "open BomDetailEditWindow {\"type\":0}", "click #btn_save", "set [field=bom_name] 桌子清单", "click #btn_save",
            "click [import_code=bom_goods_detail] button", "click [import_code=bom_goods_detail] button", "dump #material_list>tr[data-spec_id=7]",
            "answer no", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // With bom_name empty, the required field blocks the first save before any backend call.
        Assert.Contains("INVALID input[type=text][field=bom_name][required]", output);
        // The second save has a name but no materials.
        Assert.Contains("ALERT 原料列表不能为空！", output);
        // The same rows are imported twice, and the quantities add up: 2 + 2 = 4. The product row
        // likewise becomes 1 + 1 = 2.
        Assert.Contains("edit[field=num][type=decimal] \"4\"", output);
        // all_cost is num × cost: 4 × 3 = 12.
        Assert.Contains("td[field=all_cost] \"12\"", output);
        // querySameBom receives type 0 and the merged details before anything is created.
        Assert.Contains("CALL process.Bom.querySameBom [0,\"[{\\\"num\\\":\\\"4\\\",\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"7\\\",\\\"is_product\\\":0},"
            + "{\\\"num\\\":\\\"2\\\",\\\"is_master\\\":false,\\\"remark\\\":\\\"\\\",\\\"spec_id\\\":\\\"8\\\",\\\"is_product\\\":1}]\"]", output);
        // The duplicate found is named in the confirm. The answer no queued before the save
        // declines it, so create is never called.
        Assert.Contains("CONFIRM 保存失败，存在相同明细的物料清单【B9】 -> no", output);
        Assert.DoesNotContain("CALL process.Bom.create", output);
    }

    [Fact]
    public void BomEditorAddsPickedSpecsCountingRepeatsUpAndHidesCostsWithoutTheCostRight()
    {
        // hasFieldRight answers false, so cost cells are hidden. Spec 5 is picked first with
        // goods_num 2, then again with the count left as it is.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.EmployeeRights.hasFieldRight': {'json_value': 'false'},"
            + "'goods.GoodsSpec.batchQuery': [{'rec_id': 5, 'spec_no': 'S5'}], 'goods.GoodsSpec.getAdapter': [{'spec_id': 5, 'spec_no': 'S5'}],"
            + "'process.Bom.getSpec': {'spec_id': 5, 'spec_no': 'S5', 'goods_name': '木板', 'cost': '2.5'}}}"),
            "open BomDetailEditWindow {\"type\":0}", "click #btn_add_bom", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]",
            "set '#spec_select_list>tr [field=goods_num]' 2", "click #btn_save",
            "click #btn_add_bom", "check #goods_list > tr[rec_id=5]", "dblclick #goods_list > tr[rec_id=5]", "click #btn_save", "dump #material_list>tr[data-spec_id=5]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The second pick of spec 5 adds to the row already in the list, so getSpec is called only
        // once.
        Assert.Equal(1, HostRunner.Count(output, "CALL process.Bom.getSpec [5]"));
        // 2 + 1 = 3 after the two picks. Without the cost right, both cost cells show 无权限 instead
        // of a number.
        Assert.Contains("edit[field=num][type=decimal] \"3\"\n    td[field=cost] \"无权限\"\n    td[field=all_cost] \"无权限\"", output);
    }

    /// <summary>
    /// Order 5 has status 40, product process 2 and num 3. Order 6 has status 10, no product
    /// process and num 1.
    /// </summary>
    const string ExtOrders = "'process.ext.ProcessExt.query': [{'rec_id': 5, 'process_ext_no': 'WX01', 'status': 40, 'product_id': 2, 'num': '3'},"
        + " {'rec_id': 6, 'process_ext_no': 'WX02', 'status': 10, 'product_id': 0, 'num': '1'}]";

    [Fact]
    public void OutsourcedOrdersTotalMaterialRowsArriveAndCollectOnlyFromPurchaseToProducing()
    {
        // Material 51 has status 10 and material 52 has status 20, both at price 2. The remind
        // settings have two flags, 1 and 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + ExtOrders + ", 'process.ext.ProcessExt.updateArriveDateAndStatus': {'json_value': '1'},"
            + "'process.ext.ProcessExt.getMaterialInfo': [{'rec_id': 51, 'spec_id': 7, 'spec_no': 'M7', 'status': 10, 'provider_id': 6, 'rate': '1', 'num': '4', 'price': '2', 'amount': '8'},"
            + " {'rec_id': 52, 'spec_id': 9, 'spec_no': 'M9', 'status': 20, 'provider_id': 6, 'rate': '1', 'num': '1', 'price': '2', 'amount': '2'}],"
            + "'process.ext.ProcessExt.queryByClass': [{'rec_id': 1, 'flag_id': 1, 'remind_name': '超时', 'remind_time': '2', 'time_type': 1},"
            + " {'rec_id': 2, 'flag_id': 2, 'remind_name': '预警', 'remind_time': '1', 'time_type': 2}]}}"),
            "open ProcessExtMgrWindow", "check #process_ext_list>tr[rec_id=5]", "click #process_ext_list>tr[rec_id=5]",
            "set '#material_list>tr[rec_id=51] [field=num]' 5", "dump #material_list>tr[rec_id=51]>td[field=amount]",
            "check #material_list>tr[rec_id=51]", "click #btn_arrive",
            "click #btn_all_collection", "set [qp=status] 20", "click #btn_all_collection", "set [qp=status] 30", "click #btn_all_collection", "close",
            "check #process_ext_list>tr[rec_id=6]", "click #btn_select_collection",
            "click #btn_remind", "set '#flag_list>tr[rec_id=2] [field=remind_name]'", "click #btn_save",
            "set '#flag_list>tr[rec_id=2] [field=remind_name]' 提醒", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Clicking order 5 loads its materials with getMaterialInfo [5,1].
        Assert.Contains("CALL process.ext.ProcessExt.getMaterialInfo [5,1]", output);
        // The amount follows the edited num: 5 × price 2 = 10.0.
        Assert.Contains("td.readonly[field=amount] \"10.0\"", output);
        // Only the material still waiting to arrive is sent; it still waits after the call, so the order keeps its state.
        Assert.Contains("CALL process.ext.ProcessExt.arriveSpec [\"[{\\\"spec_no\\\":\\\"M7\\\",\\\"rec_id\\\":51,\\\"process_ext_id\\\":5}]\",5]"
            + "\nCALL process.ext.ProcessExt.getMaterialInfo [5,1]\n", output);
        Assert.Contains("ALERT 到货完成！", output);
        Assert.DoesNotContain("updateArriveDateAndStatus", output);
        // Collecting everything is refused under the default status filter and under status 20.
        // Only status 30 reaches processExtCollectAllBySpec.
        Assert.Equal(2, HostRunner.Count(output, "ALERT 生产状态请选择待采购物料、待生产、生产中"));
        Assert.Contains("CALL process.ext.ProcessExt.processExtCollectAllBySpec [\"{\\\"status\\\":\\\"30\\\"}\"]", output);
        // Order 6, with status 10, is refused for collection of the selected orders.
        Assert.Contains("ALERT 请选中待采购物料、待生产、生产中的生产单进行物料汇总", output);
        // A cleared remind name leaves the required field invalid, so the first save sends
        // nothing.
        Assert.Contains("INVALID input[type=text][field=remind_name][required]", output);
        // Only the second save reaches saveFlag.
        Assert.Equal(1, HostRunner.Count(output, "CALL process.ext.ProcessExt.saveFlag"));
        // Only the edited flag 2 is sent. The untouched flag 1 is left out, and the dialog closes
        // with result 1.
        Assert.Contains("\\\"flag_id\\\":\\\"2\\\"}]\"]\nCLOSE ProcessExtFlagWindow 1", output);
        Assert.DoesNotContain("\\\"flag_id\\\":\\\"1\\\"", output);
    }

    [Fact]
    public void OutsourcedOrderEditorRecalculatesAmountsTakesAProductProcessAndNeedsAProducer()
    {
        // Row 61 starts at num 2, price 10, discount 1, tax rate 0 and single_process_price 5.
        // Product process 2 has one step with estimate 1.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + ExtOrders + ","
            + "'process.ext.ProcessExt.queryPurchaseSome': {'rec_id': 6, 'purchase_no': 'CG01', 'producer_id': 0, 'remark': '急', 'status': 10},"
            + "'process.ext.ProcessExt.getProcessInfo': [{'rec_id': 61, 'spec_id': 8, 'spec_no': 'P8', 'num': '2', 'price': '10', 'discount': '1', 'dis_price': '10', 'amount': '20',"
            + " 'tax_rate': '0', 'tax_price': '10', 'tax_amount': '20', 'single_process_price': '5', 'all_process_price': '10', 'product_name': '', 'priority': '1'}],"
            + "'process.ext.ProductExt.queryProductProcess': [{'rec_id': 2, 'product_name': '组装桌子'}],"
            + "'process.ext.ProductExt.getProcessDetail': [{'rec_id': 21, 'process_name': '切割', 'estimate_time': '1'}]}}"),
            "open ProcessExtMgrWindow", "check #process_ext_list>tr[rec_id=6]", "dblclick #process_ext_list>tr[rec_id=6]",
            "set '#product_list>tr[rec_id=61]>td[field=price]' 12", "set '#product_list>tr[rec_id=61]>td[field=num]' 3",
            "dump #product_list>tr[rec_id=61]", "click #btn_save",
            "click #product_list>tr[rec_id=61] .btn_sel_product", "check #product_process_list>tr[rec_id=2]", "click #product_process_list>tr[rec_id=2]",
            "set '#product_process_detail>tr[rec_id=21] [field=estimate_time]' 2.5", "click #btn_save",
            "set [field=producer_id] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // After price 12 and num 3, the amount is 12 × 3 = 36.0 at discount 1 and tax rate 0.
        Assert.Contains("td.readonly[field=amount] \"36.0\"", output);
        // single_process_price 5 × num 3 = 15.0.
        Assert.Contains("td[field=all_process_price] \"15.0\"", output);
        // The save before the product process is chosen has no producer and is refused.
        Assert.Contains("ALERT 请选择生产员！", output);
        // Clicking product process 2 loads its steps with getProcessDetail [2,1].
        Assert.Contains("CALL process.ext.ProductExt.getProcessDetail [2,1]", output);
        Assert.Contains("CLOSE ProductProcessQueryWindow 1", output);
        Assert.Contains("CALL process.ext.ProcessExt.update [\"[{", output);
        Assert.Contains("\\\"product_id\\\":\\\"2\\\"", output);
        // tmp_field carries the edited step estimates as a JSON list, here the single step's 2.5.
        Assert.Contains("\\\"tmp_field\\\":\\\"[2.5]\\\"", output);
        // producer_id is taken from the field set just before the last save, and is sent as a
        // string.
        Assert.Contains("\\\"producer_id\\\":\\\"3\\\"", output);
        Assert.Contains("ALERT 保存成功！\nCLOSE ProcessExtNewWindow 1", output);
    }

    /// <summary>
    /// The product process dialog is saved twice, first right after a search and then with process
    /// 2 checked and its estimate edited.
    /// </summary>
    [Fact]
    public void AProductProcessSavedAgainHandsBackOnlyTheEstimatesOfItsLastSave()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + ExtOrders + ","
            + "'process.ext.ProcessExt.queryPurchaseSome': {'rec_id': 6, 'purchase_no': 'CG01', 'producer_id': 0, 'status': 10},"
            + "'process.ext.ProcessExt.getProcessInfo': [{'rec_id': 61, 'spec_id': 8, 'spec_no': 'P8', 'num': '2', 'price': '10', 'discount': '1', 'dis_price': '10', 'amount': '20', 'product_name': ''}],"
            + "'process.ext.ProductExt.queryProductProcess': [{'rec_id': 2, 'product_name': '组装桌子'}],"
            + "'process.ext.ProductExt.getProcessDetail': [{'rec_id': 21, 'process_name': '切割', 'estimate_time': '1'}]}}"),
            "open ProcessExtMgrWindow", "check #process_ext_list>tr[rec_id=6]", "dblclick #process_ext_list>tr[rec_id=6]",
            "set '#product_list>tr[rec_id=61]>td[field=num]' 3", "click #product_list>tr[rec_id=61] .btn_sel_product",
            "check #product_process_list>tr[rec_id=2]", "click #product_process_list>tr[rec_id=2]", "click #btn_search", "click #btn_save",
            "check #product_process_list>tr[rec_id=2]", "click #product_process_list>tr[rec_id=2]",
            "set '#product_process_detail>tr[rec_id=21] [field=estimate_time]' 2.5", "click #btn_save",
            "set [field=producer_id] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The save with no process checked keeps the dialog open; the estimates it read are not sent.
        Assert.Contains("CALL process.ext.ProductExt.queryProductProcess [\"{\\\"is_disabled\\\":0}\",1]\n> click #btn_save\n> check", output);
        // tmp_field holds a single value, the estimate from the second save.
        Assert.Contains("\\\"tmp_field\\\":\\\"[2.5]\\\"", output);
    }

    [Fact]
    public void OutsourcedOrderSplitChecksItsQuantitiesAndDateThenSplitsWithItsStepTimes()
    {
        // The split setting answers '1'. Order 5 has old_num 10, and its product process has two
        // steps taking 1.5 and 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + ExtOrders + ", 'setting.SysSetting.get': {'value': '1'},"
            + "'setting.SysNoCfg.getSysNO': {'json_value': '`CG99`'}, 'process.ext.ProcessExtSplit.getSplitNo': {'json_value': '`WX01-1`'},"
            + "'process.ext.ProcessExtSplit.querySplit': [{'rec_id': 5, 'process_ext_no': 'WX01', 'purchase_no': 'CG01', 'old_num': '10', 'product_id': 2,"
            + " 'pstatus': 30, 'purchase_num': '10', 'stockin_num': '0'}],"
            + "'process.ext.ProductExt.getProcessSingleDetail': [{'rec_id': 1, 'estimate_time': '1.5'}, {'rec_id': 2, 'estimate_time': '2'}]}}"),
            "open ProcessExtMgrWindow", "check #process_ext_list>tr[rec_id=5]", "click #btn_split",
            "set '#main_process_ext_list>tr [field=split_num]' 10", "click #btn_split_process_ext", "dump #error_tip",
            "set '#main_process_ext_list>tr [field=split_num]' 4", "dump #main_process_ext_list td[field=main_num]", "click #btn_split_process_ext", "dump #error_tip",
            "set '#main_process_ext_list>tr [field=split_estimate_arrive_date]' 2026-12-20 10:00:00",
            "click .btn_sel_product_split", "set '#product_process_time>tr[rec_id=2] [field=estimate_time]' 3", "dump [field=all_procedure_time]", "click #btn_save",
            "click #btn_split_process_ext", "dump #new_process_ext_list", "click #btn_save", "check #process_ext_list>tr[rec_id=6]", "click #btn_split", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The final split click on order 6, whose num is 1, is refused.
        Assert.Contains("ALERT 生产单中的货品数量＞1，才可拆分", output);
        // The split window reads process_ext_split_purchase before loading order 5. The setting's
        // value 1 is later sent as is_split_purchase.
        Assert.Contains("OPEN ProcessExtSplitWindow modal\nCALL setting.SysSetting.get [\"process_ext_split_purchase\"]\nCALL process.ext.ProcessExtSplit.querySplit [\"[5]\",1]", output);
        // A split of 10 equals old_num 10, so it is refused.
        Assert.Contains("span#error_tip \"拆分数量不能大于或等于原始下单数量\"", output);
        // What remains on the main row is 10 − 4 = 6.
        Assert.Contains("td[field=main_num] \"6\"", output);
        // The next split attempt has no arrival date yet.
        Assert.Contains("span#error_tip \"拆分预计到货日期不能为空\"", output);
        // Step times 1.5 plus the edited 3 give 4.5.
        Assert.Contains("span[field=all_procedure_time] \"4.5\"", output);
        // The new row takes its number from getSplitNo and its purchase number from getSysNO. It
        // shows split_num 4 and carries 4.5 as its step time.
        Assert.Contains("tr[data-old_num=10][data-main_num=6][data-split_estimate_arrive_date=2026-12-20 10:00:00][data-main_procedure_time]\n      td[field=process_ext_no] \"WX01-1\"\n      td[field=purchase_no] \"CG99\"\n      td[field=split_num] \"4\"\n      td[field=status] \"待生产\"\n      td[field=split_procedure_time] \"4.5\"", output);
        // The step times are sent comma-joined in step order. Success closes the split window and
        // reloads the order list.
        Assert.Contains("CALL process.ext.ProcessExtSplit.splitProcessExt [\"[{\\\"purchase_no\\\":\\\"CG99\\\",\\\"split_num\\\":4,"
            + "\\\"split_estimate_arrive_date\\\":\\\"2026-12-20 10:00:00\\\",\\\"rec_id\\\":\\\"5\\\",\\\"split_procedure_times\\\":\\\"1.5,3\\\",\\\"is_split_purchase\\\":\\\"1\\\"}]\",1]"
            + "\nALERT 操作成功\nCLOSE ProcessExtSplitWindow 1\nCALL process.ext.ProcessExt.query", output);
    }

    [Fact]
    public void ProductProcessStepsAreAddedRemovedAndTotalledBeforeTheProcessIsUpdated()
    {
        // Process 2 has steps 21 and 22 with estimates 1 and 2, and the adapter reports use_time 3
        // and procedure_count 2.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'process.ext.ProductExt.queryProductProcess': [{'rec_id': 2, 'product_name': '组装桌子'}],"
            + "'process.ext.ProductExt.getProcedureAdapter': {'rec_id': 2, 'product_name': '组装桌子', 'class_id': 1, 'use_time': '3', 'procedure_count': 2, 'remark': ''},"
            + "'process.ext.ProductExt.getProcessDetail': [{'rec_id': 21, 'procedure_name': '切割', 'estimate_time': '1', 'priority': 1},"
            + " {'rec_id': 22, 'procedure_name': '组装', 'estimate_time': '2', 'priority': 2}]}}"),
            "open ProductProcessWindow", "click #btn_chg", "check #product_process_list>tr[rec_id=2]", "click #product_process_list>tr[rec_id=2]",
            "click #btn_chg", "click #btn_new", "set '#procedure_list>tr[rec_id=0] [field=estimate_time]' 4", "click #btn_save",
            "set '#procedure_list>tr[rec_id=0] [field=procedure_name]' 打磨", "check #procedure_list>tr[rec_id=21]", "click #btn_del",
            "dump #procedure_baseinfo [not_update]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Changing with no process checked is refused.
        Assert.Contains("ALERT 选择的生产工序无效,请重新选择!", output);
        // The edit window loads the header with getProcedureAdapter. This follows the step details
        // loaded by the earlier click on process 2.
        Assert.Contains("CALL process.ext.ProductExt.getProcessDetail [2,1]\n> click #btn_chg\nOPEN ProductProcessEditWindow modal\nCALL process.ext.ProductExt.getProcedureAdapter [2,1]", output);
        // The new step with rec_id 0 has an estimate but no name, so saving is refused.
        Assert.Contains("ALERT 环节名称不能为空！", output);
        Assert.Contains("CONFIRM 确定删除所选生产工序吗? -> yes", output);
        // use_time 3 + new step 4 − deleted step 1 = 6.0. Adding one step and deleting another
        // keeps procedure_count at 2.
        Assert.Contains("input[type=text][field=use_time][not_update] = 6.0\n  input[type=text][field=procedure_count][not_update] = 2", output);
        // The update sends the header, only the new step (rec_id 0) and the deleted ids [21]. Step
        // 22 is unchanged and is not sent.
        Assert.Contains("CALL process.ext.ProductExt.updateProductProcess [\"{\\\"product_name\\\":\\\"\\\\u7ec4\\\\u88c5\\\\u684c\\\\u5b50\\\",\\\"class_id\\\":1,\\\"remark\\\":\\\"\\\",\\\"rec_id\\\":2}\","
            + "\"[{\\\"procedure_name\\\":\\\"\\\\u6253\\\\u78e8\\\",\\\"estimate_time\\\":4,\\\"rec_id\\\":0,\\\"priority\\\":0}]\",\"[21]\",1]\nALERT 保存成功", output);
        // A successful save closes the edit window and reloads the process list.
        Assert.Contains("CLOSE ProductProcessEditWindow 1\nCALL process.ext.ProductExt.queryProductProcess", output);
    }

    [Fact]
    public void ProcessPickerFiltersByWarehouseAndDirectionAndHandsBackTheChosenOrder()
    {
        // Order 5 has two detail rows, M7 with sn_type 1 and M8 with sn_type 0.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'process.Process.querySelect': [{'rec_id': 5, 'process_no': 'SC01', 'goods_type': 1, 'warehouse_id': 1}],"
            + "'process.Process.getDetail': [{'rec_id': 1, 'spec_no': 'M7', 'sn_type': 1}, {'rec_id': 2, 'spec_no': 'M8', 'sn_type': 0}],"
            + "'process.Process.queryProcessDetails': [{'rec_id': 1, 'process_no': 'SC01', 'spec_no': 'M7'}]}}"),
            "open GoodsProcessSelectWindow {\"warehouseId\":1,\"inOutType\":0}", "check #process_list>tr[rec_id=5]", "click #process_list>tr[rec_id=5]",
            "dump #detail_list>tr", "click #btn_ok",
            "open ProcessDetailQueryWindow", "set [qp=spec_no] M7", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The warehouseId and inOutType the picker was opened with become the querySelect filter.
        Assert.Contains("CALL process.Process.querySelect [\"{\\\"inout_type\\\":0,\\\"warehouse_id\\\":1}\"]", output);
        Assert.Contains("CALL process.Process.getDetail [5,1]", output);
        // The detail row whose sn_type is 1 is drawn in red.
        Assert.Contains("tr[rec_id=1][data-rec_id=1][data-spec_no=M7][data-sn_type=1] (color:red)", output);
        Assert.Contains("CLOSE GoodsProcessSelectWindow", output);
        // The detail query window sends its spec_no filter to queryProcessDetails.
        Assert.Contains("CALL process.Process.queryProcessDetails [\"{\\\"spec_no\\\":\\\"M7\\\"}\"]", output);
    }

    [Fact]
    public void ProductionExportsListTheOrdersAndCollectMaterialsForPurchase()
    {
        // queryExport answers one row. getMaterialDetailCollect answers material 7 with plan_num 6
        // and no provider.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Orders + ", 'process.Process.queryExport': [{'rec_id': 1, 'process_no': 'SC01'}],"
            + "'process.Process.getMaterialDetailCollect': [{'rec_id': 7, 'spec_id': 7, 'spec_no': 'M7', 'plan_num': '6', 'provider_id': 0}]}}"),
            "open ProcessMgrWindow", "click #btn_export", "set [qp=process_no] SC01", "click #btn_search", "click #btn_export", "close",
            "check #process_list>tr[rec_id=5]", "check #process_list>tr[rec_id=6]", "click #mnu_material_product_collect",
            "click [panel=product]", "click #mnu_purchase_batch", "check #material_collect_list>tr[rec_id=7]", "answer no", "click #mnu_purchase_batch", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first export runs before any search, so it sends an empty query.
        Assert.Contains("OPEN ExportProcessOutWindow modal\nCALL process.Process.queryExport [\"{}\"]", output);
        // The filtered export hands #process_list to the host with true.
        Assert.Contains("CALL process.Process.queryExport [\"{\\\"process_no\\\":\\\"SC01\\\"}\"]\n> click #btn_export\nHOST Window.ExportListView [\"#process_list\",true]", output);
        // Orders 5 and 6 are collected together. Materials load at once, and products load only
        // when their panel is clicked.
        Assert.Contains("CALL process.Process.getMaterialDetailCollect [\"[5,6]\"]\n> click [panel=product]\nCALL process.Process.getProductDetailCollect [\"[5,6]\"]", output);
        // A batch purchase with no material checked is refused.
        Assert.Contains("ALERT 请选择要采购的货品", output);
        // With material 7 checked, the queued answer no declines the batch purchase confirm.
        Assert.Contains("CONFIRM 本操作将根据选中的货品批量生成一个或多个采购单，是否继续？ -> no", output);
    }
}
