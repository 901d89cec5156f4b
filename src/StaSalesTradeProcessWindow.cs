/*
 * Shows an order progress statistics window whose single grid can be backed by one of four server
 * queries, chosen by a saved mode. On load it fills the date and time filters with today's
 * whole-day range. It then reads the saved mode, labels the mode button from the matching option
 * and attaches the grid to that mode's query. Picking a menu option saves the new mode and reruns
 * the search at once. The search button binds the grid with paged results from the same mode's
 * query. The mode field is the shared state that keeps load, menu and search pointing at one
 * query.
 */
using Htmlayout;
using System;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 订单进度统计
    /// </summary>
    [Window(View = "statistic/sta_schedules/sta_sales_trade_process.html", Style = Style.WS_MAXIMIZE, Title = "订单进度统计", Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_APPWINDOW)]
    class StaSalesTradeProcessWindow : BaseWindow<object>
    {
        /// <summary>
        /// Values 0, 1 and 2 select specific queries; any other value falls to the default branch
        /// in both switches.
        /// </summary>
        private int mode = 0;
        public StaSalesTradeProcessWindow()
        {

        }
        protected override void OnLoad()
        {
            //加载时间
            DateTime now = Session.Now;
            string strDate = now.ToString("yyyy-MM-dd") + " 00:00:00";
            // The full-day string is written both as the value and as the defval attribute, so
            // start covers from midnight and end, below, runs to 23:59:59 of the same day.
            Q("#start_date").SetValue(strDate, true).SetAttr("defval", strDate);
            string strDate1 = now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#end_date").SetValue(strDate1, true).SetAttr("defval", strDate1);

            string startTime = "00:00:00";
            Q("#start_time").SetValue(startTime, true).SetAttr("defval", startTime);
            string endTime = "23:59:59";
            Q("#end_time").SetValue(endTime, true).SetAttr("defval", endTime);

            // Falls back to mode 0 when no value has been stored under this key.
            mode = LDB.Cfg.Get("stat_sell_trade_process_config", 0);
            // The selector picks the option whose mode attribute equals the saved value, e.g. mode
            // 2 selects option[mode=2], and copies its text onto the button.
            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", mode)).GetText(), true);


            //加载列表
            switch (mode)
            {
                // Each query name here must match the one OnClickSearch binds for the same mode,
                // or the attached grid and the searched query would differ.
                case 0:
                    Q("#sta_sales_process").Xcall("attach", "statistic.StaSchedulesStatistic.statSalesDayForShopByWareShop");
                    break;
                case 1:
                    Q("#sta_sales_process").Xcall("attach", "statistic.StaSchedulesStatistic.statSalesDayForWarehouseByShop");
                    break;
                case 2:
                    Q("#sta_sales_process").Xcall("attach", "statistic.StaSchedulesStatistic.staSalesTradeProcessByWarehouse");
                    break;
                default:
                    Q("#sta_sales_process").Xcall("attach", "statistic.StaSchedulesStatistic.staSalesTradeProcess");
                    break;

            }
            
        }

        

        [Htmlayout.MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // An option without a mode attribute yields mode 0.
            mode = e.AttrInt("mode",0);
            // Stored under the same key OnLoad reads, so the next opening of the window restores
            // this mode.
            LDB.Cfg["stat_sell_trade_process_config"] = mode;
            Q("#btn_query_type").SetText(e.GetText(), true);
            // Rebinds immediately, so the grid never shows rows from the previous mode's query.
            OnClickSearch();
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // Gathers the filter values from elements matching [qp] inside the .flat_bar
            // container.
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            // The bind runs inside a DB.Protect scope whose second argument is 3 * 60000 = 180000.
            using (DB.Protect(true, 3 * 60000))
            {
                switch (mode)
                {
                    case 0:
                        Q("#sta_sales_process").DbPageBind("statistic.StaSchedulesStatistic.statSalesDayForShopByWareShop", queryParam);
                        break;
                    case 1:
                        Q("#sta_sales_process").DbPageBind("statistic.StaSchedulesStatistic.statSalesDayForWarehouseByShop", queryParam);
                        break;
                    case 2:
                        Q("#sta_sales_process").DbPageBind("statistic.StaSchedulesStatistic.staSalesTradeProcessByWarehouse", queryParam);
                        break;
                    default:
                        Q("#sta_sales_process").DbPageBind("statistic.StaSchedulesStatistic.staSalesTradeProcess",  queryParam);
                        break;

                }
            }
        }
    }
}
