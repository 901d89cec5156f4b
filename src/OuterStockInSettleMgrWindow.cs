/*
 * Manages inbound-adjustment settlement orders. It lists them by toolbar filters, opens an editor
 * for new or editable orders, and runs submit, check, revert and cancel as batch calls on the
 * selected rows. Each batch call shows per-order failures in an ErrorListWindow, keeps that
 * window's handle so unload can close it, then reloads the list. Clicking a row fills the detail
 * and log tabs, and the context menu enables actions by the selected order's status. Submit and
 * check ask an extra zero-total question first; revert and cancel do not.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Collections;

using LorreZo.Model;
namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/settle/outer_stockin_mgr.html",
      Title = "入库调整结算",
      Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
      Width = 540,
      Height = 320)]
    class OuterStockInSettleMgrWindow : BaseWindow<object>
    {
        public OuterStockInSettleMgrWindow() { }

        protected override void OnLoad()
        {
            OnSearch();
        }

        /// <summary>
        /// Holds the last error window opened by DobatchExecute. A later batch replaces the
        /// reference, so only the most recent window is closed on unload.
        /// </summary>
        ErrorListWindow errorWin = null;
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#settle_order_list").DbPageBind("finance.settle.OuterIn.query", qp);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // Id 0 opens the editor for a new order. The list is reloaded only when the editor
            // returns IDOK.
            if (this.DoModal<OuterInSettleWindow, int>(null, 0, null) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // Runs before the batch confirmation. Declining a zero-total prompt ends the action
            // before the batch question is asked.
            if (!checkSave())
                return;
            DobatchExecute("finance.settle.OuterIn.submit", "确定递交所选结算单吗?");
        }

        [Command("#mnu_check")]
        [Click("#btn_check")]
        void OnClickCheck()
        {
            if (!checkSave())
                return;
            DobatchExecute("finance.settle.OuterIn.check", "确定审核所选结算单吗？");
        }

        bool checkSave()
        {
            var trs = A("#settle_order_list tr:checked");
            // A null result stops here after the alert and never reaches the loop below.
            if (trs == null)
            {
                Alert("请选中要处理的值");
                return false;
            }
            // Each checked order whose total_cost is exactly 0 asks for confirmation. Declining
            // any one aborts the whole action, and accepting moves on to the next order. For
            // example, three orders with totals 0, 12.5 and 0 give two prompts.
            foreach (var tr in trs)
            {
                var sum = tr.Field("total_cost").DecimalValue;
                var settleNo = tr.Field("settle_no").StringValue;
                if (sum == 0)
                {
                    if (!Confirm($"结算单:{settleNo},货品总额为0,是否继续操作？"))
                        return false;
                }
            }
            return true;
        }

        [Command("#mnu_revert")]
        void OnClickRevert()
        {
            DobatchExecute("finance.settle.OuterIn.revert", "确定将所选结算单返回编辑？");
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            DobatchExecute("finance.settle.OuterIn.cancel", "确定取消所选结算单吗？");
        }

        void DobatchExecute(string apiName, string tip)
        {
            // The selected rows' ids go into one list, so a single server call handles the whole
            // batch and returns the failures.
            var idList = Q("#settle_order_list").SelectedRowsId();
            if (idList.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }
            if (!Confirm(tip))
                return;
            // The result is read as a list of failed orders with order_no and error columns, keyed
            // by order_id. An empty list opens no error window.
            var errList = DB.Call(apiName, idList) as IList;
            if (errList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "失败结算单列表",
                    Key = "order_id",
                    Head = new TupleList()
                    {
                        {"order_no", "结算单号"},
                        {"error", "错误原因" },
                    },
                    Rows = errList,
                });
            }

            // The list is reloaded whether or not some orders failed, so the status changes of the
            // orders that passed show up.
            Q("#settle_order_list").DbRefresh();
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
            // Only orders in status 编辑中 can be edited. The editor receives the row's settle_id.
            if (tr.GetData("status", 0) != Norderex.wmsdb.wms.outer.SettleStatus.编辑中)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }
            if (this.DoModal<OuterInSettleWindow, int>(null, tr.GetData("settle_id", 0), null) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [ClickTR("#settle_order_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var tr = Q("#settle_order_list > tr:checked");
            if (tr == null)
                return;
            // Passes the checked order's settle_id to BindTab, which calls OnBindTab with a tab
            // name. This also runs when the tabs are expanded, so an opened tab is loaded for the
            // current row.
            this.BindTab("#bottom_tabs", OnBindTab, tr.GetData("settle_id", 0));
        }

        void OnBindTab(string name, Element el, int settleOrderId)
        {
            // Tab names other than these two bind nothing.
            switch (name)
            {
                case "settle_order_detail":
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.OuterIn.getDetail", settleOrderId);
                    break;
                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.OuterIn.getLog", settleOrderId);
                    break;
            }
        }

        [UpdatePopupUIAttribute("#order_context_menu")]
        void OnInitPopupMenu(Element e)
        {
            var tr = Q("#settle_order_list >tr:checked");
            bool isEnable;
            if (tr != null)
            {
                // Modify, submit and cancel are enabled only for 编辑中, and check and revert only
                // for 待审核, so any other status disables all five. With no checked row, the menu
                // states are left as they were.
                int status = Q("#settle_order_list>tr:checked").GetData("status", 0);
                isEnable = status == Norderex.wmsdb.wms.outer.SettleStatus.编辑中;
                e.Q("#mnu_modify").ChangeState(!isEnable, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_submit").ChangeState(!isEnable, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_cancel").ChangeState(!isEnable, ElementState.STATE_DISABLED, true);

                isEnable = status == Norderex.wmsdb.wms.outer.SettleStatus.待审核;
                e.Q("#mnu_check").ChangeState(!isEnable, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_revert").ChangeState(!isEnable, ElementState.STATE_DISABLED, true);
            }
        }

        [Htmlayout.Click("#btn_export")]
        private void OnClickExport()
        {
            // The export window's result is ignored, because it has its own search.
            this.DoModal<ExportOuterInSettleWindow, int>(null, 0, null);
        }
    }

    
}
