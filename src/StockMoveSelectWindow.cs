/*
 * Picks one stock move order from a searchable list and returns its id, number, warehouse and
 * creator through args. Clicking an order row loads its detail lines into the lower list.
 * Double-clicking a row or pressing OK fills args and closes with result 1; with no row checked it
 * alerts and stays open.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	/// <summary>
	/// Filled by StockMoveSelectWindow from the chosen row; values are left unchanged when the
	/// dialog is not confirmed.
	/// </summary>
	class StockMoveSelectParams
	{
		public int orderId;
		public string ordertNo;
		public int WarehouseId;
		public string WarehouseName;
		public int creatorId;
		public string creatorName;
	}

	[Window(View = "stock/move/stock_move_select.html", Title = "选择移位单", Style = Style.WS_POPUP, Width = 960, Height = 640)]
	class StockMoveSelectWindow : BaseWindow<StockMoveSelectParams>
	{
		protected override void OnLoad()
		{
			// The detail list is only linked to its query here; rows appear once an order is
			// clicked.
			Q("#order_detail_list").Xcall("attach", "wms.MoveOrder.getDetail");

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
			Q("#order_detail_list").DbBind("wms.MoveOrder.getDetail", orderId);
		}

		[DblClickTR("#order_list")]
		[Click("#btn_ok")]
		void OnClickOK()
		{
			var checkedTR = Q("#order_list > tr:checked");
			if (checkedTR == null)
			{
				Alert("请选择移位单");
				return;
			}

			args.orderId = checkedTR.RecId();
			args.ordertNo = checkedTR.Field("order_no").StringValue;
			// Ids come from row data with 0 as the default, names from the displayed fields.
			args.WarehouseId = checkedTR.GetData("warehouse_id", 0);
			args.WarehouseName = checkedTR.Field("warehouse_name").StringValue;
			args.creatorId = checkedTR.GetData("creator_id", 0);
			args.creatorName = checkedTR.Field("creator_name").StringValue;


			EndDialog(1);
		}

	}
}
