/*
 * Lets the user pick one storage position of a warehouse and returns its id, number, zone id and
 * zone type through args. Loading fills the zone selector, optionally preselects and locks a zone,
 * and runs a first search. Which query runs depends on args.isContainStockInfo, which also hides
 * the stock panel when false. A double-clicked row writes the result; the no-zone button instead
 * clears zone and position and still closes with result 1.
 */
using CommonUtil;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Linq;

namespace LorreZo.Control
{
    /// <summary>
    /// 选择货位窗口
    /// </summary>
	[Window(View = "stock/common/select_position.html", Title = "选择货位", Style = Style.WS_POPUP, Width = 800, Height = 600)]
	class PositionSelectWindow : BaseWindow<PositionSelectParams>
	{       
		protected override void OnLoad()
		{
			OnAppendZoneList();

			if (!args.isContainStockInfo)
			{
				Q("#position_have_stock").SetStyleAttr("display", "none");
			}

			if (!args.isDisplayNoZone)
			{
				Q("#btn_no_zone").SetStyleAttr("display", "none");
				Q("#top_div").SetStyleAttr("display", "none");
			}
		}

		[Click("#btn_no_zone")]
		void OnClickNoZone()
		{
			// The caller sees result 1 with ZoneId 0, PositionId 0 and a null PositionNO, which is
			// how this choice is told apart from a picked position.
			args.ZoneId = 0;
			args.PositionNO = null;
			args.PositionId = 0;
			EndDialog(1);
		}

		void OnAppendZoneList()
		{
			Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", args.WarehouseId, args.ZoneType);
            // For ZoneType -1 an extra option with value 0 is appended, so a zone id of 0 can
            // later reach OnSave.
            if (args.ZoneType == -1)
            {
                Q("#zone_list > popup").Append(new Element("option", "特殊货位").SetAttr("value", 0));
            }

			if (args.ZoneId > 0)
			{
				Q("#zone_list").SetValue(args.ZoneId);

				// When locked the selector is disabled and its defval set to the zone, and its
				// send_qp attribute is emptied.
				if (args.LockZoneId)
				{
					Q("#zone_list")
						.SetState(ElementState.STATE_DISABLED)
						.SetAttr("defval", args.ZoneId)
						.SetAttr("send_qp", string.Empty);
				}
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
			// Spec, defect and stock-info flag come from args and override any toolbar field of
			// the same name.
			var queryParam = Q(".flat_bar").ToQueryParam();           
            queryParam["warehouse_id"] = args.WarehouseId;
			queryParam["spec_id"] = args.SpecId;
			queryParam["defect"] = args.Defect;
			queryParam["is_contain_stock_info"] = args.isContainStockInfo;

			if (args.isContainStockInfo)
			{
				Q("#position_list").DbPageBind("setting.WarehousePosition.queryBySpec", new[] { queryParam });
			}
			else
			{
				Q("#position_list").DbPageBind("setting.WarehousePosition.queryBySpecNoContainStockInfo", new[] { queryParam });
			}
			Q("#position_list").ForEach(x => x.SetStyleAttr("background-color", "#86D1FC"), "tr:not(.header)[data-flag=1]");
		}

		[DblClickTR("#position_list")]
		void OnSave()
		{
			var checkedTR = Q("#position_list>tr:checked");
			args.PositionId = checkedTR.RecId();
			args.PositionNO = checkedTR.Field("position_no").StringValue;
			args.ZoneId = Q("#zone_list").IntegerValue;

			// A nonzero zone gives its type from getZone's "type" field, defaulting to 0. With
			// zone 0, such as the appended value-0 option, the type is looked up from the
			// warehouse and the picked position instead.
			if (args.ZoneId != 0)
			{
				var zone = (IDictionary<string, object>)DB.Call("setting.WarehousePosition.getZone", args.ZoneId);
				args.ZoneType = (int)zone.GetValue("type", 0);
			}
			else
			{
				args.ZoneType = (int)DB.Call("setting.WarehousePosition.getZoneTypeByPosition", args.WarehouseId, args.PositionId);
			}
			EndDialog(1);
		}


	}
}
