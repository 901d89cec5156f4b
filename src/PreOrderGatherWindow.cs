/*
 * Shows a pre-trade shortage summary in one of four grid modes chosen by the integer type: by spec
 * (0), by trade (1), by goods (4), and by trade order for any other value. OnLoad or the static
 * Show entry point stores the caller's SelectGoods callback. When trade ids are passed, the window
 * searches at once. changeSearchType switches the mode, restyles which table is active and
 * searches again. OnSearch keeps its query parameters in param, so openOrShrink can reuse them to
 * expand a goods row into detail child rows, and OnClickSelected hands checked spec or trade ids
 * back through SelectGoods.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "sales/pretrade/pre_trade_queue_gather.html", Title = "待分配缺货汇总", Width = 1024, Height = 700)]
    class PreOrderGatherWindow : LackStockGatherWindow
    {
        /// <summary>
        /// Attribute name put on rows that openOrShrink clones in as detail children; the expand,
        /// collapse and double-click handlers skip such rows.
        /// </summary>
        readonly string isChild = "isChild";

        /// <summary>
        /// Attribute name put on a goods row once it has been expanded, so a second open is ignored
        /// and a collapse knows there are children to remove.
        /// </summary>
        readonly string isParent = "isParent";

        protected override void OnLoad()
        {
            Q(".cmdbar").SetStyleAttr("display", "block");

            ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop", "#prop");
            // The returned header map is kept for the goods-mode grid, whose bind in OnSearch
            // passes it as extra column titles.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop", "#prop");

            Q(".show_pic").RemoveAttr("pretrade");
            Q("[pretrade]").RemoveAttr("pretrade");

            // type still holds its default 0 here, so the mode button shows the caption of the
            // option whose mode attribute is 0.
            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", type)).GetText());

            // Without trade ids, the grid is only attached and the callback stored; with them,
            // Init searches straight away and the ids are passed to the bind.
            if (args.tradeIds == null || args.tradeIds.Count == 0)
            {
                Q("#tradegoods_gather").Xcall("attach", "sales.PreTrade.queryGatherForSpec");
                setSelectGoods(args.selectGoods);
            }
            else
            {
                SetTitle("选中订单缺货汇总");
                this.Init(args.selectGoods);
            }
        }

        /// <summary>
        /// Reuses an open window of this name by swapping in the new trade ids and callback and
        /// searching again; only when none exists is a new one created through the owner, with both
        /// values in LackStockGatherParams.
        /// </summary>
        public static PreOrderGatherWindow Show(PreOrderQueueWindow owner, List<int> tradeIds, SelectGoods selectGoods)
        {
            PreOrderGatherWindow win = Window.FromName("PreOrderGatherWindow") as PreOrderGatherWindow;
            if (win != null)
            {
                win.args.tradeIds = tradeIds;
                win.Init(selectGoods);
                win.ShowWindow();
                return win;
            }
            else
            {
                return owner.MakeWindow<PreOrderGatherWindow, LackStockGatherParams>(null, new LackStockGatherParams { tradeIds = tradeIds, selectGoods = selectGoods });
            }
        }

        /// <summary>
        /// Stores the callback and then searches, so the results match the current args.tradeIds.
        /// </summary>
        public void Init(SelectGoods selectGoods)
        {
            this.selectGoods = selectGoods;
            OnSearch();
        }

        /// <summary>
        /// Stores the callback without searching; OnLoad uses this when there are no trade ids.
        /// </summary>
        public void setSelectGoods(SelectGoods selectGoods)
        {
            this.selectGoods = selectGoods;
        }

        /// <summary>
        /// Callback that OnClickSelected invokes with the chosen ids, the current mode and an
        /// optional stock warehouse id; while it is null, the select action does nothing.
        /// </summary>
        private SelectGoods selectGoods;

        /// <summary>
        /// Current query mode, taken from the mode attribute of the chosen option: 0 spec, 1 trade,
        /// 4 goods, anything else trade order.
        /// </summary>
        private int type;

        /// <summary>
        /// Parameters of the latest search; openOrShrink overwrites its type and goods_no entries
        /// to fetch detail rows.
        /// </summary>
        private IDictionary<string, object> param = new Dictionary<string, object>();

        private Dictionary<string, string> goodsCustHeaders;

        /// <summary>
        /// Builds the query from the form, adds the mode, keeps it in param, then binds the grid
        /// that belongs to the mode, passing args.tradeIds in every mode.
        /// </summary>
        protected override void OnSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam();

            queryParam.Add("type", type);
            param = queryParam;

            if (type == 0)
            {
                Dictionary<string, string> cell = new Dictionary<string, string>();
                // Warehouses whose available stock becomes extra spec-mode columns.
                int[] wids = (int[])Q("[qp=stock_available_warehouse_id]").Value;
                if (wids != null)
                {
                    // With more than five chosen, the value is cut to the first five (ids
                    // 1,2,3,4,5,6 become 1,2,3,4,5) and the method returns without binding, so the
                    // user must search again.
                    if (wids.Length > 5)
                    {
                        Alert("可用库存展示仓库最多展示5个仓库数据!");
                        int[] arr = new int[5];
                        Array.ConstrainedCopy(wids, 0, arr, 0, 5);
                        Q("[qp=stock_available_warehouse_id]").SetValue(string.Join(",", arr));
                        return;
                    }
                    // The caption texts are split on commas and numbered from 1, so captions A,B
                    // give column available_num1 titled A可用库存 and column available_num2 titled
                    // B可用库存.
                    string texts = Q("[qp='stock_available_warehouse_id'] > caption").StringValue;
                    string[] arrTexts = texts.Split(',');
                    if (arrTexts != null && arrTexts.Length > 0)
                    {
                        for (int i = 0; i < arrTexts.Length; i++)
                        {
                            cell.Add("available_num" + (i + 1), arrTexts[i] + "可用库存");
                        }
                    }
                }
                Q("#tradegoods_gather").DbPageBind2("sales.PreTrade.queryGatherForSpec", cell, queryParam, args.tradeIds);
            }

            else if (type == 1)
            {
                Q("#tradegoods_gather2").DbPageBind("sales.PreTrade.queryGatherForTrade", queryParam, args.tradeIds);
            }
            else if (type == 4)
            {
                Q("#tradegoods_gather4").DbPageBind2("sales.PreTrade.queryGatherForGoods", goodsCustHeaders, queryParam, args.tradeIds);
            }
            else
            {
                Q("#tradegoods_gather3").DbPageBind("sales.PreTrade.queryGatherForTradeOrder", queryParam, args.tradeIds);
            }
            // Runs after every bind, whatever the mode.
            OnClickTarget(Q("#show_goods_pic"));
        }

        [Command("#mnu_query_for_spec")]
        [DblClickTR("#tradegoods_gather4")]
        private void OnDBLClickList(Element e)
        {
            // 按货品
            Element tr = Q("#tradegoods_gather4").SelectedRow();
            // Acts only in goods mode, on a selected top-level row; detail child rows added by
            // openOrShrink are ignored.
            if (type != 4 || null == tr || tr.AttrExists(isChild))
            {
                return;
            }
            if (type == 4)
            {
                type = 0;
            }
            // Copies the row's goods_no into the goods number filter before the mode switch, so
            // the following search is narrowed to that goods.
            Q("[qp=goods_no]").SetText(tr.Field("goods_no").StringValue);
            // changeSearchType sets type again from the mode attribute of the element Q returns
            // for this selector, so the assignment above is overwritten; it then restyles the
            // tables and searches.
            changeSearchType(Q("#opt_query_mode>option"));
        }

        /// <summary>
        /// Expands (type true) or collapses (type false) one goods-mode row; the bool parameter
        /// hides the field of the same name, which is why the field is read as this.type.
        /// </summary>
        private void openOrShrink(Element e, bool type)
        {
            // 按货品
            if (this.type != 4 || null == e || e.AttrExists(isChild))
            {
                return;
            }

            // Opening a row that is already expanded, or collapsing one that is not, does nothing.
            if ((type && e.AttrExists(isParent)) || (!type && !e.AttrExists(isParent)))
            {
                return;
            }

            int goodsId = e.GetData("goods_id", 0);
            int warehouseId = e.GetData("warehouse_id", 0);
            // The key is the two ids joined as text, so goods 12 in warehouse 3 gives 123; child
            // rows carry it in their parent attribute so a collapse can find them.
            string parent = string.Empty + goodsId + warehouseId;

            if (!type && e.AttrExists(isParent))
            {
                e.RemoveAttr(isParent);
                // Children are looked up among the row's siblings; the spans that stretched the
                // goods columns over them are then removed.
                e.Parent.A(string.Format("tr[parent={0}]", parent)).ForEach(o => o.Destroy());
                e.A(":root > td[rowspan]").ForEach(o => o.RemoveAttr("rowspan"));
            }
            else
            {
                // Each child is inserted after the previous one, directly below the parent, so the
                // detail rows keep the order DB.Rows returned.
                int startIndex = e.Index;
                startIndex += 1;

                // Reuses the last search's filters but forces spec mode and this row's goods_no to
                // fetch the detail rows.
                param["type"] = 0;
                Element ele = e.Field("goods_no");
                param["goods_no"] = ele.StringValue;

                RowSet rows = DB.Rows("sales.PreTrade.getDetail", param);
                List<string> headers = new List<string> { "goods_no", "goods_name", "short_name", "brand_name", "class_id", "prop1", "prop2", "prop3", "prop4", "prop5", "prop6" };
                headers.ForEach(o =>
                {
                    // Goods-level cells span the parent plus every child, so 3 detail rows give
                    // rowspan 4; with no rows the span is 1 and nothing is inserted.
                    e.Field(o.ToString()).SetAttr("rowspan", rows.Count + 1);
                });

                foreach (Row r in rows)
                {
                    Element clone = e.Clone();
                    // The clone copies the new spans, so they are stripped before it becomes a
                    // child; isParent is set only inside the loop, so the row stays unmarked when
                    // no detail rows come back.
                    clone.A(":root > td").ForEach(o => o.RemoveAttr("rowspan"));
                    clone.SetAttr(isChild, string.Empty);
                    e.SetAttr(isParent, string.Empty);

                    Q("#tradegoods_gather4").Insert(clone, startIndex++);

                    // The clone is filled from the detail row, and the element that Bind returns
                    // gets the parent key.
                    Element cloneEle = clone.Bind(r, "rec_id", "sales.PreTrade.queryGatherForGoods");
                    cloneEle.SetAttr("parent", parent);
                }
            }
        }

        [Command("#open_detail,#shrink_detail")]
        private void OnOpenDetail(Element e)
        {
            if (null == e)
            {
                return;
            }

            // The id of the clicked command decides the direction: open_detail expands, and any
            // other id collapses.
            bool type = "open_detail".Equals(e.Attr("id").ToString()) ? true : false;

            // Each selected goods row is expanded or collapsed on its own.
            List<Element> eles = Q("#tradegoods_gather4").SelectedRows();

            eles.ForEach(o =>
            {
                if (null == o)
                {
                    return;
                }
                openOrShrink(o, type);
            });
        }

        [Command("#mnu_selected")]
        [Click("#btn_seleted")]
        private void OnClickSelected()
        {
            // Only spec mode (spec_id from the first grid) and trade mode (trade_id from the
            // second grid) can hand a selection back; any other mode returns at once.
            List<int> ids = new List<int>();
            string column_name = string.Empty;
            string selector = string.Empty;

            if (type == 0)
            {
                column_name = "spec_id";
                selector = "#tradegoods_gather>tr:not(.header):checked";
            }
            else if (type == 1)
            {
                column_name = "trade_id";
                selector = "#tradegoods_gather2>tr:not(.header):checked";
            }
            else
            {
                return;
            }

            // Reads the id from each checked non-header row; a row that lacks the data adds 0.
            ForEach(element =>
            {
                ids.Add(element.GetData(column_name, 0));
            }, selector);

            if ((ids.Count <= 0))
            {
                Alert("请选择要操作的货品");
            }
            else
            {
                // A warehouse filter of 0 is passed as null, so the callback gets no warehouse
                // rather than warehouse 0.
                object stockWarehouseId = null;
                if (selectGoods != null)
                {
                    int whid = Q("[qp=warehouse_id]").IntegerValue;
                    if (whid != 0) stockWarehouseId = whid;
                    selectGoods(ids, type, stockWarehouseId);
                }
            }
        }

        /// <summary>
        /// Only the table for the new mode loses noneselect. Platform columns show only in the
        /// fallback mode, and the select button shows only in modes 0 and 1. The available-stock
        /// warehouse picker stays only in mode 0 and is cleared in every other mode, so OnSearch
        /// reads no warehouse ids there. A new search follows.
        /// </summary>
        [MouseClick("#opt_query_mode>option")]
        private void changeSearchType(Element e)
        {
            type = e.AttrInt("mode");
            Q("#btn_query_type").SetText(e.GetText());
            if (type == 0)
            {
                Q("#table1").RemoveAttr("noneselect");
                Q("#table2").SetAttr("noneselect", true);
                Q("#table3").SetAttr("noneselect", true);
                Q("#table4").SetAttr("noneselect", true);
                A(".show_pic").ForEach(o => o.RemoveAttr("noneselect"));
                A(".platform").ForEach(o => o.SetStyleAttr("display", "none"));
                Q("#btn_seleted").SetStyleAttr("display", "block");
                Q("[qp=stock_available_warehouse_id]").Parent.SetStyleAttr("display", "block");
            }
            else if (type == 1)
            {
                Q("#table2").RemoveAttr("noneselect");
                Q("#table1").SetAttr("noneselect", true);
                Q("#table3").SetAttr("noneselect", true);
                Q("#table4").SetAttr("noneselect", true);
                A(".show_pic").ForEach(o => o.RemoveAttr("noneselect"));
                A(".platform").ForEach(o => o.SetStyleAttr("display", "none"));
                Q("#btn_seleted").SetStyleAttr("display", "block");
                Q("[qp=stock_available_warehouse_id]").SetValue(null);
                Q("[qp=stock_available_warehouse_id]").Parent.SetStyleAttr("display", "none");
            }
            else if (type == 4)
            {
                Q("#table4").RemoveAttr("noneselect");
                Q("#table1").SetAttr("noneselect", true);
                Q("#table2").SetAttr("noneselect", true);
                Q("#table3").SetAttr("noneselect", true);
                A(".show_pic").ForEach(o => o.SetAttr("noneselect", true));
                A(".platform").ForEach(o => o.SetStyleAttr("display", "none"));
                Q("#btn_seleted").SetStyleAttr("display", "none");
                Q("[qp=stock_available_warehouse_id]").SetValue(null);
                Q("[qp=stock_available_warehouse_id]").Parent.SetStyleAttr("display", "none");
            }
            else
            {
                Q("#table3").RemoveAttr("noneselect");
                Q("#table1").SetAttr("noneselect", true);
                Q("#table2").SetAttr("noneselect", true);
                Q("#table4").SetAttr("noneselect", true);
                A(".show_pic").ForEach(o => o.RemoveAttr("noneselect"));
                A(".platform").ForEach(o => o.SetStyleAttr("display", "block"));
                Q("#btn_seleted").SetStyleAttr("display", "none");
                Q("[qp=stock_available_warehouse_id]").SetValue(null);
                Q("[qp=stock_available_warehouse_id]").Parent.SetStyleAttr("display", "none");
            }
            OnSearch();
        }
    }
}
