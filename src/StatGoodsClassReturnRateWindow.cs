/*
 * A statistics window shows return rates by goods class as paged results, along with the time of
 * the last refresh, and opens a settings dialog. The settings dialog loads every element tagged
 * with a key attribute from configuration in one batch. It writes back only elements marked
 * changed, and it can submit a refresh job, first saving pending edits if the user agrees.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "分类退货率", View = "statistic/sta_operator/stat_goods_class_return_rate.html",
        Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_THICKFRAME,
        Width = 960, Height = 640)]
    class StatGoodsClassReturnRateWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The last refresh time is read from configuration, with 0 as the default, and shown
            // formatted.
            DateTime refTime = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_stat_goods_class_return_rate_time", 0));
            Q("#span_time").SetValue(refTime.ToString("yyyy-MM-dd HH:mm:ss"));
            // The first search is deferred by 10 ms instead of running inside load.
            Window.SetTimeout(()=> OnClickSearch(), 10, false);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Q("#profit_list").DbPageBind("statistic.OperatorAnalyze.queryGoodsClassReturnRate");
        }

        [Click("#btn_setting_rate_day")]
        private void OnClickExportSysSku()
        {
            // Opens the settings dialog modally; its result is not used and the list is not
            // re-queried.
            this.DoModal<StatGoodsClassReturnRateSettingWindow, string>(null, string.Empty);
        }
    }

    [Window(Title = "分类退货率设置", View = "statistic/sta_operator/stat_goods_class_return_rate_setting.html",
        Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_THICKFRAME,
        Width = 500, Height = 400)]
    class StatGoodsClassReturnRateSettingWindow : BaseWindow<string>
    {
        protected override void OnLoad()
        {
            // Config keys come from the key attribute of each element, so adding a keyed input
            // adds a loaded setting.
            var inputs = A("[key]");
            var keys = new List<string>();
            foreach (var item in inputs)
            {
                keys.Add(item.Attr("key"));
            }
            var valueMap = DB.Cfg.GetBatch(keys.ToArray());
            foreach (var kvp in valueMap)
            {
                string key = kvp.Key;
                Q(string.Format(@"[key={0}]", key)).SetValue(kvp.Value);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Save();
            EndDialog(1);
        }

        private void Save()
        {
            // Only elements carrying the changed attribute are written, with one call per key.
            var edits = A("[key][changed]");
            foreach (var item in edits)
            {
                string key = item.Attr("key");
                var value = item.Value;
                DB.Call("setting.SysSetting.set", key, value, string.Empty);
            }
        }

        [KeyDown("[key=refresh_stat_goods_class_return_rate_start_time],[key=refresh_stat_goods_class_return_rate_end_time]")]
        bool OnDeleteEndTime(Element e, KeyArguments evt)
        {
            // Delete marks the time field changed so that clearing it is saved; the handler
            // returns false for every key.
            if (evt.KeyCode == (uint)KeyCode.VK_DELETE)
            {
                e.SetAttr("changed");
            }
            return false;
        }

        [Click("#btn_refresh")]
        private void OnClickRefresh()
        {
            var edits = A("[key][changed]");
            if (edits.Count > 0)
            {
                // Declining the prompt cancels the refresh entirely, not just the save.
                if (!Confirm("有配置修改未保存，保存后刷新？"))
                {
                    return;
                }
                Save();
            }
            DB.Call("statistic.OperatorAnalyze.refGoodsClassReturnRate");
            Alert("刷新任务已提交");
            EndDialog(1);
        }
    }
}
