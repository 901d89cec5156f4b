/*
 * Runs the customer archive window. On load it attaches data sources to the customer list and the
 * detail panes, loads system settings into every element that has a key attribute, and applies the
 * stored exact-or-fuzzy search mode to the search controls. Checking a row in #customer_list, or
 * switching tabs, loads the matching pane of #bottom_tabs for that customer through OnBindTab.
 * Searches, group selection and column imports all rebind #customer_list with customerCustHeaders,
 * so that map must be filled in OnLoad before any of them runs. Edit, disable, recover, class and
 * import actions write through DB and then refresh either the whole list or the single edited row.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "客户档案", Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        View = "crm/customer/customer_archives.html", Width = 1200, Height = 600)]
    class CustomerArchiveWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Custom customer property map built in OnLoad and passed to every bind of #customer_list,
        /// including the ones in OnSearch, ChangeGroup and the column import. It is set to null
        /// again in OnUnload.
        /// </summary>
        Dictionary<string, string> customerCustHeaders;
        // 2为模糊搜索 1为精确搜索
        int crm_archive_accurate_search = 0;
        /// <summary>
        /// Number of days of order history for the order tracking tab, read from config with -2 as
        /// the default. -2 makes that tab alert and load nothing, -1 loads it with no time range,
        /// and a positive value N limits it to the last N days.
        /// </summary>
        int daysLimit;

        /// <summary>
        /// customerCustHeaders has to be loaded before the list is attached, because the attach
        /// call passes it along as the list headers.
        /// </summary>
        protected override void OnLoad()
        {
            // 客户行为与沟通记录绑定
            this.BindAttach(new Dictionary<string, string> {
                {"#address_info","crm.Customer.getAddress"},
                {"#contact_info","crm.Customer.getTelno"},
                {"#log","crm.Customer.getLog"},
                {"#platform_info","crm.Customer.getPlatformCustomer"},
                {"#log_trade","aftersales.refund.Refund.query"},
                {"#log_servicecase","oa.Task.query"}
            });
            // 客户扩展属性
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#prop");
            // The same property load runs twice: first into the #prop element, then with "prop" as
            // an argument. Only the return value of the second call is kept, as the header map.
            customerCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, "prop");

            // 初始化表头、绑定客户列表
            Q("#customer_list").Xcall("attach2", "crm.Customer.query", customerCustHeaders);

            // Collects the key attribute of every element that has one, so that all of those
            // settings are fetched in a single batch call.
            List<string> keys = new List<string>();
            A("[key]").ForEach(
                el => { keys.Add(el.Attr("key")); }
               );

            // The result is cast to a key-to-value dictionary. A key that the call does not return
            // gets no value loaded here.
            IDictionary<string, object> sysSettingMap = (IDictionary<string, object>)DB.Call("setting.SysSetting.getBatch", keys); //批量获取系统参数
            foreach (KeyValuePair<string, object> kv in sysSettingMap)
            {
                var key = kv.Key;
                // Finds the element by an attribute selector on the key. If no element matches,
                // the entry is skipped.
                Element el = Q(string.Format("[key={0}]", key));
                if (el == null) continue;
                LoadValue(el, key, kv.Value);
                // For auto dropdowns, the text of the first child, read after the value has been
                // loaded, is saved as old_value on the element.
                if (el.AttrExists("value_type_auto_dropdown"))
                {
                    el.SetAttr("old_value", el.Child(0).GetText());
                }
            }
            // 精确搜索配置 及元素设置
            crm_archive_accurate_search = DB.Cfg.Get("crm_archive_accurate_search", 2);
            setElementByConfig(crm_archive_accurate_search);

            // 订单详情查询范围  保留天数、近30天
            daysLimit = DB.Cfg.Get("crm_archive_log_order_details", -2);
        }

        /// <summary>
        /// A judge of 1 (exact search) disables the name, customer number and more-search inputs
        /// and hides the import-by-customer-number button. Any other value removes the disabled
        /// attributes and shows the button again. Update(true) runs after either branch.
        /// </summary>
        public void setElementByConfig(int judge)
        {
            if (judge == 1)
            {
                Q("#name").SetAttr("disabled", string.Empty);
                Q("#customer_no").SetAttr("disabled", string.Empty);
                Q("#btn_search_by_customer_no").SetStyleAttr("display", "none");
                Q(".more_search").SetAttr("disabled", string.Empty);
            }
            else
            {
                Q("#name").RemoveAttr("disabled");
                Q("#customer_no").RemoveAttr("disabled");
                Q(".more_search").RemoveAttr("disabled");
                Q("#btn_search_by_customer_no").SetStyleAttr("display", "block");
            }
            Update(true);
        }

        //加载设置项值
        protected void LoadValue(Element element, string key, object value)
        {
            // A radio group is set by selecting the radio whose name is the setting key and whose
            // value is the setting converted to an integer. For example, key k with value "2"
            // matches [name=k][value='2']. If no radio matches, nothing is selected. Every other
            // control type takes the raw value.
            if (element.CtrlType() == CtlType.CTL_RADIO) //单选框设置
            {
                int ival = value.ToInteger();
                Element radio;
                radio = Q(string.Format("[name={0}][value='{1}']", key, ival));
                if (radio != null)
                {
                    radio.SetValue(true, false);
                }
                return;
            }
            element.SetValue(value, false);
        }


        // 切换搜索的时候
        [Htmlayout.ButtonStateChanged("#acc_checkbox")]
        void accSearchChange()
        {
            // The checkbox value, converted to an integer, becomes the new mode. It is kept in the
            // field for OnSearch, written to config so the next load restores it, and applied to
            // the search controls.
            int accurateSearch = Q("#acc_checkbox").GetValue().ToInteger();

            crm_archive_accurate_search = accurateSearch;
            DB.Cfg.Set("crm_archive_accurate_search", accurateSearch);
            setElementByConfig(accurateSearch);
        }

        protected override void OnUnload()
        {
            customerCustHeaders = null;
        }

        //新建
        [Htmlayout.Click("#btn_new")]
        void OnNew()
        {
            // An empty parameter map, with no customerId, opens the editor without a customer. The
            // whole list is refreshed only when the dialog returns IDOK.
            if (DoModal<CustomerEditWindow, Dictionary<string, object>>(null, new Dictionary<string, object>()) == IDOK)
            {
                Q("#customer_list").DbRefresh();
            }
        }

        [Htmlayout.GotFocus("widget[delay_fill]")]
        void OnLoadCustomerProp(Element e)
        {
            // Fills the widget when it gains focus, from the customer custom properties, using its
            // src attribute (default 0).
            e.FillDelay(CustomAttrType.CRM_CUSTOMER_PROP, e.AttrInt("src", 0));
        }

        [Htmlayout.Click("#btn_modify")]
        [Htmlayout.DblClickTR("#customer_list")]
        void OnModify()
        {
            // Both the modify button and a double-click on a row end up here, and both act on
            // whichever row is checked.
            Element trElem = Q("#customer_list tr:checked");
            if (trElem == null)
            {
                Alert("请选择要编辑的条目！");
                return;
            }
            int id = trElem.RecId();
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("customerId", id);
            if (DoModal<CustomerEditWindow, Dictionary<string, object>>(null, param) == IDOK)
            {
                // After a confirmed edit, only the edited row is fetched again and rebound, and
                // its rec_id is set back to the same id, rather than refreshing the whole list.
                var customerRow = DB.Row("crm.Customer.get", id);   // 刷新单条属性行
                trElem.Bind(customerRow, "rec_id", "crm.Customer.query").SetAttr("rec_id", id);

            }
        }

        [Htmlayout.Click("#btn_class")]
        void OnEditClass()
        {
            // The dialog result is tested but nothing follows it, so the list is left unchanged.
            // The class strategy and property dialogs below work the same way.
            if (DoModal<CustomerClassListWindow, bool>(null, false) == IDOK)
            {
            }
        }

        [Htmlayout.Click("#btn_class_strategy")]
        void OnEditClassStrategy()
        {
            if (DoModal<CustomerClassStrategyListWindow, bool>(null, false) == IDOK)
            {
            }
        }

        [Htmlayout.Click("#btn_crm_prop")]
        void OnEditCrmProp()
        {
            if (DoModal<CustomerAttrWindow, bool>(null, false) == IDOK)
            {
            }
        }

        [Htmlayout.SelectChanged("#select_group")]
        void ChangeGroup()
        {
            // Sends the selected group id to the server. When a group comes back, its statement
            // string is JSON-decoded into the conditions for the group query. When null comes
            // back, the list falls back to the normal filter-bar search.
            IDictionary<string, object> groupInfo = (IDictionary<string, object>)DB.Call("crm.Customer.getGroup", Q("#select_group").IntegerValue);
            if (groupInfo != null)
            {
                IDictionary<string, object> statement = (IDictionary<string, object>)CommonUtil.JSON.SafeDecode((string)groupInfo["statement"]);
                Q("#customer_list").DbPageBind2("crm.Customer.queryByGroup", customerCustHeaders, statement);
            }
            else
            {
                OnSearch();
            }
        }

        [Htmlayout.ClickTR("#customer_list")]
        void OnClickCustomerList()
        {
            // Only direct tr children of #customer_list are considered. If no row is checked, the
            // tabs keep whatever they showed before.
            Element tr = Q("#customer_list > tr:checked");
            if (tr == null) return;

            // BindTab hands this customer id to OnBindTab, which picks the pane to load by tab
            // name.
            int customerId = tr.RecId();
            // 加载客户对应信息 (#bottom_tabs)
            this.BindTab("#bottom_tabs", OnBindTab, customerId);

        }

        [Htmlayout.Expanded("#bottom_tabs")]
        void OnBottomTabSwitch()
        {
            // A tab switch reuses the row-click handler, so the newly expanded tab loads for the
            // currently checked customer.
            OnClickCustomerList();
        }

        void OnBindTab(string name, Element el, int customerId)
        {
            // Default window: from 00:00:00 on the same day one month back to 23:59:59 today, so
            // both ends cover whole days. Only the after-sales tab uses it; order tracking builds
            // its own range.
            DateTime prev = Session.Now.AddMonths(-1);
            string time_from = prev.ToString("yyyy-MM-dd");
            time_from += " 00:00:00";
            DateTime now = Session.Now;
            string time_to = now.ToString("yyyy-MM-dd");
            time_to += " 23:59:59";
            switch (name)
            {
                case "address": // 客户地址
                    Q("#address_info").DbBind("crm.Customer.getAddress", customerId, string.Empty);
                    break;
                case "contact":// 联系方式
                    Q("#contact_info").DbBind("crm.Customer.getTelno", customerId);
                    break;
                case "platform":// 平台账号
                    Q("#platform_info").DbBind("crm.Customer.getPlatformCustomer", customerId);
                    break;
                case "log":// 沟通记录
                    Q("#log").DbBind("crm.Customer.getLog", customerId);
                    break;
                case "log_order_detail":// 订单跟踪
                    // -2 is the default used when the config key has no value, so this tab alerts
                    // and loads nothing.
                    if (daysLimit == -2)
                    {
                        Alert("数据库配置有误，请检查");
                        return;
                    }
                    Dictionary<string, object> paramOrderDetails = new Dictionary<string, object>();
                    paramOrderDetails.Add("customer_id", customerId.ToString());
                    // -1 sends only customer_id, with no time range. Otherwise the range runs
                    // daysLimit days back: 30 builds the string "-30", which gives AddDays(-30),
                    // so the range is from 00:00:00 thirty days ago to 23:59:59 today.
                    if (daysLimit != -1)
                    {
                        prev = Session.Now.AddDays(Double.Parse("-" + daysLimit));
                        time_from = prev.ToString("yyyy-MM-dd");
                        time_from += " 00:00:00";
                        time_to = Session.Now.ToString("yyyy-MM-dd");
                        time_to += " 23:59:59";
                        paramOrderDetails.Add("tt_from", time_from);
                        paramOrderDetails.Add("tt_to", time_to);
                    }
                    Q("#log_order_detail").DbPageBind("sales.TradeQuery.detailQuery", paramOrderDetails);
                    break;
                case "log_trade":// 售后记录
                    // After-sales records are filtered by customer id and the one-month window,
                    // sent as agree_from and agree_to.
                    Dictionary<string, object> paramRefund = new Dictionary<string, object>
                    {
                        { "customer_id", customerId.ToString() },
                        {"agree_from", time_from},
                        {"agree_to", time_to}
                    };
                    Q("#log_trade").DbPageBind("aftersales.refund.Refund.query", paramRefund);
                    break;
                case "log_servicecase":// 工单记录
                    // Service cases are looked up by object id with object type 3, the same type
                    // that OnCommandNewServiceCase sets when it creates a case.
                    Dictionary<string, object> paramServiceCase = new Dictionary<string, object>
                    {
                        { "object_id", customerId },
                        { "object_type", 3 }
                    };
                    Q("#log_servicecase").DbPageBind("oa.Task.query", paramServiceCase);
                    break;
            }
        }

        [Htmlayout.Click("#btn_disable")]
        [Htmlayout.Command("#mnu_disable")]
        void OnDisable()
        {
            Element trElem = Q("#customer_list tr:checked");
            if (trElem == null)
            {
                Alert("请选择要停用的条目！");
                return;
            }
            int id = trElem.RecId();
            if (!Confirm("确定停用？")) return;
            // The row id is sent with true to set the disable flag, and then the whole list is
            // reloaded.
            DB.Exec("crm.Customer.setDisable", id, true);
            Q("#customer_list").DbRefresh();
        }

        // 查询
        [Htmlayout.Click("#btn_search")]
        void OnSearch()
        {
            // Collects the [qp] inputs inside .flat_bar into query parameters.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // 命中扩展属性检验
            if (param.ContainsKey("prop1") || param.ContainsKey("prop2") || param.ContainsKey("prop3") || param.ContainsKey("prop4") || param.ContainsKey("prop5") || param.ContainsKey("prop6"))
            {
                // Any of prop1 to prop6 is accepted only when customer_type is present and equals
                // 2. For example, prop3 with customer_type 1, or with no customer_type, alerts and
                // binds nothing.
                if (!param.ContainsKey("customer_type") || param["customer_type"].ToInteger() != 2)
                {
                    Alert("此搜索项需要将客户类型修改为线下批发");
                    return;
                }
            }

            // Mode 1 runs the exact query. Any other mode runs the general query inside
            // DB.Protect(true, 3 * 60 * 1000), a 180000 ms (three-minute) argument.
            if (crm_archive_accurate_search == 1)
            {
                Q("#customer_list").DbPageBind2("crm.Customer.queryByAccurate", customerCustHeaders, param, null);
            }
            else
            {
                using (DB.Protect(true, 3 * 60 * 1000))
                {
                    Q("#customer_list").DbPageBind2("crm.Customer.query", customerCustHeaders, param, null);
                }
            }

            // After an exact search, a row count of exactly one is read as an empty result. Fuzzy
            // searches never show this alert.
            if (A("#customer_list tr").Count == 1 && crm_archive_accurate_search == 1)//精确搜索无结果
            {
                Alert("未查询到匹配的信息");
                return;
            }
        }

        [Htmlayout.MouseClick("#btn_search_bymobile,#btn_search_by_nickname,#btn_search_by_customer_no")]
        void OnClickSearchByMobile(Element e)
        {
            // The clicked button's id sets the import type, the dialog title, the column name and
            // the character limit: mobile is 1 with 40, nickname is 2 with 100, customer number is
            // 3 with 3000. Any other id would keep type 0, empty labels and a limit of 40.
            string elementId = e.Attr("id");
            int columnType = 0;
            string Title = string.Empty;
            string ColumnName = string.Empty;
            int MaxCharCount = 40;
            switch (elementId)
            {
                case "btn_search_bymobile":
                    columnType = 1;
                    Title = "导入手机号筛选";
                    ColumnName = "手机号";
                    MaxCharCount = 40;
                    break;
                case "btn_search_by_nickname":
                    columnType = 2;
                    Title = "导入客户网名";
                    ColumnName = "客户网名";
                    MaxCharCount = 100;
                    break;
                case "btn_search_by_customer_no":
                    columnType = 3;
                    Title = "导入客户编号";
                    ColumnName = "客户编号";
                    MaxCharCount = 3000;
                    break;
            }
            ExcelColumnImportParams columnParams = new ExcelColumnImportParams
            {
                Title = Title,
                ColumnName = ColumnName,
                MaxCharCount = MaxCharCount
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, columnParams) == IDOK)
            {
                // Only a confirmed import rebinds the list. The filter is import_no_type alone,
                // and the imported column data is passed as the extra argument, so filter-bar
                // values are not applied.
                Q("#customer_list").DbPageBind2("crm.Customer.query", customerCustHeaders, new Dictionary<string, object> { { "import_no_type", columnType } }, columnParams.ColumnData);
            }
        }

        [Htmlayout.UpdatePopupUI("#cxt_customer_list")]
        void OnInitPopupMenu()
        {
            // isDisabled is -1 when no data row is checked, and then both items stay disabled.
            // Otherwise it is the row's is_disabled data (default 0): 0 enables only the disable
            // item, and 1 enables only the recovery item.
            Element elRow = Q("#customer_list > tr:checked:not(.header)");
            int isDisabled = elRow == null ? -1 : elRow.GetData("is_disabled", 0);
            // Both items are disabled first, so at most one of them ends up enabled.
            this.ForEach(e => { e.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE); }, "#mnu_disable,#mnu_recovery");
            switch (isDisabled)
            {
                case 0:
                    Q("#mnu_disable").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                    break;
                case 1:
                    Q("#mnu_recovery").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                    break;
            }
        }



        //取消禁用
        [Htmlayout.Command("#mnu_recovery")]
        void OnCommandRecovery()
        {
            Element elRow = Q("#customer_list > tr:checked:not(.header)");
            int id = elRow.RecId();
            if (!Confirm("确定恢复客户为正常状态？")) return;
            // After confirmation, the row id is sent with false to clear the disable flag, and
            // then the whole list is reloaded.
            DB.Exec("crm.Customer.setDisable", id, false);
            Q("#customer_list").DbRefresh();
        }

        [Htmlayout.Command("#mnu_servicecase_new")]
        void OnCommandNewServiceCase()
        {
            Element elRow = Q("#customer_list > tr:checked");
            if (elRow == null)
            {
                Alert("请选择订单");
                return;
            }
            int id = elRow.RecId();
            TaskParams param = new TaskParams();
            param.objectType = 3;
            // The object name is the customer nickname, fetched through getUnFuzzyInfo with the
            // row id. The object type, 3, matches the query used by the service case tab.
            param.objectName = (string)DB.Call("crm.Customer.getUnFuzzyInfo", elRow.RecId(), "nickname", 0, 0, string.Empty);
            param.objectId = id;
            if (DoModal<NewServiceCaseWindow, TaskParams>(null, param) != IDOK) return;
        }

        [Htmlayout.Command("#mnu_relate_wangwang")]
        void OnCommandWangWang()
        {
            Element e = Q("#customer_list tr:checked");
            if (e == null)
            {
                Alert("请先选择！");
                return;
            }
            // A null result means the customer was not found, and an empty string means there is
            // no account. Both cases alert and stop.
            object wangWang = DB.Call("crm.Customer.getWangWang", e.RecId());
            if (wangWang == null)
            {
                Alert("系统中不存在该用户");
                return;
            }
            if (string.IsNullOrEmpty((string)wangWang))
            {
                Alert("此用户\"旺旺\"号码不存在！");
                return;
            }

            var buyerNick = (string)wangWang;

            // The second argument is true when the nickname is longer than 12 characters.
            Utils.LaunchTaoBaoWangWang(buyerNick, buyerNick.Length > 12);
        }

        [Htmlayout.Command("#mnu_relate_qq")]
        void OnCommandQQ()
        {
            Element e = Q("#customer_list tr:checked");
            if (e == null)
            {
                Alert("请先选择！");
                return;
            }
            // The QQ number is read from the qq field of the checked list row, not fetched from
            // the server.
            string qq = e.Q("[field='qq']").StringValue;
            if (qq == string.Empty)
            {
                Alert("此用户\"QQ\"号码不存在！");
                return;
            }
            Utils.LaunchQQ(qq);
        }

        [Htmlayout.Command("#mnu_relate_msg")]
        void OnCommandMsg(Element e, BehaviorArguments evt)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["type"] = 3;
            // Every selected row id is passed with type 3. The mobile check reads the field from
            // the element that raised the command.
            var rows = Q("#customer_list").SelectedRowsId(false);
            param["customerIds"] = rows;

            string mobile = evt.Source.Field("mobile").StringValue;
            if (mobile == string.Empty)
            {
                Alert("客户手机号不存在");
                return;
            }
            DoModal<MsgSendWindow, Dictionary<string, object>>(null, param);
        }

        [Htmlayout.Command("#mnu_return_visit_new")]
        void OnCommandReturnVisitNew()
        {

            // All selected customer ids go to the return visit dialog as is, even when the
            // selection is empty.
            List<int> CustomerIds = Q("#customer_list").SelectedRowsId(false);
            Dictionary<string, object> param = new Dictionary<string, object>();
            param["ids"] = CustomerIds;
            if (DoModal<ReturnVisitNewWindow, Dictionary<string, object>>(null, param) != IDOK) return;
        }

        [Htmlayout.Command("#mnu_add_class >div> li")]
        void OnAddClass(Element e)
        {
            // Each menu item holds a class id in its value attribute (default 0). All selected
            // customers are sent with that id in one changeClass call, and then the list is
            // reloaded.
            List<int> rows = Q("#customer_list").SelectedRowsId(false);
            if (rows.Count == 0)
            {
                Alert("请选客户");
                return;
            }
            if (!Confirm("确定要修改所选客户的标签吗？")) return;
            //所选类别id
            int customer_class_id = e.AttrInt("value", 0);
            DB.Exec("crm.Customer.changeClass", rows, customer_class_id);
            Q("#customer_list").DbRefresh();
        }

        /***********************************************导入相关************************************************ */
        [Htmlayout.Click("[import_code='crm_customer_new'] button")]
        void OnImportNew(Element e)
        {
            // The new-customer import passes 1, the update import passes 0, and the class relation
            // import passes nothing. In all three, only an int result other than 0 counts as done
            // and refreshes the list.
            var ret = Q("[import_code='crm_customer_new']").Import(1);
            if (ret is int && ((int)ret) != 0)
            {
                Alert("导入完成");
                Q("#customer_list").DbRefresh();
            }
        }

        [Htmlayout.Click("[import_code='crm_customer_update'] button")]
        void OnImportUpdate(Element e)
        {
            var ret = Q("[import_code='crm_customer_update']").Import(0);
            if (ret is int && ((int)ret) != 0)
            {
                Alert("导入完成");
                Q("#customer_list").DbRefresh();
            }
        }

        [Htmlayout.Click("[import_code='crm_customer_class_relation'] button")]
        void OnImportCustomerClass(Element e)
        {
            var ret = Q("[import_code='crm_customer_class_relation']").Import();
            if (ret is int && ((int)ret) != 0)
            {
                Alert("导入完成");
                Q("#customer_list").DbRefresh();
            }
        }
    }
}
