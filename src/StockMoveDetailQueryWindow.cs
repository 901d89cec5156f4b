/*
 * Lists stock move order detail lines for a date window and toolbar filters, with export. Load
 * sets the date range, either runs the search or only attaches the query depending on a
 * configuration flag, and then fills the zone selector for the chosen warehouse. Clicking the
 * search icon of an order number cell copies it into the filter and reruns the search.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(Title = "移位单明细", View = "stock/move/stock_move_detail_query.html", Style = Style.WS_OVERLAPPED, Width = 960, Height = 640)]
	class StockMoveDetailQueryWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{
			// The range spans from seven days before today to tomorrow, so every entry of today is
			// inside it; defval stores the same bounds as defaults.
			DateTime now = DateTime.Now;
			string before = now.AddDays(-7).ToString("yyyy-MM-dd");
			Q("#ct_from").SetValue(before).SetAttr("defval", before);

			string after = now.AddDays(1).ToString("yyyy-MM-dd");
			Q("#ct_to").SetValue(after).SetAttr("defval", after);

			// With this setting on, the query is only attached to the list and no data is loaded
			// until the user searches.
			if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
				Q("#move_detail_list").Xcall("attach", "wms.MoveOrder.queryDetail");
			else
				OnClickSearch();

			OnWarehouseChange();
		}

		protected override void OnUnload()
		{
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var qs = this.ToQueryParam(".flat_bar");
			Q("#move_detail_list").DbPageBind("wms.MoveOrder.queryDetail", qs);
		}

		[Click("#btn_export")]
		void OnExport()
		{
			ExportListView("#move_detail_list");
		}

		[SelectChanged("[qp=warehouse_id]")]
		void OnWarehouseChange()
		{
			var qp = this.ToQueryParam(".flat_bar");
			// Zones are reloaded for the chosen warehouse with zone type -1, the same value that
			// other windows pass to getZoneList.
			var wid = qp["warehouse_id"].ToInteger();
			Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", wid, -1);
		}

		[MouseClick("#search")]
		public void OnCommandSearch(Element e, MouseArguments evt)
		{
			// Only clicks on the cell's icon count; other clicks in the cell are ignored.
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
				// Fields other than order_no end here without triggering a search.
				default:
					return;
			}

			// Sending a click to the search button runs OnClickSearch through its Click binding,
			// using the order number just written.
			Q("#btn_search").SendEvent(BehaviorEvents.BUTTON_CLICK);
		}
	}
}
