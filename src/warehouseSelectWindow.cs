/*
 * Lists internal warehouses as rows of a notification table for the arrangement type passed as the
 * integer window argument (args). Each row carries assigned system employees, a pop-up switch and
 * two chat/member trees. OnLoad caches employee short names and stored per-warehouse employee ids,
 * clones a template row per warehouse, applies stored arrangements to matching rows, and opens an
 * error list for stored ids with no short name. OnClickSelectEmployee persists one row's employees
 * at once, while OnClickSave writes all rows flagged changed in one call; OnUnload closes any open
 * error list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using CommonUtil;

using Htmlayout;

using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        Style      = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX,
        View       = "setting/duty_select.html",
        Title      = "选择仓库",
        Width      = 960,
        Height     = 640
        )]
    class warehouseSelectWindow : BaseWindow<int>
    {
        /// <summary>
        /// Maps employee id to short name, with 0 added as 全部; it is used to render name lists and
        /// to detect stored ids that match no employee.
        /// </summary>
        private Dictionary<int, string> shortNameInfo = new Dictionary<int, string>() ;
        /// <summary>
        /// Maps warehouse id to its stored comma-separated system employee ids for this type,
        /// possibly ending in a comma as OnClickSelectEmployee writes them.
        /// </summary>
        private Dictionary<int, string> sysIdInfo = new Dictionary<int, string>() ;

        [Bind("td.temp > widget")]
        Element tempWidget ;

        /// <summary>
        /// Non-null only while an error list opened by OnLoad exists; OnUnload ends it.
        /// </summary>
        private ErrorListWindow errorWin;

        // 刷新基础数据
        protected override void OnLoad()
        {
            Element dutyList = Q("#duty_list") ;

            // 这个是用作模板的tr
            Element tempTr = Q("table.temp > tr.child") ;
            List<object> warehouseList = (List<object>)DB.Call("setting.Warehouse.internal") ;
            
            RowSet employeeInfo = DB.Rows("setting.Employee.allPerson");
            foreach (Row row in employeeInfo)
            {
                shortNameInfo[(int)row["employee_id"]] = (string)row["shortname"];
            }
            // Labelling id 0 lets a stored 0 display as 全部 instead of being reported as unknown.
            shortNameInfo[0] = "全部";

            RowSet existInfo = DB.Rows("setting.DutyArrange.getSysIdsByTarget", args);//执行该查询
            
            foreach (Row row in existInfo)
            {
                sysIdInfo[(int)row["target"]] = (string)row["sys_ids"];
            }
            // Must follow the two cache loads above, because it reads both caches to show each
            // warehouse's employees.
            FillRows(args, dutyList, tempTr, warehouseList, "warehouse_id", "name") ;
            dutyList.Update(true) ;

            HashSet<int> nonExistSysIds = new HashSet<int>() ;
            
            List<object> list = (List<object>)DB.Call("setting.DutyArrange.all") ;
            foreach (IDictionary<string, object> dd in list)
            {
                int type = (int)dd["type"];
                int target = (int)dd["target"];
                // Arrangements of all types are returned; only one whose type and target match a
                // row, or whose type matches the parent-class row, is applied, and the rest are
                // skipped.
                Element tr = dutyList.Q(string.Format("tr[type={0}][target={1}]", type, target));
                if (tr == null)
                {
                    tr = dutyList.Q(string.Format("tr[type={0}].parent", type));
                    if (tr == null)
                        continue;
                }

                // OnClickSave reads this back to queue the record for deletion.
                tr.SetData("rec_id", (int)dd["rec_id"]);
                
                // An empty column splits into one empty string rather than an empty list, and
                // InitTree relies on that.
                List<string> ddChatList = new List<string>(dd["dd_chat_ids"].ToString().Split(',')) ;
                List<string> ddMemList = new List<string>(dd["dd_mem_ids"].ToString().Split(',')) ;
                List<string> wxChatList = new List<string>(dd["wx_chat_ids"].ToString().Split(',')) ;
                List<string> wxMemList = new List<string>(dd["wx_mem_ids"].ToString().Split(',')) ;
                bool popUpState = (dd["popup"].ToBool()) ;
                List<string> sysIdList = new List<string>(dd["sys_ids"].ToString().Split(','));

                foreach(string sysId in sysIdList)
                {
                    if(!shortNameInfo.ContainsKey(sysId.ToInteger()))
                    {
                        nonExistSysIds.Add(sysId.ToInteger()) ;
                    }
                }
                
                // The widget value and its checked attribute are kept in agreement.
                if (popUpState)
                {
                    tr.Child(2).Q("widget").SetValue(popUpState, false).SetAttr("checked", string.Empty, false);
                }
                else
                {
                    tr.Child(2).Q("widget").SetValue(popUpState, false).RemoveAttr("checked");
                }

                InitTree(tr.Child(3), ddChatList, ddMemList);
                InitTree(tr.Child(4), wxChatList, wxMemList) ;
                tr.Update(true);

            }

            // Names and reasons for unknown ids are fetched; the list window opens only if rows
            // come back.
            if (nonExistSysIds.Count > 0)
            {
                IList errorList2 = (IList)DB.Call("setting.Employee.getShortNameById", nonExistSysIds);
                if (errorList2.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "职责分配提示列表",
                        Key = "employee_id",
                        Head = new TupleList()
                                {
                                    {"shortname", "问题员工"},
                                    {"reason", "提示原因"}
                                },
                        Rows = errorList2
                    });
                }

            }

            dutyList.Update(true);
        }

        private void InitTree(Element e, List<string> chatIds, List<string> memIds)
        {
            // When both stored lists came from empty columns, the tree is left as loaded.
            if (chatIds[0].Equals(string.Empty) && memIds[0].Equals(string.Empty))
            {
                return;
            }

            // If every group option has a stored chat entry (for example 4 groups and 4 ids), the
            // root is checked; otherwise it is expanded and marked incomplete.
            if (e.A("option[data-is_leaf=0]").Count() == chatIds.Count)
            {
                e.Q("#tree_root").SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED);
            }
            else
            {
                e.Q("#tree_root").SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
            }
            
            foreach (string chatId in chatIds)
            {
                if (chatId.Equals(string.Empty))
                {
                    continue;
                }
                Element chatEle = e.Q($"option[value={chatId}][data-is_leaf=0]");
                if (chatEle == null)
                {
                    continue;
                }

                // Checking a chat also checks each of its direct children, since the chat covers
                // its whole group.
                chatEle.SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED);

                for (int j = 0; j < chatEle.ChildrenCount; j++)
                {
                    chatEle.Child(j).SetState(ElementState.STATE_CHECKED);
                }
            }

            foreach (string memId in memIds)
            {
                if (memId.Equals(string.Empty))
                {
                    continue;
                }
                Element memEle = e.Q($"option[value={memId}][data-is_leaf=1]");
                if (memEle == null)
                {
                    continue;
                }

                // A stored member is checked and its two ancestors are shown as expanded and
                // partly selected.
                memEle.SetState(ElementState.STATE_CHECKED);
                memEle.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
                memEle.Parent.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
            }
        }

        /// <summary>
        /// Builds one row per warehouse from the template, inserted below the header in list order.
        /// Each row gets its type and target attributes, the name in cell 0, and a comma-joined
        /// list of known short names in cell 1, taken from the ids cached in sysIdInfo. The id
        /// value is cast to int, so it must be a boxed int.
        /// </summary>
        private void FillRows(int type, Element dutyList, Element tempTr, List<object> list, string idKey, string nameKey)
        {
            // 获得要插入的位置和表头。
            Element headerTr = dutyList.Child(0);
            int tempIndex = headerTr.Index + 1;

            foreach (IDictionary<string, object> item in list)
            {
                object id = item[idKey];
                object name = item[nameKey];

                Element tr = tempTr.Clone();
                tr.SetAttr("type", args, true);
                tr.SetAttr("target", id, true);
                tr.Child(0).SetText(name, true);

                string shortNameList = string.Empty;

                string tempSysIds = string.Empty;
                int tempTargetId = (int)id;
                if (sysIdInfo.ContainsKey(tempTargetId))
                {
                    tempSysIds = sysIdInfo[tempTargetId];
                }

                // One trailing comma is removed before splitting: "3,8," becomes "3,8", which
                // parses to ids 3 and 8.
                if (tempSysIds.EndsWith(","))
                {
                    tempSysIds = tempSysIds.Substring(0, tempSysIds.Length - 1);
                }

                List<int> forDebugIntList = null;

                // With nothing stored, this skips Split, which would give one empty piece to
                // parse.
                if(tempSysIds.Length != 0)
                {
                    forDebugIntList = new List<int>(Array.ConvertAll<string, int>(tempSysIds.Split(','), int.Parse));
                }
                else {
                    forDebugIntList = new List<int>() ;
                }
                
                foreach (int tempInt in forDebugIntList)
                {
                    // Unknown ids are skipped here; OnLoad lists them in the error window.
                    if (!shortNameInfo.ContainsKey(tempInt))
                    {
                        continue;
                    }
                    shortNameList += shortNameInfo[tempInt];
                    shortNameList += ",";
                }
                if (shortNameList.EndsWith(","))
                {
                    shortNameList = shortNameList.Substring(0, shortNameList.Length - 1);
                }



                // Incrementing the index after each insert keeps the rows in list order.
                dutyList.Insert(tr, tempIndex++);
                tr.Child(1).Child(0).Child(0).SetValue(shortNameList, true);


            }
        }

        /// <summary>
        /// Changes the employees of the clicked row. The currently stored ids are preselected in a
        /// multi-select dialog, and on OK the new list is written to the database immediately,
        /// cached in sysIdInfo and shown as short names in the row. Cancel leaves all of it
        /// unchanged.
        /// </summary>
        [Click("#btn_select_employee")]
        void OnClickSelectEmployee(Element e)
        {
            // 这是头头。
            int target = e.Parent.Parent.Parent.Attr("target").ToInteger();
            string selectedIds = string.Empty;

            string pastedShortList = (string)DB.Call("setting.DutyArrange.getSysIds", args, target);
            
            EmployeeMultiSelectParams parm = new EmployeeMultiSelectParams
            {
                Multiple = true
            };
            if (!string.IsNullOrEmpty(pastedShortList))
            {
                // RemoveEmptyEntries makes a stored "3,8," parse as 3 and 8.
                parm.initEmployeeIds = new HashSet<int>(Array.ConvertAll<string, int>(pastedShortList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), int.Parse));
            }
            if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, parm) == IDOK)
            {
                selectedIds = string.Empty;
                // Builds the stored form with a comma after every id: 3 and 8 give "3,8,".
                for (int i = 0; i < parm.EmployeeIds.Count; i++)
                {
                    selectedIds += parm.EmployeeIds[i];
                    selectedIds += ",";
                }

                DB.Call("setting.DutyArrange.updateSysIds", selectedIds, args, target);

                sysIdInfo[target] = selectedIds;


                Element tempTr = e.Parent.Parent.Parent;

                List<int> tempEmployeeIdList = parm.EmployeeIds;

                string shortNameList = string.Empty;

                foreach (int tempInt in tempEmployeeIdList)
                {
                    shortNameList += shortNameInfo[tempInt];
                    shortNameList += ",";
                }
                if (shortNameList.EndsWith(","))
                {
                    shortNameList = shortNameList.Substring(0, shortNameList.Length - 1);
                }
                tempTr.Child(1).Child(0).Child(0).SetValue(shortNameList, true);
            }

        }

        /// <summary>
        /// Saves only the rows flagged changed. For each, the pop-up state and the checked options
        /// of columns 3 and 4 become comma-joined chat and member id strings. A row whose member
        /// string in either column exceeds 255 characters turns red and keeps its flag; any other
        /// row is queued, unflagged and turned black. All queued rows and deletions go out in one
        /// database call.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            Element dutyList = Q("#duty_list");
            bool changed = false;
            List<Dictionary<string, object>> dutys = new List<Dictionary<string, object>>();
            List<int> deleteIDs = new List<int>();
            string message = string.Empty;
            dutyList.ForEach(delegate (Element tr) {
                int type = tr.AttrInt("type");
                int target = tr.AttrInt("target");
                bool popUp = tr.Child(2).Q("widget").BoolValue;
                List<int> chatIds = null;
                List<int> memIDs = null;
                string ddChatIds = string.Empty;
                string ddmemIDs = string.Empty;
                string wxChatIds = string.Empty;
                string wxmemIDs = string.Empty;

                for (int i = 3; i <= 4; i++)
                {
                    chatIds = new List<int>();
                    memIDs = new List<int>();

                    // The option lists are rebuilt for each column; column 3 yields the dd_*
                    // strings and column 4 the wx_* strings.
                    tr.Child(i).Q("widget").Traverse(delegate (Element element)
                    {
                    if (element.TagName != "option")
                        return;
                        int nad = element.Attr("data-chat_id").ToInteger();
                        if (element.GetState(ElementState.STATE_CHECKED))
                        {
                            // A checked group with a nonzero chat id is taken as one whole chat.
                            if (element.Attr("data-is_leaf").ToInteger() == 0 && nad != 0)
                            {
                                chatIds.Add(nad);
                            }

                            int uad = element.Attr("data-parent_id").ToInteger();
                            // A checked leaf is kept as a member only when its parent group was
                            // not taken as a chat, so groups must be visited before their leaves.
                            // For example, checked group 9 with its leaves checked gives chat "9"
                            // and no members for those leaves.
                            if (element.Attr("data-is_leaf").ToInteger() == 1 && !chatIds.Contains(uad))
                            {
                                memIDs.Add(nad);
                            }
                        }

                    });
                    if (i == 3)
                    {
                        ddChatIds = string.Join(",", chatIds.ToArray());
                        ddmemIDs = string.Join(",", memIDs.ToArray());
                    }
                    else
                    {
                        wxChatIds = string.Join(",", chatIds.ToArray());
                        wxmemIDs = string.Join(",", memIDs.ToArray());
                    }
                }

                Dictionary<string, object> roll = new Dictionary<string, object>()
                {
                    { "type", type }, { "target", target }, { "dd_chat_ids", ddChatIds },
                    {"dd_mem_ids", ddmemIDs }, 
                    {"wx_chat_ids", wxChatIds},
                    {"wx_mem_ids", wxmemIDs},
                    { "popup", popUp },
                    {"candidate_list", string.Empty }
                };
                if ((ddChatIds + ddmemIDs + wxChatIds + wxmemIDs).Equals(string.Empty)
                    && !popUp)
                {
                    // A row with no targets and with the pop-up off has its record queued for
                    // removal, using rec_id 0 if none was loaded.
                    deleteIDs.Add(tr.GetData("rec_id", 0));
                } 
                    // The 255 limit is on the joined string length; a rejected row stays flagged,
                    // so the next save tries it again.
                    if (ddmemIDs.Length > 255
                        || wxmemIDs.Length > 255)
                    {
                        message = "您选择的用户过多，已超出系统上限。\n建议为要通知的用户新建群，直接将群作为通知对象（整个群视为一个用户）";
                        tr.SetStyleAttr("color", "red", true);
                    }
                    else
                    {
                        dutys.Add(roll);
                        tr.RemoveAttr("changed", true).SetStyleAttr("color", "black", true);
                        changed = true;
                    }
                    
            }, "tr[type][changed]");

            if (!message.Equals(string.Empty))
            {
                Alert(message, false, "旺店通ERP旗舰版");
            }

            if (changed)
            {
                // Skipped entirely when no row was accepted, including any queued deletions.
                DB.Call("setting.DutyArrange.update", dutys, deleteIDs);
                Alert("保存成功", false, "旺店通ERP旗舰版");
            }
            else
            {
                Alert("没有修改(系统消息无需再次保存)", false, "旺店通ERP旗舰版");
            }
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }
    }
}
