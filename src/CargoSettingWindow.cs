/*
 * Settings window for warehouse zones, their positions, sub-zones, special positions and two
 * position-strategy lists. Nearly every action starts from the checked row of #zone_list, whose
 * RecId and warehouse_id data feed list bindings, dialogs and DB.Call updates. A row click or a
 * tab expansion goes through clickZoneList, which shows or hides panels by zone_no and type and
 * then hands each tab to BindTab for loading. The allocation and supply-allocation strategy lists
 * share one pattern: bind, swap in dropdowns, reorder by swapping priority data, then save every
 * non-header row in one call. The errorWin field links OnDisablePositions to OnUnload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;
using DataRow = Htmlayout.Element;

namespace LorreZo.Control {
	//货位设定
	[WindowAttribute(View = "setting/cargo/cargo.html", Title = "货位设置", Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 800, Height = 450)]
	class CargoSettingWindow : BaseWindow<Object> {
		/// <summary>
		/// Set only when disabling positions returns failures; it holds the latest error window so
		/// OnUnload can end it with the main window.
		/// </summary>
		private ErrorListWindow errorWin;

		public CargoSettingWindow() {
		}

		/// <summary>
		/// Attaches a data source to each of the four lists, then shows the layout used for
		/// ordinary zones: positions and sub-zones visible, special positions hidden. The zone list
		/// is filled at the end by running the same search as the search button.
		/// </summary>
		protected override void OnLoad() {
			Q("#zone_list").Xcall("attach", "setting.WarehousePosition.queryZone");
			Q("#position_list").Xcall("attach", "setting.WarehousePosition.query");
			Q("#sub_zone_list").Xcall("attach", "setting.WarehousePosition.getSubZoneList");
			Q("#special_position_list").Xcall("attach", "setting.WarehouseSpecialPosition.querySpecialPosition");

			// The menu item for changing a position's zone code stays hidden unless this config
			// flag is set; the flag's default is false.
			if(DB.Cfg.Get("extra_modify_position_zone", false)) {
				Q("#li_modify_cargo_no").SetStyleAttr("display", "block");
			}

			Q("#zone_position").SetStyleAttr("display", "block");
			Q("#sub_zone").SetStyleAttr("display", "block");
			Q("#special_position").SetStyleAttr("display", "none");

			OnClickSearch();
		}

		/// <summary>
		/// Returns without doing anything when no zone is checked. For the three zone types tested
		/// below, the supply list is hidden and not rebound. Otherwise it binds by warehouse and
		/// zone, then replaces the third cell of each matching row with a dropdown preset from that
		/// row's order_type data, which defaults to 0.
		/// </summary>
		private void initSupplyAllocPostionStrayage() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}
			int zoneId = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);

			string type = row.Field("type").StringValue;

			if("质检区".Equals(type) || "暂存区".Equals(type) || "拣货区".Equals(type)) {
				Q("#supply_alloc_position_strategy_list").SetStyleAttr("display", "none");
				return;
			}
			else {
				Q("#supply_alloc_position_strategy_list").SetStyleAttr("display", "block");
			}

			// The list is bound before the ForEach below, so the rows being edited are the freshly
			// loaded ones.
			Q("#supply_alloc_position_strategy_list").DbBind("setting.Warehouse.getSupplyAllocPositionStrategySequence", warehouseId, zoneId);
			Element records = Q("#supply_alloc_position_strategy_list");

			// Child is zero-based here: Child(2).Child(0) later reads the widget appended into the
			// cleared third cell, so Child(1) is the second cell, which holds the strategy name.
			records.ForEach((tr) => {
				if(tr.Child(1).GetValue().ToString().Equals("货位编号")) {
					IDictionary<string, object> choose = new Dictionary<string, object>();
					// In this list ascending maps to 1 and descending to -1. The allocation list
					// uses 0 and 1 instead, and each save method tests the value that matches its
					// own list.
					choose.Add("由小到大", 1);
					choose.Add("由大到小", -1);

					Element widget = createWidgetElement(choose);
					tr.Child(2).Clear().Append(widget);
					tr.Child(2).Child(0).SetValue(tr.GetData("order_type", 0).ToInteger());
				}
				if(tr.Child(1).GetValue().ToString().Equals("库存")) {
					IDictionary<string, object> choose = new Dictionary<string, object>();
					choose.Add("由少到多", 1);
					choose.Add("由多到少", -1);
					Element widget = createWidgetElement(choose);
					tr.Child(2).Clear().Append(widget);
					tr.Child(2).Child(0).SetValue(tr.GetData("order_type", 0).ToInteger());
				}
			}, "tr:not(.header)");
		}

		/// <summary>
		/// Moves the checked row up by one. The priority data of the two rows is exchanged before
		/// the rows themselves are swapped, so the display order and the priority sent on save stay
		/// in step. Example: A has priority 1 and B has 2, and B is checked; afterwards B holds 1,
		/// A holds 2, and B sits above A.
		/// </summary>
		[ClickAttribute("#btn_supply_strategy_moveup")]
		void OnClickSupplyStrategyMoveUp() {
			DataRow CheckedRow = Q("#supply_alloc_position_strategy_list> tr:checked");
			if(CheckedRow == null) {
				Alert("请选择行！");
				return;
			}
			DataRow rightRow = CheckedRow.Prev();
			// A previous row at index 0 is never swapped with, so the row at index 1 stays where
			// it is.
			if(rightRow == null || rightRow.Index < 1) {
				return;
			}

			int priority = rightRow.GetData("priority", 0);

			rightRow.SetAttr("changed", true).SetData("priority", CheckedRow.GetData("priority", 0));
			CheckedRow.SetAttr("changed", true).SetData("priority", priority);

			// Both rows are marked changed, but the save collects every non-header row whether or
			// not it is marked.
			CheckedRow.Swap(rightRow);
			Q("#supply_alloc_position_strategy_list").Update();
		}

		/// <summary>
		/// Same swap as move up, using the next row. The only bound is the end of the list, so the
		/// last row stays put.
		/// </summary>
		[ClickAttribute("#btn_supply_strategy_movedown")]
		void OnClickSupplyStrategyMoveDown() {
			DataRow CheckedRow = Q("#supply_alloc_position_strategy_list> tr:checked");
			if(CheckedRow == null) {
				Alert("请选择行！");
				return;
			}
			DataRow rightRow = CheckedRow.Next();
			if(rightRow == null) {
				return;
			}

			int priority = rightRow.GetData("priority", 0);

			rightRow.SetAttr("changed", true).SetData("priority", CheckedRow.GetData("priority", 0));
			CheckedRow.SetAttr("changed", true).SetData("priority", priority);

			CheckedRow.Swap(rightRow);
			Q("#supply_alloc_position_strategy_list").Update();
		}

		/// <summary>
		/// Builds one dictionary per non-header row and sends the whole list in one call. Nothing
		/// is sent when no zone is checked.
		/// </summary>
		[ClickAttribute("#btn_save_supply_strategy_sequence")]
		void OnClickSaveSupplyStrategySequenceSave() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneId = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);

			List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();

			Q("#supply_alloc_position_strategy_list").ForEach((element) => {
				//采集整行数据
				IDictionary<string, object> data = new Dictionary<string, object>();
				data.Add("warehouse_id", warehouseId);
				data.Add("zone_id", zoneId);
				data.Add("alloc_position_strategy_name", element.Field("alloc_position_strategy_name").StringValue);
				// The strategy type is sent as a string, while order_type and priority are sent as
				// integers.
				data.Add("alloc_position_strategy_type", element.GetData("alloc_position_strategy_type", 0).ToString());

				// For rows that carry a dropdown, order_type is read from the widget and
				// order_name is derived from it. Example: picking the descending option gives -1,
				// which is not 1, so the descending label is saved with -1.
				if(element.Child(1).GetValue().ToString().Equals("货位编号")) {
					int order_type = element.Child(2).Child(0).GetValue().ToInteger();
					if(order_type == 1) {
						data.Add("order_name", "由小到大");
					}
					else {
						data.Add("order_name", "由大到小");
					}
					data.Add("order_type", order_type);
				}
				else if(element.Child(1).GetValue().ToString().Equals("库存")) {
					int order_type = element.Child(2).Child(0).GetValue().ToInteger();
					if(order_type == 1) {
						data.Add("order_name", "由少到多");
					}
					else {
						data.Add("order_name", "由多到少");
					}
					data.Add("order_type", order_type);
				}
				else {
					data.Add("order_name", element.Field("order_name").StringValue);
					data.Add("order_type", element.GetData("order_type", 0).ToInteger());
				}

				// This is the priority exchanged by the move buttons, so the saved order follows
				// the rows' on-screen moves.
				data.Add("priority", element.GetData("priority", 0).ToInteger());
				rows.Add(data);
			}, "tr:not(.header)");

			DB.Call("setting.Warehouse.updateSupplyAllocPositionStrategySequence", rows);
			Alert("保存成功");

			Q("#supply_alloc_position_strategy_list").DbRefresh();

			// Re-running init rebinds the list and rebuilds the dropdown cells from the saved
			// data.
			initSupplyAllocPostionStrayage();
		}

		/// <summary>
		/// Loads the allocation strategy list for the checked zone. For 质检区 it returns without
		/// binding; clickZoneList hides this panel for that type instead. For 暂存区 the query gets
		/// isTemporary 1, and for all other types it gets 0.
		/// </summary>
		private void initAllocPostionStrayage() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneId = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);
			int isTemporary = 0;

			string type = row.Field("type").StringValue;
			if("质检区".Equals(type)) {
				return;
			}
			else if("暂存区".Equals(type)) {
				isTemporary = 1;
			}

			Q("#alloc_position_strategy_list").DbBind("setting.Warehouse.getAllocPositionStrategySequence", warehouseId, zoneId, isTemporary);
			Element records = Q("#alloc_position_strategy_list");

			records.ForEach((tr) => {
				if(tr.Child(1).GetValue().ToString().Equals("货位编号")) {
					IDictionary<string, object> choose = new Dictionary<string, object>();
					// Here ascending is 0 and descending is 1, matching the == 0 test in
					// OnClickSaveStrategySequenceSave.
					choose.Add("由小到大", 0);
					choose.Add("由大到小", 1);

					Element widget = createWidgetElement(choose);
					tr.Child(2).Clear().Append(widget);
					tr.Child(2).Child(0).SetValue(tr.GetData("order_type", 0).ToInteger());

					// The tooltip is attached only to the position-number row.
					tr.SetAttr("title", "Tab页【货位】的拣货优先级高于此配置");
				}
				if(tr.Child(1).GetValue().ToString().Equals("库存")) {
					IDictionary<string, object> choose = new Dictionary<string, object>();
					choose.Add("由少到多", 0);
					choose.Add("由多到少", 1);
					Element widget = createWidgetElement(choose);
					tr.Child(2).Clear().Append(widget);
					tr.Child(2).Child(0).SetValue(tr.GetData("order_type", 0).ToInteger());
				}
				if(tr.Child(1).GetValue().ToString().Equals("入库时间")) {
					// Hiding only changes the row's style. The row still matches
					// "tr:not(.header)", so the save loop still sends it with its stored order
					// values.
					tr.SetStyleAttr("display", "none");
				}
			}, "tr:not(.header)");
		}

		/// <summary>
		/// Creates a select-dropdown widget with one option per entry. The key becomes the option
		/// text and the value becomes its value attribute, which is what SetValue and GetValue on
		/// the widget work with.
		/// </summary>
		public Element createWidgetElement(IDictionary<string, object> data) {
			Element widget = new Element("widget", null);
			widget.SetAttr("type", "select-dropdown");

			foreach(KeyValuePair<string, object> pair in data) {
				widget.Append(new Element("option", pair.Key).SetAttr("value", pair.Value));
			}

			return widget;
		}

		/// <summary>
		/// Same as the supply move-up, applied to the allocation strategy list.
		/// </summary>
		[ClickAttribute("#btn_strategy_moveup")]
		void OnClickStrategyMoveUp() {
			DataRow CheckedRow = Q("#alloc_position_strategy_list> tr:checked");
			if(CheckedRow == null) {
				Alert("请选择行！");
				return;
			}
			DataRow rightRow = CheckedRow.Prev();
			if(rightRow == null || rightRow.Index < 1) {
				return;
			}

			int priority = rightRow.GetData("priority", 0);

			rightRow.SetAttr("changed", true).SetData("priority", CheckedRow.GetData("priority", 0));
			CheckedRow.SetAttr("changed", true).SetData("priority", priority);

			CheckedRow.Swap(rightRow);
			Q("#alloc_position_strategy_list").Update();
		}

		/// <summary>
		/// Same as the supply move-down, applied to the allocation strategy list.
		/// </summary>
		[ClickAttribute("#btn_strategy_movedown")]
		void OnClickStrategyMoveDown() {
			DataRow CheckedRow = Q("#alloc_position_strategy_list> tr:checked");
			if(CheckedRow == null) {
				Alert("请选择行！");
				return;
			}
			DataRow rightRow = CheckedRow.Next();
			if(rightRow == null) {
				return;
			}

			int priority = rightRow.GetData("priority", 0);

			rightRow.SetAttr("changed", true).SetData("priority", CheckedRow.GetData("priority", 0));
			CheckedRow.SetAttr("changed", true).SetData("priority", priority);

			CheckedRow.Swap(rightRow);
			Q("#alloc_position_strategy_list").Update();
		}

		/// <summary>
		/// Same as the supply save, except that dropdown value 0 means ascending. The method calls
		/// the allocation update method and re-runs initAllocPostionStrayage afterwards.
		/// </summary>
		[ClickAttribute("#btn_save_strategy_sequence")]
		void OnClickSaveStrategySequenceSave() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneId = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);

			List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();

			Q("#alloc_position_strategy_list").ForEach((element) => {
				//采集整行数据
				IDictionary<string, object> data = new Dictionary<string, object>();
				data.Add("warehouse_id", warehouseId);
				data.Add("zone_id", zoneId);
				data.Add("alloc_position_strategy_name", element.Field("alloc_position_strategy_name").StringValue);
				data.Add("alloc_position_strategy_type", element.GetData("alloc_position_strategy_type", 0).ToString());

				if(element.Child(1).GetValue().ToString().Equals("货位编号")) {
					int order_type = element.Child(2).Child(0).GetValue().ToInteger();
					if(order_type == 0) {
						data.Add("order_name", "由小到大");
					}
					else {
						data.Add("order_name", "由大到小");
					}
					data.Add("order_type", order_type);
				}
				else if(element.Child(1).GetValue().ToString().Equals("库存")) {
					int order_type = element.Child(2).Child(0).GetValue().ToInteger();
					if(order_type == 0) {
						data.Add("order_name", "由少到多");
					}
					else {
						data.Add("order_name", "由多到少");
					}
					data.Add("order_type", order_type);
				}
				else {
					data.Add("order_name", element.Field("order_name").StringValue);
					data.Add("order_type", element.GetData("order_type", 0).ToInteger());
				}

				data.Add("priority", element.GetData("priority", 0).ToInteger());
				rows.Add(data);
			}, "tr:not(.header)");

			DB.Call("setting.Warehouse.updateAllocPositionStrategySequence", rows);
			Alert("保存成功");

			Q("#alloc_position_strategy_list").DbRefresh();

			initAllocPostionStrayage();
		}

		/// <summary>
		/// The error list is opened with Show, not DoModal, so it can outlive the action that
		/// opened it. It is ended here with result 1 if it was ever created.
		/// </summary>
		protected override void OnUnload() {
			if(errorWin != null)
				errorWin.EndDialog(1);
		}

		/// <summary>
		/// A row click calls clickZoneList with true; a tab expansion calls it with false.
		/// </summary>
		[ClickTRAttribute("#zone_list")]

		void OnClickZoneList() {
			clickZoneList(true);
		}

		/// <summary>
		/// Panel layout depends on the checked zone. The "ZANCUN" zone shows only special
		/// positions. Any other zone shows positions and sub-zones and hides special positions. The
		/// strategy panel is shown in both cases but is hidden again for 质检区. The ids are then
		/// passed on for tab binding.
		/// </summary>
		private void clickZoneList(bool isFirst) {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneId = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);

			if("ZANCUN".Equals(row.Field("zone_no").StringValue)) {
				Q("#zone_position").SetStyleAttr("display", "none");
				Q("#sub_zone").SetStyleAttr("display", "none");
				Q("#special_position").SetStyleAttr("display", "block");
				Q("#alloc_position_strategy").SetStyleAttr("display", "block");
				// Only a row click forces the special_position tab. When the call comes from a tab
				// expansion, the tab the user chose is left selected.
				if(isFirst) {
					Q("#bottom_tabs").Xcall("select", "special_position");
				}
			}
			else {
				Q("#zone_position").SetStyleAttr("display", "block");
				Q("#sub_zone").SetStyleAttr("display", "block");
				Q("#special_position").SetStyleAttr("display", "none");
				Q("#alloc_position_strategy").SetStyleAttr("display", "block");
				// This first ensures some tab is current. The Attr call on the next test needs
				// that, because it reads the current tab element directly.
				if(Q("#bottom_tabs").Q(".strip > [panel]:current") == null) {
					Q("#bottom_tabs").Xcall("select", "zone_position");
				}
				// If the hidden special_position tab is still current after switching to an
				// ordinary zone, selection moves to zone_position.
				if(Q("#bottom_tabs").Q(".strip > [panel]:current").Attr("panel") == "special_position")
					Q("#bottom_tabs").Xcall("select", "zone_position");
			}
			if("质检区".Equals(row.Field("type").StringValue)) {
				Q("#alloc_position_strategy").SetStyleAttr("display", "none");
			}
			// Passes the BindTab method below as the callback, together with the zone and
			// warehouse ids. BindTab acts on whatever tab name it receives.
			this.BindTab("#bottom_tabs", BindTab, zoneId, warehouseId);
		}

		[ExpandedAttribute("#bottom_tabs")]
		void OnBottonTabsExpended() {
			clickZoneList(false);
		}

		/// <summary>
		/// Loads a tab's data by its name; any other name does nothing. Sub-zones are bound by zone
		/// only and special positions by warehouse only.
		/// </summary>
		private void BindTab(string name, Element el, int zoneId, int warehouseId) {
			switch(name) {
				case "zone_position":
					QueryPositions(zoneId, warehouseId);
					break;
				case "sub_zone":
					Q("#sub_zone_list").DbBind("setting.WarehousePosition.getSubZoneList", zoneId);
					break;
				case "special_position":
					Q("#special_position_list").DbBind("setting.WarehouseSpecialPosition.querySpecialPosition", warehouseId);
					break;
				case "alloc_position_strategy":
					initAllocPostionStrayage();
					break;
				case "supply_alloc_position_strategy":
					initSupplyAllocPostionStrayage();
					break;
			}

		}

		/// <summary>
		/// Page-binds positions with no text filters. use_state is -2 when "show disabled" is off
		/// and 1 when it is on. The anonymous object's member names, taken from the local names,
		/// become the query's parameter names.
		/// </summary>
		private void QueryPositions(int zoneId, int warehouseId) {
			int? use_state;
			if(!Q("#show_disabled").BoolValue) {
				use_state = -2;
			}
			else {
				use_state = 1;
			}
			bool showToAssign = Q("#show_toassign").BoolValue;
			Q("#position_list").DbPageBind("setting.WarehousePosition.query", new {
				zoneId,
				warehouseId,
				use_state,
				showToAssign
			});
		}

		/// <summary>
		/// Clears both text filters, then reruns the filtered search, so the list ends up showing
		/// the unfiltered result.
		/// </summary>
		[MouseClickAttribute("#btn_clear_search_condition")]
		void OnClickClearPosition() {
			Q("#position_no_edit").SetValue(string.Empty);
			Q("#sort_no_edit").SetValue(string.Empty);
			OnClickPositionSearch();
		}

		/// <summary>
		/// Unlike QueryPositions, the warehouse id comes from the [qp=warehouse_id] filter and not
		/// from the row's data. This search also adds the typed position_no and sort_no text. A
		/// missing zone produces an alert here, while the other loaders return silently.
		/// </summary>
		[ClickAttribute(".btn_position_search")]
		void OnClickPositionSearch() {
			int? use_state;
			if(!Q("#show_disabled").BoolValue) {
				use_state = -2;
			}
			else {
				use_state = 1;
			}
			bool showToAssign = Q("#show_toassign").BoolValue;

			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请选择一个货区");
				return;
			}
			int zoneId = row.RecId();
			int warehouseId = Q("[qp=warehouse_id]").IntegerValue;

			string position_no = Q("#position_no_edit").StringValue;
			string sort_no = Q("#sort_no_edit").StringValue;

			Q("#position_list").DbPageBind("setting.WarehousePosition.query", new {
				zoneId,
				warehouseId,
				use_state,
				showToAssign,
				position_no,
				sort_no
			});
		}

		/// <summary>
		/// Runs before the position menu shows. The disable item's state is set from the checked
		/// row's use_state, which defaults to 0. With no row checked the item is left as it was.
		/// </summary>
		[UpdatePopupUIAttribute("#position_menu")]
		void OnInitPopupMenu(Element e) {
			DataRow row = Q("#position_list>tr:checked");
			if(row != null) {
				int state = Q("#position_list>tr:checked").GetData("use_state", 0);
				e.Q("#li_disable_pos").ChangeState(state == -1 || state == 1, ElementState.STATE_DISABLED);//状态可用,或正在使用中的货位 不可停用
			}
		}

		/// <summary>
		/// Re-queries positions for the checked zone through QueryPositions, so any typed text
		/// filters are dropped.
		/// </summary>
		[ButtonStateChangedAttribute("#show_disabled")]
		void OnShowDisabledChange() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneId = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);

			QueryPositions(zoneId, warehouseId);
		}

		[ButtonStateChangedAttribute("#show_toassign")]
		void OnShowToAssignChange() {
			// Both checkboxes feed the same query, so either one changing triggers the same
			// reload.
			OnShowDisabledChange();
		}

		[ClickAttribute("#btn_add_zone")]
		void OnClickAddZone() {
			Dictionary<string, object> enterParam = new Dictionary<string, object> {
				{ "warehouseId", Q("[qp=warehouse_id]").IntegerValue}
			};
			// The new zone's warehouse comes from the filter bar, not from a checked row. Only the
			// zone list is refreshed when the dialog returns IDOK.
			if(DoModal<ZoneSettingWindow, Dictionary<string, object>>(null, enterParam) == IDOK) {
				Q("#zone_list").DbRefresh();
			}
		}

		[ClickAttribute("#btn_chg_zone"), DblClickTRAttribute("#zone_list")]
		void OnClickChgZone() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请选择货区");
				return;
			}

			// The "ZANCUN" zone cannot be edited. An edit refreshes the positions too, since they
			// show data from the zone.
			if("ZANCUN".Equals(row.Field("zone_no").StringValue)) {
				Alert("暂存区无法修改");
				return;
			}

			Dictionary<string, object> enterParam = new Dictionary<string, object> {
				{ "zoneId", row.RecId()}
			};
			if(DoModal<ZoneSettingWindow, Dictionary<string, object>>(null, enterParam) == IDOK) {
				Q("#zone_list").DbRefresh();
				Q("#position_list").DbRefresh();
			}
		}

		[ClickAttribute("#btn_del_zone")]
		void OnClickDelZone() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请选择货区");
				return;
			}
			if(!Confirm("确定要删除货区" + row.Field("zone_name") + "?")) {
				return;
			}
			// The zone is deleted by RecId after confirmation. Only the zone list is refreshed
			// here.
			DB.Call("setting.WarehousePosition.deleteZone", row.RecId());
			Q("#zone_list").DbRefresh();
		}

		[SelectChangedAttribute("[qp=warehouse_id],[qp=zone_type]")]
		void OnWarehouseOrZoneChange() {
			OnClickSearch();
		}

		[ClickAttribute(".btn_zone_search")]
		void OnClickSearch() {
			// Collects the [qp] inputs inside .flat_bar into the query parameters. The warehouse
			// and zone-type selectors are among them, and changing either reruns this search.
			Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
			Q("#zone_list").DbBind("setting.WarehousePosition.queryZone", param);
		}

		//设计货架
		[CommandAttribute("#li_design_shelf,#li_design_shelf_in_browser")]
		void OnDesignShelf(Element e) {
			DataRow row = Q("#zone_list > tr:checked");
			if(row == null) {
				Alert("请选择货区");
				return;
			}
			// Both menu items build the same URL. The clicked item's id decides whether it opens
			// in an in-app maximized BrowserWindow or is handed to ShellExec.
			string url = ControlUtils.GetInternalUrl("/setting/shelf?zone_id=" + row.RecId());
			if(e.Attr("id") == "li_design_shelf") {
				MakeWindow<BrowserWindow, BrowserParam>(null, new BrowserParam() {
					Title = "货区: " + row.Field("name").Text,
					Url = url,
					Maximize = true
				});
			}
			else {
				Utils.ShellExec(url);
			}
		}

		//货区 - 按设计图生成货位
		[CommandAttribute("#li_pos_layout")]
		void OnFillPositionLayout(Element e) {
			DataRow row = Q("#zone_list > tr:checked");
			if(row == null) {
				Alert("请选择货区");
				return;
			}
			// Opens the layout window without waiting for it and passes only the zone id.
			MakeWindow<PositionLayoutWindow, int>(null, row.RecId());
		}

		//货区 - 按设计图生成货位
		[CommandAttribute("#li_pos_layout_in_browser")]
		void OnFillPositionLayoutInBrowser(Element e) {
			DataRow row = Q("#zone_list > tr:checked");
			if(row == null) {
				Alert("请选择货区");
				return;
			}
			string url = ControlUtils.GetInternalUrl("/setting/positions?zone_id=" + row.RecId());
			Utils.ShellExec(url);
		}

		//重新刷新货位距离
		[CommandAttribute("#li_calc_distance")]
		void OnCalcPositionDistance(Element e) {
			DataRow row = Q("#zone_list > tr:checked");
			if(row == null) {
				Alert("请选择货区");
				return;
			}

			if(!Confirm("确定要重新刷新货位距离吗?")) {
				return;
			}
			// After confirmation the zone id is sent to buildTopologyDistance, and a success alert
			// follows the call.
			DB.Call("setting.WarehousePosition.buildTopologyDistance", row.RecId());
			Alert("刷新成功");
		}

		[ClickAttribute("#btn_add_position")]
		void OnClickAddPosition() {
			DataRow row = Q("#zone_list > tr:checked");
			if(row == null) {
				Alert("请选择要添加货位的货区");
				return;
			}

			int zoneId = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);

			// With no PositionId set, the dialog receives only warehouse and zone, unlike the edit
			// path below, which also passes the position.
			PositionSettingParams param = new PositionSettingParams() {
				WarehouseId = warehouseId,
				ZoneId = zoneId
			};
			if(DoModal<PositionSettingWindow, PositionSettingParams>(null, param) == IDOK) {
				Q("#position_list").DbRefresh();
			}
		}

		[ClickAttribute("#btn_edit_position"),DblClickTR("#position_list")]
		void OnClickEditPosition() {
			DataRow row = Q("#position_list>tr:checked");
			if(row == null) {
				Alert("请选择要修改货位");
				return;
			}

			int positionId = row.RecId();

			// Editing also needs a checked zone. Without one it returns silently, even when a
			// position is checked.
			DataRow zoneRow = Q("#zone_list>tr:checked");
			if(zoneRow == null) {
				return;
			}

			int zoneId = zoneRow.RecId();
			int warehouseId = zoneRow.GetData("warehouse_id", 0);

			PositionSettingParams param = new PositionSettingParams() {
				WarehouseId = warehouseId,
				ZoneId = zoneId,
				PositionId = positionId
			};
			if(DoModal<PositionSettingWindow, PositionSettingParams>(null, param) == IDOK) {
				Q("#position_list").DbRefresh();
			}
		}

		//货区 - 货位型号
		[ClickAttribute("#btn_position_size")]
		void OnEditPositionSize() {
			if(DoModal<PositionSizeWindow, bool>(null, false) == IDOK) {
				// Refreshes the size menu so OnChangePositionSize offers the sizes saved in the
				// dialog.
				Q("#mnu_position_size").DbRefresh();
			}
		}

		//启用货位
		[CommandAttribute("#li_enable_pos")]
		void OnEnablePositions() {
			// The confirm text warns that enabled positions can no longer be deleted. The ids of
			// all selected rows are sent in one call.
			List<int> idset = Q("#position_list").SelectedRowsId();
			if(idset.Count == 0) {
				Alert("请选择货位");
				return;
			}
			if(!Confirm("启用后，货位将无法删除，请谨慎确认货位无误！\n是否确定启用该货位？")) {
				return;
			}

			DB.Call("setting.WarehousePosition.enable", idset);
			Q("#position_list").DbRefresh();
		}

		//停用货位
		[CommandAttribute("#li_disable_pos")]
		void OnDisablePositions() {
			List<int> idset = Q("#position_list").SelectedRowsId();
			if(idset.Count == 0) {
				Alert("请选择货位");
				return;
			}
			if(!Confirm("确认停用货位吗？")) {
				return;
			}

			// The result is cast to IList and treated as a list of failures, one row per position
			// that could not be disabled. The window shows the no and error columns keyed by id.
			// The position list is refreshed whether or not failures come back.
			IList rst = (IList)DB.Call("setting.WarehousePosition.disable", idset);
			if(rst.Count > 0) {
				errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
					Title = "停用失败原因",
					Key = "id",
					Head = new TupleList{ 
						{ "no", "货位编号" }, 
						{ "error", "失败原因" }
					},
					Rows = rst
				});
			}
			Q("#position_list").DbRefresh();
		}

		//货区 - 删除未使用的货位
		[CommandAttribute("#li_delete_unuse")]
		void OnDeleteUnusePositions() {
			List<int> idset = Q("#position_list").SelectedRowsId();
			if(idset.Count == 0) {
				Alert("请选择货位");
				return;
			}
			if(!Confirm("确认删除未使用货位吗？")) {
				return;
			}

			// The call receives all selected ids.
			DB.Call("setting.WarehousePosition.deleteUnuse", idset);
			Q("#position_list").DbRefresh();
		}

		//货位 - 修改补货片区 
		[CommandAttribute("#li_modify_supply_district_no")]
		void OnModifySupplyDistrictNo() {
			chooseDistrict(1);
		}

		//货位 - 修改拣货片区
		[CommandAttribute("#li_modify_pick_district_no")]
		void OnModifyPickDistrictNo() {
			chooseDistrict(2);
		}

		/// <summary>
		/// chooseFlag 1 opens the district dialog in supply mode and 2 in pick mode. The same flag
		/// is passed to batchModifyDistrictNo. On IDOK the code reads choose_district_id from
		/// enterParam, so the dialog has to add that key; the Dictionary indexer throws when the
		/// key is absent.
		/// </summary>
		private void chooseDistrict(int chooseFlag) {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneId  = row.RecId();
			IList<int> idset = Q("#position_list").SelectedRowsId();
			Dictionary<string,object> enterParam = new Dictionary<string, object> {
				{ "warehouse_id", Q("[qp=warehouse_id]").IntegerValue}
			};

			// Uses the first non-empty CRLF-separated line of the selector's text, trimmed.
			// Example: "Main\r\nOther" gives "Main".
			string warehouse_name = Q("[qp=warehouse_id]").Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();

			enterParam["zone_id"] = zoneId;
			enterParam["warehouse_name"] = warehouse_name;
			enterParam["open_flag"] = (chooseFlag == 1) ? "choose_supply" : "choose_pick";

			if(DoModal<DistrictManageWindow, Dictionary<string, object>>(null,enterParam) == IDOK) {	
				DB.Call("setting.WarehousePosition.batchModifyDistrictNo", idset, enterParam["choose_district_id"], chooseFlag);
			}
			// The refresh also runs when the dialog is cancelled.
			Q("#position_list").DbRefresh();
		}


		//修改货位补货优先级
		[CommandAttribute("#li_supply_priority")]
		void OnModifySupplyPriority() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			// Supply priority applies only to zones whose type data is 3; the type defaults to 0
			// when missing.
			int zoneType = row.GetData("type",0);
			if(zoneType != 3) {
				Alert("只有备货区的货位，可以设置补货优先级");
				return;
			}
			IList<int> idset = Q("#position_list").SelectedRowsId();
			TextInput textInput = new TextInput() {
				Title = "请输入补货优先级:",
				Trim = true
			};

			// The input is trimmed. Empty input stops with an alert, and so does text that
			// Utils.IsInteger rejects. Only then is the value converted and sent for all selected
			// ids.
			if(DoModal<TextInputWindow, InputField[]>(null, new InputField[] { textInput }) != IDOK) {
				return;
			}
			string supplyPriority = textInput.Value;
			if(string.IsNullOrEmpty(supplyPriority)) {
				Alert("货位补货优先级不合法");
				return;
			}

			if(!Utils.IsInteger(supplyPriority)) {
				Alert("货位补货优先级只可以是整数");
				return;
			}

			DB.Call("setting.WarehousePosition.batchModifySupplyingPriority", idset, supplyPriority.ToInteger());
			Q("#position_list").DbRefresh();
		}

		//货位 - 修改上架片区
		[CommandAttribute("#li_modify_shelve_district_no")]
		void OnModifyshelveDistrictNo() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}
			IList<int> idset = Q("#position_list").SelectedRowsId();
			TextInput textInput = new TextInput() {
				Title = "请输入上架片区:",
				Trim = true
			};

			if(DoModal<TextInputWindow, InputField[]>(null, new InputField[] { textInput }) != IDOK) {
				return;
			}
			// Empty input ends here without a DB call, so this path never sends an empty district.
			string shelveDistrictNo = textInput.Value;
			if(shelveDistrictNo == null || string.Empty.Equals(shelveDistrictNo)) {
				Alert("是否清空上架片区");
				return;
			}

			DB.Call("setting.WarehousePosition.batchModifyShelveDistrictNo", idset, shelveDistrictNo.ToString());
			Q("#position_list").DbRefresh();
		}

		//修改货位拣货优先级
		[CommandAttribute("#li_position_priority")]
		void OnModifyPositionPriority() {
			ModifyPositionPriority(false);
		}

		//批量修改拣货优先级相同的货位
		[CommandAttribute("#li_identical_position_priority")]
		void OnModifyIdenticalPositionPriority() {
			ModifyPositionPriority(true);
		}

		/// <summary>
		/// Shared by the single and "identical" menu items; isIdentical is passed through as the
		/// last call argument. Only zone types 2 and 3 are accepted. The input has the same empty
		/// and integer checks as the supply priority.
		/// </summary>
		private void ModifyPositionPriority(bool isIdentical)
		{
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneType = row.GetData("type",0);
			if(zoneType != 2 && zoneType != 3) {
				Alert("只有拣货区、备货区的货位，可以设置拣货优先级");
				return;
			}
			IList<int> idset = Q("#position_list").SelectedRowsId();
			TextInput textInput = new TextInput() {
				Title = "请输入拣货优先级:",
				Trim = true
			};

			if(DoModal<TextInputWindow, InputField[]>(null, new InputField[] { textInput }) != IDOK) {
				return;
			}
			string picking_priority = textInput.Value;
			if(picking_priority == null || string.Empty.Equals(picking_priority)) {
				Alert("货位拣货优先级不合法");
				return;
			}

			if(!Utils.IsInteger(picking_priority)) {
				Alert("货位拣货优先级只可以是整数");
				return;
			}

			DB.Call("setting.WarehousePosition.batchModifyPickingPriority", idset, picking_priority.ToInteger(), isIdentical);
			Q("#position_list").DbRefresh();
		}

		//修改货位关联性
		[CommandAttribute("#li_position_relationship")]
		void OnModifyPositionRelationship() {
			List<int> idset = Q("#position_list").SelectedRowsId();
			if(idset.Count == 0) {
				Alert("请选择货位");
				return;
			}

			// The dialog receives the selected ids, and the list is refreshed only on IDOK.
			if(DoModal<PositionBatchModifyRelationshipWindow, List<int>>(null, idset) == IDOK) {
				Q("#position_list").DbRefresh();
			}
		}
		//修改货区编号
		[CommandAttribute("#li_modify_cargo_no")]
		void OnModifytCarGotNo() {
			// The menu item is shown only when the config flag read in OnLoad is set. The raw
			// input is sent as typed: Trim is not set and nothing is checked for emptiness. It
			// goes together with warehouse, zone and the selected ids.
			IList<int> idset = Q("#position_list").SelectedRowsId();
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				return;
			}

			int zoneId  = row.RecId();
			int warehouseId = row.GetData("warehouse_id", 0);
			TextInput textInput = new TextInput() {
				Title = "请输入货区编号：",
			};

			if(DoModal<TextInputWindow, InputField[]>(null, new InputField[] { textInput }) != IDOK) {
				return;
			}

			DB.Call("setting.WarehousePosition.batchModifyPostionZone", warehouseId, zoneId, idset, textInput.Value);
			Q("#position_list").DbRefresh();
		}

		//货区 - 货位型号
		[CommandAttribute("#mnu_position_size > li")]
		void OnChangePositionSize(Element li) {
			// The size is taken from the clicked item's value attribute, which defaults to 0.
			int size = li.AttrInt("value", 0);
			List<int> idset = Q("#position_list").SelectedRowsId();
			if(idset.Count == 0) {
				Alert("请选择货位");
				return;
			}
			if(!Confirm("确认修改货位的型号吗？")) {
				return;
			}

			DB.Call("setting.WarehousePosition.setSize", idset, size);
			Q("#position_list").DbRefresh();
		}

		//修改特殊货位类型
		[CommandAttribute("#li_chg_zone_type")]
		void OnClickModify() {
			DataRow row = Q("#special_position_list>tr:checked");
			if(row == null) {
				Alert("请选择特殊货位");
				return;
			}
			// All three dialog values come from the checked special-position row's data, each
			// defaulting to 0.
			SpecialPositionEditParams param = new SpecialPositionEditParams() {
				WarehouseId = row.GetData("warehouse_id", 0),
				SpecialPositionId = row.GetData("position_id", 0),
				ZoneType = row.GetData("zone_type", 0)
			};

			if(DoModal<SpecialPositionEditWindow, SpecialPositionEditParams>(null, param) == IDOK) {
				Q("#special_position_list").DbRefresh();
			}
		}

		//批量生成货位
		[ClickAttribute("#btn_multi_position")]
		void OnClickMultiPosition() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请选择货区！");
				return;
			}

			// The "ZANCUN" zone is refused before the batch dialog opens, which receives only the
			// zone id.
			if("ZANCUN".Equals(row.Field("zone_no").StringValue)) {
				Alert("暂存区无法添加货位");
				return;
			}
			int zoneId = row.RecId();
			if(DoModal<PositionBatchCreateWindow, int>(null, zoneId) == IDOK) {
				Q("#position_list").DbRefresh();
			}
		}

		//货区 - 管理片区
		[ClickAttribute("#btn_manage_district")]
		void OnClickManageDistrict() {
			// Opens the same district dialog as chooseDistrict but with open_flag "manage" and no
			// zone id. Its result is not used.
			Dictionary<string,object> enterParam = new Dictionary<string, object> {
				{ "warehouse_id", Q("[qp=warehouse_id]").IntegerValue}
			};
			string warehouse_name = Q("[qp=warehouse_id]").Text.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();

			enterParam["warehouse_name"] = warehouse_name;
			enterParam["open_flag"] = "manage";

			DoModal<DistrictManageWindow, Dictionary<string, object>>(null, enterParam);
		}

		//特殊货位
		[ClickAttribute("#btn_special_position")]
		void OnClickSpecialPosition() {
			int warehouseId = Q("[qp=warehouse_id]").IntegerValue;
			// Opens the special-position dialog for the warehouse chosen in the filter bar; its
			// result is not used.
			DoModal<SpecialPositionWinodw, int>(null, warehouseId);
		}

		//货位--由大到小排序编号
		[CommandAttribute("#li_position_no_to_sort_no")]
		void positionToSortNo() {
			List<int> idset = Q("#position_list").SelectedRowsId();
			if(idset.Count == 0) {
				Alert("请选择货位");
				return;
			}

			// The selected ids are sent in one call and the list is then refreshed.
			DB.Call("setting.WarehousePosition.setSortNoByPositionNo", idset);
			Q("#position_list").DbRefresh();
		}

		//根据货位编号搜索
		[MouseClickAttribute("#btn_search_by_position_no")]
		void OnClickSearchByPositionNo() {
			// After ExcelColumnImportWindow fills param.ColumnData, the positions are queried by
			// the imported values. Here position_no carries the column to match, "position_no",
			// rather than typed text. The sort-number search below passes "sort_no" in the same
			// slot.
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请先选择货区！");
				return;
			}
			ExcelColumnImportParams param = new ExcelColumnImportParams() {
				Title = "导入货位编号",
				ColumnName = "货位编号"
			};

			if(DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
				int zoneId = row.RecId();
				int warehouseId = row.GetData("warehouse_id", 0);

				// Uses the same use_state mapping as QueryPositions: -2 when "show disabled" is
				// off, 1 when it is on.
				int? use_state;
				if(!Q("#show_disabled").BoolValue) {
					use_state = -2;
				}
				else {
					use_state = 1;
				}

				bool showToAssign = Q("#show_toassign").BoolValue;

				Q("#position_list").DbPageBind("setting.WarehousePosition.query", new {
					zoneId,
					warehouseId,
					use_state,
					showToAssign,
					position_no = "position_no",
					position_no_values = param.ColumnData
				});
			}
		}

		//根据排序编号搜索
		[MouseClickAttribute("#btn_search_by_sort_no")]
		void OnClickSearchBySortNo() {
			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请先选择货区！");
				return;
			}
			ExcelColumnImportParams param = new ExcelColumnImportParams() {
				Title = "导入排序编号",
				ColumnName = "排序编号"
			};

			if(DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
				int zoneId = row.RecId();
				int warehouseId = row.GetData("warehouse_id", 0);

				int? use_state;
				if(!Q("#show_disabled").BoolValue) {
					use_state = -2;
				}
				else {
					use_state = 1;
				}

				bool showToAssign = Q("#show_toassign").BoolValue;

				Q("#position_list").DbPageBind("setting.WarehousePosition.query", new {
					zoneId,
					warehouseId,
					use_state,
					showToAssign,
					position_no = "sort_no",
					position_no_values = param.ColumnData
				});
			}
		}
		//货区 - 导入分布
		[ClickAttribute("[import_code=position_dist] button")]
		void OnImportPositionDist(Element btn) {

			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请先选择货区！");
				return;
			}

			// The "ZANCUN" zone is refused. Otherwise, after confirmation, the zone id is passed
			// to Import on the element carrying import_code position_dist.
			if("ZANCUN".Equals(row.Field("zone_no").StringValue)) {
				Alert("暂存区无法导入货位分布");
				return; 
			}
			if(!Confirm("确定导入货位分布到货区\"" + row.Field("zone_no").StringValue + "\"吗?")) {
				return;
			}

			int zoneId = row.RecId();
			Q("[import_code=position_dist]").Import(zoneId);
		}

		//货区 - 打印
		[ClickAttribute("#btn_zone_print")]
		[MouseClickAttribute("#btn_zone_print_more")]
		void OnClickZonePrint(Element btn) {
			// Works on every selected zone. A single "ZANCUN" zone in the selection blocks the
			// whole print.
			List<DataRow> rows = Q("#zone_list").SelectedRows();
			if(rows.Count == 0) {
				Alert("请选择货区");
				return;
			}

			List<int> zoneIds = new List<int>();
			bool isConZanCunZone = false;
			rows.ForEach((r) => {
				string code = r.Field("zone_no").StringValue;
				if("ZANCUN".Equals(code)) {
					isConZanCunZone = true;
				}
				zoneIds.Add(r.RecId());
			});

			if(isConZanCunZone) {
				Alert("暂存区无法打印货位");
				return;
			}

			// The count call comes first, so zones without positions end with an alert before the
			// print helper is involved.
			int dataSource = (int)DB.Call("setting.WarehousePosition.getPrintDataCountByZoneId", zoneIds);
			if(dataSource == 0) {
				Alert("选择的货区没有货位，无需打印");
				return;
			}

			// The loader ignores its arguments and always reloads by the captured zone ids.
			Func<PrintTemplate, List<int>, object, IList> loadFullDataFunc = (PrintTemplate template, List<int> orderIds, object ext) => {
				//加载完整数据源
				return (IList)DB.Call("setting.WarehousePosition.getPrintDataByZoneId", zoneIds);
			};
			bool isPrint = true;
			// The "more" button passes false to PrintHelper.Print as its last argument, and the
			// plain button passes true.
			if(btn.Test("#btn_zone_print_more")) {
				isPrint = false;
			}
			PrintHelper.Print(this, "货位打印", "position", zoneIds, loadFullDataFunc, isPrint);
		}

		//货位 - 打印
		[ClickAttribute("#btn_position_print")]
		[MouseClickAttribute("#btn_position_print_more")]
		void OnClickPositionPrint(Element btn) {
			// Same flow as zone printing, keyed by the selected position ids, without the ZANCUN
			// or count checks.
			List<int> positionsIds = Q("#position_list").SelectedRowsId();
			if(positionsIds.Count == 0) {
				Alert("请选择货位");
				return;
			}

			//加载完整数据源
			Func<PrintTemplate, List<int>, object, IList> loadFullDataFunc = (PrintTemplate template, List<int> orderIds, object ext) => {
				//加载完整数据源
				return (IList)DB.Call("setting.WarehousePosition.getPrintDataByPositionsId", positionsIds);
			};

			bool isPrint = true;
			if(btn.Test("#btn_position_print_more")) {
				isPrint = false;
			}
			PrintHelper.Print(this, "货位打印", "position", positionsIds, loadFullDataFunc, isPrint);
		}

		//按货区导出货位
		[ClickAttribute("#btn_export")]
		void OnClickExportPositionDist() {

			DataRow row = Q("#zone_list>tr:checked");
			if(row == null) {
				Alert("请先选择货区！");
				return;
			}

			// The "ZANCUN" zone is refused. Otherwise the export is requested for the zone id and
			// the export task window is opened.
			if("ZANCUN".Equals(row.Field("zone_no").StringValue)) {
				Alert("暂存区无法导入货位分布");
				return;
			}
			int zoneId = row.RecId();
			DB.Call("setting.WarehousePosition.exportPositionDistribution", zoneId);
			DoModal<ExportTaskWindow, object>(null, new object());
		}

		//切换菜单事件
		[UpdatePopupUIAttribute("#zone_menu")]
		void OnInitZoneMenu(Element e) {
			// Runs before the zone menu shows. With no row checked it only alerts and leaves the
			// item states unchanged.
			DataRow row = Q("#zone_list > tr:checked");
			if(row == null) {
				Alert("请选中要操作的行!");
				return;
			}

			string zoneNo = row.Field("zone_no").StringValue;
			// For the "ZANCUN" zone the first call sets STATE_DISABLED on the five design, layout
			// and distance items. For any other zone the second call clears it.
			if("ZANCUN".Equals(zoneNo)) {
				e.ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true),
					"#li_design_shelf,#li_design_shelf_in_browser,#li_pos_layout,#li_pos_layout_in_browser,#li_calc_distance");
			}
			else {
				e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true),
					"#li_design_shelf,#li_design_shelf_in_browser,#li_pos_layout,#li_pos_layout_in_browser,#li_calc_distance");
			}
		}
	}
}
