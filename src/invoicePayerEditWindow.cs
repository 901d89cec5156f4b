/*
 * Edits one payer record whose id arrives as the window argument. A positive id loads that payer
 * into the form and retitles the window, while 0 leaves an empty form for a new payer; saving
 * validates, sends the inputs and closes with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;

namespace LorreZo.Control {
    [Window(View = "finance/invoice/payer_edit.html", Title = "编辑付款方信息", Style = Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 800, Height = 300)]
    class InvoicePayerEditWindow : BaseWindow<int> {

        [Bind("#payer_info")]
        Element payerInfo;

        protected override void OnLoad() {
            if (args > 0) {
                payerInfo.DbBind("finance.invoice.Payer.get", args);
                SetTitle("修改付款方信息");
            }
        }

        [Click("#btn_save")]
        void OnClickSave() {
            if (!Validate()) {
                return;
            }

            IDictionary<String, Object> payerData = payerInfo.Inputs();
            // The id goes along with the inputs, so the save call receives 0 for a new payer or
            // the existing id for an edit.
            payerData.Add("payer_id", args);

            DB.Call("finance.invoice.Payer.save", payerData);
            EndDialog(1);
        }
    }
}
