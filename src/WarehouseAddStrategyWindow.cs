/*
 * Dialog for creating or editing a warehouse zone allocation strategy: args 0 means create, any
 * other value is the record id to edit. An edit loads the stored strategy, sets the warehouse
 * selector and disables it, binds the zone list for that warehouse and then selects the saved
 * zones. Saving validates the form, converts the chosen zones to a list, calls update or save
 * depending on args, and closes with result 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/warehouse_alloc_add_strategy.html", Title = "新增仓库分配策略", Width = 429, Height = 227)]
    class WarehouseAddStrategyWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args == 0)
            {
                loadZone();
            }
            else
            {
                initEditPanel(args);
            }
        }


        private void initEditPanel(int recId)
        {
            IDictionary<string, object> strategyInfo = null;
            try
            {
                strategyInfo = DB.Call(@"wms.WarehousePickAllocStrategy.getStrategyInfo", recId) as IDictionary<string, object>;
            }
            catch (Exception)
            {

            }
            string strategy_no = (String)strategyInfo["strategy_no"];
            string strategy_name = (String)strategyInfo["strategy_name"];
            int warehouse_id = (int)strategyInfo["warehouse_id"];
            // zone_id is stored as one comma-separated string and is split for the multi-select,
            // e.g. "3,7" becomes ["3","7"].
            string zone_id = (string)strategyInfo["zone_id"];
            List<string> zone_list = new List<string>(zone_id.Split(','));

            // The warehouse is set and then disabled, so an edit cannot move the strategy to
            // another warehouse.
            Q("#warehouse_id").SetValue(warehouse_id, true);
            Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);

            // Zones are bound only after the warehouse is set because loadZone reads
            // #warehouse_id; the saved zones can be selected only once their options exist.
            loadZone();
            if (zone_list.Count > 0)
            {
                Q("#zone_id").SetValue(zone_list, true);
            }
            Q("#strategy_no").SetValue(strategy_no, true);
            Q("#strategy_name").SetValue(strategy_name, true);
        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChanged()
        {
            var zone = Q("#zone_id");
            // Clears the selected zones before rebinding, since the previous warehouse's zones are
            // no longer in the list.
            zone.SetValue(String.Empty, true);
            loadZone();
        }

        private void loadZone()
        {
            // Reads whatever warehouse is currently selected, so callers must set #warehouse_id
            // before calling this.
            var warehouseId = Q("#warehouse_id").IntegerValue;
            var zone = Q("#zone_id");
            zone.DbBindSelect("wms.WarehousePickAllocStrategy.getStrategyZoneList", warehouseId);
        }

        [ClickAttribute("#btn_save")]
        private void OnClickSave()
        {
            var strategyInfo = Q("#strategy_info").Inputs();
            if (!CheckStrategy(strategyInfo))
            {
                return;
            }
            // CheckStrategy has already rejected a null zone value, so this cast only sees an
            // actual selection array.
            var zone_id = (int[])strategyInfo["zone_id"];
            List<int> zoneList = zone_id.ToList();
            // In edit mode args holds the record id and is passed as the first argument of the
            // update call.
            if (args != 0)
            {
                DB.Call("wms.WarehousePickAllocStrategy.updateStrategy", args, strategyInfo, zoneList);
            }
            else
            {
                DB.Call("wms.WarehousePickAllocStrategy.saveStrategy", strategyInfo, zoneList);
            }
            EndDialog(1);
        }

        /// <summary>
        /// Checks the number, name, warehouse and zones in that order and alerts on the first that
        /// fails; returns true only when all four pass.
        /// </summary>
        private Boolean CheckStrategy(Dictionary<string, object> strategyInfo)
        {
            if (strategyInfo["strategy_no"].Equals(String.Empty))
            {
                Alert("请输入策略编号", false, DESKTOP);
                return false;
            }
            if (strategyInfo["strategy_name"].Equals(String.Empty))
            {
                Alert("请输入策略名称", false, DESKTOP);
                return false;
            }
            // A warehouse id of 0 counts as no warehouse chosen.
            if ((int)strategyInfo["warehouse_id"] == 0)
            {
                Alert("请选择出库仓库", false, DESKTOP);
                return false;
            }
            if (strategyInfo["zone_id"] == null)
            {
                Alert("请选择货区", false, DESKTOP);
                return false;
            }
            return true;
        }
    }
}
