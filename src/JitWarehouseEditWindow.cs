/*
 * Dialog for creating or editing one warehouse. A positive args is the warehouse id, and its
 * record is bound into the form on load. Save validates the form, collects the editable fields,
 * and calls update or insert before closing with result 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_warehouse_detail.html", Title = "仓库设置", Width = 1000, Height = 400)]
    class JitWarehouseEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            if (args > 0) // warehouse_id
            {
                Q("#warehouse_info").DbBind("sales.jit.JitWarehouse.getWarehouseDetailById", args);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;

            var inputs = Q("#warehouse_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // The key is added after the fields are collected so both calls receive it; on insert
            // it is 0 or less.
            inputs["warehouse_id"] = args;

            if (args > 0)
            {
                // update
                DB.Call("sales.jit.JitWarehouse.warehouseUpdate", inputs);
            }
            else
            {
                // insert
                DB.Call("sales.jit.JitWarehouse.warehouseInsert", inputs);
            }

            EndDialog(1);
        }
    }
}
