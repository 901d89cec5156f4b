/**
 * 供应商单品选择窗口
 * */

using System.Collections.Generic;
using System.Linq;
using Htmlayout;

using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Input and output for the spec selection window. SpecInfo is filled in single-select mode,
    /// and Details is filled when saving in multi-select mode.
    /// </summary>
    class ProviderGoodsSpecSelectParams
    {
        /// <summary>
        /// 是否可以多选
        /// </summary>
        public bool Multiple;
        /// <summary>
        /// 是否选择组合装查询 (false-单品，true-组合装)
        /// </summary>
        public bool SelectSuite = false;

        /// <summary>
        /// 出参绑定的对象
        /// </summary>
        public ProviderGoodsInfo SpecInfo;
        /// <summary>
        /// 已经添加的明细字段
        /// </summary>
        public List<Dictionary<string, object>> Details;
    }

    /// <summary>
    /// A snapshot of one chosen row, copied from the list row's fields and data attributes.
    /// </summary>
    class ProviderGoodsInfo
    {
        public int ItemId;
        public string ItemNo;
        public string SpecName;
        public string SpecCode;
        public string SpecBarcode;

        public string GoodsNO;
        public string GoodsName;
        public string BrandName;
        public string GoodsType;

        /// <summary>
        /// Prices are read from row data and default to 0 when missing.
        /// </summary>
        public decimal BasePrice;
        public decimal FixedPrice;
        public decimal MarketPrice;
    }

    /// <summary>
    /// 供应商单品(规格)选择窗口
    /// </summary>
    [Window(
        View = "fenxiao/provider/goods/provider_goods_select.html",
        Title = "单品选择",
        Width = 1024,
        Height = 600
    )]
    class ProviderGoodsSpecSelectWindow : BaseWindow<ProviderGoodsSpecSelectParams>
    {
        protected override void OnLoad()
        {
            // The "single" attribute on body lets the view adapt its layout for single selection.
            if (!this.args.Multiple)
            {//单选
                this.Q("body").SetAttr("single");
            }

            if (this.args.SelectSuite)
            {//组合装
                this.SetTitle("组合装选择");
            }

            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// 查询列表
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var parameters = this.ToQueryParam(".flat_bar", "[qp]");
            // Goods type 2 selects suites and 1 selects single items, based on SelectSuite.
            parameters["goods_type"] = this.args.SelectSuite ? 2 : 1;

            this.Q("#goods_list").DbPageBind(
                "fenxiao.goods.InProviderGoods.querySimpleGoodsItem",
                parameters,
                null
                );

            // The paging cursors are recomputed after every bind so that the prev and next buttons
            // match the rows now shown.
            this.setSearchIndex();
        }

        /// <summary>
        /// 双击确认 回车确认
        /// </summary>
        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            // In single mode a double-click or Enter takes the checked row and closes. Without a
            // checked row nothing happens.
            if (!this.args.Multiple)
            {
                Element el = this.Q("#goods_list > tr:checked");
                if (el == null)
                {
                    return;
                }
                this.args.SpecInfo = new ProviderGoodsInfo
                {
                    ItemId = el.GetData("item_id", 0),
                    ItemNo = el.Field("item_no").StringValue,
                    SpecName = el.Field("spec_name").StringValue,
                    SpecCode = el.Field("spec_code").StringValue,
                    SpecBarcode = el.Field("spec_barcode").StringValue,
                    GoodsNO = el.Field("goods_no").StringValue,
                    GoodsName = el.Field("goods_name").StringValue,
                    BrandName = el.Field("brand_name").StringValue,
                    GoodsType = el.Field("goods_type").StringValue,
                    BasePrice = el.GetData("base_price", 0m),
                    FixedPrice = el.GetData("fixed_price", 0m),
                    MarketPrice = el.GetData("market_price", 0m)
                };

                //关闭
                this.EndDialog(1);
                return;
            }

            //custom code that create items dynamically
            var temp = Q("#goods_spec_temp > tr");
            // lastTr ends up as the selection-list row for the last checked goods row, whether it
            // was newly added or already present, so that row gets highlighted.
            Element lastTr = null;
            var selectRows = this.Q("#spec_select_list");
            this.Q("#goods_list").ForEach(tr =>
            {
                var itemId = tr.GetData("item_id", 0);
                // Rows are matched on item_id, so checking an item that is already listed adds no
                // duplicate.
                lastTr = selectRows.Q($":root > tr[data-item_id={itemId}]");
                if (lastTr == null)
                {
                    var parameters = tr.Fields(false, "item_no", "spec_name", "spec_code", "spec_barcode", "goods_no", "goods_name", "brand_name", "goods_type");

                    // New rows are cloned from the hidden template and carry the three prices as
                    // data for OnClickSave to read.
                    lastTr = temp.Clone();
                    selectRows.Append(lastTr);
                    lastTr
                    .Bind(parameters)
                    .SetData("item_id", itemId)
                    .SetData("base_price", tr.GetData("base_price", 0m))
                    .SetData("fixed_price", tr.GetData("fixed_price", 0m))
                    .SetData("market_price", tr.GetData("market_price", 0m));
                }
            }, "tr:checked");

            // Stays null when no goods row was checked, in which case the selection is left
            // untouched.
            if (lastTr != null)
            {
                selectRows.UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED)
                .ScrollToView();
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        [Click("#btn_clear")]
        void OnClickClear()
        {
            this.Q("#spec_select_list").ListViewClear();
        }

        /// <summary>
        /// 双击删除
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#spec_select_list")]
        void OnClickDelete()
        {
            // Deleting needs at least one checked row in the selection list; each checked row is
            // removed.
            if (!this.Exists("#spec_select_list > tr:checked"))
            {
                this.Alert("请选择要删除的记录");
                return;
            }

            this.Q("#spec_select_list").A(":root>tr:checked").ForEach(e =>
            {
                e.Destroy(true);
            });
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Saving with an empty selection list is refused.
            int count = this.Q("#spec_select_list").RowCount();
            if (count == 0)
            {
                Alert("请选择货品");
                return;
            }

            var details = new List<Dictionary<string, object>>();
            // The header row is skipped, and each remaining row becomes one detail dictionary with
            // its editable inputs, item_id and prices.
            this.ForEach(element => {
                var row = element.Inputs("[field]:not([not_update]):not([not_insert])");
                row["item_id"] = element.GetData("item_id", 0);
                // Prices are formatted with two decimals: 12.5 becomes "12.50" and 0 becomes
                // "0.00".
                row["base_price"] = element.GetData("base_price", 0m).ToString("#0.00");
                row["fixed_price"] = element.GetData("fixed_price", 0m).ToString("#0.00");
                row["market_price"] = element.GetData("market_price", 0m).ToString("#0.00");
                details.Add(row);
            }, "#spec_select_list>tr:not(.header)");
            this.args.Details = details;
            this.EndDialog(1);
        }

        [Click("#btn_next_page")]
        void OnClickNextPage(Element e)
        {
            // Paging passes the cursor that setSearchIndex stored on the button.
            this.Q("#goods_list").Xcall("next_page", e.GetData("search_after", string.Empty));
            this.setSearchIndex();
        }

        [Click("#btn_prev_page")]
        void OnClickPrevPage(Element e)
        {
            this.Q("#goods_list").Xcall("prev_page", e.GetData("search_previous", string.Empty));
            this.setSearchIndex();
        }

        /// <summary>
        /// It builds "recId,modified" cursors from the first and last data rows. Example: a first
        /// row with id 5 and modified value m gives "5,m". When the list is empty, the buttons keep
        /// their previous cursors.
        /// </summary>
        void setSearchIndex()
        {
            string previousId = string.Empty;
            string afterId = string.Empty;
            var datas = this.Q("#goods_list").FindAll(":root > tr:not(.header)");
            if (datas == null || datas.Count == 0)
            {
                return;
            }
            var first = datas[0];
            var last = datas[datas.Count - 1];
            previousId = first.RecId() + "," + first.GetData("modified", string.Empty);
            afterId = last.RecId() + "," + last.GetData("modified", string.Empty);
            this.Q("#btn_prev_page").SetData("search_previous", previousId);
            this.Q("#btn_next_page").SetData("search_after", afterId);
        }
    }
}
