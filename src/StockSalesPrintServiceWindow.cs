/*
 * Runs a warehouse print service window that prints sales stockout documents: logistics bills,
 * delivery notes (sendbill) and pick lists. LoadService fills the setting controls from saved
 * config and the shared print context, and StartService checks them, saves them back and locks the
 * controls until ServiceStoped unlocks them. Print receives a pick order number, fetches its rows
 * grouped by logistics id and hands them to PrintList, which reads a bit mask from the task to
 * decide what to print. Successfully started pick orders are listed in #pick_list, and
 * double-clicking one loads its trades into #trade_list so chosen orders can be reprinted through
 * PrintAdapter.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/print_service/sales_print.html", Title = "销售出库打印",
        Style = Style.WS_POPUPWINDOW | Style.WS_SYSMENU, Width = 960, Height = 640)]
    class StockSalesPrintServiceWindow : StockPrintServiceWindow
    {
        /// <summary>
        /// Shared print context obtained in LoadService and released under the same key in
        /// OnUnload; it holds the sendbill printer and template and resolves each logistics id's
        /// printer and template.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;

        /// <summary>
        /// Per-type cache of external template rows, filled on first use by GetExternalTemplates
        /// and never cleared while the window lives.
        /// </summary>
        private Dictionary<PrintTemplateType, Model.RowSet> externalTemplates = new Dictionary<PrintTemplateType, Model.RowSet>();
        /// <summary>
        /// Lazily loaded local template rows, read once by GetNativeTemplates and kept for the
        /// window's lifetime.
        /// </summary>
        private Model.RowSet nativeTemplates;
        /// <summary>
        /// Template cache used only for pick list printing, passed into the static PrintPicklist.
        /// </summary>
        private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();

        // 漏打单据上限
        private HashSet<String> pickListNoSet = new HashSet<String>();

        /// <summary>
        /// Trade grid bound to the selected pick order; reprints read its checked rows, and reprint
        /// calls pass it to the print helpers so row marks can be updated.
        /// </summary>
        [Bind("#trade_list")]
        private Element tradeList;

        /// <summary>
        /// Loaded from config in OnLoad with a default of 300 and passed to
        /// BatchPrintUtils.PrintAllOrders.
        /// </summary>
        private int intervalMills;
        /// <summary>
        /// Loaded from config in OnLoad with a default of 0 and passed to
        /// BatchPrintUtils.PrintAllOrders.
        /// </summary>
        private int minPrintCount;

        public StockSalesPrintServiceWindow()
            : base()
        {

        }

        protected override void OnLoad()
        {
            // A failed audio load is only reported; the rest of OnLoad still runs.
            try
            {
                audio = ControlUtils.LoadStdWave(this, "sfn", true);
            }
            catch (Exception e)
            {
                ShowError("加载音频错误:" + e.Message);
            }

            // LoadService must run before the print settings are read, because it obtains
            // printContext, which later handlers use.
            LoadService();

            tradeList.Xcall("attach",
                "wms.stockout.Sales.examineSingleGoodsOrderInfo");

            // Fills #pick_list and pickListNoSet from stored records, so AppendPickOrderToLeft
            // does not add those numbers a second time.
            loadPrintRecord();

            intervalMills = Model.DB.Cfg.Get("print_service_async_time", 300);
            minPrintCount = Model.DB.Cfg.Get("print_service_min_print_count", 0);
        }

        protected override void OnUnload()
        {
            // Releases the context under the same key LoadService passed to getRef, so the two
            // calls stay paired.
            BatchPrintUtils.BatchPrintContext.releaseRef("stockout_sales_print_service");
            base.OnUnload();
        }

        private void loadPrintRecord()
        {
            // 重载漏打单据
            var pickTpl = Q("#pick_list_temp > tr");
            var pickList = Q("#pick_list");
            // Each returned order number goes into pickListNoSet and gets a cloned template row in
            // #pick_list; no 30-entry cap applies here, unlike AppendPickOrderToLeft.
            var ret = Model.DB.Rows("wms.stockout.Sales.queryPrintRecord", 6);
            foreach (var row in ret)
            {
                String orderNo = (String)row["order_no"];
                pickListNoSet.Add(orderNo);
                var element = pickTpl.Clone();
                pickList.Append(element);
                element.Field("order_no").SetValue(orderNo);
            }
        }

        // 加载服务
        protected override void LoadService()
        {
            // currentServiceType is later passed to system.Service.registerPrinters in
            // StartService.
            currentServiceType = 2;
            currentServiceName = "销售出库";

            // Uses the same key as OnUnload's releaseRef, so this window's sendbill choice is
            // restored from the shared context, not from config.
            printContext = BatchPrintUtils.BatchPrintContext.getRef("stockout_sales_print_service");

            // 发货单模板
            var print_sendbill_template = Q("#sendbill_template");
            print_sendbill_template.DbBindSelect("setting.PrintTemplate.getByType", "sendbill");
            BatchPrintUtils.TemplatePrinter templatePrinter = printContext.SendbillTemplatePrinter;
            if (templatePrinter != null)
            {
                // Restored only when the context already has a sendbill printer; otherwise the
                // controls keep their defaults.
                Q("#sendbill_printer").SetValue(printContext.SendbillTemplatePrinter.PrinterName);
                print_sendbill_template.SetValue(printContext.SendbillTemplatePrinter.TemplateId);
            }

            // 波次单模板
            var print_picklist_template = Q("#picklist_template");
            print_picklist_template.DbBindSelect("setting.PrintTemplate.getAvailableByType", "picklist");

            // The pick list printer and template come from the config keys that StartService
            // writes and PrintPicklist reads.
            Q("#picklist_printer").SetValue(LDB.Cfg.Get("stockout_sales_print_service_picklist_printer"));
            print_picklist_template.SetValue(LDB.Cfg.Get("stockout_sales_print_service_picklist_template", 0));

            // 物流方式
            var logisticsList = Q("#logistics_list");
            var trTpl = Q("table.temp > tr");

            // Builds one cloned row per sales logistics method, storing logistics_id as the row's
            // rec_id, which StartService and OnPrintTypeChanged read back.
            var ret = DB.Rows("setting.Logistics.salesLogistics");
            foreach (var row in ret)
            {
                int rec_id = row["logistics_id"].ToInteger();

                var tr = trTpl.Clone().AppendTo(logisticsList);
                tr.SetAttr("rec_id", rec_id);
                tr.Q(".logistics").SetValue(row["logistics_name"]); // 物流方式名称

                // The saved print type selects the source of the row's template list: LOCAL uses
                // native templates, and every other type uses the ISP templates for that type.
                PrintTemplateType printType = (PrintTemplateType)Model.LDB.Cfg.Get("print_service_logistics_" + rec_id, 0);
                tr.Q(".print_type").SetValue((int)printType);

                // 模板列表
                var printTemplate = tr.Q("widget.template > popup");
                if (printType == PrintTemplateType.LOCAL)
                {
                    LoadNativeTemplate(tr, printTemplate, rec_id);
                }
                else
                {
                    LoadExternalTemplate(tr, printTemplate, rec_id, printType);
                }

                // 打印机设置
                String printer = LDB.Cfg.Get("print_printer_logistics_" + rec_id, String.Empty);
                // The printer is restored from config written by StartService, which saves it only
                // when it is non-empty.
                tr.Q("widget.printers").SetValue(printer);
            }
        }

        private Model.RowSet GetNativeTemplates()
        {
            // Queried once per window; later calls return the cached rows even if templates change
            // in the database.
            if (nativeTemplates == null)
            {
                nativeTemplates = Model.DB.Rows("setting.PrintTemplate.getByLogistics", 0);
            }
            return nativeTemplates;
        }


        private Model.RowSet GetExternalTemplates(PrintTemplateType templateType)
        {
            // Cache miss: the rows are queried for this type and stored, so each type hits the
            // database once.
            var externalTemplate = externalTemplates.GetValue(templateType);
            if (externalTemplate == null)
            {
                externalTemplate = Model.DB.Rows("setting.PrintTemplate.getIspPrintTemplates",
                    (int)templateType);
                externalTemplates.Add(templateType, externalTemplate);
            }
            return externalTemplate;
        }

        private void LoadNativeTemplate(Element tr, Element popup, int logisticsId)
        {
            var templateRows = GetNativeTemplates();
            foreach (var tpl in templateRows)
            {
                var ids = tpl["logistics_ids"].ToString();
                if (String.IsNullOrEmpty(ids) || ("," + ids + ",").IndexOf("," + logisticsId + ",") >= 0)
                {
                    popup.Append(new Element("option", tpl["title"]).SetAttr("value", tpl["rec_id"]));
                }
            }

            // The config key joins the LOCAL type name and the logistics id, matching the key
            // StartService writes; the stored value is read as an int with default 0.
            int templateId = Model.LDB.Cfg.Get("print_temp_logistics_" +
                BatchPrintUtils.GetNameFromType(PrintTemplateType.LOCAL, false) + "_" + logisticsId, 0);
            tr.Q("widget.template").SetValue(templateId);
        }

        private void LoadExternalTemplate(Element tr, Element popup, int logisticsId, PrintTemplateType templateType)
        {
            var templateRows = GetExternalTemplates(templateType);
            foreach (var tpl in templateRows)
            {
                // Same comma-wrapped membership test as LoadNativeTemplate; empty logistics_ids
                // makes the template available to every logistics method.
                var ids = tpl["logistics_ids"].ToString();
                if (String.IsNullOrEmpty(ids) || ("," + ids + ",").IndexOf("," + logisticsId + ",") >= 0)
                {
                    popup.Append(new Element("option", tpl["template_name"]).SetAttr("value", tpl["template_id"]));
                }
            }

            // External template ids are read as strings with default "0", under a key built from
            // the type name and the logistics id in the same way StartService builds it.
            String name = BatchPrintUtils.GetNameFromType(templateType, false) + "_";
            string templateId = Model.LDB.Cfg.Get("print_temp_logistics_" + name + logisticsId, "0");
            tr.Q("widget.template").SetValue(templateId);
        }

        [Click("#btn_clear_cache")]
        void OnClickClearCache()
        {
            // Empties the shared print context, the same step StartService takes before
            // registering printers.
            printContext.Clear();
        }

        // 漏打单据折叠与展开
        [Click("#pick_list_switch_left")]
        void OnClickPickListSwitchLeft()
        {
            // Toggles the reprint panel and its buttons together based on the panel's current
            // display, and switches the button text to match.
            var val = Q("#again_print_tab").StyleAttr("display");
            if ("none".Equals(val))
            {
                Q("#again_print_tab").SetStyleAttr("display", "block");
                Q("#bottom_btn").SetStyleAttr("display", "block");
                Q("#pick_list_switch_left").SetHtml("隐藏漏打单据");
            }
            else
            {
                Q("#again_print_tab").SetStyleAttr("display", "none");
                Q("#bottom_btn").SetStyleAttr("display", "none");
                Q("#pick_list_switch_left").SetHtml("显示漏打单据");
            }
        }

        // 查看单据
        [DblClickTR("#pick_list")]
        void OnDblClickPickList()
        {
            // Uses the order number stored in the selected #pick_list row to rebind the trade
            // grid.
            String no = Q("#pick_list").SelectedRow().Field("order_no").StringValue;
            tradeList.DbBind("wms.stockout.Sales.fetchByPicklistNo", no);
            tradeList.ForEach(trade =>
            {
                // Missing data fields default to 0 before comparison.
                int tradeStatus = trade.GetData("status", 0).ToInteger();
                int blockReason = trade.GetData("block_reason", 0).ToInteger();

                int consignStatus = trade.GetData("consign_status", 0).ToInteger();
                // The gray test is checked first, so a trade with a nonzero block_reason stays
                // gray even when consign_status is 1; rows matching neither test keep their style.
                if (tradeStatus < 54 || tradeStatus == 110 || blockReason != 0)
                {
                    trade.SetStyleAttr("background", "gray");
                }
                else if (consignStatus == 1)
                {
                    trade.SetStyleAttr("background", "green");
                }
            }, "tr:not(.header)");

        }

        // 全部重新打印
        [Click("#btn_reprint_all")]
        void OnClickReprintAll()
        {
            // Mask 3 sets bits 1 (sendbill) and 2 (logistics bill) but not 4 (multi-logistics
            // path) or 8 (pick list).
            PrintAdapter(3);
        }

        [Click("#btn_reprint_sendbill")]
        void OnClickReprintSendbill()
        {
            // Mask 1 prints delivery notes only.
            PrintAdapter(1);
        }

        [Click("#btn_reprint_logisticsbill")]
        void OnClickReprintLogisticsbill()
        {
            // Mask 2 prints logistics bills only.
            PrintAdapter(2);
        }

        private void PrintAdapter(int mode)
        {
            // Checks that the grid has a selection, but the stockouts actually printed are the
            // checked, visible, non-header rows gathered by GetPrintStockoutMap.
            if (this.tradeList.SelectedRowsId().Count == 0)
            {
                Alert("请选择要打印的单据");
                return;
            }

            // 清空错误记录
            Q("#txt_error").Clear();

            if (!Confirm("要强制打印所选订单吗,请确保不要重复打印?"))
            {
                return;
            }

            // Throws AlertException when no matching rows are checked, so nothing below runs.
            var printStockoutMap = GetPrintStockoutMap();
            List<object> datas = new List<object>();
            foreach (var kv in printStockoutMap)
            {
                // Builds one row per logistics id in the same shape that PrintList reads:
                // stockout_id as a List<object> and logistics_id as an int.
                Dictionary<string, object> data = new Dictionary<string, object>();
                data["stockout_id"] = kv.Value;
                data["logistics_id"] = kv.Key;
                datas.Add(data);
            }

            Dictionary<string, object> task = new Dictionary<string, object>();
            // repaint=true makes the print helpers work only on checked grid rows and clear
            // printed flags before printing again.
            task["repaint"] = true;
            task["mask"] = mode;

            // Copies is 0 here; PrintList itself does not read the copies argument.
            PrintList(datas, 0, task);
        }

        private Dictionary<int, List<object>> GetPrintStockoutMap()
        {
            Dictionary<int, List<object>> logistics2Stockout2Map = new Dictionary<int, List<object>>();
            // Groups checked stockouts by logistics id, e.g. rows (stockout 10, logistics 2), (11,
            // 2) and (12, 5) give {2: [10, 11], 5: [12]}.
            tradeList.ForEach(trade =>
            {
                int stockoutId = trade.RecId();
                int logisticsId = trade.GetData("logistics_id", 0);
                List<object> stockout2List;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                {
                    stockout2List = new List<object>();
                    logistics2Stockout2Map.Add(logisticsId, stockout2List);
                }
                else
                {
                    stockout2List = logistics2Stockout2Map[logisticsId];
                }
                stockout2List.Add(stockoutId);
            }, "tr:checked:not([hidden]):not(.header)");
            if (logistics2Stockout2Map.Count == 0)
            {
                throw new AlertException("无打印订单");
            }
            return logistics2Stockout2Map;
        }

        [SelectChanged(".print_type")]
        private void OnPrintTypeChanged(Element e)
        {
            // The changed select's row holds the logistics id in rec_id; its popup is cleared
            // before reloading so options from the previous type do not remain.
            var tr = e.P("tr", 0);
            var popup = tr.Q("widget.template > popup");
            popup.Clear();
            int logisticsId = tr.RecId();
            PrintTemplateType templateType = (PrintTemplateType)e.IntegerValue;
            if (templateType != PrintTemplateType.LOCAL)
            {
                LoadExternalTemplate(tr, popup, logisticsId, templateType);
            }
            else
            {
                LoadNativeTemplate(tr, popup, logisticsId);
            }
        }

        protected override bool StartService()
        {
            var printerElement = Q("#sendbill_printer");
            String printer = printerElement.StringValue;
            var templateElement = Q("#sendbill_template");
            int template_id = templateElement.IntegerValue;
            // The sendbill printer and template must be set together or left empty together; e.g.
            // an empty printer with template 5 is refused, while both empty passes.
            if (printer.Length == 0 && template_id > 0)
            {
                Alert("请选择发货单打印机");
                return false;
            }

            if (printer.Length > 0 && template_id == 0)
            {
                Alert("请选择发货单模板");
                return false;
            }

            var pickPrinterElement = Q("#picklist_printer");
            String pickPrinter = pickPrinterElement.StringValue;
            var pickTemplateElement = Q("#picklist_template");

            int pickTemplateId = pickTemplateElement.IntegerValue;
            // Same pairing rule for the pick list printer and template.
            if (pickPrinter.Length == 0 && pickTemplateId > 0)
            {
                Alert("请选择波次单打印机");
                return false;
            }

            if (pickPrinter.Length > 0 && pickTemplateId == 0)
            {
                Alert("请选择波次单模板");
                return false;
            }

            // 保存发货单打印机和模板
            LDB.Cfg["stockout_sales_print_service_printer"] = printer;
            LDB.Cfg["stockout_sales_print_service_template"] = template_id;

            LDB.Cfg["stockout_sales_print_service_picklist_printer"] = pickPrinter;
            LDB.Cfg["stockout_sales_print_service_picklist_template"] = pickTemplateId;

            // 遍历物流模式
            var logisticsList = Q("#logistics_list");

            int logisticsCount = 0;
            logisticsList.Rows().ForEach(element =>
            {
                int rec_id = element.RecId();

                PrintTemplateType printType = (PrintTemplateType)element.Q(".print_type").IntegerValue;
                // The print type and template are saved under the keys that LoadService,
                // LoadNativeTemplate and LoadExternalTemplate read back on the next load.
                LDB.Cfg["print_service_logistics_" + rec_id] = (int)printType;

                // 物流打印模板
                String printTemplate = element.Q("widget.template").StringValue;

                LDB.Cfg["print_temp_logistics_" +
                        BatchPrintUtils.GetNameFromType(printType, false) +
                            "_" + rec_id] = printTemplate;
                // 物流打印机设置

                String logisticsPrinter = element.Q("widget.printers").StringValue;
                // An empty printer choice is not saved, so the previously stored printer for that
                // logistics id stays in config.
                if (logisticsPrinter != String.Empty)
                {
                    LDB.Cfg["print_printer_logistics_" + rec_id] = logisticsPrinter;
                }

                // Only rows with both a template and a printer count toward starting the service.
                if (!String.IsNullOrEmpty(printTemplate) && !String.IsNullOrEmpty(logisticsPrinter))
                {
                    logisticsCount++;
                }
            });

            // At least one logistics row must be fully configured to start, even when sendbill and
            // pick list settings are valid.
            if (logisticsCount == 0)
            {
                Alert("请设置打印机及物流模板");
                return false;
            }

            // Empties the shared context so printing starts from the settings just saved.
            printContext.Clear();
            
            DB.Call("system.Service.registerPrinters",
                    warehouseId,
                    currentServiceType,
                    serviceName, String.Empty);
            // 锁定
            logisticsList.SetState(ElementState.STATE_DISABLED, 0, true);
            // All settings controls are disabled while the service runs; ServiceStoped removes the
            // same disabled state.
            printerElement.SetState(ElementState.STATE_DISABLED, 0, true);
            templateElement.SetState(ElementState.STATE_DISABLED, 0, true);
            
            pickPrinterElement.SetState(ElementState.STATE_DISABLED, 0, true);
            pickTemplateElement.SetState(ElementState.STATE_DISABLED, 0, true);

            Q("#btn_start_stop").SetText("停止");
            return true;
        }

        protected override void ServiceStoped()
        {
            // Removes the disabled state that StartService set on the sendbill, logistics and pick
            // list controls.
            Q("#sendbill_printer").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#sendbill_template").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#logistics_list").SetState(0, ElementState.STATE_DISABLED, true);

            Q("#picklist_printer").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#picklist_template").SetState(0, ElementState.STATE_DISABLED, true);
        }

        protected override bool Print(object data, int copies, Dictionary<string, object> task)
        {
            // The static BatchPrintUtils.lockProtect serializes this print with any other code
            // that takes the same lock.
            lock (BatchPrintUtils.lockProtect)
            {
                var pickOrderNo = (String)data;
                // data is a pick order number; the call returns rows shaped as PrintList expects,
                // each with logistics_id and stockout_id.
                IList printList = (IList)DB.Call("system.Service.getPrintByPickOrderId", warehouseId, pickOrderNo);
                return PrintList(printList, copies, task);
            }
        }


        protected bool PrintList(object data, int copies, Dictionary<string, object> task)
        {
            var repaint = (bool)task["repaint"];

            // Mask bits: 1 = sendbill, 2 = logistics bill, 4 = multi-logistics path, 8 = pick
            // list; e.g. mask 11 prints sendbill, logistics bill and pick list on this path.
            var printSendbill = (1 & (int)task["mask"]) == 1;
            var printLogisticsbill = (2 & (int)task["mask"]) == 2;
            var isAllLogistics = (4 & (int)task["mask"]) == 4;
            var printPicklist = (8 & (int)task["mask"]) == 8;

            IList<object> printList = (IList<object>)data;
            // An empty row list counts as a failure, not as nothing to do.
            if (printList.Count == 0)
            {
                return false;
            }

            // Bit 4 hands the whole list to PrintListForMultiLogistics, which reads
            // logistics_order_id rows and never prints pick lists.
            if (isAllLogistics)
            {
                return PrintListForMultiLogistics(data, copies, task);
            }

            List<int> pickOrderIdList = new List<int>();

            List<int> allLogisticsEligibleStockoutIdList = new List<int>();

            HashSet<int> allLogisticsId = new HashSet<int>();
            bool first_row = true;
            foreach (object row in printList)
            {
                IDictionary<String, object> rowData = (IDictionary<String, object>)row;

                List<int> stockoutIdList = new List<int>();

                List<object> arr_tmp = (List<object>)rowData["stockout_id"];
                arr_tmp.ForEach(o => { stockoutIdList.Add(o.ToInteger()); });

                // Only the first row records the post-print entry, using its first stockout id, so
                // that row must hold at least one id; pickOrderIdList therefore gets at most one
                // pick id.
                if (first_row)
                {
                    // 统计波次单 (检查是否为波次单物流单)
                    IDictionary<string, object> ret = (IDictionary<string, object>)DB.Call(
                        "wms.stockout.Sales.insertPostPrintRecord", stockoutIdList[0]);

                    string pickOrderNo = (string)ret["pick_no"];
                    int pickOrderId = (int)ret["pick_id"];
                    // A pick id of 0 or less is not queued, so no pick list is printed for it.
                    if (!pickOrderIdList.Contains(pickOrderId) && pickOrderId > 0)
                    {
                        pickOrderIdList.Add(pickOrderId);
                    }

                    AppendPickOrderToLeft(pickOrderNo);
                    first_row = false;
                }

                int logisticsId = (int)rowData["logistics_id"];

                String errorMessage = null;

                // When the helper setting is on and the logistics template type is allowed, the
                // row is deferred: its stockouts and logistics id are collected for the sequence
                // prints below and skipped here.
                if (PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false))
                {
                    BatchPrintUtils.TemplatePrinter tp = printContext.GetLogisticsTemplatePrinter(this, logisticsId, true);
                    if (tp != null &&
                        PrintSetting.AllowUseNorviToPrinterType.ContainsKey(tp.TemplateType))
                    {
                        allLogisticsEligibleStockoutIdList.AddRange(stockoutIdList);
                        allLogisticsId.Add(logisticsId);
                        continue;
                    }
                }

                if (printLogisticsbill)
                {
                    // repaint decides whether the trade grid goes into the adapter; !printSendbill
                    // is passed when the logistics bill is printed here.
                    errorMessage = BatchPrintUtils.PrintAllOrders(
                                        this,
                                        printContext,
                                        repaint,
                                        1,
                                        new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId, repaint ? tradeList : null),
                                        null,
                                        !printSendbill,
                                        true,
                                        string.Empty,
                                        0,
                                        intervalMills,
                                        minPrintCount);
                }
                else if (printSendbill)
                {
                    errorMessage = PrintOrdersSendBill(repaint, new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId, repaint ? tradeList : null));
                }

                // The first failing row stops the loop and returns false; rows handled earlier
                // stay printed, and deferred rows and pick lists are not printed.
                if (errorMessage != null)
                {
                    RecordAndShowError(errorMessage, stockoutIdList);
                    PlayAudio("f");
                    return false;
                }
            }

            String sequenceError = null;

            // The deferred stockouts are printed as one batch after all per-row printing has
            // finished.
            if (printLogisticsbill)
            {
                sequenceError = BatchPrintUtils.PrintAllLogisticOrdersOnSequence(
                                    this,
                                    printContext,
                                    repaint,
                                    allLogisticsEligibleStockoutIdList,
                                    allLogisticsId,
                                    allLogisticsEligibleStockoutIdList,
                                    1,
                                    0,
                                    repaint ? tradeList : null,
                                    null);
            }

            if (sequenceError != null)
            {
                RecordAndShowError(sequenceError, allLogisticsEligibleStockoutIdList);
                PlayAudio("f");
                return false;
            }

            // Delivery notes for the deferred stockouts print only after their logistics bills
            // succeed.
            if (printSendbill)
            {
                sequenceError = BatchPrintUtils.PrintSendBillOnSequence(this,
                      printContext,
                      repaint,
                      allLogisticsEligibleStockoutIdList,
                      allLogisticsId,
                      allLogisticsEligibleStockoutIdList,
                      repaint ? tradeList : null,
                      null);
            }

            if (sequenceError != null)
            {
                RecordAndShowError(sequenceError, allLogisticsEligibleStockoutIdList);
                PlayAudio("f");
                return false;
            }

            // 打印波次单
            if (printPicklist && pickOrderIdList.Count() > 0)
            {
                String errorMsg = PrintPicklist(templates, warehouseId, pickOrderIdList);
                if (errorMsg != null)
                {
                    ShowError(errorMsg);
                    PlayAudio("f");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Prints logistics bills directly from logistics order ids, grouped by logistics id, then
        /// marks them printed and optionally prints delivery notes; any failure stops the remaining
        /// rows.
        /// </summary>
        protected bool PrintListForMultiLogistics(object data, int copies, Dictionary<string, object> task)
        {
            var repaint = (bool)task["repaint"];

            var printSendbill = (1 & (int)task["mask"]) == 1;

            IList<object> printList = (IList<object>)data;
            // Fetches print data using the field mask of the given template, so only the fields
            // that template uses are queried.
            Func<object, List<int>, object, List<PrintData>> getPrintDataFn =
                (template, orderIds, ext) =>
                {
                    int fieldMask = SalesPrintTemplateCache.GetFieldsMask(template);
                    return PrintHelper.ListMapToPrintData(
                        (IList)DB.Call("wms.stockout.Sales.getLogisticsPrintData", orderIds, fieldMask, false, 0));
                };
            List<int> logisticsOrderIdList = new List<int>();
            foreach (object row in printList)
            {
                // The shared list is cleared at the start of each row, so the fetch and
                // markLogisticsPrinted calls see only this row's ids.
                logisticsOrderIdList.Clear();
                IDictionary<String, object> rowData = (IDictionary<String, object>)row;
                List<object> arr_tmp = (List<object>)rowData["logistics_order_id"];
                arr_tmp.ForEach(o => { logisticsOrderIdList.Add(o.ToInteger()); });

                int logisticsId = (int)rowData["logistics_id"];
                string printer;
                // Resolves both the template and, through the out parameter, the printer for this
                // logistics id.
                object template = printContext.GetLogisticsTemplate(this, logisticsId, true, out printer);
                if (template == null)
                {
                    ShowError("请设定打印机及模板信息");
                    PlayAudio("f");
                    return false;
                }
                List<PrintData> orderDataList = getPrintDataFn(template, logisticsOrderIdList, null);
                foreach (var printData in orderDataList)
                {
                    // Each order's data is printed one copy at a time.
                    BatchPrintUtils.SimplePrint(printer, template, "打印物流单", printData, 1);
                }
                // Orders are marked printed only after every print call for the row has returned.
                DB.Exec("wms.stockout.Sales.markLogisticsPrinted", logisticsOrderIdList);
                if (printSendbill)
                {
                    List<int> stockoutIdList = new List<int>();
                    List<object> arr_tmp_ex = (List<object>)rowData["stockout_id"];
                    arr_tmp_ex.ForEach(o => { stockoutIdList.Add(o.ToInteger()); });
                    // A failed delivery note is recorded and shown, and stops the run.
                    String errorMessage = PrintOrdersSendBill(repaint,
                        new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId, null));
                    if (errorMessage != null)
                    {
                        RecordAndShowError(errorMessage, stockoutIdList);
                        PlayAudio("f");
                        return false;
                    }
                }
            }
            return true;
        }

        private void AppendPickOrderToLeft(String pickNo)
        {
            // Empty numbers and numbers already listed are ignored.
            if (!pickListNoSet.Contains(pickNo) && pickNo != String.Empty)
            {
                pickListNoSet.Add(pickNo);
                // Once the set reaches 30 entries, one entry (whichever First() returns) is
                // dropped and the last grid row is cleared before the new row is inserted.
                if (pickListNoSet.Count() >= 30)
                {
                    pickListNoSet.Remove(pickListNoSet.First());
                    Q("#pick_list").Rows().Last().Clear();
                }
                var element = Q("#pick_list_temp > tr").Clone();
                // Inserted at index 1, so the newest pick order appears near the top of the list.
                Q("#pick_list").Insert(element, 1);
                element.Field("order_no").SetValue(pickNo);
            }
        }

        /// <summary>
        /// Prints delivery notes for an adapter's stockouts and returns null on success or an error
        /// message; exceptions are caught and returned as their message.
        /// </summary>
        private String PrintOrdersSendBill(bool rePaint, BatchPrintUtils.StockoutListAdapter stockoutListAdapter)
        {
            var printDataFetchAdapter = new BatchPrintUtils.StockoutPrintDataFetchAdapter();
            try
            {
                List<int> stockoutIdList = new List<int>();
                while (stockoutListAdapter.MoveNext())
                {
                    // When reprinting, unchecked rows are skipped, so only the user's checked
                    // stockouts are printed again.
                    if (rePaint && !stockoutListAdapter.IsChecked())
                    {
                        continue;
                    }
                    int stockoutId = stockoutListAdapter.GetOrderId();
                    stockoutIdList.Add(stockoutId);
                }

                // An empty selection returns a different message for reprints than for normal
                // runs.
                if (stockoutIdList.Count == 0)
                {
                    if (rePaint)
                    {
                        return "请选择重打的单据";
                    }
                    return "无单据可打印";
                }

                BatchPrintUtils.TemplatePrinter sendbillTemplatePrinter = printContext.SendbillTemplatePrinter;
                if (sendbillTemplatePrinter == null)
                {
                    return "未选择发货单打印机";
                }
                // The sendbill template is always looked up as LOCAL, using the context's template
                // id and printer name.
                PrintTemplate sendbillTemplate = (PrintTemplate)printContext.SendbillTemplateCache.Get(
                                       PrintTemplateType.LOCAL,
                                       sendbillTemplatePrinter.TemplateId,
                                       sendbillTemplatePrinter.PrinterName); // 发货单打印模板
                if (sendbillTemplate == null)
                {
                    return "发货单模板不存在";
                }

                // The template's Tag must be a SalesTemplateTag; its fieldMask limits the data
                // fetched below.
                SalesTemplateTag printSfTag = (SalesTemplateTag)sendbillTemplate.Tag;
                int fieldMask = printSfTag.fieldMask;

                // 清除打印标记
                if (rePaint)
                {
                    // On reprint, printed flags are cleared in the data store and on the adapter's
                    // rows before the new data is fetched.
                    printDataFetchAdapter.ClearPrintedFlag(stockoutIdList, false, true);

                    foreach (var stockoutId in stockoutIdList)
                    {
                        stockoutListAdapter.MarkUnprinted(stockoutId, false, true);
                    }
                }

                List<PrintData> sendbillPrintDataList = new List<PrintData>();


                String errMsg = printDataFetchAdapter.GetPrintData(fieldMask,
                                                 stockoutIdList,
                                                 1,
                                                 sendbillPrintDataList,
                                                 1,
                                                 sendbillTemplate,
                                                 0, true);

                // A fetch error returns before any job starts, so no flags are set.
                if (errMsg != null)
                {
                    return errMsg;
                }

                // One print job holds every order's pages, named with the current session time.
                sendbillTemplate.StartJob(
                    "发货单-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    delegate ()
                    {
                        for (int i = 0; i < sendbillPrintDataList.Count; ++i)
                        {
                            PrintData printData = sendbillPrintDataList[i];
                            
                            sendbillTemplate.PrintPages(printData.Order, printData.Tables);
                        }
                    });

                // 更新打印标记
                printDataFetchAdapter.SetPrintedFlag(stockoutIdList, false,
                                        true,
                                        1);

                foreach (var stockoutId in stockoutIdList)
                {
                    stockoutListAdapter.MarkPrinted(stockoutId, false, true);
                }
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
        }

        public static String PrintPicklist(SalesPrintTemplateCache templates,int warehouseId, List<int> pickOrderIdList)
        {
            // Reads the pick list settings that StartService saved, so it works without window
            // state; a template id of 0 or less or an empty printer name returns an error.
            int template_id = LDB.Cfg.Get("stockout_sales_print_service_picklist_template", 0);
            if (template_id <= 0)
            {
                return "请设置波次单模板";
            }

            String printerName = LDB.Cfg.Get("stockout_sales_print_service_picklist_printer", String.Empty);

            if (printerName == String.Empty)
            {
                return "请设置波次单打印机";
            }
            // 查询出订单
            List<int> stockoutIdList = new List<int>();
            for (int i = 0; i < pickOrderIdList.Count; ++i)
            {
                // Collects the stockout ids of every pick order's details; they are marked printed
                // after the job.
                var orderSet = Model.DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickOrderIdList[i]);
                // 计算订单ID
                orderSet.ForEach(trade => 
                {
                    int stockoutId = (int)trade.GetValue("stockout_id", 0);
                    stockoutIdList.Add(stockoutId);
                });
            }

            // 判断是否有明细
            if (stockoutIdList.Count == 0)
            {
                return "波次单无明细";
            }

            try
            {
                // Any exception from the lookup, data fetch or job is returned as its message, and
                // the markPrinted call is skipped.
                PrintTemplate template = (PrintTemplate)templates.Get(PrintTemplateType.LOCAL, template_id.ToString(), printerName);

                List<PrintData> pickOrderDataList = GetPicklistData(warehouseId, pickOrderIdList, template);

                template.StartJob(
                    "分拣波次-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        delegate ()
                        {
                            foreach (var printData in pickOrderDataList)
                            {
                                template.PrintPages(printData.Order, printData.Tables);
                            }
                        });

                // 打印之后，修改状态为已打印
                Model.DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, 4,
                    1,
                    0
                  );
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return null;
        }

        /// <summary>
        /// 获取待打印的波次单数据
        /// </summary>
        /// <param name="warehouseId"></param>
        /// <param name="pickOrderIdList"></param>
        /// <param name="template"></param>
        /// <returns></returns>
        public static List<PrintData> GetPicklistData(int warehouseId, List<int> pickOrderIdList, PrintTemplate template)
        {
            // The template's field mask limits which fields the pick order data query returns.
            var fieldMask = SalesPrintTemplateCache.GetFieldsMask(template);
            var printDataDicList = (IList<object>)(DB.Call(
                            "wms.stockout.Sales.getPickOrderPrintData",
                            warehouseId,
                            pickOrderIdList,
                            fieldMask));

            // Each result dictionary becomes a PrintData whose details entry is split out as a
            // table.
            var printDataList = printDataDicList.Select(p => 
                                        PrintTemplate.DictionaryToPrintData((IDictionary<string, object>)p, "details", "details")).ToList();

            const string temp_summary_details = "summary_details";
            const string temp_summary_details_line_feed= "summary_details_line_feed";

            // Moves summary_details and summary_details_line_feed from Order into Tables so the
            // template can print them as tables.
            foreach (var printData in printDataList)
            {
                var summary_details_a = (IList)printData.Order[temp_summary_details];
                var summary_details_line_feed_a = (IList)printData.Order[temp_summary_details_line_feed];
                IList <IDictionary<string, object>> summary_details ;
                IList<IDictionary<string, object>> summary_details_line_feed;

                // A list that is already typed is reused as is; otherwise each element is cast
                // into a new list, and any element that is not an IDictionary<string, object>
                // throws InvalidCastException.
                if (summary_details_a is IList<IDictionary<string, object>>)
                {
                    summary_details = (IList<IDictionary<string, object>>)summary_details_a;
                }
                else
                {
                    summary_details = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> detail in summary_details_a)
                    {
                        summary_details.Add(detail);
                    }
                }

                if (summary_details_line_feed_a is IList<IDictionary<string, object>>)
                {
                    summary_details_line_feed = (IList<IDictionary<string, object>>)summary_details_line_feed_a;
                }
                else
                {
                    summary_details_line_feed = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> detail in summary_details_line_feed_a)
                    {
                        summary_details_line_feed.Add(detail);
                    }
                }

                // Removed from Order before being added to Tables, so each summary exists in only
                // one place.
                printData.Order.Remove(temp_summary_details);
                printData.Order.Remove(temp_summary_details_line_feed);

                printData.Tables.Add(temp_summary_details, summary_details);
                printData.Tables.Add(temp_summary_details_line_feed, summary_details_line_feed);
            }

            return printDataList;
        }
    }
}
