/*
 * Lets the user record a receipt or payment for one counterparty and spread it over that party's
 * open ledger orders before saving. args.Type selects the side: 1 is a receipt, any other value a
 * payment, and args.Type + 2 is the prepayment entry type. When args.OrderId is above zero, an
 * existing order is opened instead of a new one. The fields amount, use_amount, total_amount,
 * arrange_amount and balance in #payment_order_info are shared by every handler, and balance is
 * kept as amount plus use_amount minus the sum of the row amounts. Saving goes through
 * finance.Payment.save only when that sum equals amount plus use_amount.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/payment_order.html", Title = "收付款开单", Style = Style.WS_CAPTION, Width = 540, Height = 320)]
    public class PaymentOrderWindow : BaseWindow<PaymentOrderParams>
    {
        //往来帐户记录ID
        private int orderId;

        /// <summary>
        /// Counterparty ID; 0 means none is picked, which blocks the verify-select dialog and
        /// saving.
        /// </summary>
        private int objectId;

        /// <summary>
        /// Shows only the available-balance field for the current side. The verify-select button
        /// stays hidden until a counterparty with more than 20 open orders is picked. With an
        /// existing OrderId it binds the header and detail rows, then hides the counterparty picker
        /// and reset, so the order can't be moved to another party.
        /// </summary>
        protected override void OnLoad()
        {
            Element single = Q("#payment_order_info");
            // 选择收款时，隐藏付款功能
            if (args.Type == 1)
            {
                Q("#prepaid_amount").SetStyleAttr("display", "none");
            }
            // 选择付款时，隐藏收款功能
            else
            {
                Q("#received_amount").SetStyleAttr("display", "none");
            }
            Q("#btn_verify_select").SetStyleAttr("display", "none");
            if (args.OrderId > 0)
            {
                //查询明细
                single.DbBind("finance.Payment.get", args.OrderId);
                Element tableSingle = Q("#verify_list");
                tableSingle.DbBind("finance.Payment.getDetailAdapter", args.OrderId);
                objectId = single.GetData("object_id", 0);
                orderId = args.OrderId;
                //详情页面
                Q("#btn_sel_object").SetStyleAttr("display", "none");
                this.Q("edit[field='object_name']").SetStyleAttr("width", "12em");
       
                RefreshTotalAmount();
                (Q("body")).SetAttr("selected", string.Empty);

                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
            }
        }

        /// <summary>
        /// Sums left_amount over every row into total_amount, which OnClickAutoVerify uses as its
        /// cap, so it must run after the rows change. Example: rows with 120 and 40 give 160.
        /// </summary>
        private void RefreshTotalAmount()
        {
            Element verify_list = Q("#verify_list");
            decimal total = 0.0m;
            foreach (Element tr in verify_list.Rows())
            {
                total += tr.Field("left_amount").DecimalValue;
            }

            Q("#payment_order_info").Field("total_amount").Value = total;
        }
        /// <summary>
        /// Picks a counterparty and loads its open orders of type Type + 2. With more than 20 of
        /// them, the list is cleared and the selection dialog opens; otherwise all of them are
        /// bound at once. use_amount restarts at 0 because it was chosen against the previous
        /// party's balance.
        /// </summary>
        [Click("#btn_sel_object")]
        void OnSelectCurrentObject() 
        {
            CurrentObjectMapParams param = new CurrentObjectMapParams();
            if (DoModal<CurrentObjectMapWindow, CurrentObjectMapParams>(null, param) != IDOK)
            {
                return;
            }
            // The type argument is 3 when Type is 1 and 4 when Type is 2; the bulk bind below uses
            // the same arguments.
            long count = LorreZo.Model.DB.Call("finance.CurrentAccount.getUnverifyCount", 0, param.CurrentObjectId, args.Type + 2, 0).ToLong();
            objectId = param.CurrentObjectId;
            Q("#payment_order_info").Field("object_name").Value = param.CurrentObjectName;
            Q("#payment_order_info").Field("prepaid_amount").Value = param.Prepaid;
            Q("#payment_order_info").Field("received_amount").Value = param.Received;
            Q("#payment_order_info").Field("use_amount").Value = 0.0m;
            

            if (count > 20)
            {
                
                Q("#btn_verify_select").SetStyleAttr("display", "block");
                Q("#verify_list").ListViewClear();
                // This needs objectId, which is set above, so the order of steps matters.
                OnClickVerifyOrder();
            }
            else
            {
                Q("#btn_verify_select").SetStyleAttr("display", "none");
                Q("#verify_list").DbBind("finance.CurrentAccount.queryOrderForPaymentAdapter", 0, param.CurrentObjectId, args.Type + 2, 0);
            }
            RefreshTotalAmount();
        }
        /// <summary>
        /// Spreads the payment, capped or topped up by use_amount, over the rows in list order,
        /// giving each row at most the absolute value of its left_amount; any remainder goes to a
        /// row with current_order_id 0, which is created if absent. Example: amount 100, use_amount
        /// 80, total 150: use_amount becomes 50 and amount 150, so rows with 120 and 40 get 120 and
        /// 30.
        /// </summary>
        [Click("#btn_auto_verify")]
        void OnClickAutoVerify() 
        {
            Element box = Q("#payment_order_info");
            decimal amount = box.Field("amount").DecimalValue;
            decimal total = box.Field("total_amount").DecimalValue;
            decimal use_amount = box.Field("use_amount").DecimalValue;
            //当前核销金额大于核销单据总金额
            //则不再扣除预收付款
            if (amount.CompareTo(total) > 0)
            {
                // The payment alone covers every order, so no prepaid balance is used; the excess
                // later lands on the prepayment row.
                box.Field("use_amount").Value = 0.0m;
            }
            //当前核销金额（包括预收付款）大于核销单据总金额
            //则只使用预收付款抵消部分金额
            else if ((amount + use_amount).CompareTo(total) >= 0)
            {
                // Only the part the payment can't cover is drawn from the prepaid balance, so the
                // spread amount equals total exactly.
                box.Field("use_amount").Value = total - amount;
                amount = total;
            }
            else
            {
                amount += use_amount;
            }

            // Checked after the adjustment, so a zero payment still passes when use_amount is
            // positive.
            if (amount <= 0)
            {
                Alert("请填写" + (args.Type == 1 ? "收款" : "付款") + "金额");
                return;
            }


            decimal checkAmount = amount;
            Element verify_list = Q("#verify_list");
            Element blankTR = null;
            foreach (Element tr in verify_list.Rows())
            {
                decimal left_amount = Math.Abs(tr.Field("left_amount").DecimalValue);
                //如果存在预收付款单，先使用预收付款单
                //预收付款单的核销号为0
                if (tr.GetData("current_order_id", 0) == 0)
                {
                    // Remembers the last row without a ledger order ID as the target for the
                    // remainder; that row still takes its share in this pass.
                    blankTR = tr;
                }
                // Once checkAmount reaches 0, every later row is set to 0, overwriting earlier
                // values.
                if (left_amount >= checkAmount)
                {
                    tr.Field("amount").Value = checkAmount;
                    checkAmount = 0.0m;
                }
                else
                {
                    tr.Field("amount").Value = left_amount;
                    checkAmount -= left_amount;
                }
            }

            // A remainder is left only when the amount exceeds the sum of the row caps; e.g. 200
            // over rows capped at 120 and 30 leaves 50 here.
            if (checkAmount > 0)
            {
                //未找到空行，则创建空行
                if (blankTR == null)
                {
                    // The new row copies the list's row template and is marked with
                    // current_order_id 0 and a current_type attribute of Type + 2, which
                    // OnClickAddPrepayment counts as an existing prepayment.
                    blankTR = verify_list.RowTemplate().Clone().SetAttr("data-current_order_id", "0").SetAttr("current_type", args.Type + 2);
                    verify_list.Append(blankTR);
                    //如果数据字典绑定没有生效，则自动修改预收付单显示
                    blankTR.Field("current_type").Text = args.Type == 1 ? "预收" : "预付";
                }
                // Adds to the share this row already got in the loop above instead of replacing
                // it.
                blankTR.Field("amount").Value = blankTR.Field("amount").DecimalValue + checkAmount;
                checkAmount = 0.0m;
            }
            // arrange_amount equals payment plus the use_amount kept, so the balance is 0.
            box.Field("arrange_amount").Value = amount;
            box.Field("balance").Value = 0;
        }

        /// <summary>
        /// On any row amount edit, and after OnClickVerifyOrder, arrange_amount becomes the sum of
        /// the rows and balance becomes amount + use_amount - arrange_amount. Example: 100 + 50 -
        /// 140 = 10.
        /// </summary>
        [EditValueChanged("#verify_list td[field=amount]")]
        void OnVerifyAmountChanged()
        {
            decimal amount = 0;
            foreach (Element tr in Q("#verify_list").Rows())
            {

                amount += tr.Field("amount").DecimalValue;
            }
            Element box = Q("#payment_order_info");
            box.Field("arrange_amount").Value = amount;
            decimal use_amount = box.Field("use_amount").DecimalValue;
            decimal total = box.Field("amount").DecimalValue;
            box.Field("balance").Value = total + use_amount - amount;
        }

        [EditValueChanged("#payment_order_info [field=amount]")]
        void OnPayAmountChanged()
        {
            reClacUseAmount();
        }
        /// <summary>
        /// An over-limit use_amount is already zeroed and its balance set inside checkUseAmount, so
        /// the recalculation is skipped.
        /// </summary>
        [EditValueChanged("#payment_order_info [field=use_amount]")]
        void OnUseAmountChanged()
        {
            if (!checkUseAmount())
            {
                return;
            }
            
            reClacUseAmount();
           
        }

        /// <summary>
        /// Compares use_amount with received_amount when Type is 1, otherwise with prepaid_amount.
        /// If it is larger, use_amount is zeroed, balance becomes amount minus arrange_amount, an
        /// alert is shown and false is returned, which stops SaveSettleOrder.
        /// </summary>
        bool checkUseAmount()
        {
            //可用预收付款
            Element amountInput;
            Element box = Q("#payment_order_info");
            if (args.Type == 1)
            {
                amountInput = box.Field("received_amount");
            }
            else
            {
                amountInput = box.Field("prepaid_amount");
            }
            decimal avaliable_prepaid = amountInput.DecimalValue;

            //使用预收付款不能大于可用预收付款金额
            if (box.Field("use_amount").DecimalValue.CompareTo(avaliable_prepaid) > 0)
            {
               
                box.Field("use_amount").Value = 0.0m;

                decimal arrange_amount = box.Field("arrange_amount").DecimalValue;//已核销金额
                decimal amount = box.Field("amount").DecimalValue;//收付款金额

                decimal balance = amount - arrange_amount;
                box.Field("balance").Value = balance;

                Alert("使用预收付款不能大于可用预收付款金额！");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same balance rule as OnVerifyAmountChanged, but it uses the stored arrange_amount
        /// instead of summing the rows.
        /// </summary>
        void reClacUseAmount()
        {

            Element box = Q("#payment_order_info");

            decimal arrange_amount = box.Field("arrange_amount").DecimalValue;//已核销金额
            decimal use_amount = box.Field("use_amount").DecimalValue;//使用预收付款
            decimal amount = box.Field("amount").DecimalValue;//收付款金额

            decimal balance = amount - arrange_amount + use_amount;
            box.Field("balance").Value = balance;
        }


        /// <summary>
        /// Merges the dialog's picks into #verify_list. recIds and amounts are parallel lists, so
        /// index i of one matches index i of the other. A row already present, matched by
        /// data-current_order_id, only gets its amount replaced; any other row is loaded from the
        /// ledger and appended, so no order is listed twice.
        /// </summary>
        [Click("#btn_verify_select")]
        void OnClickVerifyOrder() 
        {
            if (objectId == 0)
            {
                Alert("请选择往来对象");
                return;
            }
            PaymentVerifyParams param = new PaymentVerifyParams();
            param.Type = args.Type;
            param.currentObject = new CurrentObjectMapParams { CurrentObjectId = objectId ,CurrentObjectName = Q("#payment_order_info").Field("object_name").StringValue};
            if (DoModal<PaymentVerifySelectWindow, PaymentVerifyParams>(null, param) != IDOK)
            {
                return;
            }
            List<int> ids = param.recIds;
            if (ids.Count == 0)
            {
                return;
            }
            Element lastRow = null;
            if (ids.Count > 0)
            {
                for (int i = 0; i < ids.Count; i++)
                {
                    int id = ids[i];
                    Element tr = Q("#verify_list").Q(string.Format("tr[data-current_order_id={0}]", id));
                    if (tr == null)
                    {
                        Row row = LorreZo.Model.DB.Row("finance.CurrentAccount.queryOrderByCurrentOrder", id);
                        // The new row is cloned from the #verify_list_temp row, bound to the
                        // ledger row fetched above and given the amount chosen in the dialog.
                        Element blankTR = Q("#verify_list_temp >tr").Clone().SetAttr("data-current_order_id", id);
                        blankTR.AppendTo(Q("#verify_list")).Bind(row, string.Empty, "finance.CurrentAccount.queryOrderByCurrentOrder").Field("amount").SetValue(param.amounts[i]);
                        lastRow = blankTR;
                    }
                    else
                    {
                        lastRow = tr;
                        tr.Field("amount").SetValue(param.amounts[i]);
                    }
                }
                //滚动到页面最后一行，显示明细
                if (lastRow != null)
                {
                    Q("#verify_list").UnselectAll();
                    lastRow.SetState(Element.STATE_CHECKED).ScrollToView();
                }

                RefreshTotalAmount();
                OnVerifyAmountChanged();
            }

        }

        /// <summary>
        /// The three buttons differ only in the submitType passed to finance.Payment.save: 0, 1 or
        /// 2.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave() 
        {
            SaveSettleOrder(0);
        }

        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            SaveSettleOrder(1);
        }

        [Click("#btn_check")]
        void OnClickCheck() 
        {
            SaveSettleOrder(2);
        }

        /// <summary>
        /// After the header checks, rows with an amount of 0 or less are skipped. A row of the same
        /// side may not exceed left_amount, and a row of the opposite side (Type ^ 3, which swaps 1
        /// and 2) may not exceed left_amount's absolute value. The summed row amounts must equal
        /// amount plus use_amount, e.g. 100 + 50 = 150, before the header and rows are saved.
        /// </summary>
        void SaveSettleOrder(int submitType) 
        {
            //如果参数输入错误，则返回
            if (objectId == 0)
            {
                Alert("请选择往来对象");
                return;
            }

            if (!checkUseAmount())
            {
                Alert("使用预收付款不能大于可用预收付款金额！");
                return;
            }

            Element box = Q("#payment_order_info");
            decimal amount = box.Field("amount").DecimalValue + box.Field("use_amount").DecimalValue;
            if (amount <= 0)
            {
                Alert("请填写" + (args.Type == 1 ? "收款" : "付款") + "金额");
                return;
            }

            if (box.Field("account_id").IntegerValue == 0)
            {
                Alert("请选择" + (args.Type == 1 ? "收款" : "付款") + "帐户");
                return;
            }

            // rec_id is orderId, which is 0 for an order not yet saved and the returned ID
            // afterwards.
            var orderInfo = box.Fields(false, "amount", "account_id", "pay_no", "remark", "receipt_id", "use_amount");
            orderInfo["rec_id"] = orderId;
            orderInfo["type"] = args.Type;
            orderInfo["object_id"] = objectId;

            decimal total_Amount = 0;

            Element verify_list = Q("#verify_list");
            var verifyOrders = new List<Dictionary<string, object>>();
            foreach (Element tr in verify_list.Rows())
            {
                decimal current_amount = tr.Field("amount").DecimalValue;
                if (current_amount <= 0)
                {
                    continue;
                }
                // Prepayment rows (current_type Type + 2) match neither check, so their amount is
                // not capped by left_amount.
                if (tr.GetData("current_type", 0) == args.Type && current_amount > tr.Field("left_amount").DecimalValue)
                {
                    Alert("核销金额不能大于" + (args.Type == 1 ? "应收" : "应付") + "金额");
                    verify_list.UnselectAll();
                    tr.SetState(Element.STATE_CHECKED).ScrollToView();
                    return;
                }
                //核销匹配
                if (tr.GetData("current_type", 0) == (args.Type ^ 3) && current_amount > Math.Abs(tr.Field("left_amount").DecimalValue))
                {
                    Alert("核销金额不可超过可核销金额");
                    verify_list.UnselectAll();
                    tr.SetState(Element.STATE_CHECKED).ScrollToView();
                    return;
                }
                total_Amount += current_amount;
                var order = tr.Fields(true, "current_order_id", "src_order_no", "amount");
                int srcOrderType = tr.GetData("src_order_type", 0);
                int srcOrderId = tr.GetData("src_order_id", 0);
                order.Add("src_order_type", srcOrderType);
                order.Add("src_order_id", srcOrderId);
                verifyOrders.Add(order);
            }

            // A mismatch aborts the save, drops use_amount to 0 and recomputes the balance without
            // it.
            if (total_Amount != amount)
            {
                Alert((args.Type == 1 ? "收款" : "付款") + "金额未核销");
                box.Field("use_amount").Value = 0.0m;

                Element single = Q("#payment_order_info");

                decimal arrange_amount_1 = single.Field("arrange_amount").DecimalValue;
                decimal amount_1 = single.Field("amount").DecimalValue;

                decimal balance_1 = amount_1 - arrange_amount_1;
                single.Field("balance").Value = balance_1;
                return;
            }

            orderId = (int)LorreZo.Model.DB.Call("finance.Payment.save", orderInfo, verifyOrders, submitType);
            // An order opened for editing closes with IDOK; a new order stays open and the form is
            // cleared for the next entry.
            if (args.OrderId != 0)
            {
                EndDialog(IDOK);
            }
            else
            {
                Alert("保存成功");
                OnReset();
            }
        }


        /// <summary>
        /// Refuses when a row's current_type attribute is already 3 or 4, and otherwise opens the
        /// prepayment editor for the current side.
        /// </summary>
        [Click("#btn_add_prepayment")]
        void OnClickAddPrepayment() 
        {
            Element tableSingle = Q("#verify_list");
            IEnumerable<Element> items = tableSingle.Rows();
            int count = 0;
            foreach (Element item in items)
            {
                int type = item.Attr("current_type").ToInteger();
                if (type == 3 || type == 4)
                {
                    count++;
                }
                if (count > 0)
                {
                    Alert("已存在预收付款单，不能重复创建");
                    return;
                }
            }

            if (DoModal<PrePaymentEditWindow, int>(null, args.Type) != IDOK)
            {
                return;
            }
            

        }

        /// <summary>
        /// Clears every header field except account_id, so the chosen account carries over, and
        /// forgets the counterparty and the order ID.
        /// </summary>
        [Click("#btn_reset")]
        protected void OnReset()
        {
            Q("#payment_order_info").ForEach(delegate(Element field)          
            {
                field.Value = string.Empty;
            }, "[field]:not([field=account_id])");

            Q("#verify_list").ListViewClear();

            Q("#btn_verify_select").SetStyleAttr("display", "none");
            objectId = 0;
            orderId = 0;
        }

        [Click("#btn_add_remark")]
        protected void OnClickAddRemark() 
        {
            var sel = "#verify_list>tr:checked:not(.header)";
            if (Q(sel) == null)
            {
                Alert("请先选中行！");
                return;
            }
            string originRemark = Q("[field=remark]").GetValue().ToString();
            // The semicolon is added only when a remark exists. Example: remark abc with checked
            // rows A1 and A2 gives abc;业务单号:A1,A2.
            string remark = originRemark.Length > 0 ? ";业务单号:" : "业务单号:";
            int i = 0;
            Q("#verify_list").ForEach(delegate(Element element)
            {
                if (i == 0)
                {
                    remark += element.Field("src_order_no").GetValue();
                }
                else
                {
                    remark += "," + element.Field("src_order_no").GetValue();
                }
                ++i;
            }, "tr:checked:not(.header)");
            Q("[field=remark]").SetValue(originRemark + remark);
        }
    }
}
