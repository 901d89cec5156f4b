/*
 * Drives gift reissue for sales orders. The customer list is searched either from toolbar filters
 * or from imported order numbers. Clicking a row, or expanding a bottom tab, binds the active tab
 * to that row's record id and trade id list. Actions on the selected rows call server procedures
 * to compute or recompute gifts, create reissue trades, and end or resume gift sending; batch
 * failures open an ErrorListWindow. GiftTextInputWindow renders the strategy picker used when
 * gifts are computed.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    public class SupplementGiftParams
    {
        /// <summary>
        /// Value 1 makes OnLoad search at once, with the search limited to ids.
        /// </summary>
        public int mode;
        /// <summary>
        /// Sent as rec_ids when mode is 1.
        /// </summary>
        public string ids = string.Empty;
    }

    [Window(View = "sales/supplement_gift.html", Title = "赠品补赠", Style = Style.WS_THICKFRAME, Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class SupplementGiftWindow : BaseWindow<SupplementGiftParams>
    {
        /// <summary>
        /// Read from config on load. When it is true, a search by imported order numbers also
        /// carries the toolbar filters.
        /// </summary>
        private bool usePageParam = false;

        /// <summary>
        /// Holds the most recent window opened by a batch action that had failures.
        /// </summary>
        protected ErrorListWindow errorWin;

        public SupplementGiftWindow()
        {
        }

        protected override void OnLoad()
        {
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            // Each bottom-tab list is tied to the same procedure that OnBindTab uses for it.
            this.BindAttach(new Dictionary<string, string> {
                { "#trade_list", "sales.SupplementGift.queryTradeInfo" },
                { "#goods_list","sales.SupplementGift.getTradeOrders" },
                { "#gift_list", "sales.SupplementGift.getReissueGiftInfo" },
            }
            );
            Q("#customer_list").Xcall("attach", "sales.SupplementGift.query");
            // args is null when the window opens without parameters, and then no search runs on
            // load.
            if (this.args != null)
            {
                if (this.args.mode == 1)
                {
                    OnClickSearch();
                }
            }
        }

        [ClickTR("#customer_list>tr:not(.header)")]
        void OnClickCustomerList(Element tr)
        {
            // A null argument comes from OnSwitchBottomTabs, which falls back to the checked row.
            // With no row checked, the tabs are left as they are.
            if (tr == null)
            {
                tr = Q("#customer_list > tr:checked");
            }
            if (tr == null)
            {
                return;
            }

            int orderId = tr.RecId();
            // The trade id list is read from the row's data and defaults to an empty string.
            string tradeIdStr = tr.GetData("trade_id_list",string.Empty);
            // BindTab gets OnBindTab together with the two values, which arrive as recId and
            // tradeIdStr.
            this.BindTab("#bottom_tabs", OnBindTab, orderId, tradeIdStr);
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            OnClickCustomerList(null);
        }

        /// <summary>
        /// The trade and gift tabs are bound by record id and the goods tab by the trade id string;
        /// any other tab name is ignored.
        /// </summary>
        void OnBindTab(string name, Element el, int recId,string tradeIdStr)
        {
            switch (name)
            {
                case "trade_list":
                    el.Q("#trade_list").DbBind("sales.SupplementGift.queryTradeInfo", recId);
                    break;
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales.SupplementGift.getTradeOrders", tradeIdStr);
                    break;
                case "gift_list":
                    el.Q("#gift_list").DbBind("sales.SupplementGift.getReissueGiftInfo", recId);
                    break;
                default:
                    break;
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var dic = this.ToQueryParam(".flat_bar");
            if (this.args != null)
            {
                if (this.args.mode == 1)
                {
                    // Dictionary.Add throws if the toolbar parameters already contain rec_ids.
                    dic.Add("rec_ids", this.args.ids);
                }
            }
            // The third argument is null here; the import search passes the imported column data
            // in that place.
            Q("#customer_list").DbPageBind("sales.SupplementGift.query", dic, null);
        }


        [MouseClick("#btn_search_by_tradenos")]
        private void OnClickSearchByTradenos(Element e)
        {
            string id = e.Attr("id");
            int import_no_type = 0;     //订单编码类型
            int max_row_cout = 500;     //上限单数
            // The handler is bound only to this button, so import_no_type becomes 1 and the cap
            // stays at 500 rows.
            if(id == "btn_search_by_tradenos")
            {
                import_no_type = 1;
                max_row_cout = 500;
            }


            // Each imported value may be up to 39 characters, with at most max_row_cout rows.
            ExcelColumnImportParams param = new ExcelColumnImportParams()
            {
                Title = import_no_type == 1 ? "导入订单编号" : "导入订单编号",
                ColumnName = import_no_type == 1 ? "订单编号" : "订单编号",
                MaxCharCount = 39,
                MaxRowCount = max_row_cout
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) != IDOK)
            {
                return;
            }
            // Without usePageParam, the only parameter sent is import_no_type, so toolbar filters
            // are ignored.
            var dic = this.usePageParam ? this.ToQueryParam(".flat_bar") : new Dictionary<string, object>();

            dic.Add("import_no_type", import_no_type);
            Q("#customer_list").DbPageBind("sales.SupplementGift.query", dic, param.ColumnData);
        }
        [Click("#summary")]
        void summarySupplementGift()
        {
            // Calls the summary procedure with fixed literal arguments rather than values taken
            // from the window.
            DB.Call("sales.SupplementGift.summarySupplementGift","2021-10-19 00:00:00", "2021-10-19 15:00:00",
                1, "示例店铺", 1074790400);
        }

        [Click("#btn_calc_gift")]
        void OnClickCalcGift()
        {
            var orderIds = Q("#customer_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择记录");
                return;
            }

            // The dropdown's options come from the rule-set query, which GiftTextInputWindow runs
            // through BindSQL.
            SelectInput select = new SelectInput()
            {
                Title = "赠品策略集:",
                BindSQL = "setting.strategy.GiftRule.getRuleSetList"
            };

            InputField[] param = new InputField[] { select };

            if (DoModal<GiftTextInputWindow, InputField[]>(null, param) != IDOK)
            {
                return;
            }
            // The selected strategy id is read only after the dialog returns OK.
            int strategyId = select.Value;
            // The last argument is false here and true in the recompute handler.
            DB.Call("sales.SupplementGift.giftReissue", orderIds, 1, 1, strategyId, false);
            Alert("开始计算补赠赠品！");
        }

        [Click("#btn_generate_trade")]
        void OnClickGenerateTrade()
        {
            var orderIds = Q("#customer_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择记录");
                return;
            }
            if (!Confirm("确定生成赠品补发单？"))
            {
                return;
            }
            // Creates the reissue trades on the server after the user confirms.
            DB.Call("sales.SupplementGift.reissueGiftTradeCreate", orderIds);
            Alert("开始生成补发赠品补发单！");
        }

        [Click("#btn_recompute_cacl_gift")]
        void OnRecomputeClickCalcGift()
        {

            // Unlike computing, recompute asks for confirmation before the strategy dialog and
            // uses the plain TextInputWindow.
            var orderIds = Q("#customer_list");
            var ids = orderIds.SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择记录");
                return;
            }
            if (!Confirm("重算补赠赠品，会清除补赠的记录，确定重新计算补赠赠品？"))
            {
                return;
            }

            SelectInput select = new SelectInput()
            {
                Title = "赠品策略集:",
                BindSQL = "setting.strategy.GiftRule.getRuleSetList"
            };

            InputField[] param = new InputField[] { select };

            if (DoModal<TextInputWindow, InputField[]>(null, param) != IDOK)
            {
                return;
            }
            int strategyId = select.Value;
            DB.Call("sales.SupplementGift.giftReissue", ids, 1, 1, strategyId, true);
            Alert("开始重新计算补赠赠品！");

        }

        [Command("#mnu_term_gift")]
        void OnBatchTermGift()
        {
            var orderIds = Q("#customer_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择要终止赠送的订单");
                return;
            }
            // The 1000-order cap is checked before confirmation, so the user never confirms an
            // oversized batch.
            if (orderIds.Count > 1000)
            {
                Alert("单次操作上限为1000单，请重新选择");
                return;
            }
            if (!Confirm("确定终止赠送赠品？"))
            {
                return;
            }
            // The call returns the failed orders; a non-empty list opens an error window keyed by
            // order_id with columns order_no and error.
            var errors = (IList)DB.Call("sales.SupplementGift.batchTermSendGift", orderIds);
            if (errors != null && errors.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量终止补赠赠品失败",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "订单编号" }, { "error", "失败原因" } },
                    Rows = errors
                });
            }
            else
            {
                Alert("终止补赠成功");
            }
            // The list is refreshed even after failures, so orders that succeeded show their new
            // state.
            Q("#customer_list").DbRefresh();
        }
        /// <summary>
        /// Mirrors OnBatchTermGift, with the same 1000-order cap and error handling but the
        /// cancelling procedure.
        /// </summary>
        [Command("#mnu_cancel_term_gift")]
        void OnBatchCancelTermGift()
        {
            var orderIds = Q("#customer_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择要取消终止赠送的订单");
                return;
            }
            if (orderIds.Count > 1000)
            {
                Alert("单次操作上限为1000单，请重新选择");
                return;
            }
            if (!Confirm("确定取消终止赠送赠品？"))
            {
                return;
            }
            var errors = (IList)DB.Call("sales.SupplementGift.batchCancelTermSendGift", orderIds);
            if (errors != null && errors.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量取消终止补赠赠品失败",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "订单编号" }, { "error", "失败原因" } },
                    Rows = errors
                });
            }
            else
            {
                Alert("取消终止补赠成功");
            }
            Q("#customer_list").DbRefresh();
        }
    }

    

    /// <summary>
    /// Renders each InputField in args as a labelled dropdown with a red note, and restores
    /// persisted values before the window is shown.
    /// </summary>
    [Window(View = "common/text_input.html", Title = "计算补赠赠品", Width = 400, Height = 260)]
    public class GiftTextInputWindow : TextInputWindow
    {
        public GiftTextInputWindow()
        {
        }

        protected override void OnLoad()
        {
            // Each field's div is inserted at an increasing index, so fields appear in args order
            // ahead of the view's existing body content.
            Element body = Q("body");
            int index = 0;
            foreach (InputField i in args)
            {
                var el = new Element("div");
                if (i.Hori) el.SetAttr("hori");
                if (i.Center) el.SetAttr("center");

                object val = null;
                // A field with a PersistKey starts from the JSON value stored under that key.
                if (!string.IsNullOrEmpty(i.PersistKey))
                {
                    string json = LDB.Cfg.Get(i.PersistKey);
                    if (!string.IsNullOrEmpty(json))
                    {
                        val = JSON.Decode(json);
                    }
                }
                Action setValToChildField = null;
                // Any field with heighTitle sets the window title; when several do, the last one
                // wins.
                if(i.heighTitle!= null)
                {
                    this.SetTitle(i.heighTitle);
                }
               
                // Only DropdownInput fields get content; a field of any other kind leaves an empty
                // div.
                if (i is DropdownInput)
                {
                    el.Append(new Element("div") .SetText(i.Title));
                    var input = (DropdownInput)i;
                    el.SetAttr("class", "select");
                    var valField = new Element("widget").SetAttr("type", "select-dropdown").SetAttr("class", "dd_search");
                    if (i is EditableSelectInput)
                    {
                        valField.SetAttr("editable");
                    }
                    var popup = new Element("popup");
                    // Static Options come first, then the query rows, where column 0 is the value
                    // and column 1 the text.
                    if (input.Options != null)
                    {
                        foreach (var s in input.Options)
                        {
                            var option = new Element("option").SetAttr("value", s.Key).SetText(s.Value);
                            popup.Append(option);
                        }
                    }
                    if (!string.IsNullOrEmpty(input.BindSQL))
                    {
                        var rows = DB.Rows(input.BindSQL, input.BindArgs ?? new object[0]);
                        foreach (Row row in rows)
                        {
                            var option = new Element("option").SetAttr("value", row[0]).SetText(row[1].ToString());
                            popup.Append(option);
                        }
                    }
                    valField.Append(popup);
                    el.Append(valField);
                    el.Append(new Element("font").SetText("注：计算补赠不会影响历史数据，不会扣减已赠次数").SetAttr("color", "red").SetAttr("size", "5px"));
                    
                    if (i is SelectInput)
                    {
                        var select = (SelectInput)i;
                        // A persisted value overrides Value, which is then pushed into the widget.
                        if (val != null) select.Value = val.ToInteger();
                        setValToChildField = () =>
                        {
                            valField.SetValue(select.Value);
                        };
                    }
                }
                body.Insert(el, index);
                // Runs after body.Insert, so the value is set on the widget once it is in the
                // document.
                if (setValToChildField != null) setValToChildField();
                index++;
            }
            // The window is shown only after every field has been built.
            this.ShowWindow(SW_NORMAL);
        }
    }

}
