/*
 * Shows a paged detail list of repair stock-in records filtered by the toolbar fields, and exports
 * that list on request.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(Title = "保修入库明细", View = "stock/stock_in/repair/export_repair_stockin.html", Style = Style.WS_DLGFRAME, Width = 1024, Height = 640)]
    class ExportRepairStockInWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The list is filled as soon as the window opens, using the toolbar fields' initial
            // values.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> searchArgs = this.ToQueryParam(".flat_bar");
            Q("#repair_stockin_list").DbPageBind("wms.stockin.RepairQ.queryDetail", searchArgs);
        }


        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#repair_stockin_list", true);
        }
    }
}
