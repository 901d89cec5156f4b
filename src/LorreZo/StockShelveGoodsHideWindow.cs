/*
 * Lists goods flagged as problem items in replenishment, paged and filtered by the toolbar inputs,
 * and lets the user mark selected goods for supply again. The sales_stock_supply_goods_by_zone
 * setting is read once at load and chooses between the by-zone query and the plain query. OnLoad
 * attaches the chosen query and OnClickSearch pages with it, so both branches must name the same
 * query. A warehouse change reruns the search.
 */
using Htmlayout;
using LorreZo.Model;

namespace LorreZo
{
    namespace Control
    {
        [Window(Title = "补货问题货品",
            View = "stock/move/stock_shelve_goods_hide.html", Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_CAPTION,
            Width = 960, Height = 640)]

        public class StockShelveGoodsHideWindow : BaseWindow<object>
        {
            bool supplyGoodsByZone;

            protected override void OnLoad()
            {
                supplyGoodsByZone = DB.Cfg.Get("sales_stock_supply_goods_by_zone", false);
                
                if (supplyGoodsByZone)
                {
                    Q("#goods_list").Xcall("attach", "wms.StockShelve.hideGoodsQueryByZone");
                }
                else
                {
                    Q("#goods_list").Xcall("attach", "wms.StockShelve.hideGoodsQuery");
                }

                OnClickSearch();
            }

            [SelectChanged("[qp=warehouse_id]")]
            void OnWarehouseChange()
            {
                OnClickSearch();
            }

            [Click("#btn_search")]
            void OnClickSearch()
            {
                // Collects the [qp] inputs inside .flat_bar as query parameters, warehouse_id
                // included.
                var param = this.ToQueryParam(".flat_bar", "[qp]");
                if (supplyGoodsByZone)
                {
                    Q("#goods_list").DbPageBind("wms.StockShelve.hideGoodsQueryByZone", param);
                }
                else
                {
                    Q("#goods_list").DbPageBind("wms.StockShelve.hideGoodsQuery", param);
                }
            }

            /// <summary>
            /// 标记为需要补货
            /// </summary>
            [Command("#mnu_mark_need_supply")]
            void OnMarkNeedSupply()
            {
                // Sends the ids of the selected rows to releaseGoods, then refreshes the list so
                // it shows the server's new state.
                var goods = Q("#goods_list").SelectedRowsId(false);
                DB.Call("wms.StockShelve.releaseGoods", goods);

                Q("#goods_list").DbRefresh();
            }
        }
    }
}
