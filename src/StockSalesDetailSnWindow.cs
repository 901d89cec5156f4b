/*
 * Lists the serial numbers of sales stockouts in #goods_sell_list through
 * wms.stockout.Sales.queryStockoutSalesSNDetail. On load, the custom-property label map is built
 * and passed to the list, so the column headers follow those labels. Searching reads the filter
 * bar through getQueryParam. Importing serial numbers from an Excel column adds them as a list
 * filter to the same query.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control {
    /**
     * 销售出库单序列号明细
     * */
    [Window(Title = "出库序列号明细", View = "stock/stock_sales/stock_sales_detail_sn.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class StockSalesDetailSnWindow : BaseWindow<Object> {

        Element stockoutDetailSnList;
        Dictionary<string, string> specCustHeaders;
        public StockSalesDetailSnWindow() {
        }
        protected override void OnLoad() {
            this.stockoutDetailSnList = this.Q("#goods_sell_list");
            this.specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_GOODS_SN, "prop", "#prop", string.Empty, true);
            // The map must not already hold custom_price1 or custom_price2, or Add throws; a
            // missing prop5 or prop6 gives an empty header.
            this.specCustHeaders.Add("custom_price1", this.specCustHeaders.GetValue("prop5", string.Empty));
            this.specCustHeaders.Add("custom_price2", this.specCustHeaders.GetValue("prop6", string.Empty));
            // attach2 links the list to the query along with the header map, but loads no rows
            // until a search runs.
            this.stockoutDetailSnList.Xcall("attach2", "wms.stockout.Sales.queryStockoutSalesSNDetail",this.specCustHeaders);
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            var qp = getQueryParam();
            this.Q("#goods_sell_list").DbPageBind("wms.stockout.Sales.queryStockoutSalesSNDetail", qp);
        }

        [MouseClick("#btn_search_by_sns")]
        void OnClickSearchByTid(Element e) {
            var param = new ExcelColumnImportParams {
                Title = "导入序列号编码",
                ColumnName = "序列号编码",
                MaxCharCount = 39
            };
            // param.ColumnData is read only after the modal closes with IDOK; cancelling leaves
            // the list unchanged.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == Window.IDOK) {
                var qp = getQueryParam();
                // no_list_type tells the query that no_list holds serial-number codes.
                qp["no_list_type"] = "sn_no";
                qp["no_list"] = param.ColumnData;
                this.Q("#goods_sell_list").DbPageBind("wms.stockout.Sales.queryStockoutSalesSNDetail", qp);
            }
        }

        /// <summary>
        /// Both search paths call this, so they build their filters from the same [qp] elements in
        /// .flat_bar.
        /// </summary>
        Dictionary<string, object> getQueryParam() {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");;
            return qp;
        }
    }
}
