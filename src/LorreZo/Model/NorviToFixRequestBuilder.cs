/*
 * Turns one mixed print job into a print-assistant request. A classify function splits the job's
 * print data into nodes. Each node is formatted into one or more task dictionaries by a per-type
 * external request builder, and those tasks are collected in printDocuments. BuildDocuments must
 * run before BuildRequest, which wraps the collected tasks with a request id taken from the first
 * node's task id or from a fresh GUID. Job-level counters, the operator, the printer and the batch
 * number are added to the job's extraData once and then copied into every node's request.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Model
{
    public class NorviToFixRequestBuilder : CommonRequestBuilder
    {
        //本次打印任务唯一id
        private string requestId;

        public NorviToFixRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        public override void BuildDocuments()
        {
            var norviToPrintMap = externalPrintInfo.LogisticsTemplatePrinterMap;
            var extraData = externalPrintInfo.extraData;
            var printDataList = externalPrintInfo.LogisticsPrintDataList;
            var fixPrintInfo = externalPrintInfo.FixPrintsInfo;
            // Without a classify function the mixed job cannot be split into nodes, so the print
            // fails before extraData is touched.
            if (null == fixPrintInfo || null == fixPrintInfo.classifyFunc)
            {
                throw new Htmlayout.AlertException("打印失败：慧策打印助手混合打印缺少数据");
            }
            // Each node carries a type mask, its own print data and the templates that apply to
            // it; the number of nodes becomes task_num.
            var printList = fixPrintInfo.classifyFunc(printDataList);
            // extraData.Add throws on a key that is already present, so BuildDocuments can run
            // only once per ExternalPrintInfo.
            extraData.Add("task_num", printList.Count);
            extraData.Add("opt_user_id", Session.UID());
            extraData.Add("printer_name", externalPrintInfo.PrinterName);
            extraData.Add("batch_no", ExternalPrintUtils.queryBatchNo(printDataList));
            // sum counts every print data item in the job, while task_num counts nodes; for
            // example, 10 orders split into 3 nodes give task_num 3 and sum 10.
            extraData.Add("sum", printDataList.Count);
            var i = 0;
            // Only the first node may reuse the caller's task id. firstTaskId is cleared at the
            // end of each pass, so each later node gets an id built from its own first print data
            // item.
            string firstTaskId = externalPrintInfo.TaskId;
            for (; i < printList.Count; i++)
            {
                PrintNode printNode = printList[i];
                var typeMask = printNode.orderMask;
                List<PrintData> oncePrintDataList = printNode.printList;
                List<Dictionary<string, object>> onceRequestData = null;
                // When the id is null or empty, oncePrintDataList[0] must exist, so every node
                // needs at least one print data item.
                var taskId = string.IsNullOrEmpty(firstTaskId) ? BatchPrintUtils.BuildExternalTaskId(oncePrintDataList[0]) : firstTaskId;

                // Bit 1 of the mask selects the ERP-template path (opt_type 1) and bit 2 the
                // logistics path (opt_type 2).
                if ((typeMask & 1) != 0)
                {
                    onceRequestData = BuildSendBillInfo(taskId, externalPrintInfo.PrinterName, printNode.erpTemplate, oncePrintDataList, extraData);
                }
                
                if ((typeMask & 2) != 0)
                {
                    // The logistics id of the node's first order stands for the whole node. It
                    // decides below whether JDPDF replaces the node's print type.
                    var logisticsId = oncePrintDataList[0].Order["logistics_id"].ToInteger();
                    onceRequestData = BuildPrintDataInfo(taskId, externalPrintInfo.PrinterName, fixPrintInfo.logisticsErpTemplate, printNode.externalTemplate, printNode.logisticsPrintType, oncePrintDataList, logisticsId, extraData);
                }

                // Pick lists (bit 4) are rejected here; they are printed by
                // NorviToPickListRequestBuilder.
                if ((typeMask & 4) != 0)
                {
                    throw new Htmlayout.AlertException("打印失败：慧策打印助手混合打印暂不支持打印分拣单");
                }

                this.printDocuments.AddRange(onceRequestData);
                // requestId is set only on the first pass, from the caller's id. If TaskId is "",
                // requestId becomes "" and later passes skip this block because it is no longer
                // null. If TaskId is null, requestId stays null on every pass. In both cases
                // BuildRequest falls back to a GUID.
                if (null == this.requestId)
                {
                    this.requestId = firstTaskId;
                }
                firstTaskId = null;
            }
        }

        /// <summary>
        /// Builds the tasks for a node printed with a local ERP template. A temporary
        /// ExternalPrintInfo with no external template carries the node's data plus a copy of the
        /// shared extraData tagged opt_type 1, and the LOCAL request builder formats it.
        /// </summary>
        private static List<Dictionary<string, object>> BuildSendBillInfo(string taskId, string printerName,
                                                                          PrintTemplate template, List<PrintData> oncePrintDataList,
                                                                          Dictionary<string, object> extraData)
        {
            List<Dictionary<string, object>> documentList = new List<Dictionary<string, object>>();
            ExternalPrintInfo.Builder originalTargetPrintInfoBuilder = new ExternalPrintInfo.Builder(taskId, printerName,
                                                                                                          oncePrintDataList,
                                                                                                          null,
                                                                                                          template);
            ExternalPrintInfo originalTargetPrintInfo = originalTargetPrintInfoBuilder.Build();
            extraData.ForEach(item =>
            {
                originalTargetPrintInfo.extraData.Add(item.Key, item.Value);
            });
            originalTargetPrintInfo.extraData.Add("opt_type", 1);
            PrintTemplateType printTemplateType = PrintTemplateType.LOCAL;
            ExternalRequestBuilder requestBuilder = ExternalRequestBuilderFactory.GetExternalRequestBuilder(printTemplateType, originalTargetPrintInfo);
            Dictionary<string, object> requestData = requestBuilder.UnifiedNorviToRequestDataFormat();

            // A formatted request that already holds a task list is spliced in unchanged;
            // otherwise the whole dictionary becomes one task.
            if (requestData.ContainsKey("tasks"))
            {
                documentList.AddRange((List<Dictionary<string, object>>)requestData["tasks"]);
            }
            else
            {
                //非慧策打印机：单任务单打
                Dictionary<string, object> printDataInfo = new Dictionary<string, object>
                {
                    { "platform", PrintSetting.AllowUseNorviToPrinterType.GetValue(printTemplateType,string.Empty)},
                    { "taskID", taskId },
                    { "printer", printerName },
                    { "product", "erp3" }
                };
                // The four fixed keys go in first and win over same-named keys in the formatted
                // data; for example, a formatted "printer" entry is dropped and printerName is
                // kept.
                requestData.ForEach(a =>
                {
                    if (!printDataInfo.ContainsKey(a.Key))
                    {
                        printDataInfo.Add(a.Key, a.Value);
                    }
                });
                documentList.Add(printDataInfo);
            }
            return documentList;
        }


        /// <summary>
        /// Follows the same flow as BuildSendBillInfo, but for a logistics node. The external
        /// template goes into the temporary info, opt_type is 2, and the request builder is chosen
        /// by the node's template type.
        /// </summary>
        private static List<Dictionary<string, object>> BuildPrintDataInfo(string taskId, string printerName,
                                                                     PrintTemplate template, ExternalTemplate externalTemplate,
                                                                     PrintTemplateType templateType,
                                                                     List<PrintData> oncePrintDataList, int logisticsId,
                                                                     Dictionary<string, object> extraData)
        {
            List<Dictionary<string, object>> documentList = new List<Dictionary<string, object>>();

            ExternalPrintInfo.Builder originalTargetPrintInfoBuilder = new ExternalPrintInfo.Builder(taskId, printerName,
                                                                                                          oncePrintDataList,
                                                                                                          externalTemplate,
                                                                                                          template);
            ExternalPrintInfo originalTargetPrintInfo = originalTargetPrintInfoBuilder.Build();
            extraData.ForEach(item =>
            {
                originalTargetPrintInfo.extraData.Add(item.Key, item.Value);
            });
            originalTargetPrintInfo.extraData.Add("opt_type", 2);

            //物流为京东的类型设置为京东pdf
            PrintTemplateType printTemplateType = templateType;
            // The logistics type is read from the cached logistics setting. For the two listed
            // types, the request is built as JDPDF and the external template's own type is
            // switched to match, so the chosen builder and the template agree.
            int logisticsType = Cache.GetItem("setting.Logistics.salesAll:logistics_type", logisticsId).ToInteger();
            if (logisticsType == 2351 || logisticsType == 2352)
            {
                printTemplateType = PrintTemplateType.JDPDF;
                originalTargetPrintInfo.ExternalTemplate.TemplateType = PrintTemplateType.JDPDF;
            }

            ExternalRequestBuilder requestBuilder = ExternalRequestBuilderFactory.GetExternalRequestBuilder(printTemplateType, originalTargetPrintInfo);
            Dictionary<string, object> requestData = requestBuilder.UnifiedNorviToRequestDataFormat();
            if (requestData.ContainsKey("tasks"))
            {
                documentList.AddRange((List<Dictionary<string, object>>)requestData["tasks"]);
            }
            else
            {
                Dictionary<string, object> printDataInfo = new Dictionary<string, object>
                {
                    { "platform", PrintSetting.AllowUseNorviToPrinterType.GetValue(printTemplateType,string.Empty)},
                    { "taskID", taskId },
                    { "printer", printerName },
                    { "product", "erp3" }
                };
                requestData.ForEach(a =>
                {
                    if (!printDataInfo.ContainsKey(a.Key))
                    {
                        printDataInfo.Add(a.Key, a.Value);
                    }
                });
                documentList.Add(printDataInfo);
            }
            return documentList;
        }

        public override void BuildRequest()
        {
            // Uses the id kept by BuildDocuments so the request matches the first node's task id;
            // without one, a 32-digit hex GUID (format N) is generated.
            request = new Dictionary<string, object>
            {
                { "cmd","print" },
                { "version","2.0" },
                { "requestID",string.IsNullOrEmpty(this.requestId)?Guid.NewGuid().ToString("N"):this.requestId},
                { "tasks",this.printDocuments }
            };
        }

        public override void BuildLoginRequest()
        {
            // The login message does not depend on the documents. It carries a fresh GUID and the
            // session id, and its version string differs from the print request's.
            loginRequest = new Dictionary<string, object>
            {
                { "cmd","login"},
                { "requestID",Guid.NewGuid().ToString("N") },
                { "version","2.0.0"},
                { "product","erp3"},
                { "sid",Session.SID()}
            };
        }
    }
}
