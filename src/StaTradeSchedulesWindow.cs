/*
 * Shows an order items statistics window backed by one server query. On load it sets both date
 * filters to today's date and attaches the grid to that query. The search button rebinds the grid
 * from the filter bar parameters inside a DB.Protect scope.
 */
using Htmlayout;
using System;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.Window( View = "statistic/sta_schedules/sta_trade_schedules.html", Style = Style.WS_MAXIMIZE, Title = "订单事项统计", Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class StaTradeSchedulesWindow : BaseWindow<object>
    {
        public StaTradeSchedulesWindow()
        {

        }
        protected override void OnLoad()
        {
            //加载时间
            DateTime now = Session.Now;
            // Only the date is written here, with no time part, unlike the progress window's
            // full-day timestamps.
            string strDate = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(strDate, true).SetAttr("defval", strDate);
            string strDate1 = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(strDate1, true).SetAttr("defval", strDate1);

            //加载列表

            Q("#sta_trade_schedules").Xcall("attach", "statistic.StaSchedulesStatistic.statSalesTradeSchedules");

        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 3 * 60000))
            {
                // Uses DbBind, so the result is bound without the paging the other statistic
                // windows use.
                Q("#sta_trade_schedules").DbBind("statistic.StaSchedulesStatistic.statSalesTradeSchedules", queryParam);
            }
        }
    }
}
