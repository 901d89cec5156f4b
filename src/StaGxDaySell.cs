/*
 * Shows daily sales statistics for the module behind role mask bit 1, in the same way as
 * StaFxDaySell but with the gx queries and settings. Mode 1 groups by nick, mode 2 by date, and
 * any other mode uses the plain daily query. The mode chosen on load picks the attached method,
 * and OnClickSearch must map each mode to the same method. The last statistics refresh time is
 * read from DB.Cfg.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "sta_fx_day_sell", View = "fenxiao/provider/stat/sta_gx_day_sell.html", Width = 960, Height = 640, Style = Style.WS_DLGFRAME)]
    class StaGxDaySell : BaseWindow<object>
    {
        /// <summary>
        /// Query mode, 0 by default. It is replaced in OnLoad by the value saved in LDB.Cfg.
        /// </summary>
        private int type = 0;

        protected override void OnLoad()
        {
            // Tests bit 1 of the freshly loaded mask, and without it the window stops with an
            // alert.
            FxUtils.loadRoleMask();
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }

            var now = Session.Now;
            var start = now.ToString("yyyy-MM-dd");
            // Start and end dates are both set to today and stored as defval.
            Q("#start_date").SetValue(start).SetAttr("defval", start);

            var end = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            // gx_refresh_stat_sales_last_time defaults to 0 when it is not set, and is shown with
            // seconds.
            var spantime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("gx_refresh_stat_sales_last_time", 0));
            Q("#span_time").SetValue(spantime.ToString("yyyy-MM-dd HH:mm:ss"));

            this.type = LDB.Cfg.Get("gx_stat_day_sell_query_type_config", 0);
            // Labels the mode button with the text of the option matching the saved mode.
            Q("#btn_query_type").SetText(Q($"#opt_query_mode>option[mode={type}]").GetText());

            switch (this.type)
            {
                case 1:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDayByNick");
                    break;
                case 2:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDayByDate");
                    break;
                default:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDay");
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Parameters come from the qp elements in .flat_bar, and the mode picks the query.
            var param = this.ToQueryParam(".flat_bar", "[qp]");

            switch (this.type)
            {
                case 1:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDayByNick", param);
                    break;
                case 2:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDayByDate", param);
                    break;
                default:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.gxStatSalesDay", param);
                    break;
            }
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // Saves the new mode under the gx setting, updates the label and reruns the search.
            this.type = e.AttrInt("mode");
            LDB.Cfg["gx_stat_day_sell_query_type_config"] = this.type;
            Q("#btn_query_type").SetText(e.GetText());
            OnClickSearch();
        }
    }
}
