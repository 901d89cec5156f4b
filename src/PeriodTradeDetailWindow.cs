/*
 * Opens a list of period-delivery orders filtered by the [qp] inputs of the search bar. When the
 * sys_not_show_bigdata_onload setting is on, only the query is attached, and the first search is
 * left to the search button.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "statistic/sta_sell/period_trade_detail.html", Title = "周期送订单明细", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_POPUP, Width = 1024, Height = 768)]
    class PeriodTradeDetailWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                Q("#trade_list").Xcall("attach", "sales.TradeQuery.periodDetailQuery");
                return;
            }
            // Runs the first search through SetTimeout rather than inside OnLoad itself.
            Window.SetTimeout(() =>
             {
                 OnClickSearch();
             }, 10, false);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {

            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // The paged bind runs inside the DB.Protect using block, so whatever that call sets up
            // is disposed even if the bind throws.
            using (DB.Protect(true, 180000))
            {
                Q("#trade_list").DbPageBind("sales.TradeQuery.periodDetailQuery", param);
            }
        }
    }
}
