/*
 * Edits a goods-class tree held as nested option elements under #class_root. Each option's first
 * child holds its caption text, and that is why child indexes and counts are offset by one
 * throughout. New and renamed nodes are marked with an edit attribute. While an option carries
 * that attribute, the Enter, Escape and lost-focus handlers act on it, and committing the edit
 * writes to the database. Group nodes (is_leaf 0) may contain further nodes; class nodes (is_leaf
 * 1) may not. Delete, reorder, expand and collapse work on the checked option, and reordering
 * swaps stored priorities before it moves any elements.
 */
using System;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_class/goods_class.html",
        Title = "货品分类",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 900, Height = 600)]
    class GoodsClassWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the caption text from before an edit began. It is empty for a newly created node,
        /// and that is how Escape and a failed save tell a new node from a rename.
        /// </summary>
        private string editContent = string.Empty;

        protected override void OnLoad()
        {
          
        }

        [Click("#btn_new_group")]
        private void OnNewGroup()
        {
            editContent = string.Empty;

            Element selOption = Q("#goods_class option:checked");

            if (selOption != null)
            {
                // Only a group (is_leaf 0) can contain a new group. With nothing checked, the node
                // goes under the root instead.
                if (selOption.GetData("is_leaf", 0) != 0)
                {
                    Alert("不能在分类节点下创建分组！");
                    return;
                }

            }
            else
                selOption = Q("#class_root");


            
            // The new option gets the edit attribute, is checked and expanded, and its caption
            // child gets focus. Typing then goes into the caption, and the [edit] key and
            // lost-focus handlers take over.
            new Element("option", null).SetAttr("edit", string.Empty).SetData("is_leaf", "0").AppendTo(selOption)
                 .SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0).Child(0)
                .SetState(ElementState.STATE_FOCUS, 0);
        }

        [Click("#btn_new_class")]
        private void OnNewClass()
        {
            editContent = string.Empty;
            Element selOption = Q("#goods_class option:checked");

            if (selOption != null)
            {
                if (selOption.GetData("is_leaf", 0) != 0)
                {
                    Alert("只能在分组节点下创建分类！");
                    return;
                }
               

            }
            else
                selOption = Q("#class_root");


            new Element("option", null).SetAttr("edit", string.Empty).SetData("is_leaf", "1").AppendTo(selOption)
                              .SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0).Child(0)
            .SetState(ElementState.STATE_FOCUS, 0);
            // This second reset matches the one at the top of the method. editContent stays empty,
            // so the node counts as new.
            editContent = string.Empty;
        }

        [Click("#btn_modify")]
        [Event(Code = 1, Cmd = 0x10005, Target = "#goods_class option")]
        private void OnModify()
        {
            editContent = string.Empty;
            Element selOption = Q("#goods_class option:checked");

            if (selOption == null)
            {
                Alert("请选择要修改的分组或分类！");
                return;
            }


            // The root cannot be renamed, so a checked root does nothing.
            if (selOption.Test("#class_root"))
                return;

            // This puts the existing option back into edit mode the same way a new node starts.
            Element selText = selOption.SetAttr("edit", string.Empty).SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0).Child(0)
            .SetState(ElementState.STATE_FOCUS, 0);

            selText.Xcall("selectAll", true);

            // Saves the current name so that Escape or a failed save can restore it. A non-empty
            // value here marks the edit as a rename.
            editContent = selText.StringValue.Trim();
        }

        [KeyDown("#goods_class option:not([edit])")]
        private bool OnKeyDown2(Element e, KeyArguments evt)
        {
            // Key events bubble, so this ignores keys whose target is a child element rather than
            // the option itself.
            if (!e.Equals(evt.Target))
                return false;


            if (evt.KeyCode == (uint)KeyArguments.KEY.F2)
            {

                OnModify();
            }

            return false;

        }
               

        [KeyDown("#goods_class option[edit]")]
        private bool OnKeyDown(Element e, KeyArguments evt)
        {
            // Enter commits the edit directly. Returning true marks the key as handled.
            if (evt.KeyCode == (uint)KeyArguments.KEY.ENTER)
            {    
                OnLostEditFocus(e);

                return true;
            }
            else if (evt.KeyCode == (uint)KeyArguments.KEY.ESCAPE)
            {
                // Escape on a rename restores the old caption and leaves edit mode. Escape on a
                // new node (editContent empty) removes it entirely.
                if (!String.IsNullOrEmpty(editContent))
                {
                    
                    e.RemoveAttr("edit");
                    e.Child(0).SetValue(editContent);
                }
                else
                {
                    //删除该元素
                    e.Destroy(true, true);
                }
                return true;
            }

            return false;
        }

        [LostFocus("#goods_class option[edit]")]
        private void OnLostEditFocus(Element el)
        {
            string name = el.Child(0).Text.Trim();

            // A name equal to this fixed label is refused as a duplicate. The node stays in edit
            // mode with focus back on its caption.
            if (name == "全部")
            {
                Alert("存在同名节点！");
                el.SetAttr("edit", string.Empty).SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0).Child(0)
            .SetState(ElementState.STATE_FOCUS, 0);
                return;

            }
            
            // The value attribute carries the stored class id. It reads 0 for a node not yet
            // saved.
            int classId = el.AttrInt("value", 0);  //若为0则为新建分类，若非0则为修改分类

            // A parent without a value attribute yields 0 as the parent id for an insert.
            int parentId = el.Parent.AttrInt("value", 0);

            int isLeaf=el.GetData("is_leaf", 0);

            // A new node left with an empty name is simply discarded, and nothing is written.
            if (String.IsNullOrEmpty(name) && classId==0)
            {
                el.Destroy(true, true);
                return;
            }

            // An existing node cannot be cleared, so its old name is put back and editing resumes.
            if (String.IsNullOrEmpty(name))
            {
                Alert("内容不能为空,请重新输入！");
                el.Child(0).SetValue(editContent);
                el.SetState(ElementState.STATE_CHECKED|ElementState.STATE_EXPANDED, 0).Child(0)
            .SetState(ElementState.STATE_FOCUS, 0);
                return;
            }

            //修改
            el.RemoveAttr("edit");
            // The edit attribute was removed just above, so the [edit]-bound key and lost-focus
            // handlers stop matching this option. An Enter followed by a focus loss therefore
            // commits only once.
            try
            {
                if (classId != 0)
                {
                    DB.Exec("goods.GoodsClass.update", name, classId);
                }
                else
                {
                    // An insert returns the new id. Storing it in value means later edits on this
                    // node take the update path.
                    object newClassId = DB.Call("goods.GoodsClass.insert", new
                    {
                        name=name,
                        is_leaf = isLeaf,
                        parent_id = parentId
                    });

                    el.SetAttr("value", newClassId);
                }
            }
            catch (DbException e)
            {
                ShowException(e, "存在同名节点！");

                // If the node or its parent is already gone from the database, the whole tree is
                // reloaded. Any other failure puts the node back into edit mode, restoring the old
                // name when this was a rename.
                if (e.SubCode == "goodsClass.update.node-already-deleted"||e.SubCode== "goodsClass.insert.father-node-already-deleted")
                {
                    Q("#goods_class").DbRefresh();
                }
                else
                {
                    if (!String.IsNullOrEmpty(editContent))
                    {
                        el.Child(0).SetValue(editContent);
                    }
                    el.SetAttr("edit", string.Empty).SetState(ElementState.STATE_CHECKED | ElementState.STATE_EXPANDED, 0).Child(0)
                    .SetState(ElementState.STATE_FOCUS, 0);
                }

                return;
            }
            
                                   
        }

        [Click("#btn_del")]
        [Command("#mnu_delete")]
        private void OnDel()
        {
            Element selOption = Q("#goods_class option:checked");

            if (selOption == null)
            {
                Alert("请选择要删除的分类！");
                return;
            }

            // Confirmation is asked before the child check, so a node with children shows the
            // confirm and then the refusal.
            if (!Confirm("确定删除？"))
                return;

            int childCount = selOption.ChildrenCount;
            
            // Child 0 is the caption, so a count above 1 means the node holds sub-nodes. For
            // example, a caption plus one child gives 2, which is refused.
            if (childCount > 1)
            {
                Alert("含有子节点，不能删除！");
                return;
            }

            int classId=selOption.AttrInt("value",0);

            try
            {
                DB.Exec("goods.GoodsClass.delete", classId);
                selOption.Destroy(true, true);
            }
            catch (DbException e)
            {
                ShowException(e, "使用中，不能删除！");
                // After a failed delete the tree is reloaded, so it matches the database again.
                Q("#goods_class").DbRefresh();
            }

        }

        [Click("#btn_expand")]
        private void OnClickExpand()
        {
            ForEach(element =>
            {
                // Every collapsed option in the tree is expanded, including the root.
                if (element.GetState(ElementState.STATE_COLLAPSED))
                {
                    element.SetState(ElementState.STATE_EXPANDED, 0);
                }
            },
            "#goods_class option");
        }

        [Click("#btn_close")]
        private void OnClickClose()
        {
            // The root is excluded, so collapsing still leaves the top level visible.
            ForEach(element =>
            {
                if (element.GetState(ElementState.STATE_EXPANDED))
                {
                    element.SetState(ElementState.STATE_COLLAPSED, 0);
                }
            },
            "#goods_class option:not(#class_root)");            
        }

        [Click("#btn_export")]
        private void onClickExport()
        {
            ExportBySQL("goods.GoodsClass.export",false);
        }

        /// <summary>
        /// 上移排序
        /// </summary>
        [Click("#btn_move_up")]
        private void OnMoveUp()
        {
            Element selOption = Q("#goods_class option:checked");

            if (selOption == null)
            {
                Alert("请选择要移动的分组或分类！");
                return;
            }

            Element parent = selOption.Parent;
            int index = selOption.Index;
            // Index 0 is the parent's caption element, so index 1 is already the first node and
            // cannot move up.
            if (index <= 1)
                return;
            int index2 = index - 1;

            exchange(parent, selOption, index2);
        }

        /// <summary>
        /// 下移排序
        /// </summary>
        [Click("#btn_move_down")]
        private void OnMoveDown()
        {
            Element selOption = Q("#goods_class option:checked");

            if (selOption == null)
            {
                Alert("请选择要移动的分组或分类！");
                return;
            }

            Element parent = selOption.Parent;
            int index = selOption.Index;
            // This skips the last node. For example, a caption plus three options gives a count of
            // 4, and the option at index 3 has 4 <= 4, so it stays.
            if (parent.ChildrenCount <= index + 1)
                return;
            int index2 = index + 1;


            exchange(parent, selOption, index2);
        }

        private void exchange(Element parent, Element opt, int index2)
        { 
            
            // The target is the neighbouring sibling at index2, one above or one below opt.
            Element optNext = parent.Child(index2);

            if (optNext == null)
            {
                Alert("交换目标不正常，请更新页面后重试");
                return;
            }

            int classId1 = opt.AttrInt("value", 0);
            int classId2 = optNext.AttrInt("value", 0);
            int pri1 = opt.GetData("priority", 0);
            int pri2 = optNext.GetData("priority", 0);
            
            // The database swap runs first. If it throws, the elements are never moved and the
            // tree keeps matching the stored order.
            DB.Call("goods.GoodsClass.exchange", classId1, classId2, pri1, pri2);

            // exchange the option elements
            int index1 = opt.Index;
            // Moving up (index1 3, index2 2) inserts opt at 2 and pushes the neighbour down.
            // Moving down (index1 2, index2 3) inserts the neighbour at 2, ahead of opt.
            if (index1 > index2)
            {
                // opt1 will be located after opt2
                parent.Insert(opt, index2);
            }
            else
            {
                // opt1 will be located before opt2
                parent.Insert(optNext, index1);
            }

            // Each node takes the other's priority, and a zero priority falls back to that node's
            // class id. For example, pri1 0 with classId1 7 and pri2 5 gives opt 5 and optNext 7.
            opt.SetData("priority", pri2 == 0 ? classId2 : pri2);
            optNext.SetData("priority", pri1 == 0 ? classId1 : pri1);
        }
    }
}
