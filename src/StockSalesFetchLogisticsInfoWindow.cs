/*
 * Lists shipped stockout orders for batch logistics changes and printing. OnLoad binds the order
 * list to getLogisticsOrderBasicInfoList, loads the print settings for sales_add_logistics and
 * fills a default consign date range. Both searches refuse to run until a warehouse and a shop are
 * chosen. The change action sends the selected rows to a server check first and opens
 * StockSalesBatchChangeLogisticsWindow only when the check returns no errors. Printing groups the
 * checked rows by logistics_id and prints each group with the settings loaded at load time.
 */
namespace LorreZo.Control
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using CommonUtil;
	using Htmlayout;


	/// <summary>
	/// 发货物流变更批量列表
	/// </summary>
	[Window(
		View = "stock/stock_sales/stock_sales_logistics_info.html", 
		Title = "发货后物流批量变更",
		Width = 1000,
		Height = 600)]
	class StockSalesFetchLogisticsInfoWindow : BaseWindow<object>
	{
		/// <summary>
		/// Holds the last failure list window opened by the batch change action.
		/// </summary>
		private ErrorListWindow errorWin;

		/// <summary>
		/// 打单设置
		/// </summary>
		private BatchPrintUtils.BatchPrintContext printContext;

		/// <summary>
		/// Load事件
		/// </summary>
		protected override void OnLoad()
		{
			// 打单设置
			this.printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_add_logistics");

			Q("#order_list").Xcall("attach", "wms.stockout.Sales.getLogisticsOrderBasicInfoList");
			DateTime now = Service.Session.Now;

			// The range runs from 00:00:00 thirty days before the session time to 23:59:59 on the
			// session day. The same strings are stored as defval on each field.
			string consignFrom = now.AddDays(-30).ToString("yyyy-MM-dd") + " 00:00:00";
			Q("#consign_from").SetValue(consignFrom, true).SetAttr("defval", consignFrom, true);
			String consignTo = now.ToString("yyyy-MM-dd") + " 23:59:59";
			Q("#consign_to").SetValue(consignTo, true).SetAttr("defval", consignTo, true);
		}

		/// <summary>
		/// 搜索按钮
		/// </summary>
		[Click("#btn_search")]
		void OnClickSearch()
		{
			// The filter parameters come from the elements marked [qp] inside .flat_bar.
			Dictionary<String, Object> param = Q(".flat_bar").ToQueryParam("[qp]");
			Int32 warehouse = Q("#warehouse_list").IntegerValue;
			if (warehouse == 0)
			{
				Alert("请选择仓库");
				return;
			}
			Int32 shopId = Q("#shop_list").IntegerValue;
			if (shopId == 0)
			{
				Alert("请选择店铺");
				return;
			}
			Q("#order_list").DbPageBind("wms.stockout.Sales.getLogisticsOrderBasicInfoList", param);
		}

		/// <summary>
		/// 根据物流单号查询数据
		/// </summary>
		[MouseClick("#btn_search_by_logistics_no")]
		void OnClickSearchByPickNo(Element e)
		{
			String name = "logistics_no";
			String title = "物流单号";
			Dictionary<String, Object> param = Q(".flat_bar").ToQueryParam("[qp]");
			Int32 warehouse = Q("#warehouse_list").IntegerValue;
			if (warehouse == 0)
			{
				Alert("请选择仓库");
				return;
			}
			Int32 shopId = Q("#shop_list").IntegerValue;
			if (shopId == 0)
			{
				Alert("请选择店铺");
				return;
			}

			// The import accepts at most 3000 rows, and a single value longer than 40 characters
			// aborts the whole search.
			const int row = 3000;
			ExcelColumnImportParams p = new ExcelColumnImportParams();
			p.Title = "导入" + title;
			p.ColumnName = title;
			p.MaxRowCount = row;
			if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(initParams: p) == IDOK)
			{
				foreach (string row_data in p.ColumnData)
				{
					if (row_data.Length > 40)
					{
						Alert(title + "过长，请检查分隔符是否正确。");
						return;
					}
				}
				// The imported numbers and the list type are added on top of the normal filter
				// parameters before the list is rebound.
				param.Add("no_list", p.ColumnData);
				param.Add("no_list_type", name);
				Q("#order_list").DbPageBind("wms.stockout.Sales.getLogisticsOrderBasicInfoList", param);
			}
		}


		/// <summary>
		/// 批量修改物流
		/// </summary>
		[Click("#btn_change_logistics")]
		void OnChaneLogistics()
		{
			// The batch accepts between 1 and 20 selected stockout orders.
			List<int> stockoutIDList = Q("#order_list").SelectedRowsId(false);
			if (stockoutIDList.Count == 0)
			{
				Alert("请选择出库单");
				return;
			}

			if (stockoutIDList.Count > 20)
			{
				Alert("每次最多变更20条出库单");
				return;
			}

			// The server returns a list of error rows; any row at all shows the failure list keyed
			// by order_id and stops before the change dialog opens.
			IList result = (IList)Model.DB.Call("wms.stockout.Sales.checkExchangeLogisticsOrder", stockoutIDList);

			if (result.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams
				{
					Title = "批量修改物流失败列表",
					Key = "order_id",
					Head = new TupleList()
					{
						{"order_no", "出库单编号"},
						{"error", "错误原因"}
					},
					Rows = result
				});
				return;
			}
			StockSalesBatchChangeLogisticsIdParams changeLogisticsIdParams = new StockSalesBatchChangeLogisticsIdParams();
			changeLogisticsIdParams.stockoutIDList = stockoutIDList;
			// The count lets the batch dialog prefill its count fields with the number of selected
			// orders.
			changeLogisticsIdParams.count = stockoutIDList.Count;
			if (DoModal<StockSalesBatchChangeLogisticsWindow, StockSalesBatchChangeLogisticsIdParams>(initParams: changeLogisticsIdParams) == IDOK)
			{
				Q("#order_list").DbRefresh();
				Alert("变更成功");
			}
		}

		[Click("#btn_print")]
		void OnCLickPrint()
		{
			if (Q("#order_list").SelectedRowsId(false).Count == 0)
			{
				Alert("请选择要打印的单据");
				return;
			}

			if (Q("#order_list").SelectedRowsId(false).Count == 0)
			{
				Alert("请选择要打印的单据");
				return;
			}

			// Printing is scheduled with a zero delay, so it runs after the click handler has
			// returned.
			Window.SetTimeout(() =>
			{
				PrintOrders();
			}, 0);
		}

		/// <summary>
		/// 打印出库单
		/// </summary>
		private void PrintOrders()
		{
			// 根据物流公司分类出库单ID
			var logistics2Stockout2Map = new Dictionary<int, List<Int32>>();
			// Only checked, visible, non-header rows are grouped. A row without logistics_id falls
			// into group 0.
			Q("#order_list")
				.ForEach(trade =>
			{
				int stockoutId = trade.RecId();
				int logisticsId = trade.GetData("logistics_id", 0);
				List<Int32> stockoutList;
				if (!logistics2Stockout2Map.ContainsKey(logisticsId))
				{
					stockoutList = new List<int>();
					logistics2Stockout2Map.Add(logisticsId, stockoutList);
				}
				else
				{
					stockoutList = logistics2Stockout2Map[logisticsId];
				}

				stockoutList.Add(stockoutId);

			}, "tr:checked:not([hidden]):not(.header)");

			foreach (KeyValuePair<Int32, List<Int32>> pair in logistics2Stockout2Map)
			{
				int logisticsId = pair.Key;
				List<int> curStockoutIdList = pair.Value;
				String error = BatchPrintUtils.PrintOrders(
						this,
						printContext,
						true,
						2,
						new BatchPrintUtils.SomeStockoutAdapter(
							curStockoutIdList,
							logisticsId,
							Q("#order_list")
						),
						null,
						true,
						true
					);
				// The first error returned stops printing of the remaining logistics groups.
				if (error != null)
				{
					Alert(error);
					return;
				}
			}
		}
	}
}
