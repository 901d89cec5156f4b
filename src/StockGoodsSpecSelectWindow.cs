/*
 * Runs a dialog for picking goods specs, either a single spec or a list of specs with quantities.
 * OnLoad sets body attributes, preloads earlier choices into #spec_select_list in multiple mode,
 * fixes the goods type and warehouse, then runs the first search. Searches fill #goods_list from
 * goods.GoodsSpec.batchQuery. A double-click or the select menu either writes args.SpecInfo and
 * closes, or adds or increments rows in the selection list. Save copies that list and the
 * warehouse back into the same args object the caller passed in, then closes with result 1.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Carries input and output for the dialog: the caller sets the flags and earlier choices, and
    /// the window writes SpecInfo in single mode, or SpecIds, Numbers and WarehouseIdList on save.
    /// </summary>
    public class StockGoodsSpecSelectParams
    {
        public bool Multiple;
        public int[] WarehouseIdList;
        public bool WithNumber;
        public List<int> SpecIds;
        /// <summary>
        /// Applied by index to the rows returned for SpecIds, and only when WithNumber is set.
        /// </summary>
        public List<decimal> Numbers;
        /// <summary>
        /// Zero means no type filter; any other value locks the type selector and is added to every
        /// main search.
        /// </summary>
        public int GoodsType;
        public int GoodsId;

        public GoodsSpecBriefInfo SpecInfo;

        /// <summary>
        /// Lets Save close the dialog with an empty selection list.
        /// </summary>
        public bool AllowEmpty;
    }
    [Window(View = "goods/goods_select/stock_goods_spec_select.html", Title = "库存单品选择",Width = 1000,Height = 600)]
    public class StockGoodsSpecSelectWindow : BaseWindow<StockGoodsSpecSelectParams>
    {
        protected override void OnLoad()
        {
            Queue(() =>
            {
                if (!args.WithNumber)
                {
                    Q("body").SetAttr("hidden_num", true);
                }
            });

            if (args.Multiple)
            {
                if (args.SpecIds != null && args.SpecIds.Count > 0)
                {
                    // Fetches earlier choices in one call and clones the #goods_spec_temp row for
                    // each returned record.
                    var rows = DB.Call("goods.GoodsSpec.getAdapter", args.SpecIds) as IList<object>;
                    var i = 0;
                    foreach (Row row in rows)
                    {
                        var specId = row["spec_id"];
                        var tr = Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list")).Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");
                        // Counter i pairs rows with Numbers: with two returned rows and Numbers
                        // {2, 3}, the first row gets 2 and the second gets 3. A shorter Numbers
                        // list leaves later rows at the template value.
                        if (args.WithNumber && args.Numbers!= null && args.Numbers.Count > i)
                        {
                            tr.Field("goods_num").SetValue(ModelUtils.ToGoodsNum(args.Numbers[i]));
                        }
                        i++;
                    }
                }
            }
            else
            {
                Q("body").SetAttr("single", true);
            }

            if (args.GoodsType!= 0)
            {
                Q("#goods_type").SetValue(args.GoodsType).SetState(ElementState.STATE_DISABLED, 0);
            }

            // The whole warehouse id array is set on the warehouse input.
            Q("[qp='warehouse_id']").SetValue(args.WarehouseIdList);

            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Takes conditions from the [qp] inputs under .flat_bar; goods_id is added on every
            // search, including when it is 0.
            var cond = this.ToQueryParam(".flat_bar", "[qp]");
            cond["goods_id"] = args.GoodsId;
            if (args.GoodsType != 0)
            {
                cond["goods_type"] = args.GoodsType;
            }

            Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", cond);
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            if (!args.Multiple)
            {
                // Single mode reads only the checked row and asks for one if none is checked.
                var tr = Q("#goods_list > tr:checked");
                if (tr == null)
                {
                    Alert("请选择货品");
                    return;
                }
                args.SpecInfo = new GoodsSpecBriefInfo
                {
                    SpecId = tr.RecId(),
                    SpecNO = tr.Field("spec_no").StringValue,
                    SpecName = tr.Field("spec_name").StringValue,
                    SpecCode = tr.Field("spec_code").StringValue,
                    Barcode = tr.Field("barcode").StringValue,
                    GoodsNO = tr.Field("goods_no").StringValue,
                    GoodsName = tr.Field("goods_name").StringValue,
                    GoodsId = tr.GetData("goods_id", 0),
                    ShortName = tr.Field("short_name").StringValue
                };
                this.EndDialog(1);
            }
            else
            {
                var needLoadSpecIds = new List<int>();
                int lastTr = 0;
                // Each selected grid id is matched by rec_id against the selection list. A match
                // has its goods_num raised by 1; the rest are gathered and loaded in one batch.
                // Example: with ids 7 and 8 selected and 7 already listed at 2, row 7 becomes 3
                // and 8 is fetched and appended.
                foreach (var id in Q("#goods_list").SelectedRowsId())
                {
                    var tr = Q(string.Format("#spec_select_list > tr[rec_id={0}]", id));
                    if (tr == null)
                    {
                        needLoadSpecIds.Add(id);
                    }
                    else
                    {
                        var num = tr.Field("goods_num");
                        num.SetValue(num.DecimalValue + 1);
                    }
                    lastTr = id;
                }

                if (needLoadSpecIds.Count  >0)
                {
                    var rows = DB.Call("goods.GoodsSpec.getAdapter", needLoadSpecIds) as IList<object>;
                    foreach (Row row in rows)
                    {
                        var specId = row["spec_id"];
                        var tr = Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list")).Bind(row, "spec_id", "goods.GoodsSpec.getAdapter");
                    }
                }
                // lastTr keeps the last id iterated, so only that row ends up checked and scrolled
                // into view.
                if (lastTr != 0)
                {
                    Q("#spec_select_list").UnselectAll();
                    var tr = Q(string.Format("#spec_select_list > tr[rec_id={0}]", lastTr));
                    tr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                }
            }
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // These conditions carry neither goods_id nor goods_type, unlike the main search; the
            // imported codes go in as no_list with type spec_no.
            var param = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            var cond = Q(".flat_bar").ToQueryParam("[qp]");
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                cond.Add("no_list", param.ColumnData);
                cond.Add("no_list_type", "spec_no");
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery",cond);
            }
        }

        [MouseClick("#btn_search_by_goods_no")]
        private void OnClickSearchByGoodsNo()
        {
            var param = new ExcelColumnImportParams { Title = "导入货品编码",ColumnName = "货品编码",MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow,ExcelColumnImportParams>(null, param) == IDOK)
            {
                var cond = this.ToQueryParam(".flat_bar", "[qp]");
                cond["no_list_type"] = "goods_no";
                cond["no_list"] = param.ColumnData;
                Q("#goods_list").DbPageBind("goods.GoodsSpec.batchQuery", cond);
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
            // Deleting requires at least one checked row; every checked row is then destroyed.
            var needRemoveIds = Q("#spec_select_list").SelectedRowsId();
            if (needRemoveIds.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }
            A("#spec_select_list > tr:checked").ForEach(e =>
            {
                e.Destroy();
            });
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            var ids = new List<int>();
            var numArr = new List<decimal>();
            // Walks every non-header row of the selection list, so ids and numArr stay in the same
            // order.
            this.ForEach(element =>
            {
                ids.Add(element.RecId());
                numArr.Add(element.Field("goods_num").DecimalValue);
            }, "#spec_select_list>tr:not(.header)");

            if (ids.Count == 0 && !args.AllowEmpty)
            {
                Alert("请选择货品");
                return;
            }

            args.SpecIds = ids;
            args.Numbers = numArr;

            // SpecIds and Numbers are already written when this check returns, so they stay
            // updated while the dialog remains open.
            if(Q("[qp='warehouse_id']").Value==null)
            {
                Alert("请选择仓库");
                return;
				
            }
			// The warehouse value is cast to an int array before the dialog closes with 1.
			args.WarehouseIdList = (int[])Q("[qp='warehouse_id']").Value;
            this.EndDialog(1);
        }
    }
}
