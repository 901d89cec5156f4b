/*
 * Shows the stock change history of one spec in a virtual warehouse. OnLoad copies the spec's
 * details into the header, fills the system warehouse dropdown for the args virtual warehouse,
 * presets both selections, and then binds the bottom tabs. Every search, tab switch or filter
 * change goes through OnBottomTabsSwitch, which rebinds the tabs. OnBindTab turns the tab name
 * into a change type and pages the history query, using the form's query fields plus the spec id.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
        View = "setting/strategy/virtual_stock_change.html",
        Title = "虚拟仓库存变化",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_VISIBLE,
        Width = 1024,
        Height = 600
    )]
    class VirtualStockChangeWindow : BaseWindow<VirtualWarehouseOrderObj>
    {
        /// <summary>
        /// Incremented before every BindTab call, so each rebind passes a new value as the key
        /// argument.
        /// </summary>
        private int identityKey = 0;

        public VirtualStockChangeWindow()
        {

        }

        protected override void OnLoad()
        {
            // The spec record is cast to a dictionary keyed by column name, and its five display
            // columns are copied into the header fields.
            IDictionary<string, object> specInfo = (IDictionary<string, object>)DB.Call("goods.GoodsSpec.get", args.specId);
            Q("#spec_info").Field("spec_no").SetValue(specInfo["spec_no"]);
            Q("#spec_info").Field("goods_no").SetValue(specInfo["goods_no"]);
            Q("#spec_info").Field("spec_code").SetValue(specInfo["spec_code"]);
            Q("#spec_info").Field("goods_name").SetValue(specInfo["goods_name"]);
            Q("#spec_info").Field("spec_name").SetValue(specInfo["spec_name"]);
            // The dropdown is loaded with the entities linked to the args virtual warehouse before
            // the preset ids are set on the form.
            Q("#warehouse_list").DbBindSelect("setting.Warehouse.virtualWarehouseCorrEntity", args.virWarehouseId);
            Q("#spec_info").Field("warehouse_id").SetValue(args.sysWarehouseId);
            Q("#spec_info").Field("virtual_warehouse_id").SetValue(args.virWarehouseId);
            OnBottomTabsSwitch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            OnBottomTabsSwitch();
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            identityKey++;
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int>(OnBindTab), identityKey, args.specId);
        }

        /// <summary>
        /// Maps the tab name to a change type: 1 for in, 2 for out, 0 for all. Any other tab name
        /// binds nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int key, int specId)
        {
            int type;
            string tabId;
            switch (name)
            {
                case "stock_in_change_list":
                    type = 1;
                    tabId = "#stock_in_change_list";
                    break;
                case "stock_out_change_list":
                    type = 2;
                    tabId = "#stock_out_change_list";
                    break;
                case "stock_all_change_list":
                    type = 0;
                    tabId = "#stock_all_change_list";
                    break;
                default:
                    return;
            }
            // Parameters come from the [qp] fields under #stock_change_base_info. spec_id and type
            // are then added with Add, which throws if the form already produced either key.
            Dictionary<string, object> param = this.ToQueryParam("#stock_change_base_info", "[qp]");
            param.Add("spec_id", specId);
            param.Add("type", type);
            Q(tabId).DbPageBind("setting.strategy.VirtualWarehouse.changeHistoryQuery", param);
        }

        [SelectChanged("[field=virtual_warehouse_id]")]
        private void OnVirtualWarehouseTypeChange()
        {
            // The current warehouse choice is read before the dropdown is reloaded for the newly
            // chosen virtual warehouse, and then written back before the search runs again.
            var warehouseId = Q("#spec_info").Field("warehouse_id").GetValue();
            Q("#warehouse_list").DbBindSelect("setting.Warehouse.virtualWarehouseCorrEntity", Q("#vir_warehouse_list").IntegerValue);
            Q("#warehouse_list").SetValue(warehouseId);
            OnClickSearch();
        }

        [SelectChanged("[field=warehouse_id]")]
        private void OnWarehouseTypeChange()
        {
            OnClickSearch();
        }

        [SelectChanged("[field=src_order_type]")]
        private void OnOrderTypeChange()
        {
            OnClickSearch();
        }
    }
}
