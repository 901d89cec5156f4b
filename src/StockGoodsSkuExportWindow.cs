/*
 * Shows an SKU stock export list. OnLoad copies six filter values from the caller's dictionary
 * into #search_info, builds the spec custom header map and attaches #stock_goods_list to the
 * export query. Searching rebinds the list with the .flat_bar filters, and the export button hands
 * the list to ExportListView.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control {
    [Window(View = "stock/stock_query/stock_goods_sku_export.html", Title = "单品库存导出", Width = 1000, Height = 600)]
    public class StockGoodsSkuExportWindow : BaseWindow<Dictionary<string, object>> {

        private Dictionary<string, string> specCustHeaders;

        protected override void OnLoad() {
            // Keys the caller did not pass give null.
            Q("#search_info").QP("warehouse_id").Value = args.GetValue("warehouse_id", null);
            Q("#search_info").QP("spec_no").Value = args.GetValue("spec_no", null);
            Q("#search_info").QP("provider_id").Value = args.GetValue("provider_id", null);
            Q("#search_info").QP("goods_no").Value = args.GetValue("goods_no", null);
            Q("#search_info").QP("brand_id").Value = args.GetValue("brand_id", null);
            Q("#search_info").QP("goods_name").Value = args.GetValue("goods_name", null);
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop", String.Empty, true);
            // Adds the same custom_price1 and custom_price2 labels as the query window; Add throws
            // if either key already exists.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", String.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", String.Empty));
            Q("#stock_goods_list").Xcall("attach2", "wms.StockSpec.exportStockGoodsForSku", specCustHeaders);
        }

        protected override void OnUnload() {
            specCustHeaders = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");
            Q("#stock_goods_list").DbPageBind2("wms.StockSpec.exportStockGoodsForSku", specCustHeaders, queryParam);
        }

        [Click("#btn_export")]
        private void OnClickExport() {
            ExportListView("#stock_goods_list", true);
        }
    }
}
