/*
 * Shows platform discount statistics. On load both date fields default to today's date with no
 * time part, and the statDiscount query is attached to #discount_list. Each search rebinds that
 * list as a paged query using the toolbar's [qp] values.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 销售统计-促销活动
    /// </summary>
    [Window(Title = "平台优惠统计", View = "statistic/sta_sell/sta_discount.html", Style = Style.WS_POPUP, Width = 900, Height = 700)]
    class StaDiscountWindow : BaseWindow<Object>
    {

        public StaDiscountWindow()
            : base()
        {

        }

        protected override void OnLoad()
        {
            DateTime time = Session.Now;
            String date = time.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(date, true).SetAttr("defval", date, true);
            // The end date gets the same formatted value as the start, so the default range is the
            // single current day.
            date = time.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(date, true).SetAttr("defval", date, true);
            Q("#discount_list").Xcall("attach", "statistic.StatSalesStatistic.statDiscount");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            using (DB.Protect(true, 180000))
            {
                Dictionary<String, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                Q("#discount_list").DbPageBind("statistic.StatSalesStatistic.statDiscount", queryParams);
            }
        }
    }
}
