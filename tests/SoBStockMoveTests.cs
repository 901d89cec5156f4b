/*
 * Scripts the move-order windows and the windows around them against canned replies, then checks
 * the call transcript. The shared Scan replies make barcode B11 resolve to spec 11, moving from
 * position 3 to position 4. The first two tests reuse these replies; the second turns the target
 * into 3 to make both ends the same. Other tests make a move order from other shelving and drop it
 * when its editor closes. They also validate default positions and capacities, and edit box gauges
 * and goods hidden from replenishment.
 */
using Xunit;

// Stock moves and shelving (stock/move): the move editor and the move list with its check, force check and
// cancel; other shelving that makes a move order; default positions and zones, position capacities, box
// gauges and the goods hidden from replenishment.
public class SoBStockMoveTests
{
    /// <summary>
    /// This is a fragment of a calls object without its braces, so tests splice it in with a comma
    /// after it. Warehouse 1 is the only choice for #warehouse_list.
    /// </summary>
    const string Scan = "'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}], 'goods.Barcode.scan': [{'target_id': 11, 'is_suite': 0, 'type': 1, 'sn_type': 0}],"
        + "'wms.MoveOrder.getSpecForNewOrderAdapter': {'spec_id': 11, 'spec_no': 'S11', 'goods_name': '杯子', 'stock_num': 5, 'unit_ratio': 1,"
        + " 'base_unit_name': '个', 'from_position_id': 3, 'from_position_no': 'A-1', 'to_position_id': 4, 'defect': 0, 'batch_id': 0}";

    [Fact]
    public void MoveOrdersAreScannedCheckedListedAndCancelled()
    {
        // The count is typed as 1.5 between the two scans of B11, so the second scan must add to
        // that row. Create returns moveOrderId 9 with an empty errorList, and the list shows order
        // 9 at status 10.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Scan + ", 'wms.MoveOrder.create': {'json_value': '{`errorList`:[],`moveOrderId`:9}'},"
            + " 'wms.MoveOrder.query': [{'rec_id': 9, 'order_no': 'YW9', 'status': 10}], 'wms.MoveOrder.check': {'json_value': '[]'},"
            + " 'setting.SysSetting.get [`gbl_goods_int_count`]': {'value': '0'}}}"),
            "open StockMoveWindow", "set #warehouse_list 1", "set #edt_barcode B11", "click #btn_barcode",
            "set \"#goods_list [field=num]\" 1.5", "set #edt_barcode B11", "click #btn_barcode", "click #btn_check",
            "open StockMoveQueryWindow", "check #order_list>tr[rec_id=9]", "click #order_list>tr[rec_id=9]", "click #btn_do_check", "click #btn_do_cancel", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Scanning sends the barcode, then fetches the spec for warehouse 1 and target_id 11 from
        // the scan reply.
        Assert.Contains("CALL goods.Barcode.scan [\"B11\"]\nCALL wms.MoveOrder.getSpecForNewOrderAdapter [1,11]", output);
        // A repeated scan adds one to the typed count, and with whole counts off (gbl_goods_int_count 0) its decimals stay.
        Assert.Contains("CALL wms.MoveOrder.create [\"{\\\"warehouse_id\\\":1,\\\"type\\\":0,\\\"flag_id\\\":0,\\\"remark\\\":\\\"\\\"}\",\"[{\\\"num\\\":\\\"2.5\\\"", output);
        Assert.Contains("\\\"spec_id\\\":\\\"11\\\",\\\"from_position_id\\\":\\\"3\\\",\\\"to_position_id\\\":\\\"4\\\"", output);
        // Saving through #btn_check ends the create arguments with a 1 and then shows the
        // check-success alert.
        Assert.Contains("]\",1]\nALERT 审核成功", output);
        Assert.Contains("CALL wms.MoveOrder.getDetail [9]", output);
        // After a confirmed check, the list reloads only order 9 through batchQuery.
        Assert.Contains("CONFIRM 确定审核移位单？ -> yes\nCALL wms.MoveOrder.check [\"[9]\"]\nCALL wms.MoveOrder.batchQuery [\"[9]\"]", output);
        Assert.Contains("CONFIRM 确定取消移位单？ -> yes\nCALL wms.MoveOrder.cancel [\"[9]\"]", output);
    }

    [Fact]
    public void MovesRefuseOnePositionForBothEndsAndForceChecksAskAPassword()
    {
        // With to_position_id set to 3, both ends are position 3, so #btn_save is refused and
        // create is never called. Order 8 is listed at status 20.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {" + Scan.Replace("'to_position_id': 4", "'to_position_id': 3")
            + ", 'wms.MoveOrder.query': [{'rec_id': 8, 'order_no': 'YW8', 'status': 20}],"
            + " 'wms.MoveOrder.check': {'json_value': '[{`order_id`:8,`order_no`:`YW8`,`position_no`:`A-1`,`spec_no`:`S11`}]'}}}"),
            "open StockMoveWindow", "set #warehouse_list 1", "set #edt_barcode B11", "click #btn_barcode", "click #btn_save",
            "open StockMoveQueryWindow", "click #btn_do_check", "check #order_list>tr[rec_id=8]", "popup #order_list_menu", "dump #order_list_menu",
            "click #btn_do_check", "click #btn_force_revert", "set edit[type=password] 123", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 源货位和目标货位不能相同,货品:杯子", output);
        Assert.DoesNotContain("CALL wms.MoveOrder.create", output);
        // This first #btn_do_check runs before any row is checked.
        Assert.Contains("> click #btn_do_check\nALERT 请选择移位单", output);
        // For order 8 at status 20, both the check and cancel entries of the popup menu are
        // disabled.
        Assert.Contains("li#mnu_do_check {disabled} \"审核\"\n    li#mnu_do_cancel {disabled} \"取消\"", output);
        // The force check resends the id list with the typed password as a second argument.
        Assert.Contains("CALL wms.MoveOrder.check [\"[8]\",\"123\"]\nALERT 保存成功", output);
    }

    [Fact]
    public void OtherShelvingMakesAMoveOrderThatIsDroppedWhenItsEditorIsClosed()
    {
        // Row 5 has position_id 0, so picking all rows is refused for S12. Only row 4 is then
        // checked and made into order 12.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}], 'wms.StockShelve.queryToShelve': [{'rec_id': 4, 'spec_id': 11, 'defect': 0, 'spec_no': 'S11',"
            + " 'stock_num': 3, 'shelve_num': 3, 'position_id': 7, 'position_no': 'B-2'}, {'rec_id': 5, 'spec_id': 12, 'spec_no': 'S12', 'shelve_num': 1, 'position_id': 0}],"
            + " 'wms.StockShelve.makeShelveOrderForOther': {'json_value': '12'}, 'wms.MoveOrder.get': {'rec_id': 12, 'status': 10}}}"),
            "open StockOtherShelveWindow", "set [qp=warehouse_id] 1", "click #btn_search", "click #btn_all_pick",
            "check #goods_list>tr[rec_id=4]", "click #mnu_create_pick", "close", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // special_position_id goes as "-1" beside the chosen warehouse, although the script never
        // sets it.
        Assert.Contains("CALL wms.StockShelve.queryToShelve [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"special_position_id\\\":\\\"-1\\\"}\"]", output);
        Assert.Contains("> click #btn_all_pick\nLOG [ERROR] [请指定货品'S12'的上架货位]\nALERT 请指定货品'S12'的上架货位", output);
        // Each checked row is sent as rec_id, position_id and shelve_num, here [4,7,3.0], after
        // warehouse 1 and -1.
        Assert.Contains("CALL wms.StockShelve.makeShelveOrderForOther [1,-1,\"[[4,7,3.0]]\"]", output);
        Assert.Contains("OPEN StockMoveWindow modal", output);
        Assert.Contains("CALL wms.MoveOrder.get [12]", output);
        // Closing the editor of order 12, which get reports at status 10, deletes that order
        // through batchMoveDelete.
        Assert.Contains("CLOSE StockMoveWindow 2\nCALL wms.MoveOrder.batchMoveDelete [12]", output);
    }

    [Fact]
    public void DefaultPositionsAreAddedFromThePositionListAndCapacitiesMustHoldTheirLimits()
    {
        // The window opens with argument 2. Turning on #position_list_switch and using the add
        // menu brings position 21 into the goods position list.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '仓库1'}], 'setting.WarehousePosition.getZoneList': [{'id': 3, 'name': '拣货区'}],"
            + " 'wms.PositionCapacity.queryDefaultPositionIsUsed': [{'rec_id': 21, 'position_no': 'P-21', 'sort_no': 1}]}}"),
            "open StockDefaultPositionWindow 2", "set [qp=warehouse_id] 1", "set [qp=zone_id] 3", "click #position_list_switch", "check #position_list>tr[rec_id=21]",
            "click #mnu_add_position", "set #goods_position_list>tr>td>edit[field=max_capacity] 0", "click #btn_save",
            "set #goods_position_list>tr>td>edit[field=max_capacity] 50", "click #btn_save",
            "open StockPositionCapacityWindow", "click #btn_add_capacity", "set #goods_capacity_list>tr>td>input[field=min_capacity] 5",
            "set #goods_capacity_list>tr>td>input[field=max_capacity] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL wms.PositionCapacity.queryPickDefaultPosition [\"{\\\"warehouse_id\\\":\\\"1\\\",\\\"zone_id\\\":\\\"3\\\"}\"]", output);
        // A max capacity of 0 is refused, so only the second save, with 50, reaches
        // updateDefaultPosition, sending the row as [21,0,false,-1.0,50.0].
        Assert.Contains("CALL wms.PositionCapacity.updateDefaultPosition [1,3,\"[[21,0,false,-1.0,50.0]]\",\"[]\",0]\nCALL", output);
        Assert.Contains("ALERT “最大容量”不能为0", output);
        // A min_capacity of 5 above a max_capacity of 2 is refused, so batchUpdate never runs.
        Assert.Contains("ALERT “最大容量”不能小于“上架提示值”", output);
        Assert.DoesNotContain("CALL wms.PositionCapacity.batchUpdate", output);
    }

    [Fact]
    public void BoxGaugesAreEditedAndHiddenGoodsAreReleasedForReplenishment()
    {
        // The first #mnu_update comes before row 1 is checked and gives the selection alert.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'wms.GoodsPack.queryGauge': [{'rec_id': 1, 'box_id': 2, 'spec_id': 11, 'box_name': '大箱', 'goods_name': '杯子', 'num': 6}],"
            + " 'wms.StockShelve.hideGoodsQuery': [{'rec_id': 31, 'spec_no': 'S31'}]}}"),
            "open StockGoodsBoxGaugeWindow", "click #mnu_update", "check #gauge_list>tr[rec_id=1]", "click #mnu_update", "set #num 12", "click #btn_save",
            "open StockShelveGoodsHideWindow", "check #goods_list>tr[rec_id=31]", "click #mnu_mark_need_supply", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #mnu_update\nALERT 请选择要修改的箱规", output);
        // updateGauge takes box_id 2, spec_id 11 and the new count 12. The editor then closes and
        // the gauge list is queried again.
        Assert.Contains("CALL wms.GoodsPack.updateGauge [2,11,12]\nCLOSE StockGoodsBoxGaugeEditWindow 1\nCALL wms.GoodsPack.queryGauge", output);
        // The checked ids are released as one JSON array, and the hidden list is then queried
        // again.
        Assert.Contains("CALL wms.StockShelve.releaseGoods [\"[31]\"]\nCALL wms.StockShelve.hideGoodsQuery", output);
    }
}
