/*
 * Drives a daily sales statistics window for virtual warehouses that shows a paged table only.
 * OnLoad sets today's date range, shows the last virtual refresh time and attaches the list to the
 * statVirtualSalesDay statistic, which the search handler then binds with the filter bar values.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "虚拟仓销售日统计", View = "statistic/sta_sell/day_virtual_warehouse_sell.html",
Style = (Htmlayout.Style)1375731712u, Width = 960, Height = 640)]
    class StatVirtualSalesDayWindow : BaseWindow<object>
    {
        public StatVirtualSalesDayWindow()
        {

        }

        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            String date = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(date, true).SetAttr("defval", date, true);
            date = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(date, true).SetAttr("defval", date, true);

            // Reads its own refresh setting, separate from the one used by the ordinary daily
            // sales window.
            DateTime refreshTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_virtual_statsales_datetime", 0));
            Q("#span_time").SetValue(refreshTime.ToString("yyyy-MM-dd HH:mm:ss"), true);

            Q("#goods_sell_list").Xcall("attach", "statistic.StatSalesStatistic.statVirtualSalesDay");


        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 3 * 60 * 1000))
            {
                // Parameters come from each [qp] element inside .flat_bar; unlike the ordinary
                // window, they are gathered inside the protected block.
                Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
                Q("#goods_sell_list").DbPageBind("statistic.StatSalesStatistic.statVirtualSalesDay", qp);
            }
        }
    }
}
