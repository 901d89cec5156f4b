/*
 * Shows one flow chart analysis log record, identified by the long passed as args. The same id
 * binds both the header section and its detail list.
 */
namespace LorreZo.Control {
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Service;
    using LorreZo.Model;

    [Window(View = "statistic/sta_trade_analysis/stat_trade_flow_chart_detail_log.html", Title = "流程图分析日志", Width = 1024, Height = 768)]
    internal class TradeFlowChartDetailLogWindow : BaseWindow<long>
    {
        protected override void OnLoad()
        {
            Q("#base").DbBind("statistic.StaTradeFlowChartLog.get", args);
            Q("#trade_flow_chart_detail_log_list").DbBind("statistic.StaTradeFlowChartLog.detailQuery", args);
        }
    }
}
