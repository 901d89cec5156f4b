/*
 * Maintains income/expense items and payment accounts through list windows and the modal editors
 * they open. The three list windows bind a table to a named finance query on load and refresh it
 * when a modal returns IDOK. Most editors take a record id through `args`, and a value of 0 or
 * less means a new record. `FaPayAccountWindow` reuses `FaPayAccountEditWindow` for create, change
 * and recharge, selected by the `AccountParams` it passes. `FaPayAccountDetailWindow` builds query
 * parameters from the filter bar, and `FaPayAccountTransferWindow` shows account balances and
 * posts transfers.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/finance/pay_receipt.html", Style = Htmlayout.Style.WS_OVERLAPPED,
        Title = "收支项目设置", Width = 800, Height = 500)]
    class FaPayReceiptWindow : BaseWindow<object>
    {
        public FaPayReceiptWindow()
        {
           
        }
        protected override void OnLoad()
        {
            // Binds with `false` on load; `OnSelDisabled` later rebinds the same query with the
            // `#sel_disable` value in its place.
            Q("#fa_pay_receipt_list").DbBind("finance.Payment.allPayReceipt", false);
        }
        [Click("#btn_new")]
        private void OnClickBtnNew()
        {
            // No argument is passed, so the editor runs without a positive id and saves a new
            // item.
            if (DoModal("FaPayReceiptEditWindow") == IDOK)
            {
                Q("#fa_pay_receipt_list").DbRefresh();
            }

        }
        [Click("#btn_chg")]
        [DblClickTR("#fa_pay_receipt_list")]
        private void OnClickChg()
        {
            // Both the change button and a double-click on a row act on the checked row; with none
            // checked, the user is alerted and nothing opens.
            var el = Q("#fa_pay_receipt_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的项目");
                return;
            }
            // Rows without an `is_builtin` data value read as 0, so only rows marked 1 are blocked
            // from editing.
            var isBuiltIn = el.GetData("is_builtin", 0).ToInteger();
            if (isBuiltIn == 1)
            {
                Alert("内置项目无法修改");
                return;
            }
            if (DoModal<FaPayReceiptEditWindow, int>(null, el.RecId()) == IDOK)
            {
                Q("#fa_pay_receipt_list").DbRefresh();
            }
        }
        [ButtonStateChanged("#sel_disable")]
        private void OnSelDisabled()
        {
            var selDisable = Q("#sel_disable").Value;
            // Rebinds rather than refreshes, because the query argument changes with the toggle.
            Q("#fa_pay_receipt_list").DbBind("finance.Payment.allPayReceipt", selDisable);
        }
    }
    [Window(View = "setting/finance/pay_receipt_edit.html", Style = Htmlayout.Style.WS_OVERLAPPED,
        Title = "收支项目设置", Width = 340, Height = 270)]
    class FaPayReceiptEditWindow : BaseWindow<int>
    {
        public FaPayReceiptEditWindow()
        {
           
        }
        protected override void OnLoad()
        {
            // A positive id loads the existing item into the form; otherwise the form stays blank
            // for a new entry.
            if (args > 0)
            {
                var el = Q("#fa_pay_receipt_info");
                el.DbBind("finance.Payment.getPayReceiptById", args);
            }
        }
        [Click("#btn_save")]
        void OnClickBtnSave()
        {
            if (Q("[field='name']").StringValue == string.Empty)
            {
                Alert("项目名称不能为空");
                return;
            }
            // Fields carrying a `not_update` or `not_insert` attribute are left out of the saved
            // data.
            var entry = Q("#fa_pay_receipt_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // One call serves both create and update, distinguished only by the id passed in
            // `args`.
            DB.Call("finance.Payment.createOrUpdatePayReceipt", args, entry);
            Alert("保存成功");
            EndDialog(IDOK);
        }
    }

    [Window(View = "finance/payment/pay_account.html", Style = Htmlayout.Style.WS_OVERLAPPED,
        Title = "支付账户", Width = 800, Height = 500)]
    class FaPayAccountWindow : BaseWindow<object>
    {
        public FaPayAccountWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#fa_pay_account").DbBind("finance.Payment.allPayAccount");
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            // `accountId` 0 tells the editor not to load an account, so the form opens blank.
            var data = new AccountParams() { accountId = 0 };
            var result = DoModal<FaPayAccountEditWindow, AccountParams>(null, data);
            if (result == IDOK)
            {
                Q("#fa_pay_account").DbRefresh();
            }
        }

        [Click("#btn_chg")]
        [DblClickTR("#fa_pay_account")]
        private void OnClickChg()
        {
            var el = Q("#fa_pay_account > tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的账户");
                return;
            }
            var data = new AccountParams()
            {
                accountId = el.RecId(),
            };
            // `rechage` stays false, so the editor opens in plain edit mode for the selected
            // account.
            var result = DoModal<FaPayAccountEditWindow, AccountParams>(null, data);
            if (result == IDOK)
            {
                Q("#fa_pay_account").DbRefresh();
            }
        }

        [Click("#btn_recharge")]
        private void OnClickRecharge()
        {
            var el = Q("#fa_pay_account > tr:checked");
            if (el == null)
            {
                Alert("请选择要充值的账户");
                return;
            }
            var data = new AccountParams()
            {
                accountId = el.RecId(),
                rechage = true
            };
            var result = DoModal<FaPayAccountEditWindow, AccountParams>(null, data);
            if (result == IDOK)
            {
                Q("#fa_pay_account").DbRefresh();
            }
        }
        [Click("#btn_transfer")]
        private void OnClickTransfer()
        {
            var reuslt = DoModal<FaPayAccountTransferWindow, int>(null, 0);
            if (reuslt == IDOK)
            {
                Q("#fa_pay_account").DbRefresh();
            }
        }
    }
    /// <summary>
    /// Carries the account id (0 for a new account) and the recharge flag from `FaPayAccountWindow`
    /// into `FaPayAccountEditWindow`.
    /// </summary>
    class AccountParams
    {
        public int accountId = 0;
        public bool rechage = false;
    }

    [Window(View = "finance/payment/pay_account_edit.html", Style = Htmlayout.Style.WS_OVERLAPPED,
        Title = "收付款帐户编辑", Width = 340, Height = 270)]
    class FaPayAccountEditWindow : BaseWindow<AccountParams>
    {
        public FaPayAccountEditWindow()
        {

        }
        protected override void OnLoad()
        {
            if (args.accountId > 0)
            {
                Q("#pay_account_info").DbBind("finance.Payment.getPayAccount", args.accountId);
                // Existing accounts have their balance field disabled, so it can be set only when
                // an account is created.
                Q("widget[field=balance]").SetState(ElementState.STATE_DISABLED);
            }
            if (args.rechage)
            {
                SetTitle("账户充值");
                // In recharge mode the name is locked, and the account number row and disabled
                // flag are hidden; only amount and remark are entered.
                Q("widget[field=account_name]").SetState(ElementState.STATE_DISABLED);
                Q("widget[field=account_no]").Parent.SetStyleAttr("display", "none");
                Q("widget[field=is_disabled]").SetStyleAttr("display", "none");
            }
            else
            {
                // Outside recharge mode, the amount and remark rows are hidden by hiding their
                // parent elements.
                Q("#amount").Parent.SetStyleAttr("display", "none");
                Q("#remark").Parent.SetStyleAttr("display", "none");
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!args.rechage)
            {
                if (!Validate("#pay_account_info")) return;
                var data = Q("#pay_account_info").Inputs("[field]:not([not_update]):not([not_insert])");
                // For a new account `accountId` is 0 here, and the same call receives the form
                // fields.
                DB.Call("finance.Payment.updatePayAccount", args.accountId, data);
            }
            else
            {
                if (!Validate("#pay_account_info")) return;
                // Recharge sends only the id, amount and remark; the other form fields are not
                // saved in this mode.
                var amount = Q("#amount").DecimalValue;
                var remark = Q("#remark").StringValue;
                // Zero and negative amounts are rejected before any database call.
                if (amount <= 0)
                {
                    Alert("充值金额必须大于0");
                    return;
                }
                DB.Call("finance.Payment.rechargeAccount", args.accountId, amount, remark);
            }

            EndDialog(IDOK);
        }
    }
    [Window(View = "finance/payment/pay_account_detail.html", Style = Htmlayout.Style.WS_OVERLAPPED,
        Title = "支付账户", Width = 800, Height = 500)]
    class FaPayAccountDetailWindow : BaseWindow<object>
    {
        public FaPayAccountDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            // Attaches the list to the same query that `OnClickSearch` pages through.
            Q("#pay_account_list").Xcall("attach", "finance.Payment.queryByPayAccount");
            var now = Session.Now;
            // Defaults the range to the first day of the current month through today, and stores
            // the same strings as `defval`.
            string first = now.ToString("yyyy-MM") + "-01";
            string today = now.ToString("yyyy-MM-dd");
            Q("#start_date").SetValue(first).SetAttr("defval", first);
            Q("#end_date").SetValue(today).SetAttr("defval", today);
            // Runs the first search immediately, so the list shows this month's entries when the
            // window opens.
            OnClickSearch();
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects every `[qp]` element inside `.flat_bar` into the parameter map.
            var p = this.ToQueryParam(".flat_bar", "[qp]");
            var payAccountId = this.QP("pay_account_id").IntegerValue;
            // An account selection of -1 removes the key, so the query is not filtered by account.
            if (payAccountId == -1 && p.ContainsKey("pay_account_id")) p.Remove("pay_account_id");
            var startDate = Q("#start_date").StringValue;
            var endDate = Q("#end_date").StringValue;
            // "0000-00-00" is treated the same as an empty date.
            if (String.IsNullOrEmpty(startDate) || startDate == "0000-00-00")
            {
                Alert("开始日期不能为空");
                return;
            }
            if (String.IsNullOrEmpty(endDate) || endDate == "0000-00-00")
            {
                Alert("结束日期不能为空");
                return;
            }
            var currObjectId = Q("[qp=object_id]").IntegerValue;
            // When an object id has been chosen, only the id is sent and the name is dropped from
            // the filter.
            if (currObjectId > 0) p.Remove("object_name");
            Q("#pay_account_list").DbPageBind("finance.Payment.queryByPayAccount", p);
        }
        [Click("#btn_sel_object")]
        private void OnSelectCurrentObject()
        {
            var args = new CurrentObjectMapParams();
            if (DoModal<CurrentObjectMapWindow, CurrentObjectMapParams>(null, args) != IDOK)
            {
                return;
            }
            // Fills the hidden id and the visible name from the values the modal wrote into
            // `args`; the next search uses them.
            Q("[qp=object_id]").SetValue(args.CurrentObjectId);
            Q("[qp=object_name]").SetValue(args.CurrentObjectName);
        }
    }

    [Window(View = "finance/payment/pay_account_transfer.html", Style = Htmlayout.Style.WS_POPUP,
        Title = "帐户转账", Width = 600, Height = 240)]
    class FaPayAccountTransferWindow : BaseWindow<int>
    {
        public FaPayAccountTransferWindow()
        {

        }
        protected override void OnLoad()
        {
            // Reads whichever outgoing account the view preselects; a value of 0 or less skips the
            // balance lookup.
            var accountId = Q("#out_account").IntegerValue;
            if (accountId > 0)
            {
                var balance = DB.Call("finance.Payment.getAccountBalance", accountId);
                Q("#out_balance").SetValue(balance);
                Q("#in_balance").SetValue(balance);
            }
        }
        [SelectChanged("#out_account")]
        private void OnOutAccountChg(Element e)
        {
            int acountId = e.IntegerValue;
            // Each selection change fetches that account's balance from the database and shows it
            // beside the selector.
            var balance = DB.Call("finance.Payment.getAccountBalance", acountId);
            Q("#out_balance").SetValue(balance);
        }
        [SelectChanged("#in_account")]
        private void OnInAccountChg(Element e)
        {
            int accountId = e.IntegerValue;
            var balance = DB.Call("finance.Payment.getAccountBalance", accountId);
            Q("#in_balance").SetValue(balance);
        }
        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!Validate("#pay_account_transfer")) return;
            var data = Q("#pay_account_transfer").Inputs("[field]:not([not_update]):not([not_insert])");
            // Static `Equals` compares the two values rather than object references, so choosing
            // the same account on both sides is caught.
            if (Equals(data["out_account"], data["in_account"]))
            {
                Alert("转出账户与转入账户不能相同");
                return;
            }
            // The whole field map, including both account ids, is passed to the transfer call in
            // one piece.
            DB.Call("finance.Payment.transferAccount", data);
            EndDialog(IDOK);
        }
    }
}
