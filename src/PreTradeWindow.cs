/*
 * Main pre-trade view. It lists pre-trades by the search bar's filters, shows the goods and log of
 * the clicked row in bottom tabs, and opens PreTradeEditWindow for new or existing orders,
 * refreshing the list when that returns IDOK. The deliver, revert and cancel commands send the
 * selected ids to the server, show any returned failures in an ErrorListWindow kept in errorWin,
 * and then rebind only those rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "sales/pretrade/pre_trade_query.html", Title = "预约单管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
	class PreTradeWindow: BaseWindow<Object>
	{
		/// <summary>
		/// Holds the most recent failure window; each new failure list replaces the reference, and
		/// OnUnload closes the one held.
		/// </summary>
		private ErrorListWindow errorWin;

		public PreTradeWindow()
		{
		}

		protected override void OnLoad()
		{
			// Attaches each tab list to its query up front; OnBindTab later binds them for a
			// specific pre-trade id.
			Q("#pre_trade_goods_list").Xcall("attach", "sales.PreTrade.getTradeOrder");
			Q("#pre_trade_log_list").Xcall("attach", "sales.PreTrade.getLog");

			OnSearch();
		}

		protected override void OnUnload()
		{
			if (errorWin != null)
			{
				errorWin.EndDialog(1);
				errorWin = null;
			}
		}

		[Click("#btn_search")]
		private void OnSearch()
		{
			var qp = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#pre_trade_list").DbPageBind("sales.PreTrade.query", qp);
		}

		private void RefreshPreTradeInfo(List<int> ids)
		{
			// Re-queries only the given ids and updates those rows in place instead of reloading
			// the paged list.
			this.RebindSelected("#pre_trade_list", "sales.PreTrade.batchQuery", "pre_trade_id", ids, "sales.PreTrade.query");
		}

		[Click("#btn_new_pre")]
		void OnClickAddPreTrade()
		{
			PreTradeParams args = new PreTradeParams();
			// New orders open at status 20, the only status in which the edit window allows
			// editing and saving.
			args.PreTradeStatus = 20;
			var result = this.DoModal<PreTradeEditWindow, PreTradeParams>(null, args);
			if (result == IDOK)
			{
				Q("#pre_trade_list").DbRefresh();
			}
		}

		[ClickTR("#pre_trade_list")]
		void OnClickTradeList()
		{
			Element rec = Q("#pre_trade_list > tr:checked");
			if (rec == null) { return; }
			int preTradeId = rec.RecId();
			// Passes the clicked row's id to OnBindTab for the bottom tabs.
			this.BindTab("#bottom_tabs", OnBindTab, preTradeId);
		}

		[Expanded("#bottom_tabs")]
		void OnBottomTabsSwitch()
		{
			OnClickTradeList();
		}

		void OnBindTab(string name, Element el, int preTradeId)
		{
			switch (name)
			{
				case "pre_trade_goods":
					Q("#pre_trade_goods_list").DbBind("sales.PreTrade.getTradeOrder", preTradeId);
					break;
				case "pre_trade_log":
					Q("#pre_trade_log_list").DbBind("sales.PreTrade.getLog", preTradeId);
					break;
			}
		}

		[DblClickTR("#pre_trade_list")]
		[Command("#mnu_modify")]
		void OnClickChg()
		{
			Element rec = Q("#pre_trade_list > tr:checked");
			if (rec == null)
			{
				this.Alert("选择预约单无效，请重新选择!");
				return;
			}

			PreTradeParams args = new PreTradeParams();
			args.PreTradeId = rec.RecId();
			// Passes the row's status so the edit window can lock itself when the order is not
			// editable.
			args.PreTradeStatus = rec.GetData("pre_trade_status", 0);
			var result = this.DoModal<PreTradeEditWindow, PreTradeParams>(null, args);
			if (result == IDOK)
			{
				Q("#pre_trade_list").DbRefresh();
			}
		}

		[Command("#mnu_deliver")]
		void OnClickDeliver()
		{
			List<int> ids = Q("#pre_trade_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
				this.Alert("请选择预约单");
				return;
			}

			// The server returns the rows that failed, and an empty list means none did. The
			// selected rows are refreshed in both cases.
			IList rs = (IList)DB.Call("sales.PreTrade.deliver", ids);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "递交失败原因", 
					Key = "pre_trade_id",
					Head = new TupleList()
					{
                        { "pre_trade_no", "预约单编号" }, 
                        { "error", "错误原因" }
                    },
					Rows = rs,
				});
			}

			RefreshPreTradeInfo(ids);
		}

		[Command("#mnu_revert")]
		void OnClickRevert()
		{
			List<int> ids = Q("#pre_trade_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
                this.Alert("请选择预约单");
				return;
			}

			// Same flow as delivery: failures go to the error window, and all selected rows are
			// rebound.
			IList rs = (IList)DB.Call("sales.PreTrade.revert", ids);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "驳回失败原因", 
					Key = "pre_trade_id",
					Head = new TupleList()
					{
                        { "pre_trade_no", "预约单编号" }, 
                        { "error", "错误原因" }
                    },
					Rows = rs,
				});
			}

			RefreshPreTradeInfo(ids);
		}

		[Command("#mnu_del")]
		void OnClickDel()
		{
			List<int> ids = Q("#pre_trade_list").SelectedRowsId(false);
			if (ids.Count == 0)
			{
                this.Alert("请选择预约单");
				return;
			}

			// The delete command cancels the selected orders through the server rather than
			// removing rows locally.
			IList rs = (IList)DB.Call("sales.PreTrade.cancel", ids);
			if (rs.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "取消失败原因", 
					Key = "pre_trade_id",
					Head = new TupleList()
					{
                        { "pre_trade_no", "预约单编号" }, 
                        { "error", "错误原因" }
                    },
					Rows = rs,
				});
			}

			RefreshPreTradeInfo(ids);
		}
	}
}
