/*
 * Lists daily payment records with a filter bar and paged query, and shows the log for the clicked
 * row. Buttons and menu items open DailyPaymentEditWindow to create or edit, or delete, confirm
 * and import records. Each action that changes data ends with DbRefresh on the list. The only
 * field, errorWin, keeps the error list that a confirm with failures opens, so OnUnload can close
 * it.
 */
using System;
using System.Media;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;
using fastJSON;
using CommonUtil;
using System.Collections;

namespace LorreZo.Control
{
	[Window(View = ("finance/profit/daily_payment.html"), Title = "日常记账",Width = 540,Height = 320,Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
	class DailyPaymentMgrWindow : BaseWindow<object>
	{
		/// <summary>
		/// Set only by OnConfirmDaily when some records fail; OnUnload closes it if present.
		/// </summary>
		ErrorListWindow errorWin;
		protected override void OnLoad ()
		{
			DateTime now = Session.Now;
			// The default range runs from midnight on the first day of the current month up to the
			// current moment, both taken from Session.Now.
			string payBegin = now.ToString ("yyyy-MM") + "-01 00:00:00";
			string payEnd = now.ToString ("yyyy-MM-dd HH:mm:ss");
			// Each bound is also stored in the defval attribute, next to the field value.
			this.QP("pay_begin")
								.SetValue (payBegin)
								.SetAttr("defval", payBegin);
			this.QP ("pay_end")
								.SetValue (payEnd)
								.SetAttr("defval", payEnd);
			// The log pane is attached to the getLogs query up front; OnSelectDaily later rebinds
			// it with the clicked row's rec id.
			Q ("#log_list").Xcall ("attach","finance.DailyPayment.getLogs");
			OnSearch ();
		}
		protected override void OnUnload() 
		{
			if (errorWin != null)
				errorWin.EndDialog ((int)DialogResult.OK);
		}
		[Click("#btn_search")]
		void OnSearch ()
		{
			// Gathers the fields marked [qp] inside .flat_bar into the query parameters.
			Dictionary<string, object> param = this.ToQueryParam (".flat_bar", "[qp]");
			Q("#daily_payment_list").DbPageBind ("finance.DailyPayment.query", param);
		}
		/// <summary>
		/// 记账单选择
		/// </summary>
		[ClickTR("#daily_payment_list")]
		void OnSelectDaily ()
		{
			Element trDaily = Q ("#daily_payment_list > tr:checked");
			if (trDaily == null || !trDaily.IsValid ())
				return;
			Q ("#log_list").DbBind ("finance.DailyPayment.getLogs",trDaily.RecId());
		}
		/// <summary>
		/// 记账单新建
		/// </summary>
		[Click("#btn_new")]
		void OnCreateDailyPayment ()
		{
			// Passing 0 opens the edit window in create mode; the list is refreshed only when it
			// returns OK.
			if(DoModal<DailyPaymentEditWindow, int>(null, 0) == (int)DialogResult.OK)
				Q ("#daily_payment_list").DbRefresh ();
		}
		/// <summary>
		/// 记账单修改双击打开模态
		/// </summary>
		[DblClickTR("#daily_payment_list")]
		[Command("#mnu_modify")]
		void OnModifiedPayment()
		{
			Element selected = Q ("#daily_payment_list > tr:checked");
			if (selected == null) {
				Alert ("请选择要修改的账单");
				return;
			}
			// Passing the row's rec id makes the edit window load and edit that record.
			if (DoModal<DailyPaymentEditWindow, int> (null, selected.RecId ()) == (int)DialogResult.OK)
				Q ("#daily_payment_list").DbRefresh (); 
		}
		/// <summary>
		/// 删除记账单
		/// </summary>
		[Click("#btn_delete")]
		[Command("#mnu_delete")]
		void OnDelete ()
		{
			Element trRow = Q ("#daily_payment_list > tr:checked");
			if (trRow == null) {
				Alert ("请选择需删除的单据");
				return;
			}
			// Only status 0 rows can be deleted; a row with no status data reads as 0.
			if (trRow.GetData ("status", 0) != 0) {
				Alert ("单据状态不是待确认");
				return;
			}
			if (!Confirm ("确定删除该条单据吗?"))
				return;
			DB.Call ("finance.DailyPayment.delete", trRow.RecId ());
			Alert ("删除成功");
			Q ("#daily_payment_list").DbRefresh ();
		}
		/// <summary>
		/// 记账单确认
		/// </summary>
		[Click("#btn_confirm")]
		void OnConfirmDaily ()
		{
			// Confirm works on every selected row, while modify and delete use the single checked
			// row.
			List<int> orderIds = Q("#daily_payment_list").SelectedRowsId ();
			if (orderIds.Count == 0) {
				Alert ("请选择要确认的单据");
				return;
			}
			if (!Confirm ("确定确认选中单据吗?"))
				return;
			// confirmPayment returns the rows that failed; when there are any, they are shown
			// keyed by order_id with order number and reason columns. The success alert and
			// refresh below run in both cases.
			IList confirmRt = (IList)DB.Call ("finance.DailyPayment.confirmPayment", orderIds);
			if (confirmRt.Count != 0) {
				errorWin = ErrorListWindow.Show(this,new ErrorListParams() {
					Title = "确认失败的记账单",
					Key = "order_id",
					Head = new TupleList() {
						{"order_no", "记账单号"},
						{"error", "错误原因"},
					},
					Rows = confirmRt
				});
			}
			Alert ("确认成功");
			Q ("#daily_payment_list").DbRefresh ();
		}
		[UpdatePopupUI("#daily_menu")]
		void OnInitPopupMenu(Element e)
		{
			// The menu's state is taken from the checked row; with none, an alert is shown and the
			// items keep their previous state.
			Element selected = Q ("#daily_payment_list > tr:checked");
			if (selected == null) {
				Alert ("请选择要操作的账单");
				return;
			}
			int selectedStatus = selected.GetData ("status", 0);
			// Modify and delete are disabled for any status other than 0, the same rule OnDelete
			// applies.
			e.Q ("#mnu_modify").ChangeState (selectedStatus != 0, ElementState.STATE_DISABLED);
			e.Q ("#mnu_delete").ChangeState (selectedStatus != 0, ElementState.STATE_DISABLED);
		}
		#region 记账单导入
		[Click("[import_code='daily_payment_new'] button")]
		void OnImportNew(Element e)
		{
			Q ("[import_code='daily_payment_new']").Import (false);
		}
		#endregion
	}
}
