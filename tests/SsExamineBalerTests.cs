/*
 * Tests the automatic baler link from the single examine window. With the configured port free of
 * any listener, ticking the baler option reports a connection failure and unticks it. With the
 * autobaler process listening on that port and path, each scan result is posted to it and it
 * echoes each post as a BALER line. The process starts only after the first run, is killed in a
 * finally block, and its output is read after the kill.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

// The examine screens' automatic baler (src/AutoBalerClient.cs) reached at the port of the local
// settings: the stand-in service (stubs/autobaler) prints what the single examine sends it.
public class SsExamineBalerTests
{
    /// <summary>
    /// Puts the port and path into local config and enables first send and printing. The scan reply
    /// is canned as goods 77, except for pick 9 with B99, which returns no goods.
    /// </summary>
    static string Data(int port)
    {
        return HostRunner.Json(@"{'local': {'config': [{'key': 'auto_pack_web_post', 'value': '" + port + @"'}, {'key': 'auto_pack_web_subpath', 'value': '/baler'},
            {'key': 'stockout_sales_single_examine_first_send', 'value': '1'}, {'key': 'stockout_sales_single_execute_print', 'value': '1'}]},
            'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'}, 'setting.EmployeeRights.hasRight': {'json_value': 'true'},
            'setting.Warehouse.mine': [{'id': 2, 'name': '主仓'}], 'setting.Logistics.getLogisticsIdAndCode': {'json_value': '{`3`:`SF`}'},
            'setting.Logistics.getLogistics': {'json_value': '{`logistics_name`:`顺丰`}'},
            'wms.stockout.Sales.fetchSingleGoodsPickOrderForExamine': {'json_value': '{`logistics_id`:0,`total_num`:3,`pick_id`:9,`examined_num`:0,`picked_num`:0,`is_bk_tied_sell`:false,`pick_no`:`FJ1`,`car_no`:null}'},
            'wms.stockout.Base.scanGoodsInPickOrder': [{'is_suite': 0, 'target_id': 77, 'sn_type': 0, 'sn_id': 0, 'sn_no': '', 'target_num': 1, 'defect': 0}],
            'wms.stockout.Base.scanGoodsInPickOrder [9,`B99`]': [],
            'wms.stockout.Sales.examineSingleGoodsInPickOrder': {'json_value': '{`stockout_ids`:[41],`error_list`:[],`detail_info`:{`spec_no`:`A77`,`img_url`:``,`spec_name`:``,`goods_name`:``}}'},
            'wms.stockout.Sales.examineSingleGoodsOrderInfoWithPic': [{'rec_id': 41, 'trade_no': 'T41', 'logistics_no': 'SF41', 'logistics_id': 3}]}}");
    }

    [Fact]
    public void TheBalerIsToldOfEachScanAndANoServiceTurnsItOff()
    {
        // Binding port 0 lets the system choose a free port. Stopping the listener at once leaves
        // nothing on that port for the first run.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var off = HostRunner.Run(Data(port), "open StockSalesSingleExamineWindow", "click #chk_use_auto_baler", "dump #txt_error", "dump #chk_use_auto_baler", "quit");
        Assert.Contains("\"连接组件失败,请检查自动打包机组件是否正常开启\"", off);
        Assert.Contains("#chk_use_auto_baler[changed] = false", off);

        // The service is given the same port and /baler path as the config, so the host's posts
        // reach it.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(HostRunner.Root, "stubs/autobaler/bin/AutoBaler.exe") + "\" --port " + port + " --path /baler")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        string output, baler;
        using (var service = Process.Start(psi))
        {
            try
            {
                // Waiting for the LISTENING line keeps the host from scanning before the service
                // accepts connections.
                Assert.Equal("LISTENING " + port + "/baler", service.StandardOutput.ReadLine());
                // "wait 20" gives the last post time to arrive before the host quits.
                output = HostRunner.Run(Data(port), "open StockSalesSingleExamineWindow", "click #chk_use_auto_baler", "set #warehouse_list 2",
                    "set #edt_scan_no FJ1", "click #btn_input_scan_no", "set #edt_scan_no B99", "click #btn_input_scan_no",
                    "set #edt_scan_no B77", "click #btn_input_scan_no", "wait 20", "quit");
            }
            finally
            {
                // Kill in finally keeps the service from outliving a failed assertion. Reading to
                // the end afterwards collects everything it printed.
                service.Kill();
            }
            baler = service.StandardOutput.ReadToEnd();
        }
        Assert.DoesNotContain("ERROR", off + output);
        Assert.Contains("OPEN StockSalesPrintSettingWindow modal", output);
        Assert.Contains("BALER {\"code\":\"1\",\"msg\":\"无效货品，请检查货品条码\",\"data\":{\"logistics_no\":\"\",\"barcode\":\"B99\",\"logistic_type\":\"\",\"trade_no\":\"\"}}", baler);
        // logistic_type SF comes from the id-to-code map for carrier 3. The trade and waybill
        // numbers come from stockout 41's order info.
        Assert.Contains("BALER {\"code\":\"0\",\"msg\":\"成功\",\"data\":{\"logistics_no\":\"SF41\",\"barcode\":\"B77\",\"logistic_type\":\"SF\",\"trade_no\":\"T41\"}}", baler);
    }
}
