/*
 * Shows invoice-period statistics in a resizable child window. OnLoad only attaches the
 * finance.invoice.InvoiceOrder.queryStatInvoicePeriod query to #invoice_list, so no data loads
 * until the search button binds that query with the .flat_bar inputs as parameters.
 */
using System;
using CommonUtil;
using Htmlayout;

using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/invoice/stat_invoice_period.html", Title = "开票临期统计", Style= Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_CHILD, Width = 600, Height = 400)]
    class InvoiceStatPeriodWindow : BaseWindow<Object>
    {
        public InvoiceStatPeriodWindow()
        {
        }
        protected override void OnLoad()
        {
            Q("#invoice_list").Xcall("attach", "finance.invoice.InvoiceOrder.queryStatInvoicePeriod");
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar");
            Q("#invoice_list").DbPageBind("finance.invoice.InvoiceOrder.queryStatInvoicePeriod", queryParams);
        }

    }
}
