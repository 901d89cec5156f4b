/*
 * Queries package usage details in a paged list filtered by the toolbar parameters, with the
 * consign time range defaulting to the current day.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/stock_sales_package_query.html",
           Title = "包装使用明细",
           Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
           Width = 1024,
           Height = 768)]
    class StockSalesPackageQueryWindow : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Uses the machine clock through DateTime.Now; the range spans the whole date, for
            // example from 00:00:00 to 23:59:59 on that day.
            string currentData = DateTime.Now.ToString(ModelUtils.DateFormat);
            string fromDate = currentData + " 00:00:00";
            string toDate = currentData + " 23:59:59";

            Q("[qp=consign_from]").SetValue(fromDate);
            Q("[qp=consign_to]").SetValue(toDate);

            Q("#stock_sales_list").Xcall("attach", "wms.stockout.Sales.packageQuery");
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qps = this.ToQueryParam(".flat_bar", "[qp]");

            // The paged bind runs inside a DB.Protect scope that is disposed when the bind
            // returns.
            using (DB.Protect(true, 180000))
            {
                Q("#stock_sales_list").DbPageBind("wms.stockout.Sales.packageQuery", qps);
            }
        }
    }
}
