/*
 * Shows combo-package sales statistics grouped by shop, warehouse, both or neither, over a date
 * range counted by order time or by consign time. The sta_type selector decides which filter lists
 * get the deleted attribute and which of the grouped query families Search binds. sta_time_type
 * picks the Consign query when it is 1 and the Trade query otherwise. Search is shared by the
 * search button and the code import, and the import can either add the imported codes to the
 * current filters or use them alone.
 */
using LorreZo.Service;
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    /**
	 * 组合装销售统计
     */
	[Window(View = "statistic/sta_sell/sell_collect_suite.html",
        Title = "组合装销售统计",
        Style = Style.WS_OVERLAPPED,
        Width = 960,
        Height = 640)]
    class StaSuiteSalesCollectWindow : BaseWindow<object>
    {
        public StaSuiteSalesCollectWindow() { }

        protected override void OnLoad()
        {
            DateTime fromDate = Session.Now;
            // AddDays(1 - Day) moves back to the first of the current month; e.g. on the 17th it
            // subtracts 16 days. The default range runs from there to today.
            string firstDate = fromDate.AddDays(1 - fromDate.Day).ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(firstDate, true).SetAttr("defval", firstDate, true);
            string toDate = fromDate.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(toDate, true).SetAttr("defval", toDate, true);
        }

        [SelectChanged("#sta_type")]
        private void OnChangeSelect(Element e)
        {
            // Sets the deleted attribute on the list the grouping does not use: type 0 marks
            // warehouses, 1 marks shops, 2 marks neither, 3 marks both; any other value changes
            // nothing.
            switch (Q("#sta_type").IntegerValue)
            {
                case 0:
                    Q("#warehouse_list").SetAttr("deleted", string.Empty);
                    Q("#shop_list").RemoveAttr("deleted");
                    break;
                case 1:
                    Q("#warehouse_list").RemoveAttr("deleted");
                    Q("#shop_list").SetAttr("deleted", string.Empty);
                    break;
                case 2:
                    Q("#warehouse_list").RemoveAttr("deleted");
                    Q("#shop_list").RemoveAttr("deleted");
                    break;
                case 3:
                    Q("#warehouse_list").SetAttr("deleted", string.Empty);
                    Q("#shop_list").SetAttr("deleted", string.Empty);
                    break;
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Reads the [qp] inputs of the filter bar directly and hands the map to Search
            // unchanged.
            var queryParams = Q(".flat_bar").ToQueryParam("[qp]");
            Search(queryParams);
        }

        void Search(Dictionary<string, object> queryParams)
        {
            int type = Q("#sta_type").IntegerValue;
            int timeType = Q("#sta_time_type").IntegerValue;
            // Type 0 binds the shop queries, 1 the warehouse ones, 2 the shop-and-warehouse ones
            // and 3 the ungrouped ones; any other value falls back to the shop queries, as for 0.
            switch (type)
            {
                case 0:
                    if (timeType == 1)
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryShopByConsign", queryParams);
                    }
                    else
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryShopByTrade", queryParams);
                    }

                    break;
                case 1:
                    if (timeType == 1)
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryWarehouseByConsign", queryParams);
                    }
                    else
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryWarehouseByTrade", queryParams);
                    }

                    break;
                case 2:
                    if (timeType == 1)
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryShopWarehouseByConsign", queryParams);
                    }
                    else
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryShopWarehouseByTrade", queryParams);
                    }

                    break;
                case 3:
                    if (timeType == 1)
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryByConsign", queryParams);
                    }
                    else
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryByTrade", queryParams);
                    }

                    break;
                default:
                    if (timeType == 1)
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryShopByConsign", queryParams);
                    }
                    else
                    {
                        Q("#goods_sell_list").DbPageBind("statistic.SuiteSalesCollectQuery.queryShopByTrade", queryParams);
                    }

                    break;
            }

            // Only time types 2 and 3 rewrite the two cost column tooltips, naming paid quantity
            // and ordered quantity respectively; any other time type leaves the tooltips as they
            // were.
            switch (timeType)
            {
                case 2:
                    Q("td[hf='sum_cost_weight_price']").SetAttr("title", "统计时间内单个成本（多仓加权平均）*实际付款量");
                    Q("td[hf='sum_cost_avg_price']").SetAttr("title", "统计时间内单个成本（多仓成本平均）*实际付款量");
                    break;
                case 3:
                    Q("td[hf='sum_cost_weight_price']").SetAttr("title", "统计时间内单个成本（多仓加权平均）*实际下单量");
                    Q("td[hf='sum_cost_avg_price']").SetAttr("title", "统计时间内单个成本（多仓成本平均）*实际下单量");
                    break;
            }
        }

        [MouseClick("#btn_search_by_suite_no")]
        void OnClickSearchBySpecNo()
        {
            var param = new ExcelColumnImportParams
            {
                Title = "导入组合装商家编码",
                ColumnName = "组合装商家编码",
                MaxCharCount = 39,
                MaxRowCount = 3000,
                showUnion = true,
                isUnion = false
            };
            // On IDOK, isUnion decides whether to start from the current filter bar values or from
            // an empty map; either way the imported codes go in query_suite_no, and Search uses
            // the current sta_type and sta_time_type.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var queryParams = new Dictionary<string, object>();
                if (param.isUnion)
                {
                    queryParams = this.ToQueryParam(".flat_bar");
                }
                queryParams["query_suite_no"] = param.ColumnData;
                Search(queryParams);
            }

        }

    }
}
