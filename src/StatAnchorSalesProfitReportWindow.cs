/*
 * Profit report window that shows one of three summary tables, chosen by goodsType 1, 2 or 3.
 * OnLoad fills in today's time range, shows the last statistics refresh time, restores the saved
 * mode and lays out the page through ChooseTable and ChooseAnchorType. Picking a mode saves it in
 * local config, redoes the layout and reruns OnClickSearch, which binds only the table that
 * matches goodsType. The commission button reruns the anchor statistics for the chosen date
 * through a DB call.
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "直播利润报表", View = "statistic/stat_anchor/anchor_profit_report.html", Style = Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StatAnchorSalesProfitReportWindow : BaseWindow<object>
    {
        private int goodsType = 1;
        protected override void OnLoad()
        {
            // The default range covers the whole current day from Session.Now, from 00:00:00
            // through 23:59:59, and the same strings are also stored in the defval attribute.
            var now = Session.Now;
            // 直播利润统计时间
            string sStart = now.ToString("yyyy-MM-dd");
            sStart += " 00:00:00";
            string sEnd = now.ToString("yyyy-MM-dd") ;
            sEnd += " 23:59:59";
            Q("#anchor_start_date").SetValue(sStart).SetAttr("defval", sStart);
            Q("#anchor_end_date").SetValue(sEnd).SetAttr("defval", sEnd);

            //刷新统计 时间
            DateTime time = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_statsales_per_anchor_date", 0));
            // The stored refresh timestamp (0 when never set) is converted by ModelUtils and shown
            // to the second.
            Q("#span_time").SetValue(time.ToString("yyyy-MM-dd HH:mm:ss"));

            // The mode is kept in local config (LDB), while the other settings here come from
            // DB.Cfg; it defaults to 1 when nothing was saved.
            goodsType = LDB.Cfg.Get("statSales_anchor_sales_query_type_config", 1);
            // The query button shows the text of the option whose mode attribute equals goodsType;
            // ChooseTable then overwrites that text for modes 1 to 3.
            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]",goodsType)).GetText());
            ChooseTable();
            ChooseAnchorType();
        }

        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e)
        {
            // A missing mode attribute yields 0, which matches no case in ChooseTable or
            // OnClickSearch, so nothing is laid out or bound.
            goodsType = e.AttrInt("mode", 0);
            LDB.Cfg["statSales_anchor_sales_query_type_config"] = goodsType;
            ChooseTable();
            OnClickSearch();
        }

        /// <summary>
        /// 按主播数量切换主播下拉框或主播选择器
        /// </summary>
        private void ChooseAnchorType()
        {
            var anchorCount = DB.Call("setting.strategy.anchor.Anchor.getAnchorCount", 0);
            long limitNumber = DB.Cfg.Get("anchor_count_limit", 10000);

            // With fewer anchors than the limit (config, default 10000) the dropdown is used; at
            // or above it the selector replaces it, e.g. exactly 10000 anchors with the default
            // limit switch to the selector.
            if (anchorCount.ToLong() < limitNumber)
            {
                Q("#anchor_dropdown").RemoveAttr("deleted");
                Q("#anchor_selector").SetAttr("deleted", string.Empty);
            }
            else
            {
                Q("#anchor_selector").RemoveAttr("deleted");
                Q("#anchor_dropdown").SetAttr("deleted", string.Empty);
            }
        }

        private void ChooseTable()
        {
            Element sellQueryType = Q("#btn_query_type");
            // Each case sets exactly one no_table flag on body and clears the other two, shows the
            // filters that apply to that summary, marks the rest deleted and copies the mode into
            // body's mode attribute. Any other value changes nothing.
            switch (this.goodsType)
            {
                case 1:
                    Q("body").SetAttr("no_table", string.Empty);
                    Q("body").RemoveAttr("no_table2");
                    Q("body").RemoveAttr("no_table3");
                    Q("#studio_name").RemoveAttr("deleted");
                    Q("#shop_list").RemoveAttr("deleted");
                    Q("#anchor_list").RemoveAttr("deleted");
                    Q("#platform_anchor_id").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");
                    sellQueryType.SetText("按场次汇总");
                    Q("body").SetAttr("mode", "1");
                    break;
                case 2:
                    Q("body").SetAttr("no_table2", string.Empty);
                    Q("body").RemoveAttr("no_table");
                    Q("body").RemoveAttr("no_table3");
                    Q("#shop_list").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");

                    Q("#studio_name").SetAttr("deleted", string.Empty);
                    Q("#anchor_list").SetAttr("deleted", string.Empty);
                    Q("#platform_anchor_id").SetAttr("deleted", string.Empty);
                    sellQueryType.SetText("按店铺汇总");
                    Q("body").SetAttr("mode", "2");
                    break;
                case 3:
                    Q("body").SetAttr("no_table3", string.Empty);
                    Q("body").RemoveAttr("no_table");
                    Q("body").RemoveAttr("no_table2");
                    Q("#anchor_list").RemoveAttr("deleted");
                    Q("#platform_anchor_id").RemoveAttr("deleted");
                    Q("#date").RemoveAttr("deleted");

                    Q("#studio_name").SetAttr("deleted", string.Empty);
                    Q("#shop_list").SetAttr("deleted", string.Empty);
                    sellQueryType.SetText("按主播汇总");
                    Q("body").SetAttr("mode", "3");
                    break;
            }

        }

        #region 提成比例 刷新
        [Click("#btn_cal_commission")]
        void OnClickCalCommission()
        {
            // The recalculation runs inside DB.Protect with the same arguments the search uses;
            // the report is not rebound afterwards.
            var refreshDate = Q("#refresh_date").IntegerValue;

            using (DB.Protect(true, 300000))
            {
                DB.Call("statistic.StatAnchorSalesStatistic.refreshStatAnchorInfos", refreshDate);
            }
        }
        #endregion

        #region 搜索
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // type is added to the filter-bar fields so the query also receives goodsType.
            param["type"] = goodsType;
            using (DB.Protect(true, 300000))
            {
                // Only the table for the current mode is page-bound; the other two keep whatever
                // they last showed.
                switch (this.goodsType)
                {
                    case 1:
                        Q("#goods_sell_list").DbPageBind("statistic.StatAnchorSalesStatistic.statSalesProfitReportByLiveBo", param);
                        break;
                    case 2:
                        Q("#goods_sell_list2").DbPageBind("statistic.StatAnchorSalesStatistic.statSalesProfitReportByShop", param);
                        break;
                    case 3:
                        Q("#goods_sell_list3").DbPageBind("statistic.StatAnchorSalesStatistic.statSalesProfitReportByAnchor", param);

                        break;
                }
            }
        }
        #endregion
    }
}
