using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using static LorreZo.Control.BatchPrintUtils;

namespace LorreZo.Control
{
    public static class BatchPrintUtils
    {
        private static object sequenceLockPrint = new object();
        /// <summary>
        /// Serialises the thread-pool work items queued by SimplePrint, so asynchronous
        /// single-order prints run one at a time.
        /// </summary>
        private static object lockPrint = new object();
        public static object lockProtect = new object();

        /// <summary>
        /// The printed bits that markPrinted takes: 0x2 the waybill, 0x1 the delivery note.
        /// </summary>
        public enum PRINT_TYPE { PRINT_SEAL = 0x1, PRINT_LOGISTIC = 0x2 }
        /// <summary>
        /// Number of waybills already given a sequence number in the current PrintAllOrders run.
        /// PrintAllOrders sets it to 0, PrintOrders advances it by each batch's count through
        /// Interlocked.Add, and PrintOrders sets it back to 0 once it reaches the run's total.
        /// </summary>
        private static volatile int printNum = 0;

        /// <summary>
        /// Prints waybills and then delivery notes for a map of logistics company id to stockout
        /// ids. Companies for which CheckAndGetPrintLogisticsOrdersOnSequence returns false are
        /// printed right away, in map order, each through PrintAllOrders. The others are gathered
        /// and printed together on the sequenced path after the loop, and delivery notes for the
        /// map are printed last. The first non-null message from any stage is returned at once, so
        /// later stages are skipped while earlier ones have already printed.
        /// </summary>
        public static string PrintAllLogisticSendbills(Htmlayout.Window self, BatchPrintContext context, bool rePaint, int printMode,
            Dictionary<int, List<int>> logistics2StockoutMap, List<int> selectedStockoutIdList, PrintDataFetchAdapter fetchAdapter = null,
            bool ignoreSendbill = false, Htmlayout.Element listView = null,
            bool showUi = true,
            string taskTitle = ""
            ,
            int outZoneId = 0,
            List<int> allStockoutIds = null,
            int clickFrom = 0,
            List<int> sequenceStockoutList = null
        )
        {
            // Filled by CheckAndGetPrintLogisticsOrdersOnSequence with the stockout ids and
            // company ids that go to the sequenced path.
            List<int> externalStockoutIdList = new List<int>();
            HashSet<int> externalLogisticsIdSet = new HashSet<int>();
            //物流公司可以使用固化打印则放到固化打印序列计算的后面顺序打印
            Dictionary<int, List<int>> normalLog2StockoutMap = new Dictionary<int, List<int>>();

            foreach (var item in logistics2StockoutMap)
            {
                int logisticsId = item.Key;
                List<int> stockoutIdList = item.Value;

                // Returns true, and appends this company's ids to the two external collections,
                // only when the print helper is enabled and the company's template type is
                // allowed.
                bool isNeedInSequence = CheckAndGetPrintLogisticsOrdersOnSequence(self, context, logisticsId,
                    stockoutIdList, externalStockoutIdList, externalLogisticsIdSet, clickFrom);

                if (isNeedInSequence)
                {
                    if (!normalLog2StockoutMap.ContainsKey(logisticsId))
                    {
                        normalLog2StockoutMap.Add(logisticsId, new List<int>());
                    }
                    normalLog2StockoutMap[logisticsId].AddRange(stockoutIdList);
                }
                else
                {
                    // Waybills only: the seventh argument is ignoreSendbill set to true, because
                    // delivery notes are printed afterwards for the whole map by
                    // PrintAllSendBillOnSequence. The trailing 0 is the interval, so there is no
                    // pause between orders.
                    string msg = PrintAllOrders(self, context, rePaint, printMode, new SomeStockoutAdapter(stockoutIdList, logisticsId, listView), fetchAdapter, true, showUi, taskTitle, outZoneId, 0);
                    if (msg != null)
                    {
                        return msg;
                    }
                }

                // When the caller supplies allStockoutIds, the ids of each company that got past
                // its print step are appended, whichever path it took. Ids of the company whose
                // print failed, and of any later company, are not added.
                if (allStockoutIds != null)
                {
                    allStockoutIds.AddRange(stockoutIdList);
                }
            }
            //固化打印
            string printMsg = BatchPrintUtils.PrintAllLogisticOrdersOnSequence(self, context, rePaint, externalStockoutIdList, externalLogisticsIdSet,
                selectedStockoutIdList, printMode, outZoneId, listView, sequenceStockoutList);
            if (printMsg != null)
            {
                return printMsg;
            }

            // Delivery notes are requested for every company in the original map, including those
            // printed on the sequenced path. With ignoreSendbill true this returns null without
            // printing.
            string sendMsg = PrintAllSendBillOnSequence(self, context, logistics2StockoutMap, selectedStockoutIdList, rePaint, printMode, outZoneId,
                listView, ignoreSendbill);
            if (sendMsg != null)
            {
                return sendMsg;
            }

            return null;
        }

        /// <summary>
        /// Splits the adapter's order ids into batches of at most GetOncePrintDataSize ids, further
        /// capped by minPrintCount when that is non-zero, and prints each batch through
        /// PrintOrders. The adapter must be a SomeStockoutAdapter, since its id list, logistics id
        /// and list view are read through casts. Example: 450 ids with a once size of 200 give
        /// batches of 200, 200 and 50, each passed allCount 450.
        /// </summary>
        public static string PrintAllOrders(Htmlayout.Window self, BatchPrintContext context, bool rePaint, int printMode,
            StockoutListAdapter stockoutListAdapter, PrintDataFetchAdapter fetchAdapter = null, bool ignoreSendbill = false,
            bool showUi = true, string taskTitle = "", int outZoneId = 0, int intervalMills = 0, int minPrintCount = 0)
        {
            List<int> orderIdList = ((SomeStockoutAdapter)stockoutListAdapter).GetOrderIdList();
            // Restarting the counter here makes waybill numbering begin at 1 for each run.
            printNum = 0;
            // With an empty id list the size is 0 and the loop below does not run, so the method
            // returns null without printing.
            int onceSize = Math.Min(GetOncePrintDataSize(), orderIdList.Count);
            if (minPrintCount != 0)
            {
                onceSize = Math.Min(onceSize, minPrintCount);
            }

            //每一批单据打印
            for (int i = 0; i < orderIdList.Count; i += onceSize)
            {
                List<int> test = orderIdList.Skip(i).Take(onceSize).ToList();

                // isReCalNum is true only when the batch is smaller than the whole list, that is,
                // when the run was split. A run that fits in one batch does not call
                // CalLogisticsSeq in PrintOrders.
                string msg = PrintOrders(self, context, rePaint, printMode, new SomeStockoutAdapter(test, ((SomeStockoutAdapter)stockoutListAdapter).GetLogisticsId(), ((SomeStockoutAdapter)stockoutListAdapter).GetListView()),
                    fetchAdapter, ignoreSendbill, showUi, taskTitle, outZoneId, orderIdList.Count, test.Count == orderIdList.Count ? false : true, intervalMills);
                if (msg != null)
                {
                    return msg;
                }
            }

            return null;
        }

        /// <summary>
        /// Prints one batch of waybills, plus delivery notes when the context has a delivery-note
        /// printer and ignoreSendbill is false. It collects ids from the adapter, resolves the
        /// company's template and printer, optionally shows a preview, works out the field masks,
        /// clears flags on reprint, fetches data, numbers the waybills, prints, then sets printed
        /// flags and updates the list view. Any exception, including the alerts raised for
        /// unsupported preview, is logged and its message returned.
        /// </summary>
        public static string PrintOrders(Htmlayout.Window self, BatchPrintContext context, bool rePaint, int printMode,
            StockoutListAdapter stockoutListAdapter, PrintDataFetchAdapter fetchAdapter = null, bool ignoreSendbill = false,
            bool showUi = true, string taskTitle = "", int outZoneId = 0, int allCount = 0, bool isReCalNum = false, int intervalMills = 0)
        {
            // Without an adapter, data comes from the stockout print data service.
            if (fetchAdapter == null)
            {
                fetchAdapter = new StockoutPrintDataFetchAdapter();
            }
            // The underscore separates the caller's title from the job names built in PrintOrder.
            if (!string.IsNullOrEmpty(taskTitle))
            {
                taskTitle = taskTitle + "_";
            }
            try
            {
                int logisticsId = 0;
                List<int> stockoutIdList = new List<int>(),
                          renewIdList = new List<int>();
                List<PrintData> logisticsPrintDataList = new List<PrintData>();
                // stockoutIdList may later be rewritten by GetPrintData, so renewIdList keeps a
                // second list holding the ids gathered here.
                while (stockoutListAdapter.MoveNext())
                {
                    // On reprint only checked rows are taken. SomeStockoutAdapter reports every
                    // row as checked, so this skip only matters for adapters backed by a list
                    // view.
                    if (rePaint && !stockoutListAdapter.IsChecked())
                    {
                        continue;
                    }
                    // All rows must share one company. Example: ids reported as 0 then 5 are
                    // accepted and give company 5, because 0 counts as unset. Once an id is set, a
                    // different one, 0 included, returns the mismatch message.
                    int newLogisticsId = stockoutListAdapter.GetLogisticsId();
                    if (newLogisticsId != logisticsId)
                    {
                        if (logisticsId == 0)
                        {
                            logisticsId = newLogisticsId;
                        }
                        else
                        {
                            return "物流公司不一致";
                        }
                    }
                    int updateId = stockoutListAdapter.GetOrderId();
                    stockoutIdList.Add(updateId);
                    renewIdList.Add(updateId);
                }

                // When nothing was collected, the returned message depends on whether this was a
                // reprint.
                if (renewIdList.Count == 0)
                {
                    return rePaint ? "请选择重打的单据" : "无单据可打印";
                }

                string printerName;
                // Resolves the company's printer entry, creating it on first use, and fetches its
                // template. Null means no printer or template is configured.
                object logisticsTemplate = context.GetLogisticsTemplate(self, logisticsId, showUi, out printerName);
                if (logisticsTemplate == null)
                {
                    return "请设定打印机及模板信息";
                }
                // The printer is looked up by this company's id, so a cached entry for the same
                // company is returned.
                TemplatePrinter logisticsTemplatePrinter = context.GetLogisticsTemplatePrinter(self, logisticsId, showUi);
                //初始化日志
                string erpTaskId = Guid.NewGuid().ToString("N").Substring(0, 12);
                // erpTaskId, the first 12 hex digits of a new GUID, ties together the start, data,
                // send and end log entries of this batch. The memo records whether the
                // asynchronous print setting is on.
                string memo = PrintSetting.OpenAsynchronousPrint.GetValue(false) ? "开启打印优化" : string.Empty;
                PrintLocalLog.PrintStartLog(erpTaskId, logisticsTemplatePrinter, memo);

                // A preview setting is switched to print for the rest of this call. Preview is
                // refused for non-local templates and for the multi-company fetch adapter. For
                // local templates a modal preview window is shown, and printing continues only
                // when it returns 1.
                if (logisticsTemplatePrinter.Action == "preview")
                {
                    logisticsTemplatePrinter.Action = "print";
                    if (logisticsTemplatePrinter.TemplateType != PrintTemplateType.LOCAL)
                    {
                        throw new Htmlayout.AlertException("第三方打印暂不支持预览");
                    }
                    if (fetchAdapter is MultiLogisticsPrintDataFetchAdapter)
                    {
                        throw new Htmlayout.AlertException("多物流打印暂不支持预览");
                    }
                    else
                    {
                        // Callback for the preview window. It reads the fields mask from the
                        // template it is handed and loads compressed print data for the requested
                        // ids, without reading its third argument.
                        Func<object, List<int>, object, List<PrintData>> getPrintData = delegate (object template, List<int> orderIds, object ext)
                        {
                            int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
                            // The preview data callback loads the orders it is asked for.
                            List<int> orderIdList = new List<int>(orderIds);
                            List<PrintData> result = new List<PrintData>();
                            IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getCompressedPrintData",
                                orderIdList, 0, 2, fieldsMask, outZoneId, true, 2, true);
                            PrintTemplate.UnCompressPrintData(data, result, 0);
                            return result;
                        };

                        // Any result other than 1 restores the preview action on the cached
                        // printer entry and returns null, so nothing is printed and no flags
                        // change.
                        if (BaseWindow<object>.DoModal<PrintPreviewWindow, PrintPreviewParams>(self, null, new PrintPreviewParams
                        {
                            TemplateId = logisticsTemplatePrinter.TemplateId.ToInteger(),
                            Orders = stockoutIdList,
                            More = false,
                            PrepareTemplate = context.LogisticsTemplateCache.PrepareTemplate,
                            GetPrintData = getPrintData
                        }, null) != 1)
                        {
                            logisticsTemplatePrinter.Action = "preview";
                            return null;
                        }

                    }
                }
                // The fields mask decides which fields the data query returns. The bits outside
                // 0x70000000 are the part compared against the delivery-note mask below.
                int logisticsFieldsMask = SalesPrintTemplateCache.GetFieldsMask(logisticsTemplate);
                int sendbillFieldsMask = 0;
                // Order mask for the waybill query: 2 alone, or 3 when the waybill data is reused
                // for delivery notes.
                int otherStockOrderMask = 2;
                // Set when waybills and delivery notes go to the same printer, so PrintOrder
                // alternates them order by order.
                bool interleave = false;
                PrintTemplate sendbillTemplate = null;

                // Delivery notes need a configured context printer and a local template found in
                // the delivery-note cache.
                if (context.SendbillTemplatePrinter != null && !ignoreSendbill)
                {
                    TemplatePrinter sendbillPrinter = context.SendbillTemplatePrinter;
                    sendbillTemplate = (PrintTemplate)context.SendbillTemplateCache.Get(PrintTemplateType.LOCAL, sendbillPrinter.TemplateId, sendbillPrinter.PrinterName);
                    if (sendbillTemplate == null)
                    {
                        return "发货单模板不存在";
                    }
                    // Interleaving is chosen when both printer names match. It needs a local
                    // waybill template because PrintOrder casts it to PrintTemplate.
                    TemplatePrinter actualLogisticsPrinter = context.GetLogisticsTemplatePrinter(self, logisticsId, showUi);
                    //interleave打印
                    if (sendbillPrinter.PrinterName == actualLogisticsPrinter.PrinterName)
                    {
                        if (!(logisticsTemplate is PrintTemplate))
                        {
                            return "外部模板不支持交错打印";
                        }
                        interleave = true;
                    }

                    SalesTemplateTag stt = (SalesTemplateTag)sendbillTemplate.Tag;
                    sendbillFieldsMask = stt.fieldMask;

                    // Three cases share one fetch for both documents, with the order mask gaining
                    // bit 1. In the first, the waybill needs only bits inside 0x70000000, and
                    // those bits are added to the delivery-note mask. In the second, the
                    // delivery-note template needs no fields. In the third, both masks are equal.
                    // Example: waybill mask 0x70000000 and delivery-note mask 0x15 give one query
                    // with mask 0x70000015. In every other case the delivery notes are fetched
                    // separately.
                    int logisticsOnly = logisticsFieldsMask & ~0x70000000;
                    if (logisticsOnly == 0)
                    {
                        //物流特有字段获取发票片段
                        logisticsFieldsMask = sendbillFieldsMask | (logisticsFieldsMask & 0x70000000);
                        sendbillFieldsMask = 0;
                        otherStockOrderMask |= 1;
                    }
                    else if (sendbillFieldsMask == 0)
                    {
                        otherStockOrderMask |= 1;
                    }
                    else if (sendbillFieldsMask == logisticsOnly)
                    {
                        //并集相等不获取
                        sendbillFieldsMask = 0;
                        otherStockOrderMask |= 1;
                    }
                }

                // On reprint the server flags are cleared and the list cells reset before data is
                // fetched. The delivery-note flag is cleared only when delivery notes are being
                // printed.
                if (rePaint)
                {
                    fetchAdapter.ClearPrintedFlag(renewIdList, true, sendbillTemplate != null);
                    foreach (int newStockoutId in renewIdList)
                    {
                        stockoutListAdapter.MarkUnprinted(newStockoutId, true, sendbillTemplate != null);
                    }
                }

                // With StockoutPrintDataFetchAdapter, when fewer orders come back than were asked
                // for, stockoutIdList is rewritten in place to the ids actually returned.
                string msg = fetchAdapter.GetPrintData(logisticsFieldsMask, stockoutIdList, otherStockOrderMask, logisticsPrintDataList, printMode, logisticsTemplate, outZoneId);
                if (msg != null)
                {
                    return msg;
                }
                // renewIdList then follows the shrunken list, so printed flags and list cells are
                // updated only for orders that have data.
                if (stockoutIdList.Count != renewIdList.Count)
                {
                    renewIdList = stockoutIdList;
                }

                // Stays null when there is no delivery-note template, which PrintOrder reads as no
                // delivery notes to print.
                List<PrintData> sendbillPrintDataList = null;
                if (sendbillTemplate != null)
                {
                    if (sendbillFieldsMask != 0)
                    {
                        sendbillPrintDataList = new List<PrintData>();
                        msg = fetchAdapter.GetPrintData(sendbillFieldsMask, stockoutIdList, 1, sendbillPrintDataList,
                            printMode, sendbillTemplate, outZoneId);
                        if (msg != null)
                        {
                            return msg;
                        }
                    }
                    else
                    {
                        // Shared case: the same PrintData objects serve both templates, so index i
                        // of each list is the same order.
                        sendbillPrintDataList = logisticsPrintDataList;
                    }
                }
                //写入获取打印数据日志
                PrintLocalLog.PrintGetDataLog(erpTaskId, stockoutIdList.Count, logisticsPrintDataList.Count);

                //添加物流单序列 标记打印次数
                int startCount = printNum + 1;

                //此处判断是否需要刷新物流单上的序列号，外部调起单个打印-物流单时不会刷新;
                if (allCount > 0 && isReCalNum)
                {
                    // startCount, computed just above as printNum + 1, is the first number of this
                    // batch and is passed on to external printing. Numbering is recalculated only
                    // in split runs with a known total. Example: the second batch of 200 in a run
                    // of 450 sees printNum 200, so startCount is 201 and printNum becomes 400.
                    PrintTemplate.CalLogisticsSeq(logisticsPrintDataList, printNum, allCount);
                    System.Threading.Interlocked.Add(ref printNum, logisticsPrintDataList.Count);
                }

                // Printing happens before the printed flags are set, so an exception here leaves
                // the flags and list cells as they were.
                PrintOrder(interleave, logisticsTemplate, logisticsPrintDataList, taskTitle, sendbillPrintDataList, sendbillTemplate,
                    allCount, printerName, startCount, erpTaskId, intervalMills);

                // Once the counter reaches the total it returns to 0. With allCount 0 this is
                // always true, so single calls made outside PrintAllOrders never leave a count
                // behind.
                if (printNum >= allCount)//如果达到最多序列号值
                {
                    printNum = 0;
                }
                // Sets the waybill flag, plus the delivery-note flag when delivery notes were
                // printed, for each id in renewIdList, then updates the matching list cells.
                fetchAdapter.SetPrintedFlag(renewIdList, true, sendbillTemplate != null, printMode);
                foreach (int newStockoutId in renewIdList)
                {
                    stockoutListAdapter.MarkPrinted(newStockoutId, true, sendbillTemplate != null);
                }

                //写入完成日志
                PrintLocalLog.PrintEndLog(renewIdList.Count, erpTaskId);

                return null;
            }
            catch (Exception ex)
            {
                // Errors are logged with the full exception and returned as the message shown to
                // the caller.
                LocalLog.ErrorLog(ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Sends fetched print data to the printer. Interleaved mode starts two jobs per order,
        /// waybill then delivery note, and reads the delivery-note list at the same index as the
        /// waybill list. Otherwise all waybills go into one local job or to external printing,
        /// followed by one delivery-note job when a delivery-note list exists.
        /// </summary>
        private static void PrintOrder(bool interleave, object logisticsTemplate, List<PrintData> logisticsPrintDataList, string taskTitle,
             List<PrintData> sendbillPrintDataList, PrintTemplate sendbillTemplate, int allCount, string logisticsPrinterName, int startCount, string erpTaskId,
             int intervalMills = 0)
        {
            if (interleave)
            {
                PrintTemplate nativeLogisticsTemplate = (PrintTemplate)logisticsTemplate;
                for (int i = 0; i < logisticsPrintDataList.Count; i++)
                {
                    PrintData logisticsPrintData = logisticsPrintDataList[i];
                    // Each job is named after the task title, the document kind and the order's
                    // logistics_no or src_order_no value.
                    nativeLogisticsTemplate.StartJob(taskTitle + "物流单" + logisticsPrintData.Order["logistics_no"], delegate ()
                    {
                        nativeLogisticsTemplate.PrintPages(logisticsPrintData.Order, logisticsPrintData.Tables);
                    });
                    var sendbillPrintData = sendbillPrintDataList[i];
                    sendbillTemplate.StartJob(taskTitle + "发货单" + sendbillPrintData.Order["src_order_no"], delegate ()
                    {
                        sendbillTemplate.PrintPages(sendbillPrintData.Order, sendbillPrintData.Tables);
                    });
                    // A positive interval pauses the calling thread after each waybill and
                    // delivery-note pair.
                    if (intervalMills > 0)
                    {
                        System.Threading.Thread.Sleep(intervalMills);
                    }
                }
                PrintLocalLog.PrintSendDataLog(logisticsPrintDataList, "本地交错打印", string.Empty, string.Empty, erpTaskId);
            }
            else
            {
                // A PrintTemplate prints every waybill in one job named with the current session
                // time. Any other template is cast to ExternalTemplate.
                if (logisticsTemplate is PrintTemplate)
                {
                    PrintTemplate nativeLogisticsTemplate = (PrintTemplate)logisticsTemplate;
                    nativeLogisticsTemplate.StartJob(taskTitle + "物流单-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), delegate ()
                    {
                        foreach (PrintData logisticsPrintData in logisticsPrintDataList)
                        {
                            nativeLogisticsTemplate.PrintPages(logisticsPrintData.Order, logisticsPrintData.Tables);
                        }
                    });
                    PrintLocalLog.PrintSendDataLog(logisticsPrintDataList, "普通本地打印", string.Empty, string.Empty, erpTaskId);
                }
                else
                {
                    ExternalTemplate externalTemplate = (ExternalTemplate)logisticsTemplate;
                    int externalPrintSize = PrintSetting.ExternalPrintSize.GetValue(0);
                    // These two template types always go out in chunks of 10, whatever the
                    // setting.
                    if (externalTemplate.TemplateType == PrintTemplateType.KUAISHOU || externalTemplate.TemplateType == PrintTemplateType.WEIPINHUI)
                    {
                        externalPrintSize = 10;
                    }
                    // A positive size splits the list into chunks, each sent as a separate
                    // external request with its own task id. Example: 25 waybills with size 10
                    // give requests of 10, 10 and 5. Zero or less sends all waybills in one
                    // request.
                    if (externalPrintSize > 0)
                    {
                        for (int i = 0; i < logisticsPrintDataList.Count; i += externalPrintSize)
                        {
                            List<PrintData> externalPrintData = logisticsPrintDataList.Skip(i).Take(externalPrintSize).ToList();
                            ExternalPrint(externalTemplate, externalPrintData, logisticsPrinterName, allCount, startCount, erpTaskId);
                        }
                    }
                    else
                    {
                        ExternalPrint(externalTemplate, logisticsPrintDataList, logisticsPrinterName, allCount, startCount, erpTaskId);
                    }
                }
                // The delivery-note job on this branch is named without the caller's task title.
                if (sendbillPrintDataList != null)
                {
                    sendbillTemplate.StartJob("发货单-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), delegate ()
                    {
                        foreach (PrintData sendbillPrintData in sendbillPrintDataList)
                        {
                            sendbillTemplate.PrintPages(sendbillPrintData.Order, sendbillPrintData.Tables);
                        }
                    });
                }
            }

        }

        /// <summary>
        /// Builds and sends one external print request. The task id comes from the first PrintData,
        /// so the list must not be empty. The printSize argument receives the run's total count
        /// from PrintOrder, and the type may be switched to NORVITO by GetPrintType. The send is
        /// logged with both the external and the ERP task ids.
        /// </summary>
        private static void ExternalPrint(ExternalTemplate externalTemplate, List<PrintData> logisticsPrintDataList, string printerName, int printSize,
            int startCount, string erpTaskId)
        {
            string externalTaskId = BuildExternalTaskId(logisticsPrintDataList[0]);
            PrintTemplateType printType = GetPrintType(externalTemplate);
            ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, printerName, logisticsPrintDataList, externalTemplate)
                .SetStartCount(startCount).SetPrintSize(printSize).Build();
            ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);
            ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
            service.ExecutePrint(builder);
            //外部打印日志
            PrintLocalLog.PrintSendDataLog(logisticsPrintDataList, "发送组件打印数据",
                GetNameFromType(printType, true), externalTaskId, erpTaskId);
        }

        /// <summary>
        /// Decides whether a company's waybills go to the sequenced print-helper path. It returns
        /// false at once when the helper setting is off. Otherwise it looks up the company's
        /// printer entry, which on a cache miss goes through StockSalesPrintSettingWindow.Get with
        /// showUi true. When the template type is in AllowUseNorviToPrinterType, it appends the
        /// stockout ids and company id to the output collections and returns true.
        /// </summary>
        public static bool CheckAndGetPrintLogisticsOrdersOnSequence(Htmlayout.Window self, BatchPrintContext printContext, int logisticsId,
            List<int> stockoutIdList, List<int> externalStockoutIdList, HashSet<int> externalLogisticsIdSet,
            int clickFrom = 0)
        {
            //配置控制-是否开启打印助手
            if (!PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false))
            {
                return false;
            }
            TemplatePrinter actualLogisticsPrinter = printContext.GetLogisticsTemplatePrinter(self, logisticsId, true);
            //当前面单是否为打印助手支持的类型
            if (actualLogisticsPrinter != null && PrintSetting.AllowUseNorviToPrinterType.ContainsKey(actualLogisticsPrinter.TemplateType))
            {
                externalStockoutIdList.AddRange(stockoutIdList);
                externalLogisticsIdSet.Add(logisticsId);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Prints the gathered waybills of all print-helper companies together, in sequence order,
        /// and returns null when either collection is empty. Ids are sorted by
        /// GetSortedLogisticsPrintIDList and split into batches of GetOncePrintDataSize. Each batch
        /// goes to PrintLogisticsOrdersOnSequence with its starting number and the overall total,
        /// so numbering runs across batches. The first failing batch stops the run and its message
        /// is returned, while earlier batches stay printed.
        /// </summary>
        public static string PrintAllLogisticOrdersOnSequence(Htmlayout.Window self, BatchPrintContext printContext, bool repaint, List<int> externalStockoutIdList,
        HashSet<int> externalLogisticsIdSet, List<int> selectedStockoutIdList, int printModel, int stockoutZoneId = 0, Htmlayout.Element listView = null, List<int> sequenceStockoutList = null)
        {
            if (externalStockoutIdList.Count() <= 0 || externalLogisticsIdSet.Count() <= 0)
            {
                return null;
            }

            // The adapter is used only to update list cells; its logistics id is the first company
            // in the set.
            StockoutListAdapter externalStockoutListAdapter = new SomeStockoutAdapter(externalStockoutIdList, externalLogisticsIdSet.First(), listView);
            // Reprint clears only the waybill flag on the server. List cells are reset only when a
            // list view was passed.
            if (repaint)
            {
                var fetchAdapter = new StockoutPrintDataFetchAdapter();
                fetchAdapter.ClearPrintedFlag(externalStockoutIdList, true, false);
                if (listView != null)
                {
                    foreach (int stockoutId in externalStockoutIdList)
                    {
                        externalStockoutListAdapter.MarkUnprinted(stockoutId, true, false);
                    }
                }
            }

            //接口返回的单号有可能不是排序好的 
            List<int> sortedStockoutIdList = GetSortedLogisticsPrintIDList(sequenceStockoutList, externalStockoutIdList, selectedStockoutIdList);

            // Example: 450 sorted ids with a once size of 200 give batches starting at 1, 201 and
            // 401, each with total 450. An empty sorted list makes the size 0 and the loop is
            // skipped.
            int printToolsCountOnce = Math.Min(sortedStockoutIdList.Count, GetOncePrintDataSize());
            int totalCount = sortedStockoutIdList.Count;
            int startNum = 1;
            //每一批打印单据
            for (int i = 0; i < sortedStockoutIdList.Count; i += printToolsCountOnce)
            {
                int batchStartNum = i + startNum;
                List<int> stockoutIdList = sortedStockoutIdList.Skip(i).Take(printToolsCountOnce).ToList();

                string msg = PrintLogisticsOrdersOnSequence(self, stockoutIdList, externalLogisticsIdSet, printContext, printModel, stockoutZoneId,
                    batchStartNum, totalCount, true, 1);
                if (msg != null)
                {
                    return msg;
                }

                // List cells are marked printed after each batch succeeds; the server flag is set
                // inside PrintLogisticsOrdersOnSequence.
                if (listView != null)
                {
                    foreach (int stockoutId in stockoutIdList)
                    {
                        externalStockoutListAdapter.MarkPrinted(stockoutId, true, false);
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Prints delivery notes for the companies in the map unless ignoreSendbill is set. With
        /// the print helper on, all ids are printed in one sequence. Otherwise each company is
        /// printed separately through PrintSendBill, and the first failing company stops the rest.
        /// </summary>
        public static string PrintAllSendBillOnSequence(Htmlayout.Window self, BatchPrintContext printContext, Dictionary<int, List<int>> logistics2StockoutMap,
            List<int> selectedStockoutIdList, bool rePaint, int printMode, int outZoneId = 0, Htmlayout.Element listView = null,
            bool ignoreSendbill = false)
        {
            // 是否跳过发货单打印
            // 如果是外部直接调起独立打印的单据，客户理应不希望打印发货单
            if (ignoreSendbill)
            {
                return null;
            }

            //开启打印助手时按序列拆分打印发货单，否则按物流公司打印
            if (PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false))
            {
                string msg = PrintSendBillOnSequencePrint(self, printContext, logistics2StockoutMap, selectedStockoutIdList, rePaint, printMode, outZoneId, listView, ignoreSendbill);
                if (msg != null)
                {
                    return msg;
                }
            }
            else
            {
                foreach (var logistics2Stockout in logistics2StockoutMap)
                {
                    int logisticsId = logistics2Stockout.Key;
                    List<int> stockoutIdList = logistics2Stockout.Value;
                    string msg = PrintSendBill(printContext, printMode, new SomeStockoutAdapter(stockoutIdList, logisticsId, listView), rePaint, outZoneId);
                    if (msg != null)
                    {
                        return msg;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Prints delivery notes for all companies in one sequence. The ids are flattened from the
        /// map, ordered by the system.Service.getSortedStockoutIdList call and split into batches
        /// of GetOncePrintDataSize. Each batch is printed through PrintSendBill with company id 0,
        /// since PrintSendBill does not read it.
        /// </summary>
        public static string PrintSendBillOnSequencePrint(Htmlayout.Window self, BatchPrintContext printContext, Dictionary<int, List<int>> logistics2StockoutMap,
         List<int> selectedStockoutIdList, bool rePaint, int printMode, int outZoneId = 0, Htmlayout.Element listView = null,
         bool ignoreSendbill = false)
        {
            List<int> allStockoutIdList = new List<int>();
            HashSet<int> allLogisticsIdSet = new HashSet<int>();

            foreach (var item in logistics2StockoutMap)
            {
                int logisticsId = item.Key;
                List<int> stockoutIdList = item.Value;
                allStockoutIdList.AddRange(stockoutIdList);
                allLogisticsIdSet.Add(logisticsId);
            }

            // An empty map, or one whose lists are all empty, prints nothing.
            if (allStockoutIdList.Count() <= 0 || allLogisticsIdSet.Count() <= 0)
            {
                return null;
            }
            HashSet<int> sendBillSequenceNumSet = new HashSet<int>();
            //对应物流的序列打印单据
            IList dataList = (IList)DB.Call("system.Service.getSortedStockoutIdList", allStockoutIdList);
            // Each returned row gives a stockout id, in server order, and its picklist_seq. The
            // distinct sequence numbers are counted to test the response.
            List<int> onSequenceStockoutIdList = new List<int>();
            foreach (IDictionary<string, object> sendBillSequenceNum in dataList)
            {
                int picklistSeq = sendBillSequenceNum["picklist_seq"].ToInteger();
                int stockoutId = sendBillSequenceNum["stockout_id"].ToInteger();
                onSequenceStockoutIdList.Add(stockoutId);
                sendBillSequenceNumSet.Add(picklistSeq);
            }
            //兼容接口没更新还是返回序列
            if (sendBillSequenceNumSet.Count != dataList.Count && selectedStockoutIdList != null && selectedStockoutIdList.Count > 1)
            {
                // When some picklist_seq values repeat and more than one order was selected, the
                // server order is replaced by the selection order, keeping only ids in the map.
                // Intersect keeps the first list's order and drops duplicates. Example: three rows
                // all with sequence 0 give a set of 1, not 3, so this fallback is used.
                onSequenceStockoutIdList = new List<int>();
                IEnumerable<int> sortStockoutIdList2 = selectedStockoutIdList.Intersect(allStockoutIdList);
                onSequenceStockoutIdList.AddRange(sortStockoutIdList2);
            }

            // Example: 450 ordered ids with a once size of 200 give PrintSendBill calls of 200,
            // 200 and 50.
            int printToolsCountOnce = Math.Min(GetOncePrintDataSize(), onSequenceStockoutIdList.Count);
            string msgResult = string.Empty;
            var totalCount = onSequenceStockoutIdList.Count;
            int startNum = 1;
            //每一批打印单据
            for (int i = 0; i < onSequenceStockoutIdList.Count; i += printToolsCountOnce)
            {
                startNum = i + startNum;
                if (!string.IsNullOrEmpty(msgResult))
                {
                    return msgResult;
                }
                List<int> stockoutIdList = onSequenceStockoutIdList.Skip(i).Take(printToolsCountOnce).ToList();
                if (stockoutIdList.Count <= 0)
                {
                    break;
                }

                // Each batch is a separate delivery-note job. A failure returns its message, and
                // later batches are not printed.
                string msg = PrintSendBill(printContext, printMode, new SomeStockoutAdapter(stockoutIdList, 0, listView), rePaint, outZoneId);
                if (msg != null)
                {
                    return msg;
                }
            }
            return null;
        }

        /// <summary>
        /// 订单打印
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <param name="template">模板</param>
        /// <param name="jobName">任务名称</param>
        /// <param name="order">map数据</param>
        /// <param name="copies">打印份数</param>
        /// <param name="detailField">组合表名称</param>
        /// <param name="detailPrintName">组合表打印名称</param>
        /// 用法一：订单明细数据在order中, detailField：表名 默认：details，datail数据需加在order的对应位置，打印模板打印时需要用到order的对应表名,数据格式参考PrintData中的table
        /// 用法二：订单数据在单主表中 detailField：主表名默认 master
        public static void SimplePrint(string printerName, object template, string jobName, IDictionary<string, object> order,
            int copies = 1, string detailField = "details", string detailPrintName = "details")
        {
            // Converts the single order map into PrintData through
            // PrintTemplate.DictionaryToPrintData with detailField and detailPrintName. It then
            // prints through the PrintData overload, so the asynchronous rule there applies.
            PrintData printData = PrintTemplate.DictionaryToPrintData(order, detailField, detailPrintName);
            SimplePrint(printerName, template, jobName, printData, copies);
        }

        /// <summary>
        /// 批量订单打印
        /// </summary>
        /// <param name="printerName">打印机名称</param>
        /// <param name="template">模板</param>
        /// <param name="jobName">任务名称</param>
        /// <param name="printDataList">List<PrintData>数据</param>
        /// <param name="copies">打印份数</param>
        public static void SimplePrint(string printerName, object template, string jobName, List<PrintData> printDataList, int copies = 1)
        {
            // Prints a list on the calling thread. A local template prints each item as a separate
            // call with copies and string.Empty as the last argument. An external template sends
            // the whole list in one request whose task id comes from the first item, and copies is
            // not passed on that branch.
            PrintLocalLog.PrintStartLog("简易打印:" + jobName, printerName);
            if (template is PrintTemplate)
            {
                printDataList.ForEach((printData) =>
                {
                    PrintTemplate.SimplePrint((PrintTemplate)template, jobName, printData, copies, string.Empty);
                });
                PrintLocalLog.PrintSendDataLog(printDataList, "简易本地打印");
            }
            else
            {
                ExternalTemplate externalTemplate = (ExternalTemplate)template;
                string externalTaskId = BuildExternalTaskId(printDataList[0]);
                PrintTemplateType printType = GetPrintType(externalTemplate);
                ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, printerName, printDataList, externalTemplate).Build();
                ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);
                ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
                service.ExecutePrint(builder);
                //外部打印日志
                PrintLocalLog.PrintSendDataLog(printDataList, "发送简易组件打印数据",
                    GetNameFromType(printType, true), externalTaskId, string.Empty);
            }
        }

        /// <summary>
        /// Prints one PrintData on the calling thread: locally with the printer name and copies, or
        /// as a one-item external request logged without an ERP task id.
        /// </summary>
        private static void SimplePrintOrder(string printerName, object template, string jobName, PrintData printData, int copies = 1)
        {
            PrintLocalLog.PrintStartLog("简易打印:" + jobName, printerName);
            if (template is PrintTemplate)
            {
                PrintTemplate.SimplePrint((PrintTemplate)template, jobName, printData, copies, printerName);
                PrintLocalLog.PrintSendDataLog(new List<PrintData> { printData }, "简易本地打印");
            }
            else
            {
                ExternalTemplate externalTemplate = (ExternalTemplate)template;
                string externalTaskId = BuildExternalTaskId(printData);
                PrintTemplateType printType = GetPrintType(externalTemplate);
                ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, printerName, new List<PrintData> { printData }, externalTemplate).Build();
                ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);
                ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
                service.ExecutePrint(builder);
                //外部打印日志
                PrintLocalLog.PrintSendDataLog(new List<PrintData> { printData }, "发送简易组件打印数据",
                    GetNameFromType(printType, true), externalTaskId, string.Empty);
            }
        }

        /// <summary>
        /// With the asynchronous setting on, and a job name other than the one excluded in the
        /// condition, the print is queued to the thread pool and the call returns before printing.
        /// Otherwise it prints on the calling thread and exceptions reach the caller. Queued prints
        /// run one at a time under lockPrint.
        /// </summary>
        public static void SimplePrint(string printerName, object template, string jobName, PrintData printData, int copies = 1)
        {
            if(PrintSetting.OpenAsynchronousPrint.GetValue(false) && !  "打印子母单".Equals(jobName) )
            {
                System.Threading.ThreadPool.QueueUserWorkItem(s =>
                {
                    lock (lockPrint)
                    {
                        try
                        {
                            SimplePrintOrder(printerName, template, jobName, printData, copies);
                        }
                        catch (Exception ex)
                        {
                            // A failure on a pool thread cannot reach the caller, so the message
                            // is shown in a new window from another pool item and the text is
                            // logged.
                            System.Threading.ThreadPool.QueueUserWorkItem(s1 =>
                            {
                                MessageWindow.Show(new Htmlayout.Window(), ex.Message, "提示");
                            });
                            LocalLog.ErrorLog(ex.Message);
                        }
                    }
                });
            }
            else
            {
                SimplePrintOrder(printerName, template, jobName, printData, copies);
            }

        }





        /// <summary>
        /// Sends a list to an external service. In preview mode it returns the service's preview
        /// images without logging; otherwise it logs the send and returns null. The task id is
        /// built from the first item, so the list must not be empty.
        /// </summary>
        public static List<string> ExternalBatchPrint(string printerName, ExternalTemplate externalTemplate,
            string jobName, List<PrintData> printDataList, bool isPreview)
        {
            string externalTaskId = BuildExternalTaskId(printDataList[0]);
            PrintTemplateType printType = GetPrintType(externalTemplate);
            ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, printerName, printDataList, externalTemplate)
                .SetPreview(isPreview).Build();
            ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);
            ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
            service.ExecutePrint(builder, isPreview);
            if (isPreview)
            {
                return service.GetPreviewImg();
            }
            //外部打印日志
            PrintLocalLog.PrintSendDataLog(printDataList, "发送组件打印数据",
                GetNameFromType(printType, true), externalTaskId, string.Empty);
            return null;
        }

        /// <summary>
        /// Sends waybills as one NORVITO_FIX_SEQUENCE request carrying printsInfo and no template,
        /// with the print mode under opt_mode in the extra data. Always returns null.
        /// </summary>
        public static List<string> NorviToLogisticsBatchPrint(List<PrintData> printDataList, FixPrintInfo printsInfo, string printerName, int printModel)
        {
            string externalTaskId = BuildExternalTaskId(printDataList[0]);
            PrintTemplateType printType = PrintTemplateType.NORVITO_FIX_SEQUENCE;
            ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, printerName, printDataList, null)
                .SetPrintsInfo(printsInfo).Build();
            info.extraData.Add("opt_mode", printModel);

            ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);
            ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
            service.ExecutePrint(builder);

            //外部打印日志
            PrintLocalLog.PrintSendDataLog(printDataList, "发送组件打印数据",
                "慧策混合打印", externalTaskId, string.Empty);
            return null;
        }

        public static List<string> NorviToPickListPrint(List<PrintData> printDataList, PrintTemplate template, int pickOrderId, string printerName, int printModel)
        {
            // Task id is five hex digits, '@' and the pick order id.
            string externalTaskId = Guid.NewGuid().ToString("N").Substring(0, 5) + "@" + pickOrderId;//慧策不允许超过25个字符
            ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, printerName, printDataList, null, template).Build();
            PrintTemplateType printType = PrintTemplateType.NORVITO_PICKLIST_SEQUENCE;
            info.extraData.Add("opt_mode", printModel);

            ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);
            ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
            service.ExecutePrint(builder);
            //外部打印日志
            PrintLocalLog.PrintPickListDataLog(printDataList, "发送组件打印数据",
                "打印分拣单", externalTaskId, string.Empty);
            return null;
        }

        /// <summary>
        /// Prints a pick order's documents: the pick list first when asked, then waybills with or
        /// without delivery notes, or delivery notes alone. A message from any stage stops the
        /// rest.
        /// </summary>
        public static string PrintOrdersByPickId(Htmlayout.Window self, BatchPrintContext printContext,
            SalesPrintTemplateCache templates, int printMode, int pickId, bool isPrintPickList, bool isPrintLogistics, bool isPrintSendbill,
            Htmlayout.Element listView = null)
        {
            RowSet pickOrderInfo = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId);
            if (pickOrderInfo.Count == 0)
            {
                return "分拣单无明细";
            }
            // The warehouse is taken from the first detail row, and the pick-list settings are
            // read under the stockout_print key.
            int warehouseId = pickOrderInfo[0].GetValue("warehouse_id", 0).ToInteger();
            //整理分拣单单据
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            List<int> selectedStockoutIdList = new List<int>();
            // Groups stockout ids by company in row order and records every id, in row order, as
            // the selection used by the sequence fallback.
            pickOrderInfo.ForEach(delegate (Row trade)
            {
                int stockoutId = (int)trade.GetValue("stockout_id", 0);
                int logisticsId = (int)trade.GetValue("logistics_id", 0);
                List<int> stockoutIdList;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                {
                    stockoutIdList = new List<int>();
                    logistics2Stockout2Map.Add(logisticsId, stockoutIdList);
                }
                else
                {
                    stockoutIdList = logistics2Stockout2Map[logisticsId];
                }

                stockoutIdList.Add(stockoutId);
                selectedStockoutIdList.Add(stockoutId);
            });

            if (isPrintPickList)
            {
                List<int> pickOrderIdList = new List<int>();
                pickOrderIdList.Add(pickId);

                string msg = PrintPicklist("stockout_print", templates, warehouseId, pickOrderIdList);
                if (msg != null)
                {
                    return msg;
                }
            }

            // Passing !isPrintSendbill as ignoreSendbill lets this call print delivery notes too,
            // so the branch below runs only when waybills were not asked for.
            if (isPrintLogistics)
            {
                string msg = PrintAllLogisticSendbills(self, printContext, false, printMode, logistics2Stockout2Map,
                    selectedStockoutIdList, null, !isPrintSendbill, listView, true);
                if (msg != null)
                {
                    return msg;
                }
            }

            if ((!isPrintLogistics && isPrintSendbill))
            {
                string msg = BatchPrintUtils.PrintAllSendBillOnSequence(self, printContext, logistics2Stockout2Map, selectedStockoutIdList, false, printMode);
                if (msg != null)
                {
                    return msg;
                }
            }

            return null;
        }


        /// <summary>
        /// Batch size for a run: OncePrintDataSize when the asynchronous setting is on and that
        /// value is positive. Otherwise Int32.MaxValue, which the callers cap by the list count, so
        /// the whole run becomes one batch.
        /// </summary>
        private static int GetOncePrintDataSize()
        {
            if (PrintSetting.OpenAsynchronousPrint.GetValue(false))
            {
                int onceSize = PrintSetting.OncePrintDataSize.GetValue(0);
                return onceSize > 0 ? onceSize : Int32.MaxValue;
            }
            else
            {
                return Int32.MaxValue;
            }
        }

        /// <summary>
        /// Returns NorvitoPrintGroupCount, 200 when unset, with zero or less treated as no limit.
        /// </summary>
        private static int GetOncePrintDataSizeIgnoreAsync()
        {
            int onceSize = PrintSetting.NorvitoPrintGroupCount.GetValue(200);
            return onceSize > 0 ? onceSize : Int32.MaxValue;
        }

        /// <summary>
        /// True only when the asynchronous setting is on and OncePrintDataSize is positive, the
        /// same condition under which GetOncePrintDataSize returns a real limit.
        /// </summary>
        private static bool IsOpenPrintImproveEfficiency()
        {
            int onceSize = PrintSetting.OncePrintDataSize.GetValue(0);
            return PrintSetting.OpenAsynchronousPrint.GetValue(false) && onceSize > 0;
        }

        /// <summary>
        /// Builds an external task id from a new GUID. With PrintTaskUseLogisticsNo on and a
        /// logistics_no in the order, it is five hex digits, '@' and that number; otherwise it is
        /// the first 20 hex digits.
        /// </summary>
        public static string BuildExternalTaskId(PrintData printData)
        {
            //配置控制-开启打印任务名称带物流单号
            if (PrintSetting.PrintTaskUseLogisticsNo.GetValue(false) && printData.Order.ContainsKey("logistics_no"))
            {
                var logisticsNo = printData.Order["logistics_no"];
                return Guid.NewGuid().ToString("N").Substring(0, 5) + "@" + logisticsNo;
            }
            return Guid.NewGuid().ToString("N").Substring(0, 20);//慧策不允许超过25个字符
        }

        /// <summary>
        /// Keeps the template's own type unless the print helper is on and that type is allowed, in
        /// which case the request goes to the NORVITO service.
        /// </summary>
        private static PrintTemplateType GetPrintType(ExternalTemplate externalTemplate)
        {
            PrintTemplateType printType = externalTemplate.TemplateType;
            //配置控制：使用打印助手打印, 类型是慧策支持
            if (PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false)
        && PrintSetting.AllowUseNorviToPrinterType.ContainsKey(printType))
            {
                printType = PrintTemplateType.NORVITO;
            }
            return printType;
        }

        /// <summary>
        /// Maps a template type to a short code, or to a display name when isChineseDesc is true;
        /// the send logs use these. Unlisted types give an empty string.
        /// </summary>
        public static string GetNameFromType(PrintTemplateType templateType, bool isChineseDesc = false)
        {
            switch (templateType)
            {
                case PrintTemplateType.CAINIAO:
                    return isChineseDesc ? "菜鸟" : "cainiao";
                case PrintTemplateType.PDD:
                    return isChineseDesc ? "拼多多" : "pdd";
                case PrintTemplateType.YUNJI:
                    return isChineseDesc ? "云集" : "yunji";
                case PrintTemplateType.JD:
                    return isChineseDesc ? "京东" : "jd";
                case PrintTemplateType.DOUYIN:
                    return isChineseDesc ? "抖店" : "douyin";
                case PrintTemplateType.KUAISHOU:
                    return isChineseDesc ? "快手" : "kuaishou";
                case PrintTemplateType.MEITUAN:
                    return isChineseDesc ? "美团" : "meituan";
                case PrintTemplateType.WEIPINHUI:
                    return isChineseDesc ? "唯品会" : "weipinhui";
                case PrintTemplateType.SFPDF:
                    return isChineseDesc ? "顺丰" : "sfpdf";
                case PrintTemplateType.TXHJ:
                    return isChineseDesc ? "腾讯惠聚" : "huiju";
                case PrintTemplateType.NORVITO:
                    return isChineseDesc ? "pelnevia" : "norvito";
                case PrintTemplateType.JDPDF:
                    return isChineseDesc ? "京东PDF" : "jdpdf";
                case PrintTemplateType.NORVITO_SEQUENCE:
                    return isChineseDesc ? "慧策顺序打印" : "norvito_sequence";
                case PrintTemplateType.HUAWEI:
                    return isChineseDesc ? "华为" : "huawei";
                case PrintTemplateType.XIAOHONGSHU:
                    return isChineseDesc ? "小红书" : "xiaohongshu";
                case PrintTemplateType.WXVIDEO:
                    return isChineseDesc ? "视频号" : "shipinhao";
                case PrintTemplateType.YOUZAN:
                    return isChineseDesc ? "有赞(口袋通)" : "youzan";
                case PrintTemplateType.DEWU:
                    return isChineseDesc ? "得物" : "dewu";
                case PrintTemplateType.AKC:
                    return isChineseDesc ? "爱库存" : "aikucun";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Per-module print state: the delivery-note printer read from local config, one printer
        /// entry per logistics company, and separate template caches for waybills and delivery
        /// notes. Instances are shared per module through getRef and releaseRef.
        /// </summary>
        public class BatchPrintContext
        {
            //单据打印机, 目前在此单平台打印只能使用系统打印机
            private TemplatePrinter sendbillTemplatePrinter;

            private string module;
            private int refCount;

            //每个单平台支持多个物流模板打印机,因为物流公司不同
            private Dictionary<int, TemplatePrinter> logisticsToTemplatePrinter
                = new Dictionary<int, TemplatePrinter>();

            /// <summary>
            /// Shared instances keyed by module name, each with its own reference count.
            /// </summary>
            private static Dictionary<string, BatchPrintContext> contextDict
                = new Dictionary<string, BatchPrintContext>();

            /// <summary>
            /// Last printer entry created by GetLogisticsTemplatePrinter; cache hits leave it
            /// unchanged.
            /// </summary>
            public TemplatePrinter templatePrinterCfg;
            public readonly SalesPrintTemplateCache LogisticsTemplateCache = new SalesPrintTemplateCache();
            public readonly SalesPrintTemplateCache SendbillTemplateCache = new SalesPrintTemplateCache();

            /// <summary>
            /// Reads '&lt;module&gt;_printer' and '&lt;module&gt;_template' from local config. The
            /// delivery-note printer is set only when the name is non-empty and the template id is
            /// non-zero.
            /// </summary>
            public BatchPrintContext(string module)
            {
                this.module = module;
                string printerName = (string)LDB.Cfg[module + "_printer"];
                int templateId = LDB.Cfg.Get(module + "_template", 0);
                if (!string.IsNullOrEmpty(printerName) && templateId != 0)
                {
                    this.sendbillTemplatePrinter = new TemplatePrinter
                    {
                        PrinterName = printerName,
                        TemplateId = Convert.ToString(templateId)
                    };
                }
            }

            /// <summary>
            /// Drops cached printers and templates and rereads the delivery-note config, so later
            /// lookups pick up changed settings.
            /// </summary>
            public void Clear()
            {
                this.logisticsToTemplatePrinter.Clear();
                this.LogisticsTemplateCache.Clear();
                this.SendbillTemplateCache.Clear();
                RefreshSendbillTemplatePrinter();
            }

            /// <summary>
            /// Unlike the constructor, this sets the printer to null when the config is incomplete,
            /// which makes the delivery-note steps skip or report a missing printer.
            /// </summary>
            public void RefreshSendbillTemplatePrinter()
            {
                string printerName = (string)LDB.Cfg[module + "_printer"];
                int templateId = LDB.Cfg.Get(module + "_template", 0);
                if (!string.IsNullOrEmpty(printerName) && templateId != 0)
                {
                    this.sendbillTemplatePrinter = new TemplatePrinter
                    {
                        PrinterName = printerName,
                        TemplateId = Convert.ToString(templateId)
                    };
                }
                else
                {
                    this.sendbillTemplatePrinter = null;
                }
            }


            /// <summary>
            /// Returns the shared context for a module, creating it with a count of 1 or raising
            /// its count by 1. Each call should be matched by one releaseRef.
            /// </summary>
            public static BatchPrintContext getRef(string module)
            {
                BatchPrintContext ctx;
                if (contextDict.ContainsKey(module))
                {
                    ctx = contextDict[module];
                    ctx.refCount++;
                }
                else
                {
                    ctx = new BatchPrintContext(module);
                    ctx.refCount = 1;
                    contextDict[module] = ctx;
                }
                return ctx;
            }

            /// <summary>
            /// Lowers the count and removes the context at 0. A module never passed to getRef makes
            /// the dictionary lookup throw. After removal, a later getRef builds a fresh context
            /// with empty caches.
            /// </summary>
            public static void releaseRef(string module)
            {
                BatchPrintContext ctx = contextDict[module];

                ctx.refCount--;

                if (ctx.refCount == 0)
                {
                    contextDict.Remove(module);
                }
            }

            public TemplatePrinter SendbillTemplatePrinter
            {
                get
                {
                    return sendbillTemplatePrinter;
                }
            }

            /// <summary>
            /// Returns the cached entry for a company, or builds one from
            /// StockSalesPrintSettingWindow.Get. A null result is returned without caching, so the
            /// next call asks again.
            /// </summary>
            public TemplatePrinter GetLogisticsTemplatePrinter(Htmlayout.Window self, int logisticsId, bool showUi)
            {
                if (ExistLogisticsTemplatePrinter(logisticsId))
                {
                    return logisticsToTemplatePrinter[logisticsId];
                }
                PrintOrderCfg printOrderCfg = StockSalesPrintSettingWindow.Get(self, 2, logisticsId, showUi, true, true);
                if (printOrderCfg == null)
                {
                    return null;
                }

                TemplatePrinter templatePrinter = new TemplatePrinter
                {
                    TemplateType = printOrderCfg.TemplateType,
                    TemplateId = printOrderCfg.TemplateId,
                    PrinterName = printOrderCfg.PrinterName,
                    Action = printOrderCfg.Action
                };
                // Cached by company id, so later lookups in this context skip the settings call.
                logisticsToTemplatePrinter[logisticsId] = templatePrinter;
                this.templatePrinterCfg = templatePrinter;
                return templatePrinter;
            }

            public bool ExistLogisticsTemplatePrinter(int logisticsId)
            {
                return logisticsToTemplatePrinter.ContainsKey(logisticsId) ? true : false;
            }

            public void SetLogisticsTemplatePrinter(TemplatePrinter templatePrinter, int logisticsId)
            {
                logisticsToTemplatePrinter[logisticsId] = templatePrinter;
            }

            /// <summary>
            /// Returns the template for the company's printer from the waybill cache, keyed by
            /// template type, id and printer name, and sets printerName. Both are null when no
            /// printer entry exists.
            /// </summary>
            public object GetLogisticsTemplate(Htmlayout.Window self, int logisticsId, bool showUi, out string printerName)
            {
                TemplatePrinter printer = GetLogisticsTemplatePrinter(self, logisticsId, showUi);
                if (printer == null)
                {
                    printerName = null;
                    return null;
                }

                printerName = printer.PrinterName;
                return LogisticsTemplateCache.Get(printer.TemplateType, printer.TemplateId, printer.PrinterName);
            }
        }

        /// <summary>
        /// Printer, template and action for one document kind. The sequenced paths also attach the
        /// resolved template: erpTemplate for local ones, externalTemplate for the others.
        /// </summary>
        public class TemplatePrinter
        {
            public PrintTemplateType TemplateType;  //所用模板和打印机
            public string TemplateId;
            public string PrinterName;
            public string Action;

            public ExternalTemplate externalTemplate;   //外部打印模板[菜鸟，拼多多，京东，云集]
            public PrintTemplate erpTemplate; //获取数据的模板跟导出模板不同
        }

        /// <summary>
        /// Walks the data rows of a list view after the 'fixedrows' header rows, reading the id,
        /// check state and company from each row.
        /// </summary>
        public class ListViewStockoutListAdapter : StockoutListAdapter
        {
            private Htmlayout.Element listView;
            private Htmlayout.Element tr;
            private int position = -1;
            private int fixedRows;
            private int size;

            /// <summary>
            /// Example: 12 children with fixedrows 1 give 11 rows to walk. The row count is fixed
            /// at construction.
            /// </summary>
            public ListViewStockoutListAdapter(Htmlayout.Element listView)
            {
                this.listView = listView;
                this.fixedRows = listView.AttrInt("fixedrows", 0);
                int children = listView.ChildrenCount;
                this.size = children - this.fixedRows;
            }

            /// <summary>
            /// position starts at -1, so the first MoveNext moves to row 0. Clearing tr makes
            /// getCurRow fetch the new row.
            /// </summary>
            public bool MoveNext()
            {
                if (position + 1 >= size)
                {
                    return false;
                }
                else
                {
                    position = position + 1;
                    tr = null;
                    return true;
                }
            }

            public void Reset()
            {
                position = -1;
                tr = null;
            }

            public bool IsChecked()
            {
                return this.getCurRow().GetState(Htmlayout.ElementState.STATE_CHECKED);
            }

            public int GetOrderId()
            {
                return this.getCurRow().RecId();
            }

            public int GetLogisticsId()
            {
                return this.getCurRow().GetData<int>("logistics_id", 0);
            }

            /// <summary>
            /// Finds the row by rec_id anywhere in the list, not only the current row, and sets the
            /// waybill and/or delivery-note status cell. Missing rows or cells are skipped.
            /// </summary>
            public void MarkUnprinted(int stockoutId, bool isLogistics, bool isSendbill)
            {
                Htmlayout.Element tr = this.listView.Q(string.Format(":root > tr[rec_id={0}]", stockoutId));
                if (tr != null)
                {
                    if (isLogistics)
                    {
                        Htmlayout.Element td = tr.Field("logistics_print_status");
                        if (td != null)
                        {
                            td.SetText("未打印", true);
                        }
                    }
                    if (isSendbill)
                    {
                        Htmlayout.Element td = tr.Field("sendbill_print_status");
                        if (td != null)
                        {
                            td.SetText("未打印", true);
                        }
                    }
                }
            }

            public void MarkPrinted(int stockoutId, bool isLogistics, bool isSendbill)
            {
                Htmlayout.Element tr = this.listView.Q(string.Format(":root > tr[rec_id={0}]", stockoutId));
                if (tr != null)
                {
                    if (isLogistics)
                    {
                        Htmlayout.Element td = tr.Field("logistics_print_status");
                        if (td != null)
                        {
                            td.SetText("已打印", true);
                        }
                    }
                    if (isSendbill)
                    {
                        Htmlayout.Element td = tr.Field("sendbill_print_status");
                        if (td != null)
                        {
                            td.SetText("已打印", true);
                        }
                    }
                }
            }

            /// <summary>
            /// Fetches the child at position plus fixedrows on first use for each row, and reuses
            /// it until MoveNext or Reset clears it.
            /// </summary>
            private Htmlayout.Element getCurRow()
            {
                if (this.tr == null)
                {
                    this.tr = this.listView.Child(this.position + this.fixedRows);
                }
                return this.tr;
            }
        }

        /// <summary>
        /// Walks a fixed list of stockout ids for one company. Every id counts as checked, and the
        /// mark methods only touch cells when a list view was given.
        /// </summary>
        public class SomeStockoutAdapter : StockoutListAdapter
        {
            private List<int> orderIdList;
            private int logisticsId;
            private int pos;
            private Htmlayout.Element listView;


            public SomeStockoutAdapter(List<int> orderIdList, int logisticsId, Htmlayout.Element listView = null)
            {
                this.orderIdList = orderIdList;
                this.logisticsId = logisticsId;
                this.pos = -1;
                this.listView = listView;
            }

            public bool MoveNext()
            {
                if (pos + 1 < orderIdList.Count)
                {
                    pos = pos + 1;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void Reset()
            {
                pos = -1;
            }

            public bool IsChecked()
            {
                return true;
            }

            public int GetOrderId()
            {
                return orderIdList[pos];
            }

            public int GetLogisticsId()
            {
                return logisticsId;
            }

            public void MarkUnprinted(int stockoutId, bool isLogistics, bool isSendbill)
            {
                if (this.listView == null)
                {
                    return;
                }
                Htmlayout.Element tr = this.listView.Q(string.Format(":root > tr[rec_id={0}]", stockoutId));
                if (tr != null)
                {
                    if (isLogistics)
                    {
                        Htmlayout.Element td = tr.Field("logistics_print_status");
                        if (td != null)
                        {
                            td.SetText("未打印", true);
                        }
                    }
                    if (isSendbill)
                    {
                        Htmlayout.Element td = tr.Field("sendbill_print_status");
                        if (td != null)
                        {
                            td.SetText("未打印", true);
                        }
                    }
                }
            }

            public void MarkPrinted(int stockoutId, bool isLogistics, bool isSendbill)
            {
                if (this.listView == null)
                {
                    return;
                }
                Htmlayout.Element tr = this.listView.Q(string.Format(":root > tr[rec_id={0}]", stockoutId));
                if (tr != null)
                {
                    if (isLogistics)
                    {
                        Htmlayout.Element td = tr.Field("logistics_print_status");
                        if (td != null)
                        {
                            td.SetText("已打印", true);
                        }
                    }
                    if (isSendbill)
                    {
                        Htmlayout.Element td = tr.Field("sendbill_print_status");
                        if (td != null)
                        {
                            td.SetText("已打印", true);
                        }
                    }
                }
            }

            /// <summary>
            /// Returns the adapter's own list, so changes made through it are seen by the adapter.
            /// </summary>
            public List<int> GetOrderIdList()
            {
                return this.orderIdList;
            }

            public void SetOrderIdList(List<int> orderIdList)
            {
                this.orderIdList = orderIdList;
            }

            public Htmlayout.Element GetListView()
            {
                return this.listView;
            }
        }


        /// <summary>
        /// Yields one stockout once. IsChecked is true after that MoveNext, and the mark methods do
        /// nothing.
        /// </summary>
        public class SingleStockoutAdapter : StockoutListAdapter
        {
            private int stockoutId;
            private int logisticsId;
            private bool isCur;

            public SingleStockoutAdapter(int stockoutId, int logisticsId)
            {
                this.stockoutId = stockoutId;
                this.logisticsId = logisticsId;
                isCur = false;
            }

            public bool MoveNext()
            {
                if (!isCur)
                {
                    isCur = true;
                    return true;
                }
                else
                {
                    return false;
                }
            }

            public void Reset()
            {
                isCur = false;
            }

            public bool IsChecked()
            {
                return isCur;
            }

            public int GetOrderId()
            {
                return stockoutId;
            }

            public int GetLogisticsId()
            {
                return logisticsId;
            }

            public void MarkUnprinted(int stockoutId, bool isLogistics, bool isSendbill) { }
            public void MarkPrinted(int stockoutId, bool isLogistics, bool isSendbill) { }
        }

        /// <summary>
        /// Forward-only cursor over the orders of one print batch, plus callbacks that show printed
        /// state in the UI. Callers call MoveNext before reading each order.
        /// </summary>
        public interface StockoutListAdapter
        {
            bool MoveNext();
            void Reset();
            bool IsChecked();
            int GetOrderId();
            int GetLogisticsId();
            void MarkUnprinted(int stockoutId, bool isLogistics, bool isSendbill);
            void MarkPrinted(int stockoutId, bool isLogistics, bool isSendbill);
        }

        /// <summary>
        /// Loads print data for a batch and sets or clears the printed flags kept on the server.
        /// </summary>
        public interface PrintDataFetchAdapter
        {
            void SetPrintedFlag(List<int> stockoutIdList, bool isLogistics, bool isSendbill, int printMode);
            void ClearPrintedFlag(List<int> stockoutIdList, bool isLogistics, bool isSendbill);
            string GetPrintData(int fieldsMask, List<int> stockoutIdList, int orderMask, List<PrintData> printDataList, int printMode, object template,
                int outZoneId = 0, bool updatePrintStatus = true);
            List<PrintData> GetExternalPrintData(List<int> stockoutIdList, Dictionary<int, TemplatePrinter> logisticsTemplatePrinterMap,
                int stockoutZoneId, int printMode);
        }

        /// <summary>
        /// Default fetcher used by PrintOrders, PrintSendBill and the sequenced delivery-note path.
        /// </summary>
        public class StockoutPrintDataFetchAdapter : PrintDataFetchAdapter
        {
            public StockoutPrintDataFetchAdapter()
            {
            }

            /// <summary>
            /// Builds the flag from 0x2 for waybills and 0x1 for delivery notes, so both together
            /// give 3. If the first markPrinted call throws, the error is logged and the call is
            /// repeated once with the last argument 1; a second failure propagates.
            /// </summary>
            public void SetPrintedFlag(List<int> stockoutIdList, bool isLogistics, bool isSendbill, int printMode)
            {
                int printed = 0;
                if (isLogistics)
                {
                    printed |= 0x2;
                }
                if (isSendbill)
                {
                    printed |= 0x1;
                }
                try
                {
                    DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, printed, printMode, 0);
                }
                catch (Exception ex)
                {
                    LocalLog.ErrorLog("MarkPrinted Error: " + ex);
                    DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, printed, printMode, 1);
                }
            }

            /// <summary>
            /// Passes 0 for each status being cleared and -1 for the others. The third status
            /// always gets -1.
            /// </summary>
            public void ClearPrintedFlag(List<int> stockoutIdList, bool isLogistics, bool isSendbill)
            {
                int printed = isSendbill ? 0 : -1;
                int logisticsPrinted = isLogistics ? 0 : -1;
                int tradePrinted = -1;
                DB.Call("wms.stockout.Sales.setPrintStatus", stockoutIdList, printed, logisticsPrinted, tradePrinted);
            }

            /// <summary>
            /// Fetches in pages of PrintDataPageSize (200 when unset), appending each page's
            /// unpacked data at offset i. Example with 450 ids: Take(200).Skip(0),
            /// Take(400).Skip(200) and Take(600).Skip(400) give ids 0-199, 200-399 and 400-449.
            /// Always returns null.
            /// </summary>
            public string GetPrintData(int fieldsMask, List<int> stockoutIdList, int orderMask, List<PrintData> printDataList, int printMode, object template,
                int outZoneId = 0, bool updatePrintStatus = true)
            {
                int printDataPageSize = PrintSetting.PrintDataPageSize.GetValue(200);
                int onceSize = printDataPageSize;
                //每一批获取数据
                for (int i = 0; i < stockoutIdList.Count; i += printDataPageSize)
                {
                    List<int> test = new List<int>();
                    test = stockoutIdList.Take(onceSize).Skip(i).ToList();
                    onceSize += printDataPageSize;

                    IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getCompressedPrintData",
                        test, 0, orderMask, fieldsMask, outZoneId, false, printMode, updatePrintStatus);
                    PrintTemplate.UnCompressPrintData(data, printDataList, i);
                }
                // When the counts differ, the caller's list is cleared and refilled with the
                // stockout_id of each returned order, in returned order. PrintOrders depends on
                // this to flag only the orders that came back.
                if (printDataList.Count != stockoutIdList.Count)
                {
                    stockoutIdList.Clear();
                    foreach (PrintData orderData in printDataList)
                    {
                        IDictionary<string, object> order = orderData.Order;
                        int stockoutId = order["stockout_id"].ToInteger();
                        stockoutIdList.Add(stockoutId);
                    }
                }
                return null;
            }

            public List<PrintData> GetExternalPrintData(List<int> stockoutIdList, Dictionary<int, TemplatePrinter> logisticsTemplatePrinterMap,
                 int stockoutZoneId, int printMode)
            {
                return null;
            }


        }

        /// <summary>
        /// Fetcher for PDF waybills from an external template. It handles flags like the default
        /// fetcher, but wraps each returned order with an empty table set.
        /// </summary>
        public class LogisticsPdfPrintDataFetchAdapter : PrintDataFetchAdapter
        {
            public LogisticsPdfPrintDataFetchAdapter()
            {
            }

            public void SetPrintedFlag(List<int> stockoutIdList, bool isLogistics = true, bool isSendbill = false, int printMode = 0)
            {
                int printed = 0;
                if (isLogistics)
                {
                    printed |= 0x2;
                }
                if (isSendbill)
                {
                    printed |= 0x1;
                }
                try
                {
                    DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, printed, printMode, 0);
                }
                catch (Exception ex)
                {
                    LocalLog.ErrorLog("MarkPrinted Error: " + ex);
                    DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, printed, printMode, 1);
                }
            }

            public void ClearPrintedFlag(List<int> stockoutIdList, bool isLogistics = true, bool isSendbill = false)
            {
                int printed = isSendbill ? 0 : -1;
                int logisticsPrinted = isLogistics ? 0 : -1;
                int tradePrinted = -1;
                DB.Call("wms.stockout.Sales.setPrintStatus", stockoutIdList, printed, logisticsPrinted, tradePrinted);
            }

            /// <summary>
            /// template must be an ExternalTemplate, whose TemplateId is sent with each page. Pages
            /// follow the same Take/Skip scheme as the default fetcher. Unlike that fetcher, a
            /// count mismatch is reported as a message instead of trimming the id list.
            /// </summary>
            public string GetPrintData(int fieldsMask, List<int> stockoutIdList, int orderMask, List<PrintData> printDataList, int printMode, object template,
                int outZoneId = 0, bool updatePrintStatus = true)
            {
                ExternalTemplate externalTemplate = (ExternalTemplate)template;
                int printDataPageSize = PrintSetting.PrintDataPageSize.GetValue(200);
                int onceSize = printDataPageSize;
                //每一批获取数据
                for (int i = 0; i < stockoutIdList.Count; i += printDataPageSize)
                {
                    List<int> test = new List<int>();
                    test = stockoutIdList.Take(onceSize).Skip(i).ToList();
                    onceSize += printDataPageSize;

                    object resultDataList = DB.Call("wms.stockout.Sales.getLogisticsPdfPrintData", test, outZoneId,
                        printMode, externalTemplate.TemplateId, fieldsMask, orderMask);
                    List<object> curOrders = (List<object>)resultDataList;
                    foreach (object cur in curOrders)
                    {
                        IDictionary<string, object> order = (IDictionary<string, object>)cur;
                        PrintData printData = new PrintData()
                        {
                            Order = order,
                            Tables = new Dictionary<string, IList<IDictionary<string, object>>>()
                        };
                        printDataList.Add(printData);
                    }

                }
                if (printDataList.Count != stockoutIdList.Count)
                {
                    return "返回订单数不正确";
                }
                return null;
            }
            public List<PrintData> GetExternalPrintData(List<int> stockoutIdList, Dictionary<int, TemplatePrinter> logisticsTemplatePrinterMap,
                int stockoutZoneId, int printMode)
            {
                return null;
            }
        }

        /// <summary>
        /// Fetcher whose id list is named logisticsIdList and sent to the logistics print data
        /// call. It leaves printed flags alone, and PrintOrders refuses preview when it is used.
        /// </summary>
        public class MultiLogisticsPrintDataFetchAdapter : PrintDataFetchAdapter
        {
            public MultiLogisticsPrintDataFetchAdapter()
            {
            }

            public void SetPrintedFlag(List<int> stockoutIdList, bool isLogistics, bool isSendbill, int printMode)
            {
            }

            public void ClearPrintedFlag(List<int> logisticsIdList, bool isLogistics, bool isSendbill)
            {
            }

            /// <summary>
            /// Pages through the ids like the other fetchers and returns a message when the number
            /// of unpacked entries differs from the number of ids.
            /// </summary>
            public string GetPrintData(int fieldsMask, List<int> logisticsIdList, int orderMask, List<PrintData> printDataList, int printMode, object template,
                int outZoneId = 0, bool updatePrintStatus = true)
            {
                int printDataPageSize = PrintSetting.PrintDataPageSize.GetValue(200);
                int onceSize = printDataPageSize;
                //每一批获取数据
                for (int i = 0; i < logisticsIdList.Count; i += printDataPageSize)
                {
                    List<int> test = new List<int>();
                    test = logisticsIdList.Take(onceSize).Skip(i).ToList();
                    onceSize += printDataPageSize;

                    IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getCompressedLogisticsPrintData",
                        test, fieldsMask, false, printMode);
                    PrintTemplate.UnCompressPrintData(data, printDataList, i);
                }
                if (printDataList.Count != logisticsIdList.Count)
                {
                    return "返回订单数不正确";
                }
                return null;
            }
            public List<PrintData> GetExternalPrintData(List<int> stockoutIdList, Dictionary<int, TemplatePrinter> logisticsTemplatePrinterMap,
                int stockoutZoneId, int printMode)
            {
                return null;
            }
        }

        /// <summary>
        /// Fetcher for the sequenced print-helper path. GetPrintData is not supported; data is
        /// loaded with the company-to-printer map through GetExternalPrintData or
        /// GetExternalPrintDataMini.
        /// </summary>
        public class LogisticsPrintDataSequenceFetchAdapter : PrintDataFetchAdapter
        {
            public LogisticsPrintDataSequenceFetchAdapter()
            {
            }

            public void SetPrintedFlag(List<int> stockoutIdList, bool isLogistics, bool isSendbill, int printMode)
            {
                int printed = 0;
                if (isLogistics)
                {
                    printed |= 0x2;
                }
                if (isSendbill)
                {
                    printed |= 0x1;
                }
                try
                {
                    DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, printed, printMode, 0);
                }
                catch (Exception ex)
                {
                    LocalLog.ErrorLog("MarkPrinted Error: " + ex);
                    DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, printed, printMode, 1);
                }
            }

            public void ClearPrintedFlag(List<int> stockoutIdList, bool isLogistics, bool isSendbill)
            {
                int printed = isSendbill ? 0 : -1;
                int logisticsPrinted = isLogistics ? 0 : -1;
                int tradePrinted = -1;
                DB.Call("wms.stockout.Sales.setPrintStatus", stockoutIdList, printed, logisticsPrinted, tradePrinted);
            }

            public string GetPrintData(int fieldsMask, List<int> stockoutIdList, int orderMask, List<PrintData> printDataList, int printMode,
                object template, int outZoneId = 0, bool updatePrintStatus = true)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Loads data in pages, sending the printer map with each call. A count mismatch throws
            /// an AlertException instead of returning a message.
            /// </summary>
            public List<PrintData> GetExternalPrintData(List<int> stockoutIdList, Dictionary<int, TemplatePrinter> logisticsTemplatePrinterMap,
                int stockoutZoneId, int printMode)
            {
                List<PrintData> sequencePrintDataList = new List<PrintData>();
                int printDataPageSize = PrintSetting.PrintDataPageSize.GetValue(200);
                int onceSize = printDataPageSize;
                //每一批获取数据
                for (int i = 0; i < stockoutIdList.Count; i += printDataPageSize)
                {
                    List<int> cutCodeInfo = new List<int>();
                    cutCodeInfo = stockoutIdList.Take(onceSize).Skip(i).ToList();
                    onceSize += printDataPageSize;

                    IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getCompressedSequencePrintData",
                        cutCodeInfo, logisticsTemplatePrinterMap, stockoutZoneId, printMode);
                    PrintTemplate.UnCompressPrintData(data, sequencePrintDataList, i);
                }
                if (sequencePrintDataList.Count != stockoutIdList.Count)
                {
                    throw new Htmlayout.AlertException("返回订单数不正确！");
                }
                return sequencePrintDataList;
            }

            // 获取数据，不返回已打印、发票未复制信息
            public List<PrintData> GetExternalPrintDataMini(List<int> stockoutIdList, Dictionary<int, TemplatePrinter> logisticsTemplatePrinterMap,
                int stockoutZoneId, int printMode, bool updatePrintStatus = true)
            {
                // Same as GetExternalPrintData, but calls the Mini service and forwards
                // updatePrintStatus. The page size is capped by the list count; an empty list
                // gives size 0, skips the loop and returns an empty list.
                List<PrintData> sequencePrintDataList = new List<PrintData>();
                int printDataPageSize = Math.Min(PrintSetting.PrintDataPageSize.GetValue(200), stockoutIdList.Count);
                int onceSize = printDataPageSize;
                //每一批获取数据
                for (int i = 0; i < stockoutIdList.Count; i += printDataPageSize)
                {
                    List<int> cutCodeInfo = new List<int>();
                    cutCodeInfo = stockoutIdList.Take(onceSize).Skip(i).ToList();
                    onceSize += printDataPageSize;

                    IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getCompressedSequencePrintDataMini",
                        cutCodeInfo, logisticsTemplatePrinterMap, stockoutZoneId, printMode, updatePrintStatus);
                    PrintTemplate.UnCompressPrintData(data, sequencePrintDataList, i);
                }
                if (sequencePrintDataList.Count != stockoutIdList.Count)
                {
                    throw new Htmlayout.AlertException("返回订单数不正确！");
                }
                return sequencePrintDataList;
            }
        }

        /// <summary>
        /// Prints delivery notes for the adapter's orders in one local job. It requires a
        /// delivery-note printer on the context and a local template in its cache. On reprint only
        /// the delivery-note flag is cleared first. After StartJob returns, the flag is set and the
        /// list cells are marked. Exceptions are returned as messages without being logged.
        /// </summary>
        public static string PrintSendBill(BatchPrintContext printContext, int printMode, StockoutListAdapter stockoutListAdapter, bool rePaint,
            int outZoneId = 0)
        {
            PrintDataFetchAdapter fetchAdapter = new StockoutPrintDataFetchAdapter();
            try
            {
                List<int> renewIdList = new List<int>();
                while (stockoutListAdapter.MoveNext())
                {
                    if (rePaint && !stockoutListAdapter.IsChecked())
                    {
                        continue;
                    }
                    int renewId = stockoutListAdapter.GetOrderId();
                    renewIdList.Add(renewId);
                }
                if (renewIdList.Count == 0)
                {
                    return rePaint ? "请选择重打的单据" : "无单据可打印";
                }
                TemplatePrinter sendbillPrinter = printContext.SendbillTemplatePrinter;
                if (sendbillPrinter == null)
                {
                    return "未选择发货单打印机";
                }
                PrintTemplate sendbillTemplate = (PrintTemplate)printContext.SendbillTemplateCache.Get(
                    PrintTemplateType.LOCAL, sendbillPrinter.TemplateId, sendbillPrinter.PrinterName);
                if (sendbillTemplate == null)
                {
                    return "发货单模板不存在";
                }

                SalesTemplateTag stt = (SalesTemplateTag)sendbillTemplate.Tag;
                int sendbillFieldsMask = stt.fieldMask;

                if (rePaint)
                {
                    fetchAdapter.ClearPrintedFlag(renewIdList, false, true);
                    foreach (int newStockoutId in renewIdList)
                    {
                        stockoutListAdapter.MarkUnprinted(newStockoutId, false, true);
                    }
                }

                List<PrintData> sendbillPrintDataList = new List<PrintData>();
                // Order mask 1 with the template's own fields mask fetches delivery-note data;
                // renewIdList may be trimmed to the orders returned.
                string msg = fetchAdapter.GetPrintData(
                    sendbillFieldsMask, renewIdList, 1, sendbillPrintDataList,
                    printMode, sendbillTemplate, outZoneId);

                if (msg != null)
                {
                    return msg;
                }

                sendbillTemplate.StartJob("发货单-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), delegate ()
                {
                    for (int i = 0; i < sendbillPrintDataList.Count; i++)
                    {
                        PrintData sendbillPrintData = sendbillPrintDataList[i];
                        sendbillTemplate.PrintPages(sendbillPrintData.Order, sendbillPrintData.Tables);
                    }
                });
                fetchAdapter.SetPrintedFlag(renewIdList, false, true, printMode);
                foreach (int newStockoutId in renewIdList)
                {
                    stockoutListAdapter.MarkPrinted(newStockoutId, false, true);
                }

                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Sends waybills straight to the service for printType, with a full 32-digit GUID task id
        /// and no logging.
        /// </summary>
        public static void PrintNorviToPdfOrders(TemplatePrinter printer, ExternalTemplate template, List<PrintData> logisticsPrintDataList,
            PrintTemplateType printType)
        {
            ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType,
                   new ExternalPrintInfo.Builder(Guid.NewGuid().ToString("N"), printer.PrinterName, logisticsPrintDataList, template).Build());
            //通用外部平台的服务
            ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
            service.ExecutePrint(builder);
        }

        /// <summary>
        /// Checks the pick-list print right and the config keys '&lt;key&gt;_template_picklist' and
        /// '&lt;key&gt;_printer_picklist', returning the first failing check's message or null.
        /// </summary>
        public static string CheckPickListPrintContext(string printSettingKey)
        {
            if (!ModelUtils.HasRight("stock_salesout_print_picklist", true))
            //用于打印分拣单模块
            {
                return "无分拣单打印权限";
            }

            int templateId = LDB.Cfg.Get(printSettingKey + "_template_picklist", 0);
            if (templateId <= 0)
            {
                return "请设置分拣单模板";
            }

            string printerName = LDB.Cfg.Get(printSettingKey + "_printer_picklist", string.Empty);
            if (printerName == string.Empty)
            {
                return "请设置分拣单打印机";
            }
            return null;
        }

        /// <summary>
        /// Same checks for delivery notes, using '&lt;key&gt;_template' and '&lt;key&gt;_printer',
        /// the keys BatchPrintContext reads.
        /// </summary>
        public static string CheckSendbillPrintContext(string printSettingKey)
        {
            if (!ModelUtils.HasRight("stock_salesout_print_sendbill", true))
            {
                return "无发货单打印权限";
            }

            int templateId = LDB.Cfg.Get(printSettingKey + "_template", 0);
            if (templateId <= 0)
            {
                return "请设置发货单模板";
            }

            string printerName = LDB.Cfg.Get(printSettingKey + "_printer", string.Empty);
            if (printerName == string.Empty)
            {
                return "请设置发货单打印机";
            }
            return null;
        }


        /// <summary>
        /// Prints pick lists for the given pick orders. After the same checks as
        /// CheckPickListPrintContext, it reads each pick order's details to collect stockout ids
        /// and fails when there are none. It then prints through the print helper when both helper
        /// settings are on, or as one local job otherwise. Only after printing are the stockouts
        /// marked through markPrinted with flag 4. Exceptions are returned as messages.
        /// </summary>
        public static string PrintPicklist(string printSettingKey, SalesPrintTemplateCache templates, int warehouseId, List<int> pickOrderIdList)
        {
            if (!ModelUtils.HasRight("stock_salesout_print_picklist", true))
            //用于打印分拣单模块
            {
                return "无分拣单打印权限";
            }

            int templateId = LDB.Cfg.Get(printSettingKey + "_template_picklist", 0);
            if (templateId <= 0)
            {
                return "请设置分拣单模板";
            }

            string printerName = LDB.Cfg.Get(printSettingKey + "_printer_picklist", string.Empty);
            if (printerName == string.Empty)
            {
                return "请设置分拣单打印机";
            }
            List<int> stockoutIdList = new List<int>();
            for (int i = 0; i < pickOrderIdList.Count; i++)
            {
                RowSet pickOrderInfo = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickOrderIdList[i]);
                pickOrderInfo.ForEach(delegate (Row trade)
                {
                    int stockoutId = (int)trade.GetValue("stockout_id", 0);
                    stockoutIdList.Add(stockoutId);
                });
            }

            if (stockoutIdList.Count == 0)
            {
                return "分拣单无明细";
            }

            try
            {
                PrintTemplate template = (PrintTemplate)templates.Get(PrintTemplateType.LOCAL, templateId.ToString(), printerName);

                List<PrintData> pickOrderDataList = GetPicklistData(warehouseId, pickOrderIdList, template);

                //使用打印助手打印分拣单
                if (PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false) && PrintSetting.UseNorvitoPrintPickListHelpPrint.GetValue(false))
                {
                    // Only the first pick order id goes into the helper's task id.
                    BatchPrintUtils.NorviToPickListPrint(pickOrderDataList, template, pickOrderIdList[0], printerName, 0);
                }
                else
                {
                    template.StartJob("分拣波次-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), delegate ()
                    {
                        foreach (PrintData pickOrderData in pickOrderDataList)
                        {
                            template.PrintPages(pickOrderData.Order, pickOrderData.Tables);
                        }
                    });
                }

                // 标记已打印
                DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, 4, 0, 0);
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Loads pick-list data for the pick orders and moves the summary_details and
        /// summary_details_line_feed lists from each order into its tables under the same names, so
        /// templates read them as detail tables. A list already of the typed form is reused; any
        /// other list is copied item by item, with each item cast to a string-keyed dictionary.
        /// </summary>
        public static List<PrintData> GetPicklistData(int warehouseId, List<int> pickOrderIdList, PrintTemplate template)
        {
           
            int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
            IList<object> pickOrderDataArr = (IList<object>)DB.Call("wms.stockout.Sales.getPickOrderPrintData",
                warehouseId, pickOrderIdList, fieldsMask);
            List<PrintData> pickOrderDataList = pickOrderDataArr.Select(delegate (object p)
            {
                return PrintTemplate.DictionaryToPrintData((IDictionary<string, object>)p, "details", "details");
            }).ToList();
            foreach (PrintData pickOrderData in pickOrderDataList)
            {
                //物料明细转换成details明细，兼容打印模板
                string skuKey = "summary_details";
                string skuKeyLf = "summary_details_line_feed";
                IList skusNor = (IList)pickOrderData.Order[skuKey];
                IList skusLf = (IList)pickOrderData.Order[skuKeyLf];
                IList<IDictionary<string, object>> details = null;
                IList<IDictionary<string, object>> detailsLf = null;
                if (skusNor is IList<IDictionary<string, object>>)
                {
                    //如果已经是类型IList<IDictionary<string,object>>时，直接可以用转换，否则会抛异常
                    details = (IList<IDictionary<string, object>>)skusNor;
                }
                else
                {
                    details = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> sku in skusNor)
                    {
                        details.Add(sku);
                    }
                }
                if (skusLf is IList<IDictionary<string, object>>)
                {
                    //如果已经是类型IList<IDictionary<string,object>>时，直接可以用转换，否则会抛异常
                    detailsLf = (IList<IDictionary<string, object>>)skusLf;
                }
                else
                {
                    detailsLf = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> sku in skusLf)
                    {
                        detailsLf.Add(sku);
                    }
                }
                // Removing the keys from the order keeps these rows only in the tables.
                pickOrderData.Order.Remove(skuKey);
                pickOrderData.Order.Remove(skuKeyLf);
                pickOrderData.Tables.Add("summary_details", details);
                pickOrderData.Tables.Add("summary_details_line_feed", detailsLf);
            }

            return pickOrderDataList;
        }
        //打印助手顺序打印
        public static string PrintSendBillOnSequence(Htmlayout.Window self, BatchPrintContext printContext, bool rePaint,
                   List<int> externalStockoutIdList, HashSet<int> externalLogisticsIdSet, List<int> selectedStockoutIdList,
                   Htmlayout.Element listView = null, List<int> sequenceStockoutList = null)
        {
            // Prints delivery notes for the gathered print-helper orders as one NORVITO_SEQUENCE
            // request, returning null when either collection is empty. Ids are sorted by
            // GetSortedLogisticsPrintIDList, and every company in the set is mapped to the same
            // delivery-note printer with its local template attached. Data is fetched with print
            // mode 1 and zone 0. After sending, the delivery-note flags are set with mode 1 and
            // the list cells are marked.
            if (externalStockoutIdList.Count() <= 0 || externalLogisticsIdSet.Count() <= 0)
            {
                return null;
            }
            try
            {
                StockoutListAdapter externalStockoutListAdapter = new SomeStockoutAdapter(externalStockoutIdList, externalLogisticsIdSet.First(), listView);


                List<int> sortedStockoutIdList = GetSortedLogisticsPrintIDList(sequenceStockoutList, externalStockoutIdList, selectedStockoutIdList);

                PrintDataFetchAdapter fetchAdapter = new StockoutPrintDataFetchAdapter();

                TemplatePrinter sendbillPrinter = printContext.SendbillTemplatePrinter;
                if (sendbillPrinter == null)
                {
                    return "未选择发货单打印机";
                }
                PrintTemplate sendbillTemplate = (PrintTemplate)printContext.SendbillTemplateCache.Get(
                    PrintTemplateType.LOCAL, sendbillPrinter.TemplateId, sendbillPrinter.PrinterName);
                if (sendbillTemplate == null)
                {
                    return "发货单模板不存在";
                }
                sendbillPrinter.erpTemplate = sendbillTemplate;
                Dictionary<int, TemplatePrinter> sequenceTemplatePrinterMap = new Dictionary<int, TemplatePrinter>();
                // Every company maps to the same delivery-note printer, whose erpTemplate is set
                // just above.
                foreach (int logisticsId in externalLogisticsIdSet)
                {
                    sequenceTemplatePrinterMap.Add(logisticsId, sendbillPrinter);
                }

                SalesTemplateTag stt = (SalesTemplateTag)sendbillTemplate.Tag;
                int sendbillFieldsMask = stt.fieldMask;

                // Reprint clears the delivery-note flags for the sorted ids before data is
                // fetched.
                if (rePaint)
                {
                    fetchAdapter.ClearPrintedFlag(sortedStockoutIdList, false, true);
                    foreach (int newStockoutId in sortedStockoutIdList)
                    {
                        externalStockoutListAdapter.MarkUnprinted(newStockoutId, false, true);
                    }
                }

                List<PrintData> sendbillPrintDataList = new List<PrintData>();

                string msg = fetchAdapter.GetPrintData(sendbillFieldsMask, sortedStockoutIdList, 1, sendbillPrintDataList,
                    1, sendbillTemplate, 0, true);
                if (msg != null)
                {
                    return msg;
                }
                //写入简易日志
                string erpTaskId = Guid.NewGuid().ToString("N").Substring(0, 12);
                PrintLocalLog.PrintGetDataLog(erpTaskId, sortedStockoutIdList.Count, sendbillPrintDataList.Count);

                // The task id comes from the first fetched order. An empty result throws here, and
                // the catch turns that into the returned message.
                string externalTaskId = BuildExternalTaskId(sendbillPrintDataList[0]);
                PrintTemplateType printType = PrintTemplateType.NORVITO_SEQUENCE;
                ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, sendbillPrintDataList, sequenceTemplatePrinterMap).Build();
                ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);
                ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
                service.ExecutePrint(builder);
                //写入简易日志
                PrintLocalLog.PrintSendDataLog(sendbillPrintDataList, "发送组件打印数据",
                  GetNameFromType(printType, true), externalTaskId, erpTaskId);

                fetchAdapter.SetPrintedFlag(sortedStockoutIdList, false, true, 1);
                foreach (int newStockoutId in sortedStockoutIdList)
                {
                    externalStockoutListAdapter.MarkPrinted(newStockoutId, false, true);
                }

                //写入完成日志
                PrintLocalLog.PrintEndLog(sortedStockoutIdList.Count, erpTaskId);

                return null;
            }
            catch (Exception ex)
            {
                LocalLog.ErrorLog(ex);
                return ex.Message;
            }
        }
        //打印助手顺序打印
        public static string PrintLogisticsOrdersOnSequence(Htmlayout.Window self, List<int> stockoutIdList, HashSet<int> logisticsIdSet,
          BatchPrintContext printContext, int printModel, int stockoutZoneId, int startNum, int totalNum, bool resetSeq, int useType = 0)
        {
            // Sends one batch of print-helper waybills as a NORVITO_SEQUENCE request, returning a
            // message at once when the helper setting is off. Every company in the set must have a
            // printer entry that is not set to preview and whose template type is allowed. Data is
            // fetched with the company-to-printer map, numbering is rewritten when resetSeq is
            // set, and the request carries opt_mode and opt_type 2. After sending, the waybill
            // flags are set; list cells are left to the caller. Failures are logged and returned
            // as messages.
            var useNorvitoPrintHelpPrint = PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false);
            if (!useNorvitoPrintHelpPrint)
            {
                return ("使用顺序打印请开启对应配置！");
            }

            string erpTaskId = Guid.NewGuid().ToString("N").Substring(0, 12);
            try
            {
                //模板按照物流单模板类型，分为本地模板和外部模板
                Dictionary<int, TemplatePrinter> templatePrinterMap = new Dictionary<int, TemplatePrinter>();
                Dictionary<int, PrintTemplate> serial2Template = new Dictionary<int, PrintTemplate>();

                foreach (int logisticsId in logisticsIdSet)
                {
                    TemplatePrinter templatePrinter = printContext.GetLogisticsTemplatePrinter(self, logisticsId, true);
                    // A company that fails any check returns before the fetch, so nothing in the
                    // batch is printed or flagged.
                    if (templatePrinter == null)
                    {
                        return ("请设定打印机及模板信息。");
                    }
                    if (templatePrinter.Action == "preview")
                    {
                        return ("顺序打印暂不支持预览！");
                    }
                    if (!PrintSetting.AllowUseNorviToPrinterType.ContainsKey(templatePrinter.TemplateType))
                    {
                        return ("含有打印助手不支持的平台类型。");
                    }
                    templatePrinterMap.Add(logisticsId, templatePrinter);
                    object oriTemplate = printContext.LogisticsTemplateCache.Get(
                            templatePrinter.TemplateType, templatePrinter.TemplateId, templatePrinter.PrinterName);
                    // For local templates, during the fetch the map holds a new PrintTemplate
                    // carrying only the cached template's Tag and doc. The cached template itself
                    // is kept in serial2Template and put back after the fetch. External templates
                    // are attached as they are.
                    if (templatePrinter.TemplateType == PrintTemplateType.LOCAL)
                    {
                        PrintTemplate newTemplate = new PrintTemplate
                        {
                            Tag = ((PrintTemplate)oriTemplate).Tag,
                            doc = ((PrintTemplate)oriTemplate).doc
                        };
                        templatePrinter.erpTemplate = newTemplate;
                        serial2Template.Add(logisticsId, (PrintTemplate)oriTemplate);
                    }
                    else
                    {
                        templatePrinter.externalTemplate = (ExternalTemplate)oriTemplate;
                    }
                }

                //写入打印日志
                string memo = PrintSetting.OpenAsynchronousPrint.GetValue(false) ? "开启打印优化" : string.Empty;
                PrintLocalLog.PrintStartLog("顺序打印", string.Empty, string.Empty, string.Empty, memo, erpTaskId);

                PrintDataFetchAdapter fetchAdapter = new LogisticsPrintDataSequenceFetchAdapter();

                List<PrintData> logisticsPrintDataList = null;

                logisticsPrintDataList = ((LogisticsPrintDataSequenceFetchAdapter)fetchAdapter).GetExternalPrintDataMini
                    (stockoutIdList, templatePrinterMap, stockoutZoneId, printModel, true);

                //templatePrinterMap值改为ERP可识别的类型
                foreach (KeyValuePair<int, PrintTemplate> pair in serial2Template)
                {
                    templatePrinterMap[pair.Key].erpTemplate = pair.Value;
                }

                //是否需要刷新打印界面的连号数据 
                if (resetSeq)
                {
                    // Only keys already present are overwritten. Example: startNum 201 and total
                    // 450 turn the first order into logistics_seq '201/450' and order_seq 201.
                    for (int i = 0; i < logisticsPrintDataList.Count; i++)
                    {
                        int seqNum = i + startNum;
                        PrintData logisticsPrintData = logisticsPrintDataList[i];
                        IDictionary<string, object> curOrder = logisticsPrintData.Order;
                        if (curOrder.ContainsKey("logistics_seq"))
                        {
                            curOrder["logistics_seq"] = seqNum + "/" + totalNum;
                        }
                        if (curOrder.ContainsKey("order_seq"))
                        {
                            curOrder["order_seq"] = seqNum;
                        }
                    }
                }

                //写入获取打印数据日志
                PrintLocalLog.PrintGetDataLog(erpTaskId, stockoutIdList.Count, logisticsPrintDataList.Count);

                string externalTaskId = BuildExternalTaskId(logisticsPrintDataList[0]);

                PrintTemplateType printType = PrintTemplateType.NORVITO_SEQUENCE;
                ExternalPrintInfo info = new ExternalPrintInfo.Builder(externalTaskId, logisticsPrintDataList, templatePrinterMap).Build();

                // opt_mode carries the print mode and opt_type is fixed at 2. The send is logged
                // before ExecutePrint, so the log records the request even when sending throws.
                info.extraData.Add("opt_mode", printModel);
                info.extraData.Add("opt_type", 2);

                ExternalRequestBuilder builder = ExternalRequestBuilderFactory.MakeExternalRequestBuilder(printType, info);

                //写入发送数据日志
                PrintLocalLog.PrintSendDataLog(logisticsPrintDataList, "发送组件打印数据，数据记录：", GetNameFromType(printType, true), externalTaskId, erpTaskId);

                ExternalPrintService service = ExternalPrintServiceFactory.GetPrintService(printType);
                service.ExecutePrint(builder);

                // Flags are set with printModel only after ExecutePrint returns.
                fetchAdapter.SetPrintedFlag(stockoutIdList, true, false, printModel);

                //写入完成日志
                PrintLocalLog.PrintEndLog(stockoutIdList.Count, erpTaskId);
                return null;
            }
            catch (Exception ex)
            {
                LocalLog.ErrorLog(ex.Message);
                LocalLog.ErrorLog(ex);
                return ex.Message;
            }
        }

        // 顺序打印序列获取接口

        public static List<int> GetSortedLogisticsPrintIDList(List<int> sequenceStockoutList, List<int> externalStockoutIdList, List<int> selectedStockoutIdList)
        {
            // Returns the ids to print, in order. With the config switch on (default true) and a
            // caller list given, the caller's order is kept and filtered to the gathered ids.
            // Otherwise the server sort is used, with the selection-order fallback when
            // picklist_seq values repeat and more than one id was selected.
            List<int> sortedStockoutIdList = new List<int>();
            if (LorreZo.Model.DB.Cfg.Get("using_sequence_logistics_print_switch", true) && sequenceStockoutList != null)
            {
                sortedStockoutIdList = sequenceStockoutList.FindAll(e => externalStockoutIdList.Contains(e));
            }
            else
            {
                HashSet<int> sendBillSequenceNumSet = new HashSet<int>();
                //对应物流的序列打印单据
                IList dataList = (IList)DB.Call("system.Service.getSortedStockoutIdList", externalStockoutIdList);
                foreach (IDictionary<string, object> sendBillSequenceNum in dataList)
                {
                    int picklistSeq = sendBillSequenceNum["picklist_seq"].ToInteger();
                    int stockoutId = sendBillSequenceNum["stockout_id"].ToInteger();
                    sortedStockoutIdList.Add(stockoutId);
                    sendBillSequenceNumSet.Add(picklistSeq);
                }

                //兼容接口没更新还是返回序列
                if (sendBillSequenceNumSet.Count != dataList.Count && selectedStockoutIdList != null && selectedStockoutIdList.Count > 1)
                {
                    // Intersect keeps the selection's order and drops repeated ids; selected ids
                    // outside the gathered ones are left out.
                    sortedStockoutIdList = new List<int>();
                    IEnumerable<int> sortStockoutIdList2 = selectedStockoutIdList.Intersect(externalStockoutIdList);
                    sortedStockoutIdList.AddRange(sortStockoutIdList2);
                }
            }
            return sortedStockoutIdList;
        }
    }
}
