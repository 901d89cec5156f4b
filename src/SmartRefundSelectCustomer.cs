/*
 * Dialog that lists one row per entry of args.refundInfoList, binds each row from the entry's
 * dictionary and tags it with its customer_id. The select button, a double-click on a row or Enter
 * on a row all run OnClickSelect. OnClickSelect writes the checked row's customer id to
 * args.selectCustomerId and ends the dialog with 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    class SmartRefundSelectCustomerParams
    {
        public IList<object> refundInfoList;
        public int selectCustomerId;
    }

    [Window(Title = "客户选择", Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, View = "stock/stock_in/sales_refund/smart_refund_select_customer.html", Width = 860, Height = 460)]
    class SmartRefundSelectCustomerWindow : BaseWindow<SmartRefundSelectCustomerParams>
    {
        [Bind(Key = "#trade_customer_list")]
        Element tradeCustomerList;

        protected override void OnLoad()
        {
            Element temp = this.Q("#trade_customer_list_temp > tr");

            // Each entry must be an IDictionary<string, object> with a customer_id key, or the
            // cast or lookup throws.
            foreach (object refundInfoBean in args.refundInfoList)
            {
                IDictionary<string, object> refundInfo = (IDictionary<string, object>)refundInfoBean;
                Element row = temp.Clone().AppendTo(tradeCustomerList);
                row.Bind(refundInfo);
                row.SetData("customer_id", refundInfo["customer_id"].ToInteger());
            }

            // Runs from a 10 ms timer after OnLoad has returned; it focuses the list and marks the
            // child at index 1 as current and checked.
            Window.SetTimeout(new Action(() =>
            {
                tradeCustomerList.SetState(ElementState.STATE_FOCUS);
                tradeCustomerList.Child(1).SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
            }), 10);
        }

        protected override void OnUnload()
        {
        }

        [Click(Key = "#btn_select"), DblClickTR("#trade_customer_list>tr")]
        void OnClickSelect()
        {
            Element selectRow = this.Q("#trade_customer_list>tr:checked");
            if (selectRow == null)
            {
                Alert("请选择确认退货的信息", false);
                return;
            }
            int selectCustomerId = selectRow.GetData("customer_id", 0);
            // If the row is tagged with 0 or has no tag, the dialog stays open and no message is
            // shown.
            if (selectCustomerId == 0)
                return;
            args.selectCustomerId = selectCustomerId;
            EndDialog(1);
        }

        [KeyDown(Selector = "#trade_customer_list>tr")]
        void OnKeyDown(Element e, KeyArguments evt)
        {
            if (evt.KeyCode == (uint)KeyArguments.KEY.ENTER)
            {
                OnClickSelect();
            }
        }
    }
}
