/*
 * Lists allocation rules with a search bar and shows the change log of the selected rule. New and
 * modify open the edit dialog with 0 or with the selected rule id. After an OK result, and after a
 * delete, the list is queried again and the log list is cleared, because its rule may no longer be
 * selected or exist.
 */
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    using Model;
    [Window(Title = "分配策略", View = "setting/allocation_rule.html",
    Style = Style.WS_POPUP | Style.WS_CAPTION, Width = 900, Height = 680)]
    public class AllocationRuleWindow : BaseWindow<object>
    {
        public AllocationRuleWindow()
        {
        }

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
            {
                {
                    "#rule_log_list",
                    "setting.AllocationRuleQuery.getLog"
                }
            });
            // The list is filled once on open, using the current search bar values.
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // Only inputs inside .flat_bar that carry a qp attribute become query parameters.
            var parms = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#allocation_rule_list").DbBind("setting.AllocationRuleQuery.allocationRuleQuery", parms);
        }

        [Click("#btn_new")]
        void OnClick()
        {
            if (DoModal<AllocationRuleEditWindow, int>(null, 0) == IDOK)
            {
                Q("#allocation_rule_list").DbRefresh();
                Q("#rule_log_list").ListViewClear();
            }
        }

        [ClickTR("#allocation_rule_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            // The log follows the checked row on a row click and when the bottom tabs expand. With
            // no checked row, the log is left as it is.
            Element select = Q("#allocation_rule_list > tr:checked");
            if (select == null)
            {
                return;
            }
            Q("#rule_log_list").DbBind("setting.AllocationRuleQuery.getLog", select.RecId());
        }

        [Click("#btn_delete")]
        void OnDelete()
        {
            var el = Q("#allocation_rule_list");
            // Deletion covers every selected row id and asks for confirmation first. Nothing is
            // sent when the selection is empty.
            List<int> recs = el.SelectedRowsId(false);
            if (recs.Count == 0)
            {
                Alert("请先选择要删除的赠品规则");
                return;
            }
            if (!Confirm("确定删除所选赠品规则吗？"))
                return;

            DB.Exec("setting.AllocationRuleQuery.delete", recs);
            el.DbRefresh();
            Q("#rule_log_list").ListViewClear();
        }

        [Click("#btn_chg")]
        [DblClickTR("#allocation_rule_list > tr")]
        void OnModify()
        {
            Element select = Q("#allocation_rule_list > tr:checked");
            if (select == null)
            {
                Alert("请先选择要编辑的规则");
                return;
            }
            int ruleId = select.RecId();
            // The edit dialog reloads this rule by its id. Its rule number field is read-only
            // there.
            if (DoModal<AllocationRuleEditWindow, int>(null, ruleId) == IDOK)
            {
                Q("#allocation_rule_list").DbRefresh();
                Q("#rule_log_list").ListViewClear();
            }
        }
    }


}
