/*
 * Edits a JIT pick order automation config that is stored as one JSON object under a single config
 * key. OnLoad decodes that JSON and copies each value into the form field of the same name. The
 * save handler validates the arrival-time and shipping-interval fields, writes the collected form
 * inputs back as JSON, then runs the base class save.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/jit/jit_order_automate_config.html", Title = "拣货单自动化配置", Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 680, Height = 560)]
    class JitOrderAutomateConfigWindow : SimpleConfigWindow
    {
        /// <summary>
        /// Arrival times allowed when eat_mode is 2; eat_value must match one of them exactly as a
        /// string.
        /// </summary>
        private readonly HashSet<string> airLiftTimeSet=new HashSet<string> { "09:00", "16:00", "18:00", "20:00", "23:59" };

        /// <summary>
        /// Arrival times allowed when eat_mode is 1.
        /// </summary>
        private readonly HashSet<string> truckingTimeSet=new HashSet<string> { "02:00", "09:00", "10:00", "16:00", "19:00", "20:00", "22:00", "23:59" };

        protected override void OnLoad()
        {
            base.OnLoad();
            //预计到货时间设置
            var arriveConfig = DB.Cfg.Get(LorreZo.Model.CfgKey.JIT_ORDER_AUTO_CHECK_CONFIG, string.Empty);
            if (!string.IsNullOrEmpty(arriveConfig))
            {
                var dict = (IDictionary<string, object>)JSON.SafeDecode(arriveConfig);
                foreach (KeyValuePair<string, object> kvp in dict)//遍历返回结果集.
                {
                    // Keys with no matching field are skipped, so extra keys in the stored JSON
                    // have no effect on the form.
                    Element e = this.Field(kvp.Key);
                    if (e != null)
                    {
                        e.SetValue(kvp.Value);
                    }
                }
            }         
        }

        [Click("#btn_save")]
        void OnClickSaveBtn()
        {
            if (!Validate(null, true))
            {
                return;
            }
            // Collects only inputs that have a field attribute and neither not_update nor
            // not_insert; this same dictionary becomes the saved JSON.
            Dictionary<String, object> data = Q(".spanel").Inputs("[field]:not([not_update]):not([not_insert])");
            int eat_mode = data["eat_mode"].ToInteger();
            string eat_value = data["eat_value"].ToString();
            if (data["eat_set"].ToBool())
            {
                if ((eat_mode == 1 && !truckingTimeSet.Contains(eat_value)) || (eat_mode == 2 && !airLiftTimeSet.Contains(eat_value)))
                {
                    Alert("唯品会预计到货时间限制：空运(9:00:00,16:00:00,18:00:00,20:00:00,23:59:00)、汽运(02:00:00,9:00:00,10:00:00,16:00:00,19:00:00,23:59:00,20:00:00,22:00:00)", false, CommonUtils.DefaultCaption);
                    return;
                }
            }
            if (data["cst_set1"].ToBool())
            {
                // The times are compared as strings, which matches time order for equal-width
                // values such as 08:30 and 17:00.
                if ((data["cst_f1"] == null) || (data["cst_t1"] == null) || string.Compare(data["cst_f1"].ToString(), data["cst_t1"].ToString()) > 0)
                {
                    Alert("发货时间判断区间1的时间不能填空，且结束时间不能小于开始时间", false, CommonUtils.DefaultCaption);
                    return;
                }
            }
            if (data["cst_set2"].ToBool())
            {
                if ((data["cst_f2"] == null) || (data["cst_t2"] == null) || string.Compare(data["cst_f2"].ToString(), data["cst_t2"].ToString()) > 0)
                {
                    Alert("发货时间判断区间2的时间不能填空，且结束时间不能小于开始时间", false, CommonUtils.DefaultCaption);
                    return;
                }
            }
            // Two intervals overlap when each one ends after the other starts. For example,
            // 08:00–12:00 and 11:00–14:00 are rejected, while 08:00–12:00 and 12:00–14:00 pass
            // because the comparison is strict.
            if (data["cst_set1"].ToBool() && data["cst_set2"].ToBool() && string.Compare(data["cst_t1"].ToString(), data["cst_f2"].ToString()) > 0 && string.Compare(data["cst_t2"].ToString(), data["cst_f1"].ToString()) > 0)
            {
                Alert("发货时间判断区间1和区间2不能有交集", false, CommonUtils.DefaultCaption);
                return;
            }
            // The config key is written before OnClickSave, so the base save runs after the JSON
            // is already stored.
            DB.Cfg[CfgKey.JIT_ORDER_AUTO_CHECK_CONFIG] = JSON.Stringify(data);
            OnClickSave();
        }
    }
}
