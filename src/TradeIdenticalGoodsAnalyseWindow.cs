/*
 * Analyses pending orders of one warehouse for identical goods, lists the matching orders and
 * their lines, and hands the chosen orders back through a SelectTrades callback. Show keeps a
 * single window: if one already exists, it updates that window's warehouse and callback and
 * searches again.
 */
namespace LorreZo.Control
{
	using Htmlayout;
	using System.Collections.Generic;
	using LorreZo.Model;
	using LorreZo.Service;
	using CommonUtil;

	class TradeIdenticalGoodsParams
	{
		public int warehouseId;
		public SelectTrades selectTrades;
	}

	[Window(View = "sales/trade_check/trade_identical_goods_analyse.html", Title = "爆款分析", Width = 800, Height = 600)]
	class TradeIdenticalGoodsAnalyseWindow : BaseWindow<TradeIdenticalGoodsParams>
	{
		SelectTrades selectTrades;

		protected override void OnLoad()
		{
			Init(args.selectTrades);
			Q("#goods_list").Xcall("attach", "sales.TradeQuery.getTradeOrders");
		}

		[Click("#btn_search")]
		protected void OnSearch()
		{
			Q("#trade_list").ListViewClear();
			var queryParams = new Dictionary<string, object>();
			queryParams.Add("warehouse_id", args.warehouseId);
			using (DB.Protect(true, 300000))
			{
				// This first call returns the count of analysed orders for the title; the paged
				// bind afterwards reads the results using the same warehouse parameter.
				var total = DB.Call("sales.TradeQuery.identicalGoodsAnalyseForWaitCheckOrderPerform",queryParams).ToInteger();

				SetTitle("爆款分析（本次分析待审核订单：" + total + " 单）");

			}
			Q("#trade_list").DbPageBind("sales.TradeQuery.identicalGoodsAnalyseForWaitCheckOrder", queryParams);
		}

		public static TradeIdenticalGoodsAnalyseWindow Show(TradeCheckWindow owner, int warehouseId, SelectTrades selectTrades)
		{
			// An existing window of this name is reused instead of opening another.
			var w = (TradeIdenticalGoodsAnalyseWindow)Window.FromName("TradeIdenticalGoodsAnalyseWindow");
			if (w != null)
			{
				w.args.warehouseId = warehouseId;
				w.Init(selectTrades);
				w.ShowWindow();
				return w;
			}
			return owner.MakeWindow<TradeIdenticalGoodsAnalyseWindow, TradeIdenticalGoodsParams>(null, new TradeIdenticalGoodsParams { warehouseId = warehouseId, selectTrades = selectTrades });
		}

		public void Init(SelectTrades selectTrades)
		{
			this.selectTrades = selectTrades;
			OnSearch();
		}

		/// <summary>
		/// Unlike Init, swapping the callback here does not rerun the search.
		/// </summary>
		public void setSelectTrades(SelectTrades selectTrades)
		{
			this.selectTrades = selectTrades;
		}

		[ClickTR("#trade_list")]
		void OnClickRow()
		{
			var tr = Q("#trade_list").SelectedRow();
			if (tr == null)
			{
				// Losing the row selection clears the order lines.
				Q("#goods_list").ListViewClear();
				return;
			}
			var tradeId = tr.GetData("trade_id", 0);
			Q("#goods_list").DbBind("sales.TradeQuery.getTradeOrders", tradeId);
		}

		[Click("#btn_select")]
		[DblClickTR("#trade_list")]
		void OnClickSelected()
		{
			var selected = Q("#trade_list").SelectedRowsId();
			if (selected.Count == 0)
			{
				Alert("请选择要操作的订单", false, "星云ERP旗舰版");
				return;
			}

			var trades = DB.Call("sales.TradeQuery.getIdenticalInfoList", selected) as List<object>;
			// The callback runs only when the result is a List<object>; otherwise nothing happens.
			if (trades != null)
				selectTrades(trades);
		}
	}
}
