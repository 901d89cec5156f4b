/*
 * Lists period-delivery goods records and opens the edit window to create or change one. A search
 * reads the [qp] inputs in .flat_bar as query parameters and binds the result to the main list;
 * loading the window runs one search. New opens the editor with no record id, and change passes
 * the checked row's rec id; both refresh the list when the editor returns IDOK. Clicking a row or
 * expanding the bottom tabs loads that record's detail rows or log into the tab picked by name.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_period/goods_period_delivery.html", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Title = "周期送货品", Width = 900, Height = 600)]
    internal class GoodsPeriodDeliveryWindow : BaseWindow<object>
    {
        [Bind("#goods_period_list")]
        private Element goodsList;

        public GoodsPeriodDeliveryWindow() { }

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
            {
                {"#goods_period_detail_list", "goods.GoodsPeriodDelivery.getPeriodDetailList"},
                {"#goods_log", "goods.GoodsLog.getByPeriodGoodsId"},
            });

            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            this.goodsList.DbBind("goods.GoodsPeriodDelivery.query", queryParam);
        }

        /// <summary>
        /// 添加周期送货品
        /// </summary>
        [Click("#btn_new")]
        private void OnClickNew()
        {
            if (this.DoModal<GoodsPeriodDeliveryEditWindow, int>() == IDOK)
                this.goodsList.DbRefresh();
        }

        /// <summary>
        /// 修改周期送货品
        /// </summary>
        [Click("#btn_chg"), DblClickTR("#goods_period_list")]
        private void OnClickChg()
        {
            // The change button and a row double-click both act on the checked row.
            var periodGoodsRow = Q("#goods_period_list > tr:checked");
            if (periodGoodsRow == null)
            {
                Alert("请选择要修改的货品", false, "旺店通ERP旗舰版");
                return;
            }

            var recId = periodGoodsRow.RecId();
            if (this.DoModal<GoodsPeriodDeliveryEditWindow, int>(null, recId) == IDOK)
                this.goodsList.DbRefresh();
        }

        /// <summary>
        /// 绑定底部选项卡
        /// </summary>
        [ClickTR("#goods_period_list"), Expanded("#bottom_tabs")]
        private void OnClickGoodsPeriod()
        {
            var goodsPeriodRow = Q("#goods_period_list > tr:checked");
            // With no checked row, the tabs keep their current content.
            if (goodsPeriodRow == null)
                return;

            var recId = goodsPeriodRow.RecId();
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), recId);
        }

        private void OnBindTab(string name, Element el, int recId)
        {
            // Tab names other than these two are ignored.
            switch (name)
            {
                case "goods_period_detail_list":
                    el.Q("#goods_period_detail_list").DbBind("goods.GoodsPeriodDelivery.getPeriodDetailList", recId);
                    break;

                case "goods_log":
                    el.Q("#goods_log").DbBind("goods.GoodsLog.getByPeriodGoodsId", recId);
                    break;
            }
        }
    }
}
