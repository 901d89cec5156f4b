/*
 * Shows the stock cost list per spec and warehouse and drives cost work from it. That work covers
 * single and batch planned-cost edits, average-cost edits, remarks, adding specs, imports,
 * carrying planned cost over, copying average cost between warehouses and the change history.
 * Editors are modal. After IDOK, edits to existing rows call RefreshSelectedSpec to bind only the
 * selected rec ids again, while adding specs and the carry-over call DbRefresh.
 * isMulWarehouseCost, set in OnLoad, hides warehouse controls and makes searches send warehouse_id
 * "0". The average-cost transfer wraps its call in OnLoading and UnLoading, which disable the page
 * while it runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/cost/stock_cost.html", Title = "存货成本", Width = 540, Height = 320,
        Style = Style.WS_POPUPWINDOW)]
    class StockCostWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set in OnLoad. OnAddPlannedCost reads the setting again itself rather than using this
        /// field.
        /// </summary>
        private bool isMulWarehouseCost;
        /// <summary>
        /// Set by OnLoading so that UnLoading acts only after the page was disabled.
        /// </summary>
        private bool isOnLoading;
        protected override void OnLoad()   
        {
            isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse").ToBool();
            if (!isMulWarehouseCost)
            {
                
                Q("#warehouse_list").SetStyleAttr("display", "none");
                // The average-cost transfer menu is hidden along with the warehouse filter in
                // single-warehouse mode.
                Q("#mnu_transfer_avgcost").SetStyleAttr("display", "none");
            }
            // The checkbox starts from the stored show_warehouse_deleted_spec value, defaulting to
            // "0".
            string showWarehouseDeletedSpec = LDB.Cfg.Get("show_warehouse_deleted_spec", "0");
            Q("[qp='show_warehouse_deleted']").SetValue(showWarehouseDeletedSpec);

            Q("#stock_cost_list").Xcall("attach", "finance.StockCost.query");
            // Collapses the goods class tree and shows only the expand button, the same state the
            // close button produces.
            OnClickClose();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (!isMulWarehouseCost)
            {
                param.Add("warehouse_id","0");
            }
            // The flag comes from LDB.Cfg with an empty default, not from the checkbox, and is
            // sent as show_warehouse_deleted_spec.
            string showWarehouseDeletedSpec = LDB.Cfg.Get("show_warehouse_deleted_spec", string.Empty);
            param.Add("show_warehouse_deleted_spec",showWarehouseDeletedSpec);
            Q("#stock_cost_list").DbPageBind("finance.StockCost.query",param);
        }


        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchByGoodsNo()
        {
            var par = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                showUnion = true
            };
            // Cancelling the import leaves the list unchanged.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, par) == IDOK)
            {
                var param = new Dictionary<string, object>();
                // When the import dialog reports isUnion, the toolbar filters are combined with
                // the codes. Otherwise the search uses only the codes, plus warehouse_id "0" in
                // single-warehouse mode.
                if (par.isUnion)
                {
                    param = this.ToQueryParam(".flat_bar", "[qp]");
                }
                if (!isMulWarehouseCost)
                {
                    param.Add("warehouse_id","0");
                }
                // The imported codes are passed as a separate spec_no argument rather than as a
                // key in param.
                Q("#stock_cost_list").DbPageBind("finance.StockCost.query", param, 
                                                "spec_no", par.ColumnData);
            }
        }

        [Click("#btn_carry_planned_cost")]
        private void OnCarryPlannedCost()
        {
         
            // Needs confirmation. The call takes no row ids, so the whole list is refreshed
            // afterwards.
            if (!Confirm("结转收发计划成本通常在期末执行,确定要结转？"))
            {
                return;
            }
            DB.Call("finance.StockCost.carryPlannedCost");
            Q("#stock_cost_list").DbRefresh();
            Alert("结转完成");
        }

        [DblClickTR("#stock_cost_list")]
        private void OnAdjustPlannedCost()
        {
            var stockCostList = Q("#stock_cost_list");
            var stock = stockCostList.SelectedRow();
            // A double-click with no selected row alerts and opens nothing.
            if (stock == null)
            {
                Alert("请选择要调价的货品");
                return;
            }

            // CurrentCost is the row's planned_cost. StockCostEditWindow compares it with the new
            // value to refuse unchanged saves and to prompt on changes over 10%.
            var par = new StockCostEditParams
            {
                New = false,
                WarehouseId = stock.GetData("warehouse_id", 0),
                SpecId = stock.GetData("spec_id", 0),
                Defect = stock.GetData("defect", false),
                SpecNo = stock.Field("spec_no").StringValue,
                SpecName = stock.Field("spec_name").StringValue,
                GoodsName = stock.Field("goods_name").StringValue,
                CurrentCost = stock.Field("planned_cost").DecimalValue
            };

            if (DoModal<StockCostEditWindow, StockCostEditParams>(null, par) != IDOK)
            {
                return;
            }
            // Binds only the selected rows again through RefreshSelectedSpec instead of reloading
            // the list.
            RefreshSelectedSpec(stockCostList.SelectedRowsId(false));
        }

        [Click("#btn_adjust_planned")]
        [Command("#mnu_adjust_planned")]
        private void OnBatchAdjustPlannedCost()
        {
            var stockCostList = Q("#stock_cost_list");
            // Either a missing list or an empty selection stops here.
            if (stockCostList == null || stockCostList.NoneSelectedRow())
            {
                Alert("请选择要调价的货品");
                return;
            }

            var stockList = stockCostList.SelectedRows();
            var par = new List<StockCostEditParams>();
            foreach (var stock in stockList)
            {
                // One entry per selected row. Type 1 is paired with planned_cost as the current
                // value, matching the planned-cost path StockCostEditWindow takes for Type 1.
                var stockPar = new StockCostEditParams
                {
                    New = false,
                    Type = 1,
                    WarehouseId = stock.GetData("warehouse_id", 0),
                    SpecId = stock.GetData("spec_id", 0),
                    Defect = stock.GetData("defect", false),
                    SpecNo = stock.Field("spec_no").StringValue,
                    SpecName = stock.Field("spec_name").StringValue,
                    GoodsName = stock.Field("goods_name").StringValue,
                    CurrentCost = stock.Field("planned_cost").DecimalValue
                };
                par.Add(stockPar);
            }

            if (DoModal<StockCostListEditWindow, List<StockCostEditParams>>(null, par) != IDOK)
            {
                return;
            }
            RefreshSelectedSpec(stockCostList.SelectedRowsId(false));
        }

        [Command("#mnu_modify_remark")]
        private void OnModifyRemark()
        {
            var stockCostList = Q("#stock_cost_list");
            if (stockCostList.NoneSelectedRow())
            {
                Alert("请选择要修改备注的货品");
                return;
            }
            // Trimmed, at most 128 characters, and may be empty. The same text is applied to every
            // selected row.
            var field = new TextInput
            {
                Title = "请输入备注",
                Trim = true,
                MaxLength = 128,
                AllowEmpty = true
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { field }) != IDOK)
            {
                return;
            }

            string remark = field.Value;
            // The ids are read after the dialog closes and are reused for the rebind, so the new
            // remarks show.
            var recIds = stockCostList.SelectedRowsId(false);
            DB.Call("finance.StockCost.batchUpdateRemark", recIds, remark);
            RefreshSelectedSpec(recIds);
        }

        [Command("#mnu_modify_avgcost")]
        private void OnModifyAvgCost()
        {
            var stockCostList = Q("#stock_cost_list");
            if (stockCostList.NoneSelectedRow())
            {
                Alert("请选择要调价的货品");
                return;
            }

            var stockList = stockCostList.SelectedRows();
            var par = new List<StockCostEditParams>();
            foreach (var stock in stockList)
            {
                // Same shape as the batch planned-cost edit, but with Type 2 and CurrentCost taken
                // from avg_cost. StockCostEditWindow retitles itself for Type 2.
                var stockPar = new StockCostEditParams
                {
                    New = false,
                    Type = 2,
                    WarehouseId = stock.GetData("warehouse_id", 0),
                    SpecId = stock.GetData("spec_id", 0),
                    Defect = stock.GetData("defect", false),
                    SpecNo = stock.Field("spec_no").StringValue,
                    SpecName = stock.Field("spec_name").StringValue,
                    GoodsName = stock.Field("goods_name").StringValue,
                    CurrentCost = stock.Field("avg_cost").DecimalValue

                };
                par.Add(stockPar);
            }

            if (DoModal<StockCostListEditWindow, List<StockCostEditParams>>(null, par) != IDOK)
            {
                return;
            }
            RefreshSelectedSpec(stockCostList.SelectedRowsId(false));
        }


        [Command("#mnu_cost_change")]
        private void OnQueryCostChange()
        {
            // Uses the first checked row. With none checked the menu does nothing and shows no
            // alert.
            var stock = Q("#stock_cost_list > tr:checked");
            if (stock == null)
            {
                return;
            }

            // costId is the row's rec id, which StockCostChangeWindow sends as cost_id in every
            // detail query.
            var par = new StockCostChangeParams
            {
                specId = stock.GetData("spec_id", 0),
                costId = stock.RecId(),
                warehouseId = stock.GetData("warehouse_id", 0)
            };
            // The dialog result is not used and the list is not refreshed afterwards.
            DoModal<StockCostChangeWindow, StockCostChangeParams>(null, par);

        }

        [Click("#btn_add")]
        private void OnAddPlannedCost()
        {

            var par  = new GoodsSpecSelectParams();
            par.IsStockCost = true;
            // Reads the setting again with a false default, shadowing the field.
            bool isMulWarehouseCost = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
            if (isMulWarehouseCost)
            {
                par.WarehouseSearch = true;
                // In multi-warehouse mode the picker starts on the first warehouse chosen in the
                // filter, if there is one.
                int[] warehouseId = (int[])Q("[qp=warehouse_id]").GetValue();
                if (warehouseId != null && warehouseId.Length > 0)
                {
                    par.WarehouseId = warehouseId[0];
                }
            }

            par.Multiple = true;
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, par) != IDOK)
            {
                return;
            }
            // The returned rows are read below by the spec_id, spec_no, spec_name and goods_name
            // columns.
            IList<object> specList = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", par.SpecIds);
            List<StockCostEditParams> stockList = new List<StockCostEditParams>();
            foreach (Row stock in specList)
            {
                // New entries of Type 3 start with warehouse 0, no defect and a current cost of 0.
                StockCostEditParams par2 = new StockCostEditParams()
                {
                    New = true,
                    Type = 3,
                    WarehouseId = 0,
                    SpecId = stock["spec_id"].ToInteger(),
                    Defect = false,
                    SpecNo = stock["spec_no"].ToString(),
                    SpecName = stock["spec_name"].ToString(),
                    GoodsName = stock["goods_name"].ToString(),
                    CurrentCost = 0
                };
                stockList.Add(par2);
            }

            // The cap is checked after fetching: 100 specs go ahead, while 101 alert and open no
            // editor.
            if (stockList.Count > 100)
            {
                Alert("批量录入货品成本数量太多，单次录入最多100，请分批录入");
                return;
            }

            // New rows have no selection to bind again, so the whole list is refreshed.
            if (DoModal<StockCostListEditWindow, List<StockCostEditParams>>(null, stockList) == IDOK)
            {
               Q("#stock_cost_list").DbRefresh();
            }
        }

        private void RefreshSelectedSpec(List<int> recIds)
        {
            // Binds the given rec ids again with finance.StockCost.batchQuery keyed on rec_id,
            // naming finance.StockCost.query as the list's own procedure.
            this.RebindSelected("#stock_cost_list", "finance.StockCost.batchQuery", "rec_id",
                            recIds, "finance.StockCost.query");
        }

        [Click("[import_code='stock_cost_new'] button")]
        private void OnImportNew(Element e)
        {
            // The new-cost import passes false; the average-cost update import below passes true.
            Q("[import_code='stock_cost_new']").Import(false);
        }

        [Click("[import_code='stock_avgcost_update'] button")]
        private void OnImportUpdate(Element e)
        {
            Q("[import_code='stock_avgcost_update']").Import(true);
        }

        [SelectChanged("#avg_cost_type")]
        private void OnAvgCostSelectChanged(Element e)
        {
            int type = Q("#avg_cost_type").IntegerValue;
            string value = Q("#avg_cost").StringValue;
            // Picking any comparison other than -1 fills an empty cost box with 0 so the filter
            // has a number. A value already typed is kept.
            if (type != -1 && string.Empty == value)
            {
                Q("#avg_cost").SetValue(0);
            }
        }

        [SelectChanged("#planned_cost_type")]
        private void OnPlannedCostSelectChanged(Element e)
        {
            int type = Q("#planned_cost_type").IntegerValue;
            string value = Q("#planned_cost").StringValue;
            // Same rule as the average-cost filter, applied to the planned-cost box.
            if (type != -1 && string.Empty == value)
            {
                Q("#planned_cost").SetValue(0);
            }
        }


        [SelectChanged("#compare_type")]
        private void OnComaSelectChanged(Element e)
        {
            var type = Q("#compare_type").IntegerValue;
            // Presets the comparison value: -1 gives 0, 0 and 2 give 30, and 1 gives 100. Any
            // other value leaves what was typed.
            switch (type)
            {
                case -1:
                    Q("#compare_value").SetValue(0);
                    break;
                case 0:
                    Q("#compare_value").SetValue(30);
                    break;
                case 1:
                    Q("#compare_value").SetValue(100);
                    break;
                case 2:
                    Q("#compare_value").SetValue(30);
                    break;
            }
        }

        [Click("#btn_expand")]
        private void OnClickExpand()
        {
            // Expands every collapsed option in the goods class tree, then swaps the buttons so
            // only the close button shows.
            ForEach(element =>
            {
                if (element.GetState(ElementState.STATE_COLLAPSED))
                {
                    element.SetState(ElementState.STATE_EXPANDED, ElementState.STATE_NONE, true);
                }
            }, "#goods_class option");
            Q("#btn_expand").SetStyleAttr("display", "none");
            Q("#btn_close").SetStyleAttr("display", "block");

        }
        [Click("#btn_close")]
        private void OnClickClose()
        {
            // Mirror of OnClickExpand. OnLoad calls it so the tree starts collapsed.
            ForEach(element =>
            {
                if (element.GetState(ElementState.STATE_EXPANDED))
                {
                    element.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_NONE, true);
                }
            }, "#goods_class option");
            Q("#btn_expand").SetStyleAttr("display", "block");
            Q("#btn_close").SetStyleAttr("display", "none");
        }

        [Command("#mnu_transfer_to_all_warahouse")]
        private void OnClickCopyAvgCostToAllWarehouse()
        {
            // The constant named ALL, -1, goes in place of a warehouse id; EMPTY below uses -2.
            const int ALL = -1;
            DoTransferAvgCost(ALL);
        }

        [Command("#mnu_transfer_to_empty_warahouse")]
        private void OnClickCopyAvgCostToEmptyWarehouse()
        {
            const int EMPTY = -2;
            DoTransferAvgCost(EMPTY);
        }

        [Command("#mnu_transfer_warehouse_list > li")]
        private void OnClickCopyAvgCostToWarehouse(Element e)
        {
            // A real warehouse id comes from the clicked item's value attribute.
            int warehouseId = e.Attr("value").ToInteger();
            DoTransferAvgCost(warehouseId);
        }

        private void DoTransferAvgCost(int warehouseId)
        {
            // Copies from the first checked row. With none checked, it alerts and stops.
            var stock = Q("#stock_cost_list > tr:checked");
            if (stock == null)
            {
                Alert("请选择存货");
                return;
            }

            // Disables the page before the call. The finally block enables it again even if the
            // call throws, and the exception then skips both the error dialog and the refresh.
            OnLoading();
            IList errList;
            using (DB.Protect(true, 180000))
            {
                try
                {
                    // The result is cast to IList. A null or empty list counts as success.
                    errList = (IList)DB.Call("finance.StockCost.transferAvgCost", stock.RecId(), warehouseId);
                }
                finally
                {
                    UnLoading();
                }
            }
            if (errList != null && errList.Count > 0)
            {
                // Failures are shown in order_no and error columns, keyed on order_id.
                var par = new ErrorListParams();
                par.Title = "错误列表";
                par.Key = "order_id";
                par.Head = new TupleList
                {
                    {"order_no", "目标仓库"},
                    {"error", "错误原因"}
                };
                par.Rows = errList;
                DoModal<ErrorListWindow, ErrorListParams>(null, par);
            }
            else
            {
                Alert("复制成功");
            }

            // Runs after either the error dialog or the success alert.
            Q("#stock_cost_list").DbRefresh();
        }

        private void OnLoading()
        {
            isOnLoading = true;
            // The body is disabled first, so the page is blocked even when #loading is missing.
            Q("body").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            var loading = Q("#loading");
            if (loading == null)
            {
                return;
            }
            loading.SetStyleAttr("display", "block");
        }

        private void UnLoading()
        {
            // Does nothing unless OnLoading has set the flag.
            if (!isOnLoading)
            {
                return;
            }
            // Clears the disabled state that OnLoading set on the body.
            Q("body").ChangeState(false, ElementState.STATE_DISABLED, true);
            var loading = Q("#loading");
            if (loading == null)
            {
                return;
            }
            loading.SetStyleAttr("display", "none");
        }
    }
}
