/*
 * Shows the stock change history of one spec in one warehouse for one purchase order. The three
 * ids from ActualStockChangeParams are passed as named parameters to a paged database query, which
 * is bound to the history list.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购单实际入库量
    /// </summary>
    public class ActualStockChangeParams
    {
        public int specId;
        public int warehouseId;
        public int purchaseId;
    }

    [Htmlayout.Window(View = "purchase/purchase_order/purchase_actual_stock_change.html", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_BORDER,
        Title = "实际入库量", Width = 600, Height = 400)]
    class PurchaseActualStockChangeWindow : BaseWindow<ActualStockChangeParams>
    {
        protected override void OnLoad()
        {
            // The keys spec_id, warehouse_id and purchase_id are the parameter names the
            // stockChangeHistoryQuery procedure reads, so renaming them breaks the filter.
            var qp = new Dictionary<string, object> { { "spec_id", args.specId },{"warehouse_id", args.warehouseId}, {"purchase_id",args.purchaseId} };
            Q("#purchase_actual_stock_change_list").DbPageBind("wms.StockSpec.stockChangeHistoryQuery",qp );
        }

    }

    #pragma warning restore 0169

}
