/*
 * Lists blind-box strategy rules with paged search, opens BlindBoxEditWindow to add or edit a
 * rule, and moves selected rules between states through the enable, disable and editRule DB calls.
 * Selecting a row binds the bottom tabs to that rule's id so the log tab loads its records. After
 * an edit or a state change, RefreshBlindBoxRule refetches a single affected row and rebinds it in
 * place, while changes to several rows reload the list. The right-click menu enables only the
 * actions allowed by the checked row's status data.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(Title = "盲盒策略", View = "setting/strategy/blind_box.html", Width = 1024, Height = 768)]
    class BlindBoxRuleWindow : BaseWindow<object>
    {
        protected ErrorListWindow errorWin;

        public BlindBoxRuleWindow()
        {
        }

        protected override void OnLoad()
        {
            // Registers the log list with its query so it can be paged, and OnSearch then fills
            // the rule list once on open.
            this.BindAttach(new Dictionary<string, string>{
                ["#blind_box_log_list"] = "setting.strategy.BlindBoxRule.getLog",
            });
			
			OnSearch();
        }

        [ClickTR("#rule_list"), Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            // Runs on a row click or when the bottom tabs expand; with no checked row the tabs are
            // not rebound.
            var sel = this.Q("#rule_list > tr:checked");
            if (sel == null) {
                return;
            }

            this.BindTab("#bottom_tabs", OnBindTab, sel.RecId());
        }

        void OnBindTab(string name, Element el, int ruleId)
        {
            // Only the log tab is bound here, so any other tab name falls through with nothing
            // loaded.
            switch (name) {
            case "blind_box_rule_log":
                el.Q("#blind_box_log_list").DbPageBind("setting.strategy.BlindBoxRule.getLog", ruleId);
                break;
            }
        }

        [Click("#btn_add")]
        void OnAdd()
        {
            const int status = 1;   // 默认设置为编辑中状态

            var param = new BlindBoxEditParams()
            {
                Status = status,
            };

            // A new rule opens with RuleId left at 0, and the whole list is refreshed only when
            // the dialog returns IDOK.
            if (DoModal<BlindBoxEditWindow, BlindBoxEditParams>(null, param) == IDOK) {
                Q("#rule_list").DbRefresh();
            }
        }

        [Click("#btn_mdy"), DblClickTR("#rule_list > tr")]
        void OnModify()
        {
            Element cur = this.Q("#rule_list > tr:checked");
            if (cur != null) {
                int ruleId = cur.RecId();
                // The row's status is passed on so the edit dialog gets the rule's current state;
                // a row without status data counts as 0.
                int status = cur.GetData<int>("status", 0);
                var param = new BlindBoxEditParams()
                {
                    RuleId = ruleId,
                    Status = status
                };

                if (DoModal<BlindBoxEditWindow, BlindBoxEditParams>(null, param) == IDOK) {
                    RefreshBlindBoxRule(ruleId);
                }
            }
            else {
                Alert("请先选择要编辑的盲盒规则", false);
            }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#rule_list").DbPageBind("setting.strategy.BlindBoxRule.query", param);
        }

        [Click("#btn_enable"), Command("#mnu_use")]
        void OnEnable()
        {
            List<int> recIds = this.Q("#rule_list").SelectedRowsId(false);
            if (recIds.Count == 0) {
                Alert("请选择要启用的策略", false);
                return;
            }

            if (!Confirm("确定要启用策略吗?")) {
                return;
            }

            DB.Exec("setting.strategy.BlindBoxRule.enable", recIds);
            // A single selected rule is refetched and rebound in place, while two or more reload
            // the whole list rather than making one DB.Row call each.
            if (recIds.Count == 1) {
                RefreshBlindBoxRule(recIds[0]);
            }
            else {
                this.Q("#rule_list").DbRefresh();
            }
        }

        [Click("#btn_disable"), Command("#mnu_stop")]
        void OnDisable()
        {
            List<int> recIds = this.Q("#rule_list").SelectedRowsId(false);
            if (recIds.Count == 0) {
                Alert("请选择要停用的策略", false);
                return;
            }

            if (!Confirm("确定要停用策略吗?")) {
                return;
            }

            DB.Exec("setting.strategy.BlindBoxRule.disable", recIds);
            if (recIds.Count == 1) {
                RefreshBlindBoxRule(recIds[0]);
            }
            else {
                this.Q("#rule_list").DbRefresh();
            }
        }

        [Command("#mnu_edit")]
        void OnCommandNoUsed()
        {
            List<int> recIds = this.Q("#rule_list").SelectedRowsId(false);
            if (recIds.Count == 0) {
                Alert("请选择要返回编辑中状态的策略", false);
                return;
            }

            if (!Confirm("确定返回编辑中状态吗?")) {
                return;
            }

            // Sends the selected rules back to the editing state, followed by the same single-row
            // or full-list refresh as in OnEnable.
            DB.Exec("setting.strategy.BlindBoxRule.editRule", recIds);
            if (recIds.Count == 1) {
                RefreshBlindBoxRule(recIds[0]);
            }
            else {
                this.Q("#rule_list").DbRefresh();
            }
        }

        [UpdatePopupUI("#blind_box_rule_menu")]
        void OnInitPopupMenu(Element e)
        {
            Element sel = Q("#rule_list > tr:checked");
            // With nothing checked, the user is alerted and the menu items keep their previous
            // states.
            if (sel == null) {
                Alert("请选中要操作的行!", false);
                return;
            }

            // 默认禁用右键菜单的所有操作
            e.ForEach((el) => {
                el.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
            }, "#mnu_use,#mnu_stop,#mnu_edit");

            // A row without status data defaults to 10, which matches no case, so all three items
            // stay disabled; status 1, the editing state given to new rules, re-enables only the
            // enable item.
            int status = sel.GetData("status", 10);
            switch (status) {
            case 0: // 启用
                e.ForEach((el) => {
                    el.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                }, "#mnu_stop,#mnu_edit");
                break;
            case 1:
                e.ForEach((el) => {
                    el.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                }, "#mnu_use");
                break;
            case 2:
                e.ForEach((el) => {
                    el.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                }, "#mnu_use,#mnu_edit");
                break;
            case 3: // 已使用
                e.ForEach((el) => {
                    el.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                }, "#mnu_edit");
                break;
            }
        }

        /// <summary>
        /// 刷新单个盲盒策略规则行
        /// </summary>
        protected void RefreshBlindBoxRule(int recId)
        {
            // Refetches one rule by id and rebinds its existing row, found by rec_id, with the
            // list query's layout, so the row must already be shown in the list.
            Row row = DB.Row("setting.strategy.BlindBoxRule.get", recId);

            Element el = this.Q($"#rule_list > tr[rec_id={recId}]");
            el.Bind(row, "rec_id", "setting.strategy.BlindBoxRule.query");
        }
    }

    /// <summary>
    /// Carries the inputs to BlindBoxEditWindow: adding sets only Status, while modifying also sets
    /// RuleId from the checked row.
    /// </summary>
    class BlindBoxEditParams
    {
        public int RuleId;                   // 规则ID
        public int RuleSetId;                // 规则集ID
        public bool Copy = false;            // 编辑规则时复制当前规则

        // 编辑其他规则时的对话框状态
        public int Status;
    }
}
