/*
 * Lists specific cost details. On load the list is attached to the detail query, and each search
 * reruns that query with the filters collected from the .flat_bar container.
 */
using LorreZo.Model;
using LorreZo.Service;

using Htmlayout;
using LorreZo.Control;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/cost/specific_cost_detail.html",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Title = "个别计价明细", Width = 900, Height = 600)]
    class SpecificCostDetailMgrWindow : BaseWindow<object>
    {
        public SpecificCostDetailMgrWindow()
        {

        }

        protected override void OnLoad()
        {
            // Xcall hands the query name to the list's attach handler before any search binds it.
            Q("#specific_cost_detail").Xcall("attach", "finance.SpecificCost.queryDetail");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var query_param = this.ToQueryParam(".flat_bar");
            Q("#specific_cost_detail").DbPageBind("finance.SpecificCost.queryDetail", query_param);
        }
    }
}
