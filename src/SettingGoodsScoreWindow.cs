/*
 * Lists goods specs with their performance scores and lets several be scored at once. OnLoad
 * attaches the list to the goods-score query, a search reloads it page by page with the filter
 * bar's values, and a double-click or the menu opens GoodsSpecScoreWindow for the checked specs.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
     View = "setting/strategy/performance/setting_goods_score.html",
     Title = "货品积分设置",
     Width = 950, Height = 600)]
    class SettingGoodsScoreWindow : BaseWindow<int>
    {
        public SettingGoodsScoreWindow() : base()
        {
        }
        protected override void OnLoad()
        {
            Q("#goods_score_list").Xcall("attach", "setting.strategy.PerformanceStrategy.queryGoodsScoreList");
        }


        [Click("#btn_search")]
        void OnClickSearch()
        {

            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_score_list").DbPageBind("setting.strategy.PerformanceStrategy.queryGoodsScoreList", queryParams);
        }


        [DblClickTR("#goods_score_list")]
        [Command("#mnu_set_score")]
        void OnSetScore() {
            Element goodsList = Q("#goods_score_list");
            List<int> selectRowIds = goodsList.SelectedRowsId();
            if(selectRowIds.Count == 0)
            {
                Alert("请选择规格");
                return;
            }
            // With no checked spec, the dialog is not opened; the list is refreshed only when the
            // score dialog returns IDOK.
            if(DoModal<GoodsSpecScoreWindow, List<int>>(null, selectRowIds) == IDOK)
            {
                goodsList.DbRefresh();
            }


        }
    }
}
