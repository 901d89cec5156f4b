/*
 * Creates a standalone prepayment entry for one counterparty, where args is the side: 1 for
 * receipts and 2 for payments. Picking a counterparty rebuilds the source-type list. That list
 * always has "no link" (-1), plus purchase orders (10) for payments to object type 2, or sales
 * orders (1) for receipts from object type 3. The source button fills #src_order_no and its
 * src_order_id attribute from the matching order picker. Save sends a header and a single row with
 * current_order_id 0 to finance.Payment.save with submit type 0, the same call PaymentOrderWindow
 * makes.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/pre_payment_edit.html", Title = "往来单据详情", Width = 400, Height = 450)]
    class PrePaymentEditWindow : BaseWindow<int>
    {
        //客户Id
        private int objectId;

        /// <summary>
        /// Stays 0 until the save, so rec_id is sent as 0; afterwards it holds the returned ID.
        /// </summary>
        private int orderId;

        /// <summary>
        /// Fixes current_type to args + 2 (4 for payments, 3 for receipts) and disables it; any
        /// other args leaves the field alone.
        /// </summary>
        protected override void OnLoad()
        {
            if (args == 2)
            {
                Q("#current_type").SetValue(4).SetState(Element.STATE_DISABLED);
            }
            else if (args == 1)
            {
                Q("#current_type").SetValue(3).SetState(Element.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Each pick resets the source order number and ID, because an order chosen for the
        /// previous counterparty no longer applies.
        /// </summary>
        [Click("#btn_sel_object")]
        void OnAddObject() 
        {
            CurrentObjectMapParams param = new CurrentObjectMapParams();
            if (DoModal<CurrentObjectMapWindow, CurrentObjectMapParams>(null, param) != IDOK)
            {
                return;
            }
            objectId = param.CurrentObjectId;
            Q("#object_name").SetValue(param.CurrentObjectName);
            // The counterparty's source ID is kept as an attribute; OnAddPayment passes it as the
            // provider or customer ID to the order pickers.
            Q("#object_name").SetAttr("object_src_id", param.CurrentObjectSrcId);
            Q("#src_order_no").Clear();
            Q("#src_order_no").SetAttr("src_order_id", 0);
            // The options are rebuilt from scratch on every pick, so a link type offered for the
            // previous counterparty can't linger.
            Q("#src_order_type").Q("popup").ListViewClear();
            Element firstEl = new Element("option").SetText("无关联").SetAttr("value", -1);
            firstEl.AppendTo(Q("#src_order_type").Q("popup"));


            if (args == 2)
            {
                if (param.ObjectType == 2)
                {
                    Element secondEl = new Element("option").SetText("采购单").SetAttr("value", 10);
                    secondEl.AppendTo(Q("#src_order_type").Q("popup"));
                }
            }
            else if (args == 1)
            {
                if (param.ObjectType == 3)
                {
                    Element secondEl = new Element("option").SetText("销售订单").SetAttr("value", 1);
                    secondEl.AppendTo(Q("#src_order_type").Q("popup"));
                }
            }
           
            // Defaults to "no link", which OnSave accepts without an order number.
            Q("#src_order_type").SetValue(-1);
        }

        /// <summary>
        /// Choosing "no link" clears any order number already filled in.
        /// </summary>
        [SelectChanged("#src_order_type")]
        void OnSelectChangeSettleCostType(Element e) 
        {
            int type = e.IntegerValue;
            if (type == -1)
            {
                Q("#src_order_no").Clear();
            }
        }

        /// <summary>
        /// Opens the picker that matches the side and the source type. For payments it lists this
        /// provider's purchase orders in the listed statuses; for receipts it lists this customer's
        /// trades from the last three days. Any other source type only shows a notice. The chosen
        /// order's number goes into #src_order_no and its ID into the src_order_id attribute that
        /// OnSave reads.
        /// </summary>
        [Click("#btn_sel_payment")]
        void OnAddPayment()
        {

            int sourceTypDid = this.Q("#src_order_type").GetValue().ToInteger();
            //采购管理-付款-预付款-采购单
            if (args == 2)
            {
                
                if (sourceTypDid == 10)
                {
                    int providerId = Q("#object_name").Attr("object_src_id").ToInteger();
                    var param = new PurchaseOrderSelectParams
                    {
                        //已审核，部分到货，全部到货， 已关闭
                        Status = new int[] { 30, 35, 40, 90 },
                        Multiple = false,
                        Settleable = false,
                        OrderType = PurchaseOrderType.SELECTED_ORDER_TYPE,
                        ProviderId = providerId
                    };

                    if (DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, param) != IDOK)
                    {
                        return;
                    }
                    Q("#src_order_no").SetValue(param.SinglePurchaseOrder.PurchaseNo);
                    //来源单据ID
                    Q("#src_order_no").SetAttr("src_order_id", param.SinglePurchaseOrder.PurchaseId);
                }
                else 
                {
                    this.Alert("业务类型为无关联，无需填写单号");
                }
                return;
            }
            else if (args == 1)
            {
                
                if (sourceTypDid == 1)
                {
                    int customerId = Q("#object_name").Attr("object_src_id").ToInteger();
                    var param = new TradeSelectParams
                    {
                        ttFrom = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss"),
                        ttTo = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                        fuzzy = true,
                        //客户ID  要通过单据选择传递过去即SRC_Object_id
                        CustomerId = customerId,

                        // 已付款 已发货 已完成 部分退货 全部退货 预退款 退货完成
                        TradeStatus = new int[] { 30, 35, 55, 95, 96, 101, 110 }
                    };

                    if (DoModal<TradeSelectWindow, TradeSelectParams>(null, param) != IDOK)
                    {
                        return;
                    }

                    Q("#src_order_no").SetValue(param.TradeNo);
                    Q("#src_order_no").SetAttr("src_order_id", param.TradeId);
                }
                else
                {
                    this.Alert("业务类型为无关联，无需填写单号");
                }
                
            }
           
        }

        /// <summary>
        /// Requires a counterparty, an amount above 0, an account and, when a source type is set, a
        /// non-empty order number. The single row's amount equals the header amount, so the
        /// prepayment covers the whole sum.
        /// </summary>
        [Click("#btn_save")]
        void OnSave() 
        {
            if (objectId == 0)
            {
                Alert("请选择往来对象");
                return; ;
            }

            decimal amount = Q("#amount").GetValue().ToDecimal();
            if (amount <= 0)
            {
                Alert("请填写" + (args == 1 ? "收款" : "付款") + "金额");
                return;
            }

            int accountId = Q("#account_id").GetValue().ToInteger();
            if (accountId == 0)
            {
                Alert("请选择" + (args == 1 ? "收款" : "付款") + "帐户");
                return;
            }


            //开启时需要判断是不是包含来源单据
            int sourceTypDid = Q("#src_order_type").GetValue().ToInteger();
            string sourceTypDno = Q("#src_order_no").GetValue().ToString();
            // -1 is the "no link" option added in OnAddObject.
            if (sourceTypDid != -1)
            {
                if (sourceTypDno == string.Empty)
                {
                    Alert("关联业务单号不能为空！");
                    return;
                }
            }

            var orderInfo = new Dictionary<string,object>();
            orderInfo["amount"] = Q("#amount").GetValue().ToString();
            orderInfo["account_id"] = accountId;
            orderInfo["remark"] = "手动创建预收付单:" + Q("#remark").GetValue().ToString();
            // receipt_id depends only on the side: 4 when args is 1, otherwise 2.
            orderInfo["receipt_id"] = args == 1 ? 4 : 2;
            orderInfo["pay_no"] = string.Empty;
            orderInfo["rec_id"] = orderId;
            orderInfo["type"] = args;
            orderInfo["object_id"] = objectId;

            
            var ids = new List<Dictionary<string,object>>();
            var order = new Dictionary<string, object>();
            // current_order_id 0 is the same marker PaymentOrderWindow's auto-verify gives its
            // prepayment rows.
            order["current_order_id"] = 0;
            order["src_order_type"] = sourceTypDid;
            order["src_order_no"] = Q("#src_order_no").GetValue().ToString();
            order["src_order_id"] = Q("#src_order_no").Attr("src_order_id").ToInteger();
            order["amount"] = Q("#amount").GetValue().ToString();
            
            ids.Add(order);

            // Submit type 0 is the value PaymentOrderWindow's plain save button also passes.
            orderId = (int)Model.DB.Call("finance.Payment.save", orderInfo, ids, 0);
            Alert("保存成功");
            EndDialog(IDOK);
        }
    }

}
