/*
 * Two dialogs live here. The first edits a warehouse record: it loads an existing warehouse when
 * args is positive and otherwise starts a new one. It then enables, disables or hides controls
 * from the selected warehouse type, system configuration and employee rights. On save it validates
 * and calls either update or insert. The authorize button opens a modal whose results are kept in
 * fields and passed to update or insert. The second dialog edits lock-count rules for a saved
 * warehouse, building table rows from a template, tracking deleted rows' rec ids and sending kept
 * rows and deleted ids in one call.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Control;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{

    /// <summary>
    /// Edits one warehouse; args is the warehouse id, and a value of zero or less means a new
    /// warehouse.
    /// </summary>
    [Window(View = "setting/warehouse/warehouse_detail.html", Title = "仓库设置", Style = Style.WS_TABSTOP,
        Width = 950, Height = 600)]
    class WarehouseEditWindow : BaseWindow<int>
    {

        /// <summary>
        /// When false, OnDisplay gives the two sync and mapping checkboxes an empty "deleted"
        /// attribute; when true it passes null instead.
        /// </summary>
        bool custom;
        /// <summary>
        /// Saved checkbox value read right after binding, so OnDisplay can restore it when the type
        /// returns to 3 or 4 after having been cleared.
        /// </summary>
        bool disabledSyncItem;
        bool enabledImportWmsMapping;
        /// <summary>
        /// Allocation mode from configuration; mode 2 disables the pick-lack and password controls
        /// and blanks their values during load.
        /// </summary>
        int positionAllocationMode;
        /// <summary>
        /// Ids returned by the authorize dialog; only the insert call receives them.
        /// </summary>
        List<long> authRecIds = new List<long>();
        /// <summary>
        /// Authorization details returned by the authorize dialog; only the update call receives
        /// them.
        /// </summary>
        List<Dictionary<string, object>> authorizeInfos = new List<Dictionary<string, object>>();

        public WarehouseEditWindow()
        { }

        /// <summary>
        /// Binding runs first, so every later read of the type field sees the stored value rather
        /// than the form default.
        /// </summary>
        protected override void OnLoad()
        {

          custom = DB.Cfg.Get("custom_sync_item_and_import_wms_mapping", false);

            if (args > 0)
            {
                // The two checkbox values are read immediately after binding so they hold the
                // saved record, before any type change can clear them.
                Q("#warehouse_info").DbBind("setting.Warehouse.getDetail", args);
                disabledSyncItem = Q("#disabled_sync_item").GetValue().ToBool();
                enabledImportWmsMapping = Q("#enabled_import_wms_mapping").GetValue().ToBool();
            }
            else
            {
                // For a new warehouse the #type_kg element is hidden and the type field gets a
                // disabled state.
                Q("#type_kg").SetStyleAttr("display", "none");
                this.Field("type").SetState(0, ElementState.STATE_DISABLED);
            }

            custom = DB.Cfg.Get("custom_sync_item_and_import_wms_mapping", false);

            // Without this right the user cannot change the warehouse's disabled flag.
            if (!DB.Call("setting.EmployeeRights.hasRight", "setting_basic_warehouse_disable").ToBool())
            {
                Q("[field=is_disabled]").SetState(ElementState.STATE_DISABLED);
            }

            positionAllocationMode = DB.Cfg.Get("stockout_order_allocation_position_mode", 0);
            if (positionAllocationMode == 2)
            {
                Q("#is_no_pick_lack_goods_div").SetState(ElementState.STATE_DISABLED);
                Q("#password_dev").SetState(ElementState.STATE_DISABLED);
                Q("#warehouse_info").Field("is_no_pick_lack_goods").SetValue(0);
                Q("#warehouse_info").Field("manual_create_pwd").SetValue(string.Empty);
            }

            // Calling both handlers directly makes the initial control state match the loaded type
            // and smart-pick value, exactly as if the user had changed them.
            OnWarehouseTypeChange();
            OnSmartPickChanged();

            // A null setting leaves the daily-load field untouched; only a value that converts to
            // false disables it.
            var max_daily_load = DB.Call("setting.SysSetting.get", "is_open_warehouse_daily_load");
            if (max_daily_load != null)
            {
                if (!max_daily_load.ToBool())
                    Q("#max_daily_load").SetState(ElementState.STATE_DISABLED);
            }

            var whType = this.Field("type").IntegerValue;
            // Type 126 reveals an extra tip and shifts the type control left to make room for it.
            if (whType == 126)
            {
                Q("#fenxiao_tip").SetStyleAttr("display", "block");
                Q("#type").SetStyleAttr("margin-left", "-22px");
            }

            this.Maximize();
            handleMoreWarehouseCode();
        }

        /// <summary>
        /// A configuration value of 1 removes the inline style of #wms_extra_div. The switch state
        /// is then copied onto the container in either case.
        /// </summary>
        private void handleMoreWarehouseCode()
        {
            int lockState = DB.Cfg.Get("wms_more_warehouse_no_mapping", 0).ToInteger();
            if (lockState == 1)
            {
                Q("#wms_extra_div").RemoveAttr("style");
            }
            onClickExtarWarehouseNo();
        }

        /// <summary>
        /// Writes the switch state onto the container's ext_warehouse_extra_no attribute as "1" or
        /// "0", both on load and on each toggle.
        /// </summary>
        [ButtonStateChanged("[field=wms_more_warehouse_no_mapping_switch]")]
        void onClickExtarWarehouseNo()
        {
            var element = Q("#warehouse_info");
            var check = element.Field("wms_more_warehouse_no_mapping_switch").BoolValue;
            element.SetAttr("ext_warehouse_extra_no", check ? "1" : "0");
        }

        /// <summary>
        /// Same pattern for smart pick: the container's smart_pick attribute mirrors the checkbox
        /// as "1" or "0".
        /// </summary>
        [ButtonStateChanged("[field=is_smart_pick]")]
        void OnSmartPickChanged()
        {
            var element = Q("#warehouse_info");
            var is_smart_pick = element.Field("is_smart_pick").BoolValue;
            element.SetAttr("smart_pick",is_smart_pick?"1":"0");
        }

        /// <summary>
        /// Example: type 3 with a saved true value leaves the checkbox enabled and checked, while
        /// type 5 disables and unchecks it whatever was saved.
        /// </summary>
        private void OnDisplay()
        {
            var t = this.Field("type").IntegerValue;

          Q("#disabled_sync_item").SetAttr("deleted", custom ? null : string.Empty);
          Q("#enabled_import_wms_mapping").SetAttr("deleted", custom ? null : string.Empty);

          Q("#disabled_sync_item").ChangeState(t != 3 && t != 4, ElementState.STATE_DISABLED);
          Q("#enabled_import_wms_mapping").ChangeState(t != 3 && t != 4, ElementState.STATE_DISABLED);

          Q("#disabled_sync_item").SetValue((t == 3 || t == 4) && disabledSyncItem ? true : false);
          Q("#enabled_import_wms_mapping").SetValue((t == 3 || t == 4) && enabledImportWmsMapping ? true : false);
        }

        /// <summary>
        /// Example traces: type 2 or 125 disables sub_type and enables auto_flow, and type 1
        /// disables sub_type only when editing. Any type above 1 disables smart pick. The authorize
        /// button shows for type 3 or 5 but not for 4, 6 or 124.
        /// </summary>
        [SelectChanged("[field=type]")]
        void OnWarehouseTypeChange()
        {
            var t = this.Field("type").IntegerValue;
            var e = this.Field("sub_type");
            e.ChangeState(t == 2 || t == 125 || (t == 1 && args > 0), ElementState.STATE_DISABLED);
            this.Field("is_smart_pick").ChangeState(t > 1,ElementState.STATE_DISABLED);
            Q("#auto_flow").ChangeState(t != 2 && t != 125, ElementState.STATE_DISABLED);
            Q("#btn_authorize").SetStyleAttr("display", (t > 2 && t != 4 && t != 6 && t != 124) ? "block" : "none");
            // The sub_type options are reloaded for the current type, then the value kept in the
            // container's "sub_type" data (default 0) is reapplied.
            Q("#warehouse_info").Field("sub_type").DbBindSelect("setting.Warehouse.getSubType", Q("#warehouse_info").Field("type").IntegerValue);
            Q("#warehouse_info").Field("sub_type").SetValue( Q("#warehouse_info").GetData("sub_type", 0));
            OnDisplay();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;

            // Fields that failed input validation carry an "invalid" attribute; the queue-hours
            // field is checked for it and focused so the user can correct it.
            if (Q("#warehouse_info").Exists("[field=max_queue_hours][invalid]"))
            {
                Alert("请输入有效数字");
                Q("#warehouse_info").Field("max_queue_hours").SetState(ElementState.STATE_FOCUS);
                return;
            }

            // Only fields without not_update or not_insert attributes are collected, so one
            // dictionary serves both insert and update.
            var param = Q("#warehouse_info").Inputs("[field]:not([not_update]):not([not_insert])");

            if (!validBaseWarehouseInfo(param))
            {
                return;
            }
            param["warehouse_id"] = args;

            // Each of the three queue-hour values is rounded up before comparing: 596.0 passes,
            // but 596.2 becomes 597 and is rejected.
            var max = 596;
            if (Math.Ceiling(param["max_queue_hours"].ToDecimal()).ToInteger() > max || Math.Ceiling(param["max_queue_hours1"].ToDecimal()).ToInteger() > max ||
                 Math.Ceiling(param["max_queue_hours2"].ToDecimal()).ToInteger() > max)
            {
                Alert("排队超时小时数不能大于" + max);
                return;
            }

            if (args > 0)
            {
                DB.Call("setting.Warehouse.update", param, authorizeInfos);
            }
            else
            {
                // A returned id of zero or above triggers the employee warehouse-right change for
                // the new warehouse; a null or negative result skips it.
                var warehouse_id = DB.Call("setting.Warehouse.insert", param, authRecIds);
                if (warehouse_id != null)
                {
                    if (warehouse_id.ToLong() >= 0)
                        DB.Call("setting.EmployeeRights.changeEmpListWarehouseRight", warehouse_id);
                }
            }
            //若是新增普通仓库首次保存，需弹窗提示配置出库流程
            if (args <= 0)
            {
                // A missing type counts as 1, so no prompt is shown.
                int type = param.GetValue<string, object>("type", 1).ToInteger();
                if (type > 1)
                    Alert("保存成功，请设置仓库出库流程！");
            }
            EndDialog(1);
        }

        /// <summary>
        /// Returns false for a null dictionary. Only types above 2 that differ from
        /// FxUtils.warehouseType are checked. Those need non-empty number, name, contact, mobile
        /// and address, and province, city and district must not equal the "无" placeholder.
        /// </summary>
        bool validBaseWarehouseInfo(Dictionary<string, object> dic)
        {
            if (dic == null)
                return false;
            var type = dic.GetValue<string, object>("type", 1).ToInteger();

            if (type > 2 && type != FxUtils.warehouseType)
            {
                string warehouseNo = dic.GetValue<string, object>("warehouse_no", 0).ToString();
                string name = dic.GetValue<string, object>("name", string.Empty).ToString();
                string contact = dic.GetValue<string, object>("contact", string.Empty).ToString();
                string mobile = dic.GetValue<string, object>("mobile", string.Empty).ToString();
                string province = dic.GetValue<string, object>("province", string.Empty).ToString();
                string city = dic.GetValue<string, object>("city", string.Empty).ToString();
                string district = dic.GetValue<string, object>("district", string.Empty).ToString();
                string address = dic.GetValue<string, object>("address", string.Empty).ToString();
                if (string.IsNullOrEmpty(warehouseNo) || string.IsNullOrEmpty(name) || string.IsNullOrEmpty(contact)
                  || string.IsNullOrEmpty(mobile) || "无".Equals(province) || "无".Equals(city) || "无".Equals(district) || string.IsNullOrEmpty(address))
                {
                    Alert("委外仓库，仓库编号、仓库名称、联系人、手机、省市区、地址信息未填写完整，不允许保存");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The dialog receives the data dictionary and writes its results back into it. After IDOK
        /// the api_key is taken from it, and the two lists are replaced or reset.
        /// </summary>
        [Click("#btn_authorize")]
        void OnWarehouseAuthorize()
        {
            var whElement = Q("#warehouse_info");
            var type = whElement.Field("type").IntegerValue;
            var key = whElement.Field("api_key").StringValue;
            var extWarehouseNo = whElement.Field("ext_warehouse_no").StringValue;

            var data = new Dictionary<string, object>
            {
                { "type", type },
                { "api_key", key },
                { "warehouse_id", args },
                { "ext_warehouse_no", extWarehouseNo }
            };

            if (DoModal<WarehouseAuthorizeWindow, Dictionary<string, object>>(null, data) == IDOK)
            {
                this.Field("api_key").SetValue(data["api_key"], true);
                if (data.ContainsKey("authorize_infos"))
                {

                    authorizeInfos = (List<Dictionary<string, object>>)data["authorize_infos"];
                }
                else
                {
                    authorizeInfos = new List<Dictionary<string, object>>();
                    this.Field("api_key").SetValue(string.Empty, true);
                    this.Field("ext_warehouse_no").SetValue(string.Empty, true);

                }

                if (data.ContainsKey("auth_rec_ids"))
                {
                    authRecIds = (List<long>)data["auth_rec_ids"];
                }
                else
                {
                    authRecIds = new List<long>();
                }

            }
        }


        [Click("#bk_lock_num_setting")]
        void OnBKLockNumSetting()
        {
            // Lock rules need a warehouse id, so an unsaved warehouse gets an alert and no dialog.
            if (args == 0)
            {
                Alert("请保存仓库后，在设置爆款锁定单量");
                return;
            }


            this.DoModal<BKLockNumSettingWindow, Dictionary<string, object>>(null, new Dictionary<string, object>()
            {
                {"warehouse_id",args}
            });


        }



    }


  /// <summary>
  /// Edits lock-count rules for the warehouse in args["warehouse_id"]. Each table row is either a
  /// range rule (minimum and maximum goods type count) or a default rule (default_type 1).
  /// </summary>
  [Window(View = "setting/warehouse/bk_lock_num_setting.html",Style= Style.WS_VISIBLE | Style.WS_TABSTOP,
    Title = "爆款锁定数量设置",Width = 450,Height = 450)]
  class BKLockNumSettingWindow : BaseWindow<Dictionary<string, object>>
  {
        /// <summary>
        /// Rec ids of rows deleted with a non-zero id; sent with the save call and otherwise
        /// unused.
        /// </summary>
        private IList<int> deleteRecIdList = new List<int>();
        public BKLockNumSettingWindow() { }
    protected override void OnLoad()
    {
        var rows = (IList)DB.Call("setting.Warehouse.queryWarehouseBKLockRule", args["warehouse_id"]);

        // The table keeps one child that is not a data row. Example: 3 rules and 2 children give i
        // = 1, so the loop appends 2 template clones, leaving 3 data rows.
        if (rows.Count > Q("#ladder_region_list").ChildrenCount -1)
        {
            for (int i = rows.Count - Q("#ladder_region_list").ChildrenCount,index =0; index <= i; index++)
            {
                Q("#ladder_region_list").Append(Q("#ladder_region_list_template > tr").Clone());
            }
        }

        var i1 = 0;
        // Rows are filled in query order; rows beyond the result count stay blank.
        Q("#ladder_region_list").ForEach(tr =>
        {
            if (i1 >= rows.Count)
                return;
            var row = (IDictionary<string, object>)rows[i1];
            var lock_num = row["lock_num"].ToInteger();
            var default_type =row["default_type"].ToInteger();
            var rec_id = row["rec_id"].ToInteger();
            // A default rule loses its range inputs, and its first cell shows one label when other
            // range rows exist and another when it is the only rule.
            if (default_type==1)//除数量区域其他配置
            {
                tr.Child(0).Field("less_value").Destroy(true, true);
                tr.Child(0).Field("max_value").Destroy(true, true);
                if (rows.Count >1)
                {
                    tr.Child(0).SetStyleAttr("text-align","center").SetStyleAttr("height","50px").SetText("其他");
                }
                else {
                    tr.Child(0).SetStyleAttr("text-align","center").SetStyleAttr("height","50px").SetText("全部");
                }
                tr.Child(1).Field("lock_num").SetValue(lock_num);
                tr.SetAttr("default_type", 1);
                tr.SetAttr("rec_id", rec_id);
            }
            else
            {
                var min = row["min_goods_type_count"].ToInteger();
                var max = row["max_goods_type_count"].ToInteger();
                tr.Child(0).Field("less_value").SetValue(min);
                tr.Child(0).Field("max_value").SetValue(max);
                tr.Child(1).Field("lock_num").SetValue(lock_num);
                tr.SetAttr("default_type", 0);
                tr.SetAttr("rec_id", rec_id);
            }
            i1++ ;
        }, "tr:not(.header)");
    }

    [Click("#btn_new_region")]
    void OnClickNewRegion(Element e)
    {
        var row = Q("#ladder_region_list_template > tr").Clone(); 
        // New rows go in before the last child of the table.
        Q("#ladder_region_list").Insert(row, Q("#ladder_region_list").ChildrenCount-1);
    }
    [Click("#btn_deleted_region")]
    void OnClickDeletedRegion(Element e)
    {
        // The button sits three levels below its row, so three Parent hops reach the tr.
        var tr = e.Parent.Parent.Parent;
        if (tr.RecId() != 0)
        {
            deleteRecIdList.Add(tr.RecId());
        }
        tr.Field("less_value").SetValue(string.Empty);
        tr.Field("max_value").SetValue(string.Empty);
        tr.Field("lock_num").SetValue(string.Empty);
        tr.Destroy(true, true);
    }
    [Click("#btn_save")]
    private void OnSave()
    {
      IList<IDictionary<string, object>> paramList = new List<IDictionary<string, object>>();
      bool isCloseWindow = true;
      // Each row either adds an item, is skipped, or marks the dialog to stay open; returning from
      // the lambda only skips the current row, so later rows are still checked.
      Q("#ladder_region_list").ForEach(tr =>
      {
        IDictionary<string, object> item = new Dictionary<string, object>();
        var lock_num = tr.Child(1).Field("lock_num").GetValue().ToInteger();
        var rec_id = tr.Attr("rec_id").ToInteger();
        var default_type = tr.Attr("default_type").ToInteger();
        if (default_type == 1)
        {
          // A default rule with an empty lock number is left out of the save.
          if (tr.Child(1).Field("lock_num").GetValue() == null || string.Empty == tr.Child(1).Field("lock_num").StringValue)
          {
            return;
          }
          item["lock_num"] = lock_num;
          item["default_type"] = default_type;
          item["rec_id"] = rec_id;
        }
        else
        {
          // A range row whose three inputs are all null or all empty is skipped silently.
          if (tr.Child(0).Field("less_value").GetValue() == null && tr.Child(0).Field("max_value").GetValue() == null && tr.Child(1).Field("lock_num").GetValue() == null ||
              (string.Empty == tr.Child(0).Field("less_value").StringValue && string.Empty == tr.Child(0).Field("max_value").StringValue && string.Empty == tr.Child(1).Field("lock_num").StringValue))
          {
            return;
          }
          // A partly filled row, or one whose minimum is not below its maximum, raises an alert.
          // It also keeps the dialog open, and nothing is saved.
          if (tr.Child(0).Field("less_value").GetValue() == null || tr.Child(0).Field("max_value").GetValue() == null || tr.Child(1).Field("lock_num").GetValue() == null ||
              string.Empty == tr.Child(0).Field("less_value").StringValue || string.Empty == tr.Child(0).Field("max_value").StringValue ||
              string.Empty == tr.Child(1).Field("lock_num").StringValue ||
              tr.Child(0).Field("less_value").DecimalValue >= tr.Child(0).Field("max_value").DecimalValue)
          {
            isCloseWindow = false;
            Alert("存在未填写或最小值大于等于最大值或格式不正确");
            return;
          }
          // Values are compared as decimals but stored as integers.
          item["min_goods_type_count"] = tr.Child(0).Field("less_value").GetValue().ToInteger();
          item["max_goods_type_count"] = tr.Child(0).Field("max_value").GetValue().ToInteger();
          item["lock_num"] = lock_num;
          item["default_type"] = default_type;
          item["rec_id"] = rec_id;
        }
        paramList.Add(item);
      }, "tr:not(.header)");
      // Any invalid row blocks the whole save, so no partial list is ever sent.
      if (!isCloseWindow) return;
      // Kept rows and deleted rec ids go in one call, after which the dialog closes with result 1.
      DB.Call("setting.Warehouse.saveWarehouseBKLockRule", args["warehouse_id"], paramList, deleteRecIdList);
      EndDialog(1);

    }
  }
}
