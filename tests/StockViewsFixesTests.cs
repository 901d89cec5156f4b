/*
 * Checks stock windows whose view elements must match what their code reads and writes. These
 * include the warning counters and filters on the goods stock query, table headers that survive a
 * clear and a bind, the QC record dates, the rows saved by the position count dialogs and a new
 * batch's count. These tests assert on a newline followed by ERROR, so only a transcript line that
 * begins with ERROR fails them.
 */
using Xunit;

// Stock screens whose views now hold what their classes read: the goods stock query's warning row, list headers
// that binds and clears keep, the QC record's dates, the position count dialogs' rows and a new batch's count.
public class StockViewsFixesTests
{
    [Fact]
    public void TheStockWarningRowShowsItsCountsAndAClickedItemFiltersTheList()
    {
        // The warning reply gives one count per item, and the settings batch gives the return rate
        // thresholds. Each click on an item sends that item's own stock_goods_warning code.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.StockSpec.queryStockGoodsWarning': {'json_value': '{`presale_shortage_num`:4,`inventory_backlog_num`:5,`sell_out_num`:6,`class_return_rate_red`:7,`class_return_rate_alert`:8,`overtime_sku_count`:9,`overtime_and_lack_sku_count`:3}'},
            'setting.SysSetting.getBatch': {'json_value': '{`refresh_stat_goods_class_return_rate_alarm_red_rate`:`30`,`refresh_stat_goods_class_return_rate_alarm_alert_rate`:`20`}'},
            'wms.StockSpec.queryStockGoodsForSku': [{'rec_id': 1, 'spec_no': 'S1'}, {'rec_id': 2, 'spec_no': 'S2'}]}}"),
            "open StockGoodsQueryWindow", "wait 50", "click #ysqh", "click #kcjy", "click #thl", "click #cqdd", "click #sq", "dump #dashboards", "dump #total_count", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The code an item sends is fixed per item and is unrelated to the counts shown. #sq sends
        // 3, while #sq_num shows 6, the sell_out_num in the reply.
        Assert.Contains("> click #sq\nCALL wms.StockSpec.queryStockGoodsForSku [\"{\\\"stock_goods_warning\\\":\\\"3\\\"}\"]", output);
        Assert.Contains("> click #cqdd\nCALL wms.StockSpec.queryStockGoodsForSku [\"{\\\"stock_goods_warning\\\":\\\"6\\\"}\"]", output);
        Assert.Contains("span#sq_num \"6\"", output);
        // The threshold spans show the settings values 30 and 20, not the warning reply's counts.
        Assert.Contains("span#thl_red_rate \"30\"", output);
        Assert.Contains("span#thl_alert_rate \"20\"", output);
        Assert.Contains("span#cc_lack_num \"3\"", output);
        // The total matches the two rows returned by the last query.
        Assert.Contains("#total_count = 2", output);
    }

    [Fact]
    public void TheReprintListKeepsItsHeaderAfterAClearAndAHeadedListKeepsItsHeaderAfterABind()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.PerformPacking.query': [{'rec_id': 1, 'spec_no': 'S1', 'num': 2, 'created': '2026-12-01', 'goods_id': 7}]}}"),
            "open StockSalesReprintWindow", "click #btn_confirm", "dump #pick_order_detail_list", "open PerformPackingDetailWindows", "dump #packing_detail_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // After the confirm empties the reprint list, its header row with the order number column
        // is still present.
        Assert.Contains("[total_count=#total_detail_count]\n    tr.header\n      th[field=order_no] \"出库单号\"", output);
        Assert.Contains("table#packing_detail_list[fixedrows=1]\n    tr.header\n      th[field=spec_no] \"商家编码\"", output);
        // The packing row ends with its created cell, and goods_id from the reply gets no cell, so
        // only the header's fields are rendered from the row.
        Assert.Contains("      td[field=created] \"2026-12-01\"\n> quit", output);
        Assert.DoesNotContain("td[field=goods_id]", output);
    }

    [Fact]
    public void AQcRecordSearchSendsTheTypedDates()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.StockPd.queryQcRecord': [{'rec_id': 1}, {'rec_id': 2}], 'wms.StockPd.queryQcRecordSum': [{'sum_goods_num2': 5}]}}"),
            "open StockQcRecordWindow", "set #ct_from 2026-12-01", "set #ct_to 2026-12-03", "click #btn_search", "click #total_click", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The list query and the sum query both send the same two typed dates.
        Assert.Contains("> click #btn_search\nCALL wms.StockPd.queryQcRecord [\"{\\\"ct_from\\\":\\\"2026-12-01\\\",\\\"ct_to\\\":\\\"2026-12-03\\\"}\"]", output);
        Assert.Contains("CALL wms.StockPd.queryQcRecordSum [\"{\\\"ct_from\\\":\\\"2026-12-01\\\",\\\"ct_to\\\":\\\"2026-12-03\\\"}\"]", output);
    }

    [Fact]
    public void ThePositionCountDialogOpensAddsAScannedGoodAndSavesTheCounts()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'wms.StockSpec.getDetailByPositionAdapter': [{'rec_id': 11, 'spec_id': 51, 'spec_no': 'S51', 'stock_num': 3, 'new_num': 2, 'batch_id': 0, 'expire_date': '0000-00-00', 'production_date': '0000-00-00', 'defect': 0}],
            'goods.Barcode.scan': [{'target_id': 52, 'is_suite': 0, 'type': 1, 'sn_type': 0, 'target_num': 1}],
            'wms.StockPd.getSpecPdOrderAdapter': {'spec_id': 52, 'spec_no': 'S52', 'batch_id': 0, 'expire_date': '0000-00-00', 'defect': 0}}}"),
            "open StockFastPosCheckWindow {'PositionId': 3, 'PositionNo': 'A-1', 'WarehouseId': 2}".Replace('\'', '"'),
            "set #edt_barcode 690", "click #btn_barcode", "set #edt_barcode 690", "click #btn_barcode", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The barcode is scanned twice but the spec is looked up once; the second scan adds to the
        // row the first one made. Spec 52 is therefore saved with new_num 2, beside spec 51's
        // loaded new_num of 2.
        Assert.Equal(1, HostRunner.Count(output, "CALL wms.StockPd.getSpecPdOrderAdapter [52]"));
        // The header carries the position and warehouse from the open arguments. Each row's fields
        // are sent as strings.
        Assert.Contains("CALL wms.StockPd.makeQcMoveOrder [\"{\\\"position_id\\\":3,\\\"warehouse_id\\\":2,\\\"remark\\\":\\\"\\\",\\\"is_batch_expire\\\":true,\\\"mask\\\":1}\",\"[{\\\"new_num\\\":\\\"2\\\",\\\"defect\\\":\\\"0\\\",\\\"expire_date\\\":\\\"0000-00-00\\\",\\\"spec_id\\\":\\\"51\\\",\\\"batch_id\\\":\\\"0\\\"},"
            + "{\\\"new_num\\\":\\\"2\\\",\\\"defect\\\":\\\"0\\\",\\\"expire_date\\\":\\\"0000-00-00\\\",\\\"spec_id\\\":\\\"52\\\",\\\"batch_id\\\":\\\"0\\\"}]\",1,0]", output);
        // A successful save alerts and then closes the dialog.
        Assert.Contains("ALERT 清点完成\nCLOSE StockFastPosCheckWindow", output);
    }

    [Fact]
    public void ANewBatchSendsItsTypedCount()
    {
        var output = HostRunner.Run("{}", "open StockBatchNewWindow 0", "set [field=batch_no] B9", "set [field=num] 3", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Dates left blank go as the zero date string and is_disabled as false, next to the typed
        // num.
        Assert.Contains("CALL wms.GoodsBatch.insert [\"{\\\"batch_no\\\":\\\"B9\\\",\\\"production_date\\\":\\\"0000-00-00\\\",\\\"expire_date\\\":\\\"0000-00-00\\\",\\\"remark\\\":\\\"\\\",\\\"is_disabled\\\":false,\\\"num\\\":\\\"3\\\"}\"]", output);
    }

    [Fact]
    public void ACountedBatchPositionRowIsTotalledAndSavedWithItsScannedCount()
    {
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'goods.Barcode.scan': [{'target_id': 52, 'is_suite': 0, 'type': 1, 'sn_type': 0, 'target_num': 1}],
            'wms.StockSpec.getDetailBySpecAdapter': [{'spec_id': 52, 'spec_no': 'S52', 'position_id': 9, 'position_no': 'A-9', 'batch_id': 0, 'expire_date': '0000-00-00', 'defect': 0, 'stock_num': 4, 'new_num': '', 'error_message': ''}]}}"),
            "open StockBatchPositionCheckWindow", "set #edt_barcode 690", "click #btn_barcode", "set #goods_list>tr:not(.header)>td[field=new_num] 5",
            "set #edt_barcode 690", "click #btn_barcode", "dump #goods_count", "click #save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Typing 5 into the counted row and scanning once more gives 6: the scan's target_num of 1
        // is added to the typed value.
        Assert.Contains("#goods_count = 6", output);
        // The saved row carries the total of 6 and position 9 from the spec lookup. The header
        // JSON is empty.
        Assert.Contains("CALL wms.StockPd.makeBatchQcMoveOrder [\"{}\",\"[{\\\"defect\\\":\\\"0\\\",\\\"new_num\\\":\\\"6\\\",\\\"expire_date\\\":\\\"0000-00-00\\\",\\\"spec_id\\\":\\\"52\\\",\\\"position_id\\\":\\\"9\\\",\\\"batch_id\\\":\\\"0\\\"}]\",1]", output);
    }
}
