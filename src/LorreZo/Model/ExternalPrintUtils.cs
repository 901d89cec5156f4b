/*
 * Static helpers that assemble the pieces of an external print payload and of its print-log data.
 * FillInEncryptedZone and FillInNotEncryptedZone build the content entries of one waybill.
 * FillInDocument wraps those contents into a document and at the same time appends a matching row
 * to a details list. FillInExtraData turns that details list plus the extraData of an
 * ExternalPrintInfo into the log block. queryBatchNo looks up a batch number through a database
 * call using the first print row's order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CommonUtil;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Model
{
    public class ExternalPrintUtils
    {
        /// <summary>
        /// Only the first row's order is used. A non-empty stockout_no wins over stockout_id, and
        /// both values are cast directly, so stockout_no must be a string and stockout_id an int. A
        /// null or empty list, or an order with neither usable key, gives an empty string.
        /// </summary>
        public static string queryBatchNo(List<PrintData> printList)
        {
            if (printList == null || printList.Count == 0)
            {
                return string.Empty;
            }

            IDictionary<string, object> order = printList[0].Order;
            if (order.ContainsKey("stockout_no") && !string.IsNullOrEmpty((string)order["stockout_no"]))
            {
                return (string)DB.Call("wms.stockout.Sales.queryBatchNo", (string)order["stockout_no"], 0);
            } else if (order.ContainsKey("stockout_id") && (int)order["stockout_id"] > 0)
            {
                return (string)DB.Call("wms.stockout.Sales.queryBatchNo", string.Empty, (int)order["stockout_id"]);
            }
            return string.Empty;
        }

        public static Dictionary<string, object> FillInExtraData(ExternalPrintInfo externalPrintInfo,
            List<Dictionary<string, object>> details)
        {
            // With the print-log setting off (its default is on) this returns null, which the
            // request builders store unchanged as extra_data.
            if (!PrintSetting.RecordNorvitoPrintLog.GetValue(true))
            {
                return null;
            }

            Dictionary<string, object> extra_data = new Dictionary<string, object>();
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate externalTemplate = externalPrintInfo.ExternalTemplate;
            PrintTemplate localTemplate = externalPrintInfo.LocalTemplate;
            IDictionary<string, object> extraData = externalPrintInfo.extraData;

            // The opt_* keys and batch_no fall back to defaults when absent, such as the session
            // user id for opt_user_id or -1 for opt_mode.
            extra_data.Add("opt_user_id", extraData.GetValue("opt_user_id", Session.UID()));
            extra_data.Add("opt_mode", extraData.GetValue("opt_mode", -1));
            extra_data.Add("opt_type", extraData.GetValue("opt_type", 0));
            extra_data.Add("document_num", printDataList.Count);
            // task_num and printer_name are read with the indexer, so they must already be in
            // extraData or a KeyNotFoundException is thrown.
            extra_data.Add("task_num", extraData["task_num"]);
            extra_data.Add("printer_name", extraData["printer_name"]);
            extra_data.Add("batch_no", extraData.GetValue("batch_no", string.Empty));
            // A local template takes precedence: with one set, its numeric id and the LOCAL type
            // are reported; otherwise the external template's id and type are used, so the
            // external template must be non-null when no local template exists.
            extra_data.Add("print_template_id", localTemplate == null ? externalTemplate.TemplateId : localTemplate.templateId.ToString());
            extra_data.Add("external_printer_type",
                (int)(localTemplate == null ? externalTemplate.TemplateType : PrintTemplateType.LOCAL));
            // details is the list FillInDocument filled, one entry per document.
            extra_data.Add("document_detail", details);
            extra_data.Add("sum", extraData.GetValue("sum", 0));

            return extra_data;
        }

        /// <summary>
        /// Without a passed document, a new one gets a 32-character hex GUID (format N) as
        /// documentID. A passed document must already hold documentID as a string and must not yet
        /// hold the keys added below, since Dictionary.Add throws on duplicates.
        /// </summary>
        public static Dictionary<string, object> FillInDocument(IDictionary<string, object> orderData,
            ExternalTemplate template, List<object> contents, List<Dictionary<string, object>> details,
            Dictionary<string, object> document = null)
        {
            string documentId = string.Empty;
            if (document == null)
            {
                // 生成面单数据
                documentId = Guid.NewGuid().ToString("N");
                document = new Dictionary<string, object>();
                document.Add("documentID", documentId);
            }

            documentId = (string)document["documentID"];
            
            // A missing logistics_no or stockout_no becomes an empty string.
            document.Add("waybillNo", orderData.GetValue("logistics_no", string.Empty).ToString());
            document.Add("orderNo", orderData.GetValue("stockout_no", string.Empty).ToString());
            document.Add("contents", contents);
            if (!string.IsNullOrEmpty(template.PageUrl))
            {
                document.Add("pagedTemplateUrl", template.PageUrl);
            }

            // 添加到明细修改请求数据中
            details.Add(new Dictionary<string, object>
            {
                { "waybill_no", orderData.GetValue("logistics_no", string.Empty).ToString() },
                { "stockout_id", orderData.GetValue("stockout_id", string.Empty).ToString() },
                { "document_id", documentId }
            });
            // The details entry appended above carries the same documentId as the document, which
            // links each logged row to its printed document.
            return document;
        }

        /// <summary>
        /// Sender data is optional. When senderJson is non-empty, its contact, phone, mobile and
        /// address parts are remapped under addData.sender, with contact becoming name and address
        /// becoming detail. encryptedData and templateURL are always added, whatever their values.
        /// </summary>
        public static Dictionary<string, object> FillInEncryptedZone(string senderJson, object rawData,
            string templateUrl)
        {
            Dictionary<string, object> addDataEncryptZone = new Dictionary<string, object>();
            string senderData = senderJson;
            if (!string.IsNullOrEmpty(senderData))
            {
                // The JSON must decode to an object; a missing key gives an empty string, and a
                // value of another type fails the string cast.
                var senderNode = (IDictionary<string, object>)JSON.Decode(senderData);
                var senderRequestData = new Dictionary<string, object>
                {
                    { "name", (string)senderNode.GetValue("contact", string.Empty) },
                    { "mobile", (string)senderNode.GetValue("mobile", string.Empty) },
                    { "phone", (string)senderNode.GetValue("phone", string.Empty) },
                    {
                        "address",
                        new Dictionary<string, object>
                        {
                            {
                                "city",
                                (string)senderNode.GetValue("city", string.Empty)
                            },
                            {
                                "detail",
                                (string)senderNode.GetValue("address", string.Empty)
                            },
                            {
                                "district",
                                (string)senderNode.GetValue("district", string.Empty)
                            },
                            {
                                "province",
                                (string)senderNode.GetValue("province", string.Empty)
                            }
                        }
                    }
                };
                addDataEncryptZone.Add("addData",
                    new Dictionary<string, object>
                    {
                        { "sender", senderRequestData }
                    });
            }

            addDataEncryptZone.Add("encryptedData", rawData);
            addDataEncryptZone.Add("templateURL", templateUrl);
            return addDataEncryptZone;
        }

        /// <summary>
        /// Returns null when the template has no custom area URL, so callers must check before
        /// adding the result. Otherwise the zone holds that URL and the data from BuildCustomData
        /// over the details table.
        /// </summary>
        public static Dictionary<string, object> FillInNotEncryptedZone(ExternalTemplate template, PrintData printData)
        {
            if (!string.IsNullOrEmpty(template.CustomAreaUrl))
            {
                Dictionary<string, object> customizedZoneData = new Dictionary<string, object>();
                customizedZoneData.Add("templateURL", template.CustomAreaUrl);
                Dictionary<string, object> customData =
                    CommonRequestBuilder.BuildCustomData(printData, template, "details");
                // 旧接口升级 商品明细表格 商品明细变量转换 Start
                if (template.TemplateId.Equals("jitx_unified_id") && customData.ContainsKey("simple_goods_detail_list"))
                {
                    // For the template id jitx_unified_id, the data is replaced by a dictionary
                    // whose only key, goodsInfos, holds the simple goods detail text; every other
                    // custom field is dropped.
                    customData = new Dictionary<string, object>{
                        {"goodsInfos", customData["simple_goods_detail_list"]}
                    };
                }
                // 旧接口升级 商品明细表格 商品明细变量转换 End
                customizedZoneData.Add("data", customData);
                return customizedZoneData;
            }

            return null;
        }
    }
}
