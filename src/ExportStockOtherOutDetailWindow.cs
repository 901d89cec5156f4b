/*
 * Shows a paged, filterable list of other-outbound order detail lines for export. On load it sets
 * the configured custom property column names into #specprop and then runs a first search. Each
 * search collects the filter bar's [qp] fields and pages the detail list from the export query.
 */
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    //导出其他出库业务明细
    [Window(View = "stock/stock_other/stock_other_out_detail_export.html",
        Title = "导出其它出库业务明细",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1124, Height = 600)]
    class ExportStockOtherOutDetailWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_OUT_ORDER, string.Empty, "#specprop", string.Empty, true);
            this.OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#order_detail_list").DbPageBind("wms.stockother.OutQuery.queryDetailExport", queryParams);
        }
    }
}
