/*
 * Shows a statistics window for sales priced below goods cost that reached financial review, in a
 * paged grid backed by one server query. On load both date filters default to today and the grid
 * is attached. The search button rebinds it with the filter bar parameters.
 */
using Htmlayout;
using System;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.Window(Title = "低于成本价进财审统计", Width = 960, Height = 640, Style = Style.WS_MAXIMIZE, View = "statistic/sta_sell/sta_sales_below_cost.html", ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class StatSalesBelowGoodsCostWindow : BaseWindow<object>
    {
        public StatSalesBelowGoodsCostWindow()
        {

        }
        protected override void OnLoad()
        {
            //加载时间
            DateTime now = Session.Now;
            string strDate = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(strDate, true).SetAttr("defval", strDate);
            string strDate1 = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(strDate1, true).SetAttr("defval", strDate1);

            //加载列表
            Q("#trade_goods_list").Xcall("attach", "statistic.StatSalesStatistic.statSalesBelowCost");
        }
        /// <summary>
        /// 搜索
        /// </summary>
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 3 * 60000))
            {
                // Here the query parameters are collected inside the DB.Protect scope rather than
                // before it.
                var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                // Binds paged results from the same query that OnLoad attached to
                // #trade_goods_list.
                Q("#trade_goods_list").DbPageBind("statistic.StatSalesStatistic.statSalesBelowCost", queryParam);
            }
        }
    }
}
