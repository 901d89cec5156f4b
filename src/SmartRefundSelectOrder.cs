/*
 * Dialog for choosing one refund entry out of args.refundInfoList. Each entry becomes a row tagged
 * with its customer_id, and clicking a row fills the goods list from that entry's goods_list.
 * Confirming copies the entry's fields into args.refundInfo and ends the dialog with 1. Rows are
 * linked to entries only through customer_id, so OnClickTr and OnClickSelect both rescan the list
 * and take the first entry whose id matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    class SmartRefundSelectOrderParams
    {
        public IList<object> refundInfoList;
        /// <summary>
        /// Filled by OnClickSelect, which creates it when the caller passes null and otherwise
        /// updates the caller's dictionary in place.
        /// </summary>
        public Dictionary<string, object> refundInfo;
    }

    [Window(Title = "退换单据选择", Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, View = "stock/stock_in/sales_refund/smart_refund_select_order.html", Width = 860, Height = 460)]
    class SmartRefundSelectOrderWindow : BaseWindow<SmartRefundSelectOrderParams>
    {
        [Bind(Key = "#trade_customer_list")]
        Element tradeCustomerList;
        [Bind(Key = "#goods_list")]
        Element orderGoodsList;

        protected override void OnLoad()
        {
            Element temp = this.Q("#trade_customer_list_temp > tr");

            foreach (object refundInfoBean in args.refundInfoList)
            {
                IDictionary<string, object> refundInfo = (IDictionary<string, object>)refundInfoBean;
                Element row = temp.Clone().AppendTo(tradeCustomerList);
                row.Bind(refundInfo);
                row.SetData("customer_id", refundInfo["customer_id"].ToInteger());
            }

            // Same deferred 10 ms focus, and the same check of the child at index 1, as in the
            // customer selection dialog.
            Window.SetTimeout(new Action(() =>
            {
                tradeCustomerList.SetState(ElementState.STATE_FOCUS);
                tradeCustomerList.Child(1).SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
            }), 10);
        }

        protected override void OnUnload()
        {
        }

        [ClickTR("#trade_customer_list>tr:not(.header)")]
        void OnClickTr()
        {
            Element selectRow = this.Q("#trade_customer_list>tr:checked");
            if (selectRow == null)
                return;
            // If no row is checked or the row is tagged 0, the goods list is left as it was.
            int selectCustomerId = selectRow.GetData("customer_id", 0);
            if (selectCustomerId == 0)
                return;

            // The goods list is cleared first, so a selection with no matching entry leaves it
            // empty.
            orderGoodsList.ListViewClear();
            List<object> selectTrade = null;
            foreach (object refundInfoBean in args.refundInfoList)
            {
                IDictionary<string, object> refundInfo = (IDictionary<string, object>)refundInfoBean;
                int customerId = refundInfo["customer_id"].ToInteger();
                if (customerId == selectCustomerId)
                {
                    // Because of the break, only the first entry's goods are shown when customer
                    // ids repeat; goods_list must be a List<object> of dictionaries.
                    selectTrade = (List<object>)refundInfo["goods_list"];
                    break;
                }
            }

            if (selectTrade != null)
            {
                Element temp = this.Q("#goods_list_temp > tr");
                foreach (object refundInfoBean in selectTrade)
                {
                    IDictionary<string, object> refundInfo = (IDictionary<string, object>)refundInfoBean;
                    Element row = temp.Clone().AppendTo(orderGoodsList);
                    row.Bind(refundInfo);
                }
            }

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
            if (selectCustomerId == 0)
                return;
            // Example: with entries for customers 7 and 9 and the row tagged 9 checked, the loop
            // skips 7, copies the fields of 9 and stops.
            foreach (object refundInfoBean in args.refundInfoList)
            {
                IDictionary<string, object> refundInfo = (IDictionary<string, object>)refundInfoBean;
                int customerId = refundInfo["customer_id"].ToInteger();
                if (customerId == selectCustomerId)
                {
                    if(args.refundInfo == null)
                        args.refundInfo = new Dictionary<string, object>();

                    // The first nine values are converted with ToInteger or ToString; the
                    // remaining keys are assigned without conversion.
                    args.refundInfo["ref_trade_id"] = refundInfo["ref_trade_id"].ToInteger();
                    args.refundInfo["customer_id"] = refundInfo["customer_id"].ToInteger();
                    args.refundInfo["buyer_nick"] = refundInfo["buyer_nick"].ToString();
                    args.refundInfo["receiver_name"] = refundInfo["receiver_name"].ToString();
                    args.refundInfo["receiver_mobile"] = refundInfo["receiver_mobile"].ToString();
                    args.refundInfo["receiver_telno"] = refundInfo["receiver_telno"].ToString();
                    args.refundInfo["tid"] = refundInfo["tid"].ToString();
                    args.refundInfo["raw_cs_remark"] = refundInfo["raw_cs_remark"].ToString();
                    args.refundInfo["raw_refund_reason"] = refundInfo["raw_refund_reason"].ToString();
                    args.refundInfo["goods_list"] = refundInfo["goods_list"];
                    args.refundInfo["refund_type_info"] = refundInfo["refund_type_info"];
                    args.refundInfo["shop_name"] = refundInfo["shop_name"];
                    args.refundInfo["return_logistics_name"] = refundInfo["return_logistics_name"];
                    args.refundInfo["trade_count"] = refundInfo["trade_count"];
                    args.refundInfo["remark"] = refundInfo["remark"];
                    break;
                }
            }
            // Also reached when no entry matches; args.refundInfo is then left as the caller
            // passed it.
            EndDialog(1);
        }

        [KeyDown(Selector = "#trade_customer_list>tr")]
        void OnKeyDown(Element e, KeyArguments evt)
        {
            // Enter on a row confirms the same way the button does.
            if (evt.KeyCode == (uint)KeyArguments.KEY.ENTER)
            {
                OnClickSelect();
            }
        }
    }
}
