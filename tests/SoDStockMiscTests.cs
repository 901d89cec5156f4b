/*
 * Runs the tags print, video manage and pre-supply task windows through HostRunner.Run and asserts
 * on the transcript each run returns. Each test builds its own canned replies, so the three
 * windows share no data.
 */
using Xunit;

// Tags print (stock/tags_print), video manage (stock/video) and pre-supply tasks (stock/stock_supply):
// scanning a trade for its tags and the print refused without a printer, searching videos and
// setting a video's remark, searching and deleting pre-supply tasks.
public class SoDStockMiscTests
{
    [Fact]
    public void TagsPrintChecksTheScannedTradeListsItsGoodsAndNeedsAPrinter()
    {
        // The reply keyed with the JY404 arguments is an empty list, so that scan is reported as
        // missing. The plain key answers every other detail query with one row from shop 店铺A.
        var data = @"{""calls"": {""wms.stockout.Sales.queryTagsPrintDetail [\""[\\\""JY404\\\""]\"",1]"": [],
            ""wms.stockout.Sales.queryTagsPrintDetail"": [{""rec_id"": 1, ""spec_id"": 21, ""spec_no"": ""S21"", ""shop_name"": ""店铺A"", ""shop_id"": 4, ""num"": 2}]}}";
        var output = HostRunner.Run(data, "open StockTagsPrintWindow", "click #btn_input_scan_no", "dump #txt_error", "set #edt_scan_no JY404",
            "click #btn_input_scan_no", "dump #txt_error", "set #edt_scan_no JY1", "click #btn_input_scan_no", "dump #shop_name", "click #btn_print", "dump #txt_error", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#txt_error (color:red) \"扫描不能为空\"", output);
        Assert.Contains("span#txt_error (color:red) \"订单/物流:JY404不存在,请重新输入\"", output);
        // For the single JY1 scan, the test expects the detail query exactly twice.
        Assert.Equal(2, HostRunner.Count(output, "CALL wms.stockout.Sales.queryTagsPrintDetail [\"[\\\"JY1\\\"]\",1]"));
        Assert.Contains("span#shop_name \"店铺A\"", output);
        // With no tags printer chosen, the print is refused on the window's red error line rather
        // than by an alert.
        Assert.Contains("span#txt_error (color:red) \"请选择吊牌打印机！\"", output);
    }

    [Fact]
    public void VideoListSearchesAndSavesTheRemarkOfTheCheckedVideo()
    {
        var data = HostRunner.Json("{'calls': {'setting.Video.query': [{'rec_id': 61, 'order_no': 'CK61', 'file_name': 'a.mp4', 'server_id': 0}]}}");
        // The first remark click has no checked video and is refused. The second opens a text
        // input; its OK closes the input with 1 before the remark is sent for video 61.
        var output = HostRunner.Run(data, "open VideoManageWindow", "set [qp=order_no] CK6", "click #btn_search", "click #mnu_set_remark",
            "check #video_list>tr[rec_id=61]", "click #mnu_set_remark", "set .text>edit 备注1", "click #btn_ok", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CALL setting.Video.query [\"{\\\"type\\\":\\\"0\\\",\\\"order_no\\\":\\\"CK6\\\"}\"]", output);
        Assert.Contains("ALERT 请选择视频", output);
        Assert.Contains("CLOSE TextInputWindow 1\nCALL setting.Video.uploadVideoReamrk [61,\"备注1\"]", output);
    }

    [Fact]
    public void PreSupplyTasksSearchAndDeleteTheChecked()
    {
        var data = HostRunner.Json("{'calls': {'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'wms.StockShelve.supplyPreTaskQuery': [{'rec_id': 71, 'spec_no': 'S71'}]}}");
        var output = HostRunner.Run(data, "open SupplyPreTaskQueryWindow", "set [qp=warehouse_id] 2", "set [qp=spec_no] S7", "click #btn_search", "click #mnu_delete",
            "check #supply_pre_task_list>tr[rec_id=71]", "click #mnu_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Choosing warehouse 2 reloads its zone and district lists. The search then sends the
        // zones and district that were not chosen as the string 0.
        Assert.Contains("CALL setting.WarehousePosition.getZoneList [2,3]\nCALL setting.WarehouseDistrict.getDistrictList [2,0,1]", output);
        Assert.Contains("CALL wms.StockShelve.supplyPreTaskQuery [\"{\\\"warehouse_id\\\":\\\"2\\\",\\\"to_zone_id\\\":\\\"0\\\",\\\"from_zone_id\\\":\\\"0\\\",\\\"supply_district_id\\\":\\\"0\\\",\\\"spec_no\\\":\\\"S7\\\"}\"]", output);
        // Delete is refused while nothing is checked. After row 71 is checked, it is deleted.
        Assert.Contains("ALERT 请选中要删除行", output);
        Assert.Contains("CALL wms.StockShelve.deleteSupplyPreTask [\"[71]\"]\nALERT 删除成功", output);
    }
}
