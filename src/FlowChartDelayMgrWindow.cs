/*
 * Lists scheduled activations for one strategy code and lets the user add, edit or delete them.
 * Search combines the filter inputs with that code and binds a paged list. New and edit open
 * FlowChartDelayEditWindow modally with the code and strategy id, and refresh the list only when
 * it returns IDOK. Delete removes every selected row and then refreshes.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    public class FlowChartDelayMgrParam
    {
        /// <summary>
        /// Despite its name, this holds the strategy code; it is sent as strategy_code to the query
        /// and as StrategyCodeS to the edit dialog.
        /// </summary>
        public string Type;
        public int   StrategyId;
    }
    [Htmlayout.Window(View = "setting/flow_chart_delay_mgr.html",
                      Title = "定时启用列表",
                      Style = Htmlayout.Style.WS_POPUPWINDOW |
                              Htmlayout.Style.WS_TABSTOP |
                              Htmlayout.Style.WS_CAPTION |
                              Htmlayout.Style.WS_DLGFRAME |
                              Htmlayout.Style.WS_BORDER |
                              Htmlayout.Style.WS_MINIMIZEBOX,
                      Width = 1062, Height = 615)]
    internal class FlowChartDelayMgrWindow: BaseWindow<FlowChartDelayMgrParam>
    {
        override protected void OnLoad()
        {
            // The first load runs the same query as the search button.
            OnClickSearch();
        }
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects the filter inputs inside .flat_bar, then adds the strategy code so only
            // this code's records are listed.
            var qp = Q(".flat_bar").ToQueryParam();
            qp.Add("strategy_code", args.Type);
            Q("#auto_flow_delay_list").DbPageBind("setting.strategy.Strategy.getDelayStrategy", qp);
        }
        [Htmlayout.Click("#btn_new")]
        private void OnNew()
        {
            FlowChartDelayParam param = new FlowChartDelayParam();
            param.Type = 1;
            param.StrategyCodeS = args.Type;
            // An id of 0 puts the edit dialog into add mode.
            param.EditRecId = 0;
            param.StrategyId = args.StrategyId;
            int ret = DoModal<FlowChartDelayEditWindow, FlowChartDelayParam>(null, param);
            if (ret != Window.IDOK)
            {
                return;
            }
            Q("#auto_flow_delay_list").DbRefresh();
        }
        [Htmlayout.Click("#btn_edit")]
        private void OnEdit()
        {
            List<int> Ids = Q("#auto_flow_delay_list").SelectedRowsId();
            FlowChartDelayParam param = new FlowChartDelayParam();
            // Editing needs exactly one selected row, whose id becomes EditRecId; zero rows or two
            // or more rows only show an alert.
            if (Ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            if (Ids.Count > 1)
            {
                Alert("修改条数大于1");
                return;
            }
            param.Type = 2;
            param.StrategyCodeS = args.Type;
            param.EditRecId = Ids[0];
            param.StrategyId = args.StrategyId;
            int ret = DoModal<FlowChartDelayEditWindow, FlowChartDelayParam>(null, param);
            if (ret == Window.IDOK)
            {
                Q("#auto_flow_delay_list").DbRefresh();
            }
        }
        [Htmlayout.Click("#btn_delete")]
        private void OnDelete()
        {
            List<int> Ids = Q("#auto_flow_delay_list").SelectedRowsId();
            if (Ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // Sends all selected ids in one call with no confirmation step, then reloads the list.
            DB.Call("setting.strategy.Strategy.deleteDelayStrage", Ids);
            Q("#auto_flow_delay_list").DbRefresh();
        }
    }

}
