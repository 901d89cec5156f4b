/*
 * Shows a paged list of pre-stock-in detail rows, all read through the query
 * "wms.stockin.PreStockin.queryDetail". The list is filled either from the filter bar or from
 * logistics numbers imported from an Excel column. On load, two config flags decide whether the
 * custom-attribute panel is shown and whether that first query runs at once or the list is only
 * attached to the query for later.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/pre_stockin/export_pre_stockin.html", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "退货预入库明细", Width = 1024, Height = 640)]
    class ExportPreStockInWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // When this flag is off (its default is false), the prop panel stays hidden and no
            // custom attribute names are loaded.
            if (DB.Cfg.Get("custom_attr_pre_stockin_open", false))
            {
                Q("#pre_stocin_prop").SetStyleAttr("display", "block");
                ControlUtils.LoadCustomPropName(this, CustomAttrType.PRE_STOCKIN_PROP, "prop", "#prop");
            }
            // With this flag set, the list is only attached to the query, so no rows are fetched
            // until the user searches.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                Q("#stockin_order_detail_list").Xcall("attach", "wms.stockin.PreStockin.queryDetail");
            }
            else
            {
                OnClickSearch();
            }
        }

        [GotFocus("widget[delay_fill]")]
        void OnLoadGoodsProp(Element e)
        {
            // Fills the widget lazily on its first focus, using its integer "src" attribute with
            // the pre-stock-in attribute type.
            e.FillDelay(CustomAttrType.PRE_STOCKIN_PROP, e.AttrInt("src"));
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stockin_order_detail_list").DbPageBind("wms.stockin.PreStockin.queryDetail", param);
        }

        [MouseClick("#btn_search_by_logistics")]
        void OnClickSearchByLogistics(Element e)
        {
            ExcelColumnImportParams ps = new ExcelColumnImportParams()
            {
                Title = "导入物流单号",
                ColumnName = "物流单号",
                MaxRowCount = 3000,
            };
            // Any result other than IDOK leaves the list unchanged; on IDOK the imported values
            // come back in ps.ColumnData.
            int ret = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, ps);
            if (ret != IDOK)
            {
                return;
            }
            // The filter bar is not read here: the query gets an empty parameter dictionary plus
            // the imported column, so this search is by logistics numbers alone.
            Dictionary<string, object> param = new Dictionary<string, object>();
            Q("#stockin_order_detail_list").DbPageBind("wms.stockin.PreStockin.queryDetail", param, ps.ColumnData);
        }
    }
}
