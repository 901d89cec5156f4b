/*
 * Runs a window for managing stock transfer orders. It shows a paged order list filled from
 * "wms.stocktransfer.Manage.query", and bottom tabs that load the checked order's detail lines,
 * stockout and stockin orders, log and notes. Most toolbar and context-menu actions follow one
 * pattern: read the selected ids, call a named backend procedure through DB, show any failure rows
 * in an ErrorListWindow, then rebind those rows through RefreshSelectedOrders. Settings read in
 * OnLoad decide cost-price masking, whether approval offers a forced path, and which password that
 * path asks for. During forced approval, ShowCheckErrorList and the inputStockoutPwd button
 * callback share state through the forceCheckPwd and forcePositionPwd fields.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
	/// <summary>
	/// The window hosts the HTML view named below; every handler in the class is wired to it
	/// through the selector attributes on each method.
	/// </summary>
	[Window(Title = "调拨单管理",
		Width = 960,
		Height = 640,
		View = "stock/stock_transfer/stock_transfer_query.html",
		Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CLIPCHILDREN)]
	class StockTransferQueryWindow : BaseWindow<object>
	{
		/// <summary>
		/// Holds the cost-price field-right result from OnLoad; when false, fieldRightJudge masks
		/// the price columns of the detail rows.
		/// </summary>
		private bool fieldRight = true;
		/// <summary>
		/// When set, a batch search by transfer number also keeps the current filter bar values
		/// instead of starting from an empty condition.
		/// </summary>
		private bool usePageParam = false;
		/// <summary>
		/// Holds the most recent non-modal failure list; each new failure list replaces it, a
		/// successful approval hides it, and unloading the window closes it.
		/// </summary>
		private ErrorListWindow errorWin;
		/// <summary>
		/// True unless "stockout_transfer_uncheck_avaliable_num" is set; while true, approval
		/// failures appear as a plain list and forced approval is never offered.
		/// </summary>
		private bool checkAvaliableNum = false;
		/// <summary>
		/// When set, the forced-approval flow asks for the position password instead of the general
		/// one.
		/// </summary>
		private bool showPositionInput = false;
		/// <summary>
		/// Both password fields are written by inputStockoutPwd; if either is non-empty after the
		/// continue button, ShowCheckErrorList retries batchCheck passing both.
		/// </summary>
		private string forceCheckPwd = string.Empty;//强制审核密码
		private string forcePositionPwd = string.Empty;//货位强制审核密码
		/// <summary>
		/// Cleared while a forced retry runs, so a failure list from that retry has no continue
		/// button; it is restored to true afterwards.
		/// </summary>
		private bool showForceBtn = true;
		protected override void OnLoad()
		{
			// Both settings are fetched in one batch call and read from the returned result.
			var cfg = DB.Cfg.GetBatch("stockout_transfer_uncheck_avaliable_num", "move_order_strong_reserve_open");
            var reserveStockConfig = cfg.GetValue("move_order_strong_reserve_open", string.Empty).ToString();
            // This is a substring test, so any setting text that contains the character 2 turns on
            // the position password prompt.
            if (reserveStockConfig.Contains("2"))
            {
                showPositionInput = true;
            }

			fieldRight = ModelUtils.HasFieldRight(FIELD_RIGHT.COST_PRICE, false);
			// A missing setting reads as false, so by default the available-quantity check stays
			// on and forced approval stays off.
			checkAvaliableNum = !cfg.GetValue("stockout_transfer_uncheck_avaliable_num", false).ToBool();

			// Each tab list is attached to the same procedure that OnBindTab later uses to bind it
			// with an order id.
			this.Q("#order_detail_list").Xcall("attach", "wms.stocktransfer.Manage.getDetail");
			this.Q("#stockout_order_list").Xcall("attach", "wms.stocktransfer.Manage.getStockoutOrder");
			this.Q("#stockin_order_list").Xcall("attach", "wms.stocktransfer.Manage.getStockinOrder");
			this.Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
			this.Q("#note_count").SetValue(string.Empty, true);
			// The first search runs before usePageParam is read; only the batch number search uses
			// that flag.
			this.OnClickSearch();
			this.usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
		}
		/// <summary>
		/// Ends a failure list that is still open, so it does not outlive this window.
		/// </summary>
		protected override void OnUnload()
		{
			if (this.errorWin != null)
				this.errorWin.EndDialog(1);
		}

		/// <summary>
		/// Only hides the list; errorWin keeps its reference, so a later failure can replace it.
		/// </summary>
		private void HideErrorList()
        {
            if (errorWin != null)
            {
				errorWin.Hide();
			}
		}

		/* 搜索框点击事件 */
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			// Builds query parameters from the filter bar elements that match [qp] and binds the
			// first page of results.
			var param = this.ToQueryParam(".flat_bar", "[qp]");
			this.Q("#order_list").DbPageBind("wms.stocktransfer.Manage.query", param);
		}

		/* 批量搜索调拨单号 */
		[MouseClick("#btn_search_by_transfer_no")]
		private void OnClickSearchByTransferNo(Element e)
		{
			// Batch search imports at most 3000 transfer numbers from one spreadsheet column.
			var fieldName = "调拨单号";
			var maxCount = 3000;
			var param = new ExcelColumnImportParams();
			param.Title = "导入" + fieldName;
			param.ColumnName = fieldName;
			param.MaxRowCount = maxCount;
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
				foreach (var item in param.ColumnData) {
					// A single entry longer than 20 characters cancels the whole search, because
					// it suggests that several numbers were pasted without being split.
					if (item.Length>20) {
						this.Alert(fieldName + "过长，请检查分隔符是否正确。");
						return;
                    }
				}
                Dictionary<string, object> queryCondition = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                // The imported numbers are sent as no_list, on top of the filter values or of an
                // empty condition, depending on usePageParam.
                queryCondition.Add("no_list", param.ColumnData);
                this.Q("#order_list").DbPageBind("wms.stocktransfer.Manage.query", queryCondition);
            }
		}

        /// <summary>
        /// When the user has the cost-price right, the method returns without changes; otherwise it
        /// overwrites out_price and total_out_price on each detail row loaded at call time with a
        /// no-permission label.
        /// </summary>
        private void fieldRightJudge() {
            var rows = this.Q("#order_detail_list").Rows();
            if (fieldRight) {
                return;
            }
            rows.ForEach((Element e) =>{
                e.Field("out_price").SetValue("无权限", true);
                e.Field("total_out_price").SetValue("无权限", true);
            });            
        }

		/*调拨单标记*/
		[ClickTR("#order_list")]
		private void OnClickOrderList()
		{
			// With no checked row, only the note badge is cleared; the tabs keep whatever they
			// last showed.
			var order = this.Q("#order_list>tr:checked");
			if (order == null) {
				this.Q("#note_count").SetValue(string.Empty, true);
				return;
			}
			var orderId = order.RecId();
			var fromWid = order.GetData("from_warehouse_id", 0);
			var toWid = order.GetData("to_warehouse_id", 0);
			var flagId = order.GetData("flag_id", 0);
			// Syncs the flag selector with the clicked order, so OnChgFlag starts from the order's
			// current flag.
			this.Q("#transfer_flag").SetValue(flagId, true);
			var noteCount = order.GetData("note_count", 0);
			// A count of zero or below leaves the badge empty; for example, 0 shows nothing and 3
			// shows "3".
			this.Q("#note_count").SetValue(noteCount <= 0 ? string.Empty : noteCount.ToString(), true);
			// Gives BindTab the OnBindTab callback together with the order id and both warehouse
			// ids, so the open tab loads this order's data.
			this.BindTab("#bottom_tabs", OnBindTab, orderId, fromWid, toWid);
		}
        /* 双击单据或点编辑按钮，进入单据详情页编辑 */
		[DblClickTR("#order_list")]
        [Click("#btn_edit")]
		private void OnDblClickOrderList()
		{
			// Needs a checked row; the editor is then chosen from the order's mode, and after OK
			// the row and all four tab lists are refreshed.
			var order = this.Q("#order_list>tr:checked");
			if (order == null) {
				this.Alert("请选择调拨单");
				return;
			}
			var orderId = order.RecId();
			var mode = order.GetData("mode", 0);
			// Mode 3 is handled like mode 5, so it opens the fast transfer editor.
			if (mode == 3) {
				mode = 5;
			}
			// Modes 5 to 10 open FastStockTransferWindow, and modes 4 and 12 open
			// StockOuterTransferNewWindow; any other mode, such as 0, 1, 2 or 11, falls through to
			// StockTransferWindow.
			if (mode >= 5 && mode <= 10) {
				if (this.DoModal<FastStockTransferWindow, int>(null, orderId) == IDOK) {
					RefreshSelectedOrders(new List<int> { orderId});
					this.Q("#order_detail_list").DbRefresh();
					this.Q("#stockout_order_list").DbRefresh();
					this.Q("#stockin_order_list").DbRefresh();
					this.Q("#note_list").DbRefresh();
				}
			} else if(mode == 4 || mode == 12) {
				if (this.DoModal<StockOuterTransferNewWindow, int>(null, orderId) == IDOK) {
					RefreshSelectedOrders(new List<int> { orderId });
					this.Q("#order_detail_list").DbRefresh();
					this.Q("#stockout_order_list").DbRefresh();
					this.Q("#stockin_order_list").DbRefresh();
					this.Q("#note_list").DbRefresh();
				}
			}else if (this.DoModal<StockTransferWindow, int>(null, orderId) == IDOK) {
				RefreshSelectedOrders(new List<int> { orderId });
				this.Q("#order_detail_list").DbRefresh();
				this.Q("#stockout_order_list").DbRefresh();
				this.Q("#stockin_order_list").DbRefresh();
				this.Q("#note_list").DbRefresh();
			}
		}

		/* 点击“返回编辑”按钮事件 */
		[Click("#btn_return_edit"), Command("#mnu_edit")]
		private void OnReturnEdit()
		{
			// Works on every selected row, not only the checked one; SelectedRowsId(false)
			// supplies those ids to the batch procedures used by this handler and the ones below.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定返回编辑调拨单？")) {
				return;
			}

			// Returns one row for each order that failed; orders with no row went back to editing.
			var res = DB.Rows("wms.stocktransfer.Manage.returnEdit", ids);
			if (res.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
					Title = "返回编辑调拨单失败列表",
					Key = "order_id",
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
					Rows = res
				});
			}
			// All selected ids are rebound even when some failed, so the orders that succeeded
			// show their new status.
			RefreshSelectedOrders(ids);
		}

		/* 标记类型-右键快捷菜单 */
		[Command("#mnu_add_remark")]
		private void OnClickAddRemark()
		{
			// The same note is appended to every selected order after a single prompt.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			var input = new TextInput {
				Title = "请输入追加备注:"
			};
			if (this.DoModal<TextInputWindow, InputField[]>(null, new[] { input }) != IDOK) {
				return;
			}
			var note = input.Value.Trim();
			// Trimming first means a note of only spaces is dropped without calling the backend.
			if (string.IsNullOrEmpty(note)) {
				return;
			}
			DB.Exec("wms.stocktransfer.Manage.addRemark", ids, note);
			RefreshSelectedOrders(ids);
		}

		/* =========================================== 右侧tab切换 =========================================== */
		[Expanded("#bottom_tabs")]
		private void OnBottomTabsSwitch()
		{
			// Switching tabs reruns the row-click handler so the newly shown tab is bound to the
			// current order.
			this.OnClickOrderList();
		}

		/// <summary>
		/// The tab name picks which list loads; only the detail list is paged and looked up inside
		/// the tab element, and it applies cost-price masking right after binding.
		/// </summary>
		private void OnBindTab(string name, Element el, int orderId, int fromWarehouseId, int toWarehouseId)
		{
			switch (name) {
				case "order_detail":
					el.Q("#order_detail_list").DbPageBind("wms.stocktransfer.Manage.getDetail", orderId);
					fieldRightJudge();
					break;
				case "stockout_order":
					this.Q("#stockout_order_list").DbBind("wms.stocktransfer.Manage.getStockoutOrder", orderId);
					break;
				case "stockin_order":
					this.Q("#stockin_order_list").DbBind("wms.stocktransfer.Manage.getStockinOrder", orderId);
					break;
				case "order_log":
					el.Q("#order_log_list").DbBind("wms.StockLog.getInOutLog", 2, orderId);
					break;
                case "note_list":
					this.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 2, orderId);
                    break;
			}
		}
		/// <summary>
		/// Enables menu items by order status: submit only at 20; edit, check and outer check only
		/// at 30; revert at 40, 42 or 44; cancel at 20 or 30; both stop-wait items at 50, 62 or 64.
		/// For example, status 30 enables edit, check and cancel and disables submit. With no
		/// checked row, the states are left as they were.
		/// </summary>
		[UpdatePopupUI("#order_list_menu")]
		private void OnInitPopupMenu(Element e)
		{
			var order = this.Q("#order_list>tr:checked");
			if (order != null) {

				var status = order.GetData("status", 0).ToInteger();
				e.ForEach((Element el) => {
					el.ChangeState(status != 20, ElementState.STATE_DISABLED);
				}, "#mnu_submit");

				e.ForEach((Element el) => {
					el.ChangeState(status != 30, ElementState.STATE_DISABLED);
				}, "#mnu_edit,#mnu_check,#mnu_check_outer");

				e.ForEach((Element el) => {
					el.ChangeState(status != 40 && status != 42 && status != 44, ElementState.STATE_DISABLED);
				}, "#mnu_revert");

				e.Q("#mnu_do_cancel").ChangeState(status != 20 && status != 30, ElementState.STATE_DISABLED);
				e.Q("#mnu_stopwait").ChangeState(status != 50 && status != 62 && status != 64, ElementState.STATE_DISABLED);
				e.Q("#mnu_stopwait_rollback_stock").ChangeState(status != 50 && status != 62 && status != 64, ElementState.STATE_DISABLED);
			}
		}
		/* 终止等待 */
		[Command("#mnu_stopwait,#mnu_stopwait_rollback_stock")]
        [Click("#btn_stopwait")]
		[MouseClick("#btn_stopwait_rollback_stock")]
		private void OnStockWait(Element e)
		{
			// One handler serves four triggers; the element that fired decides whether stock is
			// rolled back.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			// rollbackStock is 1 only for the two rollback triggers, menu or button; plain
			// stop-wait sends 0.
			var rollbackStock = (e.Test("#mnu_stopwait_rollback_stock") || e.Test("#btn_stopwait_rollback_stock")) ? 1 : 0;
			var confirmMsg = rollbackStock == 1 ? "确定终止调拨单并补回库存？" : "确定终止调拨单？";
			if (!this.Confirm(confirmMsg)) {
				return;
			}
			var IfHaveBeenPushed = (int)DB.Call("wms.stocktransfer.Manage.checkOrderIfHaveBeenPushed", ids);
			// A result of 1 adds a second confirmation about the pushed inbound order; declining
			// it stops before stopWait runs.
			if (IfHaveBeenPushed == 1 && !this.Confirm("已推送调拨入库单到 WMS，请先到 WMS 取消入库单再点击停止等待，否则会导致 WMS 入库单无法回传；是否继续停止等待？")) {
				return;
			}
			var res = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.stopWait", ids, rollbackStock);
			if (res.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
					Title = "终止调拨单失败列表",
					Key = "order_id",
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
					Rows = res
				});
			}
			RefreshSelectedOrders(ids);
		}

		/// <summary>
		/// Stops the outstanding remainder of each selected order from going out, after a
		/// confirmation, then shows per-order failures.
		/// </summary>
		[Click("#btn_stop_stockout")]
		private void OnStopStockout(Element e)
		{
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定剩余部分不再出库？")) {
				return;
			}
			var res = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.stopStockout", ids);
			if (res.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
					Title = "剩余部分不再出库失败列表",
					Key = "order_id",
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
					Rows = res
				});
			}
			RefreshSelectedOrders(ids);
		}

		/* 取消 */
		[Command("#mnu_do_cancel")]
        [Click("#btn_do_cancel")]
		private void OnCancel()
		{
			// Cancels every selected order after a confirmation; failures are listed and all
			// selected rows are rebound.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定取消调拨单？")) {
				return;
			}
			var res = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.cancel", ids);
			if (res.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
					Title = "取消调拨单失败列表",
					Key = "order_id",
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
					Rows = res
				});
			}
			RefreshSelectedOrders(ids);
		}

		/* 提交调拨单 */
		[Command("#mnu_submit")]
        [Click("#btn_submit")]
		private void OnSubmit()
		{
			// Unlike the other batch actions, submit calls the backend without asking for
			// confirmation.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			var res = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.submit", ids);
			if (res.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
					Title = "提交调拨单失败列表",
					Key = "order_id",
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
					Rows = res
				});
			}
			RefreshSelectedOrders(ids);
		}

		/* 审核调拨单 */
		[Command("#mnu_check")]
        [Click("#btn_check")]
		private void OnCheck()
		{
			// Success and failure of approval are both handled inside ShowCheckErrorList through
			// MakeTransferCheck.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定审核调拨单？")) {
				return;
			}

			if (!this.MakeTransferCheck(ids)) {
				return;
			}
		}

		/// <summary>
		/// Returns true only when batchCheck returns no failure rows, because ShowCheckErrorList
		/// returns false for an empty list.
		/// </summary>
		private bool MakeTransferCheck(List<int> orders)
		{
			var res = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.batchCheck", orders);
			return !this.ShowCheckErrorList(res, true);
		}

		/* 外部调拨单审核 */
		[Command("#mnu_check_outer")]
		[Click("#btn_check_outer")]
		private void OnCheckOuter()
		{
			// Approves through the outer transfer procedure; any failure rows still go through the
			// shared handler.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定审核调拨单？")) {
				return;
			}

			if (!this.MakeOuterTransferCheck(ids)) {
				return;
			}
		}

		private bool MakeOuterTransferCheck(List<int> orders)
		{
			var res = (System.Collections.IList)DB.Call("wms.outer.OuterTransfer.batchCheck", orders);
			// Passing false for showBtn means outer transfers never get the forced-approval
			// dialog.
			return !this.ShowCheckErrorList(res, false);
		}

		/// <summary>
		/// Shared result handler for both approval paths. Returns true when the caller should treat
		/// approval as failed. An empty list rebinds and refreshes the selection and returns false.
		/// The forced-approval dialog is offered only when the available-quantity check is disabled
		/// by configuration, showForceBtn is set and showBtn is true.
		/// </summary>
		private bool ShowCheckErrorList(System.Collections.IList rows,bool showBtn = true)
		{
			// Reads the selection again here, so the rebinds cover whatever is selected when the
			// result is handled.
			var orderIds = this.Q("#order_list").SelectedRowsId(false);
			if (rows.Count == 0) {
                this.HideErrorList();
				this.RebindSelected("#order_list", "wms.stocktransfer.Manage.batchQuery", "transfer_id", orderIds, "wms.stocktransfer.Manage.query", true);
				this.RefreshSelectedOrders(orderIds);
				return false;
			}
			var title = "调拨单审核失败列表";

			if (!checkAvaliableNum && showForceBtn && showBtn)
            {
				//选择强制审核才能走这个
				var result = this.DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams {
					Title = title,
					Buttons = new TupleList {
						{ "fast_stock_transfer_btn_back", "返回" },
						{ "fast_stock_transfer_btn_continue", "继续" }
					},
					Click = new Action<Window, string>((self, btn) => {
						inputStockoutPwd(self, btn);
					}),
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
					Rows = rows
				});

				if(result == IDOK)
                {
					// A cancelled password prompt leaves both fields empty, so no retry happens.
					if (!string.IsNullOrEmpty(this.forceCheckPwd)|| !string.IsNullOrEmpty(this.forcePositionPwd))
                    {
						showForceBtn = false;
						try {
							// The retry calls batchCheck with both password fields; if it fails
							// again, the nested call has no continue button and shows the plain
							// failure list.
							var forceCheck = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.batchCheck", orderIds, forceCheckPwd, forcePositionPwd);
							if (forceCheck.Count == 0) {
								// This rebind passes force false, the same as the failure path
								// below.
								RefreshSelectedOrders(orderIds, false);
							} else {
								ShowCheckErrorList(forceCheck, showForceBtn);
							}
						} finally {
							showForceBtn = true;
						}
						
					}
					
				}
				// This path reports failure to the caller whatever the outcome of the forced
				// retry.
				showForceBtn = true;
				return showForceBtn;
			}

			// Without a forced path, failures open as a non-modal list stored in errorWin, and the
			// selection is rebound before returning true.
			errorWin = ErrorListWindow.Show(this, new ErrorListParams {
				Title = title,
				Key = "order_id",
				Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
				Rows = rows
			});
			RefreshSelectedOrders(orderIds, false);
			return true;

		}

		/// <summary>
		/// Runs as the button callback of the modal failure list; btnId identifies which of its two
		/// buttons was pressed.
		/// </summary>
		private void inputStockoutPwd(Window self, string btnId)
        {
			switch (btnId)
			{
				case "fast_stock_transfer_btn_continue":
					var inputPwdField = new TextInput() { heighTitle = " 请输入强制审核密码 ", Title = "请输入强制审核密码", 
						Password = true};
					var inputPositionPwdField = new TextInput() 
						{ heighTitle = " 请输入货位强制审核密码 ", Title = "请输入货位强制审核密码", Password = true };
					// Only one password prompt is shown; showPositionInput decides which one, so
					// at most one of the two fields ends up non-empty.
					if (showPositionInput)
					{
						if(this.DoModal<TextInputWindow, InputField[]>(null, new[] { inputPositionPwdField }) != IDOK)
						{
							// Cancelling the prompt clears both fields, which tells
							// ShowCheckErrorList to skip the retry.
							forceCheckPwd = string.Empty;
							forcePositionPwd = string.Empty;
						} else
						{
							forceCheckPwd = string.Empty;
							forcePositionPwd = inputPositionPwdField.Value;
						}
					} else
					{
						if(this.DoModal<TextInputWindow, InputField[]>(null, new[] { inputPwdField }) != IDOK)
						{
							forceCheckPwd = string.Empty;
							forcePositionPwd = string.Empty;
						} else
						{
							forceCheckPwd = inputPwdField.Value;
							forcePositionPwd = string.Empty;
						}
					}
					
					// The dialog ends with 1 even after a cancelled prompt; the empty fields then
					// stop any retry.
					self.EndDialog(1);
					break;
				default:
					// The back button ends with a value other than IDOK, so ShowCheckErrorList
					// retries nothing.
					self.EndDialog(7);
					break;
			}
		}
		/* 驳回 */
		[Command("#mnu_revert")]
		[Click("#btn_revert")]
		private void OnRevert()
		{
			// Rejects every selected order after a confirmation, then lists failures and rebinds.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定返回驳回调拨单？")) {
				return;
			}
			var res = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.revert", ids);
			if (res.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
					Title = "驳回调拨单失败列表",
					Key = "order_id",
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "错误原因" }
					},
					Rows = res
				});
			}
			RefreshSelectedOrders(ids);
		}

		/* 库存占用 */
		[Command("#mnu_reserve_stock")]
		private void OnReserveStock()
		{
			// Reserving stock works on a single selected row, unlike the batch actions above.
			var order = this.Q("#order_list").SelectedRow();
			if (order == null) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定此调拨单占用库存？")) {
				return;
			}
			var res = (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.reserveStock", order.RecId());
			// A null result is treated the same as an empty one: no failure list is shown.
			if (res != null && res.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams {
					Title = "库存占用失败",
					Key = "order_id",
					Head = new TupleList {
						{ "order_no", "调拨单编号" },
						{ "error", "失败原因" }
					},
					Rows = res
				});
			}
			this.RefreshSelectedOrders(new List<int> { order.RecId() });
		}

		/* 解除库存占用 */
		[Command("#mnu_release_stock")]
		private void OnReleaseStock()
		{
			// Releases the reservation of the single selected order; the call's result is not
			// checked before the row is rebound.
			var order = this.Q("#order_list").SelectedRow();
			if (order == null) {
				this.Alert("请选择调拨单");
				return;
			}
			if (!this.Confirm("确定此调拨单解除库存占用？")) {
				return;
			}
			var orderId = order.RecId();
			DB.Call("wms.stocktransfer.Manage.releaseStock", orderId);
			this.RefreshSelectedOrders(new List<int> { orderId });
		}

        /// <summary>
        /// Rebinds only the given rows through batchQuery, matched on transfer_id, with the full
        /// query procedure also given by name; the approval paths pass force false, and every other
        /// caller uses the default true.
        /// </summary>
        private void RefreshSelectedOrders(List<int> ids, bool force = true)
        {
            this.RebindSelected("#order_list", "wms.stocktransfer.Manage.batchQuery", "transfer_id",
                ids, "wms.stocktransfer.Manage.query", force);
        }

		 /*新增便签*/
		[Click("#btn_add_note")]
		private void OnAddNote()
		{
			// Creates a note for the checked order; on OK the returned NoteCount is written into
			// the row data as well as the badge.
			var order = this.Q("#order_list > tr:checked");
			if (order == null) {
				this.Alert("请选择其它调拨单");
				return;
			}
			var orderId = order.RecId();
			var p = new NoteEditParams {
				Type = 2,
				OrderId = orderId
			};
			if (this.DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK) {
				// Storing the count on the row keeps the badge correct the next time
				// OnClickOrderList reads note_count, without reloading the order list.
				this.Q($"#order_list > tr[rec_id={orderId}]").SetData("note_count", p.NoteCount);
				this.Q("#note_count").SetValue(p.NoteCount, true);
				this.Q("#note_list").DbRefresh();
			}
		}

		/*修改便签*/
		[Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
		private void OnModifyNote()
		{
			// Edits the checked note in place; only the note list is refreshed, and the row's
			// note_count is left unchanged.
			var note = this.Q("#note_list > tr:checked");
			if (note == null) {
				this.Alert("请选择便签");
				return;
			}
			var p = new NoteEditParams {
				NoteRecId = note.RecId(),
				Message = note.Field("message").Text
			};
			if (this.DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK) {
				this.Q("#note_list").DbRefresh();
			}
		}

		/*标记管理*/
		[Click("#btn_flag")]
		private void OnClickFlag()
		{
			// The dialog result is ignored, so the flag selector and the flag menu are reloaded
			// after every close.
			this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.TRANSFER);
			this.Q("#transfer_flag").DbRefresh();
			this.Q("#mnu_chg_flag").Xcall("refresh", -2);
		}
		/*修改标记*/
		[SelectChanged("#transfer_flag"), Command("#mnu_chg_flag > li")]
		private void OnChgFlag(Element e)
		{
			// When a select option marked unuse is chosen, the selector resets to 0 and no order
			// changes; menu items skip this check.
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
				e.SetValue(0, true);
				return;
			}

			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择要修改的订单");
				return;
			}
			if (!this.Confirm("确定要修改标记吗?")) {
				return;
			}
            // A menu item supplies the flag through its value attribute, defaulting to 0, while
            // the select supplies its integer value.
            var flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			DB.Exec("wms.stocktransfer.Manage.changeFlag", ids, flagId);

			this.Q("#transfer_flag").SetValue(flagId, true);
			this.RefreshSelectedOrders(ids);
		}
		/*添加服务单*/
		[Command("#mnu_new_servicecase")]
		private void OnCommandNewServiceCase()
		{
			// Pre-fills the service case with the checked order's id, number and logistics fields;
			// nothing follows when the dialog closes.
			var order = this.Q("#order_list > tr:checked");
			if (order == null) {
				this.Alert("请选择调拨单");
				return;
			}
			var p = new TaskParams();
			p.orderType = 2;
			p.orderID = order.RecId();
			p.orderNO = order.Field("transfer_no").StringValue;
			p.objectId = order.GetData("logistics_id", 0);
			p.objectName = order.Field("logistics_name").StringValue;
			p.objectType = 4;
			if (this.DoModal<NewServiceCaseWindow, TaskParams>(null, p) != IDOK) {
				return;
			}
		}

		/* =========================================== 打印 =========================================== */
		[Click("#btn_print"), MouseClick("#btn_print_more")]
		private void OnClickPrint(Element btn)
		{
			// The print sort type is read once at click time and captured by the data callback,
			// which ignores its template and ext arguments.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择要打印的调拨单");
				return;
			}
			var sortType = this.Q("#print_sort_type").IntegerValue;
			var getPrintData = new Func<PrintTemplate, List<int>, object, System.Collections.IList>((template, orderIds, ext) =>
			{
				return (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.getPrintData", orderIds, sortType);
			});
			var showViewResult = true;
			// The "more" button prints with showViewResult false; the plain button keeps it true.
			if (btn.Test("#btn_print_more")) {
				showViewResult = false;
			}

			var printResult = PrintHelper.Print(this, "调拨单", "stock_transfer", ids, getPrintData, showViewResult);
			if (printResult) {
				// A print log is written only when PrintHelper.Print reports success.
				DB.Call("wms.stocktransfer.Manage.batchCreateTransferLog", ids);
            }
        }

		/*调拨单汇总单打印*/
		[Click("#btn_print_collect"), MouseClick("#btn_print_collect_more")]
		private void OnClickCollectPrint(Element btn)
		{
			// Works the same way as OnClickPrint but uses the collect data procedure, the collect
			// template and the collect log procedure.
			var ids = this.Q("#order_list").SelectedRowsId(false);
			if (ids.Count == 0) {
				this.Alert("请选择要打印的调拨单");
				return;
			}
			var sortType = this.Q("#print_sort_type").IntegerValue;
			var getPrintData = new Func<PrintTemplate, List<int>, object, System.Collections.IList>((template, orderIds, ext) =>
			{
				return (System.Collections.IList)DB.Call("wms.stocktransfer.Manage.getPrintDataCollect", orderIds, sortType);
			});
			var showViewResult = true;
			if (btn.Test("#btn_print_collect_more")) {
				showViewResult = false;
			}

			var printResult = PrintHelper.Print(this, "调拨单汇总", "stock_transfer_collect", ids, getPrintData, showViewResult);
			if (printResult) {
				DB.Call("wms.stocktransfer.Manage.batchCreateTransferCollectLog", ids);
			}
		}

		/* 调拨单推wms */
		[Command("#mnu_push_wms")]
		private void OnPushWms()
		{
			// Two checkboxes, both on by default, choose whether to push the outbound order, the
			// inbound order, or both.
			var order = this.Q("#order_list > tr:checked");
			if (order == null) {
				this.Alert("请选择调拨单");
				return;
			}

			var stock = new CheckInput { Title = "推送出库单", Value = true };
			var stockIn = new CheckInput { Title = "推送入库单", Value = true };
			if (this.DoModal<TextInputWindow, InputField[]>(null, new[] { stock, stockIn }) != IDOK) {
				return;
			}

			DB.Call("wms.stocktransfer.Manage.pushToWms", order.RecId(), stock.Value, stockIn.Value);
			// The success message is shown as soon as DB.Call returns.
			this.Alert("推送成功!");
		}

		/* 调拨单取消wms */
		[Command("#mnu_cancel_wms")]
		private void OnCancelWms()
		{
			// Mirrors OnPushWms, withdrawing the outbound and inbound orders selected by the two
			// checkboxes from WMS.
			var order = this.Q("#order_list > tr:checked");
			if (order == null) {
				this.Alert("请选择调拨单");
				return;
			}

			var stock = new CheckInput {  Title = "撤回出库单", Value = true };
			var stockIn = new CheckInput {  Title = "撤回入库单", Value = true };
			if (this.DoModal<TextInputWindow, InputField[]>(null, new[] { stock, stockIn }) != IDOK) {
				return;
			}

			DB.Call("wms.stocktransfer.Manage.revertFromWms", order.RecId(), stock.Value, stockIn.Value);
			this.Alert("撤回成功!");
		}

		/* 导出 */
		[Click("#btn_export")]
		private void OnClickExport()
		{
			// Opens the export window by name; both branches end the handler, so its result
			// changes nothing here.
			if (this.DoModal("ExportStockTransferWindow") == IDOK) {
				return;
			}
		}
	}
}
