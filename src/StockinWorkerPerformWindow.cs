/*
 * Shows performance for stock-in staff over a date range and a warehouse. Both dates start at
 * today and the warehouse at the saved id, which defaults to -1. The first search runs 10 ms after
 * load, every search saves the warehouse back to config, and changing the warehouse searches
 * again.
 */
using System;
using Htmlayout;
using LorreZo.Service;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "入库员绩效", View = @"statistic/sta_performance/stockin_worker_performance.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class StockinWorkerPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string today = Session.Now.ToString("yyyy-MM-dd");
            Q("#ct_from").SetValue(today, true).SetAttr("defval", today, true);
            Q("#ct_to").SetValue(today, true).SetAttr("defval", today, true);
            Q("#warehouse_list").SetValue((LDB.Cfg.Get("warehouse_id", -1)), true);
            Window.SetTimeout(() =>
            {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The by-date checkbox selects the per-date query, and both queries share the [qp]
            // parameters.
            Boolean date = (bool)Q("#chk_by_date").Value;
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 180 * 1000))
            {
                if (!date)
                {
                    Q("#stockin_worker_perform_list").DbBind("statistic.PerformStatistic.queryStockinWorkerform", queryParam);
                }
                else
                {
                    Q("#stockin_worker_perform_list").DbBind("statistic.PerformStatistic.queryByDateStockinWorkerform", queryParam);
                }
            }
            // Saving after the query means the next opening restores this warehouse.
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value;
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            OnClickSearch();
        }
    }
}
