/*
 * Shows the rows that are matched to profit projects, lets the user change their project, and
 * saves only the rows marked as changed. Selecting a row shows its log, and choosing a first-level
 * item reloads the second-level item choices.
 */
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "finance/profit/profit_project_match.html", Title = "利润匹配规则",
        Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU,
        Width = 900, Height = 600)]
    class ProfitProjectMatchWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();

            // Attaches the log adapter after the first search, so the log tab works before any
            // rule is picked.
            Q("#log_list").Xcall("attach", "finance.ProfitProject.getProjectLogs");
        }

        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#profit_project_list").DbBind("finance.ProfitProject.queryMatch", queryParam);
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickSave()
        {
            var items = new List<int>();
            var projects = new Dictionary<int, int>();
            // Collects every row that carries a changed attribute. A rec_id seen twice is added
            // twice to items, but its project in the dictionary is overwritten.
            ForEach((Htmlayout.Element element) =>
            {
                int rec_id = element.RecId();
                int profit_project_id = element.Field("profit_project_id").IntegerValue;
                items.Add(rec_id);
                projects[rec_id] = profit_project_id;
            }, "#profit_project_list> tr[changed]");

            // Both collections are filled together, so they are either both empty or both
            // non-empty.
            if (items.Count == 0 || projects.Count == 0)
            {
                Alert("无任何修改，无需保存");
                return;
            }
            DB.Call("finance.ProfitProject.updateMatch", items, projects);
            Alert("保存成功!");
        }

        //选择第一级科目，查其下级科目
        [Htmlayout.SelectChanged("#match_parent_item")]
        private void OnChgMainItem()
        {
            // A parent of 0 clears every child option except the one with value 0 and selects it;
            // any other parent rebinds the child list from the server.
            int parent_id = this.QP("parent_id").IntegerValue;
            if (parent_id == 0)
            {
                Q("#match_item").A(":root option:not([value='0'])").ForEach((Htmlayout.Element o) =>
                {
                    o.Destroy(true);
                });
                Q("#match_item").SetValue(0, true);
                return;
            }
            Q("#match_item").Xcall("bind_select", "finance.AlipayMatchRule.getItemsAdapter", parent_id);
        }

        [Htmlayout.ClickTR("#profit_project_list")]
        private void OnSelectRule()
        {
            var el = Q("#profit_project_list > tr:checked");
            if (el == null || !el.IsValid())
            {
                return;
            }
            // Loads the log for the selected row with 1 as the second argument, where
            // ProfitProjectWindow passes 0.
            Q("#log_list").DbBind("finance.ProfitProject.getProjectLogs", el.RecId(), 1);
        }
    }
}
