/*
 * Defines several modal settings dialogs. Each binds to an HTML view through its Window attribute
 * and hands results back to the caller through a typed args object and EndDialog(1). The
 * warehouse-authorization dialog rebuilds its form from a DB-supplied template whenever the
 * platform changes, then saves the collected fields and stores the new record id on args. The
 * warehouse-choice and stock-detail dialogs only copy a selection or radio values into args, or
 * open a help page. The logistics editor loads an existing row or sets defaults for a new one,
 * keeps visibility and disabled states consistent as the type and bill-API selections change, and
 * validates the row before inserting or updating it.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(View = "setting/warehouse/warehouse_authorize_select_platform.html", Title = "授权新增平台", Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP, Width = 300, Height = 300)]
	class WarehouseAuthorizeSelectPlatformWindow : BaseWindow<WarehousePlatformSelectParam>
	{
		/// <summary>
		/// Holds the #platform_info element captured in OnLoad. changePlatform re-appends it to
		/// #warehouse_auther_info after every Clear, so it must be set before the first rebuild.
		/// </summary>
		private Element emptyPlatformElement;

		public WarehouseAuthorizeSelectPlatformWindow()
		{
			
		}

		protected override void OnLoad()
		{
			emptyPlatformElement = Q("#platform_info");
			changePlatform();
		}

		[Click("#btn_save")]
		public void clickPlatform()
		{
			int platformId = Q("#platform_info").Field("platform_id").IntegerValue;
			int warehouseId = args.WarehouseId;

			Dictionary<string, object> authorizeInfo = new Dictionary<string, object>();
			// The selector chooses which fields count as required: every [field] element except
			// platform_id, owner_id, and either shop_id or customer_id depending on the platform.
			String minValidField = getValidFieldI(platformId);
			bool validEmpty = true;
			// Every matched element's value is stored under its field attribute before it is
			// checked. The return only leaves the lambda for that element, so later fields are
			// still collected. validEmpty turns false if any value string is empty, or if a
			// widget's integer value is 0; for example, a select still on option value 0 counts as
			// empty.
			A(minValidField).ForEach((tdElement) =>
			{
				authorizeInfo[tdElement.Attr("field")] = tdElement.Value;
				if (String.IsNullOrEmpty(tdElement.StringValue) || ("widget".Equals(tdElement.TagName) && tdElement.IntegerValue == 0))
				{
					validEmpty = false;
					return;
				}
			});
			if (!validEmpty)
			{
				Alert("仓库授权信息不能为空");
			}
			else {
				String authInfoStr = CommonUtil.JSON.Stringify(authorizeInfo);
				// The serialized string only gates the DB call. The dictionary itself is what gets
				// sent as authorize_info, and the dialog ends with 1 either way.
				if (authInfoStr != null && !String.Empty.Equals(authInfoStr))
				{
					Dictionary<string, object> map = new Dictionary<string, object>(){ { "platform_id", platformId }, { "warehouse_id", warehouseId }, { "authorize_info", authorizeInfo } };
					// The returned id is written to args so the caller can read the new
					// authorization record after the dialog returns 1.
					var authAddRecId = (int)Model.DB.Call("setting.Warehouse.addAuthPlatformWarehouse", map);
					args.AuthAddRecId = authAddRecId;
				}
				EndDialog(1);
			}
		}

		[SelectChanged("#platform_info")]
		public void changePlatform()
		{
			var warehouseType = this.args.WarehouseType;
			var platformId = Q("#platform_info").Field("platform_id").IntegerValue;
			Element warehouseAutherInfo = Q("#warehouse_auther_info");
			// An empty external number becomes null, so the value map never holds an empty string
			// for ext_warehouse_no.
			var externalWarehouseNo = String.IsNullOrEmpty(args.ExtWarehouseNo) ? null : args.ExtWarehouseNo;
			// The container is emptied and the saved platform element is put back first. The
			// template-built fields are then appended after it.
			warehouseAutherInfo.Clear(true);
			warehouseAutherInfo.Append(emptyPlatformElement, true);
			
			Dictionary<string, object> valueMap = new Dictionary<string, object>();
			// The template is looked up by the warehouse type from args and the currently selected
			// platform id.
			var authInfoJson = (string)Model.DB.Call("setting.Warehouse.getAuthParamTemplate", warehouseType, platformId);
			valueMap.Add("ext_warehouse_no", externalWarehouseNo);
			IDictionary<string, object> argMap = new Dictionary<string, object>();
			argMap.Add("name", "ext_warehouse_no");
			argMap.Add("title", "外部编码");
			// A single extra field, ext_warehouse_no titled 外部编码, is passed to AuthUiBuilder.build
			// together with its comma-terminated name string and its value from valueMap.
			var tempList = new List<IDictionary<string, object>>();
			tempList.Add(argMap);
			var temStr = "ext_warehouse_no,";
			AuthUiBuilder.build(warehouseAutherInfo, authInfoJson, valueMap, tempList, temStr);
		}

		public string getValidFieldI(int platformId)
		{
			// Platforms 1 and 3 exclude shop_id from the required set; every other id excludes
			// customer_id.
			if (platformId == 1 || platformId == 3) {
				return "[field]:not([field=platform_id]):not([field=owner_id]):not([field=shop_id])";
			}

			else{
				return "[field]:not([field=platform_id]):not([field=owner_id]):not([field=customer_id])";
			}
		}
	}

	public class AutoWmsChooseWarehouseParams
	{
		/// <summary>
		/// 0 means no warehouse was chosen; OnClickSave refuses to close while it is 0.
		/// </summary>
		public int WarehouseId = 0;
	}

	[Window(View = "setting/warehouse/auto_wms_choose_warehouse.html",Title = "自流转订单改商家仓发货", Style = Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 400,Height = 400 )]
	class AutoWmsChooseWarehouseWindow : BaseWindow<AutoWmsChooseWarehouseParams>
	{
		public AutoWmsChooseWarehouseWindow()
		{
			
		}

		protected override void OnLoad()
		{
			var selEle = Q("#sel_warehouse_list");
			// The select is filled from setting.Warehouse.listExclude with the argument 1.
			selEle.DbBindSelect("setting.Warehouse.listExclude", 1);	
		}

		protected override void OnUnload()
		{
		}

		[Click("#btn_save")]
		private void OnClickSave()
		{
			var warehouseId = Q("#sel_warehouse_list").IntegerValue;
			// args is written before the zero check, so an alerted attempt still leaves 0 in
			// WarehouseId.
			args.WarehouseId = warehouseId;
			if (warehouseId == 0)
			{
				Alert("请选择仓库");
				return;
			}
			EndDialog(1);
		}
	}


	[Window(View = "setting/warehouse/wms_stock_detail_config_desc.html", 
		Title = "外仓库存明细功能介绍",
		Style = Style.WS_VISIBLE, 
		Width = 570, Height = 600)]
	class WmsStockDetailConfigDescWindow : BaseWindow<bool>
	{
		public WmsStockDetailConfigDescWindow()
		{
		}

		protected override void OnLoad()
		{
			// When args is false, the #first section is hidden and #second is shown instead; true
			// keeps the view's default layout.
			if (!args)
			{
				Q("#first").SetStyleAttr("display", "none");
				Q("#second").SetStyleAttr("display", "block");
			}
		}

		protected override void OnUnload()
		{
			// Closing the window always ends the dialog with 1, so the result code does not tell
			// the caller how it was closed.
			EndDialog(1);
		}

		[MouseClick("#yuque")]
		private void CallYuque()
		{
			String url = "https://docs.example/wiki/wms-stock-detail";
			CommonUtil.Utils.ShellExec(url);
		}
	}

	[Window(View = "setting/warehouse/wms_open_stock_config_info.html", 
		Title = "开启外仓库存明细", 
		Style = Style.WS_VISIBLE, 
		Width = 520, Height = 230)]
	class WmsOpenStockConfigInfoWindow : BaseWindow<int>
	{
		public WmsOpenStockConfigInfoWindow()
		{
		}

		protected override void OnLoad()
		{
		}

		protected override void OnUnload()
		{
			EndDialog(1);
		}

		[MouseClick("#yuque")]
		private void CallYuque()
		{
			String url = "https://docs.example/wiki/wms-stock-detail";
			CommonUtil.Utils.ShellExec(url);
		}
	}

	[Window(View = "setting/warehouse/wms_close_stock_config_info.html", 
		Title = "关闭外仓库存明细", 
		Style = Style.WS_VISIBLE, 
		Width = 520, Height = 180)]
	class WmsCloseStockConfigInfoWindow : BaseWindow<int>
	{
		public WmsCloseStockConfigInfoWindow()
		{
		}

		protected override void OnLoad()
		{
		}

		protected override void OnUnload()
		{
			EndDialog(1);
		}
	}

	public class WmsOpenDetailInfoParams
	{
		/// <summary>
		/// -1 marks a value the user has not confirmed. Because OnUnload also returns 1, callers
		/// can only tell whether OK was pressed by checking these for -1.
		/// </summary>
		public int wmsDetailControlAllBatch = -1;
		public int wmsDetailNotGoods = -1;
	}

	[Window(View = "setting/warehouse/wms_open_stock_info.html", 
		Title = "开启外仓库存明细", 
		Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, 
		Width = 526, Height = 380)]
	class WmsOpenDetailInfoWindow : BaseWindow<WmsOpenDetailInfoParams>
	{
		public WmsOpenDetailInfoWindow()
		{
		}

		protected override void OnLoad()
		{
		}

		[Click("#btn_ok")]
		private void OnClickOk()
		{
			// Reads the value attribute of the checked radio in each group and converts it to an
			// integer.
			args.wmsDetailControlAllBatch = Q("#wms_detail_control_all_batch widget[type=radio]:checked").Attr("value").ToInteger();
			args.wmsDetailNotGoods = Q("#wms_detail_not_goods widget[type=radio]:checked").Attr("value").ToInteger();
			EndDialog(1);
		}

		protected override void OnUnload()
		{
			EndDialog(1);
		}
	}

	class LogisticsEditParams
	{
		public Int32 LogisticsId;
		public Int32 ServiceType;
	}

	[Window(View = "setting/logistics/logistics_detail.html", Title = "物流设置", Style = Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 850,Height = 680)]
	class LogisticsEditWindow : BaseWindow<LogisticsEditParams>
	{
		/// <summary>
		/// Remembers the chosen logistics type and its display text across rebinds of the type
		/// list. OnTypeChanged and updateShowDiff restore the selection from here after the options
		/// are reloaded.
		/// </summary>
		protected int selectLogisticsType = 0;
		protected String selectLogisticsName = "未知";

		public LogisticsEditWindow()
		{
		}

		protected override void OnLoad()
		{
			// The delay-hours field is shown only when this config flag is on; it defaults to
			// false.
			bool delayLogisticsSyncOpen = Model.DB.Cfg.Get("logistics_sync_open_logistics_delay_time", false);
			if (!delayLogisticsSyncOpen)
			{
				Q("#delay_logistics_sync_hours").SetStyleAttr("display", "none");
			}

			// Edit mode binds the stored row and locks logistics_type and ebill_api, so only new
			// records can change them.
			if (args.LogisticsId > 0)
			{
				Model.Row row = Model.DB.Row("setting.Logistics.get", args.LogisticsId);
				Q("#logistics_info").Bind(row);
				this.Field("logistics_type").SetState(ElementState.STATE_DISABLED,0);
				this.Field("show_different_platform_logistics_name").SetStyleAttr("display", "none");
				this.Field("ebill_api").SetState(ElementState.STATE_DISABLED,0);
				// Bit 1 of edit_mask makes is_preset_no editable only while the bill logistics is
				// unused. For example, edit_mask 3 gives 3 & 1 = 1, so the usage query runs.
				if ((row["edit_mask"].ToInteger() & 1) > 0)
				{
					var ebillLogisticsused = (bool)Model.DB.Call("setting.Logistics.ebillLogisticsUsed", args.LogisticsId);
					Q("#logistics_info").Field("is_preset_no").ChangeState(ebillLogisticsused, ElementState.STATE_DISABLED);
				}

				Element ebillApiEle = this.Field("ebill_api");
				// Only ebill_api 19 shows the multi-warehouse button. It also copies
				// dewu_address_id out of the app_key JSON into its own field so the user can see
				// and change it.
				if (ebillApiEle.IntegerValue != 19)
				{
					 Q("#btn_multi_warehouse").SetStyleAttr("display", "none");
				}
				else
				{
					IDictionary<string, object> keysMap = (IDictionary<string, object>)CommonUtil.JSON.SafeDecode(row["app_key"].ToString());
					if (keysMap != null && keysMap.ContainsKey("dewu_address_id"))
					{
						this.Field("dewu_address_id").SetValue(keysMap["dewu_address_id"]);
					}
					Q("#btn_multi_warehouse").SetStyleAttr("display", "block");
				}
			}
			else
			{
				// For a new record, ebill_api stays editable only when ServiceType is 1 or the
				// wms_logistics_ebill_open config is on.
				if (args.ServiceType != 1 
					&& !Model.DB.Cfg.Get("wms_logistics_ebill_open", false))
				{
					this.Field("ebill_api").SetState(ElementState.STATE_DISABLED,0);
				}
			}

			//权限
			bool hasAccess = Model.DB.Call("setting.EmployeeRights.hasRight", "setting_basic_logistics_disable").ToBool();
			if (!hasAccess)
			{
				Q("[field=is_disabled]").SetState(ElementState.STATE_DISABLED,0);
			}
			ControlUtils.LoadCustomPropName(this, Model.CustomAttrType.LOGISTICS_PROP,
				 string.Empty, "#logistics_prop", string.Empty, true);
			// Runs the shared visibility logic with no source element, after the row is bound, so
			// it sees the loaded values. The COD state is then applied to the commission field.
			OnTypeChanged(null);

            OnChangeIsSupportCod();
		}

        [Click("#btn_logistics_authorize")]
        private void OnLogisticsAuthorize()
        {
            int logisticsType = this.Field("logistics_type").IntegerValue;

            // Only ServiceType 1 requires a logistics type before authorizing; 0 means none is
            // selected.
            if (args.ServiceType == 1 && logisticsType == 0)
            {
                Alert("请选择物流类型");
                return;
            }

            int ebillApi = this.Field("ebill_api").IntegerValue;
            if (logisticsType == 89 && ebillApi != 1)  // 菜鸟智选物流 必须选择 线下热敏
            {
                Alert("'菜鸟智选物流'类型对应的单号类型只能为'线下热敏单号'");
                return;
            }

            // LogisticAuthorizeWindow receives this dictionary and may replace authorize_info in
            // it. On IDOK the new value goes into app_key, and dewu_address_id is cleared so an
            // address chosen under the old authorization is not kept.
            var authFormData = new Dictionary<string, object>
            {
                { "authorize_info", this.Field("app_key").Value },
                { "logistics_type", logisticsType },
                { "ebill_api", ebillApi },
                { "logistics_id", args.LogisticsId },
                { "service_type", args.ServiceType },
            };
            if (DoModal<LogisticAuthorizeWindow, Dictionary<string, object>>(null, authFormData) == IDOK)
            {
                this.Field("dewu_address_id").SetValue(string.Empty);
                this.Field("app_key").SetValue(authFormData["authorize_info"]);
            }
            // The COD state is refreshed whatever the authorization dialog returned.
            OnChangeIsSupportCod();
        }

        [Click("#btn_multi_warehouse")]
        private void btnMulitWarehouse()
        {
            // shopId 0 and addressId "0" mean not set.
            int shopId = 0;
            string addressId = "0";

            // For a saved record, shop_id and dewu_address_id are read from the stored row. For a
            // new record, only shop_id is read, from the unsaved app_key on the form.
            if (args.LogisticsId > 0)
            {
                Model.Row row = Model.DB.Row("setting.Logistics.get", args.LogisticsId);
                if (row["app_key"] != null && row["app_key"].ToString() != null)
                {
                    IDictionary<string, object> keysMap = (IDictionary<string, object>)CommonUtil.JSON.SafeDecode(row["app_key"].ToString());
                    if (keysMap != null && keysMap.ContainsKey("shop_id"))
                    {
                        shopId = (int) keysMap["shop_id"];
                    }
                    if (keysMap != null && keysMap.ContainsKey("dewu_address_id"))
                    {
                        addressId = (string) keysMap["dewu_address_id"];
                    }
                }
            }
            else
            {
                var keysMap = (IDictionary<string, object>)CommonUtil.JSON.SafeDecode((string)this.Field("app_key").Value);
                if (keysMap != null && keysMap.ContainsKey("shop_id"))
                {
                    shopId = (int)keysMap["shop_id"];
                }
            }

            if (shopId == 0)
            {
                Alert("请设置授权店铺");
                return;
            }

            var param = new MutilWarehouseParams{ShopId = shopId, AddressId = addressId};
            if (DoModal<DWMutilWarehouseWindow, MutilWarehouseParams>(null, param) == IDOK)
            {
                // After OK, an empty, null or "0" address is rejected and the field keeps its
                // previous value.
                if (param.AddressId == string.Empty || param.AddressId == "0" || param.AddressId == null)
                {
                    Alert("请选择地址");
                    return;
                }
                this.Field("dewu_address_id").SetValue(param.AddressId);
            }
        }

		/// <summary>
		/// Options are filled lazily when the field first gains focus, using the element's src
		/// attribute.
		/// </summary>
		[GotFocus("#logistics_info [delay_fill]")]
		private void OnClickGetLogisticsProp(Element e)
		{
			e.FillDelay(Model.CustomAttrType.LOGISTICS_PROP,
				e.AttrInt("src"));
		}

		[ButtonStateChanged("[field='show_different_platform_logistics_name']")]
		private void updateShowDiff()
		{
			// Toggling the checkbox reloads the type list for the current ebill_api. The
			// remembered type is then selected again.
			var ebillApi = this.Field("ebill_api").IntegerValue;
			var showDiff = this.Field("show_different_platform_logistics_name").BoolValue;

			Q("[field=logistics_type]").DbBindSelect("setting.Logistics.getLogisticsTypeByEbill",
				ebillApi , showDiff);
			this.Field("logistics_type").SetValue(selectLogisticsType);
		}

		[SelectChanged("widget[field='logistics_type'],widget[field='ebill_api']")]
		private void OnTypeChanged(Element element)
		{
			Boolean showDiff = this.Field("show_different_platform_logistics_name").BoolValue;
			int logisticsType = this.Field("logistics_type").IntegerValue;
			int ebillApi = this.Field("ebill_api").IntegerValue;
			// The show-different-names checkbox is visible only for new records with ebill_api 2,
			// 3, 4, 18 or 20. Otherwise it is hidden and showDiff is forced to false, so the
			// rebind below ignores it. For example, an existing record with ebill_api 3 hides it.
			if ((ebillApi != 2 && ebillApi != 3 
				&& ebillApi != 4 && ebillApi != 18 
				&& ebillApi != 20) || args.LogisticsId > 0)
			{
				 this.Field("show_different_platform_logistics_name").SetStyleAttr("display", "none");
				 showDiff = false;
			}
			else
			{
				this.Field("show_different_platform_logistics_name").SetStyleAttr("display", "block");
			}

			if (ebillApi != 19)
			{
				Q("#btn_multi_warehouse").SetStyleAttr("display", "none");
			}
			else
			{
				Q("#btn_multi_warehouse").SetStyleAttr("display", "block");
			}

			// A changed ebill_api reloads the type list. The code then tries to keep the
			// remembered type; if the new list lacks that value, the value attribute is removed
			// and whatever option ends up selected becomes the remembered type and name.
			if (element != null && element.Attr("field").Equals("ebill_api"))
			{
				Q("[field=logistics_type]").DbBindSelect("setting.Logistics.getLogisticsTypeByEbill",
					 ebillApi , showDiff);
				
				if (selectLogisticsType != this.Field("logistics_type").SelectedOption().Attr("value").ToInteger())
				{
					 this.Field("logistics_type").SetValue(selectLogisticsType);
					if (this.Field("logistics_type").SelectedOption().Attr("value").ToInteger() != selectLogisticsType)
					{
						this.Field("logistics_type").RemoveAttr("value");
						selectLogisticsType = this.Field("logistics_type").SelectedOption().Attr("value").ToInteger();
						selectLogisticsName = this.Field("logistics_type").SelectedOption().StringValue;
					}
				}
			}
			// A direct type change simply records the new selection.
			if (element != null && element.Attr("field").Equals("logistics_type"))
			{
				selectLogisticsType = this.Field("logistics_type").SelectedOption().Attr("value").ToInteger();
				selectLogisticsName = this.Field("logistics_type").SelectedOption().StringValue;
			}

			//禁用省市字段
			IDictionary<string,object> eleInfo =
			(IDictionary<string, object>)Model.DB.Call("setting.Logistics.getLogisticsEbllInfo", 
				ebillApi ,
				(selectLogisticsType <= 0) ? logisticsType : selectLogisticsType);
			// When no bill info is returned, these defaults hide the authorize button and leave
			// is_preset_no disabled and set to false.
			int editMark = 0;
			bool isPreset = false;
			bool visiable = true;
			// The address fields are disabled for ebill_api 2, 3, 4, 18, 20, 21, 27, 28 and 30,
			// and enabled for every other value.
			ForEach((el) => 
			{
				el.ChangeState(ebillApi == 2 
					|| ebillApi == 3 || ebillApi == 4 
					|| ebillApi == 18 || ebillApi == 20 
					|| ebillApi == 21
					|| ebillApi == 27
					|| ebillApi == 28
					|| ebillApi == 30, 
					ElementState.STATE_DISABLED);
			},"[field='province'],[field='city'],[field='district'],[field='address'],[field='town']");
			if (eleInfo != null)
			{
				// visiable is true when the template has no auth_params, and in that case the
				// authorize button is hidden.
				visiable = String.IsNullOrEmpty(eleInfo.GetValue("auth_params",string.Empty).ToString());
				editMark = (int)eleInfo["edit_mask"];
				isPreset = (bool)eleInfo["is_preset_no"];
			}
			if (visiable)
			{
				Q("#btn_logistics_authorize").SetStyleAttr("display", "none");
			}
			else
			{
				Q("#btn_logistics_authorize").SetStyleAttr("display", "block");
			}
			// With bit 1 set, is_preset_no is locked only when the bill logistics is in use, and
			// its value is overwritten only when it is not. In the else branch (editMark & 1) == 0
			// is always true, so the field is always disabled and set to the template's value.
			if ((editMark & 1) > 0)
			{
				var ebillLogisticsused = (bool)Model.DB.Call("setting.Logistics.ebillLogisticsUsed", args.LogisticsId);
				Q("#logistics_info").Field("is_preset_no").ChangeState(ebillLogisticsused, ElementState.STATE_DISABLED);
				if (!ebillLogisticsused)
				{
					Q("#logistics_info").Field("is_preset_no").SetValue(isPreset);
				}
			}
			else
			{
				Q("#logistics_info").Field("is_preset_no").ChangeState((editMark & 1) == 0, ElementState.STATE_DISABLED);
				Q("#logistics_info").Field("is_preset_no").SetValue(isPreset);
			}
			// For a new record, any type or bill-API change discards an already entered
			// authorization and tells the user to enter it again.
			if (args.LogisticsId == 0 && !string.IsNullOrEmpty(this.Field("app_key").StringValue))
			{
				Alert("授权信息已作废，请重新填写授权信息");
				this.Field("app_key").SetValue(string.Empty);
			}
		}

		[Click("#btn_save")]
		private void OnSave()
		{
            // Form-level validation runs first; the checks below then catch specific invalid
            // fields.
            if (!Validate())
			{
				return;
			}

			// The commission ratio is a fraction, so 1.5 is rejected while 1 passes.
			Decimal ratio = Q("[field='commission_ratio']").DecimalValue;
			if (ratio > 1)
			{
				Alert("佣金比例不能大于1");						
				return;
			}

			if (Q("#logistics_info").Exists("[field=max_weight][invalid]"))
			{
				Alert("请输入有效数字");
				Q("#logistics_info").Field("max_weight").SetState(ElementState.STATE_FOCUS);
				return;
			}

			if (Q("#logistics_info").Exists("[field=volume_weight_ratio][invalid]"))
			{
				Alert("请输入有效的抛重比");
				Q("#logistics_info").Field("volume_weight_ratio").SetState(ElementState.STATE_FOCUS);
				return;
			}

			if (Q("#logistics_info").Exists("[field=delay_logistics_sync_hours][invalid]"))
			{
				Alert("请输入有效数字");
				Q("#logistics_info").Field("delay_logistics_sync_hours").SetState(ElementState.STATE_FOCUS);
				return;
			}

			// Only fields without a not_update or not_insert attribute are collected for saving.
			Dictionary<string, object> map = Q("#logistics_info").Inputs("[field]:not([not_update]):not([not_insert])");

			// main_logistics_id -1 together with is_disabled asks for confirmation, because child
			// associations are cleared.
			if (map["main_logistics_id"].ToInteger() == -1 && map["is_disabled"].ToBool())
			{
				if (!Confirm("停用主物流后，子物流关联关系将被清除"))
				{
					return;
				}
			}

			string res = string.Empty;

			// For ebill_api 19, app_key is rewritten with the current address field. An empty
			// address removes the dewu_address_id key entirely instead of storing an empty value.
			if (((int) map["ebill_api"]) == 19)
			{
				IDictionary<string, object> appKey = (IDictionary<string, object>)CommonUtil.JSON.SafeDecode((string)map["app_key"]);
				if (appKey != null)
				{
					appKey.Remove("dewu_address_id");
					var newAddId = (string)this.Field("dewu_address_id").Value;
					if (newAddId != null && newAddId != string.Empty)
					{
						appKey.Add("dewu_address_id", (string)this.Field("dewu_address_id").Value);
					}
					map["app_key"] = CommonUtil.JSON.Stringify(appKey);
				}
			}
			
			// With the switch on, both the threshold and the special ratio must parse to a
			// non-zero value; for example, "0.00" parses to 0 and is rejected. With the switch
			// off, all three volume fields are reset to zero values before saving.
			if ((bool)map["volume_weight_ratio_switch"])
			{
				if (map["volume_threshold"] == null || 
					(string)map["volume_threshold"] == string.Empty || 
					decimal.Parse(((string)map["volume_threshold"])) == 0)
				{
					Alert("体积/长宽高之和阈值必须填写且大于0");
					return;
				}
				
				if (map["volume_weight_ratio_special"] == null || 
					(string)map["volume_weight_ratio_special"] == string.Empty || 
					decimal.Parse(((string)map["volume_weight_ratio_special"])) == 0)
				{
					Alert("分区抛重比必须填写且大于0");
					return;
				}
			}
			else
			{
				map["volume_type"] = 0;
				map["volume_threshold"] = "0.0000";
				map["volume_weight_ratio_special"] = "0.0000";
			}

			if ((int) map["ebill_api"] == 4 && (int) map["logistics_type"] == 2111)
			{
				//拼多多-顺风科易热敏屏蔽服务类型
				System.Collections.IDictionary appKey = (System.Collections.IDictionary) CommonUtil.JSON.Decode(
					(string) map["app_key"]);
				// The service type comes from the $TIMED-DELIVERY-value key of app_key. If it is
				// in the barrier set, saving is blocked while its per-service config is missing or
				// equal to "1".
				String serviceType = (String) appKey["$TIMED-DELIVERY-value"];
				HashSet<string> barrierServiceType = new HashSet<string>();
				barrierServiceType.Add("SE010101");
				if (barrierServiceType.Contains(serviceType))
				{
					string cfgVal = Model.DB.Cfg.Get("pdd_sfky_service_barrier_" + serviceType);
					if (cfgVal == null || Equals(cfgVal, "1"))
					{
						Alert("该类型需联调后使用，请联系您的实施人员。");
						return;
					}
				}
			}

			// service_type is only set on insert. On update, a non-empty returned string is shown
			// in place of the success message.
			if (args.LogisticsId == 0)
			{
				map["service_type"] = args.ServiceType;
				Model.DB.Call("setting.Logistics.insert", map);					
			}
			else
			{
				// Disabling an existing record is refused while a purchase-platform logistics
				// mapping refers to it.
				if (Q("[field='is_disabled']").BoolValue)
				{
					var existMapping =
						(bool) Model.DB.Call("setting.PurchasePlatform.existLogisticsMapping", args.LogisticsId);
					if (existMapping)
					{
						Alert("该物流存在1688平台物流映射关系，请断开映射关系后进行保存");
						return;
					}
				}
				res = (string)Model.DB.Call("setting.Logistics.update", args.LogisticsId, map);
			}
			Alert(string.IsNullOrEmpty(res) ? "保存成功！" : res);
			// The cached setting.Logistics.salesAll query is removed so later lists read the saved
			// row.
			Model.Cache.RemoveSQL("setting.Logistics.salesAll");
			this.EndDialog(1);
		}

        [ButtonStateChanged("[field='is_support_cod']")]
        private void OnChangeIsSupportCod()
        {
            // SetState takes the states to add and then the states to remove, as both branches
            // show. Enabling COD makes the ratio editable; disabling it locks the field and resets
            // the value.
            bool isSupportCod = Q("[field='is_support_cod']").BoolValue;
            if (isSupportCod)
            {
                Q("[field='commission_ratio']").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                //取消代收时，佣金比例设为0
                Q("[field='commission_ratio']").SetState(ElementState.STATE_DISABLED, 0).SetValue(0.0);
                
            }
        }
	}
}
