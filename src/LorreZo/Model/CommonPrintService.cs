/*
 * Builds print-task payloads for several external waybill printing platforms, one
 * CommonRequestBuilder subclass per platform, all reading the same ExternalPrintInfo. Most
 * builders follow a two-step flow. BuildDocuments turns each PrintData order into a document and
 * appends it to the inherited printDocuments list. BuildRequest then wraps those documents, or
 * builds its own payload, into the inherited request field. Builders whose BuildDocuments is empty
 * do all their work in BuildRequest. UnifiedNorviToRequestDataFormat is a second path that
 * assembles "documents" plus "extra_data" through ExternalPrintUtils. Several builders add
 * signatures: an MD5 over credentials taken from the order fields, with timestamps taken from the
 * local clock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CommonUtil;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Model {
    /// <summary>
    /// Produces one document per order, holding a single content entry that carries the order's
    /// appkey, secret and session together with the template id and waybill code, for an
    /// "addPrintTask" call.
    /// </summary>
    public class YunJiRequestBuilder : CommonRequestBuilder {
        public YunJiRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) {
        }

        /// <summary>
        /// Reads appkey, secret and session through the indexer, so each order must contain those
        /// keys. A missing logistics_no falls back to an empty waybill code.
        /// </summary>
        public override void BuildDocuments() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;

            foreach (var item in printDataList) {
                var waybillInfo = item.Order;
                var contentList = new List<object>();

                string appKey = waybillInfo["appkey"].ToString();
                string secret = waybillInfo["secret"].ToString();
                string session = waybillInfo["session"].ToString();
                string waybillCode = waybillInfo.GetValue("logistics_no", string.Empty).ToString();

                //自定义区数据
                var customData = BuildCustomData(item, currentTemplate, "details");
                // When BuildCustomData returns null, the document is still appended, but with an
                // empty contents list. For example, three orders where the second has no custom
                // data give three documents, the middle one with no contents.
                if (customData != null) {
                    // Each content gets a fresh 32-character hex task code, because the "N" format
                    // drops the hyphens, so no two contents share one.
                    string taskCode = Guid.NewGuid().ToString("N");
                    contentList.Add(new Dictionary<string, object> {
                        {"session", session},
                        {"secret", secret},
                        {"appKey", appKey},
                        {"taskCode", taskCode},
                        {"templateId", currentTemplate.TemplateId},
                        {"waybillCode", waybillCode},
                        {"customs", customData}
                    });
                }

                printDocuments.Add(new Dictionary<string, object> {
                    { "contents", contentList}
                });
            }
        }

        /// <summary>
        /// Must run after BuildDocuments, since it only reads printDocuments. Each document becomes
        /// one params entry that starts with the printer name and IsEncrypted=true. Its contents
        /// are then handed to the Append extension one by one.
        /// </summary>
        public override void BuildRequest() {
            var paramsList = new List<object>();
            foreach (var item in printDocuments) {
                var reqParams = new Dictionary<string, object> {
                    { "printerName", externalPrintInfo.PrinterName },
                    { "IsEncrypted", true }
                };

                // The cast matches what BuildDocuments stores under "contents". A document built
                // any other way would fail the cast here.
                var contentList = (IList<object>)item["contents"];
                foreach (var contents in contentList) {
                    reqParams.Append((IDictionary<string, object>)contents);
                }

                paramsList.Add(reqParams);
            }

            request = new Dictionary<string, object> {
                { "method", "addPrintTask"},
                { "params",  paramsList}
            };
        }
    }

    /// <summary>
    /// Keeps BuildDocuments empty. BuildRequest builds everything directly from the print data into
    /// one request keyed by the task id.
    /// </summary>
    public class JdRequestBuilder : CommonRequestBuilder {
        public JdRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) {
        }

        public override void BuildDocuments() {
        }

        /// <summary>
        /// Collects two lists in the same order as LogisticsPrintDataList: raw_data strings and
        /// per-order custom data. The n-th raw data and the n-th custom data therefore belong to
        /// the same order.
        /// </summary>
        public override void BuildRequest() {
            var printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;
            // Preview mode sends the literal "PRE_View" as the order type; otherwise the order
            // type is "PRINT".
            string orderType = externalPrintInfo.Preview ? "PRE_View" : "PRINT";

            var rawDataList = new List<string>();
            var customDataList = new List<Dictionary<string, object>>();

            foreach (var item in printDataList) {
                var waybillInfo = item.Order;
                string rawData = (string)waybillInfo["raw_data"];
                rawDataList.Add(rawData);

                //自定义区
                var customData = BuildCustomData(item, currentTemplate, "details");
                // Sender address JSON is decoded and stored under addData only when present. The
                // indexer write replaces any existing addData entry instead of throwing.
                if (!string.IsNullOrEmpty((string)waybillInfo["common_address_data"])) { //发件人地址数据
                    customData["addData"] = JSON.Decode((string)waybillInfo["common_address_data"]);
                }
                customData.Add("sid", waybillInfo.GetValue("sid", string.Empty).ToString());
                customData.Add("waybillNo", waybillInfo.GetValue("logistics_no", string.Empty).ToString());//物流单号
                customData.Add("orderNo", waybillInfo.GetValue("stockout_no", string.Empty).ToString());//系统订单号
                // Same test as string.IsNullOrEmpty: a paged template URL is added only when it is
                // non-empty.
                if (currentTemplate.PageUrl != null && currentTemplate.PageUrl != string.Empty) {
                    customData.Add("pagedTemplateUrl", currentTemplate.PageUrl);
                }
                customDataList.Add(customData);
            }

            var parameters = new Dictionary<string, object> {
                {"printName",externalPrintInfo.PrinterName},
                {"tempUrl",currentTemplate.TemplateUrl},
                {"printData",rawDataList}
            };

            // Only a null custom-area URL is skipped here; an empty string is still sent as
            // customTempUrl.
            if (currentTemplate.CustomAreaUrl != null) {
                parameters.Add("customTempUrl", currentTemplate.CustomAreaUrl);
            }

            parameters.Add("customData", customDataList);

            request = new Dictionary<string, object> {
                { "orderType", orderType},
                { "key", externalPrintInfo.TaskId},
                { "parameters", parameters}
            };
        }

        /// <summary>
        /// Builds the platform-neutral format. Each order gets an encrypted zone from its address
        /// JSON, raw data and template URL, plus an optional custom zone. Both zones go into one
        /// document. The same printExtList is passed to every FillInDocument call and finally to
        /// FillInExtraData, which fills "extra_data".
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;

            var docsList = new List<object>();
            var printExtList = new List<Dictionary<string, object>>();
            foreach (var item in printDataList) {
                var waybillInfo = item.Order;
                var zones = new List<object>();
                //加密区
                var encryptedZone = ExternalPrintUtils.FillInEncryptedZone(
                    (string)waybillInfo["common_address_json"], 
                    (string)waybillInfo["raw_data"], 
                    currentTemplate.TemplateUrl);
                //自定义区
                var customZone = ExternalPrintUtils.FillInNotEncryptedZone(currentTemplate, item);
                zones.Add(encryptedZone);
                // The encrypted zone is always first in the zone list; the custom zone follows
                // only when FillInNotEncryptedZone returns a value.
                if (customZone != null) {
                    zones.Add(customZone);
                }
                //文档
                var printDoc = ExternalPrintUtils.FillInDocument(waybillInfo, currentTemplate, zones, printExtList, null);
                docsList.Add(printDoc);
            }

            request = new Dictionary<string, object> {
                { "documents", docsList},
                { "extra_data", ExternalPrintUtils.FillInExtraData(externalPrintInfo,printExtList)}
            };

            return request;
        }
    }

    /// <summary>
    /// Builds documents whose encrypted zone carries a signed query string for the
    /// logistics.getShopKey call. The order's own signature and raw_data are sent next to it.
    /// BuildExtRequestData separately exposes the template's preview URL under preview_url.
    /// </summary>
    public class DouYinRequestBuilder : CommonRequestBuilder {
        public static readonly string PreviewUrl = "preview_url";

        public DouYinRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) {
        }

        /// <summary>
        /// Each document gets a fresh documentID and a contents list. The encrypted zone is always
        /// first; a custom-area zone is added only when CustomAreaUrl is non-empty.
        /// </summary>
        public override void BuildDocuments() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;

            foreach (var item in printDataList) {
                var waybillInfo = item.Order;
                var contentList = new List<object>();

                //随行单参数加密区
                {
                    string appKey = waybillInfo["appkey"].ToString();
                    string secret = waybillInfo["secret"].ToString();
                    string session = waybillInfo["session"].ToString();
                    // One timestamp is taken per order and reused for both the signature and the
                    // timestamp= parameter. Reading the clock twice could produce two different
                    // seconds, and the query would then not match its sign.
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    Dictionary<string, object> sign = new Dictionary<string, object> {
                        {"app_key",appKey },
                        {"method","logistics.getShopKey" },
                        {"param_json","{}" },
                        {"timestamp",timestamp }
                    };
                    // The signed fields are app_key, method, param_json and timestamp only.
                    // access_token and v=2 appear in the query string below but are not part of
                    // the key/value section of the sign.
                    string signStr = FxgRightSign(sign, secret);
                    string param = "access_token=" + session
                      + "&app_key=" + appKey
                      + "&method=logistics.getShopKey"
                      + "&param_json={}"
                      + "&sign=" + signStr
                      + "&timestamp=" + timestamp
                      + "&v=2";

                    var encryptedZone = new Dictionary<string, object> {
                        { "templateURL", currentTemplate.TemplateUrl},
                        { "params", param},
                        { "signature", waybillInfo["signa_ture"].ToString()},
                        { "encryptedData", waybillInfo["raw_data"].ToString()}
                    };

                    if (!string.IsNullOrEmpty((string)waybillInfo["common_address_data"])) { //发件人地址数据
                        encryptedZone.Add("addData", JSON.Decode((string)waybillInfo["common_address_data"]));
                    }
                    contentList.Add(encryptedZone);
                }

                //自定义区
                if (!string.IsNullOrEmpty(currentTemplate.CustomAreaUrl)) {
                    var customData = BuildCustomData(item, currentTemplate, "details");
                    // The custom zone's template URL is the custom-area URL, and its data comes
                    // from the order's "details" custom data.
                    contentList.Add(new Dictionary<string, object> {
                        { "templateURL", currentTemplate.CustomAreaUrl},
                        { "data", customData}
                    });
                }

                //内容
                var content = new Dictionary<string, object> {
                    {"documentID", Guid.NewGuid().ToString("N") },
                    { "sid", waybillInfo.GetValue("sid", string.Empty).ToString()},
                    { "waybillNo", waybillInfo.GetValue("logistics_no", string.Empty).ToString()},//物流单号
                    { "orderNo", waybillInfo.GetValue("stockout_no", string.Empty).ToString()},//系统订单号
                    { "contents", contentList}
                };
                if (currentTemplate.PageUrl != null && currentTemplate.PageUrl != string.Empty) {
                    content.Add("pagedTemplateUrl", currentTemplate.PageUrl);
                }
                printDocuments.Add(content);
            }
        }

        /// <summary>
        /// Adds the template's PerviewUrl under the PreviewUrl key.
        /// </summary>
        public override void BuildExtRequestData() {
            extRequestData.Add(PreviewUrl, externalPrintInfo.ExternalTemplate.PerviewUrl);
        }

        private string FxgRightSign(Dictionary<string, object> sign, string secret) {
            string key = secret;
            StringBuilder sb = new StringBuilder();
            sb.Append(key);
            foreach (var item in sign) {
                // Entries with an empty key add nothing, neither key nor value, to the sign
                // string.
                if (string.IsNullOrEmpty(item.Key))
                    continue;
                sb.Append(item.Key);
                sb.Append(item.Value);
            }
            sb.Append("v2");
            sb.Append(key);
            return Utils.MD5String(sb.ToString()
                .Replace("&", "\\u0026")
                .Replace("<", "\\u003c")
                .Replace(">", "\\u003e"));
        }

        /// <summary>
        /// Same signed getShopKey query as BuildDocuments, but placed into the ExternalPrintUtils
        /// encrypted zone as "params", alongside the order's "signa_ture" value. Documents and
        /// extra data are then assembled through the shared printExtList.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            var docsList = new List<object>();
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;
            var printExtList = new List<Dictionary<string, object>>();
            foreach (var item in printDataList) {
                var waybillInfo = item.Order;

                string appKey = waybillInfo["appkey"].ToString();
                string secret = waybillInfo["secret"].ToString();
                string session = waybillInfo["session"].ToString();
                string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                Dictionary<string, object> sign = new Dictionary<string, object> {
                        {"app_key",appKey },
                        {"method","logistics.getShopKey" },
                        {"param_json","{}" },
                        {"timestamp",timestamp }
                    };
                string signStr = FxgRightSign(sign, secret);
                //随心配polyToken串
                string uniParams = "access_token=" + session
                  + "&app_key=" + appKey
                  + "&method=logistics.getShopKey"
                  + "&param_json={}"
                  + "&sign=" + signStr
                  + "&timestamp=" + timestamp
                  + "&v=2";
                //加密区
                var encryptedZone = ExternalPrintUtils.FillInEncryptedZone(
                    (string)waybillInfo["common_address_json"],
                    (string)waybillInfo["raw_data"],
                    currentTemplate.TemplateUrl);
                // These keys are added after FillInEncryptedZone, so that helper must not already
                // have set signature or params.
                encryptedZone.Add("signature", waybillInfo["signa_ture"].ToString());
                encryptedZone.Add("params", uniParams);
                var zones = new List<object> { encryptedZone };

                //非加密区
                var customZone = ExternalPrintUtils.FillInNotEncryptedZone(currentTemplate, item);
                if (customZone != null) {
                    zones.Add(customZone);
                }

                //文档
                var printDoc = ExternalPrintUtils.FillInDocument(waybillInfo, currentTemplate, zones, printExtList, null);
                docsList.Add(printDoc);
            }

            request = new Dictionary<string, object> {
                { "documents", docsList},
                { "extra_data", ExternalPrintUtils.FillInExtraData(externalPrintInfo,printExtList)}
            };

            return request;
        }
    }

    /// <summary>
    /// Builds documents whose encrypted zone carries raw_data, signature, key, the template URL and
    /// a fixed secret-version tag. Each document also carries the waybill number a second time as
    /// waybillCode and ksOrderFlag=true. BuildRequest extends the base request with paging counts.
    /// </summary>
    public class KuaiShouRequestBuilder : CommonRequestBuilder {
        public KuaiShouRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) {
        }

        public override void BuildDocuments() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;

            foreach (var item in printDataList) {
                var waybillInfo = item.Order;

                // The direct casts to string mean these fields must be strings or null; any other
                // stored type throws InvalidCastException.
                var encryptedZone = new Dictionary<string, object> {
                    { "encryptedData", (string)waybillInfo["raw_data"]},
                    { "signature", (string)waybillInfo["signature"]},
                    { "key", (string)waybillInfo["key"]},
                    { "templateURL", currentTemplate.TemplateUrl},
                    { "ver", "waybill_print_secret_version_1"}
                };
                if (!string.IsNullOrEmpty((string)waybillInfo["common_address_data"])) { //发件人地址数据
                    encryptedZone.Add("addData", JSON.Decode((string)waybillInfo["common_address_data"]));
                }
                // The encrypted zone always comes first. The custom-area zone is added only for a
                // non-empty CustomAreaUrl, and it puts its data under "customData" rather than
                // "data".
                var contentList = new List<object> {
                    { encryptedZone}
                };

                //自定义区
                if (!string.IsNullOrEmpty(currentTemplate.CustomAreaUrl)) {
                    var customData = BuildCustomData(item, currentTemplate, "details");
                    contentList.Add(new Dictionary<string, object> {
                        { "templateURL", currentTemplate.CustomAreaUrl},
                        { "customData", customData}
                    });
                }

                // waybillNo and waybillCode both come from logistics_no, so they always carry the
                // same value.
                var content = new Dictionary<string, object>
                {
                    {"documentID", Guid.NewGuid().ToString("N") },
                    { "sid", waybillInfo.GetValue("sid", string.Empty).ToString()},
                    { "waybillNo", waybillInfo.GetValue("logistics_no", string.Empty).ToString()},//物流单号
                    { "orderNo", waybillInfo.GetValue("stockout_no", string.Empty).ToString()},//系统订单号
                    { "waybillCode", waybillInfo.GetValue("logistics_no", string.Empty).ToString()},
                    { "ksOrderFlag", true},
                    { "contents", contentList}
                };
                if (currentTemplate.PageUrl != null && currentTemplate.PageUrl != string.Empty) {
                    content.Add("pagedTemplateUrl", currentTemplate.PageUrl);
                }
                printDocuments.Add(content);
            }
        }

        /// <summary>
        /// Relies on base.BuildRequest having put a Dictionary&lt;string, object&gt; under
        /// request["task"]; otherwise the casts below fail. The counts are added only when
        /// PrintSize is positive. For example, StartCount 5 and PrintSize 20 add
        /// firstDocumentNumber=5 and totalDocumentCount=20.
        /// </summary>
        public override void BuildRequest() {
            base.BuildRequest();
            if (externalPrintInfo.PrintSize > 0) {
                ((Dictionary<string, object>)request["task"]).Add("firstDocumentNumber", externalPrintInfo.StartCount);
                ((Dictionary<string, object>)request["task"]).Add("totalDocumentCount", externalPrintInfo.PrintSize);
            }
        }

        /// <summary>
        /// Neutral-format variant of the same documents. The encrypted zone from ExternalPrintUtils
        /// is extended with signature, key and the version tag, and the document with waybillCode
        /// and ksOrderFlag.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            var docsList = new List<object>();
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;
            var printExtList = new List<Dictionary<string, object>>();
            foreach (var item in printDataList) {
                var waybillInfo = item.Order;
                //加密区
                var encryptedZone = ExternalPrintUtils.FillInEncryptedZone(
                    (string)waybillInfo["common_address_json"],
                    (string)waybillInfo["raw_data"],
                    currentTemplate.TemplateUrl);
                encryptedZone.Add("signature", (string)waybillInfo["signature"]);
                encryptedZone.Add("key", (string)waybillInfo["key"]);
                encryptedZone.Add("ver", "waybill_print_secret_version_1");
                var zones = new List<object> { encryptedZone };

                //非加密区
                var customZone = ExternalPrintUtils.FillInNotEncryptedZone(currentTemplate, item);
                if (customZone != null) {
                    zones.Add(customZone);
                }

                //文档
                var printDoc = ExternalPrintUtils.FillInDocument(waybillInfo, currentTemplate, zones, printExtList, null);
                printDoc.Add("waybillCode", waybillInfo.GetValue("logistics_no", string.Empty).ToString());
                printDoc.Add("ksOrderFlag", true);
                docsList.Add(printDoc);
            }

            request = new Dictionary<string, object> {
                { "documents", docsList},
                { "extra_data", ExternalPrintUtils.FillInExtraData(externalPrintInfo,printExtList)}
            };

            return request;
        }
    }

    /// <summary>
    /// Builds the whole print command in BuildRequest, with one document per order, and leaves
    /// BuildDocuments empty. BuildExtRequestData produces a signed url_ext string.
    /// UnifiedNorviToRequestDataFormat and GetTagRequestData return stored fields as they stand.
    /// </summary>
    public class MeiTuanRequestBuilder : CommonRequestBuilder {
        public static readonly string MtWssUrlExtKey = "url_ext";

        public MeiTuanRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) {
        }

        public override void BuildDocuments() {
        }

        /// <summary>
        /// The appkey and secret come from the first order only and sign every order's parameters;
        /// poi_id, src_tids and sender data are read per order. An empty print-data list throws on
        /// the [0] index.
        /// </summary>
        public override void BuildRequest() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;

            var waybillInfo = printDataList[0].Order;
            string appId = waybillInfo["appkey"].ToString();
            string secretKey = waybillInfo["secret"].ToString();

            int source = 1;
            // Seconds since the epoch: local now minus 1970-01-01 converted to local time,
            // truncated to int. This value is overwritten inside the loop, so each order gets its
            // own fresh timestamp.
            var timeStamp = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
            var contentList = new List<object>();

            var senderList = new List<object>(); // 自定义发件信息
            foreach (var item in printDataList) {
                // The sender and content lists are recreated for each order, so the lists declared
                // before the loop are never used for output.
                senderList = new List<dynamic>();
                contentList = new List<object>();
                timeStamp = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
                string poiId = item.Order["poi_id"].ToString();

                var paramDict = new Dictionary<string, object> {
                    {"timestamp", timeStamp },
                    {"app_id", appId },
                    {"poi_id", poiId },
                    {"source", source }
                };
                var waybillInfo1 = item.Order;
                // src_tids may hold several comma-separated ids, but only the first is sent and
                // signed. For example, "111,222" yields order_view_ids [111].
                var orderViewIds = waybillInfo1["src_tids"].ToString().Split(',');
                string orderViewId = orderViewIds[0];
                var orderViewList = new List<object> {
                    { orderViewId}
                };

                // 自定义发件人信息
                var senderDict = new Dictionary<string, object>();
                // A sender entry is attached only when the order has non-empty
                // common_address_data. In that case senders holds exactly one entry, keyed to the
                // first order view id.
                if (!string.IsNullOrEmpty((string)waybillInfo1["common_address_data"])) {
                    senderDict.Add("order_view_id", orderViewId);
                    senderDict.Add("sender", JSON.Decode((string)waybillInfo1["common_address_data"]));
                }
                if (senderDict.Count > 0) {
                    senderList.Add(senderDict);
                }

                paramDict.Add("order_view_ids", orderViewList);
                // The sig input is the endpoint URL followed by the parameters in alphabetical
                // order, with the secret appended directly after the timestamp and no separator.
                // For example, app_id 1, view id 9, poi 2, source 1 and time 100 give
                // "...batchGetInfo?app_id=1&order_view_ids=[9]&poi_id=2&source=1&timestamp=100<secret>".
                string originStr = "https://waimaiopen.meituan.com/api/v1/gw/logistics/label/inner/batchGetInfo?app_id=" + appId
                                + "&order_view_ids=[" + orderViewId + "]"
                                + "&poi_id=" + poiId
                                + "&source=" + source
                                + "&timestamp=" + timeStamp + secretKey;
                string sig = Utils.MD5String(originStr);
                paramDict.Add("sig", sig);
                if (senderList.Count > 0) {
                    paramDict.Add("senders", senderList);
                }


                var eleData = new Dictionary<string, object> {
                    { "data", paramDict },
                    { "templateURL", currentTemplate.TemplateUrl}
                };

                // Unlike the other builders, the custom area is always added, even when
                // CustomAreaUrl is null or empty.
                var customAreaData = new Dictionary<string, object>();

                //配置是否需要自定义打印区
                var customData = BuildCustomData(item, currentTemplate, "details");
                customAreaData.Add("templateURL", currentTemplate.CustomAreaUrl);
                customAreaData.Add("data", customData);

                contentList.Add(eleData);
                contentList.Add(customAreaData);
                // Each document gets a fresh documentID, thhPrintType "1", and exactly two
                // contents: the signed data zone followed by the custom area.
                var content = new Dictionary<string, object>
                {
                    {"documentID", Guid.NewGuid().ToString("N") },
                    {"thhPrintType", "1"},
                    {"contents", contentList}
                };
                if (currentTemplate.PageUrl != null && currentTemplate.PageUrl != string.Empty) {
                    content.Add("pagedTemplateUrl", currentTemplate.PageUrl);
                }
                printDocuments.Add(content);
            }
            // printDocuments is embedded in the task by reference, so anything added to that list
            // later also appears in the request.
            string requestId = Guid.NewGuid().ToString("N");
            request = new Dictionary<string, object> {
                {"cmd", "print"},
                { "requestID", requestId},
                { "version", "1.0"},
                {"task", new Dictionary<string, object> {
                        { "taskID", externalPrintInfo.TaskId},
                        { "preview", externalPrintInfo.Preview},
                        { "previewType", "image"},
                        { "printer", externalPrintInfo.PrinterName},
                        { "pluginKey", "thh_print_plugin"},
                        { "documents", printDocuments}
                    }
                }
            };
        }

        /// <summary>
        /// Signs an auth request built from the first order's appkey, poi_id and secret with the
        /// current epoch seconds. The string is the path query followed directly by the secret, as
        /// in BuildRequest. The resulting url_ext joins pluginKey, timestamp, sig, app_id and
        /// poi_id.
        /// </summary>
        public override void BuildExtRequestData() {
            var waybillInfo = externalPrintInfo.LogisticsPrintDataList[0].Order;
            var pluginKey = "thh_print_plugin";
            string appId = waybillInfo["appkey"].ToString();
            string secretKey = waybillInfo["secret"].ToString();
            string poiId = waybillInfo["poi_id"].ToString();

            var timeStamp = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
            string originStr = "https://waimaiopen.meituan.com/api/v1/gw/poi/auth?app_id=" + appId
                                + "&poi_id=" + poiId + "&timestamp=" + timeStamp + secretKey;
            string sig = Utils.MD5String(originStr);
            var url_ext = "pluginKey=" + pluginKey + "&timestamp=" + timeStamp + "&sig=" + sig + "&app_id=" + appId + "&poi_id=" + poiId;
            // url_ext替换接口
            extRequestData.Add(MtWssUrlExtKey, url_ext);
        }

        /// <summary>
        /// Returns whatever BuildRequest last stored, so BuildRequest must run first for this to
        /// carry the print command.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            return request;
        }

        /// <summary>
        /// tagInfo is not read; the inherited tagRequest is returned as is.
        /// </summary>
        public override Dictionary<string, object> GetTagRequestData(TagPrintDto tagInfo) {
            return tagRequest;
        }
    }

    /// <summary>
    /// Builds a single request with one printDatas entry per order. Sender data and storeId are
    /// taken from the first order. Templates whose id is "jitx_unified_id" switch to order_label
    /// raw data, per-order template URLs and channel 600.
    /// </summary>
    public class WeiPinHuiRequestBuilder : CommonRequestBuilder {
        public WeiPinHuiRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo) {
        }

        public override void BuildDocuments() {
        }

        public override void BuildRequest() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;
            var printParamDTO = new Dictionary<string, object>();

            var templateUrl = currentTemplate.TemplateUrl;
            printParamDTO.Add("templateUrl", templateUrl);

            // Equals is called on TemplateId, so a null template id throws here.
            bool isJitx = currentTemplate.TemplateId.Equals("jitx_unified_id");
            //各物流商打印所需print_data
            var printDatas = new List<Dictionary<string, object>>();
            foreach (var item in printDataList) {
                var waybillInfo = item.Order;
                var printData = new Dictionary<string, object>();

                var rawData = waybillInfo["raw_data"];
                // For these templates, order_label replaces raw_data as the printed data; a
                // missing order_label becomes an empty string.
                if (isJitx) {
                    rawData = waybillInfo.GetValue("order_label", string.Empty).ToString();
                }

                //自定义区
                if (!string.IsNullOrEmpty(currentTemplate.CustomAreaUrl)) {
                    var customData = BuildCustomData(item, currentTemplate, "details");
                    // In this mode no custom template URL is sent. Only goodsInfos, taken from
                    // simple_goods_detail_list, is attached, and only when that value is
                    // non-empty; otherwise the entry has no customData at all.
                    if (isJitx) {
                        rawData = waybillInfo.GetValue("order_label", string.Empty).ToString();
                        if (!customData.GetValue("simple_goods_detail_list", string.Empty).ToString().Equals(string.Empty)) {
                            printData.Add("customData", new Dictionary<string, object> {
                                {"goodsInfos",customData["simple_goods_detail_list"].ToString() }
                            });
                        }
                    } else {
                        printData.Add("templateURL", currentTemplate.CustomAreaUrl);
                        printData.Add("customData", customData);
                    }
                }

                printData.Add("printData", rawData);
                printData.Add("sid", waybillInfo.GetValue("sid", string.Empty).ToString());
                printData.Add("waybillNo", waybillInfo.GetValue("logistics_no", string.Empty).ToString());//物流单号
                printData.Add("orderNo", waybillInfo.GetValue("stockout_no", string.Empty).ToString());//系统订单号
                printDatas.Add(printData);
            }

            printParamDTO.Add("printDatas", printDatas);

            // Sender address JSON and storeId come from the first order alone, so an empty list
            // throws on the [0] index.
            if (!string.IsNullOrEmpty((string)printDataList[0].Order["common_address_data"])) { //发件人地址数据
                printParamDTO.Add("senderData", JSON.Decode((string)printDataList[0].Order["common_address_data"]));
            }

            string actionType = externalPrintInfo.Preview ? "PREVIEW" : "PRINT";
            string storeId = printDataList[0].Order["shop_account_nick"].ToString();
            var reqParam = new Dictionary<string, object> {
                {"actionType",actionType },
                {"printerName",externalPrintInfo.PrinterName},
                {"traceId",externalPrintInfo.TaskId },
                {"storeId",storeId },
                {"printParamDTO",printParamDTO },
            };

            // For these templates the channel is the string "600", and templateUrl is replaced by
            // the first order's template_url. platformTemplateUrl is added beside it.
            if (isJitx) {
                reqParam.Add("channel", "600");
                printParamDTO["templateUrl"] = printDataList[0].Order.GetValue("template_url", string.Empty).ToString();
                printParamDTO.Add("platformTemplateUrl", printDataList[0].Order.GetValue("platform_template_url", string.Empty).ToString());
            }

            request = reqParam;
        }

        /// <summary>
        /// Neutral-format variant. For jitx_unified_id templates, each order's own order_label and
        /// template_url feed its encrypted zone. Here the channel is added as the integer 600, not
        /// the string used in BuildRequest.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat() {
            List<PrintData> printDataList = externalPrintInfo.LogisticsPrintDataList;
            var docsList = new List<object>();
            ExternalTemplate currentTemplate = externalPrintInfo.ExternalTemplate;
            bool isJitx = currentTemplate.TemplateId.Equals("jitx_unified_id");
            var printExtList = new List<Dictionary<string, object>>();
            foreach (var item in printDataList) {
                var waybillInfo = item.Order;
                var rawData = (string)waybillInfo["raw_data"];
                var currentTemplateUrl = currentTemplate.TemplateUrl;
                if (isJitx) {
                    rawData = waybillInfo.GetValue("order_label", string.Empty).ToString();
                    currentTemplateUrl = waybillInfo.GetValue("template_url", string.Empty).ToString();
                }

                //加密区
                var zones = new List<object> {
                    { ExternalPrintUtils.FillInEncryptedZone(
                        (string)waybillInfo["common_address_json"],
                        rawData,
                        currentTemplateUrl)
                    }
                };

                //非加密区
                var customZone = ExternalPrintUtils.FillInNotEncryptedZone(currentTemplate, item);
                if (customZone != null) {
                    zones.Add(customZone);
                }

                //文档
                var printDoc = ExternalPrintUtils.FillInDocument(waybillInfo, currentTemplate, zones, printExtList, null);
                docsList.Add(printDoc);
            }

            // storeId is read from the first order's shop_account_nick through the indexer, so
            // that key must exist and be non-null.
            request = new Dictionary<string, object> {
                { "documents", docsList},
                { "storeId", printDataList[0].Order["shop_account_nick"].ToString()},
                { "extra_data", ExternalPrintUtils.FillInExtraData(externalPrintInfo,printExtList)}
            };
            if (isJitx)
                request.Add("channel", 600);

            return request;
        }
    }
}
