/*
 * Shows a performance list for all job types, either as one plain list or as a list grouped by
 * date. The search handler counts the comma-separated job types chosen in the perform_type input.
 * When that count is not exactly one and the date range is longer than 7 days, or a date is
 * missing, the on-screen query is replaced by an export. The export is set up in
 * AllPerformanceImportWindow, whose choices come back through an AllPerformanceImportParam. Any
 * failure of the on-screen query also offers the same export. After every on-screen bind,
 * changeZero fills blank cells and hides the columns of job types that were not chosen.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "全绩效列表", View = "statistic/sta_performance/all_performance.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
    class AllPerformListWindow : BaseWindow<dynamic>
    {
        protected override void OnLoad()
        {
            DateTime now = Session.Now;
            String defDate = now.ToString("yyyy-MM-dd");
            Q("#date_from").SetValue(defDate).SetAttr("defval", defDate);
            Q("#date_to").SetValue(defDate).SetAttr("defval", defDate);
            // The plain list is attached to its query before the first search. The body type
            // attribute starts at 0, and later searches switch it between 0 for the plain list and
            // 1 for the by-date list.
            Q("#all_perform_list").Xcall("attach", "statistic.PerformStatistic.allPerform");
            changeZero("#all_perform_list");
            Q("body").SetAttr("type", 0);
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            // The button tooltip is refreshed here so that it matches the inputs the search is
            // about to use.
            OnSelectType();
            String expType = Q("[qp=perform_type]").StringValue;
            String[] expTypes = expType.Split(',');
            // Splitting an empty string still gives one empty element, so the empty case is forced
            // to 0. For example, "" gives 0, "3" gives 1 and "3,5" gives 2.
            int len = String.IsNullOrEmpty(expType) ? 0 : expTypes.Length;
            var groupByDate = this.Q("#group_by_date").BoolValue;
            Dictionary<String, Object> p = this.ToQueryParam(".flat_bar", "[qp]");
            // The 7-day limit applies only when the count of job types is not exactly one, meaning
            // none were chosen or several were.
            if (len != 1)
            {
                DateTime? startDate = this.Q("#date_from").DateValue;    // 开始日期
                DateTime? endDate = Q("#date_to").DateValue; //结束日期
                // The range is too long when the start date plus 7 days falls before the end date.
                // A start and end 7 days apart still pass, while 8 days apart fail. A missing date
                // on either side also counts as too long.
                if (!startDate.HasValue || !endDate.HasValue || startDate.Value.AddDays(7).CompareTo(endDate.Value) < 0)
                {
                    if (!this.Confirm("选择多个工种时，查询时间不能超过7天，是否导出？", "商务管理系统"))
                    {
                        return;
                    }
                    AllPerformanceImportParam export = new AllPerformanceImportParam();
                    if (DoModal<AllPerformanceImportWindow, AllPerformanceImportParam>(null, export) == IDOK)
                    {
                        // The dialog's dates, job types and grouping replace the window's own
                        // values. The list that gets bound is still chosen by this window's
                        // group_by_date checkbox, not by the dialog's choice.
                        p.Add("is_import", 1);
                        p["date_from"] = export.dateFrom;
                        p["date_end"] = export.dateEnd;
                        p["perform_type"] = export.performType;
                        p["group_by_date"] = export.groupByDate;
                        if (!groupByDate)
                        {
                            this.Q("#all_perform_list").DbPageBind("statistic.PerformStatistic.allPerform", p);
                            // is_import is present only for this one bind call. It is removed
                            // before ExportListView, so the same map can be used later without the
                            // flag.
                            p.Remove("is_import");
                            this.ExportListView("#all_perform_list", false);
                        }
                        else
                        {
                            this.Q("#all_perform_list_date").DbPageBind("statistic.PerformStatistic.allPerformByDate", p);
                            p.Remove("is_import");
                            this.ExportListView("#all_perform_list_date", false);
                        }
                    }
                    return;
                }
            }
            // The on-screen query runs when one job type is chosen or the range is within 7 days.
            // Any exception it throws leads into the export path below.
            try
            {
                if (!groupByDate)
                {
                    this.Q("body").SetAttr("type", 0);
                    this.Q("#all_perform_list").DbPageBind("statistic.PerformStatistic.allPerform", p);
                    changeZero("#all_perform_list");
                }
                else
                {
                    this.Q("body").SetAttr("type", 1);
                    this.Q("#all_perform_list_date").DbPageBind("statistic.PerformStatistic.allPerformByDate", p);
                    changeZero("#all_perform_list_date");
                }
            }
            catch (Exception ex)
            {
                // An exception carrying exactly this message (an export task already exists) only
                // alerts the user. No further export is offered.
                if ("存在导出任务，请稍后查询".Equals(ex.Message))
                {
                    Alert(ex.Message, false, "商务管理系统");
                    return;
                }
                // Any other failure is treated as a result too large to show, and the user may
                // export instead. The steps that follow mirror the export branch above.
                if (!this.Confirm("查询数据量过大，是否导出？", "商务管理系统"))
                {
                    return;
                }
                AllPerformanceImportParam export = new AllPerformanceImportParam();
                if (DoModal<AllPerformanceImportWindow, AllPerformanceImportParam>(null, export) == IDOK)
                {
                    p.Add("is_import", 1);
                    p["date_from"] = export.dateFrom;
                    p["date_end"] = export.dateEnd;
                    p["perform_type"] = export.performType;
                    p["group_by_date"] = export.groupByDate;
                    if (!groupByDate)
                    {
                        this.Q("#all_perform_list").DbPageBind("statistic.PerformStatistic.allPerform", p);
                        p.Remove("is_import");
                        this.ExportListView("#all_perform_list", false);
                    }
                    else
                    {
                        this.Q("#all_perform_list_date").DbPageBind("statistic.PerformStatistic.allPerformByDate", p);
                        p.Remove("is_import");
                        this.ExportListView("#all_perform_list_date", false);
                    }
                }
            }
        }

        /// <summary>
        /// Post-processes a bound list given by its selector. Empty field cells show "-". Header
        /// cells are widened to fit their text. Columns whose hf prefix maps to a job type that was
        /// not chosen are marked not_show in the header, in the filter row and in every data cell.
        /// </summary>
        private void changeZero(string selector)
        {
            List<Htmlayout.Element> tdValues = this.A(selector + ">tr>td[field]");
            foreach (Htmlayout.Element td in tdValues)
            {
                if (String.IsNullOrEmpty(td.StringValue))
                {
                    td.SetValue("-", false);
                }
            }
            String expType = Q("[qp=perform_type]").StringValue;
            String[] expTypes = expType.Split(',');
            int len = String.IsNullOrEmpty(expType) ? 0 : expTypes.Length;
            
            // The position of a prefix in this array gives its job-type code, after the shift
            // applied below. The array has 17 prefixes.
            String[] hfs = new String[] { "sales_", "checker_", "sorter_", "printer_", "examiner_", "picker_", "pickerpickorder_", "package_", "consigner_", "fchecker_", "replacer_", "supplyer_", "shelve_", "stockin_", "inspector_", "packing_", "weigher_" };
            List<Htmlayout.Element> fields = this.A(selector + ">tr.header>td[hf]");
            // Earlier hiding is cleared first, so a new set of chosen job types starts with every
            // column visible.
            this.A(selector + " td").ForEach(e =>
                {
                    e.RemoveAttr("not_show");
                });
            foreach (Htmlayout.Element headerTd in fields)
            {
                String hf = headerTd.Attr("hf");
                // Header cells with no hf, or with an hf that has no underscore, have no prefix to
                // map and are left alone.
                if (String.IsNullOrEmpty(hf) || hf.IndexOf("_")<0)
                {
                    continue;
                }
                string width = headerTd.StyleAttr("width");
                string text = headerTd.GetText();
                // The minimum width is 11 px per character of header text. For example, "120px"
                // with a 12-character caption is below 132, so the width becomes "132px".
                // max-intrinsic widths are never changed.
                if (!width.Equals("max-intrinsic") && (width.Substring(0, width.IndexOf("px")).ToInteger() < text.Length * 11))
                {
                    headerTd.SetStyleAttr("width", text.Length * 11 + "px");
                }
                // The prefix keeps its trailing underscore, because the hfs entries are written
                // that way. For example, "picker_count" gives "picker_".
                String prefix = hf.Substring(0, hf.IndexOf("_") + 1);
                var index = Array.IndexOf(hfs, prefix);
                if (index == -1)
                {
                    continue;
                }
                // No columns are hidden when no job type is chosen or when 15 are. Widening has
                // already been done at this point.
                if (len == 0 || len==15)
                {
                    continue;
                }
                // Positions above 5 are moved down by one, so "picker_" at 5 and
                // "pickerpickorder_" at 6 both map to code 5. Likewise "consigner_" at 8 maps to
                // 7.
                index = index > 5 ? index - 1 : index;
                var sInd = Array.IndexOf(expTypes, index.ToString());
                // The code is compared as a string with the split perform_type values. A column
                // stays visible only when its code text appears among them.
                if (sInd < 0)
                {
                    headerTd.SetAttr("not_show", String.Empty, false);
                    Q(String.Format("{0}>tr.lv_filter>td[hf={1}]", selector, hf)).SetAttr("not_show", string.Empty, false);
                    this.A(String.Format("{0} td[field={1}]", selector, hf)).ForEach(e =>
                        {
                            e.SetAttr("not_show", String.Empty, false);
                        });
                }
            }
            // Redraws the body so that the new not_show marks and widths take effect.
            this.Q("body").Update(true);
        }
        
        //设置查询按钮提示
        [Htmlayout.SelectChanged("[qp]")]
        [Htmlayout.LostFocus("[qp]")]
        void OnSelectType()
        {
            String expType = Q("[qp=perform_type]").StringValue;
            String[] expTypes = expType.Split(',');
            int len = String.IsNullOrEmpty(expType) ? 0 : expTypes.Length;
            // Applies the same rule as the search handler, so the tooltip warns about the 7-day
            // limit before the user clicks search.
            if (len != 1)
            {
                DateTime? startDate = this.Q("#date_from").DateValue;    // 开始日期
                DateTime? endDate = Q("#date_to").DateValue; //结束日期
                if (!startDate.HasValue || !endDate.HasValue || startDate.Value.AddDays(7).CompareTo(endDate.Value) < 0)
                {
                    Q("#btn_search").SetAttr("title", "选择多个工种时，查询时间不能超过7天");
                }
                else
                {
                    Q("#btn_search").RemoveAttr("title");
                }
            }
            else
            {
                Q("#btn_search").RemoveAttr("title");
            }
        }
        
    }

    /// <summary>
    /// Carries the export dialog's choices back to AllPerformListWindow, where they overwrite the
    /// query parameters.
    /// </summary>
    class AllPerformanceImportParam
    {
        public String dateFrom;
        public String dateEnd;
        public String performType;
        public Boolean groupByDate;
    }

    [Window(View = "statistic/sta_performance/all_performance_import.html", Title = "查询导出", Style = Style.WS_DLGFRAME, Width = 455, Height = 225)]
    class AllPerformanceImportWindow : BaseWindow<AllPerformanceImportParam>
    {
        /// <summary>
        /// The export dialog defaults to a range from 7 days before the session date up to the
        /// session date, which fits the 7-day limit of the list window.
        /// </summary>
        protected override void OnLoad()
        {
            DateTime curDate = Session.Now;
            String beginDate = curDate.AddDays(-7).ToString("yyyy-MM-dd");
            this.Q("#start_date").SetValue(beginDate).SetAttr("defval", beginDate);
            String endDate = curDate.ToString("yyyy-MM-dd");
            this.Q("#end_date").SetValue(endDate).SetAttr("defval", endDate); ;
        }

        [Htmlayout.Click("#btn_ok")]
        void importData()
        {
            Boolean groupByDate = this.Q("#group_by_date").BoolValue;
            args.groupByDate = groupByDate;
            Dictionary<String, object> p = this.ToQueryParam(".space", "[qp]");
            args.dateFrom = p.GetValue("date_from", String.Empty).ToString();
            args.dateEnd = p.GetValue("date_end", String.Empty).ToString();
            // perform_type is checked for null before ToString, so performType ends up as an empty
            // string rather than null.
            if (p.GetValue("perform_type", String.Empty) != null)
            {
                args.performType = p.GetValue("perform_type", String.Empty).ToString();
            }
            else
            {
                args.performType = String.Empty;
            }
            // Closes with result 1. The caller goes on to export only when the dialog result
            // equals IDOK.
            EndDialog(1);
        }
    }
}
