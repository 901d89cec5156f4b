/*
 * Shows a purchaser analysis list. On load it fills a default date range and attaches the
 * queryPurchaserAnalysis query to #purchaser_list. Each search binds the list with the toolbar's
 * [qp] values through DbBind, not a paged bind.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购员统计分析
    /// </summary>
    [Window(Style = Style.WS_POPUP, Title = "采购员统计分析", View = "statistic/sta_purchase/purchaser_analysis.html", Width = 960, Height = 640)]
    class PurchaserAnalysisWindow : BaseWindow<object>
    {
        public PurchaserAnalysisWindow() : base() { }

        protected override void OnLoad()
        {
            DateTime time = Session.Now;
            // The default range runs from the first day of the current month at 00:00:00 to today
            // at 23:59:59, covering the month to date, and defval keeps the same values.
            var fristTimeStr = time.ToString("yyyy-MM") + "-01 00:00:00";
            var lastTimeStr = time.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#start_date").SetValue(fristTimeStr, true).SetAttr("defval", fristTimeStr, true);
            Q("#end_date").SetValue(lastTimeStr, true).SetAttr("defval", lastTimeStr, true);
            Q("#purchaser_list").Xcall("attach", "statistic.PurchaseStatistic.queryPurchaserAnalysis");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 180000))
            {
                Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                Q("#purchaser_list").DbBind("statistic.PurchaseStatistic.queryPurchaserAnalysis", queryParams);
            }
        }
    }
}
