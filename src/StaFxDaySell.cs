/*
 * Shows daily sales statistics for the module behind role mask bit 2. There are three query modes:
 * 1 by nick, 2 by date, and any other value the plain daily query. The mode is saved in LDB.Cfg
 * and read back on load, where it picks the method attached to the list. OnClickSearch must pick
 * the same method for each mode. The time of the last statistics refresh is shown from a timestamp
 * in DB.Cfg.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "销售统计", View = "fenxiao/fenxiao/stat/sta_fx_day_sell.html", Width = 960, Height = 640, Style = Style.WS_DLGFRAME)]
    class StaFxDaySell : BaseWindow<object>
    {
        /// <summary>
        /// Current query mode. It starts at 0, which selects the plain daily query.
        /// </summary>
        private int type = 0;

        protected override void OnLoad()
        {
            // The mask is loaded first, and the window refuses to open when bit 2 is clear.
            FxUtils.loadRoleMask();
            if ((FxUtils.roleMask & 2) == 0)
            {
                throw new AlertException("未开通分销商模块");
            }

            var now = Session.Now;
            var start = now.ToString("yyyy-MM-dd");
            // Both date fields default to today, and defval records that default too.
            Q("#start_date").SetValue(start).SetAttr("defval", start);

            var end = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            // The refresh time comes from DB.Cfg, unlike the query mode, which comes from LDB.Cfg.
            // A missing setting yields timestamp 0, which is converted like any other value.
            var spantime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("fx_refresh_stat_sales_last_time", 0));
            Q("#span_time").SetValue(spantime.ToString("yyyy-MM-dd HH:mm:ss"));

            this.type = LDB.Cfg.Get("fx_stat_day_sell_query_type_config", 0);
            // The button text is copied from the option whose mode equals the loaded type.
            Q("#btn_query_type").SetText(Q($"#opt_query_mode>option[mode={type}]").GetText());

            switch (this.type)
            {
                case 1:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.fxStatSalesDayByNick");
                    break;
                case 2:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.fxStatSalesDayByDate");
                    break;
                default:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.fxStatSalesDay");
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The same mode-to-method mapping as in OnLoad, now used for a paged bind with the
            // .flat_bar parameters.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");

            switch (this.type)
            {
                case 1:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.fxStatSalesDayByNick", param);
                    break;
                case 2:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.fxStatSalesDayByDate", param);
                    break;
                default:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.fxStatSalesDay", param);
                    break;
            }
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // Saves the chosen mode, relabels the button and searches again at once.
            this.type = e.AttrInt("mode");
            LDB.Cfg["fx_stat_day_sell_query_type_config"] = this.type;
            Q("#btn_query_type").SetText(e.GetText());
            OnClickSearch();
        }
    }
}
