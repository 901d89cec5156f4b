/*
 * Shows a paged, exportable list of JIT PO detail rows filtered by the search bar. A search runs
 * once on load.
 */
using LorreZo.Model;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "PO明细导出", View = "sales/jit/jit_po_detail.html", Style = Style.WS_OVERLAPPED, Width = 1600, Height = 1000, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class JitPoDetailWindow : BaseWindow<bool>
    {
        public JitPoDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> query_params = this.ToQueryParam(".flat_bar");
            string endTime = query_params.GetValue("create_end", string.Empty).ToString();
            // A non-blank end date d becomes "d 23:59:59", so rows created during the whole end
            // day are included. Remove comes before Add because Dictionary.Add throws when the key
            // already exists.
            if (!string.IsNullOrWhiteSpace(endTime))
            {
                endTime = endTime + " 23:59:59";
                query_params.Remove("create_end");
                query_params.Add("create_end", endTime);
            }

            Q("#po_detail_list").DbPageBind("sales.jit.JitPo.queryPoDetail", query_params);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            ExportListView("#po_detail_list");
        }
    }
}
