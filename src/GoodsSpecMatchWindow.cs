/*
 * Lets the user pick a goods spec from a paged search and returns it through the
 * ApiGoodsMatchParams passed in. With match set, it shows the platform goods' image and details,
 * and on the chosen row links that spec to the platform goods after a confirmation. Without match,
 * the left pane is hidden and the search starts from the given goods name. Either way the chosen
 * spec's id, names and numbers are written into args before closing with 1.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/goods_spec_match.html", Title = "指定单品", Style = Style.WS_DLGFRAME, Width = 1400, Height = 600)]
    class GoodsSpecMatchWindow : BaseWindow<ApiGoodsMatchParams>
    {
        protected override void OnLoad()
        {
            if (args.match)
            {
                string url = args.url;
                // An empty url passes a single space instead, after which the picture's
                // original_image attribute and value are set to empty.
                ImageService.SetElement(Q("[field='pic_url']>picture"), url.Length > 0 ? url : " ", false);
                if (url.Length <= 0)
                {
                    Element imgElement = Q("[field='pic_url']>picture");
                    imgElement.SetAttr("original_image", string.Empty);
                    imgElement.SetValue(string.Empty);
                }
                LoadApiGoodsInfo(args.apiGoodsId);
            }
            else
            {
                Q(".left").SetStyleAttr("display", "none");
                Q(".right").SetStyleAttr("width", "100%");
                Q("edit[qp=goods_name]").SetValue(args.goodsName);
            }
            
            OnClickSearch();
        }

        private void LoadApiGoodsInfo(long apiGoodsId)
        {
            if (apiGoodsId <= 0)
            {
                Alert("请选择要指定的平台货品");
                EndDialog(7);
            }
            Q("#api_goods_detail").DbBind("goods.ApiGoods.getApiGoodsInfo", apiGoodsId);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query values come from the [qp] elements under .flat_bar, so the goods name set in
            // OnLoad applies to the first search.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", param);
        }

        [DblClickTR("#goods_list")]
        private void OnDbClickGoodsList()
        {
            Element tr = Q("#goods_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            int goodsType = tr.GetData("goods_type", 0);
            // Rows with goods_type 9 are rejected with an AlertException and the dialog stays
            // open.
            if (goodsType == 9)
            {
                throw new AlertException("不可选择周期送商品");
            }
            else
            {
                if (args.match)
                {
                    if (!Confirm("本次关联操作为永久绑定货品关系，确定执行？"))
                    {
                        return;
                    }
                    List<long> list = new List<long>();
                    list.Add(args.apiGoodsId);
                    // Links the chosen spec row's id to the one platform goods id, passed as a
                    // one-item list.
                    DB.Call("goods.ApiGoods.manualMatch", GoodsType.SPEC, tr.RecId(), list);
                }
                // The caller reads these args fields after the dialog ends with 1.
                args.specName = tr.Field("spec_name").StringValue;
                args.specNo = tr.Field("spec_no").StringValue;
                args.goodsName = tr.Field("goods_name").StringValue;
                args.goodsNo = tr.Field("goods_no").StringValue;
                args.targetId = tr.RecId();
                EndDialog(1);
            }
            
        }
    }
}
