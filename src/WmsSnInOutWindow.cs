/*
 * Child window showing outsourced serial number in/out records, filtered either by the filter bar
 * or by a list of numbers imported from Excel. On load it presets a date range from the previous
 * day to the next day, stores those values as defaults and starts a search shortly afterwards
 * through a timer. The three import buttons share one handler. It maps the clicked button to a
 * number type, collects up to 3000 values through ExcelColumnImportWindow, rejects any value over
 * 40 characters, and binds the same query with only the type and the list.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sn/wms_sn_in_out.html", Title = "委外序列号出入库记录", Style = Style.WS_CHILD, Width = 1024, Height = 768)]
    class WmsSnInOutWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            var now = Session.Now;
            // For a current day D the range runs from D-1 to D+1, both formatted as yyyy-MM-dd.
            var timeTo = now.AddDays(1).ToString("yyyy-MM-dd");
            var timeFrom = now.AddDays(-1).ToString("yyyy-MM-dd");
            // The same value is written to defval as well as set as the field value.
            Q("[qp='time_from']").SetValue(timeFrom, true).SetAttr("defval", timeFrom, true);
            Q("[qp='time_to']").SetValue(timeTo, true).SetAttr("defval", timeTo, true);

            // The first search runs from a 10 ms timer rather than directly inside OnLoad.
            Window.SetTimeout(() =>
            {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects parameters from the [qp] elements within .flat_bar, which include the
            // preset dates.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            using (var protect = DB.Protect(true, 180000))
            {
                Q("#detail_list").DbPageBind("wms.outer.WmsSnInOut.query", qp);
            }
        }

        [MouseClick("#btn_search_by_sn,#btn_search_by_src,#btn_search_by_outer_no")]
        private void OnClickSearchByTid(Element e)
        {
            int type = 0;
            string title = String.Empty;
            var id = e.Attr("id");
            var count = 3000;
            // The button id selects the number type: 1 for SN code, 2 for source order number, 3
            // for external order number. The title is reused for the dialog caption and the column
            // name.
            if (id == "btn_search_by_sn")
            {
                type = 1;
                title = "SN码";
            }
            else if (id == "btn_search_by_src")
            {
                type = 2;
                title = "源单号";
            }
            else if(id == "btn_search_by_outer_no")
            {
                type = 3;
                title = "外部单号";
            }
            var columnParams = new ExcelColumnImportParams();
            columnParams.Title = "导入" + title;
            columnParams.ColumnName = title;
            columnParams.MaxRowCount = count;
            // If the import dialog is cancelled, nothing is queried.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, columnParams) == IDOK)
            {
                foreach(var jInnerColumn in columnParams.ColumnData) 
                { 
                    // One entry over 40 characters aborts the whole import. The alert says the
                    // value is too long and asks the user to check the separator, because values
                    // joined by a wrong separator arrive as one long string.
                    if(jInnerColumn.Length > 40)
                    {
                        Alert(title + "过长，请检查分隔符是否正确。", 
                            false, 
                            Global.Title); 
                        return; 
                    }
                }

                // This query carries only the type and the list, so filter bar conditions such as
                // the date range are not applied.
                var queryParam = new Dictionary<string, object> 
                { 
                    { "import_no_type", type },
                    { "import_no_list", columnParams.ColumnData },
                };
                using (var protect = DB.Protect(true, 180000))
                {
                    Q("#detail_list").DbPageBind("wms.outer.WmsSnInOut.query", queryParam);
                }
            }
            
        }
    }
}
