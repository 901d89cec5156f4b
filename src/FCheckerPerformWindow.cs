/*
 * Shows settlement-clerk performance using the same date, search and shared warehouse logic as the
 * consigner window. Changing the warehouse re-runs the search immediately, and that search is also
 * the step that saves the choice.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(
        Title = "结算员绩效",
        View = "statistic/sta_performance/fchecker_performance.html",
        Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 960, Height = 640)]
    class FCheckerPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string now = Session.Now.ToString("yyyy-MM-dd");
            Q("#fcheck_from").SetValue(now, true).SetAttr("defval", now, true);
            Q("#fcheck_end").SetValue(now, true).SetAttr("defval", now, true);
            // Restores the warehouse kept under the shared "warehouse_id" key, with -1 when
            // nothing has been stored.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("warehouse_id", -1));
            Window.SetTimeout(() => {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool fcheckByDate = (bool)Q("#chk_by_date").Value;
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                // A checked by-date box selects fcheckPerfomByDate; otherwise fcheckPerform runs.
                if (fcheckByDate)
                    Q("#fchecker_perform_list").DbBind("statistic.PerformStatistic.fcheckPerfomByDate", initParma);
                else
                    Q("#fchecker_perform_list").DbBind("statistic.PerformStatistic.fcheckPerform", initParma);
            }
            LDB.Cfg["warehouse_id"] = Q("#warehouse_list").Value;
        }

        [SelectChanged("#warehouse_list")]
        void OnWarehouseChanged()
        {
            // Because OnClickSearch writes warehouse_id after binding, this call both refreshes
            // the list and persists the new warehouse.
            OnClickSearch();
        }
    }
}
