/*
 * Shows the orders already queued in one filter pool and lets the user confirm that queue by hand.
 * Load pages the queued orders for a positive RecId and copies the total into the current count.
 * It shows MaxTradeCount as the target and hides the confirm button when ManualCheck is 0.
 * Clicking an order row binds that order's items into the bottom tab. Confirming checks that the
 * list is not empty, asks the user to agree if the count is short, and then sends the session and
 * pool ids to a confirm call and closes with OK.
 */
using System;
using System.Windows.Forms;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Web;
using LorreZo.Service;
using CommonUtil;
using fastJSON;

namespace LorreZo.Control
{
    /** 
     * 订单池排队订单
    */
    [Htmlayout.Window(View = "setting/strategy/gift_pre/gift_pre_trade_queuing.html", Title = "当前订单池已排队订单",
        Style = Style.WS_MAXIMIZEBOX, Width =1200, Height = 768)]
    class GiftPreCountRuleTradeQueueWindow : BaseWindow<GiftPreCountRuleTradeConditionEditParams>
    {
        protected override void OnLoad()
        {
            if(args.RecId>0)
            {
                Q("#trade_list").DbPageBind("setting.strategy.PreGift.queryQueueTradeByCondition",args.RecId);
                // Read straight after the paged bind, so the current count depends on that bind
                // having filled #total_count.
                Q("#cur_trade_count").SetValue(Q("#total_count").IntegerValue);
            }
            else
            {
                // With no pool id nothing is bound, and the current count shows 0.
                Q("#cur_trade_count").SetValue(0);
            }

            Q("#max_trade_count").SetValue(args.MaxTradeCount);
            if(args.ManualCheck==0)
            {
                Q("#btn_confirm").SetStyleAttr("display", "none");
            }
            Q("#trade_list").Xcall("attach", new object[] { "setting.strategy.PreGift.queryQueueTradeByCondition" });
            Q("#goods_list").Xcall("attach", new object[] { "sales.TradeQuery.getTradeOrders" });
        }

        [ClickTR("#trade_list")]
        [Expanded("#bottom_tabs")]
        void OnClickSessionList()
        {
            Element SelecttimeTr = Q("#trade_list > tr:checked");
            if (SelecttimeTr == null)
            {
                return;
            }
            int tradeId = SelecttimeTr.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, tradeId);
        }

        /// <summary>
        /// Binds only the goods tab, using the order id from the clicked row. Other tab names do
        /// nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int tradeId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales.TradeQuery.queryOrdersAdapter", tradeId);
                    break;
            }
        }

        [Click("#btn_confirm")]
        void OnClickConfirm()
        {
            // The list counts as empty when it holds exactly one child.
            if (Q("#trade_list").ChildrenCount==1)
            {
                this.Alert("订单池暂时没有订单，不能操作确认", false, "云枢ERP旗舰版");
                return;
            }
            // A queue shorter than the target asks first, for example 80 queued against 100. An
            // equal or larger queue proceeds without asking.
            if (Q("#cur_trade_count").IntegerValue< Q("#max_trade_count").IntegerValue)
            {
                if (!this.Confirm("订单池当前排队订单数量小于执行策略订单数量，是否还要继续手动确认", "云枢ERP旗舰版"))
                {
                    return;
                }
                
            }
            try
            {
                // The session id goes first and the pool id second.
                DB.Call("setting.strategy.PreGift.confirmQueueTradeCondition", args.TimeId, args.RecId);
                this.Alert("手动确认成功", false, "云枢ERP旗舰版");
                this.EndDialog(IDOK);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
