/*
 * Lists goods specs flagged for missing planned cost and lets the user act on them. The user can
 * enter a planned cost for one spec through StockCostEditWindow, clear flagged records, and see
 * the trades and refunds behind a selected spec. The query mode held in type picks the list
 * procedure. Mode 0 binds finance.StockCost.queryAbnormalSpec. Mode 1 binds queryAllAbnormalSpec,
 * hides the clear menu and stops the bottom tabs from loading. OnLoad restores the mode and reads
 * the warehouse setting before the first search. OnSearch and OnClickSearchBySpecNo build the same
 * toolbar parameters, and the second also adds an imported list of codes.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/cost/planned_cost.html", Title = "待录入成本", Width = 540, Height = 320,
        Style = Style.WS_POPUPWINDOW)]
    class PlannedCostWindow : BaseWindow<object>
    {
        /// <summary>
        /// Read in OnLoad. When false, the warehouse filter is hidden and every query sends
        /// warehouse_id "0".
        /// </summary>
        private bool isMulWarehouseCost;
        /// <summary>
        /// Query mode, 0 or 1, read from an option's mode attribute. It is stored under
        /// planned_cost_query_type_config so OnLoad restores the last choice.
        /// </summary>
        private int type;

        protected override void OnLoad()
        {
            // Defaults to 0 when nothing was saved, which makes OnSearch use queryAbnormalSpec.
            type = LDB.Cfg.Get("planned_cost_query_type_config", 0);
            // The button caption is copied from the option whose mode matches, so the caption and
            // the stored mode agree.
            Q("#btn_query_type").SetText(Q($"#opt_query_mode>option[mode={type}]").GetText());
            this.BindAttach(new Dictionary<string, string>
            {
                {"#abnormal_spec_list", "finance.StockCost.queryAbnormalSpec"},
                {"#abnormal_trade_list", "finance.StockCost.queryAbnormalTrade"},
                {"#abnormal_refund_list", "finance.StockCost.queryAbnormalRefund"}
            });
            isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
            // Mode 1 hides the clear-record menu and any other mode shows it. OnClickQueryMode
            // repeats this after each change.
            if (type == 1)
            {
                Q("#mnu_del_goods").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#mnu_del_goods").SetStyleAttr("display", "inline");
            }

            if (!isMulWarehouseCost)
            {
                Q("#warehouse_list").SetStyleAttr("display", "none");
            }
            // Runs after type and isMulWarehouseCost are set, because OnSearch reads both.
            OnSearch();
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            type = e.AttrInt("mode");
            // Saved before the search, under the same key OnLoad reads.
            LDB.Cfg["planned_cost_query_type_config"] = type;
            Q("#btn_query_type").SetText(e.GetText());
            if (type == 1)
            {
                Q("#mnu_del_goods").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#mnu_del_goods").SetStyleAttr("display", "inline");
            }
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (!isMulWarehouseCost)
            {
                param.Add("warehouse_id","0");
            }
            // Mode 0 binds queryAbnormalSpec. Every other mode value falls through to
            // queryAllAbnormalSpec.
            if (type == 0)
            {
                Q("#abnormal_spec_list").DbPageBind("finance.StockCost.queryAbnormalSpec", param);
            }
            else
            {
                Q("#abnormal_spec_list").DbPageBind("finance.StockCost.queryAllAbnormalSpec", param);
            }
        }

        [Command("#mnu_add_cost")]
        private void OnAddPlannedCost()
        {
            Element abnormal = Q("#abnormal_spec_list");
            var abnormalSpec = abnormal.SelectedRow();
            // With no row selected, the user is warned and no editor opens.
            if (abnormalSpec == null)
            {
                Alert("请选择要录入计划成本的货品");
                return;
            }

            // New is true, so the editor clears the disabled state on defect and leaves the cost
            // fields empty. Warehouse, spec and defect come from the row's data; the names come
            // from its visible fields.
            var par = new StockCostEditParams
            {
                New = true,
                WarehouseId = abnormalSpec.GetData("warehouse_id", 0),
                SpecId = abnormalSpec.GetData("spec_id", 0).ToInteger(),
                Defect = abnormalSpec.GetData("defect", 0).ToBool(),
                SpecNo = abnormalSpec.Field("spec_no").StringValue,
                SpecName = abnormalSpec.Field("spec_name").StringValue,
                GoodsName = abnormalSpec.Field("goods_name").StringValue
            };

            // Only a confirmed save refreshes the list, so cancelling the editor leaves the rows
            // as they are.
            if (DoModal<StockCostEditWindow, StockCostEditParams>(null, par) != IDOK)
            {
                return;
            }
            abnormal.DbRefresh();
        }

        [Command("#mnu_del_goods")]
        private void OnDelGoods()
        {
            List<int> recIds = Q("#abnormal_spec_list").SelectedRowsId(false);
            if (recIds == null || recIds.Count == 0)
            {
                Alert("请选择要清除的记录");
                return;
            }

            // Batches over 50 ids are rejected; exactly 50 passes.
            if (recIds.Count > 50)
            {
                Alert("一次最多可清除50条");
                return;
            }

            if (!Confirm("若货品已录入计划成本，可清除该记录，是否确认清除？"))
            {
                return;
            }

            // The selected rec ids go to finance.StockCost.delAbnormalSpecById, and the list is
            // not rebound afterwards.
            DB.Call("finance.StockCost.delAbnormalSpecById", recIds);
            Alert("清除任务已提交,请稍后");
           
        }


        /// <summary>
        /// Runs both on a row click and when a bottom tab expands, so the open tab is bound for the
        /// current row.
        /// </summary>
        [ClickTR("#abnormal_spec_list")][Expanded("#bottom_tabs")]
        private void OnSelectSpec()
        {
            Element abnormalSpecList = Q("#abnormal_spec_list");
            Element abnormalSpec = abnormalSpecList.SelectedRow();
            // In mode 1 the bottom tabs are never bound.
            if (abnormalSpec == null || type == 1)
            {
                return;
            }
            // The row's rec id is passed through to OnBindTab, which picks the query by tab name.
            this.BindTab("#bottom_tabs", OnBindTab, abnormalSpec.RecId());
        }

        private void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                // Both tabs page rows for the same rec id. A tab name without a case binds
                // nothing.
                case "abnormal_trade_list":
                    el.Q("#abnormal_trade_list").DbPageBind("finance.StockCost.queryAbnormalTrade",recId);
                    break;
                case "abnormal_refund_list":
                    el.Q("#abnormal_refund_list").DbPageBind("finance.StockCost.queryAbnormalRefund",recId);
                    break;
            }
        }


        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var par = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };
            // Cancelling the import leaves the current list untouched.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, par) == IDOK)
            {
                Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
                // no_list carries the imported codes along with the toolbar filters. The rest
                // mirrors OnSearch, including the mode branch.
                param.Add("no_list", par.ColumnData);
                if (!isMulWarehouseCost)
                {
                    param.Add("warehouse_id","0");
                }
                if (type == 0)
                {
                    Q("#abnormal_spec_list").DbPageBind("finance.StockCost.queryAbnormalSpec", param);
                }
                else
                {
                    Q("#abnormal_spec_list").DbPageBind("finance.StockCost.queryAllAbnormalSpec", param);
                }
            }
        }
    }
}
