/*
 * Lists periodic-delivery tasks whose planned ship times wait for a refresh, shows the selected
 * task's detail, and opens TradeModifyDeliverTimeWindow for the checked task. The task list is
 * re-queried when that dialog returns IDOK.
 */
using LorreZo.Model;
using CommonUtil;


namespace LorreZo.Control
{
     [Htmlayout.Window(View = "sales/trade_period/trade_wait_refresh_time_task.html", Title = "待刷新计划发货时间",
        Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_MAXIMIZEBOX,
        Width = 900, Height = 600)]
    public class TradePeriodRefreshTimeWindow : BaseWindow<int>
    {
        protected ErrorListWindow errorWin;
     
        protected override void OnLoad()
        {
            Q("#task_detail").Xcall("attach", "sales.TradePeriodDelivery.getTaskDetail");
            OnClickSearch();
            this.Maximize();
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam();
            // Page-binds the task list with the query parameters gathered from the window's
            // inputs; also run once on load.
            Q("#task_list").DbPageBind("sales.TradePeriodDelivery.queryWaitRefreshTimeTask", qp);
        }

        [Htmlayout.Click("#btn_refresh")]
        private void RefreshTime()
        {
            // Hidden rows are excluded, so a checked row that was hidden is not used.
            var task_tr = Q("#task_list > tr:checked:not([hidden])");
            if (task_tr == null)
            {
                Alert("请选择要刷新的信息");
                return;
            }
            // Only TaskId is set, so the modify window loads the task's trades through its task
            // query rather than by trade ids.
            var arg = new TradePeriodModifyParams { TaskId = task_tr.RecId() };
            if (DoModal<TradeModifyDeliverTimeWindow, TradePeriodModifyParams>(null, arg) == IDOK)
            {
                Q("#task_list").DbRefresh();
            }
        }

        [Htmlayout.ClickTR("#task_list")]
        private void OnSelectOrder()
        {
            var el = Q("#task_list > tr:checked");
            if (el == null)
            {
                return;
            }
            this.BindTab("#bottom_tabs", OnBindTab, el.RecId());
        }

        private void OnBindTab(string name, Htmlayout.Element el, int taskId)
        {
            switch (name)
            {
                case "task_detail":
                    el.Q("#task_detail").DbBind("sales.TradePeriodDelivery.getTaskDetail", taskId);
                    break;
            }
        }
    }
}
