/*
 * Applies one chosen logistics company to a list of stockout orders and can print them right away.
 * OnLoad prefills the count fields from args.count and applies the count visibility rule for the
 * current company. Both buttons run the same save, which calls updateBatchChangeLogisticsId. The
 * print button additionally schedules printing of every order under the new company before the
 * dialog closes.
 */
namespace LorreZo.Control
{
	using System;
	using System.Collections.Generic;
	using Htmlayout;
	using CommonUtil;
	using LorreZo.Model;

	/// <summary>
	/// 发货后物流变更
	/// </summary>
	internal class StockSalesBatchChangeLogisticsIdParams
	{
		public List<int> stockoutIDList;
		public int count;
		/// <summary>
		/// Written by the save handler from #logistics_id before the server call.
		/// </summary>
		public int logisticsID;
		public List<int> logisticsOrderIdlist;
	}

	/// <summary>
	/// 发货后物流变更
	/// </summary>
	[Window(
		View = "stock/stock_sales/stock_sales_batch_change_logistics.html", 
		Title = "发货后物流批量变更",
		Width = 500,
		Height = 400)]
	class StockSalesBatchChangeLogisticsWindow : BaseWindow<StockSalesBatchChangeLogisticsIdParams>
	{
		/// <summary>
		/// 打单设置
		/// </summary>
		private BatchPrintUtils.BatchPrintContext printContext;

		/// <summary>
		/// Load事件处理
		/// </summary>
		protected override void OnLoad()
		{
			// 获取打单设置
			this.printContext = BatchPrintUtils.BatchPrintContext.getRef("sales_add_logistics");

			Q("#count").SetValue(args.count, true);
			Q("#auto_inc_val").SetValue(args.count, true);

			this.SelectLogisticsId();
		}

		/// <summary>
		/// 确定和保存后打印 btn 点击
		/// </summary>
		/// <param name="e">被点击的元素</param>
		[Click("#btn_ok,#btn_print")]
		void OnClickBtnSave(Htmlayout.Element e)
		{
			// A value of 0 means no company has been chosen, and the save stops before any server
			// call.
			args.logisticsID = Q("#logistics_id").IntegerValue;
			if (args.logisticsID == 0)
			{
				Alert("请选择变更的物流公司");
				return;
			}
			String remark = Q("#remark").StringValue;

			try
			{
				using (Model.DB.Protect(true, 180000))
				{

					Model.DB.Call("wms.stockout.Sales.updateBatchChangeLogisticsId",
						args.stockoutIDList,
						args.logisticsID,
						remark
					);
				}
			}
			catch(Exception e2)
			{
				// A server error becomes an AlertException, so neither printing nor EndDialog is
				// reached.
				throw new AlertException(e2.Message);
			}
			
			// Printing only runs after the update succeeds, and since it is scheduled on a timer,
			// EndDialog runs before the print starts.
			if(e.Test("#btn_print"))
			{
				OnClickPrint();
			}

			EndDialog(1);
		}

		/// <summary>
		/// 打印物流
		/// </summary>
		void OnClickPrint()
		{
			Dictionary<Int32, List<Int32>> logisticsIdToList = new Dictionary<Int32, List<Int32>>();
			logisticsIdToList[args.logisticsID] = args.stockoutIDList;
			printLogistics(logisticsIdToList);
		}

		/// <summary>
		/// 当选择物流公司
		/// </summary>
		[SelectChanged("#logistics_id")]
		void SelectLogisticsId()
		{
			// Both values are looked up in the cache by logistics ID with "0" as the default. The
			// count section is hidden only when logistics_type is 103 and ebill_api is 1.
			var ebillApi = LorreZo.Model.Cache.GetItem("setting.Logistics.salesAll:ebill_api", Q("#logistics_id").IntegerValue, 0.ToString()).ToInteger();
			var logisticsType = LorreZo.Model.Cache.GetItem("setting.Logistics.salesAll:logistics_type", Q("#logistics_id").IntegerValue, 0.ToString()).ToInteger();
			if (logisticsType == 103 && ebillApi == 1)
			{
				Q("#count_div").SetStyleAttr("display", "none", true);
			}
			else
			{
				Q("#count_div").SetStyleAttr("display", "block", true);
			}
		}

		/// <summary>
		/// 打印物流公司
		/// </summary>
		/// <param name="logisticsToOrderMap"></param>
		void printLogistics(Dictionary<Int32, List<Int32>> logisticsToOrderMap)
		{
			Window.SetTimeout(
				() =>
				{
					// Holding BatchPrintUtils.lockProtect makes this print wait for, and block,
					// other code that takes the same lock.
					lock (BatchPrintUtils.lockProtect)
					{
						foreach (KeyValuePair<Int32, List<Int32>> pair in logisticsToOrderMap)
						{
							int logisticsId = pair.Key;
							List<int> curStockoutIdList = pair.Value;
							var error = BatchPrintUtils.PrintOrders(
									this,
									printContext,
									true,
									2,
									new BatchPrintUtils.SomeStockoutAdapter(curStockoutIdList, logisticsId),
									null,
									true,
									true
								);
							// An error is shown but does not stop the loop, unlike in the list
							// window; here the map holds a single company anyway.
							if (error != null)
							{
								Alert(error);
							}
						}
					}
				}, 10
			);
		}

		/// <summary>
		/// 取消
		/// </summary>
		[Click("#btn_cancel")]
		void OnClickCancel()
		{
			EndDialog(IDCANCEL);
		}
	}
}
