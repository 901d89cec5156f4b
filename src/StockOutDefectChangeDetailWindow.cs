/*
 * Lists stock-out defect-change records with two bottom tabs: detail lines and detail positions.
 * OnLoad attaches both tab lists and runs a search at once. Clicking a row, or expanding a tab,
 * binds the visible tab with the checked row's record id.
 */
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using System.Collections.Generic;
using CommonUtil;
using LorreZo;

namespace LorreZo.Control{
    [Window(Title = "出库明细", View = "stock/stock_out/stock_out_defect_change_detail.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    public class StockOutDefectChangeDetailWindow : LorreZo.Control.BaseWindow<object> {
        public StockOutDefectChangeDetailWindow() {

        }

        protected override void OnLoad() {
            // Attaches the query each tab list uses before any row is chosen.
            this.BindAttach(new Dictionary<string, string>() {
                {"#stockout_order_detail_list", "wms.stockout.Base.getStockoutDefectChangeDetail"},
                {"#stockout_order_detail_position_list", "wms.stockout.Base.orderDetailExecuteAdapter"},
            });

            // The search runs during load, so the list is filled on open.
            OnClickSearch();
        }

        protected override void OnUnload() {
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_list").DbPageBind("wms.stockout.Base.queryStockoutDefectChange", qps);
        }

        [ClickTR("#stockout_order_list")]
        private void OnClickOrderList() {
            // With no checked row, nothing is bound.
            Element trEl = Q("#stockout_order_list>tr:checked");
            if (trEl == null) {
                return;
            }
            int mainId = trEl.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, mainId);
        }

        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs() {
            // Expanding a tab rebinds it for the row that is currently checked.
            this.OnClickOrderList();
        }

        /// <summary>
        /// Both tabs are keyed on the same change id. The position tab passes it to
        /// `orderDetailExecuteAdapter`, and any other tab name is ignored.
        /// </summary>
        private void OnBindTab(string name, Element el, int changeId){
            switch(name){
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list").DbBind("wms.stockout.Base.getStockoutDefectChangeDetail", changeId);
                break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("wms.stockout.Base.orderDetailExecuteAdapter", changeId);
                break;
            }
        }
    }




}
