/*
 * Drives the sales stock-out windows through HostRunner with canned backend replies and checks the
 * transcript the host prints. Each test passes a setup to HostRunner.Json. The setup's 'calls' map
 * a service name, alone or with an argument list in backticks, to its reply, and 'local' config or
 * 'printers' are added where a window needs them. A script of UI steps follows: open, set, click,
 * check, scan, answer, key, wait and dump. Assertions then look for CALL, ALERT, CONFIRM,
 * OPEN/CLOSE, HOST and dumped element lines, often joined by newlines to fix their order.
 */
using Xunit;

// Sales stock-out (stock/stock_sales) purposes that no other test drove: registering pickers (拣货员登记) and
// several packages of an order (登记多包装), the print log (打印日志) and the cloud print message (云打印报文提取),
// hot goods collected into a wave (热品集单), the hot goods analysis (爆款货品分析), the thermogram export
// (拣货区热力图导出), the put-away cases (上架筐管理), the packers' ranking setting (排行榜设置), the goods of the
// chosen stock-outs and the batch re-pick (选中出库单货品汇总, 批量补拣), the unsorted goods of a wave (未分拣汇总),
// the offline logistics sync with its reminder (线下订单物流同步提醒) and multi-operator packing and consigning by
// scanner (多人打包发货) with its add-scanner dialog (添加扫码枪).
public class SsAuditTests
{
    /// <summary>
    /// Every test here goes through this helper. It runs the script and fails the test if the text
    /// ERROR appears anywhere in the transcript. It then returns the transcript for the test's own
    /// assertions. Because this is a plain substring check, any reply or message that contains
    /// ERROR fails the test as well.
    /// </summary>
    static string Run(string data, params string[] script)
    {
        var output = HostRunner.Run(HostRunner.Json(data), script);
        Assert.DoesNotContain("ERROR", output);
        return output;
    }

    [Fact]
    public void APickerRegistersTheScannedOrderAtTheWorkStationAndTheCountAddsUp()
    {
        // The bare getByNo entry answers null for any number without its own entry. Only K9
        // resolves, to employee 9 with roles_mask 32. The script checks an empty number, then X1,
        // then K9. It confirms before any order is scanned, switches on the work-station option,
        // and checks order LP1 once before station T1 is entered and once after.
        var output = Run(@"{'calls': {'setting.Employee.getByNo': {'json_value': 'null'},
            'setting.Employee.getByNo [`K9`]': {'json_value': '{`employee_id`:9,`roles_mask`:32,`employee_no`:`K9`,`shortname`:`kim`}'},
            'wms.stockout.Sales.registerPicker': {'json_value': '{`registerCount`:2,`error`:[]}'}}}",
            "open PickerRegisterWindow", "click #btn_picker_check", "dump #txt_error", "set #picker_no X1", "click #btn_picker_check", "dump #txt_error",
            "set #picker_no K9", "click #btn_picker_check", "click #btn_confirm", "dump #txt_error", "click #picker_register_operate_table", "set #order_no LP1",
            "click #btn_order_check", "dump #txt_error", "set #edt_operate_table T1", "click #btn_operate_table", "click #btn_order_check", "dump", "quit");
        Assert.Contains("\"拣货员工号为空，请重试！\"", output);
        Assert.Contains("\"该员工不是拣货员 或者 该拣货员在系统中不存在！\"", output);
        Assert.Contains("\"请扫描单据编号\"", output);
        // With the work-station option on, registering waits for a station.
        Assert.Contains("\"请扫描操作台号\"", output);
        // A single register call shows that the first check of LP1, made before a station was
        // given, stopped at the station prompt. The one call carries order LP1, employee_id 9 and
        // station T1.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.stockout.Sales.registerPicker"));
        Assert.Contains("CALL wms.stockout.Sales.registerPicker [\"LP1\",9,\"T1\",0,0]", output);
        Assert.Contains("span#picker_name \"kim\"", output);
        // The figure 2 is the canned registerCount; the window shows the value it is given rather
        // than counting registrations itself.
        Assert.Contains("span#operatorNumber \"2\"", output);
        Assert.Contains("(color:blue) \"登记成功！\"", output);
    }

    [Fact]
    public void ScannedPackagesAreCountedAndSavedForEachOrder()
    {
        // getBatch answers an empty object, so every setting falls back to its default. Stock-out
        // 5 already has one package row, rec_id 9 for target 3. Barcode P4 resolves to target 4
        // and P5 to target -1; PX has no entry at all. The scans are: empty, PX, P5, and P4 twice.
        var output = Run(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'goods.Goods.allPackage': [{'id': 3, 'name': '小箱'}, {'id': 4, 'name': '大箱'}],
            'wms.stockout.Sales.getMutilPackage': [{'rec_id': 9, 'target_id': 3, 'name': '小箱', 'barcode': 'P3', 'num': 1}],
            'goods.Barcode.getPackage [`P4`]': [{'target_id': 4}], 'goods.Barcode.getPackage [`P5`]': [{'target_id': -1}]}}",
            "open StockSalesMutilPackageWindow {\"StockoutId\": 5, \"StockoutIdList\": [5, 6]}", "click #btn_input_barcode",
            "set #edt_barcode PX", "click #btn_input_barcode", "set #edt_barcode P5", "click #btn_input_barcode",
            "set #edt_barcode P4", "click #btn_input_barcode", "set #edt_barcode P4", "click #btn_input_barcode", "dump #package_mutil_list", "click #btn_save", "quit");
        Assert.Contains("CALL wms.stockout.Sales.getMutilPackage [5]", output);
        // The three alerts follow the scan order: an empty box asks for a barcode, PX resolves to
        // nothing and is invalid, and P5's target -1 is refused as a combination package.
        Assert.Contains("ALERT 请扫描包装条码\n", output);
        Assert.Contains("ALERT 无效包装!\n", output);
        Assert.Contains("ALERT 暂不支持组合装包装!\n", output);
        // Scanning P4 twice gives one new row with num 2, not two rows. The row is new because
        // rec_id is 0, and it is marked changed so the save picks it up.
        Assert.Contains("tr[data-target_id=4][data-rec_id=0][changed=1]\n      td[field=name] \"大箱\"\n      td[field=barcode] \"P4\"\n      td[field=num] \"2\"", output);
        // The save repeats the changed row once for each id in StockoutIdList, 5 and then 6, with
        // the same num and target. The unchanged rec_id 9 row is left out, the second argument is
        // an empty list, and the window closes after saving.
        Assert.Contains("CALL wms.stockout.Sales.saveMutilPackage [\"[{\\\"num\\\":\\\"2\\\",\\\"target_id\\\":\\\"4\\\",\\\"rec_id\\\":0,\\\"stockout_id\\\":5},"
            + "{\\\"num\\\":\\\"2\\\",\\\"target_id\\\":\\\"4\\\",\\\"rec_id\\\":0,\\\"stockout_id\\\":6}]\",\"[]\"]\nCLOSE StockSalesMutilPackageWindow", output);
    }

    [Fact]
    public void ThePrintLogIsSearchedAndAFailedPrintOpensItsHelpPage()
    {
        // Utils.HttpPost is faked to return a help dictionary with a single entry. The failed
        // record's printing_message contains that entry's keywords, so the entry's page is the one
        // opened for it.
        var output = Run(@"{'returns': {'Utils.HttpPost': '{`dict`:[{`url`:`https://help.example/range`,`keywords`:[`超出`,`范围`]}]}'},
            'calls': {'wms.stockout.Print.query': [{'rec_id': 1, 'order_no': 'CK1', 'printing_status': 'failed', 'printing_message': '打印内容超出范围'}]}}",
            "open PrintLogWindow", "wait 20", "set [qp=order_no] CK1", "click #btn_search", "check #print_log_list > tr[rec_id=1]",
            "popup #menu", "click #mnu_faq", "quit");
        // There are two queries: the load when the window opens, which the wait lets finish, and
        // the search for CK1.
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.stockout.Print.query"));
        Assert.Contains("\\\"order_no\\\":\\\"CK1\\\"", output);
        // SHELL must come straight after the menu click, so the page is opened at once from the
        // matched dictionary entry.
        Assert.Contains("> click #mnu_faq\nSHELL https://help.example/range", output);
    }

    [Fact]
    public void TheTypedNumbersFindTheirCarriersTemplatesAndALocalTemplatesMessageNeedsThePrintHelper()
    {
        // The search box gets two numbers joined by a full-width comma. Pressing Enter queries
        // only the first number, CK21, to find its carrier, logistics 5, and that carrier's
        // templates. Building then queries both numbers. The template it fetches is not disabled,
        // which leads to the alert that a local print message needs the print helper.
        var output = Run(@"{'printers': ['P1'], 'calls': {'wms.stockout.Sales.queryStockoutInfos': [{'stockout_id': 21, 'logistics_id': 5}],
            'setting.Logistics.salesAll': [{'id': 5, 'name': '顺丰'}], 'setting.PrintTemplate.getByLogistics': [{'rec_id': 12, 'title': '顺丰模板'}],
            'setting.PrintTemplate.get': {'json': '{`width`:100,`height`:50,`nodes`:[]}', 'is_disabled': 0}}}",
            "open PrintMessageExtractionWindow", "set #search_value CK21，CK22", "key #search_value Enter", "dump #template_id", "set #template_id 12", "click #btn_build", "quit");
        Assert.Contains("CALL wms.stockout.Sales.queryStockoutInfos [\"[\\\"CK21\\\"]\",0]\nCALL setting.PrintTemplate.getByLogistics [5]", output);
        // A "none" option with value 0 comes first and is checked; the carrier's template 12
        // follows it.
        Assert.Contains("option[value=0] {checked} \"无\"\n    option[value=12] \"顺丰模板\"", output);
        Assert.Contains("CALL wms.stockout.Sales.queryStockoutInfos [\"[\\\"CK21\\\",\\\"CK22\\\"]\",0]", output);
        Assert.Contains("CALL setting.PrintTemplate.get [12]\nALERT 非慧策打印助手无法查看本地打印报文!", output);
    }

    [Fact]
    public void HotGoodsOrdersAreCollectedWithinTheKindLimitAndMadeAWave()
    {
        // The collect call is canned to return stock-out ids 11 and 12. The first attempt asks for
        // 21 kinds and is refused before any call, so the create that follows finds nothing
        // collected. The second asks for 3 kinds, and its wave question is answered no; the create
        // button then makes the wave from the ids already collected.
        var output = Run(@"{'calls': {'wms.stockout.Sales.collectHotSpecOrder': {'json_value': '[11,12]'}, 'wms.stockout.Sales.batchCreatePickOrder': [{'rec_id': 7}]}}",
            "open CollectHotSpecOrderWindow 1", "set #spec_type_count 21", "click #btn_collect_order", "click #btn_collect_create",
            "set #spec_type_count 3", "answer no", "click #btn_collect_order", "click #btn_collect_create", "quit");
        Assert.Contains("ALERT 货品种类数超限", output);
        Assert.Contains("ALERT 无聚集单据", output);
        // The collect call carries the window's open argument 1 and the kind count 3. The confirm
        // text reports the two collected orders.
        Assert.Contains("CALL wms.stockout.Sales.collectHotSpecOrder [1,3]\nCONFIRM 聚集单数：2，是否创建波次? -> no", output);
        // The ids collected earlier are still held after the declined confirm and are sent as the
        // wave's order list.
        Assert.Contains("CALL wms.stockout.Sales.batchCreatePickOrder [\"[11,12]\",1,1,0,0,1]\nALERT 波次创建成功", output);
    }

    [Fact]
    public void HotGoodsOfTheWarehouseAreAnalysedAndTheChosenOneLocked()
    {
        // The analysis returns one hot goods row, pointing at trade 31; clicking that row loads
        // the trade's goods. Locking before any row is checked is refused with a prompt to choose
        // the goods.
        var output = Run(@"{'calls': {'sales.TradeQuery.identicalGoodsAnalyse': [{'rec_id': 1, 'trade_id': 31, 'goods_name': '杯子', 'order_count': 9}],
            'sales.TradeQuery.getTradeOrders': [{'spec_no': 'A1', 'goods_name': '杯子', 'num': 1}]}}",
            "open IdenticalGoodsAnalyseWindow {\"warehouseId\": 2}", "click #btn_select_and_lock", "check #trade_list > tr[rec_id=1]",
            "click #trade_list > tr[rec_id=1]", "dump #goods_list", "click #btn_select_and_lock", "quit");
        Assert.Contains("CALL sales.TradeQuery.identicalGoodsAnalyse [\"{\\\"warehouse_id\\\":2}\"]", output);
        Assert.Contains("ALERT 请选择爆款货品", output);
        Assert.Contains("CALL sales.TradeQuery.getTradeOrders [31]", output);
        Assert.Contains("td[field=spec_no] \"A1\"", output);
        // Warehouse 2 comes from the open argument and 31 from the chosen row. The goods list
        // [-100] and the trailing 1 come from the window itself, since no canned reply holds them.
        Assert.Contains("CALL wms.stockout.SalesPick.addIdenticalGoodsByTradeId [2,31,\"[-100]\",1]\nALERT 新建并锁定成功", output);
    }

    [Fact]
    public void TheThermogramIsExportedForItsWarehouseZoneAndDatesByTheChosenHeat()
    {
        // Clicking export opens the export dialog as a modal. It loads the warehouses, then the
        // zones of warehouse 1 with a second argument 2, and first attaches its table to the
        // trade-based export service.
        var output = Run(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '一号仓'}], 'setting.WarehousePosition.getZoneList': [{'id': 9, 'name': 'B区'}],
            'statistic.AdvanceAnalysisStatistic.exportThermogramDataPick': [{'position_no': 'A-01', 'spec_no': 'S1', 'num': 4}]}}",
            "open PositionThermogramWindow", "set [qp=start_date] 2024-05-01", "set [qp=end_date] 2024-05-02", "set #warehouse_id 1", "set #zone_id 9",
            "click #btn_export", "set #show_type 2", "dump #zone_thermogram_list", "quit");
        Assert.Contains("OPEN ExportZoneMapThermogramWindow modal\nCALL setting.Warehouse.mine []\nCALL setting.WarehousePosition.getZoneList [\"1\",2]\n"
            + "XCALL table#zone_thermogram_list[fixedrows=1] attach [\"statistic.AdvanceAnalysisStatistic.exportThermogramDataTrade\"]", output);
        // Once show type 2 is chosen, the table is filled from the pick-based service instead. The
        // filter carries the warehouse and zone ids as strings, the dates, and the show type.
        Assert.Contains("CALL statistic.AdvanceAnalysisStatistic.exportThermogramDataPick [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"zone_id\\\":\\\"9\\\","
            + "\\\"start_date\\\":\\\"2024-05-01\\\",\\\"end_date\\\":\\\"2024-05-02\\\",\\\"show_type\\\":\\\"2\\\"}\"]", output);
        Assert.Contains("td[field=position_no] \"A-01\"", output);
    }

    [Fact]
    public void PutAwayCasesAreMadeInTheChosenWarehouseAndTheirPositionsAndCasesDeleted()
    {
        // Making a case before a warehouse is chosen is refused. After warehouse 1 is chosen, case
        // number K8 is typed into a text input dialog. Clicking case 3 loads its goods, and the
        // position tab lists one position.
        var output = Run(@"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '一号仓'}], 'wms.GoodsCase.query': [{'rec_id': 3, 'case_no': 'K3'}],
            'wms.GoodsCase.getPositionList': [{'rec_id': 1, 'position_id': 201, 'position_no': 'A-01'}]}}",
            "open GoodsCaseQueryWindow", "click #btn_new", "set #sel_warehouse 1", "click #btn_new", "set edit K8", "click #btn_ok",
            "check #case_list > tr[rec_id=3]", "click #case_list > tr[rec_id=3]", "click #bottom_tabs .strip > [panel=position_list]",
            "check #position_list > tr[rec_id=1]", "click #btn_delete_position", "click #btn_delete", "quit");
        Assert.Contains("> click #btn_new\nALERT 请选择仓库", output);
        Assert.Contains("CLOSE TextInputWindow 1\nCALL wms.GoodsCase.insert [1,\"K8\"]", output);
        Assert.Contains("CALL wms.GoodsCase.getGoodsList [3]", output);
        // The delete sends the position_id 201, not the row's rec_id 1, and the case's position
        // list is reloaded right after.
        Assert.Contains("CALL wms.GoodsCase.deletePositionList [3,\"[201]\"]\nCALL wms.GoodsCase.getPositionList [3]", output);
        // No answer is scripted for this confirm and the host answers yes. The question names the
        // case number, and the delete sends the case's rec_id.
        Assert.Contains("CONFIRM 确定删除筐K3吗? -> yes\nCALL wms.GoodsCase.delete [3]", output);
    }

    [Fact]
    public void ThePackersRankingFollowsTheWarehouseAndEmployeesSetForIt()
    {
        // With hasRight false and empty settings, the ranking first loads for warehouse 0 with no
        // employees. The setting dialog then picks warehouse 2 and employees 3 and 4. Saving
        // closes it and reloads the ranking with those choices, and reopening the dialog shows
        // them still selected.
        var output = Run(@"{'calls': {'setting.EmployeeRights.hasRight': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{}'},
            'setting.Warehouse.mine': [{'id': 2, 'name': '二号仓'}], 'setting.Employee.allPerson': [{'id': 3, 'name': 'amy'}, {'id': 4, 'name': 'bob'}]}}",
            "open PackagerRegisterWindow", "click #packager_register_show_pack_ranking", "click #div_setting", "set #warehouse_list 2",
            "set #filter_employee 3,4", "click #btn_save", "click #div_setting", "dump #filter_employee", "quit");
        // This first performance request ends before the setting dialog opens: warehouse 0 and an
        // empty employee list.
        Assert.Contains("\\\"warehouse_id\\\":0,\\\"function_ids\\\":\\\"101\\\",\\\"function_employee_ids\\\":\\\"\\\"}\"]\n> click #div_setting", output);
        Assert.Contains("CLOSE RankSettingWindow 1\nCALL statistic.LiveViewStatistic.packagePerformance [\"{", output);
        Assert.Contains("\\\"warehouse_id\\\":2,\\\"function_ids\\\":\\\"101\\\",\\\"function_employee_ids\\\":\\\"3,4\\\"}\"]", output);
        Assert.Contains("widget#filter_employee[type=select-dropdown][multiple][delay_fill=setting.Employee.allPerson][loaded] = 3,4", output);
    }

    [Fact]
    public void TheChosenStockoutsGoodsAreGatheredAndTheirShortOnesRepickedInTheChosenZone()
    {
        // Both listed stock-outs are checked, and gathering their goods sends null with the ids
        // [11,12]. For the batch re-pick the query bar's warehouse is 3. The service answers that
        // only stock-out 11 needs re-picking, and the zone list is asked for three zone types.
        var output = Run(@"{'calls': {'wms.stockout.Sales.stockoutQuery': [{'id': 11, 'stockout_no': 'CK11'}, {'id': 12, 'stockout_no': 'CK12'}],
            'setting.Warehouse.mine': [{'warehouse_id': 3, 'name': '主仓'}], 'wms.stockout.Sales.querySalesGoodsGather': [{'spec_no': 'A1', 'goods_name': '杯子', 'num': 3}],
            'wms.stockout.Sales.fetchBatchPickedStockoutOrder': {'json_value': '[11]'}, 'setting.WarehousePosition.getZoneListByTypes': [{'id': 8, 'name': 'A区'}]}}",
            "open StockSalesQueryWindow", "wait 200", "check #stock_sales_list > tr[rec_id]", "click #btn_stock_goods_gather", "dump #tradegoods_gather", "close",
            "set [qp=warehouse_id] 3", "click #mnu_batch_picked", "dump #need_batch_lack_pick_count", "set #zone_id 8", "click #btn_save", "quit");
        Assert.Contains("OPEN SalesQueryGoodsStockWindow modal\nCALL wms.stockout.Sales.querySalesGoodsGather [null,\"[11,12]\"]", output);
        Assert.Contains("td[field=spec_no] \"A1\"", output);
        Assert.Contains("CALL wms.stockout.Sales.fetchBatchPickedStockoutOrder [\"[11,12]\",3]\nOPEN BatchLackPickWindow modal\nCALL setting.WarehousePosition.getZoneListByTypes [3,\"[2,3,6]\"]", output);
        // The count shown is the number of ids the service returned, 1, not the two stock-outs
        // checked.
        Assert.Contains("#need_batch_lack_pick_count[readonly] = 1", output);
        // Saving sends only id 11, with warehouse 3 and the chosen zone 8, and the completion
        // alert follows.
        Assert.Contains("CLOSE BatchLackPickWindow 1\nCALL wms.stockout.SalesPick.fetchBatchLackStockoutOrderPicked [\"[11]\",3,8]\nALERT 批量补拣完成", output);
    }

    [Fact]
    public void AWavesUnsortedGoodsAreSummedFromWhatItsOrdersStillNeed()
    {
        // Wave BC7 has picked_num 3, spread over two orders that need spec 501 twice and once. The
        // first click on the unsorted button comes before any scan. Scanning BC7 then loads the
        // wave, and scanning barcode B501 sorts one unit of spec 501 before the button is clicked
        // again.
        var output = Run(@"{'calls': {'wms.stockout.Sales.startSortAndFetch': {'json_value': '{`pick_id`: 7, `picked_num`: 3, `pick_status`: 35, `pick_no`: `BC7`, `sort_progress_list`: [], `order_list`: ["
            + "{`stockout_id`: 21, `logistics_id`: 5, `block_reason`: 0, `no_need_sort`: 0, `wms_behaviour_mask`: 0, `is_consign`: 0, `picklist_seq`: 1, `consign_status`: 0, `has_invoice`: 0, `goods_list`: [{`spec_id`: 501, `num`: 2}]},"
            + "{`stockout_id`: 22, `logistics_id`: 5, `block_reason`: 0, `no_need_sort`: 0, `wms_behaviour_mask`: 0, `is_consign`: 0, `picklist_seq`: 2, `consign_status`: 0, `has_invoice`: 0, `goods_list`: [{`spec_id`: 501, `num`: 1}]}]}'},"
            + @"'wms.stockout.Sales.queryGoodsInfoByPickId': [{'rec_id': 501, 'goods_name': '杯子', 'spec_name': '红', 'num': 3}], 'goods.Barcode.scan [`B501`]': [{'target_id': 501, 'type': 1, 'sn_type': 0}],
            'wms.stockout.Sales.getUnsortGoodsInfo': [{'spec_no': 'A501', 'goods_name': '杯子', 'num': 2}]}}",
            "open StockSalesSortWindow", "click #btn_unsort_goods", "set #edt_picklist_no BC7", "click #btn_confirm", "set #edt_picklist_no B501", "click #btn_confirm",
            "click #btn_unsort_goods", "dump #unsort_goods_list", "quit");
        // Nothing is summed before a wave is scanned; one of the three picked is sorted, two are left.
        Assert.Equal(1, HostRunner.Count(output, "OPEN StockSalesUnSortWindow"));
        // The request holds spec 501 with num 2 sent as a decimal, defect false, and the wave's
        // pick_id 7.
        Assert.Contains("OPEN StockSalesUnSortWindow modal\nCALL wms.stockout.Sales.getUnsortGoodsInfo [\"[{\\\"spec_id\\\":501,\\\"defect\\\":false,\\\"num\\\":2.0}]\",7]", output);
        Assert.Contains("td[field=spec_no] \"A501\"", output);
    }

    [Fact]
    public void OfflineLogisticsSyncAsksFirstAndListsTheResults()
    {
        // The local config sets the first-open menu flag to 0, and the sync service is canned with
        // one failed line, for CK12. The first sync click has nothing checked and is refused. With
        // both rows checked, the reminder is cancelled once, which sends nothing. The third time,
        // #offline_alert is ticked before OK.
        var output = Run(@"{'local': {'config': [{'key': 'stock_sales_first_open_changed_menu_bar', 'value': '0'}]}, 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},
            'setting.Warehouse.mine': [{'id': 1, 'name': '仓A'}], 'wms.stockout.Sales.query': [{'rec_id': 11, 'stockout_no': 'CK11'}, {'rec_id': 12, 'stockout_no': 'CK12'}],
            'sales.LogisticsSync.logisticsSyncForOffline': [{'trade_no': 'T12', 'tid': 'P12', 'logistics_no': 'L12', 'stockout_no': 'CK12', 'message': '单号重复'}]}}",
            "open StockSalesPrintWindow", "wait 200", "click #mnu_pre_sync_logistic_offline", "check #trade_list>tr[rec_id=11]", "check #trade_list>tr[rec_id=12]",
            "click #mnu_pre_sync_logistic_offline", "click #btn_cancle", "click #mnu_pre_sync_logistic_offline", "click #offline_alert", "click #btn_ok",
            "dump #sync_offline_list", "quit");
        Assert.Contains("ALERT 请选择线下预同步物流的出库订单", output);
        // Cancelling closes the reminder with result 2, and the next script step follows with no
        // sync call between.
        Assert.Contains("CLOSE SalesLogisticsSyncOfflineAlertWindow 2\n> click", output);
        // Ticking the box stores the no_alert setting. OK then closes the reminder with 1, sends
        // both ids to the sync, and opens the result list.
        Assert.Contains("CALL setting.SysSetting.setNoSaveLog [\"logistics_sync_offline_alert\",\"no_alert\",\"system\"]\nCLOSE SalesLogisticsSyncOfflineAlertWindow 1\n"
            + "CALL sales.LogisticsSync.logisticsSyncForOffline [\"[11,12]\"]\nOPEN SalesLogisticsSyncOfflineWindow modal", output);
        // Only the confirmed attempt reaches the sync service, so the name appears once in the
        // whole transcript.
        Assert.Equal(1, HostRunner.Count(output, "logisticsSyncForOffline"));
        Assert.Contains("td[field=message] \"单号重复\"", output);
    }

    [Fact]
    public void EachScannerPacksForItsOperatorStopsAfterAFailureUntilUnblockedAndIsRebound()
    {
        // One stored scanner device, 枪1, is bound to operator 3. The unblock code is OK9 and the
        // rebinding instruction barcode is BIND. Only SF2 is canned to fail. The script first
        // tries to add the same device again, then scans SF1, SF2, SF3, OK9, BIND, E2 and SF4.
        var output = Run(@"{'local': {'config': [{'key': 'stock_sales_multiple_consign_scaners', 'value': '[{`device`: `scanner`, `scaner`: `枪1`, `operator`: 3}]'}]},
            'calls': {'setting.SysSetting.get [`stock_sales_pack_consign_unblock_code`]': {'value': 'OK9'}, 'setting.SysSetting.get [`stockout_package_start_barcode_instruction`]': {'value': 'BIND'},
            'setting.Employee.getByRole': [{'employee_no': 'E1', 'employee_id': '3'}, {'employee_no': 'E2', 'employee_id': '4'}], 'setting.Employee.allPerson': [{'id': 3, 'name': 'amy'}, {'id': 4, 'name': 'bob'}],
            'wms.stockout.Sales.packAndConsign [`SF2`,3,0]': {'error': '订单已发货', 'code': 1}}}",
            "open StockSalesMultipleConsignWindow", "click #btn_add", "scan X1", "close", "scan SF1", "scan SF2", "scan SF3", "scan OK9", "scan BIND", "scan E2", "scan SF4", "dump #barcode_scaner_list", "quit");
        // The one scanner there is already listed, so the add dialog refuses it.
        Assert.Contains("OPEN StockSalesChooseBarcodeScanerWindow modal\n> scan X1\nALERT 该扫码枪设备已添加", output);
        Assert.Contains("CALL wms.stockout.Sales.packAndConsign [\"SF1\",3,0]", output);
        // The failure is spoken aloud with the bound operator's name, the scanner name and the
        // service's error text.
        Assert.Contains("CALL wms.stockout.Sales.packAndConsign [\"SF2\",3,0]\nHOST TTS.SpeakImpl [\"0\",\"操作员:amy,扫码枪:枪1,订单已发货,请检查\"]", output);
        // After the failure, SF3 is never sent; the voice only says the scanner had an error. The
        // unblock code OK9 prints nothing of its own.
        Assert.Contains("> scan SF3\nHOST TTS.SpeakImpl [\"0\",\"枪1,上次出错\"]\n> scan OK9\n>", output);
        // BIND followed by the employee number E2 rebinds the scanner to employee_id 4, so SF4
        // goes out for operator 4.
        Assert.Contains("HOST TTS.SpeakImpl [\"0\",\"扫码枪枪1已绑定操作员bob\"]\n> scan SF4\nCALL wms.stockout.Sales.packAndConsign [\"SF4\",4,0]", output);
        // There are three sends in all: SF1, SF2 and SF4.
        Assert.Equal(3, HostRunner.Count(output, "packAndConsign"));
        Assert.Contains("tr[device=scanner][online]", output);
        // The count of 2 covers the successful SF1 and SF4 and leaves out the failed SF2. The
        // row's message shows the last scan.
        Assert.Contains("td[field=count] \"2\"\n      td[field=message] \"单号:SF4, 成功\"", output);
    }
}
