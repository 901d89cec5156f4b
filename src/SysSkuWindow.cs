/*
 * On load, fills the start and end dates with the seven days before Session.Now up to that day,
 * then runs the search. Searching page-binds #profit_list to the system SKU statistic query with
 * the form parameters. A checkbox stores its state in LDB.Cfg and toggles the goods_ext attribute.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "导出系统sku明细", View = "statistic/sta_operator/export_sys_sku.html", Style = Style.WS_OVERLAPPED, Width = 900, Height = 700)]
    class SysSkuWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            // Both dates use the yyyy-MM-dd format, and the start is exactly seven days before the
            // end.
            string startDate = now.AddDays(-7).ToString("yyyy-MM-dd");
            string endDate = now.ToString("yyyy-MM-dd");

            Q("#start_date").SetValue(startDate, true).SetAttr("defval", startDate);
            Q("#end_date").SetValue(endDate, true).SetAttr("defval", endDate);

            // Called after the dates are set, so the first query uses the seven-day range.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryP = this.ToQueryParam();
            // The using block disposes the Protect scope even if the bind throws.
            using (LorreZo.Model.DB.Protect(true, 180000))
            {
                Q("#profit_list").DbPageBind("statistic.OperatorAnalyze.querySysSku", queryP);
            }
        }

        [Click("#show_goods_ext")]
        void OnClickTarget(Element e)
        {
            bool on = e.BoolValue;
            // This is the same key that ApiSkuWindow and SkuAnalyzeWindow write, so all three
            // windows share one stored setting.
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
