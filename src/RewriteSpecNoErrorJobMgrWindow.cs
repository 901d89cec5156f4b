/*
 * Lists failed spec-number rewrite jobs in #error_job_list, paging rows from
 * goods.ApiGoods.queryErrorRewriteJob with filters read from the .flat_bar area. Each action reads
 * api_goodsspec_id (and, for spec matching, type and target_id) from the selected rows. It asks
 * for confirmation, calls a database procedure and then refreshes the list. The upload button is
 * hidden at load and shown again only when both sc_open and
 * sc_rewrite_platform_after_modify_spec_no are enabled in config. Upload failures returned by the
 * database are shown in an ErrorListWindow held in errorWin.
 */
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/rewrite_spec_no_error_job_mgr.html", Title = "回写任务管理", Width = 1024, Height = 600)]
    class RewriteSpecNoErrorJobMgrWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;
        [Bind("#error_job_list")]
        Element errorJobList;
        public RewriteSpecNoErrorJobMgrWindow()
            : base()
        {
        }
        protected override void OnLoad()
        {
            // Runs the search at load so the list is filled before any button is used.
            this.OnClickSearch();
            // The upload button starts hidden, so it stays hidden unless both config flags below
            // are true.
            this.Q("#btn_upload_specno").SetStyleAttr("display", "none");
            if (DB.Cfg.Get("sc_open", false) && DB.Cfg.Get("sc_rewrite_platform_after_modify_spec_no", false))
            {
                this.Q("#btn_upload_specno").SetStyleAttr("display", "block");
            }
        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            this.errorJobList.DbPageBind("goods.ApiGoods.queryErrorRewriteJob", param);
        }
        [Click("#btn_upload_specno")]
        void OnClickUploadSpecNo()
        {
            // With nothing selected the user is alerted and returns before any confirmation or
            // database call.
            var selectedRows = errorJobList.SelectedRows();
            if (selectedRows.Count == 0)
            {
                this.Alert("请选择行", false);
                return;
            }
            List<int> jobIdList = new List<int>();
            foreach (var row in selectedRows)
            {
                // The second argument, 0, is passed as the default for rows without this data.
                jobIdList.Add(row.GetData("api_goodsspec_id", 0));
            }
            // Confirmation comes after the ids are collected, so cancelling sends nothing.
            if (!Confirm("确定对所选平台货品回写系统商家编码？"))
            {
                return;
            }
            // The result is cast with "as", so a null or non-list result gives null and no error
            // window.
            IList errorList = DB.Call("goods.ApiGoods.batchUploadSpecNo", jobIdList) as IList;
            if (errorList != null && errorList.Count > 0)
            {
                // Failed rows are shown with two columns, order_no and error, taken from the
                // returned list items.
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "回写商家编码失败列表",
                    Head = new TupleList 
                        {
                            { "order_no","平台货品名称"},
                            {"error","错误原因"}  
                        },
                    Rows = errorList
                });
            }
            // The refresh runs whether or not any errors came back.
            this.errorJobList.DbRefresh();


        }
        /// <summary>
        /// Two triggers lead here: a mouse click on #btn_match_spec and a click on #btn_match.
        /// </summary>
        [MouseClick("#btn_match_spec")]
        [Click("#btn_match")]
        void OnClickMatchSpec()
        {
            var selectedRows = errorJobList.SelectedRows();
            if (selectedRows.Count == 0)
            {
                this.Alert("请选择行！"); return;
            }
            // Each selected row becomes its own dictionary, so BatchManualMatch receives a type
            // and target per row rather than one shared target.
            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            foreach (var row in selectedRows)
            {
                Dictionary<string, object> detail = new Dictionary<string, object>();
                detail.Add("api_goodsspec_id", row.GetData("api_goodsspec_id", 0));
                detail.Add("type", row.GetData("type", 0));
                detail.Add("target_id", row.GetData("target_id", 0));
                detailList.Add(detail);
            }
            // The try block covers both the confirmation and the call, so a DbException is shown
            // and the list is not refreshed.
            try
            {
                if (!Confirm("本次关联操作为永久绑定货品关系，确定执行？"))
                {
                    return;
                }
                DB.Call("goods.ApiGoods.BatchManualMatch", detailList);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
            errorJobList.DbRefresh();
        }
        [MouseClick("#btn_match_suite")]
        void OnClickMatchSuite()
        {
            var selectedRows = errorJobList.SelectedRows();
            if (selectedRows.Count == 0)
            {
                this.Alert("请选择行！"); return;
            }
            List<int> jobIdList = new List<int>();
            foreach (var row in selectedRows)
            {
                jobIdList.Add(row.GetData("api_goodsspec_id", 0));
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            // The suite picker is modal; only a return value of 1 carries on to the match.
            int ret = DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param);
            if (ret == 1)
            {
                try
                {
                    if (!Confirm("本次关联操作为永久绑定货品关系，确定执行？"))
                    {
                        return;
                    }
                    // Every selected job id is bound to the single suite chosen in the picker,
                    // passed with GoodsType.SUITE.
                    DB.Call("goods.ApiGoods.manualMatch", GoodsType.SUITE, param.SuiteInfo.SuiteId, jobIdList);
                }
                catch (DbException ex)
                {
                    ShowException(ex);
                    return;
                }
                this.errorJobList.DbRefresh();
            }
        }

    }
}
