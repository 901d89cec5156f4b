/*
 * Lists imported trades and lets the user search them, view their details in tabs, delete them, or
 * move them on to pre-order or completed status. It extends TradeEditableWindow and overrides its
 * query, refresh and tab-binding hooks so that they all use the sales.TradeImport.importQuery row
 * shape and status -4. The selected row in #trade_list drives the middle info bar, the current
 * trade and version ids, and the detail tabs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	[Window(View = "sales/trade_import.html", Title = "订单导入", Style = Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
	class TradeImportWindow : TradeEditableWindow
	{
		protected override void OnLoad()
		{
			// The status is set before base.OnLoad runs, so it is already in place for anything
			// the base window does while loading; BindTradeQuery also passes it.
			this.tradeStatusToHandle = -4;
			base.OnLoad();
			this.BindAttach(new Dictionary<string, string> { 
				{"#goods_list", "sales.TradeQuery.queryOrdersAdapter"}, 
				{"#log_list", "sales.TradeQuery.getLog"},
				{"#fx_detail_list", "sales.RawTrade.getRawTradeOrderExtend"}
			});
		}

		[Click("#btn_search")]
		protected void OnClickSearch()
		{
			Dictionary<String, Object> qps = this.Q(".flat_bar").ToQueryParam();

			int[] status = (int[])this.Q("[qp=trade_status]").Value;

			// The multi-select value is an int array; null falls back to "-4", and otherwise the
			// values are joined, so [1, 3] becomes "1,3".
			String statusArray = status == null ? "-4" : String.Join(",", status);
			this.Q("#trade_list").DbPageBind("sales.TradeImport.importQuery", statusArray, qps);

			this.RefreshTradeInfo();
		}

		protected override void RefreshSelectedTrades(string tradeList, List<int> tradeIds)
		{
			this.RebindSelected(tradeList, "sales.TradeQuery.batchQuery", "trade_id", tradeIds, "sales.TradeImport.importQuery", true);

			this.RefreshTradeInfo();
		}

		protected override void RefreshTrade(int tradeId)
		{
			Row tradeRow = DB.Row("sales.TradeQuery.get", tradeId);
			Element tradeEl = Q(String.Format("#trade_list > tr[rec_id={0}]", tradeId));
			tradeEl.Bind(tradeRow, "trade_id", "sales.TradeImport.importQuery");

			this.RefreshTradeInfo(tradeEl);
		}

		/// <summary>
		/// 订单转预订单
		/// </summary>
		[Click("#btn_to_preorder")]
		void OnTradeToPreorder()
		{
			List<int> selIds = this.Q("#trade_list").SelectedRowsId();

			// When rows are selected, only those are transferred and the list is refreshed. When
			// none are selected, a transfer of all such orders is requested and the list is not
			// refreshed.
			if (selIds.Count > 0)
			{
				if (!this.Confirm("确定要将选中的'待转预订单(待审核)'转成'预订单/待审核'吗?"))
				{
					return;
				}

				DB.Call("sales.TradeImport.batchToTransfer", selIds);
				Alert("转预订单/待审核完成");

				//订单导入列表数据立即作废，避免误操作
				this.Q("#trade_list").DbRefresh();

				return;
			}

			if (!this.Confirm("确定要将所有'待转预订单(待审核)'转成'预订单/待审核'吗?"))
			{
				return;
			}

			// 数据量可能很大,后台运行
			DB.Call("sales.TradeImport.transferAll");
			Alert("转预订单/待审核任务已提交，请稍后查看");
		}

		/// <summary>
		/// 订单转已完成
		/// </summary>
		[Click("#btn_to_complete")]
		void OnTradeToFinsh()
		{
			List<int> selIds = this.Q("#trade_list").SelectedRowsId();

			List<int> tradeIds = new List<int>();
			// With no selection, an empty id list is sent, which the confirmation text presents as
			// completing all pending orders.
			if (selIds != null && selIds.Count > 0)	 //先提交选中订单中可提交的订单
			{
				if (!this.Confirm("确定要将选中的'待转已完成'单转成'已完成'订单吗?"))
				{
					return;
				}
				
				tradeIds = selIds;
			} else {		//所有可提交订单
				if(!this.Confirm("确定要将所有'待转已完成'单转成'已完成'订单吗?")) {
					return;
				}
			}
			
			DB.Call("sales.TradeImport.batchToComplete", tradeIds);
			//订单导入列表数据立即作废，避免误操作
			this.Q("#trade_list").DbRefresh();
		}

		// 刷新订单详情
		protected override Element RefreshTradeInfo(Element tr = null)
		{
			// 当前刷新订单信息
			if (tr == null)
			{
				// With no row passed in, the checked row that is not hidden is used.
				tr = Q("#trade_list > tr:checked:not([hidden])");
			}

			// With no row, the info bar is reset: numeric widgets are set to 0 and text edits to
			// an empty string.
			if (tr == null)
			{
				//清空信息
				Element midBar = this.Q("#mid_bar");
				midBar.ForEach((Element it) => { it.SetValue(0, true); }, ":root > div > widget[field]");
				midBar.ForEach((Element it) => { it.SetValue(String.Empty, true); }, ":root > div > edit[field]");
				return null;
			}

			// These inherited fields are what other actions use as the current trade and its
			// version.
			tradeId = tr.RecId();
			versionId = tr.GetData("version_id", 0);

			//common tab
			this.OnLoadMidInfo(tr.Inputs("[field]:not([not_update]):not([not_insert])"));
			this.Q("#trade_logistics").SetValue(tr.GetData("logistics_id", 0), true);
			this.Q("#trade_salesman").SetValue(tr.GetData("salesman_id", 0), true);

			return tr;
		}

		protected override void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId)
		{
			switch (name)
			{
				case "goods_list":
					el.Q("#goods_list").DbBind("sales.TradeQuery.queryOrdersAdapter", tradeId);
					break;
				case "trade_detail":
					// The detail tab is filled from the row's own inputs, not from a fresh
					// database read; if the row is no longer in the list, the tab is left as it
					// was.
					Element tr = Q(String.Format("#trade_list > tr[rec_id={0}]", tradeId));
					if(tr == null) {
						return ;
					}
					
					Dictionary<String, Object> inputs = tr.Inputs("[field]:not([not_update]):not([not_insert])");
					el.Bind(inputs);
					el.SetData("trade_id", tradeId, true);
					this.UpdatePhoneFuzzy();
					break;
				case "trade_log":
					el.Q("#log_list").DbBind("sales.TradeQuery.getLog", tradeId);
					break;
				case "fx_detail":
					el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtend", tradeId);
					break;
			}
		}

		[Command("#mnu_order_delete")]
		void OnClickDelete()
		{
			// BatchProcess is given the delete call, the confirmation prompt and the title for the
			// list of failed deletions.
			this.BatchProcess((List<int> tradeIds) =>
			{
				return this.batchDelete(tradeIds);
			}, "确定要删除所选择订单吗?", "订单删除失败列表", false, true, true);
		}

		private IList batchDelete(List<int> tradeIds)
		{
			// The procedure's result is cast to IList and handed back to BatchProcess.
			return (IList)DB.Call("sales.TradeImport.batchDelete", tradeIds);
		}

		protected override void BindTradeQuery(Dictionary<String, Object> qps, String[] tidOrLogisticsList)
		{
			// The status is passed as its string form "-4", along with the filter parameters and
			// the imported order or logistics numbers.
			this.Q("#trade_list").DbPageBind("sales.TradeImport.importQuery", this.tradeStatusToHandle.ToString(), qps, tidOrLogisticsList);
		}

		protected IList splitLackStock(List<int> tradeIds, bool splitThenCheck)
		{
			return null;
		}

		[Click("#btn_offline_fx_record")]
		void OnClickBtnOfflineRecord()
		{
			this.DoModal<OfflineRecordWindow, String>(null, String.Empty);
		}
	}
}
