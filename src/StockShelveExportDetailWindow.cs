/*
 * Lists the details of replenishment orders for filters passed in by the caller and can export
 * them. OnLoad copies each filter from args into the matching [qp] field of #stock_shelve_export,
 * fills the zone lists for the chosen warehouse, then searches. Search and export both read the
 * same [qp] fields from .flat_bar, so the list and the export use the same conditions.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/move/stock_shelve_export_details.html",Title = "补货单明细", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 600)]
    public class StockShelveExportDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // A key missing from args yields the default null from GetValue.
            Q("#stock_shelve_export").QP("warehouse_id").Value = args.GetValue<string, object>("warehouse_id",null);
            Q("#stock_shelve_export").QP("operator_id").Value = args.GetValue<string, object>("operator_id", null);
            Q("#stock_shelve_export").QP("order_no").Value = args.GetValue<string, object>("order_no", null);
            Q("#stock_shelve_export").QP("is_exceed_down").Value = args.GetValue<string, object>("is_exceed_down", null);
            Q("#stock_shelve_export").QP("type").Value = args.GetValue<string, object>("type", null);
            Q("#stock_shelve_export").QP("status").Value = args.GetValue<string, object>("status", null);
            Q("#stock_shelve_export").QP("spec_no").Value = args.GetValue<string, object>("spec_no", null);
            Q("#stock_shelve_export").QP("goods_no").Value = args.GetValue<string, object>("goods_no", null);
            Q("#stock_shelve_export").QP("goods_name").Value = args.GetValue<string, object>("goods_name", null);
            Q("#stock_shelve_export").QP("short_name").Value = args.GetValue<string, object>("short_name", null);
            Q("#stock_shelve_export").QP("created_from").Value = args.GetValue<string, object>("created_from", null);
            Q("#stock_shelve_export").QP("created_to").Value = args.GetValue<string, object>("created_to", null);
            // The warehouse field must be set before initZone reads it, and the search must come
            // after so the zone filters are included.
            initZone();
            this.OnClickSearch();
        }

        private void initZone()
        {
            int warehouseID = Q("[qp='warehouse_id']").IntegerValue;
            Q("[qp=from_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseID);
            Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseID);
            // The zone ids are set only after the options for this warehouse are bound, so the
            // passed ids can match an option.
            Q("#stock_shelve_export").QP("from_zone_id").Value = args.GetValue<string, object>("from_zone_id", null);
            Q("#stock_shelve_export").QP("to_zone_id").Value = args.GetValue<string, object>("to_zone_id", null);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#export_detail_list").DbPageBind("wms.StockShelve.queryExportDetails", queryParam);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {

            Dictionary<string, object> param = new Dictionary<string, object>();
            param = this.ToQueryParam(".flat_bar", "[qp]");
            // Export runs the same query name as the list, with true as its second argument.
            this.ExportBySQL("wms.StockShelve.queryExportDetails", true, param);
        }

        [SelectChanged("[qp=warehouse_id]")]
        void OnWarehouseChange()
        {
            // Changing the warehouse rebinds both zone lists to that warehouse's zones.
            int warehouseID = Q("[qp='warehouse_id']").IntegerValue;
            Q("[qp=from_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseID);
            Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseID);
        }
    }
}
