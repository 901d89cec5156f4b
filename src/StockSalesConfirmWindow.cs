/*
 * Confirms shipment of one sales stockout at a time. The stockout number is either typed in and
 * confirmed by hand, or pushed in by a small TCP listener that accepts GET requests carrying the
 * number in a query parameter. Both paths call wms.stockout.Sales.singleConsign, bind the returned
 * row into #trade_info, and keep its stockout id, logistics id and logistics number in fields that
 * the print, reprint and decrypt handlers read later. Network callbacks are posted back to the
 * synchronization context captured in OnLoad, so all UI and field updates run on the window's
 * thread. The listener is restarted after each handled request, so it serves one connection at a
 * time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_confirm.html", Title = "发货确认", Style = Style.WS_POPUPWINDOW | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 700, Height = 350)]
    class StockSalesConfirmWindow : BaseWindow<object>
    {
        /// <summary>
        /// Wave player loaded in OnLoad; it may be null, so every Play call checks it first.
        /// </summary>
        private CommonUtil.WaveOut audio;
        private bool enablePrint;
        private bool enableAudio;
        private bool enableMsgbox;
        private bool enableRePackager;
        /// <summary>
        /// Logistics number, stockout id and logistics id of the last successful consign. They are
        /// reset to empty and zero on failure or reset, and a zero stockoutId makes print and
        /// reprint refuse to run.
        /// </summary>
        private string logisticsNo = string.Empty;
        private bool giftWarning;
        private int stockoutId;
        private int logisticsId;
        /// <summary>
        /// Number of successful consigns since load or since the clear-zero button, shown in
        /// #txt_confirm_count.
        /// </summary>
        private int confirmCount;
        [Bind("#trade_info")]
        private Element tradeInfoElement;
        /// <summary>
        /// Print template cache reused across prints in this window and cleared on unload.
        /// </summary>
        private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        protected override void OnLoad()
        {
            // The option flags are loaded once here; afterwards only OnSwitchChange and
            // changeUseAutoScale change them, in memory.
            enablePrint = LDB.Cfg.Get("stockout_sales_consign_print", false);
            enableAudio = LDB.Cfg.Get("stockout_sales_consign_audio", false);
            enableMsgbox = LDB.Cfg.Get("stockout_sales_consign_msgbox", false);
            enableRePackager = LDB.Cfg.Get("stockout_sales_register_packager", false);
            giftWarning = LDB.Cfg.Get("stockout_sales_gift_tip", false);
            // Read from DB.Cfg, unlike the neighbouring options, which are read from LDB.Cfg.
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no", false);
            // The listener port defaults to 10002 and the query parameter name to logisticsno;
            // both are re-read after the settings dialog closes with OK.
            webPort = LDB.Cfg.Get("auto_confirm_web_post", 10002);
            webLogisticsNoName = LDB.Cfg.Get("auto_confirm_web_logistics_no", "logisticsno");
            // Captured on the window's thread so that accept callbacks arriving on another thread
            // can be posted back here; OnLoad must run before the listener starts.
            currentContext = SynchronizationContext.Current;
            audio = ControlUtils.LoadStdWave(this, "sfn");
            // Focus is set after a 10 ms timeout rather than directly during load.
            Window.SetTimeout(delegate ()
            {
                Q("#edt_trade_no").SetState(ElementState.STATE_FOCUS);
            }, 10);
        }

        protected override void OnUnload()
        {
            // Stopping the listener ends the pending accept, and setting server to null makes any
            // callback that still arrives return early in GetTcpInfo.
            if (templates != null)
            {
                templates.Clear();
            }
            if (server != null)
            {
                server.Stop();
            }
            server = null;
        }

        /// <summary>
        /// Error list popup opened by ShowErrorList, kept so that HideErrorList can hide it once a
        /// lookup finds nothing to pick.
        /// </summary>
        protected ErrorListWindow errorWin;
        private bool reuseLogisticsNo;
        /// <summary>
        /// useAutoScale is true while the TCP auto-confirm mode is on. isAutoPrint is set only
        /// around the OnClickPrint call made for a pushed request; it tells OnClickPrint to use the
        /// stored printer settings, and OnClickPrint clears it when those settings are incomplete.
        /// </summary>
        private bool useAutoScale;
        private TcpListener server;
        private int webPort;
        private string webLogisticsNoName;
        private SynchronizationContext currentContext;
        private bool isAutoPrint;

        [Click("#btn_auto_confirm_setting")]
        private void OnClickAutoConfirmSetting()
        {
            // Only an OK result reloads the port and parameter name. A listener already running
            // keeps its old endpoint, because tcpServerReStart restarts the same listener object.
            if (DoModal<AutoConfirmSettingWindow, bool>() == Window.IDOK)
            {
                webPort = LDB.Cfg.Get("auto_confirm_web_post", 10002);
                webLogisticsNoName = LDB.Cfg.Get("auto_confirm_web_logistics_no", "logisticsno");
            }
        }

        [ButtonStateChanged("#chk_use_auto_confirm")]
        private void OnChangeAutoConfirm(Element e)
        {
            // A zero port or an empty parameter name forces the checkbox back off before the mode
            // is applied, so the listener never starts with incomplete settings.
            useAutoScale = e.BoolValue;
            if (webPort == 0 || string.IsNullOrEmpty(webLogisticsNoName))
            {
                ShowMsg("请正确配置自动打印发货设置", true);
                useAutoScale = false;
                Q("#chk_use_auto_confirm").SetValue(false);
            }
            // Runs in both directions: the input controls lock or unlock to match useAutoScale.
            changeUseAutoScale();
            if (useAutoScale)
            {
                // Clears the previous result so the first pushed number starts from a blank form.
                OnReset();
                startAutoScale();
            }
            else
            {
                if (server != null)
                {
                    server.Stop();
                }
                server = null;
                ShowMsg("自动打印发货监听关闭", false);
            }
        }

        /// <summary>
        /// Locks manual input while auto mode is on and unlocks it when off, clearing the trade
        /// number, logistics choice and message-box switch in both cases. The message-box option is
        /// also turned off and saved as false each time, so ShowMsg raises no alert afterwards
        /// until the user turns it back on.
        /// </summary>
        private void changeUseAutoScale()
        {
            Q("#edt_trade_no").ChangeState(useAutoScale, ElementState.STATE_READONLY).SetValue(string.Empty);
            Q("#logistics_list").ChangeState(useAutoScale, ElementState.STATE_DISABLED).SetValue(0);
            Q("#btn_confirm").ChangeState(useAutoScale, ElementState.STATE_DISABLED);
            Q("#stockout_sales_consign_msgbox").ChangeState(useAutoScale, ElementState.STATE_DISABLED).SetValue(0);
            LDB.Cfg.Set("stockout_sales_consign_msgbox", false);
            enableMsgbox = false;
        }

        private void OnReset()
        {
            // Clears every [field] element in #trade_info and the ids of the last consign, so
            // print and reprint refuse to run until a new consign succeeds.
            tradeInfoElement.ForEach(e => e.SetValue(string.Empty), "[field]");
            Q("#edt_trade_no").SetValue(string.Empty);
            stockoutId = 0;
            logisticsId = 0;
            logisticsNo = string.Empty;
        }
        private void startAutoScale()
        {
            // Listens on all local IPv4 addresses at webPort. With the default settings, for
            // example, a client sends GET /?logisticsno=1234888 to port 10002.
            string str = "0.0.0.0";              //侦听任意IP
            IPAddress ip = IPAddress.Parse(str);    //由str对象得到IP地址
            int port = webPort;
            IPEndPoint ep = new IPEndPoint(ip, port); //用得到的IP地址和端口号得到一个终结点对象。
            server = new TcpListener(ep);
            // If Start fails, for example because the port is already in use, auto mode is
            // switched off and the controls are unlocked.
            try
            {
                server.Start();//开始侦听
            }
            catch
            {
                ShowMsg("自动打印发货监听未能开启，请检查系统防火墙设置", true);
                useAutoScale = false;
                Q("#chk_use_auto_confirm").SetValue(false);
                changeUseAutoScale();
                return;
            }
            ShowMsg("自动打印发货监听开启", false);
            // Only one accept is pending at a time; tcpServerReStart re-arms it after each
            // connection is handled.
            server.BeginAcceptTcpClient(new AsyncCallback(makeTcpToMain), server);
        }

        /// <summary>
        /// Accept callback, which runs off the window's thread. It posts GetTcpInfo to the captured
        /// context so that the UI and shared fields are touched only there, and any exception
        /// raised while handling is shown as an alert instead of escaping.
        /// </summary>
        private void makeTcpToMain(IAsyncResult ar)
        {
            currentContext.Post(delegate (object a)
            {
                try
                {
                    GetTcpInfo(ar);
                }
                catch (Exception ex)
                {
                    Alert(ex.Message, false, "ERP旗舰版");
                }
            }, null);
        }
        private void GetTcpInfo(IAsyncResult ar)
        {
            // Auto mode was switched off or the window was unloaded after the accept began;
            // returning here leaves the listener without a new pending accept.
            if (server == null || !useAutoScale)
            {
                return;
            }
            TcpClient client = server.EndAcceptTcpClient(ar);
            NetworkStream nsm = client.GetStream();
            // Short timeouts keep the blocking reads and the write on the window's thread brief.
            nsm.ReadTimeout = 200;
            nsm.WriteTimeout = 100;
            string message = string.Empty;
            string formData = string.Empty;
            byte[] buffer = new byte[1024];
            int retryTimes = 0;
            // Reads while bytes are waiting and the client is connected, up to 100 reads into a
            // 1024-byte buffer. Each buffer is decoded with the system default encoding and
            // appended.
            while (nsm.DataAvailable && client.Connected && retryTimes++ < 100)
            {
                try
                {
                    nsm.Read(buffer, 0, buffer.Length);
                    formData = formData + Encoding.Default.GetString(buffer);
                }
                catch (Exception)
                {
                    // A failed read drops the connection and re-arms the listener without
                    // consigning anything.
                    nsm.Close();
                    nsm = null;
                    client.Close();
                    tcpServerReStart();
                    return;
                }
            }
            // Only a request whose first '?' is at index 1 through 10 is handled; in "GET
            // /?logisticsno=1234888 HTTP/1.1" it is at index 5. Empty data or any other shape
            // closes the connection and waits for the next one.
            if (string.IsNullOrEmpty(formData) || formData.IndexOf("?") <= 0 || formData.IndexOf("?") > 10)
            {
                //客户端打印机断开连接时会触发事件这里做判断
                nsm.Close();
                nsm = null;
                client.Close();
                tcpServerReStart();
                return;
            }
            //请求GET /?logisticsno=1234888 格式
            formData = formData.Substring(formData.IndexOf("?") + 1);
            // Cuts the query text at the first space, carriage return or line feed. For example,
            // "logisticsno=1234888 HTTP/1.1\r\n..." becomes "logisticsno=1234888".
            if (formData.IndexOf(' ') > 0)
            {
                formData = formData.Substring(0, formData.IndexOf(' '));
            }
            if (formData.IndexOf('\r') > 0)
            {
                formData = formData.Substring(0, formData.IndexOf('\r'));
            }
            if (formData.IndexOf('\n') > 0)
            {
                formData = formData.Substring(0, formData.IndexOf('\n'));
            }
            // A '?' followed directly by a space or a line end leaves nothing to parse.
            if (formData == string.Empty)
            {
                nsm.Close();
                nsm = null;
                client.Close();
                tcpServerReStart();
                return;
            }
            //这里构造数据
            Dictionary<string, string> mlist = GetFormData(formData);
            // A request without the configured parameter yields an empty order number, which is
            // still passed to the consign call.
            string orderNo = mlist.GetValue(webLogisticsNoName, string.Empty);

            Row ret = null;
            var resultJson = new Dictionary<string, object>();

            try
            {
                // OnReset zeroes logisticsId, so pushed numbers are always consigned with
                // logistics id 0. The manual path instead takes the dropdown value.
                OnReset();
                // The consign call and the UI updates run inside the scope returned by
                // DB.Protect(false, 60000).
                using (DB.Protect(false, 60000))
                {
                    ret = DB.Row("wms.stockout.Sales.singleConsign", orderNo, logisticsId, enableRePackager ? Session.UID() : 0, false);
                    // An error_message key in the returned row marks a refused consign; the
                    // response then carries result "false" and that message.
                    if (ret.ContainsKey("error_message"))  //如果返回error
                    {
                        resultJson.Add("result", "false");
                        resultJson.Add("message", ret.GetValue("error_message", "发货失败"));
                        ShowMsg(ret.GetValue("error_message", "发货失败").ToString(), true);
                    }
                    else
                    {
                        resultJson.Add("result", "true");
                        resultJson.Add("message", "发货完成");
                        tradeInfoElement.Bind(ret);
                        Element f = tradeInfoElement.Field("receiver_name");
                        string recerName = f.StringValue;
                        // A receiver name or address containing '*' is masked, so it is marked
                        // fuzzy and made read-only. Mouse-up on these fields goes to
                        // OnShowFuzzyInfo for the plain text.
                        if (recerName.Contains("*"))
                        {
                            f.SetAttr("fuzzy", string.Empty).SetState(ElementState.STATE_READONLY);
                        }
                        Element b = tradeInfoElement.Field("receiver_address");
                        string recerAddress = b.StringValue;
                        if (recerAddress.Contains("*"))
                        {
                            b.SetAttr("fuzzy", string.Empty).SetState(ElementState.STATE_READONLY);
                        }
                        stockoutId = ret["stockout_id"].ToInteger();
                        logisticsNo = ret["logistics_no"].ToString();
                        logisticsId = ret["logistics_id"].ToInteger();
                        // isAutoPrint tells OnClickPrint to use the saved printer settings without
                        // a dialog. OnClickPrint clears it when those settings are incomplete, and
                        // the value left afterwards picks which success message is shown.
                        if (enablePrint)
                        {
                            isAutoPrint = true;
                            OnClickPrint();
                        }

                        if (isAutoPrint)
                        {
                            message = "发货成功！";
                        }
                        else
                        {
                            message = "发货成功！未配置模板打印失败！请手动打印并勾选“下次打印不提示” ";
                        }
                        // Cleared so that a later click on the print button skips the
                        // stored-settings check in OnClickPrint.
                        isAutoPrint = false;
                        if (enableRePackager)
                        {
                            message = message + "打包员" + Session.Username() + "登记成功！";
                        }
                        int giftMask = ret["gift_mask"].ToInteger();
                        // When gift warnings are on and gift_mask is nonzero, the message is shown
                        // in blue with a gift notice and the "nnn" sound plays, instead of going
                        // through ShowMsg.
                        if (giftWarning && giftMask != 0)
                        {
                            Q("#txt_tradeerror").SetValue(message + "注意有赠品！！").SetStyleAttr("color", "blue");
                            if (audio != null)
                            {
                                audio.Play("nnn");
                            }
                        }
                        else
                        {
                            ShowMsg(message, false);
                        }
                        confirmCount++;
                        Q("#txt_confirm_count").SetValue(confirmCount.ToString());
                    }
                }
            }
            catch (Exception ae)
            {
                // Any exception becomes a false result carrying its message and clears the last
                // consign ids, so printing stays blocked.
                resultJson.Add("result", "false");
                resultJson.Add("message", ae.Message);
                ShowMsg(ae.Message, true);
                stockoutId = 0;
                logisticsId = 0;
                logisticsNo = string.Empty;
            }

            // The received number is shown in the input even after a failure.
            Q("#edt_trade_no").SetValue(orderNo);
            String response = JSON.Stringify(resultJson);
            // The reply is a status line with headers, then a blank line, then the JSON body, such
            // as {"result":"true","message":...}. A write failure is only logged, and the
            // connection is still closed.
            byte[] bRtn = Encoding.UTF8.GetBytes(" HTTP/1.0 200 OK Server: LORREZO/3.0 Content-Type: application/json;charset=utf-8\r\n\r\n" + response + "\r\n");
            try
            {
                nsm.Write(bRtn, 0, bRtn.Length);
            }
            catch (System.IO.IOException)
            {
                LocalLog.Log("getTcpInfo IO error");
            }
            nsm.Flush();
            nsm.Close();
            nsm = null;
            client.Close();
            // Re-arms the listener for the next request; this runs on every path that reaches the
            // end, so auto mode keeps serving.
            tcpServerReStart();
        }
        /// <summary>
        /// Stops and restarts the same listener before starting a new accept, so it keeps the
        /// endpoint it was created with.
        /// </summary>
        private void tcpServerReStart()
        {
            server.Stop();
            server.Start();
            server.BeginAcceptTcpClient(new AsyncCallback(makeTcpToMain), server);
        }
        /// <summary>
        /// Splits a query string into names and unescaped values; for example,
        /// "logisticsno=12%2034&amp;x=1" gives logisticsno → "12 34" and x → "1". Items named
        /// __VIEWSTATE are skipped. An item without '=' or a repeated name raises an exception,
        /// which is rethrown carrying only its message.
        /// </summary>
        private Dictionary<string, string> GetFormData(string formData)
        {
            try
            {
                string[] formPostData = formData.Split('&');
                var dic = new Dictionary<string, string>();
                for (int j = 0; j <= formPostData.Length - 1; j++)
                {
                    string sItem = formPostData[j];
                    int n = sItem.IndexOf("=");
                    String[] sValue = new String[2];
                    sValue[0] = sItem.Substring(0, n);
                    sValue[1] = sItem.Substring(n + 1, sItem.Length - n - 1);
                    string sValue1 = Uri.UnescapeDataString(sValue[1]);//系统转码
                    if (sValue[0] != "__VIEWSTATE")
                    {
                        dic.Add(sValue[0], sValue1);
                    }
                }
                return dic;
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Fires for every checkbox widget and updates only the in-memory flag named by its lp_key;
        /// other keys are ignored.
        /// </summary>
        [ButtonStateChanged("widget[type=checkbox]")]
        private void OnSwitchChange(Element e)
        {
            switch (e.Attr("lp_key"))
            {
                case "stockout_sales_consign_print":
                    enablePrint = e.BoolValue;
                    break;
                case "stockout_sales_consign_audio":
                    enableAudio = e.BoolValue;
                    break;
                case "stockout_sales_consign_msgbox":
                    enableMsgbox = e.BoolValue;
                    break;
                case "stockout_sales_register_packager":
                    enableRePackager = e.BoolValue;
                    break;
                case "stockout_sales_gift_tip":
                    giftWarning = e.BoolValue;
                    break;
            }
        }

        /// <summary>
        /// Returns true when the list is non-empty and a popup was shown, which tells
        /// OnClickConfirm to stop and let the user pick a stockout. An empty list hides any open
        /// popup and returns false.
        /// </summary>
        private bool ShowErrorList(Window owner, IList errorList)
        {
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            var buttons = new TupleList { { string.Empty, "选择出库单" }, };  //第一个后面使用隐藏关闭按钮
            errorWin = ErrorListWindow.Show(
                owner,
                new ErrorListParams()
                {
                    Title = "出库单信息列表",
                    Head = new TupleList
                    {
                        { "order_no", "出库单单号" },
                        { "error", "备注信息" },
                        { "name", "状态" }
                    },
                    Rows = errorList,
                    Key = "order_no",
                    Buttons = buttons,
                    Click = (Window self, string btn) => ErrorListHandle(self, btn),
                    DblClick = OnDblClickErrorList
                });
            return true;
        }

        /// <summary>
        /// Double-clicking a row copies its order_no into the input and confirms again. With
        /// reuseLogisticsNo on, that confirm re-runs the check with the chosen stockout number.
        /// </summary>
        private void OnDblClickErrorList(Window self, Element tr)
        {
            var tradeNo = tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(tradeNo))
            {
                return;
            }
            Q("#edt_trade_no").SetValue(tradeNo);

            OnClickConfirm();
        }

        /// <summary>
        /// A button click confirms the selected row in the same way; nothing happens when no row is
        /// selected.
        /// </summary>
        private void ErrorListHandle(Window self, string btnId)
        {
            var tr = self.Q("#error_list").SelectedRow();
            if (tr == null)
            {
                return;
            }
            var tradeNo = tr.Field("order_no").Text;
            Q("#edt_trade_no").SetValue(tradeNo);
            OnClickConfirm();
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            // Manual path: the input is trimmed and must be non-empty, then it is cleared along
            // with the shown fields before the consign call.
            var edt = Q("#edt_trade_no");
            string tradeString = edt.StringValue.Trim();
            if (tradeString == string.Empty)
            {
                ShowMsg("请输入物流单号或出库单号", true);
                return;
            }
            Q("#txt_tradeerror").SetValue(string.Empty);
            edt.SetValue(string.Empty);
            tradeInfoElement.ForEach(e => e.SetValue(string.Empty), "[field]");

            // When logistics numbers may be reused, the number is first checked for matching
            // stockouts. A non-empty result shows the pick list, and the consign waits for the
            // user's choice.
            if (reuseLogisticsNo)
            {
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", tradeString);
                if (ShowErrorList(this, errorList))
                {
                    return;
                }
            }

            // Manual consigns use the logistics chosen in #logistics_list, then overwrite
            // logisticsId with the id returned in the row.
            logisticsId = Q("#logistics_list").IntegerValue;
            try
            {
                Row ret = DB.Row("wms.stockout.Sales.singleConsign", tradeString, logisticsId, enableRePackager ? Session.UID() : 0, false);
                tradeInfoElement.Bind(ret);
                Element f = tradeInfoElement.Field("receiver_name");
                string recerName = f.StringValue;
                if (recerName.Contains("*"))
                {
                    f.SetAttr("fuzzy", string.Empty).SetState(ElementState.STATE_READONLY);
                }
                Element b = tradeInfoElement.Field("receiver_address");
                string recerAddress = b.StringValue;
                if (recerAddress.Contains("*"))
                {
                    b.SetAttr("fuzzy", string.Empty).SetState(ElementState.STATE_READONLY);
                }
                stockoutId = ret["stockout_id"].ToInteger();
                logisticsNo = ret["logistics_no"].ToString();
                logisticsId = ret["logistics_id"].ToInteger();
                string message = "发货成功！";
                if (enableRePackager)
                {
                    message = message + "打包员" + Session.Username() + "登记成功！";
                }
                int giftMask = ret["gift_mask"].ToInteger();
                if (giftWarning && giftMask != 0)
                {
                    Q("#txt_tradeerror").SetValue(message + "注意有赠品！！").SetStyleAttr("color", "blue");
                    if (audio != null)
                    {
                        audio.Play("nnn");
                    }
                }
                else
                {
                    ShowMsg(message, false);
                }
                confirmCount++;
                Q("#txt_confirm_count").SetValue(confirmCount.ToString());
            }
            catch (Exception ae)
            {
                // A failed consign clears the stored ids and shows the full exception text, and
                // printing is skipped.
                stockoutId = 0;
                logisticsNo = string.Empty;
                logisticsId = 0;
                ShowMsg(ae.ToString(), true);
                return;
            }
            // Prints right after a successful consign only when the print option is on.
            if (!enablePrint)
            {
                return;
            }
            OnClickPrint();
        }

        /// <summary>
        /// Mouse-up on the masked receiver fields asks the server for a report type. A positive
        /// type first requires the decrypt settings dialog: cancel aborts, and OK supplies the
        /// decrypt type and expiry passed to PddVirtualUtil.OnShowStockoutPlain. With a type of 0
        /// or less, both values stay 0.
        /// </summary>
        [MouseEvent("[field=receiver_name],[field=receiver_address]", (uint)MouseEvents.UP | (uint)PHASE_MASK.SINKING)]
        private void OnShowFuzzyInfo(Element e, MouseArguments evt)
        {
            var reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "stockout", stockoutId);
            int decryptType = 0; // 明文
            int date = 0;
            if (reportType > 0)
            {
                DecryptSettingParam p = new DecryptSettingParam()
                {
                    ReportType = reportType
                };
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, p) == Window.IDOK)
                {
                    decryptType = p.DecryptType;
                    date = p.ExpireDate;
                }
                else
                {
                    return;
                }
            }
            PddVirtualUtil.OnShowStockoutPlain(e, evt, stockoutId, 1, decryptType, date);
        }

        /// <summary>
        /// Prints the logistics slip for the last consigned stockout, as order type 2.
        /// </summary>
        [Click("#btn_print")]
        private void OnClickPrint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "ERP旗舰版");
                return;
            }
            // For a pushed request, printing goes ahead only when auto printing is on for this
            // order type and a printer and a valid template are saved for the logistics. For
            // logistics id 7, the keys are print_printer_logistics_7 and
            // print_temp_logistics_<type name>_7. Otherwise isAutoPrint is cleared and nothing
            // prints.
            if (useAutoScale && isAutoPrint)
            {
                string orderType = PrintConstants.GetOrderTypeString(2);
                bool ifAutoPrint = LDB.Cfg.Get("print_" + orderType + "_auto", false);
                var p = new StockSalesPrintSettingParams();
                p.OrderType = 2;
                p.HiddenBtn = false;
                p.TemplateType = (PrintTemplateType)LDB.Cfg.Get("print_service_logistics_" + logisticsId, 0);
                p.PrinterName = LDB.Cfg.Get("print_printer_logistics_" + logisticsId, string.Empty);
                p.TemplateId = LDB.Cfg.Get("print_temp_logistics_" + BatchPrintUtils.GetNameFromType(p.TemplateType) + "_" + logisticsId, "0");

                if (!ifAutoPrint || string.IsNullOrEmpty(p.PrinterName) || !SalesPrintTemplateCache.IsValidTemplateId(p.TemplateId))
                {
                    isAutoPrint = false;
                    return;
                }
            }

            // Returns the print settings for this logistics, or null when none were chosen, in
            // which case nothing prints.
            PrintOrderCfg cfg = StockSalesPrintSettingWindow.Get(this, 2, logisticsId, true, true, false);
            if (cfg == null)
            {
                return;
            }
            try
            {
                var template = templates.Get(cfg.TemplateType, cfg.TemplateId, cfg.PrinterName);
                int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
                var idList = new List<int> { stockoutId };
                // Fetches print data for the one stockout, filtered by the template's field mask,
                // prints its first row and then marks it printed. Only DbException is caught and
                // shown.
                IList list = (IList)DB.Call("wms.stockout.Sales.getPrintData", idList, 0, 2, fieldsMask, false, 1);
                IDictionary<string, object> row = (IDictionary<string, object>)list[0];

                BatchPrintUtils.SimplePrint(cfg.PrinterName, template, "物流单" + logisticsNo, row, cfg.Copies, "details", "details");
                DB.Exec("wms.stockout.Sales.markPrinted", idList, 2, 1, 0);
            }
            catch (DbException e)
            {
                ShowMsg(e.ToString(), true);
            }
        }

        [Click("#btn_reprint")]
        private void OnClickReprint()
        {
            if (stockoutId == 0)
            {
                Alert("请扫描订单", false, "ERP旗舰版");
                return;
            }
            // After confirmation the print status is reset through setPrintStatus, then the normal
            // print path runs; a failed reset stops before printing.
            if (!Confirm("确定清除物流单打印状态，并重新打印吗？", "ERP旗舰版"))
            {
                return;
            }
            try
            {
                var idList = new List<int> { stockoutId };
                DB.Call("wms.stockout.Sales.setPrintStatus", idList, -1, 0, -1);
            }
            catch (DbException e)
            {
                ShowMsg(e.ToString(), true);
                return;
            }
            OnClickPrint();
        }

        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, new StockoutSalesPostPrintSettingParams());
        }

        /// <summary>
        /// Shows the message in red for errors and blue otherwise, plays "f" or "s" when audio is
        /// on, and raises an alert only for errors when the message-box option is on.
        /// </summary>
        private void ShowMsg(string msg, bool error)
        {
            Q("#txt_tradeerror").SetValue(msg).SetStyleAttr("color", error ? "red" : "blue");
            if (enableAudio && audio != null)
            {
                audio.Play(error ? "f" : "s");
            }
            if (enableMsgbox && error)
            {
                Alert(msg, false, "ERP旗舰版");
            }
        }

        [Click("#btn_clear_zero")]
        private void OnClickClearZero()
        {
            // Resets the displayed counter and the in-memory counter together.
            Q("#txt_confirm_count").SetValue("0");
            confirmCount = 0;
        }
    }
}
