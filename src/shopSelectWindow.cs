/*
 * Lists the internal list of shops as rows of a notification table for one arrangement type, which
 * is the integer window argument read as args. Each row holds assigned system employees, a pop-up
 * switch and two checkable chat/member trees. OnLoad fills the short-name and per-shop id caches,
 * clones a template row per shop, then restores every stored arrangement into its row and opens an
 * error list for stored employee ids with no known short name. OnClickSelectEmployee saves one
 * row's employees at once, while OnClickSave gathers the rows flagged changed and writes them in
 * one call; OnUnload closes the error list if it is open.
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
        Title      = "选择店铺",
        Width      = 960,
        Height     = 640
        )]
    class shopSelectWindow : BaseWindow<int>
    {
        /// <summary>
        /// Employee id to short name for every employee, plus 0 mapped to 全部; FillRows and
        /// OnClickSelectEmployee build name lists from it, and OnLoad uses it to spot unknown ids.
        /// </summary>
        private Dictionary<int, string> shortNameInfo = new Dictionary<int, string>() ;
        /// <summary>
        /// Shop id to the comma-separated system employee ids stored for this type;
        /// OnClickSelectEmployee writes entries with a trailing comma such as "5,7,", which
        /// FillRows strips before parsing.
        /// </summary>
        private Dictionary<int, string> sysIdInfo = new Dictionary<int, string>() ;

        [Bind("td.temp > widget")]
        Element tempWidget ;

        /// <summary>
        /// Set only when OnLoad found unknown employees; OnUnload closes and clears it.
        /// </summary>
        private ErrorListWindow  errorWin;
        // 刷新基础数据
        protected override void OnLoad()
        {
            Element dutyList = Q("#duty_list") ;

            // 这个是用作模板的tr
            Element tempTr = Q("table.temp > tr.child") ;
            List<object> shopList = (List<object>)DB.Call("setting.Shop.mine") ;

            RowSet employeeInfo = DB.Rows("setting.Employee.allPerson");
            foreach (Row row in employeeInfo)
            {
                shortNameInfo[(int)row["employee_id"]] = (string)row["shortname"];
            }
            // Giving id 0 a label shows a stored 0 as 全部 and keeps it out of the unknown-id
            // report.
            shortNameInfo[0] = "全部";

            RowSet existInfo = DB.Rows("setting.DutyArrange.getSysIdsByTarget", args);//执行该查询
            
            foreach (Row row in existInfo)
            {
                sysIdInfo[(int)row["target"]] = (string)row["sys_ids"];
            }
            
            
            // Runs only after both caches are filled, since it reads them to render each row's
            // employees.
            FillRows(args, dutyList, tempTr, shopList, "shop_id", "shop_name") ;
            dutyList.Update(true) ;

            // A set, so an unknown id repeated across arrangements is queried only once.
            HashSet<int> nonExistSysIds = new HashSet<int>() ;
            
            List<object> list = (List<object>)DB.Call("setting.DutyArrange.all") ;
            foreach (IDictionary<string, object> dd in list)
            {
                int type = (int)dd["type"];
                int target = (int)dd["target"];
                Element tr = dutyList.Q($"tr[type={type}][target={target}]");
                // No row has this exact type and target, so fall back to the row of that type with
                // the parent class; the record is skipped if neither exists, so arrangements of
                // other types leave the table alone.
                if (tr == null)
                {
                    tr = dutyList.Q($"tr[type={type}].parent");
                    if (tr == null)
                        continue;
                }

                // Kept on the row so OnClickSave can later queue this record for deletion.
                tr.SetData("rec_id", (int)dd["rec_id"]);
                // Split always returns at least one piece, so an empty column becomes a single
                // empty string, which InitTree reads as no selection.
                List<string> ddChatList = new List<string>(dd["dd_chat_ids"].ToString().Split(',')) ;
                List<string> ddMemList = new List<string>(dd["dd_mem_ids"].ToString().Split(',')) ;
                List<string> wxChatList = new List<string>(dd["wx_chat_ids"].ToString().Split(',')) ;
                List<string> wxMemList = new List<string>(dd["wx_mem_ids"].ToString().Split(',')) ;
                bool popUpState = dd["popup"].ToBool();
                List<string> sysIdList = new List<string> (dd["sys_ids"].ToString().Split(','));

                foreach (string sysId in sysIdList)
                {
                    if(!shortNameInfo.ContainsKey((sysId.ToInteger())))
                    {
                        nonExistSysIds.Add(sysId.ToInteger());
                    }
                }
                
                // The checked attribute is set or removed to match the value.
                if (popUpState)
                {
                    tr.Child(2).Q("widget").SetValue(popUpState, false).SetAttr("checked", string.Empty, false);
                }
                else
                {
                    tr.Child(2).Q("widget").SetValue(popUpState, false).RemoveAttr("checked");
                }

                // Column 3 takes the dd_* lists and column 4 the wx_* lists, the same columns
                // OnClickSave reads back.
                InitTree(tr.Child(3), ddChatList, ddMemList);
                InitTree(tr.Child(4), wxChatList, wxMemList);
                tr.Update(true);

            }

            if (nonExistSysIds.Count > 0)
            {
                // The error window opens only when this lookup returns at least one row.
                IList errorList2 = (IList)DB.Call("setting.Employee.getShortNameById", nonExistSysIds);
                if(errorList2.Count > 0)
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
            // Both lists hold only the empty piece from splitting an empty column, so the tree
            // keeps its loaded state.
            if (chatIds[0].Equals(string.Empty) && memIds[0].Equals(string.Empty))
            {
                return;
            }
            
            // The root state comes from counts: with 3 group options and stored "11,12,13" the 3
            // entries match and the root is checked and expanded. Any other count only expands the
            // root and marks it incomplete.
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
                if( chatEle == null)
                {
                    continue;
                }

                // A stored chat stands for its whole group, so every direct child is checked too.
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

                // A lone member is checked, and both levels above it are expanded and marked
                // incomplete because they are only partly selected.
                memEle.SetState(ElementState.STATE_CHECKED);
                memEle.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
                memEle.Parent.Parent.SetState(ElementState.STATE_EXPANDED | ElementState.STATE_INCOMPLETE);
            }
        }

        /// <summary>
        /// Clones tempTr once per list entry and inserts the copies right after the header row, in
        /// list order. Each copy gets type and target attributes, the entry's name in cell 0, and
        /// in cell 1 the short names of the employees cached in sysIdInfo for that target. The id
        /// value must be a boxed int, since it is cast.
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

                // Drops one trailing comma, so "5,7," becomes "5,7" and parses to 5 and 7 instead
                // of handing an empty last piece to int.Parse.
                if (tempSysIds.EndsWith(","))
                {
                    tempSysIds = tempSysIds.Substring(0, tempSysIds.Length - 1);
                }

                List<int> forDebugIntList = null;

                if(tempSysIds.Length != 0)
                {
                    forDebugIntList = new List<int>(Array.ConvertAll<string, int>(tempSysIds.Split(','), int.Parse));
                }
                else
                {
                    forDebugIntList = new List<int>();
                }
                
                foreach (int tempInt in forDebugIntList)
                {
                    // Ids without a cached name are left out here; OnLoad reports them instead.
                    if (!shortNameInfo.ContainsKey(tempInt))
                    {
                        continue;
                    }
                    shortNameList += shortNameInfo[tempInt];
                    shortNameList += ",";
                }
                // Trims the last comma: ids 5 and 7 named A and B give "A,B".
                if (shortNameList.EndsWith(","))
                {
                    shortNameList = shortNameList.Substring(0, shortNameList.Length - 1);
                }



                dutyList.Insert(tr, tempIndex++);
                tr.Child(1).Child(0).Child(0).SetValue(shortNameList, true);


            }
        }

        /// <summary>
        /// Edits one row's employees. It reads the ids stored for this type and target and
        /// preselects them in a multi-select dialog. On OK it saves the new list to the database at
        /// once, updates sysIdInfo and rewrites the row's names. Cancel changes nothing, and
        /// OnClickSave is not involved.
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
                // Empty pieces are dropped, so a stored "5,7," still gives 5 and 7.
                parm.initEmployeeIds = new HashSet<int>(Array.ConvertAll<string, int>(pastedShortList.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), int.Parse));
            }
            
            if (DoModal<EmployeeMultiSelectWindow, EmployeeMultiSelectParams>(null, parm) == IDOK)
            {
                selectedIds = string.Empty;
                // Each id is followed by a comma, so 5 and 7 give "5,7,".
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
        /// Saves only rows that carry the changed attribute. Each row's pop-up switch and the
        /// checked options of both trees become comma-joined chat and member ids. A row whose
        /// member ids exceed 255 characters is turned red and kept pending; any other row is
        /// queued, loses the flag and turns black. One database call then writes the queued rows
        /// and deletions.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            Element dutyList = Q("#duty_list");
            // 保存是否发生修改
            bool changed = false;
            List<Dictionary<string, object>> dutys = new List<Dictionary<string, object>>();
            List<int> deleteIDs = new List<int>();

            string message = string.Empty;
            dutyList.ForEach(delegate (Element tr)
            {
                int type = tr.AttrInt("type");
                int target = tr.AttrInt("target");

                bool popUp = tr.Child(2).Q("widget").BoolValue;
                List<int> chatIds = null;
                List<int> memIDs = null;
                string ddChatIds = string.Empty;
                string ddmemIDs = string.Empty;
                string wxChatIds = string.Empty;
                string wxmemIDs = string.Empty;

                // i == 3 表示钉钉
                for (int i = 3; i <= 4; i++)
                {
                    chatIds = new List<int>();
                    memIDs = new List<int>();

                    tr.Child(i).Q("widget").Traverse(delegate (Element element)
                    {
                        if (element.TagName != "option")
                            return;
                        // 只有选中的那个被存入调用的两个数组
                        int uad = element.Attr("data-chat_id").ToInteger();
                        if (element.GetState(ElementState.STATE_CHECKED))
                        {
                            if (element.Attr("data-is_leaf").ToInteger() == 0 && uad != 0)
                            {
                                chatIds.Add(uad);
                            }

                            // data-parent_id
                            int nad = element.Attr("data-parent_id").ToInteger();
                            // A checked leaf counts as a member only when its parent group was not
                            // already taken as a chat, which needs groups visited before their
                            // leaves. For example, checked group 9 with checked leaves under it,
                            // plus checked leaf 205 under unchecked group 8, give chats "9" and
                            // members "205".
                            if(element.Attr("data-is_leaf").ToInteger() == 1 && !chatIds.Contains(nad))
                            {
                                memIDs.Add(uad);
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
                // A row with no targets at all and with the pop-up off has its stored record queued
                // for removal; rec_id falls back to 0 when none was loaded.
                if ((ddChatIds + ddmemIDs + wxChatIds + wxmemIDs).Equals(string.Empty)
                    && !popUp)
                {
                    deleteIDs.Add(tr.GetData("rec_id", 0));
                }
                    // The limit is on string length, not member count; a rejected row keeps its
                    // changed flag and is retried on the next save.
                    if ( ddmemIDs.Length > 255 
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

            if(!message.Equals(string.Empty))
            {
                Alert(message, false, "旺店通ERP旗舰版");
            }
            // 将查询好的给save到 table中
            if (changed)
            {
                // Runs only if some row was accepted, so queued deletions are not sent when every
                // row was rejected.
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
