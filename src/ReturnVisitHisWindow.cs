/*
 * Shows the paged return-visit history, filtered by the toolbar query fields and by the customerId
 * argument.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "crm/return_visit/return_visit_his.html", Title = "历史回访", Style = Style.WS_CAPTION, Width = 900, Height = 600)]
    class ReturnVisitHisWindow : BaseWindow<Dictionary<string, object>>
    {
        int customerId;
        protected override void OnLoad()
        {
            if (args.ContainsKey("customerId"))
            {
                // Without this key, customerId stays 0 and is still passed to the query.
                customerId = (int)args["customerId"];
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#visit_his").DbPageBind("crm_return_visit_his_query", param, customerId);
        }
    }
}
