/*
 * Lets the user pick API goods specs for a live session, limited to the shop passed in args.
 * OnLoad locks the shop filter to args.shopId and runs the search, which pages
 * "goods.ApiGoods.query" into the result list. Double-click or the select command copies checked
 * result rows into the selection list, skipping rec_ids already there. Save hands the selected
 * rec_ids back through args.ApiSpecIds.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using System.Web;
using LorreZo.Model;
using fastJSON;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 商品显示、选择弹窗
    /// </summary>
    [Window(View = "setting/strategy/anchor_performance/studio_api_goods_spec_list.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX, Title = "直播场次选择商品", Width = 950, Height = 600)]
    internal class StudioApiGoodsSpecSelectWindow : BaseWindow<StudioApiGoodsSpecSelectParam>
    {
        protected override void OnLoad()
        {
            // 默认选中传递过来的直播间所属店铺
            if (this.args.shopId == 0)
            {
                this.Alert("请先选择一个直播店铺");
                this.EndDialog(1);
                return;
            }
            this.Q("#one_shop").SetValue(this.args.shopId);
            // Disabled so later searches cannot leave the passed-in shop.
            this.Q("#one_shop").SetState(ElementState.STATE_DISABLED);
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
            this.EndDialog(1);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query parameters come from the [qp] controls inside .flat_bar, including the locked
            // shop.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#api_goods_spec_list").DbPageBind("goods.ApiGoods.query", param, null, null, null, null);
        }

        [DblClickTR("#api_goods_spec_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            if (this.Q("#api_goods_spec_list > tr:checked") == null)
            {
                // 一个都没有选择
                return;
            }

            var selectGoodsList = this.Q("#api_goods_select_list");
            // Clears the previous selection so that only rows touched by this action end up
            // checked.
            selectGoodsList.UnselectAll();
            var tempTr = this.Q("#goods_temp > tr");
            Element lastGoods = null;
            this.ForEach(element =>
            {
                int rec_id = element.GetData("rec_id",0);
                // A rec_id already in the selection list is re-checked instead of being added
                // twice.
                Element ck = selectGoodsList.Q(string.Format("tr[data-rec_id={0}]", rec_id));
                if (ck != null)
                {
                    ck.SetState(ElementState.STATE_CHECKED);
                    lastGoods = ck;
                    return;
                }
                // Only fields not marked not_update or not_insert are copied into the new
                // selection row.
                var input = element.Inputs("[field]:not([not_update]):not([not_insert])");
                Element tr = tempTr.Clone().AppendTo(selectGoodsList);
                // The rec_id is kept as row data because both the duplicate check and save read it
                // from there.
                tr.SetData("rec_id", element.RecId());
                tr.Bind(input).SetState(ElementState.STATE_CHECKED);
                lastGoods = tr;
            }, "#api_goods_spec_list > tr:checked");

            if (lastGoods != null)
            {
                // Scrolls to the last row added or re-checked so the user sees the result.
                lastGoods.ScrollToView();
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            this.Q("#api_goods_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#api_goods_select_list")]
        private void OnClickDelete()
        {
            var tr = this.Q("#api_goods_select_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择要删除的记录");
                return;
            }
            // Destroys every checked row, not only the first one found by the check above.
            this.Q("#api_goods_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            int count = this.Q("#api_goods_select_list").ChildrenCount;

            List<string> ApiSpecIds = new List<string>();


            this.ForEach(element =>
            {
                var rec_id = element.GetData("rec_id", string.Empty);
                // Rows without rec_id data are left out; the header row is excluded by the
                // selector.
                if(!rec_id.Equals(string.Empty))
                {
                    ApiSpecIds.Add(rec_id);
                }
            }, "#api_goods_select_list>tr:not(.header)");

            // The caller reads the chosen ids from args after the dialog ends.
            this.args.ApiSpecIds = ApiSpecIds;

            this.EndDialog(1);
        }

    }
}
