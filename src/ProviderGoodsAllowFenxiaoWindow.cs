/*
 * Opens a read-only dialog that binds its result list as soon as it loads. It passes the whole
 * item id list it was opened with as the single query argument.
 */
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [WindowAttribute(View = "fenxiao/provider/goods/provider_goods_allow_fenxiao.html",
    Title = "查看商品对应的分销商品策略限定",
    Style = Style.WS_DLGFRAME,
    Width = 1180, Height = 600)]
    class ProviderGoodsAllowFenxiaoWindow : BaseWindow<List<long>>
    {
        protected override void OnLoad()
        {
            //查询策略限定结果
            OnClickSearch();
        }

        private void OnClickSearch()
        {
            Element resultList=Q("#provider_goods_rule_result_list");
            resultList.DbBind("fenxiao.goods.InProviderGoods.queryProviderGoodsAllow",new object[]{args});
        }
    }
}
