/*
 * Lists historical stock-in detail lines. OnLoad attaches the list to its query, and the search
 * button binds a paged query built from the toolbar's `[qp]` fields. Two select handlers keep the
 * source order type and the reason in step.
 */
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using System;
using System.Collections.Generic;
using CommonUtil;

namespace LorreZo.Control{
    [Window(Title = "历史入库明细", View = "stock/stock_in/his_stock_in_detail.html", Style = Style.WS_OVERLAPPED, Width = 960 ,Height = 640)]
    public class HisStockInDetailWindow : LorreZo.Control.BaseWindow<object> {
        /// <summary>
        /// Reason value treated as "no reason selected".
        /// </summary>
        private int OPEN_REASON_TYPE_NONE = -100;
        public HisStockInDetailWindow(){
            
        }

        protected override void OnLoad(){
            Q("#stock_in_collect_list").Xcall("attach", "wms.stockin.HisStockin.queryHisStockInDetails");
        }

        protected override void OnUnload(){
        }

        [SelectChanged("#src_order_type")]
        private void OnSelectChangedOrderType() {
            Element el = Q("#src_order_type");
            // When the order type moves away from 20, the reason is reset to -100.
            if(el != null && !el.GetValue().Equals(20)) {
                Q("#reason_id").SetValue(OPEN_REASON_TYPE_NONE, true);
            }
        }

        [SelectChanged("#reason_id")]
        private void OnSelectChangedOtherStockReason() {
            Element el = Q("#reason_id");
            // Choosing any real reason forces the order type to 20, so a reason only ever appears
            // alongside type 20.
            if(el != null && !el.GetValue().Equals(OPEN_REASON_TYPE_NONE)) {
                Q("#src_order_type").SetValue(20, true);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_in_collect_list").DbPageBind("wms.stockin.HisStockin.queryHisStockInDetails", qps);
        }
    }
}
