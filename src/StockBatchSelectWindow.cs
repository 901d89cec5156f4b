/*
 * Batch picker dialog that reads and writes a StockBatchSelectParams object. OnLoad copies the
 * caller's spec number and warehouse into the filter bar, then runs a search. A search with both a
 * warehouse and a spec number lists batches holding that spec and shows the detail tabs; otherwise
 * all batches are listed and the tabs are hidden. The spec number searched last is kept in
 * searchSpecNo. A click on a batch then loads its detail rows, and a double-click on a batch or
 * detail row returns the choice with result 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
	/// <summary>
	/// Caller inputs are WarehouseId, SpecNo and Defect; the dialog fills BatchId and BatchNO, and
	/// from a detail row also PositionId, PositionNo and ExpireDate.
	/// </summary>
	class StockBatchSelectParams
	{
		public int WarehouseId;
		public int SpecId;
		public bool OtherBatch;
		public int BatchId;
		public string BatchNO;
		public string SpecNo;
		public int PositionId;
		public string PositionNo;
		public string ExpireDate;
		public bool Defect;
	}

	[Window(View = "stock/stock_batch/stock_batch_select.html", Title = "选择批次",
			Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TRANSPARENT)]
	class StockBatchSelectWindow : BaseWindow<StockBatchSelectParams>
	{
		/// <summary>
		/// Set on every search from the spec box; the click handlers and the detail double-click
		/// compare against it.
		/// </summary>
		public string searchSpecNo = string.Empty;   //搜索商品编码
		public StockBatchSelectWindow()
		{
		}

		protected override void OnLoad()
		{
			if (!string.Empty.Equals(args.SpecNo))
			{
				// Prefills the spec box so the first search is already limited to the caller's
				// spec.
				Q("#spec_no").SetValue(args.SpecNo);
			}
			if (args.WarehouseId != 0)
			{
				Q("#sel_warehouse").SetValue(args.WarehouseId);
				// A fixed warehouse is locked so every search stays within it.
				Q("#sel_warehouse").SetState(ElementState.STATE_DISABLED, 0);
			}
			// Must run after the prefill so searchSpecNo holds the caller's spec before the check
			// below.
			OnClickSearch();
			if (!string.Empty.Equals(searchSpecNo))
			{
				// The detail list is attached only when the first search carried a spec number.
				Q("#batch_detail_list").Xcall("attach", "wms.GoodsBatch.getBatchDetail");
			}
		}

		protected override void OnUnload()
		{

		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var spec_no = Q("#spec_no").GetValue();
			searchSpecNo = spec_no.ToString();
			Dictionary<string, object> query_param = this.ToQueryParam(".flat_bar");
			// The warehouse comes from the filter bar, which may be the locked value set in
			// OnLoad.
			var warehouse_id = query_param["warehouse_id"].ToInteger();
			// Both parts are required; for example, warehouse 3 with spec "A1" runs the
			// stock-by-spec query with the defect flag, while warehouse 0 falls back to the plain
			// batch query.
			if (warehouse_id > 0 && !string.Empty.Equals(spec_no))
			{
				query_param["spec_no"] = spec_no;
				query_param["defect"] = args.Defect;
				Q("#stock_goods_batch_list").DbPageBind("wms.GoodsBatch.getBatchByStockSpec", query_param);
				Q("#bottom_tabs").SetStyleAttr("height", "30%").SetStyleAttr("display", "block");
			}
			else
			{
				Q("#stock_goods_batch_list").DbPageBind("wms.GoodsBatch.query", query_param);
				Q("#bottom_tabs").SetStyleAttr("height", "30%").SetStyleAttr("display", "none");
			}
		}

		[DblClickTR("#stock_goods_batch_list")]
		void OnSelectedDClick()
		{
			Element selected = Q("#stock_goods_batch_list > tr:checked");
			if (selected == null)
			{
				return;
			}
			// Rows whose data type is 3 cannot be picked; a missing type reads as 0 and is
			// allowed.
			var type = selected.GetData("type", 0);
			if (type == 3)
			{
				return;
			}
			args.BatchId = selected.RecId();
			args.BatchNO = selected.Field("batch_no").StringValue;
			EndDialog(1);
		}

		[ClickTR("#stock_goods_batch_list")]
		void OnSelectedClick()
		{
			Element selected = Q("#stock_goods_batch_list > tr:checked");
			if (selected == null)
			{
				return;
			}
			// Details are loaded only when a spec number was searched, for the clicked batch in
			// the selected warehouse.
			if (!string.Empty.Equals(searchSpecNo))
			{
				var batch_id = selected.RecId();
				var warehouse_id = Q("#sel_warehouse").IntegerValue;
				// The defect flag comes from the row data and reads as false when absent.
				var defect = selected.GetData("defect", 0).ToBool();
				var p = new Dictionary<string, object>
				{
					{"batch_id", batch_id},
					{"warehouse_id", warehouse_id},
					{"spec_no", searchSpecNo},
					{"defect", defect}
				};
				Q("#batch_detail_list").DbBind("wms.GoodsBatch.getBatchDetail", p);
			}
		}

		[DblClickTR("#batch_detail_list")]
		void OnSelectedDetailDClick()
		{
			Element selected = Q("#batch_detail_list > tr:checked");
			if (selected == null)
			{
				return;
			}
			args.BatchId = selected.RecId();
			args.BatchNO = selected.Field("batch_no").StringValue;
			// Position and expiry are returned only when the searched spec is the caller's own, so
			// details of another spec never fill them; a null SpecNo skips this.
			if (args.SpecNo != null && args.SpecNo.Equals(searchSpecNo))
			{
				args.PositionId = selected.GetData("position_id", 0);
				args.PositionNo = selected.Field("position_no").StringValue;
				args.ExpireDate = selected.Field("expire_date").StringValue;
			}
			EndDialog(1);
		}

		/// <summary>
		/// 选择“暂不设置批次”
		/// </summary>
		[Click("#btn_cancel_batch")]
		void OnClickCancelBatch()
		{
			// Still closes with 1, so the caller receives id 0 and an empty number as an explicit
			// choice.
			args.BatchId = 0;
			args.BatchNO = string.Empty;
			EndDialog(1);
		}

		/// <summary>
		/// 新建批次
		/// </summary>
		[Click("#btn_new")]
		void OnClickNew()
		{
			if (DoModal<StockBatchNewWindow, int>() == IDOK)
			{
                Q("#stock_goods_batch_list").DbRefresh();
			}
		}

		/// <summary>
		/// 修改批次
		/// </summary>
		[Click("#btn_chg")]
		void OnClickChg()
		{
			var selelcted = Q("#stock_goods_batch_list>tr:checked");
			if (selelcted == null)
			{
				Alert("请选择修改的批次", false, "旺店通ERP旗舰版");
				return;
			}
			var id = selelcted.RecId();
			if (DoModal<StockBatchNewWindow, int>(null, id) == IDOK)
			{
                // Unlike the query window, the whole list is reloaded after an edit.
                Q("#stock_goods_batch_list").DbRefresh();
			}
		}
	}
}
