/*
 * Shop profit report whose list is attached to statistic.OperatorAnalyze.shopStat and filtered by
 * default from seven days back to today. It also shows the time of the last statistics refresh,
 * read from config. Searching rebinds the list from the filter bar.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(Title="店铺利润报表-新", View="statistic/sta_operator/stat_shop_profit_new.html", Style=Style.WS_CAPTION, Width=900, Height=700)]
    public class StaShopProfitNewWindow : BaseWindow<object> {
        
        private string defStart = string.Empty;
        
        private string defEnd = string.Empty;
        
        public StaShopProfitNewWindow() {
        }
        
        protected override void OnLoad() {
            this.Q("#profit_list").Xcall("attach", "statistic.OperatorAnalyze.shopStat");
            System.DateTime now = Session.Now;
            string dateStart = now.AddDays(-7).ToString("yyyy-MM-dd");
            string dateEnd = now.ToString("yyyy-MM-dd");
            this.Q("#start_date").SetValue(dateStart).SetAttr("defval", dateStart);
            this.Q("#end_date").SetValue(dateEnd).SetAttr("defval", dateEnd);
            
            // The stored timestamp defaults to 0 when the key is unset, and it is converted by
            // ModelUtils.FromZalnozaTimestamp before being shown.
            var t = DB.Cfg.Get("refresh_stat_operator_analyze_time", 0);
            var time = ModelUtils.FromZalnozaTimestamp(t);
            this.Q("#span_time").SetValue(time.ToString("yyyy-MM-dd HH:mm:ss"));
            // The first search runs before defStart and defEnd are assigned, so they hold the
            // default dates only after the initial load.
            this.OnClickSearch();
            defStart = dateStart;
            defEnd = dateEnd;
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#profit_list").DbPageBind("statistic.OperatorAnalyze.shopStat", qp);
        }
    }
}
