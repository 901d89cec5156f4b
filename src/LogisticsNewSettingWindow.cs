/*
 * Runs a five-step wizard that sets up a new courier configuration, and afterwards a table of
 * configured couriers with per-row actions. OnLoad asks the database for a count and either starts
 * the wizard at step count+1 or goes straight to the table. Wizard state lives in currentNode and
 * in fields filled as steps pass: authorization stores the shop and first logistics number, step
 * four derives logisticsId and the template, step five loads the address list that five() saves
 * sender details into. Previous and next change currentNode and call clickFooterBtn, which redraws
 * the step indicators and dispatches to the matching moveTo method. Table handlers open modal
 * windows with a parameter dictionary and rebind the table when the dialog returns 1 with a
 * non-zero "success"; SettingToastView is the small message dialog shown on completion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Child window hosting both the wizard (#logistic_flow) and the courier table
    /// (#logistic_table); only one of the two is displayed at a time.
    /// </summary>
    [Window(View = "setting/logistics/logistics_new_setting_view.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "物流-新", Width = 900, Height = 600)]
    class LogisticsNewSettingWindow : BaseWindow<Object>
    {
        /// <summary>
        /// One-based wizard step, 1 to 5, matched to the #boxN panels and #step_N indicators;
        /// starting at 1 means the first step when nothing else sets it.
        /// </summary>
        protected int currentNode = 1;
        /// <summary>
        /// Logistics number returned by the authorization dialog; moveToFour uses it to look up the
        /// logistics row and derive logisticsId.
        /// </summary>
        private String firstLogisticsNo;
        /// <summary>
        /// Set in moveToFour and used by template saving, the step-five address lookup and the
        /// sender update in five().
        /// </summary>
        private int logisticsId;
        private String logisticsTye;
        /// <summary>
        /// Null or empty means no template is chosen; clickNext asks for confirmation in that case
        /// instead of saving.
        /// </summary>
        private String templateId;
        private PrintTemplateType templateType;
        private string shopName;
        private int shopId;
        /// <summary>
        /// Address entries shown on step five, each a dictionary whose "key" is also the radio
        /// label; five() finds the chosen entry by comparing the two.
        /// </summary>
        private IList addressMap;
        /// <summary>
        /// Failed shops reported by an authorization dialog; showAuthErrorList shows .auth_block
        /// only while this list has entries.
        /// </summary>
        private IList errorList;
        private string authErrorMsg = string.Empty;

        public LogisticsNewSettingWindow() : base() { }

        protected override void OnLoad()
        {
            // Count from the database decides the start: 0 opens step 1, 1 opens step 2, and 2 or
            // more skips the wizard and shows the table.
            int i = (int)DB.Call("setting.LogisticsSetting.hasFivePlatformLogisticsSetting");
            if (i >= 2)
            {
                showAuthErrorList();
                showTable();
            }
            else if (i < 2)
            {
                Q("#logistic_flow").SetStyleAttr("display", "block");
                Q("#logistic_table").SetStyleAttr("display", "none");
                // Step is count + 1, so a count of 1 lands on the shop-authorization step.
                currentNode = i + 1;
                clickFooterBtn();
                return;
            }
        }

        private void showTable()
        {
            // Hides every step panel and marks all five indicators finished ("2") before the table
            // is shown.
            for (int i = 1; i <= 5; i++)
            {
                Q("#box" + i).SetStyleAttr("display", "none");
                Q("#step_" + i + " div").SetAttr("finished", "2");
                Q("#step_" + i + " text").SetAttr("finished", "2");
            }
            Q("#logistic_flow").SetStyleAttr("display", "none");
            Q("#logistic_table").SetStyleAttr("display", "block");
            getTable();
        }

        private void clickFooterBtn()
        {
            // Both buttons start hidden; each moveTo method shows only the ones its step needs,
            // and the text is reset because step five relabels next as finish.
            Q("#previous").SetStyleAttr("display", "none");
            Q("#next").SetStyleAttr("display", "none").SetText("下一步");

            // Indicator states: "0" pending, "2" done, "1" current. With currentNode 3, steps 1
            // and 2 become "2", step 3 becomes "1", steps 4 and 5 stay "0", and only #box3 is
            // visible.
            for (int i = 1; i <= 5; i++)
            {
                Q("#box" + i).SetStyleAttr("display", "none");
                Q("#step_" + i + " div").SetAttr("finished", "0");
                Q("#step_" + i + " text").SetAttr("finished", "0");
            }
            for (int i = 1; i < this.currentNode; i++)
            {
                Q("#step_" + i + " div").SetAttr("finished", "2");
                Q("#step_" + i + " text").SetAttr("finished", "2");
            }
            Q("#box" + this.currentNode).SetStyleAttr("display", "block");
            Q("#step_" + this.currentNode + " div").SetAttr("finished", "1");
            Q("#step_" + this.currentNode + " text").SetAttr("finished", "1");

            // A currentNode outside 1 to 5 matches default and leaves the screen with only the
            // reset applied.
            switch (this.currentNode)
            {
                default:
                    break;
                case 1:
                    moveToOne();
                    break;
                case 2:
                    moveToTwo();
                    break;
                case 3:
                    moveToThree();
                    break;
                case 4:
                    moveToFour();
                    break;
                case 5:
                    moveToFive();
                    break;
            }
        }

        private void moveToOne()
        {
            Q("#next").SetStyleAttr("display", "block");
        }

        private void moveToTwo()
        {
            // The next button stays hidden here, so this step is left only through #auth_shop,
            // which advances currentNode itself after a successful authorization.
            Q("#two_info_list").DbBind("setting.LogisticsSetting.authShop");
            if (A("#two_info_list > tr:not(.header)").Count == 0)
            {
                Alert("无可用授权店铺");
                return;
            }
        }

        private void moveToThree()
        {
            Q("#next").SetStyleAttr("display", "block");
        }

        private void moveToFour()
        {
            Q("#next").SetStyleAttr("display", "block");
            Q("#previous").SetStyleAttr("display", "block");
            // The logistics row is looked up by the number stored in authShop; the cast of
            // logistics_id needs that row to exist.
            Row row = DB.Row("setting.LogisticsSetting.one", this.firstLogisticsNo);
            logisticsId = (int)row["logistics_id"];
            // The row's ebill_api value is mapped to a print template type, with CAINIAO as the
            // fallback when it is missing or not mapped.
            this.templateType = LogisticsPrintSetting.platformToPrintType.GetValue((int)row.GetValue("ebill_api", 0), PrintTemplateType.CAINIAO);
            var info = DB.Row("setting.LogisticsSetting.getLogisticsInfo", this.logisticsId);
            Q("#plateform_name").SetText("模板平台：" + info.GetValue("platformName", string.Empty), true);
            Q("#logistics_type").SetText("快递类型：" + info.GetValue("logisticsType", string.Empty), true);

            Q("#four_shop_name").SetText(this.shopName, true);
            Q("#five_shop_name_span").SetText(this.shopName, true);
            // templateId first comes from the logistics info, then is replaced by the first
            // template returned for this type and logistics when that list is not empty.
            templateId = (String)info.GetValue("templateId", string.Empty);
            Q("#template_name").SetText("模板名称：无", true);
            IList templates = (IList)DB.Call("setting.LogisticsSetting.getTemplatesMap", (int)this.templateType, logisticsId);
            if (templates.Count > 0)
            {
                IDictionary<string, object> dic = (IDictionary<string, object>)templates[0];
                templateId = (string)dic["template_id"];
                Q("#show_img").SetStyleAttr("display", "block");
                Q(".show_empty").SetStyleAttr("display", "none");
                var templateName = dic.GetValue("template_name", string.Empty).ToString();
                Q("#template_name").SetText("模板名称：" + templateName).SetAttr("title", templateName);
            }
            else
            {
                Q(".show_empty").SetStyleAttr("display", "block");
                Q("#show_img").SetStyleAttr("display", "none");
            }
            // Loads the preview image for whichever templateId was settled on above.
            prepare();
        }

        private void moveToFive()
        {
            Q("#previous").SetStyleAttr("display", "block");
            Q("#next").SetStyleAttr("display", "block").SetText("完成");

            // An empty address list aborts the wizard and switches to the table view.
            IList addressMap = (IList)DB.Call("setting.LogisticsSetting.listPlatformShopNetSiteAddress", this.logisticsId, this.shopId);
            if (addressMap.Count == 0)
            {
                Alert("网点地址数据为空！");
                showTable();
                return;
            }
            var shopDiv = Q("#address_info");
            // Cleared first so returning to step five through previous does not duplicate the
            // radio buttons.
            shopDiv.Clear();
            foreach (object o in addressMap)
            {
                IDictionary<string, object> map = (IDictionary<string, object>)o;
                // Each entry becomes a radio widget whose text is its "key"; five() reads that
                // text back to find the selected entry.
                Q("#address_info").Append(new Element("widget", (String)map["key"]).SetAttr("type", "radio"), true);
            }
            // Stored only after rendering, so the field always matches the radios on screen.
            this.addressMap = addressMap;
        }

        [Click("#previous")]
        void clickPrevious(Element btn)
        {
            // Previous is shown only on steps four and five, so this goes back at most to step
            // three.
            currentNode--;
            clickFooterBtn();
        }

        [Click("#next")]
        void clickNext(Element btn)
        {
            // On step five the button reads finish; five() saves the sender, switches to the table
            // on success, and never changes currentNode.
            if (currentNode == 5)
            {
                five();
                return;
            }
            // Leaving step four saves the chosen template, or asks for confirmation when none is
            // set; cancelling keeps the wizard on step four.
            if (currentNode == 4)
            {
                if (templateId == null || templateId.Equals(string.Empty))
                {
                    if (!Confirm("未设置模板，确定跳转下一步?"))
                    {
                        return;
                    }
                }
                else
                {
                    DB.Call("setting.LogisticsSetting.saveTemplate", templateId, logisticsId);
                }
            }
            currentNode++;
            clickFooterBtn();
        }

        [Click("#goto_shop")]
        void gotoShop(Element btn)
        {
            Window.FromName("MainWindow").Xcall("Open", "ShopManageWindow");
        }

        [Click("#auth_shop")]
        void authShop()
        {
            // A disabled button means an authorization is already running, so repeated clicks are
            // ignored.
            if (Q("#auth_shop").GetState() == ElementState.STATE_DISABLED)
            {
                return;
            }
            if (A("#two_info_list > tr:not(.header)").Count == 0)
            {
                Alert("无可用授权店铺");
                return;
            }
            // While the database call runs the button is hidden and a progress message is shown;
            // the finally block restores the button even when the call throws.
            Q("#auth_shop").SetState(ElementState.STATE_DISABLED).SetValue("正在授权").SetStyleAttr("display", "none");
            Q("#auth_shop_msg").SetStyleAttr("display", "block");
            IDictionary<string, object> dicParam;
            try
            {
                dicParam = (IDictionary<string, object>)DB.Call("setting.LogisticsSetting.authShopAutoGetLogistics");
            }
            finally
            {
                Q("#auth_shop_msg").SetStyleAttr("display", "none");
                Q("#auth_shop").SetState(0, ElementState.STATE_DISABLED).SetValue("一键授权").SetStyleAttr("display", "block");
            }

            // The returned "error" and "data_map" are passed to AuthorizeLogisticsWindow, which
            // writes its results back into the same param dictionary.
            var error = (string)dicParam.GetValue("error", string.Empty);
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "data_map", dicParam);
            param.Add("error", error);

            var r = DoModal<AuthorizeLogisticsWindow, IDictionary<string, object>>(null, param);
            // Advances only when the dialog returned 1 and set a non-zero "success"; the returned
            // shop, logistics number and error details are kept for later steps.
            if (r == 1 && (int)param.GetValue("success", 0) != 0)
            {
                this.firstLogisticsNo = (string)param["firstLogisticsNo"];
                this.shopName = (string)param["shopName"];
                this.shopId = (int)param["shopId"];
                this.errorList = (IList)param["errorList"];
                this.authErrorMsg = param["authErrorMsg"].ToString();
                currentNode++;
                clickFooterBtn();
            }
        }

        [Click("#right_now_down_load")]
        void updatePrintUtil()
        {
            string zip_url = "https://static-resources.example/production/download/print-assistant.exe";
            Utils.ShellExec(zip_url);
        }
        //章：设置模板
        void prepare()
        {
            // Looks up the current template; when none is found the preview is left as it was.
            LorreZo.Model.Row temp = DB.Row("setting.LogisticsSetting.getTemplate", templateId);
            if (temp == null)
            {
                return;
            }
            // A detached div carries the template fields as element data for showPreView, which
            // reads only the preview URL, defaulting to an empty string.
            Element div = new Element("div");
            div.SetData("template_url", temp["templateUrl"]);
            div.SetData("custom_fields", temp["customFields"]);
            div.SetData("custom_area_url", temp["customAreaUrl"]);
            div.SetData("perview_url", temp.GetValue("perviewUrl", string.Empty));
            showPreView(div);
        }
        //预览图
        void showPreView(Element tr)
        {
            String img_url = tr.GetData("perview_url", string.Empty);
            Q("#show_img").SetAttr("src", img_url);
        }

        [Click("#right_now_save_template")]
        void saveTemplate()
        {
            Element selectOption = Q("#template_lines > widget").SelectedOption();
            // Saves only when the selected option has a non-empty value.
            if (selectOption.Attr("value").Equals(string.Empty))
            {
                return;
            }
            DB.Call("setting.LogisticsSetting.saveTemplate", templateId, logisticsId);
            Alert("更新成功");
        }

        [Click("#right_now_update_template")]
        void updateTemplate()
        {
            // A non-empty error from the template download is shown, but the list is still
            // reloaded and the first template chosen, as in moveToFour.
            string err = (string)DB.Call("setting.PrintTemplate.downloadIspPrintTemplatesForTm");
            if (err.Length > 0)
            {
                Alert(err);
            }
            IList<object> templates = (IList<object>)DB.Call("setting.LogisticsSetting.getTemplatesMap", (int)this.templateType, logisticsId);
            if (templates.Count > 0)
            {
                IDictionary<string, object> dic = (IDictionary<string, object>)templates[0];
                templateId = (string)dic["template_id"];
                Q("#show_img").SetStyleAttr("display", "block");
                Q(".show_empty").SetStyleAttr("display", "none");
                var templateName = dic.GetValue("template_name", string.Empty).ToString();
                Q("#template_name").SetText("模板名称：" + templateName).SetAttr("title", templateName);
            }
            else
            {
                Q(".show_empty").SetStyleAttr("display", "block");
                Q("#show_img").SetStyleAttr("display", "none");
            }
            prepare();
        }

        void JumpToTemplateWeb(Dictionary<string, object> param)
        {
            IDictionary<string, object> rtn = (IDictionary<string, object>)DB.Call("setting.PrintTemplate.printTemplateSettingForTm", param);
            // A reply without "url" is treated as a failure and its "message" is shown; otherwise
            // the URL is opened through the shell.
            if (!rtn.ContainsKey("url"))
            {
                Alert((string)rtn["message"]);
                return;
            }
            string url = (string)rtn["url"];
            Utils.ShellExec(url);
        }

        [Click("#create_template")]
        void OnClickCreate()
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            // Type 1 asks for a create page; OnClickEdit sends type 2 with the template id.
            dic.Add("type", 1);
            JumpToTemplateWeb(dic);
        }

        [Click("#down_load_assembly")]
        void downLoadAssembly()
        {
            updatePrintUtil();
        }

        [Click("#edit_model_btn")]
        void OnClickEdit()
        {
            // Editing needs a chosen template, so an empty templateId stops here with a prompt.
            if (templateId.Equals(string.Empty))
            {
                Alert("请去编辑模板");
                return;
            }
            Dictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("type", 2);
            dic.Add("template_id", templateId);
            JumpToTemplateWeb(dic);
        }


        void five()
        {
            String contact = (string)Q("#sender_name").GetValue();
            String phone = (string)Q("#sender_phone").GetValue();
            String telno = (string)Q("#sender_telno").GetValue();
            // Contact and mobile phone are required, the landline is optional, and a checked
            // address radio must exist before anything is written.
            if (contact == null || contact.Equals(string.Empty))
            {
                Alert("请输入正确的发件人姓名");
                return;
            }
            if (phone == null || phone.Equals(string.Empty))
            {
                Alert("请输入正确的发件人手机");
                return;
            }
            Element radioBtn = Q("#address_info > widget:checked");
            if (radioBtn == null)
            {
                Alert("请选择发货人地址");
                return;
            }
            // Every entry loses old sender fields, so only the matched entry carries contact,
            // phone and telno when it is sent to updateSender.
            foreach (object o in addressMap)
            {
                IDictionary<string, object> map = (IDictionary<string, object>)o;
                map.Remove("contact");
                map.Remove("phone");
                map.Remove("telno");
                if (((string)map.GetValue("key", string.Empty)).Equals(radioBtn.GetText()))
                {
                    map.Add("contact", contact);
                    map.Add("phone", phone);
                    map.Add("telno", telno);
                    bool rtn = (bool)DB.Call("setting.LogisticsSetting.updateSender", logisticsId, map);
                    // On success a confirmation toast is shown, the auth-error block is refreshed
                    // and the window switches to the table view.
                    if (rtn == true)
                    {
                        IDictionary<string, object> para = SettingToastView.fullInToast(1, "恭喜您!可以去打单发货了。", string.Empty, "知道了", null, null);
                        DoModal<SettingToastView, IDictionary<string, object>>(null, para);
                        showAuthErrorList();
                        showTable();
                        return;
                    }
                    else
                    {
                        Alert("更新失败");
                        map.Remove("contact");
                        map.Remove("phone");
                        map.Remove("telno");
                        // On failure the sender fields are removed again and the search stops, so
                        // the wizard stays on step five.
                        break;
                    }
                }
            }
        }

        [Click("#table_print_down")]
        void tablePrintDown()
        {
            string zip_url = "https://static-resources.example/production/download/print-assistant.exe";
            Utils.ShellExec(zip_url);
        }

        [Click("#table_new_auth")]
        void tableNewAuth()
        {
            IDictionary<string, object> param = NewSettingConfig.getMap();
            int r = DoModal<AuthShopWindow, IDictionary<string, object>>(null, param);
            // Error details are taken from the dialog whenever it returns 1, but the table is
            // rebound only when "success" is non-zero.
            if (r == 1)
            {
                if ((int)param.GetValue("success", 0) != 0)
                {
                    getTable();
                }
                this.errorList = (IList)param.GetValue("errorList", new List<object>());
                this.authErrorMsg = (string)param.GetValue("authErrorMsg", string.Empty);
                showAuthErrorList();
            }
        }

        [Click("#see_auth_error_btn")]
        private void clickSeeAuthErrorList()
        {
            // Opens the authorization dialog in review mode with the stored failures and message.
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "errorList", errorList);
            param.Add("authErrorMsg", authErrorMsg);
            DoModal<AuthorizeLogisticsWindow, IDictionary<string, object>>(null, param, "授权失败的店铺");
        }

        [Click("#close_auth")]
        private void clickCloseAuthErrorList()
        {
            // Emptying the list makes showAuthErrorList hide the block.
            this.errorList.Clear();
            showAuthErrorList();
        }

        void showAuthErrorList()
        {
            if (this.errorList == null || this.errorList.Count == 0)
            {
                Q(".auth_block").SetStyleAttr("display", "none");
                return;
            }
            Q(".auth_block").SetStyleAttr("display", "block");
        }

        void getTable()
        {
            var table = Q("#new_setting_table_list");
            // Binds one page of results filtered by the #search_board fields; the disable link is
            // then hidden in every row for employees without the disable right.
            table.DbPageBind("setting.LogisticsSetting.list2", Q("#search_board").ToQueryParam());
            if (!DB.Call("setting.EmployeeRights.hasRight", "setting_basic_logistics_disable").ToBool())
            {
                var trs = A("#new_setting_table_list > tr:not(.header)");
                foreach (var tr in trs)
                {
                    if (tr.Q("span[field=ex_die]") != null)
                    {
                        // Visibility rather than display keeps the table column layout unchanged.
                        tr.Q("span[field=ex_die]").RemoveAttr("class").SetStyleAttr("visibility", "hidden");
                    }
                }
            }
        }

        [Click("#old_logistics_view")]
        void openOldLogisticsView()
        {
            Window.FromName("MainWindow").Xcall("Open", "LogisticsManageWindow");
        }

        [Click("#btn_search")]
        void tableSearch()
        {
            getTable();
        }

        [Click("#clear_search")]
        void tableClearSearch()
        {
            // Empties the three filters, then rebinds so the table shows unfiltered results.
            Q("[qp='shop_name_select']").SetValue(string.Empty);
            Q("[qp='platform_name_select']").SetValue(string.Empty);
            Q("[qp='logistics_type_select']").SetValue(string.Empty);
            getTable();
        }

        [Click("[field='ex_die']")]
        void exDie(Element ev)
        {
            if (!Confirm("是否停用此物流?"))
            {
                return;
            }
            // The row's courier id comes from the clicked link's logistics_id attribute.
            var logisticsId = ev.Attr("logistics_id").ToInteger();
            DB.Call("setting.LogisticsSetting.updateDisable", logisticsId, true);
            Alert("停用成功!");
            getTable();
        }

        [Click("[field='ex_reborn']")]
        void exReborn(Element ev)
        {
            if (!Confirm("是否启用此物流?"))
            {
                return;
            }
            var logisticsId = ev.Attr("logistics_id").ToInteger();
            DB.Call("setting.LogisticsSetting.updateDisable", logisticsId, false);
            getTable();
        }

        [DblClickTR("#new_setting_table_list")]
        [Click("[field='ex_setting']")]
        void exSetting(Element ev)
        {
            // Shared by the settings link and a row double-click; when the event element gives 0,
            // the id is read from the settings link in the checked row, and nothing happens
            // without one.
            int logisticsId = ev.Attr("logistics_id").ToInteger();
            if (logisticsId == 0)
            {
                Element e = ev.Q("tr:checked").FindFirst("[field='ex_setting']");
                if (e == null)
                {
                    return;
                }
                logisticsId = e.Attr("logistics_id").ToInteger();
            }
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "logistics_id", logisticsId);
            // The table is rebound only when the settings dialog returns 1 with a non-zero
            // "success".
            int r = DoModal<SettingWindow, IDictionary<string, object>>(null, param);
            if (r == 1 && (int)param.GetValue("success", 0) != 0)
            {
                getTable();
            }
        }

        [Click("[class='f5']")]
        void f5Table(Element ev)
        {
            getTable();
            Alert("刷新成功");
        }

        [Click("[class='f5_count']")]
        void f5CountTable(Element ev)
        {
            // An empty string from the quantity refresh means success; any other text is shown as
            // the message.
            string rtn = (string)DB.Call("setting.LogisticsSetting.refreshQuantity2");
            getTable();
            Alert(rtn.Equals(string.Empty) ? "刷新成功" : rtn);
        }

        [Click("[field='ip_pre_view']")]
        void ipPrevView(Element ev)
        {
            int logisticsId = ev.Attr("logistics_id").ToInteger();
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "logistics_id", logisticsId);
            // The "prev" flag is passed to the print window in preview mode.
            param.Add("prev", true);
            DoModal<PrevLogisticsPrintWindow, IDictionary<string, object>>(null, param, "预览打印模板");
        }

        [Click("[field='ip_add_template']")]
        void ipAddTemplate(Element ev)
        {
            int logisticsId = ev.Attr("logistics_id").ToInteger();
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "logistics_id", logisticsId);
            int r = DoModal<LogisticsPrintWindow, IDictionary<string, object>>(null, param);
            if (r == 1 && (int)param.GetValue("success", 0) != 0)
            {
                getTable();
            }
        }

        [Click("[field='ip_update_template']")]
        void ipUpdateTemplate(Element ev)
        {
            int logisticsId = ev.Attr("logistics_id").ToInteger();
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "logistics_id", logisticsId);
            int r = DoModal<LogisticsPrintWindow, IDictionary<string, object>>(null, param);
            if (r == 1 && (int)param.GetValue("success", 0) != 0)
            {
                getTable();
            }
        }

        [Click("[field='update_address']")]
        void updateAddress(Element ev)
        {
            int logisticsId = ev.Attr("logistics_id").ToInteger();
            int shopId = ev.Attr("shop_id").ToInteger();
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "logistics_id", logisticsId);
            param.Add("shop_id", shopId);
            try
            {
                // The address list is fetched before the dialog opens; any failure stops here and
                // no dialog is shown.
                param.Add("address_list", (IList)DB.Call("setting.LogisticsSetting.listPlatformShopNetSiteAddress", logisticsId, shopId));
            }
            catch (Exception e)
            {
                // Messages containing "expired" or "invalid" get a prompt to authorize the shop
                // again; other errors are shown as they are.
                if (e.Message.Contains("过期") || e.Message.Contains("失效"))
                {
                    Alert("该店铺授权失效，请重新授权");
                }
                else
                {
                    Alert(e.Message);
                }
                return;
            }
            
            int r = DoModal<EditLogisticsAddressWindow, IDictionary<string, object>>(null, param);
            if (r == 1 && (int)param.GetValue("success", 0) != 0)
            {
                getTable();
            }
        }

        [Click("[field='add_address']")]
        void addAddress(Element ev)
        {
            int logisticsId = ev.Attr("logistics_id").ToInteger();
            int shopId = ev.Attr("shop_id").ToInteger();
            IDictionary<string, object> param = NewSettingConfig.getMap(null, "logistics_id", logisticsId);
            param.Add("shop_id", shopId);
            try
            {
                // Same lookup and error handling as updateAddress; only the button that calls it
                // differs.
                param.Add("address_list", (IList)DB.Call("setting.LogisticsSetting.listPlatformShopNetSiteAddress", logisticsId, shopId));
            }
            catch (Exception e)
            {
                if (e.Message.Contains("过期") || e.Message.Contains("失效"))
                {
                    Alert("该店铺授权失效，请重新授权");
                }
                else
                {
                    Alert(e.Message);
                }
                return;
            }
            
            int r = DoModal<EditLogisticsAddressWindow, IDictionary<string, object>>(null, param);
            if (r == 1 && (int)param.GetValue("success", 0) != 0)
            {
                getTable();
            }
        }

        [Click("#wfhc")]
        void wfhc(Element ev)
        {
            DoModal<LogisticsPrintNotice, IDictionary<string, object>>(null, NewSettingConfig.getMap());
        }

        [Click("#stop_logistics")]
        void stopLogistics(Element ev)
        {
           Window.FromName("MainWindow").Xcall("Open", "LogisticsStopDeliverAreaWindow");
        }

        [Click("#logistics_like")]
        void logisticsGroup(Element ev)
        {
            Window.FromName("MainWindow").Xcall("Open", "LogisticsMatchFeeNewWindow");
        }
    }


    /// <summary>
    /// Modal message dialog whose arguments come from fullInToast.
    /// </summary>
    [Window(View = "setting/logistics/new_setting_toys/advice_toast.html", Title = "提示", Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 500, Height = 300)]
    class SettingToastView : BaseWindow<IDictionary<string, object>>
    {
        public SettingToastView() : base() { }

        protected override void OnLoad()
        {
            // "type" picks which #imgN icon is shown, 1 by default; title, content and button text
            // default to empty.
            int type = (int)args.GetValue("type", 1);
            string title = (string)args.GetValue("title", string.Empty);
            string content = (string)args.GetValue("content", string.Empty);
            string okValue = (string)args.GetValue("OK_value", string.Empty);
            Q("#title").SetText(title);
            Q("#content").SetText(content);
            Q("#img" + type).SetStyleAttr("display", "block");
            Q("#OK").SetValue(okValue);
        }

        [Click("#OK")]
        private void close()
        {
            // Without an OK_action the dialog ends with 1; with one, the action gets OK_param (a
            // new map when that is absent) and this method does not end the dialog.
            Action<IDictionary<string, object>> action = (Action<IDictionary<string, object>>)args.GetValue("OK_action", null);
            if (action == null)
            {
                EndDialog(1);
                return;
            }
            IDictionary<string, object> param = (IDictionary<string, object>)args.GetValue("OK_param", NewSettingConfig.getMap());
            action(param);
        }

        public static IDictionary<string, object> fullInToast(int type, string title, string content, string btnValue, Action<IDictionary<string, object>> action, IDictionary<string, object> param)
        {
            // OK_action and OK_param are added only when an action is given, so a null action, as
            // five() passes, gives a button that just closes.
            IDictionary<string, object> temp = NewSettingConfig.getMap(null, "type", type);
            temp.Add("content", content);
            temp.Add("title", title);
            temp.Add("OK_value", btnValue);
            if (action != null)
            {
                temp.Add("OK_action", action);
                temp.Add("OK_param", param);
            }
            return temp;
        }
    }
}
