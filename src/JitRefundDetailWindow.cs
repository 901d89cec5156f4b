/*
 * Shows a paged list of JIT refund detail rows filtered by the query bar and lets the user export
 * that list. Loading runs the same search as the search button, so the list is already filled
 * before the user can export it.
 */
using CommonUtil;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "退货明细", View = "sales/jit/jit_refund_detail.html", Style = Style.WS_OVERLAPPED, Width = 1600, Height = 1000, ExStyle = ExStyle.WS_EX_TOOLWINDOW | ExStyle.WS_EX_TOPMOST)]
    // 仅仅作为退货明细导出
    internal class JitRefundDetailWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {

            this.OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> obj = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#refund_detail_list").DbPageBind("sales.jit.JitRefund.queryDetail", obj);
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            base.ExportListView("#refund_detail_list", false);
        }
    }
}
