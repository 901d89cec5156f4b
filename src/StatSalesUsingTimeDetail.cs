/*
 * Lists order processing time per order for a date range that defaults to today from 00:00:00 to
 * 23:59:59. Search collects every [qp] element in the window, with no bar scope, and pages the
 * detail query.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using Row = LorreZo.Model.Row;
using DB = LorreZo.Model.DB;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "订单处理耗时明细统计", View = "statistic/sta_sell/sales_using_time_detail.html", Width = 960, Height = 640)]
    class StatSalesUsingTimeDetail : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            var now = Session.Now;
            string start_date = now.ToString("yyyy-MM-dd") + " 00:00:00";
            Q("#start_date").SetValue(start_date, true).SetAttr("defval", start_date, true);
            string end_date = now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#end_date").SetValue(end_date, true).SetAttr("defval", end_date, true);
            Q("#stat_sales_using_time_detail_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesUsingTimeDetail");
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<String, object> param = this.ToQueryParam("[qp]");
            Q("#stat_sales_using_time_detail_list").DbPageBind("statistic.StatSalesStatistic.statSalesUsingTimeDetail", param);
        }
    }
}
