/*
 * Exercises the box code list and the box code print window through HostRunner.Run with shared
 * canned replies, checking the calls and alerts in the transcript.
 */
using Xunit;

// Stock packs (stock/stock_pack): the box code list (search, delete) and box code printing
// (goods added by barcode, box count from the goods number, box codes created before printing).
public class SoDStockPackTests
{
    /// <summary>
    /// The spec reply packs 6 goods into 1 box, which is the ratio the print test relies on.
    /// batchCreatePack returns two box codes.
    /// </summary>
    const string Data = @"{'calls': {
        'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}],
        'wms.GoodsPack.queryPackNo': [{'rec_id': 41, 'pack_no': 'XM41', 'spec_no': 'S1', 'num': 6}],
        'goods.Barcode.scan': [{'target_id': 21, 'type': 1, 'sn_type': 0}],
        'wms.GoodsPack.querySpec': [{'rec_id': 21, 'spec_id': 21, 'spec_no': 'S21', 'goods_name': 'G21', 'goods_num': 6, 'num': 6, 'box_num': 1}],
        'wms.GoodsPack.batchCreatePack': {'json_value': '[`XM90`, `XM91`]'}}}";

    [Fact]
    public void BoxCodeListSearchesAndDeletesTheChecked()
    {
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockPackManageWindow", "set #warehouse_list 2", "set [qp=pack_no] XM4", "click #btn_search", "click #btn_del_packno",
            "check #packno_list>tr[rec_id=41]", "click #btn_del_packno", "quit");
        Assert.DoesNotContain("ERROR", output);
        // No zone is chosen, so zone_id is sent as the string 0 next to the typed pack number.
        Assert.Contains("CALL wms.GoodsPack.queryPackNo [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"zone_id\\\":\\\"0\\\",\\\"pack_no\\\":\\\"XM4\\\"}\"]", output);
        Assert.Contains("ALERT 请选择箱码", output);
        Assert.Contains("CALL wms.GoodsPack.delete [\"[41]\"]\nALERT 箱码删除成功！", output);
    }

    [Fact]
    public void PackPrintNeedsGoodsCountsBoxesAndCreatesCodesBeforePrinting()
    {
        // Print is refused while the list is empty. The barcode S21 then scans to spec 21, which
        // is queried for warehouse 2.
        var output = HostRunner.Run(HostRunner.Json(Data), "open StockPackPrintWindow", "set #warehouse_list 2", "click #btn_print", "set #edt_barcode S21", "click #btn_barcode",
            "set #goods_list>tr>td>edit[field=goods_num] 12", "dump #goods_list>tr>td>edit[field=box_num]", "click #btn_print", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择要打印的单品", output);
        Assert.Contains("CALL goods.Barcode.scan [\"S21\"]\nCALL wms.GoodsPack.querySpec [\"[21]\",2,0]", output);
        // Raising goods_num to 12 at 6 goods per box gives 12 / 6 = 2 boxes.
        Assert.Contains("edit[field=box_num] \"2\"", output);
        Assert.Contains("CALL wms.GoodsPack.batchCreatePack [2,\"[{", output);
        // The box codes are created first, and only then does the print setting window open.
        Assert.Contains("\\\"spec_id\\\":\\\"21\\\",\\\"src_order_type\\\":0}]\"]\nOPEN CommonPrintSettingWindow modal", output);
    }
}
