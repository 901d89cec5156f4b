/*
 * Shows a popup listing the original orders bound to one trade and lets the user pick one. OnLoad
 * closes with IDNO when no positive tradeId is given. Otherwise, a button click or a row
 * double-click writes the picked row's tid and platform id into args and closes with IDOK.
 */
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Carries the trade id into the dialog, and the chosen tid and platform id back out to the
    /// caller.
    /// </summary>
    class InvoiceSelectTidParams
    {
        public int tradeId;
        public int platformId;
        public string tid;
    }

    [Htmlayout.Window(Title = "原始单选择",
        View = "finance/invoice/invoice_select_tid.html",
        Style = Style.WS_POPUP | Style.WS_DLGFRAME,
        Width = 860,
        Height = 460)]
    class InvoiceSelectTidWindow : BaseWindow<InvoiceSelectTidParams>
    {
        protected override void OnLoad()
        {
            if (args == null || args.tradeId <= 0)
            {
                EndDialog(IDNO);
                return;
            }

            //原始单列表
            Q("#trade_tid_list").DbBind("finance.invoice.InvoiceOrder.getTradeTidList", args.tradeId);
        }

        [Htmlayout.Click("#btn_select")]
        [Htmlayout.DblClickTR("#trade_tid_list >tr")]
        private void OnClickSelect()
        {
            var tr = Q("#trade_tid_list>tr:checked");
            // With no checked row, the alert appears and the dialog stays open, so args is left
            // unchanged.
            if (tr == null)
            {
                Alert("请选择要开票的原始单", false, "示例ERP旗舰版");
                return;
            }
            args.tid = tr.Field("src_tid").StringValue;
            args.platformId = tr.GetData("platform_id", 0);
            EndDialog(IDOK);
        }
    }
}
