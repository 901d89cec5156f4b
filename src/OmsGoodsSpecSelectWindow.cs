/*
 * Lets the user search goods specs and return either one spec or a list of specs with quantities,
 * remarks and optional prices through OmsGoodsSpecSelectParams. In single mode a double-click or
 * the select menu fills args.SpecInfo from the checked row and closes. In multiple mode the
 * checked search rows are merged into the selection list, one row per spec and defect pair, and
 * the edit handlers keep price, ratio and amount consistent and mark rows as manually changed.
 * Saving checks each quantity and writes parallel lists into args, which the caller reads after
 * IDOK.
 */
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "sales/oms_goods_spec_select.html", Title = "单品选择", Width = 1024, Height = 600)]
    class OmsGoodsSpecSelectWindow : BaseWindow<OmsGoodsSpecSelectParams>
    {
        Dictionary<string, string> specCustHeaders;
        bool usePageParam = false;
        bool gblIntCheck = true;
        protected override void OnLoad()
        {
            // The custom spec property headers are loaded once and reused by every search;
            // custom_price1 and custom_price2 copy the prop7 and prop8 headers, or an empty string
            // when those keys are absent.
            this.specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#specprop", string.Empty, true);
            this.specCustHeaders.Add("custom_price1", this.specCustHeaders.GetValue("prop7", string.Empty));
            this.specCustHeaders.Add("custom_price2", this.specCustHeaders.GetValue("prop8", string.Empty));

            // gblIntCheck drives both the digits-only filter below and the quantity check in
            // OnClickSave.
            this.gblIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);
            this.usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            if (gblIntCheck)
            {
                Q("#num_temp").SetAttr("filter", "0~9", true); // 货品数量 正整数
            }

            Queue(() =>
            {
                // Each flag is set as an attribute on body, so the view alone decides what it
                // hides or changes.
                if (!args.Multiple)
                {
                    Q("body").SetAttr("single", true, true);
                }
                if (!args.WithNumber)
                {
                    Q("body").SetAttr("hidden_num", true, true);
                }
                if (!args.WithRemark)
                {
                    Q("body").SetAttr("hidden_remark", true, true);
                }
                if (!args.IsShowDiscount)
                {
                    Q("body").SetAttr("hidden_price", true, true);
                }

            }); // 布局之前执行

            // A positive WarehouseId is set as both value and defval; LockWarehouse is honoured
            // only in this branch, so a zero id never disables the selector.
            if (args.WarehouseId > 0)
            {
                var whEl = Q("#warehouse_id");
                whEl.SetValue(args.WarehouseId, true);
                whEl.SetAttr("defval", args.WarehouseId, true);
                if (args.LockWarehouse)
                {
                    Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }

            if (args.SpecNo != null)
            {
                Q("[qp='spec_no']").SetValue(args.SpecNo, true);
            }

            if (args.isBatchOperate)
            {
                Q("#message").SetStyleAttr("display", "block", true);
                Q("#count_num").SetText(args.CountNum, true);
            }

            // The selection list uses the price-bearing query only when discounts are shown,
            // matching the price fields filled in OnDbClickGoodsList.
            if (args.IsShowDiscount)
            {
                Q("#spec_select_list").Xcall("attach", "sales.TradeQuery.queryNullWithPrice");
            }
            else
            {
                Q("#spec_select_list").Xcall("attach", "sales.TradeQuery.queryNull");
            }

            if (DB.Cfg.Get("goods_spec_select_auto_search", true))
            {
                this.OnClickSearch();
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var par = this.ToQueryParam(".flat_bar");
            // queryMyWhStockSpec adds my_warehouse_stockspec on top of the filter bar values; the
            // by-number search below applies the same flag.
            if (args.queryMyWhStockSpec)
            {
                par["my_warehouse_stockspec"] = true;
            }
            using (DB.Protect(true, 180000))
            {
                Q("#goods_list").DbPageBind2("sales.TradeQuery.querySpec", this.specCustHeaders, par);
            }
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var importParam = new ExcelColumnImportParams() { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39, MaxRowCount = 100 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParam) == IDOK)
            {
                // With batch_search_use_page_param on, the filter bar values are kept and narrowed
                // by the imported numbers; otherwise the numbers alone drive the search.
                var par = usePageParam ? this.ToQueryParam(".flat_bar") : new Dictionary<string, object>();
                par["no_list"] = importParam.ColumnData;
                // More than 100 imported numbers stop here with an alert, and nothing is bound.
                if(importParam.ColumnData.Length > 100)
                {
                    Alert("最多录入条数，不得多于100条");
                    return;
                }
                if (args.queryMyWhStockSpec)
                {
                    par["my_warehouse_stockspec"] = true;
                }
                Q("#goods_list").DbPageBind("sales.TradeQuery.querySpec", par);
            }
        }

        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Element e)
        {
            // Changing the warehouse re-runs the full filter-bar search, including the
            // queryMyWhStockSpec flag.
            this.OnClickSearch();
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            if (!args.Multiple)
            {
                // 单选不会合并相同明细
                var el = Q("#goods_list > tr:checked");
                if (el == null)
                {
                    this.Alert("请选择货品");
                    return;
                }
                // The row's RecId becomes SpecId, and Defect is true for any nonzero defect value.
                args.SpecInfo = new GoodsSpecBriefInfo
                {
                    SpecId = el.RecId(),
                    SpecNO = el.Field("spec_no").StringValue,
                    SpecName = el.Field("spec_name").StringValue,
                    SpecCode = el.Field("spec_code").StringValue,
                    Barcode = el.Field("barcode").StringValue,
                    GoodsNO = el.Field("goods_no").StringValue,
                    GoodsName = el.Field("goods_name").StringValue,
                    ShortName = el.Field("short_name").StringValue,
                    GoodsId = el.GetData<int>("goods_id"),
                    Defect = el.GetData<int>("defect") != 0,
                    ImgUrl = el.Field("img_url").StringValue
                };
                EndDialog(IDOK);
            }
            else
            {
                var temp = Q("#goods_spec_temp > tr");
                Element lastTr = null;
                var selectRows = Q("#spec_select_list");
                // Each checked search row is looked up in the selection list by both spec_id and
                // defect, so the same spec as a defect item and as a good item gets two separate
                // rows.
                Q("#goods_list").ForEach(tr =>
                {
                    int specId = tr.GetData<int>("spec_id");
                    int defect = tr.GetData<int>("defect");
                    lastTr = selectRows.Q($":root > tr[data-spec_id={specId}][data-defect={defect}]");
                    if (lastTr == null)
                    {
                        var fields = tr.Fields(true, "spec_no", "goods_no", "goods_name", "short_name", "goods_brand", "spec_code", "spec_name", "defect", "img_url");
                        lastTr = temp.Clone();
                        selectRows.Append(lastTr, true);
                        // A new row starts at quantity 1 and copies nine display fields from the
                        // search row; spec_id and defect are kept as data for this lookup and for
                        // OnClickSave.
                        lastTr.Bind(fields).SetData("spec_id", specId).SetData("defect", defect).Field("goods_num").SetValue(1, true);
                        if (args.IsShowDiscount)
                        {
                            // With discounts, the price is fetched per spec and the row starts at
                            // ratio 1, so share price and share amount both equal the retail
                            // price.
                            var row = DB.Row("sales.TradeQuery.getSpecPrice", specId);
                            var price = row.GetValue("price", 0).ToDecimal();
                            lastTr.Field("retail_price").SetValue(price, true);
                            lastTr.Field("discount_ratio").SetValue(1, true);
                            lastTr.Field("share_price").SetValue(price, true);
                            lastTr.Field("share_amount").SetValue(price, true);
                        }
                        // Defect is first bound as the raw number; its display is then replaced by
                        // the yes_no transform, while the data value stays numeric for the lookup.
                        lastTr.Field("defect").SetValue(Session.Transform("yes_no", defect), true);
                    }
                    else
                    {
                        // A spec already in the list gains one unit: a row at 2 with retail 50 and
                        // ratio 0.9 becomes 3, and share_amount becomes ModelUtils.ToAmount of
                        // 135.
                        var field_goods_num = lastTr.Field("goods_num");
                        field_goods_num.SetValue(field_goods_num.DecimalValue + 1, true);
                        if (args.IsShowDiscount)
                        {
                            lastTr.Field("share_amount").SetValue(ModelUtils.ToAmount(field_goods_num.DecimalValue * lastTr.Field("retail_price").DecimalValue * lastTr.Field("discount_ratio").DecimalValue), true);
                        }
                    }
                }, "tr:checked");
                // lastTr holds the row touched for the last checked search row, new or merged; it
                // stays null when no row was checked.
                if (lastTr != null)
                {
                    // 滚动到最后插入的行
                    selectRows.UnselectAll();
                    lastTr.SetState(ElementState.STATE_CHECKED, 0, true).ScrollToView();
                }
            }
        }

        [EditValueChanged("[field=goods_num],[field=discount_ratio]")]
        void OnDiscountNumChange(Element e)
        {
            // Quantity or ratio edits recompute share_price as retail times ratio and share_amount
            // as quantity times retail times ratio: 4 units at 25 with ratio 0.8 give 20 and 80.
            if (args.IsShowDiscount)
            {
                Element node = e.SelectParent("tr", 0);
                var el_goods_num = node.Field("goods_num");
                var el_retail_price = node.Field("retail_price");
                var el_discount_ratio = node.Field("discount_ratio");
                var goods_num = el_goods_num.DecimalValue;
                var retail_price = el_retail_price.DecimalValue;
                var discount_ratio = el_discount_ratio.DecimalValue;

                node.Field("share_price").SetValue(ModelUtils.ToAmount(retail_price * discount_ratio), true);
                node.Field("share_amount").SetValue(ModelUtils.ToAmount(goods_num * retail_price * discount_ratio), true);
                // manual_change marks the row, and OnClickSave passes the flag along with the
                // row's inputs.
                node.SetData("manual_change", true, true);
            }
        }

        [EditValueChanged("[field=share_price]")]
        void OnDiscountPriceChange(Element e)
        {
            if (args.IsShowDiscount)
            {
                Element node = e.SelectParent("tr", 0);

                var el_goods_num = node.Field("goods_num");
                var el_retail_price = node.Field("retail_price");
                var el_share_price = node.Field("share_price");
                var el_discount_ratio = node.Field("discount_ratio");
                var goods_num = el_goods_num.DecimalValue;
                var retail_price = el_retail_price.DecimalValue;
                var share_price = el_share_price.DecimalValue;
                // The ratio is derived back from the edited price, and a zero retail price gives
                // ratio 0 instead of a decimal division error: retail 50 and price 40 give 0.8,
                // and 3 units then give an amount of 120.
                var discount_ratio = retail_price == 0 ? 0 : share_price / retail_price;

                // The ratio field shows ModelUtils.ToAmount of the ratio, but the amount below is
                // computed from the unconverted ratio.
                node.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discount_ratio), true);
                node.Field("share_amount").SetValue(ModelUtils.ToAmount(goods_num * retail_price * discount_ratio), true);
                node.SetData("manual_change", true, true);
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            Q("#spec_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#spec_select_list")]
        void OnClickDelete()
        {
            if (!Exists("#spec_select_list > tr:checked"))
            {
                this.Alert("请选择要删除的记录");
                return;
            }
            Q("#spec_select_list").A(":root>tr:checked").ForEach(e => e.Destroy());
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            int rowCount = Q("#spec_select_list").RowCount();
            // With allowEmptySelect, an empty list still closes with IDOK and empty result lists.
            if (!args.allowEmptySelect && rowCount == 0)
            {
                this.Alert("请选择货品");
                return;
            }
            string checkMsg = string.Empty;
            List<int> specIds = new List<int>();
            List<bool> defects = new List<bool>();
            List<decimal> nums = new List<decimal>();
            List<Dictionary<string, object>> datas = new List<Dictionary<string, object>>();
            List<string> remarks = new List<string>();

            // The five lists are filled in step, one entry per row, so index i in each refers to
            // the same row; after the first failing quantity the remaining rows are skipped, and
            // nothing is written to args.
            this.ForEach(element =>
            {
                if (!string.IsNullOrEmpty(checkMsg))
                {
                    return;
                }
                decimal number = element.Field("goods_num").DecimalValue;
                string msg = TradeUtils.checkGoodsNum(this.gblIntCheck, number);
                if (!string.IsNullOrEmpty(msg))
                {
                    checkMsg = msg;
                    return;
                }
                specIds.Add(element.GetData<int>("spec_id"));
                defects.Add(element.GetData<int>("defect") != 0);
                nums.Add(number);
                // Inputs marked not_update or not_insert are left out of the detail dictionary.
                var mData = element.Inputs("[field]:not([not_update]):not([not_insert])");
                mData.Add("manual_change", element.GetData<bool>("manual_change"));
                datas.Add(mData);
                remarks.Add(element.Field("remark").StringValue);
            }, "#spec_select_list>tr:not(.header)");

            if (!string.IsNullOrEmpty(checkMsg))
            {
                this.Alert(checkMsg);
                return;
            }

            args.SpecIds = specIds;
            args.Defects = defects;
            args.Numbers = nums;
            args.Details = datas;
            args.Remarks = remarks;
            EndDialog(IDOK);
        }

    }
}
