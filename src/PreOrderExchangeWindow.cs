/*
 * Window for exchange pre-orders at trade status 24. The trades can be approved, or moved to
 * activation at a set time or after a number of days. When the caller passes a "type" arg, the
 * warehouse filter is preset before the first search, and the caller's warehouses fill in when no
 * id is given. The three actions send the selected trade ids, a force password and this window's
 * status through BatchProcessWithForce to database calls, which return their result lists.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System.Collections;
    using System.Collections.Generic;
    using CommonUtil;
    using LorreZo.Model;

    /** 预订单-换货单窗口 */
    [Window(Title = "换货单", View = "sales/preorder/preorder_exchange.html", Width = 1024, Height = 768)]
    internal class PreOrderExchangeWindow : PreOrderWindow
    {
        protected override void OnLoad()
        {
            // Set before base.OnLoad so the base load and every later database call here carry
            // status 24.
            tradeStatusToHandle = 24;
            base.OnLoad();
            InitRemarkMask();
            if (args != null && args.ContainsKey("type"))
            {
                // When "type" is present, args must also hold a "warehouse_id" entry, because it
                // is read with a direct index and cast to string.
                string warehouse_id = (string)args["warehouse_id"];
                Element warehouse = Q("[qp=warehouse_id]");
                warehouse.FillDelay();
                warehouse.RemoveAttr("auto_bind");
                // With no id given, the filter takes every warehouse from the user's list. For
                // example, rows 3 and 7 build "3,7," and the trim gives "3,7".
                if (warehouse_id == null || warehouse_id == string.Empty)
                {
                    warehouse_id = string.Empty;
                    RowSet rows = DB.Rows("setting.Warehouse.mine");
                    for (int idx = 0; idx < rows.Count; ++idx)
                    {
                        warehouse_id += rows[idx]["warehouse_id"] + ",";
                    }
                    // The trim is skipped for zero rows, leaving an empty string rather than
                    // cutting a character that is not there.
                    if (rows.Count != 0)
                    {
                        warehouse_id = warehouse_id.Substring(0, warehouse_id.Length - 1);
                    }
                }
                warehouse.SetValue(warehouse_id);
            }
            // The search runs in both branches, so it sees the preset warehouse when one was set.
            OnClickSearch();
        }

        [DblClickTR("#trade_list>tr"), Command("#mnu_modify"), Click("#btn_modify,#mnu_modify")]
        public void OnNewModifyTrade(Element e)
        {
            // The gift-right type is set before the shared modify flow runs, so that flow sees 4
            // for this window.
            giftRightType = 4;
            OnModifyTrade(e);
        }

        /* 审核预订单 */
        [Command("#mnu_next_step"), Click("#btn_next_step")]
        void OnTradeToNextStep()
        {
            BatchProcessWithForce(
                (List<int> tradeIds, string forcePwd) =>
                {
                    return PresellCheck(tradeIds, forcePwd);
                },
                GetForceCheckPwd,
                string.Empty,
                "预订单审核失败",
                false,
                "强制审核", null, true);
        }

        [MouseClick("#btn_activate_to_time"), Command("#mnu_activate_to_time")]
        void OnTradeToActivateToTime()
        {
            var input = new DateTimeInput { Title = "请输入定时激活时间:" };
            // Cancelling the input dialog ends the action before any trade is touched.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
            {
                return;
            }
            // The value is captured once, so every batch call in this run uses the same activation
            // time.
            var activateTime = input.Value;

            BatchProcessWithForce(
                (List<int> tradeIds, string forcePwd) =>
                {
                    return toActivateToTime(tradeIds, activateTime, forcePwd);
                },
                GetForceCheckPwd,
                string.Empty,
                "预订单审核失败",
                false,
                "强制审核", null, true);
        }

        [Click("#btn_activate_delay_days"), Command("#mnu_activate_delay_days")]
        void OnTradeToActivateDelayDays()
        {
            var input = new DecimalInput { Title = "请输入延时激活天数:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
            {
                return;
            }
            // The day count is read once and shared by all batch calls; a decimal allows
            // fractional days.
            var days = input.Value;

            BatchProcessWithForce(
                (List<int> tradeIds, string forcePwd) =>
                {
                    return toActivateDelayDays(tradeIds, days, forcePwd);
                },
                GetForceCheckPwd,
                string.Empty,
                "预订单审核失败",
                false,
                "强制审核", null, true);
        }

        [UpdatePopupUI("#mnu_chg_warehouse_logistics")]
        private void OnInitLogisticsMnu(Element e)
        {
            TradeUtils.AppendWarehouseBindLogisticsList(Q("#trade_list"), Q("#mnu_warehouse_logistics_list"));
        }

        protected IList PresellCheck(List<int> tradeIds, string forcePwd)
        {
            // The status goes last here, after the force password.
            return (IList)DB.Call("sales.TradePreorder.presellCheck", tradeIds, forcePwd, tradeStatusToHandle);
        }

        /* 转为待激活订单(定时激活) */
        protected IList toActivateToTime(List<int> tradeIds, string activateTime, string forcePwd)
        {
            return (IList)DB.Call("sales.TradePreorder.toActivateToTime", tradeIds, activateTime, forcePwd, tradeStatusToHandle);
        }

        /* 转为待激活订单(延时激活) */
        protected IList toActivateDelayDays(List<int> tradeIds, decimal days, string forcePwd)
        {
            return (IList)DB.Call("sales.TradePreorder.toActivateDelayDays", tradeIds, days, forcePwd, tradeStatusToHandle);
        }
    }
}
