/*
 * Shows stock-in detail rows in a paged list, searched either by the filter bar or by a column of
 * stock-in or logistics numbers imported through a modal dialog. On load it sets a default time
 * range, loads the custom spec property headers, and runs a first search. The order-type and
 * reason selectors are kept consistent by a pair of change handlers.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "入库明细", View = "stock/stock_in/stock_in_detail.html", Style = Style.WS_DLGFRAME, Width = 960, Height = 640)]
    public class StockInDetailWindow : BaseWindow<Object>
    {
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// -100 is the reason value that means no reason is selected; both selector handlers
        /// compare against it.
        /// </summary>
        private int OPEN_REASON_TYPE_NONE = -100;
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            // The default range begins at midnight 32 days before the session's current time and
            // ends at 23:59:59 today. The same strings go into the "defval" attribute.
            String begin = now.AddDays(-32).ToString("yyyy-MM-dd") + " 00:00:00";
            String end = now.ToString("yyyy-MM-dd") + " 23:59:59";
            this.Q("#check_from").SetValue(begin, true).SetAttr("defval", begin, true);
            this.Q("#check_to").SetValue(end, true).SetAttr("defval", end, true);
            // The headers have to be loaded before OnClickSearch, because the search passes them
            // to DbPageBind2.
            this.specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop", String.Empty, true);
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        [SelectChanged("#src_order_type")]
        void OnSelectChangedOrderType() {
            Element el = this.Q("#src_order_type");
            if (el != null) {
                if (!(20).Equals(el.GetValue())) {
                    this.Q("#reason_id").SetValue(OPEN_REASON_TYPE_NONE, true);
                }
            }
        }

        [MouseClick("#btn_search_by_logistics,#btn_search_by_stockin_no")]
        void OnClickSearchByLogistics(Element e) {
            string buttonId = e.Attr("id");
            int maxRowCount = 3000;
            String title = String.Empty;
            String columnName = String.Empty;
            if (buttonId == "btn_search_by_stockin_no") {
                title = "导入入库单号";
                columnName = "入库单号";
            } else if (buttonId == "btn_search_by_logistics") {
                title = "导入物流单号";
                columnName = "物流单号";
            }
            ExcelColumnImportParams excelParams = new ExcelColumnImportParams() { Title = title, ColumnName = columnName, MaxRowCount = maxRowCount };
            int ret = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, excelParams);

            // A result of 1 means the dialog was confirmed. The query contains only the imported
            // numbers, not the filter bar, and uses DbPageBind, so no custom spec headers are
            // passed.
            if (ret == 1) {
                Dictionary<string, object> queryParam = new Dictionary<String, Object>();
                if (buttonId == "btn_search_by_stockin_no") {
                    queryParam.Add("stockin_no_list", excelParams.ColumnData);
                } else if (buttonId == "btn_search_by_logistics") {
                    queryParam.Add("logistics_no_list", excelParams.ColumnData);
                }
                this.Q("#stock_in_collect_list").DbPageBind("wms.stockin.Base.getStockinDetail", queryParam);
            }
        }

        [SelectChanged("#reason_id")]
        void OnSelectChangedOtherStockReason() {
            Element el = this.Q("#reason_id");
            if (el != null && el.GetValue() != null && !el.GetValue().Equals(OPEN_REASON_TYPE_NONE)) {
                this.Q("#src_order_type").SetValue(20, true);
            }
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<String, Object> all = this.ToQueryParam(".flat_bar");
            this.Q("#stock_in_collect_list").DbPageBind2("wms.stockin.Base.getStockinDetail", this.specCustHeaders, all);
        }
    }
}
