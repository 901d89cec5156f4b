/*
 * Shows the per-item results of one after-sale import task in a failed tab and a succeeded tab,
 * with a counter for each. OnLoad copies the record id and import number from the params into
 * fields that every later query uses, fills the counters, then binds the open tab. Retry actions
 * call the re-import procedure and then rebind the fail list, while refresh pulls new results and
 * rebinds both lists and the counters. Whenever the fail list is rebound or paged,
 * OnReloadSolution rewrites its solution cells as HTML.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/refund/refund_record_detail_result.html", Title = "供销售后导入任务明细", Style = Style.WS_VISIBLE, Width = 1200, Height = 800)]
    class GxRefundRecordDetailWindow : BaseWindow<RecordDetailParams>
    {
        string importNo = string.Empty;
        int recordId;
        protected override void OnLoad()
        {
            this.recordId = args.RecordId;
            this.importNo = args.ImportNo;
            this.refreshCountInfo();
            this.OnSwitchBottomTabs();
        }
        
        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // BindTab hands the tab name and element to OnBindTab along with recordId; the same
            // binding also runs on the #bottom_tabs Expanded event.
            this.BindTab("#bottom_tabs", this.OnBindTab, recordId);
        }
        private void OnBindTab(string name, Element el, int recordId)
        {
            OnBindTabImpl(name, el, recordId);
        }
        protected void OnBindTabImpl(string name, Element el, int recordId)
        {
            switch (name)
            {
                case "fail_result":// 导入失败的结果
                    el.Q("#fail_result_list").DbPageBind("fenxiao.refund.GxRefundRecord.queryRecordFailDetail", recordId);
                    // After binding, each data row's solution text is set back as HTML so markup
                    // stored in it renders; empty cells are left untouched.
                    this.A("#fail_result_list > tr:not(.header)").ForEach(o =>
                    {
                        var text = o.Field("solution").GetText();
                        if (!string.IsNullOrEmpty(text))
                            o.Field("solution").SetHtml(text);
                    });
                    break;
                case "success_result"://导入成功的结果
                    el.Q("#success_result_list").DbPageBind("fenxiao.refund.GxRefundRecord.queryRecordSuccessDetail", recordId);
                    break;
            }
        }

        protected void refreshCountInfo()
        {
            // Expects a dictionary holding success_refund_count and fail_refund_count, and writes
            // each count into every element with the matching class.
            var countInfo = (IDictionary)DB.Call("fenxiao.refund.GxRefundRecord.queryCountInfo", recordId);
            var successCount = countInfo["success_refund_count"].ToInteger();
            var failCount = countInfo["fail_refund_count"].ToInteger();
            this.A(".success_count").ForEach(el => { el.Clear(); el.SetText(successCount); });
            this.A(".fail_count").ForEach(el => { el.Clear(); el.SetText(failCount); });
        }

        //刷新导入成功/失败结果
        [Click("#btn_refresh_success_result_detail,#btn_refresh_fail_result_detail")]
        void OnRefreshResultDetail()
        {
            // Asks the server for the latest import result first, so the counters and both lists
            // reloaded below reflect it.
            DB.Call("fenxiao.refund.GxRefundRecord.queryImportRefundResult", recordId, importNo);
            Alert("刷新成功");
            this.refreshCountInfo();
            this.OnRefreshFail();
            this.OnRefreshSuccess();
        }

        //重新导入失败的项
        [Click("#again_import_operate")]
        private void OnImportAgainOperate(Element e)
        {
            // The retry button sits three levels below its row, so the row is found by climbing
            // three parents.
            var row = e.Parent.Parent.Parent;
            if (row == null)
            {
                Alert("请选择记录");
                return;
            }
            // A record id of zero or less is treated as no real row.
            if (row.RecId() <= 0) {
                Alert("请选择记录");
                return;
            }
            
            if (!Confirm("确定导入失败结果中所有可重试导入的数据吗？")) return;
            // Retries only this one row with importAll false, then marks that row's solution cell
            // locally until the next bind replaces it.
            IList detailIdList = new List<int>();
            detailIdList.Add(row.RecId());
            DB.Call("fenxiao.refund.GxRefundRecord.importGxRefundAgain", recordId, importNo, detailIdList, false);
            this.A("#fail_result_list > tr:not(.header)").ForEach(o =>
            {
                if (detailIdList.Contains(o.RecId()))
                {
                    o.Field("solution").Clear(); o.Field("solution").SetText("已重试导入，请刷新结果");
                }
            });
            Alert("重新导入完成");
            this.OnRefreshFail();
        }

        [Click("#btn_import_again,#btn_all_import_again")]
        private void OnImportAgain(Element e)
        {
            // The clicked button decides the mode: btn_import_again sends the checked row ids, and
            // btn_all_import_again sends an empty list with importAll true.
            var id = e.Attr("id");
            bool importAll = false;
            IList detailIdList = new List<int>();
            switch (id)
            {
                case "btn_import_again":
                    detailIdList = Q("#fail_result_list").SelectedRowsId(false);
                    break;
                case "btn_all_import_again":
                    importAll = true;//导入所有
                    break;
            }
            // In selection mode, no checked rows stops here before the confirm. All mode skips
            // this check because its list is empty by design.
            if (!importAll && detailIdList.Count <= 0)
            {
                Alert("请选择记录");
                return;
            }
            if (!Confirm("确定导入失败结果中所有可重试导入的数据吗？")) return;
            DB.Call("fenxiao.refund.GxRefundRecord.importGxRefundAgain", recordId, importNo, detailIdList, importAll);
            // In all mode every visible fail row is marked; otherwise only rows whose id is in the
            // sent list.
            if (importAll)
            {
                this.A("#fail_result_list > tr:not(.header)").ForEach(o =>
                    {
                        o.Field("solution").Clear(); o.Field("solution").SetText("已重试导入，请刷新结果");
                    });
            }
            else
            {
                this.A("#fail_result_list > tr:not(.header)").ForEach(o =>
                {
                    if (detailIdList.Contains(o.RecId()))
                    {
                        o.Field("solution").Clear(); o.Field("solution").SetText("已重试导入，请刷新结果");
                    }
                });
            }
            Alert("重新导入完成");
            this.OnRefreshFail();
        }

        [MouseDown(".edit_with_btn")]
        void OnMessageDetail(Element e)
        {
            // Reads the row's message field and shows it in a read-only expand window.
            var row = e.Parent;
            if (row == null) return;
            var text = row.Field("message").GetValue().ToString();
            var displayParams = new ExpandEditDisplayParams()
            { Readonly = true, Text = text };
            this.DoModal<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, displayParams);            
        }

        [Click("#btn_next_page2")]
        void OnClickNextPage()
        {
            // Page numbers are read before the pager moves. Cells are rewritten only when a move
            // is possible; on page 3 of 3, for example, next leaves the page as it is and no
            // rewrite runs.
            var pageInfo = getPageInfo();
            this.Q("#fail_result_list").Xcall("next_page");

            if (pageInfo.pageNo < pageInfo.totalPage)
                this.OnReloadSolution();
        }
        [Click("#btn_first_page2")]
        void OnClickFirstPage()
        {
            var pageInfo = getPageInfo();
            this.Q("#fail_result_list").Xcall("first_page");

            if (pageInfo.pageNo > 1)
                this.OnReloadSolution();
        }
        [Click("#btn_last_page2")]
        void OnClickLastPage()
        {
            // Last page has no guard and always rewrites the solution cells.
            this.Q("#fail_result_list").Xcall("last_page");
            this.OnReloadSolution();
        }
        [Click("#btn_prev_page2")]
        void OnClickPrevPage()
        {
            var pageInfo = getPageInfo();
            this.Q("#fail_result_list").Xcall("prev_page");

            if (pageInfo.pageNo > 1)
                this.OnReloadSolution();

        }
        private PageInfo getPageInfo()
        {
            PageInfo pageInfo = new PageInfo();
            // Both numbers are parsed from the pager's visible text in #current_page2 and
            // #total_page2.
            pageInfo.pageNo = this.Q("#current_page2").GetText().ToInteger();
            pageInfo.totalPage = this.Q("#total_page2").GetText().ToInteger();
            return pageInfo;
        }
        private void OnRefreshFail()
        {
            this.Q("#fail_result_list").DbPageBind("fenxiao.refund.GxRefundRecord.queryRecordFailDetail", recordId);
            // The solution rewrite follows the bind so the new rows render their markup, just as
            // the tab handler does.
            this.OnReloadSolution();
        }
        private void OnRefreshSuccess()
        {
            this.Q("#success_result_list").DbPageBind("fenxiao.refund.GxRefundRecord.queryRecordSuccessDetail", recordId);
        }
        private void OnReloadSolution()
        {
            // Reads each solution cell's text, clears the cell, and sets the text back as HTML
            // when it is not empty; the GetHtml(true) result is not used.
            this.A("#fail_result_list > tr:not(.header)").ForEach(o =>
            {
                var text = o.Field("solution").GetText();
                o.Field("solution").Clear();
                o.Field("solution").GetHtml(true);
                if (!string.IsNullOrEmpty(text)) o.Field("solution").SetHtml(text);
            });
        }

    }
}
