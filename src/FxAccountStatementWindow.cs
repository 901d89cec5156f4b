/*
 * Window for automatic statement reconciliation against a chosen supplier. A search fills a
 * per-day summary list, totals and highlights abnormal sub-order counts, and loads the matching
 * detail list. Clicking a summary row narrows the detail list to that single day. From the detail
 * list, selected rows can be handled in FxAccountStatementHandleErrWindow, which triggers a fresh
 * search when it returns 1, or their log can be viewed. Statement files for one row or all rows
 * are fetched from the server and opened with the shell. The isFenxiao flag is set in OnLoad and
 * sent with every server call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/statement/fx_account_statement.html", Title = "分销自动对账", Style = Style.WS_DLGFRAME, Width = 1024, Height = 768)]
    public class FxAccountStatementWindow:BaseWindow<object>
    {
        bool isFenxiao;
        protected override void OnLoad()
        {
            FxUtils.loadRoleMask();
            isFenxiao = true;
            // The window refuses to open when bit value 2 of the loaded role mask is clear; the
            // thrown AlertException aborts the load.
            if (isFenxiao && (((FxUtils.roleMask & 2)) == 0))
            {
                throw new AlertException("未开通分销商模块");
            }
            // Defaults the period to midnight seven days ago through midnight today, which passes
            // the 60-day check in OnClickSearch.
            Q("[qp='start_time']").SetValue(DateTime.Now.AddDays(-7).ToString("yyyy-MM-dd") + " 00:00:00");
            Q("[qp='end_time']").SetValue(DateTime.Now.ToString("yyyy-MM-dd") + " 00:00:00");
            // Starts in the state that also follows an empty or error-free search.
            OnDisplayDetailTable(true);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar");
            // The supplier is read from the caption's data, not from the #gx_nick_no input;
            // OnEditGxNickNo copies a typed number into this data.
            object gxNickNo = Q("#gx_nick_name > caption").GetData("provider_nick_no","");
            if (gxNickNo == null || string.IsNullOrEmpty(gxNickNo.ToString()))
            {
                Alert("请选择供销商");
                return;
            }
            queryParam["gx_nick_no"] = gxNickNo;
            if (!queryParam.ContainsKey("start_time") || !queryParam.ContainsKey("end_time"))
            {
                Alert("请选择对账周期");
                return;
            }
            DateTime now = DateTime.Now;
            DateTime start = Convert.ToDateTime(Q("[qp='start_time']").GetValue());
            DateTime end = Convert.ToDateTime(Q("[qp='end_time']").GetValue());
            // TimeSpan.Days truncates toward zero. At 10:00 with the start at midnight 61 days
            // ago, the span is 61 days 10 hours, so the gap is 61 and is rejected; a start at
            // midnight 60 days ago gives 60 and passes. An end time less than a full day ahead
            // gives 0 and passes.
            int startGap = now.Subtract(start).Days;
            int endGap = now.Subtract(end).Days;
            if (startGap > 60 || endGap < 0) 
            {
                Alert("请选择过去60天内的对账日期");
                return;
            }
            queryParam.Add("is_fenxiao", isFenxiao);
            try
            {
                // A failed bind shows the server message and collapses the detail area, so the
                // error count and detail list are left untouched.
                Q("#account_list").DbBind("fenxiao.statement.FxStatement.queryStatementList", queryParam);
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                OnDisplayDetailTable(true);
                return;
            }

            int rowCount = Q("#account_list").RowCount();

            // Stays true only while no row has a positive error count; any abnormal row turns it
            // off and expands the detail area.
            bool bHold = true;
            List<Element> rows = Q("#account_list").Rows().ToList();
            int errNum = 0;
            foreach (Element el in rows)
            {
                // Each row's count is added to the total shown in #cur_err_num and painted red.
                // Rows with 2 and 3 give a total of 5.
                int subDeliveryErrNum = el.Field("sub_delivery_err_num").Value.ToInteger();
                if (subDeliveryErrNum > 0)
                {
                    errNum += subDeliveryErrNum;
                    bHold = false;
                    el.Field("sub_delivery_err_num").SetStyleAttr("color", "red");
                }

            }
            Q("#cur_err_num").SetValue(errNum);
            if (bHold || rowCount < 1)
            {
                OnDisplayDetailTable(true);
            }
            else
            {
                OnDisplayDetailTable(false);
            }

            OnDisplayDate(true, Q("[qp='start_time']").GetValue().ToString(), Q("[qp='end_time']").GetValue().ToString());
            // The detail list is loaded with the same parameters as the summary, whether or not
            // any errors were found.
            OnSearchStatementDetail(queryParam);
        }

        [SelectChanged("#gx_nick_name")]
        void OnEditGxNickName(Element e)
        {
            if (e.GetValue() == null) 
            {
                Q("#gx_nick_no").SetValue(string.Empty);
                return;
            }
            // The selected option's provider number is read from the first child, which
            // OnEditGxNickNo treats as the caption.
            string gxNickNo = e.Child(0).GetData("provider_nick_no", string.Empty); 
            Q("#gx_nick_no").SetValue(gxNickNo);
        }

        /// <summary>
        /// Passing true sets the not_detail and data_lazy_loading attributes. Passing false removes
        /// them and also marks both operation buttons unchecked.
        /// </summary>
        void OnDisplayDetailTable(bool isDisplay)
        {
            if (isDisplay)
            {
                Q("#account_detail_list_area").SetAttr("not_detail",string.Empty);
                Q("#account_list_area").SetAttr("not_detail", string.Empty);
                Q("#account_list").SetAttr("data_lazy_loading",string.Empty);
            }
            else 
            {
                Q("#account_list_area").RemoveAttr("not_detail");
                Q("#account_detail_list_area").RemoveAttr("not_detail");
                Q("#account_list").RemoveAttr("data_lazy_loading");
                Q("#operation, #operation_log").SetAttr("unchecked",string.Empty);
            }
        }
        /// <summary>
        /// 显示查询周期
        /// </summary>
        /// <param name="isDisplay">是否显示查询周期</param>
        void OnDisplayDate(bool isDisplay, string startDate , string endDate)
        {
            // True shows the full search period. False shows only the start value and hides the
            // end value, as used for a single day or a cleared window.
            if (isDisplay)
            {
                Q("#cur_statement_date").SetValue(startDate);
                Q("#cur_statement_end_date").SetValue(endDate);
                Q("#cur_statement_end_date").SetStyleAttr("display", "block");
            }
            else 
            {
                Q("#cur_statement_date").SetValue(startDate);
                Q("#cur_statement_end_date").SetStyleAttr("display", "none");
            }
        }


        void OnSearchStatementDetail(Dictionary<string, object>queryParams)
        {
            Q("#account_detail_list").DbPageBind("fenxiao.statement.FxStatement.queryStatementDetailList", queryParams);
        }

        [EditValueChanged("#gx_nick_no")]
        void OnEditGxNickNo(Element e)
        {
            string gxNickNo = e.GetValue().ToString();
            // Numbers shorter than two characters are ignored, so partial typing does not select
            // an option.
            if (gxNickNo.Length < 2)
            {
                return;
            }
            // The typed number is put into the selector as it stands. When no option has a
            // matching data-provider_nick_no, nothing changes.
            Element gxNameEl = Q(string.Format("#gx_nick_name > popup[type=select] option[data-provider_nick_no='{0}']",gxNickNo));
            if (gxNameEl != null)
            {
                // Checks the option and copies its value, display name and both data fields into
                // the caption. This keeps the caption in the same state as a choice made from the
                // list.
                gxNameEl.SetState(ElementState.STATE_CHECKED);
                Q("#gx_nick_name > caption").SetValue(gxNameEl.GetValue());
                Q("#gx_nick_name > caption").SetHtml(gxNameEl.GetData("provider_nick_name", string.Empty));
                Q("#gx_nick_name > caption").SetData("provider_nick_name", gxNameEl.GetData("provider_nick_name", string.Empty));
                Q("#gx_nick_name > caption").SetData("provider_nick_no", gxNameEl.GetData("provider_nick_no", string.Empty));
            }
        }

        [Htmlayout.ClickTR("#account_list > tr:not(.header)")]
        void OnShowAccountDetailList(Element tr)
        {
            // A null row happens when the handler is called without a click; the checked row is
            // used instead.
            if (tr == null)
                tr = Q("#account_list > tr:checked"); // 手动刷新需要
            if (tr == null)
            {
                Alert("请选择单据");
                return;
            }
            string date = tr.Field("statement_date").StringValue;
            int errNum = tr.Field("sub_delivery_err_num").IntegerValue;
            Dictionary<string, object> queryParams = new Dictionary<string, object>();
            // The detail query covers the whole clicked day, from 00:00:00 to 23:59:59, for the
            // supplier currently in the caption.
            queryParams.Add("start_time", date + " 00:00:00");
            queryParams.Add("end_time", date + " 23:59:59");
            string gxNickNo = Q("#gx_nick_name > caption").GetData("provider_nick_no", string.Empty);
            queryParams.Add("gx_nick_no", gxNickNo);
            queryParams.Add("is_fenxiao", isFenxiao);

            Q("#cur_statement_date").SetValue(date);
            Q("#cur_err_num").SetValue(errNum);
            OnDisplayDate(false, date, string.Empty);
            OnSearchStatementDetail(queryParams);
        }

        [Htmlayout.Click("#operation")]
        void OnClickOperation()
        {
            List<int> ids = Q("#account_detail_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                // Setting the fade attribute to the message displays the tip; nothing opens while
                // no detail row is selected.
                Q("#tips").SetValue("请选择子单");
                Q("#tips").SetAttr("fade","请选择子单");
                return;
            }
            StatementHandleErr e = new StatementHandleErr();
            e.RecIdList = ids;
            e.IsFenxiao = isFenxiao;
            // A result that is not an int counts as 0. Only 1, returned by a successful save,
            // re-runs the search to refresh counts and rows.
            int retVal = DoModal<FxAccountStatementHandleErrWindow, StatementHandleErr>(null, e) as int? ?? 0;
            if (retVal == 1)
            {
                OnClickSearch();
            }
        }

        [Click("#operation_log")]
        void OnClickOperationLog()
        {
            List<int> ids = Q("#account_detail_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Q("#tips").SetValue("请选择子单");
                Q("#tips").SetAttr("fade","请选择子单");
                return;
            }
            // The log dialog takes a single record id, so selecting two or more rows is refused
            // with a tip.
            if (ids.Count > 1)
            {
                Q("#tips_width").SetValue("不支持查看多个异常数据的处理日志，请选择一异常数据");
                Q("#tips_width").SetAttr("fade","不支持查看多个异常数据的处理日志，请选择一条异常数据");
                return;
            }
            StatementHandleLog e = new StatementHandleLog();
            e.RecId = ids[0];
            e.IsFenxiao = isFenxiao;
            DoModal<FxAccountStatementHandleLogWindow, StatementHandleLog>(null, e);
        }
        [Htmlayout.Click("#download_trade_statement")]
        void OnClickStatementUrl(Element e)
        {
            // The link sits three levels below its summary row, whose record id identifies the
            // statement.
            var tr = e.Parent.Parent.Parent;
            int recId = tr.RecId();
            // Type 1 asks for the trade statement file and type 2 for the refund file, as in the
            // refund handler and the batch download. The call returns a path, which is opened with
            // the shell.
            int isRefund = 1;
            string file = DB.Call("fenxiao.statement.FxStatement.statementDownFile", recId,isRefund,isFenxiao).ToString();
            Utils.ShellExec(file);
        }

        [Htmlayout.Click("#download_refund_statement")]
        void OnClickRefundStatementUrl(Element e)
        {
            var tr = e.Parent.Parent.Parent;
            int recId = tr.RecId();
            int isRefund = 2;

            string file = DB.Call("fenxiao.statement.FxStatement.statementDownFile", recId, isRefund,isFenxiao).ToString();
            Utils.ShellExec(file);
        }

        [Htmlayout.Click("#batch_download,#batch_download_refund")]
        void OnBatchDownload(Element el)
        {

            string id = el.Attr("id");
            // The button id picks the type; any other id keeps the default of 1.
            int isRefund = 1;
            switch (id)
            {
                case "batch_download":
                    isRefund = 1;
                    break;
                case "batch_download_refund":
                    isRefund = 2;
                    break;
            }
            List<long> tradeIdList = new List<long>();
            // Collects the ids of every summary row, selected or not.
            ForEach(e => {tradeIdList.Add(e.RecId());}, "#account_list>tr:not(.header)");
            string file = string.Empty;
            Dictionary<string, object> dictParams = new Dictionary<string, object>();
            dictParams.Add("is_fenxiao",isFenxiao);
            object gxNickNo = Q("#gx_nick_name > caption").GetData("provider_nick_no", string.Empty);
            dictParams.Add("gx_nick_no",gxNickNo);
            // Only the refund batch also sends the search period, reduced to dates; for example
            // 2024-01-01 00:00:00 becomes 2024-01-01.
            if (isRefund == 2)
            {
                string startTime = Convert.ToDateTime(Q("[qp='start_time']").GetValue()).ToString("yyyy-MM-dd");
                string endTime = Convert.ToDateTime(Q("[qp='end_time']").GetValue()).ToString("yyyy-MM-dd");
                dictParams.Add("start_time", startTime);
                dictParams.Add("end_time", endTime);
            }
            file = DB.Call("fenxiao.statement.FxStatement.statementBatchDownFile",tradeIdList,isRefund,dictParams).ToString();
            Utils.ShellExec(file);
        }

        [MouseClick("[class=clear_search]")]
        void OnClickClear()
        {
            Q("#account_list").ListViewClear();
            Q("#account_detail_list").ListViewClear();
            Q("#cur_err_num").SetValue("0");
            // Resets the period display to an empty start value and hides the end value, then
            // clears the filter inputs.
            OnDisplayDate(false,string.Empty,string.Empty);
            clearConditions();
        }
    }
}
