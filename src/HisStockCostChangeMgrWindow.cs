/*
 * Shows historical stock cost changes over a date range, either as cost change detail or as in/out
 * detail, depending on the search type selector. OnLoad reads the multi-warehouse cost setting
 * into isMulWarehouseCost, which hides the warehouse filter and makes a search send warehouse_id
 * "0". ChangeType attaches the grid to one of two query names and shows the source order type
 * dropdown, filled from one of three option lists. SearchImpl then pages through the query that
 * matches the search type. webExcMethod lets a caller prefill filter fields and run a search
 * directly.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/cost/his_stock_cost_change.html", Style = Style.WS_OVERLAPPED, Title = "历史成本变化", Width = 900, Height = 600)]
    class HisStockCostChangeMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set once in OnLoad from configuration. OnLoad reads it to hide the warehouse list, and
        /// the search button reads it to add a fixed warehouse id.
        /// </summary>
        private bool isMulWarehouseCost;//是否开启多仓成本

        /// <summary>
        /// Source order types offered when the search type is 1. The key becomes the selected value
        /// of the src_order_type field.
        /// </summary>
        private OptionList stockin = new OptionList() {
            {0, "全部" },
            {2, "调拨单" },
            {4, "盘点单" },
            {5, "生产单" },
            {6, "生产成品入库单" },
            {8, "正残转换单" },
            {10, "采购单" },
            {14, "采购退货" },
            {12, "销售退货" },
            {20, "其它入库" },
            {23, "入库调整单" }
        };

        /// <summary>
        /// Source order types offered when the search type is 2.
        /// </summary>
        private OptionList stockout = new OptionList() {
            {0, "全部" },
            {1, "销售订单" },
            {2, "调拨单" },
            {5, "生产单" },
            {8, "正残转换单" },
            {12, "销售退货" },
            {21, "其它出库" },
            {24, "出库调整单" }
        };

        /// <summary>
        /// Source order types offered when the search type is 3.
        /// </summary>
        private OptionList record = new OptionList() {
            {0, "全部" },
            {10, "采购单" },
        };

        protected override void OnLoad()
        {
            DateTime dt = Session.Now;
            isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
            // Gives the first day of the current month: on the 17th, AddDays(1 - 17) moves back 16
            // days to the 1st. The same string is also kept as defval.
            String startDate = dt.AddDays(1 - dt.Day).ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(startDate).SetAttr("defval", startDate);
            String endDate = dt.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(endDate).SetAttr("defval", endDate);
            // Puts the grid's attached query and the dropdown visibility in line with the
            // selector's starting value before any search runs.
            ChangeType(Q("#search_type"));
            if (!isMulWarehouseCost)
            {
                Q("#warehouse_list").SetStyleAttr("display", "none");
            }
            // Runs after ChangeType, so the grid ends up attached to the change-detail query
            // whatever the initial search type is.
            Q("#stock_cost_change").Xcall("attach", "finance.HisStockCost.queryStockCostChangeDetail");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects the values of the [qp] elements under .flat_bar into a dictionary keyed by
            // field name.
            Dictionary<String,Object> queryParam = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
            if (!isMulWarehouseCost)
            {
                queryParam.Add("warehouse_id", "0");
            }
            // "0000-00-00" counts as an empty date, and removing the key drops that bound. The
            // dictionary indexer throws if start_date or end_date is not among the collected
            // fields.
            if (queryParam["start_date"].Equals("0000-00-00"))
            {
                queryParam.Remove("start_date");
            }
            if (queryParam["end_date"].Equals("0000-00-00"))
            {
                queryParam.Remove("end_date");
            }
            SearchImpl(queryParam);
        }

        private void SearchImpl(Dictionary<String, Object> queryParams)
        {
            int searchType = Q("#search_type").IntegerValue;
            // Only type 0 uses the change-detail query. Every other value, including -1, goes to
            // the in/out detail query.
            if (searchType == 0)
            {
                Q("#stock_cost_change").DbPageBind("finance.HisStockCost.queryStockCostChangeDetail", queryParams);
            }else
            {
                Q("#stock_cost_change").DbPageBind("finance.HisStockCost.queryStockCostInOutDetail", queryParams);
            }
        }

        [SelectChanged("#search_type")]
        private void ChangeType(Element e)
        {
            // Types -1 and 0 hide the order type filter. Types 1 to 3 show it and refill it from
            // stockin, stockout or record, which replaces the options of the previous type.
            switch (e.IntegerValue) {
                case -1:
                    Q("#stock_cost_change").Xcall("attach", "finance.HisStockCost.queryStockCostInOutDetail");
                    QP("src_order_type").Parent.SetStyleAttr("display", "none");
                    break;
                case 0:
                    Q("#stock_cost_change").Xcall("attach", "finance.HisStockCost.queryStockCostChangeDetail");
                    QP("src_order_type").Parent.SetStyleAttr("display", "none");
                    break;
				case 1:
					Q("#stock_cost_change").Xcall("attach", "finance.HisStockCost.queryStockCostInOutDetail");
                    QP("src_order_type").Parent.SetStyleAttr("display", "block");
                    QP("src_order_type").FillOptions(stockin);
					break;
				case 2:
					Q("#stock_cost_change").Xcall("attach", "finance.HisStockCost.queryStockCostInOutDetail");
                    QP("src_order_type").Parent.SetStyleAttr("display", "block");
                    QP("src_order_type").FillOptions(stockout);
					break;
				case 3:
					Q("#stock_cost_change").Xcall("attach", "finance.HisStockCost.queryStockCostInOutDetail");
                    QP("src_order_type").Parent.SetStyleAttr("display", "block");
                    QP("src_order_type").FillOptions(record);
					break;
				default:
                    Q("#stock_cost_change").Xcall("attach", "finance.HisStockCost.queryStockCostChangeDetail");
                    QP("src_order_type").Parent.SetStyleAttr("display", "none");
                    break;
            }
        }

        public override void webExcMethod(Dictionary<String, Object> param)
        {
            // With a null argument nothing is prefilled and no search runs.
            if(param == null)
            {
                return;
            }
            foreach (KeyValuePair<String,Object> pair in param)
            {
                String name = pair.Key;
                // Matches each key to the element whose qp attribute equals it. Keys with no such
                // element are skipped here, but they are still passed on to SearchImpl.
                Element e = Q(String.Format("[qp={0}]", name));
                if (e == null)
                    continue;
                e.SetValue(pair.Value);
            }
            // Passes the caller's dictionary unchanged, so the warehouse and empty-date
            // adjustments made by the search button are not applied on this path.
            SearchImpl(param);
        }
    }
}
