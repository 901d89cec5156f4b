/*
 * Lists logistics postage settlement orders and moves them through their states from one window.
 * OnLoad registers the detail and log API names for the bottom lists and runs the first search.
 * Row clicks and tab expansion then load the checked order's detail or log through OnBindTab. New
 * and edit open LogisticsSettleWindow modally and reload the list only when it returns IDOK.
 * Submit, check, revert and cancel all go through DoBatchExecute, and any failure window it opens
 * is kept in errorWin so that OnUnload can close it with this window.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/logistics_settle_mgr.html", Title = "邮资结算", Style = Style.WS_POPUP | Style.WS_THICKFRAME, Width = 540, Height = 320)]
    class LogisticsSettleMgrWindow : BaseWindow<object>
    {
        #region Load
        protected override void OnLoad()
        {
            //绑定附加数据
            this.BindAttach(new Dictionary<string, string>
                {
                    { "#settle_order_detail_list","finance.settle.Logistics.getDetail"},
                    { "#settle_order_log_list","finance.settle.Logistics.getLog"}
                });
            OnSearch();
        }

        /// <summary>
        /// Refers only to the most recent failure window: each batch with errors replaces it, and
        /// it stays null until the first such batch.
        /// </summary>
        ErrorListWindow errorWin = null;
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }
        #endregion

        #region Click

        [Click("#btn_search")]
        void OnSearch()
        {
            // Query parameters come from the [qp] elements inside .flat_bar, so a new filter field
            // placed there needs no change here.
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_order_list").DbPageBind("finance.settle.Logistics.query", args);
        }

        [Click("#btn_calculation")]
        //重新计算
        void calculationType() {
            // Only checked rows directly under the list root are sent. Each one adds its settle_id
            // data value, or 0 when the row lacks it.
            var listEl = Q("#settle_order_list").A(":root > tr:checked");
            if (listEl.Count == 0) {
                Alert("请至少选择一行数据进行计算!");
                return;
            }
            else {

                 List<int> ids = new List<int>();
                 listEl.ForEach(e => ids.Add(e.GetData("settle_id", 0)));
                 DB.Call("finance.settle.Logistics.calculationType", ids);
            }
            // Shown once the calculationType call has returned, whatever that call produced.
            Alert("提交成功！数据将在后台进行计算");
        }

        [UpdatePopupUI("#order_context_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element s = Q("#settle_order_list>tr:checked");
            if (s != null)
            {
                // The checked row's status sets the menu: modify, submit and cancel stay enabled
                // only at status 10, and check and revert only at status 20. With no checked row,
                // the items keep their current state.
                int status = Q("#settle_order_list>tr:checked").GetData("status", 0);
                e.Q("#mnu_modify").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_submit").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_cancel").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_check").ChangeState(status != 20, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_revert").ChangeState(status != 20, ElementState.STATE_DISABLED, true);
            }
        }
        /// <summary>
        /// 导入新建
        /// </summary>
        [Click("[import_code='logistics_settle'] button")]
        void OnImportNew()
        {
            // The import control is called with 0, any exception object it returns is shown, and
            // the list reloads either way.
            object result = Q("[import_code=logistics_settle]").Xcall("import", 0);
            ShowException(result);
            Q("#settle_order_list").DbRefresh();
        }


        [Click("#btn_new")]
        [Command("#mnu_new")]
        void OnClickNew()
        {
            if (this.DoModal<LogisticsSettleWindow, int>(null, 0) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Command("#mnu_modify")]
        [DblClickTR("#settle_order_list")]
        void OnClickModify()
        {
            var tr = Q("#settle_order_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择结算单");
                return;
            }
            // Only status 10 orders may be edited. The modal gets the row's record id, so the
            // editor loads that order instead of starting a new one.
            if (tr.GetData("status", 0) != 10)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }
            if (this.DoModal<LogisticsSettleWindow, int>(null, tr.RecId()) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Click("#btn_submit")]
        [Command("#mnu_submit")]
        void OnClickSubmit()
        {
            DoBatchExecute("finance.settle.Logistics.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnClickCheck()
        {
            List<int> Ids = Q("#settle_order_list").SelectedRowsId();

            // The pre-check receives the selected ids and returns a text. A non-empty text must be
            // accepted first, and DoBatchExecute then asks its own question, so the user confirms
            // twice in that case.
            string ret = (string)DB.Call("finance.settle.Logistics.checkBefore", new object[] { Ids });
            if (ret != null && ret != string.Empty)
            {
                if (this.Confirm(ret))
                    DoBatchExecute("finance.settle.Logistics.check", "确定审核所选结算单吗?");
            }
            else
                DoBatchExecute("finance.settle.Logistics.check", "确定审核所选结算单吗?");
          
        }

        [Command("#mnu_revert")]
        void OnClickRevert()
        {
            DoBatchExecute("finance.settle.Logistics.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            DoBatchExecute("finance.settle.Logistics.cancel", "确定取消所选结算单吗?");
        }

        void DoBatchExecute(string apiName, string tip)
        {
            // Shared by submit, check, revert and cancel. An empty selection stops with an alert,
            // and a declined confirmation sends nothing.
            List<int> ids = Q("#settle_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }
            if (!this.Confirm(tip)) return;
            // The batch call runs inside DB.Protect with 300 * 1000 as its second argument. The
            // protection ends when the using block exits, before the list refresh.
            using (DB.Protect(true, 300 * 1000))
            {
                // One row comes back per failed order, shown keyed by order_id with its number and
                // error text. An empty list opens no window.
                var errList = (IList)DB.Call(apiName, new object[] { ids });
                if (errList.Count != 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败结算单列表",
                        Key = "order_id",
                        Head = new TupleList
                        {
                            { "order_no", "结算单号" },
                            { "error", "错误原因" }
                        },
                        Rows = errList
                    });
                }
            }
            // Runs after successes and failures alike, so the orders that did change show their
            // new status.
            Q("#settle_order_list").DbRefresh();
        }

        [ClickTR("#settle_order_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var tr = Q("#settle_order_list > tr:checked");
            if (tr == null) return;
            // Fires on a row click and on bottom tab expansion. The checked row's settle_id
            // becomes the settleOrderId passed to OnBindTab.
            this.BindTab("#bottom_tabs", OnBindTab, tr.GetData("settle_id", 0));
        }

        void OnBindTab(string name, Element el, int settleOrderId)
        {
            switch (name)
            {
                case "settle_order_detail":   //付款明细
                    // The detail list is bound by page with an empty extra parameter dictionary,
                    // while the log list below is bound in one go.
                    el.Q("#settle_order_detail_list").DbPageBind("finance.settle.Logistics.getDetail", settleOrderId, new Dictionary<string, object>() { });   
                    break;
                case "settle_order_log":   //操作记录
                    el.Q("#settle_order_log_list").DbBind("finance.settle.Logistics.getLog", settleOrderId);
                    break;
            }
        }
        #endregion
    }
}
