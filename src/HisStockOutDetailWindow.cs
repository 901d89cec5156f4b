/*
 * Lists historical stock-out detail lines. OnLoad attaches the list to its query, the search
 * button binds a paged query from the toolbar's `[qp]` fields, and two select handlers keep order
 * type 21 and the reason in step.
 */
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using System;
using System.Collections.Generic;

namespace LorreZo.Control {
    [Window(Title = "历史出库明细", View = "stock/stock_out/his_stock_out_detail.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    public class HisStockOutDetailWindow : LorreZo.Control.BaseWindow<object> {
        /// <summary>
        /// Reason value meaning "no reason selected".
        /// </summary>
        private int OPEN_REASON_TYPE_NONE = -100;
        public HisStockOutDetailWindow() {

        }

        protected override void OnLoad() {
            Q("#stock_out_list").Xcall("attach", "wms.stockout.HisStockout.queryStockOutDetails");
        }

        protected override void OnUnload() {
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
            // Choosing any real reason forces the order type to 21, so a reason only appears
            // alongside type 21.
            if(el != null && !el.GetValue().Equals(OPEN_REASON_TYPE_NONE)) {
                Q("#src_order_type").SetValue(21, true);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_out_list").DbPageBind("wms.stockout.HisStockout.queryStockOutDetails", qps);
        }
    }
}
