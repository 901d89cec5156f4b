/*
 * Dialog that edits four stored settings and can submit a separate alarm refresh job. It fills
 * each [key] element from one batch read and keeps that map as the baseline. Save writes only the
 * keys whose integer value differs from the baseline. Refresh offers to save unsaved differences
 * first and stops entirely if the user declines. Both finishing paths close the dialog with result
 * 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using static LorreZo.Model.DB;

namespace LorreZo.Control {
    [Window(
     View = "stock/stock_query/spu_stock_timeout_setting.html",
     Title = "超期订单预警",
     Style = Style.WS_DLGFRAME,
     Width = 450,
     Height = 270)]
    public class SpuStockTimoutSettingWindow : BaseWindow<int> {
        IDictionary<string, object> oldConfigs;

        public SpuStockTimoutSettingWindow() { }

        protected override void OnLoad() {
            string[] keys = {
                "spu_stock_timeout_setting_sales_hours",
                "spu_stock_timeout_setting_purchase_hours",
                 "spu_stock_timeout_setting_sales_time_type",
                 "spu_stock_timeout_setting_pro_sales_time_type"
            };
            oldConfigs = Cfg.GetBatch(keys);
            foreach (var kv in oldConfigs)
                Q("[key=" + kv.Key + "]").SetValue(kv.Value);
        }
        [Click("#btn_save")]
        void OnClickSearch() {
            Save();
            this.EndDialog(1);

        }
        void Save() {
            ForEach(el => {
                var key = el.Attr("key");
                // All four settings, the time-type ones included, are read and compared as
                // integers here.
                var value = el.IntegerValue;
                if (value != oldConfigs[key].ToInteger()) {
                    Cfg.Set(key, value);
                }
            }, "[key]");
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
                if (!Confirm("有配置修改未保存，保存后刷新？")) {
                    return;
                }
                Save();
            }
            // This submits a different call from the stock dialogs, and its alert adds no extra
            // note.
            LorreZo.Model.DB.Call("statistic.OperatorAnalyze.refSpuStockTimoutAlarmLock");
            Alert("刷新任务已提交");
            this.EndDialog(1);
        }
    }
}
