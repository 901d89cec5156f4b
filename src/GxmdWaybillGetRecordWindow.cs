/*
 * Shows a paged table of waybill fetch records, filtered by a time range that defaults to the last
 * 30 days. Unlike the other record windows, OnLoad only fills the range and never searches, so the
 * table stays empty until the button is clicked. The search calls the same query as
 * GxmdProviderWaybillGetRecordWindow with provider_flag true.
 */
using System;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/gxmd/users/gxmd_waybill_get_record.html", Title = "单号获取记录", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1024, Height = 768)]
    class GxmdWaybillGetRecordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var endTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var startTime = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
            Q("#start_time").SetValue(startTime).SetAttr("defval", startTime);
            Q("#end_time").SetValue(endTime).SetAttr("defval", endTime);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var startTime = Q("#start_time").StringValue;
            var endTime = Q("#end_time").StringValue;
            // Start and end must be both set or both empty, or an alert is shown and nothing is
            // queried.
            if (string.IsNullOrEmpty(startTime) && !string.IsNullOrEmpty(endTime) ||
                !string.IsNullOrEmpty(startTime) && string.IsNullOrEmpty(endTime))
            {
                Alert("起止时间选择必须同时选择");
                return;
            }

            var qp = this.ToQueryParam(".flat_bar", "[qp]");

            qp.Add("start_timez", startTime);
            qp.Add("end_timez", endTime);
            // True here and false in the provider usage window; only this flag tells the two calls
            // apart.
            qp.Add("provider_flag", true);

            Q("#gxmd_list").DbPageBind("setting.gxmd.GxmdRelation.queryGxmdWaybillGetRecord", qp);
        }
    }
}
