/*
 * Shows the sales stockout detail-position rows from the query wms.stockout.Sales.detailPosQuery
 * in a paged list. On load it fills the trade-type property labels, then either attaches the list
 * to the query without data or runs a search straight away. Searching builds parameters from the
 * [qp] elements in the filter bar and binds them inside a DB.Protect block.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using static LorreZo.Model.DB;

namespace LorreZo.Control {
    [Window(View = "stock/stock_sales/stock_sales_detail_position.html", Title = "销售出库明细分配", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class StockSalesDetailPositionWindow : BaseWindow<object> {
        public StockSalesDetailPositionWindow() {

        }
        protected override void OnLoad() {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            // With sys_not_show_bigdata_onload set (default false), the list is only attached, so
            // no rows load until the user clicks search.
            if (Cfg.Get("sys_not_show_bigdata_onload", false)) {
                this.Q("#stock_sales_list").Xcall("attach", "wms.stockout.Sales.detailPosQuery");
            }
            else {
                OnClickSearch();
            }
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            // The using block disposes the protection once binding returns or throws.
            using (DB.Protect(true, 5 * 60 * 1000)) {
                this.Q("#stock_sales_list").DbPageBind("wms.stockout.Sales.detailPosQuery", qp);
            }
        }

        [Click("#btn_export")]
        void OnExport() {
            ExportListView("#stock_sales_list");
        }
    }
}
