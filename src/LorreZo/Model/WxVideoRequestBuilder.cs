/*
 * Builds print tasks for orders whose raw_data is passed through as printInfo, and label print
 * requests for tag elements. BuildDocuments fills printDocuments, and BuildRequest wraps them as a
 * version 2.0 print command with a task list, so it depends on BuildDocuments having run.
 * UnifiedNorviToRequestDataFormat instead builds contents through ExternalPrintUtils and returns
 * the request directly. GetTagRequestData fills a separate tagRequest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using fastJSON;
using LorreZo.Service;
using LorreZo.Control;
using Htmlayout;
using CommonUtil;
using WebSocketSharp;

namespace LorreZo.Model {
    public class WxVideoRequestBuilder : CommonRequestBuilder {

        public WxVideoRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) { }

        public override void BuildDocuments() {
            List<PrintData> list = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate externalTemplate = externalPrintInfo.ExternalTemplate;
            for (int i = 0; i < list.Count; i++) {
                PrintData data = list[i];
                IDictionary<string, object> orderData = data.Order;
                string taskId = Guid.NewGuid().ToString("N");
                string signature = data.Order["signature"].ToString();
                string rawData = data.Order["raw_data"].ToString();
                string logisticsNo = data.Order["logistics_no"].ToString();
                // An order whose signature is empty or the literal single can only print with a
                // template whose frem is nonzero. With frem zero, the whole batch stops at the
                // first such order with an alert that names its logistics number.
                if (signature.IsNullOrEmpty()
                    || "single".Equals(signature)) {
                    if (externalTemplate.frem == 0) {
                        throw new AlertException(string.Format("单号:{0}, 仅支持选择集成打印模板进行打印", logisticsNo));
                    }
                }

                // Each document gets its own fresh taskID; sid and stockout_no fall back to empty
                // text when missing.
                Dictionary<string, object> docData = new Dictionary<string, object>() {
                    { "taskID", Guid.NewGuid().ToString("N") },
                    { "sid", orderData.GetValue("sid", string.Empty).ToString() },
                    { "waybillNo", logisticsNo },
                    { "orderNo", orderData.GetValue("stockout_no", string.Empty).ToString() },
                    { "printInfo", rawData },
                };

                // Custom info is attached only when the template has a custom area URL, with
                // values from BuildCustomData over the details table.
                if (!externalTemplate.CustomAreaUrl.IsNullOrEmpty()) {
                    Dictionary<string, object> customData = new Dictionary<string, object>() {
                        { "templateUrl", externalTemplate.CustomAreaUrl },
                        { "data", BuildCustomData(data, externalTemplate, "details") },
                    };
                    docData.Add("customInfo", customData);
                }

                if (!orderData.GetValue("common_address_data", string.Empty).ToString().IsNullOrEmpty()) {
                    // The parsed common address JSON is attached as a single object, not wrapped
                    // in a list.
                    docData.Add("extendData", fastJSON.JSON.Parse(data.Order["common_address_data"].ToString()));
                }
                // pagedTemplateUrl is added only when PageUrl is neither null nor empty.
                if (externalTemplate.PageUrl != null && externalTemplate.PageUrl != string.Empty) {
                    docData.Add("pagedTemplateUrl", externalTemplate.PageUrl);
                }
                printDocuments.Add(docData);
            }
        }

        public override void BuildRequest() {
            request = new Dictionary<string, object> {
                {"command","print"},
                {"version","2.0"},
                {"requestID",externalPrintInfo.TaskId},
                {"printer",externalPrintInfo.PrinterName},
                {"taskList",printDocuments }
            };
        }

        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            List<PrintData> list = externalPrintInfo.LogisticsPrintDataList;
            List<object> documents = new List<object>();
            ExternalTemplate externalTemplate = externalPrintInfo.ExternalTemplate;
            List<Dictionary<string, object>> waybillList = new List<Dictionary<string, object>>();
            foreach (PrintData data in list) {
                IDictionary<string, object> orderData = data.Order;
                List<object> contents = new List<object>();
                // raw_data is cast to string here, so a value of another type fails with an
                // invalid cast.
                Dictionary<string, object> contentInfo = ExternalPrintUtils.FillInEncryptedZone(
                    (string)orderData["common_address_json"]
                    , (string)orderData["raw_data"], string.Empty);
                contents.Add(contentInfo);
                //非加密区
                Dictionary<string, object> customData = ExternalPrintUtils.FillInNotEncryptedZone(externalTemplate, data);
                // FillInNotEncryptedZone may return null, and then only the encrypted content is
                // sent.
                if (customData != null) {
                    contents.Add(customData);
                }
                
                Dictionary<string, object> docInfo = ExternalPrintUtils.FillInDocument(orderData, externalTemplate, contents, waybillList);
                documents.Add(docInfo);
            }

            Dictionary<string, object> extraData = ExternalPrintUtils.FillInExtraData(externalPrintInfo, waybillList);

            this.request = new Dictionary<string, object> {
                { "documents",documents },
                { "extra_data" ,extraData}
            };
            return request;
        }

        /// <summary>
        /// Builds a label print request at a fixed 80 by 60 size, with one task per element in
        /// element order. Each element's inspect_data defaults to an empty JSON object. If the
        /// parsed object lacks qicPrintInfo, the whole request fails with an alert; otherwise that
        /// value is sent unchanged as the task's printInfo.
        /// </summary>
        public override Dictionary<string,object> GetTagRequestData(TagPrintDto tagInfo) {
            tagRequest = new Dictionary<string, object>();
            tagRequest.Add("printer", tagInfo.printer);
            tagRequest.Add("command", "print");
            tagRequest.Add("size", new Dictionary<string,object> { { "width",80},{ "height",60} });
            List<Dictionary<string, object>> tagList = new List<Dictionary<string, object>>();
            foreach (Element element in tagInfo.elements) {
                string inspectData = element.GetData("inspect_data", "{}");
                IDictionary<string, object> inspectJsonInfo = (IDictionary<string, object>)fastJSON.JSON.Parse(inspectData);
                if (inspectJsonInfo == null || !inspectJsonInfo.ContainsKey("qicPrintInfo")) {
                    throw new AlertException("缺少打印数据");
                }
                Dictionary <string, object> taskData = new Dictionary<string, object>();
                taskData.Add("taskID", Guid.NewGuid().ToString("N"));
                taskData.Add("printInfo", inspectJsonInfo["qicPrintInfo"]);
                tagList.Add(taskData);
            }
            tagRequest.Add("taskList",tagList);
            tagRequest.Add("requestID", tagInfo.requestId);


            return tagRequest;
        }

    }
}
