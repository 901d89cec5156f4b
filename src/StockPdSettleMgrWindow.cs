/*
 * Lists stock count settlement orders and moves them through their states. It follows the
 * logistics manager's pattern, but adds printing and has no pre-check before review. OnLoad maps
 * the bottom lists to their API names and searches once. A row click or tab expansion binds the
 * detail or log for the checked row's record id. New and edit open StockPdSettleWindow modally and
 * refresh on IDOK. Status changes go through DoBatchExecute, and errorWin lets OnUnload close any
 * open failure list.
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
    [Window(View = "finance/settle/pd_mgr.html", Title = "盘点结算", Style = Style.WS_POPUP | Style.WS_THICKFRAME, Width = 540, Height = 320)]
    class StockPdSettleMgrWindow : BaseWindow<object>
    {
        #region Load
        protected override void OnLoad()
        {
            //绑定附加数据
            this.BindAttach(new Dictionary<string, string>
                {
                    { "#settle_order_detail_list","finance.settle.Pd.getDetail"},
                    { "#settle_order_log_list","finance.settle.Pd.getLog"}
                });
            OnSearch();
        }

        /// <summary>
        /// Replaced by every batch that reports failures, and null until then.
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
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#settle_order_list").DbPageBind("finance.settle.Pd.query", args);
        }

        [UpdatePopupUI("#order_context_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element s = Q("#settle_order_list>tr:checked");
            if (s != null)
            {
                // Status 10 enables modify, submit and cancel, and status 20 enables check and
                // revert. Without a checked row, nothing changes.
                int status = Q("#settle_order_list>tr:checked").GetData("status", 0);
                e.Q("#mnu_modify").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_submit").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_cancel").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_check").ChangeState(status != 20, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_revert").ChangeState(status != 20, ElementState.STATE_DISABLED, true);
            }
        }

        [Click("#btn_new")]
        [Command("#mnu_new")]
        void OnClickNew()
        {
            if (this.DoModal<StockPdSettleWindow, int>(null, 0) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Command("#mnu_modify")]
        [DblClickTR("#settle_order_list")]
        void OnClickModify()
        {
            var el = Q("#settle_order_list").SelectedRow();
            if (el == null)
            {
                Alert("请选择结算单");
                return;
            }
            // Only status 10 orders open for editing, with the row's record id as the window
            // argument.
            if (el.GetData("status", 0) != 10)
            {
                Alert("结算单状态不是'编辑中'");
                return;
            }
            if (this.DoModal<StockPdSettleWindow, int>(null, el.RecId()) == IDOK)
            {
                Q("#settle_order_list").DbRefresh();
            }
        }

        [Click("#btn_submit")]
        [Command("#mnu_submit")]
        void OnClickSubmit()
        {
            DoBatchExecute("finance.settle.Pd.submit", "确定递交所选结算单吗?");
        }

        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnClickCheck()
        {
            DoBatchExecute("finance.settle.Pd.check", "确定审核所选结算单吗?");
        }

        [Command("#mnu_revert")]
        void OnClickRevert()
        {
            DoBatchExecute("finance.settle.Pd.revert", "确定驳回所选结算单吗?");
        }

        [Command("#mnu_cancel")]
        void OnClickCancel()
        {
            DoBatchExecute("finance.settle.Pd.cancel", "确定取消所选结算单吗?");
        }

        void DoBatchExecute(string apiName, string tip)
        {
            var ids = Q("#settle_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择结算单");
                return;
            }
            if (!this.Confirm(tip)) return;
            // One row comes back per failed order. An empty list opens no window.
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
            // The list reloads whether or not some orders failed.
            Q("#settle_order_list").DbRefresh();
        }

        [ClickTR("#settle_order_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var tr = Q("#settle_order_list > tr:checked");
            if (tr == null) return;
            // Here the row's record id, not a settle_id data value, picks the order for the tabs.
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
        }

        void OnBindTab(string name, Element el, int settleOrderId)
        {
            switch (name)
            {
                case "settle_order_detail":   //付款明细
                    // Both tabs are bound in one go for the chosen settlement order.
                    el.Q("#settle_order_detail_list").DbBind("finance.settle.Pd.getDetail", settleOrderId);
                    break;
                case "settle_order_log":   //操作记录
                    el.Q("#settle_order_log_list").DbBind("finance.settle.Pd.getLog", settleOrderId);
                    break;
            }
        }
        #endregion

        #region  Print

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var ids = Q("#settle_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的盘点结算单");
                return;
            }
            // The data callback ignores the template and extra arguments and fetches print rows
            // for the ids it is given.
            Func<PrintTemplate, List<int>, object, IList> func =
                (template, orderIds, ext) =>
                {
                    var printData = (IList)DB.Call("finance.settle.Pd.getPrintData", orderIds);
                    return printData;
                };
            // The print-more button passes canPrompt as false to PrintHelper.Print, and the plain
            // print button keeps it true.
            bool canPrompt = true;
            //如果发送的打印按钮，则取消打印提示
            if (btn.Test("#btn_print_more"))
            {
                canPrompt = false;
            }
            // The print log is written only when PrintHelper.Print returns true.
            if (PrintHelper.Print(this, "盘点结算单", "stock_pd_settle", ids, func, canPrompt))
            {
                DB.Call("finance.settle.Pd.setPrintLog", ids);
            }
        }
        #endregion
    }
}
