/*
 * Shows goods specs flagged as abnormal for a warehouse and lets the user assign and save a
 * default position and capacities for each. The query mode in type picks which of two queries
 * fills the goods list, and the chosen mode is stored in config for later loads. Selecting a goods
 * row loads its orders. Choosing a position opens a modal and writes the result into the row.
 * Saving validates every checked row before one database call.
 */
namespace LorreZo.Control {
	using Htmlayout;
	using System;
	using System.Collections.Generic;
	using LorreZo.Model;
	using CommonUtil;
	[Window(View = "stock/stock_sales/stock_spec_abnormal.html", Title = "未设置默认货位", Style = Style.WS_THICKFRAME, Width = 700, Height = 350)]
	internal class StockSpecAbnormalWindow : BaseWindow<Dictionary<string, object>> {
		[Bind("#abnormal_goods_list")]
		Element goodsList;
		[Bind("#abnormal_order_list")]
		Element orderList;

		int type;
		/// <summary>
		/// Passed as ZoneType to the position picker; nothing in this window changes it.
		/// </summary>
		int zoneType = 2;

		protected override void OnLoad() {
			this.orderList.Xcall("attach", "wms.StockSpecAbnormal.getOrderList");
			// With caller arguments, mode 0 is forced and the args dictionary is used directly as
			// the query parameters, bypassing the filter bar.
			if (this.args != null) {
				/* 查带入参数的场合默认查未设置货位 */
				this.type = 0;
				this.Q("#btn_query_type").SetText(this.Q($"#opt_query_mode>option[mode={this.type}]").GetText());
				this.Q("[qp=warehouse_id]").SetValue(this.args["warehouse_id"].ToInteger());
				this.goodsList.DbPageBind("wms.StockSpecAbnormal.query", args);
			} else {
				/* 正常查询的场合按配置查对应查询类型 */
				this.type = LDB.Cfg.Get("stock_spec_abnormal_query_type_config", 0);
				this.Q("#btn_query_type").SetText(this.Q($"#opt_query_mode>option[mode={this.type}]").GetText());
				this.OnWarehouseChange(this.Q("[qp=warehouse_id]"));
			}
		}

		protected override void OnUnload() {
		}

		[SelectChanged("#warehouse_list")]
		void OnWarehouseChange(Element e) {
			this.OnClickSearch();
		}

		[Click("#btn_search")]
		void OnClickSearch() {
			var param = this.ToQueryParam(".flat_bar", "[qp]");
			// Mode 0 runs query, and any other mode runs queryAll, both with the same filter
			// parameters.
			if (type == 0) {
				this.goodsList.DbPageBind("wms.StockSpecAbnormal.query", param);
			} else {
				this.goodsList.DbPageBind("wms.StockSpecAbnormal.queryAll", param);
			}
		}

		[MouseClick("#opt_query_mode>option")]
		void OnClickQueryMode(Element e) {
			this.type = e.AttrInt("mode");
			// Saving the mode here makes the next load without arguments reopen in the same mode.
			LDB.Cfg["stock_spec_abnormal_query_type_config"] = this.type;
			this.Q("#btn_query_type").SetText(e.GetText());
			this.OnClickSearch();
		}

		[ClickTR("#abnormal_goods_list")]
		void OnSelectTr() {
			var tr = this.goodsList.Q(":root>tr:checked");
			if (tr == null) {
				return;
			}
			int specId = tr.RecId();
			// Rows with a record id of zero or less are ignored and leave the order list
			// unchanged.
			if (specId <= 0) {
				return;
			}
			this.orderList.DbPageBind("wms.StockSpecAbnormal.getOrderList", specId);
		}

		[Click("#btn_delete_related")]
		void OnClickDeleteRelated() {
			int warehouseId = this.Q("#warehouse_list").IntegerValue;
			if (warehouseId <= 0) {
				Alert("请选择仓库");
				return;
			}
			if (!Confirm("删除已经设置货位货品，是否继续?")) {
				return;
			}
			DB.Call("wms.StockSpecAbnormal.batchDeleteRelated", warehouseId);
			this.goodsList.DbRefresh();
		}

		[MouseClick("[field=position_no]")]
		void OnSelectPosition(Element e) {
			var tr = e.SelectParent("tr");
			if (tr == null) {
				return;
			}
			int warehouseId = this.Q("#warehouse_list").IntegerValue;
			if (warehouseId <= 0) {
				Alert("请选择仓库");
				return;
			}
			var args = new PositionSelectParams() {
				WarehouseId = warehouseId,
				ZoneType = this.zoneType
			};
			// Only a return of 1 applies the choice, with PositionId and PositionNO read back from
			// args. The row's position_id data is what the save step later checks.
			int rt = this.DoModal<PositionSelectWindow, PositionSelectParams>(null, args);
			if (rt == 1) {
				tr.SetData("position_id", args.PositionId);
				tr.Field("position_no").SetValue(args.PositionNO);
				//【选择货位】之后展示该货位和该商品最小最大容量值 都可以覆盖写
				var positionCapacity = DB.Row("wms.PositionCapacity.getCapacityByPositionAndSpec", args.PositionId, tr.GetData("spec_id", 0));
				if (positionCapacity != null) {
					tr.Field("min_capacity").SetText(positionCapacity.GetValue("min_capacity", 0).ToString());
					tr.Field("max_capacity").SetText(positionCapacity.GetValue("max_capacity", 0).ToString());
				}
			}
		}

		[Click("#btn_set_default_position")]
		void OnSetDefaultPosition() {
			int warehouseId = this.Q("#warehouse_list").IntegerValue;
			if (warehouseId <= 0) {
				Alert("请选择仓库");
				return;
			}
			var newPositionList = new List<Object>();

			// The first bad checked row throws AlertException and aborts the whole save, so
			// nothing is sent. For example, min 5 and max 5 fails, while min 5 and max 10 passes.
			this.Q("#abnormal_goods_list")
				.ForEach((tr) => {
					int specId = tr.GetData("spec_id", 0);
					decimal minCapacity = 0;
					decimal maxCapacity = 0;
					try {
						minCapacity = tr.Field("min_capacity").DecimalValue;
					} catch (FormatException) {
						tr.SetState(ElementState.STATE_CHECKED, 0, true);
						throw new AlertException("数值格式错误");
					}
					try {
						maxCapacity = tr.Field("max_capacity").DecimalValue;
					} catch (FormatException) {
						tr.SetState(ElementState.STATE_CHECKED, 0, true);
						throw new AlertException("数值格式错误");
					}
					// Checked before the min comparison, so max 0 gets the zero message even when
					// min is also 0.
					if (maxCapacity <= 0) {
						throw new AlertException("“最大容量”不能为0");
					}
					if (maxCapacity <= minCapacity) {
						throw new AlertException("“最大容量”必须大于“上架提示值”");
					}
					var defect = tr.GetData("defect", 0).ToBool();
					int positionId = tr.GetData("position_id", 0);
					if (positionId == 0) {
						throw new AlertException("请选择货位");
					}
					// Element order is position, spec, defect flag, min, max.
					newPositionList.Add(new object[] { positionId, specId, defect, minCapacity, maxCapacity });
				}, "tr:not(.header):checked");

			// Nothing is sent when no rows are checked.
			if (newPositionList.Count == 0) {
				Alert("请选择设置默认货位的货品");
				return;
			}
			DB.Call("wms.StockSpecAbnormal.setDefaultPositin", warehouseId, newPositionList);
			Alert("设置成功");
		}
	}
}
