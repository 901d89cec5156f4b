/*
 * Shows performance for shelving staff over a date range and a set of warehouses. OnLoad sets both
 * dates to today, restores the saved warehouse ids from local config and runs the first search on
 * a 10 ms timer. Each warehouse change writes the selection back to config.
 */
using System;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 上架员绩效统计
    /// </summary>
    [Window(View = @"statistic/sta_performance/shelve_performance.html", Title = "上架员绩效", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class ShelvePerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string today = Session.Now.ToString("yyyy-MM-dd");
            Q("#shelve_from").SetValue(today, true).SetAttr("defval", today, true);
            Q("#shelve_end").SetValue(today, true).SetAttr("defval", today, true);
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("shelve_performance_warehouse_ids", string.Empty), true);
            Window.SetTimeout(() =>
            {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The by-date checkbox chooses between a summary query and a per-date query. Both get
            // the same [qp] parameters from .flat_bar, and DB.Protect wraps the call with 180 *
            // 1000 = 180000.
            Boolean date = (bool)Q("#chk_by_date").Value;
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 180 * 1000))
            {
                if (!date)
                {
                    Q("#shelve_perform_list").DbBind("statistic.PerformStatistic.shelvePerform", queryParam);
                }
                else
                {
                    Q("#shelve_perform_list").DbBind("statistic.PerformStatistic.shelvePerformByDate", queryParam);
                }
            }
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            // The ids are stored as a comma-joined string, so {1,3} becomes "1,3", the same form
            // OnLoad reads back.
            LDB.Cfg["shelve_performance_warehouse_ids"] = string.Join(",", Q("#warehouse_list").Value as int[]);
        }
    }
}
