/*
 * Daily return and exchange statistics by shop. Load sets both date filters to today by the
 * session clock, also stores that date as their default, and attaches the list to its query.
 * Search gathers the query parameters and binds the list inside a protected scope.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Web;
using LorreZo.Service;
using CommonUtil;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// 退换日统计
    /// </summary>
    [Htmlayout.Window(Title = "退换日统计", View = "statistic/sta_advance/sellback_daily.html",
        Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class SellBackDailyWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            // Start and end are both today, so the first search covers a single day.
            String firstDay = now.ToString("yyyy-MM-dd");
            String lastDay = now.ToString("yyyy-MM-dd");
            this.Q("#start_date").SetValue(firstDay, true).SetAttr("defval", firstDay, true);
            this.Q("#end_date").SetValue(lastDay, true).SetAttr("defval", lastDay, true);
            Q("#sellback_daily_list").Xcall("attach", new object[] { "statistic.AdvanceAnalysisStatistic.staSellBackDailyByShop" });
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<String, Object> searchParams = this.ToQueryParam();
            // The second argument evaluates to 180000. The scope is disposed right after the bind,
            // even if the bind throws.
            using (DB.Protect(true, 180 * 1000))
            {
                // The parameter dictionary is wrapped in an object array, so it goes to the query
                // as one argument.
                Q("#sellback_daily_list").DbBind("statistic.AdvanceAnalysisStatistic.staSellBackDailyByShop", new object[] { searchParams });
            }
        }
    }
}
