/*
 * Dialog window that takes a string-keyed argument dictionary and collects one jit receipt or
 * payment. On load it copies the "type" argument into the #type input. Its buttons open a
 * pay-receipt picker and a remark editor. Save validates the form, runs a database check and
 * closes the dialog with result 1 only when that check reports code zero.
 */
using System;
using System.Collections.Generic;
using System.Xml.Xsl;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_receive_pay.html", Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, Title = "jit收付款", Width = 400, Height = 320)]
    class JitReceivePayWindow : BaseWindow<Dictionary<string, object>>
    {
        public JitReceivePayWindow() : base() { }

        protected override void OnLoad()
        {
            // args can be null when the window opens without arguments; #type then keeps its
            // default.
            if (args != null && args.ContainsKey("type"))
            {
                Q("#type").SetValue(args["type"]);
            }
        }

        [Click("#btn_select_account")]
        void OnClickSelectAccount()
        {
        }

        [Click("#btn_pay_receipt")]
        void OnClickBtnPayReceipt()
        {
            DoModal("FaPayReceiptWindow");
            // The refresh runs after the modal closes, whatever result it returned.
            Q("[field='pay_receipt']").DbRefresh();
        }

        [Event("#title", 1, (uint)BehaviorEvents.HYPERLINK_CLICK)]
        void OnModifyPrintRemark(Element e, MouseArguments evt)
        {
            // Clicks on the title text itself are ignored; only the icon opens the editor.
            if (!evt.IsOnIcon)
                return;

            var param = new TradeRemarkParams() { Remark = Q("[field='title']").StringValue };
            int code = DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, param);
            // Other result codes leave the title field unchanged.
            if (code == 1) {
                Q("[field='title']").SetValue(param.Remark);
            }
        }

        [Click("#btn_save")]
        void OnSave()
        {
            var amount = Q("#amount");
            // Rejects input flagged "invalid" and blank or whitespace-only text.
            if (amount.AttrExists("invalid") || Q("#amount").StringValue.Trim() == string.Empty)
            {
                base.Alert("输入金额不是有效数字");
                return;
            }
            // An id of zero means no settlement account is selected.
            if (Q("#account_id").IntegerValue == 0)
            {
                base.Alert("请选择结算账户");
                return;
            }
            if ((Q("[field='pay_receipt']").Value) == null)
            {
                base.Alert("支付项目不能为空");
                return;
            }
            //检测账户余额是否足够
            var param = new Dictionary<string, object>() { };
            param["queryParams"] = this.ToQueryParam(".flat_bar", "[qp]");
            param["obj_id"] = 0;
            param["obj_name"] = Q("[field='obj_name']").Value;
            // Reading args["rec_id"] throws if args is null or lacks that key; obj_id is always
            // sent as 0.
            var row = DB.Row("fa_jit_check_receive_return_amount", param, args["rec_id"]);
            if (row["sys_code"].ToInteger() != 0)
            {
                base.Alert(row["sys_message"] as string);
                return;
            }

            // Result 1 is the success code, the same one this window checks after its own remark
            // dialog.
            base.EndDialog(1);
        }
    }
}
