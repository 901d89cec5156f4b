/*
 * Lists supply pre-tasks in a paged view filtered by the query bar. Changing the warehouse rebinds
 * the target and source zone selects, then the district select for the chosen source zone. Search
 * picks one of three paged queries using two config flags read when the window is created, with
 * the batch flag taking precedence. Delete sends the selected task ids and refreshes the list.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "预补任务", View = "stock/stock_supply/supply_pre_manage.html", Width = 960, Height = 640, Style = Style.WS_OVERLAPPED)]
    public class SupplyPreTaskQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Both flags are read once, when the window is created, so later config changes apply only
        /// to new windows.
        /// </summary>
        private bool supplyGoodsByZone = DB.Cfg.Get("sales_stock_supply_goods_by_zone", false);
        private bool stockoutBatchOpen = DB.Cfg.Get("stockout_open_batch",false);
        public SupplyPreTaskQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // The zone and district selects are bound before the first search so the query bar has
            // valid values.
            OnWarehouseChange();
            OnClickSearch();
        }

        [SelectChanged("[qp=warehouse_id]")]
        private void OnWarehouseChange()
        {
            int wid = Q("[qp='warehouse_id']").IntegerValue;
            Q("[qp=to_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", wid, 2);
            Q("[qp=from_zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", wid, (int)WarehouseZoneType.SUPPLY);
            OnFromZoneIdChange();
        }

        [SelectChanged("[qp=from_zone_id]")]
        private void OnFromZoneIdChange()
        {
            int wid = Q("[qp='warehouse_id']").IntegerValue;
            int fromZoneId = Q("[qp='from_zone_id']").IntegerValue;
            Q("[qp=supply_district_id]").DbBindSelect("setting.WarehouseDistrict.getDistrictList", wid, fromZoneId, (int)DistrictType.Stocking);
            Q("[qp=supply_district_id]").SetValue(0, true);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar","[qp]");
            if (stockoutBatchOpen)
            {
                Q("#supply_pre_task_list").DbPageBind("wms.StockShelve.supplyPreTaskQueryForBatchId", qp);
            }
            else if (supplyGoodsByZone)
            {
                Q("#supply_pre_task_list").DbPageBind("wms.StockShelve.supplyPreTaskQueryByZone", qp);
            }
            else
            {
                Q("#supply_pre_task_list").DbPageBind("wms.StockShelve.supplyPreTaskQuery", qp);
            }
            // When no source zone is chosen, OnFromZoneIdChange rebinds the district list for zone
            // 0 and resets its value to 0.
            int fromZoneId = qp.GetValue("from_zone_id", 0).ToInteger();
            if (fromZoneId == 0)
            {
                OnFromZoneIdChange();
            }
        }

        [Command("#mnu_delete")]
        private void OnCommandDelete()
        {
            List<int> taskIds = Q("#supply_pre_task_list").SelectedRowsId();
            if (taskIds == null || taskIds.Count == 0)
            {
                Alert("请选中要删除行");
                return;
            }
            // On failure the message is shown and the list is not refreshed.
            try
            {
                DB.Call("wms.StockShelve.deleteSupplyPreTask", taskIds);
            }
            catch (System.Exception err)
            {
                Alert(err.Message);
                return;
            }
            Alert("删除成功");
            Q("#supply_pre_task_list").DbRefresh();
        }
    }
}
