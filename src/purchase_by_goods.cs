/*
 * Provides a per-goods purchase window for one provider, plus two helper dialogs.
 * PurchaseByGoodsWindow loads the provider's goods rows and keeps each row's num and num2 in step
 * through the row's unit_ratio. It tints rows whose num is not positive and keeps a footer total
 * of the positive nums. Bulk buttons rewrite num on many rows, and the results either open
 * purchase order windows or go into args.ProviderGoodsInfo. UpdatePgRemarksWindow saves one remark
 * for the chosen specs. PurchaseAutoConditionWindow edits custom or alarm conditions, saves them
 * as JSON in DB.Cfg, restores them on the next load and passes them to PurchaseAlarmWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using Htmlayout;
using System.Data;
using CommonUtil;

namespace LorreZo.Control {
	/// <summary>
	/// Lists one provider's goods with editable purchase quantities; num is in base units and num2
	/// is num divided by the row's unit_ratio.
	/// </summary>
	[Window(View = "purchase/purchase_auto/purchase_alarm_by_goods.html", Title = "货品采购", Width = 1000, Height = 600)]
	class PurchaseByGoodsWindow : BaseWindow<PurchaseListParams> {
		/// <summary>
		/// UID of the last cell committed by OnValueChanged; OnApply copies that cell's field and
		/// value onto other rows, so nothing is applied until a cell has been edited.
		/// </summary>
		private UInt32 lastChangeUid;

		public PurchaseByGoodsWindow() {
		}

		protected override void OnLoad() {
			// A single argument switches the page into view mode through the body's show_mode
			// attribute.
			if (args.Count == 1) {
				Q("body").SetAttr("show_mode", "view");
			}

			var paramsMap = args.ParamsMap;
			Q("[field=provider_name]").SetText(paramsMap["provider_name"]);
			Q("[field=provider_no]").SetText(paramsMap["provider_no"]);
			// Rows come from the queryPurchaseByGoods query using the whole ParamsMap, so the
			// caller must supply provider_name, provider_no and any filters that query needs.
			Q("#purchase_list").DbBind2("purchase.PurchaseAlarm.queryPurchaseByGoods", ControlUtils.LoadCustomCountName(this, ".sell_count", false, true), paramsMap);

			// Initial tint: rows with num of zero or less are pink (#ffccff), and the footer row
			// is skipped because its num holds the total.
			ForEach((Element element) => {
				if (element.Parent.Test("tfoot")) {
					return;
				}
				decimal num = element.Field("num").DecimalValue;
				if (num <= 0) {
					element.SetStyleAttr("background-color", "#ffccff");
				}
			}, "#purchase_list > tr:not(.header)");
		}
		protected override void OnUnload() {
		}
		/// <summary>
		/// Runs when a quantity cell loses focus: syncs the paired unit field, records the cell for
		/// Apply, then updates row colour and the footer total.
		/// </summary>
		[LostFocus(Selector = "#purchase_list td[field]")]
		void OnValueChanged(Element e) {
			Element tr = e.SelectParent("tr");
			string field = e.Attr("field");
			// An edit still flagged invalid keeps focus and stops here, so no conversion, Apply
			// target or total is built from a bad value.
			if (tr.Exists(string.Format(@"td> edit[field={0}][invalid]", field))) {
				e.SetState(ElementState.STATE_FOCUS);
				return;
			}

			switch (field) {
				case "num":
					// num to num2 divides by unit_ratio, e.g. num 24 with unit_ratio 12 gives num2
					// 2; num2 to num multiplies, so num2 3 gives num 36.
					decimal val = tr.Field("num").DecimalValue;
					string num2 = (val / tr.GetData("unit_ratio", string.Empty).ToDecimal()).ToGoodsTrimNum();
					tr.Field("num2").SetValue(num2);
					break;
				case "num2":
					decimal val2 = tr.Field("num2").DecimalValue * tr.GetData("unit_ratio", string.Empty).ToDecimal();
					tr.Field("num").SetValue(val2.ToGoodsNum());
					break;
			}

			lastChangeUid = e.UID;
			OnLostFocus(tr);
		}

		/// <summary>
		/// Chooses white for a positive num and pink otherwise, then recomputes the footer total.
		/// </summary>
		protected void OnLostFocus(Element el) {
			decimal num = el.Field("num").DecimalValue;
			if (num > 0) {
				el.Parent.SetStyleAttr("background-color", "#ffffff");
			} else {
				el.Parent.SetStyleAttr("background-color", "#ffccff");
			}

			ChangePurchaseNum();
		}

		/// <summary>
		/// Sums only positive nums from non-footer rows, so rows at zero or below add nothing, and
		/// writes the sum into the footer's num field.
		/// </summary>
		void ChangePurchaseNum() {
			decimal allNum = 0;
			Q("#purchase_list").ForEach((Element element) => {
				if (element.Parent.Test("tfoot")) {
					return;
				}

				decimal num = element.Field("num").DecimalValue;
				if (num > 0) {
					allNum = allNum + num;
				}

			}, "tr:not(.header)");

			Q("#purchase_list>tfoot>tr").Field("num").SetValue(allNum);
		}

		[Click(Selector = "#btn_apply_all")]
		void OnClickAppyall() {
			// Targets every data row not marked deleted.
			OnApply("#purchase_list>tr:not([deleted]):not(.header)");
		}

		[MouseClick(Selector = "#btn_apply_selected")]
		void OnApplySelected() {
			string selector = "#purchase_list>tr:checked:not(.header)";
			// Alerts and stops when the query for checked data rows returns null.
			if (Q(selector) == null) {
				Alert("请先选中行！");
				return;
			}
			OnApply(selector);
		}

		/// <summary>
		/// Copies the last edited cell's value into the same field of each row matched by selector,
		/// then recomputes the counterpart field.
		/// </summary>
		void OnApply(string selector) {
			Element el = Htmlayout.Element.ElementByUID(Hwnd(true), lastChangeUid);
			if (el == null) {
				return;
			}

			Element container = Q("#purchase_list");
			string field = el.Attr("field");

			object val = el.Value;
			// The selector is combined with the field name, so only cells of the edited column
			// receive the value.
			ForEach((Element e) => { e.SetValue(val); }, string.Format("{0} [field={1}]", selector, field));
			if (field == "num") {
				container.ForEach((Element e) => { e.Field("num2").SetValue((e.Field("num").DecimalValue / e.GetData("unit_ratio", string.Empty).ToDecimal()).ToGoodsTrimNum()); },
				string.Format(@"{0}", selector));

			} else if (field == "num2") {
				container.ForEach((Element e) => {
					e.Field("num").SetValue((e.Field("num2").DecimalValue * e.GetData("unit_ratio", string.Empty).ToDecimal()).ToGoodsNum());
				},
				string.Format(@"{0}", selector));
			}
			// Each affected row gets an empty changed attribute, and all of them share one colour
			// because they now hold the same value.
			container.ForEach((Element e) => { e.SetAttr("changed", string.Empty); }, selector);
			if (val.ToDecimal() > 0) {
				container.ForEach((Element e) => { e.SetStyleAttr("background-color", "#ffffff"); }, selector);
			} else {
				container.ForEach((Element e) => { e.SetStyleAttr("background-color", "#ffccff"); }, selector);
			}

			ChangePurchaseNum();
		}

		[MouseClick(Selector = "#opt_average_purchase")]
		void OnClickAverageParchase() {
			decimal finalNum = 0;
			Q("#purchase_list").ForEach((Element e) => {
				decimal num = e.Field("num").DecimalValue;
				if (e.Field("spec_no").StringValue == string.Empty) {
					num = 0;
				}
				if (num > 0) {
					finalNum = finalNum + num;
				}
			}, "tr:not(.header)");
			int count = Q("#purchase_list").RowCount() - 1;
			decimal averageNum = finalNum / count;
			// Rounding up: 16 over 3 rows is 5.33, which becomes 6, and the footer then shows 6 ×
			// 3 = 18 rather than the original 16.
			if (averageNum > (int)averageNum) {
				averageNum = (int)averageNum + 1;
			}

			Q("#purchase_list").ForEach((Element e) => {
				if (e.Parent.Test("tfoot")) {
					return;
				}
				e.Field("num").SetValue((averageNum).ToGoodsNum());
				e.Field("num2").SetValue((averageNum / e.GetData("unit_ratio", string.Empty).ToDecimal()).ToGoodsTrimNum());
				e.SetStyleAttr("background-color", "#FFFFFF");
			}, "tr:not(.header)");
			Q("#purchase_list>tfoot>tr").Field("num").SetValue((averageNum * count).ToGoodsNum());

		}

		[Click(Selector = "#btn_purchase_min_num")]
		void OnClickPurchaseMinNum() {
			if (!Exists("#purchase_list > tr:checked")) {
				Alert("请选择货品！");
				return;
			}

			Q("#purchase_list").ForEach((Element element) => {
				decimal num = element.Field("num").DecimalValue;
				decimal minNum = element.Field("min_purchase_num").DecimalValue;
				if (!minNum.Equals(0)) {
					if (num <= 0) {
						num = minNum;
					}
					// Example with minimum 5: num 7 gives 7 % 5 = 2, so num becomes (1 + 1) × 5 =
					// 10; num 0 first becomes 5 and stays 5.
					if (num % minNum > 0) {
						num = ((int)(num / minNum) + 1) * minNum;
					}

					// Rows whose quantity was changed are tinted teal (#20B2AA) so the adjustment
					// stands out.
					if (num != element.Field("num").DecimalValue) {
						element.SetStyleAttr("background-color", "#20B2AA");
					}
					element.Field("num").SetValue((num).ToGoodsNum());
					element.Field("num2").SetValue((num / element.GetData("unit_ratio", string.Empty).ToDecimal()).ToGoodsTrimNum());
				}

			}, "tr:not(.header):checked");

			ChangePurchaseNum();
		}

		[Click(Selector = "#btn_purchase_by_base_num")]
		void OnClickPurchaseByBaseNum() {
			if (!Exists("#purchase_list > tr:checked")) {
				Alert("请先选择货品！");
				return;
			}

			decimal baseNum = Q("#edit_purchase_base_num").DecimalValue;

			Q("#purchase_list").ForEach((Element element) => {
				decimal num = element.Field("num").DecimalValue;

				// A base of zero leaves every row unchanged, which also avoids dividing by zero in
				// the modulo.
				if (baseNum.Equals(0)) {
					return;
				}

				if (num <= 0) {
					num = baseNum;
				}
				if (num % baseNum > 0) {
					num = ((int)(num / baseNum) + 1) * baseNum;
				}

				if (num != element.Field("num").DecimalValue) {
					element.SetStyleAttr("background-color", "#20B2AA");
				}
				element.Field("num").SetValue((num).ToGoodsNum());
				element.Field("num2").SetValue((num / element.GetData("unit_ratio", string.Empty).ToDecimal()).ToGoodsTrimNum());
			}, "tr:not(.header):checked");

			ChangePurchaseNum();
		}

		[MouseClick(Selector = "#opt_select_purchase")]
		void OnClickPurchase() {
			if (!Exists("#purchase_list > tr:checked")) {
				Alert("请选择要采购的货品");
				return;
			}

			int[] wareIds = (int[])args.ParamsMap["warehouse_ids"];
			int wareId = 0;
			if (wareIds != null) {
				// Only the first warehouse ID is used as the order's warehouse, and it stays 0
				// when no array was passed.
				wareId = wareIds[0];
			}

			int providerID = args.ParamsMap["provider_id"].ToInteger();
			PurchaseAlarmParams paraPurchaseAlarm = new PurchaseAlarmParams() { providerID = providerID, warehouseID = wareId, warehouseIDs = string.Join(",", wareIds) };
			// The same params object is read again after OK, so any provider or warehouse change
			// the modal makes carries into the order.
			if (DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, paraPurchaseAlarm) == IDOK) {
				Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
				ForEach((Element element) => {
					int specID = element.GetData("spec_id", 0);
					decimal num = element.Field("num").DecimalValue;
					if (num > 0) {
						// Only positive quantities are sent, keyed by spec_id; if two rows share a
						// spec_id, the later row wins.
						specInfo[specID] = num;
					}
				}, "#purchase_list > tr:not(.header):checked");

				PurchaseOrderParam param = new PurchaseOrderParam() { providerID = paraPurchaseAlarm.providerID, warehouseID = paraPurchaseAlarm.warehouseID, specInfo = specInfo };
				DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, param);
			}
		}

		[MouseClick(Selector = "#opt_all_purchase")]
		void OnClickPurchaseAll() {
			if (!Exists("#purchase_list > tr:not(.header)")) {
				Alert("请选择要采购的货品");
				return;
			}
			int[] wareIds = (int[])args.ParamsMap["warehouse_ids"];
			int wareId = 0;
			if (wareIds != null) {
				wareId = wareIds[0];
			}
			int providerID = args.ParamsMap["provider_id"].ToInteger();
			Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
			ForEach((Element element) => {
				if (element.Parent.Test("tfoot")) {
					return;
				}

				int specID = element.GetData("spec_id", 0);
				decimal num = element.Field("num").DecimalValue;
				if (num > 0) {
					specInfo[specID] = num;
				}
			}, "#purchase_list > tr:not(.header)");
			PurchaseOrderParam param = new PurchaseOrderParam() { providerID = providerID, warehouseID = wareId, specInfo = specInfo };
			DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, param);
		}

		[MouseClick(Selector = "#opt_add_select_spec")]
		void OptAddSelectSpecToPurchaseList() {
			if (!Exists("#purchase_list > tr:checked")) {
				Alert("请选择单品");
				return;
			}

			var providerId = args.ParamsMap["provider_id"];
			var providerName = args.ParamsMap["provider_name"];
			var providerNo = args.ParamsMap["provider_no"];

			ForEach((Element element) => {
				Int32 specID = element.RecId();
				string specNo = element.Field("spec_no").StringValue;
				decimal num = element.Field("num").DecimalValue;
				decimal num2 = element.Field("num2").DecimalValue;
				decimal minNum = element.Field("min_purchase_num").DecimalValue;
				string goodsName = element.GetData("goods_name", string.Empty);
				string goodsNo = element.GetData("goods_no", string.Empty);
				string specName = element.GetData("spec_name", string.Empty);
				string specCode = element.GetData("spec_code", string.Empty);
				decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();

				if (0 < num) {
					// Entries are keyed by spec ID and provider ID joined with "+", and an
					// existing key is never overwritten, so amounts added earlier for the same
					// spec and provider are kept.
					if (args.ProviderGoodsInfo == null
						|| args.ProviderGoodsInfo.GetValue(specID + "+" + providerId, null) == null) {
						Dictionary<string, object> itemElement = new Dictionary<string, object>();
						itemElement["specId"] = specID;
						itemElement["providerId"] = providerId;
						itemElement["providerName"] = providerName;
						itemElement["providerNo"] = providerNo;
						itemElement["specNo"] = specNo;
						itemElement["num"] = num;
						itemElement["num2"] = num2;
						itemElement["minPurchaseNum"] = minNum;
						itemElement["goodsName"] = goodsName;
						itemElement["goodsNo"] = goodsNo;
						itemElement["specName"] = specName;
						itemElement["specCode"] = specCode;
						itemElement["unit_ratio"] = unitRatio;
						args.ProviderGoodsInfo[specID + "+" + providerId] = itemElement;
					}
				}
			}, "#purchase_list > tr:checked");

			Alert("添加成功");
			EndDialog(1);

		}

		[MouseClick(Selector = "#opt_add_all_spec")]
		void OptAddAllSpecToPurchaseList() {
			if (!Exists("#purchase_list > tr:not(.header)")) {
				Alert("无可添加货品");
				return;
			}

			var providerId = args.ParamsMap["provider_id"];
			var providerName = args.ParamsMap["provider_name"];
			var providerNo = args.ParamsMap["provider_no"];

			ForEach((Element element) => {
				if (element.Parent.Test("tfoot")) {
					return;
				}

				Int32 specID = element.RecId();
				string specNo = element.Field("spec_no").StringValue;
				decimal num = element.Field("num").DecimalValue;
				decimal num2 = element.Field("num2").DecimalValue;
				decimal minNum = element.Field("min_purchase_num").DecimalValue;
				string goodsName = element.GetData("goods_name", string.Empty);
				string goodsNo = element.GetData("goods_no", string.Empty);
				string specName = element.GetData("spec_name", string.Empty);
				string specCode = element.GetData("spec_code", string.Empty);
				decimal unitRatio = element.GetData("unit_ratio", string.Empty).ToDecimal();

				if (0 < num) {
					if (args.ProviderGoodsInfo == null
						|| args.ProviderGoodsInfo.GetValue(specID + "+" + providerId, null) == null) {
						Dictionary<string, object> itemElement = new Dictionary<string, object>();
						itemElement["specId"] = specID;
						itemElement["providerId"] = providerId;
						itemElement["providerName"] = providerName;
						itemElement["providerNo"] = providerNo;
						itemElement["specNo"] = specNo;
						itemElement["num"] = num;
						itemElement["num2"] = num2;
						itemElement["minPurchaseNum"] = minNum;
						itemElement["goodsName"] = goodsName;
						itemElement["goodsNo"] = goodsNo;
						itemElement["specName"] = specName;
						itemElement["specCode"] = specCode;
						itemElement["unit_ratio"] = unitRatio;
						args.ProviderGoodsInfo[specID + "+" + providerId] = itemElement;
					}
				}
			}, "#purchase_list > tr:not(.header)");

			Alert("添加成功");
			EndDialog(1);

		}

		[Command(Selector = "#mnu_update_pg_remark")]
		void OnBtnUpdatePgRemark() {
			Element list = Q("#purchase_list");

			List<int> specIds = list.SelectedRowsId();
			if (specIds.Count == 0) {
				Alert("请选择单品");
				return;
			}
			var providerId = args.ParamsMap["provider_id"].ToInteger();
			var providerName = args.ParamsMap["provider_name"].ToString();
			UpdatePgRemarksParams paramUpdatePgRemarks = new UpdatePgRemarksParams() { providerID = providerId, providerName = providerName, specIDs = specIds };
			if (DoModal<UpdatePgRemarksWindow, UpdatePgRemarksParams>(null, paramUpdatePgRemarks) == IDOK) {
				list.DbRefresh();
			}
		}


		[Click(Selector = "#btn_end")]
		void OnClickEnd() {
			// IsEnd tells the caller the user chose to end, and the result 7 separates this from
			// the normal close result of 1.
			args.IsEnd = true;
			EndDialog(7);
		}

		[KeyUp(Selector = "body")]
		void ColseWindow(Element e, KeyArguments evt) {
			if (evt.KeyCode == 90) {
				EndDialog(1);
			}

			if (evt.KeyCode == 81) {
				OptAddSelectSpecToPurchaseList();
			}

			if (evt.KeyCode == 68) {
				OptAddAllSpecToPurchaseList();
			}
		}
	}
	/// <summary>
	/// Input for UpdatePgRemarksWindow: the provider and the spec IDs whose provider-goods remark
	/// will be replaced.
	/// </summary>
	class UpdatePgRemarksParams {
		public int providerID;
		public string providerName;
		public List<int> specIDs;
	}

	/// <summary>
	/// Small dialog that writes one remark text to every listed spec for the given provider.
	/// </summary>
	[Window(View = "purchase/purchase_auto/purchase_alarm_update_pg_remark.html", Title = "修改供应商货品备注", Width = 320, Height = 150)]
	class UpdatePgRemarksWindow : BaseWindow<UpdatePgRemarksParams> {

		public UpdatePgRemarksWindow() {
		}

		[Click(Selector = "#btn_save")]
		void OnClickSaveProviderGoodsRemark() {
			// Requires a non-zero provider, a spec list and a non-empty remark before calling
			// purchase.ProviderGoods.updateRemarks; each failed check alerts and keeps the dialog
			// open.
			if (args != null) {
				if (args.providerID == 0) {
					Alert("无效的供应商");
					return;
				}
				if (args.specIDs == null) {
					Alert("请选择要修改备注的单品");
					return;
				}
				string remark = Q("[field=pg_remark]").StringValue;
				if (string.IsNullOrEmpty(remark)) {
					Alert("备注信息为空");
					return;
				}
				DB.Call("purchase.ProviderGoods.updateRemarks", args.providerID, args.providerName, args.specIDs, remark);
				Alert("修改成功！");
				EndDialog(1);
			}
		}
	}

	/// <summary>
	/// Input and output of PurchaseAutoConditionWindow; the warehouse, provider and spec fields are
	/// overwritten when the alarm window returns OK.
	/// </summary>
	class PurchaseAutoConditionParams {
		public int warehouseID;
		public int providerID;
		public string type = string.Empty;
		public string warehouseIDs = string.Empty;
		public string handleType = string.Empty;
		public Dictionary<int, decimal> specInfo;
	}

	/// <summary>
	/// Condition form for smart purchasing in either custom or alarm mode, chosen by args.type.
	/// </summary>
	[Window(Title = "智能采购条件", View = "purchase/purchase_auto/purchase_auto_condition.html", Style = Style.WS_DLGFRAME, Width = 800, Height = 580)]
	class PurchaseAutoConditionWindow : BaseWindow<PurchaseAutoConditionParams> {

		public PurchaseAutoConditionWindow() {
		}
		protected override void OnLoad() {
			// An empty type cannot choose a mode, so the dialog alerts and closes at once.
			if (string.IsNullOrEmpty(args.type)) {
				Alert("类型错误");
				EndDialog(1);
				return;
			}
			if (args.type.Equals("custom")) {
				Q("body").SetAttr("show_mode", "custom");
				Q("#auto_info").Xcall("select", "custom");
				// The warehouse list passed in is set first, so a saved condition that contains
				// the warehouse selector field replaces it.
				Q("#sel_ware_custom").SetValue(args.warehouseIDs);
				string jsonCfg = DB.Cfg.Get("purchase_custom_condition", string.Empty);
				if (string.IsNullOrEmpty(jsonCfg)) {
					return;
				}
				IDictionary<string, object> focusBindItems = (IDictionary<string, object>)JSON.SafeDecode((DB.Cfg.Get("purchase_custom_condition", string.Empty)));
				// Each saved key is matched to a field of the same name; keys with no matching
				// field are skipped.
				foreach (KeyValuePair<string, object> key in focusBindItems) {
					Element linkTo = ElementExtension.Field(this, key.Key);
					if (linkTo != null) {
						linkTo.SetValue(key.Value);
					}
				}
			}
			// Only "alarm" restores saved alarm conditions here, so any other type leaves the form
			// at its defaults.
			if (args.type.Equals("alarm")) {
				Q("body").SetAttr("show_mode", "alarm");
				Q("#auto_info").Xcall("select", "alarm");
				Q("#sel_ware_alarm").SetValue(args.warehouseIDs);
				string jsonCfg = DB.Cfg.Get("purchase_alarm_condition", string.Empty);
				if (string.IsNullOrEmpty(jsonCfg)) {
					return;
				}
				IDictionary<string, object> focusBindItems = (IDictionary<string, object>)JSON.SafeDecode((DB.Cfg.Get("purchase_alarm_condition", string.Empty)));
				foreach (KeyValuePair<string, object> key in focusBindItems) {
					Element linkTo = ElementExtension.Field(this, key.Key);
					if (linkTo != null) {
						linkTo.SetValue(key.Value);
					}
				}
			}
		}

		[Click(Selector = "#btn_save")]
		void OnClickSave() {
			if (!Validate()) {
				return;
			}

			PurchaseAlarmParams param = new PurchaseAlarmParams() { providerID = args.providerID, type = args.type };
			if (args.type.Equals("custom")) {
				// Fields marked not_update or not_insert are left out of both the saved JSON and
				// the values passed on.
				var autoInfo = Q(@"[name='custom']").Inputs("[field]:not([not_update]):not([not_insert])");
				if (!Q("#sel_ware_custom").BoolValue) {
					Alert("请选择采购仓库");
					return;
				}
				autoInfo["sel_ware_custom"] = Q("#sel_ware_custom").StringValue;
				autoInfo["custom_type"] = Q(@"[name='custom_type']:checked").Attr("value");
				// Saving happens before the alarm window opens, so the conditions are kept even if
				// that window is cancelled.
				DB.Cfg["purchase_custom_condition"] = JSON.Stringify(autoInfo);
				param.warehouseIDs = (string)autoInfo["sel_ware_custom"];
				param.autoInfo = autoInfo;

			} else {
				var autoInfo = Q(@"[name='alarm']").Inputs("[field]:not([not_update]):not([not_insert])");
				if (!Q("#sel_ware_alarm").BoolValue) {
					Alert("请选择采购仓库");
					return;
				}
				autoInfo["sel_ware_alarm"] = Q("#sel_ware_alarm").StringValue;
				DB.Cfg["purchase_alarm_condition"] = JSON.Stringify(autoInfo);
				param.warehouseIDs = (string)autoInfo["sel_ware_alarm"];
				param.autoInfo = autoInfo;
			}

			// The handle type travels inside autoInfo for the alarm window, but it is added after
			// saving, so it is not part of the saved JSON.
			param.autoInfo.Add("handleType", args.handleType);
			if (DoModal<PurchaseAlarmWindow, PurchaseAlarmParams>(null, param) == IDOK) {
				//更新下原参数
				args.warehouseIDs = param.warehouseIDs;
				args.warehouseID = param.warehouseID;
				args.providerID = param.providerID;
				args.specInfo = param.specInfo;
				EndDialog(1);
			}

		}
	}
}
