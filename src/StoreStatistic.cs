/*
 * Four goods sales analysis windows share one pattern: preset a date range from the first day of
 * the current month to today, check the numeric filter inputs, collect every [qp] element under
 * .flat_bar into a parameter dictionary, and page-bind one server query into #goods_list. Three of
 * the windows run the search as soon as they load. The spec unmarketable window waits for a click
 * and also switches between a shop query and a warehouse query.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.WindowAttribute(Title = "货品畅销分析",
        View = "statistic/sta_goods/sta_goods_marketable.html",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 900, Height = 700
    )]
    class StaGoodsMarketableWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            DateTime now = DateTime.Now;
            // AddDays(1 - Day) moves back to day 1 of the month; on day 17 it adds -16. Both dates
            // are passed as yyyy-MM-dd strings.
            string first_day = now.AddDays(1 - now.Day).ToString("yyyy-MM-dd");
            string now_day = DateTime.Now.ToString("yyyy-MM-dd");
            this["#start_date"].SetValue(first_day).SetAttr("defval", first_day);
            this["#end_date"].SetValue(now_day).SetAttr("defval", now_day);
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // The selector matches only when #sell_count carries the invalid attribute, so the
            // search stops with an alert while that input holds an invalid number.
            Element cencel = this["#sell_count[invalid]"];
            if (cencel != null)
            {
                Alert("录入数字不是有效数字");
                return;
            }
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // The paged bind runs inside a 60000 ms DB.Protect scope.
            using (LorreZo.Model.DB.Protect(true, 60 * 1000))
            {
                this["#goods_list"].DbPageBind("statistic.GoodsStatistic.goodsMarketableQuery", param);
            }
            return;
        }
    }

    [Htmlayout.WindowAttribute(Title = "货品滞销分析",
        View = "statistic/sta_goods/sta_goods_unmarketable.html",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 900, Height = 700
    )]
    class StaGoodsUnmarketableWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            DateTime now = DateTime.Now;
            DateTime first_day = now.AddDays(1 - now.Day);
            // Here the date inputs receive DateTime values rather than formatted strings, and this
            // window's search runs without a DB.Protect scope.
            this["#start_date"].SetValue(first_day).SetAttr("defval", first_day);
            this["#end_date"].SetValue(now).SetAttr("defval", now);
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // Both the sell count and the stock count inputs are checked; either one flagged
            // invalid blocks the search.
            Element cencel = this["#sell_count[invalid],#stock_count[invalid]"];
            if (cencel != null)
            {
                Alert("录入数字不是有效数字");
                return;
            }
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            this["#goods_list"].DbPageBind("statistic.GoodsStatistic.goodsUnmarketableQuery", param);
        }
    }

    [Htmlayout.WindowAttribute(Title = "单品畅销分析",
        View = "statistic/sta_goods/sta_spec_marketable.html",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 900, Height = 700
    )]
    class StaSpecMarketableWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            DateTime now = DateTime.Now;
            DateTime first_day = now.AddDays(1 - now.Day);
            this["#start_date"].SetValue(first_day).SetAttr("defval", first_day);
            this["#end_date"].SetValue(now).SetAttr("defval", now);
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            Element cencel = this["#sell_count[invalid]"];
            if (cencel != null)
            {
                Alert("录入数字不是有效数字");
                return;
            }
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            this["#goods_list"].DbPageBind("statistic.GoodsStatistic.specMarketableQuery", param);
        }
    }

    [Htmlayout.WindowAttribute(Title = "单品滞销分析",
        View = "statistic/sta_goods/sta_spec_unmarketable.html",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 900, Height = 700
    )]
    class StaSpecUnmarketableWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Unlike the other windows, loading only presets the dates; no search runs until
        /// #btn_search is clicked.
        /// </summary>
        protected override void OnLoad()
        {
            DateTime now = DateTime.Now;
            string first_day = now.AddDays(1 - now.Day).ToString("yyyy-MM-dd");
            string now_day = DateTime.Now.ToString("yyyy-MM-dd");
            this["#start_date"].SetValue(first_day).SetAttr("defval", first_day);
            this["#end_date"].SetValue(now_day).SetAttr("defval", now_day);
        }

        /// <summary>
        /// Type 1 shows the shop list and hides the warehouse list through the deleted attribute;
        /// any other value does the reverse, matching the query chosen in OnClickSearch.
        /// </summary>
        [Htmlayout.SelectChanged("#sta_type")]
        private void OnSelectChange()
        {
            int staType = this["#sta_type"].IntegerValue;
            if (staType == 1)
            {
                this["#shop_list"].RemoveAttr("deleted");
                this["#warehouse_list"].SetAttr("deleted", string.Empty);
            }
            else
            {
                this["#shop_list"].SetAttr("deleted", string.Empty);
                this["#warehouse_list"].RemoveAttr("deleted");
            }
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            Element cencel = this["#sell_count[invalid],#stock_count[invalid]"];
            if (cencel != null)
            {
                Alert("录入数字不是有效数字");
                return;
            }

            // The same type value decides the query: 1 binds specUnmarketableQuery, anything else
            // binds the by-warehouse variant, both inside a 60000 ms DB.Protect scope.
            int staType = this["#sta_type"].IntegerValue;
            using (LorreZo.Model.DB.Protect(true, 60 * 1000))
            {
                Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
                if (staType == 1)
                {
                    this["#goods_list"].DbPageBind("statistic.GoodsStatistic.specUnmarketableQuery", param);
                }
                else
                {
                    this["#goods_list"].DbPageBind("statistic.GoodsStatistic.specUnmarketableQueryByWarehouse", param);
                }
            }
        }
    }
}
