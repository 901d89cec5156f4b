/*
 * Window listing pre-orders at trade status 26, the pending-activation list. On load it shows
 * either the auto-activation failures or a normal search, depending on whether the caller's args
 * hold the "auto_activate_fail" key. The menu action sends the selected trades back to handling
 * through BatchProcess. The two allocation buttons run the same allocation call and differ only in
 * their flag.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System.Collections;
    using System.Collections.Generic;
    using CommonUtil;
    using LorreZo.Model;

    /** 预订单-待激活窗口 */
    [Window(Title = "待激活",View = "sales/preorder/preorder_activating.html", Width = 1024, Height = 768)]
    internal class PreOrderActivatingWindow : PreOrderWindow
    {
        protected override void OnLoad()
        {
            // The status is assigned before base.OnLoad runs, so the base load already sees it.
            tradeStatusToHandle = 26;
            base.OnLoad();
            if (args != null && args.ContainsKey("auto_activate_fail"))
            {
                OnShowActivateFailList();
            }
            else
            {
                OnClickSearch();
            }
        }
        protected override void BindTradeQuery(Dictionary<string, object> qps,string[] tidOrLogisticsList)
        {
            // Every search and filter in this window ends here, so the activating query is the
            // only source for the list.
            Q("#trade_list").DbPageBind("sales.TradePreorder.queryActivating", qps,tidOrLogisticsList);
        }

        [Click("#btn_activate_fail")]
        void OnShowActivateFailList()
        {
            // Any form filters are dropped; only the failure flag is sent as the query.
            BindTradeQuery(new Dictionary<string, object>() { { "auto_activate_fail", 1 } }, null);
        }

        [Command("#mnu_to_handing")]
        void OnRevertToHanding()
        {
            BatchProcess(
                    (List<int> tradeIds) =>
                    {
                        return cancelActivate(tradeIds);
                    },
                    "确定取消激活并转回待处理?",
                    "取消激活失败", false, true, true);
        }

        [Click("#btn_auto_allocate")]
        void OnAutoAllocate()
        {
            if (!Confirm("确定忽略排队时间，自动占用库存并转审核?"))
            {
                return;
            }
            // Passing true goes with the prompt about ignoring queue time. The call only submits
            // the task, so the alert tells the user to check again later instead of refreshing the
            // list.
            DB.Call("sales.TradePreorder.allocateQueuingStock",true);
            Alert("自动分配库存任务已提交,请稍后查看", false);
        }

        [MouseClick("#btn_queue_allocate")]
        void OnAllocateQueuing()
        {
            if (!Confirm("确定按排队时间占用库存并转审核(未到排队时间的不会占用)?"))
            {
                return;
            }
            // Passing false allocates by queue time, as the prompt says.
            DB.Call("sales.TradePreorder.allocateQueuingStock",false);
            Alert("自动分配库存任务已提交,请稍后查看", false);
        }

        /* 取消激活 */
        protected IList cancelActivate(List<int> tradeIds)
        {
            return (IList)DB.Call("sales.TradePreorder.cancelActivate", tradeIds);
        }
    }
}
