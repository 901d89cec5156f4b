/*
 * A goods picker window with its parameter class. Goods can be searched by filter bar, GoodsType
 * is applied only to that search, and can also be searched by an imported list of spec codes or
 * barcodes. In single mode, choosing a checked row fills GoodsInfo and closes. In multi mode,
 * chosen rows are added to a second list without duplicates, and save returns that list's ids as
 * GoodsIds. When IsFlowChart is set, the two import searches send a row limit of 100.
 */
using System.Collections;
using System.Collections.Generic;



using CommonUtil;
using LorreZo.Model;
using fastJSON;
using Htmlayout;


namespace LorreZo.Control
{
    // Goods.GoodsSelect
    public class GoodsGoodsSelectParams
    {
        public bool Multiple;             // 多选
        public bool AllowEmpty;           // 是否允许选择0条
        public int GoodsId;               // 当前选中的商品Id,用于初始化
        public int GoodsType;             // 商品类型, 0-普通货品(默认)，1-平台货品(taobao)，2-赠品
        public GoodsGoodsBriefInfo GoodsInfo;  // 输出选择的商品
        public List<int> GoodsIds;             // 输出选择的商品
        public bool IsFlowChart;               // 是物流价，这个是否有用户使用超过100条规则的
    }

    [Window(View = "goods/goods_select/goods_goods_select.html", Title = "货品选择", Width = 1000, Height = 600)]
    public class GoodsGoodsSelectWindow : BaseWindow<GoodsGoodsSelectParams>
    {
        protected override void OnLoad()
        {
            // The list is filled as soon as the window opens, before any prefill of earlier
            // choices.
            OnClickSearch();

            if (args.Multiple)
            {
                // In multi mode, previously chosen ids are fetched in one batch and bound with
                // goods_id as the row id.
                if (args.GoodsIds != null && args.GoodsIds.Count > 0)
                {
                    IList<object> rows = DB.Call("goods.Goods.batchQuery", args.GoodsIds) as IList<object>;
                    foreach (Row r in rows)
                    {
                        object rec_id = r["goods_id"];
                        Element e = Q("#goods_list_temp > tr").Clone().AppendTo(Q("#goods_select_list")).Bind(r, "goods_id", "goods.Goods.batchQuery");
                    }
                }
            }
            else
            {
                // Marks the view as single-select; no right-hand list is filled in this mode.
                Q("body").SetAttr("single", true);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {

            var dic = this.ToQueryParam(".flat_bar");
            // Applied only to the filter search; the spec-code and barcode searches do not send
            // GoodsType.
            dic["GoodsType"] = args.GoodsType;
            Q("#goods_list").DbPageBind("goods.Goods.query", dic);
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            ExcelColumnImportParams p = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p, null) != IDOK)
            {
                return;
            }

            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            if (args.IsFlowChart)
            {
                param["max_column_count"] = 100;  //物流价是展开模板  100条
            }
            // The imported codes are passed with the "spec_no" column name alongside the
            // filter-bar values.
            Q("#goods_list").DbPageBind("goods.Goods.query", param, "spec_no", p.ColumnData);
        }

        [MouseClick("#btn_search_by_barcode")]
        private void OnClickSearchByBarcode()
        {
            ExcelColumnImportParams p = new ExcelColumnImportParams
            {
                Title = "导入条码",
                ColumnName = "条码",
                MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p, null) != IDOK)
            {
                return;
            }

            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            if (args.IsFlowChart)
            {
                param["max_column_count"] = 100;
            }
            // Same as the spec-code search, but matched on the "barcode" column.
            Q("#goods_list").DbPageBind("goods.Goods.query", param, "barcode", p.ColumnData);
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            // Single mode returns the one checked row as a brief info and closes (asking for one
            // when none is checked); multi mode copies selected rows into the right-hand list.
            if (!args.Multiple)
            {
                Element e = Q("#goods_list > tr:checked");
                if (e == null)
                {
                    Alert("请选择货品");
                    return;
                }
                args.GoodsInfo = new GoodsGoodsBriefInfo
                {
                    GoodsId = e.RecId(),
                    GoodsNO = e.Field("goods_no").StringValue,
                    GoodsName = e.Field("goods_name").StringValue,
                    ShortName = e.Field("short_name").StringValue,
                    Alias = e.Field("alias").StringValue,
                    ClassName = e.Field("class_name").StringValue,
                    BrandName = e.Field("brand_name").StringValue,
                    SpecCount = e.Field("spec_count").StringValue
                };
                EndDialog(1);
            }
            else
            {
                List<int> newGoodsIds = new List<int>();
                int lastId = 0;
                // Ids already in the right-hand list are not queried again. lastId still follows
                // every selected id, so the last one is highlighted even if it was already
                // present.
                foreach (int recId in Q("#goods_list").SelectedRowsId(false))
                {
                    Element e = Q(string.Format("#goods_select_list > tr[rec_id={0}]", recId));
                    if (e == null)
                    {
                        newGoodsIds.Add(recId);
                    }
                    lastId = recId;
                }
                if (newGoodsIds.Count > 0)
                {
                    // Only new ids are fetched, in a single batch call.
                    IList<object> rowsGoods = DB.Call("goods.Goods.batchQuery", newGoodsIds) as IList<object>;
                    
                    foreach (Row r in rowsGoods)
                    {
                        object rec_id = r["goods_id"];
                        Element e = Q("#goods_list_temp > tr").Clone().AppendTo(Q("#goods_select_list")).Bind(r, "goods_id", "goods.Goods.batchQuery");
                    }
                }
                if (lastId != 0)
                {
                    // For example, selecting 5 and then 8 when 8 is already listed adds 5, then
                    // checks only 8 and scrolls to it.
                    Q("#goods_select_list").UnselectAll();
                    Element ee = Q(string.Format("#goods_select_list > tr[rec_id={0}]", lastId));
                    ee.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                }
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            Q("#goods_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#goods_select_list")]
        private void OnClickDelete()
        {
            // Deletion is by checked state; a double-click on a chosen row also removes it.
            List<int> selectedIds = Q("#goods_select_list").SelectedRowsId(false);
            if (selectedIds.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }

            A("#goods_select_list > tr:checked").ForEach(e => { e.Destroy(); });
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<int> ids = new List<int>();
            ForEach(element =>
            {
                ids.Add(element.RecId());
            },
            "#goods_select_list>tr:not(.header)");

            // An empty result passes only when AllowEmpty is set; otherwise GoodsIds keeps its
            // previous value.
            if (ids.Count == 0 && !args.AllowEmpty)
            {
                Alert("请选择货品");
                return;
            }
            args.GoodsIds = ids;
            EndDialog(1);
        }
    }
}
