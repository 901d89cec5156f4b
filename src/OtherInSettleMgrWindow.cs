/*
 * Management list for other-inbound settlement orders. The user searches, creates or edits orders
 * in the OtherInSettleWindow dialog, and runs batch submit, check, revert and cancel on the
 * checked rows. Each batch call sends the selected ids to the server and shows any returned
 * failures in an ErrorListWindow. The window then refreshes the list. Clicking a row or expanding
 * the bottom tabs binds detail and log data for the checked order. Printing sends the selected ids
 * through PrintHelper and records a print log only when printing reports success.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/other_in_mgr.html",
        Title = "其它入库", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 540, Height = 320)]
    class OtherInSettleMgrWindow : BaseWindow<object>
    {
        public OtherInSettleMgrWindow()
        {
        }

        /// <summary>
        /// Holds the failure list opened by DoBatchExecute, which replaces it on each batch with
        /// errors. OnUnload closes it.
        /// </summary>
        ErrorListWindow errorWin = null;

        protected override void OnLoad()
        {
            // Registers each bottom-tab list with its server query. OnBindTab later binds them
            // with the selected settle_id.
            this.BindAttach(new Dictionary<string, string>
            {
                { "#settle_order_detail_list", "finance.settle.OtherIn.getDetail" },
                { "#settle_order_log_list", "finance.settle.OtherIn.getLog" },
            });

            OnSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            var qp = this.ToQueryParam(".flat_bar");
            Q("#settle_order_list").DbPageBind("finance.settle.OtherIn.query", qp);
        }

        [Click("#btn_new"), Command("#mnu_new")]
        void OnClickNew()
        {
            // Argument 0 opens the editor for a new order. The list is reloaded only when the
            // dialog ends with IDOK.
            if (this.DoModal<OtherInSettleWindow, int>(null, 0) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [UpdatePopupUI("#order_context_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // With no checked row the menu items keep their current states.
            Element selected = Q("#settle_order_list>tr:checked");
            if (selected != null)
            {
                int status = Q("#settle_order_list>tr:checked").GetData("status", 0);
                // Modify, submit and cancel are disabled unless the order is in EDIT status. Check
                // and revert are disabled unless it is SUBMITED.
                e.Q("#mnu_modify").ChangeState(status != (int)SettleOrderStatus.SETTLE_ORDER_STATUS_EDIT, ElementState.STATE_DISABLED);
                e.Q("#mnu_submit").ChangeState(status != (int)SettleOrderStatus.SETTLE_ORDER_STATUS_EDIT, ElementState.STATE_DISABLED);
                e.Q("#mnu_cancel").ChangeState(status != (int)SettleOrderStatus.SETTLE_ORDER_STATUS_EDIT, ElementState.STATE_DISABLED);
                e.Q("#mnu_check").ChangeState(status != (int)SettleOrderStatus.SETTLE_ORDER_STATUS_SUBMITED, ElementState.STATE_DISABLED);
                e.Q("#mnu_revert").ChangeState(status != (int)SettleOrderStatus.SETTLE_ORDER_STATUS_SUBMITED, ElementState.STATE_DISABLED);
            }
        }

        [Command("#mnu_modify"), DblClickTR("#settle_order_list")]
        void OnClickModify()
        {
            var tr = Q("#settle_order_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选择结算单");
                return;
            }
            // Only orders still in EDIT status may be reopened for editing.
            if (tr.GetData("status", 0) != (int)SettleOrderStatus.SETTLE_ORDER_STATUS_EDIT)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }

            // The row's settle_id becomes the editor's `args`, so it loads the existing order
            // instead of starting a new one.
            if (this.DoModal<OtherInSettleWindow, int>(null, tr.GetData("settle_id", 0)) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Click("#btn_submit"), Command("#mnu_submit")]
        void OnClickSubmit()
        {
            // Submit and check run the zero-total confirmation first. Revert and cancel skip it.
            if (!checkSave())
            {
                return;
            }

            DoBatchExecute("finance.settle.OtherIn.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check"), Command("#mnu_check")]
        void OnClickCheck(Element e)
        {
            if (!checkSave())
            {
                return;
            }

            DoBatchExecute("finance.settle.OtherIn.check", "确定审核所选结算单吗?");
        }

        /// <summary>
        /// Returns false when no row is checked or as soon as the user declines a zero-total
        /// settlement; otherwise true.
        /// </summary>
        bool checkSave()
        {
            var checkedRows = A("#settle_order_list tr:checked");
            if (checkedRows == null)
            {
                Alert("请选中要处理的值");
                return false;
            }

            foreach (var row in checkedRows)
            {
                var totalCost = row.Field("total_cost").DecimalValue;
                var settleNo = row.Field("settle_no").StringValue;
                // One declined confirmation aborts the whole batch. For example, with three
                // checked rows and the second at total 0, answering No means nothing is sent.
                if (totalCost == 0 && !Confirm("结算单:" + settleNo + ",货品总额为0,是否继续操作？"))
                {
                    return false;
                }
            }

            return true;
        }

        [Command("#mnu_revert")]
        void OnClickRevert()
        {
            DoBatchExecute("finance.settle.OtherIn.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            DoBatchExecute("finance.settle.OtherIn.cancel", "确定取消所选结算单吗?");
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            this.DoModal<ExportOtherInSettleWindow, int>(null, 0);
        }

        /// <summary>
        /// Takes the ids of the selected rows, asks for confirmation, then calls `apiName` once
        /// with all ids. The server returns a list of failed orders.
        /// </summary>
        void DoBatchExecute(string apiName, string tip)
        {
            var idList = Q("#settle_order_list").SelectedRowsId(false);
            var html = Q("#settle_order_list").Html;
            if (idList.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }

            if (!Confirm(tip))
            {
                return;
            }

            var errorList = (IList)DB.Call(apiName, idList);
            if (errorList.Count != 0)
            {
                // Failures are listed with order number and reason, keyed by order_id. The
                // successful orders in the batch still went through.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败结算单列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        { "order_no", "结算单号" },
                        { "error", "错误原因" },
                    },
                    Rows = errorList
                });
            }

            // Reloads the list even after partial failure, so the new statuses show.
            Q("#settle_order_list").DbRefresh();
        }

        [ClickTR("#settle_order_list"), Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            var tr = Q("#settle_order_list > tr:checked");
            if (tr == null)
            {
                return;
            }

            // Binds the visible tab with the checked row's settle_id. OnBindTab receives the tab
            // name, its element and that id.
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), tr.GetData("settle_id", 0));
        }

        void OnBindTab(string name, Element el, int settleOrderId)
        {
            // Tab names other than detail and log are left unbound.
            switch (name)
            {
                case "settle_order_detail":
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.OtherIn.getDetail", settleOrderId);
                    break;

                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.OtherIn.getLog", settleOrderId);
                    break;
            }
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var idList = Q("#settle_order_list").SelectedRowsId(false);
            if (idList.Count == 0)
            {
                Alert("请选择要打印的入库业务结算单");
                return;
            }

            // Row source for the print helper. It ignores the template and extra argument and
            // fetches print data for the given order ids.
            Func<PrintTemplate, List<int>, dynamic, IList> getRows = (template, orderIds, ext) =>
            {
                return (IList)DB.Call("finance.settle.OtherIn.getPrintData", orderIds);
            };

            bool usePrintSetting = true;
            // The print-more button sets `usePrintSetting` to false; the plain print button leaves
            // it true.
            if (btn.Test("#btn_print_more"))
            {
                usePrintSetting = false;
            }

            // The print log is written only when PrintHelper.Print returns true.
            if (PrintHelper.Print(this, "其它入库业务结算单", "otherin_settle", idList, getRows, usePrintSetting))
            {
                DB.Call("finance.settle.OtherIn.setPrintLog", idList);
            }
        }
    }
}
