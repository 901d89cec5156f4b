/*
 * Builds the employee-rights settings screen: a paged employee list on top and a tabbed bottom
 * panel that shows one selected employee's login accounts, rights groups, right trees, shop and
 * warehouse lists, field bits and log. Selecting an employee or switching tabs calls OnBindTab,
 * which reads that employee's rights from the database into the widgets. While loading, it stamps
 * each option with its loaded state (the "oval", "priv" and "changed" attributes, and the
 * "tab_key" attribute on a panel). OnSave later compares the widgets against those stamps and
 * sends only the differences, grouped per right kind, to matching DB calls. The save button is
 * disabled after each load and after each save, and any edit enables it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 员工权限
    /// </summary>
    [Window(Title = "员工权限", View = "setting/safety/employee_right_manage.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 900, Height = 600)]
    class EmployeeRightWindow : BaseWindow<object>
    {
        /// <summary>
        /// 当前用户是否显示导出按钮
        /// </summary>
        private void isShowExportButton()
        {
            // The export button is shown only when the session user id is exactly 1 and is hidden
            // for every other user.
            if (LorreZo.Service.Session.UID() == 1)
            {
                Q("#btn_right_export").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#btn_right_export").SetStyleAttr("display", "none", true);
            }
        }

        /// <summary>
        /// Last known value of the system-wide gift rule setting; OnSave compares the checkbox
        /// against it and writes the setting only when the two differ.
        /// </summary>
        private bool giftRuleShopRoleControlValue = false;
        /// <summary>
        /// Checked state (1 or 0) of the purchase_order_new_submit right as last loaded or saved;
        /// the purchase-order rule in OnSave compares against it.
        /// </summary>
        private int oldSubmit;
        /// <summary>
        /// Checked state (1 or 0) of the purchase_order_new_save right as last loaded or saved,
        /// paired with oldSubmit.
        /// </summary>
        private int oldSave;

        /// <summary>
        /// Auto-authorisation flags of the currently selected employee, replaced on each employee
        /// selection and updated in place after a successful save. Missing keys are read as false.
        /// </summary>
        public IDictionary<string, object> authMap = new Dictionary<string, object>();

        protected override void OnLoad()
        {
            // Runs before any data binding, so the export button's visibility is settled even if a
            // later DB call throws.
            isShowExportButton();//导出按钮控制

            // Attaches the login list and the login log to their data sources here; OnBindTab
            // later binds them with the selected employee id.
            Q("#login_list").Xcall("attach", "setting.LoginAccount.getByUser");
            Q("#login_log").Xcall("attach", "setting.SysMiscLog.loginLog");

            // When the setting returns null, the checkbox keeps its markup value and the stored
            // copy stays false, so the first save writes the setting if that checkbox is checked.
            var gift_rule_shop_role_control = DB.Call("setting.SysSetting.get", "gift_rule_shop_role_control");
            if (gift_rule_shop_role_control != null)
            {
                Q("#gift_rule_shop_role_control").SetValue(gift_rule_shop_role_control, false);
                this.giftRuleShopRoleControlValue = gift_rule_shop_role_control.ToBool();
            }

            // The distribution rights panel stays hidden unless the config flag is on. Its tree
            // can still be bound, and OnSave compares its tab_key with the selected employee.
            if (!DB.Cfg.Get("open_cfg_employee_fenxiao", false))
            {
                Q("[panel=fenxiao_rights]").SetStyleAttr("display", "none");
            }
            // Fills the employee list once at startup using the filter widgets' initial values.
            OnSearch();
        }

        [Click("#btn_search")]
        [SelectChanged("#department_tree")]
        void OnSearch()
        {
            // Collects every element marked with a qp attribute into query parameters, so the
            // department tree selection and the search inputs are filtered together.
            var equery = Q("body").ToQueryParam("[qp]");
            // Always asks the query to include system entries, whatever the filter widgets hold.
            equery["show_system"] = true;
            // Binds from page 0, so each new search or department change starts at the first page.
            Q("#employee_list")
                .DbPageBind("setting.Employee.query", equery, 0);
        }

        /// <summary>
        /// 权限导出
        /// </summary>
        [Click("#btn_right_export")]
        void OnRightExport()
        {
            // Opens the detail window by name with no arguments; nothing in this window is
            // refreshed when it closes.
            this.DoModal("EmployeeRightDetailWindow", null);
        }

        /// <summary>
        /// Shift + F2 修改密码
        /// </summary>
        [Command("#mnu_modify_secrect")]
        void OnModifyPassword()
        {
            // Uses the checked row of the employee list; without one the user is told to pick an
            // employee first.
            var tr = Q("#employee_list tr:checked");
            if (tr == null)
            {
                Alert("请先选择员工！");
                return;
            }

            var id = tr.RecId();
            // Record id 1 may only be edited by the session user whose UID is also 1; every other
            // id opens the dialog for any user.
            if (id == 1)
            {
                if (Session.UID() != 1)//内部账户：只能自己修改
                {
                    Alert("权限不足，请联系管理员或售后");
                    return;
                }
            }

            // The secret editing dialog receives the employee id under the key "employeeId".
            var vindic = new Dictionary<string, object> { { "employeeId", id } };

            this.DoModal<SecretEditWindow, Dictionary<string, object>>(null, vindic);
        }

        [Click(".btn_sel_all")]
        void OnSelectAll(Element e)
        {
            // Each option list sits in a panel div carrying a name attribute; the button finds its
            // own panel's select widget so one handler serves every tab.
            var selectWidget = e.SelectParent("div[name]").Q("widget[type=select]");
            if (selectWidget == null)
                return;
            // Checks every option without updating the view per option; the single Update at the
            // end repaints the widget once.
            selectWidget.ForEach(el => el.SetState(ElementState.STATE_CHECKED, 0, false), "option");

            // Marks every option as changed, not only those whose state changed, so OnSave sends
            // the whole list for this panel.
            selectWidget.ForEach(el => el.SetAttr("changed", 1), "option");
            selectWidget.Update(true);
        }

        [MouseClick(".btn_sel_all_using")]
        void OnSelectAllUsing(Element e)
        {
            // Same panel lookup as OnSelectAll; the command does nothing if the panel has no
            // select widget.
            var selectWidget = e.SelectParent("div[name]").Q("widget[type=select]");
            if (selectWidget == null)
                return;
            // Rows whose data-disabled attribute is 0 or missing are checked and the rest are
            // unchecked. Example: three rows with data-disabled 0, 1 and missing end up checked,
            // unchecked and checked.
            foreach (var item in selectWidget.Rows())
            {
                if (item.AttrInt("data-disabled",0) == 0)
                {
                    item.SetState(ElementState.STATE_CHECKED, 0, false);
                    // Both branches mark the row as changed, so the save sends every row of the
                    // list with its new checked state.
                    item.SetAttr("changed", 1);
                }
                else
                {
                    item.SetState(0, ElementState.STATE_CHECKED, false);
                    item.SetAttr("changed", 1);
                }
            }
            selectWidget.Update(true);
        }

        [Click(".btn_rsel")]
        void OnRevSelect(Element e)
        {
            var selectWidget = e.SelectParent("div[name]").Q("widget[type=select]");
            if (selectWidget == null)
                return;

            // Flips each option's checked state; an option that was checked becomes unchecked and
            // the reverse.
            selectWidget.ForEach(element => element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED), "option");

            // As with select-all, every option is flagged changed, so inverting twice still sends
            // the full list on save.
            selectWidget.ForEach(el => el.SetAttr("changed", 1), "option");
            selectWidget.Update(true);
        }

        /// <summary>
        /// 重置权限组
        /// </summary>
        [Click(".btn_reset")]
        void OnResetGropRight(Element e)
        {
            // Reset needs a checked employee row; an employee id of 0 is dropped silently after
            // this check.
            if (Q("#employee_list > tr:checked") == null)
            {
                Alert("请选择员工");
                return;
            }
            int employeeId = Q("#employee_list > tr:checked").RecId();
            if (employeeId == 0)
                return;

            // Asks the user to confirm before the database reset, since the employee's personal
            // settings in this panel are replaced by the group rights.
            if (!Confirm("确定要重置权限为组权限吗?"))
                return;

            // The panel name (for example "shop" or "pc_rights") is passed to the reset call and
            // then to OnBindTab, so only that tab is reset and reloaded.
            var div = e.SelectParent("div[name]");
            var name = div.Attr("name");
            DB.Exec("setting.EmployeeRights.resetGroupRights", employeeId, name);

            // The save button is disabled first, because the reload replaces any unsaved edits in
            // the panel with the fresh database state.
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0, true);
            OnBindTab(name, div, employeeId);
        }

        [ClickTR("#employee_list")]
        void OnSelectEmployee()
        {
            // Leaves everything untouched when no row is checked or the checked row's element is
            // no longer valid.
            var employeeEl = Q("#employee_list > tr:checked");
            if (employeeEl == null || !employeeEl.IsValid())
                return;
            int employeeId = employeeEl.RecId();
            // A row whose record id is 0 disables the whole bottom tab, so no rights can be edited
            // or saved for it.
            if (employeeId == 0)
            {
                Q("#bottom_tab").SetState(ElementState.STATE_DISABLED, 0, true);
                return;
            }

            // Enables the tab again and clears every leftover changed flag, so edits made for the
            // previously selected employee are never saved under this one.
            Q("#bottom_tab").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0, true);
            Q("#bottom_tab").ForEach(el => el.RemoveAttr("changed", true), "[changed]");

            // Loads the auto-authorisation flags once per selection; the shop and warehouse tab
            // loads and OnSave read this same map.
            authMap = (IDictionary<string, object>)DB.Call("setting.Employee.getAutoAuthByEmpId", employeeId);
            Q("#shop_auto_auth").ChangeState((bool)authMap.GetValue<string, object>("shop_auto_auth", false), ElementState.STATE_CHECKED, true);
            Q("#warehouse_auto_auth").ChangeState((bool)authMap.GetValue<string, object>("warehouse_auto_auth", false), ElementState.STATE_CHECKED, true);

            // If either list is in "show checked only" mode, all its rows are shown again and the
            // toggle is cleared, so the newly loaded list is not filtered by the previous
            // employee's checks.
            if (Q("#warehouse_show_checked_list").BoolValue)
            {
                this.showList("#warehouse", "#warehouse_show_checked_list", "#warehouse_list", false);
                Q("#warehouse_show_checked_list").SetState(0, ElementState.STATE_CHECKED, true);
            }
            if (Q("#shop_show_checked_list").BoolValue)
            {
                this.showList("#shop", "#shop_show_checked_list", "#shop_list", false);
                Q("#shop_show_checked_list").SetState(0, ElementState.STATE_CHECKED, true);
            }


            // Binds the currently expanded tab, passing the employee id through to OnBindTab.
            this.BindTab("#bottom_tab", OnBindTab, employeeId);
        }

        /// <summary>
        /// 显示已选择的店铺权限...
        /// </summary>
        [Click("#shop_show_checked_list")]
        void showCheckedShopList(Element e)
        {
            // Applies the shop list's "show checked only" toggle as it now stands.
            this.showList("#shop", "#shop_show_checked_list", "#shop_list");
        }

        /// <summary>
        /// 显示已选择的仓库权限...
        /// </summary>
        [Click("#warehouse_show_checked_list")]
        void showCheckedWarehouseList()
        {
            // Same as the shop variant, but for the warehouse panel and list.
            showList("#warehouse", "#warehouse_show_checked_list", "#warehouse_list");
        }

        /// <summary>
        /// With applyShowChecked false the toggle is ignored and every row is shown, which is how
        /// OnSelectEmployee clears the filter. With true, the toggle's value decides whether
        /// unchecked rows are hidden.
        /// </summary>
        private void showList(string topId, string selectId, string listId, bool applyShowChecked = true)
        {
            bool isShowChecked = applyShowChecked ? Q(selectId).BoolValue : applyShowChecked;
            var el = Q(listId);
            if (isShowChecked)
            {
                // While only checked rows are shown, the panel's dropdown and invert buttons are
                // hidden as well; the else branch shows them again.
                Q(topId + " > div.cmdbar > div.btn_dd").SetStyleAttr("display", "none");
                Q(topId + " > div.cmdbar > btn.btn_rsel").SetStyleAttr("display", "none");
                foreach (var item in el.Rows())
                {
                    // Hides only unchecked rows; checked rows keep their current display value and
                    // are not reset to block here.
                    if (!item.GetState(ElementState.STATE_CHECKED).ToBool())
                    {
                        item.SetStyleAttr("display", "none");
                    }
                }
            }
            else
            {
                Q(topId + " > div.cmdbar > div.btn_dd").SetStyleAttr("display", "block");
                Q(topId + " > div.cmdbar > btn.btn_rsel").SetStyleAttr("display", "block");
                // Shows every row again, which also drops any shop search filter applied by
                // shopSearch.
                foreach (var item in el.Rows())
                {
                    item.SetStyleAttr("display", "block");
                }
            }
        }

        [Expanded("#bottom_tab")]
        void OnTabsSwitch()
        {
            // Switching tabs with no checked employee disables the tab panel instead of binding
            // it.
            var employeeEl = Q("#employee_list > tr:checked");
            if (employeeEl == null)
            {
                Q("#bottom_tab").SetState(ElementState.STATE_DISABLED, 0, true);
                return;
            }
            // Rebinds the newly expanded tab for the checked employee.
            this.BindTab("#bottom_tab", OnBindTab, employeeEl.RecId());
        }

        /// <summary>
        /// Dispatches on the expanded tab's panel name and fills that panel from the database for
        /// the given employee; unknown names do nothing.
        /// </summary>
        private void OnBindTab(string name, Element el, int employeeId)
        {
            switch (name)
            {
                case "login":
                    Q("#login_list").DbBind("setting.LoginAccount.getByUser", employeeId);
                    break;
                case "rights_group":
                    // Group membership rows are bound as list options; OnSave reads back only
                    // options marked changed.
                    Q("#group_list").DbBindList("setting.EmployeeRights.getOwnedGroupsAdapter", employeeId);
                    break;
                case "pc_rights":
                case "terminal_rights":
                case "fenxiao_rights":
                    // The three tree panels share one loader, which chooses the tree and the query
                    // from the name.
                    this.LoadRights(name, employeeId);
                    break;
                case "shop":
                    {
                        // Every shop row is first reset to unchecked, with no priv attribute, so
                        // no state from an earlier employee survives. Rows flagged data-disabled
                        // are painted gray.
                        var el_shop_list = Q("#shop_list");
                        foreach (var shopel in el_shop_list.Rows())
                        {
                            shopel.SetState(0, ElementState.STATE_CHECKED, false).RemoveAttr("priv", true);
                            if (shopel.AttrInt("data-disabled", 0) == 1)
                            {
                                shopel.SetStyleAttr("background", "gray", false);
                            }
                        }
                        // Each returned row carries shop_id, is_denied and is_group; shops missing
                        // from the list are skipped.
                        var rs = DB.Rows("setting.EmployeeRights.getShopRight", employeeId);
                        foreach (var row in rs)
                        {
                            var shopId = (int)row["shop_id"];
                            var op = el_shop_list.Q(String.Format("option[value='{0}']", shopId));
                            if (op == null)
                                continue;
                            // A shop is checked only when the row is not denied. The priv
                            // attribute marks a right set personally rather than inherited from a
                            // group.
                            if (!row["is_denied"].ToBool())
                            {
                                op.SetState(ElementState.STATE_CHECKED, 0, false);
                            }
                            if (!row["is_group"].ToBool())
                            {
                                op.SetAttr("priv", String.Empty);
                            }
                        }

                        // Re-applies the auto-authorisation checkbox from authMap, then re-runs
                        // the search filter so the current search text still hides non-matching
                        // shops.
                        Q("#shop_auto_auth").ChangeState((bool)authMap.GetValue<string, object>("shop_auto_auth", false), ElementState.STATE_CHECKED, true);
                        shopSearch();

                        el_shop_list.Update(true);
                    }
                    break;
                case "warehouse":
                    // Option value 0 is reset on its own: shown, without priv, and unchecked.
                    Q("#warehouse_list option[value='0']")
                    .SetStyleAttr("display", "block")
                    .RemoveAttr("priv", true)
                    .SetAttr("checked", false, true);
                    var el_warehouse_list = Q("#warehouse_list");

                    // Same per-row reset as the shop list: unchecked, priv removed, data-disabled
                    // rows painted gray.
                    foreach (var whel in el_warehouse_list.Rows())
                    {
                        whel.SetState(0, ElementState.STATE_CHECKED, false).RemoveAttr("priv", true);
                        if (whel.AttrInt("data-disabled", 0) == 1)
                        {
                            whel.SetStyleAttr("background", "gray", false);
                        }
                    }

                    // isExist becomes false only when a warehouse_id 0 row is present and not
                    // denied. Example: rows (0, not denied) and (5, denied) leave option 0 checked
                    // and option 5 unchecked.
                    var isExist = true;
                    var warehouseRights = DB.Rows("setting.EmployeeRights.getWarehouseRight", employeeId);
                    foreach (var row in warehouseRights)
                    {
                        var warehouseId = (int)row["warehouse_id"];
                        var op = el_warehouse_list.Q(String.Format("option[value='{0}']", warehouseId));
                        if (op == null)
                            continue;
                        if (!row["is_denied"].ToBool())
                        {
                            op.SetState(ElementState.STATE_CHECKED, 0, false);
                        }
                        if (!row["is_group"].ToBool())
                        {
                            op.SetAttr("priv", String.Empty);
                        }
                        // Tracks whether option 0 was granted so that the step after the loop
                        // leaves it checked.
                        if (row["warehouse_id"].ToInteger() == 0 && !row["is_denied"].ToBool())
                        {
                            isExist = false;
                        }
                    }

                    // With no rows, or no granted row for id 0, option 0 is explicitly unchecked
                    // again after the loop.
                    if (warehouseRights.Count == 0 || isExist)
                    {
                        var op = el_warehouse_list.Q("option[value='0']");
                        op.SetState(0, ElementState.STATE_CHECKED, false);
                    }

                    // Restores the warehouse auto-authorisation checkbox from authMap, then
                    // repaints the list once.
                    Q("#warehouse_auto_auth").ChangeState((bool)authMap.GetValue<string, object>("warehouse_auto_auth", false), ElementState.STATE_CHECKED, true);

                    el_warehouse_list.Update(true);
                    break;
                case "virtual_warehouse":
                    // Virtual warehouses follow the shop pattern, but each state change repaints
                    // immediately, so no final Update is needed.
                    var el_virtual_warehouse_list = Q("#virtual_warehouse_list");
                    foreach (var vwel in el_virtual_warehouse_list.Rows())
                    {
                        vwel.SetState(0, ElementState.STATE_CHECKED, true).RemoveAttr("priv", true);
                        if (vwel.AttrInt("data-disabled", 0) == 1)
                        {
                            vwel.SetStyleAttr("background", "gray", true);
                        }
                    }
                    var virtualWarehouseRights = DB.Rows("setting.EmployeeRights.getVirtualWarehouseRight", employeeId);
                    foreach (var row in virtualWarehouseRights)
                    {
                        var warehouseId = (int)row["warehouse_id"];
                        var op = el_virtual_warehouse_list.Q(
                            String.Format("option[value='{0}']", warehouseId));
                        if (op == null)
                            continue;
                        // Checked when the row is not denied, and personal (priv) when not
                        // inherited from a group, as in the shop and warehouse cases.
                        if (!row["is_denied"].ToBool())
                        {
                            op.SetState(ElementState.STATE_CHECKED, 0, true);
                        }
                        if (!row["is_group"].ToBool())
                        {
                            op.SetAttr("priv", String.Empty, true);
                        }
                    }
                    break;
                case "field":
                    {
                        // The "field" tab stamps the employee id as tab_key on the sibling
                        // "other_rights" panel, since both panels are filled from the same query.
                        var div = el.Parent.Q(":root > [name='other_rights']");
                        div.SetAttr("tab_key", employeeId.ToString(), true);
                        // One row gives three int bitmasks: personal rights, group rights, and a
                        // mask of the bits the employee has set personally.
                        Row row = DB.Row("setting.EmployeeRights.getFieldRight", employeeId);
                        var rights = (int)row["field_rights"];
                        var groupRights = (int)row["group_field_rights"];
                        var mask = (int)row["field_mask"];
                        ForEach(element =>
                            {
                                // Each option's value attribute is a bit index. Example: value 3
                                // gives the bit value 8, tested against the mask and the chosen
                                // rights. Indexes must stay within 0 to 30 for these int masks.
                                var bit = element.AttrInt("value");
                                var value = (1 << bit);
                                // A bit present in the mask takes the personal value and is tagged
                                // priv; any other bit shows the group value with priv removed.
                                if ((mask & value) != 0) //个人设置的 
                                {
                                    element.ChangeState(((rights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).SetAttr("priv", String.Empty, true);
                                }
                                else //权限组的， 不可修改，强制同步
                                {
                                    element.ChangeState(((groupRights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).RemoveAttr("priv", true);
                                }

                            }, "#field_list option");
                        Q("#field_list").Update(true);

                        // The same rule is applied to the "other_rights" options, which share the
                        // three masks with the field list.
                        ForEach(element =>
                            {
                                var bit = element.AttrInt("value");
                                var value = (1 << bit);
                                if ((mask & value) != 0) //个人设置的 
                                {
                                    element.ChangeState(((rights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).SetAttr("priv", String.Empty, true);
                                }
                                else //权限组的， 不可修改，强制同步
                                {
                                    element.ChangeState(((groupRights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).RemoveAttr("priv", true);
                                }

                            }, "#other_rights option");
                        Q("#other_rights").Update(true);

                        // A negative count, or exactly 300, is handled as the group value: the
                        // absolute value is shown and priv is removed. Example: -50 shows 50; 120
                        // shows 120 with priv set.
                        var decode_count = (int)DB.Call("setting.EmployeeRights.getUserDecodeLimit", employeeId);
                        if (decode_count < 0 || decode_count == 300)
                        {
                            Q("#decode_limit_div").RemoveAttr("priv", true);
                            Q("#decode_limit").SetValue(Math.Abs(decode_count), true);
                            //权限组， 不可修改，强制同步
                        }
                        else  //个人设置的
                        {
                            Q("#decode_limit_div").SetAttr("priv", String.Empty, true);
                            Q("#decode_limit").SetValue(decode_count, true);
                        }
                    }
                    break;
                case "other_rights":
                    {
                        // Mirror of the "field" case: it stamps tab_key on the sibling "field"
                        // panel and fills both option lists and the limit from the same query.
                        var div = el.Parent.Q(":root > [name='field']");
                        div.SetAttr("tab_key", employeeId.ToString(), true);
                        // Reads the personal, group and mask bitmasks for this employee, as in the
                        // "field" case.
                        var row = DB.Row("setting.EmployeeRights.getFieldRight", employeeId);
                        var rights = (int)row["field_rights"];
                        var groupRights = (int)row["group_field_rights"];
                        var mask = (int)row["field_mask"];
                        // The same mask rule as the "field" case: mask bits take the personal
                        // value with priv set, other bits take the group value without priv.
                        ForEach(element =>
                        {
                            var bit = element.AttrInt("value");
                            var value = (1 << bit);

                            if ((mask & value) != 0) //个人设置的
                            {
                                element.ChangeState(((rights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).SetAttr("priv", String.Empty, true);
                            }
                            else //权限组的， 不可修改，强制同步
                            {
                                element.ChangeState(((groupRights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).RemoveAttr("priv", true);
                            }

                        }, "#field_list option");
                        Q("#field_list").Update(true);

                        // Fills the "other_rights" options with the same mask rule.
                        ForEach(element =>
                        {
                            var bit = element.AttrInt("value");
                            var value = (1 << bit);
                            if ((mask & value) != 0) //个人设置的
                            {
                                element.ChangeState(((rights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).SetAttr("priv", String.Empty, true);
                            }
                            else //权限组的， 不可修改，强制同步
                            {
                                element.ChangeState(((groupRights & value) != 0) ? true : false, ElementState.STATE_CHECKED, false).RemoveAttr("priv", true);
                            }

                        }, "#other_rights option");
                        Q("#other_rights").Update(true);

                        // The same decode limit handling as in the "field" case: negative or 300
                        // is shown as its absolute value without priv.
                        var decode_count = (int)DB.Call("setting.EmployeeRights.getUserDecodeLimit", employeeId);
                        if (decode_count < 0 || decode_count == 300)
                        {
                            Q("#decode_limit_div").RemoveAttr("priv", true);
                            Q("#decode_limit").SetValue(Math.Abs(decode_count), true);
                            //权限组， 不可修改，强制同步
                        }
                        else  //个人设置的
                        {
                            Q("#decode_limit_div").SetAttr("priv", String.Empty, true);
                            Q("#decode_limit").SetValue(decode_count, true);
                        }
                    }
                    break;
                case "login_log":
                    // The login log is bound page by page with only the employee id as its
                    // argument.
                    Q("#login_log").DbPageBind("setting.SysMiscLog.loginLog", employeeId);
                    break;
            }
        }

        /// <summary>
        /// Recursively loads one tree option and its children from the right map and returns -1
        /// when the element is not an option with a value, 0 when the node is unchecked, 1 when
        /// mixed, and 2 when fully checked.
        /// </summary>
        private int LoadNode(Element e, Dictionary<string, bool[]> map)
        {
            if (e.TagName != "option")
                return -1;
            var value = e.Attr("value");
            if (value == null)
                return -1;

            // Child results of -1 are ignored. The first real result seeds childstate, and any
            // later child that differs turns it into 1. Example: children returning 2, 0 and 2
            // give 1.
            var childCount = e.ChildrenCount;
            var childstate = -1;
            for (int i = 0; i < childCount; i++)
            {
                var state = LoadNode(e.Child(i), map);
                if (state == -1)
                    continue;
                if (childstate == -1)
                {
                    childstate = state;
                    continue;
                }
                if (state != childstate)
                    childstate = 1;
            }

            // A map entry is [is_denied, is_group]. priv is set only for a right that exists and
            // is not from a group.
            var hasRight = map.ContainsKey(value);
            if (hasRight && !map[value][1])
                e.SetAttr("priv", false, true);
            else
                e.RemoveAttr("priv", false);
            // A denied right counts as not held. oval stores the loaded held state (1 or 0), which
            // OnSave compares against the current check.
            if (hasRight && map[value][0])
                hasRight = false;
            e.SetAttr("oval", hasRight ? 1 : 0, false);
            // Only a leaf (no option children) uses its own right; a parent's state comes purely
            // from its children, even if the parent code has a right of its own.
            if (childstate == -1)
            {
                if (hasRight)
                {
                    e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE, false);
                    childstate = 2;
                }
                else
                {
                    e.SetState(0, (ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE), false);
                    childstate = 0;
                }
            }
            else
                if (childstate == 0)
                {
                    e.SetState(0, (ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE), false);
                }
                else
                    if (childstate == 1)
                    {
                        // Mixed children show the parent as incomplete and unchecked. OnSave
                        // counts checked or incomplete as held, so that parent is saved as held.
                        e.SetState((ElementState.STATE_INCOMPLETE), (ElementState.STATE_CHECKED), false);
                    }
                    else
                        if (childstate == 2)
                        {
                            e.SetState((ElementState.STATE_CHECKED), (ElementState.STATE_INCOMPLETE), false);
                        }
            return childstate;
        }

        private void LoadRights(string name, int employeeId)
        {
            // Builds a map from right code to [is_denied, is_group]; when a code repeats, the
            // later row overwrites the earlier one.
            Dictionary<string, bool[]> map = new Dictionary<string, bool[]>();
            if (name.Equals("fenxiao_rights"))
            {
                var rs = DB.Rows("setting.EmployeeRights.getFenxiaoRights", employeeId);
                foreach (var item in rs)
                {
                    // Distribution rights are keyed by fenxiao_id converted to a string, so they
                    // can match the option value attributes in the tree.
                    map[item["fenxiao_id"].ToString()] = new bool[] { item["is_denied"].ToBool(), item["is_group"].ToBool() };
                }
            }
            else
            {
                var rs = DB.Rows("setting.EmployeeRights.getRights", employeeId);
                foreach (var row in rs)
                {
                    map[row["right_code"] as string] = new bool[] { row["is_denied"].ToBool(), row["is_group"].ToBool() };
                }
            }

            // An empty name loads both the PC and terminal trees from the one map. Any other name
            // picks a single tree, with the PC tree as the default.
            if (name == String.Empty)
            {
                foreach (var sub in new List<string>() { "#pc_rights_tree", "#terminal_rights_tree" })
                {
                    var root = Q(sub);
                    for (int j = root.ChildrenCount, i = 0; i < j; i++)
                    {
                        this.LoadNode(root.Child(i), map);
                    }
                    root.Update(true);
                }
            }
            else
            {
                var root = Q("#pc_rights_tree");
                if (name == "terminal_rights") root = Q("#terminal_rights_tree");
                if (name.Equals("fenxiao_rights")) root = Q("#fenxiao_rights_tree");
                // Runs LoadNode on each top-level option; the recursion handles deeper levels, and
                // one Update repaints the tree.
                for (int j = root.ChildrenCount, i = 0; i < j; i++)
                {
                    this.LoadNode(root.Child(i), map);
                }
                root.Update(true);
            }
            // Snapshots the two purchase-order rights after loading, as the baseline for the rule
            // in OnSave. If these options are not in the loaded tree, the snapshots are 0.
            oldSubmit = Q("[value=purchase_order_new_submit]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;
            oldSave = Q("[value=purchase_order_new_save]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;
            // Loading sets states programmatically, so the save button is disabled again until the
            // user actually edits something.
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, 0, true);
        }

        // A right changed in the panel: the save button, disabled while the rights are loaded, is enabled again.
        [SelectChanged("#bottom_tab widget")]
        [Click("#bottom_tab input[type=checkbox]")]
        [EditValueChanged("#decode_limit")]
        void OnRightChanged()
        {
            Q("#btn_save").SetState(0, ElementState.STATE_DISABLED, true);
        }

        [EditValueChanged("#shop_search")]
        void shopSearch()
        {
            // Matching is a case-sensitive substring test on each row's text. An empty search
            // string matches every row, and only null takes the else branch.
            var search_str = Q("#shop_search").StringValue;
            var el_list = Q("#shop_list");
            if (search_str != null)
            {
                foreach (var item in el_list.Rows())
                {
                    if (item.Text.Contains(search_str))
                    {
                        item.SetStyleAttr("display", "block");
                    }
                    else
                    {
                        item.SetStyleAttr("display", "none");
                    }
                }
            }
            else
            {
                foreach (var item in el_list.Rows())
                {
                    item.SetStyleAttr("display", "block");
                }
            }
        }

        [Click("#btn_add_login")]
        void OnAddLogin()
        {
            // Adding an account needs a checked employee row. Id 0 returns silently, and negative
            // ids are system roles that cannot have accounts.
            var emplTr = Q("#employee_list > tr:checked");
            if (emplTr == null)
            {
                Alert("请选择员工");
                return;
            }
            int emplId = emplTr.RecId();
            if (emplId == 0)
                return;

            if (emplId <= 0)
            {
                Alert("系统角色不可添加帐号");
                return;
            }

            var vpm = new AccountEditParams() { EmployeeId = emplId };
            // The login list is refreshed only when the account dialog returns IDOK.
            if (IDOK == this.DoModal<AccountEditWindow, AccountEditParams>(null, vpm))
            {
                Q("#login_list").DbRefresh();
            }

        }

        [Click("#btn_disabled_account")]
        void OnDisabled()
        {
            // Reads the account name from the checked login row's account field to show in the
            // confirmation.
            var login_tr = Q("#login_list > tr:checked");
            if (login_tr == null)
            {
                Alert("请先选择要停用的帐号！");
                return;
            }

            string account = login_tr.Q("[field='account']").GetText();
            if (!Confirm("确定想要停用帐号：“" + account + "”?"))
                return;

            // Login record id 1 is refused after the confirmation dialog, so the user confirms
            // first and only then sees the refusal.
            var uid = login_tr.RecId();
            if (uid == 1) //如果此登录账户是内置的账户则不能停用该账户
            {
                Alert("系统内置账号，不能停用！");
                return;
            }

            DB.Exec("setting.LoginAccount.disabled", uid, 1); //1 --- 停用账户
            Q("#login_list").DbRefresh();
        }

        [Click("#btn_undisabled_account")]
        void OnUndisabled()
        {
            // Re-enabling uses the same procedure as disabling with the flag 0 and has no check
            // for record id 1.
            var login_tr = Q("#login_list > tr:checked");
            if (login_tr == null)
            {
                Alert("请先选择要启用的帐号！");
                return;
            }

            string account = login_tr.Q("[field='account']").GetText();
            if (!Confirm("确定想要启用帐号：“" + account + "”?"))
                return;

            // Re-enables the account by passing 0 to the same procedure, then refreshes the list.
            var uid = login_tr.RecId();
            DB.Exec("setting.LoginAccount.disabled", uid, 0); //0 --- 启用账户
            Q("#login_list").DbRefresh();
        }

        [Click("#btn_save")]
        void OnSave(Element e)
        {
            // Saving walks every kind of right in a fixed order. Each kind sends only its own
            // differences with one DB call and then resets pars, so entries never mix between
            // calls.
            var employeeTr = Q("#employee_list > tr:checked");
            if (employeeTr == null)
            {
                Alert("请选择员工");
                return;
            }

            // Validation of all inputs (for example the decode limit field) must pass before
            // anything is written.
            if (!Validate(null, true))
                return;

            int employeeId = employeeTr.RecId();
            List<object> pars = new List<object>();

            // Group changes send (groupId, 0) for a checked option and (groupId, 1) for an
            // unchecked one, the same sense as the is_denied column read when loading.
            ForEach(element =>
            {
                var groupId = element.AttrInt("value", 0);
                bool isChecked = element.GetState(ElementState.STATE_CHECKED);
                pars.Add(new KeyValueItem<int, int>(groupId, isChecked ? 0 : 1));
            }, "#group_list option[changed]");
            // After group membership is written, the changed flags are cleared and the tab binding
            // is dropped, so the other tabs are read again with the new group rights.
            if (pars.Count > 0)
            {
                DB.Call("setting.EmployeeRights.changeGroup", employeeId, pars);
                Q("#group_list").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                this.UnbindTab("#bottom_tab");
                pars = new List<object>();
            }

            #region
            /*新建采购单提交时默认保存的逻辑,因为新建界面菜单过于饱和
            - 选了“新建采购单 提交”（已选状态下选了另一个），如果“新建采购单 保存”没选就自动选上
            - 选了“新建采购单 保存” 如果“新建采购单 提交”一直选着就自动把“新建采购单 提交”的勾去掉
            另外的逻辑是不变的，只是对这两个项目做了特殊处理*/
            var newsubmit = Q("[value=purchase_order_new_submit]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;
            // This adjustment runs before the trees are compared with oval, so options it checks
            // or unchecks are saved in the same call. Example: old submit 0, now submit 1 and save
            // 0, so save gets checked; old both 1, now save 0 and submit 1, so submit gets
            // unchecked.
            var newsave = Q("[value=purchase_order_new_save]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;
            if (oldSubmit == 0 && newsubmit == 1 && newsave == 0)
            {
                Q("[value=purchase_order_new_save]").SetState(ElementState.STATE_CHECKED, 0, true);
                oldSave = 1;
                oldSubmit = 1;
            }
            else if (oldSubmit == 1 && oldSave == 1 && newsave == 0 && newsubmit == 1)
            {
                Q("[value=purchase_order_new_submit]").SetState(0, ElementState.STATE_CHECKED, true);
                oldSubmit = 0;
                oldSave = 0;
            }
            else
            {
                // In every other case the baseline just follows the current checks for the next
                // save.
                oldSave = newsave;
                oldSubmit = newsubmit;
            }
            #endregion

            // Only the PC and terminal trees are diffed here; the distribution tree is handled
            // further down with its own procedure.
            List<string> lst = new List<string>();
            lst.Add("#pc_rights_tree");
            lst.Add("#terminal_rights_tree");
            foreach (var sub in lst)
            {
                var div = Q(sub).SelectParent("[name]");
                int tab_key = div.Attr("tab_key").ToInteger();
                // A tree is skipped unless its panel's tab_key equals the selected employee, so a
                // tree still holding another employee's states is never written under this id.
                if (tab_key != employeeId)
                    continue;

                
                Q(sub).Traverse(element =>
                {
                    if (element.TagName != "option")
                        return;

                    var code = element.Attr("value");
                    if (String.IsNullOrEmpty(code))
                        return;
                    // A node counts as held when it is checked or incomplete. Only nodes whose
                    // state differs from oval are sent, with the value 1 - nVal (1 for unchecked,
                    // 0 for checked).
                    var nVal = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                    int oVal = element.AttrInt("oval", 0);
                    if (nVal == oVal)
                        return;

                    // Removing pda_stock_query_sub also denies pda_stock_query_fast_pd, and
                    // granting fast_pd also grants sub. These linked entries come before the
                    // node's own entry.
                    if (code.Equals("pda_stock_query_sub") && 1 - nVal == 1)
                    {
                        pars.Add(new KeyValueItem<string, int>("pda_stock_query_fast_pd", 1));
                    }
                    if (code.Equals("pda_stock_query_fast_pd") && 1 - nVal == 0)
                    {
                        pars.Add(new KeyValueItem<string, int>("pda_stock_query_sub", 0));
                    }
                    pars.Add(new KeyValueItem<string, int>(code, 1 - nVal));
                });
            }

            if (pars.Count > 0)
            {
                // After a successful write, oval is moved to each changed node's current state, so
                // saving again without edits sends nothing.
                DB.Call("setting.EmployeeRights.changeRight", employeeId, pars);
                foreach (var sub in lst)
                {
                    Q(sub).Traverse(element =>
                    {
                        if (element.TagName != "option")
                            return;

                        var nVal = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                        int oVal = element.AttrInt("oval", 0);
                        if (nVal == oVal)
                            return;
                        element.SetAttr("oval", nVal, true);
                    });
                }
                pars = new List<object>();
                this.UnbindTab("#bottom_tab");
            }

            // Auto-authorisation is written only when the checkbox differs from authMap, and
            // authMap is updated, so the next comparison uses the saved value.
            if (Exists("#shop_auto_auth"))
            {
                bool shopAutoAuth = Q("#shop_auto_auth").BoolValue;
                if ((bool)authMap.GetValue<string, object>("shop_auto_auth", false) != shopAutoAuth)
                {
                    Q("#shop_auto_auth").RemoveAttr("changed", true);
                    DB.Call("setting.Employee.changeAutoAuth", employeeId, shopAutoAuth ? 1 : 0);
                    authMap["shop_auto_auth"] = shopAutoAuth;
                }
            }

            // The gift rule is a system setting rather than an employee right; it is written with
            // the "system" scope whenever the checkbox differs from the stored copy.
            if (Exists("#gift_rule_shop_role_control"))
            {
                bool giftRuleShopRoleControl = Q("#gift_rule_shop_role_control").BoolValue;
                if (this.giftRuleShopRoleControlValue != giftRuleShopRoleControl)
                {
                    Q("#gift_rule_shop_role_control").RemoveAttr("changed", true);
                    DB.Call("setting.SysSetting.set", "gift_rule_shop_role_control", giftRuleShopRoleControl, "system");
                    this.giftRuleShopRoleControlValue = giftRuleShopRoleControl;
                }
            }

            if (Exists("#warehouse_auto_auth"))
            {
                bool warehouseAutoAuth = Q("#warehouse_auto_auth").BoolValue;
                if ((bool)authMap.GetValue<string, object>("warehouse_auto_auth", false) != warehouseAutoAuth)
                {
                    Q("#warehouse_auto_auth").RemoveAttr("changed", true);
                    // Warehouse auto-authorisation uses its own procedure but the same
                    // compare-then-update pattern as the shop flag.
                    DB.Call("setting.Employee.changeWarehouseAutoAuth", employeeId, warehouseAutoAuth ? 1 : 0);
                    authMap["warehouse_auto_auth"] = warehouseAutoAuth;
                }
            }

            // Shop, warehouse and virtual warehouse lists each send only the options flagged
            // changed, as (id, 0 when checked or 1 when not).
            if (Q("#shop_list option[changed]") != null)
            {
                ForEach(element =>
                {
                    var val = element.AttrInt("value", 0);
                    bool isChecked = element.GetState(ElementState.STATE_CHECKED);
                    pars.Add(new KeyValueItem<int, int>(val, isChecked ? 0 : 1));
                }, "#shop_list option[changed]");
                // After the call the changed flags are cleared and pars is reset before the
                // warehouse list is collected.
                DB.Call("setting.EmployeeRights.changeShopRight", employeeId, pars);
                Q("#shop_list").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                pars = new List<object>();
                this.UnbindTab("#bottom_tab");
            }

            if (Q("#warehouse_list option[changed]") != null)
            {
                ForEach(element =>
                {
                    var val = element.AttrInt("value", 0);
                    bool isChecked = element.GetState(ElementState.STATE_CHECKED);
                    pars.Add(new KeyValueItem<int, int>(val, isChecked ? 0 : 1));
                }, "#warehouse_list option[changed]");
                // Sends only the changed warehouse options, then clears their flags and resets
                // pars for the next list.
                DB.Call("setting.EmployeeRights.changeWarehouseRight", employeeId, pars);
                Q("#warehouse_list").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                pars = new List<object>();
                this.UnbindTab("#bottom_tab");
            }

            if (Q("#virtual_warehouse_list option[changed]") != null)
            {
                ForEach(element =>
                {
                    var val = element.AttrInt("value", 0);
                    bool isChecked = element.GetState(ElementState.STATE_CHECKED);
                    pars.Add(new KeyValueItem<int, int>(val, isChecked ? 0 : 1));
                }, "#virtual_warehouse_list option[changed]");
                // Sends only the changed virtual warehouse options with the same (id, 0 or 1)
                // pairs.
                DB.Call("setting.EmployeeRights.changeVirtualWarehouseRight", employeeId, pars);
                Q("#virtual_warehouse_list").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                pars = new List<object>();
                this.UnbindTab("#bottom_tab");
            }

            // The distribution tree is diffed only when its panel's tab_key matches the selected
            // employee, using the same oval rule as the other trees.
            var div_fenxiao = Q("div[name=fenxiao_rights]");
            int fenxiaoTabKey = div_fenxiao.Attr("tab_key").ToInteger();
            if (fenxiaoTabKey == employeeId)
            {
                Q("#fenxiao_rights_tree").Traverse(element =>
                {
                    if (element.TagName != "option")
                        return;
                    var code = element.Attr("value");
                    if (code == null)
                        return;
                    var nVal = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                    int oVal = element.AttrInt("oval", 0);
                    if (nVal == oVal)
                        return;
                    pars.Add(new KeyValueItem<string, int>(code, 1 - nVal));
                });

                if (pars.Count > 0)
                {
                    // As with the other trees, oval is brought up to date after the write.
                    DB.Call("setting.EmployeeRights.changeFenxiaoRight", employeeId, pars);
                    Q("#fenxiao_rights_tree").Traverse(element =>
                    {
                        if (element.TagName != "option")
                            return;
                        var nVal = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                        int oVal = element.AttrInt("oval", 0);
                        if (nVal == oVal)
                            return;
                        element.SetAttr("oval", nVal, true);
                    });
                    pars = new List<object>();
                    this.UnbindTab("#bottom_tab");
                }
            }

            {
                // Any changed flag in the field-related lists triggers a full rewrite. The mask
                // covers every option's bit and fieldRights holds only the checked ones. Example:
                // options 0 and 2 with only 2 checked give mask 5 and rights 4.
                if (Q("#field_list option[changed]") != null
                    || Q("#other_rights_list option[changed]") != null
                    || Q("#sensitive_data_export option[changed]") != null
                    || Q("#sensitive_data_field_export option[changed]") != null
                    || Q("#buyer_nick_export option[changed]") != null)
                {
                    int fieldRights = 0;
                    int mask = 0;
                    ForEach(element =>
                    {
                        var code = element.AttrInt("value", 0);
                        mask |= (1 << code);
                        if (element.GetState(ElementState.STATE_CHECKED))
                            fieldRights |= (1 << code);
                    }, "#field_list option");

                    ForEach(element =>
                    {
                        var code = element.AttrInt("value", 0);
                        mask |= (1 << code);
                        if (element.GetState(ElementState.STATE_CHECKED))
                            fieldRights |= (1 << code);
                    }, "#other_rights option");
                    // Sending the full mask stores every listed bit as personal from now on,
                    // including bits the user left at the group value.
                    DB.Call("setting.EmployeeRights.changeFieldRight", employeeId, fieldRights, mask);
                    Q("#field_list").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                    Q("#other_rights_list").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                    Q("#sensitive_data_export").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                    Q("#sensitive_data_field_export").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                    Q("#buyer_nick_export").ForEach(el => el.RemoveAttr("changed", true), "option[changed]");
                    this.UnbindTab("#bottom_tab");
                }
            }

            if (Q("#decode_limit[changed]") != null)
            {
                // The limit's current value is written only when its input is flagged changed.
                var decode_count = Q("#decode_limit").GetValue();
                DB.Call("setting.EmployeeRights.changeDecodeLimit", employeeId, decode_count);
                Q("#decode_limit[changed]").RemoveAttr("changed", true);
                this.UnbindTab("#bottom_tab");
            }

            // The save button disables itself and a success message is shown even when no section
            // had anything to send.
            e.SetState(ElementState.STATE_DISABLED, 0, true);
            Alert("保存成功！");
        }

        [Click("#btn_expand")]
        void OnClickExpand(Element e)
        {
            // Any panel other than terminal_rights expands the PC tree; only collapsed options are
            // switched, and one Update repaints the tree.
            var name = e.SelectParent("div[name]").Attr("name");
            var sub = "#pc_rights_tree";
            if (name == "terminal_rights")
            {
                sub = "#terminal_rights_tree";
            }
            ForEach(element =>
            {
                if (element.GetState(ElementState.STATE_COLLAPSED))
                {
                    element.SetState(ElementState.STATE_EXPANDED, 0, false);
                }
            }, sub + " option");
            Q(sub).Update(true);
        }

        [Click("#btn_close")]
        void OnClickClose(Element e)
        {
            // Mirror of expand: expanded options in the chosen tree are collapsed, with the PC
            // tree as the default.
            var name = e.SelectParent("div[name]").Attr("name");
            var sub = "#pc_rights_tree";
            if (name == "terminal_rights")
            {
                sub = "#terminal_rights_tree";
            }
            ForEach(element =>
            {
                if (element.GetState(ElementState.STATE_EXPANDED))
                {
                    element.SetState(ElementState.STATE_COLLAPSED, 0, false);
                }
            }, sub + " option");
            Q(sub).Update(true);
        }

        /// <summary>
        /// F3 批量设置权限组
        /// </summary>
        [Command("#mnu_modify_user_right_group")]
        void OnBatchSetRightGroup()
        {
            // Works on every selected employee row, not just the checked one; an empty selection
            // is refused.
            List<int> empl_ids = Q("#employee_list").SelectedRowsId(false);
            if (empl_ids.Count == 0)
            {
                Alert("请选择员工");
                return;
            }

            // The success message appears only when the group selection dialog returns IDOK.
            if (IDOK == this.DoModal<RightsGroupSelectWindow, List<int>>(null, empl_ids))
            {
                Alert("批量设置权限组成功");
            }
        }

        /// <summary>
        /// Shift + F3 引用员工权限
        /// </summary>
        [Command("#mnu_quote_user_right")]
        void OnClickQuoteUserRight()
        {
            // At most 20 employees can copy rights in one go; more than that is refused before any
            // input is asked for.
            List<int> empl_ids = Q("#employee_list").SelectedRowsId(false);
            if (empl_ids.Count == 0)
            {
                Alert("请选择员工");
                return;
            }
            if (empl_ids.Count > 20)
            {
                Alert("选择员工数量大于20！");
                return;
            }

            TextInput empl_num = new TextInput() { Title = "请输入要引用的员工编号:" };
            if (IDOK != this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { empl_num }))
                return;

            // The entered employee number is trimmed, so input made only of spaces is refused as
            // empty.
            string employeeNo = empl_num.Value.Trim();
            if (employeeNo == String.Empty)
            {
                Alert("员工编号不能为空");
                return;
            }
            if (!Confirm("确定要引用选定的员工的权限？"))
                return;
            // A second confirmation is needed when rights are copied onto more than one employee.
            if (empl_ids.Count > 1 && !Confirm("确定要为多名员工引用选定的员工的权限？"))
                return;


            DB.Call("setting.EmployeeRights.quoteUserRight", empl_ids, employeeNo);
            // Only the affected rows are refreshed through the batch query, and the tab binding is
            // dropped so the bottom panel is read again.
            this.RebindSelected("#employee_list", "setting.Employee.batchQuery", "employee_id", empl_ids, "setting.Employee.query");
            this.UnbindTab("#bottom_tab");
        }

        [Click("#btn_reset_decode_count")]
        void OnResetDecode()
        {
            var tr = Q("#employee_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择员工");
                return;
            }
            int uid = tr.RecId();

            if (!Confirm("确定要重置员工今日的解密次数吗？"))
                return;

            // Resetting the daily count needs the authorisation dialog with type 3 to return IDOK
            // after the confirmation; cancelling at either step leaves the count unchanged.
            var authpm = new EmployeeEditAuthParams() { type = 3 };
            if (IDOK != this.DoModal<EmployeeEditAuthWindow, EmployeeEditAuthParams>(null, authpm))
                return;

            DB.Call("setting.EmployeeRights.resetDecodeLimit", uid);
            Alert("重置成功！");
        }
    }
}
