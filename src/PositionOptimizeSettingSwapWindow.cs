/*
 * Final step of the tuning-settings wizard, which loads and saves the exclusion settings. Two of
 * them (exclude-instock days and the detail limit) come from the general settings store and are
 * written back through setting.SysSetting.set. The excluded goods and excluded positions come from
 * the position-optimize store via getBatch and are written back through wms.PositionOptimize.set.
 * Back sets buttonType 3 so OnUnload reopens the layout step; Save sets 4, which opens no further
 * window.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    ///     调优设置窗口
    /// </summary>
    [Window(Title = "调优设置", View = "stock/position_optimize/position_optimize_setting_swap.html", Width = 750, Height = 680, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_DLGFRAME | Style.WS_SYSMENU)]
    class PositionOptimizeSettingSwapWindow : BaseWindow<PositionOptimizeSettingParams>
    {
        private string excludeInstockDaysKey = "position_optimize_exclude_instock_days";
        private string detailLimitKey = "position_optimize_detail_limit";
        private string excludeGoodsKey = "position_optimize_exclude_goods";
        private string excludePositionsKey = "position_optimize_exclude_positions";

        protected override void OnLoad()
        {
            // initData runs on a 1 ms timer, after OnLoad has returned.
            Window.SetTimeout(new Action(() => {
                initData();
            }), 1, false);
        }
        /// <summary>
        /// 初始化数据
        /// </summary>
        private void initData() {
            //排除入库天数、每日计算上限
            var cfgData = DB.Cfg.GetBatch(new string[] { excludeInstockDaysKey, detailLimitKey });
            if (cfgData != null)
            {
                // A missing setting shows as empty text; a null batch leaves the inputs as the
                // page gives them.
                Q($"[key={excludeInstockDaysKey}]").SetValue(cfgData.GetValue(excludeInstockDaysKey, string.Empty).ToString(), true);
                Q($"[key={detailLimitKey}]").SetValue(cfgData.GetValue(detailLimitKey, string.Empty).ToString(), true);
            }

            //排除商品、排除货位
            List<string> cfg_list = new List<string>();
            cfg_list.Add(excludeGoodsKey);
            cfg_list.Add(excludePositionsKey);
            // Both exclusion lists are requested by name in a single call, and the result is read
            // as a dictionary keyed by those same names.
            Object data = DB.Call("wms.PositionOptimize.getBatch", new Object[] { cfg_list });
            if (data != null)
            {
                var dckvp = (IDictionary<string, object>)data;
                Q($"[key={excludeGoodsKey}]").SetValue(dckvp.GetValue(excludeGoodsKey, string.Empty).ToString(), true);
                Q($"[key={excludePositionsKey}]").SetValue(dckvp.GetValue(excludePositionsKey, string.Empty).ToString(), true);
            }
        }

        protected override void OnUnload()
        {
            PositionOptimizeSettingParams enterParams = new PositionOptimizeSettingParams();
            enterParams.buttonType = 100;
            enterParams.parent = args.parent;
            enterParams.warehouseId = args.warehouseId;
            enterParams.zoneId = args.zoneId;
            switch (args.buttonType)
            {
                //返回
                case 3:
                    {
                        DoModal<PositionOptimizeSettingLayoutWindow, PositionOptimizeSettingParams>(args.parent, null, enterParams);
                        break;
                    }
            }

        }

        /// <summary>
        /// 返回
        /// </summary>
        [Click("#positions_setting_swap_back")]
        private void OnClickSwapBack()
        {
            args.buttonType = 3;
            EndDialog(1);
        }

        [Click("#positions_setting_swap_save")]
        private void OnClickSwapSave() {
            // Only inputs flagged changed are saved, each routed by its key. The two general
            // settings go out with "system" as the third argument, and each exclusion list with a
            // label naming that list. Changed inputs with any other key are not written.
            ForEach(element =>
            {
                string key = element.Attr("key");
                string value = Q($"[key={key}]").StringValue;
                if (excludeInstockDaysKey.Equals(key) || detailLimitKey.Equals(key)) {
                    DB.Call("setting.SysSetting.set", new Object[] { key, value, "system" });
                } else if (excludeGoodsKey.Equals(key)) {
                    DB.Call("wms.PositionOptimize.set", new Object[] { key, value, "排除商品" });
                } else if (excludePositionsKey.Equals(key)) {
                    DB.Call("wms.PositionOptimize.set", new Object[] { key, value, "排除货位" });
                }
            }, "[key][changed]");

            // 4 matches no case in OnUnload, so saving ends the wizard.
            args.buttonType = 4;
            EndDialog(1);
        }
    }
}
