/*
 * Does for SPU stock what the SKU export window does. It copies five filters from the caller (no
 * spec_no), uses goods custom headers only, and runs the same search and export steps on
 * #stock_goods_spu_list.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "stock/stock_query/stock_goods_spu_export.html", Title = "货品库存导出", Width = 1000, Height = 600)]
    public class StockGoodsSpuExportWindow : BaseWindow<Dictionary<string, object>> {

        private Dictionary<string, string> goodsCustHeaders;

        protected override void OnLoad() {
            Q("#search_info").QP("warehouse_id").Value = args.GetValue("warehouse_id", null);
            Q("#search_info").QP("provider_id").Value = args.GetValue("provider_id", null);
            Q("#search_info").QP("goods_no").Value = args.GetValue("goods_no", null);
            Q("#search_info").QP("brand_id").Value = args.GetValue("brand_id", null);
            Q("#search_info").QP("goods_name").Value = args.GetValue("goods_name", null);
            // No custom price keys are added, unlike the SKU export.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "goods_prop", "#goods_prop", string.Empty, true);
            Q("#stock_goods_spu_list").Xcall("attach2", "wms.StockSpec.exportStockGoodsForSpu", goodsCustHeaders);
        }

        protected override void OnUnload() {
            goodsCustHeaders = null;
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");
            Q("#stock_goods_spu_list").DbPageBind2("wms.StockSpec.exportStockGoodsForSpu", goodsCustHeaders, queryParam);
        }

        [Click("#btn_export")]
        private void OnClickExport() {
            ExportListView("#stock_goods_spu_list", true);
        }
    }
}
