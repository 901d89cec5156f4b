/*
 * Runs a tag printing service that sends print tasks to local printers, each with a chosen tag
 * template. LoadService builds one table row per installed printer and restores each row's saved
 * template from a JSON config value. StartService keeps only the rows that have a template, saves
 * that choice, registers the printers with the service, locks the table and fills the printer map
 * that Print uses. Print finds the task's printer in that map, takes its template from a shared
 * cache, prints the task data through printTags and writes the outcome onto the printer's row.
 */
using System;
using CommonUtil;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using HTML = Htmlayout;

namespace LorreZo.Control
{
    [HTML.Window(View = "stock/print_service/tags_print.html", Title = "PDA吊牌打印", Style = HTML.Style.WS_CHILD | HTML.Style.WS_VISIBLE | HTML.Style.WS_CLIPCHILDREN, Width = 960, Height = 640)]
    class StockTagsPrintServiceWindow : StockPrintServiceWindow
    {
        /// <summary>
        /// Links a registered printer to its template id and to the table row where its status and
        /// messages are shown.
        /// </summary>
        class PrinterContext
        {
            public int TemplateId;
            public HTML.Element TableTr;
        }

        /// <summary>
        /// Filled only when StartService succeeds; a failed start leaves the earlier map in place.
        /// </summary>
        Dictionary<string, PrinterContext> printerMap = null;

        /// <summary>
        /// Template cache shared by StartService, Print and the clear-cache button.
        /// </summary>
        PrintTemplateCache templateCache = new PrintTemplateCache();

        protected override void LoadService()
        {
            currentServiceType = 5;
            currentServiceName = "吊牌";

            List<string> printerNames;

            try
            {
                // If the printer list cannot be read, the user is alerted and the table stays
                // empty, so no printer can be started.
                printerNames = HTML.Printer.GetPrintList();
            }
            catch
            {
                Alert("获取打印机列表失败", false);
                printerNames = new List<string>();
            }

            var tableBody = Q("#printer_list");
            var tableTrTemplate = Q(".temp > tr");
            var serviceConfig = (string)LDB.Cfg["stock_tags_print_service_config"];
            List<object> prevPrinters = null;
            try
            {
                // Any decode failure leaves prevPrinters null, and every row then starts without a
                // restored template.
                prevPrinters = (List<object>)JSON.Decode(serviceConfig);
            }
            catch (Exception)
            { }

            foreach (var printerName in printerNames)
            {
                var tableTr = tableTrTemplate.Clone();
                tableTr.Field("printer").SetText(printerName);
                tableBody.Append(tableTr);

                var fieldTplSel = tableTr.Field("template_id");

                // Each row's selector lists the available templates of type "tags", and the stored
                // choice is applied to it afterwards.
                fieldTplSel.DbBindSelect("setting.PrintTemplate.getAvailableByType", new object[] { "tags" });

                if (prevPrinters == null)
                    continue;
                // Saved entries hold the name and template_id keys that StartService writes. The
                // first entry whose name matches the printer sets its template.
                foreach (IDictionary<string, object> printer in prevPrinters)
                {
                    if ((string)printer["name"] == printerName)
                    {
                        fieldTplSel.SetValue(printer["template_id"]);
                        break;
                    }
                }
            }
        }

        [HTML.Click("#btn_clear_cache")]
        void OnClickClearCache()
        {
            // Empties the cache, so the next Get has no earlier template to return.
            templateCache.Clear();
        }
        protected override bool StartService()
        {
            var printerNameList = new List<string>();
            var serviceConfig = new List<IDictionary<string, object>>();
            // Filled in a local map and assigned to the field only after the checks pass.
            var printerMap = new Dictionary<string, PrinterContext>();

            var tableBody = Q("#printer_list");

            foreach (var tr in tableBody.Rows())
            {
                var templateId = tr.Field("template_id").IntegerValue;

                //未选择模版
                if (templateId == 0)
                {
                    // A row with no template is marked disabled and left out. With three printers
                    // and one unset, two are registered.
                    tr.SetAttr("status", "disabled");
                    continue;
                }
                tr.RemoveAttr("status");
                var printerName = tr.Field("printer").Text;

                // The returned template is not used here; Print makes the same call for each task.
                templateCache.Get(templateId, printerName, null);

                serviceConfig.Add(new Dictionary<string, object> { 
					{"name", printerName},
					{"template_id", templateId}
				});

                printerNameList.Add(printerName);
                printerMap[printerName] = new PrinterContext
                {
                    TemplateId = templateId,
                    TableTr = tr
                };
            }

            //没有可打印模版
            if (printerNameList.Count == 0)
            {
                // Nothing is saved or registered when no row has a template.
                Alert("请设置打印模板", false);
                return false;
            }

            // Saves the current printer-to-template choice in the format that LoadService
            // restores.
            LDB.Cfg["stock_tags_print_service_config"] = JSON.Stringify(serviceConfig);

            DB.Call("system.Service.registerPrinters",
                warehouseId,
                currentServiceType,
                serviceName,
                printerNameList
            );

            // The table is disabled while the service runs and is enabled again in ServiceStoped.
            tableBody.SetState(HTML.ElementState.STATE_DISABLED, 0);
            Q("#btn_start_stop").SetText("停止");

            this.printerNameList = printerNameList;
            this.printerMap = printerMap;
            return true;
        }
        protected override void ServiceStoped()
        {
            Q("#printer_list").SetState(0, HTML.ElementState.STATE_DISABLED);
        }
        protected override bool Print(dynamic data, int copies, Dictionary<string, dynamic> task)
        {
            //打印机名
            var printerName = (string)task["printer_name"];

            // A task for a printer that was not registered in the last successful start is
            // refused.
            if (!printerMap.ContainsKey(printerName))
                return false;

            var printerContext = printerMap[printerName];

            var template = templateCache.Get(
                printerContext.TemplateId,
                printerName,
                null
            );

            // Any exception from the cast, the detail query or the printing is shown on the
            // printer's row, and the call returns false.
            try
            {
                var dataList = (List<object>)data;
                printTags(template, dataList);
                printOk(printerContext.TableTr, "打印吊牌");
                return true;
            }
            catch (Exception e)
            {
                showError(printerContext.TableTr, e.Message);
            }
            return false;
        }
        void showError(HTML.Element tr, string errorMessage)
        {
            tr.SetAttr("status", "error");
            tr.Field("message").SetText(errorMessage);
        }

        void printOk(HTML.Element tr, string message)
        {
            tr.RemoveAttr("status");
            tr.Field("message").SetText(message);
        }
        void printTags(LorreZo.Service.PrintTemplate template, List<dynamic> dataList)
        {
            // An empty task list prints nothing and makes no database call.
            if (dataList.Count == 0)
                return;

            List<string> specIdList = new List<string>();
            List<SpecIdNumPair> specIdNums = new List<SpecIdNumPair>();
            foreach (IDictionary<string, object> item in dataList)
            {
                // Each entry must carry int values for spec_id and num, because the boxed values
                // are cast directly.
                int spec_id = (int)item.GetValue("spec_id", 0);
                int num = (int)item.GetValue("num", 0);
                specIdList.Add(spec_id.ToString());
                SpecIdNumPair pair = new SpecIdNumPair();
                pair.SpecId = spec_id;
                pair.Num = num;
                specIdNums.Add(pair);
            }

            // All labels in one task share this run name, stamped from the session time to the
            // second.
            string externalNo = "吊牌打印_" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            IList<object> detailData = (IList<object>)DB.Call(
                "wms.stockout.Sales.queryTagsPrintDetail",
                specIdList,
                3
            );

            foreach (IDictionary<string, object> item in detailData)
            {
                int specId = (int)item.GetValue("spec_id", 0);
                // Each detail row prints the quantity of the first task entry with the same spec
                // id. If one spec appears twice in the task, only its first num is used.
                SpecIdNumPair pair = specIdNums.Find(obj => obj.SpecId == specId);
                int printNum = pair.Num.ToInteger();

                LorreZo.Service.PrintTemplate.SimplePrint(
                    template, externalNo, item, printNum, "details", "details"
                );
            }
        }
    }
}
