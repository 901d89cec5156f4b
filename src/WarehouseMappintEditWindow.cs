/*
 * Edits one warehouse mapping. The passed parameters fill the form, and saving sends the form
 * inputs plus the stored id as rec_id to one insert-or-update call. It then closes with 1 so the
 * mapping list reloads.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 仓库映射编辑Window
    /// </summary>
    [Window(View = "setting/warehouse/warehouse_mapping_edit.html",
    Title = "仓库映射编辑",
    Width = 280,
    Height = 300,
    Style = (Style.WS_POPUP | Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_CAPTION | Style.WS_BORDER))]
    class WarehouseMappintEditWindow : BaseWindow<WarehouseMappingParams>
    {
        /// <summary>
        /// Copied from args.id on load. It stays 0 for a new mapping or when no arguments are
        /// given.
        /// </summary>
        private int id;

        protected override void OnLoad()
        {
            if (args != null)
            {
                id = args.id;
                Q("#warehouse_id").SetValue(args.warehouseId);
                Q("#virtual_warehouse_id").SetValue(args.VWarehouseId);
                Q("#warehouse_mapping_code").SetValue(args.wmsWarehouseCode);
                Q("#is_disabled").SetValue(args.isDisabled);
            }
        }

        //保存
        [Click("#btn_save")]
        private void OnClickSave(Element e)
        {
            Dictionary<string, object> inputs = this.ToQueryParam("#warehouse_mapping_edit"); //获取编辑内容
            // rec_id is added by hand because the id has no input in the form; 0 stands for a new
            // mapping.
            inputs.Add("rec_id", id);
            object obj = DB.Call("setting.Warehouse.insertOrCreatedWarehouseMapping", inputs);
            EndDialog(1);//关闭窗口
        }
    }
}
