/*
 * Picks a zone of a warehouse and returns its id in args.ZoneId. The list shows zones of that
 * warehouse filtered by is_disabled 0 and zone type 2, and a double-clicked row closes the dialog
 * with result 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
	class ZoneSelectParams
	{
		public int WarehouseId;
		public int ZoneId;
	}

	/// <summary>
	/// 选择货区窗口
	/// </summary>
	[Window(View = "stock/common/select_zone.html", Title = "选择货区", Style = Style.WS_POPUP, Width = 800, Height = 600)]
	class ZoneSelectWindow : BaseWindow<ZoneSelectParams>
	{
		protected override void OnLoad()
		{
			OnAppendZoneList();
		}

		void OnAppendZoneList()
		{
			var qs = new Dictionary<string, object>
			{
				{"warehouse_id",args.WarehouseId},
				{"is_disabled",0},
				{"zone_type",2}//增加货区类型筛选
			};
			Q("#zone_list").DbBind("setting.WarehousePosition.queryZone", qs);
		}

		[DblClickTR("#zone_list")]
		void OnSave()
		{
			var checkedTR = Q("#zone_list>tr:checked");
			// The checked row's rec_id becomes the result; the dialog then closes with result 1.
			args.ZoneId= checkedTR.RecId();
			EndDialog(1);
		}
	}
}
