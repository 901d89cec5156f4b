/*
 * Lists historical order rows from hisDetailQueryV2 and shows the checked row's order lines in a
 * bottom tab. On open it either searches or only attaches the query, then attaches
 * getHisTradeOrdersV2 to the detail list. Row clicks and tab expansion both rebind the tabs for
 * the checked row.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(
        View = "sales/trade_history/trade_detail_history_v2.html",
        Title = "企业版历史订单",
        Style = Style.WS_OVERLAPPED,
        Width = 1024,
        Height = 768
    )]
    class TradeHistoryWindowV2 : BaseWindow<Object> {
        public TradeHistoryWindowV2() {
        }
        protected override void OnLoad() {
            ControlUtils.LoadCustomPropName(this,
                 CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", String.Empty, true
            );
            // load data
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                Q("#trade_list").Xcall("attach", "sales.TradeQuery.hisDetailQueryV2");
            } else {
                OnClickSearch();
            }
            this.BindAttach(new Dictionary<String, String>(){
                { "#trade_detail_list", "sales.TradeQuery.getHisTradeOrdersV2" },
            });
        }

        protected override void OnUnload() {
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch() {
            Dictionary<string, object> vars = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#trade_list").DbPageBind("sales.TradeQuery.hisDetailQueryV2", vars);
        }

        [Htmlayout.ClickTR("#trade_list")]
        [Htmlayout.Expanded("#bottom_tabs")]
        void OnSelectOrder() {
            // With no checked row nothing is rebound, so the tab keeps its previous content.
            Element el = Q("#trade_list > tr:checked");
            if (el == null)
                return;
            this.BindTab("#bottom_tabs", OnBindTab, el.RecId());
        }

        /// <summary>
        /// Only the tab named trade_detial_history_v2 is filled, using the row's id as the trade
        /// id; other tab names do nothing.
        /// </summary>
        void OnBindTab(string name, Element el, int tradeId) {
            switch (name) {
                case "trade_detial_history_v2":
                    el.Q("#trade_detail_list").DbBind("sales.TradeQuery.getHisTradeOrdersV2", tradeId);
                    break;
            }
        }
    }
}
