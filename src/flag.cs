/*
 * Holds two settings dialogs. FlagWindow edits the color flags of the class passed in args: rows
 * are bound from the database, built-in rows are locked, edited rows carry a "changed" attribute,
 * and saving writes only those rows before clearing the flag-style cache. Swap, move up and move
 * down exchange the priority data of two rows and mark both changed. If the list itself carries
 * "changed", they offer a save instead of moving. StockoutQueuePickGroupFlagWindow loads
 * pick-group attribute names into edits keyed by attr_key and writes them all back on save.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Collections.Generic;
using System.Linq;

namespace LorreZo.Control
{


    #region FlagWindow

    /// <summary>
    /// 颜色标记 窗口. 
    /// </summary>
    [Window(View = "setting/flag.html", Title = "颜色标记",
        Width = 800, Height = 580, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX)]
    class FlagWindow : BaseWindow<COMMON_FLAG>
    {
        public FlagWindow()
            : base()
        { }

        protected override void OnLoad()
        {
            // The third argument matches the #sel_disable checkbox and is false on first load;
            // built-in rows then get a read-only name and a locked disabled box.
            Q("#flag_list").DbBind("setting.CommonFlag.queryByClass", (int)args, false);
            Q("#flag_list").ForEach(element =>
            {
                element.Field("flag_name").SetState(ElementState.STATE_READONLY, 0, true);
                element.Field("is_disabled").SetState(ElementState.STATE_DISABLED, 0, true);
            }, @"tr[data-is_builtin=1]");
        }
        protected override void OnUnload()
        {
        }

        [ButtonStateChanged("#sel_disable")]
        void OnSelDisabled()
        {
            var disabled = Q("#sel_disable").Value;
            // Rebinding replaces the rows, so built-in locking is applied again; rows with
            // data-is_disabled=1 also have the name and every style field disabled.
            Q("#flag_list").DbBind("setting.CommonFlag.queryByClass", (int)args, disabled);
            Q("#flag_list").ForEach(element =>
            {
                element.Field("flag_name").SetState(ElementState.STATE_READONLY, 0, true);
                element.Field("is_disabled").SetState(ElementState.STATE_DISABLED, 0, true);
            }, @"tr[data-is_builtin=1]");
            Q("#flag_list").ForEach(element =>
            {
                element.Field("flag_name").SetState(ElementState.STATE_DISABLED, 0, true);
                element.Field("bg_color").SetState(ElementState.STATE_DISABLED, 0, true);
                element.Field("font_color").SetState(ElementState.STATE_DISABLED, 0, true);
                element.Field("font_name").SetState(ElementState.STATE_DISABLED, 0, true);
                element.Field("is_underline").SetState(ElementState.STATE_DISABLED, 0, true);
                element.Field("is_italic").SetState(ElementState.STATE_DISABLED, 0, true);
                element.Field("is_bold").SetState(ElementState.STATE_DISABLED, 0, true);
            }, @"tr[data-is_disabled=1]");
        }

        /// <summary>
        /// 新增颜色标记
        /// </summary>
        [Click("#btn_new")]
        void OnClickNew()
        {
            // New rows are cloned from the hidden template and marked changed so save inserts
            // them; they default to white background and black text.
            var element = Q("#flag_list_temp > tr").Clone();
            Q("#flag_list").Append(element, true).SetAttr("changed", true);
            element.Field("bg_color").SetValue("#ffffff");
            element.Field("font_color").SetValue("#000000");
        }

        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            var flag_list = Q("#flag_list");
            var list_rows = flag_list.Rows();
            var is_changed = false;
            var is_empty_name = false;

            // Names longer than 32 characters stop the save before anything is written.
            foreach (var element in list_rows) {
                var flag_name = element.Field("flag_name").StringValue;
                if(!string.IsNullOrEmpty(flag_name) && flag_name.Length > 32){
                    Alert("标记名称不能超过32个字");
                    return;
                }
            }
            
            foreach (var element in list_rows)
            {
                // The first empty name counts as a change and ends the scan, so rows after it are
                // not checked for "changed".
                if (string.IsNullOrEmpty(element.Field("flag_name").StringValue))
                {
                    is_empty_name = true;
                    is_changed = true;
                    break;
                }
                if (element.AttrExists("changed"))
                {
                    is_changed = true;
                }
            }
            // With no changed rows and no empty names, the dialog closes with 1 without touching
            // the database.
            if (!is_changed)
            {
                EndDialog(1);
                return;
            }
            if (is_empty_name && !Confirm("存在标记名称为空的行，是否忽略该行继续保存？"))
            {
                return;
            }
            // Rows with empty names lose "changed", so the write loop below skips them.
            foreach (var element in list_rows)
            {
                if (string.IsNullOrEmpty(element.Field("flag_name").StringValue))
                {
                    element.RemoveAttr("changed");
                }
            }

            try
            {
                flag_list.ForEach(element =>
                {
                    // A positive rec_id updates an existing flag with its id and priority;
                    // otherwise a new flag is inserted under the class from args. Fields marked
                    // not_update or not_insert are left out of the map.
                    int flag_id = element.AttrInt("rec_id");
                    var map = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    if (flag_id > 0)
                    {
                        map["flag_id"] = flag_id;
                        map.Add("priority", element.GetData("priority", 0));
                    }
                    else
                    {
                        map["flag_class"] = (int)args;
                    }
                    DB.Call("setting.CommonFlag.insertOrUpdate", map);
                }, "tr[changed]");
            }
            catch (DbException ex)
            {
                // Any DbException is shown with the duplicate-name message and the dialog stays
                // open.
                ShowException(ex, "标记名称不能重复");
                return;
            }
            // Clears the cached flag styles so later queries reread them.
            Cache.RemoveSQL("setting.CommonFlag.flagsStyle");
            EndDialog(1);
        }

        /// <summary>
        /// 交换选中的两行
        /// </summary>
        [Click("#btn_swap")]
        void OnClickSwap()
        {
            var flag_list = Q("#flag_list");
            // When #flag_list carries "changed", the user is offered a save instead; the swap
            // itself is not performed.
            if (flag_list.AttrExists("changed"))
            {
                if (!Confirm("需要先保存才能移动颜色标记,是否立即保存？"))
                {
                    return;
                }
                OnClickSave();
                return;
            }
            var rows = flag_list.FindAll(@"tr:checked");
            // Exactly two checked rows are required.
            if (rows.Count != 2)
            {
                Alert("请选择要交换的两行");
                return;
            }
            foreach (var r in rows)
            {
                if (1 == r.GetData("is_builtin", 0) || r.Field("is_disabled").BoolValue)
                {
                    Alert("不允许调整内置标记或已停用标记的位置");
                    return;
                }
            }
            var first = rows[0];
            var second = rows[1];
            // Priorities are exchanged before the rows are swapped on screen: first 3 and second 5
            // become first 5 and second 3; both rows are marked for the next save.
            var temp = second.GetData("priority", 0);
            second.SetAttr("changed", true).SetData("priority", first.GetData("priority", 0));
            first.SetAttr("changed", true).SetData("priority", temp);
            first.Swap(second);
            flag_list.Update(true);
        }
        
        /// <summary>
        /// 上移
        /// </summary>
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var flag_list = Q("#flag_list");
            if (flag_list.AttrExists("changed"))
            {
                if (!Confirm("需要先保存才能移动颜色标记,是否立即保存？"))
                {
                    return;
                }
                OnClickSave();
                return;
            }
            var checkedElement = Q("#flag_list> tr:checked");
            if(checkedElement == null)
            {
                Alert("请选择行！");
                return;
            }
            var previous = checkedElement.Prev();
            // There is no move when the row has no previous row or the previous row is at index 0.
            if (previous == null || previous.Index < 1)
            {
                return;
            }

            if (1 == checkedElement.GetData("is_builtin", 0) || checkedElement.Field("is_disabled").BoolValue)
            {
                Alert("不允许调整内置标记或已停用标记的位置");
                return;
            }

            if (1 == previous.GetData("is_builtin", 0) || previous.Field("is_disabled").BoolValue)
            {
                Alert("不允许调整内置标记或已停用标记的位置");
                return;
            }

            // Same exchange as swap: priority data trades places, then the elements swap so the
            // display order matches.
            var temp_prio = previous.GetData("priority", 0);
            previous.SetAttr("changed", true).SetData("priority", checkedElement.GetData("priority", 0));
            checkedElement.SetAttr("changed", true).SetData("priority", (temp_prio));
            checkedElement.Swap(previous);
            flag_list.Update(true);
        }

        /// <summary>
        /// 下移
        /// </summary>
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var flag_list = Q("#flag_list");
            if (flag_list.AttrExists("changed"))
            {
                if (!Confirm("需要先保存才能移动颜色标记,是否立即保存？"))
                {
                    return;
                }
                OnClickSave();
                return;
            }
            var checkedElement = Q("#flag_list> tr:checked");
            if(checkedElement == null)
            {
                Alert("请选择行！");
                return;
            }
            if (1 == checkedElement.GetData("is_builtin", 0) || checkedElement.Field("is_disabled").BoolValue)
            {
                Alert("不允许调整内置标记或已停用标记的位置");
                return;
            }
            var next = checkedElement.Next();
            // The bottom row cannot move down; nothing is shown.
            if (next == null)
            {
                return;
            }
            // A built-in or disabled next row blocks the move, as in move-up.
            if (1 == next.GetData("is_builtin", 0) || next.Field("is_disabled").BoolValue)
            {
                Alert("不允许调整内置标记或已停用标记的位置");
                return;
            }
            // Priority data and position are exchanged with the next row, and both rows are marked
            // changed.
            var temp_prio = next.GetData("priority", 0);
            next.SetAttr("changed", true).SetData("priority", checkedElement.GetData("priority", 0));
            checkedElement.SetAttr("changed", true).SetData("priority", (temp_prio));
            checkedElement.Swap(next);
            flag_list.Update(true);
        }

    }
    #endregion

    [Window(View = "setting/pick_group_flag.html", Title = "分组标记",
        Width = 400, Height = 300, Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX)]
    class StockoutQueuePickGroupFlagWindow : BaseWindow<bool>
    {
        public StockoutQueuePickGroupFlagWindow()
            : base()
        { }

        protected override void OnLoad()
        {
            // Each entry's attr_name fills the edit inside the element whose attr_key attribute
            // matches.
            var list = DB.Call("setting.CustomAttr.getByType", (int)CustomAttrType.PICK_GROUP) as List<object>;
            foreach (IDictionary<string, object> v in list)
            {
                int attr_key = (int)v["attr_key"];
                Q($"[attr_key={attr_key}] edit").SetValue(v["attr_name"]);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // This local list named args hides the window's args inside this method.
            List<object> args = new List<object>();
            var edits = FindAll("[attr_key]");
            foreach (var node in edits)
            {
                var value = node.Q("edit").StringValue;
                // Every attr_key element is sent, including ones with empty text, as a key and
                // value pair.
                args.Add(new KeyValueItem<int, string>(node.AttrInt("attr_key"), value));
            }
            DB.Call("setting.CustomAttr.update", (int)CustomAttrType.PICK_GROUP, args);
            EndDialog(1);
        }
    }
}
