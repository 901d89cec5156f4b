/*
 * Shows how the cost of one specifically costed item changed, using the record id passed in from
 * the list window. Load binds the item's header and then the bottom tab. Each tab maps to an inout
 * code that is passed with the search condition to one shared detail query, and search rebinds the
 * current tab.
 */
using Htmlayout;
using System;
using System.Collections.Generic;


namespace LorreZo.Control
{
    class HisSpecificCostChangeParams
    {
        /// <summary>
        /// Record id; it keys both the header query and every detail query.
        /// </summary>
        public int specificId;
        public int specId;
        public int warehouseId;
    }

    [Window(View = "finance/cost/his_specific_cost_change.html",
        Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX,
        Title = "个别计价成本变化", Width = 1200, Height = 600)]
    class HisSpecificCostChangeWindow : BaseWindow<HisSpecificCostChangeParams>
    {
        /// <summary>
        /// Incremented by each search, so the value passed to BindTab differs from one search to
        /// the next.
        /// </summary>
        private int identityKey = 0;
        public HisSpecificCostChangeWindow()
        {
        }

        protected override void OnLoad()
        {
            ElementExtension.Bind(Q("#spec_info"), "finance.HisSpecificCost.getSpecificCostById", new object[] { args.specificId });
            OnBottomTabsSwitch();
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            identityKey++;
            OnBottomTabsSwitch();
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            this.BindTab("#bottom_tabs", OnBindTab, identityKey, args.specificId);
        }

        private void OnBindTab(String name, Element el, int key,int costId)
        {
            // inout stays "-1" for tabs not listed, which then bind the all-changes list with no
            // inout filter; for example, the specific_out_change_list tab sends inout "2".
            string inout = "-1";
            string targetListId = "#" + name;
            switch (name)
            {
                case "specific_in_change_list":
                    inout = "1";
                    break;

                case "specific_out_change_list":
                    inout = "2";
                    break;

                case "specific_cost_settle_list":
                    inout = "3";
                    break;

                case "specific_cost_change_list":
                    inout = "0";
                    break;

                case "specific_cost_diff_in_list":
                    inout = "4";
                    break;

                case "specific_cost_diff_out_list":
                    inout = "5";
                    break;
                default:
                    targetListId = "#specific_all_change_list";
                    break;

            }
            // The condition comes from inputs under #stock_change_base_info, and the record id is
            // always added, so every tab is limited to this one item.
            Dictionary<string, object> condition = this.ToQueryParam("#stock_change_base_info", "[qp]");
            condition.Add("specific_id", args.specificId);
            
            if (!"-1".Equals(inout))
            {
                condition.Add("inout", inout);
            }
            Q(targetListId).DbPageBind("finance.HisSpecificCost.queryDetail", new object[] { condition});
        }
    }
}
