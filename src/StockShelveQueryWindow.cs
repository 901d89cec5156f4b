/*
 * Manages replenishment orders through an order list, a detail tab and an export that opens the
 * detail window. OnLoad attaches the detail query to the detail list, fills the zone lists and
 * runs a first search. Selecting an order row binds the bottom tabs with that row's record id.
 * Export passes the current filter values to StockShelveExportDetailWindow as its args.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "补货管理", View = @"stock/move/stock_shelve_query.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    public class StockShelveQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            //绑定子单列表帖附函数
            Element pgElem = Q("#stock_supply_detail_list");
            pgElem.Xcall("attach", "wms.StockShelve.getDetail");
            OnWarehouseChange();
            OnClickSearch();
        }

        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange()
        {
            int warehouseID = Q("[qp='warehouse_id']").IntegerValue;
            Q("[qp=from_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseID);
            Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseID);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#supply_order_list").DbPageBind("wms.StockShelve.query", queryParam);
        }

        [ClickTR("#supply_order_list")]
        void OnSelectedOrder()
        {
            Element row = Q("#supply_order_list > tr:checked");
            // With no checked row nothing is bound, and the tabs keep their current content.
            if (row == null) return;
            // The record id of the checked row reaches OnBindTab as the order id.
            int purchaseID = row.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, purchaseID);
        }

        void OnBindTab(String name, Element el, Int32 purchaseID)
        {
            // Only the stock_supply_detail_list tab is loaded here, and other tab names do
            // nothing.
            switch (name)
            {
                case "stock_supply_detail_list":
                    el.Q("#stock_supply_detail_list").DbBind("wms.StockShelve.getDetail", purchaseID);
                    break;
            }
        }

        [Click("#btn_export")]
        void ExportGoodsDetail()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param = this.ToQueryParam(".flat_bar", "[qp]");
            // The detail window reads all of its filters from this dictionary.
            Int32? result = this.DoModal<StockShelveExportDetailWindow, Dictionary<string, object>>(null, param);
            if (result == 1)
                return;
        }
    }
}
