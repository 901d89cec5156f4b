/*
 * Queries the serial-number stockout cost detail list in pages. Loading sets the default time
 * range, loads the custom property captions and attaches them, plus two price captions, as list
 * headers. Searches then bind pages from the search bar, either directly or together with a list
 * of numbers imported from a spreadsheet column.
 */
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "序列号出库成本明细", View = "finance/cost/stock_sn_specific.html",
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StockSnSpecificWindow : BaseWindow<object>
    {
        Element goodsSellSnList;

        Dictionary<string, string> specCustHeaders;

        public StockSnSpecificWindow() { }

        protected override void OnLoad()
        {
            // The range runs from the first day of the current month at 00:00:00 to the end of
            // today at 23:59:59. The same values are also stored in defval.
            var now = Session.Now;
            var from = now.ToString("yyyy-MM") + "-01 00:00:00";
            var to = now.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("[qp=ft_from]").SetValue(from).SetAttr("defval", from);
            Q("[qp=ft_to]").SetValue(to).SetAttr("defval", to);

            goodsSellSnList = Q("#goods_sell_list");
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_GOODS_SN, "prop", "#prop");
            // The price headers reuse the captions of prop5 and prop6, or empty text when those
            // are absent. Dictionary.Add requires that custom_price1 and custom_price2 are not
            // already keys.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue<string, string>("prop5", string.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue<string, string>("prop6", string.Empty));

            goodsSellSnList.Xcall("attach2", "finance.SpecificCost.queryStockoutSNDetail", specCustHeaders);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var parms = this.ToQueryParam(".flat_bar", "[qp]");
            //可点击的模糊字段
            if (parms["src_order_type"].ToInteger() == 1)
            {
                Q("#goods_sell_list").SetAttr("fuzzy_fields", "receiver_mobile,buyer_nick,receiver_name,receiver_address");
                Q("#goods_sell_list").SetAttr("reveal_fuzzy", "wms.stockout.Sales.getUnFuzzyInfo");
            }
            else
            {
                Q("#goods_sell_list").RemoveAttr("fuzzy_fields");
                Q("#goods_sell_list").RemoveAttr("reveal_fuzzy");
            }
            Q("#goods_sell_list").DbPageBind("finance.SpecificCost.queryStockoutSNDetail", parms);
        }

        [MouseClick("#btn_search_by_sns,#btn_search_by_tid,#btn_search_by_src_order_no,#btn_search_by_sns_logistics_no")]
        void OnClickSearchByTid(Element e)
        {
            var eId = e.Attr("id");
            var fileName = string.Empty;
            var excelTitle = string.Empty;
            var columnName = string.Empty;
            var maxCharCount = 1000;
            // The clicked button id picks the column to import and the number type sent as
            // no_list_type. Each case allows up to 1000 characters.
            switch (eId)
            {
                case "btn_search_by_sns":
                    fileName = "sn_no";
                    excelTitle = "导入序列号筛选";
                    columnName = "序列号";
                    maxCharCount = 1000;
                    break;
                case "btn_search_by_tid":
                    fileName = "tid";
                    excelTitle = "导入原始单号筛选";
                    columnName = "原始单号";
                    maxCharCount = 1000;
                    break;
                case "btn_search_by_src_order_no":
                    fileName = "src_order_no";
                    excelTitle = "导入业务单号筛选";
                    columnName = "业务单号";
                    maxCharCount = 1000;
                    break;
                case "btn_search_by_sns_logistics_no":
                    fileName = "logistics_no";
                    excelTitle = "导入物流单号筛选";
                    columnName = "物流单号";
                    maxCharCount = 1000;
                    break;
            }

            var excelColumParam = new ExcelColumnImportParams()
            {
                Title = excelTitle,
                ColumnName = columnName,
                MaxCharCount = maxCharCount
            };            
            // The imported column data is added to the current search bar parameters, so both
            // filters apply together. A cancelled import leaves the list unchanged.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, excelColumParam) == IDOK)
            {
                var parms = this.ToQueryParam(".flat_bar", "[qp]");
                parms["no_list_type"] = fileName;
                parms["no_list"] = excelColumParam.ColumnData;
                Q("#goods_sell_list").DbPageBind("finance.SpecificCost.queryStockoutSNDetail", parms);
            }
        }
    }
}
