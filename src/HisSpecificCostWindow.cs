/*
 * Lists specifically costed records with paged search. A menu command on the checked row opens the
 * cost change window modally for that record.
 */
using Htmlayout;
using System.Collections.Generic;


namespace LorreZo.Control
{
    [Window(View = "finance/cost/his_specific_cost.html",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX,
        Title = "个别计价", Width = 540, Height = 320)]
    class HisSpecificCostWindow : BaseWindow<object>
    {
        public HisSpecificCostWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#specific_cost_list").Xcall("attach", "finance.HisSpecificCost.query");
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<string, object> condition = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#specific_cost_list").DbPageBind("finance.HisSpecificCost.query", condition);
        }

        [Command("#mnu_specific_cost_change")]
        private void OnSpecificCostDetail()
        {
            // Uses the checked row; with none checked, the command does nothing.
            Element row = Q("#specific_cost_list > tr:checked");
            if (row == null)
                return;

            HisSpecificCostChangeParams param = new HisSpecificCostChangeParams();
            param.specId = row.GetData("spec_id", 0);
            // The row's record id becomes specificId, the value the change window queries by; the
            // spec and warehouse ids come from the row's data, with 0 as the default.
            param.specificId = row.RecId();
            param.warehouseId = row.GetData("warehouse_id", 0);
            this.DoModal<HisSpecificCostChangeWindow, HisSpecificCostChangeParams>(null, param);
        }
       
    }
}
