/*
 * Edits per-warehouse, per-zone warning capacities for goods specs, shown in a list bound to a
 * paged database query. Loading reads the warehouse selector, rebinds the zone selector to that
 * warehouse's zones and picks a zone from a stored config value before searching. Added or edited
 * rows carry a "changed" attribute. Saving gathers those rows into new and changed lists and sends
 * them in one call. Deletion sends the record ids of saved rows. The warehouseId and zoneId fields
 * are shared by saving, deleting and importing.
 */
using LorreZo.Model;

using System;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control {
	/// <summary>
	/// 设置货区警戒容量
	/// </summary>
	[Window(
	View = "stock/move/stock_default_zone.html",
	Title = "货区警戒容量",
	Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
	Width = 1024,
	Height = 768)]
	class StockDefaultZoneWindow : BaseWindow<int> {
		#region 窗口控制
		/// <summary>
		/// The current warehouse. It is written back into the selector when the user keeps unsaved
		/// edits, and it is sent with delete, save and import calls.
		/// </summary>
		int warehouseId;
		/// <summary>
		/// The current zone. GetRowTemplate, OnWarehouseChange and OnZoneChange overwrite it, and
		/// saving requires each new row's zone_id to match it.
		/// </summary>
		int zoneId;

		public StockDefaultZoneWindow() {
		}

		protected override void OnLoad() {
			Element wh_e = this.Q("[qp=warehouse_id]");
			// This is set before OnWarehouseChange runs, so that handler has a value to restore if
			// the user refuses to discard edits.
			warehouseId = wh_e.IntegerValue;
			OnWarehouseChange(wh_e);
		}

		protected override void OnUnload() {
		}
		#endregion

		#region 手动控制
		[Click("#btn_delete_zone")]
		void OnDeleteZone() {
			OnDeleteZone(true);
		}
		/// <summary>
		/// Passing false skips both the empty-selection alert and the confirmation prompt; every
		/// shown caller passes true.
		/// </summary>
		void OnDeleteZone(bool isConfirm){
			Element list = Q("#goods_zone_list");
			List<Element> select = list.FindAll("tr:checked");

			if(isConfirm)
			{
				if (select.Count == 0) {
					Alert("请选择要删除的行", false, "星云ERP旗舰版");
					return;
				}

				if (!Confirm("确认删除选中的货区警戒容量设置吗?", "星云ERP旗舰版")) {
					return;
				}
			}
			List<int> goodsIds = new List<int>();
			foreach (Element el in select) {
				int recId = el.RecId();
				// A rec id of 0 marks a row added here and never saved, so it is only removed from
				// the view.
				if (recId == 0) {
					el.Destroy(true, true);
					continue;
				}

				goodsIds.Add(recId);
			}
			select = null;

			if (goodsIds.Count > 0) {
				// A single call deletes all collected ids for the current warehouse. The rows are
				// looked up by rec_id and destroyed only after the call returns.
				DB.Call("wms.PositionCapacity.deleteDefaultZone", warehouseId, goodsIds);
				foreach(int gid in goodsIds) {
					list.Q(String.Format("[rec_id={0}]", gid)).Destroy(true, true);
				}
			}
		}

		[Click("#btn_save")]
		void OnClickSave() {
			List<object> newGoodsList = new List<object>();
			List<object> chgGoodsList = new List<object>();
			// Only rows with the "changed" attribute are visited. A failed check throws
			// AlertException out of the callback, so the DB call below is not reached.
			Q("#goods_zone_list").ForEach(tr => {
				int recId = tr.RecId();
				int specId = tr.GetData("spec_id", 0);
				decimal minCapacity = 0, maxCapacity = 0;

				try {
					minCapacity = tr.Field("min_capacity").DecimalValue;
					maxCapacity = tr.Field("max_capacity").DecimalValue;
				}
				catch (FormatException) {
					tr.SetState(ElementState.STATE_CHECKED, 0);
					throw new AlertException("数值格式错误");
				}
				if (maxCapacity <= 0) {
					throw new AlertException("“最大容量”不能为0");
				}
				// The maximum must be strictly greater than the minimum. The template defaults of
				// -1 and 100 pass, but min 5 with max 5 fails.
				if (maxCapacity <= minCapacity) {
					throw new AlertException("“最大容量”必须大于“上架提示值”");
				}
				bool defect = tr.Field("defect").BoolValue;

				if (specId == 0) {
					throw new AlertException("未设置货品信息");
				}

				if (recId > 0) {
					// 保存修改数据
					chgGoodsList.Add(new object[]{
						recId, specId, defect, minCapacity, maxCapacity,
					});
				}
				else {
					// 保存新增数据
					int zoneId = tr.GetData("zone_id", 0);
					if (this.zoneId != zoneId) {
						Alert("修改前后的货区不一致", false, "星云ERP旗舰版");
						// This return leaves only the lambda. The mismatched row is left out, and
						// the other rows are still collected and saved.
						return;
					}
					
					newGoodsList.Add(new object[]{
						specId, defect, minCapacity, maxCapacity,
					});
				}
			}, "tr[changed]");

			if (newGoodsList.Count == 0 && chgGoodsList.Count == 0) {
				Alert("没有修改数据", false, "星云ERP旗舰版");
				return;
			}

			// Both lists are sent together with the current warehouseId and zoneId.
			DB.Call("wms.PositionCapacity.updateDefaultZone", warehouseId, zoneId, newGoodsList, chgGoodsList, false);
			Q("#goods_zone_list").DbRefresh();

			// "zone_id" + 2 + warehouseId concatenates left to right, so warehouse 7 stores under
			// the key "zone_id27".
			LDB.Cfg["zone_id" + 2 + warehouseId] = zoneId;
			Alert("保存成功", false, "星云ERP旗舰版");
		}

		/// <summary>
		/// 选择商品
		/// </summary>
		[MouseClick("[field=spec_no]")]
		void OnSelectGoods(Element e, MouseArguments evt) {
			// Only a click on the field's icon opens the picker.
			if (!evt.IsOnIcon) {
				return;
			}

			GoodsSpecSelectParams param = new GoodsSpecSelectParams { Multiple = true };
			if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) != IDOK) {
				return;
			}
			IList<object> specList = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", param.SpecIds);

			// Each spec returned by the lookup gets a fresh row that is marked changed and stamped
			// with the current zone.
			foreach (Row new_row in specList) {
				var newEl = GetRowTemplate();
				var specId = new_row["spec_id"];

				newEl.SetData("spec_id", specId).SetAttr("changed", String.Empty);
				newEl.Field("spec_no").Text = new_row["spec_no"].ToString();
				newEl.Field("goods_no").Text = new_row["goods_no"].ToString();
				newEl.Field("goods_name").Text = new_row["goods_name"].ToString();
				newEl.Field("short_name").Text = new_row["short_name"].ToString();
				newEl.Field("spec_name").Text = new_row["spec_name"].ToString();
				newEl.Field("spec_code").Text = new_row["spec_code"].ToString();
				newEl.Field("barcode").Text = new_row["barcode"].ToString();
			}
			
			// After adding rows, any rows still checked are passed to the confirmed delete
			// routine.
			if (Q("#goods_zone_list").Exists("tr:checked")) {
				OnDeleteZone(true);
			}
		}

		[Click("#btn_add")]
		void OnAddPosition() {
			GetRowTemplate();
		}

		/// <summary>
		/// This clones the list's row template, inserts the clone at index 1 and returns it. As a
		/// side effect it refreshes zoneId from the zone selector. When the row has capacity
		/// fields, it defaults them to -1 and 100.
		/// </summary>
		Element GetRowTemplate()
		{
			var rowTemplate = Q("#goods_zone_list").RowTemplate();
			Element list = Q("#goods_zone_list");
			zoneId = Q("[qp=zone_id]").IntegerValue;
			string sizeName = Q("[qp=zone_id] > caption").GetText();
			var tr = rowTemplate.Clone();
			tr.SetData("zone_id", zoneId);
			tr.Field("zone_id").Text = sizeName;
			tr.SetAttr("changed", string.Empty);
			list.Insert(tr, 1);
			if(tr.Field("min_capacity")!=null)
			{
				tr.Field("min_capacity").SetValue("-1");
				tr.Field("max_capacity").SetValue("100");
			}
			// Only the template is disposed; the inserted clone remains in the list.
			rowTemplate.Dispose();
			return tr;
		}

		/// <summary>
		/// Returns false when unsaved edits exist and the user keeps them. Otherwise it clears the
		/// list so the next bind starts empty.
		/// </summary>
		bool CheckChangable() {
			Element edit_list = Q("#goods_zone_list");
			if (edit_list.Exists("tr[changed]")) {
				if (!Confirm("货区警戒容量设置有修改,如果要放弃保存请点击“是”", "星云ERP旗舰版")) {
					return false;
				}
				edit_list.ListViewClear();
			}

			return true;
		}

		/// <summary>
		/// 切换仓库
		/// </summary>
		/// <param name="e"></param>
		[SelectChanged("[qp=warehouse_id]")]
		void OnWarehouseChange(Element e) {
			if (!CheckChangable()) {
				e.Value = warehouseId;
				return;
			}

			warehouseId = e.IntegerValue;
			Element zone_e = Q("[qp=zone_id]");
			zone_e.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, 2);
			// The stored zone defaults to 0; warehouse 7 reads the key
			// "default_position_zone_id_2_7".
			zone_e.SetValue(LDB.Cfg.Get("default_position_zone_id_" + 2 + "_" + warehouseId, 0), true);
			zoneId = Q("[qp=zone_id]").IntegerValue;
			// 设置仓库后，自动搜索
			if (zoneId == 0) {
				return;
			}
			
			OnSearch();
		}

		/// <summary>
		/// 切换货区
		/// </summary>
		/// <param name="e"></param>
		[SelectChanged("[qp=zone_id]")]
		void OnZoneChange(Element e) {
			if (!CheckChangable()) {
				e.Value = zoneId;
				return;
			}

			zoneId = e.IntegerValue;
			OnSearch();
		}

		[Click("#btn_search")]
		void OnSearch() {
			Element list = Q("#goods_zone_list");
			// When called from the change handlers, CheckChangable has already cleared the list,
			// so this second prompt does not appear.
			if (list.Exists("tr[changed]") && !Confirm("货区警戒容量设置有修改,如果要放弃保存请点击“是”", "星云ERP旗舰版")) {
				return;
			}

			// Query parameters come from the [qp] elements inside .flat_bar.
			Dictionary<string, object> q = this.ToQueryParam(".flat_bar", "[qp]");
			list.DbPageBind("wms.PositionCapacity.queryPickDefaultZone", q);
		}

		// 快捷导入货区货品容量
		[Click("[import_code=default_zone] button")]
		void OnImportData() {
			// The answer to this prompt is passed on as the overwrite flag. A result of 1 shows
			// the completion message, and the list is refreshed whatever the result.
			bool isConfirm = Confirm("如果货品在指定货区已存在货区警戒容量，是否直接覆盖", "星云ERP旗舰版");
			// 仓库、是否覆盖
			int processState = (int)Q("[import_code=default_zone]").Import(warehouseId, isConfirm);
			if (processState == 1) {
				Alert("导入完成", false, "星云ERP旗舰版");
			}

			Q("#goods_zone_list").DbRefresh();
		}
		#endregion
	}
}
