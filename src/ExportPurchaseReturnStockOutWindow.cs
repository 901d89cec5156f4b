/*
 * Lists purchase-return stock-out records so they can be exported. Loading runs the search at
 * once, and the search turns the filter bar's [qp] fields into a paged query. Choosing a provider
 * only fills the provider filter until the next search, and export writes out the bound list.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "stock/stock_in/export_purchase_return_stockout.html", Title = "出库明细", Style = Style.WS_THICKFRAME, Width = 1024, Height = 600, ExStyle = ExStyle.WS_EX_TOPMOST)]
	internal class ExportPurchaseReturnStockOutWindow : BaseWindow<object> {
        protected override void OnLoad() {
            OnClickSearch();
		}

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockout_list").DbPageBind("wms.stockout.PurchaseReturn.queryExportForPurReturn", qps);
        }

        [Click("#btn_sel_provider")]
        void OnSelectProviderClick()
        {
            ProviderSelectParams pm = new ProviderSelectParams
            {
                AllowSelectAll = true,
            };
            if (DoModal<ProviderSelectWindow, ProviderSelectParams>(null, pm) == IDOK)
            {
                Q("[qp=provider_id]").SetValue(pm.ProviderId);
            }
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#stockout_list", true);
        }
    }
}
