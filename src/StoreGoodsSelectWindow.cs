/*
 * Picks platform goods for a store, using a paged list of candidates and a selection list built by
 * copying rows from it. Double-click or the menu copies the checked candidates, and the selection
 * can be cleared or pruned. Saving writes the goods ids into the caller's StoreGoodsSelectParam
 * before closing with 1.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System.Collections.Generic;
    using LorreZo.Model;
    using LorreZo.Service;
    using CommonUtil;

    class StoreGoodsSelectParam
    {
        public int StoreId;
        public int ShopId;

        /// <summary>
        /// Filled only by a save; the caller reads it after IDOK.
        /// </summary>
        public List<string> GoodsIds;
    }

    [Window(View = "setting/outer_code/store_goods_list.html", Title = "选择平台货品", Width = 1000, Height = 600)]
    class StoreGoodsSelectWindow : BaseWindow<StoreGoodsSelectParam>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");

            // The filters, store id and shop id go to the query together as one argument array.
            var conds = new object[] { param, args.StoreId, args.ShopId };

            Q("#store_goods_list").DbPageBind("setting.OuterCodeMap.queryApiGoods", conds);
        }

        /// <summary>
        /// 1、将选择的平台货品表中的行数据，加到此次要保存的货品表中，如果已经存在，则在那行添加选择框。不存在则新增。
        /// </summary>
        [DblClickTR("#store_goods_list")]
        [Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            if (Q("#store_goods_list > tr:checked") == null)
                return;

            var selectGoodsList = Q("#goods_select_list");//选择列表
            // Clearing the checks first leaves checked only the rows touched by this copy.
            selectGoodsList.UnselectAll();// 先不选中

            var tempTr = Q("#goods_temp > tr");//临时区域
            Element lastGoods = null;
            ForEach(element => {
                //选择行的货品ID
                var goodsId = element.GetData("goods_id", string.Empty);
                //去选择列表中找到选择行数据
                var existGoodsTr = selectGoodsList.Q(string.Format("tr[data-goods_id={0}]", goodsId));
                // A goods id already in the selection is rechecked instead of copied, so no goods
                // is listed twice.
                if (existGoodsTr != null)
                {
                    //如果已经选择了，则选中该行
                    existGoodsTr.SetState(ElementState.STATE_CHECKED, 0, true);

                    lastGoods = existGoodsTr;

                }
                else
                {
                    var inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    //如果没选择过，克隆该行后插入选择列表中
                    var cloneTr = tempTr.Clone().AppendTo(selectGoodsList, true).Bind(inputs).SetData("goods_id", goodsId, true);
                    cloneTr.SetState(ElementState.STATE_CHECKED, 0, true);

                    lastGoods = cloneTr;
                }

            }, "#store_goods_list > tr:checked");
            // The view scrolls to the last row handled.
            if(lastGoods != null)
                 lastGoods.ScrollToView(false,false);
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            Q("#goods_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#goods_select_list")]
        private void OnClickDelete()
        {
            var selected = Q("#goods_select_list > tr:checked");
            if (selected == null)
            {
                Alert("请选择要删除的记录", false, "星云ERP旗舰版");
                return;
            }

            // All checked rows are destroyed, not only the one found above.
            var elements = Q("#goods_select_list").A(":root > tr:checked");
            elements.ForEach(e =>
                {
                    e.Destroy();
                });
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var dataCount = Q("#goods_select_list").ChildrenCount;
            // The count includes the header row that the save loop skips, so one child means
            // nothing is selected.
            if (dataCount <= 1)
            {
                Alert("请选择货品", false, "星云ERP旗舰版");
                return;
            }
            List<string> goodsIds = new List<string>();
            ForEach(element =>
                {
                    goodsIds.Add(element.GetData("goods_id", string.Empty));
                }, "#goods_select_list>tr:not(.header)");

            args.GoodsIds = goodsIds;
            EndDialog(1);
        }
    }
}
