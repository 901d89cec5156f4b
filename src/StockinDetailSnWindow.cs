/*
 * Lists stock-in detail lines with their serial numbers, searched either by the toolbar filters or
 * by an imported list of serial numbers. OnLoad attaches the list to
 * wms.GoodsSN.queryStockinDetailSn with the custom property labels. Both search handlers rebind
 * the list page by page with that same query.
 */
using System.Collections.Generic;
using CommonUtil;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 入库序列号明细
    /// </summary>
    [Window(Title = "入库序列号明细", View = "stock/stock_sn/stockin_detail_sn.html", Style = (Style)0x52000000, Width = 960, Height = 640)]
    class StockinDetailSnWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set in OnLoad and used there to attach the query and its column labels.
        /// </summary>
        Element stockinDetailSnList;

        private Dictionary<string, string> specCustHeaders;

        protected override void OnLoad()
        {
            stockinDetailSnList = Q("#stockin_detail_sn_list");

            //加载自定义属性列
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_GOODS_SN, "prop", "#prop");
            // The price columns take their labels from prop5 and prop6, or empty labels when those
            // are not defined.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop5", string.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop6", string.Empty));

            stockinDetailSnList.Xcall("attach2", "wms.GoodsSN.queryStockinDetailSn", specCustHeaders);
        }
        /// <summary>
        /// 查询按钮
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Filters come from the inputs in the .flat_bar toolbar.
            var filter = this.ToQueryParam(".flat_bar");

            Q("#stockin_detail_sn_list").DbPageBind("wms.GoodsSN.queryStockinDetailSn", filter);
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
                // The imported serial numbers are sent together with the current toolbar filters,
                // and no_list_type marks no_list as serial numbers.
                var filter = this.ToQueryParam(".flat_bar");
                filter["no_list_type"] = "sn_no";
                filter["no_list"] = args.ColumnData;
                Q("#stockin_detail_sn_list").DbPageBind("wms.GoodsSN.queryStockinDetailSn", filter);
            }
        }
    }
}
