/*
 * Shows a buyer's real mobile number in place of a masked or virtual one.
 * PddViewCheckWindow.setPddVirtualFields is the entry point: it decrypts an order field through
 * PddVirtualUtil and, for a receiver mobile that still needs a report, opens PddDecryptTipsWindow.
 * That window opens PddDecryptExplainWindow, which opens PddVirtualReportWindow, each passing its
 * argument dictionary on and closing with IDOK when the window it opened returned IDOK. The report
 * window fetches the plain number, then either hands it back under plain_text or displays it in
 * PddMobileNuberWindow for copying.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;




namespace LorreZo.Control
{
    [WindowAttribute(View = "sales/pdd_virtual_report.html",
     Title = "查看真实手机号", Style = Style.WS_DLGFRAME,
     Width = 680, Height = 480
    )]
    class PddVirtualReportWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Selected report option, 1 to 3. It picks the panel shown, the page opened by #jump_pdd
        /// and the type string passed to Utils.CallPddGetPlain. It starts at 1, which matches
        /// OnLoad hiding only #type2 and #type3.
        /// </summary>
        private int type = 1;
        public PddVirtualReportWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            Q("#type2").SetStyleAttr("display", "none");
            Q("#type3").SetStyleAttr("display", "none");
        }


        [Click("#choose1")]
        void OnChoose1(Element e) {
            OnChoseChange(1);
        }

        [Click("#choose2")]
        void OnChoose2(Element e)
        {
            OnChoseChange(2);
        }

        [Click("#choose3")]
        void OnChoose3(Element e)
        {
            OnChoseChange(3);
        }

        /// <summary>
        /// Shows the #typeN panel for the chosen option, hides the other two, sets the link
        /// caption, stores the option in type and sets #jump_pdd and #decrypt_info to display
        /// block. A value outside 1 to 3 hides nothing and leaves the caption empty, but it is
        /// still stored.
        /// </summary>
        private void OnChoseChange(int value) {
            string linkText = string.Empty;

            switch (value) {
                case 1:
                    Q("#type1").SetStyleAttr("display", "inline-block");
                    Q("#type2").SetStyleAttr("display", "none");
                    Q("#type3").SetStyleAttr("display", "none");
                    linkText = "去使用电子面单";
                    break;
                case 2:
                    Q("#type2").SetStyleAttr("display", "inline-block");
                    Q("#type1").SetStyleAttr("display", "none");
                    Q("#type3").SetStyleAttr("display", "none");
                    linkText = "去使用代发工具";
                    break;

                case 3:
                    Q("#type3").SetStyleAttr("display", "inline-block");
                    Q("#type1").SetStyleAttr("display", "none");
                    Q("#type2").SetStyleAttr("display", "none");
                    linkText = "去一键呼叫小件员";
                    break;
            }
            type = value;
            Q("#jump_pdd").SetText(linkText).SetStyleAttr("display",  "block");
            Q("#decrypt_info").SetStyleAttr("display", "block");
        }

        [Click("#jump_pdd")]
        void OnClickLink() {
            string linkUrl = string.Empty;
            // Maps the stored option to the page opened through the system shell; any other value
            // returns without opening anything.
            switch (type)
            {
                case 1:
                    linkUrl = "https://mms.pinduoduo.com/logistics/home";
                    break;
                case 2:
                    linkUrl = "https://fuwu.pinduoduo.com/redirect/columbine/isv/decrypt/report?type=1&clientId=YOUR_CLIENT_ID";
                    break;

                case 3:
                    linkUrl = "https://fuwu.pinduoduo.com/redirect/columbine/isv/decrypt/report?type=2&clientId=YOUR_CLIENT_ID";
                    break;
                default:
                    return;
            }
            Utils.ShellExec(linkUrl);
        }

        [Click("#decrypt_info")]
        void OnClickDecrypt() {
            string plainText = string.Empty;

            // Fetches the encrypted receiver_mobile of the order named by source_id and
            // source_type in args; the result's pdd_decode value says whether remote decoding is
            // needed.
            IDictionary<string, object> param = (IDictionary<string, object>)DB.Call("sales.TradeQuery.getPddOneEncryptData",
                args["source_id"], "receiver_mobile", args["source_type"]);
            // When pdd_decode is false, the pwd value is taken as the number itself. Otherwise pwd
            // is sent to Utils.CallPddGetPlain together with shop_id, tid, field, account and the
            // chosen option.
            if (!param["pdd_decode"].ToBool())
            {
                plainText = param["pwd"].ToString();
            }
            else
            {
                plainText = Utils.CallPddGetPlain(param["shop_id"].ToString(), param["tid"].ToString(), param["pwd"].ToString(), param["field"].ToString(), 
                    param["account"].ToString(), type.ToString());
            }


          
            // Because this is an exact string comparison, only the value "true" makes this window
            // put the number into args under plain_text and close with IDOK.
            if ("true".Equals(args["decrypt_success_close"]))
            {
                args["plain_text"] = plainText;
                EndDialog(IDOK);
            }
            int v = DoModal<PddMobileNuberWindow, string>(null, plainText);
            EndDialog(IDOK);
        }
    }

    [WindowAttribute(View = "sales/pdd_virtual_tips.html",
     Title = "隐私号须知", Style = Style.WS_DLGFRAME,
     Width = 400, Height = 180
    )]
    class PddDecryptTipsWindow : BaseWindow<Dictionary<string, object>>
    {
        public PddDecryptTipsWindow() : base()
        {
        }

        protected override void OnLoad()
        {
 
        }
    
        [MouseClick("#decrypt_explain")]
        void OnClick() {

            // Passes its arguments on to the explain window and closes with IDOK only when that
            // window returned IDOK, so a successful decrypt travels back to the caller.
            if (DoModal<PddDecryptExplainWindow, Dictionary<string, object>>(null, args) == IDOK) {
                EndDialog(IDOK);
            }
            EndDialog();
        }

        [MouseClick("#show_virtual")]
        void OnShowVirtual()
        {
            // Puts the virtual number from args into #virtual_number, shows it and hides the
            // button that revealed it.
            Q("#virtual_number").SetStyleAttr("display", "inline").SetValue(args["virtual_number"]);
            Q("#show_virtual").SetStyleAttr("display", "none");
        }
    
    }

    [WindowAttribute(View = "sales/pdd_virtual_explain.html",
    Title = "隐私号须知", Style = Style.WS_DLGFRAME,
    Width = 620, Height = 680
    )]
    class PddDecryptExplainWindow : BaseWindow<Dictionary<string, object>>
    {
        public PddDecryptExplainWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // #get_phone_number is shown only when the virtual number is present and contains '#'
            // (for example "abc#12"); a null value does not show it.
            object virtualNumber = args["virtual_number"];
            if (virtualNumber != null && virtualNumber.ToString().Contains("#")) {
                Q("#get_phone_number").SetStyleAttr("display", "inline");
            }
        }

        [MouseClick("#report_decrypt")]
        void OnClick()
        {
            if (DoModal<PddVirtualReportWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                EndDialog(IDOK);
            }
            EndDialog();
        }

    }

    [WindowAttribute(View = "sales/pdd_mobile_number.html",
    Title = "真实手机号", Style = Style.WS_DLGFRAME,
    Width = 360, Height = 160
    )]
    class PddMobileNuberWindow : BaseWindow<string>
    {
        public PddMobileNuberWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // args is the plain number passed in by PddVirtualReportWindow; #copy puts the field's
            // current text on the clipboard.
            Q("#mobile").SetValue(args);
        }

        [Click("#copy")]
        void OnCopy() {
            Utils.SetClipboardText(Q("#mobile").StringValue);

        }
    }//pdd_mobile_number


    /// <summary>
    /// Hosts setPddVirtualFields, which turns a masked element value into plain text. It returns
    /// true only when a receiver mobile stays virtual because the tips dialog was not confirmed
    /// with IDOK; every other path returns false.
    /// </summary>
    public class PddViewCheckWindow : BaseWindow<object>
    {

        public PddViewCheckWindow() : base()
        {

        }

        //显示拼多多隐藏
        public bool setPddVirtualFields(Element e, int orderType, int orderId, string field, bool isUpdate) {
            //属于拼多多的

            if (e.AttrExists("virtual_mobile")) {
                // An element already flagged virtual_mobile by an earlier call skips decryption
                // and goes straight to the tips dialog, using its current value as the virtual
                // number.
                string virtualNumber = e.GetValue().ToString();

                Dictionary<string, object> decryptParam = new Dictionary<string, object>();
                decryptParam["source_id"] = orderId;
                // orderType maps 1 to stockout, 2 to his_trade, 3 to his_stockout_order and
                // anything else to trade (for example, 0 gives trade); the switch below repeats
                // the same mapping.
                decryptParam["source_type"] = orderType == 1 ? "stockout" : orderType == 2 ? "his_trade" : orderType == 3 ? "his_stockout_order" : "trade";
                decryptParam["virtual_number"] = virtualNumber;
                decryptParam["decrypt_success_close"] = "true";

                if (DoModal<PddDecryptTipsWindow, Dictionary<string, object>>(null, decryptParam) == IDOK)
                {
                    // plain_text is the key PddVirtualReportWindow.OnClickDecrypt writes into its
                    // args before closing with IDOK. Removing the flag attributes sends later
                    // calls down the normal decrypt path.
                    e.SetValue(decryptParam["plain_text"]).RemoveAttr("fuzzy").RemoveAttr("virtual_mobile");
                    return false;
                }
                else {
                    return false;
                }
            }

            string sourceTypeValue = "trade";
            switch (orderType)
            {
                case 1:
                    sourceTypeValue = "stockout";
                    break;
                case 2:
                    sourceTypeValue = "his_trade";
                    break;
                case 3:
                    sourceTypeValue = "his_stockout_order";
                    break;
            }
            //调取拼多多查看后台
            //pdd-decode 的值用来判断是不是拼多多
            int reportType = DB.Call("sales.Decrypt.getDecryptReportInfo", sourceTypeValue, orderId).ToInteger();
            int decryptType = 0;
            int expireDate = 0;

            // A positive report type means a decrypt setting must be chosen first, and cancelling
            // DecryptSettingWindow returns false. A report type of zero leaves decryptType and
            // expireDate at 0.
            if (reportType > 0)
            {
                DecryptSettingParam decryptParam = new DecryptSettingParam();
                decryptParam.ReportType = reportType;
 
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptParam) == IDOK)
                {
                    decryptType = decryptParam.DecryptType;
                    expireDate = decryptParam.ExpireDate;
                }
                else {
                    return false;
                }
            }
            Dictionary<string, object> plainResult = PddVirtualUtil.GetOrderInfoPlain(orderId, orderType, field, decryptType, expireDate);

            string plainText = plainResult["plain_text"].ToString();
            bool pddDecode = plainResult["pdd_decode"].ToBool();

            // Writes the plain text into the element, clears readonly, fuzzy and changed, and
            // replaces its filter with 0~9*.
            e.RemoveAttr("filter").SetState(default(ElementState), ElementState.STATE_READONLY).RemoveAttr("fuzzy").SetValue(plainText)
                .RemoveAttr("changed").SetAttr("filter", "0~9*");

            // Only a receiver_mobile that PddVirtualUtil marks as pdd_decode, on a call with
            // isUpdate set, continues to the virtual-number tips dialog.
            if (!"receiver_mobile".Equals(field) || !pddDecode)
            {
                return false;

            }

            if (!isUpdate) {
                return false;
            }

            Dictionary<string, object> decryptParam2 = new Dictionary<string, object>();
            decryptParam2["source_id"] = orderId;
            decryptParam2["source_type"] = sourceTypeValue;
            decryptParam2["virtual_number"] = plainText;
            decryptParam2["decrypt_success_close"] = "true";

            if (DoModal<PddDecryptTipsWindow, Dictionary<string, object>>(null, decryptParam2) == IDOK)
            {
                e.SetValue(decryptParam2["plain_text"]).RemoveAttr("fuzzy");
                return false;
            }
            else {
                // Flagging the element virtual_mobile sends the next call on it to the branch at
                // the top of this method.
                e.SetAttr("virtual_mobile", "true");

                return true;
            }

        }
    }


    [WindowAttribute(View = "sales/fxg_virtual.html",
    Title = "虚拟号须知", Style = Style.WS_DLGFRAME,
    Width = 800, Height = 400
    )]
    class FxgDecryptTipsWindow : BaseWindow<Dictionary<string, object>>
    {
        public FxgDecryptTipsWindow() : base()
        {
        }

        protected override void OnLoad()
        {

        }

        [MouseClick("#decrypt_explain")]
        void OnClick()
        {

            // Reuses PddDecryptExplainWindow and, like PddDecryptTipsWindow, returns IDOK only
            // when that window did.
            if (DoModal<PddDecryptExplainWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                EndDialog(IDOK);
            }
            EndDialog();
        }

        [MouseClick("#show_virtual")]
        void OnShowVirtual()
        {
            Q("#virtual_number").SetStyleAttr("display", "inline").SetValue(args["virtual_number"]);
            Q("#show_virtual").SetStyleAttr("display", "none");
        }

    }
}
