/*
 * Lets several operators pack and consign orders at the same time, each with their own barcode
 * scanner. Raw input delivers characters per device handle into a BarcodeBuffer, and each
 * completed barcode goes through OnInputChar. That method handles, in order: the error lock, the
 * unblock code, a pending operator binding, the binding instruction code, a missing operator, and
 * finally the packAndConsign call. Scanners are registered by device path and persisted in local
 * config. They link to a live handle and a TTS voice only when OnInputDeviceChange reports the
 * device connected, so the two item maps and inputCode must be kept in step. Raw input is switched
 * off around every modal dialog and switched back on afterwards.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/multiple_pack_consign.html", Title = "多人打包发货",
        Style = Style.WS_CAPTION | Style.WS_MAXIMIZE | Style.WS_CAPTION |
            Style.WS_MINIMIZEBOX | Style.WS_DLGFRAME | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class StockSalesMultipleConsignWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds only scanners that are configured and currently connected, keyed by the handle raw
        /// input reports.
        /// </summary>
        IDictionary<IntPtr, ScanerItem> deviceHandleToItemMap = new Dictionary<IntPtr, ScanerItem>();
        /// <summary>
        /// Holds every configured scanner, connected or not; SaveConfig writes out exactly these
        /// entries.
        /// </summary>
        IDictionary<string, ScanerItem> devicePathToItemMap = new Dictionary<string, ScanerItem>();
        BarcodeBuffer buffer = new BarcodeBuffer();
        /// <summary>
        /// Per device path; a non-empty value means the binding instruction was scanned and the
        /// next barcode is read as an employee number.
        /// </summary>
        IDictionary<string, string> inputCode = new Dictionary<string, string>();
        /// <summary>
        /// Maps employee_no to employee_id for users with the packager or consigner role.
        /// </summary>
        Dictionary<string, string> employeeMap = new Dictionary<string, string>();
        private bool isAbnormalOrderNotInspect = false;
        private bool openErrorSpeak = true;
        int operateType = 0;
        private String unblockCode = null;
        private String operationCode = null;
        WaveOut audio;
        /// <summary>
        /// Day the per-scanner OrderCount values belong to; a success on a different day restarts
        /// the count.
        /// </summary>
        private string CurrentDate;
        private int voiceSpeakRate = 0;

        public StockSalesMultipleConsignWindow() : base() { }
        protected override void OnLoad()
        {
            this.Maximize();

            // Reads the select's initial value, because its change handler only fires on later
            // changes.
            OnScanOperateTypeChanged();
            CurrentDate = Service.Session.Now.ToString("yyyy-MM-dd");
            unblockCode = (String)DB.Cfg["stock_sales_pack_consign_unblock_code"];
            if (string.IsNullOrEmpty(unblockCode))
                SetTimeout(() => Alert("请设置出错解除码"), 1);
            operationCode = (String)DB.Cfg["stockout_package_start_barcode_instruction"];
            if (string.IsNullOrEmpty(operationCode))
                SetTimeout(() => Alert("请设置多人打包发货条码指令"), 1);

            IList employeelist = (IList)DB.Call("setting.Employee.getByRole",
                new object[] { "packager;consigner" });
            foreach (Row employee in employeelist)
            {
                string employee_no = employee.GetValue("employee_no", string.Empty).ToString();
                string employee_id = employee.GetValue("employee_id", string.Empty).ToString();
                employeeMap.Add(employee_no, employee_id);
            }

            // Configured scanners are loaded before raw input starts, because OnInputDeviceChange
            // ignores device paths not already in devicePathToItemMap.
            LoadConfig();

            EnableRawInput(OnInputChar, OnInputDeviceChange);

            audio = ControlUtils.LoadStdWave(this, "sf");
        }

        protected override void OnUnload()
        {
            foreach (ScanerItem item in devicePathToItemMap.Values)
                if (item.tts != null)
                    item.tts.Dispose();
            employeeMap = null;
        }

        [Click("#btn_add")]
        private void OnAddScaner()
        {
            // While the dialog is open, scans cannot submit orders. CheckScaner validates and adds
            // the device chosen in the dialog.
            Window.DisableRawInput();
            DoModal<StockSalesChooseBarcodeScanerWindow, Func<String, String, String>>(null, CheckScaner);
            EnableRawInput(OnInputChar, OnInputDeviceChange);
        }

        [Click("#btn_del")]
        private void OnDelScaner()
        {
            Element list = Q("#barcode_scaner_list");
            if (list.NoneSelectedRow())
            {
                Alert("请选择要删除的扫码枪");
                return;
            }
            if (!Confirm("确定要删除所选的扫码枪吗？")) return;

            // Each checked scanner is removed from all three maps. A disconnected scanner has
            // DeviceHandle IntPtr.Zero, and removing that absent key does nothing.
            list.FindAll("tr:checked").ForEach((tr) =>
            {
                string devicePath = tr.Attr("device");
                ScanerItem item = devicePathToItemMap[devicePath];
                devicePathToItemMap.Remove(devicePath);
                deviceHandleToItemMap.Remove(item.DeviceHandle);
                inputCode.Remove(devicePath);
                tr.Destroy(true);
            });

            SaveConfig();
        }

        [SelectChanged("#scan_operate_type")]
        void OnScanOperateTypeChanged()
        {
            operateType = Q("#scan_operate_type").IntegerValue;
        }

        [SelectChanged("[field=operator_id]")]
        private void OnOperatorIdChanged(Element el)
        {
            Element tr = el.SelectParent("tr");
            string devicePath = tr.Attr("device");
            ScanerItem item = devicePathToItemMap[devicePath];

            item.OperatorId = el.IntegerValue;
            item.OperatorName = el.Q("option:checked").Text;
            // An empty ErrorOrderNo is the no-operator marker set in OnInputChar, so picking an
            // operator clears it. A real order number stays and still needs the unblock code.
            if (string.Empty == item.ErrorOrderNo)
            {
                item.Tr.RemoveAttr("error");
                item.Tr.Field("message").SetText(string.Empty);
                item.ErrorOrderNo = null;
            }
            // The status message is refreshed only for scanners that are connected with a voice
            // and not locked by an order error.
            if (null == item.ErrorOrderNo && item.tts != null)
            {
                item.Tr.SetAttr("error", item.OperatorId == 0 ? string.Empty : null);
                item.Tr.Field("message").SetText(item.OperatorId == 0 ? "请扫描操作员账号" : "操作员绑定成功");
            }

            // A manual selection cancels any pending scan-based binding.
            inputCode[item.DevicePath] = null;
            SaveConfig();
        }

        /// <summary>
        /// Returns an error text, or null on success. A null name also returns null but adds
        /// nothing. Names are compared case-insensitively.
        /// </summary>
        private string CheckScaner(string devicePath, String scanerName)
        {
            if (devicePathToItemMap.ContainsKey(devicePath))
                return "该扫码枪设备已添加";

            if (scanerName == null) return null;
            scanerName = scanerName.Trim();

            if (devicePathToItemMap.Any((item) => string.Compare(item.Value.ScanerName, scanerName, true) == 0))
                return "扫码枪名字重复，请换一个试试";

            AddScaner(devicePath, scanerName, 0);
            return null;
        }

        /// <summary>
        /// ErrorOrderNo is null when the scanner is clear, an empty string when a scan came in
        /// without an operator, and otherwise the order number that failed and now blocks further
        /// scans. DeviceHandle and tts are set only while the device is connected.
        /// </summary>
        class ScanerItem
        {
            public string DevicePath;
            public string ScanerName;
            public int OperatorId;
            public string OperatorName;
            public Element Tr;
            public IntPtr DeviceHandle;
            public String ErrorOrderNo;
            public int OrderCount;
            public TTS tts;
        }

        /// <summary>
        /// Registers the scanner by path only; the handle link and TTS are added later by
        /// OnInputDeviceChange. The operator name is taken from whichever option the select shows
        /// for operatorId.
        /// </summary>
        void AddScaner(string devicePath, string scanerName, int operatorId)
        {
            Element tr = Q("table.temp > tr").Clone();
            Element list = Q("#barcode_scaner_list");
            list.Append(tr);
            tr.Field("name").SetText(scanerName);
            tr.Field("operator_id").SetValue(operatorId);
            tr.SetAttr("device", devicePath);

            ScanerItem item = new ScanerItem();
            item.DevicePath = devicePath;
            item.ScanerName = scanerName;
            item.Tr = tr;
            item.OperatorId = operatorId;
            item.OperatorName = tr.Field("operator_id").Q("option:checked").Text;

            devicePathToItemMap[devicePath] = item;
            inputCode[devicePath] = null;
        }

        void OnInputChar(IntPtr deviceHandle, char code)
        {
            // Characters from devices that are not linked scanners, such as keyboards, are ignored
            // and never reach the buffer.
            if (!deviceHandleToItemMap.ContainsKey(deviceHandle)) return;

            string barcode = buffer.Append(deviceHandle, code);
            if (barcode == null) return;

            ScanerItem item = deviceHandleToItemMap[deviceHandle];
            TTS tts = item.tts;
            Element errorTr = item.Tr;
            //上次出错的扫码枪
            if (!string.IsNullOrEmpty(item.ErrorOrderNo))
            {
                //订单异常无需检验的情况下
                if (isAbnormalOrderNotInspect == true)
                    errorTr.RemoveAttr("error");
                else
                {
                    //判断出错解除码
                    if (string.IsNullOrEmpty(unblockCode) && openErrorSpeak)
                    {
                        // tts is null when the TTS engine failed to load on connect, so nothing
                        // is spoken then.
                        tts?.Speak("请设置出错解除码");
                        return;
                    }

                    // A case-insensitive match clears the lock, and the unblock barcode itself is
                    // consumed.
                    if (string.Compare(unblockCode, barcode, true) == 0)
                    {
                        item.ErrorOrderNo = null;
                        errorTr.RemoveAttr("error");
                        errorTr.Field("message").SetText("已解除");
                        return;
                    }
                    else
                    {
                        if (openErrorSpeak)
                            tts?.Speak($"{item.ScanerName},上次出错");
                        return;
                    };
                }
            }

            // Scanning the unblock code on a scanner that is not locked only announces its
            // operator and scanner name.
            if (string.Compare(barcode, unblockCode, true) == 0)
            {
                if (openErrorSpeak)
                    tts?.Speak($"操作员:{item.OperatorName},扫码枪:{item.ScanerName}");
                return;
            }

            //该设备如果选择了操作员就可以接收员工绑定
            if (!string.IsNullOrEmpty(inputCode[item.DevicePath]))
            {
                // The barcode is read as an employee_no and mapped to an employee_id, which is
                // matched against each operator option's value. For example, "A01" maps to "17",
                // so the option with value "17" is bound.
                var nummber = employeeMap.GetValue(barcode, null);
                bool isbind = true;
                ScanerItem itemPath = devicePathToItemMap[item.DevicePath];
                Element tr = itemPath.Tr;
                // The finally block runs even after the returns inside try. It clears the pending
                // state only on success, writes the operator to the select, and saves the config.
                ForEach((element) =>
                {
                    if (nummber == element.Attr("value"))
                    {
                        try
                        {
                            itemPath.OperatorId = nummber.ToInteger();
                            itemPath.OperatorName = element.Value.ToString();
                            itemPath.ScanerName = item.ScanerName;
                            tr.RemoveAttr("error").SetAttr("online", string.Empty);
                            tr.Field("message").SetText("操作员绑定成功");
                            if (openErrorSpeak)
                                itemPath.tts?.Speak($"扫码枪{item.ScanerName}已绑定操作员{item.OperatorName}");
                            return;
                        }
                        catch (Exception)
                        {
                            isbind = false;
                            itemPath.OperatorId = 0;
                            itemPath.OperatorName = "无";
                            itemPath.Tr.SetAttr("error", string.Empty);
                            tr.Field("message").SetText("操作员不存在");
                            if (openErrorSpeak)
                                itemPath.tts?.Speak($"扫码枪{item.ScanerName}绑定失败,请扫描操作员");
                            return;
                        }
                        finally
                        {
                            if (isbind == true)
                                inputCode[item.DevicePath] = null;
                            tr.Field("operator_id").SetValue(itemPath.OperatorId);
                            SaveConfig();
                        }
                    }
                }, "[field='operator_id'] option");

                // When no option matched, OperatorId is still 0 from the instruction scan. The
                // failure is reported, and inputCode stays set so the next scan tries binding
                // again.
                if (item.OperatorId == 0)
                {
                    item.Tr.Field("message").SetText("操作员不存在");
                    if (openErrorSpeak)
                        item.tts?.Speak($"扫码枪{item.ScanerName}绑定失败,请扫描操作员");
                }
                return;
            }

            //当系统收到绑定操作员的条码
            if ((barcode == operationCode) || barcode.Equals(operationCode))
            {
                item.OperatorId = 0;
                item.OperatorName = "无";
                item.Tr.SetAttr("error", string.Empty);
                item.Tr.Field("message").SetText("请扫描操作员账号");
                if (openErrorSpeak)
                    tts?.Speak($"扫码枪{item.ScanerName}待绑定,请扫描操作员");
                item.Tr.Field("operator_id").SetValue(item.OperatorId);
                inputCode[item.DevicePath] = barcode;
                SaveConfig();
                return;
            }

            if (item.OperatorId == 0)
            {
                String msg = "扫码枪未设置操作员";
                if (openErrorSpeak) tts?.Speak(msg);
                Element table1 = item.Tr;
                table1.SetAttr("error", string.Empty);
                table1.Field("message").SetText(msg);
                // The empty-string marker is skipped by the IsNullOrEmpty lock check above, so
                // later scans are not blocked; they hit this branch again until an operator is
                // set.
                item.ErrorOrderNo = string.Empty;
                return;
            }

            try
            {
                DB.Call("wms.stockout.Sales.packAndConsign", new object[] { barcode, item.OperatorId, operateType });
                string today = Service.Session.Now.ToString("yyyy-MM-dd");
                // For example, a count of 5 on the stored day becomes 6, while the first success
                // on a new day sets it to 1 and moves CurrentDate.
                if (today == CurrentDate)
                    item.OrderCount++;
                else
                {
                    item.OrderCount = 1;
                    CurrentDate = today;
                }
                item.Tr.Field("count").SetValue(item.OrderCount);
                item.Tr.Field("message").SetText($"单号:{barcode}, 成功");
                if (audio != null) audio.Play("s");
            }
            catch (DbException e)
            {
                string subCode = e.SubCode;
                string msg = e.Message;
                Element table1 = item.Tr;
                table1.Field("message").SetText(msg);
                if (openErrorSpeak)
                    tts?.Speak($"操作员:{item.OperatorName},扫码枪:{item.ScanerName},{msg},请检查");
                // Failures whose SubCode contains "unblock" only show and speak the message. Any
                // other failure locks the scanner on this barcode until the unblock code is
                // scanned.
                if ((string.IsNullOrEmpty(subCode) || subCode.IndexOf("unblock") < 0))
                {
                    item.ErrorOrderNo = barcode;
                    table1.SetAttr("error", string.Empty);
                }
            }
        }

        private void OnInputDeviceChange(IntPtr deviceHandle, string devicePath)
        {
            // A null path means the device was removed. The scanner stays configured but loses its
            // handle, voice, online mark and any half-read characters.
            if (devicePath == null)
            {
                //钩子返回空：移除扫码枪
                if (!(deviceHandleToItemMap.ContainsKey(deviceHandle))) return;
                ScanerItem item = deviceHandleToItemMap[deviceHandle];
                //扫码枪移除，指针清空
                item.DeviceHandle = IntPtr.Zero;
                //移除扫描枪选择框的选中状态
                item.Tr.RemoveAttr("online");
                //删除语音播报
                if (item.tts != null)
                {
                    item.tts.Dispose();
                    item.tts = null;
                }
                deviceHandleToItemMap.Remove(deviceHandle);
                buffer.Remove(deviceHandle);
            }
            else
            {
                //add scaner to map
                if ((deviceHandleToItemMap.ContainsKey(deviceHandle)) ||
                        (!devicePathToItemMap.ContainsKey(devicePath))) return;
                ScanerItem item = devicePathToItemMap[devicePath];
                item.DeviceHandle = deviceHandle;
                try
                {
                    item.tts = new TTS();
                    item.tts.SetRate(voiceSpeakRate);
                }
                catch
                {
                    // If TTS fails, tts stays null and the scanner is still linked; later speech
                    // calls are skipped through the null checks.
                    Alert("TTS引擎加载异常\n请检查或安装“微软TTS语音引擎”");
                }
                //添加扫码枪到deviceHandleToItemMap对应关系
                deviceHandleToItemMap[deviceHandle] = item;
                //扫描枪选择框打钩
                item.Tr.SetAttr("online", string.Empty);
            }
        }

        private void LoadConfig()
        {
            // Voice settings and the scanner list come from local config (LDB), while the
            // abnormal-order flag comes from DB.Cfg.
            voiceSpeakRate = LDB.Cfg.Get("multiple_consign_voice_rate", 0);
            openErrorSpeak = LDB.Cfg.Get("multiple_consign_error_speak", true);
            String scanerCfg = (String)LDB.Cfg["stock_sales_multiple_consign_scaners"];
            //异常订单是否免检
            isAbnormalOrderNotInspect = DB.Cfg.Get("stockout_abnormal_order_not_inspect", false);
            if (String.IsNullOrEmpty(scanerCfg)) return;
            // The stored JSON is a list of {device, scaner, operator} maps. Any exception stops
            // loading silently, and scanners added before the failure remain.
            try
            {
                var list = (List<object>)JSON.Decode(scanerCfg);
                foreach (var item in list)
                {
                    var map = (IDictionary<string, object>)item;
                    var devicePath = (string)map["device"];
                    var scanerName = (string)map["scaner"];
                    var operatorId = (int)map["operator"];
                    AddScaner(devicePath, scanerName, operatorId);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Overwrites the stored list with every configured scanner. It runs after each change to
        /// the scanner set or to a scanner's operator.
        /// </summary>
        private void SaveConfig()
        {
            List<Dictionary<String, object>> list = new List<Dictionary<String, object>>();
            foreach (var item in devicePathToItemMap)
            {
                var map = new Dictionary<String, object>();
                map["device"] = item.Value.DevicePath;
                map["scaner"] = item.Value.ScanerName;
                map["operator"] = item.Value.OperatorId;
                list.Add(map);
            }
            LDB.Cfg["stock_sales_multiple_consign_scaners"] = JSON.Stringify(list);
        }

        [Click("#btn_sys_sounds")]
        private void OnClickSysSounds()
        {
            List<KeyValuePair<int, String>> items = new List<KeyValuePair<int, String>>();
            // Offers rates from -10 to 10 inclusive, 21 options in all.
            for (int i = -10; i < 10 + 1; ++i)
                items.Add(new KeyValuePair<int, String>(i, i == 0 ? "0(默认值,建议0~4)" : Convert.ToString(i)));

            var vali = new SelectInput
            {
                Title = "自定义语速:",
                Options = items,
                Value = voiceSpeakRate,
            };

            var open = new CheckInput
            {
                Title = "开启错误提示音",
                Value = openErrorSpeak
            };
            Window.DisableRawInput();
            int result = DoModal<TextInputWindow, InputField[]>(null,
                new InputField[] { vali, open}
                );
            EnableRawInput(OnInputChar, OnInputDeviceChange);
            if (result != 1) return;

            int read = vali.Value;
            bool isopen = open.Value;

            // Each setting is stored only when it changed, and a new rate is applied straight away
            // to the connected voices.
            if (voiceSpeakRate != read)
            {
                voiceSpeakRate = read;
                LDB.Cfg.Set("multiple_consign_voice_rate", voiceSpeakRate);
                ChangeRate();
            }

            if (openErrorSpeak != isopen)
            {
                openErrorSpeak = isopen;
                LDB.Cfg.Set("multiple_consign_error_speak",openErrorSpeak);
            }
        }

        void ChangeRate()
        {
            try
            {
                // An exception from any SetRate ends the loop, so voices after it keep their old
                // rate.
                foreach (var item in devicePathToItemMap.Values)
                    if (item.tts != null)
                        item.tts.SetRate(voiceSpeakRate);

            }
            catch
            {
                Alert("TTS引擎加载异常\n请检查或安装“微软TTS语音引擎”");
            }
        }
    }
}
