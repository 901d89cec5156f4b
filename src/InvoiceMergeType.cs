/*
 * Dialog for choosing an invoice merge type: confirming reads the chosen value into args and
 * closes with IDOK, while cancelling closes with IDNO and leaves type unchanged.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    class InvoiceMergeParams
    {
        public int type = 0;
    }

    [WindowAttribute(View = "finance/invoice/invoice_merge_type.html", Title = "整合开票", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 460, Height = 200)]
    class InvoiceMergeTypeWindow : BaseWindow<InvoiceMergeParams>
    {
        public InvoiceMergeTypeWindow()
        {

        }

        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {
            // Read only on confirm, so a cancelled dialog leaves type at its default of 0.
            args.type = Q("#type").GetValue().ToInteger();

            EndDialog(IDOK);
        }

        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            EndDialog(IDNO);
        }
    }
}
