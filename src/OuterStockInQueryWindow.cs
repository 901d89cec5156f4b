/*
 * A query window for outer-warehouse stock-in orders. A search fills the paged order list, and
 * selecting a row drives the bottom tabs (details, log, notes) through OnBindTab. Batch actions
 * (cancel, return to edit, submit, check, change flag) run on the selected row ids. After each,
 * only those rows are rebound through RefreshSelectedOrders, and the errorWin field holds the most
 * recent error list dialog, which is ended on unload.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "stock/stock_outer/stock_outer_in_query.html", Style = (Style)0x50C00000u, Width = 960, Height = 640, Title = "入库调整查询")]
    class OuterStockInQueryWindow : BaseWindow<Object> {
        /// <summary>
        /// Holds only the latest error list dialog; each batch action that reports failures
        /// replaces it.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad() {
            // Maps each bottom list's selector to the query it uses, before the first search fills
            // the order list.
            this.BindAttach(new Dictionary<string, string> {
                {"#outer_in_detail_list", "wms.outer.OuterIn.getDetail"},
                {"#order_log_list", "wms.outer.OuterIn.getLog"},
                {"#note_list", "setting.CommonNote.queryByOrder"}
            });
            OnClickSearch();
        }

        protected override void OnUnload() {
            // Ends the error list dialog with the window so it does not outlive it.
            if (errorWin != null) errorWin.EndDialog();
        }

        protected Boolean? forceCheckOutPwdOpen;

        private void HideErrorList() {
            if (errorWin != null) errorWin.Hide();
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            // Query parameters are gathered from the "[qp]" fields under ".flat_bar" and passed
            // unchanged to the paged list query.
            Dictionary<string, dynamic> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#order_list").DbPageBind("wms.outer.OuterIn.query", param);
            // A new search drops the current selection context, so the note count is cleared and
            // the note list is re-attached to its query.
            Q("#note_count").SetValue(String.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        [ClickTR("#order_list")]
        void OnClickOrderList() {
            Element curOrder = Q("#order_list>tr:checked");
            // With no checked row there is no order to show, so only the note count is blanked and
            // the tabs keep their content.
            if (curOrder == null) {
                Q("#note_count").SetValue(String.Empty);
                return;
            }
            int flagId = curOrder.GetData("flag_id", 0);
            Q("#stock_outer_flag").SetValue(flagId);
            int noteCount = curOrder.GetData("note_count", 0);
            // A count of 0 shows as empty text rather than "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString(): String.Empty);
            int orderId = curOrder.RecId();
            // BindTab passes orderId on to OnBindTab, which binds the list of the tab that is
            // showing.
            this.BindTab("#bottom_tabs", OnBindTab, orderId);
        }

        [UpdatePopupUI("#order_list_menu")]
        void OnInitPopupMenu(Element e) {
            Element curOrder = Q("#order_list>tr:checked");
            if (curOrder != null) {
                // Cancel and submit are keyed on CONFIRMED, while edit and check are keyed on
                // EXAMINE_PASS. The first argument of ChangeState is true whenever the status
                // differs, so a status of CONFIRMED gives false for cancel and submit. With no
                // checked row the menu states are left as they were.
                int status = Q("#order_list>tr:checked").GetData("status", 0);
                e.Q("#mnu_cancel").ChangeState(status != (int)OUTERIN_STATUS.CONFIRMED, ElementState.STATE_DISABLED);
                e.Q("#mnu_submit").ChangeState(status != (int)OUTERIN_STATUS.CONFIRMED, ElementState.STATE_DISABLED);
                e.Q("#mnu_edit").ChangeState(status != (int)OUTERIN_STATUS.EXAMINE_PASS, ElementState.STATE_DISABLED);
                e.Q("#mnu_check").ChangeState(status != (int)OUTERIN_STATUS.EXAMINE_PASS, ElementState.STATE_DISABLED);
            }
        }

        [DblClickTR("#order_list")]
        [Click("#btn_edit")]
        private void OnDblClickOrderList()
        {
            Element el = Q("#order_list>tr:checked");
            if (el == null)
                Alert("请选择业务单");
            else
            {
                StockOuterInParam param = new StockOuterInParam()
                {
                    orderId = el.RecId()
                };
                // Only an IDOK result rebinds that row from the database and refreshes the detail
                // list.
                if (DoModal<StockOuterInWindow, StockOuterInParam>(null, param) == IDOK)
                {
                    RefreshOuterIn(el.RecId());
                    Q("#outer_in_detail_list").DbRefresh();
                }
                // The flag select and flag menu are refreshed whatever the dialog returned, and
                // the select is reset to the row's flag_id.
                Element stockOuterFlag = Q("#stock_outer_flag");
                stockOuterFlag.DbRefresh();
                stockOuterFlag.SetValue(el.GetData("flag_id", 0));
                Q("#mnu_chg_flag").Xcall("refresh", -2);
            }
        }

        protected void RefreshOuterIn(int outerInId)
        {
            Row outerIn = DB.Row("wms.outer.OuterIn.get", outerInId);
            // Rebinds just the one row whose rec_id matches, using the single-order query result,
            // instead of reloading the whole paged list.
            Q(string.Format("#order_list > tr[rec_id={0}]", outerInId)).Bind(outerIn, "rec_id", "wms.outer.OuterIn.query");
        }

        [Click("[import_code=stock_outer] button")]
        void OnClickImport() {
            Object result = Q("[import_code=stock_outer]").Import();
            // A dictionary result is handled as an exception and returns before the list refresh.
            // Any other result refreshes the list, and an alert is shown only when it converts to
            // 1.
            if (result is Dictionary<string, dynamic>) {
                ShowException(result);
                return;
            }
            else {
                if (result.ToInteger() == 1) 
                    Alert("导入步骤完成");
            }
            Q("#order_list").DbRefresh();
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch() {
            // Expanding another tab reruns the selection handler, so the newly visible tab is
            // bound for the checked order.
            OnClickOrderList();
        }

        void OnBindTab(String name, Element el, int orderId) {
            switch (name) {
                case "outer_in_detail":
                    el.Q("#outer_in_detail_list").DbBind("wms.outer.OuterIn.getDetail", orderId);
                    break;
                case "order_log":
                    el.Q("#order_log_list").DbBind("wms.outer.OuterIn.getLog", orderId);
                    break;
                case "note_list":
                    // Notes are looked up by the OUTSTOCK_ORDER relate type plus the order id, the
                    // same pair OnAddNote saves under.
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", (int)WMS_RELATE_TYPE.OUTSTOCK_ORDER, orderId);
                    break;
            }
        }

        [Command("#mnu_cancel")]
        void OnCancel() {
            var ids = Q("#order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择外仓入库单");
                return;
            }
            if (!Confirm("确定取消外仓入库单？"))
                return;
            // The batch call returns a list of per-order failures. The selected rows are rebound
            // before it is checked, so orders that did succeed show their new state even when
            // others fail.
            var errorList = (IList)DB.Call("wms.outer.OuterIn.batchCancel", ids);
            RefreshSelectedOrders(ids);
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "取消外仓入库单失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "外仓入库单编号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
        }

        [Command("#mnu_edit")]
        void OnReturnEdit() {
            var ids = Q("#order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择外仓入库单");
                return;
            }
            if (!Confirm("确定返回编辑外仓入库单？"))
                return;
            // Same flow as OnCancel: confirm, call, rebind the selected rows, then list any
            // failures keyed by order_id.
            var errorList = (IList)DB.Call("wms.outer.OuterIn.returnEdit", ids);
            RefreshSelectedOrders(ids);
            if (errorList != null && errorList.Count > 0)
            {
                 errorWin =ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "返回编辑外仓入库单失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "外仓入库单编号" }, { "error", "错误原因" } },
                    Rows = errorList
                 });
            }
        }

        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        void OnSubmit() {
            var ids = Q("#order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择业务单据");
                return;
            }
            // Unlike the other batch actions, submit asks for no confirmation.
            var errorList = (IList)DB.Call("wms.outer.OuterIn.batchSubmit", ids);
            RefreshSelectedOrders(ids);
            if (errorList != null && errorList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "外仓入库单提交失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "外仓入库单编号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
        }

        [Command("#mnu_check")]
        [Click("#btn_check")]
        void OnCheck() {
            var ids = Q("#order_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选外仓入库单");
                return;
            }
            if (!Confirm("确定审核单据？"))
                return;
            // Same flow as OnCancel, using the batch check call.
            var errorList = (IList)DB.Call("wms.outer.OuterIn.batchCheck", ids);
            RefreshSelectedOrders(ids);
            if (errorList != null && errorList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "外仓入库单审核失败列表",
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "外仓入库单编号" }, { "error", "错误原因" } },
                    Rows = errorList
                });
            }
        }

        [Click("#btn_add_note")]
        void OnAddNote() {
            Element curOrder = Q("#order_list > tr:checked");
            if (curOrder == null) {
                Alert("请选择业务单");
                return;
            }
            int orderId = curOrder.RecId();
            var param = new NoteEditParams() {
                Type = (int)WMS_RELATE_TYPE.OUTSTOCK_ORDER, 
                OrderId = orderId
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK) {
                // After IDOK the new count is read back from param.NoteCount. It is written into
                // the row's data and the count label so the list need not be reloaded.
                Q(string.Format("#order_list > tr[rec_id={0}]", orderId)).SetData("note_count", param.NoteCount);
                Q("#note_count").SetValue(param.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        void OnModifyNote() {
            Element selectNote = Q("#note_list > tr:checked");
            if (selectNote == null) {
                Alert("请选择便签");
                return;
            }
            // An existing note is edited by its rec_id, and the dialog is seeded with the text of
            // the row's message field.
            var param = new NoteEditParams() {
                NoteRecId = selectNote.RecId(),
                Message =  selectNote.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK) {
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_flag")]
        void OnClickFlag() {
            // The flag dialog's result is ignored, and both flag controls are refreshed afterwards
            // in case flags were changed.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OUTER_IN);
            Q("#stock_outer_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#stock_outer_flag")]
        [Command("#mnu_chg_flag > li")]
        void OnChgFlag(Element e)
        {
            // The select path and the menu-item path share this handler. For an li the tag test
            // short-circuits, so option:checked is looked at only for the select. A select option
            // marked "unuse" resets the select to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            var ids = Q("#order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要修改的订单");
                return;
            }
            if (!Confirm("确定要修改标记吗?"))
                return;
            // A menu item carries its flag in its value attribute (0 if absent), and the select
            // supplies its own integer value.
            int flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            DB.Exec("wms.outer.OuterIn.changeFlag", ids, flagId);
            RefreshSelectedOrders(ids);
        }

        private void RefreshSelectedOrders(List<int> ids, Boolean force = true)
        {
            // Fetches only the given ids through the batch query and rebinds the matching rows by
            // rec_id. force defaults to true at every call site here.
            this.RebindSelected("#order_list", "wms.outer.OuterIn.batchQuery",
                                       "rec_id", ids, "wms.outer.OuterIn.query", force);
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            List<int> ids = Q("#order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要打印的调整入库业务单");
                return;
            }
            // The sort type is read once per click and captured by the lambda. The template and
            // ext arguments are not used when loading the print data.
            int sortType = Q("#print_stockin_sort_type").IntegerValue;
            Func<PrintTemplate, List<Int32>, Object, IList> GetOrderData =
               (PrintTemplate template, List<int> orderIds, Object ext) =>
               {
                   return (IList)DB.Call("wms.outer.OuterIn.getPrintData",
                                        orderIds, sortType);
               };
            Boolean preview = true;
            // The plain print button previews, while the "more" button prints with preview set to
            // false.
            if (btn.Test("#btn_print_more"))
                preview = false;
            PrintHelper.Print(this, "调整入库单", "stock_outerin", ids, GetOrderData, preview, null);
        }
        
    }
}
