/*
 * Shows a paged table of waybill usage records from the last 30 days by default. OnLoad fills the
 * range, then searches only when sys_gxmd_auth is set. The query is the same one
 * GxmdWaybillGetRecordWindow uses, but with provider_flag false instead of true.
 */
using System;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 查看物流商使用记录
    /// </summary>
    [Window(View = "setting/gxmd/provider/gxmd_waybill_provider_record.html", Title = "单号使用记录", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1024, Height = 768)]
    class GxmdProviderWaybillGetRecordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var endTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var startTime = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
            // Sets the same timestamp text as both the value and the defval attribute.
            Q("#start_time").SetValue(startTime).SetAttr("defval", startTime);
            Q("#end_time").SetValue(endTime).SetAttr("defval", endTime);
            if (DB.Cfg.Get("sys_gxmd_auth", "").Equals(""))
            {
                return;
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var startTime = Q("#start_time").StringValue;
            var endTime = Q("#end_time").StringValue;
            // Rejects a range with only one end filled in; both empty is allowed and sends empty
            // strings.
            if (string.IsNullOrEmpty(startTime) && !string.IsNullOrEmpty(endTime) ||
                !string.IsNullOrEmpty(startTime) && string.IsNullOrEmpty(endTime))
            {
                Alert("起止时间选择必须同时选择");
                return;
            }

            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            // Only this flag sets this window's rows apart from GxmdWaybillGetRecordWindow, which
            // calls the same query.
            qp.Add("provider_flag", false);
            qp.Add("start_timez", startTime);
            qp.Add("end_timez", endTime);
            Q("#gxmd_list").DbPageBind("setting.gxmd.GxmdRelation.queryGxmdWaybillGetRecord", qp);
        }
    }
}
