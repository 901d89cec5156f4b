/*
 * Shows stockout worker performance for a pick date range that starts at today, in a warehouse
 * remembered in LDB.Cfg. Each search chooses the per-worker or per-date query from the
 * #group_by_date checkbox, then saves the current warehouse. Changing the warehouse runs a search
 * at once.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(Title ="出库员绩效", View = "statistic/sta_performance/stockout_worker_performance.html", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StockoutWorkerPerformWindow : BaseWindow<Object>
    {

        protected override void OnLoad()
        {
            string nowDate = Session.Now.ToString("yyyy-MM-dd");
            Q("#pick_from").SetValue(nowDate).SetAttr("defval", nowDate);
            Q("#pick_end").SetValue(nowDate).SetAttr("defval", nowDate);
            // Restores the warehouse last saved by OnClickSearch, or -1 when none has been stored.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("warehouse_id", -1));//初始化仓库和每次我们上回使用的一样
            Q("#stockout_worker_perform_list").Xcall("attach", "statistic.PerformStatistic.stockoutWorkerPerform");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var isChecked = Q("#group_by_date").BoolValue;
            var qp = Q(".flat_bar").ToQueryParam();
            // Both queries run inside DB.Protect, called with true and a second argument of
            // 3*60*1000 = 180000.
            using (DB.Protect(true,3*60*1000))
            {
                if (!isChecked)
                {
                    Q("#stockout_worker_perform_list").DbBind("statistic.PerformStatistic.stockoutWorkerPerform", qp);
                }
                else
                {
                    Q("#stockout_worker_perform_list").DbBind("statistic.PerformStatistic.stockoutWorkerPerformByDate", qp);
                }
            }
            // Saved after the query so the next opening starts with this warehouse.
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value;//保存用户操作历史
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            OnClickSearch();
        }
    }

}
