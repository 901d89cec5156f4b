/*
 * Lists outer stock-out adjustment orders and works on the rows the user selects. A search loads
 * `#order_list`. Checking a row feeds its record id into the detail, log and note tabs at the
 * bottom. Batch cancel, return-to-edit, submit, check and flag changes all send the selected row
 * ids to a DB call and then rebind just those rows through `RefreshSelectedOrders`. Rows that fail
 * in a batch action are shown in an `ErrorListWindow`; `errorWin` holds that window and `OnUnload`
 * ends it. Notes and printing also act on the checked or selected orders.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
	[Window(Title="出库调整查询", View="stock/stock_outer/stock_outer_out_query.html", Width = 960, Height = 640, Style = Style.WS_DLGFRAME)]
	class OuterStockOutQueryWindow : BaseWindow<object> {
		/// <summary>
		/// Holds the most recent failure list; each batch action that reports failures replaces it,
		/// and OnUnload ends it so it does not stay open after this window.
		/// </summary>
		ErrorListWindow errorWin = null;
		protected bool? forceCheckOutPwdOpen = null;

		public OuterStockOutQueryWindow() {}

	#region headler
		protected override void OnLoad() {
			// Attaches each bottom list to the query it binds with, then runs a search at once so
			// the order list is filled when the window opens.
			this.BindAttach(new Dictionary<string, string>() {
				{"#outer_out_detail_list", "wms.outer.OuterOut.getDetail"},
				{"#order_log_list", "wms.outer.OuterOut.getLog"},
                {"#note_list", "setting.CommonNote.queryByOrder"}
			});
            OnClickSearch();
		}

		protected override void OnUnload() {
			if (errorWin != null)
				errorWin.EndDialog(1);
		}
		
		void HideErrorList() {
			// Hides the window without ending it, so errorWin keeps its reference and OnUnload can
			// still end it later.
			if (errorWin != null) {
				errorWin.Hide();
			}
		}
	#endregion

		#region 搜索
		
		[Click("#btn_search")]
		void OnClickSearch() {
			// Collects every field marked [qp] inside .flat_bar as the search parameters.
			Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#order_list").DbPageBind("wms.outer.OuterOut.query", queryParams);
            // Clears the note badge and re-attaches the note list, so notes from a row checked
            // before the search do not stay on screen.
            Q("#note_count").SetValue(string.Empty);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }
		[ClickTR("#order_list")]
		void OnClickOrderList() {
			Element currentTr = Q("#order_list>tr:checked");
			// With no checked row, only the badge is cleared and the tabs keep what they last
			// showed.
			if (currentTr == null) {
                Q("#note_count").SetValue(string.Empty);
				return;
			}
			int flagId = currentTr.GetData("flag_id", 0);
			Q("#stock_outer_flag").SetValue(flagId);
            var noteCount = currentTr.GetData("note_count", 0);
            // A count of 0 becomes an empty string, which leaves the badge blank, e.g. 3 shows "3"
            // and 0 shows nothing.
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
			int outerOutId = currentTr.RecId();
			// The checked row's record id becomes the orderId that OnBindTab receives for the open
			// tab.
			this.BindTab("#bottom_tabs", OnBindTab, outerOutId);
		}
		[DblClickTR("#order_list"), Click("#btn_edit")]
		void OnDblClickOrderList() {
			Element currentTr = Q("#order_list>tr:checked");
			if (currentTr == null) {
				Alert("请选择其它出库单");
				return;
			}
			int outerOutId = currentTr.RecId();
			// The row and detail list are reloaded only when the editor returns IDOK.
			if (DoModal<StockOuterOutWindow, int>(null, outerOutId) == IDOK) {
				//刷新单条订单
				RefreshOuterOrder(currentTr.RecId());
				Q("#outer_out_detail_list").DbRefresh();
			}
			// These steps run whatever the editor returned: they reload the flag options, reselect
			// the row's flag_id (read after any refresh above) and refresh the flag menu.
			var flagElem = Q("#stock_outer_flag");
			flagElem.DbRefresh();
			int currentFlagId = currentTr.GetData("flag_id", 0);
			flagElem.SetValue(currentFlagId);
			Q("#mnu_chg_flag").Xcall("refresh", -2);
		}

		protected void RefreshOuterOrder(int outerOutId) {
			// Fetches the single order and rebinds the row whose rec_id matches, using the column
			// layout of the main query; a row with that rec_id must be in the list.
			Row row = DB.Row("wms.outer.OuterOut.get", outerOutId);
			Element tr = Q(string.Format("#order_list > tr[rec_id={0}]", outerOutId));
			tr.Bind(row, "rec_id", "wms.outer.OuterOut.query");
		}
		[UpdatePopupUI("#order_list_menu")]
		void OnInitPopupMenu(Element e) {
			Element tr = Q("#order_list>tr:checked");
			// With no checked row the menu items keep their previous enabled state.
			if (tr != null) {
				int status = Q("#order_list>tr:checked").GetData("status", 0);
				// Cancel and submit are enabled only at status 20 (SUBMITED); return-to-edit and
				// review only at status 30 (CHECKED), as in the stock-in adjustment list.
				e.Q("#mnu_cancel").ChangeState(status != (int)COMMON_ORDER_STATUS.SUBMITED, ElementState.STATE_DISABLED);
				e.Q("#mnu_submit").ChangeState(status != (int)COMMON_ORDER_STATUS.SUBMITED, ElementState.STATE_DISABLED);
				e.Q("#mnu_edit").ChangeState(status != (int)COMMON_ORDER_STATUS.CHECKED, ElementState.STATE_DISABLED);
				e.Q("#mnu_check").ChangeState(status != (int)COMMON_ORDER_STATUS.CHECKED, ElementState.STATE_DISABLED);
			}
		}
	#endregion

		[Expanded("#bottom_tabs")]
		void OnBottomTabsSwitch() {
			// Re-running the row handler binds the newly opened tab for the row that is already
			// checked.
			OnClickOrderList();
		}
		
		void OnBindTab(string name, Element el, int orderId) {
			// Unknown tab names bind nothing; the note tab also passes the OUTER_OUT note type in
			// front of the order id.
			switch (name) {
			case "outer_out_detail":
				el.Q("#outer_out_detail_list").DbBind("wms.outer.OuterOut.getDetail", orderId);
				break;
			case "order_log":
				el.Q("#order_log_list").DbBind("wms.outer.OuterOut.getLog", orderId);
				break;
            case "note_list":
                Q("#note_list").DbBind("setting.CommonNote.queryByOrder", (int)CommonNoteType.OUTER_OUT,orderId);
                break;
            }
		}

		[Command("#mnu_cancel")]
		void OnCancel() {
			// Each batch action follows the same order: read the selected ids, confirm, call the
			// DB, rebind the selected rows whether or not some failed, and then list the failures
			// keyed by order_id with order_no and error columns.
			var idList = Q("#order_list").SelectedRowsId();
			if (idList.Count == 0) {
				Alert("请选择外仓出库单");
				return;
			}
			if (!Confirm("确定取消外仓出库单？")) {
				return;
			}
			var errUser = (IList)DB.Call("wms.outer.OuterOut.batchCancel", idList);
			RefreshSelectedOrders(idList);
			if (errUser.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
					Title = "取消外仓出库单失败列表",
					Key = "order_id",
					Head = new TupleList() { 
						{"order_no", "外仓出库单编号"},
						{"error", "错误原因"},
					},
					Rows = errUser
				});
			}
		}

		[Command("#mnu_edit")]
		void OnReturnEdit() {
			var idList = Q("#order_list").SelectedRowsId();
			if (idList.Count == 0) {
				Alert("请选择外仓出库单");
				return;
			}
			if (!Confirm("确定返回编辑外仓出库单？")) {
				return;
			}
			var errUser = DB.Call("wms.outer.OuterOut.returnEdit", idList) as IList;
			RefreshSelectedOrders(idList);
			if (errUser != null && errUser.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
					Title = "返回编辑外仓出库单失败列表",
					Key = "order_id",
					Head = new TupleList() { 
						{"order_no", "外仓出库单编号"},
						{"error", "错误原因"},
					},
					Rows = errUser
				});
			}
		}
		
		[Command("#mnu_submit"), Click("#btn_submit")]
		void OnSubmit() {
			// Unlike cancel, return-to-edit and check, submit goes ahead without a confirmation
			// prompt.
			var idList = Q("#order_list").SelectedRowsId();
			int count = idList.Count;
			if (count==0) {
				Alert("请选择业务单据");
				return;
			}
			IList errUser = DB.Call("wms.outer.OuterOut.batchSubmit", idList) as IList;
			RefreshSelectedOrders(idList);
			if (errUser != null && errUser.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
					Title = "外仓出库单提交失败列表",
					Key = "order_id",
					Head = new TupleList() { 
						{"order_no", "外仓出库单编号"},
						{"error", "错误原因"},
					},
					Rows = errUser
				});
			}
		}
		
		[Command("#mnu_check"), Click("#btn_check")]
		void OnCheck() {
			var idList = Q("#order_list").SelectedRowsId();
			int count = idList.Count;
			if (count == 0) {
				Alert("请选择外仓出库单");
				return;
			}
			if (!Confirm("确定审核外仓出库单据？")) {
				return;
			}
			IList errUser = DB.Call("wms.outer.OuterOut.batchCheck", idList) as IList;
			RefreshSelectedOrders(idList);
			if (errUser != null && errUser.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
					Title = "外仓出库审核失败列表",
					Key = "order_id",
					Head = new TupleList() { 
						{"order_no", "外仓出库单编号"},
						{"error", "错误原因"},
					},
					Rows = errUser
				});
			}
		}

        #region 便签
        [Click("#btn_add_note")]
        void OnAddNote() {
            var orderElem = Q("#order_list > tr:checked");
            if (orderElem == null) {
                Alert("请选择其它出库单");
                return;
            }
            var orderId = orderElem.RecId();
            // The note is tied to the checked order through its type and record id. After IDOK,
            // p.NoteCount, read once the dialog has returned, updates the row data and the badge.
            NoteEditParams p = new NoteEditParams() { Type = (int)CommonNoteType.OUTER_OUT, OrderId = orderId };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK) {
                Q(string.Format("#order_list > tr[rec_id={0}]", orderId)).SetData("note_count",p.NoteCount);
                Q("#note_count").SetValue(p.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        [Click("#btn_chg_note"), DblClickTR("#note_list > tr")]
        void OnModifyNote() {
            var noteElem = Q("#note_list > tr:checked");
            if (noteElem == null) {
                Alert("请选择便签");
                return;
            }
            // Editing passes only the note's record id and current message text; it needs no order
            // id or type.
            NoteEditParams p = new NoteEditParams() { NoteRecId = noteElem.RecId(), Message = noteElem.Field("message").Text };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK) {
                Q("#note_list").DbRefresh();
            }
        }
        #endregion
        #region 自定义标记
        [Click("#btn_flag")]
		void OnClickFlag() {
			// The flag selector and menu are reloaded whatever the flag dialog returns.
			DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OUTER_OUT);
			Q("#stock_outer_flag").DbRefresh();
			Q("#mnu_chg_flag").Xcall("refresh", -2);
		}

		[SelectChanged("#stock_outer_flag"), Command("#mnu_chg_flag > li")]
		void OnChgFlag(Element e) {
			// e is either the flag select or a menu li. Picking a select option marked unuse
			// resets the select to 0 and changes no orders.
			if (e.TagName!="li" && e.Q("option:checked").AttrExists("unuse")) {
				e.SetValue(0);
				return;
			}
			List<int> idList = Q("#order_list").SelectedRowsId();
			if (idList.Count == 0) {
				Alert("请选择要修改的订单");
				return;
			}
			if (!Confirm("确定要修改标记吗?")) {
				return;
			}
			// A menu item supplies the flag from its value attribute; the select supplies its
			// integer value.
			int flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			DB.Exec("wms.outer.OuterOut.changeFlag", idList, flagId);
			RefreshSelectedOrders(idList);
		}

		void RefreshSelectedOrders(List<int> ids, bool force=true) {
			// Rebinds only the given ids through the batch query, matched on rec_id; force
			// defaults to true.
			this.RebindSelected("#order_list", "wms.outer.OuterOut.batchQuery", "rec_id", ids, "wms.outer.OuterOut.query", force);
		}
		#endregion

		[Click("#btn_print")]
		[MouseClick("#btn_print_more")]
		void OnClickPrint(Element btn) {
			List<int> idList = Q("#order_list").SelectedRowsId();
			if (idList.Count == 0) {
				Alert("请选择要打印的调整入库业务单");
				return;
			}
            // The sort type is read once here and captured by the lambda below, which ignores its
            // template and ext arguments and sends the order ids and sort type to the print-data
            // call.
            int sortType = Q("#print_stockout_sort_type").IntegerValue;
			var getDetailList = (Func<PrintTemplate, List<int>, object, IList>)((template, orderIds, ext) => 
				(IList)DB.Call("wms.outer.OuterOut.getPrintData", orderIds,sortType)
			);
			bool withPrintDialog = true;
			// The print-more button prints without showing the print dialog.
			if (btn.Test("#btn_print_more")) {
				withPrintDialog = false;
			}
			PrintHelper.Print(this, "调整出库单", "stock_outerout", idList, getDetailList, withPrintDialog);
		}
	}
}
