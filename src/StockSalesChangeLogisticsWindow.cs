/*
 * Lets a user change the logistics of a shipped stockout order and, optionally, its receiver
 * details, then submits everything in one exchangeLogisticsOrder server call. The "modify info"
 * checkbox drives editing: ChangeModifyValue enables or disables the editable fields, and
 * unchecking the box restores the receiver values from args.tradeInfo and marks them fuzzy again.
 * The decrypt icons on the receiver fields fetch plain text. Shops outside
 * limitAllDecodePlatformList get all three fields at once through showAllPlainInfo, while listed
 * shops decrypt only the clicked field. The two address buttons send the address text to the
 * server and fill province, city, district and address from the result. originData is shared
 * state: save rebuilds it from the form, and recovery replaces it with a copy of args.tradeInfo.
 */
namespace LorreZo.Control
{
	using System;
	using System.Collections.Generic;
	using CommonUtil;
	using Htmlayout;
	using Model;

	/// <summary>
	/// 发货后物流变更
	/// </summary>
	[Window(
		View = "stock/stock_sales/stock_sales_multi_logistics.html", 
		Title = "发货后物流变更",
		Width = 800, 
		Height = 600)]
	class StockSalesChangeLogisticsWindow : StockSalesMultiLogisticsWindow
	{
		public const int INDEX_PARAM_PHONE = 1;
		public const int INDEX_PARAM_NAME = 2;
		public const int INDEX_PARAM_ADDRESS = 3;

		/// <summary>
		/// 保存可修改的数据
		/// </summary>
		private IDictionary<String, Object> originData = new Dictionary<String, Object>();

		/// <summary>
		///修改信息复选按钮状态改变
		///</summary>
		[ButtonStateChanged("#is_modify_info")]
		void ModifyFlagChanged()
		{
			// The handler reads the checkbox after its state has changed, so false here means the
			// user has just unchecked it.
			Boolean isModifyInfo = Q("#is_modify_info").BoolValue;
			if (isModifyInfo == false)
			{
				// If the user declines, the box is set back to checked, so the fields keep their
				// editable state and current values.
				if (Confirm("是否放弃修改地址，将地址变更为原地址？"))
				{
					// The fields are locked first and then refilled from the trade data, so the
					// restored values end up in disabled, fuzzy-marked fields.
					ChangeModifyValue(false);
					RecoveryOriginData();
				}
				else
				{
					Q("#is_modify_info").SetValue(true, true);
				}
			}
			else
			{
				ChangeModifyValue(true);
			}
		}

		/// <summary>
		///保存变更物流
		///</summary>
		[Click("#btn_ok")]
		void OnClickBtnSave()
		{
			// args.logisticsID is the value later sent to the server as the logistics company.
			int logisticsID = Q("#logistics_id").IntegerValue;
			args.logisticsID = logisticsID;

			int count = Q("#count").IntegerValue;
			int rule = Q("#rule").IntegerValue;
			int inc = Q("#auto_inc_val").IntegerValue;
			String remark = Q("#remark").StringValue;
			//禁止生成物流超过后台配置数量
			int maxCount = Model.DB.Cfg.Get("logistics_multiple_count", 10);
			if (count > maxCount)
			{
				Alert("一次生成不得超过" + maxCount + "单");
				return;
			}
			//是否改了收件人信息
			Boolean isChangeReceiverInfo = false;
			Element receiverMobileElement = Q("#receiver_mobile");
			// Only a mobile number the user has edited (ReceiverMobileChanged sets the changed
			// attribute) and that still contains * triggers the prompt. Confirming lets the save
			// continue.
			if (receiverMobileElement.AttrExists("changed") && receiverMobileElement.StringValue.Contains("*"))
			{
				isChangeReceiverInfo = true;
				if (!Confirm("手机号不能包含*,是否忽略对手机号码修改?"))
				{
					return;
				}
			}
			// An edited name counts as changed receiver info even without *, which feeds the
			// masked-character check further down.
			if (Q("#receiver_name").AttrExists("changed"))
			{
				isChangeReceiverInfo = true;
			}

			String logisticsNo = Q("#logistics_no").StringValue;
			Decimal weight = Q("#weight").DecimalValue;
			Boolean isModifyInfo = Q("#is_modify_info").BoolValue;
			String pddSecret = Q("[field='oaid_md5']").StringValue;
			int shopPlatformId = Q("[field='shop_platform_id']").IntegerValue;
			String receiverName = Q("#receiver_name").StringValue;
			String receiverMobile = receiverMobileElement.StringValue;
			String receiverAddress = Q("#receiver_address").StringValue;
			int platformId = args.tradeInfo.GetValue("platform_id", 0).ToInteger();
			Boolean ignoreTelNo = Q("#ignore_telno").BoolValue;

			//放心购非拆分单复制补发时需要校验“全加密或全不加密”
			if (69.Equals(shopPlatformId) && platformId == 0)
			{
				// Together the two conditions reject only a mix: the save passes when all three
				// fields contain * or none do. For example, a masked name and mobile with a plain
				// address makes both conditions true and shows the alert.
				if (!receiverName.Contains("*") || !receiverMobile.Contains("*") || !receiverAddress.Contains("*"))
				{
					if (receiverName.Contains("*") || receiverMobile.Contains("*") || receiverAddress.Contains("*"))
					{
						Alert("放心购平台复制补发订单请全部修改订单收件人信息或不修改订单收件人信息");
						return;
					}
				}
			}

			//大V店非拆分单复制补发时需要校验“全加密或全不加密”
			if (65.Equals(shopPlatformId) && platformId == 0)
			{
				// For this platform the all-or-none rule applies only when the oaid_md5 field is
				// non-empty.
				if (pddSecret.Length > 0)
				{
					if (!receiverName.Contains("*") || !receiverMobile.Contains("*") || !receiverAddress.Contains("*"))
					{
						if (receiverName.Contains("*") || receiverMobile.Contains("*") || receiverAddress.Contains("*"))
						{
							Alert("大V店平台复制补发订单请全部修改订单收件人信息或不修改订单收件人信息");
							return;
						}
					}
				}
			}

			//拼多多校验“手机号不能包含*”
			if (isChangeReceiverInfo && pddSecret.Length > 0 && !ShopPlatformId.limitAllDecodePlatformList.Contains(shopPlatformId))
			{
				// This check covers only name and mobile; an address containing * is not rejected
				// here.
				if (receiverName.Contains("*") || receiverMobile.Contains("*"))
				{
					Alert("收件人/手机号不合法，不能包含*");
					return;
				}
			}
			
			// Add throws on a duplicate key, so the dictionary is cleared first. The submitted
			// data then reflects the form exactly as it is at save time, including the selected
			// province, city and district values.
			originData.Clear();
			originData.Add("receiver_name", receiverName);
			originData.Add("receiver_mobile", receiverMobile);
			originData.Add("province", Q("#province").GetValue());
			originData.Add("city", Q("#city").GetValue());
			originData.Add("district", Q("#district").GetValue());
			originData.Add("receiver_address", receiverAddress);

			// The checkbox value is kept only when args.isParentWaybill is also true; otherwise
			// false is sent.
			Boolean isParentGet = Q("#is_parent_get").BoolValue;

			if (args.isParentWaybill && isParentGet)
			{
				isParentGet = true;
			}
			else
			{
				isParentGet = false;
			}

			// This flag is read from the LDB configuration, not DB, and defaults to false when
			// unset.
			var needValidate = Model.LDB.Cfg.Get("stockout_sales_addlogistics_logistics", false);
			try
			{
				using (Model.DB.Protect(true, 180000))
				{
					Model.DB.Call("wms.stockout.Sales.exchangeLogisticsOrder",
						args.stockoutID,
						args.logisticsID, // 物流公司
						isModifyInfo,// 是否修改了物流信息
						originData,// 修改的物流信息
						weight,
						logisticsNo,
						count,
						rule,
						inc,
						remark,
						args.freeMode,
						isParentGet,
						needValidate,
						ignoreTelNo
					);
					// The dialog closes with 1 only when the server call returns without throwing;
					// any exception leaves it open.
					EndDialog(1);
				}
			}
			catch (Exception e)
			{
				// A server error about landline or mobile characters is replaced with a hint to
				// tick the option read from #ignore_telno. Every other error is shown with its
				// original message.
				if (e.Message.Contains("固话和手机只能包含"))
				{
					throw new AlertException("固话参数错误，请勾选“不传订单固话”后再进行物流变更。");
				}
				else
				{
					throw new AlertException(e.Message);
				}
			}
		}

		/// <summary>
		/// 手机号发生了改变
		/// </summary>
		[EditValueChanged("#receiver_mobile")]
		void ReceiverMobileChanged()
		{
			// The changed marker set here is what the save check reads, and the decrypt handlers
			// remove it after writing plain values.
			Q("#receiver_mobile").SetAttr("changed", "changed", true);
		}

		/// <summary>
		/// 收件人或地址点击解密事件
		/// </summary>
		[Event(Code = 1, Cmd = 32771, Target = "#receiver_name,#receiver_address")]
		void OnShowAddr(Element e, MouseArguments evt)
		{
			// Only clicks on the field's icon decrypt; clicks elsewhere in the field do nothing.
			if (!evt.IsOnIcon)
			{
				return;
			}

			// Shops not in limitAllDecodePlatformList decrypt name, mobile and address together;
			// listed shops decrypt only the clicked field below.
			if (!ShopPlatformId.limitAllDecodePlatformList.Contains(Q("[field='shop_platform_id']").IntegerValue))
			{
				showAllPlainInfo();
				return;
			}

			int tradeId = (int)args.tradeInfo.GetValue("trade_id", 0);
			String field = e.Attr("field");
			// The clicked element's field attribute selects which value the server returns for
			// this trade.
			IDictionary<String, Object> tradePlain = (IDictionary<String, Object>)Model.DB.Call("sales.TradeQuery.getTradePlain", tradeId, field, 0, 0, String.Empty);
			String plain = String.Empty;
			// When pdd_decode is false, the returned pwd is used directly as the plain text.
			// Otherwise CallPddGetPlain is called with the shop, tid, pwd, field and account from
			// the same result.
			if (!tradePlain["pdd_decode"].ToBool())
			{
				plain = tradePlain["pwd"].ToString();
			}
			else
			{
				plain = Utils.CallPddGetPlain(tradePlain["shop_id"].ToString(), tradePlain["tid"].ToString(), tradePlain["pwd"].ToString(), tradePlain["field"].ToString(), tradePlain["account"].ToString(), "0");
			}

			// Only receiver_name and receiver_address are written; any other field value leaves
			// the element untouched.
			switch (field)
			{
				case "receiver_name":
					e.SetValue(plain, true).
						RemoveAttr("changed", true).
						RemoveAttr("fuzzy", true);
					break;
				case "receiver_address":
					e.SetValue(plain, true).
						RemoveAttr("changed", true).
						RemoveAttr("fuzzy", true);
					break;
			}

			// The read-only state is cleared only while the modify box is checked, so a decrypted
			// value becomes editable only in edit mode.
			Boolean isModifyInfo = Q("#is_modify_info").BoolValue;
			if (isModifyInfo)
			{
				e.SetState(0, ElementState.STATE_READONLY, true);
			}
		}

		/// <summary>
		/// 手机号点击解密事件
		/// </summary>
		[Event(Code = 1, Cmd = 32771, Target = "#receiver_mobile")]
		Boolean OnShowPhone(Element e, MouseArguments evt)
		{
			// Every path returns false.
			if (!evt.IsOnIcon)
			{
				return false;
			}

			if (!ShopPlatformId.limitAllDecodePlatformList.Contains(Q("[field='shop_platform_id']").IntegerValue))
			{
				showAllPlainInfo();
				return false;
			}
			// Decrypting the mobile number is handed to PddViewCheckWindow.setPddVirtualFields
			// with the element, the trade ID and the receiver_mobile field.
			PddViewCheckWindow pvc = new PddViewCheckWindow();
			int tradeId = (int)args.tradeInfo.GetValue("trade_id", 0);
			pvc.setPddVirtualFields(e, 0, tradeId, "receiver_mobile", true);
			Boolean isModifyInfo = Q("#is_modify_info").BoolValue;

			//解密之后移除fuzzy属性
			e.RemoveAttr("fuzzy", true);

			//解密完成后要开启编辑
			if (isModifyInfo)
			{
				e.SetState(0, ElementState.STATE_READONLY, true);
				//解密完成后，允许输入*
				e.SetAttr("filter", "0~9*", true);
			}
			else
			{
				// With the modify box unchecked, the decrypted mobile is made read-only.
				e.SetState(ElementState.STATE_READONLY, 0, true);
			}
			return false;
		}

		private void showAllPlainInfo()
		{
			// A positive report type first opens DecryptSettingWindow, and cancelling it aborts
			// without decrypting. A zero or negative type skips the dialog and sends 0 for both
			// decryptType and expireDate.
			int reportType = (int)Model.DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", args.tradeInfo.GetValue("trade_id", 0));
			int decryptType = 0;
			int expireDate = 0;

			if (reportType > 0)
			{
				DecryptSettingParam decryptSettingParam = new DecryptSettingParam();
				decryptSettingParam.ReportType = reportType;
				if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptSettingParam) != IDOK)
				{
					return;
				}
				decryptType = decryptSettingParam.DecryptType;
				expireDate = decryptSettingParam.ExpireDate;
			}

			var fx = Utils.CallFxgEventId();
			IDictionary<String, Object> trade = (IDictionary<String, Object>)Model.DB.Call("sales.TradeQuery.getAllPlainInfo", args.tradeInfo.GetValue("trade_id", 0), string.Empty, decryptType, expireDate, fx);
			Element modifyArea = Q("#change_logistics_info");
			bool isModifyInfo = Q("#is_modify_info").BoolValue;
			Element element;
			
			element = modifyArea.Field("receiver_mobile");
			// The filter attribute is taken off before the plain number is written and set to 0~9*
			// afterwards, so the value is written without a filter in place.
			element.RemoveAttr("filter", true).
				SetValue(trade["receiver_mobile"].ToString(), true).
				RemoveAttr("changed", true).
				RemoveAttr("fuzzy", true).
				SetAttr("filter", "0~9*", true);
			element = modifyArea.Field("receiver_name");
			element.SetValue(trade["receiver_name"].ToString(), true).
				RemoveAttr("changed", true).
				RemoveAttr("fuzzy", true);

			element = modifyArea.Field("receiver_address");
			element.SetValue(trade["receiver_address"].ToString(), true).
				RemoveAttr("changed", true).
				RemoveAttr("fuzzy", true);

			// As in the single-field handlers, the fields are made editable only when the modify
			// box is checked.
			if (isModifyInfo)
			{
				var state = ElementState.STATE_READONLY;
				modifyArea.Field("receiver_mobile").SetState(0, state, true);
				modifyArea.Field("receiver_name").SetState(0, state, true);
				modifyArea.Field("receiver_address").SetState(0, state, true);
			}
		}

		/// <summary>
		/// 修改物流时是否允许修改信息文本框
		/// </summary>
		/// <param name="canChange">是否修改</param>
		private void ChangeModifyValue(bool canChange)
		{
			// Every .sel_can_modify element is enabled or disabled together from the single flag.
			List<Element> selCanModify = A(".sel_can_modify");
			foreach (Element element in selCanModify)
			{
				if (canChange)
				{
					element.RemoveAttr("disabled", true);
				}
				else
				{
					element.SetAttr("disabled", "disabled", true);
				}
			}

			//开启修改后方便地址解析才显示
			if (canChange)
			{
				// The address parsing area is visible only while editing is allowed.
				Q("#analysis_address").SetStyleAttr("display", "block", true);
			}
			else
			{
				Q("#analysis_address").SetStyleAttr("display", "none", true);
			}

			// The three receiver fields go through fuzzyHandle, so a field still marked fuzzy
			// keeps its current read-only state.
			fuzzyHandle("#receiver_mobile", canChange);
			fuzzyHandle("#receiver_address", canChange);
			fuzzyHandle("#receiver_name", canChange);
		}
		
		[Click("#btn_extract_addr")]
		void OnClickExtractAddr()
		{
			// An empty address stops before the server call. A province_id of 0 in the result
			// counts as a failed parse and fills nothing.
			String address = Q("[field=receiver_address]").StringValue;
			if (address.Length == 0)
			{
				Alert("请先填写地址");
				return;
			}

			IDictionary<String, Object> info = (IDictionary<String, Object>)Model.DB.Call("system.Service.parseAddress", address);
			if ((int)info["province_id"] == 0)
			{
				Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
				return;
			}
			// A warning message is shown, but the parsed values are still written.
			String msg = info["warning_message"].ToString();
			if (!string.IsNullOrEmpty(msg))
			{
				Alert(msg);
			}
			Q("[field='province']").SetValue(info["province_id"], true);
			Q("[field='city']").SetValue(info["city_id"], true);
			Q("[field='district']").SetValue(info["district_id"], true);
			Q("[field='receiver_address']").SetValue(info["address"], true);
			// Name and mobile are overwritten only when the parser returns a non-null, non-empty
			// value. A parsed mobile also loses its fuzzy mark and becomes editable.
			if (info["name"] != null && info["name"].ToString() != string.Empty)
			{
				Q("[field='receiver_name']").SetValue(info["name"], true);
			}
			if (info["mobile"] != null && info["mobile"].ToString() != string.Empty)
			{
				Q("[field='receiver_mobile']")
					.SetValue(info["mobile"], true)
					.RemoveAttr("fuzzy", true)
					.SetState(0, ElementState.STATE_READONLY, true);
			}
			return;
		}

		[Click("#btn_extract_customer_info")]
		void OnClickExtractCustomerInfo()
		{
			// The address field is used as the input text for parsing full customer info, not just
			// the address.
			String address = Q("[field=receiver_address]").StringValue;
			if (address.Length == 0)
			{
				Alert("请先填写客户信息");
				return;
			}

			var info = (IDictionary<String, Object>)Model.DB.Call("sales.TradeManual.parseCustomerInfo", address);
			
			// Name and mobile are written before the province check, so they remain set even when
			// the address part fails to parse.
			Q("[field='receiver_name']").SetValue(info["receiver_name"], true);
			Q("[field='receiver_mobile']").SetValue(info["receiver_mobile"], true);

			if ((int)info["province_id"] == 0)
			{
				Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
				return;
			}
			Q("[field='province']").SetValue(info["province_id"], true);
			Q("[field='city']").SetValue(info["city_id"], true);
			Q("[field='district']").SetValue(info["district_id"], true);
			Q("[field='receiver_address']").SetValue(info["address"], true);
		}
		
		/// <summary>
		/// 处理模糊数据(关闭只读状态，防止文本框被清空)
		/// </summary>
		/// <param name="selector"></param>
		private void fuzzyHandle(String selector, Boolean canChange)
		{
			// A field that carries the fuzzy attribute returns at once, which leaves masked values
			// in whatever read-only state they already have.
			String fuzzy = Q(selector).Attr("fuzzy");
			if(fuzzy != null) return;

			if (canChange)
			{
				Q(selector).SetState(0, ElementState.STATE_READONLY, true);
			}
			else
			{
				Q(selector).SetState(ElementState.STATE_READONLY, 0, true);
			}
		}

		/// <summary>
		/// 记录可修改的值
		/// </summary>
		/// <param name="data"></param>
		private void SaveCanChangeData(IDictionary<String, Object> data)
		{
			// The dictionary is cleared before the six keys are added again, because Add would
			// throw on a key that is already present.
			originData.Clear();
			originData.Add("receiver_name", data["receiver_name"]);
			originData.Add("receiver_mobile", data["receiver_mobile"]);
			originData.Add("province", data["province"]);
			originData.Add("city", data["city"]);
			originData.Add("district", data["district"]);
			originData.Add("receiver_address", data["receiver_address"]);
		}

		/// <summary>
		/// 恢复原始值
		/// </summary>
		private void RecoveryOriginData()
		{
			// 恢复原来的地址信息
			originData = new Dictionary<String, Object>(args.tradeInfo);
			// originData becomes a copy of the whole trade dictionary, not just the six editable
			// keys. Missing keys fall back to an empty string or 0, and each text field is marked
			// fuzzy again.
			Q("#receiver_name").
				SetValue(originData.GetValue("receiver_name", String.Empty), true).
				SetAttr("fuzzy", true, true);

			Q("#receiver_mobile").
				SetValue(originData.GetValue("receiver_mobile", String.Empty), true).
				SetAttr("fuzzy", true, true);

			Q("#province").SetValue(originData.GetValue("province", 0), true);
			Q("#city").SetValue(originData.GetValue("city", 0), true);
			Q("#district").SetValue(originData.GetValue("district", 0), true);

			Q("#receiver_address").
				SetValue(originData.GetValue("receiver_address", String.Empty), true).
				SetAttr("fuzzy", true, true);
		}

	}
}
