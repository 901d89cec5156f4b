/*
 * Builds a print-assistant request that holds a single pick-list task. The job's print data and
 * local template are wrapped in a temporary ExternalPrintInfo tagged opt_type 4, formatted by the
 * LOCAL request builder, and collected in printDocuments. BuildDocuments must run before
 * BuildRequest, whose request id is the job's task id or, when that is empty, a fresh GUID.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Model
{
    /// <summary>
    /// Builds a one-task pick-list request (opt_type 4) for the print assistant; its structure
    /// mirrors NorviToFixRequestBuilder.
    /// </summary>
    public class NorviToPickListRequestBuilder : CommonRequestBuilder
    {
        //本次打印任务唯一id
        private string requestId;

        public NorviToPickListRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        public override void BuildDocuments()
        {
            var extraData = externalPrintInfo.extraData;
            var printDataList = externalPrintInfo.LogisticsPrintDataList;

            // task_num is fixed at 1 because the whole job is one task, and no batch_no or sum is
            // added. Because extraData.Add throws on an existing key, BuildDocuments can run only
            // once per info object.
            extraData.Add("task_num", 1);
            extraData.Add("opt_user_id", Session.UID());
            extraData.Add("printer_name", externalPrintInfo.PrinterName);

            // The caller's task id is used unchanged, even when it is null or empty; no id is
            // derived from the print data here.
            string taskId = externalPrintInfo.TaskId;
            List<Dictionary<string, object>> onceRequestData = BuildPickListInfo(taskId, externalPrintInfo.PrinterName, externalPrintInfo.LocalTemplate, printDataList, extraData);

            this.printDocuments.AddRange(onceRequestData);
            // With a null task id requestId stays null, and with an empty one it becomes "", so
            // BuildRequest generates a GUID in both cases.
            if (null == this.requestId)
            {
                this.requestId = taskId;
            }
        }

        private static List<Dictionary<string, object>> BuildPickListInfo(string taskId, string printerName,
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
            originalTargetPrintInfo.extraData.Add("opt_type", 4);
            // The fixed LOCAL type chooses the request builder and also the platform value looked
            // up for the fallback task below.
            PrintTemplateType printTemplateType = PrintTemplateType.LOCAL;
            ExternalRequestBuilder requestBuilder = ExternalRequestBuilderFactory.GetExternalRequestBuilder(printTemplateType, originalTargetPrintInfo);
            Dictionary<string, object> requestData = requestBuilder.UnifiedNorviToRequestDataFormat();

            // A returned task list is taken unchanged; otherwise the formatted dictionary becomes
            // one task whose four fixed keys override same-named keys from the formatted data.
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
            // The tasks list here is the one BuildDocuments filled. This print request uses
            // version "2.0", while the login request below uses "2.0.0".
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
