/*
 * Lists the detail lines of non-sale stock-outs with their serial numbers, searched either by the
 * toolbar filters or by an imported list of up to 39-character serial numbers. OnLoad attaches the
 * list to wms.GoodsSN.queryStockoutNoSaleDetailSn along with the custom property labels. Both
 * search handlers rebind the list page by page with that query.
 */
using System.Collections.Generic;
using CommonUtil;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 非销售出库序列号明细
    /// </summary>
    [Window(Title = "非销售出库序列号明细", View = "stock/stock_sn/stockout_nosale_detail_sn.html", 
        Style = (Style)0x52000000, Width = 960, Height = 640)]
    class StockoutNoSaleDetailSnWindow : BaseWindow<object>
    {
        /// <summary>
        /// Found in OnLoad and used there to attach the query and its column labels.
        /// </summary>
        Element stockoutNosaleDetailSnList;

        private Dictionary<string, string> specCustHeaders;
        
        protected override void OnLoad()
        {
            stockoutNosaleDetailSnList = Q("#stockout_nosale_detail_sn_list");

            //加载自定义属性列
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_GOODS_SN, "prop", "#prop");
            // The price columns reuse the prop5 and prop6 labels, or empty labels when those are
            // not defined.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop5", string.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop6", string.Empty));

            stockoutNosaleDetailSnList.Xcall("attach2", "wms.GoodsSN.queryStockoutNoSaleDetailSn", specCustHeaders);
        }
        /// <summary>
        /// 查询按钮
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Filters come from the inputs in the .flat_bar toolbar.
            var filter = this.ToQueryParam(".flat_bar");

            Q("#stockout_nosale_detail_sn_list").DbPageBind("wms.GoodsSN.queryStockoutNoSaleDetailSn", filter);
        }

        /// <summary>
        /// 序列号查询按钮
        /// </summary>
        [MouseClick("#btn_search_by_sns")]
        private void OnClickSearchByTid(Element e)
        {
            //根据序列号查询
            ExcelColumnImportParams args = new ExcelColumnImportParams
            {
                Title = "导入序列号编码",
                ColumnName = "序列号编码",
                MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) == IDOK)
            {
                // The imported numbers are added to the toolbar filters, and no_list_type tells
                // the query that no_list holds serial numbers.
                var filter = this.ToQueryParam(".flat_bar");
                filter["no_list_type"] = "sn_no";
                filter["no_list"] = args.ColumnData;
                Q("#stockout_nosale_detail_sn_list").DbPageBind("wms.GoodsSN.queryStockoutNoSaleDetailSn", filter);
            }
        }
    }
}
