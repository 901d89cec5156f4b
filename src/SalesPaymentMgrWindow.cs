/*
 * Lists, edits and settles payment records. SalesPaymentMgrWindow fills a paged grid from the
 * filter bar and loads the selected record's log into a bottom tab. It runs batch check, revert,
 * cancel, settle, flag and remark actions through DB calls, then rebinds only the affected rows.
 * When a batch call returns a non-empty list, the failures are shown in an ErrorListWindow kept in
 * errorWin. SalesPaymentEditWindow receives a SalesPaymentParams and then updates, pays or creates
 * one record. SalesPaymentSelectWindow binds a list of ids and settles every row that has an
 * account and a non-zero amount in a single batch call.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections;


namespace LorreZo.Control
{
    /// <summary>
    /// The WS_CHILD style makes this window a panel embedded in a host window rather than a
    /// free-standing popup.
    /// </summary>
    [Window(View = "sales/payment/payment_mgr.html", Title = "收付单管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class SalesPaymentMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the error list most recently opened by a batch action. Each new failure overwrites
        /// the reference, and OnUnload closes whichever window it still points to.
        /// </summary>
        private ErrorListWindow errorWin;


        /// <summary>
        /// Attaches the log list to its log query, then runs the same search the search button
        /// runs, so the grid is already filled when the window opens.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#payment_log_list").Xcall("attach", "sales.Payment.log");
            OnClickSearch();
        }

        /// <summary>
        /// Closes an error list left open, so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the query parameters from the [qp] elements in the filter bar and hands them
            // to a paged bind of the main grid.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#payment_list").DbPageBind("sales.Payment.query", qp);
        }

        /// <summary>
        /// Runs on a row click and again from OnBottomTabsSwitch. Both paths reread the selected
        /// row instead of using the clicked element.
        /// </summary>
        [ClickTR("#payment_list > tr:not(.header)")]
        private void OnSelectedOrder()
        {
            Element tr = Q("#payment_list").SelectedRow();
            if (tr == null)
                return;
            int paymentId = tr.RecId();
            // BindTab passes paymentId through to OnBindTab, which loads the tab named in its
            // first argument.
            this.BindTab("#bottom_tabs", OnBindTab, paymentId);

            // Mirrors the row's flag into the flag selector. A row without flag_id shows 0.
            int flagId = tr.GetData("flag_id", 0);
            Q("#slaes_payment_flag").SetValue(flagId);
        }

        /// <summary>
        /// Only the payment_log tab has data to load. Any other tab name matches no case and does
        /// nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int paymentId)
        {
            switch (name)
            {
                case "payment_log":
                    Q("#payment_log_list").DbBind("sales.Payment.log", paymentId);
                    break;
            }
        }

        /// <summary>
        /// Reusing the row handler means switching tabs loads the newly shown tab for the current
        /// row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnSelectedOrder();
        }

        /// <summary>
        /// The change button and a double click on a row both open the editor for the selected row.
        /// </summary>
        [Click("#btn_chg"), DblClickTR("#payment_list")]
        private void OnDblClickPaymentList()
        {
            Element tr = Q("#payment_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择要修改", false, "示例ERP旗舰版");
                return;
            }

            var param = new SalesPaymentParams{ PaymentId = tr.RecId()};
            // Only an IDOK result refreshes, and only the edited row, which RefreshPayment rereads
            // by its id.
            if (this.DoModal<SalesPaymentEditWindow, SalesPaymentParams>(null, param) == IDOK)
                this.RefreshPayment(param.PaymentId);
        }


        [Click("#btn_check")]
        private void OnCheck()
        {
            // All selected ids go to sales.Payment.check in one call. A non-empty list returned is
            // treated as per-record failures keyed by order_id.
            List<int> ids = Q("#payment_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理收付单", false, "示例ERP旗舰版");
                return;
            }
            if (!Confirm("确定要审核所选收付单吗?", "示例ERP旗舰版"))
                return;
            // The result is cast with as, so a result that is not a list becomes null and opens no
            // error window.
            var ret = DB.Call("sales.Payment.check", ids) as IList;
            if (ret != null && ret.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "支付单审核失败",
                    Key = "order_id",
                    Head = new TupleList{{"order_no", "支付单号"}, {"error", "错误信息"}},
                    Rows = ret
                });
            }
            // Every selected row is refreshed whether or not some failed, so both successes and
            // failures show their current state.
            this.RefreshSelectedPayment(ids);
        }

        [Click("#btn_revert")]
        private void OnRevert()
        {
            // Follows the same flow as OnCheck, but calls sales.Payment.revert.
            List<int> ids = Q("#payment_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理收付单", false, "示例ERP旗舰版");
                return;
            }
            if (!Confirm("确定要驳回所选收付单吗?", "示例ERP旗舰版"))
                return;

            var ret = DB.Call("sales.Payment.revert", ids) as IList;
            if (ret != null && ret.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "支付单驳回失败",
                    Key = "order_id",
                    Head = new TupleList{{"order_no", "支付单号"}, {"error", "错误信息"}},
                    Rows = ret
                });
            }
            this.RefreshSelectedPayment(ids);
        }

        [Click("#btn_cancel_payment")]
        private void OnClickCancel()
        {
            // Follows the same flow again, but calls sales.Payment.cancel.
            List<int> ids = Q("#payment_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要处理收付单", false, "示例ERP旗舰版");
                return;
            }
            if (!Confirm("确定要取消所选收付单吗?", "示例ERP旗舰版"))
                return;
            var ret = DB.Call("sales.Payment.cancel", ids) as IList;
            if (ret != null && ret.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "支付单取消失败",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "支付单号" }, { "error", "错误信息" } },
                    Rows = ret
                });
            }

            this.RefreshSelectedPayment(ids);
        }

        [Click("#btn_refund")]
        private void OnClickRefund()
        {
            // The refund button passes 2 and the receive button passes 1. SettlePayment compares
            // payType - 1 with the row's is_refund, so 2 matches is_refund 1 and 1 matches
            // is_refund 0.
            SettlePayment(2);
           
        }

        [Click("#btn_receive")]
        private void OnClickPay()
        {
            SettlePayment(1);            
        }

        /// <summary>
        /// With one selected row, it opens the editor for that record. With two to fifty rows, it
        /// pays them all in a single batchPay call after the user confirms.
        /// </summary>
        private void SettlePayment(int payType)
        {
            var ids = Q("#payment_list").SelectedRowsId();

            if (ids.Count == 0)
            {
                Alert("请选择收付款单", false, "示例ERP旗舰版");
                return;
            }

            // The 50 limit is checked before anything else, so 51 selected rows never reach either
            // the single-row path or the batch path.
            if (ids.Count > 50)
            {
                Alert("批量收付款一次不能超过50条", false, "示例ERP旗舰版");
                return;
            }

            if (ids.Count == 1)
            {
                var tr = Q("#payment_list").SelectedRow();
                var isRefund = tr.GetData("is_refund", 0);
                // Example: the refund button passes 2, so the row needs is_refund 1. A row with
                // is_refund 0 gets an alert naming its actual kind, and nothing else happens.
                if (isRefund != payType - 1)
                {
                    Alert("此收付单是" + (isRefund == 0 ? "收款单" : "付款单"), false, "示例ERP旗舰版");
                    return;
                }
                var status = tr.GetData("status", 0);
                // Status 20 asks for confirmation before the editor opens, and declining stops
                // here. Any other status goes straight to the editor.
                if (status == 20 && !Confirm("待审核状态的单据无法直接收付款，确认继续修改？", "示例ERP旗舰版"))
                    return;

                // PayType is carried into SalesPaymentEditWindow, whose pay path passes it to
                // sales.Payment.pay.
                var param = new SalesPaymentParams{ PaymentId = ids[0], PayType = payType};
                if (this.DoModal<SalesPaymentEditWindow, SalesPaymentParams>(null, param) == IDOK)
                    this.RefreshSelectedPayment(ids);
                return;
            }

            // In batch mode the is_refund and status checks are skipped, so rows of either kind
            // are sent together.
            if (!Confirm("确定立即全部" + (payType == 1 ? "收款吗?" : "退款吗?"), "示例ERP旗舰版"))
                return;
            var payInfoList = new List<Dictionary<string, object>>();
            // Entries are built from the checked rows (tr:checked), not from ids. Each entry pairs
            // the row id with its version_id, which defaults to 0.
            this.ForEach(delegate(Element tr)
            {
                var info = new Dictionary<string, object>();
                info.Add("payment_id", tr.RecId());
                info.Add("version_id", tr.GetData("version_id", 0));
                payInfoList.Add(info);
            }, "#payment_list > tr:checked");
            // A single payType is sent for the whole batch, after the list of entries.
            var ret = DB.Call("sales.Payment.batchPay", payInfoList, payType) as IList;
            if (ret != null && ret.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "收款失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "收付单号" }, { "error", "错误原因" } },
                    Rows = ret
                });
            }
            this.RefreshSelectedPayment(ids);
        }

        /// <summary>
        /// One handler serves both the flag selector and the flag menu, so e is either the select
        /// element or an li.
        /// </summary>
        [SelectChanged("#slaes_payment_flag"), Command("#mnu_chg_flag li")]
        private void OnChgTradeFlag(Element e, BehaviorArguments evt)
        {
            // For the selector only, choosing an option that carries the unuse attribute resets
            // the selector to 0 and changes nothing in the database.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            var ids = Q("#payment_list").SelectedRowsId();

            if (ids.Count == 0)
            {
                Alert("请选择收付单", false, "示例ERP旗舰版");
                return;
            }
            // Flag changes and remarks accept up to 500 records at once, whereas batch settling
            // stops at 50.
            if (ids.Count > 500)
            {
                Alert("一次性处理的单据不得多于500!", false, "示例ERP旗舰版");
                return;
            }

            // A menu item holds its flag in its value attribute, while the selector gives its own
            // integer value.
            int flagId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            DB.Call("sales.Payment.chgFlag", ids, flagId);
            this.RefreshSelectedPayment(ids);
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // Both flag lists are refreshed after the flag editor closes, whatever its result, so
            // new or renamed flags show up.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_PAYMENT);
            Q("#slaes_payment_flag").DbRefresh();
            Q("#mnu_chg_flag").DbRefresh();
        }

        [Command("#mnu_add_remark")]
        private void OnClickAddRemark()
        {
            List<int> ids = Q("#payment_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择收付单", false, "示例ERP旗舰版");
                return;
            }
            if (ids.Count > 500)
            {
                Alert("一次性处理的单据不得多于500!", false, "示例ERP旗舰版");
                return;
            }
            var field = new TextInput { Title = "请输入追加备注:" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { field }) != IDOK)
                return;
            // The input is trimmed first, so empty or whitespace-only input returns without any
            // database call.
            var remark = field.Value.Trim();
            if (string.IsNullOrEmpty(remark))
                return;
            // DB.Exec is used here and no result is read, so this action never opens an error
            // list.
            DB.Exec("sales.Payment.addRemark", ids, remark);
            this.RefreshSelectedPayment(ids);
        }


        /// <summary>
        /// Reloads one record with sales.Payment.get and binds it into the existing grid row whose
        /// rec_id matches, passing the grid's query name and the payment_id key.
        /// </summary>
        private void RefreshPayment(int paymentId)
        {
            var row = DB.Row("sales.Payment.get", paymentId);
            Element tr = Q(string.Format("#payment_list > tr[rec_id={0}]", paymentId));
            tr.Bind(row, "payment_id", "sales.Payment.query");
        }

        /// <summary>
        /// Refreshes all the given ids with one sales.Payment.batchQuery call keyed by payment_id,
        /// instead of one get per row.
        /// </summary>
        private void RefreshSelectedPayment(List<int> ids)
        {
            this.RebindSelected("#payment_list", "sales.Payment.batchQuery", "payment_id", ids, "sales.Payment.query", true);
        }

        /// <summary>
        /// Both import buttons share this handler. The button id sets importNoTypeInDB to 1 for
        /// order numbers or 2 for payment numbers, and that value also picks the dialog title and
        /// column name.
        /// </summary>
        [MouseClick("#btn_search_by_order_no,#btn_search_by_payment_no")]
        private void OnClickSearchByNos(Element e)
        {
            string id = e.Attr("id");
            int importNoTypeInDB = 0;
            if (id == "btn_search_by_order_no")
                importNoTypeInDB = 1;
            else if (id == "btn_search_by_payment_no")
                importNoTypeInDB = 2;
            var param = new ExcelColumnImportParams
            {
                Title = (importNoTypeInDB == 1) ? "导入业务单号" : "导入收付单号",
                ColumnName = (importNoTypeInDB == 1) ? "业务单号" : "收付单号",
                MaxCharCount = 39
            };
            // On IDOK, the normal filter values plus import_no_type are sent to the paged bind,
            // with the imported column values as an extra argument.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var qp = this.ToQueryParam(".flat_bar", "[qp]");
                qp.Add("import_no_type", importNoTypeInDB);
                Q("#payment_list").DbPageBind("sales.Payment.query", qp, param.ColumnData);
            }
        }

        [MouseClick("#wang")]
        private void OnCommandWangWang(Element e, MouseArguments evt)
        {
            // Acts only when the click lands on the element's icon and a row is selected.
            if (!evt.IsOnIcon)
                return;
            var tr = Q("#payment_list").SelectedRow();
            if (tr == null)
                return;
            var row = DB.Row("sales.Payment.getWangWang", tr.RecId());
            // A null row means no contact record was found for this payment, so only an alert is
            // shown.
            if (row == null)
            {
                Alert("系统中不存在该用户", false, "示例ERP旗舰版");
                return;
            }
            var wangwang = row["wangwang"].ToString();
            int platformId = row["platform_id"].ToInteger();
            // platform_id 9 launches one helper with just the name. Any other value launches the
            // other helper and also passes the row's encrypt flag.
            if (platformId == 9)
                Utils.LaunchAliBaBaWangWang(wangwang);
            else
                Utils.LaunchTaoBaoWangWang(wangwang, row["encrypt"].ToBool());
        }

    }


    /// <summary>
    /// Carries the target record into SalesPaymentEditWindow. A positive PaymentId edits an
    /// existing record; otherwise a positive TradeId creates one for that order. PayType is read by
    /// the pay path.
    /// </summary>
    class SalesPaymentParams
    {
        public int PaymentId;
        public int Status;
        public int TradeId;
        public int PayType;
    }

    /// <summary>
    /// A dialog that edits one existing record, creates a record for an order, or creates a blank
    /// record, depending on the SalesPaymentParams it receives.
    /// </summary>
    [Window(View = "sales/payment/payment_edit.html", Title = "收付款", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 600, Height = 350)]
    class SalesPaymentEditWindow : BaseWindow<SalesPaymentParams>
    {
        /// <summary>
        /// Set from the loaded record in OnLoad. SavePayment uses status to choose the pay path and
        /// sends versionId back with every update or payment.
        /// </summary>
        private int versionId;
        private int status;

        /// <summary>
        /// Handles three cases: PaymentId &gt; 0 loads the record, TradeId &gt; 0 loads the order's
        /// base info, and anything else leaves the form blank for a new record.
        /// </summary>
        protected override void OnLoad()
        {
            if (args != null && args.PaymentId > 0)
            {
                var row = DB.Row("sales.Payment.get", args.PaymentId);
                versionId = row["version_id"].ToInteger();
                Q("#payment_info").Bind(row);
                status = row["status"].ToInteger();
                // Any status other than 20 disables the editable fields and hides Save. The pay
                // button stays visible only at status 30.
                if (status != 20)
                {
                    ForEach(e => e.SetState(ElementState.STATE_DISABLED, 0, true),
                        "#account_id ,#refund_type,#pay_account,#remark,#receive_amount,#refund_amount,#buyer_nick,#account_bank");
                    Q("#btn_save").SetStyleAttr("display", "none");
                    if (status != 30)
                    {
                        Q("#btn_pay").SetStyleAttr("display", "none");
                    }
                }
                // Status 30 shows the verify section and the amounts. Every other status hides
                // that section and the pay button.
                if (status != 30)
                {
                    Q("#verify_info").SetStyleAttr("display", "none");
                    Q("#btn_pay").SetStyleAttr("display", "none");
                }
                else
                {
                    var isRefund = row["is_refund"].ToBool();

                    // Example: a receipt with receive_amount 100 and verify_amount 30 shows 30
                    // verified, 70 waiting, and prefills a pay amount of 70.
                    decimal totalAmount = isRefund ? row["refund_amount"].ToDecimal() : row["receive_amount"].ToDecimal();
                    decimal verifyAmount = row["verify_amount"].ToDecimal();
                    var waitVerify = totalAmount - verifyAmount;
                    this.Field("verify_amount").SetValue(verifyAmount);
                    this.Field("wait_verify").SetValue(waitVerify);
                    this.Field("pay_amount").SetValue(waitVerify);

                    // Re-enables the three account fields disabled above, because the pay path
                    // reads them.
                    ForEach(e => e.SetState(0, ElementState.STATE_DISABLED, true),
                        "#account_id, #pay_account, #account_bank");
                }
            }
            else if (args != null && args.TradeId > 0)
            {
                var row = DB.Row("sales.Payment.getBaseInfoByTrade", args.TradeId);

                // When the order is not found, the dialog shows an alert and closes with IDOK.
                if (row == null)
                {
                    Alert("订单不存在，请刷新后重新选择", false, "示例ERP旗舰版");
                    EndDialog(IDOK);
                    return;
                }
                this.Field("sales_order_no").SetValue(row["trade_no"]);
                this.Field("pay_account").SetValue(row["pay_account"]);
                this.Field("buyer_nick").SetValue(row["buyer_nick"]);
                // account_bank is cleared here rather than taken from the order.
                this.Field("account_bank").SetValue(string.Empty);
                Q("#verify_info").SetStyleAttr("display", "none");
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            SavePayment(false);
        }

        [Click("#btn_pay")]
        private void OnClickPay()
        {
            SavePayment(true);
        }

        /// <summary>
        /// The order of checks is fixed: validation, then account, then exactly one of the pay,
        /// update, order-create or blank-create paths, each of which closes the dialog with IDOK.
        /// </summary>
        private void SavePayment(bool pay)
        {
            if (!Validate(null, true))
                return;

            // Collected before branching. Only the update and create paths send row; the pay path
            // reads the fields one by one.
            var row = Q("#payment_info").Fields(false, "account_id", "refund_type", "pay_account", "account_bank", "account_name", "refund_amount", "receive_amount", "buyer_nick", "remark");
            int accountId = Q("#account_id").IntegerValue;
            // An account_id of 0 blocks every save and every payment.
            if (accountId == 0)
            {
                Alert("卖家账户为默认时，无法进行保存或者结算，请选择卖家账户", false, "示例ERP旗舰版");
                return;
            }

            if (args != null)
            {
                if (args.PaymentId > 0)
                {
                    // Paying at status 30 sends pay_amount to sales.Payment.pay. Pay at any other
                    // status falls through to update with pay set to true.
                    if (pay && status == 30)
                    {
                        decimal payAmount = this.Field("pay_amount").DecimalValue;
                        decimal maxAmount = this.Field("wait_verify").DecimalValue;
                        string payAccount = this.Field("pay_account").StringValue;
                        string accountBank = this.Field("account_bank").StringValue;
                        string accountName = this.Field("account_name").StringValue;
                        // Example: with wait_verify 70, a pay_amount of 80 is refused, while 70 or
                        // less is sent.
                        if (payAmount > maxAmount)
                        {
                            Alert("核销金额不可超过待核销金额", false, "示例ERP旗舰版");
                            return;
                        }

                        DB.Call("sales.Payment.pay", args.PaymentId, args.PayType, payAmount, versionId, accountId, payAccount, accountBank, accountName);
                        EndDialog(IDOK);
                        return;
                    }
                    // The version sent back is the one read at load time.
                    row["payment_id"] = args.PaymentId;
                    row["version_id"] = versionId;
                    DB.Call("sales.Payment.update", row, pay);
                    EndDialog(IDOK);
                    return;
                }

                if (args.TradeId > 0)
                {
                    var mustCheck = DB.Cfg.Get("order_wait_check_trade_payment", false);
                    // For a new record tied to an order, pay gives status 40. Otherwise the
                    // order_wait_check_trade_payment setting gives 20 when on and 30 when off, and
                    // the setting counts as off when absent.
                    row["status"] = pay ? 40 : mustCheck ? 20 : 30;
                    row["sales_order_id"] = args.TradeId;
                    DB.Call("sales.Payment.create", row);
                    EndDialog(IDOK);
                    return;
                }
            }

            // Null args, or args with no positive PaymentId or TradeId, create a record at status
            // 20.
            row["status"] = 20;
            DB.Call("sales.Payment.create", row);
            EndDialog(IDOK);
        }
    }

    //销售系统自动生成自动生成收付款单
    [Window(View = "sales/payment/payment_select.html", Title = "收付款", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 900, Height = 400)]
    class SalesPaymentSelectWindow : BaseWindow<IList>
    {
        /// <summary>
        /// Filled by the Bind attribute before OnLoad, which uses it straight away.
        /// </summary>
        [Bind("#payment_list")]
        private Element paymentList;
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // args is the list of record ids, and their rows are loaded with
            // sales.Payment.batchQuery.
            paymentList.DbBind("sales.Payment.batchQuery", args);
        }

        protected override void OnUnload()
        {
            // Closes any error list still open, as the manager window does.
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Click("#btn_confirm")]
        private void OnConfrim()
        {
            // hasAccount is true once any row has an account; rows with no account are listed as
            // errors and skipped, and the others are still sent to batchPay.
            bool hasAccount = false;
            var errorRows = new List<IDictionary<string, object>>();
            var payInfoList = new List<Dictionary<string, object>>();
            // Sorts each non-header row three ways: no account goes to errorRows, a zero amount is
            // skipped silently, and every other row becomes a batchPay entry.
            paymentList.ForEach(delegate(Element tr)
            {
                int accountId = tr.Field("account_id").IntegerValue;
                string paymentId = tr.RecId().ToString();
                if (accountId == 0)
                {
                    string paymentNo = tr.Field("payment_no").StringValue;
                    IDictionary<string, object> row = new Dictionary<string, object>
                    {
                        {"order_id",paymentId},
                        {"order_no",paymentNo},
                        {"error","卖家账号为默认，无法进行保存或者结算，请选择卖家账号"},
                    };
                    errorRows.Add(row);
                    return;
                }
                hasAccount = true;
                decimal payAmount = tr.Field("pay_amount").DecimalValue;
                // A zero amount still counts toward hasAccount, which leads to the empty-list
                // alert below.
                if (payAmount == 0)
                    return;
                var info = new Dictionary<string, object>();
                info.Add("account_id", accountId);
                info.Add("payment_id", tr.RecId());
                info.Add("version_id", tr.GetData("version_id", 0));
                info.Add("verify_amount", payAmount);
                info.Add("pay_account", tr.Field("pay_account").StringValue);
                info.Add("account_name", tr.Field("account_name").StringValue);
                info.Add("account_bank", tr.Field("account_bank").StringValue);
                payInfoList.Add(info);
            }, "tr:not(.header)");

            // When no row had an account, only the local errors are shown and the grid is
            // reloaded; nothing is sent.
            if (!hasAccount)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "收款失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "收付单号" }, { "error", "错误原因" } },
                    Rows = errorRows
                });
                paymentList.DbRefresh();
                return;
            }

            // Every row with an account had a zero amount, so there is nothing to send.
            if (payInfoList.Count == 0)
            {
                Alert("请填写核销金额(核销金额不能全部为0)", false, "示例ERP旗舰版");
                return;
            }
            // Sent with payType 1, the same value the manager's receive button uses.
            var ret = DB.Call("sales.Payment.batchPay", payInfoList, 1) as IList;
            if (ret != null && ret.Count > 0)
            {
                // Server failures are appended after the local ones so a single list shows both.
                // The cast requires each returned item to be a string-keyed dictionary.
                foreach (object order in ret)
                {
                    errorRows.Add((IDictionary<string, object>)order);
                }
            }
            // Any failure keeps the dialog open and reloads the grid. Only a run with no errors at
            // all closes it with IDOK.
            if (errorRows != null && errorRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "收款失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "收付单号" }, { "error", "错误原因" } },
                    Rows = errorRows
                });
                paymentList.DbRefresh();
            }
            else
            {
                EndDialog(IDOK);
            }
            return;
        }

    }
}
