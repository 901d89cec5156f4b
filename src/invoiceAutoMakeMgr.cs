using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 自动开票管理
    /// </summary>
    [Htmlayout.Window(View = "finance/invoice/invoice_auto_mgr.html", Title = "自动开票管理",
        Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
        Width = 600, Height = 400)]
    public class InvoiceAutoMakeMgr : BaseWindow<object>
    {
        //错误列表提示框
        private ErrorListWindow errorWin;
        /// <summary>
        /// Fills the list right away with the current filter values.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            // Closes any error list left open by a batch run so it does not outlive this window.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }
        /// <summary>
        /// 查询
        /// </summary>
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            // Filter values come from the [qp] inputs of the .flat_bar, plus the delete selector
            // sent as an integer.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            qp.Add("delete", Q("[field='delete']").Value.ToInteger());
            Q("#invoice_auto_list").DbPageBind("finance.invoice.InvoiceOrder.queryAutoMake", qp);
        }
        /// <summary>
        /// 删除开票任务
        /// </summary>
        [Htmlayout.Command("#mnu_delete")]
        [Htmlayout.Click("#btn_delete")]
        private void OnClickDelete()
        {
            // Works on all selected rows; the list is refreshed after the server call so the
            // changes show.
            var idList = Q("#invoice_auto_list").SelectedRowsId();
            if (idList.Count == 0)
            {
                Alert("请选择要删除的自动开票任务");
                return;
            }
            if (!Confirm("确定删除选定的自动开票任务？"))
            {
                return;
            }
            DB.Call("finance.invoice.InvoiceOrder.deleteAutoMake", idList);
            Alert("删除成功");
            Q("#invoice_auto_list").DbRefresh();
        }
        /// <summary>
        /// 重置开票任务
        /// </summary>
        [Htmlayout.Command("#mnu_reset")]
        private void OnResetAutoMake()
        {
            var idList = Q("#invoice_auto_list").SelectedRowsId();
            if (idList.Count == 0)
            {
                Alert("请选择要重置的自动开票任务");
                return;
            }
            if (!Confirm("确定重置选定的自动开票任务？"))
            {
                return;
            }
            DB.Call("finance.invoice.InvoiceOrder.resetAutoMake", idList);
            Alert("重置完成");
            Q("#invoice_auto_list").DbRefresh();
        }
        /// <summary>
        /// 执行开票任务
        /// </summary>
        [Htmlayout.Command("#mnu_make")]
        private void OnMakeInvoice()
        {
            //开票执行
            var element = Q("#invoice_auto_list > tr:checked");
            // A task with status 20 is reported as deleted and is not executed.
            if (element.GetData("status", 0) == 20)
            {
                Alert("开票任务已删除");
                return;
            }
            // Type 2 is refused, type 0 opens the invoice dialog, and any other type goes straight
            // to the server's manualFlushRed call.
            int type = element.GetData("type", 0);
            
            //冲红重开
            if (type == 2)
            {
                Alert("冲红重开无法手动执行");
                return;
            }
            //正常开票
            if (type == 0)
            {
                // The dialog gets both the trade id and the auto task's record id; the list is
                // searched again only if it returns IDOK.
                var param = new InvoiceParams
                {
                    TradeId = element.GetData("trade_id", 0),
                    AutoId = element.RecId(),
                };
                if (DoModal<InvoiceWindow, InvoiceParams>(null, param) == IDOK)
                {
                    this.OnClickSearch();
                }
                return;
            }
            //冲红
            DB.Call("finance.invoice.InvoiceOrder.manualFlushRed", element.RecId());
        }
        /// <summary>
        /// 批量开票功能
        /// </summary>
        [Htmlayout.Command("#mnu_batch_make")]
        private void OnBatchMake()
        {
            var idList = Q("#invoice_auto_list").SelectedRowsId();
            if (idList.Count == 0)
            {
                Alert("请选择要批量开票的单据");
                return;
            }
            // At most 100 rows per batch; more than that is refused before anything is sent.
            if (idList.Count > 100)
            {
                Alert("一次处理开票的个数不得多于100");
                return;
            }
            if (!Confirm("确定要将选中的单据开票吗？(只会重开待开票状态的单据)"))
            {
                return;
            }
            // The server returns a list of failed rows, and the list is refreshed before they are
            // shown, whether or not any failed.
            var result = (System.Collections.IList)DB.Call("finance.invoice.InvoiceOrder.batchExecuteAutoMake", idList);
            Q("#invoice_auto_list").DbRefresh();
            if (result == null || result.Count == 0)
            {
                return;
            }

            // Failures open an error list keyed by order_id with order number and reason columns;
            // the window is kept in errorWin so OnUnload can close it.
            this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = "开票失败",
                Key = "order_id",
                Head = new TupleList()
                {
                    {"order_no", "订单编号"},
                    {"error", "失败原因"}
                },
                Rows = result
            });

        }
    }
}
