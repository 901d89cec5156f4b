/*
 * Runs a desktop print service for PDA print tasks: a window registers the local printers for a
 * warehouse, then prints each task pushed to it until the service is stopped. The abstract base
 * owns start and stop, a keep-alive that re-registers the printers every 10 seconds, and the push
 * handler that clamps copies, decodes task data and plays a success or failure sound. Subclasses
 * set their service type in LoadService and supply StartService and Print. Because
 * startedServiceType and startedServiceName are static, only one service type can run at a time
 * across all windows of this kind. The barcode subclass maps printers to templates and prints
 * goods barcodes fetched for the task's spec ids.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using fastJSON;

using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    abstract class StockPrintServiceWindow : BaseWindow<Object>
    {
        protected String currentServiceName = String.Empty;
        protected String serviceName = String.Empty;
        /// <summary>
        /// Set by each subclass's LoadService and compared with startedServiceType to tell whether
        /// this window is the one running.
        /// </summary>
        protected int currentServiceType; // 当前服务支持的打印类型
        /// <summary>
        /// 0 means no service is running in any window of this kind.
        /// </summary>
        protected static int startedServiceType = 0;
        protected static String startedServiceName = String.Empty;

        protected int warehouseId;
        /// <summary>
        /// Starts as true so that the first successful keep-alive clears the error line.
        /// </summary>
        bool disconnected = true;
        protected List<String> printerNameList;
        int keepAliveTimerId;

        // PDA消息通知
        int messageCookie;

        protected WaveOut audio;

        /// <summary>
        /// A failure to load the audio only shows an error; audio then stays null, so PlayAudio
        /// skips playback.
        /// </summary>
        protected override void OnLoad()
        {
            try
            {
                audio = ControlUtils.LoadStdWave(this, "sf");
            }
            catch(Exception ex)
            {
                ShowError("加载音频错误:" + ex.Message);
            }

            LoadService();
        }

        protected abstract void LoadService();

        /// <summary>
        /// Clears the timer and stops the service so the printers are unregistered when the window
        /// closes; StopService does nothing if another window's service is the one running.
        /// </summary>
        protected override void OnUnload()
        {
            if (keepAliveTimerId != 0)
            {
                Htmlayout.Window.ClearTimer(keepAliveTimerId);
            }

            StopService();

            if(audio != null)
            {
                audio.Close();
            }

        }

        [Click("#btn_start_stop")]
        void OnClickStartStop()
        {
            // This is the start branch: the static type is 0, so no service is running anywhere.
            if (startedServiceType == 0)
            {
                Element serviceElement = Q("#print_service_name");
                serviceName = serviceElement.StringValue.Trim();
                if(serviceName == String.Empty)
                {
                    Alert("请输入打印服务名");
                    return; 
                }
                Element warehouseListElm = Q("#warehouse_list");
                warehouseId = warehouseListElm.IntegerValue;
                if(warehouseId == 0){
                    Alert("请选择仓库");
                    return;
                }

                bool started = false;
                try
                {
                    // Set before StartService so the service counts as started during the call;
                    // the finally block resets it to 0 if StartService returns false or throws.
                    startedServiceType = currentServiceType;
                    started = StartService();
                    if (started == false)
                    {
                        return;
                    }

                    startedServiceName = currentServiceName;

                    warehouseListElm.SetState(ElementState.STATE_DISABLED, 0, true);
                    serviceElement.SetState(ElementState.STATE_READONLY, 0, true);

                    Q("#btn_start_stop").SetText("停止");

                    // Subscribes to push channel 20; StopService needs the cookie later to
                    // unsubscribe.
                    messageCookie = PushMessage.Advise(20, PrintTaskArrival);

                    // Every 10000 ms, KeepAliveHandle re-registers the printers.
                    keepAliveTimerId = Htmlayout.Window.SetInterval(KeepAliveHandle, 10000);
                }
                finally
                {
                    if (started == false)
                    {
                        startedServiceType = 0;
                    }
                }
            }
            else
            {
                // Another window's service type is running, so this window may not stop it.
                if(startedServiceType != currentServiceType){
                   Alert(startedServiceName + "打印已开启，请先关闭");
                   return;
                }
                StopService();
            }
        }

        /// <summary>
        /// Unregisters the printers, cancels the timer and the subscription, unlocks the inputs and
        /// marks no service as running. It then lets the subclass restore its own controls through
        /// ServiceStoped.
        /// </summary>
        void StopService()
        {   
            // 服务未开启直接返回
            if(startedServiceType != currentServiceType){
                return;
            }

            DB.Call("system.Service.unregisterPrinters");

            Htmlayout.Window.ClearTimer(keepAliveTimerId);
            keepAliveTimerId = 0;

            PushMessage.Unadvise(messageCookie);
            messageCookie = 0;
            
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#print_service_name").SetState(0, ElementState.STATE_READONLY, true);
            Q("#btn_start_stop").SetText("开启");

            startedServiceType = 0;

            ServiceStoped();
        }

        protected virtual void ServiceStoped()
        {
        }

        /// <summary>
        /// Skips the call when this window's service is not the running one. On failure it shows
        /// the exception and sets disconnected, so the next success clears the message again.
        /// </summary>
        void KeepAliveHandle()
        {
            // 服务未开启直接返回
            if(startedServiceType != currentServiceType){
                return;
            }

            try
            {
                DB.Call("system.Service.registerPrinters", warehouseId, currentServiceType, serviceName, this.printerNameList);
                if (disconnected)
                {
                    disconnected = false;
                    ShowError(String.Empty);
                }
            }
            catch (Exception ex)
            {
                ShowError("keep:" + ex.ToString());
                disconnected = true;
            }
        }

        protected void ShowError(String message)
        {
            Q("#error_msg").SetText(message);
		}

		/**
		 * 显示错误信息并且记录本地日志
		 */
		protected void RecordAndShowError(String message, List<int> stockoutIds = null)
		{
			// A null id list is replaced so that the log shows an empty JSON array rather than
			// nothing.
			if (stockoutIds == null)
			{
				stockoutIds = new List<int>();
			}

			Q("#error_msg").SetText(message);

			LocalLog.ErrorLog(String.Format("PDA打印错误, message: {0} , 出库单id: {1}", message, fastJSON.JSON.ToJSON(stockoutIds)));
		}

		/// <summary>
		/// Handles a pushed task only when this window's service is running and the task's
		/// service_type matches; any other task is ignored silently.
		/// </summary>
		void PrintTaskArrival(Dictionary<string, object> task)
        {
            if (startedServiceType != currentServiceType)
            {
				return;
            }

			int serviceType = (int)task["service_type"];
            if (serviceType != currentServiceType)
            {
				return;
            }

            // Copies are clamped to the range 1 to 50: 0 or a negative value becomes 1, and 80
            // becomes 50.
            int copies = (int) task["copies"];

            if (copies <= 0)
            {
                copies = 1;
            }
            else if (copies > 50)
            {
                copies = 50;
            }

            try
            {
                // Task data arrives as a JSON string. An exception from decoding or printing is
                // shown, logged and answered with the failure sound instead of leaving this
                // handler.
                Object data = CommonUtil.JSON.Decode((String)task["data"]);

                bool ret = Print(data, copies, task);

                PlayAudio(ret ? "s" : "f");
            }
            catch (Exception e)
            {
                ShowError("print:" + e.Message);
                LocalLog.ErrorLog(e);
                PlayAudio("f");
            }
        }

        protected abstract bool StartService();
        protected abstract bool Print(Object data, int copies, Dictionary<string, object> task);

        protected void PlayAudio(String tip)
        {
            if (audio != null)
            {
                audio.Play(tip);
            }
        }
    }

    [WindowAttribute(View = "stock/print_service/barcode_print.html", Title = "PDA条码打印", Width = 960, Height = 640,
                        Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
    class StockBarcodePrintServiceWindow : StockPrintServiceWindow
    {
        /// <summary>
        /// Filled only by a successful StartService; its keys are printer names as shown in the
        /// table.
        /// </summary>
        Dictionary<string, PrinterContext> printerMap; // printer name => PrinterContext
        PrintTemplateCache templateCache = new PrintTemplateCache();

        public StockBarcodePrintServiceWindow() {
        }

        /// <summary>
        /// Sets the service identity, then builds one table row per installed printer from the
        /// hidden template row. Each row's template list is bound, and the template saved for that
        /// printer name is preselected.
        /// </summary>
        protected override void LoadService()
        {
            currentServiceType = 1;
            currentServiceName = "条码";

            List<String> list = null;

            try
            {
                // If the printer list can't be read, the empty list leaves the table empty.
                list = Htmlayout.Printer.GetPrintList();
            }
            catch
            {
                Alert("获取打印机列表失败");
                list = new List<String>();
            }

            Element printerListElm = Q("#printer_list");
            Element printerTr = Q(".temp > tr");
            
            String configString = (String)LDB.Cfg["stockout_barcode_print_service_config"];
            List<Object> configList = null;
            // A missing or malformed saved config leaves configList null, so no template is
            // preselected.
            try
            {
                configList = (List<Object>)CommonUtil.JSON.Decode(configString);
            }
            catch(Exception){
            }

            foreach (String printerName in list)
            {
                Element tr = printerTr.Clone();
                tr.Field("printer").SetText(printerName);
                printerListElm.Append(tr);
                Element templateSel = tr.Field("template_id");
                templateSel.DbBindSelect("setting.PrintTemplate.getAvailableByType", "barcode");

                if (configList == null)
                {
                    continue;
                }

                // 填充模板
                foreach (IDictionary<String, Object> obj in configList)
                {
                    // The first saved entry with this name wins.
                    if ((String)obj["name"] == printerName)
                    {
                        templateSel.SetValue(obj["template_id"]);
                        break;
                    }
                }
            }
        }


        [Click("#btn_clear_cache")]
        void OnClickClearCache()
        {
            templateCache.Clear();
        }

        /// <summary>
        /// Walks the printer rows; rows with no template are marked disabled and left out, and the
        /// rest go into the printer list, the saved config and the printer map. Returning false
        /// when no row remains makes the base class reset the started state.
        /// </summary>
        protected override bool StartService()
        {
            List<String> printerNameList = new List<String>();
            List<Dictionary<string, object>> configList = new List<Dictionary<string, object>>();
            Dictionary<string, PrinterContext> printerMap = new Dictionary<string, PrinterContext>();

            Element printerList = Q("#printer_list");

            foreach (Element tr in printerList.Rows())
            {
                int templateId = tr.Field("template_id").IntegerValue;
                if (templateId == 0)
                {
                    tr.SetAttr("status", "disabled");
                    continue;
                }
                
                tr.RemoveAttr("status");

                string printerName = tr.Field("printer").Text;

                // The result is not kept; the call goes through the template cache before any task
                // arrives.
                templateCache.Get(templateId, printerName);

                Dictionary<string, Object> o = new Dictionary<string, object>();
                o["name"] = printerName;
                o["template_id"] = templateId;
                configList.Add(o);

                printerNameList.Add(printerName);
                
                PrinterContext ctx = new PrinterContext();
                ctx.TemplateId = templateId;
                ctx.TableTr = tr;

                printerMap[printerName] = ctx;
            }

            if (printerNameList.Count == 0)
            {
                Alert("请设置打印模板");
                return false;
            }

            // 简单保存打印机配置
            LDB.Cfg["stockout_barcode_print_service_config"] = CommonUtil.JSON.Stringify(configList);

            // This is the same registration the keep-alive repeats, done once now so the printers
            // are registered before the first timer tick.
            DB.Call("system.Service.registerPrinters", warehouseId, currentServiceType, serviceName, printerNameList);
            printerList.SetState(ElementState.STATE_DISABLED, 0, true);

            Q("#btn_start_stop").SetText("停止");

            // Stored on the fields only once everything has succeeded; KeepAliveHandle and Print
            // read them from here.
            this.printerNameList = printerNameList;
            this.printerMap = printerMap;

            return true;
        }

        protected override void ServiceStoped()
        {
            Q("#printer_list").SetState(0, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// An unknown printer name returns false without touching the table. Errors from the
        /// barcode print mark the printer's row with the message, while a failure in the template
        /// lookup propagates to PrintTaskArrival.
        /// </summary>
        protected override bool Print(object data, int copies, Dictionary<string, object> task)
        {
            string printerName = (String)task["printer_name"];
            if (printerMap.ContainsKey(printerName) == false)
            {
                return false;
            }

            PrinterContext ctx = printerMap[printerName];
            PrintTemplate template = templateCache.Get(ctx.TemplateId, printerName);

            try
            {
                printGoodsBarcode(template, (List<object>)data);
                printOk(ctx.TableTr, "打印条码");

                return true;
            }
            catch (Exception ex)
            {
                showError(ctx.TableTr, ex.Message);
            }

            return false;
        }

        void showError(Element tr, String errorMessage)
        {
            tr.SetAttr("status", "error");
            tr.Field("message").SetText(errorMessage);
        }

        void printOk(Element tr, String message)
        {
            tr.RemoveAttr("status");
            tr.Field("message").SetText(message);
        }

        /// <summary>
        /// Each data entry gives a spec_id and a print_count. Barcodes for all spec ids are fetched
        /// for the current warehouse in one call, and each returned barcode row is printed with its
        /// spec's count; for example, an entry with spec_id 5 and print_count 3 gives 3 for every
        /// barcode row of spec 5.
        /// </summary>
        void printGoodsBarcode(PrintTemplate template, List<Object> dataList)
        {
            if (dataList.Count == 0)
            {
                return;
            }

            List<int> specIdList = new List<int>();
            List<SpecIdNumPair> specIdNumList = new List<SpecIdNumPair>();

            foreach(IDictionary<String, Object> each in dataList)
            {
                int specId = (int)each.GetValue("spec_id", 0);
                int printCount = (int)each.GetValue("print_count", 0);
                specIdList.Add(specId);
                SpecIdNumPair ea = new SpecIdNumPair();
                ea.SpecId = specId;
                ea.Num = printCount;
                specIdNumList.Add(ea);
            }

            IList<Object> barcodeList = (IList<Object>)DB.Call("wms.StockBarcode.querySome", specIdList, warehouseId);

            foreach (IDictionary<String, Object> each in barcodeList)
            {
                int specId = (int)each.GetValue("spec_id", 0);
                // If the data repeats a spec id, Find returns the first entry's count.
                SpecIdNumPair ea = specIdNumList.Find((SpecIdNumPair obj) => { return (obj.SpecId == specId); });
                int total = ea.Num.ToInteger();
                PrintTemplate.SimplePrint(template, "货品条码:" + each["barcode"], each, total, "details", "details");
            }
        }

        /// <summary>
        /// Links a printer's chosen template to its table row, where print results and errors are
        /// shown.
        /// </summary>
        class PrinterContext
        {
            public int TemplateId;
            public Element TableTr;
        }
    }
}
