/*
 * Drives a window that lists overdue orders in one of two modes, consignment overdue or logistics
 * overdue, and lets the user filter, flag, remove, message and trace them. The ABNORMAL field
 * holds the current mode, and every action that calls the server reads it to pick the consign or
 * logistics procedure. Searches go through BindAbnormalQuery, which turns the filter bar values
 * into server parameters and page-binds #abnormal_list. The dashboard tiles show per-category
 * counts from dashboards(). After a query, refreshDashboard compares the list total with those
 * counts and reloads them when they disagree. Edits on selected rows rebind only those rows
 * through RefreshSelectedPayment, so the rest of the list stays as it is.
 */
using Htmlayout;
using CommonUtil;
using static CommonUtil.ExtensionMethods;
using LorreZo.Model;
using System.Collections.Generic;
using System.Collections;
using fastJSON;
using System;
using System.Linq;
using WebSocketSharp;

namespace LorreZo.Control
{
    /// <summary>
    ///  超期订单预警
    /// </summary>
    [Window(Title = "超期订单预警", View = "statistic/sta_sell/order_warning.html", Width = 960, Height = 640, Style = Style.WS_OVERLAPPED, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    public class OverdueOrderWarning : BaseWindow<object>
    {
        /// <summary>
        ///  物流超时
        /// </summary>
        private static int LOGISTICS_ABNORMAL = 1;

        /// <summary>
        /// 发货超时
        /// </summary>
        private static int CONSIGN_ABNORMAL = 2;

        /// <summary>
        /// 判断是物流异常还是发货异常
        /// </summary>
        private int ABNORMAL = OverdueOrderWarning.CONSIGN_ABNORMAL;


        /// <summary>
        /// No setup happens here; all element work waits for OnLoad, once the view is loaded.
        /// </summary>
        public OverdueOrderWarning()
        {

        }

        protected override void OnLoad()
        {
            // The manual refresh button stays hidden until BindAbnormalQuery has bound a list in
            // either mode; that method is the only place that shows it again.
            Q("#abnormal_refresh_btn").SetStyleAttr("display", "none");
            Q("#abnormal_list").Xcall("attach", new object[] { "statistic.OverdueOrderWarning.queryLogisticsAbnormal", null });
            // The window always starts in consign mode, so the server calls for refresh, remove
            // and flag updates go to the consign procedures until the user switches.
            ABNORMAL = OverdueOrderWarning.CONSIGN_ABNORMAL;
            // Dashboard counts are loaded before the mode's filters and menu items are arranged;
            // no list query runs here.
            dashboards();
            consignShow();
        }

        /// <summary>
        /// 点击图标查看物流轨迹
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [MouseClick("#abnormal_list > tr > td[field=logistics_no]")]
        void OnLogisticsTrace(Element e, MouseArguments evt)
        {
            // Only a click on the cell's icon opens the trace; a click on the text of the
            // logistics number does nothing.
            if (!evt.IsOnIcon)
            {
                return;
            }
            string logisticsNo = e.StringValue;
            // An empty number means there is nothing to trace, so any trace window that is already
            // open is closed as well as warning the user.
            if (logisticsNo == string.Empty)
            {
                Alert("物流单号为空或对应出库单未出库");
                LogisticsTrackfastWindow logTrans = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
                if (logTrans != null)
                {
                    logTrans.EndDialog(ModalResult.MRES_OK);
                }
                return;
            }
            // Shop and logistics ids come from the row's data, not from the clicked cell; both
            // default to 0 when absent.
            int shopId = e.Parent.GetData("shop_id", 0);
            int logisticsId = e.Parent.GetData("logistics_id", 0);
            string phone = e.Parent.Field("receiver_mobile").StringValue;
            // Only the last four digits of the receiver mobile are passed, e.g. "12345678" gives
            // "5678"; a value of four characters or fewer sends an empty string.
            if (phone.Length > 4)
            {
                phone = phone.Substring(phone.Length - 4, 4);
            }
            else
            {
                phone = string.Empty;
            }
            LogisticsTrackParams logisticsTrackParams = new LogisticsTrackParams
            {
                logisticsId = logisticsId,
                logisticsNo = logisticsNo,
                phone = phone,
            };

            // The shop's logistics settings decide the trace source. A missing result or a
            // trace_type of 3 (also the default when the key is absent) leaves type unset, and any
            // other value sets type 1.
            IDictionary<string, object> cpset = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", shopId, logisticsId);
            if (cpset != null)
            {
                int trace_type = (int)cpset.GetValue("trace_type", 3);
                if (trace_type != 3)
                {
                    logisticsTrackParams.type = 1;
                }
            }
            // The same parameter object and lookup are built again by OnShowLogisticsTrade for the
            // context menu, so the two paths should be changed together.
            OpenNewWindow.Show(this, logisticsTrackParams);

        }



        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // Opens the flag editor as a modal dialog, then reloads the flag dropdown from the
            // database so flags added or changed there show up at once.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.ORDER_WARNING);
            Q("#order_warning_flag").DbRefresh();
        }

        [SelectChanged("#order_warning_flag")]
        [Command("#mnu_chg_flag > li")]
        private void OnChgFlag(Element e)
        {
            // When the dropdown, not a menu item, fired the event and the chosen option carries
            // the "unuse" attribute, the selection snaps back to value 0 and no flag is changed.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0, true);
                return;
            }
            if (!Confirm("确定修改标记吗？"))
            {
                return;
            }
            // Menu items hold the flag id in their value attribute, and the dropdown holds it as
            // its selected value, so both sources yield one id.
            int flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            List<int> ids = Q("#abnormal_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择需修改标记单据");
                return;
            }
            // The type sent to changeFlag is read from the #abormal_type select, not from the
            // ABNORMAL field; the two normally match because changing that select runs the show
            // methods that set ABNORMAL.
            int type = Q("#abormal_type").GetValue().ToInteger();
            DB.Call("statistic.OverdueOrderWarning.changeFlag", ids, flagId, type);
            // Only the edited rows are reloaded, through the batch query that matches the current
            // mode.
            RefreshSelectedPayment(ids);
        }

        /// <summary>
        /// 点击帮助按钮容
        /// </summary>
        [MouseClick("#help")]
        void OnClickHelp()
        {
            // Opens the help dialog modally; nothing is passed in and its result is not read.
            this.DoModal<OrderWarningHelpAlertWindow, object>(null, new object());
        }

        /// <summary>
        /// 发货订单快速查询
        /// </summary>
        private void consignDashboardItem()
        {
            // The order matters. The mode and the type select are set first, then the filters are
            // shown, and only then is the filter bar read, so the query picks up the consign_type
            // value the tile handler just set.
            ABNORMAL = OverdueOrderWarning.CONSIGN_ABNORMAL;
            Q("#abormal_type").SetValue(CONSIGN_ABNORMAL, true);
            consignShow();
            Dictionary<string, object> qps = Q(".flat_bar").ToQueryParam();
            //执行查询
            BindAbnormalQuery(qps, OverdueOrderWarning.CONSIGN_ABNORMAL);
            //刷新查询
            refreshDashboard();
        }


        /// <summary>
        /// 物流订单快速查询
        /// </summary>
        private void logisticsDashboardItem()
        {
            // Mirrors consignDashboardItem for logistics, and the same order holds: mode, type
            // select, visible filters, then reading the filter bar.
            ABNORMAL = OverdueOrderWarning.LOGISTICS_ABNORMAL;
            Q("#abormal_type").SetValue(LOGISTICS_ABNORMAL, true);
            logisticsShow();
            Dictionary<string, object> qps = Q(".flat_bar").ToQueryParam();
            //执行查询
            BindAbnormalQuery(qps, OverdueOrderWarning.LOGISTICS_ABNORMAL);
            //刷新查询
            refreshDashboard();
        }

        /// <summary>
        /// 点击快速查询容
        /// </summary>
        [MouseClick("#dashboards >td> div")]
        void onClickDashboards(Element e)
        {
            // Each tile id sets one filter select to its category and then runs a quick query in
            // the matching mode. The two "fahuo" tiles use consign mode and the other six use
            // logistics mode. A tile with any other id does nothing.
            switch (e.Attr("id"))
            {
                case "fahuoyujing":
                    Q("[qp='consign_type']").SetValue((int)COMMON_ABNORMAL_TYPE.FHYJ, true);
                    consignDashboardItem();
                    break;
                case "fahuoyichang":
                    Q("[qp='consign_type']").SetValue((int)COMMON_ABNORMAL_TYPE.FHYC, true);
                    consignDashboardItem();
                    break;
                case "lanshouyujing":
                    Q("[qp='logistics_type']").SetValue((int)COMMON_ABNORMAL_TYPE.LSYJ, true);
                    logisticsDashboardItem();
                    break;
                case "lanshouyichang":
                    Q("[qp='logistics_type']").SetValue((int)COMMON_ABNORMAL_TYPE.LSYC, true);
                    logisticsDashboardItem();
                    break;
                case "wuliugengxinyujing":
                    Q("[qp='logistics_type']").SetValue((int)COMMON_ABNORMAL_TYPE.WLGXYJ, true);
                    logisticsDashboardItem();
                    break;
                case "wuliugengxinyichang":
                    Q("[qp='logistics_type']").SetValue((int)COMMON_ABNORMAL_TYPE.WLGXYC, true);
                    logisticsDashboardItem();
                    break;
                case "qianshouyujing":
                    Q("[qp='logistics_type']").SetValue((int)COMMON_ABNORMAL_TYPE.QSYJ, true);
                    logisticsDashboardItem();
                    break;
                case "qianshouyichang":
                    Q("[qp='logistics_type']").SetValue((int)COMMON_ABNORMAL_TYPE.QSYC, true);
                    logisticsDashboardItem();
                    break;
            }
        }

        /// <summary>
        /// 设置快速查询容
        /// </summary>
        private void dashboards()
        {
            // When the config switch is 0 or missing, the dashboard row is hidden and disabled and
            // its table shrinks to 20px. In that case the counters are never filled, so
            // refreshDashboard reads them as empty.
            int status = DB.Cfg.Get("order_abnormal_dashboards_switch", 0);
            if (status == 0)
            {
                Q("#dashboards").SetStyleAttr("display", "none");
                Q("#dashboards").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#dashboards_table").SetStyleAttr("height", "20px");
            }
            else
            {
                Dictionary<string, object> qps = Q(".flat_bar").ToQueryParam();
                // A single server call returns all eight counters for the current filter bar, and
                // any counter missing from the result shows as 0.
                IDictionary<string, object> dashboardCounts = (IDictionary<string, object>)DB.Call("statistic.OverdueOrderWarning.queryAbnormalDashboard", qps);
                Q("#fhyj_num").SetValue(dashboardCounts.GetValue("fhyj_num", 0));
                Q("#fhyc_num").SetValue(dashboardCounts.GetValue("fhyc_num", 0));
                Q("#lsyj_num").SetValue(dashboardCounts.GetValue("lsyj_num", 0));
                Q("#lsyc_num").SetValue(dashboardCounts.GetValue("lsyc_num", 0));
                Q("#wlgxyj_num").SetValue(dashboardCounts.GetValue("wlgxyj_num", 0));
                Q("#wlgxyc_num").SetValue(dashboardCounts.GetValue("wlgxyc_num", 0));
                Q("#qsyj_num").SetValue(dashboardCounts.GetValue("qsyj_num", 0));
                Q("#qsyc_num").SetValue(dashboardCounts.GetValue("qsyc_num", 0));
            }
        }

        /// <summary>
        /// 发货异常快速查询设置
        /// </summary>
        private void consignShow()
        {
            // Shows only the consign filter and the menu items that apply to consign rows, and
            // sets the mode. Code that reads ABNORMAL afterwards relies on this side effect.
            Q("[qp=consign_type]").Parent.SetStyleAttr("display", "block");
            Q("[qp=logistics_type]").Parent.SetStyleAttr("display", "none");
            ABNORMAL = OverdueOrderWarning.CONSIGN_ABNORMAL;
            Q("#mnu_to_check").SetStyleAttr("display", "block");
            Q("#mnu_to_fincheck").SetStyleAttr("display", "block");
            Q("#mnu_logistics_track").SetStyleAttr("display", "none");
        }

        /// <summary>
        /// 物流异常快速查询设置
        /// </summary>
        private void logisticsShow()
        {
            // The logistics counterpart of consignShow. It hides the audit menu items and shows
            // the logistics trace item.
            Q("[qp=logistics_type]").Parent.SetStyleAttr("display", "block");
            Q("[qp=consign_type]").Parent.SetStyleAttr("display", "none");
            ABNORMAL = OverdueOrderWarning.LOGISTICS_ABNORMAL;
            Q("#mnu_to_check").SetStyleAttr("display", "none");
            Q("#mnu_to_fincheck").SetStyleAttr("display", "none");
            Q("#mnu_logistics_track").SetStyleAttr("display", "block");
        }

        /// <summary>
        /// 切换异常类型
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#abormal_type")]
        void OnChangeAbormalType(Element e)
        {
            // Values other than the two mode constants leave both the filters and ABNORMAL
            // unchanged.
            int abType = e.IntegerValue;
            if (abType == OverdueOrderWarning.LOGISTICS_ABNORMAL)
            {
                logisticsShow();
            }
            else if (abType == OverdueOrderWarning.CONSIGN_ABNORMAL)
            {
                consignShow();
            }
        }

        /// <summary>
        /// 刷新快速查询容
        /// </summary>
        void refreshDashboard()
        {
            // Decides whether the dashboard counters are stale. It compares the list's total count
            // with the counter or counters for the selected category and reloads them on any
            // mismatch.
            bool isRefresh = false;
            int total = 0;
            // totalQuery is the row total of the list just bound, and the counters are whatever
            // dashboards() last wrote.
            int totalQuery = Q("#total_count").GetValue().ToInteger();
            int abormalType = Q("#abormal_type").GetValue().ToInteger();
            if (abormalType == OverdueOrderWarning.LOGISTICS_ABNORMAL)
            {
                int queryType = 0;
                Element el = Q("#logistics_type");
                if (null != el)
                {
                    queryType = Q("#logistics_type").GetValue().ToInteger();
                }

                // For the combined logistics category, six counters are summed, the qsyj and qsyc
                // counters included. With counters 2, 1, 0, 0, 3, 0 the total is 6, and a list
                // total of 6 causes no reload.
                if (queryType == (int)COMMON_ABNORMAL_TYPE.LSYC_LSYJ_WLGXYC_WLGXYJ)
                {
                    total = Q("#lsyj_num").GetValue().ToInteger() + Q("#lsyc_num").GetValue().ToInteger()
                        + Q("#wlgxyj_num").GetValue().ToInteger() + Q("#wlgxyc_num").GetValue().ToInteger()
                        + Q("#qsyj_num").GetValue().ToInteger() + Q("#qsyc_num").GetValue().ToInteger();
                    if (totalQuery > total)
                    {
                        isRefresh = true;
                    }
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.LSYJ)
                {
                    total = Q("#lsyj_num").GetValue().ToInteger();
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.LSYC)
                {
                    total = Q("#lsyc_num").GetValue().ToInteger();
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.WLGXYJ)
                {
                    total = Q("#wlgxyj_num").GetValue().ToInteger();
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.WLGXYC)
                {
                    total = Q("#wlgxyc_num").GetValue().ToInteger();
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.QSYJ)
                {
                    total = Q("#qsyj_num").GetValue().ToInteger();
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.QSYC)
                {
                    total = Q("#qsyc_num").GetValue().ToInteger();
                }
                // This check runs after every branch, so any category, the combined one included,
                // reloads when the totals differ. An unrecognised category leaves total at 0, so
                // any non-empty list triggers the reload.
                if (totalQuery != total)
                {
                    isRefresh = true;
                }
            }
            else
            {
                int queryType = 0;
                Element el = Q("#consign_type");
                if (null != el)
                {
                    queryType = Q("#consign_type").GetValue().ToInteger();
                }
                if (queryType == (int)COMMON_ABNORMAL_TYPE.FHYC_FHYJ)
                {
                    // Example: fhyj_num 5 and fhyc_num 3 give 8. A list total of 10 then triggers
                    // a reload, and so would a list total of 7.
                    total = Q("#fhyj_num").GetValue().ToInteger() + Q("#fhyc_num").GetValue().ToInteger();
                    if (totalQuery > total)
                    {
                        isRefresh = true;
                    }
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.FHYJ)
                {
                    total = Q("#fhyj_num").GetValue().ToInteger();
                }
                else if (queryType == (int)COMMON_ABNORMAL_TYPE.FHYC)
                {
                    total = Q("#fhyc_num").GetValue().ToInteger();
                }
                if (totalQuery != total)
                {
                    isRefresh = true;
                }
            }
            // The reload runs the full dashboard query again, which also re-checks the config
            // switch.
            if (isRefresh)
            {
                dashboards();
            }
        }


        [SelectChanged("#change_hour")]
        private void OnChangeType(Element e)
        {

            // A null element, with no selection to read, hides all hour inputs and clears both
            // hour values.
            if (e == null)
            {
                Q("#edit_hour").SetStyleAttr("display", "none");
                Q("#edit_hour").SetValue(string.Empty);
                Q("#edit_con").SetStyleAttr("display", "none");
                Q("#edit_hour_end").SetStyleAttr("display", "none");
                Q("#edit_hour_end").SetValue(string.Empty);
                return;
            }
            // Each mode shows its own inputs and clears both hour values, so a value typed in one
            // mode never carries over to another. ADVANCE shows only the end hour, RANGE shows
            // start, connector and end, and OVERTIME shows only the start hour.
            int changeHour = e.IntegerValue;
            if (changeHour == (int)COMMON_CHANGE_TPYE.ADVANCE)
            {
                Q("#edit_hour").SetStyleAttr("display", "none");
                Q("#edit_hour").SetValue(string.Empty);
                Q("#edit_con").SetStyleAttr("display", "none");
                Q("#edit_hour_end").SetStyleAttr("display", "inline-block");
                Q("#edit_hour_end").SetValue(string.Empty);
            }
            else if (changeHour == (int)COMMON_CHANGE_TPYE.RANGE)
            {
                Q("#edit_hour").SetStyleAttr("display", "inline-block");
                Q("#edit_hour").SetValue(string.Empty);
                Q("#edit_con").SetStyleAttr("display", "inline-block");
                Q("#edit_hour_end").SetStyleAttr("display", "inline-block");
                Q("#edit_hour_end").SetValue(string.Empty);
            }
            else if (changeHour == (int)COMMON_CHANGE_TPYE.OVERTIME)
            {
                Q("#edit_hour").SetStyleAttr("display", "inline-block");
                Q("#edit_hour").SetValue(string.Empty);
                Q("#edit_con").SetStyleAttr("display", "none");
                Q("#edit_hour_end").SetStyleAttr("display", "none");
                Q("#edit_hour_end").SetValue(string.Empty);
            }
            else
            {
                Q("#edit_hour").SetStyleAttr("display", "none");
                Q("#edit_hour").SetValue(string.Empty);
                Q("#edit_con").SetStyleAttr("display", "none");
                Q("#edit_hour_end").SetStyleAttr("display", "none");
                Q("#edit_hour_end").SetValue(string.Empty);
            }

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The query uses whatever the visible filter bar holds.
            Dictionary<string, object> qps = Q(".flat_bar").ToQueryParam();
            // With no filter values at all, the search falls back to consign mode. The filters and
            // menu items are not rearranged to match.
            if (qps == null || qps.Count == 0)
            {
                ABNORMAL = OverdueOrderWarning.CONSIGN_ABNORMAL;
            }
            BindAbnormalQuery(qps, ABNORMAL);
            refreshDashboard();
        }

        /// <summary>
        ///  查询
        /// </summary>
        /// <param name="qps"></param>
        /// <param name="type"></param>
        protected void BindAbnormalQuery(Dictionary<string, object> qps, int type)
        {
            // The logistics branch reads the selected category from "logistics_type" and rewrites
            // it into the rule_type and transition_type pair that the server query expects.
            if (type == OverdueOrderWarning.LOGISTICS_ABNORMAL)
            {
                string rule_type = string.Empty;
                if (qps.Count > 0 && qps.ContainsKey("logistics_type"))
                {
                    rule_type = (string)qps["logistics_type"];
                }
                // rule_type starts as an empty string and only changes when the key is present, so
                // the switch below handles the no-category case through its "" label.
                if (rule_type != null)
                {
                    /**
                     *物流异常规则类型
                     *0所有
                     *2揽收预警
                     *3揽收异常
                     *6物流更新预警
                     *7物流更新异常
                     *10签收预警
                     *11签收异常
                     *12滞失预警
                     *13拒收异常
                     */
                    switch (rule_type)
                    {
                        // An empty category adds no rule filter, and codes not listed here are
                        // passed on unchanged in the same way. Each listed pair shares one route
                        // status: the lower code maps to REMIND and the next code to WARNING, e.g.
                        // "7" gives WARNING with TRANSFER.
                        case "":
                            break;
                        case "2":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.REMIND;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.PICKUP_OVERTIME;
                            break;
                        case "3":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.WARNING;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.PICKUP_OVERTIME;
                            break;
                        case "6":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.REMIND;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.TRANSFER;
                            break;
                        case "7":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.WARNING;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.TRANSFER;
                            break;
                        case "10":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.REMIND;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.SIGN_OVERTIME;
                            break;
                        case "11":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.WARNING;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.SIGN_OVERTIME;
                            break;
                        case "12":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.REMIND;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.STAGNATE;
                            break;
                        case "13":
                            qps["rule_type"] = (int)COMMON_RULE_TYPE.WARNING;
                            qps["transition_type"] = (int)ROUTE_STATUS_TYPE.STAGNATE;
                            break;
                    }
                }
                // Binds the first page through the logistics procedure; the list's paging then
                // calls the same procedure for later pages.
                Q("#abnormal_list").DbPageBind("statistic.OverdueOrderWarning.queryLogisticsAbnormal", qps);
                Q("#abnormal_refresh_msg").SetText("每三小时自动刷新一次，每一小时可手动刷新一次！");
                Q("#abnormal_refresh_btn").SetStyleAttr("display", "block");
                // The last refresh time is stored in config as a number in milliseconds. Text that
                // fails to parse leaves lastTime at 0, which ConvertLongToDateTime shows as an
                // empty string.
                string last_time = DB.Cfg.Get("logistics_abnormal_refresh_time", string.Empty).Trim();
                long lastTime;
                long.TryParse(last_time, out lastTime);
                Q("#last_time").SetValue(ConvertLongToDateTime(lastTime));

            }
            // A type equal to neither constant binds nothing and leaves the list and refresh
            // message as they were.
            if (type == OverdueOrderWarning.CONSIGN_ABNORMAL)
            {
                if (qps.Count > 0 && qps.ContainsKey("consign_type"))
                {
                    // For consign queries, the category code is passed through unchanged as
                    // rule_type, with no mapping table as in the logistics branch.
                    qps["rule_type"] = qps["consign_type"];
                }
                Q("#abnormal_list").DbPageBind("statistic.OverdueOrderWarning.queryConsignAbnormal", qps);
                Q("#abnormal_refresh_msg").SetText("每小时自动刷新一次，每15分钟可手动刷新一次！");
                Q("#abnormal_refresh_btn").SetStyleAttr("display", "block");
                string last_time = DB.Cfg.Get("consign_abnormal_refresh_time", string.Empty).Trim();
                long lastTime;
                long.TryParse(last_time, out lastTime);
                Q("#last_time").SetValue(ConvertLongToDateTime(lastTime));
            }
        }
        /// <summary>
        /// 导入需单据号
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_search_by_tradenos,#btn_search_by_tids,#btn_search_by_logisticsnos")]
        private void OnClickSearchByTradenos(Element e)
        {

            // The clicked button's id picks both the kind of number to import and the caption used
            // in the import dialog.
            string id = e.Attr("id");
            int type = 0;
            int rowMax = 1000;
            string title = string.Empty;
            if (id == "btn_search_by_tradenos")
            {
                type = (int)CommonTradeQueryType.TRADE_NO;
                title = "订单编号";
            }
            else if (id == "btn_search_by_logisticsnos")
            {
                type = (int)CommonTradeQueryType.LOGISTICS_NO;
                title = "物流单号";
            }
            else if (id == "btn_search_by_tids")
            {
                type = (int)CommonTradeQueryType.SRC_TID;
                title = "原始单号";
            }

            // Each imported value may have at most 39 characters, and at most 1000 rows are
            // accepted.
            ExcelColumnImportParams qps = new ExcelColumnImportParams
            {
                Title = "导入" + title,
                ColumnName = title,
                MaxCharCount = 39, //订单号
                MaxRowCount = rowMax
            };
            // The import search ignores the filter bar. Its parameters hold only the number type
            // and the numbers joined by commas, e.g. ["A1","B2"] becomes "A1,B2".
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, qps) == IDOK)
            {
                Dictionary<string, object> param = new Dictionary<string, object>();
                param.Add("import_no_type", type);
                param.Add("import_no_list", string.Join(",", qps.ColumnData));
                // The mode is taken from the type select so the imported numbers are looked up in
                // whichever list is showing.
                ABNORMAL = Q("#abormal_type").IntegerValue;
                BindAbnormalQuery(param, ABNORMAL);
                refreshDashboard();
            }
        }

        /// <summary>
        /// 发货超时点击按钮
        /// </summary>
        [MouseClick("#btn_consign_abormal")]
        private void MouseClickConsignBtn()
        {
            // Does the same as consignShow and also swaps the two mode buttons and relabels the
            // collection button, then runs a search.
            Q("[qp=consign_type]").Parent.SetStyleAttr("display", "block");
            Q("[qp=logistics_type]").Parent.SetStyleAttr("display", "none");
            ABNORMAL = OverdueOrderWarning.CONSIGN_ABNORMAL;
            Q("#btn_all_collection").SetText("发货超时");
            Q("#btn_consign_abormal").SetStyleAttr("display", "none");
            Q("#btn_logistics_abnormal").SetStyleAttr("display", "block");
            Q("#mnu_to_check").SetStyleAttr("display", "block");
            Q("#mnu_to_fincheck").SetStyleAttr("display", "block");
            Q("#mnu_logistics_track").SetStyleAttr("display", "none");
            OnClickSearch();
        }

        /// <summary>
        /// 物流超时点击按钮
        /// </summary>
        [MouseClick("#btn_logistics_abnormal")]
        private void MouseClickLogisticsBtn()
        {
            // The logistics counterpart of MouseClickConsignBtn.
            Q("[qp=logistics_type]").Parent.SetStyleAttr("display", "block");
            Q("[qp=consign_type]").Parent.SetStyleAttr("display", "none");
            ABNORMAL = OverdueOrderWarning.LOGISTICS_ABNORMAL;
            Q("#btn_all_collection").SetText("物流超时");
            Q("#btn_logistics_abnormal").SetStyleAttr("display", "none");
            Q("#btn_consign_abormal").SetStyleAttr("display", "block");
            Q("#mnu_to_check").SetStyleAttr("display", "none");
            Q("#mnu_to_fincheck").SetStyleAttr("display", "none");
            Q("#mnu_logistics_track").SetStyleAttr("display", "block");
            OnClickSearch();
        }

        /// <summary>
        /// 手动刷新校验时间
        /// </summary>
        [Click("#abnormal_refresh_btn")]
        private void ClickRefreshBtn()
        {
            // The server-side recompute for the current mode and the search that follows both run
            // inside the DB.Protect scope.
            using (DB.Protect(true, 300000))
            {
                // Only the procedure for the current mode is refreshed; the other mode's data
                // stays as it was.
                if (ABNORMAL == OverdueOrderWarning.LOGISTICS_ABNORMAL)
                {
                    DB.Call("statistic.OverdueOrderWarning.refreshLogisticsAbnormal");
                }
                if (ABNORMAL == OverdueOrderWarning.CONSIGN_ABNORMAL)
                {
                    DB.Call("statistic.OverdueOrderWarning.refreshConsignAbnormal");
                }
                OnClickSearch();
            }
            // Dashboard counters are reloaded outright after the refresh, without the comparison
            // refreshDashboard makes.
            dashboards();
        }

        /// <summary>
        /// 发货超时
        /// </summary>
        [Click("#consign_out_time")]
        private void ClickConsignOutTimeBtn()
        {
            // Opens the consign overdue settings dialog by its registered name.
            if (DoModal("ConsignOutTimeWindow") == IDOK)
            {

            }
        }


        /// <summary>
        /// 物流超时
        /// </summary>
        [Click("#logistics_out_time")]
        private void ClickLogisticsOutTimeBtn()
        {
            // Opens the logistics overdue settings dialog modally.
            if (this.DoModal<LogisticsOutTimeWindow, object>(null, new object()) == IDOK)
            {

            }
        }
        #region 右键
        /// <summary>
        /// 关联短信
        /// </summary>
        [Command("#mnu_relate_sms")]
        private void OnCommandSms()
        {
            // Collects checked data rows only, skipping the header. Rows whose platform
            // FxUtils.isFx reports as true are skipped, so if every checked row is such an order,
            // the empty-selection alert is shown.
            var tradeIds = new List<int>();
            Q("#abnormal_list").ForEach(element =>
            {
                var tradeId = element.GetData("trade_id", 0);
                var platform_id = element.GetData("platform_id", 0);
                if (FxUtils.isFx(platform_id) == false)
                {
                    tradeIds.Add(tradeId);
                }
            }, "tr:not(.header):checked");
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单（非系统供销订单）");
                return;
            }
            // The send dialog takes at most 500 trades at once; 501 checked rows are refused
            // outright rather than trimmed.
            if (tradeIds.Count > 500)
            {
                Alert("一次最多选择500个订单发送短信");
                return;
            }
            Dictionary<string, object> param = new Dictionary<string, object>();
            // Type 2 tells the message window that the ids are trade ids.
            param["type"] = 2; //订单类型
            param["tradeIds"] = tradeIds;
            this.DoModal<MsgSendWindow, Dictionary<string, object>>(null, param);
        }

        /// <summary>
        ///转化成时间
        /// </summary>
        /// <param name="d"></param>
        /// <returns></returns>
        private string ConvertLongToDateTime(long d)
        {
            // A 0 value, which is also what a failed parse gives, is shown as an empty string
            // rather than as the epoch.
            if (d == 0L)
            {
                return string.Empty;
            }
            // The Unix epoch is converted into the machine's local time zone, so the formatted
            // result is local time.
            DateTime epoch = System.TimeZone.CurrentTimeZone.ToLocalTime(new System.DateTime(1970, 1, 1));
            // Appending "0000" multiplies the millisecond value by 10000 to get 100-nanosecond
            // ticks. For example, 1500 becomes 15000000 ticks, which is 1.5 seconds after the
            // epoch.
            long ticks = long.Parse(d + "0000");
            TimeSpan sinceEpoch = new TimeSpan(ticks);
            return epoch.Add(sinceEpoch).ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 移除
        /// </summary>
        [Command("#remove")]
        private void ClickCustomerInfoBtn()
        {
            // Uses row ids from the list selection; the server removes them from the current
            // mode's table only.
            List<int> ids = Q("#abnormal_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (!Confirm("是否确认移除？移除后数据将不可见"))
            {
                return;
            }
            if (ABNORMAL == OverdueOrderWarning.LOGISTICS_ABNORMAL)
            {
                DB.Call("statistic.OverdueOrderWarning.removeLogisticsInfo", ids);
            }
            if (ABNORMAL == OverdueOrderWarning.CONSIGN_ABNORMAL)
            {
                DB.Call("statistic.OverdueOrderWarning.removeConsignInfo", ids);
            }
            // A full search runs again afterwards, because removed rows must leave the list and
            // the paging totals change.
            OnClickSearch();
        }

        /// <summary>
        /// 标记
        /// </summary>
        [Command("#mnu_flag")]
        private void ClickFlagBtn()
        {
            List<int> ids = Q("#abnormal_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // The four options are offered in a multi-select, and their values are combined into
            // one mark.
            List<KeyValuePair<int, string>> liOptions = new List<KeyValuePair<int, string>>();
            var none = new KeyValuePair<int, string>((int)CommonUtil.COMMON_WARNING_FLAG_TYPE.NONE,
                "无");
            var customer = new KeyValuePair<int, string>((int)CommonUtil.COMMON_WARNING_FLAG_TYPE.SMS,
                "已短信通知客户");
            var logistics = new KeyValuePair<int, string>((int)CommonUtil.COMMON_WARNING_FLAG_TYPE.CONTACT_LOGISTICS,
                "已联系物流公司");
            var call_phone = new KeyValuePair<int, string>((int)CommonUtil.COMMON_WARNING_FLAG_TYPE.CALL_PHONE,
                "已电话客户");

            liOptions.Add(none);
            liOptions.Add(customer);
            liOptions.Add(logistics);
            liOptions.Add(call_phone);

            MultipleSelectInput multiSelect = new MultipleSelectInput
            {
                Title = "标记:",
                Options = liOptions
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { multiSelect }) == ModalResult.MRES_OK)
            {

                // A null value means nothing was chosen, and the alert is shown without updating
                // anything.
                if (multiSelect.Value == null)
                {
                    Alert("未选择标记");
                    return;
                }
                int mark = 0;
                // Chosen values are summed into one mark. If the "无" option (value NONE) is among
                // them, the loop stops with mark 0 as soon as it reaches it, which clears every
                // flag.
                for (int i = 0; i < multiSelect.Value.Length; i++)
                {
                    if (multiSelect.Value[i] == 0)
                    {
                        mark = 0;
                        break;
                    }
                    mark += multiSelect.Value[i];
                }
                if (ABNORMAL == OverdueOrderWarning.LOGISTICS_ABNORMAL)
                {
                    DB.Call("statistic.OverdueOrderWarning.updateLogisticsFlag", ids, mark);
                }
                if (ABNORMAL == OverdueOrderWarning.CONSIGN_ABNORMAL)
                {
                    DB.Call("statistic.OverdueOrderWarning.updateConsignFlag", ids, mark);
                }
                // Reloads only the edited rows, so the flag column updates without rerunning the
                // full query.
                RefreshSelectedPayment(ids);
                Alert("更新成功");
            }
        }

        /// <summary>
        /// 去审核
        /// </summary>
        [Command("#mnu_to_check")]
        private void ClickCheckBtn()
        {
            // Only checked rows whose status text reads "待客审" are passed on. Other checked rows
            // are dropped without a warning unless none qualify.
            List<int> tradeIds = new List<int>();
            var trs = Q("#abnormal_list")
                .A(":root>tr:checked");
            foreach (var tr in trs)
            {
                if (tr.Field("trade_status").StringValue.Equals("待客审"))
                {
                    tradeIds.Add(tr.GetData("trade_id", 0));
                }
            }
            if (tradeIds.Count == 0)
            {
                Alert("请先选中待客审的订单");
                return;
            }
            Dictionary<string, object> paramMap = new Dictionary<string, object>();
            paramMap.Add("tradeIds", tradeIds);
            // The audit window is opened through the main window so it opens there and not inside
            // this tool window.
            Window.FromName("MainWindow").Xcall("Open", "TradeCheckWindow", paramMap);
        }

        /// <summary>
        /// 去订单财审
        /// </summary>
        [Command("#mnu_to_fincheck")]
        private void ClickFaCheckBtn()
        {
            // The financial audit counterpart of ClickCheckBtn, filtering on the "待财审" status
            // text.
            List<int> tradeIds = new List<int>();
            var trs = Q("#abnormal_list")
              .A(":root>tr:checked");
            foreach (var tr in trs)
            {
                if (tr.Field("trade_status").StringValue.Equals("待财审"))
                {
                    tradeIds.Add(tr.GetData("trade_id", 0));
                }
            }
            if (tradeIds.Count == 0)
            {
                Alert("请先选中待财审的订单");
                return;
            }
            Dictionary<string, object> paramMap = new Dictionary<string, object>();
            paramMap.Add("tradeIds", tradeIds);
            Window.FromName("MainWindow").Xcall("Open", "TradeFaCheckWindow", paramMap);
        }

        /// <summary>
        /// 物流轨迹
        /// </summary>
        [Command("#mnu_logistics_track")]
        void OnShowLogisticsTrade()
        {
            // Only one row is traced: the single checked row that the query returns.
            Element el = Q("#abnormal_list >tr:checked");
            if (el == null)
            {
                Alert("请选择订单");
                return;
            }
            string logisticsNo = el.Field("logistics_no").StringValue;
            if (logisticsNo == string.Empty)
            {
                Alert("物流单号为空");
                LogisticsTrackfastWindow logTrans = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
                if (logTrans != null)
                {
                    logTrans.EndDialog(ModalResult.MRES_OK);
                }
                return;
            }
            int logisticsId = el.GetData("logistics_id", 0);
            // The mobile number is read from a second query of the checked row and cut to its last
            // four digits the same way as in OnLogisticsTrace.
            string phone = Q("#abnormal_list >tr:checked").Field("receiver_mobile").StringValue;
            if (phone.Length > 4)
            {
                phone = phone.Substring(phone.Length - 4, 4);
            }
            else
            {
                phone = string.Empty;
            }
            LogisticsTrackParams logisticsTrackParams = new LogisticsTrackParams
            {
                logisticsId = logisticsId,
                logisticsNo = logisticsNo,
                phone = phone,
            };

            int shopId = el.GetData("shop_id", 0);
            // A trace_type other than 3 switches the trace window to type 1, the same rule as in
            // OnLogisticsTrace.
            IDictionary<string, object> cpset = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", shopId, logisticsId);
            if (cpset != null)
            {
                int trace_type = (int)cpset.GetValue("trace_type", 3);
                if (trace_type != 3)
                {
                    logisticsTrackParams.type = 1;
                }
            }

            OpenNewWindow.Show(this, logisticsTrackParams);
        }
        #endregion
        /// <summary>
        /// 批量刷新修改后的数据
        /// </summary>
        /// <param name="ids"></param>
        void RefreshSelectedPayment(List<int> ids)
        {
            // Rebinds only the rows whose rec_id is in ids, using the batch query that matches the
            // current mode. The last argument names the list's main procedure for that mode.
            if (ABNORMAL == LOGISTICS_ABNORMAL)
            {
                this.RebindSelected("#abnormal_list", "statistic.OverdueOrderWarning.LogisticsBatchQuery", "rec_id", ids, "statistic.OverdueOrderWarning.queryLogisticsAbnormal");
            }
            if (ABNORMAL == CONSIGN_ABNORMAL)
            {
                this.RebindSelected("#abnormal_list", "statistic.OverdueOrderWarning.ConsignBatchQuery", "rec_id", ids, "statistic.OverdueOrderWarning.queryConsignAbnormal");
            }
        }
    }


    /// <summary>
    /// 编辑客户信息
    /// </summary>
    [Window(Title = "发货超时设置", View = "statistic/sta_sell/customer_info.html", Width = 900, Height = 600, Style = Style.WS_OVERLAPPED, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class CustomerInfoWindow : BaseWindow<int>
    {
        /// <summary>
        /// Has no setup of its own; the binding happens in OnLoad.
        /// </summary>
        public CustomerInfoWindow() { }

        protected override void OnLoad()
        {
            // Binds the customer info element through crm.CustomerEntry.get, passing the args the
            // window was opened with.
            Q("#customer_info").DbBind("crm.CustomerEntry.get", args);
        }

    }
}
