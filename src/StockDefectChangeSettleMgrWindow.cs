/*
 * Manages defect-change settlement orders: a paged list filtered by the search bar, detail and log
 * tabs for the selected order, and dialogs to create or modify an order. Submit, check, revert and
 * cancel each send the checked order ids to one server call, list any failures in an error window
 * and refresh the list.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Collections;

namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/settle/defect_change_mgr.html", Title = "正残转换结算", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX, Width = 540, Height = 320)]
    class StockDefectChangeSettleMgrWindow : BaseWindow<object>
    {
        // 错误弹窗
        private ErrorListWindow errorWin;

        public StockDefectChangeSettleMgrWindow()
        {
        }

        protected override void OnLoad()
        {
            // Ties the detail and log tables to their queries before the tabs bind them.
            this.BindAttach(new Dictionary<string, string>
            {{"#settle_order_detail_list", "finance.settle.DefectChange.getDetail"},
            {"#settle_order_log_list", "finance.settle.DefectChange.getLog"}});

            this.OnSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                // The error list is opened with Show rather than DoModal, so it is ended here when
                // this window closes.
                errorWin.EndDialog(1);
            }
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_order_list").DbPageBind("finance.settle.DefectChange.query", qp);
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            // Argument 0 opens an empty settlement; the list refreshes only on IDOK.
            if (this.DoModal<StockDefectChangeSettleWindow, int>(null, 0) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [ClickTR("#settle_order_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            // Both a row click and expanding the bottom tabs rebind the tabs for the checked row;
            // nothing happens when no row is checked.
            var tr = Q("#settle_order_list > tr:checked");
            if (tr == null)
            {
                return;
            }

            // OnBindTab receives the tab name and the row id and binds only the matching table.
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
        }

        private void OnBindTab(string name, Element el, int settleOrderId)
        {
            switch (name)
            {
                case "settle_order_detail":
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.DefectChange.getDetail", settleOrderId);
                    break;
                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.DefectChange.getLog", settleOrderId);
                    break;
            }
        }

        [Command("#mnu_modify")]
        [DblClickTR("#settle_order_list")]
        private void OnClickModify()
        {
            var row = Q("#settle_order_list").SelectedRow();
            if (row == null)
            {
                this.Alert("请选择结算单");
                return;
            }

            // Only orders in status 10 (编辑中) can be modified.
            if (row.GetData("status", 0) != 10)
            {
                this.Alert("结算单状态不是'编辑中'");
                return;
            }

            if (this.DoModal<StockDefectChangeSettleWindow, int>(null, row.RecId()) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Click("#btn_submit")]
        [Command("#mnu_submit")]
        private void OnClickSubmit()
        {
            this.DoBatchExecute("finance.settle.DefectChange.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        private void OnClickCheck()
        {
            this.DoBatchExecute("finance.settle.DefectChange.check", "确定审核所选结算单吗?");
        }

        [Command("#mnu_revert")]
        private void OnClickRevert()
        {
            this.DoBatchExecute("finance.settle.DefectChange.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        private void OnClickCancel()
        {
            this.DoBatchExecute("finance.settle.DefectChange.cancel", "确定取消所选结算单吗?");
        }

        private void DoBatchExecute(string apiName, string tip)
        {
            // An empty selection stops before the confirm and the server call.
            var ids = Q("#settle_order_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                this.Alert("请选择结算单");
                return;
            }

            if (!this.Confirm(tip))
            {
                return;
            }

            // The call returns a list of failures, each shown with order_no and error and keyed by
            // order_id. A new failure window replaces the reference to the previous one, and the
            // list refreshes whether or not anything failed.
            var errs = (IList)DB.Call(apiName, ids);
            if (errs.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败结算单列表",
                    Key = "order_id",
                    Head = new TupleList{
                        { "order_no", "结算单号" },
                        { "error", "错误原因" }
                    },
                    Rows = errs
                });
            }

            Q("#settle_order_list").DbRefresh();
        }
    }
}
