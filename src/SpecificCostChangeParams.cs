/*
 * Shows one specific-cost record: a header bound by the record id, and bottom tabs that each list
 * changes filtered by a direction code. Loading, searching and switching tabs all go through
 * OnBottomTabsSwitch, which has BindTab call OnBindTab for the tab being shown.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
namespace LorreZo.Control
{
    class SpecificCostChangeParams
    {
        public int specificId;
        public int specId;
        public int warehouseId;
    }

    /// <summary>
    /// 个别计价成本变化
    /// </summary>
    [Window(
        View = "finance/cost/specific_cost_change.html",
        Title = "个别计价成本变化",
        Width = 1200,
        Height = 600,
        Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME
    )]
    internal class SpecificCostChangeWindow : BaseWindow<SpecificCostChangeParams>
    {
        /// <summary>
        /// Incremented on each search and passed to BindTab as the key, so a search gives a key
        /// different from the previous bind.
        /// </summary>
        private int identityKey;

        protected override void OnLoad()
        {
            Q("#spec_info").Bind("finance.SpecificCost.getSpecificCostById", args.specificId);
            this.OnBottomTabsSwitch();
        }
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            identityKey++;
            this.OnBottomTabsSwitch();
        }
        /// <summary>
        /// 标签切换事件 
        /// </summary>
        [Htmlayout.Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.BindTab("#bottom_tabs", this.OnBindTab, this.identityKey, args.specificId);
        }

        /// <summary>
        /// 绑定标签内的列表事件
        /// </summary>
        private void OnBindTab(string name, Htmlayout.Element el, int key, int costId)
        {
            // Each known tab maps to an inout code from 0 to 5. Any other tab name binds the
            // all-changes list and sends no inout filter, because "-1" is never added.
            var inout = "-1";
            var listSelector = "#" + name;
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
                default: //成本变化,入库变化,出库变化
                    listSelector = "#specific_all_change_list";
                    break;
            }

            // Filters come from the qp fields inside the base-info area, and the record id is
            // always added to them.
            Dictionary<string, object> queryParam = this.ToQueryParam("#stock_change_base_info", "[qp]");
            queryParam.Add("specific_id", args.specificId);

            if (!"-1".Equals(inout))
            {
                queryParam.Add("inout", inout);
            }

            Q(listSelector).DbPageBind("finance.SpecificCost.queryDetail", queryParam);
        }
    }
}
