/*
 * Shows performance for replenishment staff, choosing one of four queries from the by-date
 * checkbox and the type filter. Setup matches the other performance windows: dates default to
 * today, taken here from DateTime.Now, the warehouse comes from config, and the first search runs
 * after 10 ms.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "补货员绩效", View = @"statistic/sta_performance/supplyer_performance.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class SupplyerPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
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
            Boolean date = Q("#chk_by_date").BoolValue;
            var type = Q("[qp=type]").IntegerValue;
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            // DB.Protect is given true and 180 * 1000 = 180000 around whichever query runs.
            using (DB.Protect(true, 180 * 1000))
            {
                if (!date)
                {
                    // Type 4 and above uses the Pack variant, so type 3 goes to supplyerPerform
                    // and type 5 to supplyerPerformByPack.
                    if (type >= 4)
                    {
                        Q("#supplyer_perform_list").DbBind("statistic.PerformStatistic.supplyerPerformByPack", queryParam);
                    }
                    else
                    {
                        Q("#supplyer_perform_list").DbBind("statistic.PerformStatistic.supplyerPerform", queryParam);
                    }
                }
                else
                {
                    if (type >= 4)
                    {
                        Q("#supplyer_perform_list").DbBind("statistic.PerformStatistic.supplyerPerformByDatePack", queryParam);
                    }
                    else
                    {
                        Q("#supplyer_perform_list").DbBind("statistic.PerformStatistic.supplyerPerformByDate", queryParam);
                    }
                }
            }
            // Every search, including one started by a warehouse change, saves the warehouse under
            // the same "warehouse_id" key the stock-in window uses.
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value;
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            OnClickSearch();
        }
    }
}
