/*
 * Queries available stock per goods row and shows the reserve details of the clicked row in a
 * bottom tab. Search binds the main list from the toolbar's [qp] fields. A row click reads the
 * warehouse, spec, defect and type from the row and passes them through BindTab to OnBindTab.
 * Refresh recomputes the selected rows and then reloads the list.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System.Collections.Generic;
    using CommonUtil;
    using LorreZo.Model;

    /** 可用库存窗口 */
    [Window(View = "stock/stock_query/stock_available.html", Title = "可用库存",
            Width = 1024, Height = 768, Style = Style.WS_MINIMIZEBOX)]
    internal class StockAvailableWindow : BaseWindow<object>
    {
        override protected void OnLoad()
        {
            // This ties the reserve list to its query. OnBindTab supplies the arguments when a row
            // is chosen.
            this.BindAttach(new Dictionary<string, string> {
                     { "#reserve_list", "wms.StockSpec.queryAvailableReserve" },
             });
            OnClickSearch();
        }

        override protected void OnUnload()
        {
        }

        /* 仓库改变 */
        [SelectChanged("#warehouse_list")]
        void OnWarehouseChange()
        {
            // Changing the warehouse reruns the search at once, without waiting for the search
            // button.
            OnClickSearch();
        }

        /* 点击商品 */
        [ClickTR("#all_goods_list")]
        void OnClickGoodsList()
        {
            var tr = Q("#all_goods_list>tr:checked");
            // Nothing happens without a checked row, so a click that leaves no row checked leaves
            // the tabs as they were.
            if (tr == null)
            {
                return;
            }
            // Missing row data falls back to 0 and is still passed on to the query.
            int warehouseId = tr.GetData("warehouse_id", 0);
            int specId = tr.GetData("spec_id", 0);
            int defect = tr.GetData("defect", 0);
            int type = tr.GetData("type", 0);
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId(),
                warehouseId, specId, defect, type);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Expanding a tab rebinds it for the current row, so a tab opened after the click
            // still shows that row's data.
            OnClickGoodsList();
        }

        /* 查看明细窗体绑定 */
        void OnBindTab(string name, Element el, int recId, int warehouseId, int specId, int defect, int type)
        {
            switch (name)
            {
                // Only the reserve tab is bound; any other tab name leaves its element unchanged.
                case "reserve_list":
                    el.Q("#reserve_list").DbPageBind("wms.StockSpec.queryAvailableReserve", warehouseId, specId, defect, type);
                    break;
            }
        }

        /* 查询商品 */
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qps = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("wms.StockSpec.queryAvailable", qps);
        }

        /* 刷新选中行 */
        [Click("#btn_refresh")]
        void OnClickRefresh()
        {
            var specIds = Q("#all_goods_list").SelectedRowsId();
            // With no row selected the user is warned and no database call is made.
            if (specIds.Count == 0)
            {
                Alert("请选择需要刷新的可用库存");
                return;
            }
            // The refresh call runs inside the DB.Protect scope, which is disposed before the list
            // reloads.
            using (DB.Protect(true, 180000))
            {
                DB.Call("wms.StockSpec.refreshAvailable", specIds);
            }
            // The list reloads after the refresh so the updated available quantities show.
            Q("#all_goods_list").DbRefresh();
        }
    }
}
