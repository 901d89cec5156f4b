/*
 * Shows the virtual-number bill list with its total cost, searched either by the filter bar or by
 * a batch of original order numbers imported from an Excel column. Both paths bind #bill_list
 * through finance.other.SecretBill.query and then call loadTotolCost with the same parameters and
 * batch list, so the total follows the same filter as the list.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/other/secret_bill_detail.html", Title = "虚拟号账单", Style = (Htmlayout.Style)0x52010000, Width = 600, Height = 400)]
    class SecretBillWindow : BaseWindow<object>
    {
        private bool usePageParam = false;
        public SecretBillWindow()
        { }
        protected override void OnLoad()
        {
            var now = Session.Now;
            var dateStart = now.ToString("yyyy-MM-dd");
            // Both dates default to today, and the same value is stored as defval.
            this.Q("#start_date").SetValue(dateStart).SetAttr("defval", dateStart);
            var dateEnd = now.ToString("yyyy-MM-dd");
            this.Q("#end_date").SetValue(dateEnd).SetAttr("defval", dateEnd);
            Q("#bill_list").Xcall("attach", "finance.other.SecretBill.query");
            // Config flag read once on load; it decides whether a batch search also applies the
            // filter bar.
            this.usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
        }

        [Click("#btn_search")]
        void OnClickSerch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#bill_list").DbPageBind("finance.other.SecretBill.query", qp, null);
            this.loadTotolCost(qp, null);
        }

        [MouseClick("#btn_search_by_tid")]
        void OnClickBatchSearch(Element e)
        {
            var win = new ExcelColumnImportParams
            {
                Title = "导入原始单号",
                ColumnName = "原始单号",
                MaxCharCount = 39,
                MaxRowCount = 1000,
            };

            // Only a dialog that ends with IDOK continues; ColumnData holds the imported numbers
            // and goes as the third argument to both the list query and the total.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, win) != IDOK) return;
            // With the flag off, the batch search uses an empty parameter dictionary, so only the
            // imported numbers filter the list.
            var qp = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
            this.Q("#bill_list").DbPageBind("finance.other.SecretBill.query", qp, win.ColumnData);
            this.loadTotolCost(qp, win.ColumnData);
        }

        private void loadTotolCost(Dictionary<string, object> queryParams, string[] batchList)
        {
            // The total is fetched inside DB.Protect and written to #total_cost; the normal search
            // passes null as the batch list.
            using (DB.Protect(true, 180000))
            {
                var totalCost = DB.Call("finance.other.SecretBill.totalCost", queryParams, batchList);
                Q("#total_cost").SetValue(totalCost);
            }
        }
    }
}
