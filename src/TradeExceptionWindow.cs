/*
 * Window for exception trades at status 23, with tabbed details for the selected trade. Searches
 * go through BindTradeQuery, which always filters by this window's status. Refreshes rebind rows
 * and then call RefreshTradeInfo, which fills the middle panel from the checked row or clears it.
 * Detail tabs load on demand in OnBindTabImpl, keyed by tab name and the trade id. Batch actions
 * move the selected trades to approval or back to pre-order, and the virtual-order menu items send
 * the selected ids straight to the database.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System.Collections;
    using System.Collections.Generic;
    using CommonUtil;
    using LorreZo.Model;

    [Window(View = "sales/trade_exception.html", Width = 1024, Height = 768, Title = "异常订单")]
    internal class TradeExceptionWindow : TradeEditableWindow
    {
        protected override void OnLoad()
        {
            // These flags and the status are set before base.OnLoad, so the base load already sees
            // them.
            notCheck = true;
            bTradeEdit = true;
            tradeStatusToHandle = 23;
            base.OnLoad();
            InitRemarkMask();

            // Each list is tied to its query here, and OnBindTabImpl supplies the trade id when a
            // tab is shown.
            this.BindAttach(new Dictionary<string, string> {
                { "#goods_list", "sales.TradeQuery.queryOrdersAdapter" },
                { "#note_list", "setting.CommonNote.queryByOrder" },
                { "#log_list", "sales.TradeQuery.getLog" },
                { "#apitrade_list", "sales.RawTrade.getByTradeId" },
                { "#discount_list", "sales.RawTrade.getDiscountByTradeId" },
                { "#stock_list", "sales.TradeQuery.getDetailStock" },
                { "#refund_list", "aftersales.refund.Refund.getByTradeId" },
                { "#virtual_trade_list", "setting.strategy.VirtualWarehouse.queryVirTradeByTradeId" },
                { "#spec_lack_list", "sales.TradePreorder.getLackSpecAdapter" },
                { "#remark_history", "sales.RawTrade.getRemarkHistoryByTradeId" },
                { "#fx_detail_list", "sales.RawTrade.getRawTradeOrderExtend" },
            });
            OnClickSearch();
        }

        public override void webExcMethod(Dictionary<string, object> param = null)
        {
            // Runs the same path as a search, but with the given parameters after fillParams has
            // run on them.
            fillParams(param);
            BindTradeQuery(param, null);
            RefreshTradeInfo();
        }

        [Click("#btn_search")]
        protected void OnClickSearch()
        {
            var qps = getTradeQueryParams();
            // A "trade_no" arg replaces every form filter with that trade number alone, so the
            // window opens on just that trade.
            if (args != null && args.ContainsKey("trade_no"))
            {
                qps = new Dictionary<string, object>();
                qps.Add("trade_no", args.GetValue("trade_no", string.Empty));
            }
            BindTradeQuery(qps, null);
            RefreshTradeInfo();
        }

        override protected void RefreshSelectedTrades(string tradeList, List<int> tradeIds)
        {
            // Only the changed rows are fetched again by id and rebound with the list query's
            // layout, which avoids reloading the whole page.
            this.RebindSelected(tradeList, "sales.TradeQuery.batchQuery", "trade_id", tradeIds, "sales.TradeQuery.query");
            RefreshTradeInfo();
        }

        override protected void RefreshTrade(int tradeId)
        {
            // One trade is fetched again and bound into its existing row, and the panel is then
            // filled from that row.
            var row = DB.Row("sales.TradeQuery.get", tradeId);
            var tr = Q($"#trade_list > tr[rec_id={tradeId}]");
            tr.Bind(row, "trade_id", "sales.TradeQuery.query");
            RefreshTradeInfo(tr);
        }

        [DblClickTR("#trade_list>tr"), Command("#mnu_modify"), Click("#btn_modify,#mnu_modify")]
        public void OnNewModifyTrade(Element e)
        {
            // Sets gift-right type 6 before the shared modify flow, in the same way the pre-order
            // exchange window sets 4.
            giftRightType = 6;
            OnModifyTrade(e);
        }

        /* 转审核 */
        [Command("#mnu_to_check"), Click("#btn_to_check")]
        void OnTradeToCheck()
        {
            BatchProcessWithForce(
                (List<int> tradeIds, string forcePwd) =>
                {
                    return ExceptionToCheck(tradeIds, forcePwd);
                },
                GetForceCheckPwd,
                string.Empty,
                "转审核失败",
                false,
                "强制转审核", null, true);
        }

        protected IList ExceptionToCheck(List<int> tradeIds, string forcePwd)
        {
            // The status comes first here, before the ids, which is the reverse of the pre-order
            // calls.
            return (IList)DB.Call("sales.TradeEdit.exceptionToCheck", tradeStatusToHandle, tradeIds, forcePwd);
        }

        /* 转新预订单 */
        [Command("#mnu_to_preorder"), Click("#btn_to_preorder")]
        void OnTradeToPreorder()
        {
            // Unlike approval, this batch has no force password.
            BatchProcess(
                (List<int> tradeIds) =>
                {
                    return ExceptionToPreSell(tradeIds);
                },
                string.Empty,
                "转预订单失败",
                false, true, true);
        }

        protected IList ExceptionToPreSell(List<int> tradeIds)
        {
            return (IList)DB.Call("sales.TradeEdit.exceptionToHandingPreorder", tradeStatusToHandle, tradeIds);
        }

        protected override Element RefreshTradeInfo(Element tr = null)
        {
            if (tr == null)
            {
                // Hidden rows are skipped, so a checked row that a filter has hidden does not fill
                // the panel.
                tr = Q("#trade_list > tr:checked:not([hidden])");
            }
            if (tr == null)
            {
                // With no usable row, number widgets are reset to 0 and text fields to empty, so
                // no data from a previous trade stays on screen.
                var midBar = Q("#mid_bar");
                midBar.ForEach((el) => el.SetValue(0), ":root > div > widget[field]");
                midBar.ForEach((el) => el.SetValue(string.Empty), ":root > div > edit[field]");

                Q("#note_count").SetValue(string.Empty);
                Q("#buyer_message").SetValue(string.Empty);
                Q("#cs_remark").SetValue(string.Empty);
                Q("#print_remark").SetValue(string.Empty);
                Q("#invoice_content").SetValue(string.Empty);
                Q("#trade_flag").SetValue(0);
                return null;
            }
            // The trade id and version are kept in fields for later edits of this trade.
            tradeId = tr.RecId();
            versionId = tr.GetData("version_id", 0);
            // Fields marked not_update or not_insert are left out of the values the panel is
            // filled from.
            var param = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            OnLoadMidInfo(param);
            Q("#buyer_message").SetValue(param["buyer_message"]);
            Q("#cs_remark").SetValue(param["cs_remark"]);
            Q("#print_remark").SetValue(param["print_remark"]);
            Q("#invoice_content").SetValue(param["invoice_content"]);
            Q("#trade_logistics").SetValue(tr.GetData("logistics_id", 0));
            Q("#trade_salesman").SetValue(tr.GetData("salesman_id", 0));
            var noteCount = tr.GetData("note_count", 0);
            // A count of 0 shows as blank, while 3 shows as "3".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
            var flagId = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flagId);
            return tr;
        }

        override protected void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales.TradeQuery.queryOrdersAdapter", tradeId);
                    break;
                case "trade_detail":
                    var tr = Q($"#trade_list > tr[rec_id={tradeId}]");
                    // The details come from the row already in the list, so they are skipped if
                    // the row is not on the current page.
                    if (tr == null)
                    {
                        return;
                    }
                    var param = tr.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(param);
                    el.SetData("trade_id", tradeId);
                    // After the detail fields are bound, the phone display is updated from them.
                    UpdatePhoneFuzzy();
                    break;
                case "apitrade_list":
                    el.Q("#apitrade_list").DbBind("sales.RawTrade.getByTradeId", tradeId);
                    break;
                case "discount_list":
                    el.Q("#discount_list").DbBind("sales.RawTrade.getDiscountByTradeId", tradeId);
                    break;
                case "stock_list":
                    el.Q("#stock_list").DbBind("sales.TradeQuery.getDetailStock", tradeId);
                    break;
                case "refund_list":
                    el.Q("#refund_list").DbBind("aftersales.refund.Refund.getByTradeId", tradeId);
                    break;
                case "virtual_trade_list":
                    el.Q("#virtual_trade_list").DbBind("setting.strategy.VirtualWarehouse.queryVirTradeByTradeId", tradeId);
                    break;
                case "spec_lack_list":
                    el.Q("#spec_lack_list").DbBind("sales.TradePreorder.getLackSpecAdapter", tradeId);
                    break;
                case "unmerge_list":
                    el.Q("#unmerge_list").DbBind("sales.TradeQuery.queryUnmerge", tradeId);
                    break;
                case "remark_history":
                    el.Q("#remark_history").DbBind("sales.RawTrade.getRemarkHistoryByTradeId", tradeId);
                    break;
                case "note_list":
                    // This query takes a constant 1 before the trade id, unlike the other tabs.
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, tradeId);
                    break;
                case "customer_list":
                    // Customer details need the row's customer_id, not the trade id, so the row
                    // must be found first.
                    tr = Q($"#trade_list > tr[rec_id={tradeId}]");
                    if (tr == null)
                    {
                        return;
                    }
                    el.Q("#customer_list").DbBind("crm.Customer.get", tr.GetData("customer_id", 0));
                    break;
                // The tab name differs from the element id: trade_log binds #log_list.
                case "trade_log":
                    el.Q("#log_list").DbBind("sales.TradeQuery.getLog", tradeId);
                    break;
                // fx_detail likewise binds #fx_detail_list.
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtend", tradeId);
                    break;
            }
        }


        [Command("#mnu_refresh_add_virtual")]
        void OnCommandAddVirtual(Element e)
        {
            var tradeIds = Q("#trade_list").SelectedRowsId();
            // Without a selection the user is warned and nothing is sent.
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            // The list is not refreshed after this call.
            DB.Call("sales.TradeQuery.addVirtualOrder", tradeIds);
        }


        [Command("#mnu_refresh_remove_virtual")]
        void OnCommandRemoveVirtual(Element e)
        {
            var tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            DB.Call("sales.TradeQuery.removeVirtualOrder", tradeIds);
        }

        protected override void BindTradeQuery(Dictionary<string, object> qps, string[] tidOrLogisticsList)
        {
            // The status goes to the query as a string, ahead of the form parameters, so every
            // result stays within status 23.
            Q("#trade_list").DbPageBind("sales.TradeQuery.query", tradeStatusToHandle.ToString(), qps, tidOrLogisticsList);
        }

        protected IList splitLackStock(List<int> tradeIds, bool splitThenCheck)
        {
            return null;
        }
    }
}
