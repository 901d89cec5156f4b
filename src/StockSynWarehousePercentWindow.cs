/*
 * Edits the per-warehouse stock sync percentages for the rule identified by args.type and
 * args.ruleId. OnLoad fills a warehouse list and a virtual warehouse list from the server. OnSave
 * turns each row's id and percent into a StockSynWarehousePercentDetail, stops at the first
 * percent outside 0 to 200, and then sends both lists in one save call before closing the dialog.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Dialog argument: the type and rule id that select which percentages are loaded and later
    /// saved.
    /// </summary>
    internal class StockSynWarehousePercentParams
    {
        public int type;
        public int ruleId;
    }

    /// <summary>
    /// One row to save: a warehouse or virtual warehouse id together with its percent.
    /// </summary>
    internal class StockSynWarehousePercentDetail
    {
        public int targetId;
        public int value;
    }

    [Window(Title = "各仓库存同步比例", View = "setting/strategy/stock_syn_warehouse_percent.html",
    Width = 900, Height = 700, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX)]
    class StockSynWarehousePercentWindow : BaseWindow<StockSynWarehousePercentParams>
    {

        protected override void OnLoad()
        {
            Q("#warehouse_list").DbBind("setting.strategy.VirtualWarehouse.getStockSyncPercentWarehouse", args.type, args.ruleId);
            Q("#virtual_warehouse_list").DbBind("setting.strategy.VirtualWarehouse.getStockSyncPercentVirtualWarehouse", args.type, args.ruleId);
        }

        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            List<StockSynWarehousePercentDetail> warehouseDetails = new List<StockSynWarehousePercentDetail>();
            foreach (var e in Q("#warehouse_list").Rows())
            {
                StockSynWarehousePercentDetail warehouseDetail = new StockSynWarehousePercentDetail
                {
                    targetId = e.GetData("warehouse_id", 0),
                    value = e.Field("percent").IntegerValue
                };
                // 0 and 200 both pass the check. A value such as 201 or -1 alerts and returns
                // before anything is saved.
                if (warehouseDetail.value < 0 || warehouseDetail.value > 200)
                {
                    Alert("比例需大于0小于200");
                    return;
                }
                warehouseDetails.Add(warehouseDetail);
            }

            List<StockSynWarehousePercentDetail> virtualWarehouseDetails = new List<StockSynWarehousePercentDetail>();
            foreach (var e in Q("#virtual_warehouse_list").Rows())
            {
                StockSynWarehousePercentDetail virtualWarehouseDetail = new StockSynWarehousePercentDetail
                {
                    targetId = e.GetData("virtual_warehouse_id", 0),
                    value = e.Field("percent").IntegerValue
                };
                if (virtualWarehouseDetail.value < 0 || virtualWarehouseDetail.value > 200)
                {
                    Alert("比例需大于0小于200");
                    return;
                }
                virtualWarehouseDetails.Add(virtualWarehouseDetail);
            }

            // This point is reached only after every row in both lists has passed the range check.
            DB.Call("setting.strategy.VirtualWarehouse.saveStockSyncPercent", args.type, args.ruleId, warehouseDetails, virtualWarehouseDetails);
            Alert("保存成功！");
            EndDialog();
        }

        [Htmlayout.Click("#btn_cancel")]
        void OnClickCancel()
        {
            EndDialog();
        }
    }
}
