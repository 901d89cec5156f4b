/*
 * Shows stock-out batch details for outer-warehouse sync. On load, the list is attached to the
 * stock-out detail query. The search button page-binds it with the form parameters. Two import
 * buttons read a column of numbers through ExcelColumnImportWindow, add them to the form
 * parameters as an outer-number or source-number filter, and rebind the same query.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "委外仓出库批次明细", View = "stock/stock_outer/stock_sync_outer_out_detail.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class OuterSyncStockOutDetailWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Uses the same query name as every bind below.
            Q("#order_detail_list").Xcall("attach", "wms.outer.OuterSyncStock.queryStockoutDetail");
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<String, Object> queryP = this.ToQueryParam();
            // The using block disposes the Protect scope even if the bind throws.
            using (LorreZo.Model.DB.Protect(true, 180000))
            {
                Q("#order_detail_list").DbPageBind("wms.outer.OuterSyncStock.queryStockoutDetail", queryP);
            }
        }

        [MouseClick("#btn_search_by_oon")]
        void OnClickSearchByOuteron(Element e)
        {
            ExcelColumnImportParams p = new ExcelColumnImportParams();
            p.Title = "导入出库单号";
            p.ColumnName = "出库单号";
            // Only an OK result goes on; if the dialog is cancelled, the current list is kept.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                // The imported numbers are added on top of the current form filters, so both
                // apply; this bind runs outside a DB.Protect scope.
                Dictionary<String, Object> queryP = this.ToQueryParam();
                queryP["outerno_list_type"] = "outer_no";
                queryP["outerno_list"] = p.ColumnData;
                Q("#order_detail_list").DbPageBind("wms.outer.OuterSyncStock.queryStockoutDetail", queryP);
            }
        }

        [MouseClick("#btn_search_by_son")]
        void OnClickSearchBySrcon(Element e)
        {
            ExcelColumnImportParams p = new ExcelColumnImportParams();
            p.Title = "导入源单号";
            p.ColumnName = "源单号";
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                // Same steps as the outer-number import, but the list goes under the source-number
                // keys.
                Dictionary<String, Object> queryP = this.ToQueryParam();
                queryP["srcno_list_type"] = "src_no";
                queryP["srcno_list"] = p.ColumnData;
                Q("#order_detail_list").DbPageBind("wms.outer.OuterSyncStock.queryStockoutDetail", queryP);
            }
        }
    }
}
