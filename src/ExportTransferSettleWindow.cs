/*
 * Shows a paged list of transfer settlement details for export, filtered by the search bar. On
 * load it hides both warehouse filters when the multi-warehouse cost setting is off, then runs the
 * search once so the list is filled as soon as the dialog opens.
 */
using Htmlayout;
using CommonUtil;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/settle/export_transfer_settle.html",
        Title = "调拨结算明细",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 1124, Height = 600)]
    class ExportTransferSettleWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            bool showWarehouse = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
            if (!showWarehouse)
            {
                Q("#warehouse_list_from").SetStyleAttr("display", "none", true);
                Q("#warehouse_list_to").SetStyleAttr("display", "none", true);
            }

            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Only inputs inside the .flat_bar element that carry a qp attribute become query
            // parameters.
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_detail_list").DbPageBind("finance.settle.Transfer.queryExport", qp);
        }
    }
}
