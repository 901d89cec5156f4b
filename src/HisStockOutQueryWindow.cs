/*
 * Manages historical stock-out orders on top of StockOutQueryEditableWindow. It has a paged list
 * and bottom tabs for detail lines, logs and notes. OnLoad attaches the main list and tab lists,
 * and both the search button and BindStockoutQuery bind the history query. Clicking a row shows
 * its note count and binds the visible tab with the row id and source order id, and expanding a
 * tab repeats this for the checked row. The refresh overrides are empty, and the unfile menu
 * batches a service call through a delegate and then refreshes the list.
 */
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using System;
using System.Collections;
using System.Collections.Generic;

namespace LorreZo.Control {
    [Window(Title = "历史出库单", View = "stock/stock_out/his_stock_out_query.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class HisStockOutQueryWindow : StockOutQueryEditableWindow {
        /// <summary>
        /// Reason value meaning "no reason selected".
        /// </summary>
        private int OPEN_REASON_TYPE_NONE = -100;
        public HisStockOutQueryWindow() {

        }

        protected override void OnLoad() {
            Q("#stockout_order_list").Xcall("attach", "wms.stockout.HisStockout.query");
            this.BindAttach(new Dictionary<string, string>() {
                {"#stockout_order_detail_list", "wms.stockout.HisStockout.getOrderDetailById"},
                {"#stockout_order_log_list", "wms.StockLog.getHisInOutLog"},
                {"#note_list", "setting.CommonNote.queryHisByOrder"},
            });
        }

        protected override void OnUnload() {
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_order_list").DbPageBind("wms.stockout.HisStockout.query", qps);
        }

        [SelectChanged("#src_order_type")]
        private void OnSelectChangedOrderType() {
            Element el = Q("#src_order_type");
            // Any order type other than 21 resets the reason to -100.
            if(el != null && !el.GetValue().Equals(21)) {
                Q("#reason_id").SetValue(OPEN_REASON_TYPE_NONE, true);
            }
        }

        [SelectChanged("#reason_id")]
        private void OnSelectChangedOtherStockReason() {
            Element el = Q("#reason_id");
            // A real reason forces order type 21.
            if(el != null && !el.GetValue().Equals(OPEN_REASON_TYPE_NONE)) {
                Q("#src_order_type").SetValue(21, true);
            }
        }

        /// <summary>
        /// Calls to BindStockoutQuery query the history service, the same call OnClickSearch makes.
        /// </summary>
        protected override void BindStockoutQuery(Dictionary<string, object> qps) {
            Q("#stockout_order_list").DbPageBind("wms.stockout.HisStockout.query", qps);
        }

        /// <summary>
        /// Empty override, so calls to it change nothing in this window.
        /// </summary>
        protected override void RefreshSelectedStockout(string stockoutListSelector, List<int> ids) {
        }

        /// <summary>
        /// Empty override, so calls to it change nothing in this window.
        /// </summary>
        protected override void RefreshStockout(int stockoutId) {
        }

        [Command("#mnu_stockout_unfile")]
        private void OnStockoutUnFile() {
            // Passes a delegate instead of a service name, with the flag `false`. The stock-in
            // history window passes a name and `true`.
            BatchProcess((orderIds) => {
                return UnFileSotckoutOrder(orderIds);
            }, "确定反归档所选中的记录？", "反归档失败订单列表", false);
            Q("#stockout_order_list").DbRefresh();
        }

        /// <summary>
        /// A non-null result that is not an IList throws InvalidCastException at the cast.
        /// </summary>
        protected IList UnFileSotckoutOrder(List<int> orderIds) {
            return (IList)DB.Call("wms.stockout.HisStockout.batchUnFileStockOut", orderIds);
        }

        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs() {
            // Reuses the row handler with the checked row. OnClickStockoutList returns early when
            // no row is checked.
            Element trEl = Q("#stockout_order_list>tr:checked");
            this.OnClickStockoutList(trEl);
        }

        /// <summary>
        /// The selector excludes header rows, and the clicked row arrives as `tr`.
        /// </summary>
        [ClickTR("#stockout_order_list > tr:not(.header)")]
        private void OnClickStockoutList(Element tr) {
            if(tr == null) {
                return;
            }
            int mainId = tr.RecId();

            int noteCount = tr.GetData("note_count", 0);
            // The note count is shown only when it is positive. A count of 0, or a missing count,
            // clears the field to an empty string.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty, true);

            int srcOrderId = tr.GetData("src_order_id", 0);

            this.BindTab("#bottom_tabs", OnBindTabImpl, mainId, srcOrderId);
        }

        protected override void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId) {
            switch(name) {
                case "stockout_order_detail":
                el.Q("#stockout_order_detail_list").DbBind("wms.stockout.HisStockout.getOrderDetailById", stockoutId);
                break;
            case "note_list":
                // 31 is passed ahead of the stock-out id, while the stock-in history window passes
                // 30.
                Q("#note_list").DbBind("setting.CommonNote.queryHisByOrder", 31, stockoutId);
                break;
            case "stockout_order_log":
                el.Q("#stockout_order_log_list").DbBind("wms.StockLog.getHisInOutLog", 31, stockoutId);
                break;
            }
        }
    }
}
