/*
 * Shows salesman performance totals for a time range, either overall or split by date depending on
 * the sales_by_date field. It opens a modal detail window for a double-clicked row. The search
 * stores its toolbar parameters in a field, and the double-click edits that same dictionary into
 * the detail window's arguments, so the detail always follows the last search.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 业务员绩效
    /// </summary>
    [Window(Title ="业务员绩效", View ="statistic/sta_performance/salesman_performance.html", Style = Style.WS_POPUP, Width=960,Height=640)]
    class SalesManPerformWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set only by OnClickSearch. Changes made on double-click stay here until the next search
        /// rebuilds the dictionary.
        /// </summary>
        private Dictionary<string, object> queryParams;

        public SalesManPerformWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            // Both defaults fall on today: check_from at 00:00:00 and check_end at 23:59:59.
            DateTime time = Session.Now;
            String to = time.ToString("yyyy-MM-dd");
            to += " 00:00:00";
            Q("#check_from").SetValue(to,true).SetAttr("defval", to, true);
            String fro = time.ToString("yyyy-MM-dd");
            fro += " 23:59:59";
            Q("#check_end").SetValue(fro, true).SetAttr("defval", fro, true);
            Q("#salesman_perform_list").Xcall("attach", "statistic.SalesmanPerformStatisic.salesmanPerform");

        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Boolean dates = Q("[qp=sales_by_date]").BoolValue;
            queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            using (DB.Protect(true, 180000))
            {
                if (!dates)
                {
                    Q("#salesman_perform_list").DbBind("statistic.SalesmanPerformStatisic.salesmanPerform", this.queryParams);
                }
                else
                {
                    Q("#salesman_perform_list").DbBind("statistic.SalesmanPerformStatisic.salesmanPerformByDate", queryParams);
                }
            }
        }


        /// <summary>
        /// 双击选中行
        /// </summary>
        [DblClickTR("#salesman_perform_list")]
        void QueryPerformDetails()
        {
            // No checked row shows an alert and opens nothing.
            Element elm = Q("#salesman_perform_list>tr:checked");
            if (elm == null)
            {
                Alert("未选中列表！");
                return;
            }
            int salesmanId = elm.GetData("salesman_id",0);
            // Removed first because Dictionary.Add below throws on an existing key, which happens
            // on a second double-click after the same search.
            if (queryParams.ContainsKey("salesman_id"))
            {
                queryParams.Remove("salesman_id");
            }
            object date = queryParams["sales_by_date"];
            // Only the string value 1 matches here. The row's sales_date then becomes both ends of
            // the range, narrowing the detail to that day.
            if (date.Equals("1")) {
                String salesDate = elm.GetData("sales_date",string.Empty);
                queryParams["check_from"] = salesDate;
                queryParams["check_end"] = salesDate;
            }
            queryParams.Add("salesman_id", salesmanId);
            DoModal<SalesManPerformDetailWindow, Dictionary<string, object>>(null, queryParams);

        }

    }
}
