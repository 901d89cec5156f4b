/*
 * Manages transfer settlement orders: a paged, filterable order list with detail and log tabs for
 * the selected row, plus buttons and a context menu to create, modify, submit, check, revert,
 * cancel, print and export. Submit, check, revert and cancel pass through DoBatchExecute, which
 * sends the selected ids to a server call, shows any returned failures in an error list window and
 * refreshes the list. That error window is kept in a field so it can be closed when this window
 * unloads. The editor window returning 1 triggers a list refresh.
 */
using Htmlayout;
using CommonUtil;
using ES = Htmlayout.ElementState;
using System;
using System.Collections.Generic;
using System.Collections;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/settle/transfer_mgr.html",
        Title = "调拨结算",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 540, Height = 320)]
    class StockTransferSettleMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Registers the query name for each bottom tab list; OnBindTab binds the same lists
            // with the same queries and the selected order's ids.
            this.BindAttach(new Dictionary<string, string>(){
                {"#settle_order_detail_list", "finance.settle.Transfer.getDetail"},
                {"#settle_order_log_list", "finance.settle.Transfer.getLog"}
            });

            bool showWarehouse = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
            if (!showWarehouse)
            {
                Q("#warehouse_list_from").SetStyleAttr("display", "none", true);
                Q("#warehouse_list_to").SetStyleAttr("display", "none", true);
            }

            OnSearch();
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<int> ids = Q("#settle_order_list").SelectedRowsId();
            if(ids.Count == 0)
            {
                Alert("请选择要打印的调拨结算单");
                return;
            }

            int sortType = Q("#print_sort_type").IntegerValue;
            // sortType is read once here and captured by the delegate, so the print data uses the
            // sort chosen when printing began; the template and ext arguments are not used.
            Func<PrintTemplate, List<int>, object, IList> getData = delegate(PrintTemplate template, List<int> orderIds, object ext)
            {
                return (IList)DB.Call("finance.settle.Transfer.getPrintData", orderIds, sortType);
            };

            bool autoPrintTemplate = true;
            // The plain print button keeps automatic template selection, while a mouse click on
            // btn_print_more turns it off.
            if (btn.Test("#btn_print_more"))
                autoPrintTemplate = false;

            // The print log is written only when PrintHelper.Print returns true.
            if (PrintHelper.Print(this, "调拨结算单", "transfer_settle", ids, getData, autoPrintTemplate))
            {
                DB.Call("finance.settle.Transfer.setPrintLog", ids);
            }
        }

        ErrorListWindow errorWin;
        protected override void OnUnload()
        {
            // Closes an error list still open from the last batch action so it does not outlive
            // this window.
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_order_list").DbPageBind("finance.settle.Transfer.query", qp);
        }

        [UpdatePopupUI("#order_context_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element row = Q("#settle_order_list>tr:checked");
            if (row != null)
            {
                // Modify, submit and cancel are enabled only at status 10, check and revert only
                // at status 20; with no checked row the menu states are left as they were.
                int status = Q("#settle_order_list>tr:checked").GetData("status", 0);
                e.Q("#mnu_modify").ChangeState(status != 10, ES.STATE_DISABLED, true);
                e.Q("#mnu_submit").ChangeState(status != 10, ES.STATE_DISABLED, true);
                e.Q("#mnu_cancel").ChangeState(status != 10, ES.STATE_DISABLED, true);

                e.Q("#mnu_check").ChangeState(status != 20, ES.STATE_DISABLED, true);
                e.Q("#mnu_revert").ChangeState(status != 20, ES.STATE_DISABLED, true);
            }
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // The editor opens with id 0 for a new order, and the list is refreshed only if it
            // returns 1.
            int r = DoModal<StockTransferSettleWindow,int>(null, 0);
            if (r == 1)
                Q("#settle_order_list").DbRefresh();
        }


        [Command("#mnu_modify")]
        [DblClickTR("#settle_order_list")]
        void OnClickModify()
        {
            Element row = Q("#settle_order_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择结算单");
                return;
            }

            int status = row.GetData("status", 0);
            // Only orders at status 10 can be edited, the same rule the context menu applies.
            if (status != 10)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }

            int r = DoModal<StockTransferSettleWindow, int>(null, row.RecId());
            if (r == 1)
                Q("#settle_order_list").DbRefresh();
        }

        [Click("#btn_submit")]
        [Command("#mnu_submit")]
        void OnClickSubmit()
        {
            DoBatchExecute("finance.settle.Transfer.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnClickCheck()
        {
            // Before checking, the user is warned about selected orders whose total cost is zero.
            if (!checkSave())
                return;

            DoBatchExecute("finance.settle.Transfer.check", "确定审核所选结算单吗?");
        }

        bool checkSave()
        {
            List<Element> ls = A("#settle_order_list tr:checked");
            if(ls == null)
            {
                Alert("请选中要处理的值");
                return false;
            }
            // Counts checked rows whose total_cost is 0; for example, three checked rows with
            // totals 0, 50 and 0 give a count of 2 and one confirm naming that count.
            int zeroCount = 0;
            foreach (var r in ls)
            {
                decimal total = r.Field("total_cost").DecimalValue;
                string settle_no = r.Field("settle_no").StringValue;
                if (total == 0)
                {
                    zeroCount++;
                }
            }
            if(zeroCount > 0)
            {
                if (!Confirm("您有" + zeroCount + "个结算单货品总额为0,是否继续操作？"))
                    return false;
            }
            return true;
        }

        [Command("#mnu_revert")]
        void OnClickRevert()
        {
            DoBatchExecute("finance.settle.Transfer.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            DoBatchExecute("finance.settle.Transfer.cancel", "确定取消所选结算单吗?");
        }

        void DoBatchExecute(string apiName, string tip)
        {
            List<int> ids = Q("#settle_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }

            if (!Confirm(tip))
                return;

            // The call returns a list of failed orders whose rows supply order_id, order_no and
            // error for the error window; an empty list opens no window.
            IList result = (IList)DB.Call(apiName, ids);
            if (result.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败结算单列表",
                    Key = "order_id",
                    Head = new TupleList{
                        {"order_no", "结算单号"},
                        {"error","错误原因"}
                    },

                    Rows = result,
                }
                );
            }

            // The list refreshes after every confirmed call, whether or not any orders failed.
            Q("#settle_order_list").DbRefresh();
        }

        [ClickTR("#settle_order_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            Element row = Q("#settle_order_list > tr:checked");
            if (row == null)
                return;

            // Passes the order id and its from_warehouse_id, 0 when absent, to OnBindTab for the
            // tab being shown.
            this.BindTab("#bottom_tabs", OnBindTab, row.RecId(), row.GetData("from_warehouse_id", 0));
        }

        void OnBindTab(string name, Element el, int settleOrderId, int fromWarehouseId)
        {
            switch (name)
            {
                case "settle_order_detail":
                    // Details are queried with the source warehouse as well as the order id, while
                    // the log needs only the order id.
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.Transfer.getDetail", settleOrderId, fromWarehouseId);
                    break;

                case "settle_order_log":
                    el.Q("#settle_order_log_list").DbBind("finance.settle.Transfer.getLog", settleOrderId);
                    break;
            }
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            // The export dialog's return value is not used.
            DoModal<ExportTransferSettleWindow, int>(null, 0);
        }
    }
}
