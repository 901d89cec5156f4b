/*
 * Runs the permission group settings window: the list under #group_root holds the groups, which
 * can be added, renamed inline, deleted and reordered, and the group chosen in #right_group has
 * its rights loaded into the tabs of the #right panel. OnSelectGroup is the central loader: it
 * reads the group's auto-auth flags into authMap, hands OnBindTab to the tabs, and rebinds the
 * employee list, while LoadRights and LoadNode fill the tri-state right trees. OnSave writes back
 * only what differs from what was loaded, so a group must be loaded before saving. It compares
 * each tree option's state with its "oval" attribute, each list against options marked "changed",
 * the auto-auth flags against authMap, and two purchase-order rights against oldSubmit and
 * oldSave. The save button is disabled after each load or save and is enabled again by
 * OnRightChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// The attribute binds the class to its HTML view and sets a 900 by 600 popup with caption,
    /// system menu and minimize box; the methods below are wired to elements by their selector
    /// attributes.
    /// </summary>
    [Window(Title="权限组管理",View="setting/safety/right_group_manage.html",Style=Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX|Style.WS_POPUP, Width=900,Height=600)]
    class RightGroupWindow : BaseWindow<object>
    {
        /// <summary>
        /// Checked state, 1 or 0, of the purchase_order_new_submit option as last loaded by
        /// LoadRights or settled by OnSave; together with oldSave it lets OnSave tell which of the
        /// two rights the user just changed.
        /// </summary>
        private int oldSubmit = 0;
        private int oldSave = 0;
        /// <summary>
        /// Group name as it was before an inline edit began; Escape puts it back. OnAddGroup sets
        /// it to empty, because for a new row Escape removes the row instead.
        /// </summary>
        private String editContent = String.Empty;

        /// <summary>
        /// Auto-auth flags of the selected group under the keys shop_auto_auth and
        /// warehouse_auto_auth, filled by OnSelectGroup, read by OnBindTab and compared by OnSave,
        /// which writes the new values back after a successful change.
        /// </summary>
        public IDictionary<String, Object> authMap = new Dictionary<String, Object>();


        /// <summary>
        /// Binds the employee list to its query, and hides the fenxiao_rights panel unless the
        /// open_cfg_employee_fenxiao setting is on; false is the fallback value.
        /// </summary>
        protected override void OnLoad()
        {            
            Q("#employee_list").Xcall("attach", "setting.EmployeeRightGroup.getEmployeeList");
            if (!DB.Cfg.Get("open_cfg_employee_fenxiao", false))
            {
                Q("[panel=fenxiao_rights]").SetStyleAttr("display", "none");
            }
        }

        [KeyDown("#group_root > option[edit]")]
        private bool OnKeyDown(Element e, KeyArguments evt)
        {
            // Enter commits through the same handler that runs on focus loss, so both paths
            // validate and save the name in the same way.
            if (evt.KeyCode == '\r')//Enter
            {
                OnLostEditFocus(e);
                return true;
            }
            else if (evt.KeyCode == (char)27)//Escape
            {
                // A value of 0 marks a row that has not been inserted yet, so there is no earlier
                // name to restore and the row is removed.
                if (e.AttrInt("value") != 0)
                {
                    e.RemoveAttr("edit",true);
                    e.Child(0).SetValue(editContent, true);
                }
                else
                {
                    e.Destroy(true,true);
                }
                // Returning true consumes Enter and Escape; any other key goes on to default
                // handling.
                return true;
            }
            else
            {
                return false;
            }
        }
          /// <summary>
          /// Key code 113 on a group that is not being edited starts renaming it; false is still
          /// returned, so the key is not consumed.
          /// </summary>
          [KeyDown("#group_root > option:not([edit])")]
        private bool OnKeyDown2(Element e,KeyArguments evt)
        {
            if (evt.KeyCode == 113u)
            {
                OnModifyGroup();
            }
            return false;
        }
        /// <summary>
        /// Commits an inline name edit. An empty name on a new row removes the row silently; on an
        /// existing row it alerts and keeps focus there. Otherwise the edit mark is dropped first,
        /// then the row is updated by id or inserted. On a DbException the mark and focus are
        /// restored so the user can correct the name.
        /// </summary>
        [LostFocus("#group_root > option[edit]")]
        private void OnLostEditFocus(Element el)
        {
            // The first child holds the edited text; surrounding spaces are trimmed, so a name of
            // only spaces counts as empty.
            String value = el.Child(0).Text.Trim();
            int id = el.AttrInt("value");
            if(String.IsNullOrEmpty(value) && id == 0)
            {
                el.Destroy(true,true);
                return;
            }
            if (String.IsNullOrEmpty(value))
            {
                this.Alert("内容不能为空,请重新输入！");
                el.Child(0).SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                el.RemoveAttr("edit", true);
                if (id != 0)
                {
                    try
                    {
                        // The third argument is -1 here; OnSave calls the same update with an
                        // empty name and the field_rights mask instead.
                        DB.Exec("setting.EmployeeRightGroup.update", id, value, -1);
                    }
                    catch (DbException ex)
                    {
                        this.ShowException(ex);
                        el.SetAttr("edit", String.Empty, true).Child(0)
                            .SetState(ElementState.STATE_FOCUS);
                    }
                }
                else
                {
                    try
                    {
                        // The new id is stored as the row's value, so later edits of this row go
                        // through update rather than insert.
                        int newid=(int)DB.Call("setting.EmployeeRightGroup.insert", value);
                        el.SetAttr("value", newid);
                    }
                    catch (DbException ex)
                    {
                        this.ShowException(ex);
                        // On a failed insert the text is also selected, so typing replaces the
                        // rejected name.
                        el.SetAttr("edit", String.Empty, true).Child(0)
                            .SetState(ElementState.STATE_FOCUS).Xcall("selectAll", true);
                    }
                }
            }            
        }

        [Click("#shop_show_checked_list")]
        private void showCheckedShopList(Element e)
        {
           this.showList("#shop", "#shop_show_checked_list", "#shop_list");
        }

        [Click("#warehouse_show_checked_list")]
        private void showCheckedWarehouseList()
        {
            this.showList("#warehouse", "#warehouse_show_checked_list", "#warehouse_list");
        }

        /// <summary>
        /// When applyShowChecked is false the list is always shown in full. Otherwise the checkbox decides
        /// whether only checked rows are shown, with the select and reverse buttons hidden.
        /// </summary>
        private void showList(string topId, string selectId, string listId,bool applyShowChecked= true)
        {
            // With applyShowChecked false, isShow is false whatever the checkbox says, which is
            // how OnSelectGroup forces a full list.
            Boolean isShow = applyShowChecked? Q(selectId).BoolValue:applyShowChecked;
            Element list = Q(listId);
            if (isShow)
            {
                // The select dropdown and the reverse-selection button are hidden while only
                // checked rows are shown.
                Q(topId + " > div.cmdbar > div.btn_dd").SetStyleAttr("display", "none");
                Q(topId + " > div.cmdbar > btn.btn_rsel").SetStyleAttr("display", "none");
                // Only unchecked rows are hidden; checked rows keep their current display, so a
                // shop row hidden by the search stays hidden.
                foreach (Element row in list.Rows())
                {
                    if (!row.GetState(ElementState.STATE_CHECKED).ToBool())
                    {
                        row.SetStyleAttr("display", "none");
                    }
                }
            }
            else
            {
                // Leaving the filter shows every row again, which also clears any display
                // filtering applied by shopSearch.
                Q(topId + " > div.cmdbar > div.btn_dd").SetStyleAttr("display", "block");
                Q(topId + " > div.cmdbar > btn.btn_rsel").SetStyleAttr("display", "block");
                foreach (Element row in list.Rows())
                {
                    row.SetStyleAttr("display", "block");
                }
            }
        }

        /// <summary>
        /// Appends a blank option in edit mode and focuses its text; it has no value attribute yet,
        /// and OnLostEditFocus treats a value of 0 as a row still to be inserted.
        /// </summary>
        [Click("#btn_add_group")]
        private void OnAddGroup()
        {
            editContent = String.Empty;
            new Element("option").SetAttr("edit", String.Empty, true)
                .AppendTo(Q("#group_root"),true)
                .Child(0).SetState(ElementState.STATE_FOCUS);
        }
        /// <summary>
        /// Puts the checked group into edit mode, focuses and selects its text, and keeps the
        /// trimmed name in editContent so Escape can restore it.
        /// </summary>
        [Click("#btn_chg_group")]
        private void OnModifyGroup()
        {
            Element group = Q("#group_root > option:checked");
            if (group == null)
            {
                this.Alert("请选择权限组"); return;
            }
            Element el = group.SetAttr("edit", String.Empty, true)
                .Child(0).SetState(ElementState.STATE_FOCUS);
            el.Xcall("selectAll",true);
            editContent = el.StringValue.Trim();
        }
        /// <summary>
        /// Deletes the checked group after confirmation. The row is destroyed only after the delete
        /// call returns; on a DbException the row stays and the error is shown with an extra
        /// message.
        /// </summary>
        [Click("#btn_del_group")]
        private void OnDeleteGroup()
        {
            Element group = Q("#group_root > option:checked");
            if (group == null)
            {
                this.Alert("请选择要删除的权限组！"); return;
            }
            if (!this.Confirm("确定删除权限组？")) return;
            int id = group.AttrInt("value");
            try
            {
                DB.Exec("setting.EmployeeRightGroup.delete", id);
                group.Destroy(true,true);
                this.Alert("删除成功");
            }
            catch (DbException ex)
            {
                this.ShowException(ex, "使用中，不能删除！");
            }            
        }

        /// <summary>
        /// The group id is read before the modal opens. After the chosen employees are added,
        /// OnSelectGroup reloads the whole group, including the employee list.
        /// </summary>
        [Click("#btn_add_employee")]
        private void OnAddEmployeeGroup()
        {
            int rightGroup = Q("#right_group").IntegerValue;
            EmployeeMultiSelectParams pars = new EmployeeMultiSelectParams() { Multiple = true };
            if (this.DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, pars) != IDOK)
            {
                return;
            }
            DB.Call("setting.EmployeeRightGroup.addEmployee", rightGroup, pars.EmployeeIds);
            this.OnSelectGroup();
        }

        /// <summary>
        /// Removes the checked employee rows, skipping the header row, from the selected group.
        /// employeeId and employeefullname end up holding the last checked row, which is used only
        /// when a single row is checked.
        /// </summary>
        [Click("#btn_delete_employee")]
        private void OnDeleteEmployeeGroup()
        {
            int rightGroup = Q("#right_group").IntegerValue;
            List<int> ids = new List<int>();
            int employeeId = 0;
            string employeefullname = string.Empty;
            foreach (Element row in A("#employee_list > tr:not(.header):checked"))
            {
                int id = row.RecId();
                ids.Add(id);
                employeeId = id;
               employeefullname =  row.Field("fullname").StringValue;
            }
            // With no row checked, ids.Count is 0, so after the alert neither branch below runs.
            if (employeeId == 0)
            {
                this.Alert("请选择员工");
            }
            // One row gets a confirmation that names the employee; two or more rows get a general
            // confirmation. Both paths call deleteEmployee with the full id list and then refresh
            // the list.
            if (ids.Count == 1)
            {
                if (!this.Confirm("确定从当前权限组移除员工'"+ employeefullname +"'?"))
                {
                    return;
                }
                DB.Call("setting.EmployeeRightGroup.deleteEmployee", rightGroup, ids);
                this.Alert("已从权限组移除员工'" + employeefullname + "'");
                Q("#employee_list").DbRefresh();
            }
            if (ids.Count > 1)
            {
                if (!this.Confirm("确定移除所选员工？"))
                {
                    return;
                }
                DB.Call("setting.EmployeeRightGroup.deleteEmployee", rightGroup, ids);
                this.Alert("已从权限组移除");
                Q("#employee_list").DbRefresh();
            }
            
        }
        
        [SelectChanged("#right_group")]
        private void OnSelectGroup()
        {
            // A group id of 0 disables the whole #right panel and leaves the earlier contents in
            // place.
            int groupId = Q("#right_group").IntegerValue;
            if (groupId == 0)
            {
                Q("#right").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                return;
            }
            Q("#right").SetState(ElementState.STATE_NONE,
                    ElementState.STATE_DISABLED, true);
            // Stale "changed" marks are cleared first, because OnSave writes any list that still
            // carries one, and marks left from the previous group would otherwise be saved against
            // this group.
            Q("#right").ForEach((el) => el.RemoveAttr("changed", true), "[changed]");
            // The call's result is cast to a dictionary; missing flags are read below with false
            // as the fallback.
            this.authMap = (IDictionary<String, Object>)DB.Call("setting.EmployeeRightGroup.getAutoAuthByGroupId", groupId);
            Q("#shop_auto_auth").ChangeState((bool)authMap.GetValue("shop_auto_auth", false), ElementState.STATE_CHECKED, true);
            Q("#warehouse_auto_auth").ChangeState((bool)authMap.GetValue("warehouse_auto_auth", false), ElementState.STATE_CHECKED, true);
            // OnBindTab is handed to the tabs under #right > .tabs as the loader, with groupId
            // passed along to it.
            this.BindTab("#right > .tabs", OnBindTab, groupId);//加载其他权限
            Q("#employee_list").DbBind("setting.EmployeeRightGroup.getEmployeeList", groupId);
            // If a show-checked filter was on, the list is shown in full and the box is unchecked,
            // so the new group's lists start unfiltered.
            if (Q("#warehouse_show_checked_list").BoolValue)
            {
                this.showList("#warehouse", "#warehouse_show_checked_list", "#warehouse_list", false);
                Q("#warehouse_show_checked_list").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true); 
            }
            if (Q("#shop_show_checked_list").BoolValue)
            {
                this.showList("#shop", "#shop_show_checked_list", "#shop_list", false);
                Q("#shop_show_checked_list").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
            }
        }

        /// <summary>
        /// Expanding the #right panel reloads the whole selected group through OnSelectGroup.
        /// </summary>
        [Expanded("#right")]
        private void OnTabsSwitch()
        {
            this.OnSelectGroup();
        }

        /// <summary>
        /// Fills one tab for groupId. The right trees go through LoadRights. The shop, warehouse
        /// and virtual warehouse lists are reset and then checked from the ids returned for the
        /// group. The field and other_rights tabs both load the same field_rights mask and the
        /// decode limit.
        /// </summary>
        private void OnBindTab(string name,Element el, int groupId)
        {
            switch (name)
            {
                case "pc_rights" :
                case "terminal_rights":
                case "fenxiao_rights":
                    LoadRights(name,groupId);
                    break;
                case "shop":
                    Element shopList= Q("#shop_list");
                    // Every row is unchecked first so no check from the previous group survives.
                    // Rows with data-disabled set to 1 get a gray background.
                    foreach (Element option in shopList.Rows())
                    {
                        option.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                        if (option.AttrInt("data-disabled", 0) == 1) {
                            option.SetStyleAttr("background", "gray");
                        }
                    }
                    List<object> shopResult = (List<object>)DB.Call("setting.EmployeeRightGroup.getShopList", groupId);
                    // Each returned item is unboxed to int. An id with no matching option is
                    // skipped, so ids without a row are ignored.
                    foreach (int value in shopResult)
                    {
                        Element dsts = shopList.Q("option[value='" + value + "']");
                        if (dsts != null)
                        {
                            dsts.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                        }
                    }
                    Q("#shop_auto_auth").ChangeState((bool)this.authMap.GetValue("shop_auto_auth", false), ElementState.STATE_CHECKED, true);
                    // The shop search is applied again so the keyword filter still holds after the
                    // reset. Update redraws the list.
                    this.shopSearch();
                    shopList.Update(true);
                    break;
                case "warehouse":
                    Element warehouseList = Q("#warehouse_list");
                    foreach (Element option in warehouseList.Rows())
                    {
                        option.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                        if (option.AttrInt("data-disabled", 0) == 1)
                        {
                            option.SetStyleAttr("background", "gray");
                        }
                    }
                    List<object> warehouseResult = (List<object>)DB.Call("setting.EmployeeRightGroup.getWarehouseList", groupId);
                    foreach (int value in warehouseResult)
                    {
                        Element dsts = warehouseList.Q("option[value='" + value + "']");
                        if (dsts != null)
                        {
                            dsts.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                        }
                    }
                    Q("#warehouse_auto_auth").ChangeState((bool)this.authMap.GetValue("warehouse_auto_auth", false), ElementState.STATE_CHECKED, true);
                    warehouseList.Update(true);
                    break;
                // Filled the same way as the shop and warehouse lists, but no auto-auth flag goes
                // with this list.
                case "virtual_warehouse":
                    Element virtualWarehouseList = Q("#virtual_warehouse_list");
                    foreach (Element option in virtualWarehouseList.Rows())
                    {
                        option.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                        if (option.AttrInt("data-disabled", 0) == 1)
                        {
                            option.SetStyleAttr("background", "gray");
                        }
                    }
                    List<object> virtualWarehouseResult = (List<object>)DB.Call("setting.EmployeeRightGroup.getVirtualWarehouseList", groupId);
                    foreach (int value in virtualWarehouseResult)
                    {
                        Element dsts = virtualWarehouseList.Q("option[value='" + value + "']");
                        if (dsts != null)
                        {
                            dsts.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                        }
                    }
                    break;
                // field_rights is a bit mask with one bit per option, taken from the option's
                // value. For example, with field_rights 5 (binary 101), options valued 0 and 2 are
                // checked and the option valued 1 is unchecked.
                case "field":
                    // The other_rights panel is stamped with this group too, since both panels are
                    // filled here from the same row.
                    Element otherRightsTab = el.Parent.Q(":root > [name='other_rights']");
                    otherRightsTab.SetAttr("tab_key",groupId);
                    Row row = DB.Row("setting.EmployeeRightGroup.get", groupId);
                    int rights = (int)row["field_rights"];
                    ForEach((element) =>
                    {
                        int index = element.AttrInt("value");
                        // C# uses only the low five bits of an int shift count, so option values
                        // must stay in 0..31; a value of 33 would test bit 1.
                        element.ChangeState((rights & (1 << index)) != 0, ElementState.STATE_CHECKED, true);
                    }, "#field_list option");
                    ForEach((element) =>
                    {
                        int index = element.AttrInt("value");
                        element.ChangeState((rights & (1 << index)) != 0, ElementState.STATE_CHECKED, true);
                    }, "#other_rights option");
                    Object decodeLimit = DB.Call("setting.EmployeeRightGroup.getGroupDecodeLimit", groupId);
                    Q("#decode_limit").SetValue(decodeLimit, true);
                    break;
                // Mirrors the field case, this time stamping the field panel, so either tab loads
                // both lists and the decode limit.
                case "other_rights":
                    Element fieldTab = el.Parent.Q(":root > [name='field']");
                    fieldTab.SetAttr("tab_key", groupId);
                    Row r = DB.Row("setting.EmployeeRightGroup.get", groupId);
                    int fieldRights = (int)r["field_rights"];
                    ForEach((element) =>
                    {
                        int index = element.AttrInt("value");
                        element.ChangeState((fieldRights & (1 << index)) != 0, ElementState.STATE_CHECKED, true);
                    }, "#field_list option");
                    ForEach((element) =>
                    {
                        int index = element.AttrInt("value");
                        element.ChangeState((fieldRights & (1 << index)) != 0, ElementState.STATE_CHECKED, true);
                    }, "#other_rights option");
                    
                    Object decodeLimits = DB.Call("setting.EmployeeRightGroup.getGroupDecodeLimit", groupId);
                    Q("#decode_limit").SetValue(decodeLimits, true);
                    break;
            }
        }

        /// <summary>
        /// Sets one tree option's tri-state from map and returns a summary: -1 when the node is not
        /// an option or has no value, 0 when nothing under it is granted, 1 when it is mixed, 2
        /// when all of it is granted. A leaf uses its own key; a parent with contributing children
        /// shows the merge of those children.
        /// </summary>
        private int LoadNode(Element e, Dictionary<String,bool> map)
        {
            if (e.TagName != "option") return -1;
            string key = e.Attr("value");
            if (String.IsNullOrEmpty(key)) return -1;
            int count = e.ChildrenCount,merge=-1;
            for (int index = 0; index < count; ++index)
            {
                int ret = LoadNode(e.Child(index), map);
                if (ret == -1) continue;
                // The first contributing child sets merge; any child that differs turns it into 1.
                // For example, children returning 2 and 0 give 1, and a child returning 1 after a
                // 2 also gives 1.
                if (merge == -1)
                    merge = ret;
                else if (ret != merge)
                    merge = 1;
            }
            bool state = map.ContainsKey(key);
            // oval records whether this right itself is granted, apart from the state shown;
            // OnSave compares each option's current state against it.
            e.SetAttr("oval", state ? 1 : 0);
            if (merge == -1)
            {
                if (state)
                {//权限组下有权限
                    e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE);
                    merge = 2;
                }
                else
                {//无权限
                    // A leaf, or a parent with no contributing children, follows its own key:
                    // checked when granted, cleared otherwise.
                    e.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE);
                    merge = 0;
                }
            }
            else if (merge == 0)
            {//子节点都没有权限
                e.SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE);
            }
            else if (merge == 1)
            {//子节点部分拥有权限
                e.SetState(ElementState.STATE_INCOMPLETE, ElementState.STATE_CHECKED);
            }
            else if (merge == 2)
            {//子节点都拥有权限
                e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_INCOMPLETE);
            }
            return merge;
        }
        
        /// <summary>
        /// Builds a set of granted right ids from the group's list (the fenxiao list for
        /// fenxiao_rights) and applies it to the matching tree. An empty name refreshes the pc and
        /// terminal trees together. It then snapshots the two purchase-order rights and disables
        /// save.
        /// </summary>
        private void LoadRights(String name,int groupId)
        {
            Dictionary<String, bool> map = new Dictionary<String, bool>();
            if (name.Equals("fenxiao_rights")) {
                List<object> rights = (List<object>)DB.Call("setting.EmployeeRightGroup.getFenxiaoList", groupId);
                for (int i = 0; i < rights.Count; i++)
                {
                    // Ids are keyed by their string form because LoadNode looks options up by
                    // their value attribute; only the presence of a key is used.
                    map[rights[i].ToString()] = true;
                }
            } else {
                List<object> rights = (List<object>)DB.Call("setting.EmployeeRightGroup.getRightList", groupId);
                for (int i = 0; i < rights.Count; i++)
                {
                    map[rights[i].ToString()] = true;
                }
            }
            
            // The empty name comes from OnCopyRightGroup. The map here was built from
            // getRightList, and the fenxiao tree is not touched on this path.
            if (name == String.Empty)
            {
                foreach (String key in new List<string>(){ "#pc_rights_tree", "#terminal_rights_tree" })
                {
                    Element tree = Q(key);
                    int index = 0, count = tree.ChildrenCount;
                    while (index < count)
                    {
                        this.LoadNode(tree.Child(index), map); ++index;
                    }
                    tree.Update(true);
                    
                }
            }
            else
            {
                // Any name other than terminal_rights or fenxiao_rights loads the pc tree.
                Element tree = Q("#pc_rights_tree");
                if (name == "terminal_rights")
                {
                    tree = Q("#terminal_rights_tree");
                }
                if (name == "fenxiao_rights")
                {
                    tree = Q("#fenxiao_rights_tree");
                }
                int index = 0, count = tree.ChildrenCount;
                while (index < count)
                {
                    this.LoadNode(tree.Child(index), map); ++index;
                }
                tree.Update(true);
            }
            // The states right after loading are the baseline that OnSave's binding rules compare
            // against.
            this.oldSubmit = Q("[value=purchase_order_new_submit]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;
            this.oldSave = Q("[value=purchase_order_new_save]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;
            // Save stays disabled until OnRightChanged sees an edit.
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
        }

        // A right changed in the panel: the save button, disabled while the rights are loaded, is enabled again.
        [SelectChanged("#right widget")]
        [Click("#right input[type=checkbox]")]
        [EditValueChanged("#decode_limit")]
        void OnRightChanged()
        {
            Q("#btn_save").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
        }

        /// <summary>
        /// Shows shop rows whose text contains the keyword, with a case-sensitive ordinal match. An
        /// empty keyword matches every row, because Contains of "" is true.
        /// </summary>
        [EditValueChanged("#shop_search")]
        private void shopSearch() {
            String keyword = Q("#shop_search").StringValue;
            Element shopList = Q("#shop_list");
            if (keyword != null)
            {
                foreach (Element row in shopList.Rows())
                {
                    if (row.Text.Contains(keyword))
                    {
                        row.SetStyleAttr("display", "block");
                    }
                    else
                    {
                        row.SetStyleAttr("display", "none");
                    }
                }
            }
            else {
                foreach (Element row in shopList.Rows()) {
                    row.SetStyleAttr("display", "block");
                }
            }
        }
        
        /// <summary>
        /// Saves every part that differs from what was loaded, in this order: the purchase-order
        /// binding, the pc and terminal trees, shops, warehouses, auto-auth, virtual warehouses,
        /// the fenxiao tree, the field mask and the decode limit. It then disables save. pars is
        /// replaced with a new list after each write so parts do not mix.
        /// </summary>
        [Click("#btn_save")]
        private void OnSave(Element e)
        {
            // A null value means no group is chosen in #right_group.
            object rightGroup = Q("#right_group").Value;
            if (rightGroup == null)
            {
                this.Alert("请选择权限组"); return;
            }
            if (!this.Validate())
            {
                return;
            }
            int currentSubmit = Q("[value=purchase_order_new_submit]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;
            int currentSave = Q("[value=purchase_order_new_save]").GetState(ElementState.STATE_CHECKED) ? 1 : 0;

            //提交, 保存权限绑定
            if (this.oldSubmit == 0 && currentSubmit == 1 && currentSave == 0)
            {
                Q("[value=purchase_order_new_save]").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                this.oldSave = 1;
                this.oldSubmit = 1;
            } //保存，提交解除绑定
           else if (this.oldSubmit == 1 && this.oldSave == 1 && currentSave == 0 && currentSubmit == 1)
           {
                Q("[value=purchase_order_new_submit]").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                this.oldSubmit = 0;
                this.oldSave = 0;
           } else {
             this.oldSave = currentSave;
             this.oldSubmit = currentSubmit;
           }
            List<Object> pars = new List<Object>();
            // A tree is written only when its panel's tab_key equals the selected group, so a tree
            // loaded for another group is skipped.
            foreach (String key in new List<string>() { "#pc_rights_tree", "#terminal_rights_tree" })
            {
                Element target = Q(key).SelectParent("[name]");
                int targetKey = target.Attr("tab_key").ToInteger();
                if (targetKey != rightGroup.ToInteger())
                {
                    continue;
                }
                Q(key).Traverse((element) =>
                {
                    if (element.TagName != "option") return;
                    string rightId = element.Attr("value");
                    if (String.IsNullOrEmpty(rightId)) return;
                    // Checked or incomplete counts as granted. The tuple carries 1 - newState: an
                    // option loaded with oval 0 and now checked sends (id, 0), and one now cleared
                    // from oval 1 sends (id, 1).
                    int newState = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                    int oldState = element.AttrInt("oval");
                    if (newState == oldState) return;
                    pars.Add(new Tuple<String, Int32>(rightId, 1 - newState));
                });
            }
            if (pars.Count > 0)
            {
                using (DB.Protect(true, 180000))
                {
                    DB.Call("setting.EmployeeRightGroup.changeRight", rightGroup, pars);
                }
                // After the write, oval is set to the new state on every changed option, so a
                // second save without edits sends nothing.
                foreach (String key in new List<String>(){ "#pc_rights_tree", "#terminal_rights_tree" })
                {
                    Q(key).Traverse((element) =>
                    {
                        if (element.TagName != "option") return;
                        int newState = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                        int oldState = element.AttrInt("oval");
                        if (newState == oldState) return;
                        element.SetAttr("oval", newState, true);
                    });
                }
                pars = new List<Object>();
            }
            //保存店铺
            if (Q("#shop_list option[changed]") != null)
            {
                ForEach((element) => {
                    int value = element.AttrInt("value");
                    pars.Add(new Tuple<int, int>(value, element.GetState(ElementState.STATE_CHECKED) ? 0 : 1));
                }, "#shop_list option");

                using (DB.Protect(true, 180000))
                {
                    DB.Exec("setting.EmployeeRightGroup.changeShop", rightGroup, pars);
                }
                Q("#shop_list").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
                pars = new List<Object>();
            }

            

            //保存仓库
            if (Q("#warehouse_list option[changed]") != null)
            {
                // Same rule as the shops: the full warehouse list is sent once any option is
                // marked changed.
                ForEach((element) => {
                    int value = element.AttrInt("value");
                    pars.Add(new Tuple<int, int>(value, element.GetState(ElementState.STATE_CHECKED) ? 0 : 1));
                }, "#warehouse_list option");
                using (DB.Protect(true, 180000))
                {
                    DB.Exec("setting.EmployeeRightGroup.changeWarehouse", rightGroup, pars);
                }
                Q("#warehouse_list").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
                pars = new List<Object>();
            }
            //保存自动授权
            if (Exists("#shop_auto_auth") || (Exists("#warehouse_auto_auth")))
            {
                bool shopAutoAuth = Q("#shop_auto_auth").BoolValue;
                bool warehouseAutoAuth = Q("#warehouse_auto_auth").BoolValue;

                int state = 0;
                bool autoAuthChanged = false;
                // Only a difference from the values loaded for the group sets autoAuthChanged, so the call is
                // skipped when nothing has changed.
                if (((bool)authMap.GetValue("shop_auto_auth", false)) != shopAutoAuth)
                {
                    Q("#shop_auto_auth").RemoveAttr("changed", true);
                    autoAuthChanged = true;
                }
                if (((bool)authMap.GetValue("warehouse_auto_auth", false)) != warehouseAutoAuth)
                {
                    Q("#warehouse_auto_auth").RemoveAttr("changed", true);
                    autoAuthChanged = true;
                }
                // Bit 0 holds shop and bit 1 holds warehouse; shop on with warehouse off gives 1,
                // and both on gives 3.
                state |= shopAutoAuth ? 1 << 0 : 0;
                state |= warehouseAutoAuth ? 1 << 1 : 0;

                if (autoAuthChanged)
                {
                    using (DB.Protect(true, 180000))
                    {
                        DB.Call("setting.EmployeeRightGroup.changeAutoAuth", rightGroup, state);
                    }
                    // authMap takes the written values, so the next save compares against what was
                    // stored.
                    authMap["shop_auto_auth"] = shopAutoAuth;
                    authMap["warehouse_auto_auth"] = warehouseAutoAuth;
                }
            }
            //保存虚拟仓库
            if (Q("#virtual_warehouse_list option[changed]") != null)
            {
                ForEach((element) =>
                {
                    int value = element.AttrInt("value");
                    pars.Add(new Tuple<int, int>(value, element.GetState(ElementState.STATE_CHECKED) ? 0 : 1));
                }, "#virtual_warehouse_list option");
                using (DB.Protect(true, 180000))
                {
                    DB.Exec("setting.EmployeeRightGroup.changeVirtualWarehouse", rightGroup, pars);
                }
                Q("#virtual_warehouse_list").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
                pars = new List<Object>();
            }
            //保存经销商权限
            Element fenxiaoTarget = Q("div[name=fenxiao_rights]");
            int fenxiaoTargetKey =fenxiaoTarget.Attr("tab_key").ToInteger();
            if (fenxiaoTargetKey == rightGroup.ToInteger())
            {
                Q("#fenxiao_rights_tree").Traverse((element) =>
                {
                    if (element.TagName != "option") return;
                    string fenxiaoId = element.Attr("value");
                    if (null == fenxiaoId) return;
                    int newState = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                    int oldState = element.AttrInt("oval");
                    if (newState == oldState) return;
                    pars.Add(new Tuple<String, Int32>(fenxiaoId, 1 - newState));
                });

                if (pars.Count > 0)
                {
                    using (DB.Protect(true, 180000))
                    {
                        DB.Call("setting.EmployeeRightGroup.changeFenxiao", rightGroup, pars);
                    }
                        Q("#fenxiao_rights_tree").Traverse((element) =>
                        {
                            if (element.TagName != "option") return;
                            int newState = element.GetState(ElementState.STATE_CHECKED | ElementState.STATE_INCOMPLETE) ? 1 : 0;
                            int oldState = element.AttrInt("oval");
                            if (newState == oldState) return;
                            element.SetAttr("oval", newState, true);
                        });
                    pars = new List<Object>();
                }
            }

            //保存其他权限
            if (Q("#field_list option[changed]") != null || Q("#other_rights_list option[changed]") != null || Q("#sensitive_data_export option[changed]") != null || Q("#sensitive_data_field_export option[changed]") != null || Q("#buyer_nick_export option[changed]") != null)
            {
                int rights = 0;
                ForEach((element) => {
                    int value = element.AttrInt("value");
                    if (element.GetState(ElementState.STATE_CHECKED))
                    {
                        // Each checked option sets the bit at its value; checked values 0 and 3
                        // give 9.
                        rights |= 1 << value;
                    }
                    
                }, "#field_list option");
                ForEach((element) =>
                {
                    int value = element.AttrInt("value");
                    if (element.GetState(ElementState.STATE_CHECKED))
                    {
                        rights |= 1 << value;
                    }

                }, "#other_rights option");

                using (DB.Protect(true, 180000))
                {
                    // The name argument is empty here, while the third argument carries the mask.
                    DB.Exec("setting.EmployeeRightGroup.update", rightGroup, String.Empty, rights);
                }
                Q("#field_list").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
                Q("#other_rights_list").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
                Q("#sensitive_data_export").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
                Q("#sensitive_data_field_export").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
                Q("#buyer_nick_export").ForEach((el) => el.RemoveAttr("changed", true), "option[changed]");
            }

            // The decode limit is written only when #decode_limit carries a changed mark.
            if (Q("#decode_limit[changed]") != null)
            {
                Object value = Q("#decode_limit").GetValue();
                using (DB.Protect(true, 180000))
                {
                    DB.Call("setting.EmployeeRightGroup.changeDecodeLimit", rightGroup, value);
                }
                Q("#decode_limit[changed]").RemoveAttr("changed",true);
            }

            e.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            this.Alert("保存成功！");
        }

        [Click("#btn_expand")]
        private void OnClickExpand(Element e)
        {
            // The enclosing panel picks the tree: terminal_rights uses the terminal tree, and
            // every other panel uses the pc tree. Only collapsed options are expanded.
            String name = e.SelectParent("div[name]").Attr("name");
            String key = "#pc_rights_tree";
            if (name == "terminal_rights")
            {
                key = "#terminal_rights_tree";
            }
            ForEach((element) =>
            {
                if (element.GetState(ElementState.STATE_COLLAPSED))
                {
                    element.SetState(ElementState.STATE_EXPANDED, ElementState.STATE_NONE, true);
                }
            }, key + " option");
        }
        [Click("#btn_close")]
        private void OnClickClose(Element e)
        {
            // Same tree choice as OnClickExpand; only expanded options are collapsed.
            String name = e.SelectParent("div[name]").Attr("name");
            String key = "#pc_rights_tree";
            if (name == "terminal_rights")
            {
                key = "#terminal_rights_tree";
            }
            ForEach((element) =>
            {
                if (element.GetState(ElementState.STATE_EXPANDED))
                {
                    element.SetState(ElementState.STATE_COLLAPSED, ElementState.STATE_NONE, true);
                }
            }, key + " option");
        }

        [Click(".btn_sel_all")]
        private void OnSelectAll(Element e)
        {
            // Checks every option of the first select widget in the enclosing panel and marks each
            // as changed, so OnSave writes that list.
            Element list = e.SelectParent("div[name]").Q("widget[type=select]");
            if (list == null) return;
            list.ForEach((el) =>
                el.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).SetAttr("changed", 1, true),
                "option");
        }

        [MouseClick(".btn_sel_all_using")]
        private void OnSelectAllUsing(Element e)
        {
            // Checks rows whose data-disabled is 0 or absent and unchecks the disabled ones; every
            // row is marked changed.
            Element list = e.SelectParent("div[name]").Q("widget[type=select]");
            if (list == null) return;
            foreach (Element el in list.Rows())
            {
                if (el.AttrInt("data-disabled", 0) == 0)
                {
                    el.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).SetAttr("changed", 1, true);
                }
                else {
                     el.SetState(ElementState.STATE_NONE,ElementState.STATE_CHECKED, true).SetAttr("changed", 1, true);
                }
            }
        }

        [Click(".btn_rsel")]
        private void OnRevSelect(Element e)
        {
            Element list = e.SelectParent("div[name]").Q("widget[type=select]");
            if (list == null) return;
            // Flips the check on each option and marks it changed.
            list.ForEach((element) => element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED,true).SetAttr("changed", 1, true),"option");
            
        }
        [Click(".btn_reset")]
        private void OnResetGropRight(Element e)
        {
            Element tabs= Q("#right > .tabs");
            // Reloads only the current tab from stored data through OnBindTab, which drops unsaved
            // check edits in that tab. With no current strip item, nothing happens.
            Element strip = Q(".strip > [panel]:current");
            if (strip == null) { return; }
            String tabName = tabs.Q(".strip > [panel]:current").Attr("panel");
            int groupId = Q("#right_group").IntegerValue;
            if (groupId == 0)
            {
                Q("#right").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                return;
            }
            OnBindTab(tabName, tabs.Q("div[name='" + tabName + "']"), groupId);
        }

        [Command("#mnu_copy li")]
        private void OnCopyRightGroup(Element e)
        {
            int groupId = Q("#right_group").IntegerValue;
            // The target id comes from the li's value, or else from the element's integer value;
            // copying a group onto itself is refused.
            int id = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;
            if (id == groupId)
            {
               this.Alert("请选择不同的权限组!");
               return;
            }
            String text =e.GetText();
            if (!this.Confirm("复制之后的权限与权限组【 "+ text +" 】保持一致，确认复制？"))
            {
                return;
            }
            // The current group is passed first and the chosen source second. Afterwards the pc
            // and terminal trees are reloaded through LoadRights with an empty name, and save is
            // disabled.
            DB.Call("setting.EmployeeRightGroup.copyRights", groupId, id);
            this.Alert("复制成功!");
            this.LoadRights(String.Empty, groupId);
            Q("#btn_save").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);

        }

        [Click("#btn_moveup")]
        private void OnClickMoveUp()
        {
            Element elRoot = Q("#group_root");
            Element group = Q("#group_root > option:checked");
            if (group == null)
            {
                this.Alert("请选择权限组");
                return;
            }
            Element prev = group.Prev();
            // The check that prev's index is below 1 means the group can never move into the first
            // position; a group at index 1 stays put.
            if (prev == null || prev.Index < 1)
            {
                return;
            }
            // The rows are swapped on screen first, then changePriority gets the ids of the moved
            // group and its neighbour.
            group.Swap(prev);
            DB.Call("setting.EmployeeRightGroup.changePriority", group.AttrInt("value"), prev.AttrInt("value"));
            elRoot.Update(true);
        }
        [Click("#btn_movedown")]
        private void OnClickMoveDown()
        {
            Element elRoot = Q("#group_root");
            Element group = Q("#group_root > option:checked");
            if (group == null)
            {
                this.Alert("请选择权限组");
                return;
            }
            Element next = group.Next();
            // Moving down stops only at the last row; there is no first-row guard here.
            if (next == null)
            {
                return;
            }
            group.Swap(next);
            DB.Call("setting.EmployeeRightGroup.changePriority", group.AttrInt("value"), next.AttrInt("value"));
            elRoot.Update(true);
        }
    }
}
