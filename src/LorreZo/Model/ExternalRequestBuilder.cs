/*
 * Builds the JSON print requests sent to external printing clients for logistics waybills, plus
 * the print-log data that goes with them. ExternalRequestBuilder only declares the steps.
 * CommonRequestBuilder holds the ExternalPrintInfo, the shared printDocuments list and the request
 * dictionary, and supplies the task envelope and the custom-area data built from template fields.
 * The two concrete builders fill documents from each order's raw_data JSON and an optional custom
 * area. In the task path, BuildDocuments and BuildRequest both run before GetRequestJson;
 * UnifiedNorviToRequestDataFormat instead replaces request with a documents plus extra_data shape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CommonUtil;
using LorreZo.Service;
using LorreZo.Control;

namespace LorreZo.Model
{
    /// <summary>
    /// 外部打印请求构建类
    /// </summary>
    public abstract class ExternalRequestBuilder
    {
        /// <summary>
        /// 构建外部打印列表
        /// </summary>
        public abstract void BuildDocuments();

        /// <summary>
        /// 构建打印请求型数据
        /// </summary>
        public abstract void BuildRequest();

        /// <summary>
        /// 构建额外的请求数据
        /// </summary>
        public abstract void BuildExtRequestData();

        /// <summary>
        /// 获取打印请求json字符串
        /// </summary>
        public abstract string GetRequestJson();

        /// <summary>
        /// 构建检查打印机登录信息的request
        /// </summary>
        public abstract void BuildLoginRequest();

        /// <summary>
        /// 获取检查打印机登录的json数据
        /// </summary>
        public abstract string GetLoginRequest(string defaultVal);

        /// <summary>
        /// 获取额外的请求数据
        /// </summary>
        public abstract Dictionary<string, object> GetExtRequestData();

        /// <summary>
        /// 统一数据格式，返回规范的数据结构
        /// </summary>
        public abstract Dictionary<string, object> UnifiedNorviToRequestDataFormat();


        /// <summary>
        /// 构建请求数据
        /// </summary>
        public abstract Dictionary<string, object> GetTagRequestData(TagPrintDto tagInfo);
    }

    /// <summary>
    /// 通用打印请求构建类
    /// </summary>
    public abstract class CommonRequestBuilder : ExternalRequestBuilder
    {
        /// <summary>
        /// printDocuments is filled by BuildDocuments, and request, built by BuildRequest or
        /// UnifiedNorviToRequestDataFormat, is what GetRequestJson serializes. loginRequest and
        /// tagRequest are not assigned in this class, so their getters give the default value and
        /// null unless a subclass sets them.
        /// </summary>
        protected readonly ExternalPrintInfo externalPrintInfo;
        protected readonly List<Dictionary<string, object>> printDocuments;
        protected Dictionary<string, object> request;
        protected Dictionary<string, object> extRequestData;
        protected Dictionary<string, object> loginRequest;
        protected Dictionary<string, object> tagRequest;

        /// <summary>
        /// extRequestData starts empty, and BuildExtRequestData here adds nothing to it.
        /// </summary>
        protected CommonRequestBuilder(ExternalPrintInfo printInfo)
        {
            externalPrintInfo = printInfo;
            extRequestData = new Dictionary<string, object>();
            printDocuments = new List<Dictionary<string, object>>();
        }

        /// <summary>
        /// Each call replaces request and draws a new requestID. documents refers to the
        /// printDocuments list itself, so documents added after this call still appear in the
        /// request.
        /// </summary>
        public override void BuildRequest()
        {
            // 生成打印数据
            string requestId = Guid.NewGuid().ToString("N");
            request = new Dictionary<string, object> {
                {"cmd", "print"},
                {"requestID", requestId},
                {"version", "1.0"},
                {"task", new Dictionary<string, object> {
                    {"taskID", externalPrintInfo.TaskId},
                    {"preview", externalPrintInfo.Preview},
                    {"printer", externalPrintInfo.PrinterName},
                    {"documents", printDocuments},
                    {"previewType", "image"}
                }}
            };
        }

        public override void BuildExtRequestData()
        {
            // 非必须
        }

        public override void BuildLoginRequest()
        {
        }

        /// <summary>
        /// Builds the task request only when none exists or it is empty; an existing request,
        /// including one in the other shape, is returned unchanged.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat()
        {
            if (request == null || request.Count == 0)
            {
                this.BuildRequest();
            }

            return request;
        }

        /// <summary>
        /// Returns defaultVal when no login request has been built, otherwise the serialized login
        /// request.
        /// </summary>
        public override string GetLoginRequest(string defaultVal)
        {
            if (loginRequest == null)
            {
                return defaultVal;
            }

            return CommonUtil.JSON.Stringify(loginRequest);
        }

        public override string GetRequestJson()
        {
            // Serializes whatever request holds, so BuildRequest or
            // UnifiedNorviToRequestDataFormat must run first.
            string printDataJson = JSON.Stringify(request);

            // 记录搜索ES日志
            string username = Session.Username();
            // Extra search logging runs only for sessions whose user name contains the given
            // support-account text, and only while the config flag open_hcjszc_record_print_log
            // (default true) is on; a null user name skips it.
            if (username != null && username.Contains("慧策技术支持") && DB.Cfg.Get("open_hcjszc_record_print_log", true))
            {
                // 获取物流单号
                StringBuilder waybillNoList = new StringBuilder();
                // Each waybill number is followed by a semicolon, for example two rows give
                // "A1;B2;". The joined numbers go with the full request JSON into one log line.
                foreach (PrintData printInfo in externalPrintInfo.LogisticsPrintDataList)
                {
                    string waybillNo = printInfo.Order.GetValue("logistics_no", string.Empty).ToString();
                    waybillNoList.Append(waybillNo + ";");
                }

                // 记录和智能搜索的ES日志
                string eslog = "print_es_log => {\"物流单号\":\"" + waybillNoList.ToString() + "\", \"打印数据\":" + printDataJson + "}";
                DB.Exec("system.Core.printLog", eslog);
            }

            return printDataJson;
        }

        public override Dictionary<string, object> GetExtRequestData()
        {
            return extRequestData;
        }

        /// <summary>
        /// Ignores tagInfo and returns tagRequest, which stays null unless a subclass sets it.
        /// </summary>
        public override Dictionary<string, object> GetTagRequestData(TagPrintDto tagInfo)
        {
            return tagRequest;
        }

        /// <summary>
        /// 构建三方模板打印的个性化区相关数据
        /// </summary>
        /// <param name="printData">打印业务源数据</param>
        /// <param name="template">打印模板</param>
        /// <param name="details">订单明细</param>
        public static Dictionary<string, object> BuildCustomData(PrintData printData, ExternalTemplate template, string details = "details")
        {
            // Returns an empty dictionary when the template has no custom area URL or no custom
            // fields. Order-level fields start with "_data." and are read from the order; detail
            // fields start with "_data.goods.detail[i]" and are filled per goods row afterwards.
            // The copy lets fields be removed without touching the template's list.
            var result = new Dictionary<string, object>();

            if (string.IsNullOrEmpty(template.CustomAreaUrl))
            {
                return result; // 非自定义区打印，无需添加自定义区数据
            }

            // 复制一份自定义字段列表
            List<string> customFields = new List<string>(template.CustomFields);

            if (customFields.Count == 0)
            {
                return result;
            }

            // 根据自定义区字段，构建发送的数据
            IDictionary<string, object> orderData = printData.Order;
            var needBuildDetails = false; // 是否需要构建明细

            // Walks backward so that RemoveAt(i) does not shift entries still to be visited. A
            // field is removed only after a value was stored. Fields skipped by continue,
            // including every detail field, stay in customFields for the goods loop below.
            for (int i = customFields.Count - 1; i >= 0; i --)
            {
                var cf = customFields[i];

                if (!cf.StartsWith("_data.") || cf.StartsWith("_data.goods.detail[i]"))
                {
                    // 明细商品变量
                    if (!needBuildDetails && cf.StartsWith("_data.goods.detail[i]"))
                    {
                        needBuildDetails = true;
                    }

                    continue;
                }

                // Drops the 6-character "_data." prefix, for example "_data.receiver_name" gives
                // "receiver_name".
                string field = cf.Substring(6);

                // 如果缺少订单字段定义，则忽略掉
                string newField = field;
                // The lookup name can differ from the stored key. A field listed in
                // OrderFieldFromV2 is mapped through it. Otherwise, for a field such as "x_y"
                // whose last part "_y" is in OrderFieldSuffix, the lookup uses "x". The result is
                // still keyed by the full field.
                int suffixPos = field.LastIndexOf('_');
                if (ExternalTemplate.OrderFieldFromV2.ContainsKey(field))
                {
                    newField = ExternalTemplate.OrderFieldFromV2[field];
                }
                else if (suffixPos != -1 && ExternalTemplate.OrderFieldSuffix.Contains(field.Substring(suffixPos)))
                {
                    newField = field.Substring(0, suffixPos);
                }

                switch (field)
                {
                    // This value is computed from the details table, not read from the order;
                    // without that table the field is skipped and stays in the list.
                    case "simple_goods_detail_list":
                        if (!printData.Tables.ContainsKey(details))
                        {
                            continue;
                        }
                        CalcSimpleGoodsDetails(template, printData.Tables[details], result);
                        break;
                    default:
                        // Order fields missing from the order are skipped, so their keys are
                        // absent from the result rather than empty.
                        if (!orderData.ContainsKey(newField)) continue;
                        result[field] = TryTransformField(orderData, newField);
                        break;
                }

                // 删除已添加的自定义字段
                customFields.RemoveAt(i);
            }

            // 构建明细商品
            var goodsData = printData.Tables;
            var detailsDataList = goodsData.GetValue(details, null);
            // Detail data is built only when at least one detail field was seen; a missing details
            // table then counts as no goods rows.
            if (!needBuildDetails) // 不需要构建明细商品
            {
                return result;
            }
            detailsDataList = detailsDataList ?? new List<IDictionary<string, object>>();

            var goodsDetails = new List<Dictionary<string, object>>();

            foreach (var goodsRow in detailsDataList)
            {
                var goodItem = new Dictionary<string, object>();
                foreach (var cf in customFields)
                {
                    if (!cf.StartsWith("_data.goods.detail[i]"))
                    {
                        continue;
                    }
                    // Skips the 22-character "_data.goods.detail[i]." prefix, for example
                    // "_data.goods.detail[i].num" gives "num". GoodsFieldFromV2 may map that name
                    // to another row key, but the item keeps the short name.
                    var field = cf.Substring(22);
                    var transField = field;
                    if (ExternalTemplate.GoodsFieldFromV2.ContainsKey(field))
                    {
                        transField = ExternalTemplate.GoodsFieldFromV2[field];
                    }

                    if (!goodsRow.ContainsKey(transField))
                    {
                        continue;
                    }
                    goodItem[field] = TryTransformField(goodsRow, transField, "details");
                }
                // A row that yields no value for any field ends the loop, so later rows are
                // dropped as well.
                if (goodItem.Count == 0)
                {
                    break;
                }
                goodsDetails.Add(goodItem);
            }

            // The goods key is added when rows were built or when the template's frem is 1, which
            // gives an empty goods entry for orders without rows. The two template types named in
            // the check take the list directly under goods; the others nest it as goods.detail.
            if (goodsDetails.Count > 0 || template.frem == 1) // 存在明细商品，则添加自定义区中
            {
                // 预售,定金或者尾款 goods['detail'] => goods
                if (template.TemplateType == PrintTemplateType.JD || template.TemplateType == PrintTemplateType.WXVIDEO)
                {
                    result["goods"] = goodsDetails;
                }
                else
                {
                    result["goods"] = new Dictionary<string, object> { { "detail", goodsDetails } };
                }
            }

            return result;
        }

        /// <summary>
        ///  旧接口升级 商品明细表格 计算新增字段simple_goods_detail_list
        /// </summary>
        /// <param name="template">模板</param>
        /// <param name="detailsDataList">商品明细表格源数据</param>
        /// <param name="customFieldValues">自定义字段值map</param>
        public static void CalcSimpleGoodsDetails(ExternalTemplate template, IList<IDictionary<string, object>> detailsDataList, Dictionary<string, object> customFieldValues)
        {
            // Produces one text value for simple_goods_detail_list. With a non-empty
            // simpleTableDataList, those fields are used with the table separators and highlight
            // list. Otherwise SimpleGoodsFields is used with the plain separators and num
            // wrapping, and nothing is written if it is empty. Example, assuming no transform
            // entries: fields "spec_no,num", GoodsNumSeparator 2, FieldSeparator ":" and
            // GoodsSeparator ";" with rows A/2 and B/1 give "A:(2);B:(1)".
            StringBuilder simpleGoodsDetailsBuilder = new StringBuilder();

            // 是否带表头、只展示所选字段
            bool showTableData = !string.IsNullOrEmpty(template.simpleTableDataList) && template.simpleTableDataList.Split(',').Length != 0;
            string[] goodsFieldArr = null; // 最终字段列表
            HashSet<string> highlightList = new HashSet<string>();
            if (!showTableData)
            {
                string simpleGoodsFields = template.SimpleGoodsFields;
                if (string.IsNullOrEmpty(simpleGoodsFields))
                {
                    return;
                }
                goodsFieldArr = simpleGoodsFields.Split(',');
                if (goodsFieldArr.Length == 0)
                {
                    return;
                }
            }
            else
            {
                // 带表头
                goodsFieldArr = template.simpleTableDataList.Split(',');
                string[] highlightArr = !string.IsNullOrEmpty(template.simpleTableHighlightList) ? template.simpleTableHighlightList.Split(',') : null;
                if (highlightArr != null && highlightArr.Length > 0)
                {
                    highlightList = new HashSet<string>(highlightArr);
                }
            }
            int numSeparator = template.GoodsNumSeparator;
            string goodsSeparator = string.Empty;
            string lineSeparator = string.Empty;
            foreach (var goodsData in detailsDataList)
            {
                // Both separators are empty before the first row and are set only once output
                // exists, so the text never starts with a separator; the goods separator comes
                // before the optional line break.
                simpleGoodsDetailsBuilder.Append(goodsSeparator).Append(lineSeparator);
                string fieldSeparator = string.Empty;
                foreach (var goodsField in goodsFieldArr)
                {
                    string fieldVal = TryTransformField(goodsData, goodsField, "details");
                    // Num wrapping applies only without table data: 1 gives 【n】, 2 gives (n), 3
                    // gives {n}, and other values leave n bare. With table data, highlighted
                    // fields are wrapped in 【】 instead.
                    if ("num".Equals(goodsField) && !showTableData)
                    {
                        switch (numSeparator)
                        {
                            case 1:
                                fieldVal = "【" + fieldVal + "】";
                                break;
                            case 2:
                                fieldVal = "(" + fieldVal + ")";
                                break;
                            case 3:
                                fieldVal = "{" + fieldVal + "}";
                                break;
                            default:
                                fieldVal = fieldVal;
                                break;
                        }
                    }

                    if (showTableData && highlightList.Count > 0 && highlightList.Contains(goodsField))
                    {
                        fieldVal = "【" + fieldVal + "】";
                    }
                    // Within a row, fields are joined by fieldInterval in table mode or
                    // FieldSeparator otherwise; nothing comes before the first field.
                    simpleGoodsDetailsBuilder.Append(fieldSeparator).Append(fieldVal);
                    // 数据能分割的都改为 字段间隔符，带表头时为字段间隔符
                    fieldSeparator = showTableData ? template.fieldInterval : template.FieldSeparator;
                }

                if (simpleGoodsDetailsBuilder.Length > 0)
                {
                    goodsSeparator = showTableData ? template.goodsInterval : template.GoodsSeparator;
                    // A literal backslash-r-backslash-n typed into the separator setting becomes a
                    // real line break; lineBreak adds a further break, in table mode only.
                    goodsSeparator = goodsSeparator.Replace(@"\r\n", "\r\n");
                    lineSeparator = (showTableData && template.lineBreak) ? "\r\n" : string.Empty;
                }
            }

            // The key is written even when there are no rows, then holding an empty string; it is
            // not written when the plain field list is empty.
            customFieldValues["simple_goods_detail_list"] = simpleGoodsDetailsBuilder.ToString();
        }

        /// <summary>
        /// 尝试转换数据字段
        /// </summary>
        private static string TryTransformField(IDictionary<string, object> srcData, string field, string transformType = "")
        {
            // For goods rows, the transform keys come from the nested details dictionary of
            // ExternalTemplate.TransformFields, which must exist, since the default empty string
            // cannot be cast to a dictionary.
            IDictionary<string, object> fieldDict = ExternalTemplate.TransformFields;
            if (transformType.Equals("details"))
            {
                fieldDict = (IDictionary<string, object>)ExternalTemplate.TransformFields.GetValue("details", string.Empty);
            }
            // A missing or null source value becomes an empty string.
            object valObj = srcData.GetValue(field, string.Empty) ?? string.Empty;

            string valRes;
            // With a transform key, Session.Transform produces the text, and goods_count results
            // also pass through Utils.TrimZero; without one, ToString is used.
            if (fieldDict.ContainsKey(field))
            {
                string transformKey = fieldDict.GetValue(field, string.Empty).ToString();
                valRes = Session.Transform(transformKey, valObj);
                if ("goods_count".Equals(transformKey))
                {
                    valRes = Utils.TrimZero(valRes);
                }
            }
            else
            {
                valRes = valObj.ToString();
            }

            return valRes;
        }
    }

    /// <summary>
    /// 菜鸟客户端请求数据构建类
    /// </summary>
    public class CainiaoRequestBuilder : CommonRequestBuilder
    {
        public CainiaoRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        /// <summary>
        /// Creates one document per print row, whose contents start with the decoded raw_data
        /// object. Rows carrying the specific version marker get their ver value replaced and no
        /// template URL or custom area. Other rows get the template URL set on the raw data and,
        /// when the template has a custom area URL, a second content entry with its data.
        /// documentID is the order's stockout_id, which must be present.
        /// </summary>
        public override void BuildDocuments()
        {
            var printDataList = externalPrintInfo.LogisticsPrintDataList;
            var template = externalPrintInfo.ExternalTemplate;

            foreach (var printData in printDataList)
            {
                var orderData = printData.Order;

                var contents = new List<object>();

                // 加密区数据
                string rawDataJson = (string)orderData["raw_data"];
                // raw_data must be present and decode to a JSON object. contents holds this same
                // object, so the changes made below still reach the document.
                var rawData = (IDictionary<string, object>)JSON.Decode(rawDataJson);
                bool salematePrint = false;
                // 加密版本号判断
                if (rawData.ContainsKey("ver"))
                {
                    string ver = (string)rawData["ver"];
                    salematePrint = ver.Equals("zalnoza_jicang_print_version1");
                }

                contents.Add(rawData);
                // 加密区版本号1
                if (salematePrint)
                {
                    rawData["ver"] = "waybill_print_secret_version_1";
                }
                else
                {
                    rawData["templateURL"] = template.TemplateUrl;

                    var customData = BuildCustomData(printData, template);
                    if (!string.IsNullOrEmpty(template.CustomAreaUrl))
                    {
                        contents.Add(new Dictionary<string, object>
                        {
                            { "templateURL", template.CustomAreaUrl },
                            { "data", customData }
                        });
                    }
                }


                Dictionary<string, object> document = new Dictionary<string, object> {
                    { "documentID", orderData["stockout_id"].ToString() },
                    { "sid", orderData.GetValue("sid", string.Empty).ToString() },
                    { "waybillNo", orderData.GetValue("logistics_no", string.Empty).ToString() },
                    { "orderNo", orderData.GetValue("stockout_no", string.Empty).ToString() },
                    { "contents", contents }
                };

                // 电子面单
                if (template.PageUrl != null
                    && template.PageUrl != string.Empty)
                {
                    document.Add("pagedTemplateUrl", template.PageUrl);
                }

                printDocuments.Add(document);
            }
        }

        /// <summary>
        /// Page numbering is added only when PrintSize is positive; for example StartCount 1 and
        /// PrintSize 20 give firstDocumentNumber 1 and totalDocumentCount 20. With PrintSize 0 the
        /// client gets no numbering keys.
        /// </summary>
        public override void BuildRequest()
        {
            base.BuildRequest();

            if (externalPrintInfo.PrintSize > 0)
            {
                ((Dictionary<string, object>)request["task"]).Add("firstDocumentNumber",
                    externalPrintInfo.StartCount);
                ((Dictionary<string, object>)request["task"]).Add("totalDocumentCount", externalPrintInfo.PrintSize);
            }
        }

        /// <summary>
        /// Builds the other request shape: each row becomes a document from FillInDocument with a
        /// generated GUID as documentID, while details collects one log row per document for
        /// FillInExtraData. The result replaces request, so a later GetRequestJson serializes this
        /// shape; extra_data is null when print logging is off.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat()
        {
            var printDataList = externalPrintInfo.LogisticsPrintDataList;
            List<object> contents = new List<object>();
            var template = externalPrintInfo.ExternalTemplate;

            // 额外数据，用于ERP打印记录上报
            List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
            foreach (var printData in printDataList)
            {
                var orderData = printData.Order;
                var builderContents = new List<object>();
                // 加密区数据
                string rawDataJson = (string)orderData["raw_data"];
                var rawData = (IDictionary<string, object>)JSON.Decode(rawDataJson);
                builderContents.Add(rawData);

                // 加密版本号判断
                bool salematePrint = false;
                if (rawData.ContainsKey("ver"))
                {
                    string ver = (string)rawData["ver"];
                    salematePrint = ver.Equals("zalnoza_jicang_print_version1");
                }

                // 聚水潭发货管家打印的电子面单 打印请求做特殊处理
                if (salematePrint)
                {
                    // Rows with the version marker keep only their raw data, with ver rewritten;
                    // they get no template URL and no custom zone.
                    rawData["ver"] = "waybill_print_secret_version_1";
                }
                else
                {
                    rawData["templateURL"] = template.TemplateUrl;

                    // 明文区域数据
                    Dictionary<string, object> customizedZoneData = ExternalPrintUtils.FillInNotEncryptedZone(template, printData);
                    // The zone may be null when the template has no custom area URL; it is then
                    // left out.
                    if (customizedZoneData != null)
                    {
                        builderContents.Add(customizedZoneData);
                    }
                }

                // FillInDocument also appends this document's log row to details, so details ends
                // with one entry per print row.
                var document = ExternalPrintUtils.FillInDocument(orderData, template, builderContents, details);
                contents.Add(document);
            }

            var requestData = ExternalPrintUtils.FillInExtraData(externalPrintInfo, details);
            request = new Dictionary<string, object>
            {
                {"documents", contents},
                {"extra_data", requestData}
            };
            return request;
        }
    }

    /// <summary>
    /// 拼多多打印请求构建类
    /// </summary>
    public class PddRequestBuilder : CommonRequestBuilder
    {
        public PddRequestBuilder(ExternalPrintInfo printInfo) : base(printInfo)
        {
        }

        /// <summary>
        /// Throws for printers listed as virtual before any document is built. Unlike the other
        /// builder, the raw data always gets templateUrl, spelled with a lowercase "rl", and no
        /// version marker is checked.
        /// </summary>
        public override void BuildDocuments()
        {
            if (PrintSetting.VirtualPrinter.Contains(externalPrintInfo.PrinterName))
            {
                throw new Exception("拼多多物流单暂不支持虚拟打印");
            }

            var printDataList = externalPrintInfo.LogisticsPrintDataList;
            var template = externalPrintInfo.ExternalTemplate;

            foreach (var printData in printDataList)
            {
                var orderData = printData.Order;

                var contents = new List<object>();

                // 加密区数据
                string rawDataJson = (string)orderData["raw_data"];
                var rawData = (IDictionary<string, object>)JSON.Decode(rawDataJson);
                rawData["templateUrl"] = template.TemplateUrl;
                contents.Add(rawData);

                // The custom area entry is added only when custom data has values, so a template
                // with a custom area URL but no matching fields sends just the raw data.
                var customData = BuildCustomData(printData, template);
                if (customData.Count > 0)
                {
                    contents.Add(new Dictionary<string, object>
                    {
                        { "templateUrl", template.CustomAreaUrl },
                        { "data", customData }
                    });
                }

                Dictionary<string, object> document = new Dictionary<string, object> {
                    { "documentID", orderData["stockout_id"].ToString() },
                    { "sid", orderData.GetValue("sid", string.Empty).ToString() },
                    { "waybillNo", orderData.GetValue("logistics_no", string.Empty).ToString() },
                    { "orderNo", orderData.GetValue("stockout_no", string.Empty).ToString() },
                    { "contents", contents }
                };

                if (template.PageUrl != null && template.PageUrl != string.Empty)
                {
                    document.Add("pagedTemplateUrl", template.PageUrl);
                }

                printDocuments.Add(document);
            }
        }

        /// <summary>
        /// Adds the notify type as a JSON array written into a string, plus fixed ISV name and ERP
        /// id values at the top level of the request.
        /// </summary>
        public override void BuildRequest()
        {
            base.BuildRequest();
            ((Dictionary<string, object>)request["task"]).Add("notifyType", "[\"print\"]");
            request["ISVName"] = "示例ERP";
            request["ERPId"] = "YOUR_ERP_ID";
        }

        /// <summary>
        /// Applies the same virtual-printer check, then builds the documents plus extra_data shape
        /// with the same fixed ISV name and ERP id. Here the custom zone from
        /// FillInNotEncryptedZone is keyed templateURL, while the raw data keeps templateUrl.
        /// </summary>
        public override Dictionary<string, object> UnifiedNorviToRequestDataFormat()
        {
            if (PrintSetting.VirtualPrinter.Contains(externalPrintInfo.PrinterName))
            {
                throw new Exception("拼多多物流单暂不支持虚拟打印");
            }
            // 额外数据，用于ERP打印记录上报
            List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
            var printDataList = externalPrintInfo.LogisticsPrintDataList;
            List<object> contents = new List<object>();
            var template = externalPrintInfo.ExternalTemplate;
            foreach (var printData in printDataList)
            {
                var orderData = printData.Order;
                var builderContents = new List<object>();
                // 加密区数据
                string rawDataJson = (string)orderData["raw_data"];
                var rawData = (IDictionary<string, object>)JSON.Decode(rawDataJson);
                rawData["templateUrl"] = template.TemplateUrl;
                builderContents.Add(rawData);

                // 明文区域数据
                Dictionary<string, object> customizedZoneData = ExternalPrintUtils.FillInNotEncryptedZone(template, printData);
                if (customizedZoneData != null)
                {
                    builderContents.Add(customizedZoneData);
                }

                // Each document gets a generated GUID as its id, not the stockout_id used by
                // BuildDocuments.
                var document = ExternalPrintUtils.FillInDocument(orderData, template, builderContents, details);
                contents.Add(document);
            }

            var requestData = ExternalPrintUtils.FillInExtraData(externalPrintInfo, details);
            request = new Dictionary<string, object>
            {
                {"documents", contents},
                {"ISVName", "示例ERP"},
                {"ERPId", "YOUR_ERP_ID"},
                {"extra_data", requestData}
            };
            return request;
        }
    }
}
