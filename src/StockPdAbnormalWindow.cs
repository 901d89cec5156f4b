/*
 * Shows stocktaking profit and loss statistics in a paged list bound to
 * wms.StockPd.statisticsExcept. On load it restores the show-all choice from local config, sets
 * the remark box to match the remark option, and runs a first search. Later changes to show-all
 * are written back under the same key.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_pd/stock_pd_abnormal.html", Title = "盘点盈亏统计", Style = Style.WS_POPUP, Width = 1060, Height = 670)]
    class StockPdAbnormalWindow : PdAbnormalWindow
    {
        protected override void OnLoad()
        {
            base.OnLoad();
            // Defaults to 1 when the key has never been saved.
            Q("#show_all_pd").SetValue(LDB.Cfg.Get("stock_pd_abnormal_show_all", 1));
            OnRemarkOptionChange();
            OnClickSearch();
        }

        [SelectChanged("#show_all_pd")]
        private void OnShowAllPdChange()
        {
            LDB.Cfg["stock_pd_abnormal_show_all"] = Q("#show_all_pd").IntegerValue;
        }

        [SelectChanged("[qp=remark_option]")]
        private void OnRemarkOptionChange()
        {
            // Only option 1 passes the disabled flag as the second argument and keeps the typed
            // remark. Options -1 and 0, and any other value, clear the box and pass the flag as
            // the first argument.
            switch (Q("[qp=remark_option]").IntegerValue)
            {
                case -1: // 全部
                    Q("[qp=remark]").SetValue(null).SetState(ElementState.STATE_DISABLED, 0);
                    break;
                case 0: // 仅无备注
                    Q("[qp=remark]").SetValue(null).SetState(ElementState.STATE_DISABLED, 0);
                    break;
                case 1: // 仅有备注
                    Q("[qp=remark]").SetState(0, ElementState.STATE_DISABLED);
                    break;
                default: // 没有实现的选择项
                    Q("[qp=remark]").SetValue(null).SetState(ElementState.STATE_DISABLED, 0);
                    break;
            }
        }

        protected override void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#pd_exceed_list").DbPageBind("wms.StockPd.statisticsExcept", param);
        }
    }
}
