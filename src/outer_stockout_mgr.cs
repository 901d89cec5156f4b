/*
 * Manages outbound-adjustment settlement orders in the same shape as the inbound screen. It offers
 * a filtered paged list, an editor for new or editable orders, and batch submit, check, revert and
 * cancel with an error list. Row clicks drive the detail and log tabs, and the context menu is set
 * by status. Unlike the inbound screen, submit and check go straight to the batch confirmation
 * with no zero-total check. A second class, placed after the manager, lists outbound settlement
 * detail rows for export.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Collections;

using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/settle/outer_stockout_mgr.html",
      Title = "出库调整结算",
      Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
      Width = 540,
      Height = 320)]
    class OuterStockOutSettleMgrWindow : BaseWindow<object>
    {
        public OuterStockOutSettleMgrWindow() { }

        protected override void OnLoad()
        {
            // Registers the detail and log list elements with their query names through BindAttach
            // before the first search. OnBindTab below binds the same two queries by tab name.
            this.BindAttach( new Dictionary<string, string>()
            {
                { "#settle_order_detail_list","finance.settle.OuterOut.getDetail"},
                { "#settle_order_log_list","finance.settle.OuterOut.getLog"},
            });
            OnSearch();
        }

        /// <summary>
        /// Holds the last error window opened by DobatchExecute. A later batch overwrites it, so
        /// unload closes only the most recent one.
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

            Q("#settle_order_list").DbPageBind("finance.settle.OuterOut.query", qp);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // Id 0 opens the outbound editor for a new order. The list is refreshed only on IDOK.
            if (this.DoModal<OuterOutSettleWindow, int>(null, 0, null) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        void OnClickSubmit()
        {
            // There is no zero-total check here; the call goes directly to the batch confirmation.
            DobatchExecute("finance.settle.OuterOut.submit", "确定递交所选结算单吗?");
        }

        [Command("#mnu_check")]
        [Click("#btn_check")]
        void OnClickCheck()
        {
            DobatchExecute("finance.settle.OuterOut.check", "确定审核所选结算单吗？");
        }

        [Command("#mnu_revert")]
        void OnClickRevert()
        {
            DobatchExecute("finance.settle.OuterOut.revert", "确定将所选结算单返回编辑？");
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            DobatchExecute("finance.settle.OuterOut.cancel", "确定取消所选结算单吗？");
        }

        void DobatchExecute(string apiName, string tip)
        {
            // An empty selection alerts and stops before any confirmation or server call.
            var idList = Q("#settle_order_list").SelectedRowsId();
            if (idList.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }
            if (!Confirm(tip))
                return;
            // Each row in the returned list is one failed order, shown by order_no and error and
            // keyed by order_id. An empty list skips the error window.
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

            // Reloads even after partial failure, so orders that changed status show their new
            // state.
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
            // Editing is refused unless the row's status is 编辑中, and the editor opens with that
            // row's settle_id.
            if (tr.GetData("status", 0) != Norderex.wmsdb.wms.outer.SettleStatus.编辑中)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }
            if (this.DoModal<OuterOutSettleWindow, int>(null, tr.GetData("settle_id", 0), null) == IDOK)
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
            // Runs on row click and on tab expansion. The checked row's settle_id is handed to
            // BindTab, which calls OnBindTab per tab.
            this.BindTab("#bottom_tabs", OnBindTab, tr.GetData("settle_id", 0));
        }

        void OnBindTab(string name, Element el, int settleOrderId)
        {
            // Any tab name other than these two is ignored.
            switch (name)
            {
                case "settle_order_detail":
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.OuterOut.getDetail", settleOrderId);
                    break;
                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.OuterOut.getLog", settleOrderId);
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
                // With status 编辑中, modify, submit and cancel are enabled. With 待审核, check and
                // revert are enabled. Any other status disables all five items, and with no
                // checked row nothing is changed.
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
            // Opens the outbound export window and ignores its result.
            this.DoModal<ExportOuterOutSettleWindow, int>(null, 0, null);
        }
    }

    /// <summary>
    /// Uses the same view as the inbound export window but binds OuterOut.queryExport. It searches
    /// on load and on each search click.
    /// </summary>
    [WindowAttribute(View = "finance/settle/export_outer_settle_detail.html",
        Title = "出库调整结算明细",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1124,
        Height = 600)]
    class ExportOuterOutSettleWindow : BaseWindow<int>
    {
        public ExportOuterOutSettleWindow()
        {
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // Filters come from the toolbar's qp-marked inputs, the same way as in the manager
            // window.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_detail_list").DbPageBind("finance.settle.OuterOut.queryExport", qp);
        }
    }
}
