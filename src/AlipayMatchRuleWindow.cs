/*
 * Manages a tree of payment items and a paged list of match rules, with a log list for the
 * selected rule. Loading attaches the log list and runs a search that binds rules by rule number
 * and checked item. Items are edited in place: the add and change handlers mark an option with
 * "edit" and focus its first child, and the key and lost-focus handlers then commit, revert or
 * discard it. A commit becomes an update or an insert depending on whether the option already has
 * a value. Rules are created and changed in a modal MatchRuleEditWindow, and the list refreshes
 * when it returns 1.
 */
using System;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Htmlayout.WindowAttribute( View="finance/payment/match_rule.html", Title="数据透视匹配规则", Style=Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX, Width=900,Height=600 )]
    class AlipayMatchRuleWindow: BaseWindow<object>
    {
        /// <summary>
        /// Trimmed text of the option before an in-place edit began. The add and change handlers
        /// reset it to empty, and only a change of an existing item sets it, so an empty value
        /// tells the key and lost-focus handlers that the edit is a brand-new option.
        /// </summary>
        string editContent = string.Empty;

        public AlipayMatchRuleWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#log_list").Xcall("attach", "finance.AlipayMatchRule.getRuleLogs");

            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        [Htmlayout.SelectChanged("#payment_item")]
        void OnClickSearch()
        {
            // The rule number comes from the query parameter rule_no.
            string ruleNo = this.QP("rule_no").StringValue;
            Element o = Q("#payment_item option:checked");
            // The item filter is 0 when no option is checked or the checked option has no value
            // attribute.
            int itemValue = 0;
            if (o != null)
            {
                itemValue = o.AttrInt("value", 0);
            }
            Q("#rule_list").DbPageBind("finance.AlipayMatchRule.queryRule", ruleNo,itemValue);
        }

        [Htmlayout.Click("#btn_add_item")]
        void OnClickAddItem()
        {
            editContent = string.Empty;

            Element item = Q("#payment_item option:checked");
            if(item != null)
            {
                // A checked option whose parent carries a positive value is already a child item,
                // so a new option can't be nested under it.
                int catValue = item.Parent.AttrInt("value",0);
                if(catValue > 0)
                {
                    this.Alert("只能在项目下创建子项目！");
                    return;
                }
            }else
            {
                // With nothing checked, the new option goes under the root, so the insert later
                // reads the root's value (0 when absent) as its category.
                item = Q("#item_root");
            }
            // The new option has no value attribute, so OnLostEditFocus sees 0 and inserts rather
            // than updates. Focus goes to the first child for typing.
            new Element("option").SetAttr("edit", string.Empty).SetState(ElementState.STATE_EXPANDED).AppendTo( item, true ).Child(0).SetState(ElementState.STATE_FOCUS);
        }

        [Htmlayout.Click("#btn_chg_item")]
        [Htmlayout.Event( Code=1u, Cmd=0x10005u, Target="#payment_item option" )]
        void OnClickChgItem()
        {
            editContent = string.Empty;

            Element item = Q("#payment_item option:checked");
            if(item == null)
            {
                this.Alert("请选择要编辑的项目！");
                return;
            }

            // The root option can't be renamed and is left alone without a message.
            if (item.Test("#item_root")) return;

            if(item.GetData("is_builtin", 0) == 1)
            {
                this.Alert("内置项目不可修改");
                return;
            }

            // Text is selected and then saved as editContent, so a cancel or an empty entry can
            // restore it.
            Element input = item.SetAttr("edit", string.Empty).SetState(ElementState.STATE_EXPANDED).Child(0).SetState(ElementState.STATE_FOCUS);
            input.Xcall("selectAll", true);
            editContent = input.StringValue.Trim();
        }

        [Htmlayout.KeyDown( "#payment_item option[edit]" )]
        bool OnKeyDown( Element e,  KeyArguments evt  )
        {
            // Key 13 commits through the same path as losing focus. Returning true marks the key
            // as handled.
            if( evt.KeyCode == 13 )
            {
                OnLostEditFocus(e);
                return true;
            }else if(evt.KeyCode == 27)
            {
                // Key 27 reverts an existing item to its saved text. For a new option (editContent
                // empty), it destroys the option instead.
                if( !string.IsNullOrEmpty(editContent) )
                {
                    e.RemoveAttr("edit");
                    e.Child(0).SetValue(editContent);
                }else{
                    e.Destroy(true,true);
                }
                return true;
            }

            return false;

        }


        [Htmlayout.LostFocus( "#payment_item option[edit]" )]
        void OnLostEditFocus(Element el)
        {
            string itemName = el.Child(0).Text.Trim();

            // "全部" is reserved, so the editor reopens on the same option.
            if( itemName == "全部" )
            {
                this.Alert("同名项目已经存在！");
                el.SetAttr("edit", string.Empty).SetState(ElementState.STATE_EXPANDED).Child(0).SetState(ElementState.STATE_FOCUS);
                return;
            }

            int itemValue = el.AttrInt("value",0);
            //新创建
            if( itemName == string.Empty && itemValue == 0 )
            {
                el.Destroy(true,true);
                return;
            }else if(itemName == string.Empty)
            {
                this.Alert("内容不能为空,请重新输入！");
                if( editContent != string.Empty )
                {
                    el.Child(0).SetValue(editContent);
                }
                el.Child(0).SetState(ElementState.STATE_EXPANDED).SetState(ElementState.STATE_FOCUS);
                return;
            }

            // Edit mode ends before the database call, and the catch below turns it back on so the
            // user can correct the name.
            el.RemoveAttr("edit");

            try
            {
                if( itemValue != 0 )
                {
                    DB.Call( "finance.AlipayMatchRule.updateItem", itemValue, itemName );
                }else{
                    int catValue = el.Parent.AttrInt("value",0);
                    // The category is the parent's value, 0 under the root. The returned id is
                    // stored as the option's value so later edits update rather than insert again.
                    object newId = DB.Call("finance.AlipayMatchRule.insertItem", catValue, itemName);

                    el.SetAttr( "value", newId );
                }

            }catch(DbException ex)
            {
                ShowException(ex);
                el.SetAttr("edit", string.Empty).Child(0).SetState(ElementState.STATE_EXPANDED).SetState(ElementState.STATE_FOCUS);
            }
        }

        [Htmlayout.Click("#btn_del_item")]
        void OnClickDelItem()
        {
            Element item = Q("#payment_item option:checked");
            if(item == null)
            {
                this.Alert("请选择要删除的项目！");
                return;
            }

            if(!this.Confirm("确定删除项目 " + item.Child(0).Text + " 吗？"))
                return;

            string itemName = item.Child(0).Text.Trim();

            if( itemName == "全部")
            {
                this.Alert("'全部' 项目不允许删除");
                return;
            }

            if(item.GetData("is_builtin", 0) == 1)
            {
                this.Alert("内置项目不可修改");
                return;
            }

            int itemValue = item.AttrInt("value", 0);
            // The server row is deleted before the option is removed from the tree.
            DB.Call( "finance.AlipayMatchRule.deleteItem", itemValue);
            item.Destroy(true,true);
        }

        [Htmlayout.Click("#btn_add_rule")]
        void OnClickAddRule()
        {
            // Record id 0 opens the editor for a new rule. A result of 1 means the rule was saved
            // and the list is refreshed.
            int ok = this.DoModal<MatchRuleEditWindow, int>(null, 0);
            if(ok == 1)
                Q("#rule_list").DbRefresh();
        }


        [Htmlayout.Click("#btn_chg_rule")]
        [Htmlayout.DblClickTR("#rule_list")]
        void OnClickChgRule()
        {
            Element tr = Q("#rule_list > tr:checked");
            if(tr == null) {
                this.Alert("请选择需修改的规则");
                return;
            }

            // The checked row's record id tells the editor which rule to load.
            int ok = this.DoModal<MatchRuleEditWindow, int>(null, tr.RecId());
            if(ok == 1)
                Q("#rule_list").DbRefresh();
        }


        [Htmlayout.Click("#btn_del_rule")]
        void OnClickDelRule()
        {
            Element tr = Q("#rule_list > tr:checked");
            if(tr == null) {
                this.Alert("请选择需删除的规则");
                return;
            }
            if(!this.Confirm("确定删除规则吗?"))
                return;

            DB.Call("finance.AlipayMatchRule.deleteRule", tr.RecId());
            Q("#rule_list").DbRefresh();
        }


        [Htmlayout.ClickTR("#rule_list")]
        void OnSelectRule()
        {
            Element tr = Q("#rule_list > tr:checked");
            // Clicks can arrive with no checked row or a stale one; both are ignored.
            if(tr == null || !tr.IsValid())
                return;

            // The log list is rebound to the selected rule's record id.
            Q("#log_list").DbBind("finance.AlipayMatchRule.getRuleLogs", tr.RecId());
        }

    }
}
