/*
 * Shows a paged invoice-amount statistics list: on load and on each search click, the filter
 * fields under .flat_bar become the query used to rebind #invoice_list.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "finance/invoice/stat_invoice_amount.html", Title = "开票金额统计", Width = 600, Height = 400, Style = Style.WS_OVERLAPPED)]
    public class InvoiceStatAmountWindow : BaseWindow<object>{
        public InvoiceStatAmountWindow(){
        }

        protected override void OnLoad() {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch() {

            var queryParam = this.ToQueryParam(".flat_bar");
            Q("#invoice_list").DbPageBind("finance.invoice.InvoiceOrder.queryStatInvoiceAmount",queryParam);
        }

    }
}
