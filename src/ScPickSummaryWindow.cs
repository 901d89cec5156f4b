/*
 * Modal dialog that lists goods already sorted on one wall, whose id is the window argument. On
 * load it looks up the wall's warehouse and wall number to fill the header fields and then
 * searches. Each search adds wall_id to the filter bar and pages the summary list; if the query
 * fails, the list is re-attached and the message is shown.
 */
using CommonUtil;
using System;
using LorreZo.Model;
using Htmlayout;
using System.Collections.Generic;

namespace LorreZo.Control {
    [Window(View = "stock/sc/sc_pick_summary.html", Title = "已分拣货品汇总", Width = 900, Height = 500, Style = Style.WS_DLGFRAME)]
    public class ScPickSummaryWindow : BaseWindow<int> {
        public ScPickSummaryWindow() { }

        protected override void OnLoad() {
            ShowWindow(1);
            var wallData = (IDictionary<string, object>)DB.Call("wms.sc.StockoutScPickWall.getWarehouseIdAnWallNo", args);
            var warehouseId = wallData["warehouse_id"];
            // The warehouse is also written to defval, so it stays the field's default value.
            Q("#warehouse_id").SetValue(warehouseId).SetAttr("defval", warehouseId);
            Q("#wall_no").SetValue(wallData["wall_no"]);
            OnClickSearch();
        }

        protected override void OnUnload() {
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            var queryParam = this.ToQueryParam(".flat_bar");
            // wall_id always comes from the argument and overrides any same-named filter field.
            queryParam["wall_id"] = args;
            try {
                Q("#sc_pick_summary_list").DbPageBind("wms.sc.StockoutScPickBasket.querySummary", queryParam);
            }catch(Exception e) {
                Q("#sc_pick_summary_list").Xcall("attach", "wms.sc.StockoutScPickBasket.querySummary");
                Alert(e.Message);
            }
            
        }

    }
}
