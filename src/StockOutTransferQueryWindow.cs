/*
 * Lists transfer stockout orders and runs batch submit, check, force check and print on the
 * selected rows through wms.stockout.Transfer services. A check first runs without passwords, and
 * failed rows appear in a modal error list. The list's force-check button asks for a password,
 * stores it in the two password fields and closes the list. ShowCheckErrorList then retries the
 * check with those fields and repeats while rows still fail. After each batch check, selections of
 * up to 100 rows are rebound row by row, and larger selections refresh the whole list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using System.Linq;

namespace LorreZo.Control
{
    #region 调拨出库单编辑

    [Window(Title = "调拨出库单管理", View = "stock/stock_out/stock_out_transfer_query.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 700, Height = 350)]
    class StockOutTransferQueryWindow : StockOutQueryEditableWindow
    {
        /// <summary>
        /// Written only by inputStockoutPwd and read by ShowCheckErrorList after the error list
        /// closes with 1. Because inputStockoutPwd always clears one field, at most one of this and
        /// forcePositionPwd is non-empty, chosen by showPositionInput.
        /// </summary>
        private string forceCheckPwd = string.Empty;
        private string forcePositionPwd = string.Empty;
        public StockOutTransferQueryWindow()
        {
        }

        protected override void OnLoad()
        {
            // Set before base.OnLoad so the base load already sees this source order type.
            srcOrderType = 2;
            base.OnLoad();
            // Pairs each tab list with the query that OnBindTabImpl binds to it.
            this.BindAttach(new Dictionary<string, string>{
                    {"#stockout_order_detail_list", "wms.stockout.Base.getOrderDetailAdapter"},
                    {"#stockout_order_detail_position_list", "wms.stockout.Base.orderDetailExecuteAdapter"},
                    {"#transfer_order_info_list", "wms.stocktransfer.Manage.getDetail"},
                    {"#transfer_stockout_log_list","wms.StockLog.getInOutLog"},
                    {"#note_list", "setting.CommonNote.queryByOrder"}
                });
        }

        protected override void OnUnload()
        {
            // Closes a still-open error list window with result 1 when this window unloads.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        protected override void BindStockoutQuery(Dictionary<string, object> qps)
        {
            Q("#stockout_order_list").DbPageBind("wms.stockout.Transfer.query", qps);
        }

        override protected void RefreshSelectedStockout(string stockoutListSelector, List<int> ids)
        {
            // Rebinds the given ids in the passed list selector through batchQuery, matching rows
            // by stockout_id.
            this.RebindSelected(stockoutListSelector, "wms.stockout.Transfer.batchQuery", "stockout_id", ids, "wms.stockout.Transfer.query", true);
        }

        protected override void RefreshStockout(int stockoutId)
        {
            // Reloads one order and rebinds the grid row whose rec_id equals stockoutId.
            var d = DB.Row("wms.stockout.Transfer.get", stockoutId);
            var tr = Q(string.Format("#stockout_order_list > tr[rec_id={0}]", stockoutId));
            tr.Bind(d, "stockout_id", "wms.stockout.Transfer.query");
        }

        /// <summary>
        /// The transfer info tab is bound by the source order id and the other tabs by the stockout
        /// id. The log and note lists are looked up from the window rather than from el.
        /// </summary>
        override protected void OnBindTabImpl(string name, Element el, int stockoutId, int srcOrderId)
        {
            
            switch (name)
            {
                case "stockout_order_detail":
                    el.Q("#stockout_order_detail_list").DbBind("wms.stockout.Base.getOrderDetailAdapter", stockoutId);
                    break;
                case "stockout_order_detail_position":
                    el.Q("#stockout_order_detail_position_list").DbBind("wms.stockout.Base.orderDetailExecuteAdapter", stockoutId);
                    break;
                case "transfer_order_info":
                    el.Q("#transfer_order_info_list").DbBind("wms.stocktransfer.Manage.getDetail", srcOrderId);
                    break;
                case "transfer_stockout_log":
                    Q("#transfer_stockout_log_list").DbBind("wms.StockLog.getInOutLog", (int)WMS.STOCK.Other, stockoutId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", (int)WMS.NoteType.StockOut, stockoutId);
                    break;
                default: break;
            }
        }

        [Click("#btn_submit")]
        [Command("#mnu_stockout_transfer_submit")]
        void OnStockoutSubmit()
        {
            // Runs BatchSubmit through the base helper after the confirmation prompt, and lists
            // failures under the given title.
            BatchProcess(BatchSubmit, "确定提交出库单吗?", "提交失败原因");

        }

        protected IList BatchSubmit(List<int> stockoutIds)
        {
            return (IList)DB.Call("wms.stockout.Transfer.submitBatch", stockoutIds);
        }

        protected IList BatchCheck(List<int> stockoutIds, string forceCheckPwd,string forcePositionPwd)
        {
            // Returns the rows that failed the check, and ShowCheckErrorList treats an empty
            // result as success.
            return (IList)DB.Call("wms.stockout.Transfer.checkBatch", stockoutIds, forceCheckPwd, forcePositionPwd);
        }

       

        /// <summary>
        /// With no rows, any shown error list is hidden and the method stops. Otherwise a modal
        /// list shows the failures with a force-check button. If it closes with 1 and a password
        /// was stored, the check reruns on the rows selected now and the grid is refreshed. The
        /// method then calls itself while failures remain. Example: of 3 selected rows 1 fails, the
        /// user forces it, and the retry returns 0 rows, so no list reopens.
        /// </summary>
        private void ShowCheckErrorList(IList rows)
        {
            if (rows.Count == 0)
            {
                HideErrorList();
                return;
            }

            var title = "审核失败原因";
            var result = this.DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams
            {
                Title = title,
                Buttons = new TupleList { { "force_check", "强制审核" } },
                Click = (Window self, string btn) =>
                {
                    inputStockoutPwd(self,  btn);
                },
                Head = new TupleList{
                    {"order_no", "调拨单编号"},
                    {"error", "错误原因"}
                },
                Rows = rows
            });

            if (result == 1)
            {
                // A cancelled password prompt still closes the list with 1 but leaves both fields
                // empty, so no retry is made.
                if (string.IsNullOrEmpty(forceCheckPwd) && string.IsNullOrEmpty(forcePositionPwd))
                {
                    return;
                }                    
                List<int> stockoutIds = Q("#stockout_order_list").SelectedRowsId();
                var errRows = BatchCheck(stockoutIds, forceCheckPwd, forcePositionPwd);
                // Up to 100 ids rebinds just those rows, and more than 100 refreshes the whole
                // list instead.
                if (stockoutIds.Count <= 100)
                {
                    RefreshSelectedStockout("#stockout_order_list", stockoutIds);
                }
                else
                {
                    Q("#stockout_order_list").DbRefresh();
                }
                if (errRows.Count != 0)
                {
                    ShowCheckErrorList(errRows);
                }
            }
        }

        /// <summary>
        /// Runs when a button in the error list is clicked. For force_check it asks for one
        /// password, the position one when showPositionInput is set, stores it in its field and
        /// clears the other; cancelling clears both. The list then closes with 1 either way, and
        /// any other button closes it with 7.
        /// </summary>
        private void inputStockoutPwd(Window self,  string btnId)
        {
            if (btnId.Equals("force_check"))
            {         
                var pwd = new TextInput
                {
                    heighTitle=" 请输入强制审核密码 ",
                    Title = "请输入强制审核密码",
                    Password = true,
                };
                var positionPwd = new TextInput
                {
                    heighTitle = " 请输入货位强制审核密码 ",
                    Title = "请输入货位强制审核密码",
                    Password = true
                };
                if (showPositionInput)
                {
                    if(this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { positionPwd }) != IDOK)
                    {
                        forceCheckPwd =string.Empty;
                        forcePositionPwd = string.Empty;
                    }
                    else
                    {
                        forceCheckPwd = string.Empty;                             
                        forcePositionPwd = positionPwd.Value;
                    }
                }
                else
                {
                    if (this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { pwd }) != IDOK)
                    {
                        forceCheckPwd = string.Empty;
                        forcePositionPwd = string.Empty;
                    }
                    else
                    {
                        forceCheckPwd = pwd.Value;
                        forcePositionPwd = string.Empty;
                    }
                }
               
                self.EndDialog(1);
            }
            else
            {
                self.EndDialog(7);
            }
        }

        [Click("#btn_check")]
        [Command("#mnu_stockout_transfer_check")]
        void OnClickCheck()
        {
            // Checks the selection with no passwords. Failures go to the error list, where the
            // user can force them.
            List<int> stockoutIds = Q("#stockout_order_list").SelectedRowsId();
            var errRows = BatchCheck(stockoutIds, string.Empty, string.Empty);
            if (stockoutIds.Count <= 100)
            {
                RefreshSelectedStockout("#stockout_order_list", stockoutIds);
            }
            else
            {
                Q("#stockout_order_list").DbRefresh();
            }
            ShowCheckErrorList(errRows);
        }

        /// <summary>
        /// Asks for the ordinary force password, passing owner to DoModal, and returns it.
        /// Cancelling throws a plain Exception.
        /// </summary>
        protected string GetForceCheckPwd(Window owner)
        {
            var pwd = new TextInput
            {
                Title = "请输入强制审核密码:",
                Password = true
            };
            if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { pwd }) == IDOK)
            {
                return pwd.Value;
            }
            throw new Exception();
        }


        [Click("#btn_force_check")]
        [Command("#mnu_stockout_transfer_forcecheck")]
        void OnClickForceCheck()
        {
            // Only the prompt chosen by showPositionInput is shown, and cancelling it stops. Both
            // values are then passed on, and nothing is sent when both are null or empty.
            var pwd = new TextInput
            {
                Title = "请输入强制审核的密码:",
                Password = true,
            };
            var forcePositionPwd = new TextInput
            {
                heighTitle = " 请输入货位强制审核密码 ",
                Title = "请输入货位强制审核密码",
                Password = true
            };
            if (showPositionInput)
            {
                if (this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { forcePositionPwd }) != IDOK)
                {
                    return;
                }
            }
            else
            {
                if (this.DoModal<TextInputWindow, InputField[]>(initParams: new InputField[] { pwd }) != IDOK)
                {
                    return;
                }
            }
            var forcePwd = pwd.Value;
            var forcePositionCheckPwd = forcePositionPwd.Value;
            if (string.IsNullOrEmpty(forcePwd) && string.IsNullOrEmpty(forcePositionCheckPwd))
            {
                return;
            }
            List<int> stockoutIds = Q("#stockout_order_list").SelectedRowsId();
            IList errRows = BatchCheck(stockoutIds, forcePwd, forcePositionCheckPwd);
            // ShowCheckErrorList is modal, so the grid refresh below runs only after the error
            // list closes, after any retries made there.
            ShowCheckErrorList(errRows);
            if (stockoutIds.Count <= 100)
            {
                RefreshSelectedStockout("#stockout_order_list", stockoutIds);
            }
            else
            {
                Q("#stockout_order_list").DbRefresh();
            }
        }

        [DblClickTR("#stockout_order_list")]
        void OnDoubleClickList()
        {
            var tr = Q("#stockout_order_list>tr:checked");
            int stockoutId = tr.RecId();

            var param = new StockoutOrderParams
            {
                StockoutOrderId = stockoutId
            };
            // A result of 1 from the editor refreshes the row, the detail list and then the
            // selected row again through batchQuery.
            var result = this.DoModal<StockOutTransferWindow, StockoutOrderParams>(null, param);
            if (result == 1)
            {
                RefreshStockout(stockoutId);
                Q("#stockout_order_detail_list").DbRefresh();
                RefreshSelectedStockout("#stockout_order_list", new List<int> { stockoutId });
            }
        }

        /// <summary>
        /// Fetches one order by id and rebinds its row in #stockout_transfer_order_list. The row is
        /// found by data-stockout_id rather than rec_id.
        /// </summary>
        private void RefreshTransferStockoutOrder(int id)
        {
            var d = DB.Row("wms.stockout.Transfer.getOrder", id);
            var tr = Q(string.Format("#stockout_transfer_order_list > tr[data-stockout_id={0}]", id));
            tr.Bind(d, "stockout_id", "wms.stockout.Transfer.query");
        }

        /// <summary>
        /// Sets menu items from the checked row's status, which counts as 0 when the row has no
        /// status data. Submit is allowed only for NotSubmitted and cancel for NotSubmitted or
        /// Submitted. Check and force check are allowed only for NewWMS, and edit for NewWMS,
        /// Blocked or Checked.
        /// </summary>
        [UpdatePopupUI("#stock_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            var tr = Q("#stockout_order_list>tr:checked");
            if (tr != null)
            {
                var status = Q("#stockout_order_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(o => o.ChangeState(status != (int)WMS.NO.NotSubmitted, ElementState.STATE_DISABLED, true), "#mnu_stockout_transfer_submit");
                e.ForEach(o => o.ChangeState(status != (int)WMS.NO.NotSubmitted && status != (int)WMS.NO.Submitted, ElementState.STATE_DISABLED, true), "#mnu_stockout_cancel");
                e.ForEach(o => o.ChangeState(status != (int)WMS.NO.NewWMS, ElementState.STATE_DISABLED, true), "#mnu_stockout_transfer_check,#mnu_stockout_transfer_forcecheck");
                e.Q("#mnu_stockout_edit").ChangeState(status != (int)WMS.NO.NewWMS && status != (int)WMS.NO.Blocked && status != (int)WMS.NO.Checked, ElementState.STATE_DISABLED, true);
            }
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            var orderIds =  Q("#stockout_order_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的调拨出库单");
                return;
            }
            // The sort type is read as the element's string value and captured by the data
            // callback. It is used for every template together with that template's field mask.
            var sortType = Q("#print_transfer_stockout_type").Value;
            Func<PrintTemplate, List<int>, object, IList> func =
                (template, ids, ext) =>
                {
                    int fieldMask = SalesPrintTemplateCache.GetStockoutFieldMask(template);
                    return (IList)DB.Call("wms.stockout.Transfer.getPrintData", ids, sortType, fieldMask);
                };

            bool preview = true;
            // Only #btn_print_more clears preview, so the plain print button keeps it on.
            if (btn.Test("#btn_print_more"))
            {
                preview = false;
            }
            // The print log for these ids is written only when PrintHelper.Print returns true.
            if (PrintHelper.Print(this, "调拨出库单", "transfer_stockout", orderIds, func, preview))
            {
                DB.Call("wms.StockLog.addPrintLog", orderIds, "打印调拨出库单", LogType.STOCK_STOCKOUT);
            }
        }
    }
    #endregion
}
