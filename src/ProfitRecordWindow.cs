/*
 * Lists profit periods, shows the income and cost summaries of the selected period in the bottom
 * tabs, and closes a period. On load, BindAttach pairs each summary element with its query. A row
 * click or a tab expansion rebinds only the visible tab through OnBindTab, using the row's record
 * id. Closing a period asks for two confirmations before carryPeriod runs, then refreshes the
 * list.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 利润报表
    /// </summary>
    [Window(View = "finance/incoming/profit_record.html",
        Title = "利润报表",
        Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 540, Height = 320)]
    class ProfitRecordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.BindAttach(new System.Collections.Generic.Dictionary<string, string> {
                {"#incoming_summary_info","finance.IncomingCost.getIncomingSummary" },
                {"#cost_summary_info","finance.IncomingCost.getCostSummary" },
            });
            OnSearch();
        }

        [Click("#btn_refresh")]
        void OnSearch()
        {
            Q("#profit_list").DbPageBind("finance.IncomingCost.queryProfit");
        }

        [ClickTR("#profit_list")]
        [Expanded("#bottom_tabs")]//切换tab
        void OnSelectProfit()
        {
            // This runs for row clicks and tab expansion alike; with no checked row there is no
            // period id to bind, so the tabs keep their current content.
            var row = Q("#profit_list > tr:checked");
            if (row == null)
            {
                return;
            }

            this.BindTab("#bottom_tabs", new System.Action<string, Element, int>(this.OnBindTab), row.RecId());
        }

        void OnBindTab(string name, Element el, int recId)
        {
            // name is the tab name that BindTab passes back; any other name binds nothing.
            switch (name)
            {
                case "incoming_summary_info":
                    el.Q("#incoming_summary_info").DbBind("finance.IncomingCost.getIncomingSummary", recId);
                    break;
                case "cost_summary_info":
                    el.Q("#cost_summary_info").DbBind("finance.IncomingCost.getCostSummary", recId);
                    break;
            }
        }

        [Click("#btn_settle")]
        void OnCloseProfit()
        {
            // The record id of the selected row is used as the period number in both prompts and
            // in the carryPeriod call.
            var row = Q("#profit_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择期间");
                return;
            }
            var period = row.RecId();
            if (!Confirm("确定要对期间" + period + "结账吗?"))
            {
                return;
            }

            // This second prompt warns that the period's documents must be settled first, or the
            // period data will be wrong; cancelling either dialog stops the close.
            if (!Confirm("注意,结账前,请务必将期间" + period + "单据结算完,否则期间数据将不正确!!"))
            {
                return;
            }

            DB.Call("finance.IncomingCost.carryPeriod", period);

            Alert("结算成功");
            Q("#profit_list").DbRefresh();
        }
    }
}
