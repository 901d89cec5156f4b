/*
 * Lets the user pick ledger orders and amounts to verify against. Results in #payment_list are
 * filtered by one counterparty when args.ObjectType is 0, otherwise by object type, and always by
 * args.Type. A double-click or the menu copies the checked results into #verify_select_list, where
 * amounts are entered. Save writes each selected row's rec_id and amount to args.recIds and
 * args.amounts in row order and closes with IDOK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/payment_order_verify.html", Title = "核销单据选择", Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 900, Height = 600)]
    class PaymentVerifySelectWindow : BaseWindow<PaymentVerifyParams>
    {
        protected override void OnLoad()
        {
            // When filtering by object type, the amount column is hidden in the row template, so
            // rows copied later show no amount field.
            if (args.ObjectType == 0)
            {
                Q("#select_info").Field("object_name").Value = args.currentObject.CurrentObjectName;
            }
            else
            {
                Q("#select_info").Field("object_type").Value = args.ObjectType;
                Q("#verify_list_temp >tr").Field("amount").SetStyleAttr("display", "none");
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch() 
        {
            if (args.ObjectType == 0)
            {
                if (args.currentObject.CurrentObjectId == 0)
                {
                    Alert("请选择往来对象");
                    return;
                }
            }
            // Filter values come from the [qp] inputs inside .flat_bar; the object and type
            // filters are added from args.
            Dictionary<string, dynamic> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (args.ObjectType == 0)
            {
                param.Add("object_id", args.currentObject.CurrentObjectId);
            }
            else
            {
                param.Add("object_type", args.ObjectType);
            }
            param.Add("current_type", args.Type);
            Q("#payment_list").DbPageBind("finance.CurrentAccount.queryOrderForPayment", param);
        }
        [DblClickTR("#payment_list")]
        [Command("#mnu_select")]
        void OnDbClickOrderList() 
        {

            // Each checked result is added only once, keyed by rec_id, with amount 0. lastTr ends
            // as the row for the last checked result, whether new or existing, and is then
            // selected and scrolled to.
            Element lastTr = null;
            Q("#payment_list").ForEach(delegate(Element tr)
            {
                int rec_id = tr.GetData("rec_id", 0);
                lastTr = Q("#verify_select_list").Q(string.Format(":root >tr[data-rec_id={0}]", rec_id));
                if (lastTr == null)
                {
                    var data = tr.Fields(false, "current_type", "src_order_type", "fee_type", "src_order_no", "left_amount", "remark");
                    lastTr = Q("#verify_list_temp >tr").Clone();
                    Q("#verify_select_list").Append(lastTr);
                    lastTr.Bind(data).SetData("rec_id", rec_id).Field("amount").SetValue(0);
                }
            }, "tr:checked");
            if (lastTr != null)
            {
                Q("#verify_select_list").UnselectAll();
                lastTr.SetState(Element.STATE_CHECKED).ScrollToView();
            }
        }

        [Click("#btn_clear")]
        void OnClickClear() 
        {
            Q("#verify_select_list").ListViewClear();
        }

        /// <summary>
        /// Double-clicking a selected row also removes it; all checked rows are destroyed.
        /// </summary>
        [Click("#btn_delete"), DblClickTR("#verify_select_list")]
        void OnClickDelete()
        {
            if (!Exists("#verify_select_list >tr:checked"))
            {
                Alert("请选择要删除的记录");
                return;
            }
            Q("#verify_select_list").A(":root>tr:checked").ForEach(delegate(Element e) 
            {
                e.Destroy(true);
            });
        }

        [Click("#btn_save")]
        void OnClickSave() 
        {
            int count = Q("#verify_select_list").RowCount();
            if (count == 0)
            {
                EndDialog(IDOK);
            }
            // Both lists are filled in the same pass, so each index pairs an order with its
            // amount.
            List<int> recIds = new List<int>();
            List<decimal> amounts = new List<decimal>();
            ForEach(delegate(Element element)
            {
                recIds.Add(element.GetData("rec_id", 0));
                amounts.Add(element.Field("amount").DecimalValue);
            }, "#verify_select_list>tr:not(.header)");
            args.recIds = recIds;
            args.amounts = amounts;
            EndDialog(IDOK);
        }
    }
}
