/*
 * Shows a pick-zone summary for chosen stock-out orders. The zone select is filled from the zones
 * of args.warehouseId, and search pages the summary for the chosen zone and args.tradeIds.
 */
using CommonUtil;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;
using LorreZo.Service;

namespace LorreZo.Control
{
    class PickStockGatherParams
    {
        /// <summary>
        /// Filled as the window's args, either directly or from a dictionary whose keys match these
        /// field names.
        /// </summary>
        public List<int> tradeIds;
        public int warehouseId;
    }

    [Window(View = "sales/pretrade/pick_trade_gather.html", Title = "选中出库单拣货区汇总", Width = 1024, Height = 700)]
    class PickOrderGatherWindow : BaseWindow<PickStockGatherParams>
    {
        public PickOrderGatherWindow() : base() { }
        protected override void OnLoad()
        {
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", args.warehouseId, 2);

        }
        [Click("#btn_search")]
        void OnSearch()
        {
            int zoneId = Q("[qp=zone_id]").IntegerValue;
            // A value of 0 means no zone was chosen, so the query is not run.
            if (Q("[qp=zone_id]").IntegerValue == 0)
            {
                Alert("请选择货区！", false, "星辰ERP旗舰版");
                return;
            }
            Q("#tradegoods_gather").DbPageBind("wms.stockout.Sales.queryPickZoneGather", zoneId, args.tradeIds);
        }

    }
}
