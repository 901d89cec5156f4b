/*
 * Edits daily no-barcode pick limits per employee group. group2employeeIds holds the employee id
 * set of each group. It is filled from bound row data on load and replaced by the employee picker
 * dialog. Groups from the database have positive ids, -1 is the row for all other employees, and
 * unsaved rows get negative temporary ids starting at -10. A table with only two children is in
 * single-limit mode. Adding a row switches it to grouped mode, and save then sends a config list
 * of changed rows instead of one global setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "setting/setting_no_barcode_pick_num_limit_by_employee.html", Title = "无码次数设置", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 700, Height = 480)]
    class SysNoBarcodePickNumLimitByEmployeeWindow : BaseWindow<string> {

        // 按照员工ID维护分组
        private IDictionary<int, HashSet<int>> group2employeeIds = new Dictionary<int, HashSet<int>>();

        // 新增配置使用的临时分组id
        private int tmpGroupId = -10;

        protected override void OnLoad() {
            refreshTable();
        }

        private void refreshTable() {
            Element elTable = Q("#employee_pick_num_limit_list");
            elTable.DbBind("setting.SysSetting.getSysNoBarcodePickNumLimitByEmployee");
            // In single-limit mode the method returns before clearing, so group2employeeIds keeps
            // whatever it held before.
            if (elTable.ChildrenCount == 2) {
                //只有表头跟模板两个行，表示没有数据
                return;
            }

            group2employeeIds.Clear();
            elTable.ForEach(tr => {
                int id = tr.GetData("group_id", 0).ToInteger();
                if (id > 0) {
                    //过滤掉表头跟模板行
                    string employee_ids = tr.GetData("employee_ids", string.Empty);
                    // employee_ids is a comma-separated list, e.g. "3,7" becomes the set {3, 7}.
                    HashSet<int> employeeIdSet = new HashSet<int>(Array.ConvertAll(employee_ids.Split(','), int.Parse));
                    this.group2employeeIds.Add(id, employeeIdSet);
                }
            }, "tr:not(.header)");
        }

        [Click("#btn_new")]
        private void OnClickAddEmployee2PickNumLimit() {
            Element elTable = Q("#employee_pick_num_limit_list");
            // In single-limit mode, the "all" limit is read from child 1 before clearing. It is
            // carried into a new "other employees" row with group -1, which is marked changed so
            // save includes it.
            if (2 == elTable.ChildrenCount) {
                int num_limit_everyday = elTable.Child(1).Field("num_limit_everyday").Value.ToInteger();
                elTable.ListViewClear();

                Element newTrAll = Q("#employee_pick_num_limit_list_template > tr").Clone();
                elTable.Append(newTrAll);
                newTrAll.SetAttr("edit", String.Empty).SetAttr("can_update", 1).Field("num_limit_everyday").SetValue(num_limit_everyday);
                newTrAll.SetAttr("group_id", -1).SetAttr("changed", true).Field("employees").SetValue("其它"); //分组-1表示其它员工

                if (!this.group2employeeIds.ContainsKey(-1)) {
                    this.group2employeeIds.Add(-1, new HashSet<int>());
                }
            }

            Element newTr = Q("#employee_pick_num_limit_list_template > tr").Clone();
            // The new row starts with a limit of 0 and a temporary group id as an attribute. It is
            // marked changed, so save rejects it until employees are chosen.
            newTr.SetAttr("edit", String.Empty).SetAttr("can_update", 1).SetAttr("group_id", tmpGroupId).SetAttr("changed", true).Field("num_limit_everyday").SetValue(0);
            tmpGroupId--;

            elTable.Insert(newTr, 1);
            newTr.ScrollToView();
            newTr.ForEach(e => {
                e.SetStyleAttr("display", "block");
            }, ".btn_sel_choose_employee");
        }

        [DblClickTR("#employee_pick_num_limit_list")]
        [Click("#btn_chg")]
        private void OnCickUpdateEmployee2PickNumLimit() {
            Element el = Q("#employee_pick_num_limit_list > tr:checked");
            if (el == null) {
                this.Alert("请选择要修改的配置列表!");
                return;
            }
            el.SetAttr("edit", String.Empty).ForEach(e => {
                e.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            }, "widget");

            // can_update may come from bound data or from the attribute set on new rows; data 0
            // and attribute 1 OR to 1, which reveals the choose-employee button.
            if (1 == (el.GetData("can_update", 0).ToInteger() | el.Attr("can_update").ToInteger())) {
                el.ForEach(e => {
                    e.SetStyleAttr("display", "block");
                }, ".btn_sel_choose_employee");
            }
        }

        [Click("#btn_save")]
        private void OnClickSave() {
            Element elTable = Q("#employee_pick_num_limit_list");

            // Two children means the table is still in single-limit mode, so only the global
            // daily-limit setting is written.
            if (2 == elTable.ChildrenCount) {
                //表中没有配置时，跳转过来了, 即为新增/全量保存
                //创建一条 全部 的配置
                int num_limit_everyday = elTable.Child(1).Field("num_limit_everyday").Value.ToInteger();
                if (num_limit_everyday < 0) {
                    throw new AlertException("'全部'无码拣货次数配置不合法，请检查");
                }
                DB.Call("setting.SysSetting.set", "pda_no_barcode_pick_everyday_num", num_limit_everyday, "system");
            } else {
                IList<IDictionary<string, object>> configList = new List<IDictionary<string, object>>();
                elTable.ForEach(tr => {
                    // Saved rows carry group_id in bound data; new rows only have it as an
                    // attribute, which is used when the data value is 0.
                    int group_id = tr.GetData("group_id", 0).ToInteger() == 0 ? tr.Attr("group_id").ToInteger() : tr.GetData("group_id", 0).ToInteger();

                    int num_limit_everyday = tr.Field("num_limit_everyday").Value.ToInteger();
                    if (num_limit_everyday < 0) {
                        throw new AlertException("存在无码拣货次数不合法的配置，请检查");
                    }

                    // A temporary group without a picked employee set is rejected; -1 is exempt
                    // because it has no explicit employee list.
                    if (group_id < 0 && group_id != -1 && !this.group2employeeIds.ContainsKey(group_id)) {
                        throw new AlertException("存在新增的配置，未设置员工，请检查");
                    }

                    IDictionary<string, object> config = new Dictionary<string, object>();
                    config.Add("group_id", group_id);
                    HashSet<int> employeeIds = new HashSet<int>();
                    if (this.group2employeeIds.ContainsKey(group_id)) {
                        employeeIds = this.group2employeeIds[group_id];
                    }
                    //如果清空配置，小于0表示清空，过掉之前正常配置
                    if (employeeIds.Count < 1 && tr.Attr("clear").ToBool()) {
                        num_limit_everyday = -num_limit_everyday;
                    }
                    config.Add("num_limit_everyday", num_limit_everyday);

                    config.Add("employee_id_set", employeeIds);
                    configList.Add(config);
                }, "tr[changed]");

                // Only rows marked `changed` are collected, so with none an alert is shown and
                // nothing is saved.
                if (0 == configList.Count) {
                    Alert("没有修改");
                    return;
                }
                DB.Call("setting.SysSetting.saveSysNoBarcodePickNumLimitByEmployee", configList);
            }
            this.Alert("保存成功！");
            elTable.ForEach(element => {
                element.RemoveAttr("changed", true);
            }, "tr[changed]");
            this.EndDialog(1);
        }

        [Click("#btn_delete")]
        private void OnCickDeleteEmployeeConfig() {
            Element el = Q("#employee_pick_num_limit_list > tr:checked");
            if (el == null) {
                this.Alert("请选择要删除的配置列表!");
                return;
            }

            // Same OR rule as editing; only a result of 1 allows deletion.
            int can_delete = el.GetData("can_update", 0).ToInteger() | el.Attr("can_update").ToInteger();
            int group_id = el.GetData("group_id", 0).ToInteger() == 0 ? el.Attr("group_id").ToInteger() : el.GetData("group_id", 0).ToInteger();
            if (can_delete == 1) {
                if (this.Confirm("确认要将该配置删除吗？")) {
                    // The group id is passed as it is, temporary ids included, and the table is
                    // then rebound from the database.
                    DB.Call("setting.SysSetting.deleteSysNoBarcodePickNumLimitByEmployee", group_id);
                    refreshTable();
                }
            } else {
                this.Alert("该选项不可删除!");
            }
        }

        [Click(".btn_sel_choose_employee")]
        protected void OnClickChooseEmployee(Element e) {
            // The button sits in a div inside the row, so the row is the button's grandparent.
            Element parent_div = e.Parent;
            if (parent_div == null) {
                return;
            }

            Element parent_tr = parent_div.Parent;
            if (parent_tr == null) {
                return;
            }

            int group_id = parent_tr.GetData("group_id", 0).ToInteger() == 0 ? parent_tr.Attr("group_id").ToInteger() : parent_tr.GetData("group_id", 0).ToInteger();
            HashSet<int> employeeIds = new HashSet<int>();
            if (this.group2employeeIds.ContainsKey(group_id)) {
                employeeIds = this.group2employeeIds[group_id];
            }

            EmployeeMultiSelectParams employeeMultiSelectParams = new EmployeeMultiSelectParams {
                Multiple = true,
                initEmployeeIds = new HashSet<int>(employeeIds),
            };
            // Any result other than 1 leaves the row and the map unchanged.
            int ret = this.DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, employeeMultiSelectParams);
            if (1 != ret) {
                return;
            }

            bool dataFlag = false; // 是否发生数据变化
            HashSet<int> employeeIdSet = new HashSet<int>(employeeMultiSelectParams.EmployeeIds);

            HashSet<int> oldEmployeeIdSet = new HashSet<int>();
            if (this.group2employeeIds.ContainsKey(group_id)) {
                oldEmployeeIdSet = this.group2employeeIds[group_id];
                this.group2employeeIds.Remove(group_id);
            }

            // dataFlag becomes true if any old employee was dropped or, checked next, any new one
            // was added; equal sets leave it false.
            foreach (int employeeId in oldEmployeeIdSet) {
                if (!employeeIdSet.Contains(employeeId)) {
                    dataFlag = true;
                    break;
                }
            }

            if (!dataFlag) {
                foreach (int employeeId in employeeIdSet) {
                    if (!oldEmployeeIdSet.Contains(employeeId)) {
                        dataFlag = true;
                    }
                }
            }

            // The new set replaces the removed entry, even when it is unchanged or empty.
            this.group2employeeIds.Add(group_id, employeeIdSet);

            HashSet<string> employeeNameSet = new HashSet<string>(employeeMultiSelectParams.EmployeeShortNameList);
            string employeeNameStr = string.Join(",", employeeNameSet);  
            // Removes a trailing comma from the joined names when there is more than one name.
            if (employeeNameSet.Count > 1 && employeeNameStr.LastIndexOf(',') == employeeNameStr.Length - 1) {
                employeeNameStr = employeeNameStr.Substring(0, employeeNameStr.Length - 1);
            }

            // Names longer than 51 characters are cut to the first 50 plus "...".
            if (employeeNameStr.Length > 51) {
                employeeNameStr = employeeNameStr.Substring(0, 50) + "...";
            }

            parent_tr.Field("employees").SetValue(employeeNameStr);
            // `clear` is set even if the selection did not change, while `changed` is set only
            // when it did.
            parent_tr.SetAttr("clear", true);
            if (dataFlag) {
                parent_tr.SetAttr("changed", true);
            }
        }
    }
}
