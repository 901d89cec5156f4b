/*
 * Runs a JIT pack-box print service. LoadService adds one table row for each installed printer,
 * with two template selectors filled from the available stockout_jit templates and preselected
 * from a saved JSON config. StartService reads the rows back and disables any row that lacks
 * either template. It then preloads the chosen templates, saves the config, registers the printers
 * with the server and builds printerMap. Print looks up the task's printer in printerMap and, for
 * each of that printer's two templates, fetches data for the pack ids and prints each pack,
 * writing success or error onto the row. StartService must succeed before Print is called, because
 * printerMap is assigned only there.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/print_service/jit_pack_box_print.html", Title = "JIT装箱打印", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX, Width = 960, Height = 640)]
    class JitStockoutPackPrintServiceWindow : StockPrintServiceWindow
    {
        /// <summary>
        /// 模板缓存
        /// </summary>
        PrintTemplateCache templateCache = new PrintTemplateCache();
        /// <summary>
        /// 服务号打印机的tr
        /// </summary>
        Dictionary<String, PrinterContext> printerMap;

        /// <summary>
        /// Per-printer state used by Print: the table row that shows status and messages, and the
        /// template ids in order (first, then second), which Print counts with its index.
        /// </summary>
        class PrinterContext
        {
            public Element TableTr;
            public List<Int32> TemplateIds;
        }

        protected override void LoadService()
        {
            // This type number is sent to registerPrinters when the service starts.
            currentServiceType = 4;
            currentServiceName = "JIT装箱";
            List<String> printerList = null;
            try
            {
                printerList = Printer.GetPrintList();
            }
            catch
            {
                // If the printer list cannot be read, the window continues with an empty list, so
                // no rows are built and StartService later stops with its "set templates" alert.
                Alert("获取打印机列表失败");
                printerList = new List<String>();
            }
            Element table = Q("#printer_list");
            Element printerTr = Q(".temp > tr");
            String printerConfigText = (String)LDB.Cfg["jit_stockout_pack_print_service_config"];
            List<Object> printerConfig = null;
            try
            {
                // If decoding throws, the exception is swallowed and printerConfig stays null, so
                // the rows get no preselected templates.
                printerConfig = (List<Object>)JSON.Decode(printerConfigText);
            }
            catch (Exception) { }
            foreach (String printerName in printerList)
            {
                // Each printer row is a clone of the hidden template row under .temp.
                Element tr = printerTr.Clone();
                tr.Field("printer").SetText(printerName);
                table.Append(tr);

                Element template1El = tr.Field("template_id1");
                Element template2El = tr.Field("template_id2");
                template1El.DbBindSelect("setting.PrintTemplate.getAvailableByType", "stockout_jit");
                template2El.DbBindSelect("setting.PrintTemplate.getAvailableByType", "stockout_jit");

                // Without a saved config the selectors are left unset, and the loop moves on to
                // the next printer.
                if (printerConfig == null) { continue; }
                // Items have the name/template_id1/template_id2 shape that StartService writes,
                // and the break makes the first item matching this printer win.
                foreach (IDictionary<String, Object> item in printerConfig)
                {
                    if ((String)item["name"] == printerName)
                    {
                        template1El.SetValue(item["template_id1"], true);
                        template2El.SetValue(item["template_id2"], true);
                        break;
                    }
                }
            }
        }

        [Click("#btn_clear_cache")]
        void OnClickClearCache()
        {
            this.templateCache.Clear();
        }

        protected override Boolean StartService()
        {
            List<String> printerNameList = new List<string>();
            List<Object> printerConfig = new List<object>();

            // The map is built locally and copied to the field only when the start succeeds, so a
            // failed start leaves the previous map in place.
            Dictionary<String, PrinterContext> printerMap = new Dictionary<String, PrinterContext>();

            Element table = Q("#printer_list");
            //取得打印模板和打印机之间的关系
            foreach (Element tr in table.Rows())
            {
                Int32 template1Id = tr.Field("template_id1").IntegerValue;
                Int32 template2Id = tr.Field("template_id2").IntegerValue;
                // A row with either template id equal to 0 is marked disabled and left out of the
                // config, the registration and the map.
                if (template1Id == 0 || template2Id == 0)
                {
                    tr.SetAttr("status", "disabled");
                    continue;
                }
                // Clears any earlier disabled or error status from the row before it is used
                // again.
                tr.RemoveAttr("status");
                String printerName = tr.Field("printer").Text;
                //加载模板
                templateCache.Get(template1Id, printerName, null);
                templateCache.Get(template2Id, printerName, null);
                Dictionary<String, Object> item = new Dictionary<String,Object>();
                item["name"] = printerName;
                item["template_id1"] = template1Id;
                item["template_id2"] = template2Id;
                printerConfig.Add(item);
                //打印机列表
                printerNameList.Add(printerName);

                PrinterContext context = new PrinterContext();
                List<Int32> templateIdList = new List<int>();
                templateIdList.Add(template1Id);
                templateIdList.Add(template2Id);
                context.TableTr = tr;
                context.TemplateIds = templateIdList;
                printerMap[printerName] = context;
            }
            // When no row has both templates set, nothing is saved or registered and the start
            // fails.
            if (printerNameList.Count == 0)
            {
                Alert("请设置打印模板");
                return false;
            }
            //保存打印机的配置
            LDB.Cfg["jit_stockout_pack_print_service_config"] = JSON.Stringify(printerConfig);
            //开始注册打印机
            DB.Call("system.Service.registerPrinters", warehouseId, currentServiceType, serviceName, printerNameList);
            //锁定设置界面
            table.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
            Q("#btn_start_stop").SetText("停止");

            //记录打印机列表
            this.printerNameList = printerNameList;
            this.printerMap = printerMap;
            return true;
        }

        protected override void ServiceStoped()
        {
            // Reverses the disable applied in StartService, so the printer settings can be edited
            // again.
            Q("#printer_list").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
        }

        protected override Boolean Print(Object data, Int32 copies, Dictionary<String, Object> task)
        {
            String printerName = (String)task["printer_name"];
            // A task for a printer that is not in the running map is rejected.
            if (!printerMap.ContainsKey(printerName)) { return false; }
            PrinterContext context = printerMap[printerName];

            List<Int32> templateIds = context.TemplateIds;
            // index is 1 for the first template and 2 for the second; the skip branches increment
            // it themselves because continue jumps past the increment at the end of the loop.
            Int32 index = 1;
            foreach (Int32 tid in templateIds)
            {
                PrintTemplate template = templateCache.Get(tid, printerName, null);
                try
                {
                    // The data must be a list whose first element is a list of pack rows; only
                    // that first element is used. A shape mismatch throws inside the try and marks
                    // the row as an error.
                    List<Object> orderList = (List<Object>)data;
                    Object row = orderList[0];
                    List<Object> packRowList = (List<Object>)row;
                    OrderedDictionary<String, Object> packRow = (OrderedDictionary<String, Object>)packRowList[0];
                    Int32 type = (Int32)packRow.GetValue("type", 0);
                    // The type of the first pack row selects the templates: type 2 skips template
                    // 1 and type 1 skips template 2, while any other type prints with both. For
                    // type 1, index 1 prints and index 2 is skipped.
                    if (type == 2 && index == 1)
                    {
                        index++;
                        continue;
                    }
                    else if (type == 1 && index == 2)
                    {
                        index++;
                        continue;
                    }

                    List<Object> idList = new List<Object>();
                    foreach (OrderedDictionary<String, Object> pack in packRowList)
                    {
                        // A pack without an id contributes 0 to the list.
                        idList.Add(pack.GetValue("id", 0));
                    }

                    List<String> orderNos = printGoodsPack(template, idList);
                    // Also clears the row status, so if one template fails and a later one
                    // succeeds, the row ends without an error.
                    printOk(context.TableTr, "打印JIT装箱信息:" + String.Join(",", orderNos));
                }
                catch (Exception e)
                {
                    showError(context.TableTr, e.Message);
                }
                index++;
            }

            Element tableTr = context.TableTr;
            // The result is false only when the row status is still "error" after the loop, which
            // reflects the last template that was attempted.
            if (tableTr.Attr("status") != null && tableTr.Attr("status").Equals("error"))
            {
                return false;
            }
            return true;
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

        List<String> printGoodsPack(PrintTemplate template, List<Object> packIdList)
        {
            List<String> orderNoList = new List<String>();
            // An empty id list returns an empty result without calling the server.
            if(packIdList.Count == 0){
                return orderNoList;
            }
            List<Object> packInfoList = (List<Object>)DB.Call("wms.stockout.JitOrder.getPrintData", packIdList);
            foreach (IDictionary<String, Object> pack in packInfoList)
            {
                String orderNo = (String)pack.GetValue("order_no", String.Empty);
                orderNoList.Add(orderNo);
                // The print title is rebuilt for each pack with the current session time, down to
                // the second.
                String printTitle = "JIT装箱_" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss");

                // Prints one copy of each pack with the given template.
                PrintTemplate.SimplePrint(template, printTitle, pack, 1, "details", "details");
            }
            return orderNoList;
        }

    }
}
