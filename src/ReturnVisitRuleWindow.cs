/*
 * Shows return visit rules in a paged table filtered by the query fields in the toolbar. A rule is
 * added or edited through ReturnVisitRuleEditWindow, opened modally with a record id, and the
 * checked rule can be deleted. A switch turns the open_return_visit_rule setting on or off. An add
 * reloads the whole list, while an edit rebinds only the selected rows.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 回访策略
    /// </summary>
    [Htmlayout.Window(View = "setting/strategy/return_visit_rule.html",
                      Title = "回访策略",
                      Style = Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
                      Width = 1024, Height = 768)]
    class ReturnVisitRuleWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The search runs once here so the list is filled before any click. Visit types are
            // bound from operation reasons of class 7.
            this.OnClickSearch();
            this.Q("#visit_type").Xcall("bind_select", "setting.OperationReason.queryByClass", 7);//回访类型关联数据源
            this.Q("#enable_return_visit_rule").SetValue(DB.Cfg.Get("open_return_visit_rule", 0), true);
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#rule_list").DbPageBind("setting.strategy.ReturnVisitRule.query", param);
        }

        [Htmlayout.Click("#btn_add")]
        void OnClickAdd()
        {
            // Record id 0 opens the editor for a new rule, and result 1 means it was saved.
            int res = this.DoModal<ReturnVisitRuleEditWindow, int>(null, 0);
            if (res == 1)
            {
                this.Q("#rule_list").DbRefresh();
            }
        }

        [Htmlayout.Click("#btn_mdy"), DblClickTR("#rule_list > tr")]
        void OnModify()
        {
            var tr = this.Q("#rule_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请先选择要编辑的回访策略", false, Global.Title);
                return;
            }

            int recId = tr.RecId();
            int res = this.DoModal<ReturnVisitRuleEditWindow, int>(null, recId);
            if (res == 1)
            {
                var selIds = this.Q("#rule_list").SelectedRowsId();
                // Rebinds only the selected rows by rec_id through getCurrent, so the paged query
                // is not run again.
                this.RebindSelected("#rule_list", "setting.strategy.ReturnVisitRule.getCurrent", "rec_id", selIds, "setting.strategy.ReturnVisitRule.query", true);
            }
        }

        [Htmlayout.Click("#btn_del")]
        void OnDelete()
        {
            var tr = this.Q("#rule_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请先选择要删除的回访策略", false, Global.Title);
                return;
            }

            if (!this.Confirm("确定删除所选回访策略吗？", Global.Title))
            {
                return;
            }

            int recId = tr.RecId();
            // The row is removed only after the delete call succeeds. If a DbException occurs, it
            // is shown and the row stays.
            try
            {
                DB.Exec("setting.strategy.ReturnVisitRule.delete", recId);
                tr.Destroy();
            }
            catch (DbException ex)
            {
                this.ShowException(ex);
            }
        }

        /// <summary>
        /// 启用回访策略
        /// </summary>
        [Htmlayout.ButtonStateChanged("#enable_return_visit_rule")]
        void OnEnableStrategyChanged(Element e)
        {
            var enable = e.BoolValue;
            // Declining puts the switch back to its previous state. Accepting stores the setting
            // as 1 or 0.
            if (!this.Confirm("确定" + (enable ? "开启" : "关闭") + "回访策略吗？", Global.Title))
            {
                e.SetValue(!enable, true);
                return;
            }

            DB.Cfg["open_return_visit_rule"] = enable ? 1 : 0;
        }
    }
}
