/*
 * Lists refund stock-in detail rows for export in one paged list fed by
 * wms.stockin.Refund.queryDetailExport. The list loads from the form's query fields, or from an
 * imported column of stock-in or logistics numbers. With the sys_not_show_bigdata_onload setting
 * on, opening the window only attaches the API and loads no rows.
 */
using System.Collections.Generic;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(Title = "退货入库明细", View = "stock/stock_in/sales_refund/export_refund_stockin.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 640)]
    class ExportRefundStockInWindow : BaseWindow<object> {
        public ExportRefundStockInWindow() : base() {
        }

        protected override void OnLoad() {
            // When the setting is true, the list gets its API but no data until the user searches.
            // Otherwise the window searches at once with the current form values.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                Q("#stockin_order_detail_list").Xcall("attach", "wms.stockin.Refund.queryDetailExport");
            }
            else {
                this.OnClickSearch();
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            var QueryParams = this.ToQueryParam();
            Q("#stockin_order_detail_list").DbPageBind("wms.stockin.Refund.queryDetailExport", QueryParams);
        }

        [MouseClick("#btn_search_refund_stockin_no,#btn_search_refund_logistics_no")]
        private void OnClickSearchByImportNo(Element e) {
            string id = e.Attr("id");
            int idType = 1;
            string columnName = "入库单号";
            if (id == "btn_search_refund_logistics_no") {
                idType = 2;
                columnName = "物流单号";
            }

            var param = new ExcelColumnImportParams() { Title = "导入" + columnName, ColumnName = columnName, MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                // The imported numbers replace the form fields entirely, so the import search
                // ignores any other filter on the form.
                var paramDic = new Dictionary<string, object>();
                paramDic.Add("import_no_list", param.ColumnData);
                paramDic.Add("id_type", idType);
                Q("#stockin_order_detail_list").DbPageBind("wms.stockin.Refund.queryDetailExport", paramDic);
            }
        }
    }
}
