/*
 * Manages stock move orders: search, show details and logs, open, print, cancel, add remarks,
 * check and set default positions. Selecting an order row binds the bottom tabs for that order id,
 * and any action that changes orders finishes by rebinding the affected rows through
 * RefreshSelectedStockMoveOrder. A check can return failures, which open an error list whose
 * button asks for a password and checks the failed orders again. errorWin holds the last opened
 * error list so it can be closed from its button and when the window unloads, and doRevert carries
 * the outcome of the password prompt back to that button handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
	/// <summary>
	/// 移位单管理窗口
	/// </summary>
	[Window(Title = "移位单管理", View = "stock/move/stock_move_query.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
	class StockMoveQueryWindow : BaseWindow<object>
	{
		/// <summary>
		/// Only the most recent error list is kept; opening another replaces the reference.
		/// </summary>
		private ErrorListWindow errorWin;
		/// <summary>
		/// Set by GetForceRevertPwd: true only when the password dialog returned IDOK.
		/// </summary>
		private bool doRevert;

		protected override void OnLoad()
		{
			// The detail and log lists are linked to their queries before the first search binds
			// the order list.
			this.BindAttach(new Dictionary<string, string>()
            {
                {"#order_detail_list", "wms.MoveOrder.getDetail"},
                {"#order_log_list", "wms.MoveOrder.getLog"}
            });

			OnClickSearch();
		}

		protected override void OnUnload()
		{
			if (errorWin != null) errorWin.EndDialog(1);
		}

		[SelectChanged("[qp=warehouse_id]")]
		void OnWarehouseChange()
		{
			OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var qs = this.ToQueryParam(".flat_bar");
			Q("#order_list").DbPageBind("wms.MoveOrder.query", qs);
		}

		[ClickTR("#order_list")]
		void OnClickOrderList()
		{
			var checkedTR = Q("#order_list>tr:checked");
			if (checkedTR == null)
			{
				return;
			}
			int orderId = checkedTR.RecId();
			// OnBindTab receives each tab's name and element together with this order id.
			this.BindTab("#bottom_tabs", OnBindTab, orderId);
		}

		[DblClickTR("#order_list")]
		void OnDblClickOrderList()
		{
			var checkedTR = Q("#order_list>tr:checked");
			if (checkedTR == null)
			{
				Alert("请选择移位单");
				return;
			}
			int orderId = checkedTR.RecId();
			List<int> ids = new List<int>();
			ids.Add(orderId);
			// Rows are refreshed only when the edit dialog closes with IDOK; the single id is
			// wrapped in a list for the batch refresh.
			if (DoModal<StockMoveWindow, int>(null, orderId) == IDOK)
				RefreshSelectedStockMoveOrder(ids);
		}

		[Click("#btn_print")]
		[MouseClick("#btn_print_more")]
		void OnClickPrint(Element btn)
		{
			var ids = Q("#order_list").SelectedRowsId();

			if (ids.Count == 0)
			{
				Alert("请选择要打印的移位单");
				return;
			}

			var sortType = Q("#stock_move_query_print_order_type").IntegerValue;
			// sortType is read once here and captured, so the sort order chosen at click time is
			// used whenever the helper fetches data.
			Func<PrintTemplate, List<int>, object, System.Collections.IList> dataSource = (template, orderIds, ext) =>
			{
				var data = (System.Collections.IList)DB.Call("wms.MoveOrder.getPrintData", orderIds, sortType);

				return data;
			};

			// The last argument is true for #btn_print and false for #btn_print_more.
			PrintHelper.Print(this, "移位单", "stock_move", ids, dataSource, btn.Test("#btn_print_more") ? false : true);

		}

		[Expanded("#bottom_tabs")]
		void OnBottomTabsSwitch()
		{
			// Expanding a tab rebinds from the currently checked order, so the newly shown tab
			// gets its data.
			OnClickOrderList();
		}

		void OnBindTab(string name, Element el, int orderId)
		{
			switch (name)
			{
				case "order_detail":
					el.Q("#order_detail_list").DbPageBind("wms.MoveOrder.getDetail", orderId);
					break;
				case "order_log":
					el.Q("#order_log_list").DbBind("wms.MoveOrder.getLog", orderId);
					break;
			}
		}

		/// <summary>
		///  取消移位单
		/// </summary>
		[Command("#mnu_do_cancel")]
		[Click("#btn_do_cancel")]
		void OnCancel()
		{
			List<int> ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择移位单");
				return;
			}
			else if (!Confirm("确定取消移位单？")) return;

			// Cancellation is sent for all selected orders at once, and those same rows are then
			// rebound.
			DB.Call("wms.MoveOrder.cancel", ids);
			RefreshSelectedStockMoveOrder(ids);
		}

		/// <summary>
		/// 追加备注
		/// </summary>
		[Command("#mnu_add_remark")]
		void OnClickAddRemark()
		{
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择移位单");
				return;
			}

			var remarkInput = new TextInput { Title = "请输入追加备注:" };
			if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remarkInput }) != IDOK)
			{
				return;
			}

			// A remark that is empty after trimming is not saved, and the list is not refreshed.
			var remark = remarkInput.Value.Trim();
			if (string.IsNullOrEmpty(remark)) return;
			DB.Exec("wms.MoveOrder.addRemark", ids, remark);
			RefreshSelectedStockMoveOrder(ids);
		}

		/// <summary>
		/// 开单
		/// </summary>
		[Click("#btn_create")]
		void OnCreateOrder()
		{
			Window.FromName("MainWindow").Xcall("ReOpen", "StockMoveWindow");
		}


		/// <summary>
		/// 审核
		/// </summary>
		[Click("#btn_do_check")]
		[Command("#mnu_do_check")]
		void OnCheck()
		{
			List<int> ids = Q("#order_list").SelectedRowsId();
			int orderNum = ids.Count;
			if (orderNum == 0)
			{
				Alert("请选择移位单");
				return;
			}
			else if (!Confirm("确定审核移位单？")) return;

			// The check call returns a list of failure rows; each row holds order_id together with
			// the fields shown in the error list.
			var failList = (List<object>)DB.Call("wms.MoveOrder.check", ids);//审核失败列表

			//输出审核失败列表
			if (failList.Count > 0)
			{
				// Several failures of one order collapse to one id, so for example rows for orders
				// 7, 7 and 9 give the id list 7, 9.
				var failOrderIdList = failList.Select(par => (OrderedDictionary<string, object>)par)
											  .Select(newPar => Convert.ToInt32(newPar["order_id"]))
											  .Distinct().ToList();//解决一个单据里出现多个相同错误问题
				var btnList = new TupleList
				{
					{"btn_force_revert", "强制占用"}
                 };

				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "移位单强制占用失败列表",
					Key = "order_id",
					Head = new TupleList
                    {
                        {"order_no", "移位单号"},
                        {"position_no", "货位"},
                        {"spec_no", "商家编码"}
                    },
					Rows = failList,
					Buttons = btnList,
					Click = new Action<Window, string>((self, btn) =>
					{
						// The password dialog runs on every button click; the check is repeated
						// with the password only if that dialog was confirmed, otherwise the error
						// list stays open.
						var pwd = GetForceRevertPwd();
						if (doRevert)
                        {
                            DB.Call("wms.MoveOrder.check", failOrderIdList, pwd);
							Alert("保存成功");
							errorWin.EndDialog(1);
						}
					})
				});
			}

			// The refresh runs whether or not failures were found, so statuses reflect the first
			// check at once.
			RefreshSelectedStockMoveOrder(ids);
		}

		/// <summary>
		/// 获取强制占用密码窗口
		/// </summary>
		protected string GetForceRevertPwd()
		{
			TextInput pwd = new TextInput { Title = "请输入强制占用密码:", Password = true };
			if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pwd }) == IDOK)
			{
				doRevert = true;
				return pwd.Value;
			}
			doRevert = false;
			// A cancelled prompt gives an empty string, and doRevert false tells the caller not to
			// use it.
			return string.Empty;
		}

		/// <summary>
		/// 设置默认货位
		/// </summary>
		[Command("#mnu_set_default_position")]
		void OnSetDefaultPosition()
		{
			// Works on the selected detail lines of the lower list, not on the orders.
			List<int> recIds = Q("#order_detail_list").SelectedRowsId();
			int orderItemNum = recIds.Count;
			if (orderItemNum == 0)
			{
				Alert("请选择移位单明细");
				return;
			}
			else if (!Confirm("确定设置默认货位？")) return;

			var errorList = (System.Collections.IList)DB.Call("wms.MoveOrder.batchUpdateDefaultPosition", recIds);
			// A non-empty result opens an error list; no success message is shown then.
			if (errorList.Count != 0)//有错误就打开错误窗口
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "设置默认货位失败列表",
					Key = "order_id",
					Head = new TupleList
                    {
                        {"order_no", "商家编码 -- 货位"},
                        {"error", "错误原因"}
                    },
					Rows = errorList,
				});
			}
			else
			{
				Alert("设置默认货位成功！");
			}
		}


		/// <summary>
		/// 刷新对应移位单
		/// </summary>
		void RefreshSelectedStockMoveOrder(List<int> ids, bool force = true)
		{
			// Rebinds just the rows whose rec_id is in ids using the batch query, with the full
			// query name and force passed on.
			this.RebindSelected("#order_list", "wms.MoveOrder.batchQuery", "rec_id", ids, "wms.MoveOrder.query", force);
		}

		[UpdatePopupUI("#order_list_menu")]
		private void OnInitPopupMenu(Element e)
		{
			var selectOne = Q("#order_list > tr:checked");
			// With no row checked the menu items keep whatever state they had before.
			if (selectOne == null)
			{
				Alert("请选中要操作的行!");
				return;
			}

			// Check and cancel start disabled and are enabled again only for status 10; statuses
			// 5, 20 and any other value keep them disabled.
			e.ForEach(x => x.SetState(ElementState.STATE_DISABLED), "#mnu_do_check,#mnu_do_cancel");

			switch (selectOne.GetData("status", 0))
			{
				case 5:
					break;
				case 10:
					e.ForEach(x => x.SetState(0, ElementState.STATE_DISABLED), "#mnu_do_check,#mnu_do_cancel");
					break;
				case 20:
					break;
			}
		}

		/// <summary>
		/// 搜索列
		/// </summary>
		[MouseClick("#search")]
		public void OnCommandSearch(Element e, MouseArguments evt)
		{
			if (!evt.IsOnIcon) return;

			var td = e.SelectParent("td");
			if (td == null) return;

			var label = td.Q("[field]");
			if (label == null) return;

			var field = label.Attr("field");
			switch (field)
			{
				case "order_no":
					string orderNO = label.GetText();
					Q("edit[qp=order_no]").SetText(orderNO);
					break;
				default:
					return;
			}

			Q("#btn_search").SendEvent(BehaviorEvents.BUTTON_CLICK);
		}

	}
}
