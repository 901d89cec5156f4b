/*
 * Drives a window listing virtual-warehouse stock rows. OnLoad builds the column header map that
 * every OnClickSearch call reuses, then runs the first search. Toolbar and menu handlers act on
 * the rows selected in #all_goods_list: they call server procedures or open modal editors, then
 * refresh or re-search the list. Clicking a row or expanding #bottom_tabs rebinds the bottom tab
 * for the focused row and syncs the flag selector to that row's flag.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
namespace LorreZo.Control {
	[Window(View = "setting/strategy/virtual_warehouse_stock.html", Title = "虚拟仓库存", Style = Style.WS_OVERLAPPED, Width = 900, Height = 600)]
	class VirtualStockAvailableWindow : BaseWindow<object> {
		/// <summary>
		/// Incremented on every row click or tab expansion, so each BindTab call receives a new
		/// value.
		/// </summary>
		int identityKey;
		/// <summary>
		/// Built once in OnLoad from the sell-count columns plus the spec property columns;
		/// OnClickSearch passes it to each paged bind.
		/// </summary>
		Dictionary<string, string> sellCountHeaders;

		protected override void OnLoad() {			
			Q("#stock_all_change_list").Xcall("attach", "setting.strategy.VirtualWarehouse.changeHistoryQuery");
			// Must be loaded before the OnClickSearch call below, which reads this field.
			sellCountHeaders = ControlUtils.LoadCustomCountName(this, ".sell_count", true, true);				
			var props = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#prop");
			sellCountHeaders.Append(props);
			OnClickSearch();
			var ret = DB.Call("setting.SysSetting.get", "virtual_warehouse_allocation_calc");			
			// The banner is removed only when the setting comes back as 0; a null result leaves it
			// shown.
			if( ret != null && ret.ToInteger() == 0 ){
				Q("#message").Destroy();
			}
			
		}
			
		[Click("#btn_search")]
		void OnClickSearch() {
			// Filters come from the inputs inside .flat_bar, so a search always reflects their
			// current values.
			var qp = this.ToQueryParam(".flat_bar");
			Q("#all_goods_list").DbPageBind2("setting.strategy.VirtualWarehouse.stockQuery", sellCountHeaders, qp, null);
		}

		[MouseClick("#closed_message")]
		void OnClickClosedMessage(){
			Q("#message").Destroy();
		}

		[Click("#btn_refresh_allocation")]
		void OnClickRefreshAllocation() {
			// The trial call is submitted and the alert shown without inspecting any return value.
			DB.Call("setting.strategy.VirtualWarehouse.allocationTrial");
			Alert("任务已提交");
			if(Q("#message")!=null){
				Q("#message").Destroy();
			}
		}

		[Click("#btn_flag")]
		void OnClickFlag()
		{
			DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.VIRTUAL_WAREHOUSE_STOCK_WARNING, null);
			// The selector and the context menu both list flags, so both are reloaded after the
			// flag dialog closes.
			Q("#virtual_stock_flag").DbRefresh();
			Q("#mnu_chg_flag").Xcall("refresh", -2);
		}

		[SelectChanged("#virtual_stock_flag"), Command("#mnu_chg_flag li")]
		void OnChgTradeFlag(Element e) {
			// This handler serves both the select box and the menu items. For the select, an
			// option carrying the unuse attribute resets the value to 0 and stops before the
			// confirm prompt.
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse")) {
				e.SetValue(0, true);			
				return;
			}
			if (!Confirm("确定修改虚拟仓订单标记吗？")) {
				return;
			}
			// A menu item supplies its value attribute (0 when missing), while the select supplies
			// its integer value.
			var flagId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			var ids = Q("#all_goods_list").SelectedRowsId();
			if( ids.Count == 0 ){
				Alert("请选择虚拟仓订单");
				return;
			}
			DB.Call("setting.strategy.VirtualWarehouse.changeFlag", ids, flagId);			
			Q("#all_goods_list").DbRefresh();
		}

		[MouseClick("#btn_search_by_spec_no, #btn_search_by_goods_no")]
		void OnClickSearchBySpecNo(Element e) {
			var searchType = e.Attr("id");
			var title = string.Empty;
			var columnName = string.Empty;
			// The clicked button's id picks the dialog text. Any other id leaves both strings
			// empty.
			if(searchType == "btn_search_by_spec_no"){
				title = "导入商家编码";
				columnName = "商家编码";
			}else if( searchType == "btn_search_by_goods_no"){
				title = "导入货品编号";
				columnName = "货品编号";
			}
			var importParams = new ExcelColumnImportParams {
				Title = title,
				ColumnName = columnName,
				MaxCharCount = 39
			};
			// Only on OK is the query rebuilt. The matching flag tells the stockQuery procedure
			// how to use the imported column, and this bind passes no header map, unlike
			// OnClickSearch.
			if( IDOK == DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams) ){
				var qp = this.ToQueryParam(".flat_bar");
				if(searchType == "btn_search_by_spec_no"){
					qp.Add("search_by_spec_no", 1);
				}else if( searchType == "btn_search_by_goods_no"){
					qp.Add("search_by_goods_no", 1);
				}				
				Q("#all_goods_list").DbPageBind("setting.strategy.VirtualWarehouse.stockQuery",qp, importParams.ColumnData);
			}
		}
		[Command("#update_virtual_stock")]
		void OnCommandUpdateVitrualStock(){
			if(!ModelUtils.HasRight("setting_policy_virtualwarehouse_stock_new_order")) {
				Alert("无该功能权限");
				return;
			}
			var ids = Q("#all_goods_list").SelectedRows();
			if(ids.Count == 0) {
				Alert("请选择虚拟仓库存");
				return;
			}
			// The focused row is the reference: each selected row must share its
			// vir_warehouse_name. For example, rows named A, A, B stop at the third row with an
			// alert.
			var row = Q("#all_goods_list").SelectedRow();
			string culFirstWarehouseName = row.Field("vir_warehouse_name").StringValue;
			foreach(Element crnt_row in ids) {
				string culNextWarehouseName = crnt_row.Field("vir_warehouse_name").StringValue;
				if(culNextWarehouseName.Equals(culFirstWarehouseName)==false) {
					Alert("请选择同一虚拟仓库存");
					return;
				}
			}
			VirtualWarehouseOrderObj virtualWarehouseOrderObj = new VirtualWarehouseOrderObj();
			virtualWarehouseOrderObj.orderId = 0;
			// The record ids cover every selected row, but the warehouse id and name come from the
			// focused row only.
			virtualWarehouseOrderObj.recIds = Q("#all_goods_list").SelectedRowsId();

			virtualWarehouseOrderObj.virWarehouseId = row.GetData("vir_waerhouse_id", 0).ToInteger();

			// This overwrites the 0 set above, so the editor receives -1 together with
			// isUpdateStockMethod set to true.
			virtualWarehouseOrderObj.orderId = -1;
			virtualWarehouseOrderObj.virWarehouseName = row.Field("vir_warehouse_name").StringValue;
			virtualWarehouseOrderObj.isUpdateStockMethod = true;
			if(DoModal(className: "VirtualWarehouseOrderEditWindow", initParams: virtualWarehouseOrderObj) == IDOK) {
				Q("#all_goods_list").DbRefresh();				
			}
		}
		[Command("#virtual_stock_change")]
		void OnCommandVitrualStockChange() {
			var ids = Q("#all_goods_list").SelectedRows();
			if(ids.Count == 0) {
				Alert("请选择虚拟仓库存");
				return;
			}
			var row = Q("#all_goods_list").SelectedRow();
			string culFirstWarehouseName = row.Field("vir_warehouse_name").StringValue;
			foreach(Element crnt_row in ids) {
				string culNextWarehouseName = crnt_row.Field("vir_warehouse_name").StringValue;
				if(culNextWarehouseName.Equals(culFirstWarehouseName) == false) {
					Alert("请选择同一虚拟仓库存");
					return;
				}
			}
			VirtualWarehouseOrderObj virtualWarehouseOrderObj = new VirtualWarehouseOrderObj();
			// Only the focused row's virtual warehouse, warehouse and spec ids are handed to the
			// change dialog.
			virtualWarehouseOrderObj.virWarehouseId = row.GetData("vir_waerhouse_id", 0).ToInteger();
			virtualWarehouseOrderObj.sysWarehouseId = row.GetData("warehouse_id", 0).ToInteger();
			virtualWarehouseOrderObj.specId = row.GetData("spec_id",0).ToInteger();
			if(DoModal<VirtualStockChangeWindow, VirtualWarehouseOrderObj>(null, virtualWarehouseOrderObj) == IDOK) {
				Q("#all_goods_list").DbRefresh();
			}
		}
		[Command("#virtual_stock_alert")]
		void OnCommandVitrualStockAlert(){
			// Unlike update and change, this action skips the same-warehouse check and passes only
			// the focused row's ids.
			var ids = Q("#all_goods_list").SelectedRows();
			if(ids.Count == 0) {
				Alert("请选择虚拟仓库存");
				return;
			}
			var row = Q("#all_goods_list").SelectedRow();
			VirtualWarehouseOrderObj virtualWarehouseOrderObj = new VirtualWarehouseOrderObj();
			virtualWarehouseOrderObj.virWarehouseId = row.GetData("vir_waerhouse_id", 0).ToInteger();
			virtualWarehouseOrderObj.sysWarehouseId = row.GetData("warehouse_id", 0).ToInteger();
			virtualWarehouseOrderObj.specId = row.GetData("spec_id", 0).ToInteger();
			if(DoModal<VirtualStockAlertWindow, VirtualWarehouseOrderObj>(null, virtualWarehouseOrderObj) == IDOK) {
				// On OK the list is re-searched with the current filters instead of simply
				// refreshed.
				OnClickSearch();
			}
		}

		[Command("#virtual_stock_repair")]
		void OnCommandVitrualStockRepair()
		{
			var ids = Q("#all_goods_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择货品！");
				return;
			}
			// The allowed selection is 1 to 50 rows. A selection of 51 is rejected before any call
			// is made.
			if (ids.Count > 50)
			{
				Alert("选择的数量不能大于50！");
				return;
			}
			DB.Call("setting.strategy.VirtualWarehouse.virtualStockRepair", ids);			
			Alert("执行完毕!");
		}
		[Command("#virtual_stock_delete")]
		void OnCommandVitrualStockDelete() {			
			var ids = Q("#all_goods_list").SelectedRowsId();
			if(ids.Count == 0) {
				Alert("请选择货品！");
				return;
			}
			if(ids.Count > 50) {
				Alert("选择的数量不能大于50！");
				return;
			}
			if(!Confirm("确定删除选中的虚拟仓库存吗?删除后会释放锁定量并删除未发货的虚拟仓订单")) {
				return;
			}
			// Each returned entry is a failed deletion. Its order_no, order_name and error fields
			// fill the three columns of the error list.
			var result = (System.Collections.IList)DB.Call("setting.strategy.VirtualWarehouse.virtualStockDelete", ids);
			if(result.Count > 0) {
				ErrorListWindow.Show(this,new ErrorListParams {
					Title = "删除失败原因",
					Head = new TupleList {
						{"order_no", "虚拟仓"},
						{"order_name","商家编码"},
						{"error","失败原因"}
					},
					Rows = result
				});
			}
			// The list is refreshed whether or not any deletions failed.
			Q("#all_goods_list").DbRefresh();			
		}

		[DblClickTR("#all_goods_list")]
		void OnStockSyn() {
			// The allocation dialog opens on double-click only when this config value is true. It
			// defaults to false.
			var sys_api_virtual_stock_lock = DB.Cfg.Get("sys_api_virtual_stock_lock", false);
			if(!sys_api_virtual_stock_lock) {
				return;
			}
			VirtualWarehouseOrderObj virtualWarehouseOrderObj = new VirtualWarehouseOrderObj();
			var row = Q("#all_goods_list").SelectedRow();
			virtualWarehouseOrderObj.virWarehouseId = row.GetData("vir_waerhouse_id", 0).ToInteger();
			virtualWarehouseOrderObj.specId = row.GetData("spec_id", 0).ToInteger();
			if(DoModal<VirtualStockAllocationWindow, VirtualWarehouseOrderObj>(null, virtualWarehouseOrderObj) == IDOK) {
				OnClickSearch();
			}
		}
		
		[ClickTR("#all_goods_list")]
		[Expanded("#bottom_tabs")]
		void OnBottomTabsSwitch() {
			 identityKey++;
			this.BindTab("#bottom_tabs", OnBindTab, identityKey);
		}
		/// <summary>
		/// Maps each known tab name to its element selector, and unknown tab names end the method.
		/// The key argument is not read here.
		/// </summary>
		void OnBindTab(string name, Element el, int key) {
			switch(name) {
				case "stock_all_change_list":
					name = "#stock_all_change_list";
					break;
				case "purchase_in_executing_list":
					name = "#purchase_in_executing_list";
					break;
				case "stock_all_change_log":
					name = "#stock_all_change_log";
					break;
				default:
					return;
			}
			var row = Q("#all_goods_list").SelectedRow();
			// The change-history tab binds only when a row is focused. The other two tabs fall
			// back to attaching their unfiltered query when no row is selected.
			if(name.Equals("#stock_all_change_list")) {
				if(row == null) {
					return;
				}
				var param = new Dictionary<string, object>();
				// warehouse_id is sent as a string while virtual_warehouse_id is sent as an
				// integer.
				param.Add("warehouse_id", row.GetData("warehouse_id", 0).ToString());
				param.Add("virtual_warehouse_id", row.GetData("vir_waerhouse_id", 0).ToInteger());
				param.Add("spec_id", row.GetData("spec_id", 0));
				Q(name).DbPageBind("setting.strategy.VirtualWarehouse.changeHistoryQuery", param);
			}
			else if(name.Equals("#purchase_in_executing_list")) {
				if(row == null) {
					Q(name).Xcall("attach", "setting.strategy.VirtualWarehouse.purchaseInExecutingQuery");
				}
				else {
					var param = new Dictionary<string, object>();
					param.Add("warehouse_id", row.GetData("warehouse_id", 0).ToString());
					param.Add("virtual_warehouse_id", row.GetData("vir_waerhouse_id", 0).ToInteger());
					param.Add("spec_id", row.GetData("spec_id", 0));
					Q(name).DbPageBind("setting.strategy.VirtualWarehouse.purchaseInExecutingQuery", param);
				}
			}
			else {
				if(row == null) {
					Q(name).Xcall("attach", "setting.strategy.VirtualWarehouse.virtualWarehouseLockLog");
				}
				else {
					Q(name).DbPageBind("setting.strategy.VirtualWarehouse.virtualWarehouseLockLog", row.RecId());
				}
			}
			// After binding, the flag selector is set to the focused row's flag_id, or 0 when that
			// field is missing.
			if(row == null) {
				return;
			}
			int flagId = row.GetData("flag_id",0);
			Q("#virtual_stock_flag").SetValue(flagId,true);
		}

		[Click("#btn_lock_strategy")]
		void OnClickStockLimit() {
			// The dialog's result triggers no follow-up action.
			if(DoModal<VirtualWarehouseLockStrategyWindow, object>(null, new object()) == IDOK) {
			}
		}
	}
}
