using Xunit;

// Elements that a handler on a job's path reads, as the kind of control the code reads them as.
public class ViewsControlKindsTests
{
    // The order lists (check, query, finance check, exception, import and pre-order lists share the filters):
    // one invoice type chosen sets the invoice category (2 lets it be chosen, another fixes it at 0); several
    // or none reset it; delay type 无 (-1) clears and disables its value box.
    [Fact]
    public void OrderListsInvoiceTypeGatesItsCategoryAndDelayTypeItsValueBox()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.EmployeeRights.hasRight [`other_common_search_condition_query`]': {'json_value': 'false'}, 'setting.SysSetting.getBatch': {'json_value': '{`batch_search_use_page_param`:`0`}'}}}"),
            "open TradeQueryWindow", "click #invoice_type option[value=2]", "set #invoice_category 1", "dump #invoice_category",
            "click #invoice_type option[value=2]", "click #invoice_type option[value=1]", "dump #invoice_category",
            "click #invoice_type option[value=0]", "dump #invoice_category",
            "set #delay_type 0", "set #delay_type_value 3", "dump #delay_type_value", "set #delay_type -1", "dump #delay_type_value", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("select#invoice_category[changed] = 1 {focus}", output);
        Assert.Contains("select#invoice_category[changed] = 0 {disabled}", output);
        Assert.Contains("select#invoice_category[changed] = -1 {disabled}", output);
        Assert.Contains("#delay_type_value[changed] = 3 {focus}", output);
        Assert.Contains("#delay_type_value[changed] =  {disabled}", output);
    }

    // Stock-other orders: the flag select changes the checked orders' flag, after asking.
    [Fact]
    public void StockOtherFlagSelectChangesTheCheckedOrdersFlag()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockother.InQuery.query': [{'rec_id': 3, 'order_no': 'QR3', 'flag_id': 0}],"
            + " 'setting.CommonFlag.queryByClass': [{'id': 4, 'name': '红'}]}}"),
            "open StockOtherInQueryWindow", "set #stock_other_flag 4", "check #order_list>tr[rec_id=3]", "set #stock_other_flag 4", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> set #stock_other_flag 4\nCALL setting.CommonFlag.queryByClass [\"35\"]\nALERT 请选择要修改的订单", output);
        Assert.Contains("CONFIRM 确定要修改标记吗? -> yes\nCALL wms.stockother.In.changeFlag [\"[3]\",4]", output);
    }

    // Repairs: the list's flag select changes the checked repair's flag; handling with 换新 shows and enables the new
    // goods' warehouse, without it the warehouse is disabled.
    [Fact]
    public void RepairFlagSelectAndChangeNewGateTheirActions()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.stockrepair.StockRepairQ.query': [{'rec_id': 6, 'repair_no': 'WX6', 'flag_id': 0}],"
            + " 'setting.CommonFlag.queryByClass': [{'id': 4, 'name': '红'}], 'aftersales.repair.TradeRepairQ.get': {'rec_id': 12, 'repair_no': 'WX12', 'rcv_warehouse_id': 3, 'repair_status': 30}}}"),
            "open StockRepairWindow", "check #repair_order_list>tr[rec_id=6]", "set #repair_flag 4",
            "open RepairHandleWindow {\"repairId\": \"12\"}", "set #change_new 1", "dump #new_warehouse_id", "set #change_new 0", "dump #new_warehouse_id", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 确定要修改标记吗? -> yes\nCALL aftersales.repair.TradeRepair.batchChangeFlag [\"[6]\",4]", output);
        Assert.Contains("> set #change_new 1\n> dump #new_warehouse_id\nWINDOW RepairHandleWindow \"保修处理过程\"\n  select#new_warehouse_id[delay_fill=setting.Warehouse.mine][loaded] = \n", output);
        Assert.Contains("> set #change_new 0\n> dump #new_warehouse_id\nWINDOW RepairHandleWindow \"保修处理过程\"\n  select#new_warehouse_id[delay_fill=setting.Warehouse.mine][loaded] =  {disabled}", output);
    }

    // The call center's listener restarts on the configured port when started and on port 0 when stopped.
    [Fact]
    public void CallListenerStartsOnTheConfiguredPortAndStops()
    {
        var output = HostRunner.Run(HostRunner.Json("{'local': {'config': [{'key': 'cfg_crm_callcenter_port', 'value': '8000'}]}}"),
            "open CallHandleWindow", "set #startup 1", "set #startup 0", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> set #startup 1\nHOST MainWindow.RestartCallCenter [8000]\n> set #startup 0\nHOST MainWindow.RestartCallCenter [0]", output);
    }

    // A new return visit by days hides the visit date and shows the days box.
    [Fact]
    public void NewVisitByDaysShowsTheDaysInsteadOfTheDate()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.UserCfgData.getByCode': {'data': '3,7,15'}, 'setting.SysNoCfg.getSysNO': [{'json_value': '`RV9`'}]}}"),
            "open ReturnVisitQueryWindow", "click #btn_new", "set #date_type 1", "dump #visit_time", "dump #after_time", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#visit_time (display:none)", output);
        Assert.Contains("span#after_time[style=display:none] (display:block)", output);
    }

    // The stock count's loss/gain statistics keep the show-all choice for the next opening.
    [Fact]
    public void StockCountAbnormalKeepsTheShowAllChoice()
    {
        var output = HostRunner.Run("{}", "open StockPdAbnormalWindow", "set #show_all_pd 0", "close", "open StockPdAbnormalWindow", "dump #show_all_pd", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("select#show_all_pd = 0\n", output);
    }

    // The lack-stock gathers show the picture size choice with the pictures and hide it without them.
    [Fact]
    public void LackStockGatherShowsPicturesAndTheirSize()
    {
        var output = HostRunner.Run("{}", "open SalesPrintLackStockWindow {\"tradeIds\":[1],\"type\":1,\"warehouseId\":\"3\"}",
            "set #show_goods_pic 1", "dump #change_pic_size", "set #show_goods_pic 0", "dump #change_pic_size", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> set #show_goods_pic 1\n> dump #change_pic_size\nWINDOW SalesPrintLackStockWindow \"选中出库单缺货货品汇总\"\n  select#change_pic_size[style=display:none] = 40 (display:block)", output);
        Assert.Contains("select#change_pic_size[style=display:none] = 40 (display:none)", output);
    }

    // A performance rule for packers has no pick-list score type.
    [Fact]
    public void PerformanceRuleForPackersDropsThePickListScore()
    {
        var output = HostRunner.Run("{}", "open PerformanceRuleQueryWindow", "click #btn_new",
            "set \"#non_ladder_rule_info #stockout_employee_type select\" 3", "dump #non_ladder_rule_info>#score_type", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("option[value=1] {checked} \"按订单\"\n    option[value=3] \"阶梯\"", output);
    }

    // Custom split: a rule split shows the split mode, a copy split hides it.
    [Fact]
    public void CustomSplitTypeShowsOrHidesTheSplitMode()
    {
        var output = HostRunner.Run("{}", "open TradeAutoSplitWindow {\"TradeIds\":[1]}", "set #split_type 2", "dump #split_mode",
            "set #split_type 1", "dump #split_mode", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> set #split_type 2\n> dump #split_mode\nWINDOW TradeAutoSplitWindow \"单品自定义拆分\"\n  select#split_mode = 1 (display:block)", output);
        Assert.Contains("> set #split_type 1\n> dump #split_mode\nWINDOW TradeAutoSplitWindow \"单品自定义拆分\"\n  select#split_mode = 1 (display:none)", output);
    }

    // Virtual warehouse goods by lock quantity: the quantity typed in a goods row is split over the chosen warehouses
    // by their available stock (20 and 10), and split again when it changes.
    [Fact]
    public void LockQuantityOfAGoodsRowIsSplitOverTheWarehousesByStock()
    {
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.strategy.VirtualWarehouse.getWarehouseColumnList': [{'warehouse_id': 1, 'name': '主仓'}, {'warehouse_id': 2, 'name': '南仓'}],"
            + " 'sales.TradeQuery.querySpecByWarehouseIds': [{'spec_id': 7, 'spec_no': 'A7', 'goods_name': '杯', 'available_num': 30}],"
            + " 'setting.strategy.VirtualWarehouse.queryVirtualStockBySpecIdRows': [{'warehouse_id': 1, 'warehouse_name': '主仓', 'available_num': 20}, {'warehouse_id': 2, 'warehouse_name': '南仓', 'available_num': 10}]}}"),
            "open VirtualGoodsSpecSelectWindow {\"Multiple\": true, \"WithNumber\": true, \"virtualWarehouseId\": 2}", "set #select_mode 1",
            "check #goods_list>tr[data-spec_id=7]", "set \"#goods_list>tr[data-spec_id=7] [field=lock_num]\" 9", "click #mnu_select", "dump #spec_select_list",
            "set \"#goods_list>tr[data-spec_id=7] [field=lock_num]\" 12", "dump #spec_select_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.strategy.VirtualWarehouse.queryVirtualStockBySpecIdRows [\"[1,2]\",7]", output);
        Assert.Contains("\"主仓\"\n      td[field=defect] \"0\"\n      td#num_tmp_out\n        input[type=text]#num_temp[field=goods_num][filter=0~9] = 6\n", output);
        Assert.Contains("\"南仓\"\n      td[field=defect] \"0\"\n      td#num_tmp_out\n        input[type=text]#num_temp[field=goods_num][filter=0~9] = 3\n", output);
        Assert.Contains("[field=goods_num][filter=0~9] = 8\n", output);
        Assert.Contains("[field=goods_num][filter=0~9] = 4\n", output);
    }
}
