/*
 * Lists stock-transfer export records in the paged `#stock_transfer_list`, filtered by the values
 * in the `.flat_bar` toolbar. The search runs once on load and again on each search click. A
 * second button opens a modal Excel column import dialog. When that dialog returns 1, the toolbar
 * filters, an import type flag and the dialog's column data are passed together to the same paged
 * query.
 */
using Htmlayout;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(
    View = "stock/stock_transfer/export_stock_transfer.html",
    Title = "调拨明细",
    Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX,
    Width = 1024,
    Height = 600
    )]
    class ExportStockTransferWindow : BaseWindow<object>
    {
        public ExportStockTransferWindow()
            : base()
        {

        }
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> query = this.ToQueryParam(".flat_bar");

            Q("#stock_transfer_list").DbPageBind("wms.stocktransfer.Manage.queryExport", query);
        }
        [MouseClick("#btn_search_by_transfernos")]
        void OnClickSearchByTransferNo(Element e)
        {
            // `no_type` becomes 1 only when the clicked element's id is
            // `btn_search_by_transfernos`, which selects the transfer-number title and column.
            // Otherwise it stays 0, which selects the phone-number labels.
            string id = e.Attr("id");
            int no_type = 0;
            if (id == "btn_search_by_transfernos")
            {
                no_type = 1;
            }
            var param = new ExcelColumnImportParams
            {
                Title = no_type == 1 ? "导入调拨单号" : "导入电话号码",
                ColumnName = no_type == 1 ? "调拨单号" : "电话号码",
                MaxCharCount = 39,
            };
            var ret = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param);
            // Any result other than 1 leaves the list exactly as it was.
            if (ret == 1)
            {
                Dictionary<string, object> query = this.ToQueryParam(".flat_bar");
                // `import_no_type` tells the query which kind of value `ColumnData` holds, using
                // the same 0 or 1 chosen above.
                query.Add("import_no_type", no_type);
                Q("#stock_transfer_list").DbPageBind("wms.stocktransfer.Manage.queryExport", query, param.ColumnData);
            }
        }
    }
}
