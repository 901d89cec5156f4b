/*
 * Shows the operation-exception statistics window. On load, both date fields are set to the
 * session's current date, which is also stored as their defval, and a search is scheduled. Each
 * search gathers the [qp] inputs inside .flat_bar into a parameter map and binds a paged result
 * list from it.
 */
using System;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(Title = "操作异常统计", Style = Style.WS_OVERLAPPED, View = "statistic/abnormal_log.html", Width = 1024, Height = 768)]
    class AbnormalLogWindow : BaseWindow<dynamic>
    {
        protected override void OnLoad()
        {
            DateTime time = Session.Now;
            String defDate = time.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(defDate).SetAttr("defval", defDate);
            Q("#end_date").SetValue(defDate).SetAttr("defval", defDate);
            // The first search is scheduled with a 10 ms timeout instead of being called directly,
            // so it runs only after OnLoad has finished setting the date fields.
            Window.SetTimeout(() => OnClickSearch(), 10);
        }
        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<String, Object> p = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 180000))
            {
                this.Q("#abnormal_log_list").DbPageBind("statistic.StaAbnormalLog.query", p);
            }
        }
    }
}
