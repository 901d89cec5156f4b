/*
 * Shows operator performance statistics for a date range and a warehouse, either as totals or
 * split by date. Loading fills in default filters and defers the first search. Every filter change
 * reruns the same search, which also remembers the chosen warehouse in local config.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System.Collections.Generic;
    using LorreZo.Model;
    using LorreZo.Service;

    [Window(View = "statistic/sta_performance/operator_performance.html", Title = "操作员绩效", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOOLWINDOW | ExStyle.WS_EX_TOPMOST)]
    internal class OperatorPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string today = Session.Now.ToString("yyyy-MM-dd");
            Q("#operator_from").SetValue(today, true).SetAttr("defval", today, true);
            Q("#operator_end").SetValue(today, true).SetAttr("defval", today, true);
            // Restores the warehouse from the last search, or -1 when none was saved.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("warehouse_id", -1), true);
            // The first search is delayed by 10 ms so it runs after the window finishes loading.
            Window.SetTimeout(() => { this.OnClickSearch(); }, 10, false);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The checkbox chooses between the total procedure and the per-date procedure; both
            // take the same parameters.
            bool byDate = (bool) Q("#chk_by_date").Value;
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 180000))
            {
                if (!byDate)
                {
                    Q("#operator_perform_list").DbBind("statistic.PerformStatistic.operatorPerform", queryParams);
                }
                else
                {
                    Q("#operator_perform_list").DbBind("statistic.PerformStatistic.operatorPerformByDate", queryParams);
                }
            }
            // The warehouse is saved only after the bind returns, so a query that throws does not
            // change the remembered warehouse.
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value;
        }

        [SelectChanged("#order_type")]
        private void OnSelectChanged(Element e)
        {
            // Order type 1 shows the #type filter; any other type hides it.
            if (Q("#order_type").IntegerValue == 1)
            {
                Q("#type").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#type").SetStyleAttr("display", "none", true);
            }
            this.OnClickSearch();
        }

        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChanged()
        {
            this.OnClickSearch();
        }
    }
}
