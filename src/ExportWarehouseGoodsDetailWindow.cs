/*
 * Shows per-warehouse stock detail rows for goods and exports them. OnLoad copies the caller's
 * filter values into the #stock_query fields and loads the custom spec property headers. Both
 * search paths page-bind the same query with those headers, and one of them adds a list of spec
 * numbers imported from Excel.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_query/export_warehouse_goods_details.html", Title = "货品库存明细", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 600)]
    public class ExportWarehouseGoodsDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Header map from LoadCustomPropName, set in OnLoad and passed to every bind, so the
        /// searches rely on OnLoad having run first.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;

        public ExportWarehouseGoodsDetailWindow() { }

        protected override void OnLoad()
        {
            // Each of the nine filter keys falls back to null when the args dictionary does not
            // contain it.
            Q("#stock_query").QP("warehouse_id").Value = args.GetValue("warehouse_id", null);
            Q("#stock_query").QP("spec_no").Value = args.GetValue("spec_no", null);
            Q("#stock_query").QP("goods_no").Value = args.GetValue("goods_no", null);
            Q("#stock_query").QP("class_id").Value = args.GetValue("class_id", null);
            Q("#stock_query").QP("brand_id").Value = args.GetValue("brand_id", null);
            Q("#stock_query").QP("goods_name").Value = args.GetValue("goods_name", null);
            Q("#stock_query").QP("short_name").Value = args.GetValue("short_name", null);
            Q("#stock_query").QP("spec_name").Value = args.GetValue("spec_name", null);
            Q("#stock_query").QP("barcode").Value = args.GetValue("barcode", null);
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop");
            Q("#all_goods_list").Xcall("attach", "wms.StockSpec.exportDetailWithWarehouse");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Takes the current filter fields as query parameters, together with the custom
            // property headers.
            var queryParam = this.ToQueryParam();         
            Q("#all_goods_list").DbPageBind2("wms.StockSpec.exportDetailWithWarehouse", specCustHeaders, queryParam);
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            ExportListView("#all_goods_list",true);
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var param = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
            };
            // Searching happens only when the import dialog returns IDOK. The imported column data
            // is added as spec_nos on top of the current filters.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var queryParam = this.ToQueryParam();
                queryParam.Add("spec_nos", param.ColumnData);
                Q("#all_goods_list").DbPageBind2("wms.StockSpec.exportDetailWithWarehouse", specCustHeaders, queryParam);
            }
        }
    }
}
