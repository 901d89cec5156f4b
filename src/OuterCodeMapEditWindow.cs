/*
 * Edits one outer-code mapping record in a dialog whose mode comes from OuterCodeEditParam.Type:
 * modes 1 and 2 retitle the window, and mode 2 also narrows the warehouse choices. Saving
 * validates the form, writes the type and the UC warehouse list into the inputs, then inserts or
 * updates and closes with 1.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using LorreZo.Model;
    using LorreZo.Service;
    using CommonUtil;

    class OuterCodeEditParam
    {
        /// <summary>
        /// Zero means a new record, so the save inserts instead of updating.
        /// </summary>
        public int RecId;
        /// <summary>
        /// Copied into the saved record as its type column.
        /// </summary>
        public int Type;
    }

    [Window(View = "setting/outer_code/outer_code_map_edit.html", Title = "门店设置", Width = 400, Height = 550)]
    class OuterCodeMapEditWindow : BaseWindow<OuterCodeEditParam>
    {
        protected override void OnLoad()
        {
            if (args.Type == 1)
            {
                SetTitle("平台仓库匹配");
                Q("[field=warehouse_id] option[value=0]").SetAttr("title", "按递交流程选仓");
            }
            else if (args.Type == 2)
            {
                SetTitle("自流转仓库匹配");
                Q("#warehouse_id").DbBindSelect("setting.Warehouse.listAutoFlowAndOuterAuto");
            }
            // Only an existing record is loaded; a new one keeps the form defaults.
            if (args.RecId > 0)
                Q("#outer_code_info").DbBind("setting.OuterCodeMap.get", args.RecId);
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            if (!Validate())
                return;
            var body = Q("#outer_code_info");
            var inputs = body.Inputs("[field]:not([not_update]):not([not_insert])");
            inputs["type"] = args.Type;
            var shopId = (int)inputs.GetValue("shop_id", 0);
            var warehouseIds = Q("#uc_warehouse_list").StringValue;
            var ycOwnerCode = (string)inputs.GetValue("outer_yc_owner_code", string.Empty);
            // A UC owner code needs at least one init warehouse; this check and the shop check
            // both run before any write.
            if (ycOwnerCode != string.Empty && warehouseIds == string.Empty)
            {
                Alert("天猫优仓/猫享库存初始化仓库不能为空", false, "星云ERP旗舰版");
                return;
            }
            inputs["uc_warehouse_list"] = warehouseIds;
            // Only type 0 requires a shop.
            if (args.Type == 0 && shopId == 0)
            {
                Alert("请选择店铺", false, "星云ERP旗舰版");
                return;
            }
            if (args.RecId == 0)
                DB.Call("setting.OuterCodeMap.insert", inputs);
            else
                DB.Call("setting.OuterCodeMap.update", args.RecId, inputs);

            EndDialog(1);
        }
    }
}
