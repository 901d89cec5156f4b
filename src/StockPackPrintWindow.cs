/*
 * Collects goods rows and sends them to the server to create and print carton (pack) codes. Rows
 * can come from a spec picker, a barcode scan, a spreadsheet import, stock-in orders or purchase
 * orders. Each path queries the server for spec details, then either clones the row template or
 * updates the row already holding that spec. The selected warehouse and zone are kept in fields,
 * scope every query, and are refreshed by the warehouse and zone change handlers. Printing first
 * obtains pack numbers from the server, then OnPrint passes a data provider to PrintHelper. A mode
 * flag limits input to stock-in detail rows until the list is cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_pack/stock_pack_print.html", Title = "箱码打印", Width = 1024, Height = 768, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
	public class StockPackPrintWindow : LorreZo.Control.BaseWindow<object>
	{
		/// <summary>
		/// Opened in OnLoadLocationInfo and closed in OnUnload; ShowErrMsg plays its "s" or "f"
		/// sound.
		/// </summary>
		WaveOut audio;
		/// <summary>
		/// Persisted under the config key stock_pack_print_open_voice, so the checkbox setting
		/// survives reopening the window.
		/// </summary>
		bool openVoicePrompt;//打开声音提示
		/// <summary>
		/// Taken from #warehouse_list on every warehouse change; 0 means no warehouse, and
		/// DefaultPosition then does nothing.
		/// </summary>
		int warehouseId = 0;
		/// <summary>
		/// Taken from #zone_list in OnZoneChange; 0 means no zone and also stops DefaultPosition.
		/// </summary>
		int zoneId;
		[Bind("#goods_list")]
		Element goodsList;
		[Bind("#goods_list_template > tr")]
		Element tmpTr;
		[Bind("#pack_list")]
		Element packList;
		/// <summary>
		/// UID of the num, goods_num or box_num cell edited most recently; OnApply copies that
		/// cell's value to other rows. Stays 0 until the first edit.
		/// </summary>
		uint lastChangeUid = 0;
		/// <summary>
		/// True once OnClickSelectOrderByOrder is confirmed: rows are keyed by stock-in detail
		/// rec_id, the other add controls are disabled, and printing sends the detail id. OnClear
		/// resets it.
		/// </summary>
		bool isUseStockinDetailAddGoods = false;

		protected override void OnLoad()
		{
			// Sound and voice settings load first, then the warehouse handler fills the zone list
			// and defaults positions, and only then are the two lists attached to their server
			// queries.
			OnLoadLocationInfo();
			OnSelecWarehouseChange(Q("#warehouse_list"));
			Q("#goods_list").Xcall("attach", "wms.GoodsPack.querySpec");
			Q("#pack_list").Xcall("attach", "wms.GoodsPack.getRecentList");
		}

		void OnLoadLocationInfo()
		{
			audio = ControlUtils.LoadStdWave(this, "sfn", false);
			openVoicePrompt = LDB.Cfg.Get("stock_pack_print_open_voice", false);
		}

		protected override void OnUnload()
		{
			if (audio != null)
			{
				audio.Close();
			}
		}

		[ButtonStateChanged("widget[type=checkbox]")]
		void OnSwitchChange(Element e)
		{
			switch (e.Attr("lp_key"))
			{
				case "stock_pack_print_open_voice":
					//打开声音提示
					openVoicePrompt = e.BoolValue;
					LDB.Cfg["stock_pack_print_open_voice"] = openVoicePrompt;
					break;
			}
		}

		/// <summary>
		/// Plays a sound on success and failure alike when voice is on, but only failures raise an
		/// alert, so ShowErrMsg(string.Empty, true) is just a success chime.
		/// </summary>
		void ShowErrMsg(string messge, bool succ)
		{
			//播放语音
			if (openVoicePrompt && audio != null)
			{
				audio.Play(succ ? "s" : "f");
			}
			//弹出提示
			if (!succ)
			{
				Alert(messge, false, "星澜仓储系统");
			}
		}

		[Click("#btn_add_spec")]
		void OnAddSpec()
		{
			GoodsSpecSelectParams param = new GoodsSpecSelectParams()
			{
				Multiple = true,
				WithNumber = true
			};
			// With Multiple and WithNumber set, the picker returns SpecIds and Numbers as parallel
			// lists; LoadGoodsSpecInfosBySpecId relies on matching indexes.
			if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param, null) ==
				IDOK)
			{
				LoadGoodsSpecInfosBySpecId(param.SpecIds, param.Numbers, 0, string.Empty, string.Empty);
			}
		}

		[Click("[import_code=print_pack] button")]
		void OnImportData(Element btn)
		{
			// Comparing the row count after import tells whether any row was added; rows that only
			// had their quantities updated leave the count unchanged.
			int rowCountBefore = goodsList.ChildrenCount;
			LorreZo.Model.RowSet rows = Q("[import_code=print_pack]").importQuery("wms.GoodsPack.queryImport");
			if (rows == null)
			{
				return;
			}
			IList<StockPackPrintModel> packPrintList = new List<StockPackPrintModel>();
			foreach (Row r in rows)
			{
				StockPackPrintModel model = new StockPackPrintModel();
				model.specId = r["specId"].ToInteger();
				model.goodsNum = r["goodsNum"].ToInteger();
				model.boxNo = r["boxNo"].ToInteger();
				model.num = r["num"].ToInteger();
				model.boxNum = r["boxNum"].ToInteger();
				model.boxName = r["boxName"].ToString();
				// Derives the box count only when the import gave none, rounding up: goodsNum 25
				// and num 10 give 2 with remainder 5, so boxNum becomes 3.
				if (model.boxNum == 0 && model.goodsNum > 0 && model.num>0)
				{
					model.boxNum = model.goodsNum / model.num;
					if (model.goodsNum % model.num > 0)
					{
						model.boxNum++;
					}
				}
				packPrintList.Add(model);
			}
			LoadGoodsSpecInfos(packPrintList);
			if (rowCountBefore == goodsList.ChildrenCount)
			{
				Alert("导入完成，没有新增的条码", false, "星澜仓储系统");
			}
			else
			{
				Alert("导入完成", false, "星澜仓储系统");
			}
		}

		[Click("#btn_delete")]
		void OnDelete()
		{
			// Checks for at least one checked row before asking for confirmation.
			Element element = goodsList.Q("tr:checked");
			if (element == null)
			{
				ShowErrMsg("请选择要删除的行！", false);
				return;
			}
			if (Confirm("确认删除？", "删除记录"))
			{
				goodsList.A(":root > tr:checked").ForEach(e => e.Destroy(true,true));
				return;
			}
		}

		[Click("#btn_clear")]
		void OnClear()
		{
			// Treats one child or fewer as empty, because the list also contains the header row
			// that other selectors exclude with :not(.header).
			if (goodsList.ChildrenCount <= 1)
			{
				ShowErrMsg("当前待打印货品列表为空，不需要清空！", false);
				return;
			}
			if (!Confirm("确认清空货品？", "星澜仓储系统"))
			{
				return;
			}
			goodsList.ListViewClear();
			// Leaving stock-in detail mode reverses what OnClickSelectOrderByOrder did: SetState
			// with the disabled flag as the second argument clears it, and the purchase order
			// button is shown again.
			if (isUseStockinDetailAddGoods)
			{
				Q("#btn_barcode").SetState(default(ElementState), ElementState.STATE_DISABLED, true);
				Q("#edt_barcode").SetState(default(ElementState), ElementState.STATE_DISABLED, true);
				Q("#btn_add_spec").SetState(default(ElementState), ElementState.STATE_DISABLED, true);
				Q("[import_code=print_pack]").SetState(default(ElementState), ElementState.STATE_DISABLED, true);
				Q("#btn_select_order").SetState(default(ElementState), ElementState.STATE_DISABLED, true);
				Q("#btn_select_purchase_order").SetStyleAttr("display", "block", true);
				isUseStockinDetailAddGoods = false;
			}
		}

		[Click("#btn_apply_all")]
		void OnClickAppyall()
		{
			// Skips rows marked deleted as well as the header, so an apply-all touches every live
			// data row.
			string selector = "#goods_list>tr:not([deleted]):not(.header)";
			OnApply(selector);
		}

		//选择明细批量设置
		[MouseClick("#btn_apply_selected")]
		void OnApplySelected()
		{
			string selector = "#goods_list>tr:checked:not(.header)";
			if (Q(selector) == null)
			{
				ShowErrMsg("请先选中行！", false);
				return;
			}
			OnApply(selector);
		}

		void OnApply(string selector)
		{
			// Finds the last edited cell by UID and returns if it no longer exists. Its value is
			// then copied into the same field of every matching row. Example: set num to 12 in one
			// row, then Apply all sets num 12 on every row.
			Element target = Element.ElementByUID(Hwnd(true), lastChangeUid);
			if (target == null)
			{
				return;
			}
			string field = target.Attr("field");
			object val = target.Value;
			ForEach(e =>
			{
				e.SetValue(val, true);
			}, string.Format("{0} [field={1}]", selector, field));
		}

		[EditValueChanged("#goods_list > tr > td > edit[field='num'],#goods_list > tr > td > edit[field='goods_num'],#goods_list > tr > td > edit[field='box_num']")]
		void OnRemarkEdit(Element e)
		{
			// Remembered so a following apply-all or apply-selected knows which field and value to
			// copy.
			lastChangeUid = e.UID;
			string fieldName = e.Attr("field");
			// Only a goods_num edit recalculates the box count; editing num or box_num changes
			// just that cell.
			if(fieldName=="goods_num")
			{
				Element tr = e.SelectParent("tr");
				ChangeBoxNum(tr);
			}
		}

		void ChangeBoxNum(Element tr)
		{
			if (tr == null)
			{
				return;
			}
			// Rounds down: goods_num 25 with num 10 gives box_num 2, unlike the import path, which
			// rounds up to 3. A num of 0 or less leaves box_num untouched.
			int goodsNum = tr.Field("goods_num").IntegerValue;
			int num = tr.Field("num").IntegerValue;
			if (num > 0)
			{
				int boxNum = goodsNum / num;
				tr.Field("box_num").SetValue(boxNum, true);
			}
		}

		[Click("#btn_print")]
		[MouseClick("#btn_print_more")]
		void OnClickPrint(Element btn)
		{
			// Checked rows are printed if there are any; otherwise the second pass takes every
			// non-header row.
			List<Dictionary<string, object>> packInfo = new List<Dictionary<string, object>>();
			bool isZero = false;
			ForEach(element =>
			{
				var packFields = element.Fields(true, "spec_id", "num", "box_id","position_id", "box_num", "remark", "src_order_no");
				// src_order_type is stored as row data, not as a field, so it is read separately;
				// 0 means no source order.
				int src_order_type = element.GetData("src_order_type", 0);
				packFields.Add("src_order_type", src_order_type);
				// Any row with a zero box count blocks the whole print, checked after both passes.
				if(packFields["box_num"].ToInteger()==0)
				{
					isZero = true;
				}
				if(isUseStockinDetailAddGoods)
				{
					// In stock-in detail mode the row's rec id goes along so the server can link
					// each pack to its detail line.
					packFields.Add("stockin_detail_for_print_id", element.RecId());
				}
				packInfo.Add(packFields);
			}, "#goods_list > tr:checked:not(.header)");
			if (packInfo.Count == 0)
			{
				 ForEach(element =>
				{
					var packFields = element.Fields(true, "spec_id", "num", "box_id", "position_id", "box_num", "remark", "src_order_no");
					int src_order_type = element.GetData("src_order_type", 0);
					packFields.Add("src_order_type", src_order_type);
					if(packFields["box_num"].ToInteger()==0)
					{
						isZero = true;
					}
					if (isUseStockinDetailAddGoods)
					{
						packFields.Add("stockin_detail_for_print_id", element.RecId());
					}
					packInfo.Add(packFields);
				}, "#goods_list > tr:not(.header)");
				if (packInfo.Count == 0)
				{
					ShowErrMsg("请选择要打印的单品", false);
					return;
				}
			}
			if (isZero)
			{
				ShowErrMsg("存在箱数量为0的单品！", false);
				return;
			}
			// At most 50 rows per request; larger lists must be printed in parts by checking rows.
			if (packInfo.Count>50)
			{
				ShowErrMsg("一次打印的单品数量不能超过50个!", false);
				return;
			}
			// The server returns the new pack numbers as a list, which is converted to strings for
			// OnPrint.
			IList packNoList = (IList)DB.Call("wms.GoodsPack.batchCreatePack", warehouseId, packInfo);
			List<string> packNoStrList = new List<string>();
			foreach (object packno in packNoList)
			{
				packNoStrList.Add(packno.ToString());
			}
			// #btn_print passes silent true and #btn_print_more passes false; PrintHelper
			// interprets the flag.
			bool slient = true;
			if (btn.Test("#btn_print_more"))
			{
				slient = false;
			}
			OnPrint(packNoStrList, slient);
		}

		[Click("#btn_reprint")]
		void OnClickRePrint()
		{
			List<string> packNoList = new List<string>();
			// Reprints only checked rows of the recent-pack list, reading each row's pack_no
			// field.
			Q("#pack_list").ForEach(element =>
			{
				packNoList.Add(element.Field("pack_no").Value.ToString());
			}, "tr:checked:not(.header)");
			if(packNoList.Count==0)
			{
				ShowErrMsg("请选择要重打的箱码", false);
				return;
			}
			OnPrint(packNoList);
		}

		[Click("#btn_print_empty")]
		void OnClickPrintEmpty()
		{
			// Empty packs carry no goods; the server only needs the warehouse and the count to
			// create that many pack numbers.
			int printNum = Q("#print_num").IntegerValue;
			if(printNum<=0)
			{
				ShowErrMsg("打印数量必须大于0", false);
				return;
			}
			IList packNoList = (IList)DB.Call("wms.GoodsPack.batchCreateEmptyPack", warehouseId, printNum);
			List<string> packNoStrList = new List<string>();
			foreach (object packno in packNoList)
			{
				packNoStrList.Add(packno.ToString());
			}
			OnPrint(packNoStrList);
		}

		void OnPrint(List<string> packNoList, bool slient = true)
		{
			if (packNoList == null || packNoList.Count == 0)
			{
				ShowErrMsg("无可打印数据", false);
				return;
			}
			// The provider ignores its template, id and extra arguments and returns print data for
			// the captured pack numbers in the current warehouse.
			Func<PrintTemplate, List<int>, object, IList> dataProvider = (PrintTemplate template, List<int> orderIds, object ext) =>
			{
				return (IList)DB.Call("wms.GoodsPack.getPrintData", this.warehouseId, packNoList);
			};
			LorreZo.Control.PrintHelper.Print(this, "箱码", "stockin_pack", 
				null, 
				dataProvider, slient);
		}

		[DblClickTR("#goods_list")]
		void OnDoulbeClickRow()
		{
			// Deletes every checked row, which is not necessarily only the row that was
			// double-clicked.
			if (Confirm("确认删除？", "删除记录"))
			{
				goodsList.A(":root>tr:checked").ForEach(o => {
					o.Destroy(true,true);
				});
				return;
			}
		}

		[ClickTR("#goods_list")]
		void OnClickShowPackList()
		{
			// Shows recent packs for the clicked row's spec in the current warehouse; a row
			// without spec_id data queries spec 0.
			Element sel = goodsList.SelectedRow();
			if (sel == null)
			{
				return;
			}
			int specId = sel.GetData("spec_id", 0);
			packList.DbBind("wms.GoodsPack.getRecentList", this.warehouseId, specId);
		}

		//选择仓库变化
		[SelectChanged("#warehouse_list")]
		void OnSelecWarehouseChange(Element e)
		{
			// Detail rows belong to stock-in orders of the previous warehouse, so detail mode
			// empties the list when the warehouse changes.
			if (isUseStockinDetailAddGoods)
			{
				Q("#goods_list").ListViewClear();
			}
			this.warehouseId = Q("#warehouse_list").IntegerValue;
			// The zone list is rebound first so that OnZoneChange reads a zone from the new
			// warehouse.
			Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);
			OnZoneChange();
		}

		[SelectChanged("#zone_list")]
		void OnZoneChange()
		{
			this.zoneId = Q("#zone_list").IntegerValue;
			DefaultPosition();
		}

		void DefaultPosition()
		{
			// Needs both warehouse and zone. Every row's position, default position and capacities
			// are cleared before the server is asked for defaults.
			if (warehouseId == 0 || zoneId == 0)
			{
				return;
			}
			List<Dictionary<string, object>> warehouseSpecList = new List<Dictionary<string, object>>();
			IList<Element> rows = goodsList.Rows().ToList();
			foreach (Element r in rows)
			{
				Dictionary<string, object> specParam = r.Fields(true, "spec_id");
				specParam.Add("defect", 0);
				// Rows without spec_id are still reset but are left out of the query; defect 0 is
				// sent with each spec.
				if (specParam.GetValue("spec_id", null) != null)
				{
					warehouseSpecList.Add(specParam);
				}
				r.SetData("position_id", 0, true);
				r.Field("position_no").SetValue(string.Empty, true);
				r.SetData("default_position_id", 0, true);
				r.Field("default_position").SetValue(string.Empty, true);
				r.Field("max_capacity").SetValue(0, true);
				r.Field("min_capacity").SetValue(0, true);
			}
			if (warehouseSpecList.Count == 0)
			{
				return;
			}
			RowSet defaultPositions = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, warehouseSpecList);
			foreach (Row drow in defaultPositions)
			{
				int specId = drow["spec_id"].ToInteger();
				int positionId = drow["position_id"].ToInteger();
				string positionNo = drow["position_no"].ToString();
				int maxCapacity = drow["max_capacity"].ToInteger();
				int minCapacity = drow["min_capacity"].ToInteger();
				// Server rows are matched back to list rows through the data-spec_id attribute;
				// unmatched results are ignored.
				Element tr = goodsList.Q(string.Format("[data-spec_id={0}]", specId));
				if (tr != null)
				{
					tr.Field("max_capacity").SetValue(maxCapacity, true);
					tr.Field("min_capacity").SetValue(minCapacity, true);
					// Fills num from maximum capacity only when the row has no positive quantity,
					// so a quantity entered by hand is kept.
					if (maxCapacity > 0 && tr.Field("num").DecimalValue <= 0)
					{
						tr.Field("num").SetValue(maxCapacity, true);
					}
					tr.Field("default_position").SetValue(positionNo, true);
					tr.SetData("default_position_id", positionId, true);
				}
			}
		}

		void LoadGoodsSpecInfos(IList<StockPackPrintModel> packPrintList)
		{
			// specIds stays index-aligned with packPrintList, so IndexOf finds the model for a
			// spec. If the same spec is imported twice, the first entry's values are used.
			IList<int> specIds = new List<int>();
			foreach (StockPackPrintModel pmodel in packPrintList)
			{
				specIds.Add(pmodel.specId);
			}
			RowSet dbRows = DB.Rows("wms.GoodsPack.querySpec", specIds, warehouseId, zoneId);
			foreach (Row r in dbRows)
			{
				int specId = r["spec_id"].ToInteger();
				Element tr = goodsList.Q(string.Format("[data-spec_id={0}]", specId));
				int goodsNum = packPrintList[specIds.IndexOf(specId)].goodsNum.ToInteger();
				int num = packPrintList[specIds.IndexOf(specId)].num.ToInteger();
				int boxNum = packPrintList[specIds.IndexOf(specId)].boxNum.ToInteger();
				int boxId = packPrintList[specIds.IndexOf(specId)].boxNo.ToInteger();
				if (tr == null)
				{
					Element newTr = tmpTr.Clone();
					goodsList.Append(newTr, true);
					// Binding fills the row from the query result, so the imported num and box_num
					// are written again afterwards.
					newTr.Bind(r, "spec_id", "wms.GoodsPack.querySpec");
					//否则此处引入数量会被querySpec的结果反复覆盖
					newTr.Field("num").SetValue(num, true);
					newTr.Field("box_num").SetValue(boxNum, true);
					if (boxId != 0)
					{
						newTr.SetData("box_id", boxId, true).Field("box_no").SetValue(packPrintList[specIds.IndexOf(specId)].boxName.ToString(), true);
					}
					// goods_num is written even when it is 0, while num and box_num are written
					// only when positive.
					if (goodsNum >= 0)
					{
						newTr.Field("goods_num").SetValue(goodsNum, true);
					}
					if (num > 0)
					{
						newTr.Field("num").SetValue(num, true);
					}
					if (boxNum > 0)
					{
						newTr.Field("box_num").SetValue(boxNum, true);
					}
				}
				else
				{
					// An existing row's goods_num is replaced by the imported value, not added to
					// it as in LoadGoodsSpecInfosBySpecId.
					tr.Field("goods_num").SetValue(goodsNum, true);
					if (num > 0)
					{
						tr.Field("num").SetValue(num, true);
					}
					if (boxNum > 0)
					{
						tr.Field("box_num").SetValue(boxNum, true);
					}
					if (boxId != 0)
					{
						tr.SetData("box_id", boxId, true).Field("box_no").SetValue(packPrintList[specIds.IndexOf(specId)].boxName.ToString(), true);
					}
				}
				//如果没有导入箱数量，按默认的箱容计算
				if(boxNum==0)
				{
					ChangeBoxNum(tr);
				}
			}
		}

		//根据选择的货品信息列表，生成明细行
		void LoadGoodsSpecInfosBySpecId(List<int> arrSpecIds, List<decimal> numbers, int srcOrderType, string srcOrderTypeString, string srcOrderTypeNo)
		{
			// arrSpecIds and numbers are parallel; each result row finds its quantity through the
			// spec's index.
			RowSet dbRows = DB.Rows("wms.GoodsPack.querySpec", arrSpecIds, warehouseId, zoneId);
			foreach (Row r in dbRows)
			{
				int specId = r["spec_id"].ToInteger();
				Element tr = goodsList.Q(string.Format("[data-spec_id={0}]", specId));
				int goodsNum = numbers[arrSpecIds.IndexOf(specId)].ToInteger();
				//若当前行为空，则添加新行
				//否则，则更新现有行的数量信息
				if (tr == null)
				{
					tr = tmpTr.Clone();
					goodsList.Append(tr, true);
					tr.Bind(r, "spec_id", "wms.GoodsPack.querySpec");
					// A quantity of 1 or less leaves goods_num as the bound row supplies it.
					if (goodsNum > 1)
					{
						tr.Field("goods_num").SetValue(goodsNum, true);
					}
				}
				else
				{
					int goodsNumPre = tr.Field("goods_num").IntegerValue;
					// Adds to the row's quantity: scanning the same barcode twice gives a
					// goods_num of 2.
					tr.Field("goods_num").SetValue(goodsNumPre + goodsNum, true);
				}
				// Source order details are written only for a positive type; otherwise the type is
				// reset to 0, so printing sends no stale source.
				if (srcOrderType > 0)
				{
					tr.SetData("src_order_type", srcOrderType, true);
					tr.Field("src_order_type").SetValue(srcOrderTypeString, true);
					tr.Field("src_order_no").SetValue(srcOrderTypeNo, true);
				}
				else
				{
					tr.SetData("src_order_type", 0, true);
				}
				// Recalculates the box count from the new goods_num and the row's num.
				ChangeBoxNum(tr);
			}
		}

		//根据选择的货品信息列表，生成明细行
		void LoadGoodsSpecInfosByStockId(List<int> stockinDetailIds, List<decimal> numbers)
		{
			// Rows are matched by their rec_id attribute, so the same spec from two detail lines
			// gives two rows.
			RowSet dbRows = DB.Rows("wms.GoodsPack.querySpecByStockinIds", stockinDetailIds, warehouseId, zoneId);
			foreach (Row r in dbRows)
			{
				int stockInDetailId = r["rec_id"].ToInteger();
				Element tr = goodsList.Q(string.Format("[rec_id={0}]", stockInDetailId));
				int goodsNum = numbers[stockinDetailIds.IndexOf(stockInDetailId)].ToInteger();
				//若当前行为空，则添加新行
				//否则，则更新现有行的数量信息
				if (tr == null)
				{
					tr = tmpTr.Clone();
					goodsList.Append(tr, true);
					tr.Bind(r, "rec_id", "wms.GoodsPack.querySpecByStockinIds");
					if (goodsNum > 1)
					{
						tr.Field("goods_num").SetValue(goodsNum, true);
					}
				}
				else
				{
					int goodsNumPre = tr.Field("goods_num").IntegerValue;
					tr.Field("goods_num").SetValue(goodsNumPre + goodsNum, true);
				}
				ChangeBoxNum(tr);
			}
		}
		//选择入库单
		[Click("#btn_select_order")]
		void OnClickSelectOrder()
		{
			// This local variable shadows the field; the dialog may return a different warehouse,
			// and the comparison below detects that.
			int warehouseId = Q("#warehouse_list").IntegerValue;
			StockInOrderSelectParams param = new StockInOrderSelectParams()
			{
				WarehouseId = warehouseId,
				Multiple = true
			};
			if (DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, param, null) !=
				IDOK)
			{
				return;
			}
			// When the dialog switched warehouses, the select is updated, zones are rebound, and
			// the zone is taken from config key stock_barcode_zone_id plus the warehouse id,
			// defaulting to 0.
			if (warehouseId != param.WarehouseId)
			{
				Q("#warehouse_list").SetValue(param.WarehouseId, true);
				Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", param.WarehouseId);
				Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + param.WarehouseId, 0), true);
			}
			List<int> stockinBillIdList = new List<int>();
			foreach (int id in param.stockInIds)
			{
				stockinBillIdList.Add(id);
			}
			List<int> specIds = new List<int>();
			List<decimal> numbers = new List<decimal>();
			// Sums quantities per spec across all chosen orders: spec 7 with 3 in one order and 5
			// in another becomes 8.
			LorreZo.Model.RowSet recRs = DB.Rows("wms.stockin.Base.getSomeDetail", stockinBillIdList);
			foreach (LorreZo.Model.Row rsrow in recRs)
			{
				int specId = rsrow["spec_id"].ToInteger();
				int index = specIds.IndexOf(specId);
				decimal number = rsrow["num"].ToDecimal(0);
				if (index < 0)
				{
					specIds.Add(specId);
					numbers.Add(number);
				}
				else
				{
					numbers[index] = numbers[index] + number;
				}
			}
			// A source order is recorded only when exactly one stock-in order was chosen.
			if (stockinBillIdList.Count == 1)
			{
				LoadGoodsSpecInfosBySpecId(specIds, numbers, param.srcOrderType, param.srcOrderTypeString, param.srcOrderNo);
			}
			else
			{
				LoadGoodsSpecInfosBySpecId(specIds, numbers, 0, string.Empty, string.Empty);
			}
		}

		//选择入库单，单批次打印
		[MouseClick("#btn_select_order_by_order")]
		void OnClickSelectOrderByOrder()
		{
			if (!isUseStockinDetailAddGoods)
			{
				//清除已经引入的数据，隐藏其它引入方式
				if (Confirm("将清除当前页面已经引入的货品，后续货品只能使用该功能添加？", "星澜仓储系统"))
				{
					Q("#goods_list").ListViewClear();
					// Here the disabled flag is the first argument, which sets it; OnClear passes
					// it second to clear it.
					Q("#btn_barcode").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
					Q("#edt_barcode").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
					Q("#btn_add_spec").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
					Q("[import_code=print_pack]").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
					Q("#btn_select_order").SetState(ElementState.STATE_DISABLED, default(ElementState), true);
					Q("#btn_select_purchase_order").SetStyleAttr("display", "none", true);
					isUseStockinDetailAddGoods = true;
				}
				else
				{
					return;
				}
			}
			int warehouseId = Q("#warehouse_list").IntegerValue;
			StockInOrderSelectParams param = new StockInOrderSelectParams()
			{
				WarehouseId = warehouseId,
				Multiple = true
			};
			if (DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, param, null) !=
				IDOK)
			{
				return;
			}
			if (warehouseId != param.WarehouseId)
			{
				Q("#warehouse_list").SetValue(param.WarehouseId, true);
				Q("#zone_list").DbBindSelect("setting.WarehousePosition.getZoneList", param.WarehouseId);
				Q("#zone_list").SetValue(LDB.Cfg.Get("stock_barcode_zone_id" + param.WarehouseId, 0), true);
			}
			List<int> stockinBillIdList = new List<int>();
			foreach (int id in param.stockInIds)
			{
				stockinBillIdList.Add(id);
			}
			// Unlike getSomeDetail, these detail rows are not merged by spec; each keeps its own
			// rec_id and quantity.
			RowSet recRs = DB.Rows("wms.stockin.Base.getSomeDetailOrigin", stockinBillIdList);
			List<int> stockInDetailIds = new List<int>();
			List<decimal> numbers = new List<decimal>();
			foreach (LorreZo.Model.Row rsrow in recRs)
			{
				stockInDetailIds.Add(rsrow["rec_id"].ToInteger());
				numbers.Add(rsrow["num"].ToDecimal(0));
			}
			LoadGoodsSpecInfosByStockId(stockInDetailIds, numbers);
		}

		//选择采购单
		[MouseClick("#btn_select_purchase_order")]
		void OnClickSelectPurchaseOrder()
		{
			int warehouseId = Q("#warehouse_list").IntegerValue;
			PurchaseOrderSelectParams param = new PurchaseOrderSelectParams()
			{
				Status = new int[] { 40 },
				StockinStatus = new int[] { 0, 1, 5 },
				WarehouseId = warehouseId,
				Multiple = true
			};
			if (DoModal<PurchaseOrderSelectWindow,PurchaseOrderSelectParams>(null, param, null) != IDOK)
			{
				return;
			}
			List<int> purchaseIdList = new List<int>();
			List<int> providerIdList = new List<int>();
			foreach (PurchaseOrderInfo p in param.PurchaseOrderList)
			{
				purchaseIdList.Add(p.PurchaseId);
				providerIdList.Add(p.ProviderId);	//记录供应商
			}
			List<int> specIds = new List<int>();
			List<decimal> numbers = new List<decimal>();
			// Expected quantities are summed per spec across the chosen purchase orders, in the
			// same way as for stock-in orders.
			RowSet purchaseDetail = DB.Rows("wms.stockin.Purchase.getDetailByPurchaseAdapter", warehouseId, purchaseIdList);
			foreach (Row row in purchaseDetail)
			{
				int specId = row["spec_id"].ToInteger();
				int index = specIds.IndexOf(specId);
				decimal number = row["expect_num"].ToDecimal(0);
				if (index < 0)
				{
					specIds.Add(specId);
					numbers.Add(number);
				}
				else
				{
					decimal curNum = numbers[index].ToDecimal(0);
					numbers[index] = (curNum + number);
				}
			}
			// A single purchase order becomes the source order, with type 10 and that order's
			// number.
			if (purchaseIdList.Count == 1)
			{
				LoadGoodsSpecInfosBySpecId(specIds, numbers, 10, "采购入库", param.PurchaseOrderList[0].PurchaseNo);
			}
			else
			{
				LoadGoodsSpecInfosBySpecId(specIds, numbers, 0, string.Empty, string.Empty);
			}
		}

		[Click("#btn_barcode")]
		void OnClickBarcode()
		{
			// The box is cleared before the empty check, so each scan starts with an empty input.
			string barcode = Q("#edt_barcode").StringValue.Trim();
			//若条码都没输入，则什么都不做，避免重复报错
			Q("#edt_barcode").SetValue(string.Empty, true);
			if (barcode == string.Empty)
			{
				return;
			}
			int warehouseId = Q("#warehouse_list").IntegerValue;
			GoodsBriefInfo briefInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, false, 0, false);
			if (briefInfo == null)
			{
				ShowErrMsg("没找到该条码对应的货品", false);
				Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, default(ElementState), true);
				return;
			}
			// Suite (combination) goods cannot be packed here and are rejected after lookup.
			if (briefInfo.IsSuite)
			{
				ShowErrMsg("不支持组合装", false);
				return;
			}
			List<int> specIdList = new List<int> { briefInfo.TargetId };
			// Adds one unit: a new row keeps its bound quantity, and an existing row gains one.
			LoadGoodsSpecInfosBySpecId(specIdList, new List<decimal> { 1 }, 0, string.Empty, string.Empty);
			ShowErrMsg(string.Empty, true);
			// Refocuses the barcode box on a timer rather than at once, ready for the next scan.
			Window.SetTimeout(() => 
			{
				Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, default(ElementState), true);
			}, 1, false);
		}

		//选储位
		[MouseClick("[field=position_no]")]
		void OnSelectPosition(Element e)
		{
			Element tr = e.SelectParent("tr");
			if (tr == null)
			{
				return;
			}
			PositionSelectParams param = new PositionSelectParams()
			{
				WarehouseId = warehouseId
			};
			// Sets the chosen position on the clicked row; a capacity lookup happens only for a
			// positive position id.
			if (DoModal< PositionSelectWindow, PositionSelectParams>(null, param, null) == IDOK)
			{
				tr.SetData("position_id", param.PositionId, true);
				tr.Field("position_no").SetValue(param.PositionNO, true);
				decimal maxCapacity = 0;
				if (param.PositionId > 0)
				{
					// Capacity is looked up by the position's size id and the row's spec; a null
					// result leaves maximum capacity at 0.
					IDictionary<string, object> positionCapacity = (IDictionary<string, object>)(DB.Call(
				"wms.PositionCapacity.getCapacityByPositionAndSpec", param.sizeId, tr.GetData("spec_id", 0)));
					if (positionCapacity != null)
					{
						maxCapacity = (decimal)positionCapacity["max_capacity"];
					}
				}
				// As in DefaultPosition, num is filled from capacity only when it is not already
				// positive.
				if (tr.Field("num").DecimalValue <= 0 && maxCapacity > 0)
				{
					tr.Field("num").SetValue(maxCapacity, true);
				}
			}
		}

		[Command("#mnu_box_list > li")]
		void OnChangeBox(Element e)
		{
			// Each checked row makes its own server call for the capacity of the chosen box.
			var rows = goodsList.A(":root > tr:checked");
			if (rows == null)
			{
				return;
			}
			// Menu items carry the box id in their value attribute; other elements use their
			// integer value.
			int boxId = (e.TagName.Equals("li") ? e.AttrInt("value", 0) : e.IntegerValue);
			string boxName = e.Value.ToString();
			rows.ForEach(o => {
				int specId = o.GetData("spec_id", 0);
				IDictionary<string, object> boxAndCapacity = (IDictionary<string, object>)(DB.Call(
					"wms.GoodsPack.getGoodsPackInfo", specId, warehouseId, zoneId, boxId));
				decimal boxCapacity = boxAndCapacity["box_capacity"].ToDecimal(0);
				o.SetData("box_id", boxId, true).Field("box_no").SetValue(boxName, true);
				// num is set to the box capacity before ChangeBoxNum, so the box count follows the
				// new capacity: goods_num 40 with capacity 12 gives 3.
				o.Field("num").SetValue(boxCapacity, true);
				ChangeBoxNum(o);
			});
		}

		[Command("#mnu_chg_position")]
		void OnChangePosition(Element e)
		{
			// Applies one picked position to every checked row, with the same capacity rule as
			// OnSelectPosition.
			var rows = goodsList.A(":root > tr:checked");
			if (rows == null)
			{
				return;
			}
			var arg = new PositionSelectParams()
			{
				WarehouseId = warehouseId
			};
			if (DoModal< PositionSelectWindow, PositionSelectParams>(null, arg, null) == IDOK)
			{
				rows.ForEach(o => {
					o.SetData("position_id", arg.PositionId, true);
					o.Field("position_no").SetValue(arg.PositionNO, true);
					decimal maxCapacity = 0;
					if (arg.PositionId > 0)
					{
						IDictionary<string, object> positionCapacity = (IDictionary<string, object>)(DB.Call(
					"wms.PositionCapacity.getCapacityByPositionAndSpec", arg.sizeId, o.GetData("spec_id", 0)));
						if (positionCapacity != null)
						{
							maxCapacity = (decimal)positionCapacity["max_capacity"];
						}
					}
					if (o.Field("num").DecimalValue <= 0 && maxCapacity > 0)
					{
						o.Field("num").SetValue(maxCapacity, true);
					}
				});
			}
		}
	}
}
