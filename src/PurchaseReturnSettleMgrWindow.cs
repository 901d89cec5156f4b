/*
 * Manages purchase return settlement orders. A paged list is driven by the filter bar, and the
 * rows checked in it feed the new, modify, submit, check, revert, cancel, remark, print and export
 * actions. Batch actions share one path: selection check, confirmation, a single DB call with all
 * selected ids, an optional error window, then a list refresh. The detail and log tabs under the
 * list are rebound for the checked row whenever a row is clicked or the tab area expands. The
 * error window is kept in a field so that unloading this window can close it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/settle/purchase_return_mgr.html", Title = "采购退货结算",
        Style = Style.WS_THICKFRAME,
        Width = 540, Height = 320)]
    class PurchaseReturnSettleMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the most recent failure list window. A later batch with errors replaces the
        /// reference, so only the latest one is closed on unload.
        /// </summary>
        private ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Maps each bottom-tab list to the same query that OnBindTab uses for it.
            this.BindAttach(new Dictionary<string, string> { 
                {"#settle_order_detail_list", "finance.settle.PurchaseReturn.getDetail"},
                {"#settle_order_log_list", "finance.settle.PurchaseReturn.getLog"}
            });
            this.OnSearch();
        }

        protected override void OnUnload()
        {
            // Null until some batch action has returned at least one error.
            if(errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [UpdatePopupUI("#order_context_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // If no row is checked, the menu items keep whatever enabled state they had before.
            Element selRow = Q("#settle_order_list > tr:checked");
            if(selRow != null)
            {
                int status = Q("#settle_order_list > tr:checked").GetData("status", 0);
                // Modify, submit and cancel stay enabled only for status 10, which the modify
                // check reports as 'editing'. Check and revert stay enabled only for status 20.
                // For example, a row with status 20 disables the first three items and enables the
                // last two.
                e.Q("#mnu_modify").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_submit").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_cancel").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_check").ChangeState(status != 20, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_revert").ChangeState(status != 20, ElementState.STATE_DISABLED, true);
            }
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#settle_order_list").DbPageBind("finance.settle.PurchaseReturn.query", param);
        }

        [Click("#btn_new"), Command("#mnu_new")]
        private void OnClickNew()
        {
            int result = this.DoModal<PurchaseReturnSettleWindow, int>();
            // The list is refreshed only when the dialog reports 1. Any other result leaves the
            // list as it is.
            if(result == 1)
            {
                this.Q("#settle_order_list").DbRefresh();
            }
        }

        [Command("#mnu_modify"), DblClickTR("#settle_order_list")]
        private void OnClickModify()
        {
            Element orderRow = Q("#settle_order_list").SelectedRow();
            if (orderRow == null)
            {
                Alert("请选择结算单");
                return;
            }

            // The same status rule as the context menu. It is repeated here because a double click
            // on a row reaches this method without going through the menu.
            if(orderRow.GetData("status", 0) != 10)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }

            int result = this.DoModal<PurchaseReturnSettleWindow, int>(null, orderRow.RecId());
            if (result == 1)
            {
                this.Q("#settle_order_list").DbRefresh();
            }
        }

        [Click("#btn_submit"), Command("#mnu_submit")]
        private void OnClickSubmit()
        {
            // Runs the zero-amount confirmation before the batch call's own confirmation, so the
            // user may be asked several questions in turn.
            if (!this.checkSave())
            {
                return;
            }
            this.DoBatchExecute("finance.settle.PurchaseReturn.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check"), Command("#mnu_check")]
        private void OnClickCheck()
        {

            if (!this.checkSave())
            {
                return;
            }
            this.DoBatchExecute("finance.settle.PurchaseReturn.check", "确定审核所选结算单吗?");
        }

        [Command("#mnu_remark")]
        private void OnAppendRemark()
        {
            List<int> ids = this.Q("#settle_order_list").SelectedRowsId(); //如果为空返回空数组[]
            if(ids.Count < 1)
            {
                Alert("请选择结算单");
                return;
            }

            var remarkInput = new TextInput
            {
                Title = "请输入追加备注:",
                Password = false,
                Trim = true,
                MaxLength = 255
            };
            
            // Nothing is saved unless the dialog returns IDOK, which means cancelling discards the
            // text.
            if(DoModal<TextInputWindow, InputField[]>(null, new InputField[]{ remarkInput }) != IDOK)
            {
                return;
            }

            string remark = remarkInput.Value;
            // An empty remark makes no DB call and no refresh.
            if(!string.Empty.Equals(remark))
            {
                DB.Call("finance.settle.PurchaseReturn.appendRemark", ids, remark);
                this.Q("#settle_order_list").DbRefresh();
            }
        }

        private bool checkSave()
        {
            // Checks for a null result only. An empty list passes the loop and returns true, and
            // DoBatchExecute then reports the missing selection.
            List<Element> selectedRows = this.A("#settle_order_list tr:checked");
            if(selectedRows == null)
            {
                Alert("请选中要处理的值");
                return false;
            }

            foreach (Element row in selectedRows)
            {
                var goods_amount = row.Field("goods_amount").DecimalValue;
                var settle_no = row.Field("settle_no").StringValue;
                // A decline for any single row aborts the whole action. For example, with three
                // rows checked where the second has goods_amount 0, declining stops the batch and
                // nothing is sent, including the first row.
                if(goods_amount == 0 && !Confirm("结算单:"+ settle_no +",货品总额为0,是否继续操作？"))
                {
                    return false;
                }
            }

            return true;
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            DoModal<ExportPurchaseReturnSettleWindow, int>();
        }

        [Command("#mnu_revert")]
        private void OnClickRevert()
        {
            this.DoBatchExecute("finance.settle.PurchaseReturn.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        private void OnClickCancel()
        {
            this.DoBatchExecute("finance.settle.PurchaseReturn.cancel", "确定取消所选结算单吗?");
        }

        private void DoBatchExecute(string apiName, string tip)
        {
            List<int> selectedIds = this.Q("#settle_order_list").SelectedRowsId(); //如果为空返回空数组[]
            if (selectedIds.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }

            if (!this.Confirm(tip))
            {
                return;
            }

            // The call takes every selected id at once and returns a list of failure rows. An
            // empty list means no failures were returned.
            var err = (IList)DB.Call(apiName, selectedIds);

            if (err.Count != 0)
            {
                // Failure rows are keyed by order_id and shown with their order_no and error
                // columns.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败结算单列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                {
                    {"order_no", "结算单号"},
                    {"error", "错误原因"}
                },
                    Rows = err
                });
            }


            // The refresh runs whether or not errors came back.
            this.Q("#settle_order_list").DbRefresh();
        }

        [ClickTR("#settle_order_list"), Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            // Nothing is bound when no row is checked, for example when the tabs are expanded
            // before any row is clicked.
            Element selOrderRow = Q("#settle_order_list > tr:checked");
            if(selOrderRow == null)
            {
                return;
            }

            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), selOrderRow.RecId());
        }

        /// <summary>
        /// Called by BindTab with the active tab's name. Only the detail and log tab names bind
        /// anything; other names are ignored.
        /// </summary>
        private void OnBindTab(string name, Element el, int settleOrderId)
        {
            switch (name)
            {
                case "settle_order_detail":
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.PurchaseReturn.getDetail", settleOrderId);
                    break;
                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.PurchaseReturn.getLog", settleOrderId);
                    break;
            }
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            List<int> selectedIds = this.Q("#settle_order_list").SelectedRowsId(); //如果为空返回空数组[]
            if (selectedIds.Count == 0)
            {
                Alert("请选择要打印的采购退货结算单");
                return;
            }

            // The template and extra arguments are ignored. The print data depends only on the
            // selected order ids.
            Func<PrintTemplate, List<int>, object, IList> api = (template, orderIds, ext) => (IList)DB.Call("finance.settle.PurchaseReturn.getPrintData", orderIds);
            bool directPrint = true;
            // The plain print button prints directly, while the "more" button turns direct
            // printing off.
            if (btn.Test("#btn_print_more"))
            {
                //配置打印模板
                directPrint = false;
            }

            var printResult = PrintHelper.Print(this, "采购退货结算单", "purchase_return_settle", selectedIds, api, directPrint);
            // The print log is written only when PrintHelper.Print returns true, so a failed or
            // abandoned print leaves no log entry.
            if (printResult)
            {
                DB.Call("finance.settle.PurchaseReturn.setPrintLog", selectedIds);
            }
        }
    }
}
