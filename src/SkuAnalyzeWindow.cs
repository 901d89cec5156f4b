/*
 * Shows SKU analysis rows for a SkuAnalyzeParam. When arguments are given with IsInfo set, the
 * shop, type, goods and date range are filled from them; either way a search runs on load.
 * Searching page-binds #profit_list with the form parameters, and a checkbox toggles goods_ext and
 * stores its state in LDB.Cfg.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "SKU分析", View = "statistic/sta_operator/stat_link_spec_profit.html", Style = Style.WS_OVERLAPPED, Width = 900, Height = 700)]
    class SkuAnalyzeWindow : BaseWindow<SkuAnalyzeParam> 
    {
        protected override void OnLoad()
        {
            // When args is null or IsInfo is false, the fields keep their view defaults but the
            // search below still runs.
            if (args != null && args.IsInfo)
            {
                Q("#shop_id").SetValue(args.ShopId, true);
                Q("#type").SetValue(args.Type, true);
                Q("#goods_id").SetValue(args.GoodsId, true);
                // The dates passed in are also stored as defval on both date fields.
                Q("#start_date").SetValue(args.FromDate, true).SetAttr("defval", args.FromDate);
                Q("#end_date").SetValue(args.EndDate, true).SetAttr("defval", args.EndDate);
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryP = this.ToQueryParam();
            // The using block disposes the Protect scope even if the bind throws.
            using(LorreZo.Model.DB.Protect(true, 180000)){
                Q("#profit_list").DbPageBind("statistic.OperatorAnalyze.skuAnalyze", queryP);
            }
        }

        [Click("#show_goods_ext")]
        void OnClickTarget(Element e)
        {
            bool on = e.BoolValue;
            // This is the same key that ApiSkuWindow and SysSkuWindow write, so one stored setting
            // covers all three windows.
            LDB.Cfg["operator_analyze_show_goods_ext"] = on;
            if (on)
            {
                SetAttr("goods_ext", true, true);
            }
            else
            {
                RemoveAttr("goods_ext", true);
            }
        }

    }
}
