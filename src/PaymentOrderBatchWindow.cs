/*
 * Builds one batch receipt or payment from several outstanding current-account orders. On load it
 * binds the orders in `args.OrderIds`, totals their unverified amounts into the header, and
 * spreads the header amount across the rows in list order. The user can add orders through
 * `PaymentVerifySelectWindow`, remove one by double-clicking it, or edit either the header amount
 * or a row amount. Header edits redistribute across all rows, while row edits are summed back into
 * the header. Saving sends the header fields and every row with a positive amount to
 * `finance.Payment.batchSave`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{

    [Window(View = "finance/payment/payment_order_batch.html", Title = "批量收付款开单",
        Style = Htmlayout.Style.WS_OVERLAPPED | Htmlayout.Style.WS_CLIPCHILDREN, Width = 1080, Height = 640)]
    public class PaymentOrderBatchWindow : BaseWindow<PaymentOrderBatchParams>
    {
        public PaymentOrderBatchWindow()
        {

        }
        protected override void OnLoad()
        {
            // Type 1 is a receipt and type 2 a payment; any other value keeps the view's default
            // title and button text.
            if (args.Type == 1)
            {
                SetTitle("批量收款开单");
                Q("#btn_check").SetText("收款");
            }
            else if (args.Type == 2)
            {
                SetTitle("批量付款开单");
                Q("#btn_check").SetText("付款");
            }
            Q("#verify_list").DbBind("finance.CurrentAccount.batchQueryForPaymentAdapter", args.OrderIds);
            // Must run before `AutoVerify`, which reads the `total_amount` and `amount` values set
            // here.
            AutoRefreshSumInfo();
            AutoVerify();
            this.Maximize();
        }
        //自动刷新汇总金额、笔数等信息
        private void AutoRefreshSumInfo()
        {
            Q("#payment_order_info").Field("object_type").Value = args.ObjectType;
            var verifyList = Q("#verify_list");
            decimal sumVerifyAmount = 0;
            // Sums signed unverified amounts; e.g. rows of 100 and 50 give a total and starting
            // amount of 150.
            foreach (var row in verifyList.Rows())
            {
                sumVerifyAmount += row.Field("unverify_amount").DecimalValue;
            }
            Q("#payment_order_info").Field("total_amount").Value = sumVerifyAmount;
            Q("#payment_order_info").Field("amount").Value = sumVerifyAmount;
            // Counts distinct `object_no` values, so two orders for the same object count as one.
            var groups = verifyList.Rows().GroupBy(e => e.Field("object_no").StringValue);
            Q("#payment_order_info").Field("object_count").Value = groups.Count();
        }
        [EditValueChanged("#payment_order_info [field=amount]")]
        private void OnVerifyAmountChange()
        {
            var sumRowAmount = Q("#verify_list").Rows().Sum(row => row.Field("amount").DecimalValue);
            // When the header already equals the row sum (as after a row edit writes it back),
            // nothing is redistributed.
            if (Q("#payment_order_info").Field("amount").DecimalValue == sumRowAmount) return;
            AutoVerify();
        }
        //自动核销
        private void AutoVerify()
        {
            var totalAmount = Math.Abs(Q("#payment_order_info").Field("total_amount").DecimalValue);
            var amount = Q("#payment_order_info").Field("amount").DecimalValue;
            // Caps the amount at the absolute total, so no more than is outstanding is ever
            // allocated.
            amount = amount > totalAmount ? totalAmount : amount;
            Q("#payment_order_info").Field("arrange_amount").Value = amount;
            // Fills rows in order: with 120 to allocate and rows of 100 and 50, the first gets
            // 100, the second 20, and any later rows 0.
            foreach (var el in Q("#verify_list").Rows())
            {
                var unverifiedAmount = Math.Abs(el.Field("unverify_amount").DecimalValue);
                if (amount.CompareTo(unverifiedAmount) <= 0)
                {
                    el.Field("amount").SetValue(amount);
                    amount = 0;
                }
                else
                {
                    el.Field("amount").SetValue(unverifiedAmount);
                    amount -= unverifiedAmount;
                }
            }
        }
        [Click("#btn_verify_select")]
        private void OnClickVerifyOrder()
        {
            // This local `args` shadows the window's field, which is why the field is read through
            // `this.args`.
            var args = new PaymentVerifyParams();
            args.Type = this.args.Type;
            args.ObjectType = this.args.ObjectType;
            if (DoModal<PaymentVerifySelectWindow, PaymentVerifyParams>(null, args) != IDOK)
            {
                return;
            }
            var recIds = args.recIds;
            if (recIds.Count == 0)
            {
                return;
            }
            Element checkItem = null;
            if (recIds.Count > 0)
            {
                for (int i = 0; i < recIds.Count; i++)
                {
                    var recId = recIds[i];
                    // Rows are matched by their `data-current_order_id` attribute, so an id
                    // already in the list is not added twice.
                    var el = Q("#verify_list").Q(String.Format("tr[data-current_order_id={0}]", recId));
                    if (el == null)
                    {
                        var data = DB.Row("finance.CurrentAccount.batchQueryForPaymentAdapter", new List<int> { recId });
                        // New rows are cloned from the hidden `#verify_list_temp` template and
                        // bound to the same query used on load.
                        el = Q("#verify_list_temp >tr").Clone().SetAttr("data-current_order_id", recId);
                        el.AppendTo(Q("#verify_list"), true)
                            .Bind(data, string.Empty, "finance.CurrentAccount.batchQueryForPaymentAdapter").Field("amount").SetValue(0M);
                        checkItem = el;
                    }
                    else
                    {
                        checkItem = el;
                        // The zeroed row amounts are reassigned by the `AutoVerify` call that
                        // follows the loop.
                        el.Field("amount").SetValue(0M);
                    }
                }
                if (checkItem != null)
                {
                    Q("#verify_list").UnselectAll();
                    // The last id processed ends up checked and scrolled into view.
                    checkItem.SetState(ElementState.STATE_CHECKED).ScrollToView();
                }
                AutoRefreshSumInfo();
                AutoVerify();
            }
        }
        [DblClickTR("#verify_list")]
        private void OnDblClickVerifyList()
        {
            var checkItem = Q("#verify_list > tr:checked");
            if (checkItem == null) return;
            //汇总数据的刷新
            var orderTotalAmount = checkItem.Field("unverify_amount").DecimalValue;
            var arrangeAmount = checkItem.Field("amount").DecimalValue;
            // Subtracts the row's allocated amount and unverified total from the header before the
            // row is removed; no redistribution follows.
            Q("#payment_order_info").Field("arrange_amount").Value = Q("#payment_order_info").Field("arrange_amount").DecimalValue - arrangeAmount;
            Q("#payment_order_info").Field("amount").Value = Q("#payment_order_info").Field("amount").DecimalValue - arrangeAmount;
            Q("#payment_order_info").Field("total_amount").Value = Q("#payment_order_info").Field("total_amount").DecimalValue - orderTotalAmount;
            //删除该行
            checkItem.Destroy(true, true);
        }
        [EditValueChanged("[field=amount]")]
        private void OnToVerifyAmountChange(Element e)
        {
            // An edited amount field with no enclosing `tr` returns immediately.
            var parent = e.SelectParent("tr");
            if (parent == null) return;
            var unverifyAmount = Math.Abs(parent.Field("unverify_amount").DecimalValue);
            var amount = e.DecimalValue;
            // A row amount is clamped to the row's absolute unverified amount.
            if (amount > unverifyAmount) {
                e.SetValue(unverifyAmount);
            }
            var sumVerifyAmount = Q("#verify_list").Rows().Sum(row => row.Field("amount").DecimalValue);
            Q("#payment_order_info").Field("arrange_amount").Value = sumVerifyAmount;
            // Writing the row sum to the header amount makes the equality check in
            // `OnVerifyAmountChange` hold if that handler runs.
            Q("#payment_order_info").Field("amount").Value = sumVerifyAmount;
        }

        [Click("#btn_check")]
        private void OnClickCheck()
        {
            // The button always saves with submit type 2.
            SaveVerifyOrder(2);
        }
        private void SaveVerifyOrder(int submitType)
        {
            var orderInfo = Q("#payment_order_info");
            var amount = orderInfo.Field("amount").DecimalValue;
            if (amount <= 0)
            {
                Alert("请填写" + (args.Type == 1 ? "收款" : "付款") + "金额");
                return;
            }
            if (amount > Math.Abs(Q("#payment_order_info").Field("total_amount").DecimalValue))
            {
                Alert((args.Type == 1 ? "收款" : "付款") + "金额大于总金额");
                return;
            }
            if (orderInfo.Field("account_id").IntegerValue == 0)
            {
                Alert("请选择" + (args.Type == 1 ? "收款" : "付款") + "帐户");
                return;
            }
            var data = orderInfo.Fields(false, "account_id", "receipt_id");
            // `rec_id` 0 marks the order as new.
            data["rec_id"] = 0;
            data["type"] = args.Type;
            var table = Q("#verify_list");
            var verifyList = new List<Dictionary<string, object>>();
            foreach (var el in table.Rows())
            {
                var verifyInfo = el;
                var receipt_amount2 = el.Field("amount").DecimalValue;
                // Rows with zero or negative amounts are left out of the batch.
                if (receipt_amount2 <= 0)
                {
                    continue;
                }
                var verifyEntry = verifyInfo.Fields(true, "object_id", "current_order_id", "src_order_no", "amount");
                verifyList.Add(verifyEntry);
            }
            DB.Call("finance.Payment.batchSave", data, verifyList, submitType);
            Alert("保存成功");
            EndDialog(IDOK);
        }
    }
}
