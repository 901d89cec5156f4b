/*
 * Shows service case statistics for a date range that defaults to the start of the current month
 * through today. The window searches once after load and on each button click. The list can be
 * exported through ExportListView.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(
        Title = "事务统计",
        View = "statistic/sta_oa/sta_servicecase.html",
        Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 900, Height = 700)]
    class StaServiceCaseWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            // The day is appended as "-1" without zero padding, so the start reads like yyyy-MM-1
            // rather than yyyy-MM-01.
            string from = now.ToString("yyyy-MM") + "-1";
            string to = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(from, true).SetAttr("defval", from, true);
            Q("#end_date").SetValue(to, true).SetAttr("defval", to, true);
            // The first search is scheduled through SetTimeout so it runs after OnLoad returns.
            Window.SetTimeout(() => {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                // A single statement covers all searches; every filter travels in the parameters.
                Q("#task_list").DbBind("statistic.ServiceCaseStatistic.query", initParma);
            } 
        }
        //导出
        [Click("#btn_export")]
        void OnClickExport()
        {
            // Exports whatever #task_list currently shows, so it reflects the last search.
            ExportListView("#task_list");
        }
    }
}
