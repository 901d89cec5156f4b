/*
 * Drives the serial-number and sort-wall windows through scripted UI steps against canned service
 * replies, then checks the printed transcript of calls, alerts, confirms and window opens. The
 * serial-number test searches and tries the batch editor with no rows checked, then with two
 * checked rows. The editor must then load exactly those two ids. The sort-wall test covers the
 * refusal of a wall in use, the row limit, the preview grid, and the create and update payloads.
 */
using Xunit;

// stock/stock_sn: serial numbers (序列号管理) and their batch editor; stock/sc: sort walls (分拣墙) and their editor.
public class SoAStockSnTests
{
    [Fact]
    public void SerialNumbersSearchAndOpenTheBatchEditorForTheCheckedRows()
    {
        // The first click on #btn_edit_sncode comes before any row is checked, and that is what
        // gives the selection alert asserted below. The second click comes after rows 5 and 6 are
        // checked.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},"
            + "'wms.GoodsSN.query': [{'rec_id': 5, 'sn': 'SN5', 'warehouse_id': 3, 'spec_id': 11, 'defect': 0}, {'rec_id': 6, 'sn': 'SN6'}],"
            + "'wms.GoodsSN.batchQuery': [{'rec_id': 5, 'sn': 'SN5', 'spec_no': 'A1', 'spec_id': 11}, {'rec_id': 6, 'sn': 'SN6', 'spec_no': 'A2', 'spec_id': 12}]}}"),
            "open StockSnWindow", "set [qp=sn] SN", "click #btn_search", "click #btn_edit_sncode",
            "check #stock_goods_sn_list>tr[rec_id=5]", "click #stock_goods_sn_list>tr[rec_id=5]",
            "check #stock_goods_sn_list>tr[rec_id=6]", "click #btn_edit_sncode", "dump #stock_sn_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The search sends warehouse_id as "0" with the typed sn. The alert must follow the search
        // directly, since nothing is checked yet.
        Assert.Contains("CALL wms.GoodsSN.query [\"{\\\"warehouse_id\\\":\\\"0\\\",\\\"sn\\\":\\\"SN\\\"}\"]\n> click #btn_edit_sncode\nALERT 请选择要修改的序列号", output);
        // Clicking row 5 loads its log by rec_id.
        Assert.Contains("CALL wms.GoodsSN.getLog [5]", output);
        Assert.Contains("CONFIRM 确定修改选中序列号的属性吗？ -> yes\nOPEN StockSnBatchEditWindow modal", output);
        // The batch editor loads the checked ids as one JSON array string, in row order.
        Assert.Contains("CALL wms.GoodsSN.batchQuery [\"[5,6]\"]", output);
        Assert.Contains("input[type=text][field=sn][sn=SN6] = SN6", output);
    }

    [Fact]
    public void SortWallsAreBuiltPreviewedAndRefusedWhileInUse()
    {
        // Wall 5 has status 1 and wall 4 has status 0. Editing 5 is refused as in use, while 4
        // opens with the sizes stored in the getWarehouseIdAnWallNo reply.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 3, 'name': '主仓'}],"
            + "'wms.sc.StockoutScPickWall.query': [{'rec_id': 4, 'wall_no': 'Q', 'status': 0}, {'rec_id': 5, 'wall_no': 'R', 'status': 1}],"
            + "'wms.sc.StockoutScPickWall.getWarehouseIdAnWallNo': {'json_value': '{`warehouse_id`:3,`wall_no`:`Q`,`row_count`:2,`column_count`:3,`basket_order_size`:5,`basket_goods_size`:9}'}}}"),
            "open ScPickWallWindow", "check #sc_pick_wall_list>tr[rec_id=5]", "click #btn_chg_wall",
            "click #btn_add_wall", "set #warehouse_id 3", "set #wall_no A", "set #row_count 11", "set #col_count 2", "click #btn_search",
            "set #row_count 2", "click #btn_search", "dump #sc_wall_review", "click #btn_save_wall",
            "check #sc_pick_wall_list>tr[rec_id=4]", "click #btn_chg_wall", "set #max_order_count 6", "click #btn_save_wall", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("> click #btn_chg_wall\nLOG [ERROR] [分拣墙使用中，不能进行修改]\nALERT 分拣墙使用中，不能进行修改", output);
        // A row count of 11 is over the limit of 10, so the first preview is refused; the count is
        // lowered to 2 before the second preview.
        Assert.Contains("ALERT 行数不能大于10，列数不能大于30", output);
        // A 2 by 2 wall named A previews its cells as row-column after the wall number, so A1-2
        // ends the first row and A2-1 begins the next.
        Assert.Contains("td \"A1-2\"\n    td \"A2-1\"", output);
        // Create sends the form fields as strings, plus basket_no_type false.
        Assert.Contains("CALL wms.sc.StockoutScPickWall.create [\"{\\\"warehouse_id\\\":\\\"3\\\",\\\"wall_no\\\":\\\"A\\\",\\\"row_count\\\":\\\"2\\\",\\\"col_count\\\":\\\"2\\\",\\\"basket_no_type\\\":false}\"]\nALERT 保存成功！", output);
        // Update resends the loaded values with basket_order_size changed from 5 to 6, and appends
        // rec_id and warehouse_id as numbers.
        Assert.Contains("CALL wms.sc.StockoutScPickWall.update [\"{\\\"wall_no\\\":\\\"Q\\\",\\\"row_count\\\":\\\"2\\\",\\\"col_count\\\":\\\"3\\\",\\\"basket_order_size\\\":\\\"6\\\",\\\"basket_goods_size\\\":\\\"9\\\",\\\"basket_no_type\\\":false,\\\"rec_id\\\":4,\\\"warehouse_id\\\":3}\"]", output);
    }
}
