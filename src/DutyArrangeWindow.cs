/*
 * Builds a settings page that shows, for each message type row in #duty_list, the employees who
 * receive it, a popup switch and two recipient trees, and saves edited rows. OnLoad first caches
 * employee short names and each type's recipient id string, then FillRows writes the names into
 * each row. It then applies stored records to the popup widgets and to the trees through InitTree,
 * and collects unknown employee ids for a warning dialog. The employee picker updates the same
 * sysIdInfo cache before it calls FillRows again. OnClickSave reads only rows carrying a changed
 * attribute and sends one update call with the row data and the record ids to delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using Htmlayout;
using Html = Htmlayout.Element;
using TupleList = CommonUtil.TupleList;
using CommonUtil;

namespace LorreZo.Control {
    [WindowAttribute(View = "setting/duty_arrange.html",
                   Title = "消息通知",
                   Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP,
                   Width = 800,
                   Height = 580)]
    class DutyArrangeWindow : BaseWindow<object> {
        /// <summary>
        /// Template widget that OnClickEmpBtn clones to replace a clicked employee button.
        /// </summary>
        [Bind("td.temp > widget")] Element tempWidget;
        //员工id对应的员工简称
        Dictionary<int, string> shortNameInfo = new Dictionary<int, string>();
        //各个种类消息的推送对象(员工id)
        Dictionary<int, string> sysIdInfo = new Dictionary<int, string>();
        /// <summary>
        /// Kept so OnUnload can close the warning dialog if it is still open when the page unloads.
        /// </summary>
        ErrorListWindow errorWin;

        protected override void OnLoad() {
            // When this config flag is off, rows of type 24 are only hidden, so they are still
            // filled below like any other row.
            bool validation = DB.Cfg.Get("model_error_info_validation", false);
            if (validation == false) {
                Q("tr[type=24]").SetStyleAttr("display", "none");
            }
            Element dutyList = Q("#duty_list");
            //取得所有员工信息
            RowSet employeeRows = DB.Rows("setting.Employee.allPerson");
            foreach (Row e in employeeRows) {
                shortNameInfo[(int)e["employee_id"]] = (string)e["shortname"];
            }
            // Key 0 gets this label so that FillRows can show it and a stored recipient id of 0 is
            // not reported as an unknown employee.
            shortNameInfo[0] = "全部";

            //所有种类消息的推送对象列表
            RowSet messageTypeRows = DB.Rows("setting.DutyArrange.getSysIdsByType");

            foreach (Row row in messageTypeRows) {
                sysIdInfo[(int)row["type"]] = (string)row["sys_ids"];
            }


            // Each id here needs a matching tr[type] row in the view, because FillRows calls
            // SetAttr on the row it finds without checking for null; the order only sets the fill
            // order.
            List<int> allTypeList = new List<int> { 1, 17, 19, 2, 16, 18,22,23,24,3, 7, 8, 10,25, 6, 12, 5,11,14,15,20, 21, 26, 29, 30, 32,33,27,28,31,34,35,36,37,38,39,40,41,42};
            foreach (int t in allTypeList)
            {
                FillRows(t, dutyList);
            }
            // After filling, every expander widget marked is_open is reset to "+" and loses the
            // mark, so all groups start collapsed.
            dutyList.ForEach((Element e) => {
                e.SetText("+").RemoveAttr("is_open");
            }, "widget[is_open]");
            dutyList.Update();
            HashSet<int> errorInfo = new HashSet<int>();

            #region//处理数据填充
            // Each stored record is matched to a row by type and target, then to that type's
            // parent row, and it is skipped if neither exists.
            List<object> list = (List<object>)DB.Call("setting.DutyArrange.all");
            foreach (IDictionary<string, object> row in list) {
                int type = (int)row["type"];
                int target = (int)row["target"];
                // FillRows has set target 0 on the first row of each type, so a record with target
                // 0 matches that row.
                Element tr = dutyList.Q(string.Format("tr[type={0}][target={1}]", type, target));
                if (tr == null) {
                    tr = dutyList.Q(string.Format("tr[type={0}].parent", type));
                    if (tr == null) {
                        continue;
                    }
                }

                // The record id stays on the row so that OnClickSave can queue it for deletion.
                tr.SetData("rec_id", (int)row["rec_id"]);

                //通知对象
                List<string> dd_chat_list = new List<string>(row["dd_chat_ids"].ToString().Split(','));
                List<string> dd_mem_list = new List<string>(row["dd_mem_ids"].ToString().Split(','));
                List<string> wx_chat_list = new List<string>(row["wx_chat_ids"].ToString().Split(','));
                List<string> wx_mem_list = new List<string>(row["wx_mem_ids"].ToString().Split(','));

                bool popup = row["popup"].ToBool();

                List<string> sysIdList = new List<string>(row["sys_ids"].ToString().Split(','));
                foreach (string sysId in sysIdList) {
                    // Ids without a cached short name are collected, for example "3,9" with no
                    // employee 9 adds 9 to errorInfo.
                    if (!shortNameInfo.ContainsKey(sysId.ToInteger())) {
                        errorInfo.Add(sysId.ToInteger());
                    }
                }
                // The checked attribute is kept in step with the widget value so the switch shows
                // the stored state.
                if (popup) {
                    tr.Child(2).Q("widget").SetValue(popup).SetAttr("checked", string.Empty);
                } else {
                    tr.Child(2).Q("widget").SetValue(popup).RemoveAttr("checked");
                }
                
                // Column 3 holds the DingTalk tree and column 4 the WeChat tree, the same indexes
                // that OnClickSave reads.
                InitTree(tr.Child(3), dd_chat_list, dd_mem_list);
                InitTree(tr.Child(4), wx_chat_list, wx_mem_list);
                tr.Update();
            }
            #endregion
            if (errorInfo.Count > 0) {
                // The dialog lists only the rows this lookup returns, so no dialog opens when it
                // returns nothing.
                IList idList = (IList)DB.Call("setting.Employee.getShortNameById", errorInfo);
                if (idList.Count > 0) {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                        Title = "职责分配提示列表",
                        Key = "employee_id",
                        Head = new TupleList { { "shortname", "问题员工" }, { "reason", "提示原因" } },
                        Rows = idList
                    });
                }
            }
            dutyList.Update();
        }

        //钉钉和微信的消息接收对象的初始化
        void InitTree(Element e, List<string> chatIds, List<string> memIds) {
            //同时为空的时候不修改树形菜单
            if (chatIds[0].Equals(string.Empty) && memIds[0].Equals(string.Empty)) {
                // A record whose chat list and member list are both empty leaves the tree in its
                // default state.
                return;
            }
            //如果全部都是选中的状态，则根节点也是选中状态
            if (e.A("option[data-is_leaf=0]").Count() == chatIds.Count) {
                e.Q("#tree_root").SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true);
            } else {
                e.Q("#tree_root").SetState(ElementState.STATE_INCOMPLETE | ElementState.STATE_EXPANDED, 0, true);
            }
            //如果集合的子集需要设置为选中状态
            foreach (string chatId in chatIds) {
                if (chatId.Equals(string.Empty)) {
                    continue;
                }
                // Groups are found by their value attribute with data-is_leaf=0, and ids that have
                // no option are skipped.
                Element element = e.Q(string.Format("option[value={0}][data-is_leaf=0]", chatId));
                if (element == null) {
                    continue;
                }
                // A listed group is checked and expanded, and each of its direct children is
                // checked as well.
                element.SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0, true);
                for (int i = 0; i < element.ChildrenCount; i++) {
                    element.Child(i).SetState(ElementState.STATE_CHECKED);
                }
            }
            //如果集合中的成员需要设置为选中状态
            foreach (string memId in memIds) {
                if (memId.Equals(string.Empty)) {
                    continue;
                }
                // A listed member is checked, and its parent and grandparent are marked incomplete
                // and expanded so the selection stays visible.
                Element child = e.Q(string.Format("option[value={0}][data-is_leaf=1]", memId));
                if (child == null) {
                    continue;
                }

                child.SetState(ElementState.STATE_CHECKED);
                child.Parent.SetState(ElementState.STATE_INCOMPLETE | ElementState.STATE_EXPANDED);
                child.Parent.Parent.SetState(ElementState.STATE_INCOMPLETE | ElementState.STATE_EXPANDED);
            }

        }

        /// <summary>
        /// Shows the names of a type's recipients in its row. One trailing comma is trimmed, the
        /// ids are parsed, and the known short names are joined with commas, so "3,5," gives "A,B"
        /// when both ids are cached; unknown ids are dropped, and an empty entry in the middle such
        /// as "3,,5" makes int.Parse throw.
        /// </summary>
        void FillRows(int type, Element dutyList) {
            Element tr = dutyList.Q(string.Format("tr[type={0}]", type));
            // The target is set before the early return, so every row listed in OnLoad gets target
            // 0 even when it has no stored recipients.
            tr.SetAttr("target", 0);
            if (!sysIdInfo.ContainsKey(type)) {
                return;
            }
            string sysIdStr = sysIdInfo[type];
            if (sysIdStr.EndsWith(",")) {
                sysIdStr = sysIdStr.Substring(0, sysIdStr.Length - 1);
            }
            List<int> sysIds = null;
            if (sysIdStr.Length != 0) {
                sysIds = new List<int>(Array.ConvertAll(sysIdStr.Split(','), int.Parse));
            } else {
                sysIds = new List<int>();
            }
            
            string sysName = string.Empty;
            foreach (int id in sysIds) {
                if (shortNameInfo.ContainsKey(id)) {
                    sysName += shortNameInfo[id];
                    sysName += ",";
                }
            }
            if (sysName.EndsWith(",")) {
                sysName = sysName.Substring(0, sysName.Length - 1);
            }
            // The name text goes into the first nested element of column 1.
            tr.Child(1).Child(0).Child(0).SetValue(sysName);
        }

        protected override void OnUnload() {
            // Closes the warning dialog with code 1 and clears the field.
            if (errorWin != null) {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }


        #region//手动设置时间处理
        [Click("#btn_select_employee")]
        void OnClickSelectEmployee(Element e) {
            // The row is found three levels above the button, and its type attribute selects the
            // record.
            int type = e.Parent.Parent.Parent.Attr("type").ToInteger();
            string selectLoginName = string.Empty;
            // The current recipients are read again from the database rather than taken from the
            // sysIdInfo cache; RemoveEmptyEntries drops the trailing comma.
            string sysIdStr = (string)DB.Call("setting.DutyArrange.getSysIds", type, 0);
            EmployeeMultiSelectParams param = new EmployeeMultiSelectParams { Multiple = true };
            if (!string.IsNullOrEmpty(sysIdStr)) {
                param.initEmployeeIds = new HashSet<int>(Array.ConvertAll(sysIdStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), int.Parse));
            }
            int result = DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, param);
            if (result == 1) {
                selectLoginName = string.Empty;
                // Builds a string with a trailing comma, so [3,5] becomes "3,5,", which FillRows
                // trims.
                for (int i = 0; i < param.EmployeeIds.Count; i++) {
                    selectLoginName += param.EmployeeIds[i];
                    selectLoginName += ",";
                }
                DB.Call("setting.DutyArrange.updateSysIds", selectLoginName, type, 0);
                Element dutyList = Q("#duty_list");
                // The cache is updated first so that FillRows shows the new names without
                // reloading.
                sysIdInfo[type] = selectLoginName;
                FillRows(type, dutyList);
            }
        }

        [Click("#btn_dd")]
        void OnClickDD() {
            // The same settings window is used for both services, with true passed here and false
            // in OnClickWX.
            int result = DoModal<ThirdMessageSettingWindow, bool>(null, true);
            if (result == 1) {
                return;
            }
        }

        [Click("#btn_wx")]
        void OnClickWX() {
            int result = DoModal<ThirdMessageSettingWindow, bool>(null, false);
            if (result == 1) {
                return;
            }
        }
        //通知频率设置
        [Click("#btn_frequency")]
        void OnClickFrequency() {
            int result = this.DoModal<NoticeFrequencySettingWindow, object>(null, null);
            if (result == 1) {
                return;
            }
        }
        //保存通知设置
        [Click("#btn_save")]
        void OnClickSave() {
            Element dutyList = Q("#duty_list");
            bool changed = false;
            List<Dictionary<string, object>> dutys = new List<Dictionary<string, object>>();
            List<int> deleteIDs = new List<int>();
            string message = string.Empty;
            // Only rows that carry both a type and a changed attribute are collected.
            dutyList.ForEach((Element tr) => {
                int type = tr.AttrInt("type");
                int target = tr.AttrInt("target");
                //弹窗提醒
                bool popup = tr.Child(2).Q("widget").BoolValue;
                List<int> chatIds = null;
                List<int> memIDs = null;
                string dd_chat_ids = string.Empty;
                string dd_mem_ids = string.Empty;
                string wx_chat_ids = string.Empty;
                string wx_mem_ids = string.Empty;
                //3钉钉，4微信
                for (int i = 3; i <= 4; i++) {
                    chatIds = new List<int>();
                    memIDs = new List<int>();
                    // Walks every option in the row's tree; a checked group with a nonzero chat id
                    // is recorded as a whole group.
                    tr.Child(i).Q("widget").Traverse((Element element) => {
                        if (element.TagName != "option") {
                            return;
                        }
                        int chatId = element.Attr("data-chat_id").ToInteger();
                        if (element.GetState(ElementState.STATE_CHECKED)) {
                            if (element.Attr("data-is_leaf").ToInteger() == 0 && chatId != 0) {
                                chatIds.Add(chatId);
                            }
                            //群是叶子节点不加入，已知群的数组当子节点群是叶子节点
                            int parentId = element.Attr("data-parent_id").ToInteger();
                            // A checked member is stored on its own only when its parent group's
                            // id has not already been collected, so that the group covers it; a
                            // checked group 8 with members 11 and 12 gives chat "8" and no member
                            // ids.
                            if (element.Attr("data-is_leaf").ToInteger() == 1 && !chatIds.Contains(parentId)) {
                                memIDs.Add(chatId);
                            }
                        }
                    });
                    if (i == 3) {
                        dd_chat_ids = string.Join(",", chatIds.ToArray());
                        dd_mem_ids = string.Join(",", memIDs.ToArray());
                    } else {
                        wx_chat_ids = string.Join(",", chatIds.ToArray());
                        wx_mem_ids = string.Join(",", memIDs.ToArray());
                    }
                }
                var dutyDic = new Dictionary<string, object> {
                    {"type",type},
                    {"target",target},
                    {"dd_chat_ids",dd_chat_ids},
                    {"dd_mem_ids",dd_mem_ids},
                    {"wx_chat_ids",wx_chat_ids},
                    {"wx_mem_ids",wx_mem_ids},
                    {"popup",popup},
                    {"candidate_list",string.Empty},
                };
                // A row with popup off and no DingTalk or WeChat target has its record id queued
                // for deletion, and it is still added to the update list. A row with no stored
                // record sends 0.
                if (((dd_chat_ids + dd_mem_ids + wx_chat_ids + wx_mem_ids)).Equals(string.Empty) && !popup) {
                    // tr.GetData returns 0 when the row has no stored record.
                    deleteIDs.Add(tr.GetData("rec_id", 0));
                }
                // A row with more than 255 characters of member ids turns red and is left out of
                // the update list; it keeps its changed mark, and the other rows are still saved.
                if (dd_mem_ids.Length > 255
                    || wx_mem_ids.Length > 255) {
                    message = "您选择的用户过多，已超出系统上限。\n建议为要通知的用户新建群，直接将群作为通知对象（整个群视为一个用户）";
                    tr.SetStyleAttr("color", "red");
                    return;
                }
                dutys.Add(dutyDic);
                // A row that is saved loses its changed mark, so saving again skips it until it is
                // edited.
                tr.RemoveAttr("changed").SetStyleAttr("color", "black");
                changed = true;
            }, "tr[type][changed]");
            if (!message.Equals(string.Empty)) {
                this.Alert(message, false,"旺店通ERP旗舰版");
            }
            if (changed) {
                // All collected rows and deletion ids go in one call, made only when at least one
                // row passed the length check.
                DB.Call("setting.DutyArrange.update", dutys, deleteIDs);
                this.Alert("保存成功", false,"旺店通ERP旗舰版");
            } else {
                this.Alert("没有修改(系统消息无需再次保存)", false,"旺店通ERP旗舰版");
            }
        }

        [Click(".btn_open")]
        void OnClickBtnOpen(Element e) {
            // The type comes from the row three levels above the button; each type list opens its
            // own selector, and a type in none of the lists opens nothing.
            int type = e.Parent.Parent.Parent.Attr("type").ToInteger();

            int[] id1 = { 1, 17, 3, 7, 8, 10, 25, 19, 33 };
            if (id1.Contains(type)) {
                if (DoModal<shopSelectWindow, int>(null, type) == IDOK) {
                    return;
                }
            }
            int[] id2 = { 11, 14 };
            if (id2.Contains(type)) {
                if (DoModal<outWarehouseSelectWindow, int>(null, type) == IDOK) {
                    return;
                }
            }
            int[] id3 = { 15, 6, 12, 5 };
            if (id3.Contains(type)) {
                if (DoModal<warehouseSelectWindow, int>(null, type) == IDOK) {
                    return;
                }
            }
        }
        
        #endregion


        #region//员工列表的设置
        [Click(".btn_employee")]
        private void OnClickEmpBtn(Element e) {
            // The cell is looked up before the button is destroyed, and the new widget is appended
            // to it with the same id, or 0 when the button had none.
            Element parent = e.SelectParent("td");
            int employeeId = e.GetData("id", 0);
            e.Destroy(true, true);
            Element newEmployee = tempWidget.Clone();
            parent.Append(newEmployee);
            newEmployee.SetValue(employeeId);
        }
#endregion
    }
}
