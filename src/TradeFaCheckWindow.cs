/*
 * Window for trades in the STATUS_WAIT_FINCHECK state: it lists them through a paged query,
 * mirrors the checked row into a middle panel and detail tabs, and runs batch actions through
 * base-class helpers that call DB procedures. OnLoad sets the handled status, maps each tab list
 * to its procedure and picks the initial query from args. After a list is rebound,
 * RefreshTradeInfo syncs the panel and the shared tradeId field with the checked row. Single and
 * selected rows are rebound with sales.TradeFaCheck.query so they keep this window's columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_fa_check.html", Title = "财务审核", Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX, Width = 1024, Height = 768)]
    class TradeFaCheckWindow : TradeEditableWindow
    {
        /// <summary>
        /// Before the warehouse/logistics popup opens, its list element is filled from the rows
        /// currently in #trade_list.
        /// </summary>
        [UpdatePopupUI("#mnu_chg_warehouse_logistics")]
        private void OnInitLogisticsMnu(Element e)
        {
            TradeUtils.AppendWarehouseBindLogisticsList(Q("#trade_list"), Q("#mnu_warehouse_logistics_list"));
        }

        public TradeFaCheckWindow()
        {

        }

        protected override void OnLoad()
        {
            // Set first, before any query in OnLoad runs, because this base-class field marks
            // which trade status this window handles.
            tradeStatusToHandle = SalesTradeStatus.STATUS_WAIT_FINCHECK;
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, string.Empty, "#trade_type_prop");
            // Custom property names are loaded twice: once into the window, and once into the
            // trade_type cells of data rows (the header row excluded) using the prop attribute.
            var targetElement = Q("#trade_list > tr:not(.header) > [hf=trade_type]");
            ControlUtils.LoadCustomPropName(targetElement, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop");
            // Each tab list selector is paired with the procedure that fills it. OnBindTabImpl
            // repeats the same pairs per tab name, so the two must be kept in step.
            this.BindAttach(new Dictionary<string, string>
                                    {
                                        {"#goods_list", "sales.TradeQuery.queryOrdersAdapter"},
                                        {"#note_list", "setting.CommonNote.queryByOrder"},
                                        {"#log_list", "sales.TradeQuery.getLog"},
                                        {"#stock_list", "sales.TradeQuery.getDetailStock"},
                                        {"#fa_check_reason","sales.TradeFaCheck.getFaReason"},
                                        {"#apitrade_list", "sales.RawTrade.getByTradeId"},
                                        {"#discount_list", "sales.RawTrade.getDiscountByTradeId"},
                                        {"#remark_history", "sales.RawTrade.getRemarkHistoryByTradeId"},
                                        {"#payment_list", "sales.Payment.getPaymentListByTradeId"},
                                        {"#fx_provider_list", "sales.TradeQuery.queryProviderList"},
                                        {"#fx_detail_list", "sales.RawTrade.getRawTradeOrderExtend"}

                                    });
            InitRemarkMask();
            // When the module setting is 0, or missing and so defaulting to 0, the raw-number
            // element is hidden.
            var sysFenxiaoModule = DB.Cfg.Get("sys_open_fenxiao_module", 0);
            if (sysFenxiaoModule == 0)
            {
                Q("#fenxiao_raw_no").SetStyleAttr("display", "none");
            }
            // The args keys are tested in a fixed order, and only the first one present decides
            // the initial query.
            if (args != null && args.ContainsKey("tradeIds"))
            {
                // Trade ids are bound directly through a batch query rather than the paged search.
                Q("#trade_list").DbBind("sales.TradeFaCheck.batchQuery", args.GetValue("tradeIds", null));
                RefreshTradeInfo();
            }
            else if (args != null && args.ContainsKey("trade_no"))
            {
                var qps = new Dictionary<string, object>();
                qps.Add("trade_no", args.GetValue("trade_no", string.Empty));
                BindTradeQuery(qps);
                RefreshTradeInfo();
            }
            else if (args != null && args.ContainsKey("trade_no_list"))
            {
                // The trade numbers arrive comma-separated: for example, "A1,A2" becomes two
                // entries passed as the list argument beside import_no_type 3.
                var qps = new Dictionary<string, object>();
                qps.Add("import_no_type", 3);
                var tradeNoList = (string)args.GetValue("trade_no_list", string.Empty);
                BindTradeQuery(qps, tradeNoList.Split(','));
                RefreshTradeInfo();
            }
            else if (args != null && args.ContainsKey("type"))
            {
                // A request carrying type must also carry warehouse_id, as a string or null. A
                // null or empty value is replaced by all of the user's warehouses joined by
                // commas. For example, warehouses 3 and 7 give "3,7", and the Substring drops the
                // trailing comma only when at least one id was appended.
                string warehouseId = (string)args["warehouse_id"];
                Q("[qp=warehouse_id]").FillDelay();
                Q("[qp=warehouse_id]").RemoveAttr("auto_bind");
                if (warehouseId == null || warehouseId == string.Empty)
                {
                    warehouseId = string.Empty;
                    var warehouses = DB.Rows("setting.Warehouse.mine");
                    for (var i = 0; i < warehouses.Count; i++)
                    {
                        warehouseId += warehouses[i]["warehouse_id"] + ",";
                    }
                    if (warehouses.Count != 0)
                    {
                        warehouseId = warehouseId.Substring(0, warehouseId.Length - 1);
                    }
                }
                Q("[qp=warehouse_id]").SetValue(warehouseId);
                OnClickSearch();
            }
            else
            {
                OnClickSearch();
            }
        }

        /// <summary>
        /// If the error dialog is still open when this window unloads, it is ended with IDOK.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        /// <summary>
        /// An external query entry point: fillParams completes the parameters, which are bound
        /// directly without refreshing the middle panel.
        /// </summary>
        public override void webExcMethod(Dictionary<string, object> param = null)
        {
            fillParams(param);
            BindTradeQuery(param);
        }

        /// <summary>
        /// Rebinds one detail tab for the given trade, chosen by tab name. trade_detail copies the
        /// row's inputs instead of querying and returns early when the row is not in the list. For
        /// stock_list, a DbException is caught and ignored, leaving that list as it was.
        /// </summary>
        protected override void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId)
        {
            switch (name)
            {
                case "fa_check_reason":
                    el.Q("#fa_check_reason").DbBind("sales.TradeFaCheck.getFaReason", tradeId);
                    break;
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales.TradeQuery.queryOrdersAdapter", tradeId);
                    break;
                case "trade_detail":
                    Element tr = Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
                    if (tr == null)
                    {
                        return;
                    }
                    var inputs = tr.Inputs();
                    el.Bind(inputs);
                    el.SetData("trade_id", tradeId);
                    UpdatePhoneFuzzy();
                    break;
                case "apitrade_list":
                    el.Q("#apitrade_list").DbBind("sales.RawTrade.getByTradeId", tradeId);
                    break;
                case "discount_list":
                    el.Q("#discount_list").DbBind("sales.RawTrade.getDiscountByTradeId", tradeId);
                    break;
                case "stock_list":
                    if (Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId)) == null)
                    {
                        return;
                    }
                    try
                    {
                        el.Q("#stock_list").DbBind("sales.TradeQuery.getDetailStock", tradeId);
                    }
                    catch (DbException)
                    {
                    }
                    break;
                case "remark_history":
                    el.Q("#remark_history").DbBind("sales.RawTrade.getRemarkHistoryByTradeId", tradeId);
                    break;
                case "note_list":
                    // Notes are queried with 1 as the leading argument before the trade id.
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, tradeId);
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("sales.TradeQuery.getLog", tradeId);
                    break;
                case "sales_payment_list":
                    el.Q("#payment_list").DbBind("sales.Payment.getPaymentListByTradeId", tradeId);
                    break;
                case "fx_provider":
                    el.Q("#fx_provider_list").DbBind("sales.TradeQuery.queryProviderList", tradeId);
                    break;
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtend", tradeId);
                    break;
            }
        }

        /// <summary>
        /// The hidden #temp_trade_label becomes "1" when the label option with value -1 is checked,
        /// and "0" otherwise.
        /// </summary>
        [SelectChanged("[qp=trade_label]")]
        void changeTradeLable(Element e)
        {
            var item = Q("[qp='trade_label'] option[value='-1']");
            if (item != null && item.GetState(ElementState.STATE_CHECKED))
            {
                Q("#temp_trade_label").SetValue("1");
            }
            else
            {
                Q("#temp_trade_label").SetValue("0");
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qps = getTradeQueryParams();

            BindTradeQuery(qps);
            RefreshTradeInfo();
        }

        /// <summary>
        /// Menu state follows the checked row's freeze_reason. Unfreeze is disabled when it is 0,
        /// and the other listed items are disabled when it is above 0.
        /// </summary>
        [UpdatePopupUI("#trade_menu")]
        void OnInitPopupMenu(Element e)
        {
            var isFreezed = Q("#trade_list > tr:checked").GetData("freeze_reason", 0);

            e.Q("#mnu_unfreeze").ChangeState(isFreezed == 0, ElementState.STATE_DISABLED);

            e.ForEach(el =>
            {
                el.ChangeState(isFreezed > 0, ElementState.STATE_DISABLED);
            }, "#mnu_freeze,#mnu_checkin,#mnu_checkout,#mnu_revert,#mnu_red_invoice,#mnu_make_invoice,#mnu_receive,#mnu_check,#mnu_force_check");
            
        }

        [Command("#mnu_revert")]
        void OnCommandRevert(Element e)
        {
            // GetRevertReason supplies the reason id that faRevertTradeList passes to the revert
            // procedure along with the selected ids.
            this.BatchProcessWithForce<int>(faRevertTradeList, GetRevertReason, "确定将选中订单驳回审核吗?", "订单审核失败", true, (string)null, null, true);
        }
        [Click("#btn_receive")]
        [Command("#mnu_receive")]
        void OnCommandReceive(Element e)
        {
            // Receiving needs a checked row. Rows from distribution platforms or the offline
            // platform are refused before any payment lookup.
            var selectedTr = Q("#trade_list > tr:checked");

            if (selectedTr == null)
            {
                Alert("请选择要收款的订单");
                return;
            }

            if (FxUtils.isFx(selectedTr.GetData("platform_id", 0)) ||
                selectedTr.GetData("platform_id", 0) == FxUtils.offlinePlatformId)
            {
                Alert("系统供销订单不允许收款");
                return;
            }

            // Stores the row id in the shared tradeId field, which the refresh after a successful
            // dialog uses.
            tradeId = selectedTr.RecId();

            // Only payments flagged INITED are fetched. None gives an alert, one opens the edit
            // window in receive mode, and several open a selection window; the row is refreshed
            // only on IDOK.
            var paymentIds = DB.Call("sales.Payment.getTradePaymentList", tradeId, (int)SalesPaymentFlag.INITED) as IList;
            if (paymentIds.Count == 0)
            {
                Alert("该订单无收款");
                return;
            }
            else if (paymentIds.Count == 1)
            {
                var paymentParam = new SalesPaymentParams
                {
                    PaymentId = (int)paymentIds[0],
                    PayType = (int)ReceivePayType.RECEIVE
                };
                if (DoModal<SalesPaymentEditWindow, SalesPaymentParams>(null, paymentParam) == IDOK)
                {
                    RefreshTrade(tradeId);
                }
            }
            else
            {
                if (DoModal<SalesPaymentSelectWindow, IList>(null, paymentIds) == IDOK)
                {
                    RefreshTrade(tradeId);
                }
            }
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnFaTradeCheck()
        {
            // The left list holds the force-check button and the right list the re-check button,
            // each with its own right code. GetForceFaCheckPwd supplies the password argument for
            // faCheckTradeList.
            var detailListLeft = new List<ButtonParams>();
            var detailListRight = new List<ButtonParams>();
            detailListLeft.Add(new ButtonParams()
            {
                ButtonName = "btn_force_check",
                ButtonTitle = "强制审核",
                RightCode = "sales_fincheck_forcecheck"
            });
            detailListRight.Add(new ButtonParams()
            {
                ButtonName = "btn_check",
                ButtonTitle = "重新审核",
                RightCode = "sales_fincheck_check"
            });
            BatchProcessWithForce<string>(faCheckTradeList, GetForceFaCheckPwd, string.Empty, "订单审核失败", false, detailListLeft, detailListRight, true);
        }

        [Click("#btn_force_check")]
        [Command("#mnu_force_check")]
        void OnClickForceCheck()
        {
            // Prompts for the force-check password, and cancelling stops here. The entered value
            // is captured by the lambda so every batch call sends the same password.
            TextInput oldPasswordInput = new TextInput { Title = "请输入强制审核的密码:", Password = true };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { oldPasswordInput }) != IDOK)
            {
                return;
            }
            var forceCheckPwd = oldPasswordInput.Value;
            BatchProcess(tradeIds => faCheckTradeList(tradeIds, forceCheckPwd), string.Empty, "订单审核失败", false, true, true);
        }

        /// <summary>
        /// Thin wrappers over the revert and check procedures; a result that is not an IList
        /// becomes null through the as cast.
        /// </summary>
        IList faRevertTradeList(List<int> tradeIds, int reasonId)
        {
            return DB.Call("sales.TradeFaCheck.revert", tradeIds, reasonId) as IList;
        }
        IList faCheckTradeList(List<int> tradeIds, string forceCheckPwd)
        {
            return DB.Call("sales.TradeFaCheck.check", tradeIds, forceCheckPwd) as IList;
        }
        /// <summary>
        /// Rebinds only the selected rows through the batch query keyed by trade_id, naming this
        /// window's query procedure. The panel is then re-synced with the checked row.
        /// </summary>
        protected override void RefreshSelectedTrades(string tradeList, List<int> tradeIds)
        {
            this.RebindSelected(tradeList, "sales.TradeQuery.batchQuery", "trade_id", tradeIds, "sales.TradeFaCheck.query");
            RefreshTradeInfo();
        }

        /// <summary>
        /// Reloads one trade, rebinds its existing row keyed by trade_id, then refreshes the middle
        /// panel from that row rather than from the checked one.
        /// </summary>
        protected override void RefreshTrade(int tradeId)
        {
            Row trade = DB.Row("sales.TradeQuery.get", tradeId);
            Element tr = Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
            tr.Bind(trade, "trade_id", "sales.TradeFaCheck.query");
            RefreshTradeInfo(tr);
        }

        /// <summary>
        /// Without an argument, it uses the checked, non-hidden row. With no such row, it resets
        /// middle-bar widgets to 0 and edits to empty, clears the remark fields and returns null.
        /// Otherwise it updates tradeId and fills the panel from the row's inputs.
        /// </summary>
        protected override Element RefreshTradeInfo(Element tr = null)
        {
            if (tr == null)
            {
                tr = Q("#trade_list > tr:checked:not([hidden])");
            }
            if (tr == null)
            {
                var mid_bar = Q("#mid_bar");
                mid_bar.ForEach(e => e.SetValue(0), ":root>div>widget[field]");
                mid_bar.ForEach(e => e.SetValue(string.Empty), ":root>div>edit[field]");
                Q("#buyer_message").SetValue(string.Empty);
                Q("#cs_remark").SetValue(string.Empty);
                Q("#print_remark").SetValue(string.Empty);
                Q("#invoice_content").SetValue(string.Empty);
                Q("#trade_flag").SetValue(0);
                Q("#note_count").SetValue(string.Empty);
                return null;
            }
            tradeId = tr.RecId();
            var info = tr.Inputs();
            LoadMidInfo(info);
            Q("#buyer_message").SetValue(info["buyer_message"]);
            Q("#cs_remark").SetValue(info["cs_remark"]);
            Q("#print_remark").SetValue(info["print_remark"]);
            Q("#invoice_content").SetValue(info["invoice_content"]);
            var note_count = tr.GetData("note_count", 0);
            // A note count of 0 is shown as empty text rather than "0".
            Q("#note_count").SetValue(note_count > 0 ? note_count.ToString() : string.Empty);
            var flag = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flag);
            return tr;
        }

        /// <summary>
        /// pay_account is set here; the rest of the middle panel is filled by OnLoadMidInfo.
        /// </summary>
        protected void LoadMidInfo(Dictionary<string, object> info)
        {
            var mid = Q("#mid_bar");
            mid.Field("pay_account").SetText(info["pay_account"]);
            OnLoadMidInfo(info);
        }

        /// <summary>
        /// F5 reruns the list query, re-syncs the panel and returns true to mark the key handled;
        /// any other key returns false.
        /// </summary>
        [KeyDown("#trade_list")]
        bool OnTradeCheckKey(Element e, KeyArguments evt)
        {
            if (evt.KeyCode == (uint)KeyCode.VK_F5)
            {
                Q("#trade_list").DbRefresh();
                RefreshTradeInfo();
                return true;
            }
            return false;
        }

        [Command("#mnu_lv_refresh")]
        void commandRefresh()
        {
            Q("#trade_list").DbRefresh();
            RefreshTradeInfo();
        }

        /// <summary>
        /// Every search and query in this window binds the list through this paged call; the
        /// trade-number list is optional.
        /// </summary>
        protected override void BindTradeQuery(Dictionary<string, object> qps, string[] tidOrLogisticsList = null)
        {
            Q("#trade_list").DbPageBind("sales.TradeFaCheck.query", qps, tidOrLogisticsList);
        }


        /// <summary>
        /// A one-character invoice type sets the category to -1 for "2" or "0" and to 0 for any
        /// other character. An empty or longer value sets it to -1.
        /// </summary>
        [SelectChanged("#invoice_type")]
        void OnInvoiceTypeChange()
        {
            var invoiceType = Q("#invoice_type").StringValue;
            if (invoiceType.Length == 1)
            {
                if ("2".Equals(invoiceType))
                {
                    Q("#invoice_category").SetValue(-1);
                    Q("#invoice_category").SetState(0, ElementState.STATE_DISABLED);
                }
                else if ("0".Equals(invoiceType))
                {
                    Q("#invoice_category").SetValue(-1);
                    Q("#invoice_category").SetState(ElementState.STATE_DISABLED);
                }
                else
                {
                    Q("#invoice_category").SetValue(0);
                    Q("#invoice_category").SetState(ElementState.STATE_DISABLED);
                }
            }
            else
            {
                Q("#invoice_category").SetValue(-1);
                Q("#invoice_category").SetState(ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Asks for confirmation, then moves the selected trades into the automatic logistics
        /// re-selection queue in a batch.
        /// </summary>
        [Command("#mnu_turnto_retry_logistics_queue")]
        void OnTurntoRetryLogisticsQueue()
        {
            BatchProcess(tradeIds =>
            {
                return TurntoRetryLogisticsQueue(tradeIds);
            }, "确定将订单转入自动重选物流队列吗?", "自动转入重选物流队列失败原因", true, true, true);
        }
    }
}
