/*
 * Shows a popup of goods stock details that is searched as soon as it opens and can be exported.
 * The search collects query values from the filter bar and binds a paged database query into
 * #all_goods_list. The export then reads that same list.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Data.SqlClient;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// 导出货品库存明细
    /// </summary>
    [Window(View = "stock/stock_query/export_stock_details.html", Title = "货品库存明细", Width = 1024, Height = 600, Style = Style.WS_POPUP | Style.WS_THICKFRAME)]
    class ExportStockDetailsWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
           // Running the search on load means the list is filled without a click.
           this.OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The parameters come from the elements matching [qp] inside .flat_bar.
            Dictionary<string, object> dict = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#all_goods_list").DbPageBind("wms.StockSpec.queryExport", dict);
        }
        /// <summary>
        /// 导出
        /// </summary>
        [Click("#btn_export")]
        void OnClickExport()
        {
            // The export reads #all_goods_list, the list the search binds.
            ExportListView("#all_goods_list", true);
        }
    }
}
