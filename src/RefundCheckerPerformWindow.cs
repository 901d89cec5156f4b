/*
 * Shows refund checker performance statistics over a settlement time range that starts at the last
 * 30 days. Each search re-queries the list with the filter bar's values.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(Title = "退换结算员绩效", View = "statistic/sta_performance/echecker_performance.html", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class RefundCheckerPerformWindow : BaseWindow<Object>
    {

        protected override void OnLoad()
        {
            // The range starts 30 days before the session's current date at 00:00:00 and ends
            // today at 23:59:59, so both end days are covered in full. The same strings go into
            // defval.
            string settleFrom = Session.Now.AddDays(-30).ToString("yyyy-MM-dd") + " 00:00:00";//默认00:00:00开始时间
            string settleTo = Session.Now.ToString("yyyy-MM-dd") + " 23:59:59";//默认23:59:59结束时间
            Q("[qp=settle_from]").SetValue(settleFrom).SetAttr("defval", settleFrom);
            Q("[qp=settle_to]").SetValue(settleTo).SetAttr("defval", settleTo);
            Q("#echecker_perform_list").Xcall("attach", "statistic.PerformStatistic.refundCheckerPerform");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qp = Q(".flat_bar").ToQueryParam();
            Q("#echecker_perform_list").DbBind("statistic.PerformStatistic.refundCheckerPerform", qp);
        }

    }

}
