/*
 * Lists the specs assigned to virtual warehouses, filtered by the flat bar. Adding opens the spec
 * select window in multiple mode, which stores the new specs itself. Deleting removes the selected
 * rows after confirmation and reports the count the call returns. Searching by spec number imports
 * a column from Excel and passes it as an extra query argument.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
       View = "setting/strategy/virtual_goods_spec.html",
       Title = "虚拟仓货品",
       Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_VISIBLE,
       Width = 1024,
       Height = 600
     )]
    class VirtualWarehouseSpecWindow : BaseWindow<object>
    {
        public VirtualWarehouseSpecWindow()
        {
            
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // The third argument is null here; the import search fills that slot with the imported
            // column data.
            Q("#spec_list").DbPageBind("setting.strategy.VirtualWarehouse.warehouseSpecQuery", param, null);
        }

        [Click("#btn_add_spec")]
        private void OnClickAdd()
        {
            // Multiple mode with an empty warehouse list. Result 1 means the select window has
            // already saved, so this only reports and refreshes.
            var goodsSpecArgs = new StockGoodsSpecSelectParams()
            {
                Multiple = true,
                WarehouseIdList = new int[0],
            };
            int result = DoModal<VirtualWarehouseSpecSelectWindow, StockGoodsSpecSelectParams>(
                null, goodsSpecArgs);
            if(result == 1)
            {
                Alert("添加成功");
                Q("#spec_list").DbRefresh();
            }
        }

        [Click("#btn_del_spec")]
        private void OnClickDelete()
        {
            Element specList = Q("#spec_list");
            List<int> selectedIdList = specList.SelectedRowsId();
            int rowCount = selectedIdList.Count;
            if (rowCount == 0)
            {
                Alert("请选择要删除的货品");
                return;
            }
            if (!Confirm("确认删除选中的" + rowCount + "条记录?"))
                return;

            // The reported count is the delete call's return value cast to int, not the number of
            // selected rows.
            int deleteRows = (int)DB.Call("setting.strategy.VirtualWarehouse.virtualWarehouseSpecDelete", selectedIdList);
            Alert("删除成功，已删除" + deleteRows + "条记录");
            specList.DbRefresh();
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // This local args hides the window's args field within this method.
            var args = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
            };
            int result = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args);
            if (result == 1)
            {
                var param = this.ToQueryParam(".flat_bar", "[qp]");
                // The search_by_spec_no flag and the imported codes are added to the normal
                // filters; the list is rebound only when the import dialog returns 1.
                param.Add("search_by_spec_no", 1);
                Q("#spec_list").DbPageBind("setting.strategy.VirtualWarehouse.warehouseSpecQuery", param, args.ColumnData);
            }
        }
    }
}
