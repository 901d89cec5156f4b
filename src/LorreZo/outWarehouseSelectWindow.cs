/*
 * Builds and saves the duty arrangement for outside warehouses, with one table row per warehouse
 * for the type given in args. OnLoad caches employee short names and the stored system-message
 * employee ids per target, then has FillRows clone a template row for each warehouse. It then
 * applies every stored arrangement from setting.DutyArrange.all to its matching row: the rec_id,
 * the popup switch, and the checked groups and members of the two chat trees through InitTree.
 * Unknown employee ids found along the way are listed in an ErrorListWindow that OnUnload ends.
 * OnClickSelectEmployee saves employee picks at once; OnClickSave writes only rows that carry type
 * and changed attributes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using CommonUtil;
using Htmlayout;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using LorreZo.Service;
using LorreZo.Model;
using System.CodeDom;

namespace LorreZo
{
    namespace Control
    {
        [Window(Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU, View = "setting/duty_select.html", Title = "选择外仓", Width = 960, Height = 640)]
        class outWarehouseSelectWindow : BaseWindow<int>
        {
            [Bind("td.temp > widget")]
            private Element tempWidget;

            /// <summary>
            /// Maps employee id to short name, with id 0 mapped to 全部. It is used to build the name
            /// lists and to spot unknown ids.
            /// </summary>
            private Dictionary<int, string> shortNameInfo = new Dictionary<int, string>();
            /// <summary>
            /// Maps target (warehouse id) to its stored comma-separated sys_ids, which may end in a
            /// comma. OnClickSelectEmployee updates it after each save.
            /// </summary>
            private Dictionary<int, string> sysIdInfo = new Dictionary<int, string>();

            /// <summary>
            /// The error list opened by OnLoad, kept so that OnUnload can end it.
            /// </summary>
            private ErrorListWindow errorWin;

            protected override void OnLoad()
            {
                Element dutyList = Q("#duty_list");
                Element tempTr = Q("table.temp > tr.child");

                // Out warehouses come back as a list whose items FillRows reads as dictionaries
                // with warehouse_id and name.
                var warehouseRows = (List<object>)DB.Call("setting.Warehouse.outWarehouses");

                RowSet rowSet = DB.Rows("setting.Employee.allPerson");
                foreach (Row row in rowSet)
                {
                    shortNameInfo[(int)row["employee_id"]] = (string)row["shortname"];
                }
                // 填上“全部”选项
                shortNameInfo[0] = "全部";

                // Only arrangements of this window's type (args) fill sysIdInfo, so the names
                // FillRows shows belong to this type.
                rowSet = DB.Rows("setting.DutyArrange.getSysIdsByTarget", args);
                foreach (Row row in rowSet)
                {
                    sysIdInfo[(int)row["target"]] = (string)row["sys_ids"];
                }

                // Runs only after both maps are filled, because FillRows reads them to build each
                // row's name list.
                FillRows(args, dutyList, tempTr, warehouseRows, "warehouse_id", "name");

                dutyList.Update();

                // 检测不存在的员工ID
                var badEmployeeIds = new HashSet<int>();

                // Every stored arrangement is walked, whatever its type. A record is matched to a
                // row by type and target, falls back to the parent row of that type, and is
                // skipped when neither exists.
                var rows = (List<object>)DB.Call("setting.DutyArrange.all");
                foreach (IDictionary<string, object> row in rows)
                {
                    var type = (int)row["type"];
                    var target = (int)row["target"];

                    Element tr = dutyList.Q(string.Format("tr[type={0}][target={1}]", type, target));
                    if (tr == null)
                    {
                        tr = dutyList.Q(string.Format("tr[type={0}].parent", type));
                        if (tr == null)
                        {
                            continue;
                        }
                    }
                    // The record id is kept on the row so that OnClickSave can queue it for
                    // deletion.
                    tr.SetData("rec_id", (int)row["rec_id"]);

                    // Splitting an empty column gives a single empty entry, which InitTree treats
                    // as nothing stored.
                    List<string> chatIds = new List<string>(row["dd_chat_ids"].ToString().Split(','));
                    List<string> memIds = new List<string>(row["dd_mem_ids"].ToString().Split(','));
                    List<string> wxChatIds = new List<string>(row["wx_chat_ids"].ToString().Split(','));
                    List<string> wxMemIds = new List<string>(row["wx_mem_ids"].ToString().Split(','));
                    bool popup = row["popup"].ToBool();

                    // 只用填系统消息分配的员工信息
                    List<string> employeeIds = new List<string>(row["sys_ids"].ToString().Split(','));
                    // Each sys id missing from shortNameInfo is collected. Id 0 is mapped to 全部,
                    // so it is never reported.
                    foreach (var employeeId in employeeIds)
                    {
                        if (!shortNameInfo.ContainsKey(employeeId.ToInteger()))
                        {
                            // 填上id
                            badEmployeeIds.Add(employeeId.ToInteger());
                        }
                    }

                    // 根据popup字段设置弹窗选中状态
                    if (popup)
                    {
                        // The popup widget sits in the third cell, and its checked attribute
                        // follows the stored value.
                        tr.Child(2).Q("widget").SetValue(popup).SetAttr("checked", string.Empty);
                    }
                    else
                    {
                        tr.Child(2).Q("widget").SetValue(popup).RemoveAttr("checked");
                    }

                    // Uses the same cell order that OnClickSave reads back: the dd_ ids go to cell
                    // 3 and the wx_ ids to cell 4.
                    InitTree(tr.Child(3), chatIds, memIds);
                    InitTree(tr.Child(4), wxChatIds, wxMemIds);
                    tr.Update();

                }
                // 如果存在异常员工ID，弹窗通知
                if (badEmployeeIds.Count > 0)
                {
                    // Short names and reasons for the bad ids come from one call. The window opens
                    // only if that call returns rows.
                    var badEmployeeRows = (IList)DB.Call("setting.Employee.getShortNameById", badEmployeeIds);
                    if (badEmployeeRows.Count > 0)
                    {
                        errorWin =
                        ErrorListWindow.Show(this,
                            new ErrorListParams
                            {
                                Title = "职责分配提示列表",
                                Key = "employee_id",
                                Head = new TupleList
                                {
                                    { "shortname", "问题员工" },
                                    { "reason", "提示原因" },

                                },
                                Rows = badEmployeeRows


                            });
                    }
                }

                dutyList.Update();


            }
            /// <summary>
            ///  初始化群组和用户的选中状态
            /// </summary>
            void InitTree(Element e, List<string> chatIds, List<string> memIds)
            {
                // Both lists come from String.Split, so an empty stored column is one empty
                // string. When both are empty, the tree is left as built.
                if (chatIds[0].Equals(string.Empty) && memIds[0].Equals(string.Empty))
                {
                    return;
                }
                //如果总群被选中 则所有存储的群集被选中
                if (e.A("option[data-is_leaf=0]").Count() == chatIds.Count)
                {
                    // 根节点群
                    e.Q("#tree_root").SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED);
                }
                else
                {
                    // The root is checked only when the stored group count equals the number of
                    // group options, for example three groups stored against a tree with three
                    // groups. Any other count leaves the root expanded and half-checked, including
                    // a count raised by empty entries.
                    e.Q("#tree_root").SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);

                }
                //遍历数据库拿出的群的值 将对应的群打上勾
                foreach (string chatId in chatIds)
                {
                    if (chatId.Equals(string.Empty))
                    {
                        continue;
                    }
                    // Groups are found by value among options with data-is_leaf=0, and ids with no
                    // matching option are skipped. A checked group also checks all of its direct
                    // children.
                    Element optionGroup = e.Q(String.Format("option[value={0}][data-is_leaf=0]", chatId));

                    if (optionGroup == null)
                    {
                        continue;
                    }
                    optionGroup.SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED);
                    for (int i = 0; i < optionGroup.ChildrenCount; i++)
                    {
                        optionGroup.Child(i).SetState(ElementState.STATE_CHECKED);
                    }
                }
                //遍历数据库拿出的用户的值 将对应在里面成员上的值打上勾
                foreach (string memId in memIds)
                {
                    if (memId.Equals(string.Empty))
                    {
                        continue;
                    }

                    // A member is found among the leaf options. Checking it marks its parent and
                    // grandparent expanded and half-checked, even if every sibling is checked too.
                    Element optionMemer = e.Q(String.Format("option[value={0}][data-is_leaf=1]", memId));
                    if (optionMemer == null)
                    {
                        continue;
                    }
                    optionMemer.SetState(ElementState.STATE_CHECKED);
                    optionMemer.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);  //父节点头像设为不确定
                    optionMemer.Parent.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);// 外层节点设为不确定
                }


            }
            /// <summary>
            /// 转换数据库里的type与职责分配界面的对应
            /// </summary>
            void FillRows(int type, Element dutyList, Element tempTr, List<Object> rows, string idKey, string nameKey)
            {
                // New rows go right after the first child, which is taken as the header; insertIndex
                // increases so rows keep the order of the list.
                Element element = dutyList.Child(0);
                int insertIndex = element.Index + 1;
                foreach (IDictionary<string, object> row in rows)
                {
                    object warehouse_id = row[idKey];
                    object warehouse_name = row[nameKey];

                    Element newTr = tempTr.Clone();
                    // OnLoad's row selectors and OnClickSave both read these type and target
                    // attributes.
                    newTr.SetAttr("type", args, true);
                    newTr.SetAttr("target", warehouse_id, true);
                    newTr.Child(0).SetText(warehouse_name, true);
                    string sysIds = string.Empty;
                    // warehouse_id is unboxed as an int, so the id column must hold an int; it is
                    // the key into sysIdInfo.
                    int hash = (int)warehouse_id;
                    if (sysIdInfo.ContainsKey(hash))
                    {
                        sysIds = sysIdInfo[hash];
                    }
                    // Stored lists end with a comma, as OnClickSelectEmployee writes them. One
                    // trailing comma is cut before parsing, so "5,7," becomes ids 5 and 7.
                    if (sysIds.EndsWith(","))
                    {
                        sysIds = sysIds.Substring(0, sysIds.Length - 1);
                    }
                    List<int> employeeIds = null;
                    if (sysIds.Length != 0)
                    {
                        employeeIds = new List<int>(Array.ConvertAll(sysIds.Split(','), int.Parse));
                    }
                    else
                    {
                        employeeIds = new List<int>();
                    }


                    string shortNames = string.Empty;
                    foreach (int item in employeeIds)
                    {
                        // Unknown ids are left out here; OnLoad reports them after this method.
                        if (!shortNameInfo.ContainsKey(item))
                        {
                            continue;
                        }
                        shortNames += shortNameInfo[item];
                        shortNames += ",";
                    }
                    if (shortNames.EndsWith(","))
                    {
                        shortNames = shortNames.Substring(0, shortNames.Length - 1);
                    }
                    dutyList.Insert(newTr, insertIndex++);
                    // The name box is the first child of the first child of cell 1;
                    // OnClickSelectEmployee writes to the same path.
                    newTr.Child(1).Child(0).Child(0).SetValue(shortNames);
                }
            }


            protected override void OnUnload()
            {
                // If the error list is still held, it is ended with result 1 and the reference is
                // dropped.
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                    errorWin = null;
                }
            }


            [Click("#btn_select_employee")]
            private void OnClickSelectEmployee(Element e)
            {
                // The clicked button sits three levels below its row. The row's target, the
                // warehouse id, is what the variable named type holds here.
                int type = e.Parent.Parent.Parent.Attr("target").ToInteger();
                string newSysIds = string.Empty;

                // Reads the stored ids fresh from the server rather than from sysIdInfo.
                string sysIds = (string)DB.Call("setting.DutyArrange.getSysIds", args, type);
                var employeeMultiSelectParams = new EmployeeMultiSelectParams()
                {
                    Multiple = true
                };
                if (!string.IsNullOrEmpty(sysIds))
                {
                    // Pre-selects the currently stored employees; empty entries (the trailing comma
                    // of stored lists) are dropped.
                    employeeMultiSelectParams.initEmployeeIds = new HashSet<int>(Array.ConvertAll(sysIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), int.Parse));
                }
                if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, employeeMultiSelectParams) == IDOK)
                {
                    // The new list gets a trailing comma after every id, so ids 5 and 7 give
                    // "5,7," and an empty selection gives an empty string. FillRows trims that
                    // comma when it reads the cache.
                    newSysIds = string.Empty;
                    for (int index = 0; index < employeeMultiSelectParams.EmployeeIds.Count; index++)
                    {
                        newSysIds += employeeMultiSelectParams.EmployeeIds[index];
                        newSysIds += ",";
                    }

                    // Saved at once, apart from OnClickSave and the changed attribute. The cache
                    // and the row's name box are then updated so the screen matches.
                    DB.Call("setting.DutyArrange.updateSysIds", newSysIds, args, type);
                    sysIdInfo[type] = newSysIds;

                    Element parent = e.Parent.Parent.Parent;
                    List<int> employeeIds = employeeMultiSelectParams.EmployeeIds;
                    string shortNames = string.Empty;
                    foreach (int item in employeeIds)
                    {
                        shortNames += shortNameInfo[item];
                        shortNames += ",";
                    }
                    if (shortNames.EndsWith(","))
                    {
                        shortNames = shortNames.Substring(0, shortNames.Length - 1);
                    }
                    parent.Child(1).Child(0).Child(0).SetValue(shortNames);
                }
            }

            [Click("#btn_save")] // 职责分配保存按钮
            private void OnClickSave()
            {
                Element dutyList = Q("#duty_list");
                bool changed = false;
                List<Dictionary<string, object>> dutys = new List<Dictionary<string, object>>();
                List<int> deleteIDs = new List<int>();
                string message = string.Empty;
                // Visits only rows that carry both type and changed attributes. Each one gets its
                // four id lists rebuilt from its tree widgets.
                dutyList.ForEach((Element tr) =>
                {

                    int type = tr.AttrInt("type", 0);
                    int target = tr.AttrInt("target", 0);

                    bool popup = tr.Child(2).Q("widget").BoolValue;

                    List<int> chatIds = null;
                    List<int> memIDs = null;
                    string dd_chat_ids = string.Empty;
                    string dd_mem_ids = string.Empty;
                    string wx_chat_ids = string.Empty;
                    string wx_mem_ids = string.Empty;

                    // 3 是钉钉，4 是企业微信
                    for (int i = 3; i <= 4; i++)
                    {
                        chatIds = new List<int>();
                        memIDs = new List<int>();

                        // Walks every element of the tree widget and acts only on options. A
                        // checked group with a non-zero chat id is kept as a group. A checked
                        // member is kept on its own only if its parent group was not already
                        // collected earlier in the walk, so a checked group is stored once and not
                        // member by member.
                        tr.Child(i).Q("widget").Traverse(delegate (Element element)
                        {
                            if (element.TagName != "option")
                            {
                                return;
                            }
                            int chatId = element.Attr("data-chat_id").ToInteger();
                            if (element.GetState(ElementState.STATE_CHECKED))
                            {
                                if (element.Attr("data-is_leaf").ToInteger() == 0 && chatId != 0)
                                {
                                    chatIds.Add(chatId);
                                }
                                int parentChatId = element.Attr("data-parent_id").ToInteger();
                                if (element.Attr("data-is_leaf").ToInteger() == 1 && !chatIds.Contains(parentChatId))
                                {
                                    memIDs.Add(chatId);
                                }
                            }
                        });
                        // The lists are joined with no trailing comma, unlike sys_ids.
                        if (i == 3)
                        {
                            dd_chat_ids = string.Join(",", chatIds.ToArray());
                            dd_mem_ids = string.Join(",", memIDs.ToArray());
                        }
                        else
                        {
                            wx_chat_ids = string.Join(",", chatIds.ToArray());
                            wx_mem_ids = string.Join(",", memIDs.ToArray());
                        }
                    }

                    var item = new Dictionary<string, object> {
                        { "type", type},
                        { "target", target},
                        { "dd_chat_ids", dd_chat_ids},
                        { "dd_mem_ids", dd_mem_ids},
                        { "wx_chat_ids", wx_chat_ids},
                        { "wx_mem_ids", wx_mem_ids},
                        { "popup", popup},
                        { "candidate_list", string.Empty},
                    };

                    // A row whose four id lists are all empty and whose popup is off has its
                    // existing rec_id queued for deletion, while the row is still sent in the
                    // update list.
                    if ((dd_chat_ids + dd_mem_ids + wx_chat_ids + wx_mem_ids).Equals(string.Empty) && !popup)
                    {
                        // GetData falls back to 0 for a row with no stored rec_id.
                        deleteIDs.Add(tr.GetData("rec_id", 0));
                    }

                    // If either member list runs past 255 characters, the row turns red and is
                    // left out of the save. It keeps its changed attribute, so the next save tries
                    // it again. The message is shown after the loop.
                    if (dd_mem_ids.Length > 255 || wx_mem_ids.Length > 255)
                    {
                        message = "您选择的用户过多，已超出系统上限。\n建议为要通知的用户新建群，直接将群作为通知对象（整个群视为一个用户）";
                        tr.SetStyleAttr("color", "red");
                        return;
                    }
                    // Saved rows lose the changed attribute and turn black again.
                    dutys.Add(item);
                    tr.RemoveAttr("changed").SetStyleAttr("color", "black");
                    changed = true;
                }, "tr[type][changed]");

                if (!message.Equals(string.Empty))
                {
                    Alert(message);
                }
                // changed is true only if at least one row passed the length check. Queued
                // deletions go in the same update call.
                if (changed)
                {
                    DB.Call("setting.DutyArrange.update", dutys, deleteIDs);
                    Alert("保存成功");

                }
                else
                {
                    Alert("没有修改(系统消息无需再次保存)");
                }

            }
        }
    }
}
