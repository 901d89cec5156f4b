/*
 * A strategy policy manager lists rule sets, filters the rule list by the selected set, and opens
 * modal edit windows. These windows add or copy rules, edit rules, or change rule sets, and the
 * affected list is re-queried after each one returns. setId is the shared state linking the set
 * list to rule queries, to new rules and to re-selection after set edits. Priority changes are
 * made locally by swapping the priority values of adjacent rows and marking them changed; only the
 * save button sends them. A bottom tab area shows the log of the selected rule.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Linq;

namespace LorreZo.Control
{
    [Window(Title = "递交策略", View = "setting/strategy/strategy_policy.html",
        Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_THICKFRAME,
        Width = 1024, Height = 768)]
    class StrategyPolicyMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// The selected rule set id; it starts at 1 and is sent as set_id with every rule query.
        /// </summary>
        int setId = 1;

        protected override void OnLoad()
        {
            Q("#rule_set").DbBind("setting.strategy.StrategyPolicy.getRuleSetList");
            // Checks the set row matching setId so the selection shows before the first query.
            refreshSetChecked();
            this.BindAttach(new Dictionary<string, string>
            {
                { "#log_list", "setting.strategy.StrategyPolicy.getLog" },
            });
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Query params come from filter inputs marked qp; set_id is added last so it always
            // applies.
            Dictionary<string, object> queryParam = Q(".flat_bar").ToQueryParam("[qp]");
            queryParam["set_id"] = setId;
            Q("#rule_list").DbBind("setting.strategy.StrategyPolicy.queryRuleList", queryParam);
        }

        [ClickTR("#rule_set")]
        void OnClickShop()
        {
            var row = Q("#rule_set >tr:checked:not(.header)");
            if (row == null)
            {
                return;
            }
            // Clicking the set that is already selected skips the query.
            if (setId == row.RecId())
            {
                return;
            }
            setId = row.RecId();
            OnClickSearch();
        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            var setTree = Q("#rule_set");
            var setCount = setTree.ChildrenCount - 2;//包含表头和默认策略
            if (setCount <= 0)
            {
                Alert("请先新建策略集");
                return;
            }
            // A new rule is requested with ruleId 0 in the current set.
            var curSetId = setId;
            StrategyPolicyEditParam args = new StrategyPolicyEditParam
            {
                ruleId = 0,
                setId = curSetId
            };
            this.DoModal<StrategyPolicyEditWindow, StrategyPolicyEditParam>(null, args);
            // The rule list is refreshed after the modal closes, whatever its result.
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_copy")]
        void OnClickCopy()
        {
            var setTree = Q("#rule_set");
            // Unlike add, only one row is subtracted here, so a single set row besides the header
            // is enough to allow copying.
            var setCount = setTree.ChildrenCount - 1;//包含表头
            if (setCount == 0)
            {
                Alert("请先新建策略集");
                return;
            }
            var row = Q("#rule_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择规则无效，请重新选择!");
                return;
            }
            // Passes the selected rule's id with copy set, targeting the current set.
            var curSetId = setId;
            StrategyPolicyEditParam args = new StrategyPolicyEditParam
            {
                ruleId = row.RecId(),
                setId = curSetId,
                copy = true
            };
            this.DoModal<StrategyPolicyEditWindow, StrategyPolicyEditParam>(null, args);
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_rule_set")]
        void OnEditRuleSet()
        {
            this.DoModal<StrategyPolicyRuleSetWindow, object>(null, null);
            Q("#rule_set").DbRefresh();
            // Re-checks setId after the set list reloads; if that set no longer has a row, nothing
            // is checked and setId is kept.
            refreshSetChecked();
        }

        void refreshSetChecked()
        {
            var el = Q("#rule_set > tr:not([hidden])[rec_id=" + setId + "]");
            if (el != null)
            {
                el.SetState(ElementState.STATE_CHECKED, 0, true)
                    .ScrollToView();
            }
        }


        [Command("#mnu_disabled")]
        void OnMunDisabled()
        {
            var row = Q("#rule_list > tr:checked");
            if (row == null)
            {
                Alert("选择规则无效，请重新选择!");
                return;
            }
            // The disabled state is read here from the displayed text of the is_disabled field.
            string disabled = row.Field("is_disabled").StringValue;
            if (disabled == "是")
            {
                Alert("策略已经停用");
                return;
            }
            if (!Confirm("确定要停用'" + row.Field("name").StringValue + "'策略吗?"))
            {
                return;
            }

            // Disabling goes straight to the database, and the list is reloaded afterwards.
            DB.Call("setting.strategy.StrategyPolicy.disableRule", row.RecId());
            Alert("操作成功");
            Q("#rule_list").DbRefresh();

        }


        [DblClickTR("#rule_list>tr")]
        [Click("#btn_modify")]
        void OnModifyRule()
        {
            var row = Q("#rule_list > tr:checked:not([hidden])");
            if (row == null)
            {
                Alert("选择规则无效，请重新选择!");
                return;
            }
            StrategyPolicyEditParam args = new StrategyPolicyEditParam
            {
                ruleId = row.RecId()
            };
            this.DoModal<StrategyPolicyEditWindow, StrategyPolicyEditParam>(null, args);
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var current = Q("#rule_list> tr:checked");
            if (current == null)
            {
                Alert("请选择行！");
                return;
            }
            // Here is_disabled is read from row data as 0 or 1, not from the displayed text.
            int disabled = current.GetData("is_disabled", 0);
            if (disabled == 1)
            {
                Alert("已停用的策略不可移动！");
                return;
            }
            var preSibling = current.Prev();
            // An index below 1 means the previous row is the header, so the first rule can't move
            // up.
            if (preSibling == null || preSibling.Index < 1)
                return;//自己不能处理自己
            int disabledPrv = preSibling.GetData("is_disabled", 0);
            if (disabledPrv == 1)
            {
                Alert("已停用的策略不可移动！");
                return;
            }
            // Only priority values swap: with current at 5 and previous at 3, current gets 3 and
            // previous gets 5, then the rows swap places. Both are marked changed for the later
            // save.
            int tempPriority = preSibling.GetData("priority", 0);
            preSibling.SetAttr("changed").SetData("priority", current.GetData("priority", 0));
            current.SetAttr("changed").SetData("priority", tempPriority);
            current.Swap(preSibling);
            Q("#rule_list").Update();
        }

        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var current = Q("#rule_list> tr:checked");
            if (current == null)
            {
                Alert("请选择行！");
                return;
            }
            int disabled = current.GetData("is_disabled", 0);
            if (disabled == 1)
            {
                Alert("已停用的策略不可移动！");
                return;
            }
            var nextSibling = current.Next();
            // No next row means the current rule is already last.
            if (nextSibling == null)
                return;//自己不能处理自己
            int disabledNext = nextSibling.GetData("is_disabled", 0);
            if(disabledNext==1)
            {
                Alert("已停用的策略不可移动！");
                return;
            }
            int tempPriority = nextSibling.GetData("priority", 0);
            nextSibling.SetAttr("changed").SetData("priority", current.GetData("priority", 0));
            current.SetAttr("changed").SetData("priority", tempPriority);
            current.Swap(nextSibling);
            Q("#rule_list").Update();
        }

        [Click("#btn_save_priority")]
        void OnClickSave()
        {
            int curSetId = 0;
            List<object> detailParams = new List<object>();
            // Only rows marked changed by moves are collected, as (rec_id, priority) pairs; the
            // set id sent is the one on the last changed row visited.
            Q("#rule_list").ForEach(element =>
            {
                int rec_id = element.RecId();
                int priority = element.GetData("priority", 0);
                curSetId = element.GetData("set_id", 0);
                detailParams.Add(new Tuple<int, int>(rec_id, priority));

            }, "tr[changed]");
            // With no moves, nothing is sent and no message is shown.
            if (detailParams.Count == 0)
            {
                return;
            }
            DB.Call("setting.strategy.StrategyPolicy.updatePriority", detailParams, curSetId);
            Alert("保存成功");
            // Reloads the list from the database after saving.
            Q("#rule_list").DbRefresh();
        }

        /// <summary>
        /// 选中行响应
        /// </summary>
        /// <param name="tr">不是null则表示是事件触发，为null则表示非事件调用</param>
        [ClickTR("#rule_list > tr:not(.header)")]
        void OnClickRuleList(Element tr)
        {
            if (tr == null)
            {
                tr = Q("#rule_list > tr:checked:not([hidden])");
            }
            if (tr == null)
            {
                return;
            }
            // Binds the bottom tabs with the rule id, which OnBindTab receives as ruleId.
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Passing null makes the handler use the rule that is currently checked.
            OnClickRuleList(null);
        }

        private void OnBindTab(string name, Element el, int ruleId)
        {
            OnBindTabImpl(name, el, ruleId);
        }

        private void OnBindTabImpl(string name, Element el, int ruleId)
        {
            // Only the log tab is bound; any other tab name does nothing.
            switch (name)
            {
                case "log_list":
                    el.Q("#log_list").DbBind("setting.strategy.StrategyPolicy.getLog", ruleId);
                    break;
                default:
                    break;
            }
        }

    }

    /// <summary>
    /// Arguments for the rule edit window. Add passes ruleId 0 with the current set, copy passes
    /// the selected rule with copy set, and modify passes only ruleId, leaving setId at 0.
    /// </summary>
    internal class StrategyPolicyEditParam
    {
        public int ruleId;
        public int setId;
        public bool copy;
    }
}
