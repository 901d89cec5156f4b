/*
 * Shows the print templates of the type picked in #print_type and lets the user edit one selected
 * template's logistics, separators and checked goods fields in a side panel, saving them through
 * DB.Call. A row click runs showTemplateArea, then showTemplateCustomArea, then
 * LoadSimpleGoodsDetail to fill the panel. OnClickSave writes the panel back to the backend and to
 * the row's data attributes, then redraws the panel from those values. A double click previews the
 * template: PreviewTemplate builds a JSON request with BuildExternalTemplateViewRequest, sends it
 * to a local print component chosen by the templateType field, waits briefly for an image reply
 * and post-processes it with GetImgUrl. Create, edit and copy ask the backend for a page address
 * and open it.
 */
using Htmlayout;
using System.Collections.Generic;
using System;
using CommonUtil;
using LorreZo.Model;
using System.IO;
using WebSocketSharp;
using System.Threading;
using System.Text;

namespace LorreZo.Control
{
    [Window(View = "setting/print/print_template_integrate.html", Title = "集成打印", Width = 800, Height = 600, Style = Style.WS_OVERLAPPED)]
    class IntegratePrintTemplateWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set only by SelectTypeChange, so it holds the type the list was last bound with;
        /// OnDblClickTemplate passes it to PreviewTemplate to pick the endpoint and request format.
        /// </summary>
        private PrintTemplateType templateType;
        protected override void OnLoad()
        {
            // Binds the template list once at open, using whatever #print_type holds initially,
            // and sets templateType before any preview can run.
            SelectTypeChange();
        }

        /// <summary>
        /// Row-click handler. The side panel is filled only when exactly one row is selected; with
        /// none or several it returns and leaves the panel's earlier contents as they were.
        /// </summary>
        [ClickTR("#template_list")]
        void showTemplateArea()
        {
            //判断模板列表是否为空
            if (Q("#template_list").SelectedLongRowsId().Count == 0)
            {
                return;
            }
            //判断模板列表中的模板是否被勾选
            if (Q("#template_list").SelectedLongRowsId().Count > 1)
            {//如果勾选了多个则不展示右侧界面
                return;
            }
            var row = Q("#template_list").SelectedRow();
            // logistics_ids comes through GetData with an empty-string default, while the other
            // three are raw data- attributes; OnClickSave rewrites all four on the checked row, so
            // a later click sees the saved values without rebinding the list.
            string logistics_ids = row.GetData("logistics_ids", Convert.ToString(String.Empty));
            string simpleGoodsDetails = row.Attr("data-simple_goods_details");
            string fieldSeparator = row.Attr("data-field_separator");
            string goodsSeparator = row.Attr("data-goods_separator");
            showTemplateCustomArea(logistics_ids, simpleGoodsDetails, fieldSeparator, goodsSeparator);
        }

        /// <summary>
        /// Takes the four editable values as arguments instead of reading them from the row, so
        /// OnClickSave can pass the values it just saved. It repeats the single-selection check
        /// because the save path calls it too. The goods-field catalog is fetched from the backend
        /// on every call.
        /// </summary>
        private void showTemplateCustomArea(string logistics_ids,string simpleGoodsDetails,string fieldSeparator,string goodsSeparator)
        {
            //判断模板列表是否为空
            if (Q("#template_list").SelectedLongRowsId().Count == 0)
            {
                return;
            }
            //判断模板列表中的模板是否被勾选
            if (Q("#template_list").SelectedLongRowsId().Count > 1)
            {//如果勾选了多个则不展示右侧界面
                return;
            }
            Element row = Q("#template_list").SelectedRow();
            TemplateSettingParams templateParams = new TemplateSettingParams();
            templateParams.logisticsType = row.GetData("logistics_type", 0);
            templateParams.templateName = row.Field("template_name").StringValue;
            templateParams.logisticsIds = logistics_ids;
            // The cast expects a list whose items are dictionaries with "key" and "name" entries,
            // which is how LoadSimpleGoodsDetail reads them.
            IList<object> goodsFields = (IList<object>)DB.Call("setting.PrintTemplate.getSimpleGoodsFields");
            templateParams.goodsFields = goodsFields;
            templateParams.simpleGoodsDetails = simpleGoodsDetails;
            templateParams.fieldSeparator = fieldSeparator;
            templateParams.goodsSeparator = goodsSeparator;
            templateParams.templateId = row.RecId();

            Q("[field='template_name_right_area']").SetValue(templateParams.templateName);
            Q("[field='field_separator']").SetValue(templateParams.fieldSeparator);
            Q("[field='goods_separator']").SetValue(templateParams.goodsSeparator);
            // A positive logistics_type limits the dropdown to that type; 0, the default when the
            // row has no logistics_type data, lists all sales logistics.
            if (templateParams.logisticsType > 0)
            {
                Q("[field='logistics_ids']").DbBindSelect("setting.Logistics.salesListOfType", templateParams.logisticsType);
            }
            else
            {
                Q("[field='logistics_ids']").DbBindSelect("setting.Logistics.salesList");
            }
            // Runs after the DbBindSelect above so the options exist when the saved
            // comma-separated ids are selected.
            Q("[field='logistics_ids']").SetValue(templateParams.logisticsIds);

            LoadSimpleGoodsDetail(goodsFields, templateParams.simpleGoodsDetails);
        }
        /// <summary>
        /// Rebuilds the checkbox list in two passes. First, every catalog field not in details is
        /// appended unchecked, in catalog order. Then the saved keys are inserted checked at the
        /// top, in saved order. Example: catalog a,b,c,d with details "c,a" gives b,d, then a at
        /// index 0, then c at index 0, so the result is c,a,b,d with c and a checked.
        /// </summary>
        private void LoadSimpleGoodsDetail(IList<object> goodsFields, string details)
        {
            Element ulContainer = Q("[field='simple_goods_details']");
            ulContainer.Clear();
            // details must be non-null. Splitting an empty string yields one empty element, so the
            // set holds "" and matches no field unless a catalog key is itself empty.
            HashSet<string> set = new HashSet<string>(details.Split(','));
            // The list keeps the saved order and any repeats; the set above serves only the
            // membership test.
            List<string> selectedList = new List<string>(details.Split(','));
            Dictionary<string, object> selectedMap = new Dictionary<string, object>();
            for (int i = 0; i < goodsFields.Count; i++)
            {
                IDictionary<string, object> field = (IDictionary<string, object>)goodsFields[i];
                if (set.Contains(field["key"].ToString()))
                {
                    // If the catalog repeated a key that is also saved, this Add would throw
                    // ArgumentException; unique keys are assumed.
                    selectedMap.Add(field["key"].ToString(), field["name"]);
                    continue;
                }
                Element li = new Element("li");
                Element widget = new Element("widget").SetAttr("data-type", "simple").SetAttr("type", "checkbox").SetAttr("field", field["key"]).SetText(field["name"]).AppendTo(li);
                ulContainer.Append(li);
            }

            // No saved selection means nothing to check, so the second pass is skipped.
            if (details.Equals(string.Empty))
            {
                return;
            }

            // Walking backwards while inserting at index 0 keeps the saved order. A key saved
            // twice, such as "a,a", yields two checked items for it.
            for (int i = selectedList.Count - 1; i >= 0; i--)
            {
                // A saved key no longer returned by getSimpleGoodsFields is missing from
                // selectedMap, so it is skipped.
                if (!selectedMap.ContainsKey(selectedList[i]))
                {
                    continue;
                }
                Element li = new Element("li");
                // The "field" attribute carries the key; OnClickSave reads it from checked simple
                // widgets, so the on-screen order becomes the next saved order.
                Element widget = new Element("widget").SetAttr("data-type", "simple").SetAttr("type", "checkbox").SetAttr("checked", "checked").SetAttr("field", selectedList[i]).SetText(selectedMap[selectedList[i]]).AppendTo(li);
                li.AppendToIndex(ulContainer, 0);
            }
        }

        /// <summary>
        /// Saves the side panel for the single selected row. It refuses zero or several selections
        /// with an alert.
        /// </summary>
        [Click("#save")]
        void OnClickSave()
        {
            if (Q("#template_list").SelectedLongRowsId().Count == 0)
            {
                Alert("请选择模板");
                return;
            }
            if (Q("#template_list").SelectedLongRowsId().Count > 1)
            {//如果选中的模板个数大于1则不予操作
                Alert("不支持批量保存");
                return;
            }
            Element row = Q("#template_list").SelectedRow();
            int recId = row.RecId();
            Dictionary<string, object> param = new Dictionary<string, object>();
            // These values come from the panel's inputs, not from the row, so the user's unsaved
            // edits are what get stored.
            string logisticsIds = Q("[field='logistics_ids']").StringValue;
            string fieldSeparator = Q("[field='field_separator']").StringValue;
            string goodsSeparator = Q("[field='goods_separator']").StringValue;
            List<string> fieldList = new List<string>();
            // Collects the key of every checked simple widget in document order. With nothing
            // checked the joined string is empty, which LoadSimpleGoodsDetail treats as no
            // selection.
            ForEach(op => { fieldList.Add(op.Attr("field")); }, " [data-type='simple']:checked");
            string simpleGoodsDetails = String.Join(",", fieldList.ToArray());

            param["logistics_ids"] = logisticsIds;
            param["simple_goods_details"] = simpleGoodsDetails;
            param["rec_id"] = recId;
            param["field_separator"] = fieldSeparator;
            param["goods_separator"] = goodsSeparator;
            // The call's return value is not checked; the success alert follows once the call
            // returns.
            DB.Call("setting.PrintTemplate.setIspPrintTemplateLogistics", param);
            Alert("保存成功");
            //更新当前物流的信息到列表
            Q("#template_list > tr:checked").SetAttr("data-logistics_ids", logisticsIds);
            Q("#template_list > tr:checked").SetAttr("data-simple_goods_details", simpleGoodsDetails);
            Q("#template_list > tr:checked").SetAttr("data-field_separator", fieldSeparator);
            Q("#template_list > tr:checked").SetAttr("data-goods_separator", goodsSeparator);
            // Redraws the panel from the values just saved, so the checked fields move to the top
            // in their new order and the catalog is fetched again.
            showTemplateCustomArea(logisticsIds, simpleGoodsDetails, fieldSeparator, goodsSeparator);
        }

        /// <summary>
        /// Runs on #print_type changes and from OnLoad and OnClickDownload. It casts the select's
        /// integer value to PrintTemplateType, stores it for previews and rebinds the list with
        /// that type and the constant 1.
        /// </summary>
        [SelectChanged("#print_type")]
        void SelectTypeChange()
        {
            templateType = (PrintTemplateType)Q("#print_type").IntegerValue;
            Q("#template_list").DbBind("setting.PrintTemplate.getIspPrintTemplates", templateType, 1);
        }

        //创建模板
        [Click("#btn_create")]
        void OnClickCreate()
        {
            // The "type" entry tells printTemplateSettingForTm which action is wanted: 1 here, 2
            // in OnClickEdit, 3 in OnClickCopy. Create sends no template_id.
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("type", 1);
            JumpToTemplateWeb(param);
        }

        //编辑模板
        [Click("#btn_edit")]
        void OnClickEdit()
        {
            // Edit works on exactly one row; zero or several rows get an alert.
            List<Element> rows = Q("#template_list").SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择模板");
                return;
            }
            if (rows.Count > 1)
            {
                Alert("不支持批量选择");
                return;
            }
            Element row = rows[0];
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("type", 2);
            // template_id comes from the row's data with an empty-string default, and the backend
            // gets it as a string.
            param.Add("template_id", row.GetData("template_id", Convert.ToString(String.Empty)));
            JumpToTemplateWeb(param);
        }

        //复制模板
        [Click("#btn_coye")]
        void OnClickCopy()
        {
            List<Element> rows = Q("#template_list").SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择模板");
                return;
            }
            if (rows.Count > 1)
            {
                Alert("不支持批量选择");
                return;
            }
            // Copy builds the same request as edit, but with type 3.
            Element row = rows[0];
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("type", 3);
            param.Add("template_id", row.GetData("template_id", Convert.ToString(String.Empty)));
            JumpToTemplateWeb(param);
        }

        // 下载打印模板
        [Click("#btn_download")]
        void OnClickDownload()
        {
            // The cast expects a string; a non-empty one is an error text and is shown. The list
            // is refreshed in either case so downloaded templates appear.
            string err = (string)DB.Call("setting.PrintTemplate.downloadIspPrintTemplatesForTm");
            if (err.Length > 0)
            {
                Alert(err);
            }
            // 刷新界面（标题、模板列表）
            SelectTypeChange();
        }

        // 按模板 ID 删除打印模板
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            // Unlike the other actions, delete accepts several selected rows and asks for
            // confirmation first.
            var recIds = Q("#template_list").SelectedLongRowsId();
            if (recIds.Count == 0) { Alert("请选择模板"); return; }
            if (!Confirm("确定要删除选中的模板吗？")) return;
            // The reply is a list of templates that failed to delete, or null when the backend
            // reports none found.
            IList<object> reply = (IList<object>)DB.Call("setting.PrintTemplate.deleteIspTemplatesForTm", recIds);
            if (reply == null)
            {
                Alert("模板不存在");
            }
            else if (reply.Count > 0)
            {
                Alert("模板：\r\n\r\n" + string.Join("\r\n", reply) + "\r\n\r\n删除失败！", true, "删除模板部分失败");
            }
            // Refreshes only when something was removed. Example: 3 selected with 1 failure gives
            // 3 != 1, so it refreshes; 3 selected with 3 failures leaves the list as is. An empty
            // reply also refreshes.
            if (reply != null && recIds.Count != reply.Count)
            {
                Q("#template_list").DbRefresh();
            }
        }

        //设置自定义区域
        [Click("#btn_template_setting")]
        void OnClickSetting()
        {
            // Opens the separate settings dialog for one selected row. Unlike the side panel, it
            // reads every value straight from the row's data attributes.
            List<long> selectedIds = Q("#template_list").SelectedLongRowsId();
            if (selectedIds.Count == 0)
            {
                Alert("请选择模板");
                return;
            }
            if (selectedIds.Count > 1)
            {
                Alert("不支持批量选择");
                return;
            }
            Element row = Q("#template_list").SelectedRow();
            TemplateSettingParams templateParams = new TemplateSettingParams();
            templateParams.logisticsType = row.GetData("logistics_type", 0);
            templateParams.templateName = row.Field("template_name").StringValue;
            templateParams.logisticsIds = row.GetData("logistics_ids", Convert.ToString(String.Empty));
            IList<object> goodsFields = (IList<object>)DB.Call("setting.PrintTemplate.getSimpleGoodsFields");
            templateParams.goodsFields = goodsFields;
            templateParams.simpleGoodsDetails = row.Attr("data-simple_goods_details");
            templateParams.fieldSeparator = row.Attr("data-field_separator");
            templateParams.goodsSeparator = row.Attr("data-goods_separator");
            templateParams.templateId = row.RecId();

            // Only an IDOK result refreshes the list; cancelling leaves the rows untouched.
            if (DoModal<ExternalTemplateSettingWindows, TemplateSettingParams>(null, templateParams) != IDOK)
            {
                return;
            }
            Q("#template_list").DbRefresh();
        }

        /// <summary>
        /// Double-click preview. PreviewTemplate is tried first; any exception from it, including
        /// its AlertException messages for timeouts or unsupported types, is swallowed, and the
        /// template's perviewUrl from the database is used instead.
        /// </summary>
        [DblClickTR("#template_list")]
        void OnDblClickTemplate()
        {
            Element row = Q("#template_list").SelectedRow();
            if (row == null)
            {
                return;
            }
            string imageUrl = null;
            bool fromDatabase = false;
            // The old picture is removed before the blocking preview call starts.
            Q("#pic").Clear();
            try
            {
                imageUrl = PreviewTemplate(row, templateType);
            }
            catch (Exception)
            {
            }
            if (String.IsNullOrEmpty(imageUrl))
            {
                fromDatabase = true;
                // template_id defaults to "0" when the row has none. If the database value is also
                // empty, the picture gets an empty src.
                Row templateRow = DB.Row("setting.LogisticsSetting.getTemplate", row.GetData("template_id", "0"));
                imageUrl=(string)templateRow.GetValue("perviewUrl", String.Empty);
            }

            Element img = new Element("picture");
            // Cleared again so only the new picture element remains.
            Q("#pic").Clear();
            Q("#pic").Append(img);
            // The PDD image is a renamed temp file. Its bytes are read into a data URI before the
            // file is deleted. The fallback URL taken from the database is used as it is.
            if (templateType == PrintTemplateType.PDD && !fromDatabase && !imageUrl.IsNullOrEmpty())
            {
                string localFile = imageUrl;
                imageUrl = "data:image/png;base64," + Convert.ToBase64String(File.ReadAllBytes(localFile));
                File.Delete(localFile);
            }
            img.SetAttr("src", imageUrl);
        }

        /// <summary>
        /// Returns an image location for the row's template, or throws Htmlayout.AlertException
        /// with a message. It builds the request, picks a local WebSocket endpoint by templateType,
        /// exchanges one request and reply, and passes the result through GetImgUrl. It blocks the
        /// calling thread for up to a few seconds.
        /// </summary>
        public static string PreviewTemplate(Element tr, PrintTemplateType templateType)
        {
            // The request is built before the endpoint is chosen, so types that throw in the
            // switch below still build it first.
            String requestString = BuildExternalTemplateViewRequest(tr, templateType);
            String imageUrl = null;
            // error starts as a timeout text. Handlers clear it when a usable reply arrives, and
            // any non-null value at the end becomes an AlertException.
            String error = "连接打印组件超时";
            String url = string.Empty;
            // Types with no case here leave url empty and end in the 此组件不支持预览 exception below; the
            // cases that throw give a type-specific message instead.
            switch ((templateType))
            {
                case PrintTemplateType.CAINIAO:
                case PrintTemplateType.YOUZAN:
                    url = "ws://127.0.0.1:13528";
                    break;
                case PrintTemplateType.PDD:
                    url = "ws://127.0.0.1:5000";
                    break;
                case PrintTemplateType.JD:
                    url = "ws://127.0.0.1:9113";
                    break;
                case PrintTemplateType.DOUYIN:
                    url = "ws://127.0.0.1:13888";
                    break;
                case PrintTemplateType.MEITUAN:
                    url = "wss://localhost:28613/websocket";
                    break;
                case PrintTemplateType.XIAOHONGSHU:
                    url = "ws://127.0.0.1:14528";
                    break;
                case PrintTemplateType.HUAWEI:
                    url = "ws://127.0.0.1:5009";
                    throw new Htmlayout.AlertException("华为打印组件不支持预览");
                case PrintTemplateType.KUAISHOU:
                    url = "ws://localhost:16888/ks/printer";
                    throw new Htmlayout.AlertException("快手打印组件不支持预览");
                case PrintTemplateType.WXVIDEO:
                    url = "ws://localhost:12705";
                    throw new Htmlayout.AlertException("视频号打印组件不支持预览");
                case PrintTemplateType.DEWU:
                    url = "ws://127.0.0.1:23825";
                    throw new Htmlayout.AlertException("得物打印组件不支持预览");
                case PrintTemplateType.AKC:
                    url = "ws://127.0.0.1:2750";
                    throw new Htmlayout.AlertException("爱库存打印组件不支持预览");
            }
            // The MEITUAN branch goes through WssPrintUtils. Its connection address carries a
            // timestamp and a signature built by GetMeiTuanConSign.
            if (templateType == PrintTemplateType.MEITUAN)
            {
                // Local now minus the Unix epoch converted to local time gives UTC seconds since
                // the epoch. For example, in UTC+8 the epoch becomes 08:00 local, which cancels
                // the offset. The value is cast to int.
                int timestamp = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
                String meiTuanConSign = GetMeiTuanConSign(timestamp);
                String message = requestString;
                url = "wss://localhost:28613/websocket?pluginKey=thh_print_plugin&timestamp=" + timestamp + "&sig=" + meiTuanConSign + "&app_id=YOUR_APP_ID&poi_id=YOUR_POI_ID";
                if (!WssPrintUtils.reCoonWssServer(url))
                {
                    throw new Htmlayout.AlertException("美团打印组件连接失败！");
                }

                // If the connection is reported down after the first connect, it reconnects once
                // more without checking the result.
                if (!WssPrintUtils.getConnectionStatus(url))
                {
                    WssPrintUtils.reCoonWssServer(url);
                }
                int iRst = WssPrintUtils.sendMessage(message);
                int nStart = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
                // Polls for a received message. nStart and nEnd are whole seconds, so "> 2" means
                // at least three tick changes, roughly two to three seconds of real time. The
                // first non-empty message ends the loop whatever it contains.
                while (true)
                {
                    int nEnd = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
                    if ((nEnd - nStart) > 2)
                    {
                        throw new Htmlayout.AlertException("美团打印组件异常！");
                    }
                    string recvMsg = WssPrintUtils.getRecvDataCallback();
                    if (!string.IsNullOrEmpty(recvMsg))
                    {
                        IDictionary<string, object> recv = (IDictionary<string, object>)JSON.Decode(recvMsg);
                        // Only a success status with a non-empty previewImage clears error; any
                        // other first message leaves the timeout text, which is then thrown.
                        if (recv.ContainsKey("status") && recv["status"].ToString() == "success")
                        {
                            if (recv.ContainsKey("previewImage") && !recv["previewImage"].ToString().Equals(string.Empty))
                            {
                                // previewImage is expected to decode as a list; its first element
                                // is the image.
                                IList<object> images = (IList<object>)recv["previewImage"];
                                imageUrl = (string)images[0];
                                error = null;
                            }
                        }
                        break;
                    }
                }
            }
            else
            {
                // Reached by every type without a url from the switch; no connection is made for
                // them.
                if (url == null || url.Trim().Equals(string.Empty))
                {
                    throw new Htmlayout.AlertException("此组件不支持预览");
                }
                // The using block disposes the socket once the wait below ends, whatever the
                // outcome.
                using (WebSocket ws = new WebSocket(url))
                {
                    // For DOUYIN no socket exchange happens; the row's perview_url data is
                    // returned instead.
                    if (templateType != PrintTemplateType.DOUYIN)
                    {
                        // The handlers run on the socket library's threads and signal this event;
                        // WaitOne below blocks the caller until a handler signals or the wait
                        // expires.
                        using (AutoResetEvent evt = new AutoResetEvent(false))
                        {
                            // The request is sent as soon as the connection opens, and the default
                            // timeout text is cleared. After that, error is set again only by the
                            // error handler, a failed code-8 reply or the timeout.
                            ws.OnOpen += delegate (Object a, EventArgs b)
                            {
                                ws.Send(requestString);
                                error = null;
                            };
                            // Four reply shapes are recognized: a success status with a
                            // previewImage list, a PrintResultNotify command with previewURL, code
                            // "8" with base64 content, and any reply carrying previewURL. A reply
                            // matching none of these leaves the wait running.
                            ws.OnMessage += delegate (Object sender, MessageEventArgs e)
                            {
                                IDictionary<string, object> json = (IDictionary<string, object>)JSON.Decode(e.Data);
                                if (json.ContainsKey("status") && json["status"].ToString() == "success")
                                {
                                    if (json.ContainsKey("previewImage") && !json["previewImage"].ToString().Equals(string.Empty))
                                    {
                                        IList<object> images = (IList<object>)json["previewImage"];
                                        imageUrl = (string)images[0];
                                        evt.Set();
                                        error = null;
                                    }
                                }
                                else if (json.ContainsKey("cmd") && json["cmd"].Equals("PrintResultNotify"))
                                {
                                    imageUrl = json["previewURL"].ToString();
                                    evt.Set();
                                    error = null;
                                }
                                else if (json.ContainsKey("code") && json["code"].Equals("8"))
                                {
                                    if (json.ContainsKey("success") && json["success"].Equals("true"))
                                    {
                                        // data:image/png;base64,****
                                        StringBuilder content = new StringBuilder();
                                        // Prefixing the base64 content with a data URI header
                                        // makes the result usable directly as the picture's src.
                                        content.Append("data:image/png;base64,").Append(json["content"]);
                                        imageUrl = content.ToString();
                                        error = null;
                                    }
                                    else
                                    {
                                        // A failed code-8 reply still signals the event, so the
                                        // component's message is thrown without waiting for the
                                        // timeout.
                                        error = "组件预览报错:" + json["message"];
                                    }
                                    evt.Set();
                                }
                                else if (json.ContainsKey("previewURL"))
                                {
                                    evt.Set();
                                    imageUrl = json["previewURL"].ToString();
                                }
                            };
                            // Connection or protocol errors end the wait at once and report the
                            // library's message.
                            ws.OnError += delegate (Object sender, WebSocketSharp.ErrorEventArgs e)
                            {
                                evt.Set();
                                error = e.Message;
                            };
                            ws.Connect();
                            // Waits up to 2500 ms. On expiry the error text names the component
                            // through BatchPrintUtils.GetNameFromType.
                            if (!evt.WaitOne(2500))
                            {
                                evt.Set();
                                error = "访问" + BatchPrintUtils.GetNameFromType(templateType, true) + "组件超时";
                            }
                        }
                    }
                    else
                    {
                        imageUrl = tr.GetData("perview_url", String.Empty);
                        error = null;
                    }
                }
            }
            if (error != null)
            {
                throw new Htmlayout.AlertException(error);
            }
            // Reached only with no error; an empty imageUrl becomes an empty string in GetImgUrl.
            return GetImgUrl(imageUrl, templateType);
        }

        /// <summary>
        /// The backend reply must be a dictionary with a "url" string; a missing key throws
        /// KeyNotFoundException. The url is handed to Utils.ShellExec to open.
        /// </summary>
        private void JumpToTemplateWeb(Dictionary<string, object> param)
        {
            IDictionary<string, object> reply = (IDictionary<string, object>)DB.Call("setting.PrintTemplate.printTemplateSettingForTm", param);
            string url = (string)reply["url"];
            Utils.ShellExec(url);
        }

        /// <summary>
        /// An empty input returns empty. For PDD the reply names a file served from the print
        /// client's folder under ApplicationData. The file is renamed to a .png extension and the
        /// local path is returned. Example: a reply ending in /abc.jpg moves HttpRoot\abc.jpg to
        /// HttpRoot\abc.png. OnDblClickTemplate later reads that file and deletes it.
        /// </summary>
        private static string GetImgUrl(string imgUrl, PrintTemplateType templateType)
        {
            if (imgUrl.IsNullOrEmpty())
            {
                return string.Empty;
            }
            if (templateType == PrintTemplateType.PDD)
            {
                string appdataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string oldFile = appdataFolder + "\\PrintClient\\HttpRoot\\" + imgUrl.Substring(imgUrl.LastIndexOf("/") + 1);
                // A file name with no dot makes LastIndexOf return -1, and this Substring then
                // throws.
                string newFile = oldFile.Substring(0, oldFile.LastIndexOf(".")) + ".png";
                File.Move(oldFile, newFile);
                return newFile;
            }
            return imgUrl;
        }

        /// <summary>
        /// A fixed goods row (barcode and SKU name) written as locateDs in the request's contents
        /// list.
        /// </summary>
        private class GoodsDetail
        {
            public string barcode { get; set; }
            public string skuName { get; set; }
        }

        /// <summary>
        /// Builds the preview request as a JSON string. It reads three row values: template_url is
        /// the standard design (designUrl), custom_area_url is the custom area (templateURL), and
        /// custom_fields is a comma list of field paths (templateUrl). CAINIAO, XIAOHONGSHU and PDD
        /// first get a fixed design document. Any custom fields add a custom-area document with
        /// filler values. The final message shape then depends on templateType.
        /// </summary>
        private static string BuildExternalTemplateViewRequest(Element tr, PrintTemplateType templateType)
        {
            List<object> documents = new List<object>();
            string templateURL = tr.GetData("custom_area_url", String.Empty);
            string templateUrl = tr.GetData("custom_fields", String.Empty);
            string designUrl = tr.GetData("template_url", String.Empty);
            Dictionary<string, object> doc;
            // Types without a case add no design document here; for them documents holds at most
            // the custom-area document added below.
            switch (templateType)
            {
                case PrintTemplateType.CAINIAO:
                    doc = new Dictionary<string, object>
                {
                    { "encryptedData", "AES:rU904rj6UH2oqfSUb43+Z+XlOkZaULeerkScS5xbmfjZC78uvsMTa3g6l33hRAz/srsk0TObjJaJI5n4tAPV1uv7szIPQGPDhwD6MK+zvTVIfuQCMC8p+cUB5S4FmqDhNE45LRVAlaoaI5YK8QmWK1WorhwnPxOFH4Ws/ApobtzDLDJaW6uu1AMEdAejEhRTWL3B1fRhhcDxc3gX+DZF9jJUB++fb9JZqmocWRu0Fvi/b1BokQx7Xt/N+FpJVRI0//NNUQ9b/W4tqGFIbf2IM/Ez1S5hBru5gKGdFzs99ZgCKqtWa0DnOzrZDXroU1mhurtlulE8QbipInu63fkIwn3h9ZSK0sMyV5Jrk5x3MIJDHeW9pc/Tw4TnKTAU134jl+GbbpYysa0+jBARWRjombeKIFSVfp/zgp15jClClUU1Nz4alTi22LimY2qteQRG6G/rCHiYxPoBRdrtqZZxNSdnKG5yjSdtA2CEL1DJNg1QkFVSSsOuqcHLdrKl6oMR+aUN6wM3GQikmKSU/CH4hWCCXxFaJXvBYoSxZ63GrM/d+l6D4+9+rCxHJoEVsa2E1TMHLUOnN6CweSM+45lcBK19bbCUJDyky6nb1NbxrZGYhmfkrNzE2GN+Cz4iTAgxJlQxd1gVvS4v5nB7qNfb0Uhy9NTopdumxOS7NXFFg3RFdBfAJ0nLGnxECUvUihBC3pwsLGimrUnIF4174m6J6Ga6cQE+Pp1LXgtKf5zWJdWHkm2vQhazcAsQC8JJZFb1ESp1vIAvpy0d0YmGrLLzxWNciHlOa7vguFCVF3UbTFe8r1Mxyym9rqNrZDXWRtBija9yeliMERVFuOTRjlc0PVAzveexQmuD4ESTzMZPtbO0jos1EITKhHcV35Na7E4I7bEe3L2u5yuFuzDA5cc8OA8v761+xOI70bGXUwvFO2kCCiUFEzI9ksLIDTtydBTA94lf4MYH6m0ziRmAhAgcwm5QJFd2G4JzpFIK4+dLuEZamrYUcnHmWzDIg+HYIXh6g3S2maFU7dUtwYoerptOTiVg8FxRlUTx30NDTgjm7ll8vEJXHj7yd/gAO3Vm9P54OSMv8w+pzX3gtCkvthrkjlToT1jMRNJyuJAeSBf5jruzYLS68inlSE/ehT10zhaiBvaCqojZZ2Ux0JQGhbR/nQ==" },
                    { "signature", "19d6f7759487e556ddcdd3d499af087080403277b7deed1a951cc3d9a93c42a7e22ccba94ff609976c5d3ceb069b641f541bc9906098438d362cae002dfd823a8654b2b4f655e96317d7f60eef1372bb983a4e3174cc8d321668c49068071eaea873071ed683dd24810e51afc0bc925b7a2445fdbc2034cdffb12cb4719ca6b7" },
                    { "templateURL", designUrl },
                    { "ver", "waybill_print_secret_version_1" }
                };
                    documents.Add(doc);
                    break;
                case PrintTemplateType.XIAOHONGSHU:
                    doc = new Dictionary<string, object>
                {
                    { "encryptedData", "AES:DTqwa4Jcu6uPlUpnjBJ0PXI59KFw16QDENY6G8e27nuu1N9ovmjmqKkxZVFO/nxpI/qUQHUcR6AA8u3kxiDIn39m3Cote2og2AM8EHqigfUgkFTtRL8GzmAUGLJ1WWfeGqexNXXXAQ6r4ykSpBoHn7Wk4mZRG3Zw1skMw/doRGEmo8qF/d7dC1ibepl+6eF6smc0h7YkaWefwvhoFhUpPXruEZ7dNr2Z7fEa0zkxLP146ajmL+3GclaGeI92G9nI6eU210l2xizkiFlJ0CgzCbMvgTOZE+B4d7uHrJhyuAracyhbS86WLh1oEVEUIMBwCiKP/uvFZM3sR4PkkBHJFaGzxKOLmIovuclXZqkG3rU9i9UQrmB6jgk6QXnsBk6L5ElsNsBjj0mW7jLsAfTbcdtGLNCmUohSQwlxl7RQwGgmzoAdW+FdJM+kY5sKtuMUWS9ufteuiW49l1502fFAEolA/we0/c1PT4cmxlT8alempE0FSUfj5jf1UdBbF8QDmcrarMeYBBblIXWYX4SDEcCUH0iKayt0Gbx61zvBS6cor6rvRY6J0GXSMwgkLejmVCh6UgmDW2q9OPQz3Kj1NkC1R1XszSBk9QcFL/qbqqLBNV5XWZCRn4YFDIkShhEn9eAeWDov6blxqAP2I01upEPq9M8lvDc7IQXGzkiERlf2N38P3HftkTd4KQOxjDc3KS85fBaa21NI2pGLKNeqNQkyiUDeMJJiUoy69rDrDf88a1keMiNUIRG2HAwciT5tpvWK7tyV90XLzrt6DBUqWAi7PdNj0P40JzaMpuPb9T4C/HC6S1y3S/orlhqNkDCPABdAHffKfFgvTJNv+4lse2FkvGe2+CcMWM3oitWRbTa+mxHfNi6eWdOtv9N/ZO3RHtfh+Mv/80d/MthqvOLqVYLo5MsUfjiGFYQK9YITfsxjB7yEgaDjQBfGG6VlmmwlmzQknCf4PLpB0UOixc7+rDuNHrisbUQUXMARougOTD+EV6IM70tDWqGQ2d5TO/YCJuOMcZUl0gFWB4bB3YGBRYtnUVCmdqmtyPIFzktwE7Dvc+FIv5hlMJow885XpwAQzruyJKdEdh05KuVhLqKVpk0Wb+GkaGsdfYp8y031/1AmZ/Fc6RcQsnbgdTZwxkFajCm+2Sh4IvLu/nQdC4PtZhgiJwvP/EyKQrcTIQ+yMv6Wy2VC1UbKi9sygR/pvxq3677PoCyxue1waOFsOHlju7V+KshsPPWDfd+ijrof+1+YljqAfS+QTRKZk7NJ5+Q8um9pK2tqMgKScjcvWzzsaxa0VI5fk9FQr4Ts2FFApNV8cquKsjAN0Vijys5JmZY36VorYKmIZDOo04h5tM654JMJChoswAjh4ULVxOpXCDhrwWWR7p2YyyZMEPVXWKCPsQNymbdY72bQAgjJC88a5Ut3gG8QfwIq6uhJOYiavgjrsq2Ckv5+6QJElAuJ60Gti3nuMyzZXNuy7W9AWNNyqxvkQeme2YLomrE6Fw86HriDTSDc1AxoVD+b/NkPIDFrJwNOdO7OJCerQgdb8vPZZOrbVvSU693TPPNbr8L3cYte2HpWJ65xDFq52hJkH5PKyVQHId3/3youynLMr/VGs+sCTnpIQqoiE1SMQ9zzN3Bhmvcd/nyJ0HMcJ/mDTe2Em0Xx3on9UhbgWVHW0pqfmB8cJf4EQjmbKAhdaBP7Fw3/4K13B97Vanx0TzqwY2vPy894B/kxb8Q67U2J1zGX+Vej9KOPcOEQsaSciXfV9rVSHW6wOB8O7cehDq+w7szgIY5mukDlRm3s7BJ/7wdN582+UBpKhk/4i5U8mYkfvpz6DQRj4n6K2pnL6UxtYhVh9w2Vvudx/TsDW+s6zrYOZQ==" },
                    { "signature", "MD:ZCU+K3VayBmvGdnG/y3Png==" },
                    { "templateURL", designUrl },
                    { "ver", "waybill_print_xiaohongshu_secret" }
                };
                    documents.Add(doc);
                    break;
                case PrintTemplateType.PDD:
                    doc = new Dictionary<string, object>
                    {
                        {"data", new Dictionary<string, object>
                        {
                            { "routingInfo", new Dictionary<string, object>
                            {
                                { "endBranchCode", "999633" },
                                { "bigShotName", "351A" },
                                { "endBranchName", "哈尔滨市内包" },
                                { "bigShotCode", "351A" },
                                { "threeSegmentCode", "000-00-00" },
                                { "objectId", 9 }
                            } },
                            { "recipient", new Dictionary<string, object>
                            {
                                { "address", new Dictionary<string, object>
                                {
                                    { "detail", "黑龙江省哈尔滨市道外区xx小区" }
                                } },
                                { "mobile", "159****2676" },
                                { "name", "拼多多" },
                                { "phone", "" }
                            } },
                            { "sender", new Dictionary<string, object>
                            {
                                { "address", new Dictionary<string, object>
                                {
                                    { "city", "杭州市" },
                                    { "detail", "杭州小件" },
                                    { "district", "滨江区" },
                                    { "province", "浙江省" }
                                } },
                                { "mobile", "13012345678" },
                                { "name", "test" },
                                { "phone", "12345678900" }
                            } },
                            { "data", new Dictionary<string, object>
                            {
                                { "packageInfo", new Dictionary<string, object>
                                {
                                    { "items", "" }
                                } }
                            } },
                            { "waybillCode", "5520000401032471" },
                            { "wpCode", "HT" },
                            { "templateUrl", designUrl },
                            { "signature", "0262AD17BAF09BE58AC8BBF6BB39F487" }
                        } }
                    };
                    documents.Add(doc);
                    break;
            }
            // A custom-area document is added only when the row lists custom fields.
            if (!string.IsNullOrEmpty(templateUrl))
            {
                Dictionary<string, object> customMap = new Dictionary<string, object>();
                String[] customFields = templateUrl.Split(',');
                // XIAOHONGSHU rows whose "from" data is 0, the default, map only the four fields
                // below to fixed text lists; every other field path is ignored for them.
                if (templateType == PrintTemplateType.XIAOHONGSHU && tr.GetData("from", 0) == 0)
                {
                    // A field listed twice would make the matching customMap.Add throw
                    // ArgumentException.
                    foreach (string field in customFields)
                    {
                        if (field.Equals("_data.goods.detail[i].xhs_order"))
                        {
                            List<string> xhsOrder = new List<string>();
                            xhsOrder.Add("tradeNo:XXXXXXXX");
                            customMap.Add("order", xhsOrder);
                        }
                        else if (field.Equals("_data.goods.detail[i].xhs_sellerMemo"))
                        {

                            List<string> xhsSellerMemo = new List<string>();
                            xhsSellerMemo.Add("cs_remark:XXXXXXXXX");
                            customMap.Add("sellerMemo", xhsSellerMemo);
                        }
                        else if (field.Equals("_data.goods.detail[i].xhs_buyerMemo"))
                        {
                            List<string> xhsBuyerMemo = new List<string>();
                            xhsBuyerMemo.Add("buyer_message:XXXXXXXXX");
                            customMap.Add("buyerMemo", xhsBuyerMemo);
                        }
                        else if (field.Equals("_data.goods.detail[i].xhs_item"))
                        {
                            List<string> xhsItem = new List<string>();
                            xhsItem.Add("goods_name/spec_name/num");
                            customMap.Add("item", xhsItem);
                        }
                    }
                }
                else
                {
                    // Other rows turn "_data.goods.detail[i]" paths into entries of a goods.detail
                    // list and other "_data." paths into top-level keys; paths with neither prefix
                    // are ignored.
                    List<Dictionary<string, object>> goodsDetailMapList = new List<Dictionary<string, object>>();
                    foreach (string field in customFields)
                    {
                        if (field.StartsWith("_data.goods.detail[i]"))
                        {
                            // The prefix plus its trailing dot is 22 characters, so
                            // "_data.goods.detail[i].sku" yields "sku".
                            string subfield = field.Substring(22);
                            // Each detail field becomes its own one-key dictionary, so two detail
                            // fields give two list entries, not one entry with two keys.
                            goodsDetailMapList.Add(new Dictionary<string, object> { { subfield, "xxxxxx" } });
                        }
                        else if (field.StartsWith("_data."))
                        {
                            // Removes the 6-character "_data." prefix, so "_data.shop_name"
                            // becomes "shop_name". The indexer lets a repeated field overwrite
                            // instead of throwing.
                            customMap[field.Substring(6)] = "XXXXXXXX";
                        }
                    }
                    if (goodsDetailMapList.Count != 0)
                    {
                        customMap["goods"] = new Dictionary<string, object> { { "detail", goodsDetailMapList } };
                    }
                }
                // The custom-area document points at templateURL, the custom area, not at
                // designUrl.
                documents.Add(new Dictionary<string, object> { { "templateURL", templateURL }, { "data", customMap } });
            }

            //发送打印请求
            string requestID = System.Guid.NewGuid().ToString("N");
            Dictionary<string, object> message = new Dictionary<string, object>();
            //直接预览
            List<Dictionary<string, object>> contents = new List<Dictionary<string, object>>();
            List<GoodsDetail> goodsDetails = new List<GoodsDetail>();
            GoodsDetail gd = new GoodsDetail();
            gd.barcode = "bc001";
            gd.skuName = "电脑";
            goodsDetails.Add(gd);
            contents.Add(new Dictionary<string, object> { { "locateDs", goodsDetails } });
            //调用预览
            if (templateType == PrintTemplateType.JD)
            {
                List<string> printDataList = new List<string>();
                printDataList.Add("wiqDBbRQAazRtDwJW1wIhLpBfhRwAKWTYEg3at4lefuZnigzqgomzi9K550N8PWBYrSx/DYd8mhjMQ8Ds4fQdelR2MOsHYtXbcTgQM2x4G0y6uW8BEquiyxwljlt038TJ4O0dSJfUTOLZFr6PenGIHWxBigHc9EeU1WaRWF0ntTnKaKwX6jg79UNbvjcVNM8hrwpb+gITzJ3iGvAw0okL1llKNjAAui2++TUjfe2jqbvbFwdkqZA6cHr/sMl5cCSZkYANPvI6J9UA1kq8lbMoMpTjd2RaPVZdEJ7IwpOQxUdniAULtg0/+DwdoMu1xsgCXoriLTdpMtKa+LbH6DyvfMqUjyYwKQn5BACPs+jVC8AHRwpfTEiS3JRKjgpmYeVi84Ul99Bb7TeSxGXm1bO5P3ugKcIS9CEoLoDsQcmPvc2+S8C9GdAR3IFxROd0+q2ZVPLhnlJvU109vLLeP5LvlAHw/V7K3IO236JlzBLoQk8AquI7DZCZhRmP0s1hac43dp1JN8BUqYPvW2Y9JxnpQj7n66ZhkYRZ3ZK5FySIki5BXqnP/r7sUeFDjKmElOgkgR0WyDUyDY1/4LtkokHMsib37GGgEN5R4hvvgCg67skmGYCUM5BDD9GTiak8qbOqt5g59tFtyIOrOcq8qjTPFaK27SeLGGlWyQwqZe3vupTNFIlT5k2HSYErt2WIEoH8qjfnYqpEYDd4guWer21JJ4CKUXkoZAKWVjf3GEDuqdcuafos5zTyYGqT7zUt/Vm74r2X833yRHIUGcaB6BOeq6NZcuS5GOs03Ba0cnRzufOGNy/J2aDS9/NZVuJ12d18PYzlD0sq014XV6T2Lxddv7v7nLDhfPVYpqN75jerjYTkcK6mjLnVYGJixSGSUg3svhgowiFKNlwgu6pbx9id3XH/g481hNvBcz9JrIR++CI/zTCe9r7ToFYsKDI1X7DxuEohaUGWUKz0b9KD5etOLnzsOkhXt5EZD6AK/T79gNIhG7taw37F+f/U+mdv1PfdXdFZkL/vGkf5cI+aAG6ilW1/ryyckRr2pMbXCy36Tbin+HKrhtKqBS8Du0/RvSjzW/1ffSAy1uXtAK35PD+eOOhGauD66fq/HvW7rF1xp53SYBnIqenfVoGLh+YIPpNRHKqtPC+rz1+KumzIppmWYXBy0D0O9bDS87sDYjVtNKWaV5HMW9AJtdNaDS/HjtGY2IQ5TEn/Gup+IwVNqWkCFLBVGfzr/fvfKbmsT5UjaOnvG2JDcDf0mfOYOBE+RbBoAhYr0etMzBXOfi0la/KhsoJpBORHq29EQPxDAEI4AmsVPREKamw1l4pK543W38NKZG9ckIo484R8p0O0zj3e1kmwNrGvyxPto0o2OZDQ9EpCYsvIf0H1x0QsGpjGhpxkBjvHhnwoIdXoYaBZ09TQCSTaXYdtQgHleQnKmlemm4Ykj9U0tEjdqEngl9H49ZFUpE5JuaQxbY2hmOG438f3On0aP0rGDr7V6u+yLyy9u3ihLrqvdstvly+7pcqGKj7F96A0A81rJ9SLhnu3rZfO1uR7WcUu7a7DQmLECMQlbTCwTvDPDVDiDZHgb5mqRiS/yCLIbZF9HVbZtcr99jkHSCL6dsr2MP/SD28sYCUC9CsJCaASaCTCD1CyZrco/8vWP5Z8gACdOPFPTNb94mmbBrolR7QL1inXWd+2jfALww=");
                message = new Dictionary<string, object>
                {
                    { "orderType", "PRE_View" },
                    { "pin", string.Empty },
                    { "parameters", new Dictionary<string, object>
                        {
                            {"printName","" },
                            {"tradeCode","tradeCode" },
                            {"tempUrl", designUrl },
                            {"printData",printDataList}
                        }
                    }
                };
            } else if (templateType == PrintTemplateType.MEITUAN)
            {
                List<object> documentsMeiTuan = new List<object>();
                List<object> contentsMeiTuan = new List<object>();
                List<object> sendersMeiTuan = new List<object>();
                List<object> orderViewIdsMeiTuan = new List<object>();
                orderViewIdsMeiTuan.Add("272147751359155742");
                Dictionary<string, object> senders = new Dictionary<string, object>
                {
                    {"order_view_id", "272147751359155742"},
                    {"sender", new Dictionary<string, object>{
                        { "sender_address_detail", "22号" },
                        { "sender_phone", "13800000000" },
                        { "sender_city", "上海" },
                        { "sender_street", "徐家汇中心街道" },
                        { "sender_name", "小二y" },
                        { "sender_province", "上海" },
                        { "sender_town", "徐汇区" }
                    }}
                };
                sendersMeiTuan.Add(senders);
                // Same UTC-seconds formula as in PreviewTemplate, but computed separately, so this
                // data timestamp can differ by a second from the connection timestamp.
                int timestamp = (int)(DateTime.Now - TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1))).TotalSeconds;
                contentsMeiTuan.Add(new Dictionary<string, object>
                {
                    {"templateURL", designUrl},
                    {"data", new Dictionary<string, object>{
                        {"senders", sendersMeiTuan},
                        {"order_view_ids", orderViewIdsMeiTuan},
                        {"source", 1},
                        {"timestamp", timestamp},
                        {"poi_id", "YOUR_POI_ID"},
                        {"app_id", "YOUR_APP_ID"},
                        {"sig", GetMeiTuanSign(timestamp)}
                    }}
                });
                Dictionary<string, object> dataMap = new Dictionary<string, object>();
                dataMap.Add("shop_name", "店铺名称");
                contentsMeiTuan.Add(new Dictionary<string, object>
                {
                    {"data", dataMap},
                    {"templateURL", templateURL},
                });
                var documentMeiTuan = new Dictionary<string, object>
                {
                    { "documentID", "9890000160004" },
                    { "thhPrintType", "1" },
                    { "contents", contentsMeiTuan }
                };
                documentsMeiTuan.Add(documentMeiTuan);
                message = new Dictionary<string, object>
                {
                    { "cmd", "print" },
                    { "requestID", "123456879" },
                    { "version", "1.0" },
                    { "task", new Dictionary<string, object>
                        {
                            { "taskID", System.Guid.NewGuid().ToString("N") },
                            { "printer", "OneNote for Windows 10" },
                            { "preview", true },
                            { "previewType", "image" },
                            { "documents", documentsMeiTuan },
                            { "pluginKey", "thh_print_plugin" }
                        }
                    }
                };
            } else if (templateType == PrintTemplateType.DOUYIN) {
                List<object> documentsDouYin = new List<object>();
                List<object> contentsDouYin = new List<object>();
                contentsDouYin.Add(new Dictionary<string, object>
                {
                    { "templateURL", designUrl },
                    {"params",GetParams()},
                    {"signature", "SxhOjdJQx6NS0zPX4XUKzYYHdQPB8Rao9G3YCXf/dDxWG16868JJzNNXxE4O3/EdWSpL3JnBLJjUYXKJqcQaM3KMzIZxNrtoygpHP4IqrK/4rh46imAt2vobZUSA9wdofrTJUgwzIbBrz/vbniY6oXUMsO5cROKndNZ9c2/kUjfXN+DJzBRHHdUxEk/9ti8VLwMXrN9tfxjl4J8/2GZqRDY9PDHEAt2yIJnnOTeu7i1zCE45xDa2jDSaR323/k9OcWIfB9PRiiXdNjR9M3rBeo/QuPjojXOtXgTCsInbpsjNIpJmMxxbYJdTXodRmw0qmjJ+p4PlDCTTHNrg3jQxkg==\n"},
                    { "encryptedData","7/PiudN25xWTVADJoVuNz7NmmeQjujEEZNQnw/8cfRpvohoXgIAsysH2PZB36OujkibfJPikLdVZyUOLYoI/wp1M4yxeOIQJtdbNzQZLbUUqs49Vo97TDzdgqCtm/12F/n6WfJcjkFDGWPC8m2+l2R494TqFd3fZe3mfPZRzU3ILSsYOTw+V7+9VpbPMstW5RnIBazAgusZIEN/SA8hYpqFvpDRyinOBtarREv6WT05sTkj56rOnGSya2N9eEvLXsWSEE1Q9J6ttrd5K9CLf6ihQeHb63+4GVhoL5Zub+PBpDu/DMkuzh7zmAcgJ2OcAVEhvkrrP5Lj1dcoOOuYI/JIrXwXjgtQVRjU++QfMVXtsHIDT0Z88SlXgF3Tra+Bo+xxnRvfqFz6zBSF78Ae8RlKZPCIvysHfkeAge7BgfY5U82fVPT0TU9VhdFTN64JrBjV/X41Ag9nmaVBIZ5YXfE6C6ZB+I4QAVnYbSEZgEEyBVZYjdHxIMqgXzXywPjOQfc+UayOH7/M/6/BZ1N51IA+xXsY9LM5HfEu/VbEffqSjtW8kyfHXI+2iptZH6KBUeZRywpzCSu/Oj/Sl1Bq1HXVyzUN83z7E8LCxlIKcQAfEk46AyFbrmslXXQYGonnUB8ES0Mt2EKMN1g22t4Uwklok1+lNvPsaOo1HRZfM/RRX0ijGokUhmXJyrQkf5MDd7hhsaIxPqQOhVV4QbaYo2BwL00yP+nR0yXMii1b8I+yso5Kr2FMugxNzbMO/6Xl8VKzJrjtkcKrYsHSRN+fwumTnF8RC7ITehvrRVAgQuW/HOMKtHdtivQE+2dBNFtlz3mOQrcPRUtLlCqrBr4iq7losaeDNp3q+TLLVaWBNSSUydiOHrJSbYhf2/tlQJJ15OlQohQfMjMGzuUjJDQjNdy3+uEKcbAqWMrmF7Wecuvj4A2b6WCh2Ljae/smCW2rzRt+N+hO3tHdcHUtvNII5ZHSWheaaq5TJERpAnndU6JSB6bYmj0HJD7oY8799qpAcwE0Lcs3+pJdQfYsV/qle7BSiRG/tKZzF3lL59j4bpJfTvyYwjiJtztZJyxMt6tdREZtWC/7lP3UYjuqjGkVS7kqMyDGJjJD3ZVhOo+drtqyKsJVdQbJ+F6zKnUA1hpgCpzxRvf5RlVpg+GRaRYpw/uqXvShCn7h+MbfrVOMekU9+6zjhv2r6kCePoqvXUY+i8kxLdUGmcdU4Tnia/agnlL46/fceMFCsAqyxmcohxWtYW+oVzcvx4EKucc2KU+bs2zIbkqxIMSlcqI+RYUZMyfpU523EOpFQsPQTVe83jEmD3ALf3NlwgYlxL8YZTe4MhVE12oZcc2bLK8th4ivztN+ZRIuRSJXEs2MyJV/LYNQ4VzbyFX9G4q9mdIaShr6vYtiMyoIZ5SbUTYUu7W06bKPc3H6JRGFQsUbSinX6dJ9t6q9VxDxv5+owzp8a6MmLeMn/lsL01yod5HclQWEtQKZnPc59yRdzys1GrAf1Zp7/VGauxVsv7usBoL0DXAKOcfDG4WDdxuRUEZuaxUCi25RV5ZfOUnA/MyHS2Fe5ECEqflMvx8kTdZyQPV34Fyy9Fdp3pd/06w/TfoGaLsmxvL+QA8x7RbTASMKIosQrQ7SCyQfiTAn2dKxT0PkHs785cvVXv4yWDWQTxjU01rm34g==" }
                });
                documentsDouYin.Add(new Dictionary<string, object>
                {
                    { "templateURL", templateURL},
                    { "data",new Dictionary<string, object>
                        {
                            {"orderId","123456"},
                            {"shopName","ly测试小店"},
                            {"remark","测试"},
                            {"productCount","浙江省"}
                        }
                    }
                });
                var documentDouYin = new Dictionary<string, object>
                {
                    { "documentID", "9890000160004" },
                    { "contents", contentsDouYin }
                };
                documentsDouYin.Add(documentDouYin);
                message = new Dictionary<string, object>
                {
                    { "cmd",  "print"},
                    { "requetID",  "123456879" },
                    { "version", "1.0"},
                    { "task", new Dictionary<string, object>
                        {
                            { "taskID",  "10"},
                            { "printer", "Microsoft Print to PDF"},
                            { "preview", false},
                            { "documents", documentsDouYin }
                        }
                    }
                };
            }
            else if (templateType == PrintTemplateType.WEIPINHUI)
            {
                message = new Dictionary<string, object>
                {
                    {"actionType", "PREVIEW"},
                    { "traceId", "2693680"},
                    { "storeId", "ST97906995"},
                    { "printParamDTO", new Dictionary<string, object>{
                        { "templateUrl", designUrl },
                        {"printDatas", new List<object>{
                            new Dictionary<string, object>{
                                { "printData", "{\"routeCode\":\"310 P115-00 15\",\"receiver.name\":\"Dcp/F0Bvod+neJoHEglxh+DhPwTJ9aKp56kNVd0HIIu+HfepPYFDV2Zz0hGRurXcmovZuzeFl14O2eBWkFKmlQfAr6CNXcZjdbM3F17PwIHQyjuzUiAqJOTN/a4xSjxZ0xzIHoR2N66oNJT5Z7x2jKxTuWZnlnD39uKmi9I2s5s=\",\"sender.address\":\"广东省广州市荔湾区花地街道广新信息大厦\",\"sender.tel\":\"13899999999\",\"sender.name\":\"123联调官方旗舰店\",\"goodsItems\":[{\"goodBrand\":\"123联调官方旗舰店\",\"goodsName\":\"商品名称\",\"goodsQty\":0}],\"transportNo\":\"3120054343259\",\"consolidation\":\"闵行地区包\",\"sender.mobile\":\"\",\"receiver.mobile\":\"\",\"receiver.address\":\"bgyA2X0xRY3a9aaOc2Zux5/3JNDnFa8B6U6pzd6iQaXnumfPrQqFVH6GEGD4Jc8UZYeUsfAE4R0yhPZ2eo3tA651/QNOL51bUANpCW7B1hau8PlFed/UzVrWFdVcSK8Nk1SlwGpo2LqXZ7WSExy+lpSgZzKMV28Deo4RnxOHCL4=\",\"receiver.tel\":\"QbjxlcqFmX9Gz5J+5dYIG9gIHJZjmFUsNzAY3VrAfvLwZHBGN+1pYkEUNekT4mzUWkaayPDbdOhWl9p4v79/FnU5rypr5/tYhiTtRTKmBi+K3KaXxKCG0Gak0Elupijnlleaf69Nm6NkZeyQglSOF7I3YqS6ME+jaz6/q2lsowo=\",\"carrierCode\":\"yunda\",\"proName\":\"P115-00\"}"},
                                { "customData", null},
                                { "templateURL", designUrl},
                                { "storeId", "ST97906995"}
                            }
                        } }
                    } },
                    { "senderData", new Dictionary<string, object>{
                        { "phone", "123" },
                        { "address", "天津天津市河西区3123" },
                        { "name", "测试123" },
                        { "mobile", "1234567" }
                    } }
                };
            } else {
                message = new Dictionary<string, object>
                {
                    { "requestID", requestID },
                    { "cmd", "print" },
                    { "version", "1.0" },
                    { "task", new Dictionary<string, object>
                        {
                            { "previewType", "image" },
                            { "printer", string.Empty },
                            { "taskID", "preview_" + requestID },
                            { "preview", true },
                            { "documents", new List<object>
                                {
                                    new Dictionary<string, object>
                                    {
                                        { "documentID", "98734392847" },
                                        {"contents", documents}
                                    }
                                }
                            }
                        }
                    }
                };
            }
            // The nested dictionaries and lists, including GoodsDetail objects, are serialized
            // with the JSON helper.
            return JSON.Stringify(message);
        }

        /// <summary>
        /// Signature for the MEITUAN connection address: the MD5 of a fixed string with the
        /// timestamp inserted. It must use the same timestamp as the address it goes into.
        /// </summary>
        private static String GetMeiTuanConSign(int time)
        {
            string needToSign = "https://waimaiopen.meituan.com/api/v1/gw/poi/auth?app_id=YOUR_APP_ID&poi_id=YOUR_POI_ID&timestamp=" + time + "YOUR_APP_SECRET";
            return Utils.MD5String(needToSign);
        }

        /// <summary>
        /// Signature for the MEITUAN data block: the MD5 of a fixed string that embeds the same
        /// order id and source used in the request, plus the timestamp.
        /// </summary>
        private static String GetMeiTuanSign(int time)
        {
            string needToSign = "https://waimaiopen.meituan.com/api/v1/gw/logistics/label/inner/batchGetInfo?app_id=YOUR_APP_ID&order_view_ids=[272147751359155742]&poi_id=YOUR_POI_ID&source=1&timestamp=" + time + "YOUR_APP_SECRET";
            return Utils.MD5String(needToSign);
        }

        /// <summary>
        /// Returns the signed query string placed in the DOUYIN contents. The local-time timestamp
        /// is formatted once and used both in the parameters sent to setting.Shop.fxgSign and in
        /// the returned string, so the signed and sent values match.
        /// </summary>
        private static string GetParams()
        {
            string timestamp = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Dictionary<string, object> signParams = new Dictionary<string, object>
            {
                { "app_key", "YOUR_APP_KEY" },
                { "method", "logistics.getShopKey" },
                { "param_json", "{}" },
                { "timestamp", timestamp }
            };
            // The backend computes the sign over the four parameters; the returned string repeats
            // them, in the same order, around it.
            string sign = (string)DB.Call("setting.Shop.fxgSign", signParams);
            return "access_token=YOUR_ACCESS_TOKEN&app_key=YOUR_APP_KEY&method=logistics.getShopKey&param_json={}&sign=" + sign + "&timestamp=" + timestamp + "&v=2";
        }
    }
}
