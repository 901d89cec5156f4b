/*
 * Shows purchase stock-in detail rows filtered by the parameters passed in. OnLoad copies each
 * parameter that differs from its default into the matching query field, then calls the search
 * handler. The search reads those fields back from the filter bar and binds the paged result list,
 * so the fields must be filled before the search runs.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System;
    using System.Collections.Generic;
    using LorreZo.Service;

    /// <summary>
    /// Filter values for the window; zero or an empty string means the filter is left unset.
    /// </summary>
    public class StockInPurchaseExportDetailParams
    {
        public int WarehouseId;
        public string ProviderId = string.Empty;
        public string PurchaseNo = string.Empty;
        public string StockinNo = string.Empty;
    }

    [Window(View = "stock/stock_in/purchase/purchase_stockin_export_detail.html", Title = "采购入库导出明细", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    public class StockInPurchaseExportDetailWindow : BaseWindow<StockInPurchaseExportDetailParams>
    {
        protected override void OnLoad()
        {
            // A warehouse id of 0 leaves the warehouse filter at its page default.
            if (args.WarehouseId != 0)
            {
                Q("[qp=warehouse_id]").SetValue(args.WarehouseId, true);
            }
            if (args.ProviderId != string.Empty)
            {
                Q("[qp=provider_id]").SetValue(args.ProviderId, true);
                Q("#provider_id").SetValue(args.ProviderId, true);
                // A comma means several provider ids were passed, so the caption shows a fixed
                // label instead of the raw id list.
                if (args.ProviderId.Contains(","))
                    Q("#provider_id > caption").SetValue("多选", true);
            }
            if (args.PurchaseNo != string.Empty)
            {
                Q("[qp=purchase_no]").SetValue(args.PurchaseNo, true);
            }
            if (args.StockinNo != string.Empty)
            {
                Q("[qp=stockin_no]").SetValue(args.StockinNo, true);
            }
            // Runs the search once at load so the list opens already filtered by the values set
            // above.
            onClickSearch();
        }

        [Click("#btn_search")]
        void onClickSearch()
        {
            // Collects every query field inside .flat_bar, including the [qp=...] fields OnLoad
            // filled.
            Dictionary<string, object> args = this.ToQueryParam(".flat_bar");
            Q("#stockin_order_list").DbPageBind("wms.stockin.Purchase.queryDetail", args);
        }
    }
}
