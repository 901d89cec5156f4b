/*
 * Read-only export view of other-inbound settlement detail. On load it runs the search once with
 * the default `.flat_bar` filters, and the search button rebinds the paged list.
 */
using Htmlayout;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/export_other_settle.html",
        Title = "其他入库结算明细", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX,
        Width = 1124, Height = 600)]
    class ExportOtherInSettleWindow : BaseWindow<int>
    {
        public ExportOtherInSettleWindow()
        {
        }

        protected override void OnLoad()
        {
            // Shows data as soon as the window opens, with no click needed.
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch() 
        {
            var qp = this.ToQueryParam(".flat_bar");
            Q("#settle_detail_list").DbPageBind("finance.settle.OtherIn.queryExport", qp);
        }
    }
}
