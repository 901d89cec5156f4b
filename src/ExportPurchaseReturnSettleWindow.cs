/*
 * Shows a paged list of purchase return settlements for export. The list is bound on load, and
 * again on each search, from the filter bar values, and the export button writes that list out.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/export_purchase_return_detail.html", Title = "采购退货结算明细",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX,
        Width = 1024, Height = 600)]
    class ExportPurchaseReturnSettleWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // Runs the search once so the window opens with results already bound.
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#purchase_return_list").DbPageBind("finance.settle.PurchaseReturn.queryExport", param);
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            this.ExportListView("#purchase_return_list", true);
        }

    }
}
