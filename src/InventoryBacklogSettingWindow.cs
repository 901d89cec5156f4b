/*
 * Dialog that edits six stored settings and can submit a refresh job. On load it reads the
 * settings in one batch, fills each element whose key attribute matches, and keeps the loaded map
 * in oldConfigs as the baseline. Save and the refresh handler both walk every [key] element and
 * compare its integer value with that baseline. Both exit paths close the dialog with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using static LorreZo.Model.DB;

namespace LorreZo.Control {
    [Window(
        View = "stock/stock_query/inventory_backlog_setting.html",
        Title = "库存积压设置",
        Style = Style.WS_DLGFRAME,
        Width = 500,
        Height = 200)]
    public class InventoryBacklogSettingWindow : BaseWindow<int> {
        IDictionary<string, object> oldConfigs;

        public InventoryBacklogSettingWindow() { }

        protected override void OnLoad() {
            string[] keys = { "stock_inventory_backlog_sales_avg_days",
                "stock_inventory_backlog_sales_use_days",
            "stock_inventory_backlog_refund_avg_days",
        "stock_inventory_backlog_refund_use_days","stock_inventory_backlog_refund_threshold",
          "stock_inventory_backlog_leave_day"
            };
            oldConfigs = Cfg.GetBatch(keys);
            foreach (var kv in oldConfigs)
                Q("[key=" + kv.Key + "]").SetValue(kv.Value);
            // Copies the sales use-days value into a span, and OnEditChange keeps the span in step
            // as that field is edited.
            Q("#span_sales_days").SetValue(oldConfigs["stock_inventory_backlog_sales_use_days"]);
        }
        [Click("#btn_save")]
        void OnClickSearch() {
            Save();
           this.EndDialog(1);

        }
        void Save() {
            ForEach(el => {
                var key = el.Attr("key");
                var value = el.IntegerValue;
                // The comparison is by integer: if the stored value is 7 and the field shows 7,
                // nothing is written; if the field shows 10, Cfg.Set(key, 10) runs. Each [key]
                // element's key must be present in oldConfigs, or this lookup fails.
                if (value != oldConfigs[key].ToInteger()) {
                    Cfg.Set(key, value);
                }
            }, "[key]");
        }
        [EditValueChanged("[key=stock_inventory_backlog_sales_use_days]")]
        void OnEditChange(Element e) {
            Q("#span_sales_days").SetValue(e.IntegerValue);
        }
        [Click("#btn_refresh")]
        void OnClickRefresh() {
            var isChange = false;
            ForEach(el => {
                var key = el.Attr("key");
                var value = el.IntegerValue;
                if (value != oldConfigs[key].ToInteger()) {
                    isChange = true;
                }
            }, "[key]");
            if (isChange) {
                // If the user declines, the dialog stays open and nothing is saved or refreshed.
                if (!Confirm("有配置修改未保存，保存后刷新？")) {
                    return;
                }
                Save();
            }
            LorreZo.Model.DB.Call("statistic.OperatorAnalyze.refInventoryBacklogAndSellOutNumLock");
            Alert("刷新任务已提交\r\n(库存积压与售罄库存将同步刷新)");
            this.EndDialog(1);
        }
    }
}
