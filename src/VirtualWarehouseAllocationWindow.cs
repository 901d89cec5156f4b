/*
 * Manages virtual warehouse stock allocation rules in a paged list filtered by the flat bar. On
 * open it loads two system settings into toggles, the allocation mode and the stock limit status,
 * and writes either one back only after the user confirms. A local config value remembers whether
 * disabled rules are shown. Adding or editing a rule opens the strategy dialog and refreshes the
 * list when it returns 1. Start, disable and delete act on the ids of the selected rows, and a
 * checked row drives the allocation log tab.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
       View = "setting/strategy/virtual_warehouse_allocation.html",
       Title = "虚拟仓库存分配",
       Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_VISIBLE,
       Width = 900,
       Height = 600
     )]
    class VirtualWarehouseAllocationWindow : BaseWindow<object>
    {
        public VirtualWarehouseAllocationWindow()
        {
            
        }

        protected override void OnLoad()
        {
            object isOpen = DB.Call("setting.SysSetting.get", "virtual_warehouse_allocation_for_ratio");
            // A null setting leaves the widget unchanged.
            if(isOpen != null)
            {
                this.Q("#is_open").SetValue(isOpen);
            }
            object isStockLimitOpen = DB.Call("setting.SysSetting.get", "virtual_warehouse_stock_limit_status");
            if (isStockLimitOpen != null)
            {
                this.Q("#virtual_warehouse_stock_limit_status").SetValue(isStockLimitOpen);
            }
            // The show-disabled toggle is read from local config, defaulting to 0. It must be set
            // before OnSearch, because the search reads it.
            Q("#is_show_disable").SetValue(LDB.Cfg.Get("virtual_warehouse_allocation_display_disable", 0));
            OnSearch();
        }

        [Click("#btn_add")]
        private void OnAddRule()
        {
            // A new rule passes params with orderId left at its default. The list refreshes only
            // when the dialog returns 1.
            int result = DoModal<VirtualWarehouseAllocationStrategyWindow, VirtualWarehouseAllocationParams>(null, new VirtualWarehouseAllocationParams());
            if (result == 1)
                this.Q("#rule_list").DbRefresh();
        }

        [Click("widget[field = 'is_open']")]
        private void OnIsOpenChange(Element e)
        {
            // Declining resets the widget from the stored setting. The click has already changed
            // the widget's value, so the widget and the stored setting would otherwise differ.
            if (!Confirm("确定修改分配模式吗？"))
            {
                this.Q("#is_open").SetValue(DB.Call("setting.SysSetting.get", "virtual_warehouse_allocation_for_ratio"));
                return;
            }

            // Saves the widget's current value, passing "system" as the third argument.
            DB.Call("setting.SysSetting.set", "virtual_warehouse_allocation_for_ratio", this.Q("#is_open").GetValue(), "system");
            Alert("已修改分配模式");
        }
        [Click("widget[field = 'virtual_warehouse_stock_limit_status']")]
        private void OnStockLimitStatusChange(Element e)
        {
            // The widget's value after the click chooses the prompt: true asks to enable the
            // limit, false asks to disable it. Either refusal restores the stored setting.
            if (e.GetValue().ToBool())
            {
                if (!Confirm("是否启用商品分配上限？"))
                {
                    this.Q("#virtual_warehouse_stock_limit_status").SetValue(DB.Call("setting.SysSetting.get", "virtual_warehouse_stock_limit_status"));
                    return;
                }
            }
            else
            {
                if (!Confirm("是否停用商品分配上限？"))
                {
                    this.Q("#virtual_warehouse_stock_limit_status").SetValue(DB.Call("setting.SysSetting.get", "virtual_warehouse_stock_limit_status"));
                    return;
                }
            }
            DB.Call("setting.SysSetting.set", "virtual_warehouse_stock_limit_status", this.Q("#virtual_warehouse_stock_limit_status").GetValue(), "system");
            Alert("修改成功！");
        }

        [Click("#btn_stock_limit")]
        private void OnClickStockLimit()
        {
            DoModal<VirtualWarehouseStockLimitWindow, object>(null, new object());
        }


        [Click("#btn_modify"), DblClickTR("#rule_list")]
        private void OnModifyRule()
        {
            // Reached by the modify button or a row double-click. It needs a checked row, whose
            // rec id becomes orderId so the strategy dialog edits that rule.
            Element element = this.Q("#rule_list > tr:checked");
            if (element == null)
            {
                Alert("请选择要修改的同步策略!");
                return;
            }
            VirtualWarehouseAllocationParams param = new VirtualWarehouseAllocationParams()
            {
                orderId = this.Q("#rule_list").SelectedRow().RecId(),
            };
            int result = DoModal<VirtualWarehouseAllocationStrategyWindow, VirtualWarehouseAllocationParams>(null, param);
            if (result == 1)
                this.Q("#rule_list").DbRefresh();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // is_disable comes from the show-disabled toggle, not from a [qp] field.
            param.Add("is_disable", Q("#is_show_disable").GetValue());
            Q("#rule_list").DbPageBind("setting.strategy.VirtualWarehouse.stockQueryAllocation", param);
        }

        [ButtonStateChanged("#is_show_disable")]
        private void OnChangeShowDisable()
        {
            // Stores the toggle as a bool in local config so the next load restores it, then
            // re-queries the list.
            LDB.Cfg["virtual_warehouse_allocation_display_disable"] = Q("#is_show_disable").BoolValue;
            OnSearch();
        }
        
        [Click("#btn_start")]
        private void OnStart()
        {
            List<int> selectedIdList = Q("#rule_list").SelectedRowsId();
            if (selectedIdList.Count == 0)
            {
                Alert("请选择策略！");
                return;
            }
            // The first argument is the disabled flag: 0 enables the selected rules. No
            // confirmation is asked.
            DB.Call("setting.strategy.VirtualWarehouse.updateAllocationIsDisabled", 0, selectedIdList);
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_disabled")]
        private void OnDisabled()
        {
            List<int> selectedIdList = Q("#rule_list").SelectedRowsId();
            if (selectedIdList.Count == 0)
            {
                Alert("请选择策略！");
                return;
            }
            // Passes 1 to mark the selected rules disabled, through the same call used by start.
            DB.Call("setting.strategy.VirtualWarehouse.updateAllocationIsDisabled", 1, selectedIdList);
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_delete")]
        private void OnDeleteRule()
        {
            List<int> selectedIdList = Q("#rule_list").SelectedRowsId();
            if (selectedIdList.Count == 0)
            {
                Alert("请选择策略！");
                return;
            }
            if (!Confirm("确认删除选中策略?"))
                return;
            // Runs only after the count check and the confirmation; the list is then refreshed.
            DB.Call("setting.strategy.VirtualWarehouse.deleteAllocation", selectedIdList);

            Q("#rule_list").DbRefresh();
        }

        [ClickTR("#rule_list"), Expanded("#bottom_tabs")]
        private void OnClickGoodsList()
        {
            // Both a row click and expanding the tabs land here. With no checked row, the tabs are
            // left as they are.
            Element el = this.Q("#rule_list>tr:checked");
            if (el == null)
                return;
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), el.RecId());
        }

        /// <summary>
        /// Only the allocation_log tab is bound, with the rule's rec id; other tab names bind
        /// nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                case "allocation_log":
                    el.Q("#allocation_log").DbPageBind("setting.strategy.VirtualWarehouse.findAllocationRuleLog", recId);
                    break;
            }
        }
    }
}
