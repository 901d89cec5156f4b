/*
 * Declares a 600 by 300 child window whose content comes from the sales/sales_cs_assist_set.html
 * view named in its Window attribute.
 */
using Htmlayout;
using System.Windows.Forms;

namespace LorreZo.Control
{
    [Window(View = "sales/sales_cs_assist_set.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP,
           Title = "客服助手设置", Width = 600, Height = 300)]
    class SalesCsAssistSetWindow : BaseWindow<bool>
    {
        public SalesCsAssistSetWindow() : base()
        {
        }

        /// <summary>
        /// Overrides the load hook with an empty body, so this window adds no load-time behaviour
        /// of its own.
        /// </summary>
        protected override void OnLoad()
        {
           
        }

    }
}
