/*
 * Edits the operation reasons of one reason class in #reason_list: rows are loaded per class, new
 * rows are cloned from a template, neighbours swap priority values to reorder, and every row
 * marked "changed" is saved in one insertOrUpdate call. The active class lives in reasonClass,
 * taken from args on load or from the #oper_class select. When args names a class, the other class
 * options are disabled and a successful save closes the dialog with 1. Built-in rows get a
 * read-only title and disabled is_disabled field after each bind.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;
using static LorreZo.Model.ModelUtils;

namespace LorreZo.Control
{
    [Window(
        View = @"setting/oper_reason.html",
        Title = "操作原因",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width=800,
        Height=580)]
    class OperReasonWindow:BaseWindow<OPER_REASON_TYPE> {
        /// <summary>
        /// Stays at its default value until OnLoad or OnSelectChanged assigns it; New and Save
        /// refuse to run while it equals NONE.
        /// </summary>
        OPER_REASON_TYPE reasonClass;
        protected override void OnLoad()
        {
            if (args != OPER_REASON_TYPE.NONE) {
                this.ForEach(element => {
                    // Each option's value attribute is read as the enum: the option matching args
                    // becomes current and every other one disabled, fixing the class for this
                    // dialog.
                    var val = (OPER_REASON_TYPE)element.AttrInt("value");
                    if (args != val) {
                        element.SetState(ElementState.STATE_DISABLED);
                    } else {
                        element.SetState(ElementState.STATE_CURRENT);
                    }
                },"#oper_class option");
                reasonClass = args;
                Q("#reason_list").DbBind("setting.OperationReason.queryByClass", (int)args, true);
                Q("#reason_list").ForEach(element =>
                {
                    element.Field("title").SetState(ElementState.STATE_READONLY);
                    element.Field("is_disabled").SetState(ElementState.STATE_DISABLED);
                }, "tr[data-is_builtin=1]");
            }    
        }

        protected override void OnUnload()
        {

        }

        [Click("#btn_new")]
        private void OnClickNew() {
            if (reasonClass == OPER_REASON_TYPE.NONE) {
                Alert("请选择类别");
                return;
            }
            var tmpRow = Q("#reason_list_temp > tr").Clone();
            // The clone is marked changed so Save picks it up, and the list element itself gets
            // the changed attribute too.
            Q("#reason_list").Append(tmpRow.SetAttr("changed", string.Empty)).SetAttr("changed");
        }
        [SelectChanged("#oper_class")]
        private void OnSelectChanged(Element e)
        {
            OPER_REASON_TYPE type = (OPER_REASON_TYPE)e.IntegerValue;
            reasonClass = type;
            // Choosing NONE clears reasonClass but does not rebind, so the previous class's rows
            // stay visible while New and Save are blocked.
            if (type != OPER_REASON_TYPE.NONE)
            {
                Q("#reason_list").DbBind("setting.OperationReason.queryByClass", (int)type, true);
            }
            Q("#reason_list").ForEach(element =>
            {
                element.Field("title").SetState(ElementState.STATE_READONLY);
                element.Field("is_disabled").SetState(ElementState.STATE_DISABLED);
            }, "tr[data-is_builtin=1]");
            var rlist = Q("#reason_list");
            rlist.RemoveAttr("changed");/* 忽略没保存的先手动调优先级的数据 */           
        }
        [Click("#btn_moveup")]
        private void OnClickMoveUp()
        {
            var ri = Q("#reason_list> tr:checked");
            if (ri == null)
            {
                Alert("请选择行！");
                return;
            }
            // Checks run in order: a checked row, a non-negative rec id, not disabled, a previous
            // sibling at Index 1 or more, neither row built-in, previous not disabled; the list's
            // first child is never swapped into.
            if (ri.RecId() < 0)
            {
                Alert("系统内置原因不可修改位置！");
                return;
            }

            int status = ri.GetData("is_disabled", 0);
            if (status == 1)
            {
                Alert("已停用的原因列表不可移动！");
                return;
            }

            var beforeRi = ri.Prev();
            if (beforeRi == null)
            {
                return;
            }

            if (beforeRi.Index < 1)
            {
                return;
            }
            if (ri.GetData("is_builtin", 0) == 1 || beforeRi.GetData("is_builtin", 0) == 1)
            {
                Alert("不允许调整内置标记的位置");
                return;
            }
            int status1 = beforeRi.GetData("is_disabled", 0);
            if (status1 == 1)
            {
                Alert("已停用的原因列表不可移动！");
                return;
            }
            var status2 = beforeRi.GetData("priority", 0);
            // Priorities are exchanged before the rows swap places: a row with priority 5 under
            // one with 3 ends with 3 and the other with 5, and both are marked changed so Save
            // sends them.
            beforeRi.SetAttr("changed").SetData("priority", ri.GetData("priority", 0));
            ri.SetAttr("changed").SetData("priority", status2);
            ri.Swap(beforeRi);
            Q("#reason_list_temp").Update();
        }
        [Click("#btn_movedown")]
        private void OnClickMoveDown()
        {
            var ri = Q("#reason_list> tr:checked");
            if (ri == null)
            {
                Alert("请选择行！");
                return;
            }
            // Moving down checks the selected row's built-in flag and both rows' disabled state,
            // then exchanges priorities as moving up does.
            if (ri.GetData("is_builtin", 0) == 1)
            {
                Alert("不允许调整内置标记的位置");
                return;
            }
            int status = ri.GetData("is_disabled", 0);
            if (status == 1)
            {
                Alert("已停用的原因列表不可移动！");
                return;
            }
            var afterRi = ri.Next();
            if (afterRi == null)
            {
                return;
            }
            int status1 = afterRi.GetData("is_disabled", 0);
            if (status1 == 1)
            {
                Alert("已停用的原因列表不可移动！");
                return;
            }
            var status2 = afterRi.GetData("priority", 0);
            afterRi.SetAttr("changed").SetData("priority", ri.GetData("priority", 0));
            ri.SetAttr("changed").SetData("priority", status2);
            ri.Swap(afterRi);
            Q("#reason_list_temp").Update();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            if (reasonClass == OPER_REASON_TYPE.NONE)
            {
                Alert("请选择类别");
                return;
            }
            var list = Q("#reason_list");
            bool numChange = false;
            bool overMaxlen = false;
            // First pass over every non-header row: a blank title on a row with a positive rec_id
            // blocks saving, as does a title over 64 characters, e.g. 65. Because of the else-if,
            // a blank existing row is not length-checked, and Length counts spaces that Trim
            // ignores.
            list.ForEach(element =>
            {
                if (element.Field("title").StringValue.Trim() == string.Empty && element.AttrInt("rec_id", 0) > 0)
                {
                    numChange = true;
                }
                else if (element.Field("title").StringValue.Length > 64)
                {
                    overMaxlen = true;
                }
            }, "tr:not(.header)");
            if (numChange)
            {
                Alert("原因内容不能为空！");
                return;
            }
            if (overMaxlen)
            {
                Alert("原因长度不可超过64个字符！");
                return;
            }
            var prefix = reasonClass;
            try
            {
                var detailParams = new List<Dictionary<string, object>>();
                // Second pass covers only changed rows; blank titles are skipped, so a new
                // template row left empty is dropped without a message. Each row adds its rec id
                // as reason_id and its priority data.
                list.ForEach(element => {
                    if (element.Field("title").StringValue.Trim() == string.Empty)
                    {
                        return;
                    }
                    var param = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    param.Add("reason_id",element.RecId());
                    param.Add("priority", element.GetData("priority", 0));
                    detailParams.Add(param);
                }, "tr[changed]");
                // With nothing to save, the method returns with no alert and the dialog stays
                // open.
                if (detailParams.Count == 0) {
                    return;
                }
                DB.Exec("setting.OperationReason.insertOrUpdate", prefix, detailParams);
                Alert("保存成功");
                list.DbRefresh();
                Q("#reason_list").ForEach(element =>
                {
                    element.Field("title").SetState(ElementState.STATE_READONLY);
                    element.Field("is_disabled").SetState(ElementState.STATE_DISABLED);
                }, "tr[data-is_builtin=1]");
            }
            catch (DbException ex)
            {
                ShowException(ex, "操作原因不能重复");
                return;
            }
            if (args != OPER_REASON_TYPE.NONE) {
                EndDialog(1);
            }
        }
    }
}
