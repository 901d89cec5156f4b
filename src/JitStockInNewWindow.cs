/*
 * Drives a child window for receiving goods that come back under a JIT refund. The user first
 * scans a refund number, which lists its boxes and moves the window into goods-checking mode.
 * Scanning or clicking a box then loads that box's goods, and each scanned barcode adds one to the
 * received count of the matching row. A status attribute on each row compares received against
 * expected counts whenever a count changes. The fields jitRefundNo and loadedBoxNo carry the
 * current refund and box between handlers, and loading another box first saves the changed rows of
 * the previous one through a server call.
 */
using CommonUtil;
using Htmlayout;
using fastJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using LorreZo.Model;
namespace LorreZo.Control
{
	/// <summary>
	/// Holds the scan state for one refund at a time; the tables and inputs named in the selectors
	/// come from the bound view.
	/// </summary>
	[Window(View = "stock/stock_in/jit/jit_refund_stockin.html", Title = "JIT退货入库", Style = Style.WS_CHILD|Style.WS_VISIBLE|Style.WS_MAXIMIZEBOX, Height = 768, Width = 1024)]
	internal class JitStockInNewWindow : BaseWindow<Object>
	{
		/// <summary>
		/// Warehouse chosen for stock-in; zero means none, and searches are refused until it is
		/// set, either from the saved setting at load or from the warehouse list.
		/// </summary>
		private int warehouseId;
		[Bind("#search_value")]
		private Element searchValueElement;
		/// <summary>
		/// Played only when openVoicePrompt is also set; "f" is played on failure and "s" on
		/// success.
		/// </summary>
		private WaveOut audio;
		private bool openVoicePrompt;
		/// <summary>
		/// Flags for ClearAllInfo: zero clears only the search box, and bit 1 resets the whole
		/// refund.
		/// </summary>
		private const int CLEAR_FLAG_ZERO = 0x0;
		private const int CLEAR_FLAG_ORDER_INFO = 0x1;
		/// <summary>
		/// Values of the #operate_type options; the handlers compare against the same numbers
		/// written as literals.
		/// </summary>
		private const int OPERATE_REFUND = 0x1;
		private const int OPERATE_CHECK_GOODS = 0x3;
		/// <summary>
		/// Values of the #scan_type options; in check-goods mode only 2 and 3 lead to an action in
		/// this class.
		/// </summary>
		private const int SCAN_REFUND_NO = 0x1;
		private const int SCAN_BOX_NO = 0x2;
		private const int SCAN_SPEC_NO = 0x3;
		private const int SCAN_EXCEPTION_SPEC_NO = 0x4;
		private static Predicate<Element> fac;
		/// <summary>
		/// Passed as the alert flag of ShowErrMsg, so the missing-warehouse message pops up unless
		/// this is cleared.
		/// </summary>
		private bool errAttention = true;
		/// <summary>
		/// Refund number accepted by the last successful refund search; while it is empty,
		/// OperateTypeChanged refuses check-goods mode.
		/// </summary>
		private string jitRefundNo = string.Empty;
		/// <summary>
		/// Box whose goods fill the goods table; BtnBoxNoSearch saves this box before replacing it,
		/// and OnClickSave sends it as the box number.
		/// </summary>
		private string loadedBoxNo = string.Empty;
		/// <summary>
		/// Plays the failure sound for a false status. For a true status with voice prompts on, it
		/// plays the success sound and returns at once, so no alert is shown and the search box is
		/// left untouched. Otherwise it alerts when asked, then empties and focuses the search box
		/// for the next scan.
		/// </summary>
		private void ShowErrMsg(string messge, bool status, bool alertStatus = true)
		{
			if (this.audio != null && this.openVoicePrompt)
			{
				if (!status)
				{
					this.audio.Play("f");
				}
				else
				{
					if (status)
					{
						this.audio.Play("s");
						return;
					}
				}
			}
			if (alertStatus)
			{
				this.Alert(messge, false, "示例ERP旗舰版");
			}
			this.searchValueElement.SetValue(string.Empty, true);
			this.searchValueElement.SetState(ElementState.STATE_FOCUS, 0, true);
		}
		protected override void OnLoad()
		{
			WindowExtension.BindAttach(this, new Dictionary<string, string>());
			// Filtering once here makes the scan types match the operate type shown at load.
			Element element = this.Q("#operate_type");
			this.OnSelectOperaterChange(element);
			// Attaches the goods table to the same model name that addGoods binds each row
			// against.
			this.Q("#stock_refund_goods_detail").Xcall("attach", new Object[]{"wms.stockin.JitRefund.dummyGoodsSpec"});
			// Restores the warehouse saved by WarehouseSelectChanged; with no saved value it stays
			// 0.
			this.warehouseId = LDB.Cfg.Get("jit_refund_warehouse_list", 0);
		}
		/// <summary>
		/// Shows only the scan types that fit the operate type. Refund mode (1) hides the box,
		/// barcode and exception scans, while check-goods mode (3) hides the refund scan and shows
		/// the other three. Any other value leaves the options as they are.
		/// </summary>
		private void OnSelectOperaterChange(Element e)
		{
			int integerValue = e.IntegerValue;
			Element element = this.Q("#scan_type");
			if (integerValue == 1)
			{
				element.Q("option[value='2']").SetStyleAttr("display", "none", true);
				element.Q("option[value='3']").SetStyleAttr("display", "none", true);
				element.Q("option[value='4']").SetStyleAttr("display", "none", true);
				return;
			}
			if (integerValue == 3)
			{
				element.Q("option[value='1']").SetStyleAttr("display", "none", true);
				element.Q("option[value='2']").SetStyleAttr("display", "block", true);
				element.Q("option[value='3']").SetStyleAttr("display", "block", true);
				element.Q("option[value='4']").SetStyleAttr("display", "block", true);
			}
		}
		/// <summary>
		/// Dispatches the scanned text by mode. In refund mode, a known refund number fills the box
		/// table and moves to check-goods mode with box scanning. In check-goods mode, a box number
		/// loads that box and a barcode is counted. Paths that reach the end clear the search box
		/// and refresh the scan options.
		/// </summary>
		[Click("#btn_search")]
		private void OnClickSearch()
		{
			if (this.warehouseId == 0)
			{
				this.ShowErrMsg("请先选择入库仓！", false, this.errAttention);
				return;
			}
			int operateType = this.Q("#operate_type").IntegerValue;
			string searchValue = this.Q("#search_value").StringValue;
			if (operateType == 1)
			{
				IList boxList = (IList)DB.Call("wms.stockin.JitRefund.findRefundBoxListByRefundNo", new Object[]{searchValue});
				if (boxList == null || boxList.Count == 0)
				{
					this.Alert("输入的JIT退货单号不正确", false, "示例ERP旗舰版");
					this.ClearAllInfo(0);
					return;
				}
				// Each box row is cloned from the hidden template row and keeps its box number
				// both as an attribute and in its field; the server colour becomes the row
				// background.
				foreach (OrderedDictionary<string, Object> box in boxList)
				{
					string boxNo = (string)box.GetValue("box_no", string.Empty);
					string boxColor = (string)box.GetValue("color", string.Empty);
					Element element = this.Q("#jit_refund_stockin_box_detail_temp > tr").Clone().AppendTo(this.Q("#jit_refund_stockin_box_detail"), true).SetAttr("box_no", boxNo, true);
					ElementExtension.Field(element, "box_no").SetValue(boxNo, true);
					element.SetStyleAttr("background-color", boxColor, true);
				}
				this.jitRefundNo = searchValue;
				this.Q("#jit_refund_no").SetValue(searchValue, true);
				// Mode 3 with scan type 2 makes the next scan a box number.
				this.Q("#operate_type").SetValue(3, true);
				this.Q("#scan_type").SetValue(2, true);
			}
			else
			{
				if (operateType == 3)
				{
					int scanType = this.Q("#scan_type").IntegerValue;
					if (scanType == 2)
					{
						// Header rows are excluded so only box rows are compared.
						List<Element> boxRows = this.A("#jit_refund_stockin_box_detail > tr:not(.header)");
						bool boxFound = false;
						foreach (Element boxTr in boxRows)
						{
							string boxNo = ElementExtension.Field(boxTr, "box_no").StringValue;
							// Every row matching the box number is checked and the others are
							// unchecked; BtnBoxNoSearch then loads the first checked row.
							if (boxNo.Equals(searchValue))
							{
								boxTr.SetState(ElementState.STATE_CHECKED, 0, true);
								boxFound = true;
							}
							else
							{
								boxTr.SetState(0, ElementState.STATE_CHECKED, true);
							}
						}
						if (boxFound)
						{
							this.BtnBoxNoSearch();
						}
						else
						{
							this.Alert("扫描的箱号不存在", false, "示例ERP旗舰版");
							return;
						}
					}
					else
					{
						if (scanType == 3)
						{
							// Barcode scans need a loaded refund and a warehouse from the list; a
							// blank scan returns without clearing anything.
							string refundNo = this.Q("#jit_refund_no").StringValue;
							if (refundNo == null || refundNo.Equals(string.Empty))
							{
								this.Alert("请选择退货单", false, "示例ERP旗舰版");
								return;
							}
							int selectedWarehouseId = this.Q("#warehouse_list").IntegerValue;
							if (selectedWarehouseId == 0)
							{
								this.Alert("请选择仓库", false, "示例ERP旗舰版");
								return;
							}
							if (searchValue.Trim() == string.Empty)
							{
								return;
							}
							this.ScanGoodsBarcode(searchValue);
						}
					}
				}
			}
			this.ClearAllInfo(0);
			this.OnSelectOperaterChange(this.Q("#operate_type"));
		}
		/// <summary>
		/// Resolves the barcode to one goods spec and picks the row to count. Unknown barcodes and
		/// suites are refused, a single row with that spec id is used directly, and several such
		/// rows need exactly one checked. For example, three rows for one spec with one checked
		/// count that row, while none or two checked is refused.
		/// </summary>
		private void ScanGoodsBarcode(string barcode)
		{
			GoodsBriefInfo goodsBriefInfoByBarcode = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, false, 0, false);
			if (goodsBriefInfoByBarcode == null)
			{
				if (this.openVoicePrompt && this.audio != null)
				{
					this.audio.Play("f");
				}
				this.Alert("没找到该条码对应的货品", true, "示例ERP旗舰版");
				this.Q("#search_value").SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}
			if (goodsBriefInfoByBarcode.IsSuite)
			{
				if (this.openVoicePrompt && this.audio != null)
				{
					this.audio.Play("f");
				}
				this.Alert("暂不支持组合装", true, "示例ERP旗舰版");
				this.Q("#search_value").SetState(ElementState.STATE_FOCUS, 0, true);
				return;
			}
			int targetId = goodsBriefInfoByBarcode.TargetId;
			// Rows carry their spec id in data-spec_id, which addGoods sets.
			Element element = this.Q(string.Format("#stock_refund_goods_detail > tr[{0}={1}]", "data-spec_id", targetId));
			if (element != null)
			{
				Element tr = null;
				List<Element> specRows = this.FindAll(string.Format("#stock_refund_goods_detail > tr[{0}={1}]", "data-spec_id", targetId));
				if (specRows.Count == 1)
				{
					tr = specRows[0];
				}
				if (specRows.Count > 1)
				{
					specRows = specRows.FindAll((Element e) => e.GetState(ElementState.STATE_CHECKED));
					if (specRows.Count == 0)
					{
						this.Alert("该货品在页面中存在多条，请选中要添加数量的行", false, "示例ERP旗舰版");
						this.Q("#search_value").SetState(ElementState.STATE_FOCUS, 0, true);
						if (this.openVoicePrompt && this.audio != null)
						{
							this.audio.Play("f");
						}
						return;
					}
					else
					{
						if (specRows.Count > 1)
						{
							this.Alert("请不要同时选中多行货品", false, "示例ERP旗舰版");
							this.Q("#search_value").SetState(ElementState.STATE_FOCUS, 0, true);
							if (this.openVoicePrompt && this.audio != null)
							{
								this.audio.Play("f");
							}
							return;
						}
						tr = specRows[0];
					}
				}
				if (tr == null)
				{
					this.Alert("该货品在当前箱中不存在，如需入库请选择异常入库", false, "示例ERP旗舰版");
					return;
				}
				// Only the row chosen above goes up by one.
				this.AddExistGoods(tr);
				return;
			}
			// Reached when no row in the loaded box has the scanned spec.
			this.Alert("该货品在当前箱中不存在，如需入库请选择异常入库", true, "示例ERP旗舰版");
		}
		/// <summary>
		/// Adds one to the received count and marks the row changed so OnClickSave picks it up,
		/// then recomputes its status and selects it. For example, 4 received of 5 expected becomes
		/// 5, and the row gets status ok.
		/// </summary>
		private void AddExistGoods(Element tr)
		{
			Element elem = ElementExtension.Field(tr, "stockin_num");
			decimal stockinNum = elem.DecimalValue;
			tr.SetAttr("changed", "1", true);
			elem.SetValue(ModelUtils.ToGoodsNum(stockinNum + 1m), true);
			this.OnInNumChange(elem);
			this.SelectThisRow(tr);
		}
		/// <summary>
		/// Makes tr the only checked row in its table and scrolls to it; a row outside any table is
		/// left alone.
		/// </summary>
		private void SelectThisRow(Element tr)
		{
			if (tr != null)
			{
				Element element = tr.SelectParent("table", 0);
				if (element != null)
				{
					ElementExtension.UnselectAll(element);
					tr.SetState(ElementState.STATE_CHECKED, 0, true);
					tr.ScrollToView(false, false);
				}
			}
		}
		/// <summary>
		/// Runs on a click in the box table and after a box scan, and loads the checked box row's
		/// goods into the goods table.
		/// </summary>
		[ClickTR("#jit_refund_stockin_box_detail")]
		private void BtnBoxNoSearch()
		{
			Element element = this.Q("#jit_refund_stockin_box_detail > tr:checked");
			if (element == null)
			{
				this.Alert("请选择箱号", false, "示例ERP旗舰版");
				return;
			}
			// Saves the counts of the box that was loaded before this click; this must run before
			// the goods table is cleared below, or the rows marked changed are lost.
			if (!string.IsNullOrEmpty(this.loadedBoxNo))
				this.OnClickSave();
			this.Q("#stock_refund_goods_detail").ListViewClear();
			string boxNo = ElementExtension.Field(element, "box_no").StringValue;
			// loadedBoxNo is set before the server call, so an empty result still leaves this box
			// as the one to save next time.
			this.loadedBoxNo = boxNo;
			object refundNo = this.Q("#jit_refund_no").GetValue();
			IList<Object> goodsRows = (IList<Object>)DB.Call("wms.stockin.JitRefund.getRefundDetailByBoxNo", new Object[]{boxNo, refundNo});
			if (goodsRows == null || goodsRows.Count == 0)
			{
				this.Alert("没有找到该箱号下数据", false, "示例ERP旗舰版");
				return;
			}
			Element tmpTr = this.Q("#stock_refund_goods_detail_temp > tr");
			foreach (Object item in goodsRows)
			{
				IDictionary<string, object> row = (IDictionary<string, object>)item;
				this.addGoods(row, tmpTr);
			}
			// Further scans are treated as goods barcodes.
			this.Q("#scan_type").SetValue(3, true);
		}
		/// <summary>
		/// Clones the goods template row, binds the server row to it, and stores spec_id and rec_id
		/// as data for the barcode lookup and the save. The cast requires spec_id to be a boxed
		/// int.
		/// </summary>
		private void addGoods(IDictionary<string, object> row, Element tmpTr)
		{
			int specId = (int)row["spec_id"];
			object recId = row["rec_id"];
			if (tmpTr == null)
			{
				tmpTr = this.Q("#stock_refund_goods_detail_temp > tr");
			}
			Element element = tmpTr.Clone().AppendTo(this.Q("#stock_refund_goods_detail"), true);
			ElementExtension.Bind(element, row, string.Empty, "wms.stockin.JitRefund.dummyGoodsSpec", (string[])null);
			ElementExtension.SetData(element, "spec_id", specId, true);
			ElementExtension.SetData(element, "rec_id", recId, true);
			decimal expectedNum = ElementExtension.Field(element, "num").DecimalValue;
			decimal stockinNum = ElementExtension.Field(element, "stockin_num").DecimalValue;
			// Equal counts give ok unless both are zero, more received than expected gives over,
			// and fewer clears the status. With 10 expected and 12 received, the row is over.
			if (stockinNum == expectedNum)
			{
				element.SetAttr("status", (expectedNum == 0m) ? null : "ok", true);
				return;
			}
			if (stockinNum > expectedNum)
			{
				element.SetAttr("status", "over", true);
				return;
			}
			element.SetAttr("status", null, true);
		}
		/// <summary>
		/// Check-goods mode needs a scanned refund number, otherwise the list returns to refund
		/// mode. Choosing refund mode while a refund is loaded resets everything.
		/// </summary>
		[SelectChanged("#operate_type")]
		private void OperateTypeChanged()
		{
			Element element = this.Q("#operate_type");
			int operateType = element.IntegerValue;
			if (operateType != 1)
			{
				if (operateType == 3 && (this.jitRefundNo == null || this.jitRefundNo.Equals(string.Empty)))
				{
					this.Alert("请先扫描JIT退货单号", false, "示例ERP旗舰版");
					this.Q("#operate_type").SetValue(1, true);
					return;
				}
			}
			else
			{
				if (this.jitRefundNo != null && !this.jitRefundNo.Equals(string.Empty))
				{
					this.ClearAllInfo(1);
				}
			}
			this.OnSelectOperaterChange(element);
		}
		/// <summary>
		/// Stores the choice in the saved settings so OnLoad restores it next time.
		/// </summary>
		[SelectChanged("#warehouse_list")]
		private void WarehouseSelectChanged()
		{
			this.warehouseId = this.Q("#warehouse_list").IntegerValue;
			LDB.Cfg["jit_refund_warehouse_list"] = this.warehouseId;
		}
		[Click("#btn_clear")]
		private void BtnClearAll()
		{
			this.ClearAllInfo(1);
		}
		/// <summary>
		/// Flag 0 empties only the search box. Bit 1 empties both tables and the refund fields, and
		/// returns both lists to value 1, which puts the window back in refund mode.
		/// </summary>
		private void ClearAllInfo(int flag)
		{
			if (flag == 0)
			{
				this.Q("#search_value").SetValue(string.Empty, true);
				return;
			}
			if ((flag & 1) > 0)
			{
				this.Q("#search_value").SetValue(string.Empty, true);
				this.Q("#jit_refund_no").SetValue(string.Empty, true);
				this.Q("#jit_refund_stockin_box_detail").ListViewClear();
				this.Q("#stock_refund_goods_detail").ListViewClear();
				this.jitRefundNo = string.Empty;
				this.Q("#operate_type").SetValue(1, true);
				this.Q("#scan_type").SetValue(1, true);
			}
		}
		/// <summary>
		/// Also called by AddExistGoods after a scan; e is the count field, and its parent is the
		/// row whose status is set by the same rule as addGoods.
		/// </summary>
		[EditValueChanged("[field='stockin_num']")]
		private void OnInNumChange(Element e)
		{
			Element parent = e.Parent;
			decimal expectedNum = ElementExtension.Field(parent, "num").DecimalValue;
			decimal stockinNum = e.DecimalValue;
			if (stockinNum == expectedNum)
			{
				parent.SetAttr("status", (expectedNum == 0m) ? null : "ok", true);
				return;
			}
			if (stockinNum > expectedNum)
			{
				parent.SetAttr("status", "over", true);
				return;
			}
			parent.SetAttr("status", null, true);
		}
		/// <summary>
		/// Sends the changed, undeleted rows of the loaded box, with the refund number and the
		/// selected warehouse, in one server call. With no changed rows it returns without calling
		/// the server.
		/// </summary>
		private void OnClickSave()
		{
			Element goodsTable = this.Q("#stock_refund_goods_detail");
			// Uses the box whose goods are shown in the table; the rows saved are those goods.
			string boxNo = this.loadedBoxNo;
			string refundNo = this.Q("#jit_refund_no").StringValue;
			if (refundNo.Equals(string.Empty))
			{
				this.Alert("请扫描JIT退货单号", false, "示例ERP旗舰版");
				return;
			}
			if (boxNo == null || boxNo.Equals(string.Empty))
			{
				this.Alert("请选择箱号", false, "示例ERP旗舰版");
				return;
			}
			List<Dictionary<string, Object>> orderList = new List<Dictionary<string, Object>>();
			goodsTable.ForEach(delegate(Element element)
			{
				Dictionary<string, Object> detail = new Dictionary<string, Object>();
				detail["rec_id"] = ElementExtension.GetData<int>(element, "rec_id", 0);
				detail["spec_id"] = element.AttrInt("data-spec_id", 0);
				detail["stockin_num"] = ElementExtension.Field(element, "stockin_num").Value;
				// The po_no field is sent as the remark.
				detail["remark"] = ElementExtension.Field(element, "po_no").Value;
				detail["box_no"] = ElementExtension.Field(element, "box_no").Value;
				orderList.Add(detail);
			}, "tr[changed]:not([deleted])");
			if (orderList.Count == 0)
			{
				return;
			}
			Dictionary<string, Object> args = new Dictionary<string, Object>();
			args["jit_refund_no"] = refundNo;
			args["warehouse_id"] = this.Q("#warehouse_list").IntegerValue;
			DB.Call("wms.stockin.JitRefund.create", new Object[]{args, boxNo, orderList, true});
		}
	}
}
