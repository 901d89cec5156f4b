/*
 * Searches flow chart execution logs by trade number or original order number. Clicking the
 * analysis cell of a row that allows it opens TradeFlowChartDetailLogWindow for that row's record
 * id.
 */
namespace LorreZo.Control {
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Service;
    using System.Collections.Generic;
    using LorreZo.Model;

    [Window(View = "statistic/sta_trade_analysis/sta_trade_flow_chart_log.html", Title = "流程图执行日志", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    internal class TradeFlowChartLogWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Attach ties the list to the query that OnClickSearch later pages with the filter
            // fields.
            Q("#trade_flow_chart_log_list").Xcall("attach", "statistic.StaTradeFlowChartLog.query");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // The query runs only when the filter includes trade_no or src_tid. A search on other
            // fields alone is refused with an alert.
            if (!param.ContainsKey("trade_no") && !param.ContainsKey("src_tid"))
            {
                Alert("请输入原始单号或系统订单编号（任一）进行日志查询");
                return;
            }

            Q("#trade_flow_chart_log_list").DbPageBind("statistic.StaTradeFlowChartLog.query", param);
        }

        [Click("#trade_flow_chart_log_list > tr > td[field=analysis]")]
        private void OnClickAnalysis(Element e)
        {
            Element tr = e.Parent;
            int check_analysis = tr.GetData("check_analysis", 0);
            // Only rows whose check_analysis data equals 1 open a detail window. A missing value
            // reads as 0 and is ignored.
            if (check_analysis != 1)
            {
                return;
            }

            long recId = tr.LongRecId();
            // The row's record id becomes the args of the detail window, which binds its header
            // and detail list with it.
            DoModal<TradeFlowChartDetailLogWindow, long>(null, recId);
        }

    }
}
