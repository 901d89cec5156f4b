/*
 * Lets the user pick several storage positions of one warehouse and hands their ids back to the
 * caller. On load the zone selector is filled for the warehouse and zone type, then a search runs.
 * Changing the zone or pressing search reloads the position list. Confirming writes the selected
 * row ids to args.PositionIds and closes with result 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Linq;

namespace LorreZo.Control
{
    /// <summary>
    /// 多选货位窗口
    /// </summary>
	[Window(View = "stock/common/select_position_more.html", Title = "多选货位", Style = Style.WS_POPUP, Width = 800, Height = 600)]
	class PositionMoreSelectWindow : BaseWindow<PositionSelectParams>
	{
		protected override void OnLoad()
		{
			Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", args.WarehouseId, args.ZoneType);
			// A nonzero ZoneId pins the list to that zone: it is preselected and the selector is
			// disabled so the user cannot switch away.
			if (args.ZoneId != 0)
			{
				Q("#zone_list").SetValue(args.ZoneId);
				Q("#zone_list").SetState(ElementState.STATE_DISABLED);
			}
			OnSearch();
		}

		[SelectChanged("[qp=zone_id]")]
		void OnZoneIdChange()
		{
			OnSearch();
		}

		[Click("#btn_search")]
		void OnSearch()
		{
			// Toolbar filters come first; warehouse_id is then overwritten from args, so the
			// toolbar can never widen the search to another warehouse.
			var queryParam = Q(".flat_bar").ToQueryParam();
			queryParam["warehouse_id"] = args.WarehouseId;
			Q("#position_list").DbPageBind("setting.WarehousePosition.queryBySpecNoContainStockInfo", new[] { queryParam });
			// Runs after binding so only freshly loaded data rows flagged data-flag=1 are tinted;
			// header rows are excluded by the selector.
			Q("#position_list").ForEach(x => x.SetStyleAttr("background-color", "#86D1FC"), "tr:not(.header)[data-flag=1]");
		}

		[Click("#add_position_list")]
		void OnSave()
		{
			var checkedList = Q("#position_list").SelectedRows();
			// A null or empty selection leaves args unchanged and keeps the dialog open.
			if (checkedList == null || checkedList.Count < 1)
			{
				Alert("请选中行");
				return;
			}
			List<int> ids = new List<int>();
			foreach (var item in checkedList)
			{
				ids.Add(item.RecId());
			}
			args.PositionIds = ids;
			EndDialog(1);
		}
	}
}
