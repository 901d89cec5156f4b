/*
 * Lists packing detail rows: the inputs marked [qp] in the .flat_bar toolbar become the query
 * parameters, and wms.PerformPacking.query fills #packing_detail_list one page at a time.
 */
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "stock/perform_packing_detail.html", Title = "分装明细",
      Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
      Width = 1024, Height = 768)]
    public class PerformPackingDetailWindows : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The search runs once at load, so the list opens already filled using the default
            // filter values.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#packing_detail_list").DbPageBind("wms.PerformPacking.query", queryParam);
        }

    }
}
