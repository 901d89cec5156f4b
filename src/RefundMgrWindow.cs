/*
 * Drives the refund and exchange management window: a filterable, paged list in #refund_list,
 * detail tabs for the checked row, and menu and button commands that send the selected record ids
 * to named server calls through DB.Call. Most batch commands share one path, BatchProcessImpl,
 * which reads the selection, asks for confirmation, runs the call, refreshes the affected rows and
 * passes any returned failure rows to an error-list window. Those windows can offer a force button
 * that retries only the rows picked inside them, with a password from GetForceCheckPwd or
 * GetForceCancelPwd. The errorWin field keeps the latest error window, so unloading the window or
 * a later success can close it.
 */
#pragma warning disable 1591

namespace LorreZo.Control
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using Htmlayout;
	using LorreZo.Model;
	using LorreZo.Service;
	using System.Collections;
	using CommonUtil;

	/// <summary>
	/// RefundMgrWindow class
	/// </summary>
	/// <gen>true</gen>
	[Htmlayout.Window(View="aftersales/refund/refund_mgr.html", Title="退换管理", Style= Style.WS_OVERLAPPED, Width=600, Height=400)]
	internal class RefundMgrWindow : BaseWindow<object>
	{
		 /// <summary>
		 /// The most recently opened error-list window. Each handler that shows one overwrites this
		 /// field; CloseErrorList ends it and clears it, HideErrorList only hides it, and OnUnload
		 /// ends whatever is still held.
		 /// </summary>
		 private ErrorListWindow errorWin;
		/// <summary>
		/// Ended in OnUnload together with errorWin when it is not null.
		/// </summary>
		private Htmlayout.Window tradeRefundWin;
		/// <summary>
		/// Cached value of the setting that turns on the force-check password. It stays null until
		/// GetForceCheckPwd first asks the server, and the server is not asked again while this
		/// window lives.
		/// </summary>
		protected bool? forceCheckPwdOpen;
		/// <summary>
		/// Same caching as forceCheckPwdOpen, but for the force-cancel password setting that
		/// GetForceCancelPwd reads.
		/// </summary>
		protected bool? forceCancelPwd;
		/// <summary>
		/// Read once in OnLoad from configuration. When true, the batch-import searches combine the
		/// imported numbers with the current filter bar values; when false, they search by the
		/// numbers alone.
		/// </summary>
		private bool usePageParam;
		/// <summary>
		/// Threshold for refreshing after a batch. With this many ids or fewer, only those rows are
		/// rebound; above it, the whole list reloads. For example, 100 selected ids are rebound row
		/// by row, while 101 reload the list.
		/// </summary>
		protected int DEFAULT_REFRESH_TRADE_MAX_COUNT = 100;

		public RefundMgrWindow()
		{
		}

		/// <summary>
		/// 绑定事件
		/// </summary>
		protected override void OnLoad()
		{
			// Associates each list element with the server method that supplies its rows.
			// OnBindTab names the same methods when it binds the tabs, so a method renamed here
			// must also be renamed there.
			this.BindAttach(new Dictionary<string, string>() {
			    {"#refund_list", "aftersales.refund.Refund.query"},
			    {"#swapout_list", "aftersales.refund.Refund.querySwapGoodsAdapter"},
			    {"#raw_refund_detail", "aftersales.refund.Refund.getRawRefundAdapter"},
			    {"#goods_list", "aftersales.refund.Refund.getOrderAdapter"},
			    {"#trade_list", "aftersales.refund.Refund.getSalesTradeAdapter"},
			    {"#sales_trade_swap_list", "aftersales.refund.Refund.getSwapAdapter"},
			    {"#detail_list", "aftersales.refund.Refund.getAmountDetailAdapter"},
			    {"#refund_log", "aftersales.refund.Refund.getLog"},
			    {"#task_list", "oa.Task.getSalesReturn"},
			    {"#apitrade_detail", "aftersales.refund.Refund.getRawTradeAdapter"},
			    {"#fx_detail_list", "sales.RawTrade.getRefundRawTradeOrderExtend"},
			    {"#stockin_order_detail_list", "aftersales.refund.Refund.getStockinOrderDetail"},
				{"#insured_refund_list", "aftersales.refund.Refund.getInsuredRefundOrder"},
				{"#need_refund_goods", "aftersales.refund.Refund.queryNeedRefundOrder"},
			});
			// The exception-exchange and sync-fail badges are filled before any search, so they
			// show counts as soon as the window opens.
			RefreshExceptionExchangeNum();
			RefreshSyncFailNum();

			// Defaults to false when the setting is absent.
			usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);

			// Restores the status filter that OnClickSearch saved under refund_mgr_status on the
			// last search. An absent key gives an empty value.
			this.Q("[qp='status']").SetValue(LDB.Cfg.Get("refund_mgr_status", string.Empty), true);
			// Queries anything only when the window was opened with arguments carrying selected
			// numbers; otherwise this call does nothing.
			searchFromWeb();

			// The invalid-goods count is deferred through a timer with a delay of 100, instead of
			// being fetched inline like the other two counts.
			Window.SetTimeout(() => {
				RefreshInvalidGoodsNum();
			}, 100, false);
		}

		/// <summary>
		/// 解除绑定事件
		/// </summary>
		protected override void OnUnload()
		{
			// Closing this window also ends the error list and the refund dialog it holds, when
			// they exist.
			if (this.errorWin != null)
			{
				this.errorWin.EndDialog(1);
			}
			if (tradeRefundWin != null)
			{
				tradeRefundWin.EndDialog(1);
			}
		}

		#region event handler

		/// <summary>
		/// 查询选中单据
		/// </summary>
		public void searchFromWeb()
		{
			// args must be a dictionary holding a selectData entry. The Dictionary indexer throws
			// KeyNotFoundException when that key is missing, and a selectData that is not an
			// object array is ignored.
			if (this.args != null && this.args is Dictionary<string, object>)
			{
				Dictionary<string, object> args = this.args as Dictionary<string, object>;
				object selectData = args["selectData"];
				if (selectData != null && selectData is object[])
				{
					// Sends the array as the number list with search_by set to refundnos. This is
					// the same form OnClickSearchByRefundnos uses for imported refund numbers.
					var param = new Dictionary<string, object>();
					param.Add("search_by", "refundnos");
					this.Q("#refund_list").DbPageBind("aftersales.refund.Refund.query",
						new object[] { param, selectData });
				}
			}
		}

		/// <summary>
		/// 异常售后售货异常单查询按钮点击
		/// </summary>
		[Htmlayout.Click("#btn_invalid_goods")]
		private void OnQueryInvalidGoods()
		{
			// The count badge is refreshed after the modal closes, so it reflects whatever was
			// done there.
			this.DoModal<RefundInvalidGoodsWindow, object>(null, null);
			RefreshInvalidGoodsNum();
		}

		/// <summary>
		/// 刷新异常售后售货异常单单号
		/// </summary>
		protected void RefreshInvalidGoodsNum()
		{
			// A count of -1 shows as "*". Any other value, including 0, shows as its number. The
			// exchange and sync-fail badges differ: they go blank at 0.
			int invalidGoodsCount = (int)DB.Call("aftersales.refund.Refund.getInvalidGoodsCount");
			Q("#invalid_goods_num").SetValue(invalidGoodsCount == -1 ? "*" : invalidGoodsCount.ToString(), true);
		}

		/// <summary>
		/// 新建物流责任定责单单击事件
		/// </summary>
		[Htmlayout.Command("#mnu_new_held_responsible")]
		private void OnClickNewHeldResponsible()
		{
			// Only a checked row that is not hidden counts. Q yields a single element, so with
			// several rows checked only one of them gets the responsibility record.
			Element tr = Q("#refund_list > tr:checked:not([hidden])");
			if (tr == null)
			{
				Alert("请选择退换单");
				return;
			}
			NewHeldResponsible(tr);
		}

		/// <summary>
		/// 新建特定定责单单击事件
		/// </summary>
		[Htmlayout.Command("#mnu_held_responsible_model > li")]
		private void OnClickNewHeldResponsible(Element e)
		{
			Element tr = Q("#refund_list > tr:checked:not([hidden])");
			if (tr == null)
			{
				Alert("请选择退换单");
				return;
			}
			// The menu item's value attribute carries the template id. The plain menu entry uses
			// NewHeldResponsible's default of 0 instead.
			int modelID = e.Attr("value").ToInteger();
			NewHeldResponsible(tr, modelID);
		}

		/// <summary>
		/// 新建定责单
		/// </summary>
		/// <param name="modelID">定责单模板ID</param>
		private void NewHeldResponsible(Element tr, int modelID = 0)
		{
			// Fills the parameters from the row's own field and data attributes, so the dialog
			// starts from the refund's number, return warehouse and shop. Missing data attributes
			// fall back to 0 or an empty string.
			var pars = new HeldResponsibleParams();
			pars.orderID = tr.RecId();
			pars.orderType = OrderTypeConst.SALES_RETURN;
			pars.orderNO = tr.Field("refund_no").StringValue;
			pars.modelID = modelID;
			pars.WarehouseId = tr.GetData("return_warehouse_id", 0);
			pars.shopId = tr.GetData("shop_id", 0);
			pars.shopName = tr.GetData("shop_name", string.Empty);
			this.DoModal<HeldResponsibleNewWindow, HeldResponsibleParams>(null, pars);
		}

		/// <summary>
		/// 事务工单处理动作
		/// </summary>
		[Htmlayout.Command("[change_status_to]")]
		private void OnClickTaskHandle(Element e)
		{
			// All checked task ids are collected for the status change, but cases 0, 3 and 5 act
			// on one checked row picked with Q.
			var task_ids = Q("#task_list").SelectedRowsId(false);
			if (task_ids.Count <= 0)
			{
				Alert("请选择事务！");
				return;
			}
			// The change_status_to attribute of the clicked item selects the action. An item
			// without it behaves as 0.
			int change_status_to = e.AttrInt("change_status_to", 0);
			switch (change_status_to)
			{
				// Append-handling is allowed only while the task is pending handling. Otherwise
				// the alert returns before the task list refresh at the end.
				case 0:
					var sel_tr = Q("#task_list > tr:checked");
					int status = sel_tr.GetData("status", -1);
					if (status != (int)OA_TASK_STATUS.PENDING_HANDLE)
					{
						Alert("事务状态不正确！");
						return;
					}
					var param = new OaTaskAppendHandleParams
					{
						TaskId = sel_tr.RecId(),
						ResponsibleId = sel_tr.GetData("responsible_id", 0)
					};
					this.DoModal<OaTaskAppendHandleWindow, OaTaskAppendHandleParams>(null, param);
					break;
				// Cancelling is allowed while the task is pending handling or pending approval. A
				// reason must be chosen; a reason id of 0 stops before the server call.
				case 3:
					var del_tr = Q("#task_list > tr:checked");
					int dstatus = del_tr.GetData("status", -1);
					if (dstatus != (int)OA_TASK_STATUS.PENDING_HANDLE && dstatus != (int)OA_TASK_STATUS.PENDING_APPROVE)
					{
						Alert("事务状态不正确！");
						return;
					}
					var input = new ReasonSelectParams
					{
						Title = "取消原因",
						Type = OPER_REASON_TYPE.OA_TASK_CANCEL
					};
					if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, input) != IDOK)
					{
						return;
					}
					int reasonId = input.ReasonID;
					if (reasonId == 0)
					{
						Alert("请选择或者添加取消原因");
						return;
					}
					DB.Exec("oa.Task.cancel", del_tr.Attr("rec_id"), reasonId);
					break;
				// Cases 1, 2 and 4 share one server call, and the prompt picks the action name
				// from the number: 1 submits for approval, 2 approves, 4 rejects handling.
				case 1:
				case 2:
				case 4:
					string actionName = change_status_to == 1 ? "提交审核" : (change_status_to == 2 ? "审核" : "驳回处理");
					if (!Confirm("确定要" + actionName + "选定的事务吗？"))
					{
						return;
					}
					// An empty result means every task changed. Only a non-empty list opens the
					// failure window, with task numbers keyed by order_id.
					var abc = (IList)DB.Call("oa.Task.changeStatus", task_ids, change_status_to);
					if (abc.Count == 0)
					{
						break;
					}
					this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
					{
						Title = "失败列表",
						Key = "order_id",
						Head = new TupleList
						{
							{"order_no", "事务编号"},
							{"error", "错误原因"},
						},
						Rows = abc
					});
					break;
				// New service case: the order fields come from the checked refund row and the
				// object fields from the checked task row, so both lists need a checked row.
				case 5:
					var sel_refund_tr = Q("#refund_list > tr:checked");
					var sel_task_tr = Q("#task_list > tr:checked");

					var pars = new TaskParams();
					pars.orderType = OrderTypeConst.SALES_RETURN;
					pars.orderID = sel_refund_tr.RecId();
					pars.orderNO = sel_refund_tr.Field("refund_no").StringValue;
					pars.shopID = sel_task_tr.GetData("shop_id", 0);
					pars.shopName = sel_task_tr.Field("shop_name").StringValue;
					pars.objectId = sel_task_tr.GetData("object_id", 0);
					pars.objectName = sel_task_tr.Field("object_name").StringValue;
					pars.objectType = sel_task_tr.GetData("object_type", 0);
					this.DoModal<NewServiceCaseWindow, TaskParams>(null, pars);
					break;
				default:
					break;
			}
			// Reached after every case that does not return early, so the task list shows the new
			// statuses. The early returns above skip this refresh.
			Q("#task_list").DbRefresh();
		}

		/// <summary>
		/// 修改分类
		/// </summary>
		[Htmlayout.Event(
			Code = 1,
			Cmd = 65540,
			Target = "#task_class option")]
		private void OnTaskClassChanged(Htmlayout.Element e)
		{
			// The dropdown closes before the confirmation dialog appears.
			Q("#task_class").HidePopup();
			// The ids are read before confirming and sent unchanged. The chosen option's value
			// attribute, or 0, becomes the new class.
			var ids = Q("#task_list").SelectedRowsId(false);
			if (!Confirm("确定要修改选定行的分类？"))
			{
				return;
			}
			DB.Call("oa.Task.changeClass", ids, e.AttrInt("value", 0));
			Q("#task_list").DbRefresh();
		}

		/// <summary>
		/// 修改标记
		/// </summary>
		[Htmlayout.Command("#mnu_chg_task_flag > li")]
		private void OnChgTaskFlag(Htmlayout.Element e)
		{
			// When the source is a select rather than a menu li, choosing an option marked unuse
			// resets the select to 0 and does nothing else.
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
			{
				e.SetValue(0, true);
				return;
			}
			// A menu li carries the flag in its value attribute; a select supplies its current
			// value.
			object value = e.TagName == "li" ? e.AttrInt("value", 0) : e.Value;
			List<int> ids = Q("#task_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				return;
			}
			if (!Confirm("确定要修改选定行的标记？"))
			{
				return;
			}
			DB.Call("oa.Task.changeFlag", ids, value);
			Q("#task_list").DbRefresh();
		}

		/// <summary>
		/// 设置标记
		/// </summary>
		[Htmlayout.Click("#btn_flag")]
		private void OnClickFlag()
		{
			// After the flag list is edited in the modal, the flag selector reloads so that new or
			// renamed flags appear.
			this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_REFUND);
			Q("#refund_flag").DbRefresh();
		}

		/// <summary>
		/// 修改标记
		/// </summary>
		[Htmlayout.SelectChanged("#refund_flag")]
		[Htmlayout.Command("#mnu_chg_flag > li")]
		private void OnChgFlag(Htmlayout.Element e)
		{
			// Same unuse reset as in OnChgTaskFlag. It applies to the #refund_flag select, which
			// OnClickRefundList also sets from the clicked row.
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
			{
				e.SetValue(0, true);
				return;
			}

			List<int> ids = Q("#refund_list").SelectedRowsId(false);
			int count = ids.Count;
			if (count == 0)
			{
				Alert("请选择要修改的退换单");
				return;
			}
			if (!Confirm("确定要修改标记吗?"))
			{
				return;
			}

			// The value is read only after confirmation, from the li value attribute or the
			// select's value.
			object value = e.TagName == "li" ? e.AttrInt("value", 0) : e.Value;

			DB.Call("aftersales.refund.Refund.chgFlag", ids, value);
			// Only the changed rows are rebound from the server; the whole list is not reloaded.
			RefreshSelectedRefunds(ids);
		}

		/// <summary>
		/// 修改退换说明
		/// </summary>
		[Htmlayout.Command("#mnu_chg_refund_reason > li")]
		private void OnChgReason(Htmlayout.Element e)
		{
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
			{
				e.SetValue(0, true);
				return;
			}

			var ids = Q("#refund_list").SelectedRowsId(false);
			int count = ids.Count;
			if (count == 0)
			{
				Alert("请选择要修改的退换单");
				return;
			}

			// A li gives its value attribute and a select gives its integer value. The variable
			// named flagId holds a reason id here.
			int flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;

			// BatchProcess reads the selection again and passes it as refundIds, but this lambda
			// uses the ids captured above; both come from the same checked rows. BatchProcess
			// supplies the confirmation, the row refresh and the failure list.
			BatchProcess(refundIds => chgReason(ids, flagId),
				"确定要修改退换说明吗？", "修改失败列表", true);
		}

		/// <summary>
		/// 修改退换说明
		/// </summary>
		private IList chgReason(List<int> ids, int reasonId)
		{
			// Returns the server's failure rows. BatchProcess shows them when the list is not
			// empty.
			return (IList)DB.Call("aftersales.refund.Refund.chgReason", ids, reasonId);
		}

		/// <summary>
		/// 选择退款单单击事件
		/// </summary>
		[Htmlayout.ClickTR("#refund_list>tr:not(.header)")]
		private void OnClickRefundList(Element tr)
		{
			// A null tr comes from OnSwitchBottomTabs, and the checked row is used in its place.
			// With no row checked, nothing is bound.
			if (tr == null)
			{
				tr = Q("#refund_list > tr:checked");
			}
			
			if (tr == null)
			{
				return;
			}

			// The flag selector and note-count badge mirror the row. A note count of 0 shows as
			// blank.
			int flag_id = tr.GetData("flag_id", 0);
			Q("#refund_flag").SetValue(flag_id, true);

			int note_count = tr.GetData("note_count", 0);
			Q("#note_count").SetValue(note_count > 0 ? note_count.ToString() : string.Empty, true);

			// BindTab hands the tab name, the tab element and this refund id to OnBindTab, which
			// picks the list to load.
			this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
		}

		/// <summary>
		/// 切换底部选项卡
		/// </summary>
		[Htmlayout.Expanded("#bottom_tabs")]
		private void OnSwitchBottomTabs()
		{
			// Passing null makes OnClickRefundList reload the newly opened tab for whichever row
			// is checked.
			OnClickRefundList(null);
		}

		/// <summary>
		/// 绑定选项卡内容
		/// </summary>
		private void OnBindTab(string name, Htmlayout.Element el, int refundId)
		{
			// Each case binds one list to the same server method registered in OnLoad. goods_list
			// is bound with paging and the others in one piece; an unknown tab name binds nothing.
			switch (name)
			{
				case "goods_list":
					el.Q("#goods_list").DbPageBind("aftersales.refund.Refund.getOrderAdapter", refundId);
					break;
				case "swapout_list":
					el.Q("#swapout_list").DbBind(
						"aftersales.refund.Refund.querySwapGoodsAdapter", refundId);
					break;
				case "raw_refund_detail":
					el.Q("#raw_refund_detail").DbBind(
						"aftersales.refund.Refund.getRawRefundAdapter", refundId);
					break;
				case "apitrade_detail":
					el.Q("#apitrade_detail").DbBind("aftersales.refund.Refund.getRawTradeAdapter", refundId);
					break;
				case "trade_list":
					el.Q("#trade_list").DbBind("aftersales.refund.Refund.getSalesTradeAdapter", refundId);
					break;
				case "sales_trade_swap_list":
					// This tab binds only while a refund row is checked, even though refundId is
					// already known.
					var salse_refund_tr = Q("#refund_list > tr:checked");
					if (salse_refund_tr == null)
					{
						return;
					}
					el.Q("#sales_trade_swap_list").DbBind(
						"aftersales.refund.Refund.getSwapAdapter", refundId);
					break;
				case "detail_list":
					el.Q("#detail_list").DbBind(
						"aftersales.refund.Refund.getAmountDetailAdapter", refundId);
					break;
				case "refund_log":
					el.Q("#refund_log").DbBind("aftersales.refund.Refund.getLog", refundId);
					break;
				case "task_list":
					// Tasks and notes are looked up by order type plus refund id, not by refund id
					// alone.
					el.Q("#task_list").DbBind("oa.Task.getSalesReturn", OrderTypeConst.SALES_RETURN, refundId);
					break;
				case "note_list":
					el.Q("#note_list").DbBind(
						"setting.CommonNote.queryByOrder", OrderTypeConst.SALES_RETURN, refundId);
					break;
				case "fx_detail":
					el.Q("#fx_detail_list").DbBind(
						"sales.RawTrade.getRefundRawTradeOrderExtend", refundId);
					break;
				case "stockin_order_detail":
					el.Q("#stockin_order_detail_list").DbBind(
						"aftersales.refund.Refund.getStockinOrderDetail", refundId);
					break;
				case "insured_refund_list":
					el.Q("#insured_refund_list").DbBind(
						"aftersales.refund.Refund.getInsuredRefundOrder", refundId);
					break;
				case "need_refund_goods":
					el.Q("#need_refund_goods").DbBind(
						"aftersales.refund.Refund.queryNeedRefundOrder", refundId);
					break;
			}
		}

		/// <summary>
		/// 查询按钮点击事件
		/// </summary>
		[Htmlayout.Click("#btn_search")]
		private void OnClickSearch()
		{
			// Collects every element with a qp attribute inside the filter bar into name-to-value
			// pairs.
			Dictionary<string, object> q = this.ToQueryParam(".flat_bar", "[qp]");
            string crfrom = "cr_from";
            string crto = "cr_to";
            // A value equal to the zero timestamp is removed, so that end of the cr_from to cr_to
            // range is left open rather than sent. For example, with only cr_from filled, the
            // query carries cr_from and no cr_to.
            if (q.ContainsKey(crfrom) && q[crfrom].ToString() == "0000-00-00 00:00:00")
			{
                q.Remove(crfrom);
			}
            if (q.ContainsKey(crto) && q[crto].ToString() == "0000-00-00 00:00:00")
			{
                q.Remove(crto);
			}
			Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", q);
			// The note badge belonged to the previously selected row, so it is cleared along with
			// the new result.
			Q("#note_count").SetValue(string.Empty, true);
			// Saved so the next OnLoad restores the same status filter.
			LDB.Cfg["refund_mgr_status"] = Q("[qp='status']").StringValue;
		}

		/// <summary>
		/// 批量导入物流单号
		/// </summary>
		[Htmlayout.MouseClick("#btn_search_by_logistics")]
		private void OnClickSearchByLogistics(Htmlayout.Element e)
		{
			// The import dialog fills param.ColumnData when it returns IDOK. Cancelling leaves the
			// list unchanged.
			var param = new ExcelColumnImportParams
			{
				Title = "导入物流单号",
				ColumnName = "物流单号",
				MaxCharCount = 39,
				MaxRowCount = 20000
			};
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
			{
				// With usePageParam, the filter bar values go along with the imported numbers.
				// Otherwise only search_by and the numbers are sent.
				var q = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
				q.Add("search_by", "logistics");
				Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", q, param.ColumnData);
			}
		}

		/// <summary>
		/// 批量导入原始单号
		/// </summary>
		[Htmlayout.MouseClick("#btn_search_by_tid")]
		private void OnClickSearchByTid(Htmlayout.Element e)
		{
			var param = new ExcelColumnImportParams
			{
				Title = "导入原始单号",
				ColumnName = "原始单号",
				MaxCharCount = 39,
				MaxRowCount = 20000
			};
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
			{
				var q = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
				q.Add("search_by", "tid");
				Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", q, param.ColumnData);
				// After the search, NotExistsTip asks the server which imported numbers it could
				// not find and lists them.
				NotExistsTip(10, param.ColumnData, e.Attr("id"));
			}
		}

		/// <summary>
		/// 批量导入订单编号
		/// </summary>
		[Htmlayout.MouseClick("#btn_search_by_tradenos")]
		private void OnClickSearchByTradenos(Htmlayout.Element e)
		{
			var param = new ExcelColumnImportParams
			{
				Title = "导入订单编号",
				ColumnName = "订单编号",
				MaxCharCount = 39,
				MaxRowCount = 20000
			};
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
			{
				var q = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
				q.Add("search_by", "tradenos");
				Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", q, param.ColumnData);
				NotExistsTip(11, param.ColumnData, e.Attr("id"));
			}
		}

		/// <summary>
		/// 批量导入退换单编号
		/// </summary>
		[Htmlayout.MouseClick("#btn_search_by_refundnos")]
		private void OnClickSearchByRefundnos(Htmlayout.Element e)
		{
			var param = new ExcelColumnImportParams
			{
				Title = "导入退换单编号",
				ColumnName = "退换单编号",
				MaxCharCount = 39,
				MaxRowCount = 20000
			};
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
			{
				var q = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
				q.Add("search_by", "refundnos");
				Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", q, param.ColumnData);
				NotExistsTip(12, param.ColumnData, e.Attr("id"));
			}
		}

		/// <summary>
		/// 批量导入退款单编号
		/// </summary>
		[Htmlayout.MouseClick("#btn_search_by_rawrefundnos")]
		private void OnClickSearchByRawRefundnos(Htmlayout.Element e)
		{
			var param = new ExcelColumnImportParams
			{
				Title = "导入原始退款单编号",
				ColumnName = "原始退款单编号",
				MaxCharCount = 39,
				MaxRowCount = 20000
			};
			if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
			{
				var q = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
				q.Add("search_by", "rawrefundnos");
				// Unlike the tid, trade-number and refund-number imports, this search and the
				// logistics one do not run NotExistsTip afterwards.
				Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", q, param.ColumnData);
			}
		}

		private void NotExistsTip(int noType, string[] ColumnData, string id)
		{
			// The server returns the numbers it could not find as one string. An empty string
			// means nothing more happens.
			string not_exist_nos = (string)DB.Call("sales.TradeQuery.checkBatchFindNo", ColumnData, noType);
			if (not_exist_nos != string.Empty)
			{
				var param = new ImportSelectLackParams();
				param.msg = not_exist_nos;
				// On OK, the element whose id matches the clicked button is looked up again and
				// passed to OnClickSearchByTid, which opens the tid import dialog.
				if (this.DoModal<ImportSelectLackWindow, ImportSelectLackParams>(null, param) == IDOK)
				{
					var elem = this.Q(string.Format("[id={0}]", id));
					if (elem != null)
					{
						this.OnClickSearchByTid(elem);
					}
				}
			}
		}

		/// <summary>
		/// 修改退换单
		/// </summary>
		[Htmlayout.Command("#mnu_modify")]
		[Htmlayout.DblClickTR("#refund_list")]
		private void OnChangeRefund()
		{
			// Takes one checked row. The type check compares the displayed type text, whereas
			// IsInsured compares the type code.
			var refund_tr = Q("#refund_list > tr:checked");
			if (refund_tr == null)
			{
				Alert("请选择退款单");
				return;
			}
			var refundtype = refund_tr.Field("type").StringValue;
			if (refundtype.Equals("保价退款"))
			{
				Alert("保价退款单不允许修改");
				return;
			}
			int refundId = refund_tr.RecId();
			var refundpars = new RefundParams
			{
				RefundId = refundId
			};
			// The row reloads only when the edit dialog reports IDOK.
			if (this.DoModal<RefundWindow, RefundParams>(null, refundpars) == IDOK)
			{
				RefreshRefund(refund_tr, refundId);
			}
		}

		/// <summary>
		/// 引用销售出库单物流信息
		/// </summary>
		[Htmlayout.Command("#mnu_reference_sales_trade_logistics_no")]
		private void OnRefOriginLogisticsNo()
		{
			// The first call is made without force. Rows the server refuses come back with
			// order_id and order_no and can be forced from the error window.
			var lst_refund_id = Q("#refund_list").SelectedRowsId(false);
			if (lst_refund_id.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}

			IList errorList = (IList)DB.Call("aftersales.refund.Refund.refLogisticsNo", lst_refund_id, false);
			// Shared with the button handler below, which refills it from the error window's
			// selection on each click.
			List<int> refundIdList = new List<int>();
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "引用原订单物流失败",
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"error", "错误原因"},
					},
					Buttons = new TupleList()
					{
						{"btn_force_reference_sales_trade_logistics_no", "强制引用并覆盖"}
					},
					Rows = errorList,
					Click = new Action<Window, string>((Window self, String btn) =>
					{
						// Ids of the rows selected in the error window are collected for the
						// forced overwrite, afresh on each click.
						refundIdList.Clear();
						var selRows = self.Q("#error_list").SelectedRows();
						foreach (var elem in selRows)
						{
							refundIdList.Add(elem.RecId());
						}
						if (selRows.Count == 0)
						{
							self.Alert("请选中对应行");
							return;
						}
						if (!Confirm("确定引用原订单物流覆盖此退货单已有的退回物流单号？"))
						{
							return;
						}

						// The second call, with force set to true, covers only the rows picked in
						// the error window. That window closes only when the forced call returns
						// no failures.
						IList errorList1 = (IList)DB.Call("aftersales.refund.Refund.refLogisticsNo", refundIdList, true);
						Q("#refund_list").DbRefresh();
						if (errorList1.Count > 0)
						{
							this.DefaultBatchErrorHander(errorList1, "强制引用并覆盖失败列表", true);
						}
						else
						{
							this.Alert("强制引用并覆盖成功");
							self.EndDialog(1);
						}
					}),
				});
			}
			// Runs right after the error window is shown and rebinds every originally selected
			// row, including the ones that failed.
			RefreshSelectedRefunds(lst_refund_id);
		}

		/// <summary>
		/// 售前退款改退货
		/// </summary>
		[Htmlayout.Command("#mnu_refund_to_return")]
		private void OnChangeRefundToReturn()
		{
			var lst_refund_id = Q("#refund_list").SelectedRowsId(false);
			if (lst_refund_id.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}
			// At most 100 refunds per call. With 101 rows selected, the request is refused before
			// the server is contacted.
			if (lst_refund_id.Count > 100)
			{
				Alert("批量操作退换单数量不可超过100");
				return;
			}
			IList errorList = (IList)DB.Call("aftersales.refund.Refund.chgRefundToReturn", lst_refund_id);
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "售前退款改退货失败",
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"error", "错误原因"},
					},
					Rows = errorList,
				});
			}
			RefreshSelectedRefunds(lst_refund_id);
		}

		/// <summary>
		/// 退货改退款不退货
		/// </summary>
		[Htmlayout.Command("#mnu_return_to_refund")]
		private void OnChangeReturnToRefund()
		{
			var lst_refund_id = Q("#refund_list").SelectedRowsId(false);

			if (lst_refund_id.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}
			// This conversion accepts at most 50 rows at once, half the limit of the opposite
			// conversion above.
			if (lst_refund_id.Count > 50)
			{
				Alert("批量操作退换单数量不可超过50");
				return;
			}

			IList errorList = (IList)DB.Call("aftersales.refund.Refund.batchReturnToRefund", lst_refund_id);

			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "退货改退款不退货失败",
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"error", "错误原因"},
					},
					Rows = errorList,
				});
			}
			RefreshSelectedRefunds(lst_refund_id);
		}

		/// <summary>
		/// 附加备注
		/// </summary>
		[Htmlayout.Command("#mnu_add_remak")]
		private void OnAddRemark()
		{
			var lst_refund_id = Q("#refund_list").SelectedRowsId(false);
			if (lst_refund_id.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}
			// The input dialog trims the remark and limits it to 255 characters. The same text is
			// appended to every selected refund.
			var input = new TextInput
			{
				Title = "请输入追加备注：",
				MaxLength = 255,
				Trim = true,
			};
			if (this.DoModal<TextInputWindow, InputField[]>(
					null, new InputField[] { input }) != IDOK)
			{
				return;
			}

			IList errorList = (IList)DB.Call(
			"aftersales.refund.Refund.addRefundRemark", lst_refund_id, input.Value);

			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "追加备注失败",
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"error", "错误原因"},
					},
					Rows = errorList,
				});
			}
			RefreshSelectedRefunds(lst_refund_id);
		}

		/// <summary>
		/// 同意单据
		/// </summary>
		[Htmlayout.Click("#btn_agree")]
		[Htmlayout.Command("#mnu_agree")]
		private void OnClickAgree()
		{
			// Approval goes through the force-capable batch path. This overload never asks for the
			// argument up front, so the first call carries a null password; GetForceCheckPwd is
			// consulted only when the error window's force button is used. The last argument
			// becomes that button's right code.
			BatchProcessWithForce(BatchAgree, GetForceCheckPwd,
				"确定要同意所选的退款申请？", "审核异常列表", "强制审核", "refend_agree_btn_forcecheck");
		}

		[Htmlayout.Click("#btn_force_agree")]
		[Htmlayout.Command("#mnu_forece_agree")]
		private void OnClickForceAgree()
		{
			// The password is requested here whatever the setting read by GetForceCheckPwd, and
			// sent with the batch approval. The empty tip means no confirmation dialog follows.
			var input = new TextInput
			{
				Title = "请输入强制同意的密码:",
				Password = true
			};
			if (this.DoModal<TextInputWindow, InputField[]>(
					null, new InputField[] { input }) != IDOK)
			{
				return;
			}

			var forceCheckPwd = input.Value;
			BatchProcess(refundIds => checkRefundList(refundIds, forceCheckPwd), string.Empty, "退换单同意失败", true);
		}

		/// <summary>
		/// 推送WMS
		/// </summary>
		[Htmlayout.Command("#mnu_push_wms")]
		private void OnClickPushWms()
		{
			// The server returns a comma-separated list of refund numbers. Checked rows whose
			// number is in that list, or that have no refund_no field, are tested for an empty
			// return logistics number.
			var refundIds = Q("#refund_list").SelectedRowsId(false);
			var refundNOList = (string)DB.Call("aftersales.refund.Refund.getFxWarehouseNo", refundIds);
			var isExistNOLogistics = false;
			if (!string.IsNullOrEmpty(refundNOList))
			{
				string[] refundList = refundNOList.Split(',');
				// The return inside the lambda only ends work on the current row; the loop
				// continues, but one match is enough to set the flag.
				A("#refund_list > tr:checked").ForEach(elem =>
				{
					// 存在一个条件即可
					if (elem.Field("refund_no") == null || refundList.Contains(elem.Field("refund_no").StringValue))
					{
						if (elem.Field("return_logistics_no") == null || string.IsNullOrEmpty(elem.Field("return_logistics_no").StringValue))
						{
							isExistNOLogistics = true;
							return;
						}
					}
				});
				// The prompt lists every number the server returned, not only the rows lacking a
				// logistics number.
				if(isExistNOLogistics)
				{
					if(!Confirm("分销退换单存在物流单为空的退换单，退换单号：" + refundNOList + "是否继续？"))
					{
						return;
					}
				}
			}
			// Protect wraps the whole batch, including its confirmation and error handling, with a
			// limit of 3*60*1000 = 180000. The scope ends when BatchProcess returns.
			using (DB.Protect(true, 3 * 60 * 1000))
			{
				BatchProcess(ids => PushToWms(ids), "确定推到WMS？", "推送WMS失败列表", true);
			}
		}

		/// <summary>
		/// 从WMS撤回
		/// </summary>
		[Htmlayout.Command("#mnu_cancel_wms")]
		private void OnClickCancelWms()
		{
			var input = new ReasonSelectParams
			{
				Title = "选择从wms驳回原因",
				Type = OPER_REASON_TYPE.SALES_REFUND_REVERT
			};
			if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, input) != IDOK)
			{
				return;
			}
			// A reason id of 0 means nothing was chosen, and the call is not made.
			int reasonId = input.ReasonID;
			if (reasonId == 0)
			{
				Alert("请选择或者添加取消原因");
				return;
			}
			var refundIds = Q("#refund_list").SelectedRowsId(false);
			// revertFromWms is called here with a reason as well. The helper of the same name
			// below passes ids only.
			var errorList = (IList)DB.Call("aftersales.refund.Refund.revertFromWms", refundIds, reasonId);
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "从WMS撤回失败列表",
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"error", "错误原因"},
					},
					Rows = errorList,
				});
			}
			Q("#refund_list").DbRefresh();
		}

		[Htmlayout.Command("#mnu_file")]
		private void OnUnFile(Htmlayout.Element e)
		{
			// The list reloads after BatchProcess, which has already rebound the rows it touched.
			// This extra reload runs even when the confirmation was declined.
			BatchProcess(refundIds => TradeFile(refundIds), "确定归档所选中的记录？", "归档失败订单列表", true);
			Q("#refund_list").DbRefresh();
		}

		/// <summary>
		/// 确认收货
		/// </summary>
		[Htmlayout.Command("#mnu_comfirm_receive")]
		private void OnComfirmReceive(Htmlayout.Element e)
		{
			var ids = Q("#refund_list").SelectedRowsId(false);
			// Confirms receipt for every selected refund in one call. Failure rows are keyed by
			// order_id.
			IList errorList = (IList)DB.Call("aftersales.refund.Refund.comfirmReceive", ids);
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "确认收货回传失败原因",
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"error", "错误原因"},
					},
					Rows = errorList
				});
			}
			Q("#refund_list").DbRefresh();
		}


		/// <summary>
		/// 回收物流单号
		/// </summary>
		[Htmlayout.Command("#mnu_recovery_logistics")]
		private void OnRecoveryLogistics(Htmlayout.Element e)
		{
			var ids = Q("#refund_list").SelectedRowsId(false);
			// Each error row names a refund in order_id. The refund numbers are fetched in one
			// extra call and copied onto the matching rows, so the window can show its refund_no
			// column.
			IList errorList = (IList)DB.Call("aftersales.refund.Refund.recycleLogisticsNOForRefund", ids);
			var refundIds = new List<int>();
			foreach (IDictionary<string, object> row in errorList)
			{
				refundIds.Add((row["order_id"]).ToInteger());
			}
			var refundList = (IList)DB.Call("aftersales.refund.Refund.getRefundList", refundIds);
			// Every error row is matched against every fetched refund: 3 error rows and 3 refunds
			// make 9 comparisons. Both ids are unboxed straight to int, so the values must be
			// boxed ints.
			foreach (IDictionary<string, object> row in errorList)
			{
				foreach (IDictionary<string, object> refund in refundList)
				{
				if ((int)refund["refund_id"] == (int)row["order_id"])
					{
						row["refund_no"] = refund["refund_no"];
					}
				}
			}
			// Unlike most handlers, this window uses its own row template and four columns. The
			// sales outbound order number sits in order_no and the logistics number in order_name.
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "执行结果",
					Key = "order_id",
					RowTemplate = "#recycle_logistics_no_error_temp",
					Head = new TupleList
					{
						{ "refund_no", "退换单号" },
						{ "order_no", "销售出库单" },
						{ "order_name", "物流单号" },
						{ "error", "失败原因" }
					},
					Rows = errorList
				});
			}
			Q("#refund_list").DbRefresh();
		}

		/// <summary>
		/// 物流单拦截
		/// </summary>
		[Htmlayout.Command("#mnu_waybill_intercept")]
		private void OnWaybillIntercept(Htmlayout.Element e)
		{
			// The chosen option value, 2 or 1, becomes input.Value and is passed to the server as
			// the intercept mode.
			var input = new SelectInput
			{
				Title = "请选择拦截方式：",
				heighTitle = "请选择拦截方式",
				Options = new List<KeyValuePair<int, string>>
				{
                        new KeyValuePair<int, string>(2, "返回寄件人地址"),
				new KeyValuePair<int, string>(1, "返回寄件网点"),
                    }
			};

			// A red note shown in the same dialog; it sends no value to the server.
			var noteInput = new RemarkInput
			{
				Title = "注意：",
				Value = "目前仅支持韵达 顺丰 中通 极兔 德邦”，其中韵达 顺丰 极兔不支持返回寄件网点",
				Color = "red",
			};

			// Both inputs appear in one dialog whose confirm button carries the given label.
			if (this.DoModal<TextInputWindow, InputField[]>(
					null, new InputField[] { input, noteInput }, "确定") != IDOK)
			{
				return;
			}

			var refundIds = Q("#refund_list").SelectedRowsId(false);
			var errorList = (IList)DB.Call("aftersales.refund.Refund.batchRefundWaybillIntercept", refundIds, input.Value);

			if (errorList.Count > 0)
			{
				// The warning says a success row only means the request was sent. The extra button
				// opens the intercept app-key settings through InterceptHandle.
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "执行结果",
					Warn = "拦截成功代表通知成功，不一定拦截一定成功，拦截结果请持续关注该物流单的物流轨迹。",
					Key = "order_id",
					Buttons = new TupleList
					{
						{ "Intercept_set_info", "设置中通物流拦截信息" },
					},
					Click = new Action<Window, string>((self, btn) =>
					{
						InterceptHandle(self, btn);
					}),
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"order_name", "物流单号"},
						{"error", "拦截结果"}
					},
					Rows = errorList,
					RowTemplate = "#waybill_intercept"
				});
			}
			Q("#refund_list").DbRefresh();
		}

		/// <summary>
		/// 中转拦截handle
		/// </summary>
		private void InterceptHandle(Window self, string btnId)
		{
			// Opens the app-key dialog modally. Its result, the window and the button id are not
			// used.
			if (this.DoModal<InsaleRefundInterceptAppKeyWindow, Object>(null, new Object()) != IDOK)
			{
				return;
			}
		}

		/// <summary>
		/// 深度拆分
		/// </summary>
		[Htmlayout.Command("#sales_refund_mgr_deep_split")]
		private void OnSalesRefundMgrDeepSplit(Htmlayout.Element e)
		{
			List<int> ids = Q("#refund_list").SelectedRowsId(false);
			// The first input only shows the question. The check box value is sent as the flag for
			// reusing the current logistics company and number after the split.
			var input = new RemarkInput
			{
				Title = "确定要对所选退换单进行深度拆分(拆分为一单一货形式)？",
				Value = string.Empty
			};

			var keepLogisticsInput = new CheckInput
			{
				Title = "拆分后引用原物流公司和物流单号"
			};

			if (this.DoModal<TextInputWindow, InputField[]>(
					null, new InputField[] { input, keepLogisticsInput }) != IDOK)
			{
				return;
			}

			IList errorList = (IList)DB.Call("aftersales.refund.Refund.refundDeepSplit", ids, keepLogisticsInput.Value);

			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "拆分结果",
					Key = "order_id",
					Head = new TupleList
					{
						{ "order_no", "退换单号" },
						{ "error", "失败原因" }
					},
					Rows = errorList
				});
			}
			Q("#refund_list").DbRefresh();
		}

		/// <summary>
		/// 销售退款单按照订单拆分
		/// </summary>
		[Htmlayout.Command("#sales_refund_split_by_order")]
		private void OnSalesRefundSplitByOrder(Htmlayout.Element e)
		{
			// An empty selection returns silently, with no alert.
			var refundIds = Q("#refund_list").SelectedRowsId(false);
			if (refundIds.Count == 0)
			{
				return;
			}
			IList errorList = (IList)DB.Call("aftersales.refund.Refund.refundSplitByTrade", refundIds);
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "拆分结果",
					Key = "order_id",
					Head = new TupleList
					{
						{ "order_no", "退换单号" },
						{ "error", "失败原因" }
					},
					Rows = errorList
				});
			}
			Q("#refund_list").DbRefresh();
		}

		/// <summary>
		/// 销售退货单 拆分为待审核、未通过入库
		/// </summary>
		[Htmlayout.Command("#sales_refund_split")]
		private void OnSalesRefundSplit(Htmlayout.Element e)
		{
			// SelectedRow gives one row. The rules below are checked in order, and the first one
			// that fails stops with its message.
			var tr = Q("#refund_list").SelectedRow();
			if (tr == null)
			{
				Alert("请选择要拆分的退换单");
				return;
			}

			// Only type 2 is accepted; the alert text calls it the return-goods type.
			if (tr.GetData("type", 0) != 2)
			{
				Alert("退换单类型有误，仅支持退货类型的退换单进行拆分");
				return;
			}


			// Status must be 20 or 30 and stockin_status at most 1. The alert names these as
			// awaiting approval and approved awaiting stock-in.
			var status = tr.GetData("status", 0);
			if (status != 20 && status != 30)
			{
				Alert("退换单状态有误，仅支持待审核、已审核（待入库)状态的退换单进行拆分");
				return;
			}

			if (tr.GetData("stockin_status", 0) > 1)
			{
				Alert("退换单状态有误，仅支持待审核、已审核（待入库)状态的退换单进行拆分");
				return;
			}

			// The goods total must be above 1: a total of 1 or 0.5 is refused, while 2 or 1.5 goes
			// on.
			if (tr.Field("return_goods_count").DecimalValue <= 1m)
			{
				Alert("货品数量小于2，不允许拆分");
				return;
			}

			var param = new RefundSplitParams
			{
				RefundId = tr.RecId()
			};

			// The list reloads only if the dialog returns IDOK and also sets splitOk.
			if (this.DoModal<RefundSplitWindow, RefundSplitParams>(null, param) == IDOK && param.splitOk)
			{
				Q("#refund_list").DbRefresh();
			}
		}

		/// <summary>
		/// 销售退货单 暂停等待拆分 - flage
		/// </summary>
		[Htmlayout.Command("#flag_list > li")]
		private void OnStopWaitSplitSetFlag(Htmlayout.Element e)
		{
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
			{
				e.SetValue(0, true);
				return;
			}

			// The chosen flag is applied together with the stop-wait split.
			int flage = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			StopWaitSplitSetFlag(flage);
		}

		/// <summary>
		/// 销售退货单 暂停等待拆分
		/// </summary>
		[Htmlayout.Click("#mnu_stop_wait_split")]
		private void OnStopWaitSplitRefund(Htmlayout.Element e)
		{
			// The plain menu entry applies no flag and passes 0.
			StopWaitSplitSetFlag(0);
		}

		private void StopWaitSplitSetFlag(int flageid)
		{
			var reindIds = Q("#refund_list").SelectedRowsId(false);
			if (reindIds.Count == 0)
			{
				return;
			}

			// Error rows come back keyed by order_id, as in the other split results.
			IList errorList = (IList)DB.Call("aftersales.refund.Refund.refundStopWaitSplit", reindIds, flageid);
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "拆分结果",
					Key = "order_id",
					Head = new TupleList
					{
						{ "order_no", "退换单号" },
						{ "error", "失败原因" }
					},
					Rows = errorList
				});
			}
			Q("#refund_list").DbRefresh();
		}

		/// <summary>
		/// 查询WMS单据
		/// </summary>
		[Htmlayout.Command("#mnu_query_wms")]
		private void OnClickQueryWms()
		{
			// Queries the WMS state of the selected refunds through BatchProcess, with
			// confirmation and row refresh.
			BatchProcess(refundIds => queryFromWms(refundIds), "WMS单据查询？", "WMS单据查询失败列表", true);
		}


		/// <summary>
		/// 合并退换单
		/// </summary>
		[Htmlayout.Click("#btn_merge")]
		[Htmlayout.Command("#mnu_merge")]
		private void OnMerge()
		{
			var refundTable = Q("#refund_list");
			// Only visible checked rows take part. Fewer than two stops the merge at once.
			List<Element> trs = refundTable.FindAll(":root > tr:checked:not([hidden])");
			if (trs.Count <= 1)
			{
				Alert("合并的订单至少选两个以上");
				return;
			}
			// Keeps the selected rows in selection order, keyed by refund id, each with its
			// editable field values.
			var items = new OrderedDictionary<int, Dictionary<string, object>>();
			// Each running value below starts empty, takes the first row's value, and every later
			// row must equal it. Any failed check alerts with that row's number and abandons the
			// merge.
			string buyerNick = null;
			int customerId = 0;
			int warehouseId = 0;
			int shopId = 0;
			int status = 0;
			int refundType = 0;

			foreach (Element tr in trs)
			{
				int tmpType = tr.GetData("type", 0);
				// Only refund-not-return, return-goods and refund types may be merged, and all
				// rows must share one type.
				if (tmpType != RefundType.REFUND_TYPE_REFUND_NOT_RETURN && tmpType != RefundType.REFUND_TYPE_RETURN_GOODS
					&& tmpType != RefundType.REFUND_TYPE_REFUND)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "单据非退货单或售前退款单或退款不退货单,禁止合并");
					return;
				}
				if (refundType == 0)
				{
					refundType = tmpType;
				}
				else if(refundType != tmpType)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "类型不一致不能合并");
					return;
				}

				var tmpNick = tr.Field("buyer_nick").StringValue;
				if (buyerNick == null)
				{
					buyerNick = tmpNick;
				}
				else if (!buyerNick.Equals(tmpNick))
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "客户网名不同，不能合并");
					return;
				}

				int tmpCustomerId = tr.GetData("customer_id", 0);
				if (customerId == 0)
				{
					customerId = tmpCustomerId;
				}
				else if (customerId != tmpCustomerId)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "客户网名不同，不能合并");
					return;
				}

				int tmpStatus = tr.GetData("status", 0);
				if (tmpStatus != 20 && tmpStatus != 30)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "单据非待审核或者已同意 不可合并");
					return;
				}

				// An approved row, status 30, may be merged only while its stockin_status is at
				// most 1.
				if (tmpStatus == 30)
				{
					int stockin_status = tr.GetData("stockin_status", 0);
					if (stockin_status > 1)
					{
						Alert("退货单" + tr.Field("refund_no").StringValue + "单据入库状态不满足");
						return;
					}
				}

				if (status == 0)
				{
					status = tmpStatus;
				}
				else if (status != tmpStatus)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "单据状态不一致不能合并");
					return;
				}

				var tmpWarehouseId = tr.GetData("warehouse_id", 0);
				if (warehouseId == 0)
				{
					warehouseId = tmpWarehouseId;
				}
				else if (tmpWarehouseId != warehouseId)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "退货入库仓库不一致不能合并");
					return;
				}

				var tmpShopId = tr.GetData("shop_id", 0);
				if (shopId == 0)
				{
					shopId = tmpShopId;
				}
				else if (tmpShopId != shopId)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "店铺不一致不能合并");
					return;
				}

				// Rows whose from_type is FENXIAO are never merged.
				int fromType = tr.GetData("from_type", 0);
				if (fromType == (int)NEW_TRADE_SOURCE.FENXIAO)
				{
					Alert("退货单" + tr.Field("refund_no").StringValue + "是分销端推送生成的退换单不能合并");
					return;
				}

				int id = tr.RecId();
				// Fields marked not_update or not_insert are left out of what the merge dialog
				// receives.
				Dictionary<string, object> order = tr.Inputs("[field]:not([not_update]):not([not_insert])");
				items.Add(id, order);
			}
			switch (items.Count)
			{
				case 0:
					Alert("请选择订单");
					return;
				case 1:
					Alert("合并至少选择两个退货单");
					return;
				default:
					var pars = new RefundMergeParams();
					pars.RefundList = items;
					pars.LockMainRefund = false;
					// The dialog returns the chosen main refund in MainRefundId, and every other
					// merged row is destroyed and dropped from trs. With rows 11, 12 and 13 and
					// main 12, rows 11 and 13 go; trs then holds only row 12, which trs[0]
					// rebinds.
					if (this.DoModal<RefundMergeWindow, RefundMergeParams>(null, pars) == IDOK)
					{
						int refundId = pars.MainRefundId;
						foreach (var tmpRefundId in items.Keys)
						{
							if (tmpRefundId != refundId)
							{
								// Single expects exactly one row per id, which holds because each
								// id was added from one row.
								Element tr = trs.Where(e => e.RecId() == tmpRefundId).Single();
								tr.Destroy(true, true);
								trs.Remove(tr);
							}
						}
						RefreshRefund(trs[0], refundId);
						Q("#goods_list").DbRefresh();
					}
					break;
			}
		}

		/// <summary>
		/// 批量合并退换单
		/// </summary>
		[Htmlayout.MouseClick("#btn_batch_merge")]
		[Htmlayout.Command("#mnu_batch_merge")]
		private void OnBatchMerge()
		{
			// After BatchProcess rebinds the selected rows, the whole refund list and the goods
			// tab reload as well.
			BatchProcess(refundIds => batchMerge(refundIds), "确认对选中退换单执行自动合并吗？", "批量合并失败原因", true);
			Q("#refund_list").DbRefresh();
			Q("#goods_list").DbRefresh();
		}

		/// <summary>
		/// 批量合并退换单
		/// </summary>
		protected IList batchMerge(List<int> refundIds)
		{
			return (IList)DB.Call("aftersales.refund.Refund.batchMerge", refundIds);
		}

		/// <summary>
		/// 退换单审批动作
		/// </summary>
		protected IList checkRefundList(List<int> refundIds, string forcePwd)
		{
			// Same server method as BatchAgree, but run inside a protection scope with a limit of
			// 3*60*1000 = 180000.
			using (DB.Protect(true, 3 * 60 * 1000))
			{
				return (IList)DB.Call("aftersales.refund.Refund.batchAgree", refundIds, forcePwd);
			}
		}

		/// <summary>
		/// 强制审核密码
		/// </summary>
		protected string GetForceCheckPwd(Htmlayout.Window owner)
		{
			// The setting is fetched on the first call only and kept in forceCheckPwdOpen.
			if (!forceCheckPwdOpen.HasValue)
			{
				forceCheckPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "refund_order_check_force_check_pwd");
			}

			if (!(bool)forceCheckPwdOpen)
			{
				// When the setting is off, no dialog appears and "1" is sent as the password.
				return "1";
			}

			var input = new TextInput
			{
				Title = "请输入强制审核密码:",
				Password = true
			};
			if (BaseWindow<object>.DoModal<TextInputWindow, InputField[]>(
				owner, null, new InputField[] { input }) == IDOK)
			{
				return input.Value;
			}
			// Cancelling the dialog throws. BatchProcessImpl and ForceDefaultHandle catch any
			// exception from the supplier and return without calling the server.
			throw new System.Exception();
		}

		/// <summary>
		/// 强制取消密码
		/// </summary>
		protected string GetForceCancelPwd(Htmlayout.Window owner)
		{
			// Same flow as GetForceCheckPwd, using the cancel-password setting and the
			// forceCancelPwd cache.
			if (!forceCancelPwd.HasValue)
			{
				forceCancelPwd = (bool)DB.Call("setting.SysSetting.isSet", "refund_order_force_cancel_pwd");
			}

			if (!(bool)forceCancelPwd)
			{
				return "1";
			}

			var input = new TextInput
			{
				Title = "请输入强制取消密码:",
				Password = true
			};
			if (BaseWindow<object>.DoModal<TextInputWindow, InputField[]>(
				owner, null, new InputField[] { input }) == IDOK)
			{
				return input.Value;
			}
			throw new System.Exception();
		}

		/// <summary>
		/// Ends and forgets the current error window. Called after a successful pre-stock-in
		/// attach, so any error list left from an earlier attempt closes.
		/// </summary>
		private void CloseErrorList()
		{
			if (this.errorWin != null)
			{
				this.errorWin.EndDialog(1);
				this.errorWin = null;
			}
		}

		/// <summary>
		/// 关联预入库单
		/// </summary>
		[Htmlayout.Command("#mnu_attach_pre_stockin")]
		private void OnClickAttachPreStockin()
		{
			var refund_tr = Q("#refund_list > tr:checked");
			if (refund_tr == null)
			{
				Alert("请选择退换单");
				return;
			}

			// Insured refunds are refused before any dialog opens.
			if(this.IsInsured(refund_tr))
			{
				this.Alert("保价退款单不允许操作");
				return;
			}

			int refundId = refund_tr.RecId();
			string refundNo = refund_tr.Field("refund_no").StringValue;
			// The row's version_id is sent with the call, alongside the refund and pre-stock-in
			// ids.
			int versionId = refund_tr.GetData("version_id", 0);
			var refundLogisticsNo = refund_tr.GetData("return_logistics_no", string.Empty);
			var pars = new PreStockinSelectParams
			{
				RefundId = refundId,
				RefundLogisticsNo = refundLogisticsNo
			};
			if (this.DoModal<PreStockinSelectWindow, PreStockinSelectParams>(null, pars) != IDOK)
			{
				return;
			}
			try
			{
				// A single chosen pre-stock-in order uses the single attach call, with false as
				// its fourth argument. Several orders use the batch call.
				if (pars.PreStockinIdList.Count == 1)
				{
					DB.Call("aftersales.refund.Refund.attachPreStockin", refundId, pars.PreStockinIdList[0], versionId, false);
				}
				else
				{
					DB.Call("aftersales.refund.Refund.batchAttachPreStockin", refundId, pars.PreStockinIdList, versionId);
				}
				this.CloseErrorList();
			}
			catch (System.Exception ex)
			{
				// Only the single-order case offers a recovery window. Its force and split buttons
				// are added only for users holding the matching rights, so the window may have no
				// buttons at all.
				if (pars.PreStockinIdList.Count == 1)
				{
					var buttons = new TupleList();
					if (ModelUtils.HasRight("sales_refund_force_attach_pre"))
					{
						buttons.Add("btn_force_attach_pre_stockin", "强制关联");
					}
					if (ModelUtils.HasRight("sales_refund_split_attach_pre"))
					{
						buttons.Add("btn_split_attach_pre_stockin", "拆分关联");
					}
					var errorInfoList = new List<Dictionary<string, object>>();
					// The window is fed a one-row list built here from the refund number and the
					// exception message.
					errorInfoList.Add(new Dictionary<string, object> { { "no", refundNo }, { "error", ex.Message } });
					this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
					{
						Title = "关联失败",
						Buttons = buttons,
						Head = new TupleList
					{
						{"no", "退换单"},
						{"error", "错误原因"},
					},
						Click = new Action<Window, string>((Window self, string btn) =>
						{
							// The click passes the same refund, the chosen pre-stock-in order and
							// the version on to ErrorListHandle.
							this.ErrorListHandle(self, btn, refundId, pars.PreStockinIdList[0], versionId);
						}),
						Rows = errorInfoList,
					});
				}
				else
				{
					this.ShowException(ex);
					return;
				}
				// After the error window is shown, the method returns and skips the success path
				// below.
				return;
			}
			// Reached only when the server call did not throw.
			RefreshRefund(refund_tr, refundId);
			Alert("关联预入库成功");
		}


		/// <summary>
		/// 批量自动关联预入库单
		/// </summary>
		[Htmlayout.Click("#btn_auto_attach")]
		private void OnClickBatchAutoAttach()
		{
			var refundTable = Q("#refund_list");
			// Every checked row is sent, whether hidden or not.
			List<Element> trs = refundTable.A(":root > tr:checked");
			if (trs.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}
			this.selectedRowsAttachPreStockin(trs);

			// Rebinds the selected rows after the attach, whether it succeeded or not.
			this.RefreshSelectedRefunds(refundTable.SelectedRowsId(true));
		}

		private void selectedRowsAttachPreStockin(List<Element> trs)
		{
			// Guards direct calls; OnClickBatchAutoAttach already alerts on an empty selection.
			if (trs == null || trs.Count <= 0)
			{
				Alert("请选择退换单");
				return;
			}

			// Each row becomes a dictionary of its fields, with rec_id renamed to refund_id and
			// return_mask added from the row data. For example, a row with rec_id 7 and mask 2 is
			// sent as refund_id 7 with its logistics number, type, refund number, version_id and
			// return_mask 2.
			IList sids = trs.Select(tr => {
				var row = tr.Fields(true, "rec_id", "return_logistics_no", "type", "refund_no", "version_id");
				row["refund_id"] = row["rec_id"];
				row.Remove("rec_id");
				row["return_mask"] = tr.GetData("return_mask", 0);
				return row;
			}).ToList();

			IList errorList = (IList)DB.Call("aftersales.refund.Refund.batchAutoAttachPreStockin", sids);

			if (errorList.Count > 0)
			{
				this.DefaultBatchErrorHander(errorList, "自动关联预入库单失败列表", true);
			}
			else
			{
				Alert("关联成功");
			}
		}

		/// <summary>
		/// 屏蔽物流 人工拦截并自动关联预入库单
		/// </summary>
		[Htmlayout.Command("#mnu_mask_manual_intercept_and_attach_pre_stockin")]
		private void OnClickBatchMaskInterceptAndAutoAttach()
		{
			List<int> ids = Q("#refund_list").SelectedRowsId(true);
			if (ids == null || ids.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}

			// One server call handles all selected ids. A null or empty result counts as success.
			IList errorList = (IList)DB.Call("aftersales.refund.Refund.batchMaskManualInterceptAndAttachPreStockin", ids);

			if (errorList != null && errorList.Count > 0)
			{
				this.DefaultBatchErrorHander(errorList, "自动关联预入库单失败列表", true);
			}
			else
			{
				Alert("关联成功");
			}

			RefreshSelectedRefunds(ids);
		}

		/// <summary>
		/// 清除物流单号拦截标记
		/// </summary>
		[Htmlayout.Command("#mnu_clear_intercept")]
		private void OnClearIntercept()
		{
			Element tr = Q("#refund_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择退换单");
				return;
			}
			int refundId = tr.RecId();
			// The row is rebound before the clearIntercept call, and only the goods tab reloads
			// after it.
			RefreshRefund(tr, refundId);
			DB.Call("aftersales.refund.Refund.clearIntercept", refundId);
			Q("#goods_list").DbRefresh();
		}

		/// <summary>
		/// 关闭错误窗口
		/// </summary>
		private void HideErrorList()
		{
			// Hides the window but keeps it in errorWin, unlike CloseErrorList.
			if (this.errorWin != null)
			{
				this.errorWin.Hide();
			}
		}

		/// <summary>
		/// 正常入库单 关联没有触发任何规则时弹出的异常窗口的btn点击响应函数
		/// </summary>
		private void ErrorListHandle(Window self, string btnId, int refundId, int preStockinId, int versionId)
		{
			// Both buttons need at least one row picked in the error window. They then repeat the
			// attach with mode 1 for force or 2 for split, in place of the false sent on the first
			// attempt.
			if (btnId == "btn_force_attach_pre_stockin")
			{
				List<int> refundIds = self.Q("#error_list").SelectedRowsId(true);
				if (refundIds.Count == 0)
				{
					self.Alert("选择订单");
					return;
				}
				DB.Call("aftersales.refund.Refund.attachPreStockin", refundId, preStockinId, versionId, 1);
				this.HideErrorList();
				return;
			}

			if (btnId == "btn_split_attach_pre_stockin")
			{
				List<int> refundIds = self.Q("#error_list").SelectedRowsId(true);
				if (refundIds.Count == 0)
				{
					self.Alert("选择订单");
					return;
				}
				DB.Call("aftersales.refund.Refund.attachPreStockin", refundId, preStockinId, versionId, 2);
				this.HideErrorList();
				return;
			}
		}

		/// <summary>
		/// 批量同意退换单
		/// </summary>
		protected IList BatchAgree(List<int> refundIds, string forcePwd)
		{
			// The approval call used by OnClickAgree, without a protection scope. checkRefundList
			// calls the same method inside one.
			return (IList)DB.Call("aftersales.refund.Refund.batchAgree", refundIds, forcePwd);
		}

		/// <summary>
		/// 批量取消退换单
		/// </summary>
		protected IList BatchCancel(List<int> refundIds, string reason, string forcePwd)
		{
			// Reason and password are both passed. OnClickCancel supplies the reason text, and
			// GetForceCancelPwd supplies the password on a forced retry.
			using (DB.Protect(true, 3 * 60 * 1000))
			{
				return (IList)DB.Call("aftersales.refund.Refund.batchCancel", refundIds, reason, forcePwd);
			}
		}

		/// <summary>
		/// 批量推到WMS
		/// </summary>
		protected IList PushToWms(List<int> refundIds)
		{
			// These single-call helpers return the server's failure rows for BatchProcess to
			// display and add no checks of their own.
			return (IList)DB.Call("aftersales.refund.Refund.pushToWms", refundIds);
		}

		/// <summary>
		/// 从WMS撤回
		/// </summary>
		protected IList revertFromWms(List<int> refundIds)
		{
			return (IList)DB.Call("aftersales.refund.Refund.revertFromWms", refundIds);
		}

		/// <summary>
		/// 查询WMS单据
		/// </summary>
		protected IList queryFromWms(List<int> refundIds)
		{
			return (IList)DB.Call("aftersales.refund.Refund.queryFromWms", refundIds);
		}

		/// <summary>
		/// 归档退货单
		/// </summary>
		protected IList TradeFile(List<int> refundIds)
		{
			// Archiving goes to HisRefund, not Refund.
			return (IList)DB.Call("aftersales.refund.HisRefund.batchRefundFile", refundIds);
		}

		/// <summary>
		/// 追加备注
		/// </summary>
		[Htmlayout.Click("#btn_add_note")]
		private void OnAddNote()
		{
			Element tr = Q("#refund_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择退换单");
				return;
			}
			int id = tr.RecId();
			var param = new NoteEditParams
			{
				Type = OrderTypeConst.SALES_RETURN,
				OrderId = id
			};

			if (this.DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
			{
				// The row is found again by rec_id after the dialog, and its note_count data is
				// updated so that OnClickRefundList shows the new count on the next click.
				Element tr1 = Q(String.Format("#refund_list > tr[rec_id={0}]", id));
				tr1.SetData("note_count", param.NoteCount, true);

				Q("#note_count").SetValue(param.NoteCount, true);
				Q("#note_list").DbRefresh();
			}
		}

		/// <summary>
		/// 修改备注
		/// </summary>
		[Htmlayout.Click("#btn_chg_note")]
		[Htmlayout.DblClickTR("#note_list > tr")]
		private void OnModifyNote()
		{
			Element tr = Q("#note_list > tr:checked");
			if (tr == null)
			{
				return;
			}

			// Editing an existing note needs only its record id and its current text.
			var param = new NoteEditParams
			{
				NoteRecId = tr.RecId(),
				Message = tr.Field("message").Text
			};

			if (this.DoModal<NoteEditWindow, NoteEditParams>(null, param) == IDOK)
			{
				Q("#note_list").DbRefresh();
			}
		}

		/// <summary>
		/// 弹出菜单显示前刷新状态
		/// </summary>
		[Htmlayout.UpdatePopupUI("#refund_menu")]
		private void OnInitPopupMenu(Htmlayout.Element e)
		{
			// Runs each time the popup is about to open. With no checked row it alerts and leaves
			// every item in its current state.
			Element sel_tr = Q("#refund_list > tr:checked");
			if (sel_tr == null)
			{
				Alert("请所选要操作的行!");
				return;
			}

			int status = sel_tr.GetData("status", 0);
			int type = sel_tr.GetData("type", 0);
			// 退换单入库状态
			int stockin_status = sel_tr.GetData("stockin_status", 0);

			// For insured rows, the listed items are disabled first. Several of those items are
			// set again by the lines below from the row's status, and the later setting is the one
			// that remains.
			this.OnInitInsuredPopupMenu(e, type == RefundType.REFUND_TYPE_INSURED);

			int fromType = sel_tr.GetData("from_type", 0);
			// Each item is disabled when its condition is true. Agree and force agree need status
			// CHECK; settle needs one of the two wait-for-stockin statuses.
			e.Q("#mnu_agree").ChangeState(status != (int)REFUND_STATUS.CHECK, Htmlayout.ElementState.STATE_DISABLED, true);
			e.Q("#mnu_forece_agree").ChangeState(status != (int)REFUND_STATUS.CHECK, Htmlayout.ElementState.STATE_DISABLED, true);
			e.Q("#mnu_settle").ChangeState(status != (int)REFUND_STATUS.WAIT_FOR_STOCKIN && status != (int)REFUND_STATUS.WAIT_FOR_NOT_STOCKIN, Htmlayout.ElementState.STATE_DISABLED, true);
			e.Q("#mnu_stop_wait").ChangeState(status != (int)REFUND_STATUS.WAIT_FOR_STOCKIN && status != (int)REFUND_STATUS.WAIT_FOR_NOT_STOCKIN && status != (int)REFUND_STATUS.NOT_APPROVED_NOT_STOCKIN, Htmlayout.ElementState.STATE_DISABLED, true);
			// Stop-wait split needs a return-goods refund, one of the two waiting statuses, and a
			// stockin_status equal to STOCKIN_STATUS_WAIT.
			e.Q("#mnu_stop_wait_split").ChangeState(type != RefundType.REFUND_TYPE_RETURN_GOODS || (status != (int)REFUND_STATUS.WAIT_FOR_STOCKIN && status != (int)REFUND_STATUS.WAIT_FOR_NOT_STOCKIN) || stockin_status != RefundStockinStatus.STOCKIN_STATUS_WAIT, Htmlayout.ElementState.STATE_DISABLED, true);
			// Attaching a pre-stock-in order is enabled only for return-goods and swap-goods
			// refunds.
			e.Q("#mnu_attach_pre_stockin").ChangeState(type != RefundType.REFUND_TYPE_RETURN_GOODS && type != RefundType.REFUND_TYPE_SWAP_GOODS, Htmlayout.ElementState.STATE_DISABLED, true);
			// 修改退回仓库按钮可用条件：1.质量退货单已检入 2.非退款不退货单和售前退款单 3.非待审核
			e.Q("#chg_warehouse").ChangeState((status == (int)REFUND_STATUS.WAIT_FOR_STOCKIN && stockin_status > 1 && status != (int)REFUND_STATUS.CHECK) || type == RefundType.REFUND_TYPE_REFUND_NOT_RETURN || type == RefundType.REFUND_TYPE_REFUND, Htmlayout.ElementState.STATE_DISABLED, true);
			// 修改退回仓库按钮可用条件：1.待审核、已审核状态下 2.退款不退货单 3.非分销退换单
			e.Q("#chg_type_warehouse").ChangeState(status != (int)REFUND_STATUS.CHECK && status != (int)REFUND_STATUS.WAIT_FOR_STOCKIN || type != RefundType.REFUND_TYPE_REFUND_NOT_RETURN || fromType == (int)NEW_TRADE_SOURCE.FENXIAO, Htmlayout.ElementState.STATE_DISABLED, true);
		}

		private void OnInitInsuredPopupMenu(Htmlayout.Element e, bool isInsuredRefund)
		{
			// Gives all listed menu items one disabled state, set by whether the row is insured.
			this.ForEach(el => el.ChangeState(isInsuredRefund,
				Htmlayout.ElementState.STATE_DISABLED, true),
				"#mnu_agree, #mnu_modify, #mnu_refund_cancel, #mnu_clear_intercept, " +
				"#mnu_merge, #mnu_chg_refund_reason, #mnu_push_wms, #mnu_cancel_wms, " +
				"#mnu_query_wms, #mnu_new_servicecase, #mnu_new_held_responsible, " +
				"#mnu_comfirm_receive, #mnu_forece_agree, #mnu_settle, #mnu_stop_wait, " +
				"#mnu_attach_pre_stockin, #chg_warehouse, #chg_type_warehouse, #mnu_refund_to_return");
		}

		/// <summary>
		/// 批量取消退换单
		/// </summary>
		[Htmlayout.Click("#btn_refund_cancel")]
		[Htmlayout.Command("#mnu_refund_cancel")]
		private void OnClickCancel()
		{
			var refundIds = Q("#refund_list").SelectedRowsId(false);
			if (refundIds.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}
			// 批量取消退换单数量不可超过100
			var batchMaxNum = DB.Cfg.Get("refund_batch_cancel_max_num", 100);
			if (refundIds.Count > batchMaxNum)
			{
				Alert("批量取消退换单数量不可超过" + batchMaxNum);
				return;
			}

			// “如果是换货单，则一次只能取消一个店铺名称下的退换单”判断
			bool containApiSwap = false;
			bool containFenxiao = false;
			bool isInsuredOrder = false;
			int swapShopId = 0;
			// Walks only the checked data rows and records three facts: a STALL-sourced swap row
			// together with the shop of the first one found, any FENXIAO-sourced row, and any
			// insured row.
			Q("#refund_list").ForEach(tr =>
			{
				if (!containApiSwap && ElementExtension.GetData(tr, "from_type", 0) == (int)NEW_TRADE_SOURCE.STALL
					&& ElementExtension.GetData(tr, "type", 0) == RefundType.REFUND_TYPE_SWAP_GOODS)
				{
					containApiSwap = true;
					if (swapShopId == 0)
					{
						swapShopId = ElementExtension.GetData(tr, "shop_id", 0);
					}
					else if (swapShopId != ElementExtension.GetData(tr, "shop_id", 0))
					{
						throw new AlertException("取消换货单时换货单必须是同一店铺");
					}
				}

				// “如果是分销退换单, 则一次只能取消一个退换单原因下的退换单
				if (!containFenxiao)
				{
					// Both FENXIAO and FENXIAO_CHECK sources set containFenxiao.
					if (ElementExtension.GetData(tr, "from_type", 0) == (int)NEW_TRADE_SOURCE.FENXIAO
						|| ElementExtension.GetData(tr, "from_type", 0) == (int)NEW_TRADE_SOURCE.FENXIAO_CHECK)
					{
						containFenxiao = true;
					}
				}

				if (!isInsuredOrder && ElementExtension.GetData(tr, "type", 0) == RefundType.REFUND_TYPE_INSURED)
				{
					isInsuredOrder = true;
				}
			}, "tr:not(.header):checked");

			// The two kinds need different reason dialogs, so a selection mixing them is refused.
			if (containFenxiao && containApiSwap)
			{
				this.Alert("不能同时取消分销退换单和换货单");
				return;
			}

			if (isInsuredOrder)
			{
				this.Alert("不允许操作保价退款单");
				return;
			}

			var reason = string.Empty;

			// Swap refunds ask for a refusal reason from an editable list, and the chosen text
			// becomes the reason.
			if (containApiSwap)
			{
				var swapReasonInput = new EditableSelectInput
				{
					Title = "换货单拒绝换货原因:",
					Options = new List<KeyValuePair<int, string>>
				{
					new KeyValuePair<int, string>(0, string.Empty),
					new KeyValuePair<int, string>(1, "库存不足或商品已下架"),
					new KeyValuePair<int, string>(2, "申请时间已超7天无理由退换货时限"),
					new KeyValuePair<int, string>(3, "定制商品不支持换货"),
					new KeyValuePair<int, string>(4, "不符合商品完好标准"),
					new KeyValuePair<int, string>(5, "非包邮商品运费未达成一致"),
					new KeyValuePair<int, string>(6, "与买家达成一致"),
					new KeyValuePair<int, string>(7, "所换商品差价，未协商一致"),
				}
				};

				if (this.DoModal<TextInputWindow, InputField[]>(
						null, new InputField[] { swapReasonInput }) != IDOK)
				{
					return;
				}

				reason = swapReasonInput.Value;
			}

			// For FENXIAO-sourced rows, the reason comes from the reason window as ReasonStr.
			if (containFenxiao)
			{
				// 取消原因
				var inputReason = new ReasonSelectParams
				{
					Title = "取消退换单原因",
					Type = OPER_REASON_TYPE.CANCEL_FX_REFUND,
					AllowZero = true
				};
				if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, inputReason) != IDOK)
				{
					return;
				}

				reason = inputReason.ReasonStr;
			}

			// A reason already given counts as confirmation. With a reason the tip is empty and
			// BatchProcessImpl skips the confirm dialog; with no reason the question is asked.
			var prompt = reason.Length > 0 ? string.Empty : "确定取消所选退款单吗？";
			// The first call goes without a password. The failure window's force button asks for
			// one through GetForceCancelPwd, and containFenxiao adds an extra confirmation before
			// a forced cancel.
			BatchProcessWithForce((ids, forcePwd) => BatchCancel(ids, reason, forcePwd), GetForceCancelPwd, prompt, "取消失败列表",
				"强制取消", "sales_refund_force_cancel", containFenxiao);
		}

		/// <summary>
		/// 确认结算
		/// </summary>
		[Htmlayout.Click("#btn_settle")]
		[Htmlayout.Command("#mnu_settle")]
		private void OnClickSettle()
		{
			var ids = Q("#refund_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}
			// With exactly one row, a non-insured refund of any type except REFUND, whose
			// warehouse_type is neither the quality nor the defect code, is settled through the
			// edit dialog instead of the batch call.
			if (ids.Count == 1)
			{
				Element sel_tr = Q("#refund_list > tr:checked");
				int type = sel_tr.GetData("type", 0); //退换单类型
				if (type == RefundType.REFUND_TYPE_INSURED)
                {
					Alert("保价退款单不允许操作");
					return;
				}
				// A missing warehouse_type yields the default string, which equals neither code,
				// so such a row goes to the dialog unless its type is REFUND.
				string warehouseType = sel_tr.GetData("warehouse_type", "无"); //仓库类型
				if (type != RefundType.REFUND_TYPE_REFUND && !warehouseType.Equals(((int)WAREHOUSE_TYPE.QUALITY).ToString()) && !warehouseType.Equals(((int)WAREHOUSE_TYPE.DEFECT).ToString()))
				{
					var pars = new RefundParams
					{
						RefundId = ids[0],
						IsSettle = true
					};
					if (this.DoModal<RefundWindow, RefundParams>(null, pars) == IDOK)
					{
						RefreshRefund(sel_tr, ids[0]);
					}
					return;
				}
			}

			// Every other case, including a single REFUND row or one in a quality or defect
			// warehouse, goes to batchSettle after this confirmation.
			if (!Confirm("确定结算所选退换单吗？"))
			{
				return;
			}

			IList errorList = (IList)DB.Call("aftersales.refund.Refund.batchSettle", ids);
			if (errorList.Count > 0)
			{
				this.DefaultBatchErrorHander(errorList, "结算失败列表", true);
			}
			RefreshSelectedRefunds(ids);
		}

		/// <summary>
		/// 暂停等待入库
		/// </summary>
		[Htmlayout.Command("#mnu_stop_wait")]
		private void OnClickStopWait()
		{
			var lst_select_refund = A("#refund_list>tr:checked");
			if (lst_select_refund == null)
			{
				Alert("请选择退款单");
				return;
			}

			var message = new TextInput
			{
				Title = "停止入库等待备注：",
				AllowEmpty = true
			};

			if (this.DoModal<TextInputWindow, InputField[]>(
					null, new InputField[] { message }) != IDOK)
			{
				return;
			}

			string remark = message.Value;
			// The dialog allows an empty remark. More than 200 characters is refused before any
			// server call.
			if (remark.Length > 200)
			{
				Alert("备注过长，最大不超过200个字符");
				return;
			}

			var param = new Dictionary<string, object>();
			var versionParam = new Dictionary<string, object>();
			// 构造参数
			foreach (var sr in lst_select_refund)
			{
				// stopWait takes a map from refund id (as a string) to version_id. versionParam
				// keeps the same versions keyed by refund id for the forced retry.
				string key = sr.RecId().ToString();
				int versionId = sr.GetData("version_id", 0);
				param.Add(key, versionId);

				// Keyed by refund id because the error rows carry the id as order_id, their rec_id.
				versionParam.Add(key, versionId);
			}

			// First attempt, without force. Rows refused here can be forced from the error window
			// with the same remark.
			IList errorList = (IList)DB.Call("aftersales.refund.Refund.stopWait", param, remark, false);
			if (errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "停止入库失败原因",
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单号"},
						{"error", "错误原因"},
					},
					Buttons = new TupleList()
					{
						{"btn_force_stop_wait", "强制停止等待"}
					},
					Rows = errorList,
					Click = new Action<Window, string>((Window self, String btn) =>
					{
						// Each selected error row's id is paired with the version recorded before
						// the first call.
						var selRows = self.Q("#error_list").SelectedRows();
						var forceParams = new Dictionary<string, object>();
						foreach (var row in selRows)
						{
							string orderId = row.RecId().ToString();
							// The version is looked up by the refund id. An id missing from
							// versionParam is sent as version 0.
							forceParams.Add(orderId, versionParam.GetValue(orderId, 0).ToInteger());
						}
						// The empty check comes after the loop, so when no rows are picked,
						// forceParams is simply discarded.
						if (selRows.Count == 0)
						{
							self.Alert("请选择强制停止等待单号");
							return;
						}

						IList errorList1 = (IList)DB.Call("aftersales.refund.Refund.stopWait", forceParams, remark, true);
						Q("#refund_list").DbRefresh();
						if (errorList1.Count > 0)
						{
							this.DefaultBatchErrorHander(errorList1, "强制停止等待失败列表", true);
						}
						else
						{
							this.Alert("强制停止等待成功");
							self.EndDialog(1);
						}
					}),
				});
			}
			else
			{
				this.Alert("停止等待成功");
			}
			// The list reloads whether or not the first call failed; a forced retry reloads it
			// again.
			Q("#refund_list").DbRefresh();
		}

		/// <summary>
		/// 判断是否是保价退款单
		/// </summary>
		private bool IsInsured(Element tr)
		{
			int type = tr.GetData("type", 0);
			if (type == RefundType.REFUND_TYPE_INSURED)
            {
				return true;
            }
			return false;
		}

		/// <summary>
		/// 更新退换单状态
		/// </summary>
		private void RefreshRefund(Element tr, int refundId)
		{
			// Fetches one refund and binds it into the existing row, passing refund_id as the key
			// field and the list's query method name.
			var row = DB.Row("aftersales.refund.Refund.get", refundId);
			tr.Bind(row, "refund_id", "aftersales.refund.Refund.query");
		}

		private void RefreshSelectedRefunds(List<int> ids)
		{
			// Fetches all given ids in one batchQuery call and rebinds the matching selected rows
			// instead of reloading the whole list.
			this.RebindSelected("#refund_list", "aftersales.refund.Refund.batchQuery",
				"refund_id", ids, "aftersales.refund.Refund.query", true);
		}

		/// <summary>
		/// 新建问题单单击事件
		/// </summary>
		[Htmlayout.Command("#mnu_new_servicecase")]
		private void OnCommandNewServiceCase()
		{
			var refund_sel_tr = Q("#refund_list > tr:checked");
			if (refund_sel_tr == null)
			{
				Alert("请选择退款单");
				return;
			}
			if (this.IsInsured(refund_sel_tr))
			{
				this.Alert("保价退款单不允许操作");
				return;
			}
			var pars = new TaskParams();
			pars.orderType = OrderTypeConst.SALES_RETURN;
			pars.orderID = refund_sel_tr.RecId();
			pars.orderNO = refund_sel_tr.Field("refund_no").StringValue;
			pars.shopID = refund_sel_tr.GetData("shop_id", 0);
			pars.shopName = refund_sel_tr.Field("shop_name").StringValue;
			pars.warehouseID = refund_sel_tr.GetData("warehouse_id", 0);
			pars.objectId = refund_sel_tr.GetData("customer_id", 0);
			// The buyer nick sent to the new case is fetched from the server for this refund
			// rather than taken from the row.
			pars.objectName = (string)DB.Call("aftersales.refund.Refund.getUnFuzzyInfo", refund_sel_tr.RecId(), "buyer_nick", 0, 0, string.Empty);
			pars.objectType = (int)TASK_OBJECT_TYPE.CUSTOMER;
			if (this.DoModal<NewServiceCaseWindow, TaskParams>(null, pars) != IDOK)
			{
				return;
			}
		}

		/// <summary>
		/// 异常换货单查询按钮点击
		/// </summary>
		[Htmlayout.Click("#btn_exception_exchange")]
		private void OnQueryExceptionExchange()
		{
			// Opens the raw exchange window in its exception-query mode, then refreshes the badge
			// once it closes.
			var param = new RawExchangeParams { queryExceptionExchange = true };
			this.DoModal<RawExchangeWindow, RawExchangeParams>(null, param);
			RefreshExceptionExchangeNum();
		}

		/// <summary>
		/// 刷新异常换货单单号
		/// </summary>
		protected void RefreshExceptionExchangeNum()
		{
			int exceptionExchangeCount = (int)DB.Call("aftersales.refund.RawExchange.getExceptionExchangeCount");
			// A count of zero or less leaves the badge blank.
			Q("#exception_exchange_num").SetValue(exceptionExchangeCount > 0 ? exceptionExchangeCount.ToString() : string.Empty, true);
		}

		[Htmlayout.Click("#btn_sync_fail")]
		private void OnQuerySyncFail()
		{
			// Opened with 0 as its argument. The sync-fail badge refreshes after it closes.
			this.DoModal<SyncFailRefundWindow, int>(null, 0);
			RefreshSyncFailNum();
		}
		
		protected void RefreshSyncFailNum()
		{
			int syncFailCount = (int)DB.Call("aftersales.refund.RawRefund.getSyncFailCount");
			Q("#sync_fail_num").SetValue(syncFailCount > 0 ? syncFailCount.ToString() : string.Empty, true);
		}

		/// <summary>
		/// 打印
		/// </summary>
		[Htmlayout.Click("#btn_print")]
		[Htmlayout.MouseClick("#btn_print_more")]
		private void OnClickPrint(Element btn)
		{
			List<int> orderIds = this.Q("#refund_list").SelectedRowsId(false);
			if (orderIds.Count == 0)
			{
				this.Alert("请选择要打印的退换单");
				return;
			}
			// Print data for the ids is fetched with getPrintData. The template and extra argument
			// passed to the handler are not used.
			var handler = new Func<PrintTemplate, List<int>, object, IList>((template, ids, ext) =>
			{
				return (IList)DB.Call("aftersales.refund.Refund.getPrintData", ids);
			});
			// over is true for the main print button and false for the print-more button.
			bool over = true;
			if (btn.Test("#btn_print_more"))
			{
				over = false;
			}
			PrintHelper.Print(this, "退换单", "sales_refund", orderIds, handler, over, null, 1, true);
		}

		/// <summary>
		/// 批量处理函数，针对退换单刷新进行了优化
		/// </summary>
		protected void BatchProcess(Func<List<int>, IList> handler, string tip, string errorTitle, bool showTip)
		{
			// Wraps a single-argument handler into the two-argument form BatchProcessImpl expects.
			// The extra bool argument is ignored.
			Func<List<int>, bool, IList> realHanler = (refundIds, args) =>
			{
				return handler(refundIds);
			};

			// Errors show in a plain list, without a force button.
			this.BatchProcessImpl(realHanler, tip, showTip, "#refund_list", (errorList, ids) =>
			{
				this.DefaultBatchErrorHander(errorList, errorTitle, true);
			});
		}

		/// <summary>
		/// 将指定提交交给BatchProcess，带强制提交按钮
		/// </summary>
		protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler,
			Func<Htmlayout.Window, T> argSuppiler, string tip, string errorTitle, bool showTip, Htmlayout.Window w, bool showDig)
		{
			// When showDig is true, this overload asks for the argument before the first call,
			// using w as the dialog owner.
			this.BatchProcessImpl(handler, tip, showTip, "#refund_list", (errorList, ids) =>
			{
				this.DefaultBatchErrorHander(errorList, errorTitle, true);
			}, w, argSuppiler, showDig);
		}

		/// <summary>
		/// 将指定提交交给BatchProcess，带强制提交按钮
		/// </summary>
		protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler,
				Func<Htmlayout.Window, T> argSuppiler, string tip, string errorTitle,
				string forceButtonTitle, string forceRightCode)
		{
			// Always confirms when a tip is given, and attaches a force button to the failure
			// window that retries through ForceDefaultHandle. isFx is false here.
			this.BatchProcessImpl(handler, tip, true, "#refund_list", (errorList, ids) =>
			{
				this.DefaultBatchErrorHander(errorList, errorTitle, handler,
					argSuppiler, forceButtonTitle, forceRightCode, ids, false);
			});
		}

		/// <summary>
		/// 将指定提交交给BatchProcess，带强制提交按钮
		/// </summary>
		protected void BatchProcessWithForce<T>(Func<List<int>, T, IList> handler,
				Func<Htmlayout.Window, T> argSuppiler, string tip, string errorTitle,
				string forceButtonTitle, string forceRightCode, bool isFx)
		{
			// Same as above, but passes isFx, which adds the FENXIAO confirmation before a forced
			// retry.
			this.BatchProcessImpl(handler, tip, true, "#refund_list", (errorList, ids) =>
			{
				this.DefaultBatchErrorHander(errorList, errorTitle, handler,
					argSuppiler, forceButtonTitle, forceRightCode, ids, isFx);
			});
		}

		/// <summary>
		/// 批量处理函数，针对退换单刷新进行了优化
		/// error回调支持用户自定义
		/// </summary>
		protected void BatchProcessImpl<T>(Func<List<int>, T, IList> handler,
				string tip, bool showTip, string refundList, Action<IList, List<int>> errorHandler)
		{
			// The short form never shows an argument dialog, so handler receives default(T), which
			// is null for a string password.
			this.BatchProcessImpl<T>(handler, tip, showTip, refundList, errorHandler,
				null, null, false);
		}

		/// <summary>
		/// 批量处理函数，针对退换单刷新进行了优化
		/// error回调支持用户自定义
		/// </summary>
		protected void BatchProcessImpl<T>(Func<List<int>, T, IList> handler,
			string tip, bool showTip, string refundList, Action<IList, List<int>> errorHandler,
			Htmlayout.Window w, Func<Htmlayout.Window, T> argSuppiler, bool showDig)
		{
			// The selection is read here, when the batch runs, not when the menu opened.
			List<int> refundIds = this.Q(refundList).SelectedRowsId(false);
			if (refundIds.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}
			// No tip means no confirmation. With a tip, several rows are always confirmed, but a
			// single row is confirmed only when showTip is true; with showTip false and one row,
			// the call goes ahead unasked.
			if (!string.IsNullOrEmpty(tip))
			{
				if (showTip || refundIds.Count > 1)
				{
					if (!Confirm(tip))
					{
						return;
					}
				}
			}

			T arg;
			// When the supplier throws, as the password functions do on cancel, the batch is
			// abandoned silently.
			if (showDig)
			{
				try
				{
					arg = argSuppiler(w);
				}
				catch (System.Exception)
				{
					return;
				}
			}
			else
			{
				arg = default(T);
			}

			// handler returns failure rows; null or empty means every row succeeded.
			IList errorList = handler(refundIds, arg);

			// For example, 80 ids rebind their rows, while 150 ids reload the list. The refresh
			// happens before the error window opens, so the list already shows the new state.
			if (refundIds.Count <= DEFAULT_REFRESH_TRADE_MAX_COUNT)
			{
				this.RefreshSelectedRefunds(refundIds);
			}
			else
			{
				this.Q(refundList).DbRefresh();
			}

			if (errorList != null && errorList.Count > 0)
			{
				errorHandler(errorList, refundIds);
			}
		}

		/// <summary>
		/// 强制处理逻辑
		/// </summary>
		private void ForceDefaultHandle<T>(Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler,
		List<int> ids, string errorTitle, bool isFx,
			Window self, String btnId)
		{
			// Called by the failure window's buttons with the five Params values first, then the
			// window and the button id.
			T arg;
			try
			{
				// A button id containing "force" after its first character, such as btn_force,
				// asks for the argument, usually the password. A cancelled password dialog throws
				// and ends the retry silently.
				if (btnId.IndexOf("force") > 0)
				{
					arg = argSuppiler(self);
				}
				else if (btnId.Equals("btn_split_num") || btnId.Equals("btn_split_goods"))
				{
					// The split buttons confirm when nothing is picked, then reload #trade_list
					// and return without calling the handler.
					var tids = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList();
					if (tids.Count() == 0)
					{
						if (!this.Confirm("是否将所有订单拆分转审核？若否，请先选中订单再进行拆分"))
						{
							return;
						}
						tids = ids;
					}
					Q("#trade_list").DbRefresh();
					return;
				}
				else
				{
					arg = default(T);
				}
			}
			catch (System.Exception)
			{
				return;
			}


			// The ids from the first batch are replaced by the rows picked in the error window,
			// with duplicates removed, so only those are retried.
			ids = self.Q("#error_list").SelectedRowsId(false).Distinct().ToList();
			if (ids.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}

			// For FENXIAO-sourced refunds, the user must confirm once more before a forced call.
			if (isFx && !Confirm("强制取消奇门来源供销订单时，请务必确认奇门分销端已同意取消订单"))
			{
				return;
			}

			IList errorList = handler(ids, arg);

			if (ids.Count <= DEFAULT_REFRESH_TRADE_MAX_COUNT)
			{
				this.RefreshSelectedRefunds(ids);
			}
			else
			{
				this.Q("#refund_list").DbRefresh();
			}

			// Remaining failures open a new error list, kept in errorWin. Full success closes the
			// window that held the button.
			if (errorList != null && errorList.Count > 0)
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = errorTitle,
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单编号"},
						{"error", "错误原因"},
					},
					Rows = errorList
				});
			}
			else
			{
				self.EndDialog(1);
			}
		}

		/// <summary>
		/// 批量错误回调默认实现
		/// </summary>
		private void DefaultBatchErrorHander<T>(IList errorList, string errorTitle,
			Func<List<int>, T, IList> handler, Func<Htmlayout.Window, T> argSuppiler,
			string forceButtonTitle, string forceRightCode, List<int> ids, bool isFx)
		{
			// Without a force title, a plain list is shown. Otherwise one force button is added,
			// carrying the right code as a third element when one is given.
			if (string.IsNullOrEmpty(forceButtonTitle))
			{
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = errorTitle,
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单编号"},
						{"error", "错误原因"},
					},
					Rows = errorList
				});
			}
			else
			{
				TupleList arg;
				if (string.IsNullOrEmpty(forceRightCode))
				{
					arg = new TupleList
					{
						{"btn_force", forceButtonTitle},
					};
				}
				else
				{
					arg = new TupleList
				{
					{"btn_force", forceButtonTitle, forceRightCode},
				};
				}

				// The button handler is ForceDefaultHandle, and the Params array matches its first
				// five parameters. Double-clicking a failure row searches the refund list for that
				// row.
				this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = errorTitle,
					Key = "order_id",
					Head = new TupleList
					{
						{"order_no", "退换单编号"},
						{"error", "错误原因"},
					},
					Buttons = arg,
					Rows = errorList,
					Click = new Action<Func<List<int>, T, IList>, Func<Htmlayout.Window, T>, List<int>, string, bool, Window, string>(this.ForceDefaultHandle<T>),
					Params = new object[] { handler, argSuppiler, ids, errorTitle, isFx },
					DblClick = new Action<Htmlayout.Window, Element>(this.OnDblClickErrorList)
				});
			}
		}

		/// <summary>
		/// 批量错误回调默认实现
		/// </summary>
		private void DefaultBatchErrorHander<T>(IList errorList, string errorTitle, T t)
		{
			// The third argument is not used; callers pass true.
			this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
			{
				Title = errorTitle,
				Key = "order_id",
				Head = new TupleList
				{
					{"order_no", "退换单编号"},
					{"error", "错误原因"},
				},
				Rows = errorList
			});
		}

		/// <summary>
		/// 双击错误列表查看单据类型
		/// </summary>
		protected void OnDblClickErrorList(Htmlayout.Window self, Element tr)
		{
			// The error row's order_no is searched as a refund_no, which replaces the current list
			// contents. An empty number does nothing.
			string no = tr.Field("order_no").Text;
			if (string.IsNullOrEmpty(no))
			{
				return;
			}
			var qps = new Dictionary<string, object> { { "refund_no", no } };
			this.BindTradeQuery(qps, null);
		}

		/// <summary>
		/// 绑定退款单列表
		/// </summary>
		protected void BindTradeQuery(Dictionary<string, object> qps, string[] tidOrLogisticsList)
		{
			// tidOrLogisticsList is passed as the number list after the filter;
			// OnDblClickErrorList passes null.
			Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", qps, tidOrLogisticsList);
		}

		/// <summary>
		/// 旺旺图标被点击
		/// </summary>
		[Htmlayout.MouseClick("#wang")]
		private void OnCommandWangWang(Element e, MouseArguments evt)
		{
			RECT r = e.GetLocation(ElementAreas.VIEW_RELATIVE);
			// Only clicks on the icon part of the element act.
			if (!evt.IsOnIcon)
			{
				return;
			}
			Element tr = Q("#refund_list > tr:checked:not([hidden])");
			if (tr == null)
			{
				Alert("请选择退换单");
				return;
			}
			int customerId = tr.GetData("customer_id", 0);
			// A row without a customer id and an empty server result both give the same alert.
			if (customerId == 0)
			{
				Alert("系统中不存在该用户");
				return;
			}
			Row wangWangRow = DB.Row("aftersales.refund.Refund.getWangWang", tr.RecId());
			if (wangWangRow == null)
			{
				Alert("系统中不存在该用户");
				return;
			}

			string wangWangID = wangWangRow["wangwang"].ToString();
			int platformID = wangWangRow["platform_id"].ToInteger();
			// The platform id chooses between the two launchers, and only the second one receives
			// the encrypt flag.
			if (platformID == (int)SALES_TRADE_PLATFORM.YOUYUN)
			{
				Utils.LaunchAliBaBaWangWang(wangWangID);
			}
			else
			{
				Utils.LaunchTaoBaoWangWang(wangWangID, wangWangRow["encrypt"].ToBool());
			}
		}

		/// <summary>
		/// 修改仓库
		/// </summary>
		[Htmlayout.Command("#mnu_chg_warehouse li")]
		private void OnChgWarehouse(Htmlayout.Element e)
		{
			List<int> ids = Q("#refund_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}

			// The target warehouse id comes from the li's value attribute, and its text is shown
			// in the confirmation.
			int wid = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			string wName = e.GetText();
			if (!Confirm(string.Format("确定修改所选退换单的退回仓库 -> {0} ？", wName)))
			{
				return;
			}

			IList errorList = (IList)DB.Call("aftersales.refund.Refund.batchChgWarehouse", ids, wid);

			if (errorList.Count > 0)
			{
				this.DefaultBatchErrorHander(errorList, "修改退回仓库失败列表", true);
			}
			else
			{
				this.Alert("修改退回仓库成功！");
			}

			this.RefreshSelectedRefunds(ids);
		}

		/// <summary>
		/// 修改退回类型以及退回仓库
		/// </summary>
		[Htmlayout.Command("#mnu_chg_type_warehouse li")]
		private void OnChgTypeAndWarehouse(Htmlayout.Element e)
		{
			List<int> ids = Q("#refund_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				Alert("请选择退换单");
				return;
			}

			// At most 200 rows per call. The server changes the refund type to return goods and
			// the return warehouse together.
			if (ids.Count > 200)
			{
				Alert("一次修改退换单退回仓库的数量不可超过200");
				return;
			}

			int wid = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			string wName = e.GetText();
			if (!Confirm(string.Format("确定修改退换类型为退货并修改退回仓库 -> {0} ？", wName)))
			{
				return;
			}

			IList errorList = (IList)DB.Call("aftersales.refund.Refund.batchChgTypeAndWarehouse", ids, wid);

			if (errorList.Count > 0)
			{
				this.DefaultBatchErrorHander(errorList, "修改失败列表", true);
			}
			else
			{
				this.Alert("修改成功！");
			}

			this.RefreshSelectedRefunds(ids);
		}

		/// <summary>
		/// 售后单补充
		/// </summary>
		[Htmlayout.Click("#btn_aftersales_supplement")]
		private void OnClickDySupplement()
		{
			// Opens the supplement dialog and ignores its result.
			if (this.DoModal<AftersalesSupplementWindow, Object>(null, new Object()) != IDOK)
			{
			}
		}

		/// <summary>
		/// 预入库
		/// </summary>
		[Htmlayout.Click("#btn_aftersales_pre_stockin")]
		private void OnClickPreStockinTest()
		{
			var args = new Dictionary<string, object>();

			// Reads the return logistics number filter. If it is empty, nothing opens; otherwise
			// the main window is asked to reopen the pre-stock-in query window with that number.
			var logistics_no = this.Q("[qp='return_logistics_no']").GetValue().ToString();
			if (logistics_no != string.Empty)
			{
				args.Add("logistics_no", logistics_no);
			    Window.FromName("MainWindow").Xcall("ReOpen", "PreStockinQueryWindow", args);
			}
		}

		[Htmlayout.Click("#btn_gx_import_refund_record")]
		private void OnClickBtnImportRecord()
		{
			this.DoModal<GxImportRecordWindow, string>(null, string.Empty);
		}

		/// <summary>
		/// 单击退货物流追踪按钮
		/// </summary>
		[Htmlayout.MouseClick("#refund_list > tr > td[field=return_logistics_no]")]
		private void OnReturnLogisticsTrace(Htmlayout.Element e, Htmlayout.MouseArguments evt)
		{
			if (!evt.IsOnIcon)
			{
				return;
			}
			// An empty number alerts and also closes an open tracking window, if there is one.
			var logisticsNo = e.StringValue;
			if (logisticsNo == string.Empty)
			{
				this.Alert("物流单号为空！");
				var wnd = Htmlayout.Window.FromName("LogisticsTrackfastWindow") as LogisticsTrackfastWindow;
				if (wnd != null)
				{
					wnd.EndDialog(1);
				}
				return;
			}

			var logisticsId = e.Parent.GetData("return_logistics_id", 0);
			var phone = e.Parent.Field("receiver_telno").Value.ToString();
			// Only the last four characters of the receiver phone are passed: 5551234567 gives
			// 4567, while a number of four characters or fewer gives an empty string.
			phone = phone.Length > 4 ? phone.Substring(phone.Length - 4, 4) : string.Empty;
			var param = new LogisticsTrackParams
			{
				logisticsId = logisticsId,
				logisticsNo = logisticsNo,
				phone = phone
			};
			OpenNewWindow.Show(this, param);
		}

		/// <summary>
		/// 单击物流追踪按钮
		/// </summary>
		[Htmlayout.MouseClick("#refund_list > tr > td[field=trade_no_list]")]
		private void OnLogisticsTrace(Htmlayout.Element e, Htmlayout.MouseArguments evt)
		{
			if (!evt.IsOnIcon)
			{
				return;
			}
			var tradeNo = e.StringValue;
			// The trade number in the clicked cell is looked up on the server for its logistics
			// company, number and phone. Missing keys default to 0 or an empty string.
			var logisticsAppointInfo = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByTradeNo", tradeNo);
			var logisticsId = (int)logisticsAppointInfo.GetValue("logistics_id", 0);
			var logisticsNo = (string)logisticsAppointInfo.GetValue("logistics_no", string.Empty);
			if (logisticsNo == string.Empty)
			{
				this.Alert("物流单号为空！");
				var wnd = Htmlayout.Window.FromName("LogisticsTrackfastWindow") as LogisticsTrackfastWindow;
				if (wnd != null)
				{
					wnd.EndDialog(1);
				}
				return;
			}
			var phone = (string)logisticsAppointInfo.GetValue("phone", string.Empty);
			phone = phone.Length > 4 ? phone.Substring(phone.Length - 4, 4) : string.Empty;
			var param = new LogisticsTrackParams
			{
				logisticsId = logisticsId,
				logisticsNo = logisticsNo,
				phone = phone
			};
			OpenNewWindow.Show(this, param);
		}

		/// <summary>
		/// 中转规则查看按钮 - 退换单
		/// </summary>
		[Htmlayout.Click("#operate_rule")]
		private void OnClickRuleNo(Htmlayout.Element e)
		{
			// The record is the parent of the clicked button, not the checked row.
			Element sel_tr = e.Parent;
			if (sel_tr == null)
			{
				Alert("请选择记录");
				return;
			}

			// A row without a rule id does nothing. Otherwise the edit dialog opens for the rule
			// and its set with status 1.
			int ruleId = sel_tr.GetData("rule_id", 0).ToInteger();
			if (ruleId == 0)
			{
				return;
			}
			int ruleSetId = sel_tr.GetData("set_id", 0).ToInteger();
			int status = 1;
			var param = new GiftRuleEditParams
			{
				RuleId = ruleId,
				RuleSetId = ruleSetId,
				Status = status,
			};

			if (this.DoModal<GiftRuleEditWindow, GiftRuleEditParams>(null, param) == IDOK)
			{
			}
		}

		#endregion
	}
}
