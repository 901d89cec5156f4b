/*
 * Shows sorter performance with the same date, search and shared "warehouse_id" logic as the
 * settlement-clerk window. A warehouse change re-runs the search, and the search then saves the
 * warehouse.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(Title = "分拣员绩效", View = "statistic/sta_performance/sorter_performance.html",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 960, Height = 640)]
    class SorterPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string now = Session.Now.ToString("yyyy-MM-dd");
            Q("#sort_from").SetValue(now, true).SetAttr("defval", now, true);
            Q("#sort_end").SetValue(now, true).SetAttr("defval", now, true);
            // Restores the warehouse from the shared key, with -1 when nothing has been saved.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("warehouse_id", -1));
            Window.SetTimeout(() =>
            {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool sortByDate = (bool)Q("#chk_by_date").Value;
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                // A checked by-date box selects sorterPerformByDate; otherwise sorterPerform runs.
                if (sortByDate)
                    Q("#sorter_perform_list").DbBind("statistic.PerformStatistic.sorterPerformByDate", initParma);
                else
                    Q("#sorter_perform_list").DbBind("statistic.PerformStatistic.sorterPerform", initParma);
            }
            // Written after the bind, so the consigner and settlement-clerk windows open on this
            // warehouse next.
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value;
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            OnClickSearch();
        }
    }
}
