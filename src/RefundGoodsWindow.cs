/*
 * Holds the dialogs for the after-sales refund and exchange flow. The goods picker searches trade
 * detail rows and copies the checked ones into a pick list, with no duplicate rec_id. On OK it
 * writes the customer id, the first trade id and the picked rec ids back into its params. The
 * change-goods picker returns either one spec in specInfo or many specs with quantities in
 * Details. The two remark windows share one note page and differ only in the reason class they
 * load and the reason type they edit. The last window checks an exchange quantity against a bound.
 * Every window returns results by changing the args object the caller passed, so callers read
 * those fields after the dialog ends with IDOK.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Serves as both input and output for RefundGoodsWindow. CustomerId, isGift and TradeIdList
    /// act as search filters. OnOk overwrites CustomerId, OneTradeId and TradeOrderIdList with what
    /// the user picked.
    /// </summary>
    class RefundGoodsParams
    {
        /// <summary>
        /// 退货单ID
        /// </summary>
        public int RefundId;

        /// <summary>
        /// 客户ID
        /// </summary>
        public int CustomerId;

        /// <summary>
        /// 一笔退换货录入多个订单时要传 否则会重复
        /// </summary>
        public List<int> TradeOrderIdList;

        /// <summary>
        /// 单笔退换时用
        /// </summary>
        public int OneTradeId;
        
        /// <summary>
        /// When true, the search adds is_gift to the query. When false, no gift key is sent at all.
        /// </summary>
        public bool isGift;

        /// <summary>
        /// When non-null, OnLoad runs a search right away and the query is limited to these trade
        /// ids.
        /// </summary>
        public List<int> TradeIdList;
    }

    [Window( View = "aftersales/refund/refund_trade_goods.html", Title = "选择退货货品",
    Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
    Width = 1024, Height = 700 )]
    class RefundGoodsWindow : BaseWindow<RefundGoodsParams>
    {
        protected override void OnLoad()
        {
            // Hands the list's script the same query name that OnClickSearch later binds with
            // parameters.
            Q("#trade_detail_list").Xcall( "attach", "aftersales.refund.Refund.queryTradeDetailForRefund" );

            // 序列化退换货页面退换货品按钮
            if (args.TradeIdList != null)
            {
                // Without TradeIdList the detail list stays empty until the user presses search.
                OnClickSearch();
            }
        }

        [Click( "#btn_search" )]
        void OnClickSearch()
        {
            // Starts from the filter inputs in .flat_bar. The args-based keys below are then
            // written on top and replace any filter key with the same name.
            var param = this.ToQueryParam(".flat_bar");
            // Only a positive id restricts by customer, so 0 means all customers.
            if (args.CustomerId > 0)
            {
                param["customer_id"] = args.CustomerId;
            }

            if (args.isGift)
            {
                param["is_gift"] = args.isGift;
            }

            if (args.TradeIdList != null)
            {
                param["trade_ids"] = args.TradeIdList;
            }

            Q("#trade_detail_list").DbPageBind("aftersales.refund.Refund.queryTradeDetailForRefund", param);
        }

        [DblClickTR("#trade_detail_list")]
        [Command("#mnu_select")]
        void OnSelectGoods()
        {
            // The guard only checks that at least one row is checked. The ForEach below then
            // visits every checked row.
            var selecturow = Q("#trade_detail_list>tr:checked");
            if (selecturow == null)
            {
                Alert("请选择退换货品");
                return;
            }

            Element detailList = Q("#refund_goods_list");

            // Copies each checked trade detail row into #refund_goods_list. A row is skipped when
            // the pick list already holds a tr with the same rec_id, so selecting the same detail
            // twice adds it once.
            ForEach(e =>
            {
                int rec_id = e.RecId();
                int platform_id = e.GetData("platform_id", 0);
                // Takes only field inputs not marked not_update or not_insert. The three display
                // fields below are then added to the same map before binding.
                var vals = e.Inputs("[field]:not([not_update]):not([not_insert])");
                int tradeId = e.GetData("trade_id", 0);
                int customerId = e.GetData("customer_id", 0);
                int refundStatus = e.GetData("refund_status", 0);

                var rows = detailList.Q($"tr[rec_id={rec_id}]");
                if (rows == null)
                {
                    //生成行
                    var newRow = Q("#refund_goods_list_temp>tr").Clone();
                    detailList.Append(newRow);

                    vals["trade_no"] = e.Field("trade_no").StringValue;
                    vals["buyer_nick"] = e.Field("buyer_nick").StringValue;
                    vals["receiver_name"] = e.Field("receiver_name").StringValue;

                    newRow.Bind(vals);
                    // The rec_id attribute is the key for the duplicate check above and for RecId
                    // in OnOk. The data values are what OnOk reads to check refund status and
                    // customer.
                    newRow.SetAttr("rec_id", e.RecId()).SetData("platform_id", platform_id);
                    newRow.SetData("trade_id", tradeId);
                    newRow.SetData("customer_id", customerId);
                    newRow.SetData("refund_status", refundStatus);

                    newRow.Field("buyer_nick").SetAttr("fuzzy", string.Empty);
                    newRow.Field("receiver_name").SetAttr("fuzzy", string.Empty);
                }

            }, "#trade_detail_list>tr:checked");
        }

        [Click( "#btn_ok" )]
        void OnOk()
        {
            var refundList = Q("#refund_goods_list");
            // A list with a single child counts as having no picked goods.
            if(refundList.ChildrenCount == 1)
            {
                Alert("请选择货品");
                return;
            }

            List<int> tradeOrder = new List<int>();
            int customerId = 0;
            int oneTradeId = 0;
            // Becomes true as soon as any row's customer_id differs from the first non-zero one
            // seen.
            bool reundCustomerIdflag = false;
            foreach (var o in refundList.Rows())
            {
                //所选子订单存在已经生成退款信息的进行提示
                var isRefund = o.GetData("refund_status", 0);
                // Any refund_status above 2 aborts through AlertException before args are touched.
                // Statuses 0 to 2 pass; a row with 3 stops the whole confirm.
                if(isRefund > 2)
                {
                    throw new AlertException("所选子订单中包含已经发生退款的记录");
                }

                // The first non-zero customer_id becomes the reference. For example, rows with
                // customers 5, 5, 7 set the flag on the third row. A row with 0 after the
                // reference is set also counts as different.
                if (customerId == 0)
                {
                    customerId = o.GetData("customer_id", 0);
                }
                else
                {
                    if (customerId != o.GetData("customer_id",0))
                        reundCustomerIdflag = true;
                }

                // Only the trade_id of the first row with a non-zero trade id is kept. Later rows
                // do not change it.
                if (oneTradeId == 0)
                {
                    oneTradeId = o.GetData("trade_id", 0);
                }
                
                // Collects the rec_id of every row in list order. This becomes TradeOrderIdList.
                tradeOrder.Add(o.RecId());                
            }
            // The mixed-customer check runs after the loop, so a refund-status exception wins over
            // it. Either rejection leaves args unchanged.
            if (reundCustomerIdflag)
            {
                Alert("所选择货品不属于同一个客户");
                return;
            }

            // The outputs are written only when every check has passed, just before closing with
            // IDOK.
            args.CustomerId = customerId;
            args.OneTradeId = oneTradeId;
            args.TradeOrderIdList = tradeOrder;
            EndDialog( Window.IDOK );
        }

        [Click("#btn_delete")]
        [DblClickTR("#refund_goods_list")]
        void OnDelete()
        {
            Element row = Q("#refund_goods_list");
            // Nothing is removed unless a row is selected and the user confirms.
            if (row.NoneSelectedRow())
            {
                Alert("请选择单品");
                return;
            }
            if (!Confirm("确定要删除所选单品吗?"))
                return;

            // Destroys only checked rows that are direct children of the pick list.
            Q("#refund_goods_list").A(":root > tr:checked")
                .ForEach(e =>
                {
                    e.Destroy(true);
                });
        }
    }

    /// <summary>
    /// Holds inputs and outputs for RefundChangeGoodsWindow. warehouseId prefills the warehouse
    /// filter, and Multiple picks single or multi mode. WithNumber controls whether body gets
    /// hidden_num, and changeNum is the starting quantity for new rows in multi mode. Single mode
    /// returns its result in specInfo; multi mode returns it in Details.
    /// </summary>
    class RefundChangeGoodsParams
    {
        public int warehouseId;

        public bool Multiple;

        public bool WithNumber;

        public List<Dictionary<string, object>> Details;

        public int changeNum;

        /// <summary>
        /// Created empty so that single-mode save can add keys to it directly.
        /// </summary>
        public Dictionary<string, object> specInfo = new Dictionary<string, object>();
    }

    [Window( View = "aftersales/refund/refund_change_goods.html", Title = "退回明细更换货品",
    Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
    Width = 1024, Height = 700 )]
    class RefundChangeGoodsWindow : BaseWindow<RefundChangeGoodsParams>
    {
        protected override void OnLoad()
        {
            Q("[qp='warehouse_id']").SetValue(args.warehouseId);

            // Marks body with single when not in multi mode and with hidden_num when WithNumber is
            // false. Both are queued instead of set inline.
            Queue(() => { if (!args.Multiple) Q("body").SetAttr("single", true); if (!args.WithNumber) Q("body").SetAttr("hidden_num", true); });

            // Searches right away, with the warehouse filter already set from args.
            OnClickSearch();
        }

        [Click( "#btn_search" )]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            Q("#goods_list").DbPageBind( "goods.GoodsSpec.batchQuery", param );
        }

        [Click( "#btn_save" )]
        void OnClickSave()
        {
            if ( ! args.Multiple )
            {
                // In single mode the selection list holds at most one spec row, because
                // OnDbClickGoodsList clears it before adding. The first non-header row is the
                // choice.
                var e = Q("#spec_select_list > tr:not(.header)");
                if (e == null)
                {
                    Alert("请选择货品");
                    return;
                }
                args.specInfo.Add("spec_id", e.RecId());
                args.specInfo.Add("goods_id", e.GetData("goods_id", 0));
                args.specInfo.Add("spec_no", e.Field("spec_no").GetValue());
                args.specInfo.Add("spec_code", e.Field("spec_code").GetValue());
                args.specInfo.Add("goods_no", e.Field("goods_no").GetValue());
                args.specInfo.Add("goods_name", e.Field("goods_name").GetValue());
                args.specInfo.Add("spec_name", e.Field("spec_name").GetValue());
                args.specInfo.Add("short_name", e.Field("short_name").GetValue());
                args.specInfo.Add("remark", e.Field("remark").GetValue());
                EndDialog( Window.IDOK );
            }
            else
            {
                // Multi mode needs at least one selected row. It then turns every non-header row
                // into a detail dictionary.
                int count = Q("#spec_select_list").RowCount();
                if (count == 0)
                {
                    Alert("请选择货品");
                    return;
                }

                bool stop = false;
                List<Dictionary<string, object>> details = new List<Dictionary<string, object>>();
                ForEach((element) =>
                {
                    var goods_num = element.Field("goods_num").GetValue().ToString();
                    // Rejects an empty quantity, any text with a dot or minus sign, or a value of
                    // 0 or less. For example, "2.0", "-1" and "0" fail and "3" passes. The loop
                    // keeps going after a failure, but args.Details is assigned only when all rows
                    // pass.
                    if (string.IsNullOrEmpty(goods_num) || goods_num.Contains(".") || goods_num.Contains("-") || goods_num.ToInteger() <= 0)
                        stop = true;

                    var x = new Dictionary<string, object>();                    
                    x.Add("spec_id", element.RecId());
                    x.Add("goods_id", element.GetData("goods_id", 0));
                    x.Add("spec_no", element.Field("spec_no").GetValue());
                    x.Add("spec_code", element.Field("spec_code").GetValue());
                    x.Add("goods_no", element.Field("goods_no").GetValue());
                    x.Add("goods_name", element.Field("goods_name").GetValue());
                    x.Add("spec_name", element.Field("spec_name").GetValue());
                    x.Add("short_name", element.Field("short_name").GetValue());
                    x.Add("goods_num", element.Field("goods_num").GetValue());
                    x.Add("remark", element.Field("remark").GetValue());
                    details.Add(x);

                }, "#spec_select_list>tr:not(.header)");

                if (stop)
                {
                    Alert("货品数量不合法");
                    return;
                }

                args.Details = details;

                EndDialog( Window.IDOK );
            }
        }

        [Click("#btn_delete")]
        [DblClickTR( "#spec_select_list" )]
        void OnClickDelete()
        {
            // Removes every checked row in the selection list, after checking that one exists.
            if ( !Exists( "#spec_select_list > tr:checked" ) )
            {
                Alert( "请选择要删除的记录" );
                return;
            }

            Q( "#spec_select_list" ).A( ":root>tr:checked" ).ForEach( e => e.Destroy( true ) );
        }

        [DblClickTR( "#goods_list" )]
        [Command( "#mnu_select" )]
        void OnDbClickGoodsList()
        {
            // Single mode replaces the selection with the focused goods row's spec. It does
            // nothing if that spec is already the selected one. The full spec row is loaded from
            // the database by id before binding.
            if ( ! args.Multiple )
            {
                var goodsRow = Q("#goods_list").SelectedRow();
                var specRow = Q("#spec_select_list > tr:not(.header)");
                var specId = goodsRow.RecId();
                if ( specRow != null && specRow.RecId() == specId )
                    return;
                Q("#spec_select_list").ListViewClear();

                var row = DB.Row("goods.GoodsSpec.get", specId);
                var e = Q("#goods_spec_temp > tr").Clone().AppendTo(Q("#spec_select_list")).Bind(row, "spec_id", "goods.GoodsSpec.get");
                e.SetData("spec_id", row["spec_id"].ToInteger());
            }
            else
            {
                var e = Q("#goods_spec_temp > tr");
                Element lastTr = null;
                Element selectRows = Q("#spec_select_list");
                // For each checked goods row, looks for a selection row with the same
                // data-spec_id. A new spec gets a cloned template row, bound from the database,
                // with goods_num set to args.changeNum. A spec already listed gets its goods_num
                // raised by 1. For example, with changeNum 2, adding spec 10 twice gives one row
                // with quantity 3.
                Q("#goods_list").ForEach(tr =>
                {
                    int spec_id = tr.RecId();
                    lastTr = selectRows.Q(string.Format(":root > tr[data-spec_id={0}]", spec_id));
                    if (lastTr == null)
                    {
                        lastTr = Q("#goods_spec_temp > tr").Clone();
                        selectRows.Append(lastTr);
                        var goodsSpec = DB.Row("goods.GoodsSpec.get", spec_id);
                        lastTr.Bind(goodsSpec, "spec_id", "goods.GoodsSpec.get").SetData("spec_id", spec_id).Field("goods_num").SetValue(args.changeNum);
                    }
                    else
                    {
                        Element select_num = lastTr.Field("goods_num");
                        select_num.SetValue(select_num.DecimalValue + 1);                        
                    }
                }, "tr:checked");

                // lastTr is the selection row touched for the last checked goods row. It becomes
                // the only checked row and is scrolled into view.
                if (lastTr != null)
                {
                    selectRows.UnselectAll();
                    lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                }
            }
        }
    }

    /// <summary>
    /// Remark carries the starting text in and the edited text out. isSuperAdd reveals the
    /// #is_superadd_remark block.
    /// </summary>
    class RefundRemarkParams
    {
        public bool isSuperAdd;
        public string Remark = string.Empty;
    }

    [Window( View = "common/note.html", Title = "退换备注", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 800, Height = 400 )]
    class RefundRemarkWindow : BaseWindow<RefundRemarkParams>
    {
        protected override void OnLoad()
        {
            Q("#message").SetValue(args.Remark);
            // Sends a click to #message_btn as part of loading, before the quick buttons are
            // filled.
            Q("#message_btn").SendEvent(BehaviorEvents.BUTTON_CLICK);
            if (args.isSuperAdd == true)
                Q("#is_superadd_remark").SetStyleAttr("display", "block");

            Q("#btn_save").SetAttr("title", "ALT + ENTER");

            loadAddBtn();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            var remark = Q("#message").StringValue;
            args.Remark = remark;
            EndDialog(Window.IDOK);
        }

        [KeyDown( "body" )]
        bool KeyDownSave( Element e, KeyArguments evt )
        {
            // Alt+Enter saves and returns true to mark the key as handled. Every other key returns
            // false.
            if ( evt.KeyCode == (uint)KeyArguments.KEY.ENTER && evt.AltState == (uint)KeyboardStates.ALT_KEY_PRESSED )
            { OnSave(); return true; }
            return false;
        }

        [Click("#btn_more_note")]
        void OnClickMore()
        {
            // Opens the reason editor for the REFUND_NEW_REMARK type. Only on OK does it reload
            // the note dropdown and relabel the quick buttons.
            if (this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REFUND_NEW_REMARK) != Window.IDOK)
                return;

            Q("#note").DbRefresh();

            loadAddBtn();
        }

        [Click(".btn_add_note")]
        [SelectChanged("#note")]
        void OnClickAddNote(Element e)
        {
            string note;
            // An event from the #note dropdown (a widget) uses its checked option's text. A click
            // on a quick button uses that button's text.
            if (e.TagName == "widget")
            {
                note = Q("#note>popup>option:checked").Text;
            }
            else
            {
                note = e.Text;
            }

            // "无" is the placeholder loadAddBtn puts on unused buttons, so choosing it adds
            // nothing.
            if (note == "无")
            {
                return;
            }

            var message = Q("#message").StringValue;
            // Text goes in as-is when the box is empty; otherwise it is appended after a
            // full-width semicolon. For example, "a" plus "b" gives "a；b".
            if (message == string.Empty)
            {
                Q("#message").SetValue(message + note);
            }
            else
            {
                Q("#message").SetValue((message + "；" + note));
            }
        }

        /// <summary>
        /// Shows the quick-note sections and binds #note to reasons of class refund_new_remark. It
        /// then resets every .btn_add_note to "无" and copies option texts onto buttons at the same
        /// index.
        /// </summary>
        void loadAddBtn()
        {
            Q("#quick_options").SetStyleAttr("display", "block");
            Q("#quick_buttons").SetStyleAttr("display", "block");
            Q("hr").SetStyleAttr("display", "block");

            Q("#note").Xcall("bind_select", "setting.OperationReason.queryByClassAdapter", "refund_new_remark");
            var o = A("#note>popup>option");

            var e = A(".btn_add_note");
            e.ForEach(x =>
            {
                x.SetText("无").SetAttr("title", "无");
            });

            foreach (var i in o)
            {
                // Only options with Index 0 to 4 are used. Option i labels button i, so there must
                // be a button for each index reached.
                if (i.Index > 4)
                {
                    break;
                }

                e[i.Index].SetText(i.Text).SetAttr("title", i.Text);
            }
        }
    }

    /// <summary>
    /// Same contract as RefundRemarkParams, used by the detail remark window.
    /// </summary>
    class RefundDetailRemarkParams
    {
        public bool isSuperAdd;
        public string Remark = string.Empty;
    }

    [Window( View = "common/note.html", Title = "退换明细备注", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 800, Height = 400 )]
    class RefundDetailRemarkWindow : BaseWindow<RefundDetailRemarkParams>
    {
        /// <summary>
        /// Works like RefundRemarkWindow.OnLoad; only the reason class and reason type used later
        /// differ.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#message").SetValue(args.Remark);
            Q("#message_btn").SendEvent(BehaviorEvents.BUTTON_CLICK);
            if (args.isSuperAdd == true)
                Q("#is_superadd_remark").SetStyleAttr("display", "block");

            Q("#btn_save").SetAttr("title", "ALT + ENTER");

            loadAddBtn();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            var remark = Q("#message").StringValue;
            args.Remark = remark;
            EndDialog(Window.IDOK);
        }

        [KeyDown( "body" )]
        bool KeyDownSave( Element e, KeyArguments evt )
        {
            if ( evt.KeyCode == (uint)KeyArguments.KEY.ENTER && evt.AltState == (uint)KeyboardStates.ALT_KEY_PRESSED )
            { OnSave(); return true; }
            return false;
        }

        [Click("#btn_more_note")]
        void OnClickMore()
        {
            // Edits reasons of type REFUND_DETAIL_REMARK. On OK, reloads the dropdown and quick
            // buttons.
            if (this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REFUND_DETAIL_REMARK) != Window.IDOK)
                return;

            Q("#note").DbRefresh();

            loadAddBtn();
        }

        [Click(".btn_add_note")]
        [SelectChanged("#note")]
        void OnClickAddNote(Element e)
        {
            string note;
            // A widget source means the #note dropdown; any other element is a quick button whose
            // text is the note.
            if (e.TagName == "widget")
            {
                note = Q("#note>popup>option:checked").Text;
            }
            else
            {
                note = e.Text;
            }

            if (note == "无")
            {
                return;
            }

            var message = Q("#message").StringValue;
            // An empty box takes the note alone; otherwise it is joined with a full-width
            // semicolon.
            if (message == string.Empty)
            {
                Q("#message").SetValue(message + note);
            }
            else
            {
                Q("#message").SetValue((message + "；" + note));
            }
        }

        void loadAddBtn()
        {
            Q("#quick_options").SetStyleAttr("display", "block");
            Q("#quick_buttons").SetStyleAttr("display", "block");
            Q("hr").SetStyleAttr("display", "block");

            // Loads reasons of class refund_detail_remark. Apart from this, the steps match
            // RefundRemarkWindow.loadAddBtn.
            Q("#note").Xcall("bind_select", "setting.OperationReason.queryByClassAdapter", "refund_detail_remark");
            var o = A("#note>popup>option");

            var e = A(".btn_add_note");
            e.ForEach(x =>
            {
                x.SetText("无").SetAttr("title", "无");
            });

            foreach (var i in o)
            {
                // Stops after Index 4, so at most five option texts reach the buttons.
                if (i.Index > 4)
                {
                    break;
                }

                e[i.Index].SetText(i.Text).SetAttr("title", i.Text);
            }
        }
    }

    /// <summary>
    /// changeNum goes in as the upper bound and comes back as the quantity the user chose.
    /// </summary>
    class RefundChangeGoodsByNumParams
    {
        public int changeNum;
    }

    [Window( View = "aftersales/refund/change_goods_by_num.html", Title = "按数量换货",
    Style = Style.WS_OVERLAPPED,
    Width = 400, Height = 200, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class RefundChangeGoodsByNumWindow : BaseWindow<RefundChangeGoodsByNumParams>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        void OnClickBtnSave()
        {
            // Checks run in order: empty text, then a value of 0 or less, then a value above the
            // bound. For example, with a bound of 3, input 4 is rejected and 3 is written back.
            if(string.IsNullOrEmpty(Q("[field='change_num']").StringValue))
            {
                Alert("换出数量不允许为空");
                return;
            }

            int changeNum = Q("[field='change_num']").IntegerValue;
            if(changeNum <= 0)
            {
                Alert("换出数量不允许小于0");
                return;
            }

            if(args.changeNum < changeNum)
            {
                Alert("不能超过退货数量");
                return;
            }

            args.changeNum = changeNum;
            EndDialog(Window.IDOK);
        }
    }
}
