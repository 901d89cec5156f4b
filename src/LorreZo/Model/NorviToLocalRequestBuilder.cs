/*
 * Renders each order through the local HTML print template and sends the resulting HTML as
 * document contents, with page settings taken from the template. Only
 * UnifiedNorviToRequestDataFormat produces output; BuildDocuments always throws an alert.
 */
using CommonUtil;
using fastJSON;
using System;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Model {
    public class NorviToLocalRequestBuilder : CommonRequestBuilder {

        public NorviToLocalRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) { }

        public override void BuildDocuments() {
            throw new Htmlayout.AlertException("不支持非慧策打印组件调通此方法!");
        }

        /// <summary>
        /// The same printTemplate is reused for every order: makePages rebuilds its dom from the
        /// order and its tables, so the HTML must be read before the next iteration.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            this.request = new Dictionary<string, object>();
            PrintTemplate printTemplate = externalPrintInfo.LocalTemplate;
            request.Add("single", printTemplate.isSinglePage);
            request.Add("clip", printTemplate.clip);
            request.Add("landscape", printTemplate.landscape);

            request.Add("width", printTemplate.docWidth);
            request.Add("height", printTemplate.docHeight);
            List<PrintData> list = externalPrintInfo.LogisticsPrintDataList;
            List<object> documents = new List<object>();
            
            List<Dictionary<string, object>> waybillList = new List<Dictionary<string, object>>();
            foreach (PrintData data in list) {
                IDictionary<string, object> orderData = data.Order;
                List<object> contents = new List<object>();
                // documentId links each document to its waybill entry. That entry records
                // logistics_no and stockout_id, with empty text for missing keys, and
                // FillInExtraData receives the whole list after the loop.
                string documentId = Guid.NewGuid().ToString("N");
                Dictionary<string, object> napoleonDocData = new Dictionary<string, object>() {
                    { "documentID", documentId },
                    { "contents", contents}
                };

                printTemplate.makePages(orderData, data.Tables);
                // Every &quot; entity is removed, not replaced with a quote, so quoted attribute
                // values lose their quotes.
                string napoleonHtml = printTemplate.dom.GetHtml(true).Replace("&quot;",string.Empty);
                Dictionary<string, object> napoleonContentData = new Dictionary<string, object>() {
                        { "encryptedData", napoleonHtml}
                    };
                contents.Add(napoleonContentData);
                documents.Add(napoleonDocData);

                  //回传物流索引
                waybillList.Add(new Dictionary<string, object>() {
                    { "waybill_no" ,orderData.GetValue("logistics_no", string.Empty).ToString() },
                    { "stockout_id" ,orderData.GetValue("stockout_id", string.Empty).ToString() },
                    { "document_id", documentId}
                });
                
            }
            request.Add("documents", documents);
            Dictionary<string, object> extraData = ExternalPrintUtils.FillInExtraData(externalPrintInfo, waybillList);

            request.Add("extra_data", extraData);
            return request;
        }
    }
}
