/*
 * Main screen for other-outbound business orders: a filterable, paged order list, with detail, log
 * and note tabs below it, plus buttons and menu commands that change order state. A search binds
 * #order_list, and selecting a row binds the open bottom tab for that order id. Batch actions send
 * the selected ids to a server call, rebind those rows and open an ErrorListWindow for per-order
 * failures. That window is kept in errorWin so unload can close it. WMS, stock reservation and
 * reopen commands act on one row only.
 */
using System.Collections.Generic;
using System;
using System.Collections;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	//其它出库业务单
	[Window(Title = "其它出库业务单",
		View = "stock/stock_other/stock_other_out_query.html",
		Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
		Width = 960, Height = 640)]
	class StockOtherOutQueryWindow : BaseWindow<object>
	{
		/// <summary>
		/// Custom property names for the search header, filled on load and passed to every
		/// order-list bind so those columns show the configured names.
		/// </summary>
		Dictionary<string, string> orderSearchHeader;
		/// <summary>
		/// Latest failure list window; each failing action replaces it, and OnUnload closes it.
		/// </summary>
		ErrorListWindow errorWin;

		protected override void OnLoad()
		{   
			//加载搜索框自定义项设置
			orderSearchHeader = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_OUT_ORDER, "prop", "#prop", string.Empty, true);

			//加载明细自定义项
			ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_OUT_ORDER, string.Empty, "#specprop", string.Empty, true);

			// Links each bottom list to its query; OnBindTab later binds these same queries with
			// the chosen order id.
			this.BindAttach(new Dictionary<string, string> {
					{ "#other_out_detail_list", "wms.stockother.OutQuery.getDetail" },								//其它出库单商品信息
					{ "#order_log_list", "wms.stockother.OutQuery.getLog" },		                                //操作日志
					{ "#note_list", "setting.CommonNote.queryByOrder" },			                                //订单便签
				});

			// Initial search, so the list is filled as soon as the window opens.
			OnClickSearch();
		}

		[GotFocus(".flat_bar widget[delay_fill]")]
		void OnLoadGoodsProp(Element e)
		{
			// A delayed widget in the filter bar is filled only when it gets focus, with its src
			// attribute as the source.
			e.FillDelay(CustomAttrType.STOCK_OTHER_OUT_ORDER, e.AttrInt("src"));
		}

		protected override void OnUnload()
		{
			// Closes an open failure list with IDOK so it does not stay open after this window
			// goes away.
			if (this.errorWin != null)
				this.errorWin.EndDialog(IDOK);
		}

		void HideErrorList()
		{
			if (this.errorWin != null)
				this.errorWin.Hide();
		}

		#region 查询搜索

		[Click("#btn_search")]
		void OnClickSearch()
		{
			Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");

			this.OnClickSearchImpl(queryParams);
		}

		void OnClickSearchImpl(Dictionary<string, object> queryParams, string[] columnData = null)
		{
			// columnData is null for filter bar searches and holds the imported values for import
			// searches.
			Q("#order_list").DbPageBind2("wms.stockother.OutQuery.query", orderSearchHeader, queryParams, columnData);

			// A new result has no selected order, so the note counter is cleared and the note list
			// is reattached to its query.
			Q("#note_count").SetValue(String.Empty, update: true);
			Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
		}

		[MouseClick("#btn_search_by_other_out_no")]
		void OnClickSearchByTid(Element e)
		{
			var id = e.Attr("id");
			var no_type = "0";
			var col_name = string.Empty;
			var max_count = 100;
			// Only btn_search_by_other_out_no is handled; any other id keeps type "0", an empty
			// column name and a 100-character limit.
			switch (id)
			{
				case "btn_search_by_other_out_no":
					no_type = "1";
					col_name = "出库业务单号";
					max_count = 40;
					break;
			}

			ExcelColumnImportParams p = new ExcelColumnImportParams();
			p.Title = "导入" + col_name;
			p.ColumnName = col_name;
			p.MaxCharCount = max_count;
			// On OK only import_no_type is sent with the imported values, so filter bar values are
			// left out; an order-number import sends "1".
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
			{
				this.OnClickSearchImpl(new Dictionary<string, object> {
					{ "import_no_type",  no_type }
				}, p.ColumnData);
			}
		}

		#endregion


		#region 单据事件


		//其他出库单列表订单被选中
		[ClickTR("#order_list")]
		void OnClickOrderList()
		{
			var orderElem = Q("#order_list>tr:checked");
			// With nothing checked only the note counter is cleared; the flag combo and the tabs
			// keep their last content.
			if (orderElem == null)
			{
				Q("#note_count").SetValue(String.Empty, update: true);
				return;
			}
			var flagId = orderElem.GetData("flag_id", 0);
			// Syncs the flag combo with the row's flag, or 0 when the row has none.
			Q("#stock_other_flag").SetValue(flagId, update: true);

			var noteCount = Q("#order_list>tr:checked").GetData("note_count", 0);
			// A count of 0 shows as blank, while 3 shows as "3".
			Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : String.Empty, update: true);

			var orderId = orderElem.RecId();
			// Binds the open bottom tab through OnBindTab with this order id.
			this.BindTab("#bottom_tabs", OnBindTab, orderId);
		}

		//其他出库单列表订单双击
		[DblClickTR("#order_list")]
        [Click("#btn_edit")]
		void OnDblClickOrderList()
		{
			var orderElem = Q("#order_list>tr:checked");
			if (orderElem == null)
			{
				Alert("请选择其它出库单");
				return;
			}
			var orderId = orderElem.RecId();
			var editArgs = new Dictionary<string, object> { { "popup_type", orderId } };
			// The order id is passed under popup_type; on IDOK the row and its detail list are
			// reloaded.
			if (this.DoModal<StockOtherOutWindow, Dictionary<string, object>>(null, editArgs) == IDOK)
			{
				this.RefreshStockoutOther(orderElem.RecId());
				this.Q("#other_out_detail_list").DbRefresh();
			}

			// Runs whether or not the editor returned OK: reloads the flag options, reselects the
			// row's flag and refreshes the flag menu.
			var othersOutFlagComboElem = Q("#stock_other_flag");
			othersOutFlagComboElem.DbRefresh();
			var flagId = orderElem.GetData("flag_id", 0);
			othersOutFlagComboElem.SetValue(flagId, update: true);
			Q("#mnu_chg_flag").Xcall("refresh", -2);
		}

        //刷新其它出库单列表指定行
        protected void RefreshStockoutOther(int stockoutOtherId)
        {
            // Loads the single order and rebinds its row in place, using the list query's layout
            // so the row matches the others.
            Row row = DB.Row("wms.stockother.Out.get", stockoutOtherId);
            Element tr = Q($"#order_list > tr[rec_id={stockoutOtherId}]");
            tr.Bind(row, "rec_id", "wms.stockother.OutQuery.query");
        }

		//弹出菜单的UI事件
		[UpdatePopupUI("#order_list_menu")]
		void OnInitPopupMenu(Element e)
		{
            var orderElem = Q("#order_list>tr:checked"); //左边选中的行
			if (orderElem != null)
			{
				var status = Q("#order_list>tr:checked").GetData("status", 0);
				// Items are enabled only for a matching status: cancel and submit for UNCHECK,
				// edit and check for CHECKED, reopen for STOPWAIT. With no row checked, the menu
				// states are left unchanged.
				e.Q("#mnu_cancel").ChangeState(status != (int)OtherOutStatus.UNCHECK, ElementState.STATE_DISABLED);
				e.Q("#mnu_submit").ChangeState(status != (int)OtherOutStatus.UNCHECK, ElementState.STATE_DISABLED);
				e.Q("#mnu_edit").ChangeState(status != (int)OtherOutStatus.CHECKED, ElementState.STATE_DISABLED);
				e.Q("#mnu_check").ChangeState(status != (int)OtherOutStatus.CHECKED, ElementState.STATE_DISABLED);
				e.Q("#mnu_stop_wait_open").ChangeState(status != (int)OtherOutStatus.STOPWAIT, ElementState.STATE_DISABLED);
			}
		}
		
		//订单详情标签展开
		[Expanded("#bottom_tabs")]
		void OnBottomTabsSwitch()
		{
			// Rebinding on expand keeps the newly shown tab in step with the checked order.
			OnClickOrderList();
		}

		void OnBindTab(string name, Element el, int orderId)
		{
			// Unknown tab names bind nothing. Notes use the SOO note type with the order id and
			// are looked up from the whole window, not from the tab element.
			switch (name)
			{
				case "other_out_detail":
					el.Q("#other_out_detail_list").DbBind(
						"wms.stockother.OutQuery.getDetail",
						orderId);
					break;
				case "order_log":
					el.Q("#order_log_list").DbBind(
						"wms.stockother.OutQuery.getLog",
						orderId);
					break;
				case "note_list":
					Q("#note_list").DbBind(
						"setting.CommonNote.queryByOrder",
						(int)CommonNoteType.SOO,
						orderId);
					break;
			}
		}

		#endregion


		#region 右键菜单

		[Command("#mnu_cancel")]
		void OnCancel()
		{
			// An empty selection stops before any prompt or server call.
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择其它出库单");
				return;
			}
			if (!Confirm("确定取消其它出库单？"))
				return;

            // Every action refreshes the selected rows before showing errors, since part of a
            // batch can succeed while the rest fails. Like the handlers below, this one checks
            // errors for null before reading Count.
            var errors = DB.Call("wms.stockother.OutQuery.cancel", ids) as IList;
            this.RefreshSelectedOrders(ids);
			if (errors != null && errors.Count > 0)
			{
				// Each failing order is listed by order_no with its error, keyed by order_id.
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "取消其它出库单失败列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList() {
						{ "order_no", "其它出库单编号" },
						{ "error", "错误原因" }
					},
					Rows = errors
				});
			}
		}

		[Command("#mnu_edit")]
		void OnReturnEdit()
		{
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择其它出库单");
				return;
			}
			if (!Confirm("确定返回编辑其它出库单？"))
				return;

			var errors = DB.Call("wms.stockother.OutQuery.returnEdit", ids) as IList;
			this.RefreshSelectedOrders(ids);
			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "返回编辑其它出库单失败列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList() {
						{ "order_no", "其它出库单编号" },
						{ "error", "错误原因" }
					},
					Rows = errors
				});
			}
		}

		[Command("#mnu_submit")]
		[Click("#btn_submit")]
		void OnSubmit()
		{
			var ids = Q("#order_list").SelectedRowsId();
			var total = ids.Count;
			if (total == 0)
			{
				Alert("请选择业务单据");
				return;
			}

			// Submit runs without a confirmation, unlike the other state actions.
			var errors = DB.Call("wms.stockother.OutQuery.submit", ids) as IList;
			this.RefreshSelectedOrders(ids);
			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "业务单提交失败列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList() {
						{ "order_no", "业务单编号" },
						{ "error", "错误原因" }
					},
					Rows = errors
				});
			}
		}

		[Command("#mnu_check")]
		[Click("#btn_check")]
		void OnCheck()
		{
			var ids = Q("#order_list").SelectedRowsId();
			var total = ids.Count;
			if (total == 0)
			{
				Alert("请选择其它出库单");
				return;
			}
			if (!Confirm("确定审核业务单据？"))
				return;

			var errors = DB.Call("wms.stockother.OutQuery.check", ids) as IList;

			this.RefreshSelectedOrders(ids);
			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "业务单审核失败列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList() {
						{ "order_no", "业务单编号" },
						{ "error", "错误原因" }
					},
					Rows = errors
				});
			}
		}

		[Command("#mnu_recheck")]
		void OnReturnCheck()
		{
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择其它出库单");
				return;
			}
			if (!Confirm("确定驳回审核其它出库单？"))
				return;

			// The revert call backs the reject-check menu command.
			var errors = DB.Call("wms.stockother.OutQuery.revert", ids) as IList;
			this.RefreshSelectedOrders(ids);
			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "驳回审核其它出库单失败列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList() {
						{ "order_no", "其它出库单编号" },
						{ "error", "错误原因" }
					},
					Rows = errors
				});
			}
		}
		[Click("#btn_print")]
		[MouseClick("#btn_print_more")]
		void OnClickPrint(Element btn)
		{
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择要打印的其它出库业务单");
				return;
			}
			// The sort type is read once at click time and captured by the closure, which ignores
			// template and ext and fetches print data for the ids it is given.
			int sortType = Q("#print_sort_type").IntegerValue;
			Func<PrintTemplate, List<int>, object, IList> printDataFunc = (PrintTemplate template, List<int> orderIds, object ext) =>
			{
				return (IList)DB.Call("wms.stockother.OutQuery.getPrintData", orderIds, sortType);
			};
			// btn_print prints with singulation true, and btn_print_more passes false.
			var singulation = true;
			if (btn.Test("#btn_print_more"))
				singulation = false;

			PrintHelper.Print(this, "其它出库业务单", "stock_otherout", ids, printDataFunc, singulation);
		}
		#endregion

		#region wms其他出库相关
		[Command("#mnu_push_wms")]
		void OnPushWms()
		{
			// WMS commands work on the checked row alone.
			var tr = Q("#order_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择业务单");
				return;
			}
			if (!Confirm("确定推到WMS?"))
				return;

			// The call's return value is not read; success is announced once the call returns.
			DB.Call("wms.stockother.OutQuery.pushToWms", tr.RecId());
			var ids = new List<int>();
			ids.Add(tr.RecId());
			this.RefreshSelectedOrders(ids);
			Alert("推送成功");
		}

		[Command("#mnu_cancel_wms")]
		void OnCancelWms()
		{
			var tr = Q("#order_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择业务单");
				return;
			}
			if (!Confirm("确定从WMS撤回?"))
				return;

			DB.Call("wms.stockother.OutQuery.revertFromWms", tr.RecId());
			// Withdrawal refreshes through the single-row path instead of the batch rebind.
			this.RefreshStockoutOther(tr.RecId());
			Alert("撤回成功");
		}
		#endregion

		#region 便签

		[Click("#btn_add_note")]
		void OnAddNote()
		{
			var orderElem = Q("#order_list > tr:checked");
			if (orderElem == null)
			{
				Alert("请选择其它出库单");
				return;
			}
			int orderId = orderElem.RecId();

			NoteEditParams p = new NoteEditParams();
			p.Type = (int)CommonNoteType.SOO;
			p.OrderId = orderId;
			// On OK the dialog's NoteCount is written to the row data and the counter, and then
			// the note list is reloaded.
			if (this.DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK)
			{
				Q(string.Format("#order_list > tr[rec_id={0}]", orderId))
					.SetData("note_count", p.NoteCount, update: true);
				Q("#note_count").SetValue(p.NoteCount, update: true);
				Q("#note_list").DbRefresh();
			}
		}

		[Click("#btn_chg_note")]
		[DblClickTR("#note_list > tr")]
		void OnModifyNote()
		{
			var trElem = Q("#note_list > tr:checked");
			if (trElem == null)
			{
				Alert("请选择便签");
				return;
			}

			NoteEditParams p = new NoteEditParams();
			// Editing passes the note's rec id and its current text, not an order id.
			p.NoteRecId = trElem.RecId();
			p.Message = trElem.Field("message").Text;
			if (this.DoModal<NoteEditWindow, NoteEditParams>(null, p) == IDOK)
			{
				Q("#note_list").DbRefresh();
			}
		}

		#endregion

		#region 标记

		[Click("#btn_flag")]
		void OnClickFlag()
		{
			// The dialog result is ignored; the flag combo and menu reload after it closes in
			// every case.
			this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OTHER_OUT);

			//修改后更新
			Q("#stock_other_flag").DbRefresh();
			Q("#mnu_chg_flag").Xcall("refresh", -2);
		}

		[SelectChanged("#stock_other_flag")]
		[Command("#mnu_chg_flag > li")]
		void OnChgFlag(Element e)
		{
			//点击时候忽略不能设置的选项
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
			{
				// Picking a combo option marked unuse resets the combo to 0 and changes nothing;
				// menu items skip this check.
				e.SetValue(0, update: true);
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

			// A menu item carries the flag in its value attribute; the combo gives its selected
			// integer value.
			int flagId = (e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue);
			DB.Exec("wms.stockother.OutQuery.changeFlag", ids, flagId);
			this.RefreshSelectedOrders(ids);
		}

		/// <summary>
		/// Caches whether the force-checkout password setting is on; it stays null until first
		/// asked.
		/// </summary>
		protected bool? forceCheckOutPwdOpen;

		protected string GetForceCheckoutPwd(Window owner)
		{
			// Only the first call queries the setting, and later calls reuse the cached answer.
			if (this.forceCheckOutPwdOpen == null)
				this.forceCheckOutPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_checkout_pwd");

			// When the setting is off, "1" is returned with no prompt.
			if (this.forceCheckOutPwdOpen == false)
				return "1";

			TextInput textInput = new TextInput { Title = "请输入强制签出密码:", Password = true };
			if (DoModal<TextInputWindow, InputField[]>(owner, null, new InputField[] { textInput }) == IDOK)
				return textInput.Value;

			// A cancelled prompt throws, so a caller cannot go on without a password.
			throw new Exception();
		}

		#endregion

		#region 等待高级状态

		//停止等待
		[Command("#mnu_stop_wait")]
		void OnClickStopWait()
		{
			var selIds = Q("#order_list").SelectedRowsId();
			if (selIds.Count == 0)
			{
				Alert("请选择其它出库单");
				return;
			}

			if (!Confirm("确定停止等待选中的出库单吗？"))
				return;

			// The call receives all selected ids at once, and failures come back per order.
			var errors = DB.Call("wms.stockother.OutQuery.stopWait", selIds) as IList;
			this.RefreshSelectedOrders(selIds);

			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "其它出库单停止等待失败列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList
					{
						{ "order_no", "其它出库单编号" },
						{ "error", "出库单停止等待失败的原因" }
					},
					Rows = errors
				});
			}
		}

		#endregion

		#region 仓库和库存

		//占用库存
		[Command("#mnu_reserve_stock")]
		void OnReserveStock()
		{
			// Reservation works on one selected row; its id is wrapped in a list for the batch row
			// refresh.
			var trElem = this.Q("#order_list").SelectedRow();
			if (trElem == null)
			{
				Alert("请选择其它出库单");
				return;
			}

			if (!Confirm("确定对选中的其它出库单占用库存？"))
				return;

			var errors = DB.Call("wms.stockother.OutQuery.reserveStock", trElem.RecId()) as IList;
			// Here failures are shown before the row is rebound.
			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "库存占用失败",
					Key = "order_id",
					Head = new CommonUtil.TupleList {
						{ "order_no", "其它出库单编号" },
						{ "error", "失败原因" }
					},
					Rows = errors
				});
			}
            List<int> ids = new List<int>();
            ids.Add(trElem.RecId());
            this.RefreshSelectedOrders(ids);
		}

		void RefreshSelectedOrders(List<int> ids, bool force = true)
		{					
			// Rebinds the given rows from batchQuery, matched by rec_id and laid out like the list
			// query; force defaults to true.
			this.RebindSelected("#order_list", "wms.stockother.OutQuery.batchQuery", "rec_id", ids, "wms.stockother.OutQuery.query", force);
		}

		//取消占用库存
		[Command("#mnu_release_stock")]
		void OnReleaseStock()
		{
			var trElem = this.Q("#order_list").SelectedRow();
			if (trElem == null)
			{
				Alert("请选择其它出库单");
				return;
			}

			if (!Confirm("确定对选中的其它出库单解除库存占用？"))
				return;

			// The release call's return value is not read.
			DB.Call("wms.stockother.OutQuery.releaseStock", trElem.RecId());
            List<int> ids = new List<int>();
            ids.Add(trElem.RecId());
			this.RefreshSelectedOrders(ids);
		}

		#endregion

		#region 导出其他出库业务明细

		[Click("#btn_export")]
		void OnClickExport()
		{
			// Opens the export window modally with 0 as its int argument.
			this.DoModal<ExportStockOtherOutDetailWindow, int>(null, 0);
		}

		#endregion

		#region 其它出库单
		/// <summary>
		/// 重开
		/// </summary>
		[Command("#mnu_stop_wait_open")]
		void OnClickWaitOpen(Element e)
		{
			var selIds = new List<int>();
			// With no row selected, the user is told to pick an order.
			var orderElem = this.Q("#order_list").SelectedRow();
			if (orderElem == null)
			{
				Alert("请选择其它出库单");
				return;
			}
			var selId = orderElem.RecId();
			selIds.Add(selId);
			// Reopening first stops waiting for this one order, with the same prompt and call as
			// stop wait.
			if (!Confirm("确定停止等待选中的出库单吗？"))
				return;

			var errors = DB.Call("wms.stockother.OutQuery.stopWait", selIds) as IList;

			this.RefreshSelectedOrders(selIds);

			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "其它出库单停止等待失败列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList
					{
						{ "order_no", "其它出库单编号" },
						{ "error", "出库单停止等待失败的原因" }
					},
					Rows = errors
				});
			}
			else
			{
				// Only when stopWait reported no failures: the checked row is read again after the
				// rebind and opened in StockOtherOutWindow under reopen_type.
				var curOrderElem = Q("#order_list>tr:checked");
				if (curOrderElem == null)
				{
					Alert("请选择其它出库单");
					return;
				}

				var orderId = curOrderElem.RecId();
				var editArgs = new Dictionary<string, object> { { "reopen_type", orderId } };
				if (this.DoModal<StockOtherOutWindow, Dictionary<string, object>>(null, editArgs) == IDOK)
				{
					this.RefreshStockoutOther(curOrderElem.RecId());
				}

			}
		}
		#endregion
		#region 追加备注
		/// <summary>
		/// 点击追加备注回调
		/// </summary>
		/// <param name="e">当前点击的元素</param>
		[Command("#mnu_add_remark")]
		void OnClickAddRemark(Element e)
		{
			var selIds = Q("#order_list").SelectedRowsId();
			if (selIds.Count == 0)
			{
				Alert("请选择其它出库单");
				return;
			}

			TextInput add_remark_txt_input = new TextInput { Title = "请输入追加备注:" };
			if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { add_remark_txt_input }) != IDOK)
				return;
			// The trimmed text must be 1 to 255 characters long; "   " trims to empty and is
			// rejected.
			var append_remark = add_remark_txt_input.Value.Trim();
			if (String.IsNullOrEmpty(append_remark))
			{
				Alert("请添加备注");
				return;
			}
			if (append_remark.Length > 255)
			{
				Alert("追加备注超长,请修改");
				return;
			}
			var errors = DB.Call("wms.stockother.OutQuery.addRemark", selIds, append_remark) as IList;
			if (errors != null && errors.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "追加备注错误列表",
					Key = "order_id",
					Head = new CommonUtil.TupleList() {
						{ "order_no", "其它出库单编号" },
						{ "error", "错误原因" }
					},
					Rows = errors
				});
			}
			// All selected rows are rebound after any error window.
			this.RefreshSelectedOrders(selIds);
		}
		#endregion
	}
}
