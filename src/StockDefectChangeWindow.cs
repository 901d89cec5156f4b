/*
 * Builds and edits a stock conversion order for one warehouse: rows picked in #stock_goods_list
 * (or imported) are copied into #select_goods_list. Each row keeps num and num2 linked through
 * unit_ratio and is painted red when num exceeds avaliable_num, while #defect_change_count holds a
 * running total. Rows with sn_type 1 take their quantity from scanned or imported serial numbers.
 * Those serials are grouped per row key in specSnList, and the same list is sent with the header
 * and row fields when OrderSave creates or updates the order. Warehouse and type changes clear the
 * rows and rerun OnSearch, and save, submit and import reload or reset the window afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
	/// <summary>
	/// The window's int argument is the order id to open; 0 opens an empty window for a new order.
	/// </summary>
	[Window(View="stock/stock_defect/stock_defect_change.html", Title="正残转换开单", Width=1200, Height=640, Style= Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
	class StockDefectChangeWindow : BaseWindow<int>
	{
		/// <summary>
		/// Stays 0 until an order exists; it is set from args, from the id returned by create, or
		/// from the rec_id of a goods import, and OrderSave uses it to choose between create and
		/// update.
		/// </summary>
		private int changeId;
		/// <summary>
		/// Last accepted warehouse: restored into the select when the user cancels a warehouse
		/// change, and passed to the position picker and the serial import.
		/// </summary>
		private int warehouseId;
		/// <summary>
		/// Non-modal error list opened after an import; OnUnload closes it, so a later save also
		/// closes it.
		/// </summary>
		private ErrorListWindow errorWin;
		/// <summary>
		/// Serial cache grouped by SpecSn (spec, defect, batch, expire date, from position). Every
		/// lookup goes through SpecSn.Equals, and the whole list is passed to create or update on
		/// save.
		/// </summary>
		private List<SpecSn> specSnList = new List<SpecSn>();
		/// <summary>
		/// UID of the last row field that lost focus, or of the position field set by the picker;
		/// OnApply copies that field's value to other rows.
		/// </summary>
		private uint lastChangeUid = 0;
		/// <summary>
		/// spec_id/defect pairs appended by handleErrorList; updateShowList removes entries for
		/// deleted rows and clears it on clear-all.
		/// </summary>
		private List<Dictionary<string, object>> noShowList = new List<Dictionary<string, object>>();
		/// <summary>
		/// When this and allowOutSameGoods are both true, rows match on spec, batch, expiry, defect
		/// and from position, so one spec can appear in several rows; otherwise spec and defect
		/// alone identify a row.
		/// </summary>
		protected bool allowInSameGoods;
		protected bool allowOutSameGoods;
		/// <summary>
		/// Last accepted #type value, restored when the user cancels a type change; it is also
		/// added to the search parameters.
		/// </summary>
		protected int type ;

		// 残次商品列表中选中的商品规格
		private int specId;
		/// <summary>
		/// Paired with specId: both are what handleErrorList records into noShowList, and OnReset
		/// sets both to 0.
		/// </summary>
		private int defect;

		/// <summary>
		/// Reads config, then either binds an existing order (args != 0) or prepares an empty one,
		/// and finally attaches the search view and recomputes the total.
		/// </summary>
		protected override void OnLoad()
		{
			// The warehouse comes from the LDB key that OnWarehouseChange writes, so a new order
			// starts on the last chosen warehouse.
			warehouseId = LDB.Cfg.Get("stock_defect_change_warehouse_id", 0);
			allowInSameGoods = DB.Cfg.Get("stockin_same_goods", false);
			allowOutSameGoods = DB.Cfg.Get("stockout_same_goods", false);
			type = Q("#type").IntegerValue;
			// Opening an existing order: the warehouse select is disabled because rows and serials
			// belong to the stored warehouse.
			if (args != 0)
			{//单据详情
				changeId = args;
				Row order = DB.Row("wms.stockdefect.DefectChange.getDefectChange", changeId);
				Q("#basic_info").Bind(order, "defect_change_id", "wms.stockdefect.DefectChange.getDefectChange");
				Q("#select_goods_list").DbBind("wms.stockdefect.DefectChange.getDefectChangeDetail", changeId);
				Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);

				int status = order["status"].ToInteger();
				// Only status 20 keeps the order editable; any other status disables the header,
				// buttons and rows and swaps the .edit_show / .edit_not_show blocks.
				if (status != 20)
				{
					SetTitle("查看转换单");
					ForEach(delegate(Element e)
					{
						e.SetState(ElementState.STATE_DISABLED, 0, true);
					}, "#basic_info,#btn_save,#btn_submit,#btn_reset,#select_goods_list > *");
					ForEach(delegate(Element e)
					{
						e.SetStyleAttr("display", "none", true);
					}, ".edit_show");
					ForEach(delegate(Element e)
					{
						e.SetStyleAttr("display", "block", true);
					}, ".edit_not_show,.div_not_show");
				}
				else
				{
					//单据编辑
					SetTitle("编辑转换单");
					ForEach(delegate(Element e)
					{
						e.SetStyleAttr("display", "none", true);
					}, ".edit_not_show");
					// 单位是无时禁用单位选择
					foreach (Element tr in Q("#select_goods_list").Rows())
					{
						// A unit name of "无" disables the unit select and forces ratio 1.00, so
						// num2 stays equal to num.
						string unitName = tr.Field("unit_name").StringValue;
						if (unitName == "无")
						{
							tr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0, true);
							tr.Field("unit_ratio").SetValue("1.00", true);
						}
					}
				}
				// Rebuilds the serial cache from the stored order before the availability check
				// paints rows over their limit.
				initSpecSnList(changeId);
				CheckStockAvalableByImport();
				// 转换数量
				Q("#defect_change_count").SetValue(Q("#edt_goods_count").Value,true);
				// 编辑模式下隐藏重置按钮
				Q("#btn_reset").SetStyleAttr("display", "none", true);
				WindowExtension.Maximize(this);

				// Re-read after binding, because the bound order overwrote the config warehouse
				// and the default type.
				warehouseId = Q("#warehouse_id").IntegerValue;
				type = Q("#type").IntegerValue;
			}
			else
			{
				// New order: preselect the remembered warehouse and attach the detail binding so
				// template rows get the same column properties.
				Q("#warehouse_id").SetValue(warehouseId);
				// 新建行视图 绑定属性
				Q("#select_goods_list").Xcall("attach", "wms.stockdefect.DefectChange.getDefectChangeDetail");
			}
			// 查询条件视图 绑定查询属性
			Q("#stock_goods_list").Xcall("attach", "wms.stockdefect.DefectChange.queryByDetail");
			// #btn_add starts disabled; OnClickStockGoodsList enables it once a stock row is
			// checked.
			Q("body").RemoveAttr("detail");
			Q("#btn_add").SetAttr("btn_add_not_show");
			// Sums num over all rows; for a new order this gives 0.
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
            // When same goods are allowed both in and out, the copy-available button is hidden.
            if (allowInSameGoods && allowOutSameGoods)
            {
                Q("#btn_copy_avaliable").SetStyleAttr("display", "none", true);
            }
        }

		/// <summary>
		/// Closes the import error window with result 1; OrderSave also calls this after a
		/// successful save.
		/// </summary>
		protected override void OnUnload()
		{
			if (errorWin != null)
			{
				errorWin.EndDialog(1);
			}
		}

		// 初始化序列号列表
		public void initSpecSnList(int changeId)
		{
			// Cleared first so reopening an order does not double the serials. Rows with an equal
			// SpecSn share one entry, and a serial already in that entry is skipped. Example: rows
			// (A, sn1), (A, sn2), (A, sn1) give one SpecSn A with sn1 and sn2.
			specSnList.Clear();
			List<object> snList = (List<object>)DB.Call("wms.stockdefect.DefectChange.getDefectSnList", changeId);
			foreach (OrderedDictionary<string, object> res in snList)
			{
				int specId = res["spec_id"].ToInteger();
				string specNo = res["spec_no"].ToString();
				bool defect = res["defect"].ToBool();
				int batchId = res["batch_id"].ToInteger();
				string expireDate = res["expire_date"].ToString();
				int positionId = res["from_position_id"].ToInteger();
				string sn = res["sn"].ToString();
				SpecSn specSn = new SpecSn() { specId = specId, defect = defect, batchId = batchId, expireDate = expireDate, positionId = positionId };
				GoodsSpec spec = new GoodsSpec() { specNo = specNo, sn = sn };

				if (specSnList.Contains(specSn))
				{
					specSn = specSnList.Where(o => o.Equals(specSn)).First();
					if (specSn.snList.Contains(spec))
					{
						continue;
					}
				}
				else
				{
					specSnList.Add(specSn);
				}

				specSn.snList.Add(spec);
			}

			// Strong-serial rows (sn_type 1) have num disabled, because their quantity moves only
			// by scanning, importing or deleting serials.
			ForEach(delegate(Element element)
			{
				int snType = element.GetData("sn_type", 0);
				if (snType == 1)
				{
					//强序列号
					element.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
				}
			}, "#select_goods_list>tr:not(.header)");
		}

		//选择仓库
		[SelectChanged("#warehouse_id")]
		void OnWarehouseChange()
		{
			// The list keeps a header row, so more than one child means goods rows exist and must
			// be dropped first.
			Element list = Q("#select_goods_list");
			if (list.ChildrenCount > 1)
			{
				if (Confirm("更改仓库之后, 需要重新选择转换的货品, 是否继续?"))
				{
					list.ListViewClear();
				}
				else
				{
					// The user declined: put back the previous warehouse (the field is not updated
					// yet) and leave the rows untouched.
					Q("#warehouse_id").SetValue(warehouseId);
					return;
				}
			}
			//更改仓库之后,重新加载残次品库存货品列表
			warehouseId = Q("#warehouse_id").IntegerValue;
			// Reloads the stock list for the new warehouse; the value is then stored in LDB for
			// the next new order.
			OnSearch();
			//保留warehouse_id
			int warehouse_id = Q("#warehouse_id").IntegerValue;
			LDB.Cfg["stock_defect_change_warehouse_id"] = warehouse_id;
			//重新设置转换数量
			UpdateDefectChangeCount("", "reset");
		}

		[SelectChanged("#type")]
		void OnTypeChange()
		{
			// Same guard as the warehouse change: changing the type drops existing rows only after
			// confirmation.
			Element list = Q("#select_goods_list");
			if (list.ChildrenCount > 1)
			{
				if (Confirm("更改转换类型之后, 需要重新选择转换的货品, 是否继续?"))
				{
					list.ListViewClear();
				}
				else
				{
					// Declined: restore the last accepted type from the field.
					Q("#type").SetValue(type);
					return;
				}
			}
			//更改转换类型之后,重新加载残次品库存货品列表
			type = Q("#type").IntegerValue;
			OnSearch();
			//重新设置转换数量
			UpdateDefectChangeCount("", "reset");
		}

		/// <summary>
		/// Query parameters come from the [qp] inputs in .flat_bar plus the current type; the
		/// warehouse value is passed as a separate argument to the paged bind.
		/// </summary>
		[Click("#btn_search")]
		void OnSearch()
		{
			//获得查询条件
			Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
			queryParam.Add("type", type);
			object selectParam = Q("#warehouse_id").Value;
			// A null warehouse stops the search with an alert before any binding.
			if (selectParam == null)
			{
				Alert("请选择仓库");
				return;
			}

			Q("#stock_goods_list").DbPageBind("wms.stockdefect.DefectChange.queryByDetail", queryParam, selectParam);
            // The rebind drops the checked state, so the add button is disabled again.
            Q("#btn_add").SetAttr("btn_add_not_show");
		}

		/// <summary>
		/// Only fields inside goods rows are tracked, so Apply always copies a value from a row
		/// column.
		/// </summary>
		[LostFocus("#select_goods_list > tr  [field]")]
		void OnLostFocus(Element el)
		{
			lastChangeUid = el.UID;
		}

		/// <summary>
		/// Copies the last edited field to every goods row.
		/// </summary>
		[Click("#btn_apply_all")]
		void OnApplyToAll()
		{
			string selector = "#select_goods_list>tr:not(.header)";
			OnApply(selector);
		}

		/// <summary>
		/// Copies the last edited field to the checked rows only; as the comment below notes, a
		/// mouse click does not move lastChangeUid.
		/// </summary>
		[MouseClick("#btn_apply_selected")]
		void OnApplySelected()
		{
			//MouseClick事件不会自动更新lastChangeUid
			string selector = "#select_goods_list>tr:checked:not(.header)";
			// Q returns null when no row is checked.
			if (Q(selector) == null)
			{
				Alert("请先选中行！");
				return;
			}
			OnApply(selector);
		}

		void OnApply(string selector)
		{
			// The element is looked up by UID at apply time; if that row was deleted the lookup
			// fails and nothing is copied.
			Element el = Element.ElementByUID(Hwnd(true), lastChangeUid);
			if (el == null)
			{
				return;
			}
			// The field attribute names the column to copy; an element without it ends the apply.
			string field = el.Attr("field");
			if (string.IsNullOrEmpty(field))
			{
				return;
			}
			object val = el.Value;
			ForEach(delegate(Element element)
			{
				// Every field except num is copied to strong-serial rows; num is skipped there so
				// scanned counts are not overwritten.
				int snType = element.GetData("sn_type", 0);
				//强序列号类型必须单个编辑数量
				if (snType != 1 || (snType == 1 && !field.Equals("num")))
				{
					element.Field(field).SetValue(val, true);
				}
			}, string.Format("{0}", selector));
			// The bin id in row data is what gets saved, and the bin number in row data is what the
			// save checks, so both are copied from the source row as well.
			if (field == "to_position_no")
			{
				ForEach(delegate(Element e)
				{
					// The id is read from the source row's data on every iteration, so all target
					// rows get the same to_position_id as the source row.
					e.SetData("to_position_id", el.SelectParent("tr").GetData("to_position_id",0), true);
					e.SetData("to_position_no", val, true);
				}, selector);
			}
			// For num or num2, the matching handler is rerun per row so the other quantity and the
			// availability color follow the copied value.
			NumChange proc =null;
			switch (field)
			{
				case "num":
					proc = OnNumChange;
					break;
				case "num2":
					proc = OnNum2Change;
					break;
			}
			if (proc != null)
			{
				ForEach(delegate(Element element)
				{
					proc(element);
					Element tr = element.SelectParent("tr");
					CheckStockAvalable(tr);
				}, selector);
			}
			// 批量修改后重新设置转换数量
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
		}

		/// <summary>
		/// Fires on every num edit: the availability check runs first, then num2 = num /
		/// unit_ratio, then the total. Example: num 12 with ratio 6 gives num2 2.
		/// </summary>
		[EditValueChanged("[field=num]")]
		void OnNumChange(Element numEdit)
		{
			//商品数量变化后,重新计算数量2,转换数量
			Element tr = numEdit.SelectParent("tr");
			CheckStockAvalable(tr);
			tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").Value.ToDecimal() / tr.Field("unit_ratio").Value.ToDecimal()), true);

			//重新计算转换数量
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
		}

		[EditValueChanged("[field=num2]")]
		void OnNum2Change(Element auxNumEdit)
		{
			//商品数量2变化后,重新计算数量,转换数量
			Element tr = auxNumEdit.SelectParent("tr");
			// Inverse of OnNumChange: num = num2 * unit_ratio (2 * 6 = 12), rounded by ToGoodsNum,
			// then the row is checked against available stock.
			tr.Field("num").SetValue(ModelUtils.ToGoodsNum(tr.Field("num2").Value.ToDecimal() * tr.Field("unit_ratio").Value.ToDecimal()), true);
			CheckStockAvalable(tr);

			//重新计算转换数量
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
		}

		/// <summary>
		/// 校验 转换数量是否大于可转数量
		/// </summary>
		/// <param name="tr"></param>
		/// <returns>true->正常(默认颜色) false->异常(红色)</returns>
		bool CheckStockAvalable(Element tr)
		{
			// A null row counts as valid. A row whose num exceeds avaliable_num gets a red
			// background and the overload_stock_num attribute; example: num 10, available 8 is
			// red, num 8 is white.
			if (tr == null)
			{
				return true;
			}
			decimal changeNum = tr.Field("num").Value.ToDecimal();//转换数量
			decimal availableNum = tr.Field("avaliable_num").Value.ToDecimal();
			if (changeNum > availableNum)
			{
				tr.SetStyleAttr("background", "red", true);
				tr.SetAttr("overload_stock_num");
				return false;
			}
			else
			{
				tr.SetStyleAttr("background", "white", true);
				return true;
			}
		}

		/// <summary>
		/// Checks every goods row; any row over its limit makes the result false, but all rows are
		/// still repainted.
		/// </summary>
		bool CheckStockAvalableByImport()
		{
			bool checkedSuc = true;
			List<Element> trs = A("#select_goods_list > tr:not(.header)");
			// A null row list (no goods rows) is treated as valid.
			if (trs == null)
			{
				return true;
			}
			trs.ForEach(tr =>
				{
					if (!CheckStockAvalable(tr))
					{
						checkedSuc = false;
					}
				}
			);
			return checkedSuc;
		}

		[MouseClick("#stock_goods_list")]
		void OnClickStockGoodsList()
		{
			// Enables the add button only when at least one stock row is checked.
			Element ck = Q("#stock_goods_list > tr:checked");
			if (ck != null)
			{
				Q("#btn_add").RemoveAttr("btn_add_not_show");
			}
		}

		[Command("#mnu_refresh")]
		void OnClickRefresh()
		{
			// Refreshing the stock list drops the checks, so the add button is disabled again.
			Q("#stock_goods_list").DbRefresh();
			//添加按钮 设为灰色不可点击
			Q("#btn_add").SetAttr("btn_add_not_show");
		}

		[Click("#btn_add")]
		[DblClickTR("#stock_goods_list")]
		[Command("#mnu_add")]
		void OnClickAdd()
		{
			// Adds every checked stock row; when nothing is checked, nothing changes.
			Element tr = Q("#stock_goods_list > tr:checked");
			if (tr == null)
			{
				return;
			}
			Element lastTr = null;
			ForEach(delegate(Element element)
			{
				// This return leaves only the current delegate call, so other checked rows are
				// still added.
				if (element.Field("stock_num").Value.ToDecimal() <= 0)
				{
					Alert("无库存，无法转换");
					return;
				}
				// Copies the listed stock columns into a dictionary that later fills the new row.
				Dictionary<string, object> dic = element.Fields(true, new string[]{
                    "spec_id","batch_id", "batch_no", "expire_date","brand_id", "spec_no", 
                    "goods_no","goods_name","short_name","goods_brand","defect","spec_code",
                    "spec_name","barcode",  "total_stock_num", "stock_num","avaliable_num","base_unit_id", "unit_id","unit_name",
                    "aux_unit_name","unit_ratio","from_position_no","from_position_id","sn_type"
                });

				int specId = element.GetData("spec_id", 0);
				int defect = element.GetData("defect", 0);
				int batchId = element.GetData("batch_id", 0);
				string expireDate = element.GetData("expire_date", string.Empty);
				decimal unitRatio = element.Field("unit_ratio").Value.ToDecimal();
				int positionId = element.GetData("from_position_id", 0);
				int snType = element.GetData("sn_type", 0);
				Element oldTr = null;
				// The row key depends on the same-goods settings, matching
				// AddGoodSpecInfoWithoutAlert.
				if (allowInSameGoods && allowOutSameGoods)
				{
					oldTr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-batch_id='{1}'][data-expire_date='{2}'][data-defect='{3}'][data-from_position_id='{4}']",
					specId, batchId, expireDate, defect, positionId));
				}
				else
				{
					oldTr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-defect='{1}']",
					specId, defect));
				}

				// A matching row exists: a non-strong row gets num + 1 with num2 recomputed, while
				// a strong row keeps its serial-driven num and is only rechecked.
				if (oldTr != null)
				{
					if (snType != 1)
					{
						Element numEdit = oldTr.Q("edit[field='num']");
						decimal qty = numEdit.DecimalValue + 1;
						numEdit.SetValue(qty, true);
						// 输入框2
						oldTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(numEdit.Value.ToDecimal() / oldTr.Field("unit_ratio").Value.ToDecimal()), true);
					}
					CheckStockAvalable(oldTr);
					lastTr = oldTr;
				}
				else
				{
					// A new row is cloned from the template. A non-strong row starts at num 1
					// (ratio 4 gives num2 0.25); a strong row starts at 0 with num disabled until
					// serials are scanned.
					Element newTr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"), true);
					if (snType != 1)
					{
						dic["num"] = 1;
						dic["num2"] = ModelUtils.ToGoodsTrimNum(1 / unitRatio.ToDecimal());
					}
					else
					{
						dic["num"] = 0;
						dic["num2"] = ModelUtils.ToGoodsTrimNum(0 / unitRatio.ToDecimal());
						newTr.Field("num").SetState(ElementState.STATE_DISABLED, 0, true);
					}

                    // 指定转入货位
                    dic["to_position_no"] = string.Empty;
					newTr.Bind(dic, string.Empty, "wms.stockdefect.DefectChange.queryByDetail");
					// 指定转入货位id
					newTr.SetData("to_position_id", 0, true);
					string unitName = newTr.Field("unit_name").StringValue;
					// Same "无" unit handling as in OnLoad: unit select disabled, ratio fixed at
					// 1.00.
					if (unitName == "无")
					{
						newTr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0, true);
						newTr.Field("unit_ratio").SetValue("1.00", true);
					}
					lastTr = newTr;
				}
			}, "#stock_goods_list > tr:checked");
			// The last added or increased row becomes the only checked row and is scrolled into
			// view.
			if (lastTr != null)
			{
				Q("#select_goods_list").UnselectAll();
				lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
			}

			//重新设置转换数量
			UpdateDefectChangeCount("#stock_goods_list > tr:checked", "part");
			// 清除序列号列表
			Q("#stockout_sn_list").ListViewClear();
		}

		/// <summary>
		/// Scans one serial into the checked strong-serial row. Checks run in order: warehouse,
		/// checked row, non-empty input, serial exists, same spec, same defect flag, status 20,
		/// stock scan, not already scanned.
		/// </summary>
		[Click("#btn_serial")]
		void OnScanSerial()
		{
			// 默认选择的仓库为出库仓库
			int warehouseFromId = Q("#warehouse_id").IntegerValue;
			if (warehouseFromId <= 0)
			{
				Alert("请选择出库仓库");
				return;
			}

			Element serialNoEdt = Q("#serial_number");
			Element candidateTr = Q("#select_goods_list > tr:checked");
			// 未选择货品
			if (candidateTr == null)
			{
				Alert("请选择对应货品");
				//设置焦点
				serialNoEdt.SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}

			string sn = serialNoEdt.StringValue.Trim();
			// 序列号编码为空
			if (sn == string.Empty)
			{
				Alert("序列号编码不能为空");
				//设置焦点
				serialNoEdt.SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}
			// The input is cleared before validation, so each failure leaves it empty for the next
			// scan.
			serialNoEdt.SetValue(string.Empty, true);

			int specId = candidateTr.GetData("spec_id", 0);
			string specNo = candidateTr.Field("spec_no").StringValue;
			int defect = candidateTr.GetData("defect", 0);
			int batchId = candidateTr.GetData("batch_id", 0);
			string expireDate = candidateTr.GetData("expire_date", string.Empty);
			int positionId = candidateTr.GetData("from_position_id", 0);
			int snType = candidateTr.GetData("sn_type", 0);
			// Only sn_type 1 rows accept serials; other rows get an alert and no change.
			if (snType == 1)
			{
				// 是强序列号才能扫描出库
				IDictionary<string, object> serial = (IDictionary<string, object>)DB.Call("wms.stockout.Base.getSN", sn);
				if (serial == null)
				{
					Alert("序列号不存在!");
					return;
				}
				int _specId = serial["spec_id"].ToInteger();
				if (_specId != specId)
				{
					Alert("序列号不属于该货品!");
					return;
				}
				int _defect = serial["defect"].ToInteger();
				if (defect != _defect)
				{
					Alert("序列号是否残次品与所选行是否残次品不对应!");
					return;
				}
				int status = serial["status"].ToInteger();
				if (status != 20)
				{
					Alert("序列号不是已入库状态");
					return;
				}

				StockGoodsBriefInfo foundStockGoodsInfo;
				try
				{
					// A DbException from the scan lookup is shown and stops the scan.
					foundStockGoodsInfo = StockGoodsFacade.stockoutScanNo(this, warehouseFromId, sn);
				}
				catch (DbException ex)
				{
					Alert(ex.ToString());
					return;
				}

				// A null result or SnId 0 is treated as serial not found.
				if (foundStockGoodsInfo == null || foundStockGoodsInfo.SnId == 0)
				{
					Alert("未找到满足条件的序列号");
					serialNoEdt.SetState(ElementState.STATE_FOCUS, 0, true);
					return;
				}

				SpecSn specSn = new SpecSn() { specId = specId, defect = defect.ToBool(), batchId = batchId, expireDate = expireDate, positionId = positionId };
				GoodsSpec spec = new GoodsSpec() { specNo = specNo, sn = sn };
				// All serials of every key are flattened, so the same serial is rejected even when
				// it was scanned into a different row.
				List<GoodsSpec> snList = new List<GoodsSpec>();

				foreach (SpecSn item in specSnList)
				{
					snList.AddRange(item.snList);
				}

				//查看改货品在序列号列表中是否已经扫描过
				if (snList.Contains(spec))
				{
					Alert("该序列号已扫描！");
					return;
				}

				// Reuses the existing SpecSn entry for this row key, or adds a new one, so all
				// serials of a row stay in one list.
				if (specSnList.Contains(specSn))
				{
					specSn = specSnList.Where(o => o.Equals(specSn)).First();
				}
				else
				{
					specSnList.Add(specSn);
				}

				specSn.snList.Add(spec);

				//重新设置扫描序列号数量
				UpdateDefectChangeCount("#select_goods_list > tr:checked", "addSn");
			}
			else
			{
				Alert("非强序列号货品");
				serialNoEdt.SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}

			// 添加扫描序列号列表显示数据
			Element scanSnTr = Q("#stockout_sn_list_template > tr").Clone().AppendTo(Q("#stockout_sn_list"), true);
			scanSnTr.Field("spec_no").SetValue(specNo, true);
			scanSnTr.Field("sn").SetValue(sn, true);
			scanSnTr.Field("status").SetValue("已入库", true);

			// 更新出库数量
			Element numEdit = candidateTr.Q("edit[field='num']");
			// num is raised by one per accepted serial and num2 recomputed; the total was already
			// raised by the "addSn" update above.
			decimal nextNum = numEdit.DecimalValue + 1;
			numEdit.SetValue(nextNum, true);

			// 输入框2
			candidateTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(numEdit.Value.ToDecimal() / candidateTr.Field("unit_ratio").Value.ToDecimal()), true);

			//设置焦点
			serialNoEdt.SetState(ElementState.STATE_FOCUS, 0, true);
		}

		/// <summary>
		/// 设置转入货位
		/// </summary>
		[Click(".btn_sel_pos")]
		protected void OnClickPositionSelect(Element e)
		{
			// The picked position goes into the row's data (id and number) and into the visible
			// field, and lastChangeUid points at that field so Apply can copy the position to
			// other rows.
			Element newTr = e.SelectParent("tr");
			PositionSelectParams param = new PositionSelectParams() { WarehouseId = warehouseId };
			if (DoModal<PositionSelectWindow, PositionSelectParams>(null, param) == IDOK)
			{
				newTr.SetData("to_position_id", param.PositionId, true);
				newTr.Field("to_position_no").SetValue(param.PositionNO, true);
				newTr.SetData("to_position_no", param.PositionNO, true);
				lastChangeUid = newTr.Field("to_position_no").UID;
			}
		}

		/// <summary>
		/// Unit options load only on focus or popup, keyed by the row's base_unit_id.
		/// </summary>
		[Htmlayout.GotFocus("#select_goods_list [delay_fill]")]
		[Htmlayout.UpdatePopupUI("#select_goods_list [delay_fill]")]
		void OnLoadAuxUnit(Element e)
		{
			Element tr = e.SelectParent("tr");
			int baseUnitId = tr.GetData("base_unit_id", 0);
			e.FillDelay(baseUnitId);
		}

		/// <summary>
		/// Error list button handler: the continue button records the current specId/defect in
		/// noShowList and closes with 1; any other button closes with 7.
		/// </summary>
		void handleErrorList(Window self, string btnId)
		{
			if (btnId.Equals("stock_defect_change_btn_continue"))
			{
				noShowList.Add(new Dictionary<string, object>() { { "spec_id", specId }, { "defect", defect } });
				self.EndDialog(1);
			}
			else
			{
				self.EndDialog(7);
			}
		}

		//复制可转量按钮
		[Click("#btn_copy_avaliable")]
		void OnClickCopyAvaliableStock()
		{
			foreach (Element tr in Q("#select_goods_list").Rows())
			{
				// Strong-serial rows keep num at the count of their scanned serials.
				if (tr.GetData("sn_type", 0) == 1)
				{
					continue;
				}
                // Fills num with the row's available quantity, then num2 and the color follow as
                // after a manual edit.
                tr.Field("num").SetValue(tr.Field("avaliable_num").Value);
				tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").Value.ToDecimal() / tr.Field("unit_ratio").Value.ToDecimal()), true);
				CheckStockAvalable(tr);
			}
			// One total update after all rows, instead of one per row.
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
		}
		
		[Click("#btn_delete")]
		[DblClickTR("#select_goods_list")]
		void OnClickDelete()
		{
			// Only checks that some row is checked; the loop below handles every checked row.
			Element tr = Q("#select_goods_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择对应货品");
				return;
			}
			foreach (Element checkedTr in A("#select_goods_list > tr:checked"))
			{
				// For a strong-serial row, its whole SpecSn group is dropped from the cache so its
				// serials are not saved with the order.
				int snType = checkedTr.GetData("sn_type", 0);
				if (snType == 1)
				{
					// 强序列号删除 删除这个强序列号类型所有的序列号
					int specId = checkedTr.GetData("spec_id", 0);
					int defect = checkedTr.GetData("defect", 0);
					int batchId = checkedTr.GetData("batch_id", 0);
					string expireDate = checkedTr.GetData("expire_date", string.Empty);
					int positionId = checkedTr.GetData("from_position_id", 0);
					SpecSn specSn = new SpecSn() { specId = specId, defect = defect.ToBool(), batchId = batchId, expireDate = expireDate, positionId = positionId };
					if (specSnList.Contains(specSn))
					{
						specSnList.Remove(specSn);
					}
					// 清除序列号列表
					Q("#stockout_sn_list").ListViewClear();
				}
			}
			// 重新设置扫描数量
			UpdateDefectChangeCount("#select_goods_list > tr:checked", "delete");
            // The total and noShowList are updated before the rows are destroyed, because both
            // read num and ids from the still-checked rows.
            updateShowList(1);
            Q("#select_goods_list").A(":root > tr:checked").ForEach(e => e.Destroy(false, false));
			// Renumbers the remaining rows after the deletion.
			Q("#select_goods_list").Update(true).Xcall("fix_seq");
		}

		[Click("#btn_sn_delete")]
		void OnClickDeleteSn()
		{
			// Removes one serial from the checked row: num and num2 drop by one, the total by one,
			// and the serial leaves the row's cache group.
			Element snTr = Q("#stockout_sn_list > tr:checked");
			if (snTr == null)
			{
				Alert("请选择对应序列号");
				return;
			}
			Element tr = Q("#select_goods_list > tr:checked");
			if (tr == null)
			{
				Alert("请选择对应货品");
				return;
			}
			// 强序列号删除序列号减少数量
			Element numEdit = tr.Q("edit[field='num']");
			// Example: num 3 becomes 2 and the "deleteSn" update lowers the total by 1; a row
			// already at 0 goes to -1 and the total is not lowered.
			decimal nextNum = numEdit.DecimalValue - 1;
			numEdit.SetValue(nextNum, true);
			// 输入2框y减少
			tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(numEdit.Value.ToDecimal() / tr.Field("unit_ratio").Value.ToDecimal()), true);

			// 更新数量
			UpdateDefectChangeCount("#select_goods_list > tr:checked", "deleteSn");


			// 判断序列号是否包含在该条记录里，如果包含删除
			int specId = tr.GetData("spec_id", 0);
			string specNo = tr.Field("spec_no").StringValue;
			int defect = tr.GetData("defect", 0);
			int batchId = tr.GetData("batch_id", 0);
			string expireDate = tr.GetData("expire_date", string.Empty);
			int positionId = tr.GetData("from_position_id", 0);
			string sn = snTr.Field("sn").StringValue;
			//组织数量
			SpecSn specSn = new SpecSn() { specId = specId, defect = defect.ToBool(), batchId = batchId, expireDate = expireDate, positionId = positionId };
			GoodsSpec spec = new GoodsSpec() { specNo = specNo, sn = sn };

			// The serial is removed only if the row's key has a cache group; GoodsSpec.Equals
			// decides which entry is removed.
			if (specSnList.Contains(specSn))
			{
				specSn = specSnList.Where(o => o.Equals(specSn)).First();
				specSn.snList.Remove(spec);
			}

			//重新加载强序列号数量
			OnClickGoodsList();
		}

		[Click("[import_code='defect_change_sn'] button")]
		protected void OnImportSn(Element btn)
		{
			// Imported rows are grouped by SpecSn with duplicate serials dropped, like
			// initSpecSnList but into a separate list. A null result (import cancelled or failed)
			// ends here.
			RowSet data = Q("[import_code=defect_change_sn]").importQuery("wms.stockdefect.DefectChange.importSn", warehouseId);
			if (data == null)
			{
				return;
			}
			// 所有返回的序列号 
			List<SpecSn> importSnList = new List<SpecSn>();

			foreach (Row res in data)
			{
				int specId = res["spec_id"].ToInteger();
				string specNo = res["spec_no"].ToString();
				bool defect = res["defect"].ToBool();
				int batchId = res["batch_id"].ToInteger();
				string expireDate = res["expire_date"].ToString();
				int positionId = res["from_position_id"].ToInteger();
				string sn = res["sn"].ToString();
				SpecSn specSn = new SpecSn() { specId = specId, defect = defect, batchId = batchId, expireDate = expireDate, positionId = positionId };
				GoodsSpec spec = new GoodsSpec() { specNo = specNo, sn = sn };

				if (importSnList.Contains(specSn))
				{
					specSn = importSnList.Where(o => o.Equals(specSn)).First();
					if (specSn.snList.Contains(spec))
					{
						continue;
					}
				}
				else
				{
					importSnList.Add(specSn);
				}

				specSn.snList.Add(spec);
			}
			// 导入成功的序列号 导入成功要将相应的序列号放入待出库序列号列表中
			List<SpecSn> successSnList = new List<SpecSn>();
			// Each strong-serial row takes the import group with an equal key. Serials already
			// cached are removed from that group, the rest are appended, and num grows by what
			// remains. Example: 3 imported, 1 already cached, so num grows by 2.
			ForEach(delegate(Element element)
			{
				int snType = element.GetData("sn_type", 0);
				if (snType == 1)
				{
					int specId = element.GetData("spec_id", 0);
					int defect = element.GetData("defect", 0);
					int batchId = element.GetData("batch_id", 0);
					string expireDate = element.GetData("expire_date", string.Empty);
					int positionId = element.GetData("from_position_id", 0);

					SpecSn specSn = new SpecSn() { specId = specId, defect = defect.ToBool(), batchId = batchId, expireDate = expireDate,positionId = positionId };
					SpecSn foundSn = importSnList.FirstOrDefault(o => o.Equals(specSn));
					if (foundSn != null)
					{
						if (specSnList.Contains(specSn))
						{
							specSn = specSnList.Where(o => o.Equals(specSn)).First();
							foundSn.snList.RemoveAll(item => specSn.snList.Contains(item));
							specSn.snList.AddRange(foundSn.snList);
						}
						else
						{
							// With no cached group, the imported group object itself is added to
							// the cache.
							specSnList.Add(foundSn);
						}

						// 改变输入框1
						int foundSnCount = foundSn.snList.Count;
						Element numEdit = element.Q("edit[field='num']");
						decimal qty = numEdit.DecimalValue + foundSnCount;
						numEdit.SetValue(qty, true);

						// 输入2
						element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(numEdit.Value.ToDecimal() / element.Field("unit_ratio").Value.ToDecimal()), true);

						successSnList.Add(foundSn);
					}
				}
			}, "#select_goods_list>tr:not(.header)");

			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
			// Import groups whose key matched no strong-serial row are the failures; their serials
			// are listed in the error window.
			List<SpecSn> failSn = importSnList.Except(successSnList).ToList();
			List<Dictionary<string, object>> errorList = new List<Dictionary<string, object>>();

			foreach (SpecSn sn in failSn)
			{
				foreach (GoodsSpec sp in sn.snList)
				{
					Dictionary<string, object> dic = new Dictionary<string, object>();
					dic.Add("sn", sp.sn);
					errorList.Add(dic);
				}
			}

			if (errorList.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams()
				{
					Title = "sn导入失败列表",
					Head = new TupleList() { { "sn", "序列号" } },
					Rows = errorList
				});
			}
			// Redraws the serial panel for the checked row with the newly imported serials.
			OnClickGoodsList();
		}

		[ClickTR("#select_goods_list")]
		void OnClickGoodsList()
		{
			// Refills the serial panel for the checked row. The panel is cleared for any checked
			// row, but only sn_type 1 rows with a cache group get lines back.
			Element tr = Q("#select_goods_list > tr:checked");
			if (tr == null)
			{
				return;
			}
			// 清除序列号列表
			Q("#stockout_sn_list").ListViewClear();

			int snType = tr.GetData("sn_type", 0);
			if (snType != 1)
			{
				return;
			}
			int specId = tr.GetData("spec_id", 0);
			int defect = tr.GetData("defect", 0);
			int batchId = tr.GetData("batch_id", 0);
			string expireDate = tr.GetData("expire_date", string.Empty);
			int positionId = tr.GetData("from_position_id", 0);


			SpecSn specSn = new SpecSn() { specId = specId, defect = defect.ToBool(), batchId = batchId, expireDate = expireDate, positionId = positionId };
			if (specSnList.Contains(specSn))
			{
				specSn = specSnList.Where(o => o.Equals(specSn)).First();
				List<GoodsSpec> goodsList = specSn.snList;
				foreach (GoodsSpec goodsSpec in goodsList)
				{
					// 添加扫描序列号列表显示数据
					Element scanSnTr = Q("#stockout_sn_list_template > tr").Clone().AppendTo(Q("#stockout_sn_list"), true);
					scanSnTr.Field("spec_no").SetValue(goodsSpec.specNo, true);
					scanSnTr.Field("sn").SetValue(goodsSpec.sn, true);
					scanSnTr.Field("status").SetValue("已入库", true);
				}
			}
		}


		[Click("#btn_clear")]
		void OnClickClear()
		{
			// Clears all rows, the serial cache and noShowList, and resets the total to 0, but
			// only after confirmation.
			if (Confirm("确定要清空转换货品列表吗？"))
			{
				// 清空残次商品
				updateShowList(2);
				Q("#select_goods_list").ListViewClear();
				specSnList.Clear();

				//重新设置转换数量
				UpdateDefectChangeCount("", "reset");
			}
		}

		/// <summary>
		/// flag 1 removes, for each checked row, the first noShowList entry with the same spec_id
		/// and defect; flag 2 clears the list. Any other flag does nothing.
		/// </summary>
		private void updateShowList(int flag)
		{
			int specId;
			int defect;
			string selectedHead = "#select_goods_list>tr:checked:not(.header)";

			switch (flag)
			{
				case 1:
					//删除选中的商品规格缺货日志
					ForEach(delegate(Element element)
					{
						specId = element.GetData("spec_id", 0);
						defect = element.GetData("defect", 0);

						int removeIndex;
						for (removeIndex = 0; removeIndex < noShowList.Count; removeIndex++)
						{
							Dictionary<string, object> existSpec = noShowList[removeIndex];
							// The stored values are boxed ints, so Equals compares values: both
							// spec_id and defect must match.
							if (existSpec["spec_id"].Equals(specId) && existSpec["defect"].Equals(defect))
							{
								break;
							}
						}
						if (removeIndex < noShowList.Count)
						{
							noShowList.RemoveAt(removeIndex);
						}
					}, selectedHead);
					break;
				case 2:
					//清空所有缺货列表
					noShowList.Clear();
					break;
			}
		}

		/**
		 * 订单保存
		 * 保存成功返回 true
		 * 保存失败返回 false
		 */
		private bool OrderSave(bool isSubmit)
		{
			// Read from the select, not the field; 0 stops the save. Validate then runs the page's
			// own input rules.
			int warehouseId = Q("#warehouse_id").IntegerValue;
			if (warehouseId == 0)
			{
				Alert("请选择仓库");
				return false;
			}
			if (!Validate())
			{
				return false;
			}

			//封装主单信息
			Dictionary<string, object> basicInfo = Q("#basic_info").Fields(false, "type", "warehouse_id", "remark");
			//封装商品信息表
			Element moduleDetails = Q("#select_goods_list");
			// details is what create or update stores. errorDetails holds the columns for the
			// checks below, whose error rows show goods_name.
			List<Dictionary<string, object>> details = moduleDetails.Fields("tr:not(.header)", "rec_id", "spec_id", "defect", "stock_num", "num", "num2", "base_unit_id", "unit_id", "unit_ratio",
				"batch_id", "expire_date", "remark", "to_position_id", "from_position_id","sn_type");
			List<Dictionary<string, object>> errorDetails = moduleDetails.Fields("tr:not(.header)", "rec_id", "avaliable_num", "goods_name", "num", "to_position_no", "total_stock_num", "stock_num", "sn_type");

			//检查数据是否合法
			List<Row> errList = new List<Row>();
			foreach (Dictionary<string, object> dic in errorDetails)
			{
				string error = string.Empty;
				// Each row gets at most one error: total stock below num first, otherwise an empty
				// target position.
				if (dic["total_stock_num"].ToInteger() < dic["num"].ToInteger())
				{
					error = "转换量大于总库存量";
				}
				else if (dic["to_position_no"].Equals(string.Empty))
				{
					error = "未选择入库货位";
				}
				if (error != string.Empty)
				{
					string[] keys = { "goods_name", "error" };
					string[] values = { dic["goods_name"].ToString(), error };
					Row temp = new Row(keys, values);
					errList.Add(temp);
				}
			}
			if (errList.Count > 0)
			{
				// The error dialog's only button ends it with 7, so with this handler any listed
				// error makes the save return false.
				int result = this.DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams()
				{
					Title = "列表",
					Buttons = new TupleList() { { "stock_defect_change_btn_break", "返回" } },
					Click = new Action<Window, string>((self, btn) =>
					{
						self.EndDialog(7);
					}),
					Head = new TupleList() { { "goods_name", "货品名称" }, { "error", "错误原因" } },
					Rows = errList
				});
				if (result != 1)
				{
					//点击返回
					return false;
				}
			}

			//保存订单
			try
			{
				// A new order goes to create with the submit flag as 1 or 0 and returns the new
				// id; an existing one goes to update with rec_id in the header and the flag as a
				// bool.
				if (changeId == 0)
				{
					object res = DB.Call("wms.stockdefect.DefectChange.create", basicInfo, details, specSnList, isSubmit ? 1 : 0, string.Empty);
					changeId = (int)res;
				}
				else
				{
					basicInfo["rec_id"] = changeId;
					DB.Call("wms.stockdefect.DefectChange.update", basicInfo, details, specSnList, isSubmit);
				}

				// Closes any open import error window after a successful call.
				this.OnUnload();
			}
			catch (DbException ex)
			{
				// Database errors are shown and the save reports failure, so callers keep the
				// window as it is.
				ShowException(ex);
				return false;
			}
			return true;
		}

		//重置
		[Click("#btn_reset")]
		void OnReset()
		{
			//编辑属性恢复初始值
			ForEach(delegate(Element e)
			{
				// SetState(0, DISABLED) clears the disabled state, undoing the read-only view and
				// the locked warehouse select.
				e.SetState(0, ElementState.STATE_DISABLED, true);
			}, "body>div:not(#basic_info)");

			ForEach(delegate(Element e)
			{
				e.SetState(0, ElementState.STATE_DISABLED, true);
			}, "#basic_info > div:not(.tool)");

			ForEach(delegate(Element e)
			{
				e.SetState(0, ElementState.STATE_DISABLED, true);
			}, "div.tool >div:not(.tool),btn:not(#btn_reset)");

			ForEach(delegate(Element e)
				{
					e.SetState(0, ElementState.STATE_DISABLED, true);
				}, "#warehouse_id");

			//转换货品列表清空
			Q("#select_goods_list").ListViewClear();
			//单据属性恢复
			changeId = 0;

			// 重置转换数量
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "reset");
			noShowList.Clear();
			specId = 0;
			defect = 0;
			// 重置情况cache
			specSnList.Clear();
		}

		[Click("[import_code='stock_defect_change_goods'] button")]
		void OnImportGoods(Element btn)
		{
			// Snapshots the current rows before the import, because the import rebinds the list
			// from the server; CalculateImportNum then adds the snapshot rows back.
			int warehouseId = Q("#warehouse_id").IntegerValue;
			if (warehouseId == 0)
			{
				Alert("请选择仓库");
				return;
			}
			if (!Validate())
			{
				return;
			}

			//提取主单信息
			Dictionary<string, object> basicInfo = Q("#basic_info").Fields(false, "type", "warehouse_id", "remark");
			//提取已经选择的转换货品列表1
			List<Dictionary<string, object>> oldSpecMapList = new List<Dictionary<string, object>>();
			ForEach(delegate(Element element)
			{
				Dictionary<string, object> temp = new Dictionary<string, object>();
				temp.Add("spec_id", element.GetData("spec_id", 0));
				temp.Add("batch_id", element.GetData("batch_id", 0));
				temp.Add("brand_id", element.GetData("brand_id", 0));
				temp.Add("base_unit_id", element.GetData("base_unit_id", 0));
				// 转入货位
				temp.Add("to_position_id", element.GetData("to_position_id", 0));
				
				// 转出货位
				temp.Add("from_position_id", element.GetData("from_position_id", 0));
				temp.Add("spec_no", element.Field("spec_no").StringValue);
				temp.Add("goods_no", element.Field("goods_no").StringValue);
				temp.Add("goods_name", element.Field("goods_name").StringValue);
				temp.Add("short_name", element.Field("short_name").StringValue);
				temp.Add("goods_brand", element.Field("goods_brand").StringValue);
				temp.Add("spec_code", element.Field("spec_code").StringValue);
				temp.Add("spec_name", element.Field("spec_name").StringValue);
				temp.Add("from_position_no", element.Field("from_position_no").StringValue);
				temp.Add("to_position_no", element.Field("to_position_no").StringValue);
				temp.Add("barcode", element.Field("barcode").StringValue);
				// bool转Int
				temp.Add("defect", element.Field("defect").StringValue.Equals("是") ? 1 : 0);
				temp.Add("expire_date", element.Field("expire_date").StringValue);
				temp.Add("batch_no", element.Field("batch_no").StringValue);
				temp.Add("avaliable_num", ModelUtils.ToGoodsNum(element.Field("avaliable_num").DecimalValue));
				// The row's num is stored as stock_num, so re-adding the snapshot restores this
				// quantity or adds it to a matching imported row.
				temp.Add("stock_num", ModelUtils.ToGoodsNum(element.Field("num").DecimalValue));
				temp.Add("unit_name", element.Field("unit_name").StringValue);
				temp.Add("unit_ratio", element.Field("unit_ratio").DecimalValue);
				temp.Add("unit_id", element.Field("unit_id").IntegerValue);
				temp.Add("remark", element.Field("remark").StringValue);
				
				// 加入原有转换货品列表
				oldSpecMapList.Add(temp);
			}, "#select_goods_list > tr:not(.header)");
			RowSet data = Q("[import_code=stock_defect_change_goods]").importQuery("wms.stockdefect.DefectChange.importDefectChangeGoods", basicInfo);
			if (data == null)
			{
				return;
			}
			//收集本次导入的错误信息
			List<Dictionary<string, object>> errorSpecList = new List<Dictionary<string, object>>();
			// Only rows with a non-empty error_message are failures; they are listed by spec_no
			// once the import finishes.
			foreach (Row res in data)
			{
				string errorMessage = res["error_message"].ToString();
				if (string.IsNullOrEmpty(errorMessage))
				{
					continue;
				}
				Dictionary<string, object> dic = new Dictionary<string, object>();
				dic.Add("spec_id", res.GetValue("spec_id", 0).ToInteger());
				dic.Add("spec_no", res.GetValue("spec_no", string.Empty).ToString());
				dic.Add("error", errorMessage);
				errorSpecList.Add(dic);
			}
			// The import returns the order id in rec_id; 0 clears the rows and the serial cache
			// before the list is rebound.
			changeId = data.CurrentRow.GetValue("rec_id",0).ToInteger();
			if (changeId == 0)
			{
				specSnList.Clear();
				Q("#select_goods_list").ListViewClear();
			}
			Q("#select_goods_list").DbBind("wms.stockdefect.DefectChange.getDefectChangeDetail",changeId);
			
			ForEach(delegate(Element e)
			{
				e.SetState(ElementState.STATE_DISABLED, 0 ,true);
			},"#warehouse_id");
			CalculateImportNum("#select_goods_list tr:not(.header)", oldSpecMapList);

			//重新设置转换数量
			UpdateDefectChangeCount(
				"#select_goods_list > tr:not(.header)", "all");
			// Repaints rows whose merged quantity now exceeds the available quantity.
			CheckStockAvalableByImport();
			if (errorSpecList.Count > 0)
			{
				errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
					Title = "导入失败货品",
					Head = new TupleList(){
						{ "spec_no", "商家编码" },
						{ "error", "错误原因"}
					},
					Rows = errorSpecList
				});
			}
			else
			{
				Alert("导入完成");
			}
		}

		/// <summary>
		/// Re-adds the snapshot rows through AddGoodSpecInfoWithoutAlert; an empty snapshot does
		/// nothing.
		/// </summary>
		private void CalculateImportNum(string selector, List<Dictionary<string, object>> oldOrderModelList)
		{
			if (oldOrderModelList == null || oldOrderModelList.Count == 0)
			{
				return;
			}
			// extraOpe runs after AddGoodSpecInfoWithoutAlert sets both position ids to 0, so new
			// rows keep the snapshot's to and from positions.
			Action<Element, Dictionary<string, object>> extraOpe = (newTr, specInfo) =>
			{
				newTr.SetData("to_position_id", specInfo["to_position_id"], true);
				newTr.SetData("from_position_id", specInfo["from_position_id"], true);
			};
			AddGoodSpecInfoWithoutAlert(oldOrderModelList, extraOpe);
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			// After a successful save the order is reloaded by its id. A window opened with an
			// order id then closes with 1.
			if (OrderSave(false))
			{
				//重新设置转换数量
				UpdateDefectChangeCount("", "reset");
				Alert("保存成功");
				LoadStockDefectChangeOrder(changeId);
			}
			else
			{
				return;
			}
			if (args != 0)
			{//列表页打开的窗口 关闭之后刷新
				EndDialog(1);
			}
		}

		[Click("#btn_submit")]
		void OnClickSubmit(Element e)
		{
			// After a submit the window is reset for a new order instead of reloading, and an
			// opened window closes with 1.
			if (!OrderSave(true))
			{
				return;
			}
			//重新设置转换数量
			UpdateDefectChangeCount("", "reset");
			Alert("提交成功");
			OnReset();
			if (args != 0)
			{//列表页打开的窗口 关闭之后刷新
				EndDialog(1);
			}
		}


		/// <summary>
		/// 重新加载正残转换单
		/// </summary>
		/// <param name="changeId"></param>
		protected void LoadStockDefectChangeOrder(int changeId)
		{
			// Rebinds header and rows for the id and locks the warehouse, since the saved rows
			// belong to it.
			Q("#basic_info").DbBind("wms.stockdefect.DefectChange.getDefectChange",changeId);
			Q("#select_goods_list").DbBind("wms.stockdefect.DefectChange.getDefectChangeDetail",changeId);
			ForEach(delegate(Element e)
			{
				e.SetState(ElementState.STATE_DISABLED,0,true);
			},"#warehouse_id");
		}

		/// <summary>
		/// 计算转换数量
		/// </summary>
		/// <param name="selector"></param>
		private void UpdateDefectChangeCount(string selector, string type)
		{
			// The parameter type shadows the field of the same name here. Modes: "reset" sets 0;
			// "all" sums num over the selector (3 + 2.5 = 5.5); "part" adds 1 per non-strong row
			// with stock; "delete" subtracts those rows' num; "addSn" and "deleteSn" move the
			// total by 1 per strong row whose num is not negative.
			switch (type)
			{
				case "reset":
					Q("#defect_change_count").SetValue(0, true);
					break;
				case "all":
					decimal total = 0;
					ForEach(
						delegate(Element element)
						{
							decimal subTotal = element.Q("[field=num]").DecimalValue;
							total += subTotal;
						}, selector
					);
					Q("#defect_change_count").SetValue(total, true);
					break;
				case "part":
					// Mirrors OnClickAdd: each non-strong row with stock adds one unit, whether it
					// was new or merged.
					total = Q("#defect_change_count").DecimalValue;
					ForEach(
						delegate(Element element)
						{
							// 强序列号必须删除强序列号才能更新显示
							if (element.Field("stock_num").DecimalValue <= 0)
							{
								return;
							}
							int snType = element.GetData("sn_type", 0);
							if (snType != 1)
							{
								// 非强序列号持续累计
								total += 1;
							}
						}, selector
					);
					Q("#defect_change_count").SetValue(total, true);
					break;
				case "delete":
					// 删除更新数量 遍历所有删除的记录进行数量删除
					total = Q("#defect_change_count").DecimalValue;
					decimal delCount = 0;
					ForEach(
						delegate(Element element)
						{
							decimal subTotal = element.Q("[field=num]").DecimalValue;
							delCount += subTotal;
						}, selector
					);
					Q("#defect_change_count").SetValue(total - delCount, true);
					break;
				case "addSn":
					total = Q("#defect_change_count").DecimalValue;
					ForEach(
						delegate(Element element)
						{
							// 存在强序列号这样的情况的时候依赖输入框1来重新统计
							if (element.Field("num").DecimalValue < 0)
							{
								return;
							}
							int snType = element.GetData("sn_type", 0);
							if (snType == 1)
							{
								// 强序列号才另外改变 累计序列号数量
								total += 1;
							}
						}, selector
					);
					Q("#defect_change_count").SetValue(total, true);
					break;
				case "deleteSn":
					total = Q("#defect_change_count").DecimalValue;
					ForEach(
						delegate(Element element)
						{
							// 强序列号待数量大于0删除会扣除对应的数量，数量0删除不会扣除数量
							if (element.Field("num").DecimalValue < 0)
							{
								return;
							}
							int snType = element.GetData("sn_type", 0);
							if (snType == 1)
							{
								// 强序列号删除序列号关闭对应个数数量
								total -= 1;
							}
						}, selector
					);
					Q("#defect_change_count").SetValue(total, true);
					break;
				default:
					break;
			}
		}

		[SelectChanged("[field=unit_id]")]
		void OnUnitSelectChanged(Element e)
		{
			Element tr = e.SelectParent("tr");
			// The unit id is kept in row data too; unit 0 uses ratio 1, any other unit uses
			// base_ratio from the unit lookup.
			int unitId = e.IntegerValue;
			tr.SetData("unit_id", unitId);
			Element unitRatio = tr.Field("unit_ratio");
			if (unitId == 0)
			{
				unitRatio.SetValue(1, true);
				// 切换回无单位的话也需要校验库存
				tr.SetStyleAttr("color", "black");
			}
			else
			{
				Row row = DB.Row("setting.MeasureUnit.getAux", unitId);
				unitRatio.SetValue(row["base_ratio"]);
			}
			decimal qty = tr.Field("num").DecimalValue;
			// With num 0 the ratio is updated but num2, the color and the total are left as they
			// are.
			if (qty == 0)
			{
				return;
			}
			Element auxNumField = tr.Field("num2");
			// Example: num 24 with base_ratio 12 gives num2 2. The color here compares num with
			// stock_num, not avaliable_num.
			auxNumField.SetValue(ModelUtils.ToGoodsNum(qty / unitRatio.DecimalValue));
			decimal maxStockNum = tr.Field("stock_num").DecimalValue;
			// 改变完单位之后重新计算当前转换数量与可用库存对比， 大于设置背景 小于清空背景
			if (qty > maxStockNum)
			{
				tr.SetStyleAttr("background", "red", true);
			}
			else
			{
				tr.SetStyleAttr("background", "white", true);
			}
			//计算转换数量
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
		}

		/// <summary>
		///  保存选中货品
		/// </summary>
		private void AddGoodSpecInfoWithoutAlert(List<Dictionary<string, object>> specArr, Action<Element, Dictionary<string, object>> extraOpe = null)
		{
			// Adds or merges each spec like OnClickAdd, but with the spec's stock_num as the
			// quantity instead of 1.
			Element lastTr = null;
			foreach (Dictionary<string, object> spec in specArr)
			{
				// A spec with no quantity is skipped; the specs after it are still added.
				if (spec["stock_num"].ToDecimal(0) <= 0)
				{
					Alert("无库存，无法转换");
					continue;
				}
				// fillData is the same dictionary as spec, so the num, num2 and defect written
				// below also change the caller's entries.
				Dictionary<string, object> fillData = spec;
				int specId = spec["spec_id"].ToInteger();
				int defect = spec["defect"].ToInteger();
				int batchId = spec["batch_id"].ToInteger();
				string expireDate = spec.GetValue("expire_date", string.Empty).ToString();
				// unit_ratio defaults to "1" when missing, so num2 then equals num.
				string unitRatio = spec.GetValue("unit_ratio", "1").ToString();
				int positionId = spec.GetValue("from_position_id", 0).ToInteger();
				Element oldTr = null;

				if (allowInSameGoods && allowOutSameGoods)
				{
					// 设置允许同规格添加
					oldTr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-batch_id='{1}'][data-expire_date='{2}'][data-defect='{3}'][data-from_position_id = '{4}']",
					specId, batchId, expireDate, defect, positionId));
				}
				else
				{
					// 默认不允许相同规格出现在同一单子
					oldTr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-defect='{1}']",
					specId, defect));
				}

				if (oldTr != null)
				{
					Element numEdit = oldTr.Q("edit[field='num']");
					// Merging adds the spec's quantity: a row at 5 merged with stock_num 3 becomes
					// 8, and num2 and the color are recomputed.
					decimal qty = numEdit.DecimalValue + spec["stock_num"].ToDecimal(0);
					numEdit.SetValue(qty, true);
					// 输入框2
					oldTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(numEdit.Value.ToDecimal() / oldTr.Field("unit_ratio").Value.ToDecimal()), true);
					CheckStockAvalable(oldTr);
					lastTr = oldTr;
				}
				else
				{
					Element newTr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"), true);
					fillData["num"] = spec["stock_num"];
					fillData["num2"] = ModelUtils.ToGoodsTrimNum(Convert.ToDecimal(spec["stock_num"]) / unitRatio.ToDecimal());
					// Position ids start at 0; extraOpe, when given, runs after these and can set
					// them again.
					newTr.SetData("to_position_id", 0, true);
					newTr.SetData("from_position_id", 0, true);
					newTr.SetData("base_unit_id", spec["base_unit_id"], true);
					newTr.SetData("batch_id", spec["batch_id"], true);
					newTr.SetData("batch_no", spec["batch_no"], true);
					newTr.SetData("brand_id", spec["brand_id"], true);
					newTr.SetData("defect", spec["defect"], true);
					newTr.SetData("expire_date", Convert.ToString(spec["expire_date"]), true);
					newTr.SetData("spec_id", spec["spec_id"], true);
					newTr.SetData("unit_id", spec["unit_id"], true);
					if (extraOpe != null)
					{
						extraOpe(newTr, spec);
					}
					// 正残转换单据列表中默认显示相应的残次品状态
					fillData["defect"] = (int)spec["defect"] != 0 ? "是" : "否";
					newTr.Bind(fillData);
					lastTr = newTr;
					CheckStockAvalable(newTr);
				}
			}

			// The last added or merged row becomes the only checked row, and the total is
			// recomputed from all rows.
			if (lastTr != null)
			{
				Q("#select_goods_list").UnselectAll();
				lastTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
			}
			//重新计算数量
			UpdateDefectChangeCount("#select_goods_list > tr:not(.header)", "all");
		}


		/// <summary>
		///  设置转入货位 批量操作
		/// </summary>
		[Command("#mnu_batch_select_position")]
		protected void OnClickPositionSelect()
		{
			// Gives every checked row the same target position id and number; lastChangeUid is not
			// changed here.
			PositionSelectParams param = new PositionSelectParams() { WarehouseId = warehouseId };
			if (DoModal<PositionSelectWindow, PositionSelectParams>(null, param) == IDOK)
			{
				ForEach(
					delegate(Element element)
					{
						element.SetData("to_position_id", param.PositionId, true);
						element.Field("to_position_no").SetValue(param.PositionNO, true);
						element.SetData("to_position_no", param.PositionNO, true);
					}, "#select_goods_list>tr:checked:not(.header)"
				);
			}

		}

		/// <summary>
		/// Shared signature of OnNumChange and OnNum2Change, so OnApply can pick either one per
		/// copied field.
		/// </summary>
		delegate void NumChange(Element el);
	}
}
