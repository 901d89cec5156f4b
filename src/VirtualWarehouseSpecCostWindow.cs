/*
 * Lists goods with their virtual warehouse costs, filtered by the flat bar. Checking a row binds
 * the cost log tab to that spec's order log for the cost-change log type. A context menu command
 * edits the unit cost through an input dialog, saves it, updates the row in place and refreshes
 * the log. Importing a cost file reloads the list.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
       View = "setting/strategy/virtual_goods_spec_cost.html",
       Title = "虚拟仓货品成本",
       Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_VISIBLE,
       Width = 900,
       Height = 600
     )]
    class VirtualWarehouseSpecCostWindow : BaseWindow<object>
    {
        /// <summary>
        /// Passed as the second argument of the orderLog call, so the cost log tab is filtered to
        /// this log type.
        /// </summary>
        static int STOCK_ORDER_LOG_COST = 4;//单位成本变更

        public VirtualWarehouseSpecCostWindow()
        {
            
        }

        protected override void OnLoad()
        {
            // Attaches #cost_log to the orderLog query before the first search runs.
            this.BindAttach(new Dictionary<string,string> 
            {
                {"#cost_log", "setting.strategy.VirtualWarehouse.orderLog"},
            });

            OnClickSearch();
        }

        /// <summary>
        /// Fires on a change of virtual warehouse as well as on the search button.
        /// </summary>
        [SelectChanged("#virtual_warehouse_id"), Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("setting.strategy.VirtualWarehouse.queryGoodsCost", param);
        }

        [ClickTR("#all_goods_list"), Expanded("#bottom_tabs")]
        private void OnClickGoodsList()
        {
            Element el = this.Q("#all_goods_list>tr:checked");
            if (el == null)
                return;
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), el.RecId());
        }

        private void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                case "cost_log":
                    el.Q("#cost_log").DbBind("setting.strategy.VirtualWarehouse.orderLog", recId, 
                        STOCK_ORDER_LOG_COST);
                    break;
            }
        }

        [Command("#mnu_cost_update")]
        private void OnClickSubmit()
        {
            Element row = Q("#all_goods_list>tr:checked");
            if (row == null)
            {
                Alert("请选择货品");
                return;
            }
            int specId = row.RecId();
            // The row's current avg_cost pre-fills the input, so the user edits from the shown
            // value.
            decimal cost = row.Field("avg_cost").DecimalValue;

            var input = new DecimalInput()
            {
                Title = "请输入单品成本",
                Value = cost
            };
            // Cancelling the input dialog, or declining the confirmation below, leaves the cost
            // unchanged.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
                return;

            if (!Confirm("确定将单品成本修改为:" + input.Value))
                return;

            DB.Call("setting.strategy.VirtualWarehouse.updateVirtualGoodsCost", specId, input.Value);
            Alert("修改成功");

            // The row's avg_cost is set directly instead of re-querying the list, and the log is
            // refreshed to show the new entry.
            row.Field("avg_cost").SetValue(input.Value);
            this.Q("#cost_log").DbRefresh();
        }

        [Click("[import_code='virtual_warehouse_cost'] button")]
        private void OnImportNew(Element e)
        {
            // Runs the import with false as its argument, then refreshes the goods list to show
            // the imported costs.
            this.Q("[import_code='virtual_warehouse_cost']").Import(false);
            this.Q("#all_goods_list").DbRefresh();
        }
    }
}
