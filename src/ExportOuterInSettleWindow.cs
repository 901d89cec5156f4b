/*
 * Shows a paged list of inbound-adjustment settlement detail rows for export; the search runs once
 * on load and again on each search click, with filters read from the toolbar's qp-marked inputs.
 */
using CommonUtil;
using Htmlayout;

using LorreZo.Model;
namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/settle/export_outer_settle_detail.html",
        Title = "入库调整结算明细",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1124,
        Height = 600)]
    class ExportOuterInSettleWindow : BaseWindow<int>
    {
        public ExportOuterInSettleWindow()
        {
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_detail_list").DbPageBind("finance.settle.OuterIn.queryExport", qp);
        }
    }
}
