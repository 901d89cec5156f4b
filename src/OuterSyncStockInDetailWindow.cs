/*
 * Shows stock-in batch details for outer-warehouse sync. On load, the list is attached to the
 * detail query. The search button page-binds it with the form parameters. Two import buttons open
 * ExcelColumnImportWindow to read a column of numbers, add them to the form parameters as a filter
 * on outer numbers or source numbers, and bind the same query.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "委外仓入库批次明细", View = "stock/stock_outer/stock_sync_outer_in_detail.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class OuterSyncStockInDetailWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Uses the same query name as every bind in this window.
            Q("#order_detail_list").Xcall("attach", "wms.outer.OuterSyncStock.queryStockinDetail");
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
                Q("#order_detail_list").DbPageBind("wms.outer.OuterSyncStock.queryStockinDetail", queryP);
            }
        }

		[MouseClick("#btn_search_by_oon")]
		void OnClickSearchByOuteron(Element e)
		{
			ExcelColumnImportParams p = new ExcelColumnImportParams();
			p.Title = "导入入库单号";
			p.ColumnName = "入库单号";
			// Only an OK result goes on; if the dialog is cancelled, the list stays as it was.
			if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
			{
                // The imported numbers are added on top of the current form filters, so both
                // apply; unlike the search button, this bind runs outside a DB.Protect scope.
                Dictionary<String, Object> queryP = this.ToQueryParam();
                queryP["outerno_list_type"] = "outer_no";
                queryP["outerno_list"] = p.ColumnData;
                Q("#order_detail_list").DbPageBind("wms.outer.OuterSyncStock.queryStockinDetail", queryP);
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
                Dictionary<String, Object> queryP = this.ToQueryParam();
                // Same as the outer-number import, but the list goes under the source-number keys.
                queryP["srcno_list_type"] = "src_no";
                queryP["srcno_list"] = p.ColumnData;
                Q("#order_detail_list").DbPageBind("wms.outer.OuterSyncStock.queryStockinDetail", queryP);
            }
        }
    }
}
