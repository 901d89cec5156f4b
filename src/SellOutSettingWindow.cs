/*
 * Dialog that edits five stored settings plus a set of user property fields, and can submit a
 * refresh job. Loading fills each [key] element from a batch read and keeps that map as the
 * baseline for integer comparisons. It then fills the property choices and binds the saved
 * property selection, which is stored as JSON. Save writes the changed [key] values and then
 * rewrites the property JSON on every call. Refresh saves first only when a [key] field differs
 * and the user confirms, then submits the same job as the inventory backlog dialog.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using static LorreZo.Model.DB;

namespace LorreZo.Control {

    [Window(
       View = "stock/stock_query/sell_out_setting.html",
       Title = "售罄库存设置",
       Style = Style.WS_DLGFRAME,
       Width = 500,
       Height = 350)]
    public class SellOutSettingWindow : BaseWindow<int> {
        IDictionary<string, object> oldConfigs;

        public SellOutSettingWindow() { }

        protected override void OnLoad() {
            string[] keys = { "stock_sell_out_sales_avg_days",
                "stock_sell_out_sales_use_days",
            "stock_sell_out_refund_avg_days",
        "stock_sell_out_refund_use_days","stock_sell_out_refund_threshold"
            };
            oldConfigs = Cfg.GetBatch(keys);
            foreach (var kv in oldConfigs)
                Q("[key=" + kv.Key + "]").SetValue(kv.Value);
            Q("#span_sales_days").SetValue(oldConfigs["stock_sell_out_sales_use_days"]);
            LoadUserProps();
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
                if (value != oldConfigs[key].ToInteger()) {
                    Cfg.Set(key, value);
                }
            }, "[key]");
            CfgUserProps();
        }
        void LoadUserProps() {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop");
            // Each element marked delay_fill under #user_prop is passed to FillDelay, with its src
            // attribute read as an integer.
            ForEach(e => e.FillDelay(CustomAttrType.SPEC_PROP, e.AttrInt("src")), "#user_prop [delay_fill]");
            var data = Cfg.Get("stock_sell_out_refund_user_props", "{}");
            // The default "{}" means no selection has been saved yet, so binding is skipped.
            if (!data.Equals("{}")) {
                this.Q("#user_prop").Bind((IDictionary<string, object>)CommonUtil.JSON.Decode(data));
            }
        }
        void CfgUserProps() {
            var keyVaules = this.Q("#user_prop").Inputs("[field]:not([not_update]):not([not_insert])");
            List<string> removeList = new List<string>();
            foreach (var keyValue in keyVaules) {
                // Entries with null values are left out of the stored JSON. Their keys are
                // gathered first and removed after the loop, because the collection cannot be
                // changed while it is being enumerated.
                if (keyValue.Value == null) {
                    removeList.Add(keyValue.Key);
                }
            }
            foreach (var key in removeList) {
                keyVaules.Remove(key);
            }
            var value = CommonUtil.JSON.Stringify(keyVaules);
            Cfg.Set("stock_sell_out_refund_user_props", value);
        }

        [EditValueChanged("[key=stock_sell_out_sales_use_days]")]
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
            // Only the [key] fields are checked here, so changes made only in #user_prop do not
            // prompt a save before the refresh.
            if (isChange) {
                if (!Confirm("有配置修改未保存，保存后刷新？")) {
                    return;
                }
                Save();
            }
            LorreZo.Model.DB.Call("statistic.OperatorAnalyze.refInventoryBacklogAndSellOutNumLock");
            Alert("刷新任务已提交\r\n(售罄库存与库存积压将同步刷新)");
            this.EndDialog(1);
        }
    }
}
