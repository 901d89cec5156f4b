/*
 * Runs a dialog for picking stock specs from wms.StockSpec.query, where each pick is keyed by spec
 * id together with a defect flag. OnLoad sets body attributes, optionally fixes the warehouse and
 * hides the defect controls, then searches. Changing the warehouse clears the selection list and
 * searches again. In single mode a picked row fills args.SpecInfo. In multiple mode picks merge
 * into #spec_select_list with a count per row, and Save turns those rows into parallel lists on
 * args.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    class StockSpecSelectParams
    {
        public bool Multiple;
        public bool WithNumber;
        public int WarehouseId;
        /// <summary>
        /// When true, the two defect elements in the query area are hidden.
        /// </summary>
        public bool isDisplayDefect;

        public bool isShowDefect = true;    //用于控制是否显示次品的复选框，true 显示，false 隐藏

        //只是为了方便
        public GoodsSpecBriefInfo SpecInfo;
        /// <summary>
        /// These lists are filled only by Save, in row order, so index n of each list describes the
        /// same selection row.
        /// </summary>
        public List<int> SpecIds;
        public List<bool> Defects;
        public List<decimal> Numbers;
        public List<Dictionary<string, object>> Details;
    }

    [Window(View = "stock/stock_query/stock_spec_select.html", Title = "单品选择",Width = 1024,Height = 600)]
    class StockSpecSelectWindow : BaseWindow<StockSpecSelectParams>
    {
        protected override void OnLoad()
        {
            Queue(() =>
            {
                if (!args.Multiple)
                {
                    Q("body").SetAttr("single", true);
                }
                if (!args.WithNumber)
                {
                    Q("body").SetAttr("hidden_num", true);
                }
            });

            // 默认查询界面中的仓库。
            if (args.WarehouseId > 0)
            {
                // A fixed warehouse is set as both value and defval, and the selector is disabled.
                Q("#warehouse_id").SetValue(args.WarehouseId).SetAttr("defval", args.WarehouseId).SetState(ElementState.STATE_DISABLED, 0);
            }

            if(args.isDisplayDefect)
            {//默认用单品记录报废时 不显示次品

                Q("#defect_display1").SetStyleAttr("display", "none");//查询区两个不显示
                Q("#defect_display2").SetStyleAttr("display", "none");
            }

            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> cond = this.ToQueryParam(".flat_bar", "[qp]");
            // With the defect checkbox hidden, the query is forced to non-defective stock.
            if (!args.isShowDefect)
            {
                cond["defect"] = false;
            }
            using (DB.Protect(true, 180000))
            {
                Q("#goods_list").DbPageBind("wms.StockSpec.query", cond);
            }
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var param = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // Only the warehouse, the imported codes and the rule that hides defective stock go
                // into this query, so filters typed into the search bar are ignored.
                var cond = new Dictionary<string, object> {
                    { "warehouse_id", args.WarehouseId > 0 ? args.WarehouseId : (int)Q("#warehouse_id").DecimalValue },
                    { "no_list",param.ColumnData }, 
                    { "no_list_type","spec_no" }
                };
                if (!args.isShowDefect)
                {
                    cond["defect"] = false;
                }
                Q("#goods_list").DbPageBind("wms.StockSpec.query", cond);
            }
        }

        [MouseClick("#btn_search_by_goods_no")]
        private void OnClickSearchByGoodsNo()
        {
            var param = new ExcelColumnImportParams { Title = "导入货品编码", ColumnName = "货品编码", MaxCharCount = 39 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // Uses the fixed WarehouseId when above zero, otherwise the selector's value
                // truncated to int.
                var cond = new Dictionary<string, object> {
                    { "warehouse_id", args.WarehouseId > 0 ? args.WarehouseId : (int)Q("#warehouse_id").DecimalValue },
                    { "no_list",param.ColumnData }, 
                    { "no_list_type","goods_no" }
                };
                if (!args.isShowDefect)
                {
                    cond["defect"] = false;
                }
                Q("#goods_list").DbPageBind("wms.StockSpec.query", cond);
            }
        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange(Element e)
        {
            // Clearing first keeps the selection list tied to one warehouse.
            Q("#spec_select_list").ListViewClear();
            OnClickSearch();
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            // In single mode only the first checked row is read, and the dialog closes at once
            // with result 1; with none checked it asks for one.
            if (!args.Multiple)
            {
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
                    Defect = tr.GetData("defect", 0) != 0
                };
                this.EndDialog(1);
            }
            else
            {
                var temp = Q("#goods_spec_temp > tr");
                Element lastTr = null;
                var selectRows = Q("#spec_select_list");
                // Each checked grid row is matched on both spec_id and defect data. The same spec
                // therefore gets separate rows for good and defective stock. Example: if spec 12
                // with defect 0 is listed at 1, checking it again makes 2, while spec 12 with
                // defect 1 adds a new row at 1.
                Q("#goods_list").ForEach(tr =>
                {
                    var specId = tr.GetData("spec_id", 0);
                    var defect = tr.GetData("defect", 0);
                    lastTr = selectRows.Q(":root > tr[data-spec_id={0}][data-defect={1}]".Fmt(specId, defect));
                    if (lastTr == null)
                    {
                        // New rows copy the display fields, store spec_id and defect as data, and
                        // start goods_num at 1.
                        var vals = tr.Fields(false,"spec_no", "goods_no", "goods_name", "goods_brand", "spec_code", "spec_name", "defect");
                        lastTr = temp.Clone();
                        selectRows.Append(lastTr);

                        lastTr.Bind(vals).SetData("spec_id", specId).SetData("defect", defect).Field("goods_num").SetValue(1);
                    }
                    else
                    {
                        var num = lastTr.Field("goods_num");
                        num.SetValue(num.DecimalValue + 1);
                    }
                }, "tr:checked");
                // lastTr is the row touched for the last checked grid row; it alone is left
                // checked and scrolled into view.
                if (lastTr != null)
                {
                    selectRows.UnselectAll();
                    lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                }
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
            if (!Exists("#spec_select_list > tr:checked"))
            {
                Alert("请选择要删除的记录");
                return;
            }
            Q("#spec_select_list").A(":root>tr:checked").ForEach(e =>
            {
                e.Destroy();
            });
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Unlike the goods picker, there is no empty-save option here, so at least one row is
            // required.
            var count = Q("#spec_select_list").RowCount();
            if (count == 0)
            {
                Alert("请选择货品");
                return;
            }
            var specIds = new List<int>();
            var defects = new List<bool>();
            var numArr = new List<decimal>();
            var details = new List<Dictionary<string,object>>();
            this.ForEach(element =>
            {
                specIds.Add(element.GetData("spec_id", 0));
                defects.Add(element.GetData("defect", 0) != 0);
                numArr.Add(element.Field("goods_num").DecimalValue);
                // Each detail holds the row's [field] inputs, minus those marked not_update or
                // not_insert, plus its spec_id.
                var detail = element.Inputs("[field]:not([not_update]):not([not_insert])");
                detail.Add("spec_id", element.GetData("spec_id", 0));
                details.Add(detail);
            }, "#spec_select_list>tr:not(.header)");

            args.SpecIds = specIds;
            args.Defects = defects;
            args.Numbers = numArr;
            args.Details = details;
            this.EndDialog(1);
        }
    }
}
