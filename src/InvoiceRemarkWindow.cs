/*
 * Edits one invoice's remark: on load the note editor shows the remark from args, and saving
 * writes the edited text to the database by invoice id, copies it back into args and closes with
 * OK.
 */
using Htmlayout;
using System.Windows.Forms;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    class InvoiceRemarkParams
    {
        public int InvoiceId = 0;
        public string Remark = string.Empty;
    }

    [WindowAttribute(View = "common/note.html",Title="发票备注",Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX,Width=600,Height=400)]
    class InvoiceRemarkWindow :BaseWindow<InvoiceRemarkParams>
    {
        public InvoiceRemarkWindow()
        {

        }

        protected override void OnLoad()
        {
            Q("#message").SetValue(args.Remark,true);
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            string remark = Q("#message").StringValue;
            DB.Call("finance.invoice.InvoiceOrder.modifyRemark", args.InvoiceId,remark);
            // Set after the database call returns, so args.Remark matches the text that was sent
            // for saving.
            args.Remark = remark;
            EndDialog((int)DialogResult.OK);
        }
    }
}
