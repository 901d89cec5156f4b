/*
 * Manages repair orders through a paged, filterable list with detail tabs, notes, flags, printing
 * and batch status changes. Selecting a row, or expanding a bottom tab, binds the open tab for
 * that repair id. Each batch action wraps one backend batch call in a handler and passes it
 * through BatchProcess to BatchProcessImpl. BatchProcessImpl confirms, shows progress, runs the
 * handler and rebinds the affected rows, then either reports success or opens an error list
 * window. Dialog-based edits rebind only the edited row when the dialog returns OK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using System.Linq;

namespace LorreZo.Control
{
	[Window(View = "aftersales/repair/repair_mgr.html", Title = "保修管理", Width = 600, Height = 400, Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
	public class RepairManageWindow : BaseWindow<object>
	{
		[Bind("#repair_order_list")]
		private Element repairOrderList;

		/// <summary>
		/// Passed as isNeedRefresh to every batch action. Nothing in this class sets it to true, so
		/// BatchProcessImpl always takes the selected-rows refresh path rather than reloading the
		/// whole list.
		/// </summary>
		private bool isNeedRefreshSetting = false;
        /// <summary>
        /// Row-count limit in BatchProcessImpl. When isNeedRefresh is true and more rows than this
        /// are selected, the whole list is reloaded instead.
        /// </summary>
        protected int DEFAULT_REFRESH_TRADE_MAX_COUNT = 50;

		public RepairManageWindow()
		{
		}

		protected override void OnLoad()
		{
			// Loads the list from the filter bar's initial values when the window opens.
			OnClickSearch();
		}

		protected override void OnUnload()
		{
		}
		//新建保修
		[Click("#btn_new")]
		private void OnClickNewRepair()
		{
			RepairModifyParams arg = new RepairModifyParams();
			if (DoModal<RepairNewWindow, RepairModifyParams >(null, arg) == Window.IDOK)
			{
				repairOrderList.DbRefresh();
			}
		}
		//标记管理
		[Click("#btn_flag")]
		private void OnClickFlag()
		{
			// The flag selector and flag menu are reloaded after the flag window closes, whatever
			// it returns.
			DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.REPAIR);
			Q("#repair_flag").DbRefresh();
			Q("#mnu_chg_flag").Xcall("refresh", -2);
		}
		//搜索查询保修单列表
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
			repairOrderList.DbPageBind("aftersales.repair.TradeRepairQ.query", queryParam);
			// The note count badge belongs to the previously selected row, so it is cleared.
			Q("#note_count").SetValue(string.Empty);
		}
		//批量导入原始单号或订单编号
		[MouseClick("#btn_search_by_tid,#btn_search_by_trade_no")]
		private void OnClickBatchSearch(Element e)
		{
			var id = e.Attr("id");
            var type = 0;
            string column = string.Empty;
            // The button id picks the import kind and the column caption. The import is capped at
            // 500 rows of at most 39 characters each.
            if ("btn_search_by_tid".Equals(id))
			{
				type = (int)ImportNoType.source_no;
				column = "原始单号";
			}
			else if("btn_search_by_trade_no".Equals(id))
			{
                type = (int)ImportNoType.repair_no;
                column = "订单编号";

            }

            var arg = new ExcelColumnImportParams { Title = "导入" + column, ColumnName = column, MaxCharCount = 39, MaxRowCount = 500 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg) == Window.IDOK)
            {
                var queryParam = new Dictionary<string, object>();
                queryParam.Add("import_no_type",type);
                // Only import_no_type and the imported values are sent, so filter bar conditions
                // do not apply to this search.
                repairOrderList.DbPageBind("aftersales.repair.TradeRepairQ.query", queryParam, arg.ColumnData);
                Q("#note_count").SetValue(string.Empty);
            }
		}
		
		//底部 tabs 各子项呈展切换

		[Expanded("#bottom_tabs")]
		private void OnBottomTabsSwitch()
		{
			// Re-running the row selection handler binds the newly expanded tab for the current
			// row.
			OnSelectedOrder();
		}

		[ClickTR("#repair_order_list")]
		private void OnSelectedOrder()
		{
			var selectedTr = Q("#repair_order_list > tr:checked");
			// With no checked row, the badge is cleared and the tabs keep their last content.
			if (selectedTr == null)
			{
				Q("#note_count").SetValue(string.Empty);
				return;
			}
			int id = selectedTr.RecId();//订单id
			int flagId = selectedTr.GetData<int>("flag_id", 0);
			Q("#repair_flag").SetValue(flagId);
			int noteCount = selectedTr.GetData<int>("note_count", 0);
			Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);
			// BindTab calls OnBindTab with the tab name and this repair id, so each tab is bound
			// with data for that order only.
			this.BindTab("#bottom_tabs", this.OnBindTab, id);
		}

		private void OnBindTab(string name, Element el, int repairID)
		{
			// Tab names not listed here are ignored.
			switch (name)
			{
				case "repair_order_goods":
					{
						Q("#repair_order_goods_list").DbBind("aftersales.repair.TradeRepairQ.getRepairGoods",repairID);
						break;
					}
				case "repair_order_handle":
					{
						Q("#repair_order_handle_list").DbBind("aftersales.repair.TradeRepairQ.listRepairHandle", repairID);
						break;
					}
				case "repair_order_all_parts":
					{
						Q("#repair_order_all_parts").DbBind("aftersales.repair.TradeRepairQ.listValidHandleDetail", repairID);
						break;
					}
				case "repair_order_log":
					{
						Q("#repair_order_log_list").DbBind("aftersales.repair.TradeRepairQ.listRepairLog", repairID);
						break;
					}
				case "note_list":
					{
						// Notes are queried by order type and id, so the repair type constant
						// scopes them to repair orders.
						Q("#note_list").DbBind("setting.CommonNote.queryByOrder", OrderTypeConst.SALES_REPAIR, repairID);
						break;
					}
			}
		}

		[ClickTR("#repair_order_handle_list")]
		private void OnSelectedOrderHandled()
		{
			var selectedRepairHandleTr = Q("#repair_order_handle_list > tr:checked");
			if (selectedRepairHandleTr != null)
			{
				// The parts list shows the details of the checked handle record. With no checked
				// record, it keeps its previous rows.
				Q("#repair_order_parts").DbBind("aftersales.repair.TradeRepairQ.listHandleDetail", selectedRepairHandleTr.RecId());
			}
		}
        //保修便签修改
        [Click("#btn_chg_note")]
        [DblClickTR("#note_list > tr")]
        private void OnModifyNote()
        {
            Element tr = Q("#note_list > tr:checked");
            if (tr == null)
            {
                Alert("请先选择便签！");
                return;
            }
            var noteparam = new NoteEditParams
            {
                NoteRecId = tr.RecId(),
                Message = tr.Field("message").Text
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, noteparam) == Window.IDOK)
            {

                Q("#note_list").DbRefresh();
            }

        }
        //保修便签添加
        [Click("#btn_add_note")]
        private void OnAddNote()
        {
            Element orderTr = Q("#repair_order_list > tr:checked");
            if (orderTr == null)
            {
                Alert("请选择保修单");
                return;
            }
            int repairId = orderTr.RecId();
            var arg = new NoteEditParams { Type = OrderTypeConst.SALES_REPAIR, OrderId = repairId };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, arg) == Window.IDOK)
            {
                // The add dialog reports the new note count in arg.NoteCount. It is written into
                // the row's data, so later row selections show it, and into the badge.
                Q(string.Format("#repair_order_list > tr[rec_id={0}]", repairId)).SetData("note_count", arg.NoteCount, true);
                Q("#note_count").SetValue(arg.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }
        [DblClickTR("#repair_order_list>tr")]
        [Click("#mnu_modify")]
        private void OnModifyRepairTrade(Element e) 
		{
			// Hidden checked rows are excluded, so only a visible checked row can be edited.
			Element repairTr = Q("#repair_order_list > tr:checked:not([hidden])");
			if (repairTr == null)
				{
					Alert("选择订单无效，请重新选择!");
					return;
                }
            if (!LorreZo.Model.ModelUtils.HasRight("sales_repair_new",true))
            {
                Alert("权限不足");
                return;
            }
            // A nonzero freeze_reason marks a frozen order, which blocks editing before the dialog
            // opens.
            if (repairTr.GetData<int>("freeze_reason", 0) != 0)//订单已冻结
            {
                Alert("订单已冻结");
                return;
			}
			int repairId = repairTr.RecId();
            // Unlike a new repair, these params carry the row's id and its current repair_status.
            RepairModifyParams arg = new RepairModifyParams { repairId = repairId, status = repairTr.GetData<int>("repair_status", 0)};
            if (DoModal<RepairNewWindow, RepairModifyParams>(null, arg) == Window.IDOK)
            {
                // A single id is under the partial refresh limit, so only this row is rebound.
                RefreshSelectedRepairOrders(repairId);
            }
        }
        //初始化菜单
        [UpdatePopupUI("#repair_context_menu")]
		private void OnInitPopupMenu(Element e)
		{
			// SetState takes the states to set, then the states to clear, so SetState(0,
			// STATE_DISABLED) enables an item.
			List<Element> selectedOrderTr = repairOrderList.SelectedRows();
			if (selectedOrderTr.Count == 0)//如果没选中行
			{
				return;
			}
			// With several rows selected, every item is enabled and no status check is done.
			// Per-order failures then come back through the batch error list.
			if (selectedOrderTr.Count > 1)
			{
				ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#repair_context_menu > li");
				return;
			}
			Element repairOrder = selectedOrderTr[0];
			// With one row, every item is first disabled and then re-enabled by status: cancelled
			// allows restore, waiting-check allows check and cancel, and waiting-stock-in allows
			// revert.
			ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0), "#repair_context_menu > li");
			int repairStatus = repairOrder.GetData<int>("repair_status", 0);
			switch (repairStatus)
			{
				case RepairStatus.STATUS_CANCEL:
					ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_restore");
					break;
				case RepairStatus.STATUS_WAIT_CHECK:
					ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_check, #mnu_cancel");
					break;
				case RepairStatus.STATUS_WAIT_STOCKIN:                    
					ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_revert");
					break;
				default:
					break;
			}
			// Freeze and unfreeze are exclusive. A frozen order enables only unfreeze, an unfrozen
			// order only freeze, and a cancelled order neither.
			bool isFreezed = repairOrder.GetData<int>("freeze_reason", (int)Model.FREEZE_REASON.NONE) != (int)Model.FREEZE_REASON.NONE;
			if (repairStatus == RepairStatus.STATUS_CANCEL)//被取消的不能冻结/解冻
			{
			}
			else if (isFreezed)
			{
				Q("#mnu_unfreeze").SetState(0, ElementState.STATE_DISABLED);
			}
			else
			{
				Q("#mnu_freeze").SetState(0, ElementState.STATE_DISABLED);
			}
			// Flag items are enabled for any single row, regardless of its status.
			Q(".icon_flag").SetState(0, ElementState.STATE_DISABLED);
		}
        /// <summary>
		/// 审核单行按钮
		/// </summary>
        [Click("#btn_check")]
		[Command("#mnu_check")]
		private void OnClickCheck()
		{
			// Adapts the backend call to the single-argument form BatchProcess expects. A
			// confirmation prompt is shown before checking.
			Func<List<int>, IList> handler = repairIds =>
			{
				return BatchCheck(repairIds);
			};
            BatchProcess(handler, "确定要审核选中的保修单吗？", "审核失败原因", true, false, isNeedRefreshSetting);
		}
		//驳回审核
		[Command("#mnu_revert")]
        [Click("#btn_revert")]
		private void OnClickRevert()
		{
            var arg = new ReasonSelectParams { Title = "驳回原因", Type = OPER_REASON_TYPE.REPAIR_REVERT };
            if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, arg) != Window.IDOK)
            {
                return;
            }
            // A dialog closed with OK but no reason yields 0, which is rejected before any order
            // is touched.
            int reasonId = arg.ReasonID;
            if (reasonId == 0)
            {
                Alert("请选择或者添加驳回原因");
                return;
            }
            Func<List<int>, IList> handler = repairIds =>
            {
                return BatchRevert(repairIds, reasonId);
            };

            // showTip is false, so no confirmation prompt follows the reason dialog.
            BatchProcess(handler, "确定要驳回审核所选的保修单？", "驳回审核失败原因", false,false, isNeedRefreshSetting);
            
		}
		//冻结/解冻
        [Command("#mnu_freeze,#mnu_unfreeze")]
        private void OnChgRepairFreeze(Element e, BehaviorArguments evt)
        {
            // The menu item id decides the direction. Unfreeze keeps reasonID at 0, which sends 0
            // to the backend and also selects the unfreeze confirmation text.
            bool doFreeze = e.Attr("id") == "mnu_freeze";
            bool showTip = true;
            int reasonID = 0;
            if (doFreeze)
            {
                var arg = new ReasonSelectParams { Title = "冻结原因", Type = OPER_REASON_TYPE.REPAIR_FREEZE };
                if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, arg) != Window.IDOK)
                {
                    return;
                }
                reasonID = arg.ReasonID;
                if (reasonID == 0)
                {
                    Alert("请选择或者添加冻结原因");
                    return;
                }
                // Freezing skips the confirmation prompt once a reason is chosen, while unfreezing
                // keeps it.
                showTip = false;
            }
            
            Func<List<int>, IList> handler = tradeIds =>
            {
                return BatchFreezeRepair(tradeIds, reasonID);
            };
            BatchProcess(handler, reasonID > 0 ? "确定冻结订单吗？" : "确定解冻订单吗？", "冻结/解冻失败原因", showTip, false, isNeedRefreshSetting);
            
		}
		/// <summary>
		/// 修改订单标记
		/// </summary>
        [SelectChanged("#repair_flag")]
        [Command("#flag_list > li")]
        private void OnChgRepairFlag(Element e, BehaviorArguments evt)
        {
            // Selector options marked unuse are not applied: choosing one resets the selector to 0
            // and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // Menu items carry the flag id in their value attribute, while the selector supplies
            // it as its integer value.
            int flagID = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            Func<List<int>, IList> handler = tradeIds =>
            {
                return BatchChangeFlag(tradeIds, flagID);
            };

            BatchProcess(handler, "确定修改保修单标记吗？", "修改订单标记失败原因", true, false, isNeedRefreshSetting);
            
		}
		//取消订单
        [Command("#mnu_cancel")]
		private void OnClickCancel()
		{
            var arg = new ReasonSelectParams { Title = "取消原因", Type = OPER_REASON_TYPE.REPAIR_CANCEL };
            if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, arg) != Window.IDOK)
            {
                return;
            }
            // As with revert, a zero reason id stops the action before the cancel call.
            int reasonId = arg.ReasonID;
            if (reasonId == 0)
            {
                Alert("请选择或者添加取消原因");
                return;
            }
            Func<List<int>, IList> handler = repairIds =>
            {
                return BatchCancel(repairIds, reasonId);
            };
            BatchProcess(handler, "确定取消选中的保修单吗？", "取消失败原因", false,false, isNeedRefreshSetting);
           
		}
		//恢复订单
        [Command("#mnu_restore")]
        [Click("#btn_restore")]
        private void OnClickRestore()
        {
            Func<List<int>, IList> handler = repairIds =>
            {
                return BatchRestore(repairIds);
            };
            BatchProcess(handler, "确定恢复选中的保修单吗？", "恢复失败原因", true, false, isNeedRefreshSetting); 
           
		}
        /// <summary>
        /// Wraps a single id so edits use the same refresh path as batch actions.
        /// </summary>
        private void RefreshSelectedRepairOrders(int repairIds)
        {
            RefreshSelectedRepairOrders(new List<int> { repairIds });
        }
		/// <summary>
		/// With 50 or fewer ids, RebindSelected reloads the matching rows through batchQuery, keyed
		/// by repair_id and falling back to the main query. With more, the list is bound through
		/// batchQuery for those ids, unless the list currently has no rows.
		/// </summary>
		private void RefreshSelectedRepairOrders(List<int> repairIds, string repairList = "#repair_order_list")
		{
            //只有小于等于阀值的情况下才会局部刷新
            if (repairIds.Count <= 50)
            {
                this.RebindSelected(repairList, "aftersales.repair.TradeRepairQ.batchQuery", "repair_id", repairIds,
                    "aftersales.repair.TradeRepairQ.query", true);
            }
            else
            {
                var repairOrderList = Q(repairList);

                var listAllId = repairOrderList.AllRowsId();
                if (listAllId.Count == 0)
                {
                    return;
                }
                repairOrderList.DbBindIds("aftersales.repair.TradeRepairQ.batchQuery", repairIds);
            }
        }
		private IList BatchCheck(List<int> repairIds)
		{
			// Each Batch method returns the procedure result cast to IList, or null when it is not
			// a list. BatchProcessImpl treats null or empty as full success and any rows as
			// per-order errors.
			return DB.Call("aftersales.repair.TradeRepair.batchCheckRepair", repairIds) as IList;
		}
        private IList BatchCancel(List<int> repairIds, int reasonId)
        {
            return DB.Call("aftersales.repair.TradeRepair.batchCancelRepair", repairIds,reasonId) as IList;
        }
		private IList BatchRestore (List<int> repairIds)
		{
			return DB.Call("aftersales.repair.TradeRepair.batchRestoreRepair", repairIds) as IList;
		}
		private IList BatchChangeFlag(List<int> tradeIds, int flagId)
		{
			return DB.Call("aftersales.repair.TradeRepair.batchChangeFlag", tradeIds, flagId) as IList;
		}
		private IList BatchRevert(List<int> tradeIds, int reasonId)
		{
			return DB.Call("aftersales.repair.TradeRepair.batchRevertRepair", tradeIds, reasonId) as IList;
		}

		private IList BatchFreezeRepair(List<int> tradeIds, int freezeReason)
		{
			return DB.Call("aftersales.repair.TradeRepair.batchFreezeRepair", tradeIds, freezeReason) as IList;
		}

        /// <summary>
        /// 执行批量操作,提供默认批量错误处理，使用 validateErrors 集合进行默认批量错误处理
        /// </summary>
        /// <param name="handler"></param>
        /// <param name="tip"></param>
        /// <param name="errorTitle"></param>
        /// <param name="showTip"></param>
        /// <param name="deleteWhenOk"></param>
        /// <param name="isNeedRefresh"></param>
        /// <param name="sumError"></param>
        private void BatchProcess(Func<List<int>, IList> handler, string tip, string errorTitle, bool showTip,
           bool deleteWhenOk, bool isNeedRefresh, bool sumError = false)
        {
            // The wrapper drops the second argument, which is always default(T) here because no
            // argument dialog is used.
            Func<List<int>, bool, IList> cb = (tradeIds, unuse) =>
            {
                return handler(tradeIds);
            };
            BatchProcessImpl(cb, tip, showTip,  "#repair_order_list", deleteWhenOk, (errorList, ids) =>
            {
                // The force button title is empty, which makes DefaultBatchErrorHander show the
                // error list window.
                DefaultBatchErrorHander(errorList, errorTitle, string.Empty, string.Empty, ids, cb, null, deleteWhenOk, sumError);
            }
            , isNeedRefresh);
        }
        private void BatchProcessImpl<T>(Func<List<int>, T, IList> handler, string tip, bool showTip, string repairList, bool deleteWhenOk, Action<IList, List<int>> errorHandler, bool isNeedRefresh = true)
        {
            // Fixes the remaining choices: no window or argument supplier, no argument dialog,
            // progress and success alert shown, default success text, and no DB protection.
            BatchProcessImpl(handler, tip, showTip, repairList, deleteWhenOk, errorHandler, null, null, false, true, null, isNeedRefresh);
        }
		private void BatchProcessImpl<T>(Func<List<int>, T, IList> handler, string tip, bool showTip, string repairList,
			bool deleteWhenOk, Action<IList, List<int>> errorHandler, Window w, Func<Window, T> argSuppiler,
            bool showDig, bool isAlertSucess, string successTip, bool isNeedRefresh = true, bool dbprotect = false)
		{
			var repairIds = Q(repairList).SelectedRowsId();
			if (repairIds.Count == 0)
			{
				Alert("请选择订单");
				return;
			}
			// The prompt appears only when a tip is given and showTip is true. Declining stops the
			// action before any change is made.
			if (!string.IsNullOrEmpty(tip) && showTip && repairIds.Count > 0 && !Confirm(tip))
			{
				return;
			}
            T arg;
            if (showDig)
            {
                try
                {
                    // If the argument supplier throws, the action ends silently without touching
                    // any order.
                    arg = argSuppiler(w);
                }
                catch (Exception)
                {
                    return;
                }
            }
            else
            {
                arg = default(T);
            }
            if (isAlertSucess)
            {
                // The progress window must be closed on every path, so the catch blocks below
                // close it before rethrowing a handler exception.
                AProgressWindow.Show(this, "0", "处理中...");
            }
            IList validateErrors = null;
            if (dbprotect)
            {
                using (DB.Protect(true, 180000))
                {
                    try
                    {
                        validateErrors = handler(repairIds, arg);
                    }
                    catch
                    {
                        AProgressWindow.close();
                        throw;
                    }
                }
            }
            else
            {
                try
                {
                    validateErrors = handler(repairIds, arg);
                }
                catch
                {
                    AProgressWindow.close();
                    throw;
                }
            }
            // Rows are refreshed before errors are reported, so partial successes are already
            // visible. Example: 80 ids with isNeedRefresh false still take the selected-rows path,
            // which then binds by ids because 80 exceeds 50.
            if (!isNeedRefresh || repairIds.Count <= DEFAULT_REFRESH_TRADE_MAX_COUNT)
            {
                RefreshSelectedRepairOrders(repairIds,repairList);
            }
            else
            {
                Q(repairList).DbRefresh();
            }
            if (isAlertSucess)
            {
                AProgressWindow.setValue("100");
                AProgressWindow.close();
            }
            //validateErrors是IList<dynamic>，Count>0才知道错误数
            if (validateErrors !=null && validateErrors.Count > 0)
            {
                errorHandler(validateErrors, repairIds);
                return;
            }
			if (isAlertSucess)
			{
                // Example: three orders with no errors and no successTip give the alert 成功处理3笔保修单.
                if (successTip == null || successTip == string.Empty) Alert("成功处理" + repairIds.Count + "笔保修单");
                else Alert(successTip);                
			}
		}
		/// <summary>
        /// 默认批量错误处理
		/// </summary>
		/// <param name="errorList"></param>
		/// <param name="errorTitle"></param>
		/// <param name="forceButtonTitle"></param>
        /// <param name="forceRightCode"></param>
        /// <param name="ids"></param>
        /// <param name="handler"></param>
        /// <param name="argSuppiler"></param>
        /// <param name="deleteWhenOk"></param>
        /// <param name="sumError"></param>
        private void DefaultBatchErrorHander<T>( IList errorList, string errorTitle, string forceButtonTitle, string forceRightCode,
            List<int> ids, Func<List<int>, T, IList> handler, Func<Window, T> argSuppiler, bool deleteWhenOk, bool sumError)
        {
			// Only the empty force title branch acts. It lists error rows keyed by order_id with
			// the order_no and error columns, and double-clicking a row calls OnDblClickErrorList.
			if (string.IsNullOrEmpty(forceButtonTitle))
			{
                var el = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title       = errorTitle,
					Key         = "order_id",
					Head        = new CommonUtil.TupleList
					{
						{ "order_no", "保修单编号" },
						{ "error",    "错误原因" }
					},
					Rows        = errorList,
					DblClick    = this.OnDblClickErrorList
				});
            }
			else
			{
				
			}
        }
        //全部错误单中的单个订单双击事件
        private void OnDblClickErrorList(Window self, Element tr)
        {
            var orderNo =tr.Field("order_no").Text;
            if (string.IsNullOrEmpty(orderNo))
            {
                return;
            }
            // The list is rebound with repair_no as the only condition, replacing the filter bar
            // conditions, so the clicked order is shown on its own.
            repairOrderList.DbPageBind("aftersales.repair.TradeRepairQ.query", new Dictionary<string, object>
                {
                    {"repair_no", orderNo}
                });
        }
        /// 打印保修单
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        private void OnClickPrint(Element btn)
        {
            var orderIds = Q("#repair_order_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择要打印的保修单");
                return;
            }
            // PrintHelper supplies the ids to fetch, and this callback ignores the template and
            // extra arguments.
            Func<PrintTemplate, List<int>, object, IList> printDataCallback = (template, _orderIds, ext) =>
            {
                //读取保修单打印数据
                return DB.Call("aftersales.repair.TradeRepairQ.getPrintData", _orderIds) as IList;
            };
            Func<IDictionary<string, object>, PrintData, string, PrintData> detailPrintData = (order, printData, detailPrintName) =>
            {
                //明细打印
                if (order.ContainsKey("repair_order_all_parts"))
                {
                    // Orders carrying the key get their parts added as a repair_order_all_parts
                    // table. An order without the key is returned unchanged.
                    var repairOrderAllParts = (order["repair_order_all_parts"] as List<object>);

                    // An order with no parts returns its print data without a parts table.
                    if (repairOrderAllParts.Count == 0)
                    {
                        return printData;
                    }

                    // Each part is cast with as, so an entry that is not a dictionary becomes null
                    // in the table.
                    var details = repairOrderAllParts.ConvertAll(p => p as IDictionary<string, object>);

                    printData.Tables.Add("repair_order_all_parts", details);
                }
                return printData;
            };
            bool spiltOrderTemp = true;
            // The more-print button sets spiltOrderTemp to false, while the plain print button
            // keeps it true.
            if (btn.Test("#btn_print_more"))
            {
                spiltOrderTemp = false;
            }
            bool printed = PrintHelper.Print(this, "保修单", "sales_repair", orderIds,
                printDataCallback, spiltOrderTemp, detailPrintData);
            if (printed)
            {
                // A print log is created for all selected ids, and only when printing reports
                // success.
                DB.Call("aftersales.repair.TradeRepair.batchCreatePrintRepairLog", orderIds);
            }
        }
    }
    
    /// <summary>
    /// Carries the repair id and status to RepairNewWindow. The default instance, with id 0, is
    /// used for a new repair.
    /// </summary>
    public class RepairModifyParams
    {
        public int repairId;//保修单id
        public int status;//保修单状态
    }
}
