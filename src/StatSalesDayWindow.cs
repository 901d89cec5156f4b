/*
 * Drives a daily sales statistics window that shows results either as a paged table or as a chart
 * in an embedded web control. OnLoad fills in today's date range, the last refresh time and the
 * saved query mode, then attaches the list to the matching server statistic. The search handler
 * reads the filter bar and either binds that same statistic or navigates the chart. The query mode
 * in type is shared by load, search and the mode menu, and it is persisted so the next opening
 * restores it.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "销售日统计", View = "statistic/sta_sell/day_sell.html", Style = (Htmlayout.Style)1375731712u, Width = 960, Height = 640)]
    class StatSalesDayWindow : BaseWindow<object>
    {
        /// <summary>
        /// Query mode: 1 groups by shop, 2 by warehouse, 3 by date, and 0 or any other value by
        /// merchant code; it picks the statistic name in both OnLoad and OnClickSearch, so the two
        /// switches must stay in step.
        /// </summary>
        private int type;

        public StatSalesDayWindow()
        {

        }

        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            String date = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(date, true).SetAttr("defval", date, true);
            date = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(date, true).SetAttr("defval", date, true);

            // A missing setting reads as 0, which is converted like any stored timestamp.
            DateTime refreshTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_statsales_datetime", 0));
            Q("#span_time").SetValue(refreshTime.ToString("yyyy-MM-dd HH:mm:ss"), true);

            type = LDB.Cfg.Get("stat_day_sell_query_type_config", 0);
            // Labels the mode button with the text of the option whose mode attribute equals the
            // saved value, e.g. type 2 takes the text of option[mode=2].
            Q("#btn_query_type").SetText(Q(String.Format("#opt_query_mode>option[mode={0}]", type)).GetText(), true);

            switch (type)
            {
                case 1:
                    //按店铺统计
                    Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesDayForShop");
                    break;
                case 2:
                    //按仓库统计
                    Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesDayForWarehouse");
                    break;
                case 3:
                    //按时间统计
                    Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesDayForDate");
                    break;
                default:
                    //按商家编码统计
                    Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesDay");
                    break;
            }


            // Runs last so the layout matches the switch state when the window opens.
            ChooseTable();
        }

        /// <summary>
        /// 展示无数据文本
        /// </summary>
        /// <param name="selector">选择器</param>
        private void closeAndShowPromptText(string selector)
        {
            // Header rows are excluded, so a table holding only its header counts as empty.
            Element e = Q(selector + " > tr:not(.header)");
            if (e == null)
            {
                showPromptText(selector);
            }
            else
            {
                Q(selector).RemoveAttr("style", true);
            }
        }

        /// <summary>
        /// 展示无数据文本
        /// </summary>
        /// <param name="selector">选择器</param>
        private void showPromptText(string selector)
        {
            Q(selector).SetAttr("style", "border-bottom:0px;", true);
        }

        private void ChooseTable()
        {
            // With the switch on, body gets the no_table attribute and the info list is shown;
            // with it off, the attribute is removed and the list is hidden.
            if (Q("#table_chart").BoolValue)
            {
                Q("body").SetAttr("no_table", String.Empty, true);
                Q("#stat_goods_info_list").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("body").RemoveAttr("no_table", true);
                Q("#stat_goods_info_list").SetStyleAttr("display", "none", true);
            }
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            ChooseTable();
            // Gathers each element marked [qp] inside .flat_bar into the parameter map sent to
            // either target.
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            String CCchartresult = "#goods_sell_list";
            // 180000 is the same value the virtual window writes as 3 * 60 * 1000; both data calls
            // run inside this block.
            using (DB.Protect(true, 180000))
            {
                if (Q("#table_chart").BoolValue)
                {
                    dynamic CCchart = AxCtrl("#web_ctrl");
                    // The chart URL carries only the filter parameters and not type, so the query
                    // mode does not change it.
                    CCchart.Navigate(ControlUtils.GetInternalUrl("/stat/sales_send/day", qp, true));
                }
                else
                {
                    //普通表格
                    switch (type)
                    {
                        case 1:
                            //按店铺统计
                            Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesDayForShop", qp);
                            break;
                        case 2:
                            //按仓库统计
                            Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesDayForWarehouse", qp);
                            break;
                        case 3:
                            //按时间统计
                            Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesDayForDate", qp);
                            break;
                        default:
                            //按商家编码统计
                            Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesDay", qp);
                            break;
                    }

                }
            }
            // Runs in chart mode too, setting the list's border from whatever rows it currently
            // holds.
            closeAndShowPromptText(CCchartresult);
        }

        [Htmlayout.Click("#table_chart")]
        private void OnSwitchChartTable(Element tableChart)
        {
            // Toggling between chart and table reruns the search so the newly shown view is
            // filled.
            OnClickSearch();
        }

        [Htmlayout.MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // An option without a mode attribute yields 0, the merchant-code mode.
            type = e.AttrInt("mode", 0);
            LDB.Cfg["stat_day_sell_query_type_config"] = type;
            Q("#btn_query_type").SetText(e.GetText(), true);
            // In chart mode the new mode is only stored and labelled; the table reloads on the
            // next search or switch.
            if (!Q("#table_chart").BoolValue)
            {
                //本地报表时自动刷新报表
                OnClickSearch();
            }
        }




    }
}
