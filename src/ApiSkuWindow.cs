/*
 * On load, fills the start and end date fields with a range from seven days before Session.Now up
 * to that day, and runs the search at once. Searching turns the form into query parameters and
 * page-binds #api_profit_list to a statistic query. A checkbox stores its state in LDB.Cfg and
 * adds or removes the goods_ext attribute to match.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "导出平台sku明细", View = "statistic/sta_operator/export_api_sku.html", Style = Style.WS_OVERLAPPED, Width = 900, Height = 700)]
    class ApiSkuWindow : BaseWindow<object> 
    {
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            // Both ends use the yyyy-MM-dd format, and the start is exactly seven days before the
            // end.
            string startDate = now.AddDays(-7).ToString("yyyy-MM-dd");
            string endDate = now.ToString("yyyy-MM-dd");

            // The value is also stored as defval, so the field keeps a record of this computed
            // default.
            Q("#start_date").SetValue(startDate, true).SetAttr("defval", startDate);
            Q("#end_date").SetValue(endDate, true).SetAttr("defval", endDate);

            // Runs after both dates are set, so the first query already uses the seven-day range.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryP = this.ToQueryParam();
            // The using block disposes the Protect scope even if the bind throws.
            using(LorreZo.Model.DB.Protect(true, 180000)){
                Q("#api_profit_list").DbPageBind("statistic.OperatorAnalyze.queryApiSku", queryP);
            }
        }

        [Click("#show_goods_ext")]
        void OnClickTarget(Element e)
        {
            bool on = e.BoolValue;
            // This is the same config key that SkuAnalyzeWindow and SysSkuWindow write, so all
            // three share one stored setting.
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
