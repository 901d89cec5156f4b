/*
 * Runs the shop interfere code, stock sync, merge and split, SMS, paid-rule, rule-set, virtual
 * warehouse, receiver-area and picker windows against stubs built with HostRunner.Json and
 * scripted commands. Assertions read the returned transcript. Several tests save through a chain
 * of refused attempts, each filling one more field until the service call is finally made or never
 * comes. Bit masks, value caps and per-row payloads are checked by the exact arguments of the
 * resulting CALL lines.
 */
using Xunit;

// setting/strategy, fourth part: shop interfere codes, stock sync strategies and their warehouse percentages.
public class StrategyTests4
{

    [Fact]
    public void ShopInterfereCodesShowTheStoredCodesAndSaveOnlyTheFilledOnes()
    {
        // Shop 5 has stored code JD. Shop 3 gets 12A and shop 5 is cleared before save.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.all': [{'shop_id': 3, 'shop_name': '淘宝店'}, {'shop_id': 5, 'shop_name': '京东店'}],
            'setting.SysSetting.get [\'shop_interfere_code\']': {'value': '{\'5\': \'JD\'}'}}}"),
            "open ShopInterfereCodeWindow", "dump #shop_interfere_list>tr[shop_id=5]>td>edit",
            "set #shop_interfere_list>tr[shop_id=3]>td>edit 12A", "set #shop_interfere_list>tr[shop_id=5]>td>edit", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("edit[type=text] \"JD\"", output);
        // Cleared codes are dropped, so the saved object keeps only shop 3.
        Assert.Contains("CALL setting.SysSetting.set [\"shop_interfere_code\",\"{\\\"3\\\":\\\"12A\\\"}\",\"system\"]", output);
        Assert.Contains("ALERT 保存成功", output);
    }

    [Fact]
    public void StockSyncStrategyRefusesMissingShopWarehouseAndBadStockRangeThenInsertsWithItsFlags()
    {
        // Four saves are tried in turn: without a shop, without a warehouse, with min 5 equal to
        // max 5, and then with max 0 and stocks 1 and 20 clicked.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasRight': {'json_value': 'true'},
            'setting.strategy.StockSyncRule.query': [{'rec_id': 11, 'rule_no': 'R1'}],
            'setting.Shop.getShopList': [{'id': 3, 'name': '淘宝店'}], 'setting.Warehouse.getWarehouseList': [{'id': 1, 'name': '主仓'}]}}"),
            "open StockSynStrategyWindow 1", "click #btn_add", "set [field=rule_no] R9", "click #btn_save", "set #sel_shop 3", "click #btn_save",
            "set #sel_warehouse 1", "set [field=min_stock] 5", "set [field=max_stock] 5", "click #btn_save",
            "set [field=max_stock] 0", "click [stock=1]", "click [stock=20]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 店铺不能为空！", output);
        Assert.Contains("ALERT 仓库不能为空！", output);
        Assert.Contains("ALERT 最小库存值不能大于或等于最大库存", output);
        // Stock 1 checked gives bit 0; stock 20 unchecked adds bit 19 (0x80000).
        Assert.Contains("CALL setting.strategy.StockSyncRule.insert [\"{\\\"rule_no\\\":\\\"R9\\\",\\\"rule_name\\\":\\\"\\\",\\\"stock_flag\\\":524289,\\\"shop_list\\\":[3]", output);
        // Rules of type 1 are queried on open and again after the insert.
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.strategy.StockSyncRule.query [\"{\\\"type\\\":1}\"]"));
        Assert.Contains("ALERT 添加后的策略一定要点击[应用到平台货品]功能才可生效", output);
    }

    [Fact]
    public void StockSyncRuleLoadsItsFlagsAndWarehousePercentsRefuseOutOfRange()
    {
        // stock_flag 524292 is 0x80004, bits 2 and 19. The warehouse percent is 100 and the
        // virtual warehouse percent is 250.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.EmployeeRights.hasRight': {'json_value': 'true'},
            'setting.strategy.StockSyncRule.query': [{'rec_id': 11, 'rule_no': 'R1'}],
            'setting.strategy.StockSyncRule.get': {'rule_no': 'R1', 'stock_flag': 524292},
            'setting.strategy.VirtualWarehouse.getStockSyncPercentWarehouse': [{'warehouse_id': 1, 'warehouse_name': '主仓', 'percent': 100}],
            'setting.strategy.VirtualWarehouse.getStockSyncPercentVirtualWarehouse': [{'virtual_warehouse_id': 2, 'virtual_warehouse_name': '虚仓', 'percent': 250}]}}"),
            "open StockSynStrategyWindow 1", "check #rule_list>tr[rec_id=11]", "click #btn_modify", "dump #condition", "close",
            "click #btn_warehouse_percent", "click #btn_save", "set #virtual_warehouse_list>tr>td[field=percent] 150", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.StockSyncRule.get [11]", output);
        // Bit 2 checks stock 3, while bit 19 leaves stock 20 unchecked.
        Assert.Contains("widget[type=checkbox][stock=3] = true {checked}", output);
        Assert.Contains("widget[type=checkbox][stock=20] = false", output);
        // Only the 250 is out of range, and once it is changed to 150 the save goes through.
        Assert.Equal(1, HostRunner.Count(output, "ALERT 比例需大于0小于200"));
        // The arguments are 1, the selected rule 11, and the warehouse and virtual warehouse
        // percents as targetid/value lists.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.saveStockSyncPercent [1,11,\"[{\\\"targetid\\\":1,\\\"value\\\":100}]\",\"[{\\\"targetid\\\":2,\\\"value\\\":150}]\"]", output);
    }

    [Fact]
    public void MergeAndSplitRulesCapTheirCountsAndAskBeforeEarliestTradeWithLatestPay()
    {
        // The merge window gets max count 300, an unpaid warning of 5000 minutes, and trade time
        // source 2 with pay time source 0. The first save meets a queued "no" and the second
        // saves. The split window then gets 500.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'sales_merge_max_count\': \'50\', \'order_check_warn_has_unmerge_range\': \'1\', \'order_check_warn_unpay_min\': \'60\'}'}}}"),
            "open TradeMergeRuleWindow", "dump #unpay_min", "set [key=sales_merge_max_count] 300", "set [key=order_check_warn_unpay_min] 5000",
            "set [key=sales_merge_trade_time_source] 2", "set [key=sales_merge_pay_time_source] 0", "answer no", "click #btn_save", "click #btn_save",
            "open TradeSplitRuleWindow", "set [key=sales_split_goods_max_num_offline] 500", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("div#unpay_min (display:none)", output);
        // The limit is 4320 minutes, which is 3 × 24 × 60, and the 5000 typed is refused.
        Assert.Contains("ALERT 标记未付款的同名未合并的时间最多为4320分钟(3天)", output);
        // The time-source confirm is raised on both saves, and only the second save goes ahead.
        Assert.Equal(2, HostRunner.Count(output, "CONFIRM 确认合并订单的下单时间取最早,付款时间取最晚?"));
        // The 300 typed is saved as "200".
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.SysSetting.set [\"sales_merge_max_count\",\"200\",\"system\"]"));
        // After the refused 5000, the stored 60 is what gets saved.
        Assert.Contains("CALL setting.SysSetting.set [\"order_check_warn_unpay_min\",\"60\",\"system\"]", output);
        // The 500 typed for offline split is saved as "400".
        Assert.Contains("CALL setting.SysSetting.set [\"sales_split_goods_max_num_offline\",\"400\",\"system\"]", output);
    }

    [Fact]
    public void SmsSignatureNeedsAPurposeForAShopAndTemplatesAppendPlaceholders()
    {
        // Signature 4 is saved first with an empty purpose for shop 3, then switched to shop -1
        // with a placeholder appended. A template for shop 1 is then saved with a title and a
        // placeholder.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.SmsRule.getSignature': {'shop_id': 3, 'title': 'T', 'signature_purpose': 'P', 'content': 'c'},
            'setting.Shop.getShopList': [{'id': 3, 'name': '店A'}, {'id': -1, 'name': '通用'}]}}"),
            "open SignatureEditWindow 4", "set [field=signature_purpose]", "click #btn_save", "set [field=shop_id] -1", "dump #signature_purpose_div",
            "click #options>btn", "click #btn_save",
            "open TemplateEditWindow", "set [field=apply_shop] 1", "dump #template_use_scence_div", "set [field=title] T1", "click #options>btn", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 签名用途不能为空", output);
        // Shop -1 hides the purpose field.
        Assert.Contains("div#signature_purpose_div (display:none)", output);
        // With shop -1 the empty purpose is accepted, and the clicked placeholder is appended to
        // content c.
        Assert.Contains("CALL setting.strategy.SmsRule.updateSingature [4,\"{\\\"shop_id\\\":-1,\\\"title\\\":\\\"T\\\",\\\"signature_purpose\\\":\\\"\\\",\\\"signature_source\\\":\\\"\\\",\\\"content\\\":\\\"c{.\\\\u5e97\\\\u94fa\\\\u540d\\\\u79f0.}\\\"}\"]", output);
        Assert.Contains("div#template_use_scence_div (display:block)", output);
        Assert.Contains("CALL setting.strategy.SmsRule.insertTemplate [\"{\\\"title\\\":\\\"T1\\\",\\\"type\\\":0,\\\"display_name\\\":\\\"\\\",\\\"apply_shop\\\":1,", output);
    }

    [Fact]
    public void ShopPaidRulesRefuseAReversedRangeThenApplyTheSelectedRuleToAllShops()
    {
        // Row 7 holds 10 to 20 with comparator 5, and row 8 holds 5 with comparator 0.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.ShopPaidRule.query': [{'rec_id': 7, 'shop_id': 3, 'shop_name': '店A', 'comparator': 5, 'amount1': '10', 'amount2': '20'},
            {'rec_id': 8, 'shop_id': 4, 'shop_name': '店B', 'comparator': 0, 'amount1': '5', 'amount2': ''}]}}"),
            "open ShopPaidRuleWindow", "set #shop_paid_rule_list>tr[rec_id=7]>td>[field=amount2] 5", "click #btn_save",
            "set #shop_paid_rule_list>tr[rec_id=7]>td>[field=amount2] 30", "click #btn_apply_selected", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Setting 20 down to 5 puts the upper amount below 10, and the alert names the row's shop.
        Assert.Contains("ALERT 店铺[店A]金额设置有误", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.ShopPaidRule.save"));
        // Apply-selected copies row 7's comparator and amounts onto row 8. Both rows go in the
        // middle argument with amounts as numbers.
        Assert.Contains("CALL setting.strategy.ShopPaidRule.save [\"[]\",\"[{\\\"rec_id\\\":7,\\\"shop_id\\\":3,\\\"comparator\\\":5,\\\"amount1\\\":10.0,\\\"amount2\\\":30.0},{\\\"rec_id\\\":8,\\\"shop_id\\\":4,\\\"comparator\\\":5,\\\"amount1\\\":10.0,\\\"amount2\\\":30.0}]\",\"[]\"]", output);
    }

    [Fact]
    public void StrategyRuleSetsRefuseAnEmptyNameAndSaveOnlyChangedRows()
    {
        // A blank new row is saved, then the existing name is cleared, then it is renamed S2. Only
        // the last save is sent.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.StrategyPolicy.getRuleSetList': [{'rec_id': 2, 'set_name': 'S1', 'type': 0}]}}"),
            "open StrategyPolicyRuleSetWindow", "click #btn_new", "click #btn_save", "set #rule_set_list>tr[rec_id=2]>td>[field=set_name]", "click #btn_save",
            "set #rule_set_list>tr[rec_id=2]>td>[field=set_name] S2", "click #btn_save", "quit");
        // Only lines starting with ERROR count as failures here.
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 无修改", output);
        Assert.Contains("ALERT 策略名不能为空", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.strategy.StrategyPolicy.saveRuleSet"));
        // The row is sent as id, name and type rather than rec_id and set_name.
        Assert.Contains("CALL setting.strategy.StrategyPolicy.saveRuleSet [\"[{\\\"id\\\":2,\\\"name\\\":\\\"S2\\\",\\\"type\\\":0}]\"]", output);
    }

    [Fact]
    public void VirtualWarehouseSpecsAreDeletedBySelectionAndAddedWithAWarehouse()
    {
        // Delete is tried without and then with row 4 checked. Adding spec 9 is tried first with
        // no goods and then with no warehouse before virtual warehouse 2 is chosen.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.VirtualWarehouse.warehouseSpecQuery': [{'rec_id': 4, 'spec_no': 'S1'}],
            'setting.strategy.VirtualWarehouse.virtualWarehouseSpecDelete': {'json_value': '1'}, 'goods.GoodsSpec.batchQuery': [{'rec_id': 9, 'spec_no': 'G9'}],
            'goods.GoodsSpec.getAdapter': [{'spec_id': 9, 'spec_no': 'G9'}], 'setting.strategy.VirtualWarehouse.getVirtualWarehouseList': [{'id': 2, 'name': '虚仓'}]}}"),
            "open VirtualWarehouseSpecWindow", "click #btn_del_spec", "check #spec_list>tr[rec_id=4]", "click #btn_del_spec",
            "click #btn_add_spec", "click #btn_save", "check #goods_list>tr[rec_id=9]", "dblclick #goods_list>tr[rec_id=9]", "click #btn_save",
            "set #virtual_warehouse_id 2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要删除的货品", output);
        // The deleted count in the alert comes from the service reply, 1.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.virtualWarehouseSpecDelete [\"[4]\"]\nALERT 删除成功，已删除1条记录", output);
        Assert.Contains("ALERT 请选择货品", output);
        Assert.Contains("ALERT 请选择仓库", output);
        // The add goes with warehouse 2 and spec ids, and the picker then closes with result 1.
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.virtualWarehouseSpecAdd [2,\"[9]\"]\nCLOSE VirtualWarehouseSpecSelectWindow 1\nALERT 添加成功", output);
    }

    [Fact]
    public void VirtualWarehouseCostShowsTheCostLogOfTheChosenGoods()
    {
        // Checking and clicking goods row 5 loads its cost log.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.VirtualWarehouse.queryGoodsCost': [{'rec_id': 5, 'spec_no': 'C5'}]}}"),
            "open VirtualWarehouseSpecCostWindow", "check #all_goods_list>tr[rec_id=5]", "click #all_goods_list>tr[rec_id=5]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.orderLog [5,4]", output);
    }

    [Fact]
    public void ReceiverAreasShowTheSavedProvincesFromTheLocalAreaTables()
    {
        // Provinces and cities come from the local tables, and the level call marks province 1 at
        // level 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'local': {'province': [{'province_id': 1, 'name': '浙江'}, {'province_id': 2, 'name': '江苏'}],
            'city': [{'city_id': 11, 'name': '杭州', 'province_id': 1}]},
            'calls': {'setting.strategy.TradeReceiverAreaHandle.getLevel': [{'province_id': 1, 'city_id': 0, 'level': 1}]}}"),
            "open TradeReceiverAreaWindow", "dump #area_tree", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.TradeReceiverAreaHandle.getLevel [1]", output);
        // Saved province 1 is checked along with its city 11.
        Assert.Contains("option[value=1][level=1][p] {checked,collapsed} \"浙江\"\n        option[value=11][level=2] {checked,collapsed} \"杭州\"", output);
        // Province 2 has no saved level and stays unchecked.
        Assert.Contains("option[value=2][level=1] {collapsed} \"江苏\"", output);
        Assert.Contains("ALERT 保存成功", output);
    }

    [Fact]
    public void ShopSkuPaidRulesCheckShopTimesAndDetailsBeforeSaving()
    {
        // The selector addresses the unsaved row, which has no rec_id.
        const string row = "set #shop_sku_paid_rule_list>tr:not([rec_id])>td>";
        // Each save fills one more field: shop, start time, start after end, then a valid range
        // with no details. Adding while unsaved is refused.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Shop.getShopList': [{'id': 1, 'name': '店A'}]}}"),
            "open ShopSkuPaidRuleWindow", "click #btn_add", "click #btn_save", row + "[field=shop_list] 1", "click #btn_save",
            row + "[field=start_time] 2026-05-01 00:00:00", row + "[field=end_time] 2026-04-01 00:00:00", "click #btn_save",
            row + "[field=end_time] 2026-06-01 00:00:00", "click #btn_save", "click #btn_add", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择店铺", output);
        Assert.Contains("ALERT 请填写开始时间", output);
        Assert.Contains("ALERT 开始时间不能晚于结束时间", output);
        Assert.Contains("ALERT 策略明细不能为空", output);
        Assert.Contains("ALERT 请先保存修改", output);
        // No attempt passes every check, so nothing is saved.
        Assert.DoesNotContain("CALL setting.strategy.ShopSkuPaidRule.save", output);
    }

    [Fact]
    public void VirtualGoodsSpecPickerSearchesTheVirtualWarehousesStockByModeAndRefusesAnEmptyPick()
    {
        // The window opens for virtual warehouse 2, saves with nothing picked, and then searches
        // in mode 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.VirtualWarehouse.getWarehouseColumnList': [{'warehouse_id': 1, 'name': '主仓'}]}}"),
            "open VirtualGoodsSpecSelectWindow {\"Multiple\": true, \"WithNumber\": true, \"virtualWarehouseId\": 2}", "click #btn_save",
            "set #select_mode 2", "click #btn_search", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.getWarehouseColumnList [2]", output);
        // On open the specs of the warehouses returned for 2 are searched, with warehouse_id 0.
        Assert.Contains("CALL sales.TradeQuery.querySpecByWarehouseIds [\"{\\\"warehouse_ids\\\":[1],\\\"warehouse_id\\\":0}\"]", output);
        Assert.Contains("ALERT 请选择货品", output);
        // The mode-2 search asks stock of warehouse 1 and leaves out defect stock.
        Assert.Contains("CALL wms.StockSpec.query [\"{\\\"defect\\\":false,\\\"warehouse_id\\\":1}\"]", output);
    }

    [Fact]
    public void VirtualGoodsSpecPickerInModeTwoAddsEachCheckedSpec()
    {
        // Both stock rows are checked and then added through the mode-2 menu.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.strategy.VirtualWarehouse.getWarehouseColumnList': [{'warehouse_id': 1, 'name': '主仓'}],
            'wms.StockSpec.query': [{'rec_id': 11, 'spec_id': 11, 'spec_no': 'A1', 'goods_name': '甲', 'warehouse_id': 1, 'defect': 0},
                                    {'rec_id': 12, 'spec_id': 12, 'spec_no': 'B2', 'goods_name': '乙', 'warehouse_id': 1, 'defect': 0}]}}"),
            "open VirtualGoodsSpecSelectWindow {\"Multiple\": true, \"WithNumber\": true, \"virtualWarehouseId\": 2}",
            "set #select_mode 2", "click #btn_search", "check #goods_list_mode2 > tr[rec_id=11]", "check #goods_list_mode2 > tr[rec_id=12]",
            "click #mnu_select_mode2", "dump #spec_select_list_mode2", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search starts after the dump echo, so the list rows printed earlier cannot match.
        Assert.Contains("A1", output.Substring(output.IndexOf("> dump")));
        Assert.Contains("B2", output.Substring(output.IndexOf("> dump")));
    }
}
