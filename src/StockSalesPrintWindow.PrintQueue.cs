/*
 * Runs the sales print window's per-printer print queue and handles its toolbar actions for
 * multi-label printing and stock summaries. Each printer name has a PrintContext whose pending
 * list is the queue. RunPrintTask walks the queue from the head. PullTask and PullMixedTask fetch
 * print data for the head task and split large tasks into chunks inserted at the front, and
 * NativePrint, ExternalPrint or InterleavedPrinting send each chunk before it is dequeued. The
 * shared curPrintBatchNo decides when the trade list is refreshed and is cleared when a run ends
 * or fails. Orders are marked printed in the database only after a non-preview print returns.
 */
using CommonUtil;
using fastJSON;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;
using System.Linq;

namespace LorreZo.Control
{
    // 打印窗口
    internal partial class StockSalesPrintWindow : BaseWindow<Dictionary<string, object>>
    {

        /// <summary>
        /// 执行单个打印机的打印任务
        /// </summary>
        /// <param name="printerName"></param>
        /// <returns></returns>
        private bool RunPrintTask(string printerName, bool preview = false, bool tip = false, int interleaved = 0)
        {
            PrintContext ctx = GetPrinterContext(printerName);
            if (ctx == null)
            {
                // tip only controls whether the user sees a message; the return value is the same
                // either way.
                if (tip) Alert("未知错误");
                return false;
            }

            if (ctx.pending.Count == 0)
            {
                if (tip) Alert("没有打印任务");
                return true; // empty is not consider as error
            }

            // 批打开始
            int len = ctx.pending.Count;
            // The count is taken once, so a run handles as many head tasks as were queued at the
            // start. With [T1, T2] queued and T1 split by PullTask, the first pass prints T1's
            // first chunk and the second pass prints the next piece of T1. T2 stays queued for the
            // next call.
            for (int i = 0; i < len; i++)
            {
                try
                {
                    // PullTask prepares the head so that pending[0] holds a chunk with cacheData
                    // set, which the rest of this iteration prints.
                    if (!PullTask(ctx, preview, interleaved)) return true;
                }
                catch (DbException ex)
                {
                    // A database failure drops the batch number and every queued task on this
                    // printer, so the next run starts a fresh batch.
                    curPrintBatchNo = String.Empty;
                    ClearAllTask(ctx);
                    throw ex;
                }
                catch (AlertException ex)
                {
                    // An alert drops only the failing head task; the rest stay queued for a later
                    // run.
                    ctx.pending.RemoveAt(0);
                    throw ex;
                }

                // After PullTask the head may be a newly inserted chunk rather than the task that
                // was there before. That chunk is the one printed here and removed in the finally
                // block.
                var task = ctx.pending[0];
                // orderData is the row list PullTask cached on the head task; the interleaved path
                // builds its own rows and does not read it.
                List<PrintData> orderData = task.cacheData;

                // Copies are clamped to 1..10: 0 or less gives 1, 25 gives 10.
                var copies = 1;
                if (task.copies > 0)
                {
                    copies = task.copies;
                    if (copies < 1) copies = 1; //最小为1
                    if (copies > 10) copies = 10; //最大为10
                }
                // The name derived from the order mask is passed to whichever print method runs;
                // NativePrint uses it as the job name in StartJob.
                string taskName = PrintConstants.GetOrderNameByType(task.orderMask, 0);
                try
                {
                    // 交错打印
                    if (interleaved != 0)
                    {
                        // The interleaved task skips the normal fetch in PullTask and builds its
                        // own data here. Preview always takes the normal path. The continue still
                        // runs the finally block, so the task is dequeued.
                        if (task.orderMask == interleaved && preview == false)
                        {
                            InterleavedPrinting(ctx, task, taskName);
                            continue;
                        }
                    }

                    // The lookup uses the template type and id that PullTask copied onto the task,
                    // plus the printer name. Any result that is not a PrintTemplate is cast to
                    // ExternalTemplate, so templates.Get must return one of the two.
                    object template = templates.Get(task.templateType, task.templateId, printerName);
                    if (template is PrintTemplate)
                    {
                        NativePrint(ctx, (PrintTemplate)template, taskName, orderData, copies);
                    }
                    else
                    {
                        ExternalPrint(ctx, (ExternalTemplate)template, taskName, orderData, copies, preview);
                    }
                    // Preview never marks orders as printed.
                    if (!preview) SetOrdersPrinted(task.orders, task.orderMask);
                }
                finally
                {
                    // The Count check keeps the removal from throwing if a failure path already
                    // cleared the queue.
                    if (ctx.pending.Count > 0) ctx.pending.RemoveAt(0);
                }
            }
            // Reached only when every iteration finishes without an exception. Clearing the batch
            // number makes PullTask treat the next run's first chunk as a new batch and refresh
            // the trade list.
            curPrintBatchNo = String.Empty;
            return true;
        }

        //交错打印
        private void InterleavedPrinting(PrintContext ctx, JobData task, string taskName)
        {
            // The cast requires the queued task to be a PendingData. Its pars carry the three
            // template ids that decide which document types take part in the interleaved print.
            PendingData pendingTask = (PendingData)task;
            PendingPars par = pendingTask.pars;

            // A template slot stays null when its document type has no id set, and FixPrintInfo
            // receives these values unchanged.
            PrintTemplate sendTemplate = null;
            PrintTemplate picklistTemplate = null;
            PrintTemplate logisticsErpTemplate = null;
            ExternalTemplate logisticsExternalTemplate = null;


            // The two per-type lists stay empty when their template id is unset; only the combined
            // printDataList is passed on to the batch printer.
            List<PrintData> sendTypePrintDataList = new List<PrintData>();
            List<PrintData> logisticsTypePrintDataList = new List<PrintData>();
            List<PrintData> printDataList = new List<PrintData>();

            // With a sendbill id of 0 no shipping notes are fetched, so printDataList starts with
            // courier rows.
            if (par.sendbillTemplateId != 0) //发货通知单
            {
                object sendTemplateObject =
                    templates.Get(PrintTemplateType.LOCAL, par.sendbillTemplateId.ToString(), ctx.printerName);
                sendTemplate = (PrintTemplate)sendTemplateObject;

                // Shipping-note rows go into printDataList first and courier rows after, so the
                // first half is notes and the second half labels. classifyFunc relies on this
                // order.
                sendTypePrintDataList = GetBillPrintData(task.orders, sendTemplate, pendingTask.seq, PrintConstants.ORDER_MASK_SENDBILL, false
                    , true);
                printDataList.AddRange(sendTypePrintDataList);
            }

            if (par.picklistTemplateId != 0) //拣货单
            {
                // The pick-list template is only looked up here. No pick-list data is fetched; the
                // template reaches the batch printer through FixPrintInfo.
                object picklistTemplateObject = templates.Get(PrintTemplateType.LOCAL, par.picklistTemplateId.ToString(), ctx.printerName);
                picklistTemplate = (PrintTemplate)picklistTemplateObject;
            }

            // The logistics template id is a string, so it is compared with "0" as text.
            if (par.logisticsTemplateId != "0") //物流模板
            {
               object logisticsTemplateObject =
                    templates.Get(par.templateType, par.logisticsTemplateId, ctx.printerName);

                Dictionary<int, BatchPrintUtils.TemplatePrinter> logisticsDic =
                    new Dictionary<int, BatchPrintUtils.TemplatePrinter>();
                // One template setting is shared by every courier found for these orders, keyed by
                // logistics_id. Dictionary.Add throws if the query returns the same logistics_id
                // twice.
                var templatePrinter = new BatchPrintUtils.TemplatePrinter();
                // Action is always "print", because this method is only reached when preview is
                // off.
                templatePrinter.PrinterName = ctx.printerName;
                templatePrinter.TemplateType = par.templateType;
                templatePrinter.TemplateId = par.logisticsTemplateId;
                templatePrinter.Action = "print";

                if (par.templateType == PrintTemplateType.LOCAL)
                {
                    logisticsErpTemplate = (PrintTemplate)logisticsTemplateObject;
                    // For the fetch, a local template is passed as a new object carrying only Tag
                    // and doc. The full template is put back on templatePrinter once the data is fetched.
                    templatePrinter.erpTemplate = new PrintTemplate()
                    {
                        Tag = logisticsErpTemplate.Tag,
                        doc = logisticsErpTemplate.doc
                    };
                }
                else
                {
                    logisticsExternalTemplate = (ExternalTemplate)logisticsTemplateObject;
                    templatePrinter.externalTemplate = logisticsExternalTemplate;
                }

                var fetchAdapter =
                    new BatchPrintUtils.LogisticsPrintDataSequenceFetchAdapter();
                // All orders of the task are sent to the query. Its rows only supply the courier
                // ids used as dictionary keys.
                var tradeList = (IList)DB.Call("wms.stockout.Sales.queryLogistics", task.orders);
                foreach (Row row in tradeList)
                {
                    logisticsDic.Add(row.GetValue("logistics_id", 0).ToInteger(), templatePrinter);
                }

                logisticsTypePrintDataList = fetchAdapter.GetExternalPrintDataMini(task.orders, logisticsDic, stockoutZoneId, isFreePrint ? 2 : 0, true);
                // The full local template replaces the two-field copy after the fetch. For an
                // external template logisticsErpTemplate is null, so erpTemplate is set to null.
                templatePrinter.erpTemplate = logisticsErpTemplate;
                printDataList.AddRange(logisticsTypePrintDataList);
            }

            // FixPrintInfo bundles every template with the combined row list; classifyFunc turns
            // that list into alternating print nodes.
            FixPrintInfo info = new FixPrintInfo()
            {
                logisticsErpTemplate = logisticsErpTemplate,
                logisticsExternalTemplate = logisticsExternalTemplate,
                sendTemplate = sendTemplate,
                picklistTemplate = picklistTemplate,
                printDataList = printDataList,
                orderMask = task.orderMask,
                logisticsTemplateType = par.templateType,
                classifyFunc = (dataList) =>
                {
                    // Each node holds one row, so a courier label and its shipping note print back
                    // to back. With 6 rows, start is 3 and the loop pairs row 0 with 3, 1 with 4
                    // and 2 with 5. It adds the courier node before its note node, so the output
                    // runs label, note, label, note.
                    List<PrintNode> nodeList = new List<PrintNode>();
                    //设置奇偶方法
                    int start = dataList.Count / 2;
                    int end = start;
                    for (int i = 0; i < end; i++)
                    {
                        //填充逻辑数据
                        PrintNode logisticsNode = new PrintNode();
                        logisticsNode.printList = new List<PrintData>();
                        logisticsNode.orderMask = PrintConstants.ORDER_MASK_LOGISTICS;
                        logisticsNode.printList.Add(dataList[start]);
                        logisticsNode.logisticsPrintType = par.templateType;
                        // Only the template that matches the logistics template type is set on the
                        // node; the other stays null.
                        if (par.templateType == PrintTemplateType.LOCAL)
                        {
                            logisticsNode.erpTemplate = logisticsErpTemplate;
                        }
                        else
                        {
                            logisticsNode.externalTemplate = logisticsExternalTemplate;
                        }
                        nodeList.Add(logisticsNode);

                        //填充配货数据
                        PrintNode sendNode = new PrintNode();
                        sendNode.printList = new List<PrintData>();
                        sendNode.orderMask = PrintConstants.ORDER_MASK_SENDBILL;
                        sendNode.printList.Add(dataList[i]);
                        // Shipping-note nodes always use the local sendTemplate.
                        sendNode.erpTemplate = sendTemplate;
                        nodeList.Add(sendNode);

                        //更新计数器
                        start++;
                    }
                    return nodeList;
                }
            };


            //发送打印请求
            BatchPrintUtils.NorviToLogisticsBatchPrint(printDataList, info
                , ctx.printerName, isFreePrint ? 2 : 0);
            // The loop steps through single-bit flags from sendBill up to picklist, so each type
            // set in the mask gets its own markPrinted call.
            for (int i = PrintConstants.ORDER_MASK_SENDBILL; i <= PrintConstants.ORDER_MASK_PICKLIST; i <<= 1)
            {
                // Marking happens only after the batch print call returns, so an exception from it
                // leaves every order of the task unmarked.
                if ((i & task.orderMask) != 0)
                {
                    SetOrdersPrinted(task.orders, i);
                }
            }
        }

        //原生模板打印
        private void NativePrint(PrintContext ctx, PrintTemplate template, string taskName, List<PrintData> ordersData, int copies)
        {
            // The template's printer is recorded on the context before the job starts.
            ctx.dev = template.Printer;
            int len = ordersData.Count;
            try
            {
                // All orders go into one job, and each order's pages are printed copies times in a
                // row. With orders A and B and 3 copies, the sequence is A, A, A, B, B, B.
                template.StartJob(taskName, () =>
                {
                    for (int i = 0; i < len; i++)
                    {
                        PrintData data = ordersData[i];
                        for (int j = 0; j < copies; j++)
                        {
                            template.PrintPages(data.Order, data.Tables);
                        }
                    }
                }
                );
            }
            catch (Exception ex)
            {
                try
                {
                    // Any failure in the log call is swallowed, so the print error is the one
                    // rethrown.
                    DB.Exec("system.Core.log", "打印报错，清除打印中状态");
                }
                catch { }
                // As with a database failure in RunPrintTask, the batch number and every queued
                // task on this printer are dropped. The rethrow reaches RunPrintTask, whose
                // finally block then finds an empty queue and removes nothing.
                curPrintBatchNo = String.Empty;
                ClearAllTask(ctx);
                throw ex;
            }
        }

        //第三方模板打印
        private void ExternalPrint(PrintContext ctx, ExternalTemplate template, string taskName, List<PrintData> ordersData, int copies, bool preview)
        {
            try
            {
                // These two template types are sent in chunks of 10 orders: 25 orders go as 10, 10
                // and 5. imgUrls keeps only the result of the last call.
                if (template.TemplateType == PrintTemplateType.KUAISHOU || template.TemplateType == PrintTemplateType.WEIPINHUI)
                {
                    for (int i = 0; i < ordersData.Count; i += 10)
                    {
                        var subData = ordersData.Skip(i).Take(10).ToList();
                        imgUrls = BatchPrintUtils.ExternalBatchPrint(ctx.printerName, template, taskName, subData, preview);
                    }
                }
                else
                {
                    // Other external types send all orders in one call, and the returned image
                    // list is stored in imgUrls.
                    imgUrls = BatchPrintUtils.ExternalBatchPrint(ctx.printerName, template, taskName, ordersData, preview);
                }
            }
            catch (Exception ex)
            {
                // Failure handling matches NativePrint except that no log entry is written.
                curPrintBatchNo = String.Empty;
                ClearAllTask(ctx);
                throw ex;
            }
        }

        // 从任务队列中获取
        private bool PullTask(PrintContext ctx, bool preview = false, int interleaved = 0)
        {
            // Only the head task is examined, so the queue must not be empty when this is called.
            PendingData task = ctx.pending[0];

            // The interleaved type is left as is; InterleavedPrinting fetches its own data.
            if (interleaved != 0 && interleaved == task.orderMask) return true;

            // 目前只支持这几种分批队列
            switch (task.orderMask)
            {
                // Single-type tasks continue below. Any other mask goes to PullMixedTask, which
                // queues one single-type task per entry in pars.queue.
                case PrintConstants.ORDER_MASK_SENDBILL: // 发货单
                case PrintConstants.ORDER_MASK_LOGISTICS: // 物流单
                case PrintConstants.ORDER_MASK_PICKLIST: // 拣货单
                    break;
                default:
                    return PullMixedTask(ctx, preview);
            }

            // 打印数据已准备完成
            if (task.cacheData != null)
            {
                // 剩余需要打印的订单
                if (task.pars.printNum < task.cacheData.Count)
                {
                    // Splits already-fetched data by printNum. With 25 rows and printNum 10, a
                    // 10-row task is put at the head and 15 rows stay in the original task behind
                    // it.
                    var subData = task.cacheData.GetRange(0, task.pars.printNum);
                    // Both lists are cut at printNum. The chunk keeps batchNO, copies, pars and
                    // seq, so it prints and is marked like the original task.
                    var subOrders = task.orders.GetRange(0, task.pars.printNum);
                    task.cacheData = task.cacheData.GetRange(task.pars.printNum, task.cacheData.Count - task.pars.printNum);
                    task.orders = task.orders.GetRange(task.pars.printNum, task.orders.Count - task.pars.printNum);
                    ctx.pending.Insert(0, new PendingData()
                    {
                        orderMask = task.orderMask,
                        orders = subOrders,
                        cacheData = subData,
                        templateType = task.templateType,
                        templateId = task.templateId,
                        batchNO = task.batchNO,
                        copies = task.copies,
                        pars = task.pars,
                        seq = task.seq
                    });
                }
                // Once cacheData is set nothing is fetched again, and the head now holds at most
                // printNum rows.
                return true;
            }

            // 拉取并更新单据印刷状态
            bool isCompleteTask = true;
            var orders = task.orders;
            // Only the first cacheNum orders are fetched per pass. The rest stay in the original
            // task and are fetched when it reaches the head again.
            if (task.pars.cacheNum < orders.Count)
            {
                orders = orders.GetRange(0, task.pars.cacheNum);
                isCompleteTask = false;
            }

            // Template type and id are read from pars and copied onto the task below once its data
            // is fetched.
            var template = templates.Get(task.pars.templateType, task.pars.templateId, ctx.printerName);

            List<PrintData> cacheData;
            // A pick list is a single document covering all fetched orders, so its cache holds one
            // PrintData and the printNum check compares against a count of 1.
            if (task.orderMask == PrintConstants.ORDER_MASK_PICKLIST)
            {
                PrintData cd = GetPicklistData(orders, template, false);
                cacheData = new List<PrintData> { cd };
            }
            else cacheData = GetBillPrintData(orders, template, task.seq, task.orderMask, preview, true);


            // 刷新缓存
            if ((!isFreePrint && string.Empty.Equals(curPrintBatchNo)) || !task.batchNO.Equals(curPrintBatchNo))
            {
                // Example: with curPrintBatchNo empty, the first chunk of batch B sets it to B and
                // refreshes the trade list for that chunk's orders. Later chunks of B skip the
                // refresh until the batch number changes or is cleared.
                curPrintBatchNo = task.batchNO;
                RefreshTradeList(orders, preview);
            }

            // 更新任务 或 将不完整的任务回填对列
            if (isCompleteTask)
            {
                // A task fetched in one pass keeps its place and now carries the data and template
                // to print.
                task.cacheData = cacheData;
                task.templateType = task.pars.templateType;
                task.templateId = task.pars.templateId;
            }
            else
            {
                // The fetched part goes to the head as its own task. The original keeps only the
                // orders not yet fetched.
                task.orders = task.orders.GetRange(task.pars.cacheNum, task.orders.Count - task.pars.cacheNum);
                ctx.pending.Insert(0, new PendingData()
                {
                    orderMask = task.orderMask,
                    orders = orders,
                    cacheData = cacheData,
                    templateType = task.pars.templateType,
                    templateId = task.pars.templateId,
                    batchNO = task.batchNO,
                    copies = task.copies,
                    pars = task.pars,
                    seq = task.seq
                });
            }

            // The second pass finds cacheData set and applies the printNum split.
            return PullTask(ctx, preview);
        }

        /// <summary>
        /// Unknown order types give "0", the same value used elsewhere for "no template".
        /// </summary>
        private string GetTemplateIdByType(PendingPars pars, int orderType)
        {
            switch (orderType)
            {
                case PrintConstants.ORDER_MASK_SENDBILL:
                    return pars.sendbillTemplateId.ToString();
                case PrintConstants.ORDER_MASK_LOGISTICS:
                    return pars.logisticsTemplateId;
                case PrintConstants.ORDER_MASK_PICKLIST:
                    return pars.picklistTemplateId.ToString();
            }
            return "0";
        }

        private bool PullMixedTask(PrintContext ctx, bool preview = false)
        {
            // A mixed task is expanded into one task per document type in pars.queue, and every
            // type gets the same first cacheNum orders.
            PendingData task = ctx.pending[0];

            // 拉取并更新单据印刷状态
            bool isCompleteTask = true;
            var orders = task.orders;

            // Same cacheNum limit as in PullTask: only the first cacheNum orders are expanded now.
            if (task.pars.cacheNum < orders.Count)
            {
                orders = orders.GetRange(0, task.pars.cacheNum);
                isCompleteTask = false;
            }

            var dataMap = new Dictionary<int, List<PrintData>>();
            // Each queue entry is a single order mask. GetTemplateIdByType maps it to the matching
            // template id in pars.
            List<int> printQueue = task.pars.queue;
            // 插入队首
            int queueLen = 0;
            // The queue is walked backwards while inserting at index 0, so the new tasks end up in
            // queue order ahead of the original.
            for (int i = printQueue.Count - 1; i >= 0; i--)
            {
                // Example: a queue of sendbill, logistics, picklist is visited picklist first.
                // After three inserts the head reads sendbill, logistics, picklist, with the
                // original task at index 3.
                string templateId = GetTemplateIdByType(task.pars, printQueue[i]);
                if (printQueue[i] == PrintConstants.ORDER_MASK_PICKLIST)
                {
                    // Pick-list tasks carry no copies value and always use a local template.
                    PrintData cacheData = GetPicklistData(orders, templateId, ctx.printerName, false);

                    ctx.pending.Insert(0, new PendingData()
                    {
                        orderMask = PrintConstants.ORDER_MASK_PICKLIST,
                        orders = orders,
                        cacheData = new List<PrintData> { cacheData },
                        templateType = PrintTemplateType.LOCAL,
                        templateId = templateId,
                        batchNO = task.batchNO,
                        pars = task.pars,
                        seq = task.seq
                    });
                    // queueLen counts every insert, pick lists included, so the original task's
                    // index is known after the loop.
                    queueLen++;
                    continue;
                }
                // Only logistics documents may use the external template type from pars; every
                // other type is looked up as a local template.
                var templateType = printQueue[i] == PrintConstants.ORDER_MASK_LOGISTICS ? task.pars.templateType : PrintTemplateType.LOCAL;
                var template = templates.Get(templateType, templateId, ctx.printerName);
                // The fields mask comes from the template and selects which columns the database
                // returns.
                int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
                List<PrintData> rowList;
                // Templates with the same field mask share one fetched row list, so each field set
                // is fetched only once.
                if (dataMap.ContainsKey(fieldsMask))
                {
                    rowList = dataMap[fieldsMask];
                }
                else
                {
                    // The call returns compressed column data for the chosen fields;
                    // UncompressPrintData turns it into PrintData rows.
                    IDictionary<string, object> cols = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.getCompressedPrintData",
                        orders, 0, printQueue[i], fieldsMask, stockoutZoneId, preview, isFreePrint ? 2 : 0, true);

                    rowList = UncompressPrintData(cols, null, 0);
                    dataMap[fieldsMask] = rowList;
                }

                ctx.pending.Insert(0, new PendingData()
                {
                    orderMask = printQueue[i],
                    orders = orders,
                    cacheData = rowList,
                    templateType = templateType,
                    templateId = templateId,
                    batchNO = task.batchNO,
                    copies = task.copies,
                    pars = task.pars,
                    seq = task.seq
                });
                queueLen++;
            }
            if (isCompleteTask)
            {
                // After queueLen inserts the original task sits at index queueLen. It is removed
                // when fully expanded; otherwise it keeps the unfetched orders.
                ctx.pending.RemoveAt(queueLen);
            }
            else
            {
                // Example: with 25 orders and cacheNum 10, the new single-type tasks cover orders
                // 1 to 10. The mixed task stays behind them with orders 11 to 25 and is expanded
                // again when it reaches the head.
                task.orders = task.orders.GetRange(task.pars.cacheNum,
                    task.orders.Count - task.pars.cacheNum);
            }
            // The recursive call finds a single-type task with cacheData at the head, so it only
            // applies the printNum split.
            return PullTask(ctx, preview);
        }

        // 获取打印机上下文
        private PrintContext GetPrinterContext(string printerName)
        {
            // Contexts are created on first use and kept per printer name.
            if (printersMap.ContainsKey(printerName)) return printersMap[printerName];

            // A new context starts with an empty pending list and is keyed by the exact printer
            // name string.
            PrintContext ctx = new PrintContext()
            {
                pending = new List<PendingData>(),
                printerName = printerName
            };

            printersMap[printerName] = ctx;

            return ctx;
        }

        // 单据打印完成/拉取
        private void SetOrdersPrinted(List<int> orders, int ordersMask)
        {
            try
            {
                // The third argument is 2 in free-print mode and 0 otherwise, the same flag sent
                // with the data fetches in this file.
                DB.Exec("wms.stockout.Sales.markPrinted", orders, ordersMask, (isFreePrint ? 2 : 0), 0);
            }
            catch
            {
                // One retry. If it fails again, the exception reaches the caller.
                DB.Exec("wms.stockout.Sales.markPrinted", orders, ordersMask, (isFreePrint ? 2 : 0), 0);
            }
        }


        #region 内部事件


        //多物流打印
        [Click("#btn_print_multi_logistics")]
        void OnBatchPrintMultiLogistics(Element e)
        {
            // Prints several courier labels for one trade. Every label checked in the logistics
            // list must have a number and the same courier company, and the trade shown in that
            // list must already have its main logistics number.
            Element tblMultiLog = Q("#logistics_list");
            List<int> multiLogRecIds = tblMultiLog.SelectedRowsId();

            if (multiLogRecIds.Count == 0)
            {
                Alert("请选择要打印的物流单");
                return;
            }

            // The list's tab_key attribute holds the rec_id of the trade whose labels are shown,
            // and that row is looked up in the trade list.
            int recId = Q("[name=logistics_list]").AttrInt("tab_key");
            Element tr = Q("#trade_list > tr[rec_id=" + recId + "]");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            // Only the trade's main logistics number is checked here; each label's own number is
            // checked in the walk below.
            string logNo = tr.Field("logistics_no").StringValue;

            if (string.IsNullOrEmpty(logNo))
            {
                Alert("尚未填写主物流单号");
                return;
            }

            List<int> logisticsOrderIds = new List<int>();
            int logisticsId = 0;
            bool hasAllLogisticsNo = true;
            bool hasAllLogisticsId = true;
            bool isSameLogistics = true;
            // Returning false stops the walk at the first bad row; only that row's problem is
            // reported.
            tblMultiLog.ForEach((Element element) =>
            {
                // The row's rec id is collected when the row passes, and logistics_id is read with
                // 0 as the default.
                Int32 logRecId = element.RecId();

                int log_id = element.GetData("logistics_id", 0);
                string logNoEle = element.Field("logistics_no").StringValue;
                if (logNoEle == String.Empty)
                {
                    hasAllLogisticsNo = false;
                    return false;
                }

                // The first accepted row must have a positive logistics_id, which then fixes the
                // courier, and every later row must match it. With ids 5, 5 and 7, the walk stops
                // at the third row with isSameLogistics false.
                if (logisticsId > 0)
                {
                    if (logisticsId != log_id)
                    {
                        isSameLogistics = false;
                        return false;
                    }
                }
                else
                {
                    if (log_id > 0)
                    {
                        logisticsId = log_id;
                    }
                    else
                    {
                        //没有填写物流公司
                        hasAllLogisticsId = false;
                        return false;
                    }
                }
                logisticsOrderIds.Add(logRecId);
                return true;
            }, "#logistics_list > tr:checked:not([hidden])");

            // Each flag is set only by the row that stopped the walk, so at most one of these
            // alerts is shown.
            if (!hasAllLogisticsNo)
            {
                Alert("有单据物流单号为空");
                return;
            }

            if (!isSameLogistics)
            {
                Alert("所选物流单物流公司不同");
                return;
            }

            if (!hasAllLogisticsId)
            {
                Alert("有单据未填写物流公司");
                return;
            }

            // 二次打印提示.
            bool tipForCancel = false;
            // Declining the confirmation ends the handler without printing or refreshing.
            bool isPrintedLog = (bool)DB.Call("wms.stockout.Sales.isPrintedLogisticsOrder", multiLogRecIds);
            if (isPrintedLog)
            {
                if (!Confirm("存在已经打印的物流单，是否重复打印？")) tipForCancel = true;
            }

            // 取消打印
            if (tipForCancel) return;


            // The settings window is asked for logistics settings of the chosen courier; a null
            // result ends the handler.
            PrintOrderCfg orderCfg = StockSalesPrintSettingWindow.Get(this, PrintConstants.ORDER_MASK_LOGISTICS, logisticsId, true, true, false);

            if (orderCfg == null) return;

            // The fetch reads only the fields the template needs, converts the list to PrintData
            // and restores the detail rows. The preview window is given the same function, so
            // preview and print use the same data.
            Func<object, List<int>, object, List<PrintData>> getPrintDatas = (template, orderIds, ext) =>
            {
                var fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
                var cols = (IList)DB.Call("wms.stockout.Sales.getLogisticsPrintDataStreamlineGoods", orderIds, fieldsMask, false, isFreePrint ? 2 : 0);
                List<PrintData> cacheData = PrintHelper.ListMapToPrintData(cols, null);
                return PrintHelper.RestoreDetailsData(cacheData);
            };

            // A preview that returns the print event falls through to the print case with the same
            // settings. Preview is refused for non-local templates.
            switch (orderCfg.Action)
            {
                case "preview":
                    if (orderCfg.TemplateType != PrintTemplateType.LOCAL) throw new AlertException("第三方打印暂不支持预览");
                    if (BaseWindow<object>.DoModal<PrintPreviewWindow, PrintPreviewParams>(this, null
                        , new PrintPreviewParams()
                        {
                            TemplateId = orderCfg.TemplateId.ToInteger(),
                            Orders = multiLogRecIds,
                            More = true,
                            PrepareTemplate = templates.PrepareTemplate,
                            GetPrintData = getPrintDatas
                        }, null) == Window.IDOK)
                    {
                        goto case "print";
                    }
                    break;
                case "print":
                    // Each PrintData is sent as its own SimplePrint call under one job name. The
                    // labels are marked printed only after every item has been sent.
                    object templateInfo = templates.Get(orderCfg.TemplateType, orderCfg.TemplateId, orderCfg.PrinterName);

                    foreach (var item in getPrintDatas(templateInfo, multiLogRecIds, null))
                    {
                        BatchPrintUtils.SimplePrint(orderCfg.PrinterName, templateInfo, "打印物流单", item);
                    }
                    try
                    {
                        // One retry, as in SetOrdersPrinted.
                        DB.Exec("wms.stockout.Sales.markLogisticsPrinted", multiLogRecIds);
                    }
                    catch
                    {
                        DB.Exec("wms.stockout.Sales.markLogisticsPrinted", multiLogRecIds);
                    }
                    Alert("打印完成");
                    break;
            }
            // Runs after both actions, so the label list shows the new printed state.
            tblMultiLog.DbRefresh();
        }

        //缺货商品统计(批量)
        [Click("#btn_lack_stock_gather")]
        void OnClickLackStockGather()
        {
            // A false result from getWarehouseId ends the handler before any window opens.
            // tradeIds is null here, while the selected-order variant passes the chosen ids with
            // the same type 1.
            if (!getWarehouseId(true)) return;
            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
            ,new LackStockGatherParams()
            {
                tradeIds = null,
                type = 1
            });
        }


        //缺货商品统计-选中(补货)
        [MouseClick("#btn_select_lack_stock_gather")]
        void OnClickSelectLackStockGather()
        {
            if (!getWarehouseId(true)) return;
            // The selected rows of the trade list are the orders passed on, and an empty selection
            // is refused.
            List<int> orderIds = Q("#trade_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择出库单！");
                return;
            }
            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
                , new LackStockGatherParams()
                {
                    tradeIds = orderIds,
                    type = 1
                }
            );
        }

        //商品统计拣货区库存-选中
        [MouseClick("#btn_select_stock_pickzone_gather")]
        void OnClickSelectPickZoneStockGather()
        {
            if (!getWarehouseId(true)) return;
            List<int> orderIds = Q("#trade_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择出库单！");
                return;
            }

            // This window takes the numeric warehouseId directly, while the summary window gets it
            // as a string.
            DoModal<PickOrderGatherWindow, PickStockGatherParams>(null
                , new PickStockGatherParams()
                {
                    tradeIds = orderIds,
                    warehouseId = warehouseId,
                }
            );
        }

        //选中预售单缺货订单生成预购单
        [Click("#mnu_purchase_pre_batch")]
        void OnBtnBulkPrePurchase()
        {
            if (!getWarehouseId(true)) return;
            List<int> orderIds = Q("#trade_list").SelectedRowsId();
            // True means some order is neither out of stock nor stall-locked. Then no pre-purchase
            // order is opened.
            bool scLockCheck = (bool)DB.Call("wms.stockout.Sales.checkOrderScLock", orderIds);
            if (scLockCheck)
            {
                Alert("出库单状态必须全部为缺货或档口锁定");
                return;
            }
            // The pre-purchase window gets the current warehouse as a one-item list and the
            // selected ids as stockout ids.
            DoModal<PrePurchaseOrderWindow, PrePurchaseOrderParams>(null
                , new PrePurchaseOrderParams()
                {
                    warehouseIds = new List<int> { warehouseId },
                    srcType = (int)EditSalesPurchasePreCreateSrc.STOCKOUT_LIST,
                    type = 2,
                    stockoutIds = orderIds
                }
            );
        }


        //商品统计当前库存-选中
        [MouseClick("#btn_select_stock_gather")]
        void OnClickSelectStockGather()
        {
            if (!getWarehouseId(true)) return;
            List<int> orderIds = Q("#trade_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择出库单！");
                return;
            }

            // Type 0 is the same summary as the all-orders button, limited to the selected orders.
            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
                , new LackStockGatherParams()
                {
                    tradeIds = orderIds,
                    type = 0
                }
            );
        }

        //全部出库单商品统计当前库存
        [MouseClick("#btn_all_stock_gather")]
        void OnClickAllStockGather()
        {
            if (!getWarehouseId(true)) return;
            // The flag is set by a search and cleared when any search field changes. Without it,
            // queryParams could differ from the list on screen.
            int queryStatus = LorreZo.Model.LDB.Cfg.Get("sales_print_is_query", 0);
            if (queryStatus == 0)
            {
                Alert("请先点击搜索，然后再查询所有订单拣货区缺货汇总！");
                return;
            }
            // 查询参数
            IDictionary<string, object> queryParams = getQueryParams();
            List<int> orderIds = new List<int>();
            // For the all-orders summaries the list is a placeholder and the orders are chosen by
            // queryParams. The list only needs to be non-empty.
            orderIds.Add(1);//占位符
            // queryParams is read after the flag check, so it matches the last search.
            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
                , new LackStockGatherParams()
                {
                    tradeIds = orderIds,
                    type = 0,
                    queryParams = queryParams
                }
                );
        }
        
         //商品统计拣货区缺货-选中
        [MouseClick("#btn_select_lack_stock_pickzone_gather")]
        void OnClickSelectLackStockPickZoneGather()
        {
            if (!getWarehouseId(true)) return;
            List<int> orderIds = Q("#trade_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择出库单！");
                return;
            }

            string warehouseIdStr = warehouseId.ToString();
            // Pick-zone summaries need a specific warehouse, so 0 is refused here as well.
            if (warehouseIdStr == "0")
            {
                Alert("请选择仓库！");
                return;
            }

            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
                , new LackStockGatherParams()
                {
                    tradeIds = orderIds,
                    type = 2,
                    warehouseId = warehouseIdStr
                }
            );
        }

        //全部出库单商品统计拣货区缺货
        [MouseClick("#btn_all_lack_stock_pickzone_gather")]
        void OnClickAllLackStockPickZoneGather()
        {
            if (!getWarehouseId(true)) return;
            // Here queryParams is read before the flag check, but it is only used once the check
            // passes.
            IDictionary<string, object> queryParams = getQueryParams();
            int queryStatus = LorreZo.Model.LDB.Cfg.Get("sales_print_is_query", 0);
            if (queryStatus == 0)
            {
                Alert("请先点击搜索，然后再查询所有订单拣货区缺货汇总！");
                return;
            }
            List<int> orderIds = new List<int>();
            orderIds.Add(1);//占位符

            string warehouseIdStr = warehouseId.ToString();
            if (warehouseIdStr == "0")
            {
                Alert("请选择仓库！");
                return;
            }

            // Type 2 with queryParams and the placeholder list covers all searched orders; the
            // selected-order variant uses the same type with real ids.
            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
                , new LackStockGatherParams()
                {
                    tradeIds = orderIds,
                    type = 2,
                    warehouseId = warehouseIdStr,
                    queryParams = queryParams
                }
            );
        }

        /// <summary>
        /// Restock summary for the selected orders (type 7) in the current warehouse.
        /// </summary>
        [MouseClick("#btn_select_supply_stock_gather")]
        void OnClickSelectSupplyStockPickZoneGather()
        {
            if (!getWarehouseId(true)) return;
            List<int> orderIds = Q("#trade_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择出库单！");
                return;
            }

            string warehouseIdStr = warehouseId.ToString();
            if (warehouseIdStr == "0")
            {
                Alert("请选择仓库！");
                return;
            }

            // Type 7 is sent with the selected ids and the warehouse as a string, after the same
            // selection and warehouse checks as the pick-zone summary.
            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
                , new LackStockGatherParams()
                {
                    tradeIds = orderIds,
                    type = 7,
                    warehouseId = warehouseIdStr
                }
            );
        }

        /// <summary>
        /// Restock summary for every order matching the last search.
        /// </summary>
        [MouseClick("#btn_all_supply_stock_gather")]
        void OnClickAllSupplyStockPickZoneGather()
        {
            // Same checks as the all-orders pick-zone summary, but with type 7 and its own alert
            // text.
            if (!getWarehouseId(true)) return;
            IDictionary<string, object> queryParams = getQueryParams();
            int queryStatus = LorreZo.Model.LDB.Cfg.Get("sales_print_is_query", 0);
            if (queryStatus == 0)
            {
                Alert("请先点击搜索，然后再查询所有出库单待补货品汇总！");
                return;
            }
            List<int> orderIds = new List<int>();
            orderIds.Add(1);//占位符

            string warehouseIdStr = warehouseId.ToString();
            if (warehouseIdStr == "0")
            {
                Alert("请选择仓库！");
                return;
            }

            DoModal<SalesPrintLackStockWindow, LackStockGatherParams>(null
                , new LackStockGatherParams()
                {
                    tradeIds = orderIds,
                    type = 7,
                    warehouseId = warehouseIdStr,
                    queryParams = queryParams
                }
            );
        }



        //高级搜索清除搜索参数需要重新搜索
        [EditValueChanged("[qp]")]
        void OnLostFocusTotalChange(Element e)
        {
            // Any edit to an element with the qp attribute resets the flag, so the all-orders
            // summaries ask for a new search first.
            LorreZo.Model.LDB.Cfg["sales_print_is_query"] = 0;
        }


        #endregion
    }
}
