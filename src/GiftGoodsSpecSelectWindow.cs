/*
 * Lets the user pick goods specs from a paged search list, collect them with quantities in a
 * selection list, and add them to the orders in args.IDS. OnLoad loads the custom spec-property
 * headers once, presets the warehouse and runs the first search; every plain search sends those
 * headers with the .flat_bar inputs to sales.TradeQuery.querySpec. Double-click or the select
 * command copies checked result rows into #spec_select_list: a new spec gets a cloned template
 * row, and a spec already listed gets its quantity raised by one. Save collects per-row values
 * into args and into one dictionary per spec, then calls sales.TradeEdit.batchInsertTradeOrder. If
 * that call returns failures, an error list opens whose force button resends the same specs for
 * the chosen orders with the force flag set.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo.Control
{
    /// <summary>
    /// Carries the caller's settings in and the selection out; SpecIds, Numbers, Remarks and
    /// Amounts are written by OnClickSave only after every row passes the quantity check.
    /// </summary>
    internal class GiftGoodsSpecSelectParams
    {
        /// <summary>
        /// When false, the body gets the hidden_num attribute once the queued step runs in OnLoad.
        /// </summary>
        public bool WithNumber;
        public int WarehouseId;
        /// <summary>
        /// Has effect only together with a WarehouseId above zero, which disables the warehouse
        /// selector.
        /// </summary>
        public bool LockWarehouse;
        /// <summary>
        /// Sent as the first argument of batchInsertTradeOrder on the first, non-forced save
        /// attempt.
        /// </summary>
        public List<int> IDS;
        /// <summary>
        /// Passed to getSpecForSales for each newly added row and stored as is_gift in every spec
        /// dictionary.
        /// </summary>
        public bool isGift;
        public List<int> SpecIds;
        public List<bool> Defects;
        public List<decimal> Numbers;
        public List<string> Remarks;
        public List<decimal> Amounts;
    }

    [Window(View = "sales/gift_goods_spec_select.html", Title = "单品选择", Width = 1024, Height = 600)]
    class GiftGoodsSpecSelectWindow : BaseWindow<GiftGoodsSpecSelectParams>
    {
        /// <summary>
        /// Custom spec-property names from LoadCustomPropName, plus custom_price1 and custom_price2
        /// entries that copy the prop7 and prop8 names; every OnClickSearch sends this dictionary
        /// with the query.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// Overwritten in OnLoad from the gbl_goods_int_count setting, with true as the fallback.
        /// </summary>
        private bool gblIntCheck = true;
        public GiftGoodsSpecSelectWindow()
        {
        }
        protected override void OnLoad()
        {
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop");
            // Dictionary.Add throws if the loaded names already contain custom_price1 or
            // custom_price2; a missing prop7 or prop8 yields the fallback passed to GetValue.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", ""));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", ""));
            gblIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);
            if(gblIntCheck)
            {
                // The filter goes on the #num_temp template field, so quantity entry is restricted
                // only while the setting is on.
                Q("#num_temp").SetAttr("filter","0~9");
            }
            Queue(()=> {
                if (!args.WithNumber)
                {
                    Q("body").SetAttr("hidden_num", true);
                }
            });

            // A WarehouseId of zero or below leaves the selector at its page default and ignores
            // LockWarehouse; defval records the preset value.
            if (args.WarehouseId > 0)
            {
                Element w = Q("#warehouse_id");
                w.SetValue(args.WarehouseId).SetAttr("defval", args.WarehouseId);
                if (args.LockWarehouse)
                {
                    w.SetState(ElementState.STATE_DISABLED);
                }
            }

            // Attaches a query name to the selection list before the first search runs.
            Q("#spec_select_list").Xcall("attach", "sales.TradeQuery.queryNulldetail");
            // Runs after the warehouse preset, so the first result list already uses that
            // warehouse.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar");
            // The header dictionary and the query parameters go together as the argument array.
            Q("#goods_list").DbPageBind2("sales.TradeQuery.querySpec", new object[] { specCustHeaders, queryParams });
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var paramForImp = new ExcelColumnImportParams() { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39, MaxRowCount = 100 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, paramForImp) == IDOK)
            {
                Dictionary<string, object> queryParams = new Dictionary<string, object>()
                {
                    {"no_list" ,paramForImp.ColumnData}
                };
                // A second limit check after the import dialog returns; if there are more than 100
                // codes, the search is skipped.
                if (paramForImp.ColumnData.Length > 100)
                {
                    Alert("最多录入条数，不得多于100条");
                    return;
                }
                // This search sends only no_list, through DbPageBind, without the custom headers
                // or the .flat_bar filters; the next plain search replaces its results.
                Q("#goods_list").DbPageBind("sales.TradeQuery.querySpec", new object[] { queryParams });

            }
        }

        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Element e)
        {
            OnClickSearch();
        }

        [DblClickTR("#goods_list"),Command("#mnu_select")]
        void OnDbClickGoodsList()
        {
            Element temp = Q("#goods_spec_temp > tr");
            var lastTr = (Element)null;
            var selectRows=Q("#spec_select_list");
            // For each checked result row, looks for a selection row with the same data-spec_id.
            // For example, selecting spec 12 twice adds it with quantity 1 the first time and
            // raises it to 2 the second time.
            Q("#goods_list").ForEach((tr) => {
                int specId = tr.GetData("spec_id", 0);
                // The :root > tr selector matches only the list's own rows.
                lastTr = selectRows.Q($":root > tr[data-spec_id={specId}]");
                if (lastTr == null)
                {
                    // One lookup per spec not yet in the list, carrying isGift and the SPEC goods
                    // type.
                    var row = DB.Row("sales.TradeEdit.getSpecForSales", specId, args.isGift, (int)GoodsType.SPEC, 0);
                    lastTr = temp.Clone();

                    // The clone is appended before its fields are filled.
                    selectRows.Append(lastTr);
                    lastTr.Field("spec_no").SetValue(row["spec_no"]);
                    lastTr.Field("goods_no").SetValue(row["goods_no"]);
                    lastTr.Field("goods_name").SetValue(row["goods_name"]);
                    lastTr.Field("spec_name").SetValue(row["spec_name"]);
                    lastTr.Field("spec_code").SetValue(row["spec_code"]);
                    lastTr.Field("price").SetValue(row["price"]);
                    lastTr.Field("order_price").SetValue(row["order_price"]);
                    lastTr.Field("discount").SetValue(row["discount"]);
                    lastTr.Field("share_amount").SetValue(row["share_amount"]);
                    lastTr.Field("receivable").SetValue(row["receivable"]);
                    lastTr.Field("goods_num").SetValue(1);
                    // Stored as data because the duplicate lookup above and OnClickSave both read
                    // data-spec_id.
                    lastTr.SetData("spec_id", specId);
                }
                else
                {
                    var goods_num = lastTr.Field("goods_num");
                    goods_num.SetValue(goods_num.DecimalValue + 1);
                }
            }, "tr:checked");
            // lastTr is the row touched for the last checked result row, or null if none was
            // checked; it becomes the single checked row and is scrolled into view.
            if(lastTr != null)
            {
                selectRows.UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED)
                    .ScrollToView(false, false);
            }
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            Q("#spec_select_list").ListViewClear();
        }

        [DblClickTR("#spec_select_list"), Click("#btn_delete")]
        void OnClickDelete()
        {
            // At least one checked row must exist; otherwise the user gets an alert and nothing is
            // removed.
            if (!Exists("#spec_select_list > tr:checked"))
            {
                Alert("请选择要删除的记录");
                return;
            }
            Q("#spec_select_list").A(":root>tr:checked").ForEach((e) => {
                e.Destroy();
            });
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Parallel lists; index i in each refers to the same selection row, which the
            // dictionary loop below depends on.
            List<int> specIds = new List<int>();
            List<string> remarkArr = new List<string>();
            List<decimal> numArr = new List<decimal>();
            List<decimal> amountArr = new List<decimal>();
            bool goodsNumZero = false;
            ForEach((element) => {

                specIds.Add(element.GetData("spec_id", 0));
                var goods_num = element.Field("goods_num").DecimalValue;
                // Any row with a quantity of zero or below stops the save at the check below,
                // before args is touched.
                if(goods_num <= 0)
                {
                    goodsNumZero = true;
                    return;
                }
                numArr.Add(goods_num);
                amountArr.Add(element.Field("share_amount").DecimalValue);
                remarkArr.Add(element.Field("remark").StringValue);
            }, "#spec_select_list>tr:not(.header)");
            if (goodsNumZero)
            {
                Alert("商品数量必须大于0");
                return;
            }
            // An empty selection still writes empty lists to args, but then returns without
            // calling the insert and leaves the window open.
            args.SpecIds = specIds;
            args.Numbers = numArr;
            args.Remarks = remarkArr;
            args.Amounts = amountArr;

            if (specIds.Count <= 0)
            {
                return;
            }

            // One dictionary per spec. For example, spec 12 with quantity 2, amount 30 and remark
            // "red" becomes num 2, remark "red", amount 30, new_target_id 12, plus is_gift and the
            // SPEC target type.
            List<Dictionary<string, object>> specInfoList = new List<Dictionary<string, object>>();
            for (int i = 0; i < specIds.Count; i++)
            {
                Dictionary<string, object> specInfo = new Dictionary<string, object>();
                specInfo.Add("num", numArr[i]);
                specInfo.Add("remark", remarkArr[i]);
                specInfo.Add("amount", amountArr[i]);
                specInfo.Add("new_target_id", specIds[i]);
                specInfo.Add("is_gift", args.isGift);
                specInfo.Add("new_target_type", (int)GoodsType.SPEC);
                specInfoList.Add(specInfo);
            }
            OnSave(args.IDS, specInfoList, false);
        }

        /// <summary>
        /// A non-empty failure list opens an error window keyed by order_id whose force button
        /// routes to ErrorListHandle; a null or empty result closes this dialog with IDOK. A forced
        /// attempt that fails again opens another error list.
        /// </summary>
        private void OnSave(List<int> tradeIds, List<Dictionary<string, object>> specInfoList, bool isForce)
        {
            IList failList = null;
            // The explicit cast throws InvalidCastException if a non-null result is not an IList.
            failList = (IList)DB.Call("sales.TradeEdit.batchInsertTradeOrder", tradeIds, specInfoList, isForce);
            if (failList != null && failList.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "添加失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                    Rows = failList,
                    Buttons = new TupleList() { { "btn_force_insert", "强制添加", "" } },
                    Click = new Action<Window, string>((self, btn) => ErrorListHandle(self, btn, specInfoList)),
                });
            }
            else
            {
                EndDialog(IDOK);
            }
        }
        /// <summary>
        /// self is the error window: its selected order_id rows become the new tradeIds, and
        /// nothing is sent until at least one row is chosen and confirmed.
        /// </summary>
        private void ErrorListHandle(Window self, string btn, List<Dictionary<string, object>> specInfoList)
        {
            var ids = self.Q("#error_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                self.Alert("请选择订单");
                return;
            }
            else
            {
                bool isOK = Confirm("确定强制添加货品/赠品吗？");
                if (!isOK)
                {
                    return;
                }

            }
            // Resends the same spec dictionaries with isForce true.
            OnSave(ids, specInfoList, true);
        }
    }
}
