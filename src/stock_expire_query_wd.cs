/*
 * Holds the expiry-date stock query and its export window. StockExpireQueryWindow restores the
 * last warehouse filter from local config and searches wms.ExpireQuery.query with the flat-bar
 * filters. After each search it saves the chosen warehouses as a comma-separated list. Clicking a
 * row loads the detail list for that row's warehouse, spec, defect and expiry date. Export hands
 * the current filters to ExportExpireStockDetailWindow, which copies them into its own query
 * panel, searches, and exports through the same query name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_expire_query/stock_expire_query.html", Title = "有效期查询", Style = Style.WS_POPUP | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class StockExpireQueryWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            String warehouse_id = LDB.Cfg.Get("stock_expire_warehouse_id", String.Empty);
            // An empty saved value, as before any search, leaves the page's own warehouse
            // selection.
            if (warehouse_id != String.Empty)
            {
                Q("#warehouse_list").SetValue(warehouse_id);
            }
            // Passes the detail query name to the detail list's attach call before any row is
            // clicked.
            Q("#stock_expire_detail_list").Xcall("attach", "wms.ExpireQuery.detailList");
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // If any of the four date or validity inputs is flagged invalid, the search stops, so
            // neither the list nor the saved warehouses change.
            if (this.Exists("#date_from[invalid],#date_to[invalid],#validity_from[invalid],#validity_to[invalid]"))
            {
                Alert("录入数字不是有效数字");
                return;
            }
            Dictionary<string, object> col = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_expire_list").DbPageBind("wms.ExpireQuery.query", col);
            // Saved after each valid search, so the next load restores these warehouses.
            LDB.Cfg["stock_expire_warehouse_id"] = GetWarehouseIds();
        }

        private String GetWarehouseIds()
        {
            // The multi-select yields an Int32 array or null. For example, {3, 7} is stored as
            // "3,7", and null as an empty string.
            Int32[] warehouseIds = (Int32[])Q("[qp='warehouse_id']").Value;
            String warh_id = string.Empty;
            if (warehouseIds != null)
                warh_id = String.Join(",", warehouseIds);
            return warh_id;
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            string warehouse_id = Q("[qp=warehouse_id]").StringValue;
            ExcelColumnImportParams param = new ExcelColumnImportParams() { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // Searching by imported codes sends only the warehouse and the code list, so the
                // other flat-bar filters are ignored. Cancelling the import leaves the list as it
                // was.
                Dictionary<string, object> col = new Dictionary<string, object>() { { "warehouse_id", warehouse_id }, { "no_list", param.ColumnData } };
                Q("#stock_expire_list").DbPageBind("wms.ExpireQuery.query", col);
            }
        }

        [ClickTR("#stock_expire_list")]
        private void OnClickStockExpireList()
        {
            Element el = Q("#stock_expire_list>tr:checked");
            if (el == null)
            {
                return;
            }
            int specId = el.GetData("spec_id", 0);
            // Missing data falls back to spec 0, non-defective, warehouse 0 and an empty expiry
            // date.
            bool defect = el.GetData("defect", false);

            int warehouse_id = el.GetData("warehouse_id", 0);
            string expire_date = el.GetData("expire_date", String.Empty);
            Q("#stock_expire_detail_list").DbBind("wms.ExpireQuery.detailList", warehouse_id, specId, defect, expire_date);
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.EXPIRE_DATE_TIP);
            // Refreshes the flag display after the flag window closes, whatever its result.
            Q("#expire_query_flag").DbRefresh();
        }


        [Click("#btn_export")]
        private void ExportExpireStockDetail()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // Only the flat-bar qp fields are passed on.
            param = this.ToQueryParam(".flat_bar", "[qp]");
            this.DoModal<ExportExpireStockDetailWindow, Dictionary<string, object>>(null, param);
        }
        
    }

    [Window(View = "stock/stock_expire_query/export_expire_stock_details.html", Title = "有效期库存明细", Style = Style.WS_POPUP, Width = 1024, Height = 600)]
    public class ExportExpireStockDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Only these fifteen keys are copied into the panel; any other entry in args is not
            // applied here.
            Q("#stock_query").QP("warehouse_id").Value = args.GetValue("warehouse_id");
            Q("#stock_query").QP("expire_from").Value = args.GetValue("expire_from");
            Q("#stock_query").QP("expire_to").Value = args.GetValue("expire_to");
            Q("#stock_query").QP("date_from").Value = args.GetValue("date_from");
            Q("#stock_query").QP("goods_no").Value = args.GetValue("goods_no");
            Q("#stock_query").QP("spec_no").Value = args.GetValue("spec_no");
            Q("#stock_query").QP("goods_name").Value = args.GetValue("goods_name");
            Q("#stock_query").QP("spec_name").Value = args.GetValue("spec_name");
            Q("#stock_query").QP("spec_code").Value = args.GetValue("spec_code");
            Q("#stock_query").QP("production_from").Value = args.GetValue("production_from");
            Q("#stock_query").QP("production_to").Value = args.GetValue("production_to");
            Q("#stock_query").QP("sales_from").Value = args.GetValue("sales_from");
            Q("#stock_query").QP("validity_from").Value = args.GetValue("validity_from");
            Q("#stock_query").QP("ratio_num").Value = args.GetValue("ratio_num");
            Q("#stock_query").QP("day_num").Value = args.GetValue("day_num");
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("wms.ExpireQuery.exportDetailListQuery", param);
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            
            param = this.ToQueryParam(".flat_bar", "[qp]");
            // Exports with the same query name and panel filters that the on-screen list uses.
            this.ExportBySQL("wms.ExpireQuery.exportDetailListQuery", true, param);
        }
    }
}
