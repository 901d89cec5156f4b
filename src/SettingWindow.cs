/*
 * Loads one logistics setting by id into an edit dialog and saves it back. OnLoad reads the
 * record, fetches a JSON field template for the record's ebill API and logistics type, and calls
 * build to generate labelled inputs under #logistics_app_key. build then applies the saved app_key
 * JSON to those inputs and marks unmatched dropdowns with a "-37" placeholder. Selection handlers
 * show or hide sub-fields for particular API/type pairs, and OnLoad runs them once through
 * hideSomeLabel. btn_save validates the form, collects every visible input that has a field
 * attribute into a dictionary, stores it as JSON under app_key and sends the merged setting to the
 * update call.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo;

namespace LorreZo.Control
{
	/// <summary>
	/// The window's view path, title, frame style and size are declared here; args is the
	/// dictionary passed in by the caller.
	/// </summary>
	[Window(View = "setting/logistics/new_setting_toys/setting.html", Title = "物流设置", Style = Style.WS_DLGFRAME, Width = 800, Height = 750)]
	class SettingWindow : BaseWindow<IDictionary<string, object>>
	{
		/// <summary>
		/// appKey holds the saved authorization values as a JSON object; authAppKey holds the JSON
		/// array template that build turns into inputs.
		/// </summary>
		private string appKey = string.Empty;
		private string authAppKey = string.Empty;
		private int logisticsId = 0;
		/// <summary>
		/// Set from setting.Logistics.ebillLogisticsUsed; when true, build locks the generated
		/// authorization rows.
		/// </summary>
		private bool hasRecord = false;
		/// <summary>
		/// Both stay API_NONE until OnLoad reads the record, and build, the change handlers and
		/// btn_save all compare against them.
		/// </summary>
		private int ebillApi = (int)Enum_Ebill_Api.API.API_NONE;
		private int logisticsType = (int)Enum_Ebill_Api.API.API_NONE;
		protected override void OnLoad()
		{
			// With no logistics_id the id stays 0, and btn_save later returns before calling
			// update.
			logisticsId = (int)args.GetValue("logistics_id", 0);
			// The delay-hours row is visible only when this config flag is on.
			bool isOpenLogisticsDelayTime = DB.Cfg.Get("logistics_sync_open_logistics_delay_time", false);
			if (!isOpenLogisticsDelayTime)
			{
				Q("#delay_logistics_sync_hours").SetStyleAttr("display", "none");
			}
			IDictionary<string, object> result = (IDictionary<string, object>)DB.Call("setting.LogisticsSetting.get", logisticsId);
			// A null record returns here, before build, so no authorization inputs are generated
			// and every form field keeps its default.
			if (result == null)
			{
				return;
			}
			hasRecord = (bool)DB.Call("setting.Logistics.ebillLogisticsUsed", logisticsId);

			ebillApi = (int)result.GetValue("ebill_api", 0);
			logisticsType = (int)result.GetValue("logistics_type", 0);
			Q("#logistics_no").SetValue((string)result.GetValue("logistics_no", string.Empty));
			Q("#logistics_name").SetValue((string)result.GetValue("logistics_name", string.Empty));
            Q("#logistics_type").SetValue((string)result.GetValue("logistics_type_name", string.Empty));
            appKey = (string)result.GetValue("app_key", string.Empty);
            // The template depends on the two ids read just above, so this call must follow them.
            authAppKey = (string)DB.Call("setting.Logistics.getAuthParamTemplate", ebillApi, logisticsType);
			// build must run before hideSomeLabel, because the change handlers look up inputs that
			// build creates.
			build();
			Q("#remark").SetValue((string)result.GetValue("remark", string.Empty));
			Q("#volume_weight_ratio").SetValue(result.GetValue("volume_weight_ratio", 0));
			Q("#main_logistics_id").SetValue(result.GetValue("main_logistics_id", 0));
			Q("[qp='commission_ratio']").SetValue(result.GetValue("commission_ratio", 0.0));
			Q("[qp='max_weight']").SetValue(result.GetValue("max_weight", 0.0d));
			Q("[qp='delay_logistics_sync_hours']").SetValue(result.GetValue("delay_logistics_sync_hours", 0));
			Q("#sel_prop1").SetValue(result.GetValue("prop1", string.Empty));
			Q("#sel_prop2").SetValue(result.GetValue("prop2", string.Empty));
			Q("#sel_prop3").SetValue(result.GetValue("prop3", string.Empty));
			Q("#volume_weight_ratio_switch").SetValue(result.GetValue("volume_weight_ratio_switch", 0));
			Q("#volume_type").SetValue(result.GetValue("volume_type", 0));
			Q("#volume_threshold").SetValue(result.GetValue("volume_threshold", 0));
			Q("#volume_weight_ratio_special").SetValue(result.GetValue("volume_weight_ratio_special", 0));
			Q("#is_support_cod").SetValue(result.GetValue("is_support_cod", 0));
			Q("#is_manual").SetValue(result.GetValue("is_manual", 0));
			Q("#is_preset_no").SetValue(result.GetValue("is_preset_no", 0));
			Q("#is_disabled").SetValue(result.GetValue("is_disabled", 0));
			// Users without the disable right see is_disabled but cannot change it.
			if (!DB.Call("setting.EmployeeRights.hasRight", "setting_basic_logistics_disable").ToBool())
			{
				Q("[qp=is_disabled]").SetDisabled(true);
			}
			ControlUtils.LoadCustomPropName(this, CustomAttrType.LOGISTICS_PROP, string.Empty, "#logistics_prop", string.Empty);
			// Applies the commission-ratio rule to the loaded COD value directly, without waiting
			// for a state-change event.
			OnChangeIsSupportCod();
            hideSomeLabel();
        }

		/// <summary>
		/// Each template entry must have "name" and "title", which are read with the indexer. It
		/// becomes a div of class with_label that holds one input, and the name becomes the input's
		/// field attribute and the key used in app_key.
		/// </summary>
		public void build()
		{
			List<object> authApps = (List<object>)CommonUtil.JSON.Decode(authAppKey);
			Element AuthEle = Q("#logistics_app_key");
			bool hasTransmitWeight = false;
			foreach (IDictionary<string, object> formData in authApps)
			{
				string prefix = (string)formData["name"]; // 值
				string title = (string)formData["title"]; // 名称
				string defaultValue = (string)formData.GetValue("default_value", string.Empty);
				string handle = (string)formData.GetValue("handle", string.Empty);
				string linkage = (string)formData.GetValue("linkage", string.Empty);
				string verification = (string)formData.GetValue("verification", string.Empty);
				bool redPoint = (bool)formData.GetValue("redPoint", false);
				string remark = (string)formData.GetValue("remark", title);

				// 打印方式
				if (prefix.Equals("print_data"))
				{
					continue;
				}
                // Either spelling counts, so the extra weight dropdown added after the loop is not
                // duplicated.
                if (prefix.Equals("transmit_weight") || prefix.Equals("transmitWeight"))
                {
                    hasTransmitWeight = true;
                }
				Element ele;
				// A "format" entry makes a dropdown. With a list, option values are the indexes:
				// ["A","B"] gives A=0 and B=1. With a dictionary, the keys are the values.
				if (formData.ContainsKey("format"))
				{
					ele = new Element("widget");
					ele.SetAttr("type", "select-dropdown");
					object options = formData["format"];
					if (options is List<object>)
					{
						List<object> listOpt = (List<object>)options;
						for (int i = 0; i < listOpt.Count; i++)
						{
							object text = listOpt[i];
							ele.Append(new Element("option", text).SetAttr("value", i));
						}
					}
					else if (options is IDictionary<string, object>)
					{
						IDictionary<string, object> listOpt = (IDictionary<string, object>)options;
						foreach (var vo in listOpt)
						{
							ele.Append(new Element("option", vo.Value).SetAttr("value", vo.Key));
						}
					}
				}
				else if (formData.ContainsKey("shop_type")) // 店铺
				{
					RowSet shopRs = null;
					// A "shop_type" entry makes a searchable shop dropdown whose first option is
					// "无" with value 0.
					object shopType = formData["shop_type"];

					// 针对快手联村特殊处理
					if (shopType.Equals((int)Shop_Type.SHOP_TYPE.KS_OUTSIDE_SHOP))
					{
						shopType = "69#139";
					}
					// 适配上面这样的 多个平台处理为  69#139 
					if (shopType is string)
					{
						shopRs = DB.Rows("setting.Shop.queryByPlatformList", shopType);
					}
					else
					{
						shopRs = DB.Rows("setting.Shop.queryByPlatform", shopType);
					}

					ele = new Element("widget");
					ele.SetAttr("type", "select-dropdown");
					ele.SetAttr("class", "dd_search");
					ele.Append(new Element("option", "无").SetAttr("value", 0));

					foreach (Row row in shopRs)
					{
						ele.Append(new Element("option", row["shop_name"]).SetAttr("value", row["shop_id"]));
					}
				}
				else // 文本框
				{
					ele = new Element("edit");
				}
				// desc is shown as the input's novalue attribute.
				if (formData.ContainsKey("desc"))
				{
					ele.SetAttr("novalue", (string)formData["desc"]);
				}

				ele.SetAttr("field", prefix);
				Element div = new Element("div", title);
				div.SetAttr("class", "with_label");
				div.Append(ele);
				AuthEle.Append(div);
			}

			// 如果没有重量字段,并且有接入重量
			if (!hasTransmitWeight && AuthUiBuilder.allowTransmitWeightEbillSet.Contains(ebillApi))
			{
				// Added only when the template lacks a weight field and the API is in
				// allowTransmitWeightEbillSet. 否 (0) is appended before 是 (1).
				Element transmitEle = new Element("widget");
				transmitEle.SetAttr("type", "select-dropdown");
				Element transmitEleYes = new Element("option", "是").SetAttr("value", "1");
				Element transmitEleNo = new Element("option", "否").SetAttr("value", "0");
				transmitEle.Append(transmitEleNo);
				transmitEle.Append(transmitEleYes);
				transmitEle.SetAttr("field", "transmit_weight");

				Element div = new Element("div", "是否传递重量");
				div.SetAttr("class", "with_label");
				div.Append(transmitEle);
				AuthEle.Append(div);
			}

			// A null, empty or invalid app_key decodes to null, which skips value restoration and
			// all prohibit marking.
			var authorizeInfo = (IDictionary<string, object>)JSON.SafeDecode(appKey, null);
			if (authorizeInfo != null)
			{
				// 遍历总值, 相同就设置, 不相同设置prohibit=1
				foreach(var pair in authorizeInfo)
				{
					// Saved keys that have no generated input are ignored.
					var field = AuthEle.Field(pair.Key);
					if (field == null)
					{
						continue;
					}

					field.SetValue(pair.Value);
					// A dropdown keeps its old value when the saved value matches none of its
					// options, so comparing the control's value with the saved value's string
					// shows the mismatch. For example, a saved "5" against options 0 to 2 gets
					// prohibit.
					if (!field.StringValue.Equals(pair.Value == null? null : pair.Value.ToString()))
					{
						// 如果为下拉的值和读取的不一致,说明是不可用的,必须显示要提示用户最新的可用的值
						field.SetAttr("prohibit", "1");
					}
				}

				// 遍历所有的下拉
				AuthEle.A("div > widget")
					.FindAll(e => !authorizeInfo.ContainsKey(e.Attr("field")))
					.ForEach(e => e.SetAttr("prohibit", "1"));
				// The statement above also marks widgets whose field is absent from app_key. Each
				// marked widget now gets a "-37" option inserted first in its popup.
				AuthEle.A("div > widget")
					.FindAll(e => e.AttrExists("prohibit"))
					.ForEach(e => new Element("option", "请选择(automatically)").SetAttr("value", "-37").AppendToIndex(e.Q("popup"), 0));
				// Selecting "-37" makes btn_save refuse to save until the user picks a real
				// option.
				AuthEle.A("div > widget")
					.FindAll(e => e.AttrExists("prohibit"))
					.ForEach(e => e.SetValue("-37"));	// 设置默认选择自动匹配
			}

			// 发货设置后, 不允许修改类型
			if (hasRecord)
			{
				// Every row is disabled first, then rows holding prohibited widgets are re-enabled
				// so the user can still resolve them. Reversing the order would lock those rows
				// too.
				A("#logistics_app_key > div").ForEach(e => e.SetDisabled());
				A("#logistics_app_key > div > widget")
					.FindAll(e => e.AttrExists("prohibit")).ForEach(e => e.Parent.SetEnabled());
			}
		}

		/// <summary>
		/// Commission ratio is editable only while COD is on; turning COD off disables it and
		/// resets it to 0.0.
		/// </summary>
		[ButtonStateChanged("[qp='is_support_cod']")]
		void OnChangeIsSupportCod()
		{
			bool isSupportCod = Q("[qp='is_support_cod']").BoolValue;
			if (isSupportCod)
			{
				Q("[qp='commission_ratio']").SetEnabled();
			}
			else
			{
				Q("[qp='commission_ratio']").SetDisabled().SetValue(0.0d);
			}
		}

		[Click("#close")]
		void close()
		{
			// Uses the same result code as a successful save; only a save adds "success" to args.
			EndDialog(1);
		}

		[Click("#btn_save")]
		void btn_save()
		{
			// Logistics number and name must be non-blank after trimming.
			if (Q("#logistics_no").GetValue().ToString().Trim().Equals(string.Empty))
			{
                Alert("请填写物流编号");
                return;
			}

			if (Q("#logistics_name").GetValue().ToString().Trim().Equals(string.Empty))
			{
                Alert("请填写物流名称");
				return;
			}
			decimal commissionRatio = Q("[qp='commission_ratio']").DecimalValue;
			// A ratio of exactly 1 is accepted; anything above it is rejected.
			if (commissionRatio > 1)
			{
                Alert("佣金比例不能大于1");
				return;
			}

            if (!Validate())
            {
                return;
            }
            Dictionary<string, object> authorizeInfo = new Dictionary<string, object>();
			// Visits every element with a field attribute and skips those whose parent row has
			// display none, so fields hidden by the change handlers are not saved.
			ForEach(element =>
			{
				if ("none".Equals(element.Parent.StyleAttr("display")))
				{
					return;
				}
				// A value equal to long.MaxValue's text is replaced by the first child's value
				// attribute.
				if (element.StringValue.Equals(long.MaxValue.ToString()))
				{
					authorizeInfo[element.Attr("field")] = element.Child(0).Attr("value");
				}
				else
				{
					authorizeInfo[element.Attr("field")] = element.Value;
				}
				// Null values are stored as an empty string.
				if (authorizeInfo[element.Attr("field")] == null)
				{
					authorizeInfo[element.Attr("field")] = string.Empty;
				}
				// A "-37" placeholder still selected aborts the save through AlertException.
				if (authorizeInfo[element.Attr("field")].ToString().Equals("-37"))
				{
					throw new AlertException("存在未选择的增值服务, 请选择后再保存");
				}
			}, "[field]");
			// The returned value is not read; this call runs before the remaining form checks.
			DB.Call("setting.LogisticsAppKey.check", ebillApi, logisticsType, authorizeInfo);
			// Fields flagged invalid by the view block saving and receive focus.
			if (Q("#content_box").Exists("[qp=volume_weight_ratio][invalid]"))
			{
				Alert("请输入有效的抛重比");
				Q("#content_box [qp=volume_weight_ratio]").SetState(ElementState.STATE_FOCUS);
				return;
			}
			// When transmit_goods has an option whose text contains 自定义 and value 3 is selected,
			// custom_name must be non-blank.
			if (Q("[field='transmit_goods']") != null)
			{
				int transmitValue = (int)Q("[field='transmit_goods']").Value;
				bool hasCustom = Q("[field='transmit_goods']").A("option").Exists(e => e.Text.Contains("自定义"));
				if (transmitValue == 3 && hasCustom)
				{
					if (string.IsNullOrWhiteSpace(Q("[field='custom_name']")?.Value?.ToString()))
					{
						Alert("请输入自定义的商品名称！");
						return;
					}
				}
			}
			// Collects the qp-tagged fields of #content_box into the dictionary that becomes the
			// update payload.
			Dictionary<string, object> logisticsSetting = Q("#content_box").ToQueryParam();
			// Disabling a setting whose main_logistics_id is -1 asks for confirmation first, and
			// cancelling aborts the save.
			if (logisticsSetting["main_logistics_id"].ToInteger() == -1 && logisticsSetting["is_disabled"].ToBool())
			{
				if (!Confirm("停用主物流后，子物流关联关系将被清除"))
				{
					return;
				}
			}
			string message = string.Empty;

			// Normalises the switch to a bool: "0" gives false and any other value gives true.
			logisticsSetting["volume_weight_ratio_switch"] = logisticsSetting["volume_weight_ratio_switch"].ToString().Equals("0") ? false : true;
			if ((bool)logisticsSetting["volume_weight_ratio_switch"])
			{
				// When the switch is on, the threshold and the special ratio must both be present
				// and non-zero. A non-numeric string makes Decimal.Parse throw.
				if (logisticsSetting["volume_threshold"] == null || (string)logisticsSetting["volume_threshold"] == string.Empty || Decimal.Parse((string)logisticsSetting["volume_threshold"]) == 0)
				{
					Alert("体积/长宽高之和阈值必须填写且大于0");
					return;
				}
				if (logisticsSetting["volume_weight_ratio_special"] == null || (string)logisticsSetting["volume_weight_ratio_special"] == string.Empty || Decimal.Parse((string)logisticsSetting["volume_weight_ratio_special"]) == 0)
				{
					Alert("分区抛重比必须填写且大于0");
					return;
				}
				logisticsSetting["volume_type"] = Q("[qp='volume_type']").GetValue();
			}
			else
			{
				// When the switch is off, the zone fields are stored as 0 and "0.0000" whatever
				// the form shows.
				logisticsSetting["volume_type"] = 0;
				logisticsSetting["volume_threshold"] = "0.0000";
				logisticsSetting["volume_weight_ratio_special"] = "0.0000";
			}
			if (Q("#content_box").Exists("[qp=delay_logistics_sync_hours][invalid]"))
			{
				Alert("请输入有效数字");
				Q("[qp=delay_logistics_sync_hours]").SetState(ElementState.STATE_FOCUS);
				return;
			}
            // For this PDD type, a timed-delivery value in the set blocks saving unless the config
            // entry keyed by that value exists and is not "1".
            if (ebillApi == (int)Enum_Ebill_Api.API.API_PDD
				&& logisticsType == (int)Enum_Ebill_Api.Type.TYPE_PDD_SFSYDWGCJZF)
            {
				String timedDelivery = (string)authorizeInfo["$TIMED-DELIVERY-value"];
				HashSet<String> pddTimedDeliverySFTYKY = new HashSet<String>();
				pddTimedDeliverySFTYKY.Add("SE010101");
				if (pddTimedDeliverySFTYKY.Contains(timedDelivery))
                {
					String sfky_tyky_json = DB.Cfg.Get("pdd_sfky_service_barrier_" + timedDelivery);
					if (sfky_tyky_json == null || sfky_tyky_json.Equals("1"))
					{
                        Alert("该类型需联调后使用，请联系您的实施人员。");
                        return;
					}
				}
			}
            // The authorization dictionary goes into the payload as JSON, together with the API
            // and type loaded in OnLoad.
            logisticsSetting.Add("app_key", CommonUtil.JSON.Stringify(authorizeInfo));
			logisticsSetting.Add("ebill_api", ebillApi);
			logisticsSetting.Add("logistics_type", logisticsType);
			// With id 0 the method returns here, without saving or closing.
			if (logisticsId == 0)
			{
				return;
			}
			// An empty message from update means success; otherwise the returned text is shown.
			message = (string)DB.Call("setting.LogisticsSetting.update", logisticsId, logisticsSetting);

            Alert(string.IsNullOrEmpty(message) ? "保存成功！" : message);
			// Evicts the cached result of this query after the update.
			Cache.RemoveSQL("setting.Logistics.salesAll");
			// Marks success in args before closing, so the caller can tell a save from a plain
			// close.
			args.Add("success", 1);
			EndDialog(1);
		}

		/// <summary>
		/// Loads the setting for lId and warns about insured value for the Douyin and JDKY pair. It
		/// returns true on every path, including a missing record. Its locals shadow the fields of
		/// the same names.
		/// </summary>
		public bool avalanche(int lId)
		{
			IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("setting.LogisticsSetting.get", lId);
			if (data == null)
			{
				return true;
			}
			int ebillApi = (int)data.GetValue("ebill_api", 0);
			int logisticsType = (int)data.GetValue("logistics_type", 0);
			if (ebillApi == (int)Enum_Ebill_Api.API.API_DOUYIN
				&& logisticsType == (int)Enum_Ebill_Api.Type.TYPE_JDKY
				)
			{
				Alert("抖音京东快运要求必须保价,\n请联系快递服务商进行金额配置");
			}
			return true;
		}

		/// <summary>
		/// Runs each change handler once on the loaded selections. Every handler returns early when
		/// its field was not generated, because Q then yields null.
		/// </summary>
		private void hideSomeLabel()
		{
			// 回调触发界面元素的显示和隐藏
			ChangeDeliveryType(Q("[field='delivery_type']"));
			ChangeInsuresType(Q("[field='insures_type']"));
            ChangeSFBrandCode(Q("[field='brand_code']"));
            ChangeTransmitGoods(Q("[field='transmit_goods']"));
        }

        /// <summary>
        /// 顺丰菜鸟适配
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field='brand_code']")]
        private void ChangeSFBrandCode(Element e) 
        {
            // Called with null from hideSomeLabel when the template has no brand_code.
            if (e == null)
            {
                return;
            }
            // For the SF Cainiao type, "SF" shows product_code-SF and hides product_code-FOP; any
            // other value shows them the other way round.
            if (ebillApi == (int)Enum_Ebill_Api.API.API_SF && logisticsType == (int)Enum_Ebill_Api.Type.TYPE_SF_CAINIAO)
            {
                switch (e.StringValue)
                {
                    case "SF":
                        Q("[field = 'product_code-SF']").Parent.SetStyleAttr("display", "block");
                        Q("[field = 'product_code-FOP']").Parent.SetStyleAttr("display", "none");
                        break;
                    default:
                        Q("[field = 'product_code-FOP']").Parent.SetStyleAttr("display", "block");
                        Q("[field = 'product_code-SF']").Parent.SetStyleAttr("display", "none");
                        break;
                }
                return;
            }
			// For the JD Cainiao type, the field names use underscores. Each known brand sets the
			// size and weight state, shows at most one product_code row, and passes the brand to
			// SfHideManage. Any other value changes nothing.
			if (ebillApi == (int)Enum_Ebill_Api.API.API_JD && logisticsType == (int)Enum_Ebill_Api.Type.TYPE_JD_CAINIAO)
			{
				switch (e.StringValue)
				{
					case "none":
						setLwhValueAndEditStatus(0, true, false);
						Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "none");
						Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "none");
						Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "none");
						SfHideManage(e.StringValue);
						break;
					case "SF":
						setLwhValueAndEditStatus(0, true, true);
						Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "block");
						Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "none");
						Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "none");
						SfHideManage(e.StringValue);
						break;
					case "FOP":
						setLwhValueAndEditStatus(1, false, false); //加速上岸必须选择长宽高
						Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "none");
						Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "block");
						Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "none");
						SfHideManage(e.StringValue);
						break;
					case "FW":
						setLwhValueAndEditStatus(0, true, false);
						Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "none");
						Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "none");
						Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "block");
						SfHideManage(e.StringValue);
						break;
				}
			}
		}

		/// <summary>
		/// canEdit only enables transmit_lwh and leaves its value. Otherwise value is written and
		/// the field is locked. showWeight shows or hides both the weight widget and its row.
		/// </summary>
		void setLwhValueAndEditStatus(int value,bool canEdit,bool showWeight)
		{
			var lwhElement = Q("[field = 'transmit_lwh']");
			if (lwhElement != null)
			{
				if (canEdit)
				{
					Q("[field = 'transmit_lwh']").SetEnabled();
				}
				else
				{
					Q("[field = 'transmit_lwh']").SetValue(value);
					Q("[field = 'transmit_lwh']").SetDisabled();
				}
			}

			var weightElement = Q("[field = 'transmit_weight']");
			if (weightElement != null)
			{
				if (showWeight)
				{
					Q("[field = 'transmit_weight']").SetStyleAttr("display", "block");
					Q("[field = 'transmit_weight']").Parent.SetStyleAttr("display", "block");
				}
				else
				{
					Q("[field = 'transmit_weight']").SetStyleAttr("display", "none");
					Q("[field = 'transmit_weight']").Parent.SetStyleAttr("display", "none");
				}
			}
		}

		void yzSfMarkDisplay(Element element, string fieldPrefix)
		{
			// Only fields starting with "$" or "&" are touched. With prefix "SF", "$SF-x" and
			// "&SF-value-1" are shown, while "$FOP-x" and "&SF-x" are hidden.
			var fieldValue = element.Attr("field");
			if (!string.IsNullOrEmpty(fieldValue))
			{
				// sfsep线路顺丰菜鸟线路
				if (fieldValue.StartsWith("$") || fieldValue.StartsWith("&"))
				{
					if (fieldValue.StartsWith("$" + fieldPrefix + "-") || fieldValue.StartsWith("&" + fieldPrefix + "-value-"))
					{
						element.Parent.SetStyleAttr("display", "block");
					}
					else 
					{
						element.Parent.SetStyleAttr("display", "none");
					}
				}
			}
		}

		/// <summary>
		/// Applies the prefix rule to every widget and edit in the window, then shows only the
		/// insure-amount row that matches the brand. Because btn_save skips hidden rows, this
		/// decides which keys get saved.
		/// </summary>
		void SfHideManage(string fieldPrefix) {
			A("widget").ForEach(element =>
			{
				yzSfMarkDisplay(element, fieldPrefix);
			});
			A("edit").ForEach(element =>
			{
				yzSfMarkDisplay(element, fieldPrefix);
			});

			var SFAmount = Q("[field = 'SF-insure_amount']");
			if ("SF".Equals(fieldPrefix))
			{
                SFAmount.Parent.SetStyleAttr("display", "block");
            }
            else
            {
                SFAmount.Parent.SetStyleAttr("display", "none");
            }

            var FOPAmount = Q("[field = 'FOP-insure_amount']");
            if ("FOP".Equals(fieldPrefix))
            {
                FOPAmount.Parent.SetStyleAttr("display", "block");
            }
            else
            {
                FOPAmount.Parent.SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// 传递商品
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field='transmit_goods']")]
        private void ChangeTransmitGoods(Element e)
        {
            // Does nothing unless both the transmit_goods and custom_name inputs were generated.
            if (e == null || Q("[field='custom_name']") == null)
            {
                return;
            }
            // Choosing CUSTOM enables the custom-name row. Any other choice clears the name and
            // disables its row.
            if ((int)e.Value == (int)Enum_Op_Type.TransmitGoods.CUSTOM)
            {
                Q("[field='custom_name']").Parent.SetEnabled();
            }
            else
            {
                Q("[field='custom_name']").SetValue(string.Empty);
                Q("[field='custom_name']").Parent.SetDisabled();
            }
        }

        /// <summary>
        /// 京东快运特殊处理
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field='delivery_type']")]
        private void ChangeDeliveryType(Element e)
        {
            if (e == null)
            {
                return;
            }
            // The API and type come from the dialog args rather than the loaded record, and the
            // indexer needs both keys present.
            int ebill = (int)this.args["ebill_api"];
            if (ebill == (int)Enum_Ebill_Api.API.API_JDKY
                && (int)this.args["logistics_type"] == (int)Enum_Ebill_Api.Type.TYPE_JDKY_SYD)
            {
                // The vehicle-type row is shown only when the selected caption contains 整车.
                if (e.Q("caption").Text.Contains("整车"))
                {
                    Q("[field = 'vehicle_typeNo']").Parent.SetStyleAttr("display", "block");
                }
                else
                {
                    Q("[field = 'vehicle_typeNo']").Parent.SetStyleAttr("display", "none");
                }
            }
        }

        /// <summary>
        /// 韵达保价金额,保价用且仅用指定金额
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field='insures_type']")]
        private void ChangeInsuresType(Element e) 
        {
            if (e == null)
            {
                return;
            }
            // Re-reads insures_type instead of using e. Value 2 shows the insure-amount row, and
            // any other value hides it.
            Element element = Q("[field = 'insures_type']");
            if (element != null && element.IntegerValue == 2)
            {
                Q("[field = 'insure_amount']").Parent.SetStyleAttr("display", "block");
            }
            else 
            {
                Q("[field = 'insure_amount']").Parent.SetStyleAttr("display", "none");
            }
        }
    }
}
