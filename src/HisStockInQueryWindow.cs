/*
 * Manages historical stock-in orders: a paged order list plus bottom tabs for detail lines, logs
 * and notes. OnLoad attaches the main list and the tab lists, then focuses the `stockin_no` field
 * after a short timeout. A search binds the list, and a status of -2 expands to both 20 and 30.
 * Clicking a row or expanding a tab rebinds the visible tab using the checked row's id, source
 * order id and source order type. The unfile menu runs a batch service call and refreshes the
 * list, and two select handlers keep order type 20 and the reason consistent.
 */
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using System;
using System.Linq;
using System.Collections.Generic;
using CommonUtil;
using LorreZo;

namespace LorreZo.Control{
    [Window( View = "stock/stock_in/his_stock_in_query.html", Style = Style.WS_OVERLAPPED, Title = "历史入库管理", Width = 700, Height = 350)]
    class HisStockInQueryWindow : StockInQueryEditableWindow {
        /// <summary>
        /// Reason value meaning "no reason selected".
        /// </summary>
        private int OPEN_REASON_TYPE_NONE = -100;
        public HisStockInQueryWindow() {
        }

        protected override void OnLoad() {
            Q("#stockin_order_list").Xcall("attach", "wms.stockin.HisStockin.query");
            // Focus is queued through SetTimeout with a 10 ms delay instead of being set directly
            // during OnLoad.
            SetTimeout(() => {
                Q("[qp='stockin_no']").SetState(ElementState.STATE_FOCUS, 0, true);
            }, 10);
            this.BindAttach(new Dictionary<string, string>() {
                {"#stockin_order_detail_list", "wms.stockin.HisStockin.getHisStockInDetailById"},
                {"#stockin_order_log_list", "wms.StockLog.getHisInOutLog"},
                {"#note_list", "setting.CommonNote.queryHisByOrder"},
            });
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            // Status -2 is rewritten to the string "20,30" so the query covers both statuses.
            // Other status values pass through unchanged.
            if(qps.ContainsKey("status") && qps["status"].ToInteger() == -2) {
                qps["status"] = string.Join(",", new int[] { 20, 30 });
            }
            Q("#stockin_order_list").DbPageBind("wms.stockin.HisStockin.query", qps);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryHisByOrder");
        }

        [ClickTR("#stockin_order_list")]
        private void OnClickStockOrderList() {
            // Reads the checked row rather than a click argument, so the tab-expand handler can
            // reuse this method. With no checked row, no tab is bound.
            Element trEl = Q("#stockin_order_list>tr:checked");
            if (trEl == null) {
                return;
            }
            int mainId = trEl.RecId();
            int srcOrderId = trEl.GetData("src_order_id", 0);
            int srcOrderType = trEl.GetData("src_order_type", 0);
            // The three ints are passed on, in order, as OnBindTab's `stockinId`, `refundId` and
            // `orderType`.
            this.BindTab("#bottom_tabs", OnBindTab, mainId, srcOrderId, srcOrderType);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch() {
            // Expanding a tab rebinds it for the row that is currently checked.
            this.OnClickStockOrderList();
        }

        private void OnBindTab(string name, Element el, int stockinId, int refundId, int orderType) {
            switch(name) {
                case "stockin_order_detail":
                // The detail list is looked up inside the tab element `el`. The log and note cases
                // query the whole window instead.
                el.Q("#stockin_order_detail_list").DbBind("wms.stockin.HisStockin.getHisStockInDetailById", stockinId);
                // The `refund_amount` header and cells are shown only when `orderType` is 12 and
                // the header has no `hidden` attribute. In every other case they are hidden.
                if(orderType == 12 && !Q("[hf='refund_amount']").AttrExists("hidden")) {
                    Q("[hf='refund_amount']").SetStyleAttr("display", "block", true);
                    A("[field='refund_amount']").ForEach(o => o.SetStyleAttr("display", "block", true));
                } else {
                    Q("[hf='refund_amount']").SetStyleAttr("display", "none", true);
                    A("[field='refund_amount']").ForEach(o => o.SetStyleAttr("display", "none", true));
                }
                break;
                case "stockin_order_log":
                // 30 is passed ahead of the stock-in id. The stock-out history window passes 31 to
                // the same call.
                Q("#stockin_order_log_list").DbBind("wms.StockLog.getHisInOutLog", 30, stockinId);
                break;
                case "note_list":
                Q("#note_list").DbBind("setting.CommonNote.queryHisByOrder", 30, stockinId);
                break;
            }
        }

        [Command("#mnu_stockin_unfile")]
        private void OnStockinUnFile() {
            // The service name, confirmation text, failure list title and `true` flag go to
            // BatchProcess. The order list is refreshed afterwards.
            BatchProcess("wms.stockin.HisStockin.batchUnFileStockIn", "确定反归档所选中的记录？", "反归档失败订单列表", true);
            Q("#stockin_order_list").DbRefresh();
        }

        [SelectChanged("#src_order_type")]
        private void OnSelectChangedOrderType() {
            Element el = Q("#src_order_type");
            if(el != null && !el.GetValue().Equals(20)) {
                Q("#reason_id").SetValue(OPEN_REASON_TYPE_NONE, true);
            }
        }

        [SelectChanged("#reason_id")]
        private void OnSelectChangedOtherStockReason() {
            Element el = Q("#reason_id");
            if(el != null && !el.GetValue().Equals(OPEN_REASON_TYPE_NONE)) {
                Q("#src_order_type").SetValue(20, true);
            }
        }
    }
}
