/*
 * Drives the other stock-in order query screen. It loads a paged order list, binds the detail, log
 * and note tabs to the checked row, and runs batch actions on the selected rows. Most batch
 * actions follow one pattern: collect the selected row ids, confirm, and call a backend procedure
 * that returns a list of per-order failures. They then rebind just those rows through
 * RefreshSelectedOrders and show any failures in ErrorListWindow. orderSearchHeader is filled on
 * load before the first search and is passed to every later page bind of the order list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(Title = "其它入库业务单", View = "stock/stock_other/stock_other_in_query.html", Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class StockOtherInQueryWindow : BaseWindow<object> {
        /// <summary>
        /// Header map returned by LoadCustomPropName for the #prop columns; each DbPageBind2 of the
        /// order list receives it.
        /// </summary>
        private Dictionary<string, string> orderSearchHeader;
        /// <summary>
        /// Latest error list window opened by a batch action; each new failure list overwrites it,
        /// and OnUnload ends it.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Cached answer to whether the force checkout password setting is on; null means it has
        /// not been read yet, so GetForceCheckoutPwd queries it at most once per window.
        /// </summary>
        protected bool? forceCheckOutPwdOpen = null;
        public StockOtherInQueryWindow() {

        }

        protected override void OnLoad() {
            // The default creation range runs from 30 days before today to tomorrow, so orders
            // created today fall inside it; each date is written both as the value and as the
            // defval attribute.
            DateTime now = DateTime.Now;
            string dateFrom = now.AddDays(-30).ToString("yyyy-MM-dd");
            this.Q("#create_from").SetValue(dateFrom, true).SetAttr("defval", dateFrom, true);
            string dateTo = now.AddDays(1).ToString("yyyy-MM-dd");
            this.Q("#create_to").SetValue(dateTo, true).SetAttr("defval", dateTo, true);
            // Only the #prop load's header map is kept; the #specprop load's result is discarded.
            orderSearchHeader = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_IN_ORDER, "prop", "#prop", string.Empty, true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_IN_ORDER, string.Empty, "#specprop", string.Empty, true);
            // Attaches the three bottom lists to their query names without an order id; OnBindTab
            // loads their rows later for the checked order.
            this.BindAttach(new Dictionary<string, string>{            
                {"#other_in_detail_list", "wms.stockother.InQuery.getDetail"},
                {"#order_log_list", "wms.stockother.InQuery.getLog"},
                {"#note_list","setting.CommonNote.queryByOrder"}
            });
            // With sys_not_show_bigdata_onload on, the order list is only attached to its query
            // and stays empty until the user searches; otherwise, including when the setting is
            // missing, the first search runs at once.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                Q("#order_list").Xcall("attach", "wms.stockother.InQuery.query");
            } else {
                OnClickSearch();
            }
        }

        protected override void OnUnload() {
            // Ends the error list window left open by a batch action so it does not outlive this
            // window.
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        [GotFocus(".flat_bar widget[delay_fill]")]
        private void OnLoadGoodsProp(Element e) {
            // Delay-filled widgets in the search bar load their options on first focus, passing
            // their src attribute, or 0 when it is missing.
            e.FillDelay(CustomAttrType.STOCK_OTHER_IN_ORDER, e.AttrInt("src", 0));
        }

        private void HideErrorList() {
            if (errorWin != null)
                errorWin.Hide();
        }

        [Click("#btn_search")]
        private void OnClickSearch() {
            // A create_from or create_to equal to the all-zero timestamp is removed, so the query
            // gets no bound on that side instead of a zero date.
            var time0 = "0000-00-00 00:00:00";
            //先把queryParams取出来，然后判断query的值是否存在，将数值传入
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            if (queryParams.ContainsKey("create_from") && time0.Equals(queryParams["create_from"].ToString())) {
                queryParams.Remove("create_from");
            }
            if (queryParams.ContainsKey("create_to") && time0.Equals(queryParams["create_to"].ToString())) {
                queryParams.Remove("create_to");
            }
            OnClickSearchImpl(queryParams);
        }

        /// <summary>
        /// Rebinds the order list with the header map, the filters and an optional imported column
        /// of numbers. It then clears the note count and reattaches the note list, so notes of the
        /// previous selection no longer show.
        /// </summary>
        private void OnClickSearchImpl(Dictionary<string, object> queryParams, string[] columnData = null) {
            this.Q("#order_list").DbPageBind2("wms.stockother.InQuery.query", orderSearchHeader, queryParams, columnData);
            Q("#note_count").SetValue(string.Empty, true);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        [MouseClick("#btn_search_by_other_in_no")]
        private void OnClickSearchByTid(Element e) {
            // Only #btn_search_by_other_in_no is routed here, so the switch always selects search
            // type 1 with a 40 character limit; any other id would keep type 0 and a limit of 100.
            string id = e.Attr("id");
            string searchType = "0";
            string columnName = string.Empty;
            int maxCharCount = 100;
            switch (id) {
                case "btn_search_by_other_in_no":
                    searchType = "1";
                    columnName = "入库业务单号";
                    maxCharCount = 40;
                    break;
            }
            ExcelColumnImportParams param = new ExcelColumnImportParams();
            param.Title = "导入" + columnName;
            param.ColumnName = columnName;
            param.MaxCharCount = maxCharCount;
            // On OK the imported numbers replace all search bar filters: the query receives only
            // import_no_type and the column data.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                OnClickSearchImpl(new Dictionary<string, object>() { { "import_no_type", searchType } }, param.ColumnData);
            }
        }

        [ClickTR("#order_list")]
        private void OnClickOrderList() {
            var orderElement = Q("#order_list>tr:checked");
            // With no checked row, only the note count is cleared; the flag select and the bottom
            // tabs are left untouched.
            if (orderElement == null) {
                Q("#note_count").SetValue(string.Empty, true);
                return;
            }
            var flag_id = orderElement.GetData("flag_id", 0);
            Q("#stock_other_flag").SetValue(flag_id, true);
            var note_count = orderElement.GetData("note_count", 0);
            // A note count of 0 is shown as empty text rather than as 0.
            Q("#note_count").SetValue(note_count > 0 ? note_count.ToString() : string.Empty, true);
            var order_id = orderElement.RecId();
            // BindTab calls OnBindTab with the tab name, its element and this order id, so the
            // visible tab loads rows for the new selection.
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), order_id);
        }


        [UpdatePopupUI("#order_list_menu")]
        private void OnInitPopupMenu(Element e) {
            // Menu items follow the checked row's status: cancel and submit are enabled only at
            // status 1, and return-edit and check only at status 10. For example, status 10
            // disables cancel and submit. With no checked row, the item states stay as they were.
            var orderElement = Q("#order_list>tr:checked");
            if (orderElement != null) {
                var status = Q("#order_list>tr:checked").GetData("status", 0);
                e.Q("#mnu_cancel").ChangeState(status != 1, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_submit").ChangeState(status != 1, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_edit").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
                e.Q("#mnu_check").ChangeState(status != 10, ElementState.STATE_DISABLED, true);
            }
        }

        [DblClickTR("#order_list")]
        [Click("#btn_edit")]
        private void OnDblClickOrderList() {
            var orderElement = Q("#order_list>tr:checked");
            if (orderElement == null) {
                Alert("请选择业务单");
                return;
            }
            var rec_id = orderElement.RecId();

            // After an OK edit, only this row is refetched and the detail list refreshed. The flag
            // select and flag menu below are refreshed whatever the dialog returned.
            if (DoModal<StockOtherInWindow, int>(null, rec_id) == IDOK) {
                RefreshStockinOther(orderElement.RecId());
                this.Q("#other_in_detail_list").DbRefresh();
            }
            var flagElement = Q("#stock_other_flag");
            flagElement.DbRefresh();
            int default_flag_id = orderElement.GetData("flag_id", 0);
            flagElement.SetValue(default_flag_id, true);
            this.Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// Refetches one order by id and rebinds the matching rec_id row of the order list in
        /// place, without reloading the page.
        /// </summary>
        protected void RefreshStockinOther(int stockinOtherId) {
            var row = DB.Row("wms.stockother.InQuery.get", stockinOtherId);
            var _processTr = this.Q(string.Format("#order_list > tr[rec_id={0}]", stockinOtherId));
            _processTr.Bind(row, "rec_id", "wms.stockother.InQuery.query");
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch() {
            OnClickOrderList();
        }

        /// <summary>
        /// Tab names other than these three load nothing. Notes are queried with order type 20, the
        /// same type OnAddNote passes, and through the window's #note_list rather than the tab
        /// element.
        /// </summary>
        private void OnBindTab(string name, Element el, int orderId) {
            switch (name) {
                case "other_in_detail":
                    el.Q("#other_in_detail_list").DbBind("wms.stockother.InQuery.getDetail", orderId);
                    break;
                case "order_log":
                    el.Q("#order_log_list").DbBind("wms.stockother.InQuery.getLog", orderId);
                    break;
                case "note_list":
                    Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 20, orderId);
                    break;
            }
        }

        [Command("#mnu_cancel")]
        private void OnCancel() {
            var orderIds = Q("#order_list").SelectedRowsId(false);
            if (orderIds.Count == 0) {
                Alert("请选择其它入库单");
                return;
            }
            if (!Confirm("确定取消其它入库单？")) {
                return;
            }
            // The procedure returns the orders it could not cancel. Rows are refreshed before the
            // list is shown, so the successful ones already show their new state.
            IList errList = (IList)DB.Call("wms.stockother.In.cancel", orderIds);
            RefreshSelectedOrders(orderIds);
            //显示处理失败的列表
            if (errList != null && errList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "取消其它入库单失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList {
                        { "order_no", "业务单编号" }, { "error", "错误原因" }
                    },
                    Rows = errList
                });
            }
        }

        [Command("#mnu_edit")]
        private void OnReturnEdit() {
            var orderIds = Q("#order_list").SelectedRowsId(false);
            if (orderIds.Count == 0) {
                Alert("请选择其它入库单");
                return;
            }
            if (!Confirm("确定返回编辑其它入库单？")) {
                return;
            }
            // Same flow as cancel: refresh the selected rows, then list any orders that could not
            // return to edit.
            IList errList = (IList)DB.Call("wms.stockother.In.returnEdit", orderIds);
            RefreshSelectedOrders(orderIds);
            //显示处理失败的列表
            if (errList != null && errList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "返回编辑其它入库单失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList {
                        { "order_no", "其它入库单编号" }, { "error", "错误原因" }
                    },
                    Rows = errList
                });
            }
        }

        [Command("#mnu_submit")]
        [Click("#btn_submit")]
        private void OnSubmit() {
            // Unlike the other status actions, submit runs without a confirm prompt.
            var orderIds = Q("#order_list").SelectedRowsId(false);
            int orderCount = orderIds.Count;
            if (orderCount == 0) {
                Alert("请选择业务单据");
                return;
            }
            IList errList = (IList)DB.Call("wms.stockother.In.submit", orderIds);
            RefreshSelectedOrders(orderIds);
            //显示处理失败的列表
            if (errList != null && errList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "业务单提交失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList {
                        { "order_no", "业务单编号" }, { "error", "错误原因" }
                    },
                    Rows = errList
                });
            }
        }

        [Command("#mnu_check")]
        [Click("#btn_check")]
        private void OnCheck() {
            var orderIds = Q("#order_list").SelectedRowsId(false);
            int orderCount = orderIds.Count;
            if (orderCount == 0) {
                Alert("请选择业务单");
                return;
            }
            if (!Confirm("确定审核业务单据？")) {
                return;
            }

            // Orders that fail the check come back in errList; the rest are refreshed along with
            // them.
            IList errList = (IList)DB.Call("wms.stockother.In.check", orderIds);
            RefreshSelectedOrders(orderIds);
            //显示处理失败的列表
            if (errList != null && errList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "业务单审核失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList {
                        { "order_no", "业务单编号" }, { "error", "错误原因" }
                    },
                    Rows = errList
                });
            }
        }

        [Command("#mnu_recheck")]
        private void OnReturnCheck() {
            var orderIds = Q("#order_list").SelectedRowsId(false);
            int orderCount = orderIds.Count;
            if (orderCount == 0) {
                Alert("请选择其它入库单");
                return;
            }
            if (!Confirm("确定驳回审核其它入库单？")) {
                return;
            }

            // Reverts the check on the selected orders and lists any orders whose check could not
            // be reverted.
            IList errList = (IList)DB.Call("wms.stockother.In.revert", orderIds);
            RefreshSelectedOrders(orderIds);
            //显示处理失败的列表
            if (errList != null && errList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "其它入库单驳回审核失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList {
                        { "order_no", "业务单编号" }, { "error", "错误原因" }
                    },
                    Rows = errList
                });
            }
        }

        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn) {
            var orderIds = Q("#order_list").SelectedRowsId(false);
            if (orderIds.Count == 0) {
                Alert("请选择要打印的其它入库业务单");
                return;
            }
            // sortType is read once here and captured by fetchCb, so every fetch PrintHelper makes
            // during this print uses the same sort order.
            var sortType = this.Q("#print_sort_type").IntegerValue;
            Func<PrintTemplate, List<int>, object, IList> fetchCb = (PrintTemplate template, List<int> ids, object ext) => {
                var result = (IList)DB.Call("wms.stockother.InQuery.getPrintData", ids, sortType);
                return result;
            };
            //是否打印一次
            bool oneByOne = true;
            // The plain print button passes oneByOne as true; #btn_print_more passes false.
            if (btn.Test("#btn_print_more")) {
                oneByOne = false;
            }
            PrintHelper.Print(this, "其它入库业务单", "stock_otherin", orderIds, fetchCb, oneByOne);
        }

        [Command("#mnu_push_wms")]
        private void OnPushWms() {
            // Acts only on the single checked row, then refreshes it through the batch rebind with
            // a one-element id list.
            var _orderTr = Q("#order_list>tr:checked");
            if (_orderTr == null) {
                Alert("请选择业务单");
                return;
            }
            if (!Confirm("确定推送到WMS？")) {
                return;
            }
            DB.Call("wms.stockother.In.pushToWms", _orderTr.RecId());
            var idList = new List<int>();
            idList.Add(_orderTr.RecId());
            RefreshSelectedOrders(idList);
            Alert("推送成功");
        }

        [Command("#mnu_cancel_wms")]
        private void OnRevertWms() {
            // Unlike push, this refreshes the row through RefreshStockinOther's single-row
            // refetch.
            var _processTr = Q("#order_list > tr:checked");
            if (_processTr == null) {
                Alert("请选择业务单");
                return;
            }
            if (!Confirm("确定从WMS撤回单据？")) {
                return;
            }

            DB.Call("wms.stockother.In.revertFromWms", _processTr.RecId());
            RefreshStockinOther(_processTr.RecId());
            Alert("撤回成功");
        }

        [Click("#btn_add_note")]
        private void OnAddNote() {
            var _processTr = Q("#order_list > tr:checked");
            if (_processTr == null) {
                Alert("请选择业务单");
                return;
            }
            int orderId = _processTr.RecId();
            // Type 20 matches the note type that OnBindTab uses to query the note list.
            NoteEditParams noteParam = new NoteEditParams {
                Type = 20,
                OrderId = orderId
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, noteParam) == IDOK) {
                // Stores the new count in the row's note_count data, so OnClickOrderList shows it
                // on reselect without refetching the order.
                this.Q(string.Format("#order_list > tr[rec_id={0}]", orderId)).SetData("note_count", noteParam.NoteCount, true);
                Q("#note_count").SetValue(noteParam.NoteCount, true);
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote() {
            var _note = Q("#note_list > tr:checked");
            if (_note == null) {
                Alert("请选择便签");
                return;
            }
            // An existing note is edited by its id and current text alone, with no Type or OrderId
            // set.
            NoteEditParams param = new NoteEditParams {
                NoteRecId = _note.RecId(),
                Message = _note.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK) {
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_flag")]
        private void OnClickFlag() {
            // The flag select and flag menu are refreshed whatever the flag dialog returns.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OTHER_IN);
            Q("#stock_other_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        [SelectChanged("#stock_other_flag")]
        [Command("#mnu_chg_flag > li")]
        private void OnChgFlag(Element e) {
            // From the select, choosing an option marked unuse resets the select to 0 and changes
            // nothing; menu items skip this check. The new flag comes from the li's value
            // attribute or from the select's integer value.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
                e.SetValue(0, true);
                return;
            }
            var orderIds = Q("#order_list").SelectedRowsId(false);
            if (orderIds.Count == 0) {
                Alert("请选择要修改的订单");
                return;
            }
            if (!Confirm("确定要修改标记吗?")) {
                return;
            }
            int flagId = (e.TagName == "li") ? e.AttrInt("value", 0) : e.IntegerValue;
            DB.Exec("wms.stockother.In.changeFlag", orderIds, flagId);
            RefreshSelectedOrders(orderIds);
        }

        //获取强制签出密码
        protected string GetForceCheckoutPwd(Window owner) {
            // Returns "1" when no force checkout password is set. Otherwise it prompts for the
            // password and returns the typed text; a cancelled prompt throws a plain Exception, so
            // callers must catch it to abort.
            if (!forceCheckOutPwdOpen.HasValue) {
                //是否启用了强制签出密码
                forceCheckOutPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_checkout_pwd");
            }
            if (!forceCheckOutPwdOpen.Value) {
                return "1";
            }
            var param = new TextInput { Title = "请输入强制签出密码:", Password = true };
            if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { param }) == IDOK) {
                return param.Value;
            }
            throw new Exception();
        }

        /// <summary>
        /// Rebinds only the given rows of #order_list from batchQuery, matched by rec_id; every
        /// caller here keeps the default force of true.
        /// </summary>
        private void RefreshSelectedOrders(List<int> ids, bool force = true) {
            this.RebindSelected("#order_list", "wms.stockother.InQuery.batchQuery", "rec_id",
                ids, "wms.stockother.InQuery.query", force);
        }

        [Command("#mnu_stop_wait")]
        private void OnClickStopWait() {
            var orderIds = Q("#order_list").SelectedRowsId(false);
            if (orderIds.Count == 0) {
                Alert("请选择其它入库单");
                return;
            }
            if (!Confirm("确定停止等待选中的入库单吗？")) {
                return;
            }
            // Orders that cannot stop waiting are returned with a reason and shown after the
            // refresh.
            IList errList = (IList)DB.Call("wms.stockother.In.stopWait", orderIds);
            RefreshSelectedOrders(orderIds);
            //显示处理失败的列表
            if (errList != null && errList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "其它入库单停止等待失败列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList {
                        { "order_no", "其它入库单编号" }, { "error", "入库单停止等待失败的原因" }
                    },
                    Rows = errList
                });
            }
        }

        [Click("#btn_export")]
        private void OnClickExport() {
            // Opens the detail export window modally by its class name.
            this.DoModal("ExportStockOtherInDetailWindow");
        }
        [Command("#mnu_add_remark")]
        private void OnClickAddRemark(Element e) {
            var orderIds = Q("#order_list").SelectedRowsId(false);
            if (orderIds.Count == 0) {
                Alert("请选择其它入库单");
                return;
            }
            var remark = new TextInput { Title = "请输入追加备注:" };

            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remark }) != IDOK) {
                return;
            }
            // The remark is trimmed before both checks, so text of only spaces counts as empty,
            // and the 255 limit applies to the trimmed length. For example, 255 characters plus
            // trailing spaces still pass.
            string result = remark.Value.Trim();
            if (string.IsNullOrEmpty(result)) {
                Alert("请添加备注");
                return;
            }
            if (result.Length > 255) {
                Alert("追加备注超长,请修改");
                return;
            }
            IList errList = (IList)DB.Call("wms.stockother.In.addRemark", orderIds, result);
            //显示处理失败的列表
            if (errList != null && errList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "追加备注错误列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList {
                        { "order_no", "其它入库单编号" }, { "error", "错误原因" }
                    },
                    Rows = errList
                });
            }
            // Here the rows refresh after the error window opens, the reverse of the other batch
            // actions.
            RefreshSelectedOrders(orderIds);
        }

        [Click("#btn_create_vir_allocation")]
        private void OnCreateVirAllocation() {
            // Accepts between 1 and 50 checked non-header rows.
            List<Element> _orders = Q("#order_list").A(":root > tr:not(.header):checked");
            if (_orders.Count <= 0) {
                Alert("请选择入库单");
                return;
            }
            if (_orders.Count > 50) {
                Alert("最多选择50条入库单");
                return;
            }
            List<int> refreshIdList = new List<int>();
            List<string> refreshNoList = new List<string>();
            string stockInNos = string.Empty;
            _orders.ForEach(o => {
                int id = o.RecId();
                refreshIdList.Add(id);
                refreshNoList.Add(o.Field("other_in_no").StringValue);
                // stockInNos keeps a short comma list for the allocation window: a number is
                // appended only while the text is under 25 characters. With 12-character numbers,
                // the length goes 0, 13, 26, so only the first two are kept. refreshNoList still
                // gets every number.
                if (stockInNos.Length < 25) {
                    stockInNos += o.Field("other_in_no").StringValue + ",";
                }
            });
            // The server checks the status of all selected orders first. A single order skips the
            // confirm; several orders need it.
            bool result = (bool)DB.Call("wms.stockother.InQuery.checkOtherInStatusForVirtualWarehouseAllocation", refreshIdList);
            if (result) {
                if (_orders.Count > 1 && !Confirm("是否要针对所选的多个单据创建虚拟仓库存分配策略？")) {
                    return;
                }
            } else {
                Alert("只有入库单状态为待入库、部分入库时才可以生成");
                return;
            }
            // Any rows returned are reasons the allocation cannot be created. They are shown in an
            // error window that is not kept in errorWin.
            IList errList = (IList)DB.Call("setting.strategy.VirtualWarehouse.queryPurchaseInAllocation", refreshIdList, 0, 1, new ArrayList());
            if (errList.Count > 0) {
                //显示处理失败的列表
                ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "生成失败原因",
                    Head = new CommonUtil.TupleList {
                    { "order_no", "单据编号" }, { "error", "错误原因" }
                },
                    Rows = errList
                });
            } else {
                // Drops the trailing comma. stockInNos always holds at least one number here,
                // because at least one row was checked and the first append happens at length 0.
                stockInNos = stockInNos.Remove(stockInNos.LastIndexOf(","), 1);
                VirtualWarehouseAllocationParams param1 = new VirtualWarehouseAllocationParams();
                param1.purchaseOrderIds = refreshIdList;
                param1.purchaseNos = stockInNos;
                param1.purchaseOrderNos = refreshNoList;
                param1.type = 1;
                if (DoModal<VirtualWarehouseAllocationStrategyWindow, VirtualWarehouseAllocationParams>(null, param1) == IDOK) {
                    Alert("创建成功");
                    return;
                }
            }
        }
    }
}
