/*
 * Seeds a date range from the session clock when the window loads, then binds a paged database
 * query to the list using the filter bar's values, both right after load and on each search click.
 */
using System;
using static CommonUtil.ExtensionMethods;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
             Title = "采购物流明细统计", View = "statistic/sta_purchase/purchase_logistics.html",
            Width = 960, Height = 640)]
    class PurchaseLogisticsWindow : BaseWindow<Object>
    {
        public PurchaseLogisticsWindow() : base() { }

        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            // The range runs from midnight on the first of the current month to the last second of
            // today.
            String start_date = now.ToString("yyyy-MM") + "-01 00:00:00";
            String end_date = now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#start_date").SetValue(start_date, true).SetAttr("defval", start_date, true);
            Q("#end_date").SetValue(end_date, true).SetAttr("defval", end_date, true);
            // OnClickSearch runs once through a 10 ms timer instead of being called inline.
            Window.SetTimeout(() => OnClickSearch(), 10, false);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 180000))
            {
                // Only elements under .flat_bar that match the [qp] selector become query
                // parameters.
                var qp = this.ToQueryParam(".flat_bar", "[qp]");
                Q("#purchase_logistics_list").DbPageBind("statistic.PurchaseStatistic.queryCollectLogistics", qp);
            }
        }

    }
}
