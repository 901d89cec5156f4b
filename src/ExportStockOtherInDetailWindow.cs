/*
 * Lists other stock-in order detail rows for export. On load it fills the custom property columns
 * into #specprop and runs a search. Each search pages #order_detail_list from the qp-marked fields
 * of the flat bar.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "stock/stock_other/stock_other_in_detail_export.html", Title = "导出其它入库业务明细", Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1124, Height = 600)]
    class ExportStockOtherInDetailWindow : BaseWindow<int> {
        public ExportStockOtherInDetailWindow() {

        }

        protected override void OnLoad() {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_IN_ORDER, string.Empty, "#specprop", string.Empty, true);
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch() {
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#order_detail_list").DbPageBind("wms.stockother.InQuery.queryDetailExport", queryParams);
        }
    }
}
