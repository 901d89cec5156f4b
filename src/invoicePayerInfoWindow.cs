/*
 * Collects the payer details for an invoice into the PayerParams object the caller passed in,
 * closing with result 1 once they are confirmed. The user can type them or pick a stored payer.
 * For picking, the same args object goes to the payer management window, which writes the chosen
 * id back into it. The full record is then fetched and bound into the form for further editing.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;

namespace LorreZo.Control {
    [Window(View = "finance/invoice/invoice_payer_info.html", Title = "填写付款方信息", Style = Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 800, Height = 280)]
    class InvoicePayerInfoWindow : BaseWindow<PayerParams> {

        [Click("#btn_select")]
        void OnClickSelect() {
            // args is the same object the picker receives, so its payerId is read back here after
            // the picker closes with 1.
            int result = DoModal<InvoicePayerMgrWindow, PayerParams>(null, args);
            if (result == 1) {
                int poolSelected = args.payerId;
                // A non-positive id leaves the form as it was.
                if (poolSelected <= 0) {
                    return;
                }
                var payerData = (IDictionary<String, Object>)DB.Call("finance.invoice.Payer.get", args.payerId);
                Q("#payer_info").Bind(payerData);
            }
        }

        [Click("#btn_confirm")]
        void OnClickConfirm() {
            if (!Validate()) {
                return;
            }

            var payerInfo = Q("#payer_info").Inputs();
            // The form value must already be a boxed int for this cast to succeed.
            args.businessType = (int)payerInfo["business_type"];
            args.payerName = payerInfo["payer_name"].ToString();
            args.payerRegisterNo = payerInfo["payer_register_no"].ToString();
            args.payerPhone = payerInfo["payer_phone"].ToString();
            args.payerAddress = payerInfo["payer_address"].ToString();
            args.payerBank = payerInfo["payer_bank"].ToString();
            args.payerAccount = payerInfo["payer_account"].ToString();
            args.payerEmail = payerInfo["payer_email"].ToString();


            // Type 2 is the company payer, which needs a tax number; args is already filled in
            // when this check fails, but the dialog stays open.
            if (args.businessType == InvoiceWindow.BUSINESS_TYPE_COMPANY) {
                if (args.payerRegisterNo == String.Empty) {
                    Alert("纳税人识别号不能为空");
                    return;
                }
            }

            EndDialog(1);
        }
    }
}
