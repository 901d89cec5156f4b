/*
 * Edits a tree of profit projects in place: adding or renaming puts an option into edit mode, and
 * Enter or losing focus writes the name to the server. The tree allows only two levels, a project
 * and its sub-projects. Selecting a node loads its details into a form whose fields are enabled by
 * node kind and saved by the save button. recId and type, set when a node is selected, are what
 * the save uses.
 */
using System;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "finance/profit/profit_project.html", Title = "利润项目",
        Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
        Width = 800, Height = 500)]
    class ProfitProjectWindow : BaseWindow<object>
    {
        /// <summary>
        /// Windows virtual-key codes for Enter and Escape, compared against the KeyDown event's key
        /// code.
        /// </summary>
        private const uint VK_RETURN = 13;
        private const uint VK_ESCAPE = 27;

        /// <summary>
        /// Value of the selected node, set in OnClickProject and sent with the form on save; 0
        /// keeps the form disabled.
        /// </summary>
        private int recId;
        /// <summary>
        /// Type of the selected node; OnUpdateProject compares it with the form's type to ask
        /// before the type is changed.
        /// </summary>
        private int type;
        /// <summary>
        /// Trimmed name of the node being renamed, or empty for a new node; Escape uses it to tell
        /// a rename from an add.
        /// </summary>
        private string editContent = string.Empty;

        protected override void OnLoad()
        {
            Q("#log_list").Xcall("attach", "finance.ProfitProject.getProjectLogs");
            // The detail form stays disabled until a node with a non-zero value is selected.
            Q("#profit_project_info").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
        }

        [Htmlayout.Click("#btn_add_item")]
        private void OnClickAddItem()
        {
            editContent = string.Empty;
            var liParent = Q("#profit_project option:checked");
            if (liParent != null)
            {
                // If the checked option's parent has a non-zero value, the checked option is
                // already a sub-project, so nothing more can go under it.
                int parentId = liParent.Parent.AttrInt("value", 0);
                if (parentId > 0)
                {
                    Alert("只能在项目下创建子项目！");
                    return;
                }
            }
            else
            {
                // With nothing checked, the new project goes under the root option.
                liParent = Q("#item_root");
            }

            // The new option enters edit mode, expanded, with focus on its first child (the edit
            // box). It has no value yet, so OnLostEditFocus inserts it rather than updating it.
            new Htmlayout.Element("option").SetAttr("edit", string.Empty, true)
                                            .SetState(Htmlayout.ElementState.STATE_EXPANDED, 0, true)
                                            .AppendTo(liParent, true)
                                            .Child(0).SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//子元素即为编辑框
        }

        [Htmlayout.Click("#btn_chg_item")]
        [Htmlayout.MouseDblClick("#profit_project option")]
        private void OnClickChgItem()
        {
            editContent = string.Empty;
            var liCheckd = Q("#profit_project option:checked");
            if (liCheckd == null)
            {
                Alert("请选择要编辑的项目！");
                return;
            }

            // The root node cannot be renamed.
            if (liCheckd.Test("#item_root"))
            {
                return;
            }

            if(liCheckd.GetData("is_builtin", 0)==1)
            {
                Alert("内置项目不可修改");
                return;
            }

            var edit = liCheckd.SetAttr("edit", string.Empty, true)
                                    .SetState(Htmlayout.ElementState.STATE_EXPANDED, 0, true)
                                    .Child(0).SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
            edit.Xcall("selectAll", true);
            // Saving the original name lets Escape restore it and marks this edit as a rename.
            editContent = edit.StringValue.Trim();
        }
        [Htmlayout.KeyDown("#profit_project option[edit]")]
        private bool OnKeyDown(Htmlayout.Element e, Htmlayout.KeyArguments evt)
        {
            // Enter commits through the same path as losing focus; returning true marks the key as
            // handled.
            if (evt.KeyCode == VK_RETURN)
            {
                OnLostEditFocus(e);
                return true;
            }

            if (evt.KeyCode == VK_ESCAPE)
            {
                // Escape on a rename restores the saved text and leaves edit mode, while Escape on
                // a new, unsaved option removes it.
                if (!string.IsNullOrEmpty(editContent))
                {
                    e.RemoveAttr("edit", true);
                    e.Child(0).SetValue(editContent, true);
                }
                else
                {
                    e.Destroy(true);
                }
                return true;
            }
            return false;
        }

        [Htmlayout.LostFocus("#profit_project option[edit]")]
        private void OnLostEditFocus(Htmlayout.Element el)
        {
            string val = el.Child(0).Text.Trim();
            // The name "全部" is refused and the option goes back into edit mode.
            if (val == "全部")
            {
                Alert("同名项目已经存在！");
                el.SetAttr("edit", string.Empty, true)
                    .SetState(Htmlayout.ElementState.STATE_EXPANDED, 0, true)
                    .Child(0).SetState(Htmlayout.ElementState.STATE_FOCUS, 0);//子元素即为编辑框
                return;
            }

            int editId = el.AttrInt("value", 0);
            // An empty, never-saved option is simply discarded.
            if (val == string.Empty && editId == 0)
            {
                el.Destroy(true);
                return;
            }


            if (val == string.Empty)
            {
                Alert("内容不能为空,请重新输入！");
                // The edit box is cleared only when there was no original name; either way focus
                // returns to it.
                if (editContent == string.Empty)
                {
                    el.Child(0).SetValue(editContent, true);//编辑框清空
                }
                el.Child(0).SetState(Htmlayout.ElementState.STATE_EXPANDED, 0, true)
                        .SetState(Htmlayout.ElementState.STATE_FOCUS, 0);//子元素即为编辑框
                return;
            }
            // Edit mode is removed before the server call, and the catch block puts it back if the
            // call fails.
            el.RemoveAttr("edit", true);

            try
            {
                if (editId != 0)
                {
                    DB.Call("finance.ProfitProject.updateProfitProjectName", editId, val);
                    Q("#profit_project_info").DbBind("finance.ProfitProject.getProjectInfoById", editId);
                    Q("#log_list").DbBind("finance.ProfitProject.getProjectLogs", editId, 0);
                }
                else
                {
                    // A new option's type is taken from its parent's value, and the id returned by
                    // the server becomes its value, so later edits update instead of insert.
                    int type = el.Parent.AttrInt("value", 0);
                    var result = DB.Call("finance.ProfitProject.insertProfitProject", type, val);
                    el.SetAttr("value", result, true);
                }
            }
            catch (DbException ex)
            {
                ShowException(ex);
                el.SetAttr("edit", string.Empty, true)
                    .Child(0).SetState(Htmlayout.ElementState.STATE_EXPANDED, 0, true)
                    .SetState(Htmlayout.ElementState.STATE_FOCUS, 0);//子元素即为编辑框
            }
        }


        [Htmlayout.Click("#btn_del_item")]
        private void OnClickDelItem()
        {
            var liCheckd = Q("#profit_project option:checked");
            if (liCheckd == null)
            {
                Alert("请选择要删除的项目！");
                return;
            }

            // Confirmation comes first; the "全部" and built-in checks then still refuse the delete
            // after the user agrees.
            if (!Confirm("确定删除项目 " + liCheckd.Child(0).Text + " 吗？"))
            {
                return;
            }

            string val = liCheckd.Child(0).Text.Trim();
            if (val == "全部")
            {
                Alert("'全部' 项目不允许删除");
                return;
            }

            if (liCheckd.GetData("is_builtin", 0) == 1)
            {
                Alert("内置项目不可修改");
                return;
            }

            // Deletes on the server by the option's value, then removes the node from the tree.
            int editId = liCheckd.AttrInt("value", 0);
            DB.Call("finance.ProfitProject.deleteProfitProject", editId);
            liCheckd.Destroy(true);
        }

        [Htmlayout.SelectChanged("#profit_project")]
        private void OnClickProject()
        {
            var liCheckd = Q("#profit_project option:checked");
            if (liCheckd == null)
            {
                return;
            }

            // A value of 0, as on the root, disables the detail form; any other value enables it.
            recId = liCheckd.AttrInt("value", 0);

            if (recId != 0)
            {
                Q("#profit_project_info").SetState(0, Htmlayout.ElementState.STATE_DISABLED, true);
            }
            else
            {
                Q("#profit_project_info").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
            }

            type = liCheckd.GetData("type", 0);
            Q("#profit_project_info").DbBind("finance.ProfitProject.getProjectInfoById", recId);
            // Built-in nodes lock name and type; other first-level projects allow both, and
            // sub-projects allow only the name.
            if (liCheckd.GetData("is_builtin", 0) == 1)
            {
                Q("edit[field='name']").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
                Q("widget[field='type']").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                if (liCheckd.GetData("is_leaf", 0) == 0)//非子项目
                {
                    Q("edit[field='name']").SetState(0, Htmlayout.ElementState.STATE_DISABLED, true);
                    Q("widget[field='type']").SetState(0, Htmlayout.ElementState.STATE_DISABLED, true);
                }
                else
                {
                    Q("edit[field='name']").SetState(0, Htmlayout.ElementState.STATE_DISABLED, true);
                    Q("widget[field='type']").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
                }
            }
            Q("#log_list").DbBind("finance.ProfitProject.getProjectLogs", recId, 0);
        }

        [Htmlayout.Click("#btn_match")]
        private void OnOpenMatch()
        {
            // Asks the main window to open the match-rule window by name instead of creating it
            // here.
            Htmlayout.Window.FromName("MainWindow").Xcall("Open", "ProfitProjectMatchWindow");
        }

        [Htmlayout.Click("#btn_save")]
        private void OnUpdateProject()
        {
            var field_info = Q("#profit_project_info");
            if (string.IsNullOrEmpty(field_info.Field("name").StringValue))
            {
                Alert("项目名称不能为空");
                return;
            }
            // Fields marked not_update or not_insert are left out of the data sent to the server.
            var infoData = field_info.Inputs("[field]:not([not_update]):not([not_insert])");
            // Changing the type asks for confirmation first, since earlier matched data may no
            // longer fit it.
            if (!type.Equals(infoData["type"]))
            {
                if (!Confirm("更改收付类型,会导致之前匹配过的静态数据不准确，确认更改？"))
                {
                    return;
                }
            }

            DB.Call("finance.ProfitProject.updateProfitProject", infoData, recId);
            Q("#log_list").DbBind("finance.ProfitProject.getProjectLogs", recId, 0);
            // The tree is refreshed so a changed name or type shows there as well.
            Q("#profit_project").DbRefresh();
            Alert("保存成功");

        }

    }
}
