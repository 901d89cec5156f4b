/*
 * A small dialog that lists the virtual warehouses related to args.sysWarehouseId and shows that
 * warehouse's name. On save it passes args.orderIdList and the chosen virtual warehouse id to
 * setVirtualWarehouseRelationOrder, then closes with result 1.
 */
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Filled in by the caller: the system warehouse whose virtual warehouses are listed, and the
    /// ids sent on save.
    /// </summary>
    class virtualWarehouseRelationOrder
    {
        public int sysWarehouseId;
        public List<int> orderIdList;
    }

    [Window(Title = "设置虚拟仓调拨优先级", View = "setting/strategy/virtual_warehouse_relation_common_order.html",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME, Width = 350, Height = 250)]
    class VirtualWarehouseRelationCommonOrder : BaseWindow<virtualWarehouseRelationOrder>
    {
        protected override void OnLoad()
        {
            string warehouseName = (string)DB.Call("goods.Suite.getStaWarehouseById", args.sysWarehouseId);
            Q("#append_text").SetText(warehouseName);
            OnVirtualWarehouseChange();
        }

        void OnVirtualWarehouseChange()
        {
            Q("#virtual_warehouse").Field("virtual_warehouse").DbBindSelect("setting.strategy.VirtualWarehouse.sysWarehouseRelationVirtualWarehouse", args.sysWarehouseId);
        }

        [Click("#btn_save")]
        protected void OnClickSave()
        {
            // The chosen virtual warehouse is read as an integer id.
            int folderId = Q("#virtual_warehouse").Field("virtual_warehouse").IntegerValue;
            DB.Call("setting.strategy.VirtualWarehouse.setVirtualWarehouseRelationOrder", args.orderIdList, folderId);
            EndDialog(1);
        }
    }
}
