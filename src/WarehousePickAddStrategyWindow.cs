/*
 * Dialog for creating or editing a warehouse pick-group strategy assignment, with three modes
 * chosen by args: 0 creates, -1 edits the built-in assignment, and any other value edits that
 * record id. Record edit loads the data, sets warehouse and group and disables them, sets the
 * multi-zone checkbox, then binds the strategy list before selecting the saved strategy. Built-in
 * mode hides the warehouse and pick sections and binds a separate built-in strategy list. Saving
 * validates, calls update with args whenever args is not 0, otherwise save, and closes with 1.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/warehouse_pick_alloc_add_strategy.html", Title = "新增拣货分组策略", Width = 429, Height = 227)]
    class WarehousePickAddStrategyWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args == 0)
            {
                loadStrategy(0);
            }
            else if (args == -1)
            {
                initBuiltinEditPanel();
            }
            else
            {
                initEditPanel(args);
            }
        }


        private void initEditPanel(int recId)
        {
            IDictionary<string, object> allocInfo = null;
            try
            {
                allocInfo = DB.Call(@"wms.WarehousePickAllocStrategy.getAllocInfo", recId) as IDictionary<string, object>;
            }
            catch (Exception ex)
            {
                Alert(ex.Message, false, DESKTOP);
                return;
            }
            // A null result returns silently, before even the strategy list is bound.
            if (allocInfo == null)
            {
                return;
            }
            int warehouse_id = (int)allocInfo["warehouse_id"];
            Q("#warehouse_id").SetValue(warehouse_id, true);
            Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);

            int groupId = (int)allocInfo["group_id"];
            Q("#group_id").SetValue(groupId, true);
            Q("#group_id").SetState(ElementState.STATE_DISABLED, 0, true);

            bool allocMoreZone = (bool)allocInfo["alloc_more_zone"];
            if (allocMoreZone)
            {
                Q("#alloc_more_zone").SetState(ElementState.STATE_CHECKED, 0, true);
            }

            // The strategy list is bound after the warehouse is set, because loadStrategy(0) reads
            // #warehouse_id, and before the saved strategy is selected.
            loadStrategy(0);
            int strategyId = (int)allocInfo["strategy_id"];
            Q("#strategy_id").SetValue(strategyId, true);

        }

        private void initBuiltinEditPanel()
        {
            IDictionary<string, object> allocInfo = null;
            try
            {
                allocInfo = DB.Call("wms.WarehousePickAllocStrategy.getBuiltinAllocInfo") as IDictionary<string, object>;
            }
            catch (Exception ex)
            {
                Alert(ex.Message, false, DESKTOP);
                return;
            }

            // The warehouse and pick sections are hidden in built-in mode; CheckStrategy matches
            // this by skipping the warehouse check when args is -1.
            Q("#warehouse").SetStyleAttr("display", "none");
            Q("#pick").SetStyleAttr("display", "none");

            loadStrategy(1);
            int strategyId = (int)allocInfo["strategy_id"];
            Q("#strategy_id").SetValue(strategyId, true);

            bool allocMoreZone = (bool)allocInfo["alloc_more_zone"];
            if (allocMoreZone)
            {
                Q("#alloc_more_zone").SetState(ElementState.STATE_CHECKED, 0, true);
            }

        }
        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChanged()
        {
            loadStrategy(0);
        }

        /// <summary>
        /// type 0 binds the strategies of the selected warehouse; any other value binds the
        /// built-in list, which takes no parameter.
        /// </summary>
        private void loadStrategy(int type)
        {
            if (type == 0)
            {
                var warehouseId = Q("#warehouse_id").IntegerValue;
                var group = Q("#strategy_id");
                group.DbBindSelect("wms.WarehousePickAllocStrategy.getStrategyList", warehouseId);
            }
            else
            {
                var group = Q("#strategy_id");
                group.DbBindSelect("wms.WarehousePickAllocStrategy.getBuiltinStrategyList");
            }
        }

        [ClickAttribute("#btn_save")]
        private void OnClickSave()
        {
            var strategyInfo = Q("#strategy_info").Inputs();
            if (!CheckStrategy(strategyInfo))
            {
                return;
            }
           
            // args -1 also takes the update path, so the built-in assignment is updated with -1 as
            // its id argument.
            if (args != 0)
            {
                DB.Call("wms.WarehousePickAllocStrategy.updateWarehousePickStrategy", args, strategyInfo);
            }
            else
            {
                DB.Call("wms.WarehousePickAllocStrategy.saveWarehousePickStrategy", strategyInfo);
            }
            EndDialog(1);
        }

        private Boolean CheckStrategy(Dictionary<string, object> strategyInfo)
        {
            // A warehouse of 0 is accepted only in built-in mode, where the warehouse field is
            // hidden.
            if ((int)strategyInfo["warehouse_id"] == 0 && args != -1)
            {
                Alert("请选择仓库", false, DESKTOP);
                return false;
            }
            // A strategy id of 0 means none was chosen.
            if ((int)strategyInfo["strategy_id"] == 0)
            {
                Alert("分配策略", false, DESKTOP);
                return false;
            }
            return true;
        }

    }
}
