/*
 * Order log viewer: a paged, searchable log list and a detail list of all logs for the selected
 * log's order. OnLoad sets both dates to today and attaches both lists to their queries. Clicking
 * a log row loads its trade's logs and marks the matching detail row with the current attributes.
 * tradeLogId and firstClickDetail are shared by the handlers: the first click in the detail list
 * removes that marking, and later clicks do nothing until a new log row is clicked, a search runs
 * or the operation type changes.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using System.Media;

namespace LorreZo.Control
{
    [Window(View = "statistic/sta_trade_analysis/sta_trade_log.html", Title = "订单日志", Style = Style.WS_BORDER,
    Width = 1024, Height = 768)]
    internal class TradelogWindow : BaseWindow<object>
    {
        /// <summary>
        /// Rec id of the clicked log row; 0 means no row has been clicked since the last search or
        /// type change.
        /// </summary>
        private int tradeLogId;
        private bool openWmsReportLog;
        /// <summary>
        /// True until the first detail click after a log row is chosen; it lets that click clear
        /// the highlight only once.
        /// </summary>
        private bool firstClickDetail = true;   //第一次点击日志内容
       
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            var start_date = now.ToString("yyyy-MM-dd");
            // Today's date is also stored as defval on both date inputs.
            Q("#start_date").SetValue(start_date, true).SetAttr("defval",start_date,true);
            var end_date = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(end_date, true).SetAttr("defval", end_date, true);
            Q("#trade_log_list").Xcall("attach", "statistic.StaTradeAnalysis.staTradeLog");
            Q("#trade_log_detail").Xcall("attach", "statistic.StaTradeAnalysis.getLogByTradeId");
            // The WMS report option is shown only when config wms_outer_report_log is true, which
            // defaults to false.
            this.openWmsReportLog = DB.Cfg.Get("wms_outer_report_log", false);
            if (this.openWmsReportLog)
            {
                Q("#wms_report_option").SetStyleAttr("display", "block", true);
            }
        }

        [SelectChanged("#operation_type")]
        void OnChangeSelect(Element e)
        {
            // FINANCE_CHECK shows the finance check filter, CS_REMARK shows the message filter,
            // and any other type hides both.
            switch (Q("#operation_type").Value.ToInteger())
            {
                case (int)OPERATION_TYPE.FINANCE_CHECK:
                    Q("#finance_check_type").SetStyleAttr("display", "block", true);
                    Q("#message").SetStyleAttr("display", "none", true);
                    break;
                case (int)OPERATION_TYPE.CS_REMARK:
                    Q("#finance_check_type").SetStyleAttr("display", "none", true);
                    Q("#message").SetStyleAttr("display", "block", true);
                    break;
                default:
                    Q("#finance_check_type").SetStyleAttr("display", "none", true);
                    Q("#message").SetStyleAttr("display", "none", true);
                    break;
            }
            // Changing the type resets the selection state, like a search does.
            this.tradeLogId = 0;
            this.firstClickDetail = true;
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            // The paged bind runs inside DB.Protect with 180000, and the detail list is attached
            // again afterwards.
            using (DB.Protect(true, 180000))
            {
                Q("#trade_log_list").DbPageBind("statistic.StaTradeAnalysis.staTradeLog", qp);
                Q("#trade_log_detail").Xcall("attach", "statistic.StaTradeAnalysis.getLogByTradeId");
            }
            this.tradeLogId = 0;
            this.firstClickDetail = true;
        }

        /// <summary>
        /// 点击日志列表搜索对应日志内容
        /// </summary>
        [ClickTR("#trade_log_list>tr:not(.header)")]
        void OnClickTradeLogList()
        {
            Element tr = Q("#trade_log_list").SelectedRow();
            if (tr == null) return;
            // Remembers the clicked log so the matching detail row can be found below.
            this.tradeLogId = tr.RecId();
            //根据日志的业务单id查询对应的日志
            Q("#trade_log_detail").DbBind("statistic.StaTradeAnalysis.getLogByTradeId",tr.GetData("trade_id", 0));
            // Marks every cell of the detail row with the same rec id as the clicked log by
            // setting the five current attributes.
            Q("#trade_log_detail").ForEach(e =>
            {
                if (this.tradeLogId == e.RecId())
                {
                    for (int i = 0; i < e.ChildrenCount; i++)
                    {
                        e.Child(i).SetAttr("current", string.Empty, true);
                        e.Child(i).SetAttr("current-top", string.Empty, true);
                        e.Child(i).SetAttr("current-bottom", string.Empty, true);
                        e.Child(i).SetAttr("current-left", string.Empty, true);
                        e.Child(i).SetAttr("current-right", string.Empty, true);
                    }
                }
            }, "tr:not(.header)");
            this.firstClickDetail = true;

        }

        /// <summary>
        /// 点击日志详情，点击之后去掉选中状态
        /// </summary>
        [ClickTR("#trade_log_detail>tr:not(.header)")]
        void OnClickTradeLogDetailList()
        {
            Element tr = Q("#trade_log_detail").SelectedRow();
            if (tr == null) return;
            // Only the first detail click after a log selection removes the marking, and only when
            // a log was selected.
            if (!this.firstClickDetail) return;
            Q("#trade_log_detail").ForEach(e =>
            {
                if (this.tradeLogId!=0 && this.tradeLogId == e.RecId())
                {
                    for (int i = 0; i < e.ChildrenCount; i++)
                    {
                        e.Child(i).RemoveAttr("current", true);
                        e.Child(i).RemoveAttr("current-top", true);
                        e.Child(i).RemoveAttr("current-bottom", true);
                        e.Child(i).RemoveAttr("current-left", true);
                        e.Child(i).RemoveAttr("current-right", true);
                    }
                }
            }, "tr:not(.header)");
            this.firstClickDetail = false;
        }
    }
}
