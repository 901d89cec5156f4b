/*
 * Shows a paged sales statistic that is available only when role mask bit 1 is set. The query mode
 * is kept in LDB.Cfg, and it picks both the method attached to the list on load and the method
 * OnClickSearch binds. Mode 4 uses the by-date query and every other mode uses the plain one, so
 * the two switches must stay identical.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "sta_gx_sellman_sell", View = "fenxiao/provider/stat/sta_gx_sellman_sell.html", Width = 960, Height = 640, Style = Style.WS_DLGFRAME)]
    class SellManStaGxDaySell : BaseWindow<object>
    {
        /// <summary>
        /// Current query mode. It is 3 unless a saved mode is loaded in OnLoad.
        /// </summary>
        private int type = 3;

        protected override void OnLoad()
        {
            // The mask must be loaded before its bit is tested. Without the bit, an AlertException
            // stops the load.
            FxUtils.loadRoleMask();
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }

            var now = Session.Now;
            var start = now.ToString("yyyy-MM-dd");
            // Both dates start at today and also keep today as defval.
            Q("#start_date").SetValue(start).SetAttr("defval", start);

            var end = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(end).SetAttr("defval", end);

            this.type = LDB.Cfg.Get("gx_stat_sellman_sell_query_type_config", 3);
            // The button label is copied from the option whose mode matches the loaded type.
            Q("#btn_query_type").SetText(Q($"#opt_query_mode>option[mode={type}]").GetText());

            switch (this.type)
            {
                case 4:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSellManByDate");
                    break;
                default:
                    Q("#day_sell_list").Xcall("attach", "fenxiao.statistic.FenxiaoSalesStatistic.gxStatSellMan");
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");

            switch (this.type)
            {
                case 4:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.gxStatSellManByDate", param);
                    break;
                default:
                    Q("#day_sell_list").DbPageBind("fenxiao.statistic.FenxiaoSalesStatistic.gxStatSellMan", param);
                    break;
            }
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // The clicked option's mode becomes the current type and is saved at once, so the next
            // load starts with it.
            this.type = e.AttrInt("mode");
            LDB.Cfg["gx_stat_sellman_sell_query_type_config"] = this.type;
            Q("#btn_query_type").SetText(e.GetText());
            // Runs a search straight away so the list matches the new mode.
            OnClickSearch();
        }
    }
}
