/*
 * Shows order processing time statistics as a table or as a chart in an embedded web control,
 * switched by #table_chart. The type field starts from a config value and is then taken from the
 * filter bar on each search. ChooseTable sets the body attributes and chart area display from the
 * mode and type, and OnClickSearch then either navigates the chart or binds the list for that
 * type. Changing #sta_type shows the shop or warehouse filter and searches again.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using Row = LorreZo.Model.Row;
using DB = LorreZo.Model.DB;
using static LorreZo.Model.LDB;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "订单处理耗时统计", View = "statistic/sta_sell/sales_using_time.html", Width = 960, Height = 640)]
    class StatSalesUsingTime : BaseWindow<Object>
    {
        /// <summary>
        /// Shared by ChooseTable and OnClickSearch, which updates it before calling ChooseTable.
        /// </summary>
        private int type;
        protected override void OnLoad()
        {
            var now = Session.Now;
            // Start and end both default to today's date, without a time part.
            string start_date = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(start_date, true).SetAttr("defval", start_date, true);
            string end_date = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(end_date, true).SetAttr("defval", end_date, true);
            type = Cfg.Get("stat_day_sell_query_type_config", 0);
            ChooseTable();
            Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesUsingTime");
        }

        private void ChooseTable()
        {
            // Chart mode sets both no_table attributes and shows the chart area; table mode hides
            // the chart and keeps exactly one attribute, no_table for type 0 and no_table2
            // otherwise.
            if (Q("#table_chart").BoolValue)
            {
                Q("body").SetAttr("no_table", string.Empty, true);
                Q("body").SetAttr("no_table2", string.Empty, true);
                Q(C.Body).SetStyleAttr("display", "block", true);
            }
            else
            {
                Q(C.Body).SetStyleAttr("display", "none", true);
                if (type == 0)
                {
                    Q("body").SetAttr("no_table", string.Empty, true);
                    Q("body").RemoveAttr("no_table2", true);
                }
                else
                {
                    Q("body").SetAttr("no_table2", string.Empty, true);
                    Q("body").RemoveAttr("no_table", true);
                }
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<String, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            type = param["type"].ToInteger();
            ChooseTable();
            using(DB.Protect(true, 180000))
            {
                if (Q("#table_chart").BoolValue)
                {
                    dynamic web_ctl = AxCtrl("#web_ctrl");
                    // The chart URL is always built with type 0, even though the field keeps the
                    // chosen type.
                    param["type"] = 0;
                    web_ctl.Navigate(ControlUtils.GetInternalUrl("/stat/sales_send/using_time", param));
                }
                else
                {
                    // Type 0 binds #goods_sell_list2, types 1 and 2 bind #goods_sell_list by shop
                    // or by warehouse, and any other value binds nothing.
                    switch (type)
                    {
                        case 0:
                            Q("#goods_sell_list2").DbPageBind("statistic.StatSalesStatistic.statSalesUsingTime", param);
                            break;
                        case 1:
                            Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesUsingTimeByShop", param);
                            break;
                        case 2:
                            Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statSalesUsingTimeByWarehouse", param);
                            break;
                    }
                }
            }
        }

        [Click("#table_chart")]
        void OnSwitchChartTable(Element tableChart)
        {
            OnClickSearch();
        }

        [SelectChanged("#sta_type")]
        void OnSelectChange()
        {
            // This local type shadows the field, and the field is updated when OnClickSearch reads
            // the filter bar.
            int type = Q("#sta_type").Value.ToInteger();
            // Types 0 and 1 show the shop list and hide the warehouse list; type 2 does the
            // opposite.
            switch (type)
            {
                case 0:
                    {
                        Q("#shop_list").RemoveAttr("display", true);
                        Q("#warehouse_list").SetAttr("display", string.Empty, true);
                        break;
                    }
                case 1:
                    {
                        Q("#shop_list").RemoveAttr("display", true);
                        Q("#warehouse_list").SetAttr("display", string.Empty, true);
                        break;
                    }
                case 2:
                    {
                        Q("#warehouse_list").RemoveAttr("display", true);
                        Q("#shop_list").SetAttr("display", string.Empty, true);
                        break;
                    }
            }
            OnClickSearch();
        }
    }
}
