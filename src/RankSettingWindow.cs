/*
 * Loads the warehouse and employee-filter rank settings from LDB.Cfg into the dialog's controls,
 * and on save writes them back, plus the filter's caption text, before closing with result 1.
 */
using Htmlayout;
using LorreZo.Model;
using fastJSON;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/rank_setting.html", Title = "排行榜设置", Width = 320, Height = 220)]
    class RankSettingWindow : BaseWindow <int> {

        public RankSettingWindow() : base() {}

        protected override void OnLoad() {
            // Falls back to 0 and an empty string when the keys are unset.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("rank_packager_warehouse_list", 0), true);          
            Q("#filter_employee").SetValue(LDB.Cfg.Get("rank_packager_filter_employee", string.Empty), true);
        }

        protected override void OnUnload() {

        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave() {
            LDB.Cfg.Set("rank_packager_warehouse_list", Q("#warehouse_list").GetValue());
            LDB.Cfg.Set("rank_packager_filter_employee", Q("#filter_employee").StringValue);
            // Keeps the caption's display text alongside the stored filter value.
            LDB.Cfg.Set("rank_packager_filter_employee_string", Q("#filter_employee > caption").GetValue());

            EndDialog(1);
        }
    }
}
