/*
 * Shows a paged table of waybill recharge records for the user's side, filtered by a time range
 * that starts as the last 30 days. OnLoad fills the range, then searches automatically only when
 * sys_gxmd_auth is set. Later searches run through the button handler.
 */
using System;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/gxmd/users/gxmd_waybill_get_recharge.html", Title = "单号充值记录", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class GxmdRelationGetRecordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var endTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            var startTime = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm:ss");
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
            // A one-sided range shows an alert and stops; both empty passes empty strings.
            if (string.IsNullOrEmpty(startTime) && !string.IsNullOrEmpty(endTime) ||
                !string.IsNullOrEmpty(startTime) && string.IsNullOrEmpty(endTime))
            {
                Alert("起止时间选择必须同时选择");
                return;
            }

            // The filter inputs marked [qp] under .flat_bar become params; unlike the usage
            // windows, no provider_flag is added.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");

            qp.Add("start_timez", startTime);
            qp.Add("end_timez", endTime);
            Q("#gxmd_list").DbPageBind("setting.gxmd.GxmdRelation.queryGxmdWaybillRecord", qp);
        }
    }
}
