/*
 * A dialog that collects a date range and filter fields for a split export. Once the range passes
 * the 32-day check, it binds the export query and opens the export task window. OnLoad fills the
 * dates with a 32-day window ending at Session.Now. For two cost-related call names, it also locks
 * the date type and hides the shop selector. The "call_name" and "call_fields" values in args feed
 * both the load-time check and the final DbPageBind call.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/export_split.html", Title = "切分导出", Style = Style.WS_VISIBLE | Style.WS_DLGFRAME, Width = 455, Height = 220)]
    internal class ExportSplitWindow : BaseWindow<Dictionary<string, object>>
    {

        public ExportSplitWindow()
        { }

        protected override void OnLoad()
        {
            // The dictionary indexer throws if args has no "call_name" key, and OnClickConfirm
            // needs "call_fields" too.
            var callName = args["call_name"];
            if ("statistic.StockoutCollect.splitExportCostDetail".Equals(callName) || "statistic.StockoutCollect.splitExportCost".Equals(callName))
            {
                // For these two calls the date type is forced to "4" and disabled, so the user
                // cannot pick another.
                Q("#date_type").SetValue("4").SetState(ElementState.STATE_DISABLED);
                Q("#shop_id").SetStyleAttr("display", "none");
            }

            var endDate = Session.Now;
            // The start defaults to 32 days before now, the widest range OnClickConfirm accepts;
            // "defval" keeps the same value as the field's default.
            var startDate = endDate.AddDays(-32).ToString("yyyy-MM-dd HH:mm:ss");
            Q("#start_time").SetValue(startDate).SetAttr("defval", startDate);

            var endDateStr = endDate.ToString("yyyy-MM-dd HH:mm:ss");
            Q("#end_time").SetValue(endDateStr).SetAttr("defval", endDateStr);
        }
        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            Dictionary<string, object> query = this.ToQueryParam("#info");
            DateTime? startTime = Q("#start_time").DateValue;
            DateTime? endTime = Q("#end_time").DateValue;

            // Rejects a missing date or a range longer than 32 days. An end exactly 32 days after
            // the start compares equal and passes; one second later it fails.
            if (!startTime.HasValue || !endTime.HasValue || startTime.Value.AddDays(32).CompareTo(endTime.Value) < 0)
            {
                Alert("切分导出上限为32天");
                return;
            }
            Q("#export_splite").DbPageBind(args["call_name"].ToString(), query, args["call_fields"].ToString());
            DoModal<ExportTaskWindow, object>(null, new object());
        }
    }
}
