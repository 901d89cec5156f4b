/*
 * Runs the position stock-out label window through HostRunner against canned replies for
 * warehouses, zones, stock-out labels, the employee right and the position rows, then checks the
 * transcript it returns. The first test picks warehouse 2 and zone 4, which sets off the zone
 * lookup and the position query. It then clears the labels of one checked row and gives another
 * row two labels before saving. The second test covers a save with nothing changed, the missing
 * right, and the confirm that guards pending edits when the zone changes. The third test turns the
 * right on so that the label-name editor opens.
 */
using Xunit;

// Position stock-out order labels (setting): each position's labels for a warehouse and zone, set, cleared and saved.
public class SettingPositionLabelsTests
{
    /// <summary>
    /// Row 7 starts with label 1 and row 8 with none, and the save is checked against these values.
    /// hasRight answers 'false' here, and the third test replaces it with 'true'.
    /// </summary>
    const string Data = @"{'calls': {'setting.Warehouse.mine': [{'id': 1, 'name': '主仓'}, {'id': 2, 'name': '二仓'}],
        'setting.WarehousePosition.getZoneList': [{'id': 3, 'name': '拣货区'}, {'id': 4, 'name': '备货区'}],
        'setting.CustomAttr.getStockoutLabel': [{'attr_key': 1, 'attr_name': '易碎'}, {'attr_key': 2, 'attr_name': '加急'}],
        'setting.EmployeeRights.hasRight': [{'json_value': 'false'}],
        'setting.CommonFlag.queryPositionStockoutOrderlabels': [{'rec_id': 7, 'position_no': 'A-1', 'labels': '1'}, {'rec_id': 8, 'position_no': 'A-2', 'labels': ''}]}}";

    [Fact]
    public void LabelsSetAndClearedForAWarehouseAndZoneAreSavedForTheChangedPositionsOnly()
    {
        // Row 7 is dumped before its labels are cleared, so the checked option 1 in the output is
        // the loaded value and not the edit.
        var output = HostRunner.Run(HostRunner.Json(Data),
            "open PositionStockoutOrderLabelsWindow", "set [qp=warehouse_id] 2", "set [qp=zone_id] 4", "dump #position_list>tr[rec_id=7]",
            "check #position_list>tr[rec_id=7]", "click #mnu_clear_label", "set #position_list>tr[rec_id=8]>td>#stockout_labels 1,2", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Choosing warehouse 2 asks for its zones, with the warehouse id sent twice.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [2,2]", output);
        Assert.Contains("CALL setting.CommonFlag.queryPositionStockoutOrderlabels [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"zone_id\\\":\\\"4\\\",\\\"is_position_stockout_order_labels\\\":true}\"]", output);
        Assert.Contains("option[value=1][data-attr_key=1][data-attr_name=易碎] {checked}", output);
        // Row 7's cleared labels are sent as null and row 8's text '1,2' as the array [1,2]. Each
        // row's rec_id becomes position_id, and the success alert and the close follow the call in
        // that order.
        Assert.Contains("CALL setting.CommonFlag.savePositionStockoutOrderlabels [\"[{\\\"labels\\\":null,\\\"position_id\\\":7},{\\\"labels\\\":[1,2],\\\"position_id\\\":8}]\"]\nALERT 保存成功！\nCLOSE PositionStockoutOrderLabelsWindow", output);
    }

    [Fact]
    public void NothingChangedIsNotSavedKeptEditsHoldTheZoneAndTheLabelNamesNeedTheRight()
    {
        // Saves before any edit, tries the name editor without the right, edits row 8 under zone
        // 4, then declines the confirm when moving to zone 3.
        var output = HostRunner.Run(HostRunner.Json(Data),
            "open PositionStockoutOrderLabelsWindow", "click #btn_save", "click #open_custom_prop_name_window", "set [qp=zone_id] 4",
            "set #position_list>tr[rec_id=8]>td>#stockout_labels 2", "answer no", "set [qp=zone_id] 3", "dump [qp=zone_id]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("> click #btn_save\nALERT 没有修改", output);
        Assert.Contains("ALERT 无属性名称编辑条件权限", output);
        Assert.DoesNotContain("OPEN CustomPropNameWindow", output);
        // Answering no keeps the pending edit, so the zone selector stays on 4, as the dump
        // asserted next shows.
        Assert.Contains("CONFIRM 设置有修改,如果要放弃保存请点击“是” -> no\n> dump", output);
        Assert.Contains("option[value=4][data-id=4][data-name=备货区] {checked}", output);
    }

    [Fact]
    public void TheLabelNamesOpenOnTheStockoutLabelsWithTheirStoredNames()
    {
        var output = HostRunner.Run(HostRunner.Json(Data.Replace("'false'", "'true'")),
            "open PositionStockoutOrderLabelsWindow", "click #open_custom_prop_name_window", "dump #div_prop>div[type=\"15\"]>div>div[attr_key=\"2\"]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN CustomPropNameWindow modal\nCALL setting.CustomAttr.getStockoutLabel", output);
        Assert.Contains("input[type=text]#prop2 = 加急", output);
    }
}
