/*
 * Lists warehouse mappings in a paged list, searching on load and on the search button. Add and
 * edit both open the mapping edit dialog with a WarehouseMappingParams built from a table row. For
 * add this is a blank row, so every field takes its default; for edit it is the selected row. A
 * dialog result of 1 reloads the list.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 仓库映射Tab页面参数
    /// </summary>
    class WarehouseMappingParams
    {
        /// <summary>
        /// 主键
        /// </summary>
        public int id;
        /// <summary>
        /// Filled from the row's warehouse_id data and shown in the edit dialog's warehouse field.
        /// </summary>
        public int warehouseId;
        /// <summary>
        /// 虚拟仓id
        /// </summary>
        public int VWarehouseId;

        /// <summary>
        /// 外部仓储服务仓库编码
        /// </summary>
        public string wmsWarehouseCode;
        /// <summary>
        /// Filled from the row's is_disabled data, and 0 when that data is absent.
        /// </summary>
        public int isDisabled;
    }

    /// <summary>
    /// 仓库映射
    /// </summary>
    [Window(View = "setting/warehouse/warehouse_mapping.html", Title = "仓库映射", Width = 800, Height = 500)]
    class VirtualWarehouseMappingWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }


        //查询参数
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            Q("#warehouse_mapping_list").DbPageBind("setting.Warehouse.queryWarehouseMapping", param);
        }

        [Click("#btn_edit,#btn_add")]
        private void OnClickEdit(Element e)
        {
            string clickBtnId = e.Attr("id");
            // A fresh row has no data, so for add every GetData call below falls back to its
            // default: 0 for the ids and the flag, and an empty string for the code. The edit
            // dialog then sends id 0 as rec_id.
            Element el = new Element("tr");
            if ("btn_add".Equals(clickBtnId))
            {
                //新增
                el = new Element("tr");
            }
            else if ("btn_edit".Equals(clickBtnId))
            {
                //编辑
                el = Q("#warehouse_mapping_list").SelectedRow();
                // Edit needs a selected row; without one the dialog is not opened.
                if (null == el)
                {
                    Alert("未选择行！");
                    return;
                }
            }
            //编辑窗口初始化入参
            WarehouseMappingParams initInfo = new WarehouseMappingParams
            {
                id = el.GetData("rec_id", 0).ToInteger(),
                warehouseId = el.GetData("warehouse_id", 0).ToInteger(),
                VWarehouseId = el.GetData("virtual_warehouse_id", 0).ToInteger(),
                wmsWarehouseCode = el.GetData("warehouse_mapping_code", string.Empty).ToString(),
                isDisabled = el.GetData("is_disabled", 0).ToInteger()
            };
            //弹出编辑窗口
            int result = DoModal<WarehouseMappintEditWindow, WarehouseMappingParams>(null, initInfo);
            //刷新
            if (result == 1)
            {
                Q("#warehouse_mapping_list").DbRefresh();
            }
        }

        [Click("#ceshi")]
        private void ceshi(Element e)
        {
        }
    }
}
