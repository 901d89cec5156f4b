/*
 * Lists goods records with a paged search and opens GoodsDrpEditWindow to create or change one,
 * refreshing the list whenever that dialog returns IDOK. Selecting a row or expanding the bottom
 * tabs binds the open tab, through BindTab and OnBindTab, to the selected record's details or log.
 * A delete action and two import actions also work on the list and reload it afterwards.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_drp/goods_drp.html", Style = Style.WS_DLGFRAME, Title = "混色货品", Width = 900, Height = 600)]
    class GoodsDrpWindow : BaseWindow<object>
    {
        [Bind("#goods_drp_list")]
        private Element goodsList;

        protected override void OnLoad()
        {
            // Maps each tab's list to its query method. OnBindTab uses the same method names when
            // it binds a tab to a record id.
            this.BindAttach(new Dictionary<string, string>()
            {
                { "#goods_drp_detail_list","goods.GoodsDrp.getDrpDetail" },
                { "#goods_log","goods.GoodsLog.getByDrpId" },

            });
            OnClickSearch();
        }

        /// <summary>
        /// 搜索混色商品列表
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query parameters are taken from the elements marked qp inside .flat_bar.
            this.goodsList.DbPageBind("goods.GoodsDrp.query", this.ToQueryParam(".flat_bar", "[qp]"));
        }

        /// <summary>
        /// 新建混色商品
        /// </summary>
        [Click("#btn_new")]
        private void OnClickNew()
        {
            // An argument of 0 opens the edit dialog in insert mode.
            if (DoModal<GoodsDrpEditWindow, int>(null, 0) == IDOK)
            {
                this.goodsList.DbRefresh();
            }
        }

        /// <summary>
        /// 修改混色商品
        /// </summary>
        [Click("#btn_chg")]
        [DblClickTR("#goods_drp_list")]
        [Command("#mnu_chg")]
        private void OnClickChg()
        {
            var tr = Q("#goods_drp_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要修改的混色商品");
                return;
            }
            // Passing the row's rec id makes the edit dialog load that record and later update it.
            if (DoModal<GoodsDrpEditWindow, int>(null, tr.RecId()) == IDOK)
            {
                this.goodsList.DbRefresh();
            }
        }

        /// <summary>
        /// 删除混色商品
        /// </summary>
        [Click("#btn_del_drp")]
        [Command("#mnu_del")]
        private void OnDelBarcode()
        {
            var tr = Q("#goods_drp_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的混色商品");
                return;
            }
            if (!Confirm("确定要删除此条混色商品吗？"))
            {
                return;
            }
            int drpId = tr.RecId();
            // A row with id 0 has no saved record, so the handler returns after the confirmation
            // without calling the server.
            if (drpId == 0)
            {
                return;
            }
            // The delete call takes a list of ids, and here the list holds exactly one.
            DB.Call("goods.GoodsDrp.delete", new List<int>() { drpId });
            Q("#goods_drp_list").DbRefresh();
        }

        /// <summary>
        /// 导入混色商品
        /// </summary>
        [Click("[import_code='goods_drp_new'] button")]
        private void OnImportNew()
        {
            var result = Q("[import_code=goods_drp_new]").Xcall("import", 0);
            // The import result is passed to ShowException, and the list reloads in every case.
            ShowException(result);
            Q("#goods_drp_list").DbRefresh();
        }

        /// <summary>
        /// 导入混色商品规格
        /// </summary>
        [Click("[import_code='goods_drp_update'] button")]
        private void OnImportUpdate()
        {
            var result = Q("[import_code=goods_drp_update]").Xcall("import", 0);
            // A dictionary result is treated as a failure carrying an error entry. That entry is
            // shown and the list is not reloaded.
            if (result is Dictionary<string, object>)
            {
                Alert((string)((Dictionary<string, object>)result)["error"]);
                return;
            }
            Q("#goods_drp_list").DbRefresh();
        }

        /// <summary>
        /// 获取混色商品明细
        /// </summary>
        [ClickTR("#goods_drp_list")]
        [Expanded("#bottom_tabs")]
        private void OnClickGoodsDrp()
        {
            var row = Q("#goods_drp_list > tr:checked");
            if (row == null)
            {
                return;
            }
            int recId = row.RecId();
            // BindTab calls OnBindTab for the tab and passes recId through to it.
            this.BindTab("#bottom_tabs", OnBindTab, recId);
        }

        private void OnBindTab(string name, Element el, int recId)
        {
            // Tab names other than the two lists are ignored.
            switch (name)
            {
                case "goods_drp_detail_list":
                    el.Q("#goods_drp_detail_list").DbBind("goods.GoodsDrp.getDrpDetail", recId);
                    break;
                case "goods_log":
                    el.Q("#goods_log").DbBind("goods.GoodsLog.getByDrpId", recId);
                    break;
                default:
                    break;
            }
        }
    }
}
