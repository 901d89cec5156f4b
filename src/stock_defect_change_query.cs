/*
 * Manages stock defect change orders. It searches and pages them, shows details, stock-out and
 * stock-in orders, serial numbers and log in bottom tabs, and runs remark, return-to-edit, cancel,
 * submit, check, commit, revert, print and export actions on the selected rows. The status actions
 * read the selected record ids and call a DefectChangeManage server method. Any returned failure
 * rows are shown in an ErrorListWindow kept in errorWin, and the rows are then rebound through
 * RefreshSelectedOrders. The popup menu enables actions by the checked row's status. A second
 * small window pages an export query.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(Title = "正残转换单管理", View = "stock/stock_defect/stock_defect_change_query.html",
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION,
        Width = 960, Height = 640)]
    class StockDefectChangeQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the most recently shown error list window, so it can be hidden after a clean check
        /// or ended on unload.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad()
        {
            Q("#defect_change_detail_list").Xcall("attach", "wms.stockdefect.DefectChangeManage.getDetail");
            Q("#stockout_order_list").Xcall("attach", "wms.stockdefect.DefectChangeManage.getStockoutOrder");
            Q("#stockin_order_list").Xcall("attach", "wms.stockdefect.DefectChangeManage.getStockinOrder");
            Q("#defect_change_sn_detail_list").Xcall("attach", "wms.stockdefect.DefectChangeManage.getDefectSnList");
            // The log list is attached to the same query that OnBindTab binds it with,
            // getDefectChangeLog.
            Q("#defect_change_log_list").Xcall("attach", "wms.stockdefect.DefectChangeManage.getDefectChangeLog");
            // Runs the first search on open, so the list is filled without a click.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (null != errorWin)
            {
                // Ends the error list window, if one was shown, when this window unloads.
                errorWin.EndDialog(IDOK);
            }
        }

        /// <summary>
        /// Hides the error list rather than ending it, so errorWin still refers to the same window.
        /// </summary>
        void HideErrorList()
        {
            if (null != errorWin)
            {
                errorWin.Hide();
            }
        }
        #region 搜索
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#defect_change_list").DbPageBind("wms.stockdefect.DefectChangeManage.query", param);
        }
        #endregion

        #region 订单列表状态更新
        [ClickTR("#defect_change_list")]
        void OnClickOrderList()
        {
            Element tr = Q("#defect_change_list>tr:checked");
            if (tr == null)
                return;

            int recId = tr.RecId();
            // BindTab passes recId on to OnBindTab as changeId.
            this.BindTab("#bottom_tabs", OnBindTab, recId);
        }

        [DblClickTR("#defect_change_list")]
        void OnDblClickOrderList()
        {
            Element tr = Q("#defect_change_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择正残转换单");
                return;
            }

            int recId = tr.RecId();
            // Opens the editing window for this order id. Only an IDOK result refreshes the row
            // and the detail and serial number lists.
            if (IDOK == this.DoModal<StockDefectChangeWindow, int>(null, recId))
            {
                RefreshSelectedOrders(new List<int>() { recId });
                Q("#defect_change_detail_list").DbRefresh();
                Q("#defect_change_sn_detail_list").DbRefresh();
            }
        }

        #endregion

        #region 添加备注
        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            List<int> ids = Q("#defect_change_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择正残转换单");
                return;
            }

            TextInput remark = new TextInput() { Title = "请输入追加备注:" };
            // Cancelling the input dialog leaves the orders untouched.
            if (IDOK != this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remark }))
                return;
            var text = remark.Value.Trim();
            // Input that is blank or only whitespace trims to empty and is skipped without a
            // server call.
            if (string.IsNullOrEmpty(text))
                return;

            DB.Exec("wms.stockdefect.DefectChangeManage.addRemark", ids, text);

            RefreshSelectedOrders(ids);
        }
        #endregion

        #region 正残转换单返回编辑
        [Click("#btn_return_edit"), Command("#mnu_edit")]
        void OnReturnEdit()
        {
            List<int> ids = Q("#defect_change_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择正残转换单");
                return;
            }

            if (!Confirm("确定返回编辑正残转换单？"))
                return;

            // Rows returned by returnEdit are listed as failures under the order_no and error
            // columns. All selected ids are refreshed afterwards, failed ones included, so every
            // row shows its current server state.
            RowSet errors = DB.Rows("wms.stockdefect.DefectChangeManage.returnEdit", ids);
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "返回编辑正残转换单失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "正残转换单编号" }, { "error", "错误原因" } },
                    Rows = errors,
                });
            }

            //刷新
            RefreshSelectedOrders(ids);
        }
        #endregion

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnClickOrderList();
        }

        void OnBindTab(string name, Element el, int changeId)
        {
            switch (name)
            {
                // Each tab binds its list by the order id. Some lookups go through el, the tab
                // element, and others through the whole window.
                case "defect_change_detail":
                    el.Q("#defect_change_detail_list").DbBind("wms.stockdefect.DefectChangeManage.getDetail", changeId);
                    break;
                case "stockout_order":
                    Q("#stockout_order_list").DbBind("wms.stockdefect.DefectChangeManage.getStockoutOrder", changeId);
                    break;
                case "stockin_order":
                    Q("#stockin_order_list").DbBind("wms.stockdefect.DefectChangeManage.getStockinOrder", changeId);
                    break;
                case "defect_change_sn_detail":
                    el.Q("#defect_change_sn_detail_list").DbBind("wms.stockdefect.DefectChangeManage.getDefectSnList", changeId);
                    break;
                case "defect_change_log":
                    el.Q("#defect_change_log_list").DbBind("wms.stockdefect.DefectChangeManage.getDefectChangeLog", changeId);
                    break;
            }
        }

        #region 右键菜单
        [UpdatePopupUI("#defect_change_list_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element tr = Q("#defect_change_list>tr:checked");
            if (tr != null)
            {
                // Each menu pair is enabled at one status only: 20 for cancel and submit, 30 for
                // edit and check, 40 for revert and commit. A row at any other status disables all
                // six items. With no checked row, the items keep their previous states.
                int status = Q("#defect_change_list>tr:checked").GetData("status", 0).ToInteger();
                e.ForEach(el => { el.ChangeState(status != 20, ElementState.STATE_DISABLED, true); }, "#mnu_do_cancel,#mnu_submit");
                e.ForEach(el => { el.ChangeState(status != 30, ElementState.STATE_DISABLED, true); }, "#mnu_edit,#mnu_check");
                e.ForEach(el => { el.ChangeState(status != 40, ElementState.STATE_DISABLED, true); }, "#mnu_revert,#mnu_commit");
            }
        }
        #endregion

        #region 取消
        [Command("#mnu_do_cancel"), Click("#btn_do_cancel")]
        void OnCancel()
        {
            List<int> ids = Q("#defect_change_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择正残转换单");
                return;
            }

            if (!Confirm("确定取消正残转换单？"))
                return;

            // The cancel result is read as a list of failure rows. An empty list means no error
            // window, only a refresh.
            IList errors = DB.Call("wms.stockdefect.DefectChangeManage.cancel", ids) as IList;
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "取消正残转换单失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "正残转换单编号" }, { "error", "错误原因" } },
                    Rows = errors,
                });
            }

            RefreshSelectedOrders(ids);
        }
        #endregion

        #region 标记已完成状态
        [Command("#mnu_submit"), Click("#btn_submit")]
        void OnSubmit()
        {
            List<int> ids = Q("#defect_change_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择正残转换单");
                return;
            }


            // Submit failures from the server are shown, and all selected rows are still
            // refreshed.
            IList errors = DB.Call("wms.stockdefect.DefectChangeManage.submit", ids) as IList;
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "提交正残转换单失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "正残转换单编号" }, { "error", "错误原因" } },
                    Rows = errors,
                });
            }

            RefreshSelectedOrders(ids);
        }
        #endregion

        #region 审核
        [Command("#mnu_check"), Click("#btn_check")]
        void OnCheck()
        {
            List<int> orders = Q("#defect_change_list").SelectedRowsId(false);
            int size = orders.Count;
            if (size == 0)
            {
                Alert("请选择正残转换单");
                return;
            }

            if (!Confirm("确定审核正残转换单？"))
                return;
            // MakeTransferCheck shows any failures and refreshes the rows itself, so nothing is
            // left to do here whatever it returns.
            if (!this.MakeTransferCheck(orders))
            {
                return;
            }
        }
        #endregion

        #region 确认转换
        [Command("#mnu_commit"), Click("#btn_commit")]
        void OnCommit()
        {
            List<int> ids = Q("#defect_change_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择正残转换单");
                return;
            }

            // commitChange failures are listed under the same order_no and error columns as the
            // other actions.
            IList errors = DB.Call("wms.stockdefect.DefectChangeManage.commitChange", ids) as IList;
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "确认转换正残转换单失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "正残转换单编号" }, { "error", "错误原因" } },
                    Rows = errors
                });
            }

            RefreshSelectedOrders(ids);
        }
        #endregion


        /// <summary>
        /// Returns true only when batchCheck reports no failure rows, by inverting the result of
        /// ShowCheckErrorList.
        /// </summary>
        bool MakeTransferCheck(List<int> orders)
        {
            IList errors = DB.Call("wms.stockdefect.DefectChangeManage.batchCheck", orders) as IList;
            return !this.ShowCheckErrorList(errors);
        }

        bool MakeOuterTransferCheck(List<int> orders)
        {
            IList errors = DB.Call("wms.outer.OuterTransfer.batchCheck", orders) as IList;
            return !this.ShowCheckErrorList(errors);
        }

        /// <summary>
        /// Returns true when rows holds failures and it has shown them. With no failures, it hides
        /// any open error list, rebinds the selected rows with force true, and rebinds them again
        /// through RefreshSelectedOrders. With failures, it opens the error list and rebinds with
        /// force false. Example: checking three orders with one failure shows one error row and
        /// returns true, so MakeTransferCheck returns false.
        /// </summary>
        bool ShowCheckErrorList(IList rows)
        {
            // The selection is read again here rather than passed in, so it is the list's
            // selection at this moment.
            List<int> rids = Q("#defect_change_list").SelectedRowsId(false);
            if (rows.Count == 0)
            {
                HideErrorList();
                this.RebindSelected("#defect_change_list", "wms.stockdefect.DefectChangeManage.batchQuery", "rec_id", rids, "wms.stockdefect.DefectChangeManage.query", true);

                RefreshSelectedOrders(rids);
                return false;
            }
            errorWin = ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "正残转换单审核失败列表",
                Key = "order_id",
                Head = new TupleList() { { "order_no", "正残转换单编号" }, { "error", "错误原因" } },
                Rows = rows,
            });

            RefreshSelectedOrders(rids, false);          //由于批量审核错误单不需要刷新 所以此处false；
            return true;
        }


        #region 驳回
        [Command("#mnu_revert"), Click("#btn_revert")]
        void OnRevert()
        {
            List<int> ids = Q("#defect_change_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择正残转换单");
                return;
            }

            if (!Confirm("确定返回驳回正残转换单？"))
                return;

            // Revert failures get their own error list, and errorWin now refers to it in place of
            // any earlier one.
            IList errors = DB.Call("wms.stockdefect.DefectChangeManage.revert", ids) as IList;
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "驳回正残转换单失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "正残转换单编号" }, { "error", "错误原因" } },
                    Rows = errors,
                });
            }
            RefreshSelectedOrders(ids);
        }
        #endregion

        /// <summary>
        /// The refresh path for the status actions. It rebinds #defect_change_list for the given
        /// ids, using batchQuery, key column rec_id and query as the full list query. force
        /// defaults to true.
        /// </summary>
        void RefreshSelectedOrders(List<int> ids, bool force = true)
        {
            this.RebindSelected("#defect_change_list", "wms.stockdefect.DefectChangeManage.batchQuery", "rec_id", ids, "wms.stockdefect.DefectChangeManage.query", force);
        }

        [Click("#btn_print"), MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<int> orders = Q("#defect_change_list").SelectedRowsId(false);
            if (orders.Count == 0)
            {
                Alert("请选择要打印的正残转换单");
                return;
            }
            // The sort type is read once here, and getData captures it for every call PrintHelper
            // makes.
            int sortType = Q("#print_sort_type").IntegerValue;
            // getData ignores template and ext and fetches print rows for whichever order ids
            // PrintHelper passes it.
            Func<PrintTemplate, List<int>, object, IList> getData = (template, orderIds, ext) =>
            {
                return DB.Call("wms.stockdefect.DefectChangeManage.getPrintData", orderIds, sortType) as IList;
            };

            bool hideConfigForm = true;
            // The plain print button hides the print configuration form, and the print-more button
            // shows it.
            if (btn.Test("#btn_print_more"))
            {
                hideConfigForm = false;
            }
            PrintHelper.Print(this, "正残转换单", "stock_defect_change", orders, getData, hideConfigForm);
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            // The export window is opened by name, and nothing follows the dialog whatever it
            // returns.
            if (DoModal("ExportStockDefectChangeWindow") == IDOK) { return; }
        }
    }

    /// <summary>
    /// A separate window that pages the DefectChangeManage export query with the filter bar's [qp]
    /// fields.
    /// </summary>
    [Window(View = "stock/stock_defect/export_stock_defect_change.html",
       Title = "正残转换明细",
       Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX,
       Width = 1024, Height = 600)]
    class ExportStockDefectChangeWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Searches on open, so the export list is filled at once.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#stock_defect_change_list").DbPageBind("wms.stockdefect.DefectChangeManage.queryExport", param);
        }
    }
}
