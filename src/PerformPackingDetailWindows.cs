using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model.DB;

namespace LorreZo.Control
{
    [Window(View = "stock/perform_packing_detail.html", Title = "分装明细",
      Style = WindowStyles.WS_SYSMENU | WindowStyles.WS_MINIMIZEBOX | WindowStyles.WS_CAPTION | WindowStyles.WS_MAXIMIZEBOX | WindowStyles.WS_SIZEBOX,
      Width = 1024, Height = 768)]
    public class PerformPackingDetailWindows : BaseWindow<object>
    {
        /// <summary>
        /// Loads once on open with the default filters.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            // Binds page by page using the current values of the filter bar fields.
            Q("#packing_detail_list").DbPageBind("wms.PerformPacking.query", queryParam);
        }

    }
}
