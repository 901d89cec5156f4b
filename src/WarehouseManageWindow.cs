/*
 * Drives a warehouse settings window: a paged warehouse list on top and bottom tabs for the
 * checked warehouse. The tabs cover its stock-out process, per-pick-group process, two zone out
 * sequences, supply flow and other flow, and a context menu adds WMS logistics copying, outer
 * stock detail and serial number actions. Row clicks and tab switches both go through OnBindTab.
 * For warehouse types above 1 it zeroes and disables every control; otherwise it re-enables them
 * and loads the shown tab from DB calls. Move buttons swap priority values between adjacent rows
 * and mark them changed, and each save button sends only the changed rows. Pick group edits are
 * staged in two dictionaries keyed by each row's rec_id string, with unsaved additions keyed "0="
 * plus the group id, and two dirty flags gate saving and copying.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Child window bound to the warehouse management view; it takes no input model, and its state
    /// lives in the fields below plus the rows and data attributes of the bound lists.
    /// </summary>
    [Window(View = "setting/warehouse/warehouse_mgr.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "仓库管理", Width = 900, Height = 600)]
    class WarehouseManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// Warehouse id whose WMS warehouse submenu was last built by OnClickCopyWmsLogistics.
        /// Being static, it is shared by every instance of this window and OnUnload does not reset
        /// it.
        /// </summary>
        public static int lastRecId = 0;
        /// <summary>
        /// Caption passed to every Alert and Confirm dialog in this window.
        /// </summary>
        const string PROJECT_TITLE = "星辰ERP旗舰版";
        /// <summary>
        /// Warehouse the staged pick group edits belong to; OnStorageProcess copies it into each
        /// staged entry as warehouse_id. It is set by row clicks and the copy commands, and reset
        /// to 0 on search and unload.
        /// </summary>
        int lastClickWarehouseId = 0;
        /// <summary>
        /// Last error list popup opened here, kept so OnUnload can close it with EndDialog(2).
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Dirty flag for the pick group tab. It is set when groups are added or a group's process
        /// widget changes and cleared after a save. Saving requires it, and copying a pick group
        /// process refuses while it is set.
        /// </summary>
        bool hasTempData = false;
        /// <summary>
        /// Dirty flag for the stock-out process tab, set by OnModifyProcess. It is cleared after a
        /// successful save or when another warehouse row is clicked. The save button refuses to run
        /// without it, and the copy command refuses while it is set.
        /// </summary>
        bool isModifyStockoutProcess = false;
        /// <summary>
        /// Working copy of every pick group's process for the current warehouse, keyed by the row's
        /// rec_id as a string. Saved groups use their numeric id such as "12"; groups added in this
        /// session use "0=" plus the group id such as "0=7". Values are dictionaries holding the
        /// eight process keys.
        /// </summary>
        IDictionary pickGroup2Process = new Dictionary<string, IDictionary<string, object>>();
        /// <summary>
        /// Default process with all eight flags at 0. It loads into the pick group panel when
        /// nothing is selected. The same instance is stored under every newly added group key, so
        /// entries are always replaced rather than edited in place.
        /// </summary>
        IDictionary initStockoutProcess = new Dictionary<string, object>
        {
            { "stockout_examine_goods", 0},
            { "stockout_examine_auto_consign", 0},
            { "stockout_examine_logistics_sync", 0},
            { "stockout_weight_goods", 0},
            { "stockout_weight_auto_consign", 0},
            { "stockout_weight_logistics_sync", 0},
            { "stockout_examine_before_weight", 0},
            { "stockout_pick_before_sort", 0},
        };
        /// <summary>
        /// Pick group id of the clicked pick group row; -999 is the value this class assigns
        /// whenever no group is selected.
        /// </summary>
        int lastClickPickGroupId = -999;
        /// <summary>
        /// rec_id key of the clicked pick group row, used as the key into both pick group
        /// dictionaries; empty when no group has been clicked since the last reset.
        /// </summary>
        string lastClickPickGroup = string.Empty;
        /// <summary>
        /// Pending pick group changes sent to the server on save, keyed the same way as
        /// pickGroup2Process. Only groups added or edited since the last save or tab load appear
        /// here.
        /// </summary>
        IDictionary modifyPickGroupProcess = new Dictionary<string, IDictionary<string, object>>();
        /// <summary>
        /// Read once from configuration in OnLoad; when false, the serial number menu item is
        /// hidden and its command refuses to run.
        /// </summary>
        bool openOuterSnManage = false;

        /// <summary>
        /// Puts the body attributes into the same state initAlarmWeightExceedType gives for type 0.
        /// It then hides the serial number menu item when the paid option is off, and runs OnSearch
        /// to reset pick group state and load the first page.
        /// </summary>
        protected override void OnLoad()
        {
            this.Q("body").RemoveAttr("percentover", false);
            this.Q("body").SetAttr("weightover", false , true);

            openOuterSnManage = DB.Cfg.Get("sys_warehouse_sn_manage_pay", false);
            if (!openOuterSnManage)
            {
                this.Q("#mnu_open_outer_sn_manage").SetStyleAttr("display", "none", true);
            }
            this.OnSearch();
        }

        /// <summary>
        /// Returns every per-window field except the static lastRecId to its initial value, and
        /// closes any open error list so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            this.pickGroup2Process.Clear();
            this.modifyPickGroupProcess.Clear();
            this.lastClickWarehouseId = 0;
            this.lastClickPickGroupId = -999;
            this.lastClickPickGroup = string.Empty;
            this.hasTempData = false;
            this.isModifyStockoutProcess = false;
            if(this.errorWin != null)
            {
                this.errorWin.EndDialog(2);
            }
        }

        /// <summary>
        /// Rebuilds the WMS warehouse submenu when the pointer moves over the copy menu item. Move
        /// events fire repeatedly, so the lastRecId check skips all work while the same warehouse
        /// stays checked.
        /// </summary>
        [MouseMove("#mnu_copy_wms_logistics")]
        void OnClickCopyWmsLogistics()
        {
            var row = Q("#warehouse_list>tr:checked");
            if (row == null || lastRecId == row.RecId()) return;
            lastRecId = row.RecId();
            // Only warehouses of type 3 get a submenu; others get an empty list. lastRecId has
            // already been updated, so further moves for that row do nothing.
            if (row.GetData("type", 0) != 3)
            {
                this.Q("#wms_warehouse_list").Clear(true);
                return;
            }
            // Each returned row becomes one li whose value attribute carries its warehouse_id;
            // OnCilckWmsWarehouseList reads that attribute back when an entry is chosen. An empty
            // result leaves the submenu empty.
            var rows = DB.Call("setting.Warehouse.warehouseList", row.RecId()) as IList;
            string options = string.Empty;
            foreach (Row warehouseRow in rows)
            {
                var r = warehouseRow.ToDictionary();
                options += "<li value='" + r["warehouse_id"] + "' >"+ r["name"] +"</li>";
            }
            this.Q("#wms_warehouse_list").SetHtml(options, 0);
        }

        /// <summary>
        /// Opens the description window with true; newInformationRight opens the same window when
        /// the batch configs are off.
        /// </summary>
        [MouseClick("#new_information_head")]
        void newInformationHead()
        {
            this.DoModal<WmsStockDetailConfigDescWindow, bool>(null, true);
        }

        /// <summary>
        /// When both batch configs are on, an info window appears only during the daytime range
        /// below; otherwise the description window opens, as for the head link.
        /// </summary>
        [MouseClick("#new_information_right")]
        void newInformationRight()
        {
            IDictionary<string, object> configMap = DB.Cfg.GetBatch("wms_batch_open", "wms_batch_expire_record");
            if(configMap.GetValue("wms_batch_open", false).ToBool() && configMap.GetValue("wms_batch_expire_record", false).ToBool())
            {
                string time = System.DateTime.Now.ToString("HH:mm");
                // HH:mm strings are zero-padded, so they compare like clock times. Only a time
                // strictly between 08:00 and 20:00 opens the info window; at 08:00, 20:00 or any
                // night time the click does nothing.
                if (time.CompareTo("08:00") > 0 && time.CompareTo("20:00") < 0)
                {
                    this.DoModal<WmsOpenStockConfigInfoWindow, int>(null, 0);
                }
            }
            else
            {
                this.DoModal<WmsStockDetailConfigDescWindow, bool>(null, true);
            }
        }

        /// <summary>
        /// Copies logistics from the chosen WMS warehouse onto the checked warehouse, but only
        /// after the user confirms that existing logistics will be overwritten. Declining does
        /// nothing.
        /// </summary>
        [Command("#wms_warehouse_list li")]
        void OnCilckWmsWarehouseList(Element e, BehaviorArguments evt)
        {
            if(this.Confirm("此操作将替换覆盖当前仓库所有物流信息，是否执行", PROJECT_TITLE))
            {
                // Source warehouse id comes from the li value written by OnClickCopyWmsLogistics;
                // a missing attribute yields 0.
                int warehouseId = e.AttrInt("value", 0);
                var warehouseRow = Q("#warehouse_list>tr:checked");

                DB.Call("setting.Warehouse.copyWmsLogistics", warehouseRow.RecId(), warehouseId);
            }

        }

        /// <summary>
        /// A row click starts a fresh edit session for the clicked warehouse. Both dirty flags are
        /// cleared before the bottom tabs are bound, so unsaved edits on the previous warehouse are
        /// dropped without a prompt.
        /// </summary>
        [ClickTR("#warehouse_list")]
        void OnClickWarehouseList()
        {
            var el = Q("#warehouse_list>tr:checked");
            if (el == null) return;
            
            int warehouseId = el.RecId();
            int type = el.GetData("type", 0);
            this.lastClickWarehouseId = warehouseId;
            this.hasTempData = false;
            this.isModifyStockoutProcess = false;
            this.BindTab("#bottom_tabs", this.OnBindTab, warehouseId, type);
        }
        
        /// <summary>
        /// A tab switch rebinds with the checked warehouse but, unlike the row click, leaves both
        /// dirty flags as they are.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            var row = Q("#warehouse_list>tr:checked");
            if (row == null) return;
            int warehouseId = row.RecId();
            int type = row.GetData("type", 0);
            this.BindTab("#bottom_tabs", OnBindTab, warehouseId, type);
        }

        /// <summary>
        /// Shared loader for the bottom tabs, passed to BindTab by the row click and tab switch
        /// handlers and called directly by OnCopyPickGroupProcess. For types above 1 it zeroes
        /// every process widget, clears the three lists, disables the controls on all tabs and
        /// returns without querying. Otherwise it re-enables the same controls and loads only the
        /// tab named by name.
        /// </summary>
        void OnBindTab(string name, Element el, int warehouseId, int type)
        {
            // Restricted path: the widgets are set to 0 before being disabled, so no values from a
            // previously shown warehouse remain visible.
            if (type > 1)
            {
                this.ForEach(o =>
                {
                    o.SetValue(0, true);
                }, "#warehouse_process_control widget");
                this.ForEach(o =>
                {
                    o.SetValue(0, true);
                }, "#pick_group_process_control widget");
                this.Q("#stockout_examine_before_weight").SetValue(0, true);
                this.Q("#pick_group_stockout_examine_before_weight").SetValue(0, true);
                this.Q("#stockout_pick_before_sort").SetValue(0, true);
                this.Q("#pick_group_stockout_pick_before_sort").SetValue(0, true);
                this.Q("#warehouse_pick_group_list").ListViewClear();
                this.Q("#zone_out_sequence_list").ListViewClear();
                this.Q("#zone_out_sequence_other_list").ListViewClear();
                this.ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#warehouse_process_control widget,#warehouse_process_control btn");
                this.ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#pick_group_process_control widget,#pick_group_process_control btn");
                this.ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#zone_out_sequence btn");
                this.ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#zone_out_sequence_other btn");
                this.ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#warehouse_supply_flow_control btn");
                this.ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, 0, true);
                }, "#warehouse_other_flow_control btn");

                return;
            }

            // Controls on every tab are enabled before the switch, because an earlier selection
            // with a type above 1 may have disabled them.
            this.ForEach(o =>
            {
                o.ChangeState(false, ElementState.STATE_DISABLED);
            }, "#warehouse_process_control widget,#warehouse_process_control btn");
            this.ForEach(o =>
            {
                o.ChangeState(false, ElementState.STATE_DISABLED);
            }, "#pick_group_process_control widget,#pick_group_process_control btn");
            this.ForEach(o =>
            {
                o.ChangeState(false, ElementState.STATE_DISABLED);
            }, "#zone_out_sequence btn");
            this.ForEach(o =>
            {
                o.ChangeState(false, ElementState.STATE_DISABLED);
            }, "#zone_out_sequence_other btn");
            this.ForEach(o =>
            {
                o.ChangeState(false, ElementState.STATE_DISABLED);
            }, "#warehouse_supply_flow_control btn");
            this.ForEach(o =>
            {
                o.ChangeState(false, ElementState.STATE_DISABLED);
            }, "#warehouse_other_flow_control btn");
            switch (name)
            {
                case "warehouse_process_control":
                    // A null result leaves the process fields as they were, since
                    // LoadWarehouseProcess is only called for a non-null dictionary.
                    IDictionary warehouseProcess = DB.Call("setting.Warehouse.getWarehouseBaseConfig", warehouseId) as IDictionary;
                    if (warehouseProcess != null)
                    {
                        this.LoadWarehouseProcess(warehouseProcess);
                    }

                    break;
                case "pick_group_process_control"://分组流程控制
                    // Opening this tab forgets the selected group and discards staged pick group
                    // changes, then rebuilds pickGroup2Process from the server rows.
                    this.lastClickPickGroup = string.Empty;
                    this.lastClickPickGroupId = -999;
                    this.modifyPickGroupProcess.Clear();
                    this.ReloadPickGroup2Process(warehouseId);
                    break;
                case "zone_out_sequence":
                    // The last argument selects which sequence is loaded: 1 for this list, 0 for
                    // the other list. The save handlers pass the same values.
                    this.Q("#zone_out_sequence_list").DbBind("setting.Warehouse.getOutZoneSequence", warehouseId, 1);
                    break;
                case "zone_out_sequence_other":
                    this.Q("#zone_out_sequence_other_list").DbBind("setting.Warehouse.getOutZoneSequence", warehouseId, 0);
                    break;
                case "warehouse_supply_flow_control":
                    // Both flow tabs load from the same getWarehouseFlowConfig call, and each
                    // loader reads only its own fields from the result.
                    IDictionary warehouseSupplyFlowConfig = DB.Call("setting.Warehouse.getWarehouseFlowConfig", warehouseId) as IDictionary;
                    if (warehouseSupplyFlowConfig != null)
                    {
                        this.LoadWarehouseSupplyFlowConfig(warehouseSupplyFlowConfig);
                    }
                    break;
                case "warehouse_other_flow_control":
                    IDictionary warehouseOtherFlowConfig = DB.Call("setting.Warehouse.getWarehouseFlowConfig", warehouseId) as IDictionary;
                    if (warehouseOtherFlowConfig != null)
                    {
                        this.LoadWarehouseOtherFlowConfig(warehouseOtherFlowConfig);
                    }
                    break;
            }
        }

        /// <summary>
        /// Rebinds the pick group list for the warehouse, then rebuilds pickGroup2Process from each
        /// non-header row's data. The loop reads the rows the DbBind call just created, so it must
        /// come after it. A duplicate rec_id among the rows would make Add throw, since dictionary
        /// keys must be unique.
        /// </summary>
        private void ReloadPickGroup2Process(int warehouseId)
        {
            this.pickGroup2Process.Clear();
            this.Q("#warehouse_pick_group_list").DbBind("setting.Warehouse.queryWarehousePickGroupList", warehouseId);
            this.ForEach(tr =>
            {
                // rec_id is read as an int and stored as its decimal string, matching the string
                // keys that OnClickWarehousePickGroupList reads back from row data. Missing
                // process fields default to 0.
                int pickgroupId = tr.GetData("rec_id", 0);
                IDictionary process = new Dictionary<string, object>
                {
                    { "stockout_examine_goods", tr.GetData("stockout_examine_goods", 0)},
                    { "stockout_examine_auto_consign", tr.GetData("stockout_examine_auto_consign", 0)},
                    { "stockout_examine_logistics_sync", tr.GetData("stockout_examine_logistics_sync", 0)},
                    { "stockout_weight_goods", tr.GetData("stockout_weight_goods", 0)},
                    { "stockout_weight_auto_consign", tr.GetData("stockout_weight_auto_consign", 0)},
                    { "stockout_weight_logistics_sync", tr.GetData("stockout_weight_logistics_sync", 0)},
                    { "stockout_examine_before_weight", tr.GetData("stockout_examine_before_weight", 0)},
                    { "stockout_pick_before_sort", tr.GetData("stockout_pick_before_sort", 0)},
                };
                this.pickGroup2Process.Add(pickgroupId.ToString(), process);
            }, "#warehouse_pick_group_list > tr:not(.header)");
        }

        [Click("#btn_new")]
        void OnClickNewWarehouse()
        {
            // Opens the edit window with id 0 for a new warehouse; the list is refreshed only when
            // it returns IDOK.
            if(this.DoModal<WarehouseEditWindow, int>(null, 0) == IDOK)
            {
                this.Q("#warehouse_list").DbRefresh();
            }
        }

        /// <summary>
        /// Moves the checked warehouse up one row by swapping its priority with the previous row's
        /// priority and swapping the rows on screen. Nothing is saved here; both rows get a changed
        /// attribute that OnClickSave collects.
        /// </summary>
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var curRow = this.Q("#warehouse_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }

            int curRowIsDisabled = curRow.GetData("is_disabled", 0);
            // Disabled warehouses can neither move nor be moved over, so both the current row and
            // the previous row are checked.
            if (curRowIsDisabled == 1)
            {
                this.Alert("已停用的仓库不可移动！", false, PROJECT_TITLE);
                return;
            }
            var prevRow = curRow.Prev();
            // The move stops silently at the top: a previous row with an index below 2 is never
            // swapped with.
            if (prevRow == null || prevRow.Index < 2)
            {
                return;
            }
            int prevRowIsDisabled = prevRow.GetData("is_disabled", 0);
            if (prevRowIsDisabled == 1)
            {
                this.Alert("已停用的仓库不可移动！", false, PROJECT_TITLE);
                return;
            }

            // Example: the current row has priority 5 and the previous row 3. After these two
            // lines the current row holds 3 and the previous row 5, and Swap then exchanges their
            // positions so the order on screen matches the new priorities.
            int prevPriority = prevRow.GetData("priority", 0);
            prevRow.SetAttr("changed", true, true).SetData("priority", curRow.GetData("priority", 0), true);
            curRow.SetAttr("changed", true, true).SetData("priority", prevPriority, true);
            curRow.Swap(prevRow);

            this.Q("#warehouse_list").Update(true);
        }

        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var curRow = this.Q("#warehouse_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }

            int curRowIsDisabled = curRow.GetData("is_disabled", 0);
            if (curRowIsDisabled == 1)
            {
                this.Alert("已停用的仓库不可移动！", false, PROJECT_TITLE);
                return;
            }

            var nextRow = curRow.Next();
            if (nextRow == null)
            {
                return;
            }

            int nextRowIsDisabled = nextRow.GetData("is_disabled", 0);
            if (nextRowIsDisabled == 1)
            {
                this.Alert("已停用的仓库不可移动！", false, PROJECT_TITLE);
                return;
            }

            int nextPriority = nextRow.GetData("priority", 0);
            nextRow.SetAttr("changed", true, true).SetData("priority", curRow.GetData("priority", 0), true);
            curRow.SetAttr("changed", true, true).SetData("priority", nextPriority, true);
            curRow.Swap(nextRow);

            this.Q("#warehouse_list").Update(true);
        }

        /// <summary>
        /// Sends rec_id and priority for each row the move buttons marked changed. With no changed
        /// rows it returns without any message. After saving, the list is reloaded from the server.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            List<object> detailParams = new List<object>();
            this.Q("#warehouse_list").ForEach(element =>
            {
                int recId = element.RecId();
                int priority = element.GetData("priority", 0);
                detailParams.Add(new { rec_id = recId, priority });
            }, "tr[changed]");
            if (detailParams.Count == 0)
            {
                return;
            }

            DB.Call("setting.Warehouse.updatePriority", detailParams);
            this.Alert("保存成功", false, PROJECT_TITLE);

            this.Q("#warehouse_list").DbRefresh();
        }

        /// <summary>
        /// Reorders the out sequence list the same way as the warehouse list, with one fixed row:
        /// the row whose zone_id is -4 cannot be moved.
        /// </summary>
        [Click("#btn_zone_moveup")]
        void OnClickZoneMoveUp()
        {
            var curRow = this.Q("#zone_out_sequence_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }
            int zoneId = curRow.GetData("zone_id", 0).ToInteger();
            if (zoneId == -4)
            {
                this.Alert("盘亏暂存不可移动", false, PROJECT_TITLE);
                return;
            }
            var prevRow = curRow.Prev();
            // Here the floor is index 1, one lower than in the warehouse list.
            if (prevRow == null || prevRow.Index < 1)
            {
                return;
            }

            int prevPriority = prevRow.GetData("priority", 0);
            prevRow.SetAttr("changed", true, true).SetData("priority", curRow.GetData("priority", 0), true);
            curRow.SetAttr("changed", true, true).SetData("priority", prevPriority, true);
            curRow.Swap(prevRow);

            this.Q("#zone_out_sequence_list").Update(true);
        }

        /// <summary>
        /// Besides refusing to move the -4 row itself, this refuses to move any row down into its
        /// place, so the -4 row stays last. Example: with rows A, B and the -4 row, moving B down
        /// alerts, while moving A down swaps it with B.
        /// </summary>
        [Click("#btn_zone_movedown")]
        void OnClickZoneMoveDown()
        {
            var curRow = this.Q("#zone_out_sequence_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }
            int zoneId = curRow.GetData("zone_id", 0).ToInteger();
            if (zoneId == -4)
            {
                this.Alert("盘亏暂存不可移动", false, PROJECT_TITLE);
                return;
            }
            var nextRow = curRow.Next();
            if (nextRow == null)
            {
                return;
            }
            if (nextRow.GetData("zone_id", 0).ToInteger() == -4)
            {
                this.Alert("盘亏暂存必须在最后", false, PROJECT_TITLE);
                return;
            }

            int nextPriority = nextRow.GetData("priority", 0);
            nextRow.SetAttr("changed", true, true).SetData("priority", curRow.GetData("priority", 0), true);
            curRow.SetAttr("changed", true, true).SetData("priority", nextPriority, true);
            curRow.Swap(nextRow);

            this.Q("#zone_out_sequence_list").Update(true);
        }

        /// <summary>
        /// Saves changed zone rows for the checked warehouse with sequence flag 1, the same flag
        /// used to load this list. The objects carry recId and priority, and a warehouse id of 0 is
        /// sent when no warehouse is checked.
        /// </summary>
        [Click("#btn_save_zone_sequence")]
        void OnClickZoneSequenceSave()
        {
            List<object> detailParams = new List<object>();
            this.Q("#zone_out_sequence_list").ForEach(element =>
            {
                int recId = element.RecId();
                int priority = element.GetData("priority", 0);
                detailParams.Add(new { recId, priority });
            }, "tr[changed]");
            if (detailParams.Count == 0)
            {
                return;
            }
            int warehouseId = this.Q("#warehouse_list>tr:checked") == null ? 0 : this.Q("#warehouse_list>tr:checked").RecId();
            DB.Call("setting.Warehouse.updateOutZoneSequence", detailParams, warehouseId, 1);
            this.Alert("保存成功", false, PROJECT_TITLE);

            this.Q("#zone_out_sequence_list").DbRefresh();
        }

        /// <summary>
        /// Sends the checked zone row's id to setOutZoneUsePdTemp without confirmation, then
        /// reloads the list to show the server's result.
        /// </summary>
        [Click("#btn_use_pd_temp")]
        void OnClickUsePdTemp()
        {
            var curRow = this.Q("#zone_out_sequence_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }
            DB.Call("setting.Warehouse.setOutZoneUsePdTemp", curRow.RecId());
            this.Q("#zone_out_sequence_list").DbRefresh();
        }

        /// <summary>
        /// Same as OnClickZoneMoveUp, applied to the other out sequence list.
        /// </summary>
        [Click("#btn_zone_other_moveup")]
        void OnClickZoneOtherMoveUp()
        {
            var curRow = this.Q("#zone_out_sequence_other_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }
            int zoneId = curRow.GetData("zone_id", 0).ToInteger();
            if (zoneId == -4)
            {
                this.Alert("盘亏暂存不可移动", false, PROJECT_TITLE);
                return;
            }
            var prevRow = curRow.Prev();
            if (prevRow == null || prevRow.Index < 1)
            {
                return;
            }

            int prevPriority = prevRow.GetData("priority", 0);
            prevRow.SetAttr("changed", true, true).SetData("priority", curRow.GetData("priority", 0), true);
            curRow.SetAttr("changed", true, true).SetData("priority", prevPriority, true);
            curRow.Swap(prevRow);

            this.Q("#zone_out_sequence_other_list").Update(true);
        }

        /// <summary>
        /// Same rules as OnClickZoneMoveDown for the other list: the -4 row is fixed and must stay
        /// last.
        /// </summary>
        [Click("#btn_zone_other_movedown")]
        void OnClickZoneOtherMoveDown()
        {
            var curRow = this.Q("#zone_out_sequence_other_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }
            int zoneId = curRow.GetData("zone_id", 0).ToInteger();
            if (zoneId == -4)
            {
                this.Alert("盘亏暂存不可移动", false, PROJECT_TITLE);
                return;
            }
            var nextRow = curRow.Next();
            if (nextRow == null)
            {
                return;
            }
            if (nextRow.GetData("zone_id", 0).ToInteger() == -4)
            {
                this.Alert("盘亏暂存必须在最后", false, PROJECT_TITLE);
                return;
            }

            int nextPriority = nextRow.GetData("priority", 0);
            nextRow.SetAttr("changed", true, true).SetData("priority", curRow.GetData("priority", 0), true);
            curRow.SetAttr("changed", true, true).SetData("priority", nextPriority, true);
            curRow.Swap(nextRow);

            this.Q("#zone_out_sequence_other_list").Update(true);
        }

        /// <summary>
        /// Saves changed rows of the other list with sequence flag 0, matching how that list is
        /// loaded.
        /// </summary>
        [Click("#btn_save_zone_other_sequence")]
        void OnClickZoneOtherSequenceSave()
        {
            List<object> detailParams = new List<object>();
            this.Q("#zone_out_sequence_other_list").ForEach(element =>
            {
                int recId = element.RecId();
                int priority = element.GetData("priority", 0);
                detailParams.Add(new { recId, priority });
            }, "tr[changed]");
            if (detailParams.Count == 0)
            {
                return;
            }
            int warehouseId = this.Q("#warehouse_list>tr:checked") == null ? 0 : this.Q("#warehouse_list>tr:checked").RecId();
            DB.Call("setting.Warehouse.updateOutZoneSequence", detailParams, warehouseId, 0);
            this.Alert("保存成功", false, PROJECT_TITLE);

            this.Q("#zone_out_sequence_other_list").DbRefresh();
        }

        /// <summary>
        /// Same as OnClickUsePdTemp, applied to the other list.
        /// </summary>
        [Click("#btn_use_pd_temp_other")]
        void OnClickUsePdTempOther()
        {
            var curRow = this.Q("#zone_out_sequence_other_list> tr:checked");
            if (curRow == null)
            {
                Alert("请选择行！", false, PROJECT_TITLE);
                return;
            }
            DB.Call("setting.Warehouse.setOutZoneUsePdTemp", curRow.RecId());
            this.Q("#zone_out_sequence_other_list").DbRefresh();
        }

        /// <summary>
        /// Both the edit button and a double click on a warehouse row open the edit window for the
        /// checked warehouse's id; the list refreshes only on IDOK.
        /// </summary>
        [Click("#btn_chg")]
        [DblClickTR("#warehouse_list")]
        void OnClickChgWarehouse()
        {
            var curRow = this.Q("#warehouse_list > tr:checked");
            if (curRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if(this.DoModal<WarehouseEditWindow, int>(null, curRow.RecId()) == IDOK)
            {
                this.Q("#warehouse_list").DbRefresh();
            }
        }
        
        /// <summary>
        /// Resets all pick group state and shows the default process in the detail panel before
        /// binding the first page, since the warehouse list is about to be replaced. Query
        /// parameters come from the toolbar inputs marked qp.
        /// </summary>
        [Click("#btn_search")]
        void OnSearch()
        {
            this.pickGroup2Process.Clear();
            this.modifyPickGroupProcess.Clear();
            this.lastClickWarehouseId = 0;
            this.lastClickPickGroup = string.Empty;
            this.lastClickPickGroupId = -999;
            this.Q("#warehouse_pick_group_list").ListViewClear();
            this.LoadPickGroupProcess(this.initStockoutProcess);
            
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#warehouse_list").DbPageBind("setting.Warehouse.query", param);
        }

        /// <summary>
        /// Opens the logistics window for exactly one selected warehouse. A type of 1 or below uses
        /// the inner window; higher types use the other one.
        /// </summary>
        [Click("#btn_wms_logistics")]
        void OnWmsLogistics()
        {
            if (this.Q("#warehouse_list").SelectedRows().Count > 1)
            {
                Alert("不支持批量选择", false, PROJECT_TITLE);
                return;
            }
            var curRow = this.Q("#warehouse_list").SelectedRow();
            if (curRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if (curRow.GetData("type", 0) <= 1)
            {
                this.DoModal<InnerWmsLogisticsWindow, int>(null, curRow.RecId());
            }
            else
            {
                this.DoModal<WmsLogisticsWindow, int>(null, curRow.RecId());
            }
        }

        [Click("#btn_down_warehouse")]
        void OnDownWarehouse()
        {
            // Downloading warehouses requires sys_outer_wms_open to be nonzero; otherwise only an
            // alert is shown.
            if (DB.Cfg.Get("sys_outer_wms_open", 0) == 0)
            {
                Alert("创建外部仓库,请联系星辰售后", false, PROJECT_TITLE);
                return;
            }
            if (this.DoModal<WarehouseDownloadWindow, int>(null, 0) == IDOK)
            {
                this.Q("#warehouse_list").DbRefresh();
            }
        }

        /// <summary>
        /// Saves the stock-out process tab. The checks run in order: a warehouse is checked, its
        /// type is 1 or below, the dirty flag is set, then the user confirms. Any failure returns
        /// without calling the server.
        /// </summary>
        [Click("#btn_save_warehouse_process_control")]
        void OnClickSaveWarehouseProcessControl()
        {
            var curRow = this.Q("#warehouse_list > tr:checked");
            if (curRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if (curRow.GetData("type", 0) > 1)
            {
                this.Alert("仓库是委外仓库", false, PROJECT_TITLE);
                return;
            }
            if (!isModifyStockoutProcess)
            {
                this.Alert("出库流程未修改，无需保存！", false, PROJECT_TITLE);
                return;
            }

            if (!Confirm("确定要修改选中仓库的出库流程吗？", PROJECT_TITLE))
            {
                return;
            }

            int warehouseId = curRow.RecId();
            // Inputs gathers every field not marked not_update or not_insert. warehouse_id and the
            // checked radio's value for stockout_weight_critical_type are then added, and the flag
            // is cleared only after the call returns.
            var inputs = this.Q("#warehouse_process_control").Inputs("[field]:not([not_update]):not([not_insert])");
            inputs["warehouse_id"] = warehouseId;
            inputs["stockout_weight_critical_type"] = this.Q("[name=stockout_weight_critical_type]:checked").Attr("value");
            DB.Call("setting.Warehouse.updateWarehouseBaseConfig", inputs);
            this.Alert("保存成功", false, PROJECT_TITLE);
            this.isModifyStockoutProcess = false;
        }

        /// <summary>
        /// Saves the supply flow tab after confirmation. When delayed supply is on, the delay must
        /// be nonzero and between 5 and 30 inclusive: 4 and 31 are rejected, while 5 and 30 pass.
        /// When it is off, the delay value is sent unchecked.
        /// </summary>
        [Click("#btn_save_warehouse_supply_flow_control")]
        void OnClickSaveWarehouseSupplyFlowControl()
        {
            var curRow = this.Q("#warehouse_list > tr:checked");
            if (curRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }

            if(!Confirm("确定要修改选中仓库的补货流程配置吗？", PROJECT_TITLE))
            {
                return;
            }

            var delayTime = this.Q("#pick_lack_delay_supply_time").IntegerValue;
            var isDelaySupply = this.Q("#is_delay_supply").BoolValue;
            if(isDelaySupply)
            {
                if(delayTime == 0)
                {
                    this.Alert("请设置延迟补货时间,应大于5分钟并且小于30分钟", false, PROJECT_TITLE);
                    return;
                } else if(delayTime > 30 || delayTime < 5)
                {
                    this.Alert("延迟补货时间应大于5分钟并且小于30分钟", false, PROJECT_TITLE);
                    return;
                }
            }

            IDictionary inputs = new Dictionary<string, object>();
            int warehouseId = curRow.RecId();
            inputs = this.Q("#warehouse_supply_flow_control").Inputs("[field]:not([not_update]):not([not_insert])");
            inputs["warehouse_id"] = warehouseId;
            DB.Call("setting.Warehouse.updateWarehouseSupplyFlowConfig", inputs);
            this.Alert("保存成功", false, PROJECT_TITLE);
        }

        /// <summary>
        /// Saves the other flow tab after confirmation. An empty expiry value is replaced by 0 both
        /// in the sent inputs and in the field itself, so the screen matches what was sent.
        /// </summary>
        [Click("#btn_save_warehouse_other_flow_control")]
        void OnClickSaveWarehouseOtherFlowControl()
        {
            var curRow = this.Q("#warehouse_list > tr:checked");
            if (curRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }

            if (!Confirm("确定要修改选中仓库的其他流程配置吗？", PROJECT_TITLE))
            {
                return;
            }

            IDictionary inputs = new Dictionary<string, object>();
            int warehouseId = curRow.RecId();
            inputs = this.Q("#warehouse_other_flow_control").Inputs("[field]:not([not_update]):not([not_insert])");
            inputs["warehouse_id"] = warehouseId;
            var autoTransferDateStr = inputs["auto_transfer_distance_expire_date"].ToString();
            if(autoTransferDateStr == null || string.Empty.Equals(autoTransferDateStr))
            {
                inputs["auto_transfer_distance_expire_date"] = 0;
                this.Q("#auto_transfer_distance_expire_date").SetValue(0, true);
            }
            DB.Call("setting.Warehouse.updateWarehouseOtherFlowConfig", inputs);
            this.Alert("保存成功", false, PROJECT_TITLE);
        }

        /// <summary>
        /// Alerts when auto_transfer_type is 1 and the expiry value exceeds 100. It only alerts and
        /// does not change or block the value.
        /// </summary>
        [EditValueChanged("#auto_transfer_distance_expire_date")]
        void OnSelectChangedAutoTransferDay()
        {
            int autoTransferType = this.Q("#auto_transfer_type").IntegerValue;
            int autoTransferDay = this.Q("#auto_transfer_distance_expire_date").IntegerValue;
            if(autoTransferType == 1 && autoTransferDay > 100)
            {
                this.Alert("百分比模式下有效期最大值为100", false, PROJECT_TITLE);
                return;
            }
        }

        /// <summary>
        /// Same check as OnSelectChangedAutoTransferDay, run when the type changes, so a value
        /// already above 100 is caught when the type is switched to 1.
        /// </summary>
        [SelectChanged("#auto_transfer_type")]
        void OnSelectChangedAutoTransferType()
        {
            int autoTransferType = this.Q("#auto_transfer_type").IntegerValue;
            int autoTransferDay = this.Q("#auto_transfer_distance_expire_date").IntegerValue;
            if (autoTransferType == 1 && autoTransferDay > 100)
            {
                this.Alert("百分比模式下有效期最大值为100", false, PROJECT_TITLE);
                return;
            }
        }

        /// <summary>
        /// Marks the stock-out process tab dirty on any listed widget, button or edit change, and
        /// the exceed type select also switches the body attributes at once. With no warehouse
        /// checked it alerts and leaves the flag unchanged.
        /// </summary>
        [SelectChanged("#warehouse_process_control widget,#stockout_alarm_weight_exceed_type")]
        [ButtonStateChanged("[field='stockout_alarm_weight_exceed_range'],[field='stockout_weight_forbid'],[field='stockout_weight_critical_type']")]
        [EditValueChanged("[field='stockout_weight_critical'],[field='stockout_weight_over'],[field='stockout_weight_low'],[field='stockout_weight_percent_over'],[field='stockout_weight_percent_low'],[field='stockout_weight_over_weight']")]
        void OnModifyProcess(Element e)
        {
            var curRow = this.Q("#warehouse_list > tr:checked");
            if (curRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if ("stockout_alarm_weight_exceed_type".Equals(e.Attr("field")))
            {
                initAlarmWeightExceedType(e.IntegerValue);
            }
            isModifyStockoutProcess = true;
        }

        /// <summary>
        /// Keeps the body's weightover and percentover attributes in step with the exceed type: 0
        /// leaves weightover only, 1 leaves percentover only, and any other value removes both.
        /// Each branch removes before it sets, so the two are never both present afterward.
        /// </summary>
        private void initAlarmWeightExceedType(int exceedType)
        {
            Element body = this.Q("body");
            if (exceedType == 0)
            {
                body.RemoveAttr("percentover", false);
                body.SetAttr("weightover", false, true);
            }
            else if (exceedType == 1)
            {
                body.RemoveAttr("weightover", false);
                body.SetAttr("percentover", false, true);
            }
            else
            {
                body.RemoveAttr("weightover", false);
                body.RemoveAttr("percentover", false);
            }
        }

        /// <summary>
        /// Adds the pick groups chosen in the chooser to the checked warehouse's list as unsaved
        /// rows. Each new group is keyed "0=" plus its id in both dictionaries and gets the default
        /// process. A key that is already present goes into the error list instead.
        /// </summary>
        [Click("#btn_warehouse_pick_group_add")]
        void OnClickAddWarehousePickGroup()
        {
            var warehouseRow = this.Q("#warehouse_list > tr:checked");
            if (warehouseRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if (warehouseRow.GetData("type", 0) > 1)
            {
                this.Alert("仓库是委外仓库", false, PROJECT_TITLE);
                return;
            }
            int warehouseId = warehouseRow.RecId();
            ChooseStockoutPickGroupParams param = new ChooseStockoutPickGroupParams{ WarehouseId = warehouseId};
            if (this.DoModal<ChooseStockoutPickGroupWindow, ChooseStockoutPickGroupParams>(null, param) == IDOK)
            {
                var errorTips = new List<Dictionary<string, object>>();
                // pickGroups and pickGroupNames are read by the same index, so the chooser must
                // fill them in matching order.
                for (var i = 0; i < param.pickGroups.Count; i++)
                {
                    int pickGroupId = param.pickGroups[i];
                    string pickGroupName = param.pickGroupNames[i];
                    // Duplicates are found by the "0=" key only, which covers groups added earlier
                    // in this session and not yet saved.
                    if (pickGroup2Process.Contains("0=" + pickGroupId))
                    {
                        Dictionary<string, object> row = new Dictionary <string, object>();
                        row.Add("pick_group_id", pickGroupId);
                        row.Add("pick_group_name", pickGroupName);
                        row.Add("error", "该拣货分组已添加到该仓库");
                        errorTips.Add(row);
                    }
                    else
                    {
                        pickGroup2Process.Add("0=" + pickGroupId, initStockoutProcess);
                        modifyPickGroupProcess.Add("0=" + pickGroupId, initStockoutProcess);
                        // The new row is cloned from the template list and given only a name field
                        // and a rec_id equal to the key. That rec_id lets the delete handler tell
                        // it apart from saved rows.
                        var newRow = this.Q("#warehouse_pick_group_list_tmp > tr").Clone();
                        this.Q("#warehouse_pick_group_list").Append(newRow, true);
                        newRow.Field("name").SetValue(pickGroupName, true);
                        newRow.SetData("rec_id", "0=" + pickGroupId, true);
                    }
                }
                if (errorTips.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this,
                        new ErrorListParams
                        {
                            Title = "选择失败分组",
                            Head = new TupleList
                            {
                                { "pick_group_name", "分组名称" },
                                { "error", "错误原因" },
                            },
                            Rows = errorTips
                        });
                }
                // Set even if every choice was a duplicate, since the loop does not track whether
                // anything was added.
                hasTempData = true;
            }
        }

        /// <summary>
        /// Deletes all checked pick group rows after confirmation. Each row is destroyed and its
        /// key removed from both dictionaries. Only keys without "=", those of saved groups, are
        /// sent to the server; for example, keys "12" and "0=7" remove both rows and send only 12.
        /// </summary>
        [Click("#btn_warehouse_pick_group_del")]
        void OnClickDeleteWarehousePickGroup()
        {
            var warehouseRow = this.Q("#warehouse_list > tr:checked");
            if (warehouseRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if (warehouseRow.GetData("type", 0) > 1)
            {
                this.Alert("仓库是委外仓库", false, PROJECT_TITLE);
                return;
            }
            var pickGroupRows = this.A("#warehouse_pick_group_list > tr:checked");
            if (pickGroupRows.Count <= 0)
            {
                this.Alert("选择的拣货分组无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            IList deleteList = new List<long>();
            IList removeList = new List<string>();
            if (!Confirm("确定要删除选中的拣货分组吗？", PROJECT_TITLE))
            {
                return;
            }
            pickGroupRows.ForEach(elem =>
            {
                var pickGroupId = elem.GetData("rec_id", string.Empty).ToString();
                removeList.Add(pickGroupId);
                elem.Destroy(true, true);
                // Unsaved rows exist only on screen and in the dictionaries, so nothing is sent
                // for them.
                if (pickGroupId.Contains("=")) return;
                deleteList.Add(pickGroupId.ToLong());
            });
            if (removeList.Count > 0)
            {
                for (int rIdx = 0; rIdx < removeList.Count; rIdx++)
                {
                    if (pickGroup2Process.Contains(removeList[rIdx]))
                    {
                        pickGroup2Process.Remove(removeList[rIdx]);
                    }
                    if (modifyPickGroupProcess.Contains(removeList[rIdx]))
                    {
                        modifyPickGroupProcess.Remove(removeList[rIdx]);
                    }
                }
            }
            if (deleteList.Count > 0)
            {
                DB.Call("setting.Warehouse.deleteWarehousePickGroupConfig", deleteList);
            }
            this.Alert("删除成功", false, PROJECT_TITLE);
            
            // The detail panel then shows the default process and is collapsed if open, since the
            // group it showed may be gone.
            this.LoadPickGroupProcess(this.initStockoutProcess);
            if (Q("#pick_group_process_control_container").StyleAttr("display") == "block")
            {
                this.OnSwitchClick();
            }
        }

        /// <summary>
        /// Shows the clicked group's process from pickGroup2Process, including staged edits, and
        /// records its key and id for OnStorageProcess. A key missing from the dictionary makes the
        /// non-generic indexer return null, which LoadPickGroupProcess reports with an alert. The
        /// panel is expanded when hidden.
        /// </summary>
        [ClickTR("#warehouse_pick_group_list")]
        void OnClickWarehousePickGroupList()
        {
            var pickGroupRow = this.Q("#warehouse_pick_group_list>tr:checked");
            if (pickGroupRow == null) return;
            var key = pickGroupRow.GetData("rec_id", string.Empty).ToString();
            var process = (IDictionary)pickGroup2Process[key];
            this.lastClickPickGroup = key;
            // Falls back to -999 when the row has no pick_group_id data.
            this.lastClickPickGroupId = pickGroupRow.GetData("pick_group_id", -999);
            this.LoadPickGroupProcess(process);
            if (Q("#pick_group_process_control_container").StyleAttr("display") == "none")
            {
                this.OnSwitchClick();
            }
        }

        [MouseDown("#pick_group_process_control_switch_right")]
        void OnClickSwitch(Element e)
        {
            OnSwitchClick();
        }

        /// <summary>
        /// Toggles the pick group detail container between none and block and swaps the arrow image
        /// to match. The arrow's mouse-down and the click, delete and other handlers all use it to
        /// open or close the panel.
        /// </summary>
        void OnSwitchClick()
        {
            if (Q("#pick_group_process_control_container").StyleAttr("display") == "none")
            {
                Q("#pick_group_process_control_switch_right").SetAttr("src", "../../../theme/arrow_right.png", true);
                Q("#pick_group_process_control_container").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#pick_group_process_control_switch_right").SetAttr("src", "../../../theme/arrow_left.png", true);
                Q("#pick_group_process_control_container").SetStyleAttr("display", "none", true);
            }
        }

        /// <summary>
        /// Fills the stock-out process tab from the server dictionary. Most values go through
        /// ToInteger; the alarm range, print-before-consign, forbid flag and weight numbers are
        /// passed as returned.
        /// </summary>
        private void LoadWarehouseProcess(IDictionary warehouseProcess)
        {
            if (warehouseProcess == null)
            {
                Alert("请刷新重试", false, PROJECT_TITLE);
                return;
            }
            this.Q("#stockout_examine_goods").SetValue(warehouseProcess["stockout_examine_goods"].ToInteger(), true);
            this.Q("#stockout_examine_auto_consign").SetValue(warehouseProcess["stockout_examine_auto_consign"].ToInteger(), true);
            this.Q("#stockout_examine_logistics_sync").SetValue(warehouseProcess["stockout_examine_logistics_sync"].ToInteger(), true);
            this.Q("#stockout_weight_goods").SetValue(warehouseProcess["stockout_weight_goods"].ToInteger(), true);
            this.Q("#stockout_weight_auto_consign").SetValue(warehouseProcess["stockout_weight_auto_consign"].ToInteger(), true);
            this.Q("#stockout_weight_logistics_sync").SetValue(warehouseProcess["stockout_weight_logistics_sync"].ToInteger(), true);
            this.Q("#stockout_examine_before_weight").SetValue(warehouseProcess["stockout_examine_before_weight"].ToInteger(), true);
            this.Q("#stockout_pick_before_sort").SetValue(warehouseProcess["stockout_pick_before_sort"].ToInteger(), true);
            this.Q("#stockout_alarm_weight_exceed_range").SetValue(warehouseProcess["stockout_alarm_weight_exceed_range"], true);
            this.Q("#stockout_print_logistics_before_consign").SetValue(warehouseProcess["stockout_print_logistics_before_consign"], true);
            this.Q("#stockout_weight_forbid").SetValue(warehouseProcess["stockout_weight_forbid"], true);
            this.Q("#stockout_weight_forbid_type").SetValue(warehouseProcess["stockout_weight_forbid_type"].ToInteger(), true);
            // The exceed type also drives the body attributes, so initAlarmWeightExceedType runs
            // here just as it does on a user change.
            int exceedType = warehouseProcess["stockout_alarm_weight_exceed_type"].ToInteger();
            this.Q("#stockout_alarm_weight_exceed_type").SetValue(exceedType, true);
            initAlarmWeightExceedType(exceedType);
            this.Q("#stockout_weight_critical").SetValue(warehouseProcess["stockout_weight_critical"], true);
            // The critical type is a radio group: the input whose value matches is checked, and if
            // none matches the group is left as it was.
            int weightCriticalType = warehouseProcess["stockout_weight_critical_type"].ToInteger();
            var weightCriticalTypeInput = Q(string.Format("[name='stockout_weight_critical_type'][value='{0}']", weightCriticalType));
            if (weightCriticalTypeInput != null)
            {
                weightCriticalTypeInput.SetValue(true, false);
            }
            this.Q("#stockout_weight_over").SetValue(warehouseProcess["stockout_weight_over"], true);
            this.Q("#stockout_weight_low").SetValue(warehouseProcess["stockout_weight_low"], true);
            this.Q("#stockout_weight_percent_over").SetValue(warehouseProcess["stockout_weight_percent_over"], true);
            this.Q("#stockout_weight_percent_low").SetValue(warehouseProcess["stockout_weight_percent_low"], true);
            this.Q("#stockout_weight_over_weight").SetValue(warehouseProcess["stockout_weight_over_weight"], true);
        }

        /// <summary>
        /// Fills the supply flow tab; a null dictionary only raises an alert.
        /// </summary>
        private void LoadWarehouseSupplyFlowConfig(IDictionary warehouseFlowConfig)
        {
            if(warehouseFlowConfig == null)
            {
                Alert("请刷新重试", false, PROJECT_TITLE);
                return;
            }
            this.Q("#pda_supply_type").SetValue(warehouseFlowConfig["pda_supply_type"].ToInteger(), true);
            this.Q("#supply_order_size").SetValue(warehouseFlowConfig["supply_order_size"].ToInteger(), true);
            this.Q("#is_delay_supply").SetValue(warehouseFlowConfig["is_delay_supply"].ToInteger(), true);
            this.Q("#pick_lack_delay_supply_time").SetValue(warehouseFlowConfig["pick_lack_delay_supply_time"].ToInteger(), true);
        }

        /// <summary>
        /// Fills the other flow tab, with the same null handling as the supply flow loader.
        /// </summary>
        private void LoadWarehouseOtherFlowConfig(IDictionary warehouseFlowConfig)
        {
            if (warehouseFlowConfig == null)
            {
                Alert("请刷新重试", false, PROJECT_TITLE);
                return;
            }
            this.Q("#is_expiration_goods_auto_transfer").SetValue(warehouseFlowConfig["is_expiration_goods_auto_transfer"], true);
            this.Q("#auto_transfer_distance_expire_date").SetValue(warehouseFlowConfig["auto_transfer_distance_expire_date"].ToInteger(), true);
            this.Q("#auto_transfer_type").SetValue(warehouseFlowConfig["auto_transfer_type"].ToInteger(), true);
            this.Q("#auto_transfer_to_warehouse_id").SetValue(warehouseFlowConfig["auto_transfer_to_warehouse_id"].ToInteger(), true);
            this.Q("#is_open_auto_pd_stock_num").SetValue(warehouseFlowConfig["is_open_auto_pd_stock_num"].ToInteger(), true);
            this.Q("#auto_pd_min_num").SetValue(warehouseFlowConfig["auto_pd_min_num"].ToInteger(), true);
            this.Q("#auto_pd_num").SetValue(warehouseFlowConfig["auto_pd_num"].ToInteger(), true);
        }

        /// <summary>
        /// Copies the eight process flags into the pick group panel's widgets. The widget ids carry
        /// a pick_group_ prefix that the dictionary keys do not. It is used both for a clicked
        /// group and for the defaults.
        /// </summary>
        private void LoadPickGroupProcess(IDictionary pickGroupProcess)
        {
            if(pickGroupProcess == null)
            {
                Alert("请刷新重试", false, PROJECT_TITLE);
                return;
            }
            this.Q("#pick_group_stockout_examine_goods").SetValue(pickGroupProcess["stockout_examine_goods"].ToInteger(), true);
            this.Q("#pick_group_stockout_examine_auto_consign").SetValue(pickGroupProcess["stockout_examine_auto_consign"].ToInteger(), true);
            this.Q("#pick_group_stockout_examine_logistics_sync").SetValue(pickGroupProcess["stockout_examine_logistics_sync"].ToInteger(), true);
            this.Q("#pick_group_stockout_weight_goods").SetValue(pickGroupProcess["stockout_weight_goods"].ToInteger(), true);
            this.Q("#pick_group_stockout_weight_auto_consign").SetValue(pickGroupProcess["stockout_weight_auto_consign"].ToInteger(), true);
            this.Q("#pick_group_stockout_weight_logistics_sync").SetValue(pickGroupProcess["stockout_weight_logistics_sync"].ToInteger(), true);
            this.Q("#pick_group_stockout_examine_before_weight").SetValue(pickGroupProcess["stockout_examine_before_weight"].ToInteger(), true);
            this.Q("#pick_group_stockout_pick_before_sort").SetValue(pickGroupProcess["stockout_pick_before_sort"].ToInteger(), true);
        }

        /// <summary>
        /// Stages a change made in the pick group panel. If no warehouse is checked, the type is
        /// above 1, or no group row is checked, the changed widget is reset to 0 and nothing is
        /// staged. Otherwise the panel's inputs, plus warehouse_id and pick_group_id from the last
        /// clicks, replace the entry under lastClickPickGroup in both dictionaries.
        /// </summary>
        [SelectChanged("#pick_group_process_control_detail widget")]
        void OnStorageProcess(Element e)
        {
            var warehouseRow = this.Q("#warehouse_list > tr:checked");
            if (warehouseRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                e.SetValue(0, true);
                return;
            }
            if (warehouseRow.GetData("type", 0) > 1)
            {
                this.Alert("仓库是委外仓库", false, PROJECT_TITLE);
                e.SetValue(0, true);
                return;
            }
            var pickGroupRow = this.Q("#warehouse_pick_group_list>tr:checked");
            if (pickGroupRow == null)
            {
                this.Alert("选择的分组无效,请重新选择!", false, PROJECT_TITLE);
                e.SetValue(0, true);
                return;
            }
            var inputs = this.Q("#pick_group_process_control_detail").Inputs("[field]:not([not_update]):not([not_insert])");
            inputs["warehouse_id"] = this.lastClickWarehouseId;
            inputs["pick_group_id"] = this.lastClickPickGroupId;
            // Dictionary Add throws on an existing key, so any old entry is removed before the new
            // one is added.
            if(pickGroup2Process.Contains(this.lastClickPickGroup))
            {
                pickGroup2Process.Remove(this.lastClickPickGroup);
            }
            pickGroup2Process.Add(this.lastClickPickGroup, inputs);
            if(modifyPickGroupProcess.Contains(this.lastClickPickGroup))
            {
                modifyPickGroupProcess.Remove(this.lastClickPickGroup);
            }
            modifyPickGroupProcess.Add(this.lastClickPickGroup, inputs);
            hasTempData = true;
        }

        /// <summary>
        /// Sends the staged pick group changes for the checked warehouse. With the dirty flag off
        /// it only alerts, with different wording depending on whether modifyPickGroupProcess is
        /// empty.
        /// </summary>
        [Click("#btn_warehouse_pick_group_save")]
        void OnClickSaveWarehousePickGroupProcessControl()
        {
            var warehouseRow = this.Q("#warehouse_list > tr:checked");
            if (warehouseRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if (warehouseRow.GetData("type", 0) > 1)
            {
                this.Alert("仓库是委外仓库", false, PROJECT_TITLE);
                return;
            }

            if (!hasTempData)
            {
                if(modifyPickGroupProcess.Count < 1)
                {
                    this.Alert("未对分组做修改，无需保存！", false, PROJECT_TITLE);
                    return;
                }
                this.Alert("未修改，无需保存！", false, PROJECT_TITLE);
                return;
            }
            // An empty key arises when OnStorageProcess stages a change before any group row has
            // been clicked since the last reset; such a map is never sent.
            if (modifyPickGroupProcess.Contains(string.Empty))
            {
                this.Alert("分组流程修改不合法，请刷新重试！", false, PROJECT_TITLE);
                return;
            }
            if (!Confirm("确定要修改选中仓库的分组流程吗？", PROJECT_TITLE))
            {
                return;
            }
            int warehouseId = warehouseRow.RecId();
            // The call returns a list of failures. When the list has rows they are shown, keyed by
            // id; otherwise success is reported.
            var errorList = DB.Call("setting.Warehouse.updateWarehousePickGroupConfig", warehouseId, modifyPickGroupProcess) as IList;
            if(errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams
                    {
                        Title = "修改分组出库流程",
                        Key = "id",
                        Head = new TupleList
                        {
                            { "no", "拣货分组名称" },
                            { "error", "错误原因" }
                        },
                        Rows = errorList
                    });
            }
            else
            {
                Alert("保存成功", false, PROJECT_TITLE);
            }
            // Staging is cleared whether or not some groups failed. The list and pickGroup2Process
            // are then reloaded from the server, so the screen shows what was stored.
            hasTempData = false;
            modifyPickGroupProcess.Clear();
            this.Q("#warehouse_pick_group_list").DbRefresh();
            this.ReloadPickGroup2Process(warehouseId);
        }

        /// <summary>
        /// Copies the checked warehouse's stock-out process to the warehouses picked in
        /// ChooseWarehouseWindow. It refuses while process edits are unsaved or when the type is
        /// above 1, and sends nothing unless the chooser returns IDOK.
        /// </summary>
        [Command("#mnu_copy_stockout_process")]
        void OnCopyStockoutProcess()
        {
            if(isModifyStockoutProcess)
            {
                this.Alert("修改后数据未保存，请先进行保存!", false, PROJECT_TITLE);
                return;
            }
            var warehouseRow = this.Q("#warehouse_list>tr:checked");
            if (warehouseRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            int warehouseId = warehouseRow.RecId();
            string warehouseName = warehouseRow.Field("name").StringValue;
            this.lastClickWarehouseId = warehouseId;
            int type = warehouseRow.GetData("type", 0);
            if (type > 1)
            {
                this.Alert("只有内部仓库，才能复制出库流程！", false, PROJECT_TITLE);
                return;
            }
            ChooseWarehouseParams param = new ChooseWarehouseParams
            {
                WarehouseId = warehouseId,
                WarehouseName = warehouseName
            };
            if( this.DoModal<ChooseWarehouseWindow, ChooseWarehouseParams>(null, param) == IDOK)
            {
                DB.Call("setting.Warehouse.copyWarehouseConfig", warehouseId, param.warehouseIds);
                this.Alert("复制成功", false, PROJECT_TITLE);
            }
        }

        /// <summary>
        /// Copies the checked pick group's process, identified by its row's RecId, to the groups
        /// picked in the chooser. It is refused while pick group edits are staged or when no group
        /// row is checked.
        /// </summary>
        [Command("#mnu_copy_pick_group_process")]
        void OnCopyPickGroupProcess()
        {
            if (hasTempData)
            {
                this.Alert("修改后数据未保存，请先进行保存!", false, PROJECT_TITLE);
                return;
            }
            var warehouseRow = this.Q("#warehouse_list>tr:checked");
            if (warehouseRow == null)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            int type = warehouseRow.GetData("type", 0);
            if (type > 1)
            {
                this.Alert("只有内部仓库，才能复制出库流程！", false, PROJECT_TITLE);
                return;
            }
            var pickGroupRow = this.Q("#warehouse_pick_group_list>tr:checked");
            if(pickGroupRow == null)
            {
                this.Alert("选择的分组无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            int warehouseId = warehouseRow.RecId();
            lastClickWarehouseId = warehouseId;
            int recId = pickGroupRow.RecId();
            string pickGroupName = pickGroupRow.Field("name").StringValue;
            ChooseStockoutPickGroupParams param = new ChooseStockoutPickGroupParams
            {
                WarehouseId = warehouseId,
                pickGroupName = pickGroupName,
                recId = recId
            };
            if(this.DoModal<ChooseStockoutPickGroupWindow, ChooseStockoutPickGroupParams>(null, param) == IDOK)
            {
                DB.Call("setting.Warehouse.copyWarehousePickGroupConfig", recId, param.pickGroups);
                // Reloads the pick group tab by calling OnBindTab directly with type 1. That takes
                // the enabling path and rebuilds pickGroup2Process, including any groups the copy
                // created.
                this.OnBindTab("pick_group_process_control", warehouseRow, warehouseId, 1);
                this.Alert("复制成功", false, PROJECT_TITLE);
            }
        }

        /// <summary>
        /// Chooses between opening and closing outer stock detail from the
        /// open_outer_stock_spec_detail flag of the selected rows. Closing needs exactly one
        /// selected row, and it must be open; opening needs every selected row closed. Example:
        /// three closed rows open all three, while two open rows, or one open and one closed, give
        /// the alert.
        /// </summary>
        [Command("#mnu_open_outer_stock_spec_detail")]
        void openOrCloseStockSpecDetail()
        {
            List<int> selectedRows = this.Q("#warehouse_list").SelectedRowsId(false);
            if (selectedRows == null || selectedRows.Count == 0)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            List<Element> elements = this.Q("#warehouse_list").SelectedRows();
            int openDetailCount = 0;
            elements.ForEach(tr =>
            {
                if(tr.GetData("open_outer_stock_spec_detail", 0) == 1)
                {
                    openDetailCount++;
                }
            });
            if(openDetailCount == 1 && elements.Count == openDetailCount)
            {//关闭外仓库存明细
                this.OnCloseOuterStockSpecDetail(selectedRows[0]);
            }
            else if(openDetailCount == 0)
            {//开启外仓库存明细
                this.OnOpenOuterStockSpecDetail(selectedRows);
            }
            else
            {
                this.Alert("开启和关闭不能同时执行，且关闭外仓库存明细功能只能单个仓库执行", false, PROJECT_TITLE);
                return;
            }
        }

        
        //关闭外仓库存明细
        private void OnCloseOuterStockSpecDetail(int id)
        {
            IDictionary<string, object> configMap = DB.Cfg.GetBatch("wms_batch_open", "wms_batch_expire_record");
            if (configMap.GetValue("wms_batch_open", false).ToBool() && configMap.GetValue("wms_batch_expire_record", false).ToBool())
            {
                string time = System.DateTime.Now.ToString("HH:mm");
                string startTime = DB.Cfg.Get("wms_inventory_batch_config_start_time", "20:00");
                string endTime = DB.Cfg.Get("wms_inventory_batch_config_end_time", "08:00");
                // Times are zero-padded HH:mm strings, so string comparison orders them like clock
                // times. When start is before end, the window is a same-day range, and any time
                // before start or after end is rejected.
                if (startTime.CompareTo(endTime) < 0)
                {
                    if (time.CompareTo(startTime) < 0 || time.CompareTo(endTime) > 0)
                    {
                        this.DoModal<WmsCloseStockConfigInfoWindow, int>(null, 0);
                        return;
                    }
                } else
                {
                    // When start is not before end, the window wraps past midnight. With 20:00 to
                    // 08:00, 21:30 is after both and 07:00 is before both, so both pass, while
                    // 12:00 is after end but before start and is rejected. The comparisons are
                    // strict, so exactly 20:00 or 08:00 is also rejected.
                    bool afterBoth = time.CompareTo(startTime) > 0 && time.CompareTo(endTime) > 0;
                    bool beforeBoth = time.CompareTo(startTime) < 0 && time.CompareTo(endTime) < 0;
                    if (!afterBoth && !beforeBoth)
                    {
                        this.DoModal<WmsCloseStockConfigInfoWindow, int>(null, 0);
                        return;
                    }
                }
            }
            else
            {
                this.Alert("功能配置存在异常，请联系售后支持", false, PROJECT_TITLE);
                return;
            }
            if (!Confirm("确认关闭库存明细功能？", PROJECT_TITLE))
            {
                return;
            }
            // The second DB.Protect argument is the WMS batch timeout named by the existing
            // comment. The returned list goes straight to ErrorListWindow.Show, and the warehouse
            // list is refreshed inside the protected block.
            using (DB.Protect(true, 30*10000))//WMS回传批次超时时间
            {
                IList errorList = DB.Call("setting.Warehouse.closeOuterStockSpecDetail", id) as IList;
                errorWin = ErrorListWindow.Show(this, errorList, "关闭外仓库存明细失败列表", "仓库名称", "错误原因");
                this.Q("#warehouse_list").DbRefresh();
            }
        }

        //开启外仓库存明细
        private void OnOpenOuterStockSpecDetail(List<int> ids)
        {
            IDictionary<string, object> configMap = DB.Cfg.GetBatch("wms_batch_open", "wms_batch_expire_record");
            if (configMap.GetValue("wms_batch_open", false).ToBool() && configMap.GetValue("wms_batch_expire_record", false).ToBool())
            {
                string time = System.DateTime.Now.ToString("HH:mm");
                string startTime = DB.Cfg.Get("wms_inventory_batch_config_start_time", "20:00");
                string endTime = DB.Cfg.Get("wms_inventory_batch_config_end_time", "08:00");
                if (startTime.CompareTo(endTime) < 0)
                {
                    if (time.CompareTo(startTime) < 0 || time.CompareTo(endTime) > 0)
                    {
                        this.DoModal<WmsOpenStockConfigInfoWindow, int>(null, 0);
                        return;
                    }
                }
                else
                {
                    bool afterBoth = time.CompareTo(startTime) > 0 && time.CompareTo(endTime) > 0;
                    bool beforeBoth = time.CompareTo(startTime) < 0 && time.CompareTo(endTime) < 0;
                    if (!afterBoth && !beforeBoth)
                    {
                        this.DoModal<WmsOpenStockConfigInfoWindow, int>(null, 0);
                        return;
                    }
                }
            }
            else
            {
                this.DoModal<WmsStockDetailConfigDescWindow, bool>(null, false);
                return;
            }
            if (!Confirm("开启该配置将进行外仓批次、效期库存同步，同步期间无法与外仓进行推单、回传操作。", PROJECT_TITLE))
            {
                return;
            }
            // Extra options are asked for only when openOuterStockSpecDetailShow returns true, and
            // cancelling that window aborts; otherwise 0 is sent.
            int wmsDetailAllBatch = 0;
            if ((bool)DB.Call("setting.Warehouse.openOuterStockSpecDetailShow"))
            {
                WmsOpenDetailInfoParams wmsOpenDetailInfoParams = new WmsOpenDetailInfoParams();
                if (this.DoModal<WmsOpenDetailInfoWindow, WmsOpenDetailInfoParams>(null, wmsOpenDetailInfoParams) != IDOK)
                {
                    return;
                }
                // Packs two options into one int: control-all-batch shifted into bit 1 and
                // not-goods in bit 0. Example: 1 and 1 give 3, 1 and 0 give 2, and 0 and 1 give 1.
                wmsDetailAllBatch = (wmsOpenDetailInfoParams.wmsDetailControlAllBatch << 1) |
                wmsOpenDetailInfoParams.wmsDetailNotGoods;
            }
            using (DB.Protect(true, 30 * 10000))//WMS回传批次超时时间
            {
                IList errorList = DB.Call("setting.Warehouse.openOuterStockSpecDetail", ids, wmsDetailAllBatch) as IList;
                errorWin = ErrorListWindow.Show(this, errorList, "开启外仓库存明细失败列表", "仓库编号", "错误原因");
                this.Q("#warehouse_list").DbRefresh();
            }
        }

        /// <summary>
        /// Sets menu item states each time the context menu opens, based on the checked warehouse's
        /// type. Stock detail is enabled only for types 3 and 4, and serial number management only
        /// for type 3. With no checked row, the items keep their previous state.
        /// </summary>
        [UpdatePopupUI("#context_menu")]
        void OnInitPopupMenu(Element e)
        {
            var row = this.Q("#warehouse_list > tr:checked");
            if (row != null)
            {
                int type = row.GetData("type", 0);
                e.ForEach(o =>
                {
                    o.ChangeState(!(type == 3 || type == 4), ElementState.STATE_DISABLED);
                }, "#mnu_open_outer_stock_spec_detail");
                e.ForEach(o =>
                {
                    o.ChangeState((type != 3), ElementState.STATE_DISABLED);
                }, "#mnu_open_outer_sn_manage");
            }
        }

        /// <summary>
        /// Turns on serial number management for every selected warehouse after confirmation. The
        /// paid option is checked here as well as hiding the item in OnLoad.
        /// </summary>
        [Command("#mnu_open_outer_sn_manage")]
        void OnOpenOuterSnManage()
        {
            List<int> selectedWarehouseIds = this.Q("#warehouse_list").SelectedRowsId(false);
            if (selectedWarehouseIds.Count == 0)
            {
                this.Alert("选择的仓库无效,请重新选择!", false, PROJECT_TITLE);
                return;
            }
            if (!openOuterSnManage)
            {
                this.Alert("该功能需付费使用", false, PROJECT_TITLE);
                return;
            }
            if (!Confirm("开启该配置将对序列号做处理,是否确认开启", PROJECT_TITLE))
            {
                return;
            }
            // When the server reports stock change is on for the selection, a warning about the
            // extra SN field is shown, but the operation still continues.
            if (DB.Call("setting.Warehouse.isOpenStockChange", selectedWarehouseIds).ToBool())
            {
                this.Alert("所选仓库已开启库存异动，需要 WMS 在奇门库存异动通知接口入参request-items-extendProps-snCode传输SN（多个用,分隔），否则接口会报错", false, PROJECT_TITLE);
            }
            // Runs under the same DB.Protect settings as the stock detail calls; failures are
            // listed and the warehouse list is refreshed.
            using (DB.Protect(true, 30 * 10000))
            {
                IList errorList = DB.Call("setting.Warehouse.openSnManage", selectedWarehouseIds) as IList;
                errorWin = ErrorListWindow.Show(this, errorList, "开启外仓序列号管理失败列表", "仓库编号", "错误原因");
                this.Q("#warehouse_list").DbRefresh();
            }
        }
    }
}
