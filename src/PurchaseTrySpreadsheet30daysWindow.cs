/*
 * Hosts an embedded browser control in a dialog and points it at an internal URL built from the
 * dialog's dictionary arguments; Escape closes the dialog.
 */
using Htmlayout;
using System.Collections.Generic;
using System.Drawing.Text;
using CommonUtil;

namespace LorreZo.Control {
    [Window(View = "purchase/purchase_auto/purchase_alarm_try_spreadsheet_30days.html", Title = "采购试算-30天销量",
        Width = 1100, Height = 600)]
    class PurchaseTrySpreadsheet30daysWindow : BaseWindow<Dictionary<string, object>> {
        public PurchaseTrySpreadsheet30daysWindow() {
        }

        protected override void OnLoad() {
            dynamic web_ctrl = AxCtrl("#web_ctrl");

            // The path and the dialog arguments both go to GetInternalUrl, and the control
            // navigates to whatever URL it returns.
            web_ctrl.Navigate(ControlUtils.GetInternalUrl("/purchase/purchase_alarm/try30day",args));
        }

        [KeyDown("body")]
        private bool OnKeyDownDoctor(Htmlayout.Element e, KeyArguments evt) {
            switch (evt.KeyCode) {
                case (uint)KeyArguments.KEY.ESCAPE:
                    // Escape ends the dialog with result 2; other keys do nothing, and the handler
                    // returns false in every case.
                    EndDialog(2);
                    break;
            }
            return false;
        }
    }
}
