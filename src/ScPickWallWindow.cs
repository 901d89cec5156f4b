/*
 * Lists sorting walls and the baskets of the selected wall. Adding opens the edit dialog with -1,
 * changing opens it with the checked wall's id, and either way the wall list is refreshed only
 * when the dialog returns 1. Clicking a wall row pages its baskets using the filter bar plus
 * wall_id.
 */
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control {
    [Window(View = "stock/sc/sc_pick_wall.html", Style = Style.WS_OVERLAPPED, Title ="档口分拣墙管理", Width = 900, Height = 600)]
    public class ScPickWallWindow : BaseWindow<object> {
        public ScPickWallWindow() { }
        protected override void OnLoad(){
            this.BindAttach(new System.Collections.Generic.Dictionary<string, string>(){
                { "#sc_pick_basket_list", "wms.sc.StockoutScPickBasket.query" }
            });
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }
        [Click("#btn_search")]
        void OnClickSearch() {
            var queryParam = this.ToQueryParam(".flat_bar");
            Q("#sc_pick_wall_list").DbPageBind("wms.sc.StockoutScPickWall.query", queryParam);
        }

        [Click("#btn_add_wall")]
        void OnClickNew() {
            var type = this.DoModal<ScPickWallEditWindow, int>(null, -1);
            if(type == 1) {
                Q("#sc_pick_wall_list").DbRefresh();
            }

        }
        [Click("#btn_chg_wall")]
        void OnClickUpdate() {
            var currRow = Q("#sc_pick_wall_list > tr:checked");
            // Without a checked row nothing happens; a wall whose status data is above 0 is
            // refused before the dialog opens.
            if(currRow == null) {return;}
            var rec_id = currRow.RecId();
            if(currRow.GetData("status", 0)> 0) {
                throw new AlertException("分拣墙使用中，不能进行修改");
            }
            var type = this.DoModal<ScPickWallEditWindow, int>(null, rec_id);
            if(type == 1) {
                Q("#sc_pick_wall_list").DbRefresh();
            }
        }

        [ClickTR("#sc_pick_wall_list > tr:not(.header)")]
        void OnClickOrderList() {
            var currRow = Q("#sc_pick_wall_list > tr:checked");
            if (currRow == null) {return;}

            var wallId = currRow.RecId();
            var queryParam = this.ToQueryParam(".flat_bar");
            // wall_id is added on top of the filter bar fields, so the basket list is limited to
            // the clicked wall.
            queryParam["wall_id"] = wallId;
            Q("#sc_pick_basket_list").DbPageBind("wms.sc.StockoutScPickBasket.query", queryParam);
        }
    }
}
