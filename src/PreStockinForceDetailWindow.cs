/*
 * Shows pre-stockin detail rows for forced linking of sales returns. They are found by toolbar
 * filters or by imported lists of original or refund numbers. OnLoad presets the created-date
 * range and runs a plain search. The two import buttons open ExcelColumnImportWindow, and on OK
 * they pass the imported column as the third or fourth DbPageBind argument, leaving the other
 * null.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "销退预入库强制关联明细", View = "stock/stock_in/pre_stockin/pre_stockin_force_detail.html", Style = Style.WS_POPUP, Width = 960, Height = 640)]
    class PreStockinForceDetailWindow : BaseWindow<object>
    {
       
        protected override void OnLoad()
        {

            DateTime today = Session.Now;
            // If now is day D, the range runs from D minus 32 days at 00:00:00 to D at 23:59:59;
            // defval receives the same values.
            string toDay = today.AddDays(-32).ToString("yyyy-MM-dd") + " 00:00:00";
            string toTommorow = today.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#created_from").SetValue(toDay).SetAttr("defval", toDay);
            Q("#created_to").SetValue(toTommorow).SetAttr("defval", toTommorow);
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#pre_stockin_detail_list").DbPageBind("wms.stockin.PreStockin.getStockinDetail", queryParams, null, null);
        }

        [MouseClick("#btn_search_by_tidlist")]
        void OnClickSearchByTidList()
        {
            // The import is capped at 3000 rows of at most 39 characters each.
            var args = new ExcelColumnImportParams { Title = "导入原始单号", ColumnName = "原始单号",MaxCharCount = 39, MaxRowCount=3000 };
            // Cancelling returns before any query, so the current list is left as it is.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) != IDOK)
            {
                return;
            }
            // Toolbar filters are read again after the import, so both the filters and the
            // imported numbers are sent.
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#pre_stockin_detail_list").DbPageBind("wms.stockin.PreStockin.getStockinDetail", queryParams, args.ColumnData, null);
        }

        [MouseClick("#btn_search_by_refundno")]
        void OnClickSearchByRefundNo()
        {
            var args = new ExcelColumnImportParams { Title = "导入退换单号", ColumnName = "退换单号",MaxCharCount = 39, MaxRowCount = 3000 };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) != IDOK)
            {
                return;
            }
            var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // Refund numbers go in the fourth argument, with the third null, the reverse of the
            // original-number search.
            Q("#pre_stockin_detail_list").DbPageBind("wms.stockin.PreStockin.getStockinDetail", queryParams, null, args.ColumnData);
        }
    }
}
