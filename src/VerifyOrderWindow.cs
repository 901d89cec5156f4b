/*
 * Lets the user spread one current-account order's unverified amount across other orders. On load,
 * if an order id is given, the header is filled from args and the candidate orders are either
 * bound directly or, when there are more than 20, picked through PaymentVerifySelectWindow. Each
 * amount edit recomputes the total verify amount and the balance. Save checks the totals and each
 * row's limit, then sends the nonzero rows in one call.
 */
using CommonUtil;
using System;
using System.Collections.Generic;

using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/current/verify_order.html"
            , Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME
            , Title = "核销账款"
            , Width = 540
            , Height = 320)]
    class VerifyOrderWindow : BaseWindow<CurrentOrderParams>
    {
        protected override void OnLoad()
        {
            // With OrderId 0 or below, the header and list are left empty.
            if (args.OrderId > 0)
            {
                Element verify_list = Q("#verify_list");
                this.Maximize();
                verify_list.Xcall("attach", "finance.CurrentAccount.queryOrderForPaymentAdapter");
                Element currentOrderInfo = Q("#current_order_info");
                currentOrderInfo.Field("object_name").Value = args.ObjectName;
                string currentTypeName = string.Empty;
                // RECEIVABLE_CREDIT, PAYABLE_CREDIT and PAYABLE each get a label; any other type
                // leaves the label empty.
                if (args.CurrentType == CURRENT_VERIFY_TYPE.RECEIVABLE_CREDIT)
                {
                    currentTypeName = "预收";
                }
                else if (args.CurrentType == CURRENT_VERIFY_TYPE.PAYABLE_CREDIT)
                {
                    currentTypeName = "预付";
                }
                if (args.CurrentType == CURRENT_VERIFY_TYPE.PAYABLE)
                {
                    currentTypeName = "应付";
                }
                currentOrderInfo.Field("current_type").Value = currentTypeName;
                currentOrderInfo.Field("amount").Value = args.UnverifyAmount;
                OnSelectVerifyOrder();
            }
        }

        private void OnSelectVerifyOrder()
        {
            // For example, 21 unverified orders clear the list, show the select button and open
            // the picker at once; 20 or fewer are bound directly.
            long count = DB.Call("finance.CurrentAccount.getUnverifyCount", args.OrderId, args.ObjectId, args.CurrentType, args.OrderType).ToLong();
            if (count > Convert.ToInt64(20))
            {
                Q("#btn_verify_select").SetStyleAttr("display", "block");
                Q("#verify_list").ListViewClear();
                OnClickVerifyOrder();
            }
            else
            {
                Q("#btn_verify_select").SetStyleAttr("display", "none");
                Q("#verify_list").DbBind("finance.CurrentAccount.queryOrderForPaymentAdapter", args.OrderId, args.ObjectId, args.CurrentType, args.OrderType);
                foreach (Element row in Q("#verify_list").Rows())
                {
                    // Stores each row's record id as data rec_id, which save sends and
                    // OnClickVerifyOrder matches with tr[data-rec_id=…] to avoid duplicate rows.
                    row.SetData("rec_id", row.RecId());
                }
            }
        }

        [EditValueChanged("#verify_list td[field=amount]")]
        private void OnVerifyAmountChanged()
        {
            // Sums every row's amount. Example: amount 100 with verify total 30 gives balance 70,
            // and amount -100 gives -70, so the balance keeps the original sign.
            decimal verifyAmount = 0;
            foreach (Element verify_order in Q("#verify_list").Rows())
            {
                verifyAmount = verifyAmount + verify_order.Field("amount").DecimalValue;
            }
            Element currentOrderInfo = Q("#current_order_info");
            currentOrderInfo.Field("verify_amount").Value=verifyAmount;
            if (currentOrderInfo.Field("amount").DecimalValue.CompareTo(0) >= 0)
            {
                currentOrderInfo.Field("balance").Value = currentOrderInfo.Field("amount").DecimalValue - verifyAmount;
            }
            else
            {
                currentOrderInfo.Field("balance").Value = currentOrderInfo.Field("amount").DecimalValue + verifyAmount;
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Element currentOrderInfo = Q("#current_order_info");
            // The verify total may not exceed the absolute original amount; for example, amount
            // -100 with a total of 120 is rejected.
            if (Math.Abs(currentOrderInfo.Field("amount").DecimalValue) < currentOrderInfo.Field("verify_amount").DecimalValue)
            {
                Alert("总核销金额不能大于原账单的可核销金额");
                return;
            }
            Element verify_list = Q("#verify_list");
            List<Dictionary<string, object>> paymentOrderList = new List<Dictionary<string, object>>();
            foreach (Element verify_order in verify_list.Rows())
            {
                decimal amount = verify_order.Field("amount").DecimalValue;
                // Zero rows are skipped. A row above its absolute left_amount stops the save and
                // is checked and scrolled into view.
                if (amount == 0) continue;
                if (amount > Math.Abs(verify_order.Field("left_amount").DecimalValue))
                {
                    Alert("核销单据不可超过可核销金额");
                    verify_list.UnselectAll();
                    verify_order.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE).ScrollToView();
                    return;
                }
                Dictionary<string, object> paymentOrder = new Dictionary<string, object>
                {
                    { "rec_id", verify_order.GetData("rec_id", 0)},
                    { "amount", amount},
                    { "src_order_type", verify_order.GetData("src_order_type", 0)}

                };
                paymentOrderList.Add(paymentOrder);
            }
            // All nonzero rows go in one call, and the dialog closes with IDOK only if the call
            // returns.
            DB.Call("finance.CurrentAccount.save", args.OrderId, paymentOrderList);
            EndDialog(IDOK);
        }


        [Click("#btn_copy_amount")]
        private void OnClickCopy()
        {
            // Copies left_amount into amount for the selected rows, or for every row when none is
            // selected, then recomputes the totals.
            List<Element> rows = Q("#verify_list").SelectedRows();
            if (rows.Count == 0)
            {
                Q("#verify_list").Rows().ForEach(tr => tr.Field("amount").SetValue(tr.Field("left_amount").DecimalValue));
            }
            else
            {
                rows.ForEach(tr => tr.Field("amount").SetValue(tr.Field("left_amount").DecimalValue));
            }
            OnVerifyAmountChanged();
        }

        [Click("#btn_verify_select")]
        private void OnClickVerifyOrder()
        {
            // A current-account object is required before the picker opens.
            if (args.ObjectId == 0)
            {
                Alert("请选择往来对象");
                return;
            }
            PaymentVerifyParams jumpParams = new PaymentVerifyParams();
            // The picker gets CurrentType when IsSameCurrentType is true, and CurrentType minus 2
            // otherwise.
            if (args.IsSameCurrentType == true)
            {
                jumpParams.Type = args.CurrentType;
            }
            else
            {
                jumpParams.Type = args.CurrentType - 2;
            }
            jumpParams.currentObject = new CurrentObjectMapParams {
                CurrentObjectId = args.ObjectId,CurrentObjectName=Q("#current_order_info").Field("object_name").StringValue
            };
            if (this.DoModal<PaymentVerifySelectWindow, PaymentVerifyParams>(null, jumpParams) != IDOK) return;
            //批量核销
            List<int> recIds = jumpParams.recIds;
            if (recIds.Count == 0) return;
            if (recIds.Count > 0)
            {
                Element lastTr = null;
                // recIds and amounts are read in parallel by index. An id already listed has its
                // amount replaced; a missing one is fetched, cloned from the template and tagged
                // with data-rec_id. For example, with [5, 9] and 5 already listed, row 5 is
                // updated, row 9 is appended and checked.
                for (int i = 0; i < recIds.Count; i++)
                {
                    int recId = recIds[i];
                    Element exitTr = Q("#verify_list").Q(string.Format("tr[data-rec_id={0}]", recId));
                    if (exitTr == null)
                    {
                        Row rd = DB.Row("finance.CurrentAccount.queryOrderByCurrentOrder", recId);
                        Element newTr = Q("#verify_list_temp >tr").Clone();
                        newTr.AppendTo(Q("#verify_list"), true).Bind(rd, string.Empty, "finance.CurrentAccount.queryOrderByCurrentOrder").
                            Field("amount").SetValue(jumpParams.amounts[i], true);
                        newTr.SetAttr("data-rec_id", recId);
                        lastTr = newTr;
                    }
                    else
                    {
                        lastTr = exitTr;
                        lastTr.Field("amount").SetValue(jumpParams.amounts[i], true);
                    }
                }
                if (lastTr != null)
                {
                    Q("#verify_list").UnselectAll();
                    lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                }
                // Recomputes the totals once, after all picked rows are placed.
                OnVerifyAmountChanged();
            }
        }
    }
}
