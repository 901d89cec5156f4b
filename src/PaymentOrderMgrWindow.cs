/*
 * Lists payment and receipt orders with a date-range filter, drives their status workflow from a
 * context menu and toolbar buttons, and shows detail and log tabs for the selected order. On load
 * it sets a default 30-day range and runs the first search. Each action that changes orders calls
 * a DB.Call API and then refreshes "#payment_order_list" with DbRefresh. Submit, check, revert and
 * cancel share DoBatchExecute, which works on all selected row ids and opens an ErrorListWindow
 * for rows the server rejects. That window is kept in errorWin so unload can close it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo;
using LorreZo.Control;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/payment/payment_mgr.html", Title = "收付款单", Style = (Htmlayout.Style)0x52010000, Width = 540, Height = 320)]
    class PaymentOrderMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Last error list opened by DoBatchExecute; each new failure list replaces the reference,
        /// and OnUnload ends whichever one it holds.
        /// </summary>
        ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Links each bottom-tab list to the API that fills it; these are the same API names
            // OnBindTab binds with the selected order id.
            this.BindAttach(new Dictionary<string, string>(){
                {"#payment_order_detail_list", "finance.Payment.getDetail"},
                {"#payment_order_log_list", "finance.Payment.getLog"}
                });

            // 默认查询时段
            var ct_from = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd") + " 00:00:00";
            // For today D, the range runs from D minus 30 days at 00:00:00 to D at 23:59:59, so
            // both boundary days are included whole. The same text is also stored as defval on
            // each input.
            var ct_to = DateTime.Now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("[qp=create_from]").SetValue(ct_from).SetAttr("defval", ct_from);
            Q("[qp=create_to]").SetValue(ct_to).SetAttr("defval", ct_to);

            // Runs the first query at once, so the list opens already filled for the default
            // range.
            OnSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog();
        }

        /// <summary>
        /// Enables menu entries by the checked row's status: all six start disabled, then status 10
        /// opens modify, submit and cancel; 20 opens revert and check; 30 opens refund. Any other
        /// status leaves all six disabled.
        /// </summary>
        [UpdatePopupUI("#order_context_menu")]
        void OnInitPopupMenu(Element e)
        {
            var node = Q("#payment_order_list>tr:checked");
            // With no checked row the method stops after the alert, so no entry state is changed
            // for this popup.
            if (node == null)
            {
                Alert("请选中要操作的行!");
                return;
            }

            // 默认禁用所有按钮
            e.ForEach(el => el.SetState(ElementState.STATE_DISABLED), "#mnu_modify,#mnu_submit,#mnu_check,#mnu_refund,#mnu_revert,#mnu_cancel");

            // 根据行状态打开菜单
            int status = node.GetData("status", 0);
            switch (status)
            {
                case 10:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_modify,#mnu_submit,#mnu_cancel");
                    break;

                case 20:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_revert,#mnu_check");
                    break;

                case 30:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_refund");
                    break;
            }
        }

        /// <summary>
        /// Object type 0 or 7 disables the source number and name inputs. Type 2 enables the source
        /// number and swaps the name input for the provider picker. Any other value enables both
        /// inputs and shows the name input again.
        /// </summary>
        [SelectChanged("[qp=object_type]")]
        void OnObjectTypeChanged(Element e)
        {
            if (e.IntegerValue == 0 || e.IntegerValue == 7)
            {
                QP("object_src_no").SetState(ElementState.STATE_DISABLED, 0);
                QP("object_name").SetState(ElementState.STATE_DISABLED, 0);
                QP("provider_id").Parent.SetStyleAttr("display", "none");
                QP("object_name").Parent.SetStyleAttr("display", "block");
            }
            else if (e.IntegerValue == 2)
            {
                QP("object_src_no").SetState(0, ElementState.STATE_DISABLED);
                QP("object_name").Parent.SetStyleAttr("display", "none");
                QP("provider_id").Parent.SetStyleAttr("display", "block");
            }
            else
            {
                QP("object_src_no").SetState(0, ElementState.STATE_DISABLED);
                QP("object_name").SetState(0, ElementState.STATE_DISABLED);
                QP("provider_id").Parent.SetStyleAttr("display", "none");
                QP("object_name").Parent.SetStyleAttr("display", "block");
            }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // Reapplies the type rules first, so input states match the selected object type
            // before ToQueryParam reads every [qp] field under .flat_bar.
            OnObjectTypeChanged(QP("object_type"));// 查询条件转换
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#payment_order_list").DbPageBind("finance.Payment.query", args);
        }

        /// <summary>
        /// Reached from the menu or by double-clicking a row; only rows in status 10, which the
        /// alert calls editing, can be changed.
        /// </summary>
        [Command("#mnu_modify"), DblClickTR("#payment_order_list")]
        void OnClickModify()
        {
            var node = Q("#payment_order_list").SelectedRow();
            if (node == null)
            {
                Alert("请选择收付单");
                return;
            }

            if (node.GetData("status", 0) != 10)
            {
                Alert("收付单状态不是'编辑中'");
                return;
            }

            var type = node.GetData("type", 0);
            var param = new PaymentOrderParams { Type = node.GetData("type", 0), OrderId = node.RecId() };
            // Types 1 and 2 are edited in PaymentOrderWindow and larger types in
            // PaymentOtherOrderWindow; the list refreshes only when the dialog returns IDOK.
            if (type < 3){
                if (DoModal<PaymentOrderWindow, PaymentOrderParams>(null, param) == IDOK)
                    Q("#payment_order_list").DbRefresh();
            }else{
                if (DoModal<PaymentOtherOrderWindow, PaymentOrderParams>(null, param) == IDOK)
                    Q("#payment_order_list").DbRefresh();
            }
        }

        [Click("#btn_submit"), Command("#mnu_submit")]
        void OnClickSubmit()
        {
            DoBatchExecute("finance.Payment.submit", "确定递交所选收付单吗?", false);
        }

        [Click("#btn_check"), Command("#mnu_check")]
        void OnClickCheck()
        {
            DoBatchExecute("finance.Payment.check", "确定审核所选收付单吗?", false);
        }

        /// <summary>
        /// Refund works on one selected row in status 30 and branches on type: 1 and 2 ask for an
        /// amount, 3 and 4 ask for an optional reason, and other types do nothing.
        /// </summary>
        [Command("#mnu_refund")]
        void OnClickRefund()
        {
            var node = Q("#payment_order_list").SelectedRow();
            if (node == null)
            {
                Alert("请选择收付款单");
                return;
            }
            int status = node.GetData("status", 0);
            if (status != 30)
            {
                Alert("收付款单必须是审核状态");
                return;
            }

            int type = node.GetData("type", 0);
            int orderId = node.RecId();
            
            //根据类型选择退款方式
            if (type == 1 || type == 2)
            {
                // 获取最大退款金额
                object maxRefundAmount = DB.Call("finance.Payment.getMaxRefundAmount", orderId,type);
                // The server-returned maximum is shown in the prompt and reused below as the upper
                // bound.
                string inputTip = "最大退款金额为" + maxRefundAmount + "，请输入退款金额：";

                DecimalInput input = new DecimalInput { Title = inputTip };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
                {
                    var amount = input.Value.ToDecimal();
                    // The checks run in order. With a maximum of 100, an input of 0 fails the
                    // first check, 150 fails the second, and 100 passes and is sent to
                    // finance.Payment.refund.
                    if (amount <= 0)
                    {
                        Alert("退款金额必须大于0");
                        return;
                    }

                    if (amount > maxRefundAmount.ToDecimal())
                    {
                        Alert("退款金额必须小于最大退款金额");
                        return;
                    }

                    DB.Call("finance.Payment.refund", amount, orderId);
                    Q("#payment_order_list").DbRefresh();
                }
            }
            //其他收入和其他支出
            else if (type == 3 || type == 4)
            {
                // AllowEmpty lets the reason be blank; the text is sent as given, together with
                // the order id.
                TextInput input = new TextInput { Title = "退款原因:", AllowEmpty = true };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
                {
                    DB.Call("finance.Payment.refundOther", input.Value, orderId);
                    Q("#payment_order_list").DbRefresh();
                }
            }
           
        }

        /// <summary>
        /// Only revert passes needReason, so it is the one batch action that asks for a reason.
        /// </summary>
        [Command("#mnu_revert")]
        void OnClickRevert()
        {
            DoBatchExecute("finance.Payment.revert", "确定驳回所选收付单吗?", true);
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            DoBatchExecute("finance.Payment.cancel", "确定取消所选收付单吗?", false);
        }

        /// <summary>
        /// Shared by submit, check, revert and cancel. The API receives the list of selected row
        /// ids, plus the reason text when needReason is set. Its result is read as the list of
        /// failed rows, shown with order_id, order_no and error fields.
        /// </summary>
        void DoBatchExecute(string apiName, string tip, bool needReason)
        {

            var node = Q("#payment_order_list").SelectedRowsId();
            if (node.Count == 0)
            {
                Alert("请选择收付单");
                return;
            }

            if (!Confirm(tip))
                return;

            // Starts empty, so cancelling the reason dialog skips the call and shows no error
            // list, but the order list is still refreshed.
            IList failRows = new ArrayList();
            if (needReason)
            {
                var input = new TextInput { Title = "请填写原因", AllowEmpty = true };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
                {
                    string result = input.Value;
                    failRows = (IList)DB.Call(apiName, node, result);
                }
            }
            else
            {
                failRows = (IList)DB.Call(apiName, node);
            }

            if (failRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败收付单列表",
                    Key = "order_id",
                    Head = new TupleList {
                               { "order_no", "收付单号" },
                               { "error", "错误原因" }
                           },
                    Rows = failRows
                });
            }

            // Refreshes even when some rows failed, so rows that did change show their new status.
            Q("#payment_order_list").DbRefresh();
        }

        /// <summary>
        /// Fires on row clicks and when the bottom tabs expand, so the tab contents follow the
        /// checked row.
        /// </summary>
        [ClickTR("#payment_order_list"), Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var node = Q("#payment_order_list > tr:checked");
            if (node == null)
                return;

            // BindTab calls OnBindTab with the tab name, the tab element and the checked order's
            // id.
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), node.RecId());
        }

        void OnBindTab(string name, Element el, int paymentOrderId)
        {
            // Tab names other than these two load nothing.
            switch (name)
            {
                case "payment_order_detail":
                    el.Q("#payment_order_detail_list").DbBind("finance.Payment.getDetail", paymentOrderId);
                    break;
                case "payment_order_log":
                    el.Q("#payment_order_log_list").DbBind("finance.Payment.getLog", paymentOrderId);
                    break;
            }
        }

        [Click("#btn_pay")]
        void OnClickPay()
        {
            OnOpenPaymentWindow(2);
        }

        [Click("#btn_rec")]
        void OnClickRec()
        {
            OnOpenPaymentWindow(1);
        }

        [MouseClick("#btn_other_pay")]
        void OnClickOtherPay()
        {
            OnOpenPaymentWindow(4);
        }

        [MouseClick("#btn_other_rec")]
        void OnClickOtherRec()
        {
            OnOpenPaymentWindow(3);
        }

        /// <summary>
        /// Types 1 and 2 ask the window named MainWindow to open PaymentOrderWindow through Xcall,
        /// so that window is not modal here. Types 3 and 4 open PaymentOtherOrderWindow as a modal.
        /// Neither path refreshes the order list.
        /// </summary>
        void OnOpenPaymentWindow(int type)
        {
            if (type < 3)
                Window.FromName("MainWindow").Xcall("Open", "PaymentOrderWindow", new PaymentOrderParams { Type = type });
            else
                DoModal<PaymentOtherOrderWindow, PaymentOrderParams>(null, new PaymentOrderParams { Type = type });
            return;
        }

        /// <summary>
        /// Both buttons print all selected orders; btn_print_more skips the print settings dialog,
        /// while btn_print shows it.
        /// </summary>
        [Click("#btn_print"), MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var idList = Q("#payment_order_list").SelectedRowsId();
            if (idList.Count == 0)
            {
                Alert("请选择要打印的收付款单");
                return;
            }

            // The getter ignores the template and extra argument and fetches print data for the
            // ids it is given.
            Func<PrintTemplate, List<int>, object, IList> printGetter = delegate(PrintTemplate template, List<int> orderIds, object ext)
            {
                return (IList)DB.Call("finance.Payment.getPrintData", orderIds);
            };

            bool showPrintSetting = true;
            if (btn.Test("#btn_print_more"))
            {
                showPrintSetting = false;
            }
            bool ok = PrintHelper.Print(this, "收付款凭证", "payment", idList, printGetter, showPrintSetting);
            // The print log is written for the selected ids only when PrintHelper.Print reports
            // success.
            if (ok)
            {
                DB.Call("finance.Payment.setPrintLog", idList);
            }
        }
    }
}
