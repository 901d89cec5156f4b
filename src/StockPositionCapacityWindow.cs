/*
 * Edits goods capacities per position size in a list bound to a paged database query. The size
 * selector sets sizeId and sizeName, which newly added rows copy, and it triggers a search. Saving
 * collects rows marked "changed" into new entries (size, spec, min, max) and changed entries (rec
 * id, spec, min, max) for one batch call. Deletion sends the record ids of saved rows.
 */
using LorreZo.Model;

using System;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control {
	/// <summary>
	/// 设置货位型号容量
	/// </summary>
	[Window(
	View = "stock/move/stock_position_capacity.html",
	Title = "货位型号容量",
	Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
	Width = 1024,
	Height = 768)]
	class StockPositionCapacityWindow : BaseWindow<object> {
		#region 窗口控制
		/// <summary>
		/// Cached from the size selector and stamped onto each row added afterwards.
		/// </summary>
		int sizeId;
		string sizeName;

		public StockPositionCapacityWindow() {
		}

		protected override void OnLoad() {
			// Runs the size handler on the size_id element, so the fields are set and the first
			// search happens on load.
			OnPositionSizeChange(this.QP("size_id"));
		}

		protected override void OnUnload() {
		}
		#endregion

		#region 手动控制
		[SelectChanged("[qp=size_id]")]
		void OnPositionSizeChange(Element e) {
			sizeId = e.IntegerValue;
			sizeName = e.Q("caption").Text;
			OnSearch();
		}

		[Click("#btn_search")]
		void OnSearch() {
			Element list = Q("#goods_capacity_list");
			Dictionary<string, object> q = this.ToQueryParam(".flat_bar", "[qp]");
			list.DbPageBind("wms.PositionCapacity.query", q);
		}

		/// 批量删除
		[Click("#btn_delete_capacity")]
		void OnDeleteCapacity() {
			Element list = Q("#goods_capacity_list");
			List<Element> select = list.FindAll("tr:checked");

			if (select.Count == 0) {
				Alert("请选择要删除的行", false, "星云ERP旗舰版");
				return;
			}

			if (!Confirm("确认删除选中的货位容量设置吗?", "星云ERP旗舰版")) {
				return;
			}

			List<int> goodsIds = new List<int>();
			foreach (Element el in select) {
				int recId = el.RecId();
				// A rec id of 0 marks an unsaved row, which is removed locally only.
				if (recId == 0) {
					el.Destroy(true, true);
					continue;
				}

				goodsIds.Add(recId);
			}

			// When every selected row is unsaved, no database call is made; otherwise rows are
			// destroyed only after the batch delete returns.
			if (goodsIds.Count > 0) {
				DB.Call("wms.PositionCapacity.batchDelete", goodsIds);
				select.ForEach(el => el.Destroy(true, true));
			}
		}

		/// <summary>
		/// 选择商品
		/// </summary>
		[MouseClick("[field=spec_no]")]
		void OnSelectGoods(Element e, MouseArguments evt) {
			if (!evt.IsOnIcon) {
				return;
			}

			// This picker allows a single selection; its result, param.SpecInfo, fills the clicked
			// row and marks it changed.
			GoodsSpecSelectParams param = new GoodsSpecSelectParams();
			if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) != IDOK) {
				return;
			}

			Element tr = e.SelectParent("tr");
			tr.SetData("spec_id", param.SpecInfo.SpecId).SetAttr("changed", String.Empty);
			tr.Field("spec_no").Text = param.SpecInfo.SpecNO;
			tr.Field("goods_no").Text = param.SpecInfo.GoodsNO;
			tr.Field("goods_name").Text = param.SpecInfo.GoodsName;
			tr.Field("spec_name").Text = param.SpecInfo.SpecName;
			tr.Field("spec_code").Text = param.SpecInfo.SpecCode;
			tr.Field("barcode").Text = param.SpecInfo.Barcode;
		}

		[Click("#btn_add_capacity")]
		void OnAddGoodCapacity() {
			Element list = Q("#goods_capacity_list");
			Element tr = list.RowTemplate();
			// A new row takes the currently selected size and is inserted at index 1.
			tr.SetData("size_id", sizeId);
			tr.Field("size_name").Text = sizeName;
			tr.SetAttr("changed", string.Empty);
			list.Insert(tr, 1);
		}

		/// <summary>
		/// 保存
		/// </summary>
		[Click("#btn_save")]
		void OnClickSave() {
			List<object> newPositionList = new List<object>();
			List<object> chgPositionList = new List<object>();
			Q("#goods_capacity_list").ForEach(tr => {
				int recId = tr.RecId();
				int specId = tr.GetData("spec_id", 0);
				// Both values are assigned inside the try block; because the catch block always
				// throws, they are definitely assigned below.
				decimal minCapacity, maxCapacity;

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
				// Here the maximum may equal the minimum: min 10 with max 10 passes, while max 9
				// fails.
				if (maxCapacity < minCapacity) {
					throw new AlertException("“最大容量”不能小于“上架提示值”");
				}

				if (recId > 0) {
					// 保存修改数据
					chgPositionList.Add(new object[]{
						recId, specId, minCapacity, maxCapacity,
					});
				}
				else {
					// 保存新增数据
					int sizeId = tr.GetData("size_id", 0);
					newPositionList.Add(new object[]{
						sizeId, specId, minCapacity, maxCapacity,
					});
				}
			}, "tr[changed]");


			if (newPositionList.Count == 0 && chgPositionList.Count == 0) {
				Alert("没有修改数据", false, "星云ERP旗舰版");
				return;
			}

			DB.Call("wms.PositionCapacity.batchUpdate", newPositionList, chgPositionList);
			Q("#goods_capacity_list").DbRefresh();

			Alert("保存成功", false, "星云ERP旗舰版");
		}

		// 快捷导入货位货品容量
		[Click("[import_code=position_capacity] button")]
		void OnImportData() {
			// If the import returns false, the list is not refreshed.
			bool ok = Q("[import_code=position_capacity]").DirectImport("wms.PositionCapacity.importCapacity");
			if (!ok) {
				return;
			}

			Q("#goods_capacity_list").DbRefresh();
		}
		#endregion
	}
}
