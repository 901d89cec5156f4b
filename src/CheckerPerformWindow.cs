/*
 * Shows checker performance figures in an HTML layout window. OnLoad puts today's session date
 * into both date fields and then schedules the first search. OnClickSearch binds the result list
 * to one of two statistic statements, chosen by the by-date checkbox.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(
        Title = "审单员绩效",
        View = "statistic/sta_performance/checker_performance.html",
        Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 960, Height = 640)]
    class CheckerPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string now = Session.Now.ToString("yyyy-MM-dd");
            Q("#check_from").SetValue(now, true).SetAttr("defval", now, true);
            Q("#check_end").SetValue(now, true).SetAttr("defval", now, true);
            // The first search goes through SetTimeout rather than a direct call, so it runs after
            // OnLoad has returned.
            Window.SetTimeout(() => {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool checkByDate = (bool)Q("#chk_by_date").Value;
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                // When the checkbox is checked, the ByDate statement is used; otherwise the plain
                // per-checker statement gets the same parameters.
                if (checkByDate)
                    Q("#checker_perform_list").DbBind("statistic.PerformStatistic.checkerPerformByDate", initParma);
                else
                    Q("#checker_perform_list").DbBind("statistic.PerformStatistic.checkerPerform", initParma);
            }
        }
    }
}
