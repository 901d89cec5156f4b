/*
 * Edits which adapters are bound to each warehouse for stock checking. Choosing a row in the
 * warehouse list rebinds the adapter list for that warehouse. The select-all and batch commands
 * mark rows with a changed attribute, and the adapter list gets the same mark once anything
 * changes. Save sends only the changed rows, as flag and adapter id pairs for the chosen
 * warehouse, or simply closes when nothing changed.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/purchase_order_check_stock.html", Title = "库存校验策略", Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 900, Height = 650)]
    class PurchaseOrderCheckStockWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // If the warehouse list has a third tr child, that row is preselected and its adapters
            // are loaded.
            Element warehouse = Q("#warehouse_list > tr:nth-child(3)");
            if (warehouse != null)
            {
                warehouse.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
                OnClickSelectWarehouse();
            }
        }

        protected override void OnUnload()
        {
        }

        [ClickTR("#warehouse_list")]
        private void OnClickSelectWarehouse()
        {
            Element checkedItem = Q("#warehouse_list > tr:checked");
            // Returns silently when no warehouse row is checked or the element is invalid, leaving
            // the adapter list as it was.
            if (checkedItem == null || !checkedItem.IsValid())
            {
                return;
            }

            int warehouseId = checkedItem.RecId();
            Element bindWarehouseList = Q("#bind_warehouse_list");
            // The list is emptied before rows for the newly checked warehouse are bound.
            bindWarehouseList.ListViewClear();
            bindWarehouseList.DbBind("setting.SysSettingCheckStock.queryAdapter", warehouseId);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Element checkedItem = Q("#warehouse_list>tr:checked");
            if (checkedItem == null)
            {
                Alert("请选择仓库", false, CommonUtils.DefaultCaption);
                return;
            }

            int warehouseId = checkedItem.RecId();
            Element bindWarehouseList = Q("#bind_warehouse_list");
            // Without the list-level changed mark nothing was edited, so the dialog closes with OK
            // and makes no update call.
            if (bindWarehouseList.Attr("changed") == null)
            {
                EndDialog(AppConst.RetOk);
                return;
            }

            List<object> adapterList = new List<object>(); //参数为 int,int
            // Starts at index 1, skipping the first child.
            for (int i=1; i<bindWarehouseList.ChildrenCount; i++) {
                Element item = bindWarehouseList.Child(i);
                if (!item.AttrExists("changed"))
                {
                    continue;
                }

                int adapterId = item.Field("warehouse_id").IntegerValue;
                if (!item.Field("is_selected").BoolValue) {
                    // An unselected row with rec id 0 is skipped, while one with a nonzero rec id
                    // is sent as a FALSE pair with its warehouse_id.
                    if (item.RecId() != 0)
                    {
                        adapterList.Add(new Tuple<int, int>(AppConst.FALSE, adapterId));
                    }
                        
                    continue;
                }

                // Each changed, selected row becomes a TRUE pair; for example, adapter 7 selected
                // gives (TRUE, 7).
                adapterList.Add(new Tuple<int, int>(AppConst.TRUE, adapterId));
            }

            // If no changed row qualifies, the method returns without saving and the dialog stays
            // open.
            if (adapterList.Count == 0)
            {
                return;
            }

            DB.Call("setting.SysSettingCheckStock.update", warehouseId, adapterList);
            Alert("保存成功", false, CommonUtils.DefaultCaption);
            EndDialog(AppConst.RetOk);
        }

        [Command("#select_all")]
        private void OnSelectAll()
        {
            Element checkedItem = Q("#warehouse_list > tr:checked");
            if (checkedItem == null)
            {
                Alert("请选择需要设置的仓库", false, CommonUtils.DefaultCaption);
                return;
            }

            ForEach(element =>
            {
                element.Field("is_selected").SetValue(true);
                element.SetAttr("changed", string.Empty);
            }, "#bind_warehouse_list > tr:not(.header):not(.lv_filter)");
            Q("#bind_warehouse_list").SetAttr("changed", string.Empty);
        }

        [Command("#batch_select")]
        private void OnBatchSelect()
        {
            Element checkedItem = Q("#warehouse_list > tr:checked");
            if (checkedItem == null)
            {
                Alert("请选择需要设置的仓库", false, CommonUtils.DefaultCaption);
                return;
            }

            ForEach(element =>
            {
                element.Field("is_selected").SetValue(true);
                element.SetAttr("changed", string.Empty);
            }, "#bind_warehouse_list > tr:not(.header):checked");
            Q("#bind_warehouse_list").SetAttr("changed", string.Empty);
        }

        [Command("#batch_cancle_select")]
        private void onBatchCancleSelect()
        {
            Element checkedItem = Q("#warehouse_list > tr:checked");
            if (checkedItem == null)
            {
                Alert("请选择需要设置的仓库", false, CommonUtils.DefaultCaption);
                return;
            }

            ForEach(element =>
            {
                element.Field("is_selected").SetValue(false);
                element.SetAttr("changed", string.Empty);
            }, "#bind_warehouse_list > tr:not(.header):checked");
            // Deselected rows are marked changed too, so on save they yield FALSE pairs when their
            // rec id is nonzero.
            Q("#bind_warehouse_list").SetAttr("changed", string.Empty);
        }
    }
}
