/*
 * Child window that lists specific cost detail rows by the toolbar condition, using the same
 * detail query as the cost change window but without a fixed record id.
 */
using Htmlayout;
using System.Collections.Generic;


namespace LorreZo.Control
{
    [Window(View = "finance/cost/his_specific_cost_detail.html",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
        Title = "个别计价明细", Width = 900, Height = 600)]
    class HisSpecificCostDetailMgrWindow : BaseWindow<object>
    {
        public HisSpecificCostDetailMgrWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#specific_cost_detail").Xcall("attach", "finance.HisSpecificCost.queryDetail");

        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Nothing is bound during load; the list fills only on search.
            Dictionary<string, object> condition = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#specific_cost_detail").DbPageBind("finance.HisSpecificCost.queryDetail", new object[]{condition});
        }
    }
}
