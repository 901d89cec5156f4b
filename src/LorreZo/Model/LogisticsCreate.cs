/*
 * Turns order data into the request dictionaries sent to several external print clients, with one
 * builder class per client, all derived from CommonRequestBuilder and sharing its
 * externalPrintInfo, printDocuments, request and loginRequest fields. For each builder,
 * BuildDocuments turns the order dictionaries in LogisticsPrintDataList into document dictionaries
 * appended to printDocuments. BuildRequest then wraps printDocuments in a command envelope, so
 * BuildDocuments has to run first. The NorviTo and NorviToSequence builders split the orders into
 * groups and build a new ExternalPrintInfo for each group. They ask ExternalRequestBuilderFactory
 * for a builder that matches the template type and merge that builder's
 * UnifiedNorviToRequestDataFormat result into their own task list. Several builders also write
 * default entries into the shared extraData dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;

namespace LorreZo.Model
{
    /// <summary>
    /// Makes one print task per order that points at the order's pdf_url, tagged with the platform
    /// mapped from the template type.
    /// </summary>
    public class NorviToPdfRequestBuilder : CommonRequestBuilder
    {
        /// <summary>
        /// The same list instance is passed to FillInDocument for every order and to
        /// FillInExtraData after it, and since it is a field it is shared by every call on this
        /// builder.
        /// </summary>
        private List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();

        public NorviToPdfRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        /// <summary>
        /// Each extraData key is filled only when absent, so values a caller put there first win.
        /// NorviToRequestBuilder relies on this when it copies its own task_num and sum in before
        /// this runs. With three orders and no preset keys, task_num becomes 1 and sum becomes 3.
        /// </summary>
        public override void BuildDocuments()
        {
            List<LorreZo.Service.PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            LorreZo.Control.ExternalTemplate tmplate = externalPrintInfo.ExternalTemplate;
            Dictionary<string, object> extraData = externalPrintInfo.extraData;
            if (!extraData.ContainsKey("task_num"))
            {
                extraData.Add("task_num", 1);
            }
            if (!extraData.ContainsKey("opt_user_id"))
            {
                extraData.Add("opt_user_id", Service.Session.UID());
            }
            if (!extraData.ContainsKey("printer_name"))
            {
                extraData.Add("printer_name", externalPrintInfo.PrinterName);
            }
            if (!extraData.ContainsKey("batch_no"))
            {
                extraData.Add("batch_no", ExternalPrintUtils.queryBatchNo(printDataList));
            }
            if (!extraData.ContainsKey("sum"))
            {
                extraData.Add("sum", printDataList.Count);
            }
            // string.Empty is the fallback passed to GetValue, so a template type with no mapping
            // yields an empty platform.
            string platform = Control.PrintSetting.AllowUseNorviToPrinterType.GetValue(externalPrintInfo.ExternalTemplate.TemplateType, string.Empty);
            foreach (Service.PrintData printData in printDataList)
            {
                IDictionary<string, object> expressData = printData.Order;
                Dictionary<string, object> documentData = new Dictionary<string, object>();
                // One 32-hex-digit id (the "N" format has no hyphens) serves as both documentID
                // and taskID, so each order becomes its own task.
                string taskId = Guid.NewGuid().ToString("N");
                documentData.Add("documentID", taskId);
                documentData.Add("taskID", taskId);
                // The dictionary returned by FillInDocument replaces documentData. Its contents
                // entry is then removed, so the task carries the url added below and no contents.
                documentData = ExternalPrintUtils.FillInDocument(expressData, tmplate, null, details, documentData);
                documentData.Remove("contents");
                // Dictionary.Add throws if FillInDocument already returned any of these keys.
                documentData.Add("platform", platform);
                documentData.Add("printer", externalPrintInfo.PrinterName);
                documentData.Add("product", "erp3");
                // Reading pdf_url through the indexer requires the key to exist in the order,
                // while token is copied only when it is present.
                documentData.Add("url", expressData["pdf_url"]);
                if (expressData.ContainsKey("token"))
                {
                    documentData.Add("token", expressData["token"]);
                }
                documentData.Add("extra_data", ExternalPrintUtils.FillInExtraData(externalPrintInfo, details));
                printDocuments.Add(documentData);
            }
        }

        /// <summary>
        /// The requestID here is the print info's TaskId, not a fresh GUID as in the other NorviTo
        /// builders.
        /// </summary>
        public override void BuildRequest()
        {
            request = new Dictionary<string, object>(){
                {"cmd", "print"},
                {"version", "2.0"},
                {"requestID", externalPrintInfo.TaskId },
                {"tasks", printDocuments}
            };
        }

        /// <summary>
        /// Documents are built only when printDocuments is null or empty, so repeated calls return
        /// the same list. The "tasks" key makes the NorviTo builders append these entries without
        /// wrapping them.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat()
        {
            if (null == printDocuments || 0 == printDocuments.Count)
            {
                BuildDocuments();
            }
            return new Dictionary<string, object>(){
                {"tasks", printDocuments }
            };
        }

        /// <summary>
        /// Each login gets a fresh request id and carries the current session SID.
        /// </summary>
        public override void BuildLoginRequest()
        {
            loginRequest = new Dictionary<string, object>()
            {
                {"cmd", "login"},
                {"requestID", Guid.NewGuid().ToString("N")},
                {"version", "2.0.0"},
                {"product", "erp3"},
                {"sid", Service.Session.SID()}
            };
        }
    }

    /// <summary>
    /// Makes one document per order carrying address data, optional custom-area data, the order's
    /// standard data and identifying numbers. BuildRequest sends these documents with a page size
    /// read from the template id.
    /// </summary>
    public class HuiJuRequestBuilder : CommonRequestBuilder
    {

        public HuiJuRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        public override void BuildDocuments()
        {
            List<LorreZo.Service.PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            LorreZo.Control.ExternalTemplate tmplate = externalPrintInfo.ExternalTemplate;

            foreach (Service.PrintData printData in printDataList)
            {
                IDictionary<string, object> expressData = printData.Order;
                Dictionary<string, object> documentData = new Dictionary<string, object>();

                // The cast requires common_address_data to be present and to hold a string or
                // null. A null or empty value leaves bsAddressInfo out.
                string addressinfoJson = (string)expressData["common_address_data"];
                if (!string.IsNullOrEmpty(addressinfoJson))
                {
                    documentData.Add("bsAddressInfo", CommonUtil.JSON.Decode(addressinfoJson));
                }

                if (!string.IsNullOrEmpty(tmplate.CustomAreaUrl))
                {
                    documentData.Add("customUrl", tmplate.CustomAreaUrl);
                    // Custom data is built from the order's "details" table and is only produced
                    // when the template has a custom area URL.
                    Dictionary<string, object> customData = CommonRequestBuilder.BuildCustomData(printData, tmplate, "details");

                    string extraCustomData = (string)expressData["hj_data"];
                    if (string.IsNullOrEmpty(extraCustomData))
                    {
                        documentData.Add("data", customData);
                    }
                    else
                    {
                        // A non-empty hj_data must decode to a JSON object for this cast to
                        // succeed; customData is then appended to it, and the combined object is
                        // sent as data.
                        var hjData = (CommonUtil.OrderedDictionary<string, object>)CommonUtil.JSON.Decode(extraCustomData);
                        hjData.Append(customData);
                        documentData.Add("data", hjData);
                    }
                }
                // Unlike the optional entries above, hj_standard is read with the indexer and must
                // be present in the order.
                documentData.Add("standard", expressData["hj_standard"]);
                documentData.Add("standardUrl", tmplate.TemplateUrl);
                documentData.Add("timestamp", Service.Session.Timestamp().ToString());
                documentData.Add("version", "1.0");
                // Missing sid, logistics_no or stockout_no become empty strings through the
                // GetValue default.
                documentData.Add("sid", expressData.GetValue("sid", string.Empty).ToString());
                documentData.Add("waybillNo", expressData.GetValue("logistics_no", string.Empty).ToString());
                documentData.Add("orderNo", expressData.GetValue("stockout_no", string.Empty).ToString());
                printDocuments.Add(documentData);
            }
        }

        public override void BuildRequest()
        {
            // The size comes from the third '_' segment of TemplateId, split on '*' into width and
            // height. For example "a_b_100*150" gives width 100 and height 150. An id with fewer
            // than three segments throws IndexOutOfRangeException.
            string customId = externalPrintInfo.ExternalTemplate.TemplateId;
            string[] customSizes = customId.Split('_')[2].Split('*');
            int width = customSizes[0].ToInteger();
            int height = customSizes[1].ToInteger();

            request = new Dictionary<string, object>(){
                {"event","api"},
                {"type","print"},
                {"mod","printer"},
                {"reqId",Guid.NewGuid().ToString("N")},
                {"args", new Dictionary<string, object>()
                {
                    {"printerName",this.externalPrintInfo.PrinterName},
                    {"pageSize",new Dictionary<string, object>(){
                        {"height", height},{"width",width}
                    } },
                    {"documents",printDocuments}
                }}
            };
        }
    }

    /// <summary>
    /// Splits the orders into chunks, builds each chunk through the builder that the factory picks
    /// for the template type, and collects every result as a task in one print command.
    /// </summary>
    public class NorviToRequestBuilder : CommonRequestBuilder
    {
        public NorviToRequestBuilder(ExternalPrintInfo printInfo):base(printInfo)
        {

        }

        public override void BuildDocuments()
        {
            int firstIndex = 0;
            List<Service.PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;

            // Only the first order's logistics_id is read, so the ebill_api lookup, the JDPDF
            // switch and every chunk's task id all come from it. An empty list throws here.
            Service.PrintData printData = printDataList[firstIndex];

            var logisticsId = printData.Order["logistics_id"].ToInteger();
            int ebill_api = Cache.GetItem("setting.Logistics.salesAll:ebill_api", logisticsId, null).ToInteger();

            Control.PrintTemplateType printTemplateType = externalPrintInfo.ExternalTemplate.TemplateType;

            Dictionary<string, object> extraData = externalPrintInfo.extraData;
            if (!extraData.ContainsKey("opt_user_id"))
            {
                extraData.Add("opt_user_id", Service.Session.UID());
            }
            if (!extraData.ContainsKey("printer_name"))
            {
                extraData.Add("printer_name", externalPrintInfo.PrinterName);
            }
            if (!extraData.ContainsKey("batch_no"))
            {
                extraData.Add("batch_no", ExternalPrintUtils.queryBatchNo(printDataList));
            }
            // When ebill_api is 30 each order forms its own chunk; otherwise one chunk holds all
            // orders. With 5 orders and ebill_api 30, index/1 yields groups 0 to 4; with any other
            // value, index/5 puts all five in group 0.
            int chunkSize = (ebill_api== 30) ? 1 : printDataList.Count;
            var tmpSublists = printDataList.Select((value, index) => new { Value = value, Index = index })
                .GroupBy(x => x.Index / chunkSize).Select(g =>
                {
                    return g.Select(x => x.Value).ToList();
                }).ToList();
           
            foreach (List<Service.PrintData> list in tmpSublists)
            {
                // The task id is built from the first order of the whole list, not from the
                // chunk's own first order.
                string taskId = Control.BatchPrintUtils.BuildExternalTaskId(printData);
                
                ExternalPrintInfo printInfo = new ExternalPrintInfo.Builder(taskId, externalPrintInfo.PrinterName,
    list, externalPrintInfo.ExternalTemplate, externalPrintInfo.LocalTemplate).Build();

                // Every outer extraData entry is copied before task_num and sum are defaulted, so
                // caller values survive. Five orders split one per chunk give task_num 5 and sum 5
                // on each chunk.
                extraData.ForEach(m =>
                {
                    printInfo.extraData.Add(m.Key, m.Value);
                });
                if (!printInfo.extraData.ContainsKey("task_num"))
                {
                    printInfo.extraData.Add("task_num", tmpSublists.Count);
                }
                if (!printInfo.extraData.ContainsKey("sum"))
                {
                    printInfo.extraData.Add("sum", printDataList.Count);
                }

                // When logistics_type is 2351 or 2352, both the local type used for the factory
                // lookup and the template object on externalPrintInfo are set to JDPDF. Later
                // chunks then see the changed type.
                int logistics_type = Cache.GetItem("setting.Logistics.salesAll:logistics_type", logisticsId, null).ToInteger();
                if (logistics_type == 2351 || logistics_type == 2352)
                {
                    printTemplateType = Control.PrintTemplateType.JDPDF;
                    externalPrintInfo.ExternalTemplate.TemplateType = Control.PrintTemplateType.JDPDF;
                }
                // The factory picks the concrete builder from the possibly switched template type
                // and this chunk's print info.
                ExternalRequestBuilder requestBuilder = ExternalRequestBuilderFactory.GetExternalRequestBuilder(printTemplateType, printInfo);
                // A builder that returns a "tasks" key, such as NorviToPdfRequestBuilder, has
                // already produced complete task entries, so they are appended as they are. Any
                // other result is wrapped below with platform, taskID, printer and product.
                Dictionary<string, object> HCunifiedPrintData = requestBuilder.UnifiedNorviToRequestDataFormat();
                if (HCunifiedPrintData.ContainsKey("tasks"))
                {
                    printDocuments.AddRange((List<Dictionary<string, object>>)HCunifiedPrintData["tasks"]);
                    continue;
                }
                else
                {
                    // The wrapper's taskID is the outer print info's TaskId, not the chunk's
                    // taskId built above.
                    Dictionary<string, object> EprintDataInfo = new Dictionary<string, object>(){
                    {"platform", Control.PrintSetting.AllowUseNorviToPrinterType.GetValue(printTemplateType, string.Empty)},
                    {"taskID",externalPrintInfo.TaskId},
                    {"printer", externalPrintInfo.PrinterName},
                    {"product","erp3"}
                };
                    // Keys already in the wrapper are kept, so platform, taskID, printer and
                    // product from the wrapper win over the same keys in the builder's result.
                    HCunifiedPrintData.ForEach(a =>
                    {
                        if (!EprintDataInfo.ContainsKey(a.Key))
                        {
                            EprintDataInfo.Add(a.Key, a.Value);
                        }
                    });
                    printDocuments.Add(EprintDataInfo);
                }
            }
        }

        /// <summary>
        /// A fresh GUID is used as requestID on every call.
        /// </summary>
        public override void BuildRequest()
        {
            request = new Dictionary<string, object>(){
                {"cmd", "print"},
                {"version", "2.0"},
                {"requestID", Guid.NewGuid().ToString("N")},
                {"tasks", printDocuments}
            };
        }

        public override void BuildLoginRequest()
        {
            loginRequest = new Dictionary<string, object>()
            {
                {"cmd", "login"},
                {"requestID", Guid.NewGuid().ToString("N")},
                {"version", "2.0.0"},
                {"product", "erp3"},
                {"sid", Service.Session.SID()}
            };
        }
    }

    /// <summary>
    /// Walks the orders in list order and cuts them into runs that share a logistics_id. Each run
    /// is sent to the printer and templates that LogisticsTemplatePrinterMap holds for that
    /// logistics id, and all runs go into one print command.
    /// </summary>
    public class NorviToSequenceRequestBuilder : CommonRequestBuilder
    {
        /// <summary>
        /// Stays null unless the incoming TaskId is non-null, because it is set only after the
        /// first group, and only from that group's taskId. BuildRequest falls back to a new GUID
        /// when it is null or empty.
        /// </summary>
        private string requestId;

        public NorviToSequenceRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {

        }

        public override void BuildDocuments()
        {
            Dictionary<int, Control.BatchPrintUtils.TemplatePrinter> logis_tmpPrinterMap = externalPrintInfo.LogisticsTemplatePrinterMap;
            Dictionary<string, object> extraData = externalPrintInfo.extraData;
            List<Service.PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;

            // Counts runs of consecutive equal logistics_id values rather than distinct ids. For
            // example, ids 5,5,7,5 give taskNum 3.
            int logisticsId = -1;
            int taskNum = 0;
            for (int i = 0; i < printDataList.Count; i++)
            {
                if (logisticsId == printDataList[i].Order["logistics_id"].ToInteger())
                {
                    continue;
                }
                logisticsId = printDataList[i].Order["logistics_id"].ToInteger();
                taskNum += 1;
            }

            // These keys are added with Add, not filled only when absent, so the caller's
            // extraData must not already hold any of them or Add throws. printer_name starts empty
            // and is overwritten for each group below.
            extraData.Add("task_num", taskNum);
            extraData.Add("opt_user_id", Service.Session.UID());
            extraData.Add("printer_name", string.Empty);
            extraData.Add("batch_no", ExternalPrintUtils.queryBatchNo(printDataList));
            extraData.Add("sum", printDataList.Count);

            int index = 0;
            string taskId = externalPrintInfo.TaskId;
            // Each pass takes one run starting at index and builds it into task entries.
            while (index < printDataList.Count)
            {
                Service.PrintData printData = printDataList[index];
                var logisticsId2 = printData.Order["logistics_id"].ToInteger();
                string logisticsName = printData.Order["logistics_name"].ToString();
                int ebill_api = Cache.GetItem("setting.Logistics.salesAll:ebill_api", logisticsId2, null).ToInteger();
                List<Service.PrintData> oncePrintDataList = new List<Service.PrintData>();
                int i = index;
                // Collects following orders while logistics_id matches the run's first order. When
                // ebill_api is 30 it stops after one order. With ids 5,5,7 and ebill_api not 30,
                // the first run is orders 0 and 1 and index moves to 2.
                for (; i < printDataList.Count; i++)
                {
                    int iLogisticsId = printDataList[i].Order["logistics_id"].ToInteger();
                    if (ebill_api == 30)
                    {
                        if (1 == oncePrintDataList.Count)
                        {
                            break;
                        }
                    }
                    if (iLogisticsId == logisticsId2)
                    {
                        oncePrintDataList.Add(printDataList[i]);
                    }
                    else
                    {
                        break;
                    }
                }
                // The run's first order always matches itself and the list is still empty at that
                // point, so i passes index and the loop always advances.
                index = i;
                // A logistics id with no printer mapping throws an AlertException naming the
                // logistics, after earlier runs were already added to printDocuments.
                if (!logis_tmpPrinterMap.ContainsKey(logisticsId2))
                {
                    throw new Htmlayout.AlertException("物流: "+ logisticsName + " 没有对应打印设置！");
                }
                Control.BatchPrintUtils.TemplatePrinter tempPrinter = logis_tmpPrinterMap[logisticsId2];

                // The shared extraData is changed in place for each group before
                // BuildPrintDataInfo copies it, so each group's copy carries its own printer name.
                extraData["printer_name"] = tempPrinter.PrinterName;
                // Only the first group uses the incoming TaskId when it is non-empty. taskId is
                // set to null after that group, so later groups build their id from their first
                // order.
                string newTaskId = (string.IsNullOrEmpty(taskId)) ? Control.BatchPrintUtils.BuildExternalTaskId(printData) : taskId;
                List<Dictionary<string, object>> printDataInfoList = BuildPrintDataInfo(newTaskId, tempPrinter, oncePrintDataList,
                    logisticsId2, extraData);
                printDocuments.AddRange(printDataInfoList);

                if(null == requestId)
                {
                    requestId = taskId;
                }
                taskId = null;
            }
        }

        /// <summary>
        /// Builds the task entries for one group using that group's printer and templates, in the
        /// same way NorviToRequestBuilder builds each chunk, except that the wrapper carries this
        /// group's taskId.
        /// </summary>
        private static List<Dictionary<string, object>> BuildPrintDataInfo(string taskId, Control.BatchPrintUtils.TemplatePrinter templatePrinter,
            List<Service.PrintData> oncePrintDataList, int logisticsId, Dictionary<string, object> extraData)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            ExternalPrintInfo originalTargetPrintInfo = new ExternalPrintInfo.Builder(taskId, templatePrinter.PrinterName,
                oncePrintDataList, templatePrinter.externalTemplate, templatePrinter.erpTemplate).Build();

            // Copies every extraData entry, including the printer_name set for this group, into
            // the group's own print info.
            extraData.ForEach(item =>
            {
                originalTargetPrintInfo.extraData.Add(item.Key, item.Value);
            });
            Control.PrintTemplateType printTemplateType = templatePrinter.TemplateType;
            int ebill_api = Cache.GetItem("setting.Logistics.salesAll:ebill_api", logisticsId, null).ToInteger();
            int logistics_type = Cache.GetItem("setting.Logistics.salesAll:logistics_type", logisticsId, null).ToInteger();
            // When logistics_type is 2351 or 2352, both the factory lookup type and the group's
            // template object are set to JDPDF.
            if (logistics_type == 2351 || logistics_type == 2352)
            {
                printTemplateType = Control.PrintTemplateType.JDPDF;
                originalTargetPrintInfo.ExternalTemplate.TemplateType = Control.PrintTemplateType.JDPDF;
            }

            ExternalRequestBuilder requestBuilder = ExternalRequestBuilderFactory.GetExternalRequestBuilder(printTemplateType, originalTargetPrintInfo);
            Dictionary<string, object> HCunifiedPrintData = requestBuilder.UnifiedNorviToRequestDataFormat();
            // Same handling as in NorviToRequestBuilder: results that are already task lists pass
            // through, and anything else is wrapped with platform, taskID, printer and product. On
            // key clashes the wrapper's values win.
            if (HCunifiedPrintData.ContainsKey("tasks"))
            {
                result.AddRange((List<Dictionary<string, object>>)HCunifiedPrintData["tasks"]);
                return result;
            }

            Dictionary<string, object> printDataInfo = new Dictionary<string, object>(){
                    {"platform", Control.PrintSetting.AllowUseNorviToPrinterType.GetValue(printTemplateType, string.Empty)},
                    {"taskID",taskId},
                    {"printer", templatePrinter.PrinterName},
                    {"product","erp3"}
                };
            HCunifiedPrintData.ForEach(a =>
            {
                if (!printDataInfo.ContainsKey(a.Key))
                {
                    printDataInfo.Add(a.Key, a.Value);
                }
            });
            result.Add(printDataInfo);
            return result;
        }

        /// <summary>
        /// Uses the incoming TaskId recorded during BuildDocuments as requestID, or a new GUID when
        /// it is null or empty.
        /// </summary>
        public override void BuildRequest()
        {
            request = new Dictionary<string, object>(){
                {"cmd", "print"},
                {"version", "2.0"},
                {"requestID", string.IsNullOrEmpty(requestId) ? Guid.NewGuid().ToString("N") : requestId},
                {"tasks", printDocuments}
            };
        }

        public override void BuildLoginRequest()
        {
            loginRequest = new Dictionary<string, object>()
            {
                {"cmd", "login"},
                {"requestID", Guid.NewGuid().ToString("N")},
                {"version", "2.0.0"},
                {"product", "erp3"},
                {"sid", Service.Session.SID()}
            };
        }
    }

    /// <summary>
    /// Makes one printDataList entry per order from its encrypted data, encryption version and
    /// template URLs. A request id built from the first order's key is stored for BuildRequest.
    /// </summary>
    public class HuaWeiRequestBuilder : CommonRequestBuilder
    {
        /// <summary>
        /// Stays empty until BuildDocuments runs, so BuildRequest called first sends an empty
        /// requestId.
        /// </summary>
        public string requestId = string.Empty;

        public HuaWeiRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        public override void BuildDocuments()
        {
            List<Service.PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            LorreZo.Control.ExternalTemplate tmplate = externalPrintInfo.ExternalTemplate;

            // The key comes from the first order only, and an empty list throws here. With key
            // "k1" and a session timestamp of 123, requestId is "OPEN_k1_123".
            string key = printDataList[0].Order["key"].ToString();
            requestId = "OPEN_" + key + "_" + Service.Session.Timestamp().ToString();
            for (int i = 0; i < printDataList.Count; i++)
            {
                Service.PrintData printData = printDataList[i];
                string encryptedData = printData.Order["encrypted_data"].ToString();
                string encryptVersion = printData.Order["encrypt_version"].ToString();
                string logisticsNo = printData.Order["logistics_no"].ToString();
                List<Dictionary<string, object>> devCustomData = new List<Dictionary<string, object>>();
                if (!string.IsNullOrEmpty(tmplate.CustomAreaUrl))
                {
                    Dictionary<string, object> customData = CommonRequestBuilder.BuildCustomData(printData, tmplate, "details");
                    // Each custom-data entry becomes a code/value object, so {"a": 1} turns into
                    // [{"code": "a", "value": 1}].
                    foreach (KeyValuePair<string, object> item in customData)
                    {
                        Dictionary<string, object> devObj = new Dictionary<string, object>();
                        devObj["code"] = item.Key;
                        devObj["value"] = item.Value;
                        devCustomData.Add(devObj);
                    }
                }

                Dictionary<string, object> documentData = new Dictionary<string, object>();
                // customData and customTemplateUrl are sent only when at least one custom entry
                // exists. printDataId adds the logistics number between key and timestamp, for
                // example "OPEN_k1_SF1_123".
                if (devCustomData != null && devCustomData.Count > 0)
                {
                    documentData = new Dictionary<string, object>(){
                        {"printDataId","OPEN_"+ key + "_"+ logisticsNo + "_"+Service.Session.Timestamp().ToString()},
                        {"encryptedData", encryptedData},
                        {"encryptVersion", encryptVersion},
                        {"templateUrl", tmplate.TemplateUrl},
                        {"customData", devCustomData},
                        {"customTemplateUrl", tmplate.CustomAreaUrl}
                    };
                }
                else
                {
                    documentData = new Dictionary<string, object>(){
                        {"printDataId","OPEN_"+ key + "_" + logisticsNo + "_"+Service.Session.Timestamp().ToString()},
                        {"encryptedData", encryptedData},
                        {"encryptVersion", encryptVersion},
                        {"templateUrl", tmplate.TemplateUrl},
                    };
                }

                // pagedTemplateUrl is added only for a non-null, non-empty PageUrl.
                if (tmplate.PageUrl != null && tmplate.PageUrl != string.Empty)
                {
                    documentData.Add("pagedTemplateUrl", tmplate.PageUrl);
                }
                printDocuments.Add(documentData);
            }
        }

        /// <summary>
        /// The envelope uses the key "Cmd" and sends the documents as printDataList.
        /// </summary>
        public override void BuildRequest()
        {
            request = new Dictionary<string, object>(){
                {"Cmd", "sendPrinterData"},
                {"requestId", requestId},
                {"version", "1.0"},
                {"printDataList", printDocuments}
            };
        }
    }

    /// <summary>
    /// Makes one document per order whose contents hold an encrypted waybill part and an optional
    /// custom-area part. It can also return the same data in the layout the NorviTo builders merge.
    /// </summary>
    public class XHSRequestBuilder : CommonRequestBuilder
    {
        public XHSRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        public override void BuildDocuments()
        {
            List<Service.PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            LorreZo.Control.ExternalTemplate tmplate = externalPrintInfo.ExternalTemplate;

            for (int i = 0; i < printDataList.Count; i++)
            {
                Service.PrintData printData = printDataList[i];
                IDictionary<string, object> expressData = printData.Order;
                // Each order gets its own fresh document id.
                string docId = Guid.NewGuid().ToString("N");
                List<object> contents = new List<object>();

                // xhs_secret, xhs_ver, signature and logistics_no must all be present in the order
                // because they are read through the indexer.
                string encryptedData = printData.Order["xhs_secret"].ToString();
                string ver = printData.Order["xhs_ver"].ToString();
                string signature = printData.Order["signature"].ToString();
                string logisticsNo = printData.Order["logistics_no"].ToString();

                // The encrypted part is added only for a non-empty secret and the custom part only
                // when the template has a custom area URL, so contents can end up empty.
                if (!string.IsNullOrEmpty(encryptedData))
                {
                    contents.Add(new Dictionary<string, object>(){
                    {"encryptedData", encryptedData},
                    {"signature", signature},
                    {"templateURL", tmplate.TemplateUrl},
                    {"ver", ver}
                    });
                }
                if (!string.IsNullOrEmpty(tmplate.CustomAreaUrl))
                {
                    Dictionary<string, object> customDatas = BuildCustomDatas(printData, tmplate);
                    contents.Add(new Dictionary<string, object>(){
                    {"templateURL", tmplate.CustomAreaUrl},
                    {"data", customDatas}
                    });
                }

                Dictionary<string, object> documentData = new Dictionary<string, object>(){
                    {"documentID", docId},
                    {"sid", expressData.GetValue("sid", string.Empty).ToString()},
                    {"waybillNo", logisticsNo},
                    {"orderNo", expressData.GetValue("stockout_no", string.Empty).ToString()},
                    {"contents", contents}
                };
                if (tmplate.PageUrl != null && tmplate.PageUrl != string.Empty)
                {
                    documentData.Add("pagedTemplateUrl", tmplate.PageUrl);
                }
                printDocuments.Add(documentData);
            }
        }

        /// <summary>
        /// When frem is 0, each of the four recognized CustomFields entries maps to one key (order,
        /// sellerMemo, buyerMemo, item) and any other field is skipped. Otherwise the shared
        /// BuildCustomData does the work. A recognized field listed twice makes Add throw.
        /// </summary>
        private Dictionary<string, object> BuildCustomDatas(Service.PrintData printData, LorreZo.Control.ExternalTemplate template)
        {
            Dictionary<string, object> customDatas = new Dictionary<string, object>();
            if (template.frem == 0)
            {
                IDictionary<string, object> order = printData.Order;
                List<string> stringList = new List<string>();
                foreach (string field in template.CustomFields)
                {
                    if (field.Equals("_data.goods.detail[i].xhs_order"))
                    {
                        // src_tids is split on commas, so "T1,T2" becomes the array ["T1", "T2"].
                        customDatas.Add("order", order["src_tids"].ToString().Split(','));
                    }
                    else if (field.Equals("_data.goods.detail[i].xhs_sellerMemo"))
                    {
                        List<string> devList = new List<string>();
                        // Memo values are wrapped in one-element lists, and a missing memo becomes
                        // a single empty string.
                        devList.Add(order.GetValue("cs_remark", string.Empty).ToString());
                        customDatas.Add("sellerMemo", devList);
                    }
                    else if (field.Equals("_data.goods.detail[i].xhs_buyerMemo"))
                    {
                        List<string> devList = new List<string>();
                        devList.Add(order.GetValue("buyer_message", string.Empty).ToString());
                        customDatas.Add("buyerMemo", devList);
                    }
                    else if (field.Equals("_data.goods.detail[i].xhs_item"))
                    {
                        List<string> itemList = new List<string>();
                        // A missing details table gives an empty item list. Each detail row
                        // becomes "name/spec/num", for example "Cup/Red/2", with num defaulting to
                        // "0".
                        IList<IDictionary<string, object>> details = printData.Tables.GetValue("details", new List<IDictionary<string, object>>());
                        foreach (IDictionary<string, object> item in details)
                        {
                            string goodsName = item.GetValue("goods_name", string.Empty).ToString();
                            string specName = item.GetValue("spec_name", string.Empty).ToString();
                            string num = item.GetValue("num", "0").ToString();
                            itemList.Add(goodsName + "/" + specName + "/" + num);
                        }
                        customDatas.Add("item", itemList);
                    }

                }
            }
            else
            {
                customDatas = CommonRequestBuilder.BuildCustomData(printData, template, "details");
            }
            return customDatas;
        }

        /// <summary>
        /// Sends every document in one task that carries the print info's TaskId, its preview flag
        /// and "image" as the preview type.
        /// </summary>
        public override void BuildRequest()
        {
            request = new Dictionary<string, object>(){
                {"cmd", "print"},
                {"version", "1.0"},
                {"requestID", Guid.NewGuid().ToString("N")},
                {"task", new Dictionary<string, object>(){
                    {"taskID", externalPrintInfo.TaskId},
                    {"preview", externalPrintInfo.Preview},
                    {"printer", externalPrintInfo.PrinterName},
                    {"previewType", "image"},
                    {"documents", printDocuments}
                    }
                }
            };
        }

        /// <summary>
        /// Unlike BuildDocuments, this adds the encrypted zone for every order without checking the
        /// secret. It also builds each document through FillInDocument with devDocList, which
        /// FillInExtraData then receives.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat()
        {
            List<Service.PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            List<object> documentList = new List<object>();
            LorreZo.Control.ExternalTemplate tmplate = externalPrintInfo.ExternalTemplate;
            var devDocList = new List<Dictionary<string, object>>();
            foreach (Service.PrintData printData in printDataList)
            {
                IDictionary<string, object> expressData = printData.Order;
                List<object> documentContents = new List<object>();
                // FillInEncryptedZone gets an empty first argument, the order's secret and the
                // template URL, and the signature and version are added to the zone it returns.
                Dictionary<string, object> encryptedZone = ExternalPrintUtils.FillInEncryptedZone(string.Empty, expressData["xhs_secret"].ToString(), tmplate.TemplateUrl);
                encryptedZone.Add("signature", expressData["signature"]);
                encryptedZone.Add("ver", expressData["xhs_ver"]);
                documentContents.Add(encryptedZone);
                if (!string.IsNullOrEmpty(tmplate.CustomAreaUrl))
                {
                    Dictionary<string, object> customDatas = BuildCustomDatas(printData, tmplate);
                    documentContents.Add(new Dictionary<string, object>(){
                        { "templateURL", tmplate.CustomAreaUrl},
                        { "data", customDatas}
                    });
                }
                Dictionary<string, object> document = ExternalPrintUtils.FillInDocument(expressData, tmplate, documentContents, devDocList,
                    null);
                documentList.Add(document);
            }
            // The result is also stored in request, replacing anything BuildRequest set before. It
            // has no "tasks" key, so the NorviTo builders wrap it with platform, taskID, printer and
            // product.
            request = new Dictionary<string, object>(){
                {"documents", documentList},
                {"extra_data", ExternalPrintUtils.FillInExtraData(externalPrintInfo,devDocList)}
            };
            // The returned dictionary is the same object now held in request.
            return request;
        }
    }
}
