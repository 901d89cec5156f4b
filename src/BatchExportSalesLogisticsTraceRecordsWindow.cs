/*
 * Searches logistics trace records, with their details, for the export list. Loading attaches the
 * list to the query and fills the consign time range with defaults. Searching binds with the
 * filter bar's [qp] fields. A second search path adds logistics numbers imported from a
 * spreadsheet column.
 */
namespace LorreZo.Control {
    using System.Collections.Generic;
    using fastJSON;
    using Htmlayout;
    using LorreZo.Model;
    using CommonUtil;
    using JSON = fastJSON.JSON;
    using LorreZo.Service;

    [Window(Title = "批量导出物流追踪数据", View = "statistic/sta_send/export_sales_logistics_trace_records.html", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 1124, Height = 700)]
    // 批量导出物流追踪数据
    public class BatchExportSalesLogisticsTraceRecordsWindow : BaseWindow<object> {

        protected override void OnLoad()
        {
            // Attach binds the list to the same query that both search handlers later run through
            // DbPageBind.
            Q("#sales_logistics_trace_list").Xcall("attach", "statistic.GoodsSendStatistic.querySalesLogisticsTraceAndDetail");

            // The default range is today and the six days before it, seven calendar days in all,
            // running from 00:00:00 on the first day to 23:59:59 today.
            string from_time = LorreZo.Service.Session.Now.AddDays(-6).ToString("yyyy-MM-dd") + " 00:00:00";
            string to_time = LorreZo.Service.Session.Now.ToString("yyyy-MM-dd") + " 23:59:59";
            // Setting defval as well as the value keeps the default range recorded on the field
            // after it is filled.
            Q("[qp=consign_from]").SetValue(from_time).SetAttr("defval", from_time);
            Q("[qp=consign_to]").SetValue(to_time).SetAttr("defval", to_time);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            // Protect wraps only the page bind, with 180 * 1000 = 180000 as its second argument,
            // and the using block disposes it even if the bind throws.
            using (LorreZo.Model.DB.Protect(true, 180 * 1000))
            {
                Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.querySalesLogisticsTraceAndDetail", param);
            }
        }

        [MouseClick("#btn_search_by_logistics")]
        private void OnClickSearchByLogistics()
        {
            // The import dialog takes one column named 物流单号, with at most 1000 rows and 39
            // characters per cell.
            ExcelColumnImportParams excelParam = new ExcelColumnImportParams()
            {
                Title = "导入物流单号",
                ColumnName = "物流单号",
                MaxCharCount = 39,
                MaxRowCount = 1000,
            };

            // The filter is read before the dialog opens. On cancel it is discarded and no search
            // runs.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, excelParam) == IDOK)
            {
                // The imported numbers go to the server as one JSON string under logistics_list,
                // next to the ordinary filter fields.
                param.Add("logistics_list", JSON.ToJSON(excelParam.ColumnData));
                Q("#sales_logistics_trace_list").DbPageBind("statistic.GoodsSendStatistic.querySalesLogisticsTraceAndDetail", param);
            }
        }
    }
}
