/*
 * Lists goods or suite assignments to warehouses and switches between the two with a query-mode
 * menu. The chosen option's mode attribute is stored in the type field. That field drives the rest
 * of the window: which query the search and the Excel import run, which kind of ids a delete and a
 * data import receive, and whether clicking a row opens suite details. Marking body with a goods
 * or suite attribute gives the view the current mode. For a suite row, the bottom tab shows
 * component stock in that row's warehouse, plus suite stock, total amount, total cost and single
 * cost.
 */
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "goods/goods_assign/goods_assign_warehouse.html",
            Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
            Title = "货品指定仓库",
            Width = 900, Height = 600)]
    class GoodsAssignWarehouseWindow : BaseWindow<object>
    {
        /// <summary>
        /// 1 means goods; every other mode value is treated as suites.
        /// </summary>
        int type = 1;

        protected override void OnLoad()
        {
            // Applies the first menu option as the starting mode, which also runs the first
            // search.
            OnClickQueryMode(Q("#opt_query_mode>option"));
        }

        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e)
        {
            // A missing mode attribute reads as 0, which selects suite mode.
            type = e.AttrInt("mode", 0);
            Q("#btn_query_type").SetText(e.GetText(), true);
            if (type == 1)
            {
                // Only one of the goods and suite attributes is ever present on body at a time.
                Q("body").SetAttr("goods", true, true);
                Q("body").RemoveAttr("suite", true);
            }
            else
            {
                Q("body").SetAttr("suite", true, true);
                Q("body").RemoveAttr("goods", true);
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            if (type == 1)
                Q("#goods_assign_warehouse_list").DbPageBind("goods.GoodsAssign.queryByWarehouse", param);
            else
            {
                Q("#goods_assign_warehouse_list").DbPageBind("goods.GoodsAssign.querySuiteByWarehouse", param);
                // In suite mode the component list is also attached to its detail-stock query.
                Q("#goods_spec_list").Xcall("attach", new object[] { "goods.Suite.getDetailStock" });
            }

        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var param = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param, null) == IDOK)
            {
                var queryParam = this.ToQueryParam(".flat_bar", "[qp]");

                // Quotes are escaped and the codes joined as in the logistics window, so X and Y'Z
                // give 'X','Y''Z'. Prefixing an empty string turns a null cell into an empty code
                // instead of throwing.
                string spec_no_list = '\'' + string.Join("','", param.ColumnData.Select(s => ("" + s).Replace("'", "''"))) + '\'';
                queryParam.Add("spec_no_list", spec_no_list);

                // The current mode is kept, and the imported codes filter whichever query that
                // mode selects.
                if (type == 1)
                    Q("#goods_assign_warehouse_list").DbPageBind("goods.GoodsAssign.queryByWarehouse", queryParam);
                else
                    Q("#goods_assign_warehouse_list").DbPageBind("goods.GoodsAssign.querySuiteByWarehouse", queryParam);
            }
        }
        [Click("#btn_del_assign_warehouse")]
        [Command("#mnu_delete")]
        void OnClickDelSpec()
        {
            var ids = Q("#goods_assign_warehouse_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要删除的指定方式");
                return;
            }
            if (!Confirm("确定要删除所选择的指定方式吗？")) return;

            // The mode goes with the ids, so the delete targets goods or suite assignments.
            DB.Call("goods.GoodsAssign.deleteByWarehouse", ids,type);
            Q("#goods_assign_warehouse_list").DbRefresh();
        }

        [ClickTR("#goods_assign_warehouse_list")]
        void OnClickSuiteList()
        {
            var tr = Q("#goods_assign_warehouse_list > tr:checked");
            if (tr == null) return;

            // Goods rows have no detail tab; only suite rows bind one.
            if (type == 1)
                return;

            // When the row lacks the data, the warehouse defaults to -1 and the id to 0. The
            // spec_id value is used as the suite id.
            int warehouseId = tr.GetData("warehouse_id", -1);
            int goodsId = tr.GetData("spec_id", 0);
            this.BindTab("#bottom_tabs", OnBindTab, goodsId, warehouseId);
        }

        void OnBindTab(string name, Element el, int suiteId,int warehouseId)
        {
            switch (name)
            {
                case "goods_spec":
                    {
                        // The detail query takes the warehouse id as a string in first place,
                        // while getStock below takes it second.
                        Q("#goods_spec_list").DbBind("goods.Suite.getDetailStock", warehouseId.ToString(), suiteId);

                        var stockRow = DB.Row("goods.Suite.getStock", suiteId, warehouseId.ToString());
                        // When no stock row comes back, the summary fields keep their previous
                        // values.
                        if (stockRow != null)
                        {
                            Q("#span_suite_stock").SetValue(ModelUtils.ToGoodsNum(stockRow["suite_stock_num"]));
                            Q("#total_amount").SetValue(ModelUtils.ToAmount(stockRow["total_amount"]));
                            var suite_cost_price = stockRow["suite_cost_price"];
                            var suite_stock_num = stockRow["suite_stock_num"];
                            // A null cost shows the no-permission text in both cost fields, and a
                            // zero cost shows 0 in both.
                            if (suite_cost_price != null)
                            {
                                if (suite_cost_price.ToDecimal() == 0)
                                {
                                    Q("#span_suite_cost").SetValue(ModelUtils.ToAmount(0));
                                    Q("#span_suite_single_cost").SetValue(ModelUtils.ToAmount(0));
                                }
                                else
                                {
                                    Q("#span_suite_cost").SetValue(ModelUtils.ToAmount(suite_cost_price));
                                    // Single cost is total cost divided by suite stock, so a cost
                                    // of 120 over 4 suites gives 30. Zero stock shows 0 instead of
                                    // dividing by zero.
                                    if (suite_stock_num.ToDecimal() == 0)
                                    {
                                        Q("#span_suite_single_cost").SetValue(ModelUtils.ToAmount(0));
                                    }
                                    else
                                    {
                                        Q("#span_suite_single_cost").SetValue(ModelUtils.ToAmount(suite_cost_price.ToDecimal() / suite_stock_num.ToDecimal()));
                                    }

                                }
                            }
                            else
                            {
                                Q("#span_suite_cost").SetValue("无权限");
                                Q("#span_suite_single_cost").SetValue("无权限");
                            }
                        }
                        break;
                    }
            }
        }

        [Click("[import_code='goods_assign_import'] button")]
        void OnImportData(Element btn)
        {
            // The current mode is passed to the import.
            Q("[import_code='goods_assign_import']").Import(type);
        }
    }
}
