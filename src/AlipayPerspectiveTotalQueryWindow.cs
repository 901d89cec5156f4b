/*
 * Popup query window for a summary list fed by the server query
 * finance.AlipayPerspectiveQuery.queryTotal. On load it sets a default date range of the last
 * seven days and attaches the list to that query. Search rebinds the list with parameters gathered
 * from the filter bar. A parent-item dropdown drives a dependent child-item dropdown. The export
 * hook builds a default file name from the list's current query parameters, and the refresh button
 * asks the server to rebuild the summary for the chosen dates.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;

/*@
<view src="finance/payment/alipay_perspective_total_query.html">
<title>数据透视汇总账</title>
<style>window[frame="popup"] { min-width:540px; min-height:320px; }</style>
@*/
namespace LorreZo.Control
{
    /// <summary>
    /// Ties the class to its HTML view and gives a default size of 540x320, the same minimum the
    /// view block above sets.
    /// </summary>
    [Window(View = "finance/payment/alipay_perspective_total_query.html", Title = "数据透视汇总账", Style = (Style)0x52010000, Width = 540, Height = 320)]
    class AlipayPerspectiveTotalQueryWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // The dates come from the session clock, not the local machine clock; the start is
            // seven days before now, and both are formatted as yyyy-MM-dd.
            DateTime now = Service.Session.Now;
            string startDate = now.AddDays(-7).ToString("yyyy-MM-dd");
            string endDate = now.ToString("yyyy-MM-dd");
            // The same date goes into both the field value and its defval attribute.
            this.QP("start_date").SetValue(startDate, true).SetAttr("defval", startDate, true);
            this.QP("end_date").SetValue(endDate, true).SetAttr("defval", endDate, true);
            // Attaching the list to the query lets it later report its current parameters through
            // Xcall("qps"), which the export hook depends on.
            this.Q("#total_list").Xcall("attach", "finance.AlipayPerspectiveQuery.queryTotal");
        }

        protected override void OnUnload()
        {
            if (this.errorWin != null) this.errorWin.EndDialog(1);
        }

        protected override object OnScriptCall(string name, object[] ps, ref bool handled)
        {
            #region 导出
            // Script hook for export; any other name returns null and leaves handled unchanged.
            if (name == "GetExportDefaultFileName")
            { 
                //获取当前查询条件
                IDictionary<string, object> qps = (IDictionary<string, object>)this.Q("#total_list").Xcall("qps");
                // If the list has no query parameters yet, no default name is offered.
                if (qps == null) return null;
                string startDate = (string)qps.GetValue<string, object>("start_date", String.Empty);
                string endDate = (string)qps.GetValue<string, object>("end_date", String.Empty);
                string file_name = "支付宝透视 ";
                // With start S and end E the name becomes prefix+S+"至"+E; if E equals S only S is
                // added, and with both empty the bare prefix is used.
                if (startDate != string.Empty) file_name += startDate;
                if (endDate != string.Empty && endDate != startDate) file_name += "至" + endDate;
                handled = true;
                return file_name;
            }
            #endregion
            return null;
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Every [qp] element inside .flat_bar contributes a query parameter.
            var qps = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
            this.Q("#total_list").DbPageBind("finance.AlipayPerspectiveQuery.queryTotal", qps);
        }
        [SelectChanged("#match_parent_item")]
        void OnChgMainItem()
        {
            int parent_id = this.QP("match_parent_id").IntegerValue;
            // Parent 0 means no parent: every child option except value 0 is destroyed and the
            // child resets to 0; otherwise the child options are rebound for that parent.
            if (parent_id == 0)
            {
                this.Q("#match_item").A(":root option:not([value='0'])").ForEach(o => o.Destroy(true));
                this.Q("#match_item").SetValue(0, true);

            }
            else
            {
                this.Q("#match_item").Xcall("bind_select", "finance.AlipayMatchRule.getItemsAdapter", parent_id);
            }
        }
        [Click("#btn_refresh_summary")]
        void RefreshPerspectiveSummary()
        {
            string startDate = this.QP("start_date").StringValue;
            string endDate = this.QP("end_date").StringValue;
            // The string "0000-00-00" is treated as an unset date, and either bound unset stops
            // the refresh.
            if ("0000-00-00" == startDate || "0000-00-00" == endDate)
            {
                Alert("请在搜索条件中选择需刷新的时间范围!");
                return;
            }
            // The call's return value is not used; the user is only told the task was submitted
            // and to check later.
            DB.Call("finance.AlipayPerspectiveQuery.refreshPerspectiveSummary", startDate, endDate);
            Alert("刷新数据透视汇总账任务已提交，请稍后查看");
        }

    }
}
