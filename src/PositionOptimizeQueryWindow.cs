/*
 * Query window for position optimize orders. A search fills the order list; selecting a row binds
 * the detail or log tab for that order. Double-clicking a row opens the order editor. Cancel,
 * submit, finish and return-to-edit each run as a batch on the selected ids after a confirmation.
 * The server returns a list of failures, which ShowCheckErrorList either shows in a shared
 * ErrorListWindow or, when empty, hides that window. In both cases the selected rows are
 * re-queried. The popup menu enables actions according to the status codes declared at the top.
 */
using System;
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(Title = "调优单管理", View = "stock/position_optimize/position_optimize_query.html", Style = Style.WS_THICKFRAME, Width = 960, Height = 640)]
    internal class PositionOptimizeQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Status codes as read from each row's status data. The popup menu and the finish check
        /// compare against them.
        /// </summary>
        private const int CANCEL = 10;
        private const int EDITING = 20;
        private const int WAIT_OPTIMIZE = 30;
        private const int OPTIMIZEING = 40;
        private const int FINISH = 50;

        /// <summary>
        /// The last failure window shown. It is kept so a later empty result can hide it and
        /// unloading can close it.
        /// </summary>
        private ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>() {
                {"#optimize_order_detail_list", "wms.PositionOptimize.getDetail"},
                {"#optimize_order_log_list", "wms.PositionOptimize.getLog" }
            });

            // Ties the list to the query procedure. OnClickSearch later binds it with the
            // filter-bar parameters.
            Q("#optimize_order_list")
                .Xcall("attach", "wms.PositionOptimize.query");
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar");
            Q("#optimize_order_list").DbPageBind("wms.PositionOptimize.query", queryParam);
        }

        [ClickTR("#optimize_order_list")]
        private void OnClickOrderList()
        {
            var tr = Q("#optimize_order_list > tr:checked");
            // With no checked row the tabs keep their previous content.
            if (tr == null) return;
            int orderId = tr.RecId();

            // BindTab calls OnBindTab with the tab's name and element, passing the order id as the
            // third argument.
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), orderId);
        }

        [DblClickTR("#optimize_order_list")]
        private void OnDblClickOrderList()
        {
            var tr = Q("#optimize_order_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择调优单");
                return;
            }

            int orderId = tr.RecId();
            // A non-int result counts as 0. Only a result of 1 refreshes this single order.
            int retVal = DoModal<PositionOptimizeWindow, int>(null, orderId) as int? ?? 0;
            if (retVal == 1)
            {
                List<int> ids = new List<int>() { orderId };
                RefreshSelectedOptimizeOrder(ids);
            }
        }

        [Command("#mnu_add_remark")]
        private void OnClickAddRemark()
        {
            var ids = Q("#optimize_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择调优单");
                return;
            }

            var input = new TextInput()
            {
                Title = "请输入追加备注:"
            };

            int retVal = DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) as int? ?? 0;
            // Nothing is saved unless the input dialog returns 1 and the trimmed text is
            // non-empty.
            if (retVal != 1) return;

            string value = input.Value.Trim();

            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            DB.Exec("wms.PositionOptimize.addRemark", ids, value);

            RefreshSelectedOptimizeOrder(ids);
        }

        [Htmlayout.Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs rebinds the newly shown tab for the checked order.
            OnClickOrderList();
        }

        /// <summary>
        /// Tab names other than the two handled leave the tab unbound. The detail tab is paged; the
        /// log tab is not.
        /// </summary>
        void OnBindTab(string name, Element el, int orderId)
        {
            switch (name)
            {
                case "optimize_order_detail":
                    el.Q("#optimize_order_detail_list").DbPageBind("wms.PositionOptimize.getDetail", orderId);
                    break;
                case "optimize_order_log":
                    el.Q("#optimize_order_log_list").DbBind("wms.PositionOptimize.getLog", orderId);
                    break;
            }
        }

        [UpdatePopupUI("#optimize_order_list_menu")]
        private void OnInitPopupMenu(Element e)
        {
            var elOrderList = Q("#optimize_order_list > tr:checked");
            if (elOrderList == null)
            {
                Alert("请选中要操作的行!");
                return;
            }

            // All four actions are disabled first and then re-enabled by status. A cancelled order
            // gets none; so does a finished one or any unknown code, since those fall outside the
            // switch.
            e.ForEach(el => { el.SetState(ElementState.STATE_DISABLED, 0); }, "#mnu_do_finish,#mnu_do_cancel,#mnu_do_submit,#mnu_do_edit");

            var status = elOrderList.GetData("status", 0);
            switch (status)
            {
                case CANCEL:
                    break;
                case EDITING:
                    // SetState's first argument sets states and the second clears them, so this
                    // call removes the disabled state set above.
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED); }, "#mnu_do_submit,#mnu_do_cancel");
                    break;
                case WAIT_OPTIMIZE:
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED); }, "#mnu_do_finish,#mnu_do_edit");
                    break;
                case OPTIMIZEING:
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED); }, "#mnu_do_finish");
                    break;
            }
        }

        [Click("#btn_create")]
        private void OnCreateOrder()
        {
            Window.FromName("MainWindow").Xcall("ReOpen", "PositionOptimizeWindow");
        }

        [Command("#mnu_do_cancel")]
        [Click("#btn_do_cancel")]
        private void OnCancelOrder()
        {
            List<int> ids = Q("#optimize_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择调优单");
                return;
            }

            if ( !Confirm("确定取消调优单？"))
            {
                return;
            }

            var errorList = DB.Call("wms.PositionOptimize.batchCancel", ids) as IList;
            ShowCheckErrorList(errorList);
        }

        [Command("#mnu_do_submit")]
        [Click("#btn_submit")]
        private void OnSubmit()
        {
            var ids = Q("#optimize_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择调优单");
                return;
            }

            if (!Confirm("确定提交调优单？"))
            {
                return;
            }

            var errorList = DB.Call("wms.PositionOptimize.batchSubmit", ids) as IList;
            ShowCheckErrorList(errorList);
        }

        [Command("#mnu_do_finish")]
        [Click("#btn_finish")]
        private void OnFinish()
        {
            var ids = Q("#optimize_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择调优单");
                return;
            }

            bool existOptimizeing = false;
            // Only checked rows that are not hidden are scanned. An order still being optimized
            // switches to the force-finish prompt.
            Q("#optimize_order_list").ForEach(element =>
            {
                if (element.GetData("status", 0) == OPTIMIZEING)
                {
                    existOptimizeing = true;
                }
            }, "tr:checked:not([hidden])");

            // Exactly one of the two confirmations is shown, chosen by whether any checked order
            // is still being optimized.
            if (existOptimizeing && !Confirm("调优单未完成，是否强制完成？"))
            {
                return;
            }

            if (!existOptimizeing && !Confirm("确定完成调优单？"))
            {
                return;
            }

            var errorList = DB.Call("wms.PositionOptimize.batchFinish", ids) as IList;
            ShowCheckErrorList(errorList);
        }

        [Command("#mnu_do_edit")]
        [Click("#btn_edit")]
        private void OnEdit()
        {
            var ids = Q("#optimize_order_list").SelectedRowsId();
            int len = ids.Count;

            if (len == 0)
            {
                Alert("请选择调优单");
                return;
            }

            if (!Confirm("确定返回编辑调优单？"))
            {
                return;
            }

            var errorList = DB.Call("wms.PositionOptimize.batchEdit", ids) as IList;
            ShowCheckErrorList(errorList);
        }

        [Htmlayout.Click("#btn_print")]
        [Htmlayout.MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            var ids = Q("#optimize_order_list").SelectedRowsId();

            if (ids.Count == 0)
            {
                Alert("请选择要打印的调优单");
                return;
            }

            // The print data depends only on the order ids; the template and extra argument are
            // ignored.
            var printDataFunc = new Func<PrintTemplate, List<int>, object, IList>((PrintTemplate template, List<int> orderIds, object ext) =>
            {
                return DB.Call("wms.PositionOptimize.getPrintData", orderIds) as IList;
            });
            bool withPreview = true;
            // The secondary print button prints without preview.
            if (btn.Test("#btn_print_more"))
                withPreview = false;

            PrintHelper.Print(this, "调优单", "stock_position_optimize", ids, printDataFunc, withPreview);
        }

        /// <summary>
        /// Returns true when failures were shown. The ids are read before refreshing, so the rows
        /// that were selected when the action ran are the ones re-queried.
        /// </summary>
        private bool ShowCheckErrorList(IList rows)
        {
            List<int> ids = Q("#optimize_order_list").SelectedRowsId();

            if (rows.Count == 0)
            {
                HideErrorList();
                RefreshSelectedOptimizeOrder(ids);
                return false;
            }

            // Each failure row is keyed by id and shows its no and error fields. The same window
            // reference is kept for hiding or closing later.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "调优单失败列表",
                Key = "id",
                Head = new TupleList()
                {
                    { "no", "调优单编号"},
                    {"error", "错误原因"}
                },
                Rows = rows
            }
            );

            // After failures the refresh runs with force set to false; a clean result refreshes
            // with the default of true.
            RefreshSelectedOptimizeOrder(ids, false);

            return true;
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        private void RefreshSelectedOptimizeOrder(List<int> ids, bool force = true)
        {
            // Re-queries the given ids through the batch query, matched on rec_id. The plain query
            // procedure and the force flag are passed along for the helper to use.
            this.RebindSelected("#optimize_order_list", "wms.PositionOptimize.batchQuery", "rec_id", ids, "wms.PositionOptimize.query", force);
        }
    }
}
