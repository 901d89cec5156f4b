/*
 * Builds print requests for DEWU templates, whose order raw_data is a JSON object holding a
 * pdf_data JSON string. BuildDocuments parses that string into each document, with custom content
 * when the template has a custom area URL. BuildRequest wraps the accumulated printDocuments in a
 * single print task, so it must follow BuildDocuments. UnifiedNorviToRequestDataFormat instead
 * builds encrypted-zone and custom-zone contents for each order through ExternalPrintUtils, and
 * returns the documents with extra data built from the collected waybill list.
 */
using CommonUtil;
using Htmlayout;
using fastJSON;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Model {
    public class DEWURequestBuilder : CommonRequestBuilder {

        public DEWURequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) { }

        public override void BuildDocuments() {
            List<PrintData> list = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate externalTemplate = externalPrintInfo.ExternalTemplate;
            for (int i = 0; i < list.Count; i++) {
                PrintData data = list[i];
                IDictionary<string, object> orderData = data.Order;
                string logisticsNo = data.Order["logistics_no"].ToString();
                string rawData = (string)orderData["raw_data"];

                // raw_data is parsed in two layers: the outer JSON must cast to IDictionary, and
                // its pdf_data value is itself JSON text that is parsed again below. A missing
                // pdf_data becomes "{}", which parses to an empty object.
                System.Collections.IDictionary printData = (System.Collections.IDictionary)fastJSON.JSON.Parse(rawData);
                string pdfData = (printData.Contains("pdf_data") ? (string)printData["pdf_data"] : "{}");

                // A non-empty custom area URL adds a customContent built by BuildCustomData from
                // the details table; otherwise the document holds only printData.
                if (!string.IsNullOrEmpty(externalTemplate.CustomAreaUrl)) {
                    Dictionary<string, object> customData = BuildCustomData(data, externalTemplate, "details");
                    Dictionary<string, object> customContent = new Dictionary<string, object>() {
                    { "templateUrl", externalTemplate.CustomAreaUrl },
                    { "data", customData }
                    };

                    Dictionary<string, object> docData = new Dictionary<string, object>() {
                                            { "printData", fastJSON.JSON.Parse( pdfData)},
                        { "customContent",customContent}
                    };
                    printDocuments.Add(docData);
                } else {
                    Dictionary<string, object> docData = new Dictionary<string, object>() {
                                            { "printData", fastJSON.JSON.Parse( pdfData)},
                    };
                    printDocuments.Add(docData);
                }
            }
        }

        public override void BuildRequest() {
            // Preview requests stop here with an alert, so the cmd value below is only reached
            // when printing.
            if (externalPrintInfo.Preview) {
                throw new AlertException("得物打印组件不支持预览");
            }
            // One task holds every document, under a fresh GUID task ID and the chosen printer;
            // the outer requestID comes from the print info's TaskId.
            Dictionary<string, object> task = new Dictionary<string, object>() {
                {"isvName","旺店通得物打印" },
                {"taskID",Guid.NewGuid().ToString("N") },
                {"printer",externalPrintInfo.PrinterName },
                {"documents",printDocuments }
            };
            request = new Dictionary<string, object> {
                {"cmd",externalPrintInfo.Preview?"preview":"print" },
                {"version","1.0"},
                {"requestID",externalPrintInfo.TaskId},
                {"task",task }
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
                object rawData = orderData["raw_data"];
                // For the DEWU template type, the raw data sent is the parsed pdf_data object; any
                // other type passes the raw_data value unchanged.
                if (externalTemplate.TemplateType == PrintTemplateType.DEWU) {
                    string rawDataJson = (string)orderData["raw_data"];
                    System.Collections.IDictionary printData = (System.Collections.IDictionary)fastJSON.JSON.Parse(rawDataJson);
                    string pdfDataJson = (printData.Contains("pdf_data") ? (string)printData["pdf_data"] : "{}");
                    rawData = fastJSON.JSON.Parse(pdfDataJson);
                }

                // An empty string is passed as the template URL for the encrypted zone.
                Dictionary<string, object> contentInfo = ExternalPrintUtils.FillInEncryptedZone((string)orderData["common_address_json"], rawData, string.Empty);
                contents.Add(contentInfo);

                Dictionary<string, object> customData = ExternalPrintUtils.FillInNotEncryptedZone(externalTemplate, data);
                // FillInNotEncryptedZone may return null, and then the document has only the
                // encrypted content.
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

    }
}
