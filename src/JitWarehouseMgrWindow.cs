/*
 * Child window that lists warehouses filtered by the search bar. It opens the edit dialog with 0
 * for a new warehouse or with the checked row's id, and refreshes the list only when the dialog
 * returns 1.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_warehouse_mgr.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "唯品仓库管理", Width = 900, Height = 600)]
    class JitWarehouseMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Running the search on load fills the list as soon as the window opens.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var search = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#warehouse_list").DbBind("sales.jit.JitWarehouse.warehouseQuery", search);
        }

        [Click("#btn_new")]
        void OnClickNewWarehouse()
        {
            var res = DoModal<JitWarehouseEditWindow, int>(null, 0);
            if (res == 1)
            {
                Q("#warehouse_list").DbRefresh();
            }
        }

        [Click("#btn_chg")]
        [DblClickTR("#warehouse_list")]
        void OnClickChgWarehouse()
        {
            var tr = Q("#warehouse_list > tr:checked");
            // With no checked row, the user is alerted and no dialog opens.
            if (tr == null)
            {
                Alert("选择的仓库无效,请重新选择!");
                return;
            }
            var res = DoModal<JitWarehouseEditWindow, int>(null, tr.RecId());
            if (res == 1)
            {
                Q("#warehouse_list").DbRefresh();
            }
        }
    }
}
