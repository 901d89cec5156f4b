/*
 * Prints hot-selling orders in batches, one pick list at a time, for a chosen warehouse, zone and
 * logistics company. Pressing Enter or Space, or clicking next batch, fetches up to batchSize
 * orders into the trade list, records the pick list number at the top of the history list, adds to
 * the printed counter, and then schedules printing. A small state field blocks a new fetch without
 * confirmation while a batch is unfinished. The zone chosen for each warehouse is remembered in
 * LDB.Cfg, and sounds report success or failure.
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_sales/single_pick_print.html", Title = "热卖订单打印", Style = Style.WS_DLGFRAME, Width = 800, Height = 600)]
	class StockSalesPrintSinglePickWindow : BaseWindow<bool>
	{
		protected override void OnLoad()
		{
			// The batch size is clamped before anything else, so that batchSize already holds a
			// value from 1 to 200 when the first fetch runs.
			CheckBatchSize();
			this.printContext = new BatchPrintUtils.BatchPrintContext("single_pick_print");
			this.warehouseId = this.Q("#warehouse_id").IntegerValue;
			// The remembered zone is stored under a key that includes the warehouse id, so each
			// warehouse keeps its own zone.
			this.zoneId = LDB.Cfg.Get("single_pick_zone_id_" + this.warehouseId, 0);

			Element zoneList = this.Q("#zone_id");
			zoneList.DbBindSelect("setting.WarehousePosition.getSinglePickZoneList", warehouseId);
			zoneList.Value = this.zoneId;
			// The remembered zone is read back from the list after binding, so zoneId holds
			// whatever the select actually shows, not the stored id.
			this.zoneId = zoneList.IntegerValue;

			tradeList.Xcall("attach", "wms.stockout.SalesPick.fetchSinglePickOrderToPrint");
			this.audio = ControlUtils.LoadStdWave(this, "sfn", false);
		}

		protected override void OnUnload()
		{
			if (this.audio != null)
			{
				this.audio.Dispose();
			}
		}

		/// <summary>
		/// 查看拣货单打印记录
		/// </summary>
		[ButtonStateChanged("#pick_list_switch_left")]
		void OnListShow()
		{
			this.Q("#order_list").ListViewClear();

			Element template = Q("#order_list_temp > tr");
			// The list is cleared, then rebuilt with one cloned template row per pick-list number
			// returned by the query.
			RowSet rows = DB.Rows("wms.stockout.Sales.queryPrintRecord", 2);
			foreach(Row row in rows) 
			{
				String pickNo = (String)row["order_no"];
				Element pickView = template.Clone();

				this.Q("#order_list").Append(pickView, true);
				pickView.Field("order_no").SetValue(pickNo, true);
			}
		}

		[DblClickTR("#order_list")]
		void OnDblClickPickList()
		{
			String picklistNo = this.Q("#order_list").SelectedRow().Field("order_no").StringValue;
			// The whole pick list is rebound, but rows that cannot be printed stay visible, greyed
			// out and disabled.
			this.tradeList.DbBind("wms.stockout.Sales.fetchByPicklistNo", picklistNo);
			tradeList.ForEach((trade) =>
			{
				int status = trade.GetData("status", 0).ToInteger();
				int blockReason = trade.GetData("block_reason", 0).ToInteger();

				if (status < 54 || status == 110 || blockReason != 0)	//状态=54,参见Trade->TradeStatus
				{
					trade.SetStyleAttr("background", "gray", true);
					trade.SetState(ElementState.STATE_DISABLED, default(ElementState), true);	//审核中的订单状态=110,参见Trade.TradeExtStatus
				}
			}, "tr:not(.header)");
		}
		
		[SelectChanged("#warehouse_id")]
		void OnWarehouseChange(Element e)
		{
			this.warehouseId = e.IntegerValue;
			this.zoneId = LDB.Cfg.Get("single_pick_zone_id_" + this.warehouseId, 0);

			Element zoneList = this.Q("#zone_id");
			zoneList.DbBindSelect("setting.WarehousePosition.getSinglePickZoneList", warehouseId);
			zoneList.Value = this.zoneId;
			this.zoneId = zoneList.IntegerValue;
		}

		[SelectChanged("#zone_id")]
		void OnZoneChange(Element e)
		{
			this.zoneId = e.IntegerValue;
			// Each zone change is saved right away under the current warehouse's key, which OnLoad
			// and OnWarehouseChange read back.
			LDB.Cfg["single_pick_zone_id_" + this.warehouseId] = this.zoneId;
		}

		void CheckBatchSize()
		{
			Element el = this.Q("#batch_size");
			// Values below 1 become 1 and values above 200 become 200; for example 0 gives 1 and
			// 500 gives 200. The clamped value is written back to the field.
			this.batchSize = el.IntegerValue;
			if (this.batchSize < 1)
			{
				this.batchSize = 1;
			}
			else if (this.batchSize > 200)
			{
				this.batchSize = 200;
			}
			el.Value = this.batchSize;
		}

		[EditValueChanged("#batch_size")]
		private void OnBatchSizeChange(Element e)
		{
			this.batchSize = e.IntegerValue;
			if (this.batchSize < 1)
			{
				this.batchSize = 1;
			}
			else if (this.batchSize > 200)
			{
				this.batchSize = 200;
			}
			e.Value = this.batchSize;

			// After the value is rewritten, the caret is moved to the end of the text so that
			// typing goes on after it.
			int len = e.StringValue.Length;
			e.Xcall("setSelection", len, len);
		}

		[Click("#pick_order_count")]
		void OnClickOrderCount(Element e)
		{
			int v = e.IntegerValue;
			// A counter already at 0 needs no reset, so no prompt is shown.
			if (v == 0) return;

			if (!this.Confirm("是否清除已打印订单数据?"))
			{
				return;
			}

			e.Value = 0;
		}
		

		#region [ 设置 ]
		[Click("#btn_setting")]
		void OnClickSetting()
		{
			this.DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, new StockoutSalesPostPrintSettingParams());
			this.printContext.Clear();
		}
		#endregion

		[Bind("#trade_list")]
		Element tradeList;
		/// <summary>
		/// 0 means idle and 1 means a batch has been fetched and not yet printed successfully; only
		/// an empty fetch, a fetch error or a successful print sets it back to 0.
		/// </summary>
		int state;
		BatchPrintUtils.BatchPrintContext printContext;
		int warehouseId;
		int zoneId;
		int batchSize;
		WaveOut audio;

		void FetchNextBatch()
		{
			// A failed print leaves state at 1, so the next fetch plays the failure sound
			// (ShowError with an empty message shows no alert) and asks before dropping the
			// unprinted batch.
			if (this.state != 0)	// not idle
			{
				this.ShowError(string.Empty);

				if (!this.Confirm("当前订单未打印完成,确定取下一批?!!"))
				{
					return;
				}
			}

			this.state = 1;	// orders fetching ...

			int logisticsId = this.Q("#logistics_list").IntegerValue;
			try
			{
				this.tradeList.DbBind("wms.stockout.SalesPick.fetchSinglePickOrderToPrint", this.warehouseId, this.zoneId, logisticsId, batchSize);
				// Child 0 is the header row, so one is subtracted; the first data row is Child(1).
				int count = this.tradeList.ChildrenCount - 1;	// skip THEADER
				if (count == 0)
				{
					this.ShowError("无满足条件的订单");
					this.state = 0;	// reset to idle state
					return;
				}

				// The logistics selector is synced to the first fetched order, so the next batch
				// asks for the same company.
				logisticsId = tradeList.Child(1).GetData("logistics_id", 0);
				this.Q("#logistics_list").Value = logisticsId;

				int rowCount = Q("#order_list").RowCount();
				// Once the history holds 30 or more rows, the child at index rowCount is cleared
				// before the new pick list is inserted at position 1.
				if (rowCount >= 30)
				{
					Q("#order_list").Child(rowCount).Clear(true);
				}

				string pickListNo = tradeList.Child(1).GetData("picklist_no", string.Empty);
				Element pickView = Q("#order_list_temp > tr").Clone();
				Q("#order_list").Insert(pickView, 1, true);
				pickView.Field("order_no").SetValue(pickListNo, true);

				Element pickOrderCounter = this.Q("#pick_order_count");
				pickOrderCounter.Value = pickOrderCounter.IntegerValue + count;
			}
			catch (Exception e)
			{
				this.state = 0;	// reset to idle state
				ShowError(e.ToString());
				return;
			}

			// Printing is scheduled with Window.SetTimeout instead of being called directly, so it
			// runs after this handler has returned.
			Window.SetTimeout(() =>
			{
				this.PrintOrders(false);
			}, 1, false);
		}

		private void PrintOrders(bool rePaint)
		{
			try
			{
				// A null result means every order printed; only then is state set back to idle. An
				// error message or an exception leaves state unchanged.
				String errorMsg = BatchPrintUtils.PrintOrders(this, this.printContext, rePaint, 1, new BatchPrintUtils.ListViewStockoutListAdapter(this.tradeList));
				if (errorMsg == null)
				{
					ShowSuccess();
					this.state = 0;		// reset to idle state
				} else {
					ShowError(errorMsg);
				}
			}
			catch (Exception e)
			{
				ShowError(e.ToString());
			}
		}

		void ShowSuccess()
		{
			if (this.audio != null && this.Q("#play_audio").BoolValue)
			{
				this.audio.Play("s");
			}
		}

		void ShowError(String errorMessage)
		{
			if (this.audio != null && this.Q("#play_audio").BoolValue)
			{
				this.audio.Play("f");
			}
			if (!String.IsNullOrEmpty(errorMessage))
			{
				this.Alert(errorMessage, false);
			}
		}

		[Click("#btn_reprint")]
		void OnClickReprint()
		{
			if (!this.Confirm("要强制打印所选订单吗,请确保不要重复打印?"))
			{
				return;
			}

			PrintOrders(true);
		}

		[Command("#mun_btn_reprint")]
		void OnClickReprintLog()
		{
			if (!this.Confirm("确定要重打选中订单吗?"))
			{
				return;
			}

			PrintOrders(true);
		}

		[Click("#btn_next_batch")]
		void OnClickNextBatch()
		{
			this.FetchNextBatch();
		}

		[KeyDown("body")]
		bool OnKeyDown(Element e, KeyArguments evt)
		{
			// Only Space (0x20) and Enter (13) are handled; any other key returns false and passes
			// on.
			uint key = evt.KeyCode;
			if (key != 0x20 && key != 13)
			{
				return false;
			}

			Element target = evt.Target;
			String tagName = target.TagName;

			// Keys typed into widget or edit elements are left to those controls, so typing a
			// batch size does not fetch a batch.
			if (tagName == "widget" || tagName == "edit")
			{
				return false;
			}

			this.FetchNextBatch();
			return true;
		}
	}
}
