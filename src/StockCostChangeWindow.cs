/*
 * Shows a spec's details and its cost-change history split across tabs. Each tab pages
 * finance.StockCost.queryDetail for args.costId, with a type filter derived from the tab name.
 * OnLoad binds the spec header and then the tabs. The search button increments identityKey and
 * binds the tabs again.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/cost/cost_change.html", Title = "成本变化", Width = 1200, Height = 600)]
    class StockCostChangeWindow : BaseWindow<StockCostChangeParams>
    {
        private int identityKey;

        protected override void OnLoad()
        {
            Q("#spec_info").Bind("goods.GoodsSpec.get", args.specId);
            OnBottomTabsSwitch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Changes the key handed to BindTab before the tabs are bound again.
            identityKey++;
            OnBottomTabsSwitch();
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.BindTab("#bottom_tabs", OnBindTab, identityKey, args.costId);
        }

        private void OnBindTab(string name, Element el, int key, int costId)
        {
            // Stays -1 for unlisted names. Example: stock_out_change_list binds
            // #stock_out_change_list with type 2, while an unlisted name binds
            // #stock_all_change_list and sends no type.
            int type = -1;
            string tab = $"#{name}";
            switch (name)
            {
                case "stock_in_change_list":
                    type = 1;
                    break;
                case "stock_out_change_list":
                    type = 2;
                    break;
                case "stock_cost_change_list":
                    type = 0;
                    break;
                case "stock_cost_diff_list":
                    type = 3;
                    break;
                default:
                    tab = "#stock_all_change_list";
                    break;
            }

            var param = this.ToQueryParam("#stock_change_base_info","[qp]");
            param.Add("cost_id", args.costId);
            if (type != -1)
            {
                param.Add("type", type);
            }
            Q(tab).DbPageBind("finance.StockCost.queryDetail", param);
        }
    }
}
