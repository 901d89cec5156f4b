/*
 * Runs a logistics-trace screen plus two dialogs that manage per-order-type trace settings. The
 * main window stores the order type picked in #order_type. That value chooses which of three
 * server queries fills the trace list and which logistics list fills the filter popup. Searches
 * start from the filter bar, from an external parameter dictionary or from an imported column of
 * numbers. Menu commands send the selected row ids to server calls and show any returned failures
 * in an error list. The appoint window binds one table per order-type tab and opens the editor
 * dialog with a CfgLogisticsAppoint carrying the record id and order type; the editor saves
 * through logisticsAppointSave.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Control;
using LorreZo.Model;
using System.Drawing;
using fastJSON;
using LorreZo.Service;
using CommonUtil;
using JSON = fastJSON.JSON;
using Htmlayout;

namespace LorreZo.Control
{
    //销售物流追踪
    [Window(Title = "物流追踪界面", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768, View = "statistic/sta_send/sales_logistics_trace.html")]
    class SalesLogisticsTraceWindow : BaseWindow<object>
    {
        /// <summary>
        /// Written only by OnSelectChange and read by SearchImpl and OnClickSearchByLogistics to
        /// pick the query, so OnSelectChange must run before any search; values other than 1, 10 or
        /// 12 make the searches bind nothing.
        /// </summary>
        int orderType;//单据来源
        protected override void OnLoad()
        {
            // Done before any branch, so the detail list has its query registered even when the
            // early return below skips the date setup and the search.
            Q("#sales_logistics_trace_detail_list").Xcall("attach", "statistic.GoodsSendStatistic.getLogisticsDetail");
            // With the local dashboard_stop_query flag set, only the order type and logistics
            // popup are refreshed; no default range is written and no search runs.
            if (Model.LDB.Cfg.Get("dashboard_stop_query", false))
            {
                OnSelectChange();
                return;
            }            
            if (Model.DB.Cfg.Get("export_trace_switch", 0) == 0)
            {
                Q("#btn_trace_exprot").SetStyleAttr("display", "none");
            }
            // The range covers seven calendar days including today, from midnight six days back to
            // the last second of today.
            string from = Session.Now.AddDays(-6).ToString("yyyy-MM-dd") + " 00:00:00";
            string to = Session.Now.ToString("yyyy-MM-dd") + " 23:59:59";
            // The same strings go into defval as well as the current value, so the fields carry
            // their default range alongside what is shown.
            Q("[qp=consign_from]").SetValue(from).SetAttr("defval", from);
            Q("[qp=consign_to]").SetValue(to).SetAttr("defval", to);
            // The order-type refresh and first search are deferred by 10 ms through the window
            // timer instead of running inside OnLoad. When sys_not_show_bigdata_onload is set, the
            // list only gets the sales query attached and stays empty until the user searches.
            Window.SetTimeout(() =>
            {
                OnSelectChange();
                if (Model.DB.Cfg.Get("sys_not_show_bigdata_onload", false))
                {
                    Q("#sales_logistics_trace_list").Xcall("attach", "statistic.GoodsSendStatistic.querySalesLogisticsTrace");
                }
                else
                {
                    OnClickSearch();
                }
            }, 10, false);
        }

        // 单据来源切换
        [SelectChanged("#order_type")]
        void OnSelectChange()
        {
            // Order type 1 removes the body's notrade attribute and shows the .pk elements. The
            // export button is shown only when export_trace_switch is exactly 1. Every other type
            // sets notrade and hides both the button and the .pk elements.
            orderType = Q("#order_type").GetValue().ToInteger();
            var root = Q("body");
            if (orderType != 1)
            {
                root.SetAttr("notrade", string.Empty);
                Q("#btn_trace_exprot").SetStyleAttr("display", "none");
                Q(".pk").SetStyleAttr("display", "none");
            }
            else
            {
                root.RemoveAttr("notrade");
                if (Model.DB.Cfg.Get("export_trace_switch", 0) == 1)
                {
                    Q("#btn_trace_exprot").SetStyleAttr("display", "block");
                }
                Q(".pk").SetStyleAttr("display", "block");
            }
            Model.RowSet logisticsList;
            // Order type 12 lists every logistics entry from allList; all other types use
            // salesList.
            if (orderType == 12)
            {
                logisticsList = Model.DB.Rows("setting.Logistics.allList");
            }
            else
            {
                logisticsList = Model.DB.Rows("setting.Logistics.salesList");
            }
            // Clearing first keeps repeated type switches from piling up options. The rebuilt list
            // starts with value 0 for no logistics, then one option per row with column 0 as value
            // and column 1 as text.
            var target = Q("[qp=logistics_id] popup widget").Clear();
            target.Append(new Element("option").SetAttr("value", 0).SetText("无"));
            foreach (Model.Row i in logisticsList)
            {
                var o = new Element("option").SetAttr("value", i[0]).SetText(i[1].ToString());
                target.Append(o);
            }
            // Clears the selection so a logistics id picked under the previous order type is not
            // carried into the next search.
            Q("[qp=logistics_id]").SetValue(null);
        }

        //指定追踪方式
        [Click("#btn_shop_appoint")]
        void OnBtnSearch()
        {
            DoModal<AppointLogisticsTraceWindow, object>(null, this.args, null);
        }

        // 导出物流追踪记录
        [Click("#btn_trace_exprot")]
        void OnBtnExport()
        {
            DoModal<BatchExportSalesLogisticsTraceRecordsWindow, object>(null, this.args, null);
        }

        //轨迹获取方式
        [Click("#btn_trace_appoint")]
        void OnBtnAppoint()
        {
            DoModal<LogisticsTraceChoiseWindow, int>(null, 0, null);
        }

        //查询关键词
        [Click("#btn_trace_keyword")]
        void OnBtnKeyWord()
        {
            DoModal<LogisticsTraceKeywordWindow, int>(null, 0, null);
        }
        //查询关键词
        [Click("#btn_to_received_keyword")]
        void OnBtnToReceviedKeyWord()
        {
            DoModal<ToReceivedKeywordWindow, int>(null, 0, null);
        }

        // 修改标记
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.LOGISTICS_TRACE);
            // Refreshes the flag select after the flag dialog closes, so flags edited there appear
            // as choices.
            Q("#logistics_trace_flag").DbRefresh();
        }
        [SelectChanged("#logistics_trace_flag"), Command("#mnu_chg_flag > li")]
        void OnChgFlag(Element e)
        {
            // Handles both the flag select and the context-menu items. Picking a select option
            // marked unuse resets the select to 0 and stops without asking.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            if (!this.Confirm("确定修改标记吗？")) return;
            // A menu item carries the flag id in its value attribute; the select supplies its own
            // integer value.
            int flagId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            var ids = Q("#sales_logistics_trace_list").SelectedRowsId();
            if (ids.Count == 0) { this.Alert("请选择需修改标记单据"); return; }
            DB.Call("statistic.GoodsSendStatistic.changeFlag", ids, flagId);
            // Only the selected rows are passed on after the change, not the whole list.
            this.RefreshSelectedOrders(ids);
        }

        void RefreshSelectedOrders(List<int> ids)
        {
            // Passes the batch query, the rec_id key column and the changed ids, plus the list's
            // main sales query name, to RebindSelected.
            this.RebindSelected("#sales_logistics_trace_list", "statistic.GoodsSendStatistic.logisticsTraceBatchQuery", "rec_id", ids, "statistic.GoodsSendStatistic.querySalesLogisticsTrace");
        }

        /// <summary>
        /// Entry point for callers that supply filters as a dictionary. The dictionary goes to
        /// fillParams first. A missing logistics_status defaults to -2, and -2 or -3 set the status
        /// control to -1. The search then uses the incoming dictionary rather than re-reading the
        /// filter bar.
        /// </summary>
        public override void webExcMethod(Dictionary<string, object> param)
        {
            fillParams(param);
            var logistics_status = param.GetValue("logistics_status", -2).ToInteger();
            if (logistics_status == -2 || logistics_status == -3)
            {
                Q("[qp=logistics_status]").SetValue(-1);
            }
            SearchImpl(param);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects every [qp] element under .flat_bar into the parameter dictionary, the same
            // shape webExcMethod passes in.
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            SearchImpl(queryParams);
        }

        void SearchImpl(Dictionary<string, object> queryParams)
        {
            // 3 * 60 * 1000 is 180000 milliseconds, three minutes. The using block ends the
            // protected scope even if a bind throws.
            using (DB.Protect(true, 3 * 60 * 1000))
            {
                if (orderType == 1)
                {
                    Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.querySalesLogisticsTrace", queryParams);
                    // Only the sales query appends this note to the title of each sync_time
                    // element after binding.
                    Q("#sales_logistics_trace_list").A("[field=sync_time]").ForEach(e => e.SetAttr("title", e.Attr("title") + " 分销订单的回传时间在供销端为第一次物流同步时间，第一次同步失败分销端再次更新时此时间不联动更新"));
                }
                else if (orderType == 10)
                {
                    Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.queryPurchaseLogisticsTrace", queryParams);
                }
                else if (orderType == 12)
                {
                    Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.queryReturnLogisticsTrace", queryParams);
                }
            }
        }

        //查询轨迹详情信息
        [ClickTR("#sales_logistics_trace_list")]
        void OnClickTraceList()
        {
            // Copies the clicked row's flag_id into the flag select, defaulting to 0, so the
            // select shows that row's flag before any change.
            var selectedRow = Q("#sales_logistics_trace_list > tr:checked");
            if (selectedRow == null) { return; }
            int flagId = selectedRow.GetData("flag_id", 0);
            Q("#logistics_trace_flag").SetValue(flagId);
            var traceId = selectedRow.RecId();

            // The bottom tabs are bound with the clicked row's record id, which BindTab receives
            // as traceId.
            this.BindTab("#bottom_tabs", BindTab, traceId);
        }

        void BindTab(string name, Element el, int traceId)
        {
            // Only the detail-list tab gets data; any other tab name falls through with nothing
            // bound.
            switch (name)
            {
                case "sales_logistics_trace_detail_list":
                    el.Q("#sales_logistics_trace_detail_list").DbBind("statistic.GoodsSendStatistic.getLogisticsDetail", traceId);break;
            }
        }



        //物流追踪----手动获取轨迹
        [Command("#mnu_logistics_trace_send")]
        private void OnCommandLogisticsTraceInfo()
        {
            // The selection must hold between 1 and 1000 ids. For example, 1001 ids are rejected
            // before any call, and 150 ids pass.
            var ids = Q("#sales_logistics_trace_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择信息");
                return;
            }
            if (ids.Count > 1000)
            {
                Alert("查询数量不能大于1000条");
                return;
            }
            // The server returns a list of failures. A non-empty list means some numbers failed,
            // and it is shown keyed by id with number and reason columns.
            var rs = (IList)DB.Call("statistic.GoodsSendStatistic.manualLogisticsTraceInfo", ids);            
            if (rs != null && rs.Count > 0)
            {
                Alert("部分查询成功");
                var errorListParams = new ErrorListParams()
                {
                    Title = "物流追踪失败原因",
                    Key = "id",
                    Head = new CommonUtil.TupleList { { "no", "物流单号" }, { "error", "失败原因" } },
                    Rows = rs
                };
                ErrorListWindow.Show(this, errorListParams);
            }
            else
            {
                // With no failures, more than 100 ids gets the message that fetching moved to
                // automatic mode; 100 or fewer gets plain success.
                if (ids.Count > 100)
                {
                    Alert("所选物流轨迹正在获取中，由于数量过多，已转为自动获取，请稍后手动刷新当前页面");
                }
                else
                {
                    Alert("查询成功");
                }                
            }
            // Both lists are refreshed after the call whatever the outcome, so the detail tab
            // reflects new trace data.
            Q("#sales_logistics_trace_list").DbRefresh();
            Q("#sales_logistics_trace_detail_list").DbRefresh();
        }

        [Command("#mnu_logistics_intercept")]
        void OnLogisticsIntercept()
        {
            if (!this.Confirm("物流拦截会通知物流对选中包裹发起拦截操作，拦截成功后会将包裹退回仓库，是否确定拦截？"))
            {
                return;
            }
            // Option 2 is labelled return to the sender address and option 1 return to the sending
            // outlet. The dialog writes the chosen option into back.Value, which is passed to the
            // server.
            var back = new SelectInput
            {
                Title = "请选择拦截方式：",
                heighTitle = "请选择拦截方式",
                Options = new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int,string>(2,"返回寄件人地址"),
                    new KeyValuePair<int,string>(1,"返回寄件网点")
                }
            };
            var importerWindowTip = "注意：";
            var importerTip = new RemarkInput
            {
                Title = importerWindowTip,
                Value = "目前仅支持韵达 顺丰 中通 极兔 德邦”，其中韵达 顺丰 极兔不支持返回寄件网点",
                Color = "red"
            };
            var ret = this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { back, importerTip }, "确定");
            // Any dialog result other than 1 cancels before the selection is read.
            if (ret != 1) return;
            List<int> ids = Q("#sales_logistics_trace_list").SelectedRowsId();
            var rs = (IList)DB.Call("statistic.GoodsSendStatistic.manualInterceptLogisticsByTraceIds", ids,back.Value);
            if (rs != null && rs.Count > 0)
            {
                // Shown only when the server returns rows. The warning states that success means
                // the carrier was notified, not that the parcel was stopped. The one extra button
                // routes to InterceptHandle, and rows use the #error_list_temp template.
                var errorListParams = new ErrorListParams()
                {
                    Title = "执行结果",
                    Warn = "执行成功代表通知成功，不代表拦截成功，拦截结果请持续关注该物流单的物流轨迹。",
                    Buttons = new CommonUtil.TupleList{
                        {"Intercept_set_info","设置中通物流拦截信息"},
                },
                    Click = new Action<Window, string>((self, btn) => InterceptHandle(self, btn)),
                    Head = new CommonUtil.TupleList { { "order_no", "物流单号" }, { "error", "拦截结果" } },
                    Rows = rs,
                    RowTemplate = "#error_list_temp"
                };
                ErrorListWindow.Show(this, errorListParams);
            }
        }

        private void InterceptHandle(Window self, string btnId)
        {
            // Opens the app-key window with an empty object; the button id is not examined, since
            // only one button is configured.
            if (DoModal<InsaleRefundInterceptAppKeyWindow, object>(null, new object()) != IDOK) { return; };
        }
        //物流追踪----物流发件人后四位获取轨迹
        [Command("#mnu_get_logistics_trace_by_sender")]
        private void OnLogisticsTraceInfoBySender()
        {
            var ids = Q("#sales_logistics_trace_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择信息");
                return;
            }
            if (ids.Count > 1000)
            {
                Alert("查询数量不能大于1000条");
                return;
            }
            // Asks for the last four digits of the sender's mobile; the entered text is passed to
            // the server as typed.
            TextInput sender_mobile = new TextInput()
            {
                heighTitle = "查询物流轨迹",
                Title = "请输入物流发件人手机号后四位:",
                Value = string.Empty
            };
            var ret = DoModal<Heigh2TextInputWindow, InputField[]>(null, new InputField[] { sender_mobile });
            if (ret!= 1)
            {
                return;
            }
            var mobile = sender_mobile.Value;
            // Same limits and result handling as the manual trace, with the mobile text as a
            // second argument.
            var rs = (IList)DB.Call("statistic.GoodsSendStatistic.manualLogisticsTraceInfoByMobile", ids, mobile);
            if (rs != null && rs.Count > 0)
            {
                Alert("部分查询成功");
                var errorListParams = new ErrorListParams()
                {
                    Title = "物流追踪失败原因",
                    Key = "id",
                    Head = new CommonUtil.TupleList { { "no", "物流单号" }, { "error", "失败原因" } },
                    Rows = rs
                };
                ErrorListWindow.Show(this, errorListParams);
            }
            else
            {
                if (ids.Count > 100)
                {
                    Alert("所选物流轨迹正在获取中，由于数量过多，已转为自动获取，请稍后手动刷新当前页面");
                }
                else
                {
                    Alert("查询成功");
                }
            }
            Q("#sales_logistics_trace_list").DbRefresh();
            Q("#sales_logistics_trace_detail_list").DbRefresh();
        }

        //物流签收状态异常，重新推送
        [Command("#push_agin_for_status_failed")]
        private void pushStatusFailed()
        {
            var ids = Q("#sales_logistics_trace_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择信息");
                return;
            }
            if (ids.Count > 1000)
            {
                Alert("重新推送数量不能大于1000条");
                return;
            }
            // Set when any checked, visible row's full text contains none of the three allowed
            // status labels; the label may appear anywhere in the row text. For example, three
            // checked rows where one shows none of them abort the push for all three.
            Boolean checkStatus = false;
            Q("#sales_logistics_trace_list").ForEach((element) =>
            {
                //只能重推待查询、未订阅、推送失败的
                if (!element.Text.Contains("未订阅") && !element.Text.Contains("待查询") && !element.Text.Contains("推送失败"))
                {
                    checkStatus = true;
                }
            }, ":root > tr:checked:not([hidden])");
            if (checkStatus)
            {
                Alert("请选择待查询、未订阅、推送失败的单据");
                return;
            }
            // Like the trace commands, failures come back as a list shown with number and reason
            // columns, and both lists are refreshed afterwards.
            var rs = (IList)DB.Call("statistic.GoodsSendStatistic.subscribeLogisticsNoForHandle", ids);
            if (rs != null && rs.Count > 0)
            {
                var errorListParams = new ErrorListParams()
                {
                    Title = "重新推送追踪失败原因",
                    Key = "id",
                    Head = new CommonUtil.TupleList { { "no", "单号" }, { "error", "失败原因" } },
                    Rows = rs
                };
                ErrorListWindow.Show(this, errorListParams);
            }
            else
            {
                if (ids.Count > 100)
                {
                    Alert("所选物流轨迹正在获取中，由于数量过多，已转为自动获取，请稍后手动刷新当前页面");
                }
                else
                {
                    Alert("推送成功");
                }
            }
            Q("#sales_logistics_trace_list").DbRefresh();
            Q("#sales_logistics_trace_detail_list").DbRefresh();
        }



        //物流追踪----物流单号、订单编号、原始单号查询筛选                      
        [MouseClick("#btn_search_by_logistics,#btn_search_by_trade,#btn_search_by_tids,#btn_search_by_stockout")]
        void OnClickSearchByLogistics(Element e)
        {
            // Each button id maps to a type from 1 to 4 and a column title. An unmatched id leaves
            // type 0 and an empty title, so no list parameter is added.
            var id = e.Attr("id");
            int type = 0;
            int rowsMaxLimit = 3000;
            string title=string.Empty;
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            if (id == "btn_search_by_logistics")
            {
                type = 1;
                title = "物流单号";
            }
            else if (id == "btn_search_by_trade")
            {
                type = 2;
                title = "订单编号";
            }
            else if (id == "btn_search_by_tids")
            {
                type = 3;
                title = "原始单号";
            }
            else if (id == "btn_search_by_stockout")
            {
                type = 4;
                title = "出库单号";
            }
            
            // The import dialog accepts at most 3000 rows of 39 characters each.
            var param = new ExcelColumnImportParams
            {
                Title = "导入"+title,
                ColumnName = title,
                MaxCharCount = 39,
                MaxRowCount = rowsMaxLimit
            };

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // The imported column is serialized to JSON under a key chosen by type and merged
                // with the filter-bar values. It is then bound with the same order-type mapping as
                // SearchImpl.
                switch (type)
                {
                    case 1: queryParams.Add("logistics_list", JSON.ToJSON(param.ColumnData));break;
                    case 2: queryParams.Add("trade_list", JSON.ToJSON(param.ColumnData)); break;
                    case 3: queryParams.Add("tids_list", JSON.ToJSON(param.ColumnData)); break;
                    case 4: queryParams.Add("stockout_list", JSON.ToJSON(param.ColumnData)); break;
                }
                if (orderType == 1)
                {
                    Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.querySalesLogisticsTrace", queryParams);
                }
                else if (orderType == 10)
                {
                    Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.queryPurchaseLogisticsTrace", queryParams);
                }
                else if (orderType == 12)
                {
                    Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.queryReturnLogisticsTrace", queryParams);
                }
            }            
        }
        /// <summary>
        /// A fixed group of sixteen stockout status values that the -1 option in #stockout_status
        /// selects or clears as a whole.
        /// </summary>
        private HashSet<int> unConsignStatus = new HashSet<int>() { 50, 51, 52, 53, 54, 58, 60, 61, 63, 65, 70, 73, 75, 77, 79, 90 };
        [SelectChanged("#stockout_status")]
        void OnClickQueryMode(Element e,BehaviorArguments evt)
        {
            // toggledStatus is the option the user just toggled, and statusSet is the selection after the
            // toggle. 0 is ignored so that only -1 drives the group expand or collapse.
            var toggledStatus=evt.Source.AttrInt("value");
            // A null value becomes an empty set; otherwise the select's value is an int array.
            var statusSet = new HashSet<int>(e.Value == null ? new List<int>() : ((int[])e.Value).ToList());                
            if (toggledStatus != 0 )
            {
                if (toggledStatus == -1)
                {
                    if (statusSet.Contains(toggledStatus))
                    {
                        statusSet.UnionWith(this.unConsignStatus);
                    }
                    else
                    {
                        statusSet.RemoveWhere(v=>this.unConsignStatus.Contains(v));
                    }
                }
            }
            // -1 is re-derived on every change: present exactly when all sixteen group values are
            // selected. For example, with the full group plus -1, unticking 60 drops -1. Ticking
            // the last missing member adds -1 automatically.
            if ( this.unConsignStatus.IsSubsetOf(statusSet) )
            {
                statusSet.Add(-1);
            }
            else
            {
                statusSet.Remove(-1);
            }
            // The set is written back as a list, so the order of selected values is not kept.
            Q("#stockout_status").SetValue(statusSet.ToList());
        }
    }


    //订单指定物流追踪方式列表窗体
    [Window(Title = "物流指定追踪方式列表", Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_CAPTION, Width = 900, Height = 650, View = "statistic/sta_send/sales_logistics_trace_appoint.html")]
    class AppointLogisticsTraceWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Binds whichever type tab is current at load, the same path the Expanded handler
            // takes on tab switches.
            ChangeBottonTabs();
        }

        void BindTab(string name, Element el, int orderType)
        {
            // Binds the panel's table with that order type. Types 10 and 12 then hide the
            // shop_or_logistics_name header in their own table.
            el.Q("table").DbBind("statistic.GoodsSendStatistic.queryLogisticsAppoint", orderType);
            if (orderType == 10)
            {
                Q("#purchase_order_table").Q("[hf=shop_or_logistics_name]").SetStyleAttr("display", "none");;
            }
            else if (orderType == 12)
            {
                Q("#refund_order_table").Q("[hf=shop_or_logistics_name]").SetStyleAttr("display", "none");;
            }

        }

        [Expanded("#type_tab")]
        void ChangeBottonTabs()
        {
            // The current strip panel's order_type attribute decides which appoint records the tab
            // shows.
            var orderType = Q("#type_tab .strip > [panel]:current").AttrInt("order_type");
            this.BindTab("#type_tab", BindTab, orderType);
        }


        [Click("#btn_sales_add")]
        void SalesAppointAdd()
        {
            // RecId 0 makes the editor open empty; it loads a stored record only for a nonzero id.
            // The sales table is refreshed only when the editor returns IDOK.
            var item = new CfgLogisticsAppoint() { RecId = 0, OrderType = 1 };
            if (this.DoModal<ShopAppointLogisticsTraceWindow, CfgLogisticsAppoint>(null, item) == IDOK)
            {
                Q("#sales_order_table").DbRefresh();
            }
        }

        [Click("#btn_sales_setting")]
        void OnSalesSetting()
        {
            // Defaults to 1 when unset, and the dialog starts on the stored value. The choice is
            // saved without a save log only when the dialog returns 1.
            var priorityType = Model.DB.Cfg.Get("sales_trace_priority_type", 1);
            var priority = new SelectInput
            {
                Title = "设置优先级",
                Value = priorityType,
                Options = new List<KeyValuePair<int, string>>
                {
                    new KeyValuePair<int,string>(1,"物流优先"),
                    new KeyValuePair<int,string>(2,"店铺优先")
                }
            };
            var importerWindowTip = "注意：";
            var importerTip = new RemarkInput
            {
                Title = importerWindowTip,
                Value = "如果同时有店铺和物流的指定方式，那么按照优先级高的来查询，默认物流类型优先。",
                Color = "red"
            };
            var ret = this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { priority, importerTip }, "设置优先级");
            if (ret != 1) return;
            Model.DB.Cfg.SetNoSaveLog("sales_trace_priority_type", priority.Value);
            Alert("设置成功！");
        }

        [Click("#btn_purchase_add")]
        void PurchaseAppointAdd()
        {
            var item = new CfgLogisticsAppoint() { RecId = 0, OrderType = 10 };
            if (this.DoModal<ShopAppointLogisticsTraceWindow, CfgLogisticsAppoint>(null, item) == IDOK)
            {
                Q("#purchase_order_table").DbRefresh();
                // The name header is hidden again after each purchase and refund refresh, matching
                // what BindTab does.
                Q("#purchase_order_table").Q("[hf=shop_or_logistics_name]").SetStyleAttr("display", "none");;
            }
        }

        [DblClickTR("#purchase_order_table")]
        void PurchaseAppointEdit()
        {
            // Edits the checked row by passing its record id with order type 10 to the editor.
            var row = Q("#purchase_order_table > tr:checked");
            var id = row.RecId();

            var item = new CfgLogisticsAppoint() { RecId = id, OrderType = 10 };
            if (this.DoModal<ShopAppointLogisticsTraceWindow, CfgLogisticsAppoint>(null, item) == IDOK)
            {
                Q("#purchase_order_table").DbRefresh();
                Q("#purchase_order_table").Q("[hf=shop_or_logistics_name]").SetStyleAttr("display", "none");;
            }
        }

        [DblClickTR("#sales_order_table")]
        void SalesAppointEdit()
        {
            var row = Q("#sales_order_table > tr:checked");
            var id = row.RecId();

            var item = new CfgLogisticsAppoint() { RecId = id, OrderType = 1 };
            if (this.DoModal<ShopAppointLogisticsTraceWindow, CfgLogisticsAppoint>(null, item) == IDOK)
            {
                Q("#sales_order_table").DbRefresh();
            }
        }

        [Click("#btn_refund_add")]
        void RefundAppointAdd()
        {
            var item = new CfgLogisticsAppoint() { RecId = 0, OrderType = 12 };
            if (this.DoModal<ShopAppointLogisticsTraceWindow, CfgLogisticsAppoint>(null, item) == IDOK)
            {
                Q("#refund_order_table").DbRefresh();
                Q("#refund_order_table").Q("[hf=shop_or_logistics_name]").SetStyleAttr("display", "none");;
            }
        }

        [DblClickTR("#refund_order_table")]
        void RefundAppointEdit()
        {
            var row = Q("#refund_order_table > tr:checked");
            var id = row.RecId();

            var item = new CfgLogisticsAppoint() { RecId = id, OrderType = 12 };
            if (this.DoModal<ShopAppointLogisticsTraceWindow, CfgLogisticsAppoint>(null, item) == IDOK)
            {
                Q("#refund_order_table").DbRefresh();
            }
        }

        [Command("#mnu_logistics_trace_del")]
        void AppointDel(Element e)
        {
            var tabPanel = e.Parent;
            // The checked row is looked up across every table in the window, and its record id
            // goes to logisticsAppointDelete.
            var checkedRow = Q("table > tr:checked");
            var recId = checkedRow.RecId();
            Model.DB.Call("statistic.GoodsSendStatistic.logisticsAppointDelete", recId);

            Q("#sales_order_table").DbRefresh();
            Q("#purchase_order_table").DbRefresh();
            // Hides the name header only when it is found in the purchase table.
            if (Q("#purchase_order_table").Q("[hf=shop_or_logistics_name]")!=null)
            {
                Q("#purchase_order_table").Q("[hf=shop_or_logistics_name]").SetStyleAttr("display", "none");
            }
        }
    }

    //订单分销订单指定物流追踪方式窗体
    [Window(Title = "指定物流追踪方式", Width = 400, Height = 300, View = "statistic/sta_send/sales_logistics_trace_appoint_sel.html")]
    class ShopAppointLogisticsTraceWindow : BaseWindow<CfgLogisticsAppoint>
    {
        protected override void OnLoad()
        {
            // Type 1 hides the logistics picker and fills the logistics field from salesList.
            // Types 10 and 12 hide the shop picker and the bind-type picker and force bind type 0.
            // Type 12 also refills the logistics popup from allList and selects 0.
            if (this.args.OrderType == 1)
            {
                Q("#logistics_sel").SetStyleAttr("display", "none");
                Q("[field=logistics_id]").DbBindSelect("setting.Logistics.salesList");
            }
            else if (this.args.OrderType == 10)
            {
                Q("#shop_sel").SetStyleAttr("display", "none");
                Q("#bind_type").SetValue(0);
                Q("#bind_type_sel").SetStyleAttr("display", "none");
            }
            else if (this.args.OrderType == 12)
            {//退货
                Q("#shop_sel").SetStyleAttr("display", "none");
                Q("#bind_type").SetValue(0);
                Q("#bind_type_sel").SetStyleAttr("display", "none");
                var target = Q("#logistics_id popup optgroup");
                target.Clear();
                var logisticsList = Model.DB.Rows("setting.Logistics.allList");
                foreach (Model.Row i in logisticsList)
                {
                    var o = new Element("option").SetAttr("value", i[0]).SetText(i[1].ToString());
                    target.Append(o);
                }
                Q("#logistics_id").SetValue(0);
            }
            // For an existing record, the stored shop, logistics and trace type are loaded. Under
            // type 1, a shop id of 0 means bind type 2 with the logistics picker shown; otherwise
            // bind type 1 with the shop picker shown.
            if (this.args.RecId != 0)//编辑
            {
                var item = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointById", this.args.RecId);
                Q("#shop_id").SetValue(item.GetValue("shop_id", 0));
                Q("#logistics_id").SetValue(item.GetValue("logistics_id", 0));
                Q("#trace_type").SetValue(item.GetValue("trace_type", 0));
                if (this.args.OrderType == 1)
                {
                    if (item.GetValue("shop_id", 0).ToInteger()==0)
                    {
                        Q("#bind_type").SetValue(2);
                        Q("#shop_sel").SetStyleAttr("display", "none");
                        Q("#logistics_sel").SetStyleAttr("display", "inline");
                    }
                    else
                    {
                        Q("#bind_type").SetValue(1);
                        Q("#logistics_sel").SetStyleAttr("display", "none");
                        Q("#shop_sel").SetStyleAttr("display", "inline");
                    }
                            
                }
                // Shop, logistics and bind type are locked when editing, leaving only the trace
                // type changeable.
                Q("#shop_id").SetState(ElementState.STATE_DISABLED);
                Q("#logistics_id").SetState(ElementState.STATE_DISABLED);
                Q("#bind_type_sel").SetState(ElementState.STATE_DISABLED);
            }
        }

        [SelectChanged("#bind_type")]
        void OnTypeChange(Element e)
        {
            // Bind type 1 shows the shop picker and 2 the logistics picker; any other value leaves
            // visibility unchanged.
            if (e.GetValue().ToInteger() == 1)
            {
                Q("#logistics_sel").SetStyleAttr("display", "none");
                Q("#shop_sel").SetStyleAttr("display", "inline");
            }
            else if (e.GetValue().ToInteger() == 2)
            {
                Q("#shop_sel").SetStyleAttr("display", "none");
                Q("#logistics_sel").SetStyleAttr("display", "inline");
            }
        }

        [Click("#btn_add")]
        void BtnSave()
        {
            var param = new Dictionary<string, object>();
            var shopId = this.Field("shop_id").IntegerValue;
            var logisticsId = this.Field("logistics_id").IntegerValue;
            // Type 1 keeps only the id that matches the bind type: bind type 1 zeroes logistics,
            // and anything else zeroes the shop. For example, bind 2 with shop 5 and logistics 8
            // saves shop 0 and logistics 8. Other types always save shop 0.
            if (this.args.OrderType == 1)//分销订单
            {
                if (Q("#bind_type").GetValue().ToInteger() == 1)
                {
                    logisticsId = 0;
                }
                else
                {
                    shopId = 0;
                }
            }
            else
            {
                shopId = 0;
            }
            param.Add("shop_id", shopId);
            param.Add("logistics_id", logisticsId);
            param.Add("trace_type", this.Field("trace_type").IntegerValue);
            param.Add("order_type", this.args.OrderType);
            DB.Call("statistic.GoodsSendStatistic.logisticsAppointSave", param);
            this.Alert("保存成功");
            // Result 1 is what the callers compare with IDOK before refreshing their tables.
            this.EndDialog(1);
        }
    }
}
