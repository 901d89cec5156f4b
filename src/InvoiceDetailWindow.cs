/*
 * Shows a paged list of invoice details filtered by the .flat_bar toolbar. OnLoad sets the date
 * range to the current month so far, stores it as the fields' defval, and runs the first search.
 * The search drops date bounds left at the zero date and adds a flag when the invoice-mask option
 * with value 0 is checked.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/invoice/invoice_detail.html", Title = "发票明细", Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
    Width = 600, Height = 400, ExStyle = ExStyle.WS_EX_TOPMOST)]
    public class InvoiceDetailWindow : BaseWindow<object>
    {
        public InvoiceDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            DateTime Now = Session.Now;
            // AddDays(1 - Day) moves to the first of the month; for example, day 17 gives
            // AddDays(-16), which lands on day 1, and the time is fixed as literal 00:00:00.
            string startDate = Now.AddDays(1 - Now.Day).ToString("yyyy-MM-dd 00:00:00");
            Q("#start_date").SetValue(startDate, true).SetAttr("defval", startDate, true);
            string endDate = Now.ToString("yyyy-MM-dd 23:59:59");
            Q("#end_date").SetValue(endDate, true).SetAttr("defval", endDate, true);
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var dic = this.ToQueryParam(".flat_bar");
            // The option with value 0 of the invoice_mask filter adds its own flag when checked,
            // on top of the toolbar parameters.
            var el = Q("[qp='invoice_mask'] option[value='0']");
            if (el != null && el.GetState(ElementState.STATE_CHECKED))
            {
                dic["contain_no_invoice_mask"] = true;
            }
            // The zero date marks an unset field, so that bound is removed and the query has no
            // limit on that side.
            if (dic["create_from"].Equals("0000-00-00 00:00:00"))
            {
                dic.Remove("create_from");
            }
            if (dic["create_to"].Equals("0000-00-00 00:00:00"))
            {
                dic.Remove("create_to");
            }

            Q("#invoice_detail_list").DbPageBind("finance.invoice.InvoiceOrder.queryDetail", dic);
        }
    }
}
