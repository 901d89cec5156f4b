/*
 * Lists stock-in defect-change records with a detail tab. OnLoad attaches the detail list and runs
 * a search at once, so the record list is filled when the window opens. Clicking a row binds the
 * detail tab with the checked row's record id.
 */
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using System.Collections.Generic;
using CommonUtil;
using LorreZo;
using LorreZo.Control;

namespace LorreZo.Control{
[Window(Title = "入库明细", View = "stock/stock_in/stock_in_defect_change_detail.html", Style = Style.WS_OVERLAPPED, Width = 960 ,Height = 640)]
    public class StockInDefectChangeDetailWindow : LorreZo.Control.BaseWindow<object> {
        
        public StockInDefectChangeDetailWindow(){
            
        }

        protected override void OnLoad(){
            Q("#stockin_order_detail_list").Xcall("attach", "wms.stockin.Base.getStockinDefectChangeDetail");
            // The search runs during load, so the list is filled without the user pressing the
            // button.
            OnClickSearch();
        }

        protected override void OnUnload(){
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_order_list").DbPageBind("wms.stockin.Base.queryStockinDefectChange", qps);
        }

        [ClickTR("#stockin_order_list")]
        private void OnClickOrderList() {
            // With no checked row, the tab is left as it is.
            Element trEl = Q("#stockin_order_list>tr:checked");
            if (trEl == null) {
                return;
            }
            int mainId = trEl.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, mainId);
        }

        /// <summary>
        /// Only the `stockin_order_detail` tab is bound, and any other tab name is ignored.
        /// </summary>
        private void OnBindTab(string name, Element el, int changeId) {
            switch (name) {
                case "stockin_order_detail":
                    el.Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getStockinDefectChangeDetail", changeId);
                    break;
            }
        }
    }
}
