/*
 * Shows a paged list of stock-in details. Opening the window and clicking the search button both
 * gather the filter bar's fields and rebind the list through a named query.
 */
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/export_stockin_all.html", Width = 1024, Height = 640, Title = "汇总入库明细", Style = (Style)0x10010000u)]
    class ExportStockInAllWindow : BaseWindow<object>
    {
        public ExportStockInAllWindow()
        {

        }

        protected override void OnLoad()
        {
            // Fills the list with the default filter values before any click.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_order_detail_list").DbPageBind("wms.stockin.Base.getStockinAllDetailExport", qp);
        }
    }
}
