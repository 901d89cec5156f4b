/*
 * Turns each order in the external print info into a signed document for a remote PDF print
 * interface. BuildDocuments fills the inherited printDocuments list with one document per
 * PrintData. BuildRequest then wraps that list, so BuildDocuments must run first.
 * UnifiedNorviToRequestDataFormat builds the same signed fields, merges them into the
 * encrypted-zone content from ExternalPrintUtils, and returns the documents together with extra
 * data built from a waybill list collected during the loop. In both paths, GenerateSignature runs
 * over each document's JSON body before the params string is attached.
 */
using CommonUtil;
using fastJSON;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Control;
using LorreZo.Service;
using WebSocketSharp;
using Htmlayout;

namespace LorreZo.Model {
    public class AKCRequestBuilder : CommonRequestBuilder {

        public AKCRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) { }

        public override void BuildDocuments() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate template = externalPrintInfo.ExternalTemplate;
            String printName = externalPrintInfo.PrinterName;
            // One request id is shared by every document in the batch, while each document gets
            // its own task id further down; the N format gives 32 hex digits without hyphens.
            String transactionRequestId = Guid.NewGuid().ToString("N");
            for (int i = 0; i < printDataList.Count; i++) {
                PrintData printData = printDataList[i];
                IDictionary<string, object> orderData = printData.Order;
                // These keys are read with the indexer, so an order that lacks any of them fails
                // with an exception rather than getting a default, unlike the GetValue lookups
                // further down.
                string logisticsNo = printData.Order["logistics_no"].ToString();
                string rawData = (string)orderData["raw_data"];
                var appkey = orderData["appkey"].ToString();
                var secret = orderData["secret"].ToString();

                Dictionary<string, object> docData = new Dictionary<string, object>();
                string transactionRequestTaskId = Guid.NewGuid().ToString("N");
                docData.Add("logisticsNo", logisticsNo);
                docData.Add("requestId", transactionRequestId);
                docData.Add("taskId", transactionRequestTaskId);
                docData.Add("printName", printName);
                docData.Add("mxEctData", rawData);
                docData.Add("templateUrl", template.TemplateUrl);
                // Custom content is added only when the template has a custom area URL and at
                // least one custom field; otherwise docData has no customData key at all.
                if (!template.CustomAreaUrl.IsNullOrEmpty() && template.CustomFields != null 
                    && template.CustomFields.Length > 0) {

                    List<Dictionary<string, object>> customDataList = new List<Dictionary<string, object>>();

                    Dictionary<string, object> customData = new Dictionary<string, object>();
                    //专业物流模板
                    if (template.frem != 0) {
                        // A nonzero frem hands the custom values to the inherited BuildCustomData,
                        // which reads the details table.
                        customData = BuildCustomData(printData, template, "details");
                    }
                    //打印宝模板，特殊处理
                    else {

                        // 解决打印宝模板中自定义区定义不支持依赖系统自带字段问题
                        List<KeyValuePair<string, object>> customValueList = Enumerable.Repeat(new KeyValuePair<string, object>(), 3).ToList();
                        // The list created above holds three fixed slots: 0 for orderId, 1 for
                        // productInfo and 2 for remark, each starting as a default pair with a
                        // null key. Each field name fills its own slot whatever order CustomFields
                        // lists them in, a repeated name overwrites its slot, and unknown names
                        // are ignored. customFlag selects the simple goods text when
                        // SimpleGoodsFields has visible characters.
                        var customFlag = !string.IsNullOrWhiteSpace(template.SimpleGoodsFields);
                        template.CustomFields.ForEach(it => {
                            switch (it) {
                                case "_data.tid":
                                    customValueList[0] = new KeyValuePair<string, object>("orderId", orderData["src_tids"]);
                                    break;
                                case "_data.goods.detail[i].akc_item":

                                    if (customFlag) {
                                        Dictionary<string, object> simpleGoodsInfo = new Dictionary<string, object>();
                                        // CalcSimpleGoodsDetails writes into the dictionary passed
                                        // in, and its simple_goods_detail_list entry is cast to
                                        // string as the product text; the details table is read
                                        // here with the indexer.
                                        CalcSimpleGoodsDetails(template, printData.Tables["details"], simpleGoodsInfo);
                                        customValueList[1] = new KeyValuePair<string, object>("productInfo", (string)simpleGoodsInfo["simple_goods_detail_list"]);
                                    }
                                    else {
                                        List<string> productInfoList = new List<string>();
                                        // In this branch a missing details table falls back to an
                                        // empty list, which gives an empty productInfo string
                                        // rather than an error.
                                        IList<IDictionary<string, object>> productInfoDataList = printData.Tables.GetValue("details", new List<IDictionary<string, object>>());
                                        foreach (IDictionary<string, object> productInfo in productInfoDataList) {
                                            var goodsName = productInfo.GetValue("goods_name", string.Empty).ToString();
                                            var specName = productInfo.GetValue("spec_name", string.Empty).ToString();
                                            var num = productInfo.GetValue("num", "0").ToString();
                                            // Each line is name/spec/count, with empty text or 0
                                            // for absent fields. For example, goods_name Tea,
                                            // spec_name 500g and num 2 give Tea/500g/2, and two
                                            // rows are joined as Tea/500g/2<br />Cup/Blue/1.
                                            productInfoList.Add(goodsName + "/" + specName + "/" + num);
                                        }
                                        customValueList[1] = new KeyValuePair<string, object>("productInfo", string.Join("<br />", productInfoList));
                                    }
                                    break;
                                case "_data.akc_buyer_message":
                                    // The remark slot is filled only for a non-empty buyer
                                    // message; a missing key reads as empty text, so the slot
                                    // keeps its null key and is skipped later.
                                    if (!orderData.GetValue("buyer_message", string.Empty).ToString().IsNullOrEmpty()) {
                                        customValueList[2] = new KeyValuePair<string, object>("remark", orderData["buyer_message"]);
                                    }
                                    break;
                            }
                        });
                        // Only filled slots have a non-empty key, so the output keeps the slot
                        // order orderId, productInfo, remark and leaves out the slots that were
                        // never set.
                        customValueList.ForEach(it => {
                            if (!string.IsNullOrEmpty(it.Key)) {
                                customData.Add(it.Key, it.Value);
                            }
                        });
                    }



                    // The custom area is sent as a one-element list that pairs the custom template
                    // URL with the values built above.
                    Dictionary<string, object> customContent = new Dictionary<string, object>() {
                        { "customTemplateUrl", template.CustomAreaUrl },
                        { "data", customData }
                    };
                    customDataList.Add(customContent);

                    docData.Add("customData", customDataList);
                }
                if (!orderData.GetValue("common_address_data", string.Empty).ToString().IsNullOrEmpty()) {
                    // The common address JSON text is parsed and sent as a one-element senderInfo
                    // list; the key is left out when the address is absent or empty.
                    docData.Add("senderInfo", new List<object> { fastJSON.JSON.Parse(orderData["common_address_data"].ToString()) });
                }
                string accessToken = orderData["session"].ToString();

                
                String methodName = "mengxiang.logistics.lews.getPrintInfoPdf";
                // Subtracting the epoch, converted to local time, from the local clock gives the
                // time elapsed since the epoch. The cast of TotalSeconds to Int64 drops the
                // fraction, so despite its name this variable holds whole seconds.
                Int64 milliseconds = (Int64)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 01, 01))).TotalSeconds;
                // The signed body is the JSON of docData as it stands at this point, so every
                // field meant to be signed must be added before this call. The task id doubles as
                // the nonce, and the version is fixed at 1.0.
                string sign = GenerateSignature(appkey, secret, transactionRequestTaskId, "1.0", milliseconds, methodName, accessToken, CommonUtil.JSON.Stringify(docData));
                // The query string carries the signature and every signed value except the secret
                // and the body; its keys appear in a different order from the signed text.
                string sysParams = String.Format("appid={0}&sign={1}&format={2}&interfaceName={3}&accessToken={4}&version={5}&noncestr={6}&timestamp={7}", appkey, sign, "json", methodName, accessToken, "1.0", transactionRequestTaskId, milliseconds);

                // params is added after signing, so it is not part of the signed body.
                docData.Add("params", sysParams);

                printDocuments.Add(docData);
            }
        }
        /// <summary>
        /// Builds the text to hash by joining the fields as key=value pairs with &amp;, in fixed
        /// alphabetical key order. The secret goes in as appsecret and the JSON body as body, and
        /// the method returns the SHA-1 string from CommonUtil. For example, appid A, accessToken
        /// T, nonce N and timestamp 1234 give
        /// accessToken=T&amp;appid=A&amp;appsecret=…&amp;body=…&amp;format=json&amp;interfaceName=…&amp;noncestr=N&amp;timestamp=1234&amp;version=1.0.
        /// Values are not escaped, so an &amp; inside a value becomes part of the hashed text as it
        /// is.
        /// </summary>
        private string GenerateSignature(string appId, String appSecret, string noncestr,
            String version, Int64 timestamp, string methodName, String accessToken, String postParams) {
            var sb = "accessToken=" + accessToken + "&appid=" + appId + "&appsecret=" + appSecret + "&body=" + postParams
                    + "&format=json&interfaceName=" + methodName + "&noncestr=" + noncestr
                    + "&timestamp=" + timestamp + "&version=" + version;
            return CommonUtil.Utils.SHA1String(sb);
        }


        public override void BuildRequest() {
            // Stores a reference to printDocuments under documents, so the request carries
            // whatever BuildDocuments has added.
            request = new Dictionary<string, object> {//打印宝
                {"esubrc","SendPdfToPrintes" },
                {"documents",printDocuments},
            };
        }

        /// <summary>
        /// Unlike BuildDocuments, this method assigns request itself and returns it, so
        /// BuildRequest is not needed on this path.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            List<object> documents = new List<object>();
            ExternalTemplate template = externalPrintInfo.ExternalTemplate;
            List<Dictionary<string, object>> waybillList = new List<Dictionary<string, object>>();
            string transactionRequestId = Guid.NewGuid().ToString("N");
            foreach (PrintData printData in printDataList) {
                IDictionary<string, object> orderData = printData.Order;
                List<object> contents = new List<object>();
                object rawData = orderData["raw_data"];
                // FillInEncryptedZone gets the address JSON, the raw data and the template URL.
                // Its returned dictionary becomes the document's first content and later receives
                // the docData fields.
                Dictionary<string, object> contentInfo = ExternalPrintUtils.FillInEncryptedZone((string)orderData["common_address_json"], rawData, template.TemplateUrl);
                string logisticsNo = printData.Order["logistics_no"].ToString();
                string mxEctData = (string)rawData;
                var appId = orderData["appkey"].ToString();
                var appSecret = orderData["secret"].ToString();

                Dictionary<string, object> docData = new Dictionary<string, object>();
                string transactionRequestTaskId = Guid.NewGuid().ToString("N");
                docData.Add("logisticsNo", logisticsNo);
                docData.Add("requestId", transactionRequestId);
                docData.Add("taskId", transactionRequestTaskId);
                docData.Add("printName", externalPrintInfo.PrinterName);
                docData.Add("mxEctData", mxEctData);
                docData.Add("templateUrl", template.TemplateUrl);

                // customContent stays null unless the custom area condition holds; when set, it is
                // added as a second content after contentInfo.
                Dictionary<string, object> customContent = null;
                if (!template.CustomAreaUrl.IsNullOrEmpty() && template.CustomFields != null
                    && template.CustomFields.Length > 0) {
                    Dictionary<string, object> customData = new Dictionary<string, object>();

                    //专业物流模板
                    if (template.frem != 0) {
                        // With a nonzero frem, the custom content comes from
                        // FillInNotEncryptedZone and customData stays empty, so the customData
                        // entry added below carries an empty data dictionary.
                        customContent = ExternalPrintUtils.FillInNotEncryptedZone(template, printData);
                    }
                    //打印宝模板，特殊处理
                    else {

                        // 解决打印宝模板中自定义区定义不支持依赖系统自带字段问题
                        List<KeyValuePair<string, object>> customValueList = Enumerable.Repeat(new KeyValuePair<string, object>(), 3).ToList();
                        var customFlag = !string.IsNullOrWhiteSpace(template.SimpleGoodsFields);
                        template.CustomFields.ForEach(it => {
                            switch (it) {
                                case "_data.tid":
                                    customValueList[0] = new KeyValuePair<string, object>("orderId", orderData["src_tids"]);
                                    break;
                                case "_data.goods.detail[i].akc_item":

                                    if (customFlag) {
                                        Dictionary<string, object> simpleGoodsInfo = new Dictionary<string, object>();
                                        CalcSimpleGoodsDetails(template, printData.Tables["details"], simpleGoodsInfo);
                                        customValueList[1] = new KeyValuePair<string, object>("productInfo", (string)simpleGoodsInfo["simple_goods_detail_list"]);
                                    }
                                    else {
                                        List<string> productInfoList = new List<string>();
                                        IList<IDictionary<string, object>> productInfoDataList = printData.Tables.GetValue("details", new List<IDictionary<string, object>>());
                                        foreach (IDictionary<string, object> productInfo in productInfoDataList) {
                                            var goodsName = productInfo.GetValue("goods_name", string.Empty).ToString();
                                            var specName = productInfo.GetValue("spec_name", string.Empty).ToString();
                                            var num = productInfo.GetValue("num", "0").ToString();
                                            productInfoList.Add(goodsName + "/" + specName + "/" + num);
                                        }
                                        customValueList[1] = new KeyValuePair<string, object>("productInfo", string.Join("<br />", productInfoList));
                                    }
                                    break;
                                case "_data.akc_buyer_message":
                                    if (!orderData.GetValue("buyer_message", string.Empty).ToString().IsNullOrEmpty()) {
                                        customValueList[2] = new KeyValuePair<string, object>("remark", orderData["buyer_message"]);
                                    }
                                    break;
                            }
                        });
                        customValueList.ForEach(it => {
                            if (!string.IsNullOrEmpty(it.Key)) {
                                customData.Add(it.Key, it.Value);
                            }
                        });

                        // The same values end up in two places: as a content under the key
                        // templateURL, and inside docData's customData list under the key
                        // customTemplateUrl.
                        customContent = new Dictionary<string, object>() {
                        { "templateURL", template.CustomAreaUrl },
                        { "data", customData }
                        };
                    }

                    List<Dictionary<string, object>> customDataList = new List<Dictionary<string, object>>();
                    Dictionary<string, object> customDataModel = new Dictionary<string, object>() {
                        { "customTemplateUrl", template.CustomAreaUrl },
                        { "data", customData }
                    };
                    customDataList.Add(customDataModel);

                    docData.Add("customData", customDataList);
                }

                if (!orderData.GetValue("common_address_data", string.Empty).ToString().IsNullOrEmpty()) {
                    docData.Add("senderInfo", new List<object> { fastJSON.JSON.Parse(orderData["common_address_data"].ToString()) });
                }
                string accessToken = orderData["session"].ToString();
                String methodName = "mengxiang.logistics.lews.getPrintInfoPdf";
                Int64 milliseconds = (Int64)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 01, 01))).TotalSeconds;
                string sign = GenerateSignature(appId, appSecret, transactionRequestTaskId, "1.0", milliseconds, methodName, accessToken, CommonUtil.JSON.Stringify(docData));
                string procParams = String.Format("appid={0}&sign={1}&format={2}&interfaceName={3}&accessToken={4}&version={5}&noncestr={6}&timestamp={7}", appId, sign, "json", methodName, accessToken, "1.0", transactionRequestTaskId, milliseconds);
                docData.Add("params", procParams);

                //乐快印 docData中参数需要放到printContent层
                docData.ForEach(it => {
                    // When docData is merged into contentInfo, keys that contentInfo already has
                    // are skipped, so on a clash the encrypted-zone value wins.
                    if (!contentInfo.ContainsKey(it.Key)) {
                        contentInfo.Add(it.Key, it.Value);
                    }
                });
                contents.Add(contentInfo);
                if (customContent != null) {
                    contents.Add(customContent);
                }

                // The same waybillList is passed to every FillInDocument call and then to
                // FillInExtraData, which builds extra_data from it after the loop.
                Dictionary<string, object> docInfo = ExternalPrintUtils.FillInDocument(orderData, template, contents, waybillList);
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
