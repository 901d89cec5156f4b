/*
 * A spec picker that works in single or multiple mode. In single mode, double-clicking a search
 * result fills args.SpecInfo and closes. In multiple mode, checked rows from the search list
 * (#goods_list) are gathered into a selection list (#spec_select_list) with quantities. Saving
 * writes parallel SpecIds, Numbers and SpecNos back into args. On load, args can pre-fill the
 * selection, fix the goods type and show or hide the warehouse search. A stock panel loads for a
 * clicked search row only after the left switch has been toggled on.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_suite/goods_spec_select.html",
          Title = "单品选择",
          Width = 1000, Height = 600)]
    class SuiteGoodsSpecSelectWindow : BaseWindow<GoodsSpecSelectParams>
    {
        /// <summary>
        /// Starts false and is flipped by the left switch. While it is true, clicking a search row
        /// loads that spec's stock.
        /// </summary>
        private bool switchFlag = false;

        protected override void OnLoad()
        {
            // Queued so the attribute is set after the immediate load work. Without it, the view
            // hides its quantity column.
            Queue(delegate () {
                if (!args.WithNumber)
                {
                    Q("body").SetAttr("hidden_num", true);
                }
            });

            if (args.Multiple)
            {
                // Pre-fills the selection from args.SpecIds and pairs each loaded row with Numbers
                // by position. Rows beyond the Numbers count keep the template's default quantity.
                if (args.SpecIds != null && args.SpecIds.Count > 0)
                {
                    IList<object> data = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", args.SpecIds);
                    int num_idx = 0;
                    foreach (Row row in data)
                    {
                        object specId = row["spec_id"];
                        Element el = Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list")).Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");
                        if (args.WithNumber && args.Numbers != null && args.Numbers.Count > num_idx)
                        {
                            el.Field("goods_num").SetValue(ModelUtils.ToGoodsNum(args.Numbers[num_idx]));
                        }
                        num_idx++;
                    }
                }
            }
            else
            {
                Q("body").SetAttr("single", true);
            }

            if (!args.WarehouseSearch)
            {
                Q("#warehouse_id_search").SetStyleAttr("display", "none");
            }
            else
            {
                Q("[qp='warehouse_id_search']").SetValue(args.WarehouseId);
            }

            if (args.GoodsType != 0)
            {
                // A fixed goods type is also forced into every plain search by OnClickSearch, and
                // the disabled field stops the user from changing it.
                Q("#goods_type").SetValue(args.GoodsType).SetState(ElementState.STATE_DISABLED, 0);
            }

            // Attaches the stock query to the stock list. Rows are loaded only in
            // OnClickSearchBySpecId.
            Q("#stock_num_list").Xcall("attach", "wms.StockSpec.queryStockNumBySpecId");

            OnClickSearch();
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> form = this.ToQueryParam(".flat_bar");
            // The goods id from args always narrows the plain search.
            form["goods_id"] = args.GoodsId;
            if (args.GoodsType != 0)
            {
                form["goods_type"] = args.GoodsType;
            }
            Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", form);
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // The code-import searches below differ only in the no_list_type value, "spec_no",
            // "barcode" or "goods_no", and in their dialog labels. Each keeps the filter-bar
            // fields and caps imported codes at 39 characters.
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                Dictionary<string, object> form = this.ToQueryParam(".flat_bar");
                form["no_list_type"] = "spec_no";
                form["no_list"] = param.ColumnData;
                if (args.IsFlowChart)
                {
                    // In flow-chart use, max_column_count is set to 100.
                    form["max_column_count"] = 100;
                }
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", form);
            }
        }

        [MouseClick("#btn_search_by_barcode")]
        private void OnClickSearchByBarcode()
        {
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入条码",
                ColumnName = "条码",
                MaxCharCount = 39
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                Dictionary<string, object> form = this.ToQueryParam(".flat_bar");
                form["no_list_type"] = "barcode";
                form["no_list"] = param.ColumnData;
                if (args.IsFlowChart)
                {
                    form["max_column_count"] = 100;
                }
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", form);
            }
        }

        [MouseClick("#btn_search_by_goods_no")]
        private void OnClickSearchByGoodsNo()
        {
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入货品编码",
                ColumnName = "货品编码",
                MaxCharCount = 39
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                Dictionary<string, object> form = this.ToQueryParam(".flat_bar");
                form["no_list_type"] = "goods_no";
                form["no_list"] = param.ColumnData;
                if (args.IsFlowChart)
                {
                    form["max_column_count"] = 100;
                }
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", form);
            }
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            if (!args.Multiple)
            {
                Element el = Q("#goods_list > tr:checked");
                if (el == null)
                {
                    Alert("请选择货品");
                    return;
                }
                // When DisableAddPeriod is set, a goods_type of 9 is refused with the alert text.
                if (args.DisableAddPeriod && el.GetData("goods_type", 0) == 9)
                    throw new AlertException("不可选择周期送商品");
                args.SpecInfo = new GoodsSpecBriefInfo
                {
                    SpecId = el.RecId(),
                    SpecNO = el.Field("spec_no").StringValue,
                    SpecName = el.Field("spec_name").StringValue,
                    SpecCode = el.Field("spec_code").StringValue,
                    Barcode = el.Field("barcode").StringValue,
                    GoodsNO = el.Field("goods_no").StringValue,
                    GoodsName = el.Field("goods_name").StringValue,
                    GoodsId = el.GetData("goods_id", 0),
                    ShortName = el.Field("short_name").StringValue,
                    ValidityDays = el.GetData("validity_days", 0)
                };
                EndDialog(1);
                return;
            }

            List<int> arrSpecId = new List<int>();
            int lastSpecId = 0;

            // For each checked search row, a spec already in the selection gets its quantity
            // raised by 1, and a new spec is queued for loading. For example, if A is present with
            // 2 and B is new, A becomes 3 and B is appended. An alert thrown here stops the loop,
            // and the increments already made remain.
            Q("#goods_list").ForEach(delegate (Element element)
            {
                if (args.DisableAddPeriod && element.GetData("goods_type", 0) == 9)
                    throw new AlertException("不可选择周期送商品");
                int recId = element.RecId();
                Element el = Q(string.Format("#spec_select_list > tr[rec_id={0}]", recId));
                if (el == null)
                {
                    arrSpecId.Add(recId);
                }
                else
                {
                    Element eNum = el.Field("goods_num");
                    eNum.SetValue(eNum.DecimalValue + 1);
                }
                lastSpecId = recId;
            }, "tr:not(.header):checked");

            if (arrSpecId.Count > 0)
            {
                // Loads all new specs with one call and appends one templated row for each.
                IList<object> data = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", arrSpecId);
                foreach (Row row in data)
                {
                    object specId = row["spec_id"];
                    Element el = Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list")).Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");
                }
            }

            // Highlights and scrolls to the row of the last processed search row, whether it was
            // incremented or newly appended.
            if (lastSpecId != 0)
            {
                Q("#spec_select_list").UnselectAll();
                Element el = Q(string.Format("#spec_select_list > tr[rec_id={0}]", lastSpecId));
                el.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#spec_select_list")]
        private void OnClickDelete()
        {
            // The id list only guards against an empty selection. The checked rows themselves are
            // destroyed.
            List<int> ids = Q("#spec_select_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }

            A("#spec_select_list > tr:checked").ForEach(delegate (Element e) {
                e.Destroy();
            });
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<int> ids = new List<int>();
            List<decimal> numArr = new List<decimal>();
            List<string> specNos = new List<string>();
            List<string> specNo2 = new List<string>();
            // Collects every selection row in display order, so the three output lists stay
            // index-aligned for callers that pair them by position.
            ForEach(delegate (Element element)
            {
                ids.Add(element.RecId());
                if (element.Field("goods_num").DecimalValue <= 0)
                {
                    specNo2.Add(element.Field("spec_no").StringValue);
                }
                numArr.Add(element.Field("goods_num").DecimalValue);
                specNos.Add(element.Field("spec_no").StringValue);
            }, "#spec_select_list>tr:not(.header)");
            // Any quantity of 0 or below blocks saving, and the alert lists the offending spec
            // numbers.
            if (specNo2.Count != 0)
            {
                Alert("商家编码：" + string.Join(",", specNo2) + ",保存的数量必须大于0");
                return;
            }
            // An empty selection is accepted only when args.AllowEmpty is set. Then the three
            // lists come back empty.
            if (ids.Count == 0 && !args.AllowEmpty)
            {
                Alert("请选择货品");
                return;
            }
            // These assignments are skipped when saving is refused, so args keeps its earlier
            // lists.
            args.SpecIds = ids;
            args.Numbers = numArr;
            args.SpecNos = specNos;
            EndDialog(1);
        }

        [ClickTR("#goods_list>tr:not(.header)")]
        private void OnClickSearchBySpecId(Element e)
        {
            int specId = e.RecId();
            if (switchFlag == true)
            {
                Q("#stock_num_list").DbBind("wms.StockSpec.queryStockNumBySpecId", specId);
            }
        }

        [Click("#stock_list_switch_left")]
        private void OnClickSwitchLeft()
        {
            switchFlag = !switchFlag;
        }


    }


}
