/*
 * Shows a popup list of repair parts and fills it both on load and when the search button is
 * clicked, so both paths run the same paged query.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Service;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control {
    /// <summary>
    /// 导出维修配件明细
    /// </summary>
    [Window(View = "stock/stock_repair/repair_parts_export.html",
       Title = "保修配件导出",
       Style = Style.WS_POPUP | Style.WS_CAPTION,
       Width = 1000, Height = 800)]
    internal class RepairExportWindow : BaseWindow<object> {
        public RepairExportWindow() {
        }

        protected override void OnLoad() {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            // Builds the query from elements marked qp inside the filter bar and rebinds the
            // repair order list page by page.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#repair_order_list").DbPageBind("wms.stockrepair.StockRepairQ.queryRepairParts", queryParam);
        }
    }
}
