/*
 * Manages tiered gift rules in an Htmlayout window: searching them, creating amount- or
 * count-based rules, and editing, copying, deleting, enabling and stopping them through named DB
 * statements, plus trial runs and related lookups. Editing goes through modal windows that share a
 * RuleParams object, and after IDOK the code reads ruleId back from that same object. Rows
 * returned by the delete, enable and stop statements are shown in ErrorListWindow. Afterwards
 * either the whole list is requeried with DbRefresh or a single row is rebound via
 * RefreshGiftRule. The bottom tabs are rebound for the checked rule whenever a row is clicked or
 * the tabs are expanded.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/ladder_gift_rule.html", Style = Style.WS_CAPTION | Style.WS_MINIMIZEBOX, Title = "阶梯满赠", Width = 900, Height = 600)]
    class LadderGiftRuleWindow : BaseWindow<object>
    {
        /// <summary>
        /// Runs the initial search before attaching the log list to the getLog statement, so the
        /// rule list is filled when the window opens.
        /// </summary>
        protected override void OnLoad()
        {
            OnSearch();

            Q("#gift_rule_log_list").Xcall("attach", "setting.strategy.LadderGiftRule.getLog");
        }
        [Click("#btn_search")]
        void OnSearch()
        {
            // Gathers the search criteria from the filter bar using the .flat_bar and [qp]
            // selectors, then binds the first page of results.
            var queryparam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#rule_list").DbPageBind("setting.strategy.LadderGiftRule.query", queryparam);
        }
        [Click("#btn_add_amount")]
        void OnClickAddAmount()
        {
            // ladderType 0 marks an amount ladder and 1 marks a count ladder; OnModify and OnCopy
            // map the row's "AMOUNT" value to 0 and anything else to 1.
            var param = new RuleParams() { ladderType = 0 };

            if (this.DoModal<LadderGiftRuleEditWindow, RuleParams>(null, param, null) == IDOK)
            {
                // If the user declines immediate enabling, the list is only refreshed so the new
                // rule appears; OnUse does its own refresh otherwise.
                if (!Confirm("活动创建完成，是否立即启用？")) { Q("#rule_list").DbRefresh(); return; }

                var idList = new List<int>();
                // The id comes from the same param object given to the editor, so the editor must
                // have set ruleId before returning IDOK.
                idList.Add(param.ruleId.ToInteger());
                OnUse(idList);
            }
        }
        [Click("#btn_add_count")]
        void OnClickAddCount()
        {
            // Same flow as OnClickAddAmount, but for a count-based ladder.
            var param = new RuleParams() { ladderType = 1 };

            if (this.DoModal<LadderGiftRuleEditWindow, RuleParams>(null, param, null) == IDOK)
            {
                if (!Confirm("活动创建完成，是否立即启用？")) { Q("#rule_list").DbRefresh(); return; }

                var idList = new List<int>();
                idList.Add(param.ruleId.ToInteger());
                OnUse(idList);
            }
        }

        [Click("#mnu_edit"), Command("#mnu_edit"), DblClickTR("#rule_list > tr")]
        void OnModify()
        {
            // Resolves to null when no row is checked.
            var row = Q("#rule_list > tr:checked");
            if (row == null)
            {
                Alert("请先选择要编辑的赠品规则");
                return;
            }

            var ruleId = row.RecId();
            // A missing ladder_type defaults to "AMOUNT", so such a row opens as an amount ladder;
            // a value like "COUNT" maps to type 1.
            var ladderType = row.GetData("ladder_type", "AMOUNT");
            var type = ladderType == "AMOUNT" ? 0 : 1;
            var param = new RuleParams() { ruleId = ruleId, ladderType = type};

            if (this.DoModal<LadderGiftRuleEditWindow, RuleParams>(null, param, null) == IDOK)
            {
                // Only the edited row and the log list are rebound, rather than reloading the
                // whole page.
                RefreshGiftRule(ruleId);
            }
        }
        [Click("#btn_cpy")]
        void OnCopy()
        {
            var list = Q("#rule_list");
            var ruleIdList = list.SelectedRowsId(false);
            if (ruleIdList.Count == 0)
            {
                Alert("请先选择要编辑的赠品规则");
                return;
            }

            // Copy acts only on exactly one selected row; with two or more selected nothing
            // happens.
            if (ruleIdList.Count == 1)
            {
                var ruleId = ruleIdList[0];
                var row = Q("#rule_list").SelectedRow();
                var ladderType = row.GetData("ladder_type", "AMOUNT");
                var type = ladderType == "AMOUNT" ? 0 : 1;
                // The copy flag goes to the editor with the source rule id; after IDOK the code
                // treats param.ruleId as the rule to enable.
                var param = new RuleParams() { ruleId = ruleId, ladderType = type, copy = true};

                if (this.DoModal<LadderGiftRuleEditWindow, RuleParams>(null, param, null) == IDOK)
                {
                    if (!Confirm("活动创建完成，是否立即启用？")) { list.DbRefresh(); return; }

                    var idList = new List<int>();
                    idList.Add(param.ruleId.ToInteger());
                    OnUse(idList);
                    list.DbRefresh();
                }
            }
        }
        [Click("#btn_del")]
        void OnDelete()
        {
            var list = Q("#rule_list");
            var ruleIdList = list.SelectedRowsId(false);
            if (ruleIdList.Count == 0)
            {
                Alert("请先选择要删除的赠品规则");
                return;
            }

            if (!Confirm("确定删除所选赠品规则吗？")) return;

            // The returned rows describe rules that could not be deleted, so their order_id values
            // are removed from the id list. Example: select 3, 5 and 7; if one row comes back with
            // order_id 5, then rows 3 and 7 are removed from the screen while 5 stays and is
            // reported.
            var rows = DB.Rows("setting.strategy.LadderGiftRule.delete", ruleIdList);
            if (rows != null && rows.Count > 0)
            {
                rows.ForEach(o => ruleIdList.Remove(o["order_id"].ToInteger()));
            }

            if (rows != null && rows.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "策略启用失败原因",
                    Head = new TupleList
                    {
                        {"order_no", "策略编号"},
                        {"error", "失败原因"}
                    },
                    Rows = rows
                });
            }

            foreach (var id in ruleIdList)
            {
                // Deleted rows are removed from the DOM directly instead of requerying, and
                // Update(true) then redraws the list.
                list.Q($":root > tr[rec_id={id}]").Destroy();
            }

            list.Update(true);
        }

        /// <summary>
        /// Enables the given rules in one statement, shows any returned failure rows with their
        /// order_no and error columns, and then always refreshes the list.
        /// </summary>
        void OnUse(List<int> ruleIdList)
        {
            var rows = DB.Rows("setting.strategy.LadderGiftRule.enable", ruleIdList);
            if (rows.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "策略启用失败原因",
                    Head = new TupleList
                    {
                        {"order_no", "策略编号"},
                        {"error", "失败原因"}
                    },
                    Rows = rows
                });
            }

            Q("#rule_list").DbRefresh();
        }

        [Command("#mnu_use")]
        void OnCommandUse()
        {
            var ruleIdList = Q("#rule_list").SelectedRowsId(false);
            if (ruleIdList.Count == 0)
            {
                Alert("请选择要启用的策略");
                return;
            }

            if (!Confirm("确定要启用策略吗?")) return;

            OnUse(ruleIdList);
        }

        [Command("#mnu_stop")]
        void OnCommandStop()
        {
            var ruleIdList = Q("#rule_list").SelectedRowsId(false);
            if (ruleIdList.Count == 0)
            {
                Alert("请选择要停用的策略");
                return;
            }

            if (!Confirm("确定要停用策略吗?")) return;

            // Failure rows from stopRule are displayed the same way as in OnUse.
            var rows = DB.Rows("setting.strategy.LadderGiftRule.stopRule", ruleIdList);
            if (rows.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "策略启用失败原因",
                    Head = new TupleList
                    {
                        {"order_no", "策略编号"},
                        {"error", "失败原因"}
                    },
                    Rows = rows
                });
            }
            // A single stopped rule is rebound in place, while several rules trigger a full list
            // refresh.
            if (ruleIdList.Count == 1)
            {
                RefreshGiftRule(ruleIdList[0]);
            }
            else
            {
                Q("#rule_list").DbRefresh();
            }
        }

        /// <summary>
        /// Fetches one rule by id and rebinds the matching rec_id row with the query's layout, then
        /// refreshes the log list so the status change shows there too.
        /// </summary>
        protected void RefreshGiftRule(int recId)
        {

            var row = DB.Row("setting.strategy.LadderGiftRule.getRuleById", recId);

            var dr = Q($"#rule_list > tr[rec_id={recId}]");

            dr.Bind(row, "rec_id", "setting.strategy.LadderGiftRule.query");

            Q("#gift_rule_log_list").DbRefresh();
        }

        [UpdatePopupUI("#gift_rule_menu")]
        void OnInitPopupMenu(Element e)
        {
            var row = Q("#rule_list > tr:checked");

            // With no checked row, the function alerts and returns before changing any menu state.
            if (row == null)
            {
                Alert("请选中要操作的行!");
                return;
            }

            // Both the use and stop items start disabled, and the status switch re-enables at most
            // one of them. Statuses other than 0, 1 and 2 leave both disabled.
            e.ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#mnu_use,#mnu_stop");

            switch (row.GetData("status", 0))
            {
                case 0:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_stop");

                    break;
                case 1:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_use");

                    break;
                case 2:
                    // DateTime.Parse throws if start_time is not parseable text.
                    var v = row.Field("start_time").GetValue().ToString();
                    var start_time = DateTime.Parse(v);

                    // For status 2, use is enabled only when start_time is later than Session.Now.
                    // A start tomorrow enables it, while a past start leaves it disabled.
                    if (DateTime.Compare(start_time, Session.Now) > 0)
                    {
                        e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_use");
                    }
                    break;
            }
        }

        [Command("#mun_trial")]
        protected void trialGift(Element e)
        {
            // A trial needs exactly one selected rule; the user then picks a trade, and trade_id
            // and rule_id are passed together to LadderGiftTrial.
            var recIdList = Q("#rule_list").SelectedRowsId(false);
            if (recIdList.Count == 0)
            {
                Alert("请选择赠品策略");
                return;
            }
            if (recIdList.Count != 1)
            {
                Alert("只能选择一个赠品策略");
                return;
            }

            var tradeSelectParam = new TradeSelectParams();
            if(this.DoModal<TradeSelectWindow, TradeSelectParams>(null, tradeSelectParam, null) == IDOK)
            {
                var retParam = new Dictionary<string, object>();
                retParam["trade_id"] = tradeSelectParam.TradeId;
                retParam["rule_id"] = recIdList[0];
                this.DoModal<LadderGiftTrial, Dictionary<string, object>>(null, retParam, null);
            }
        }

        [Command("#mun_query_trade_order")]
        void OnQueryGiftRuleTradeOrder()
        {
            // Does nothing when no row is selected; the dialog receives the selected rule's record
            // id.
            var row = Q("#rule_list").SelectedRow();
            if (row == null) return;

            if (this.DoModal<LadderGiftRuleTradeOrderWindow, int>(null, row.RecId(), null) != IDOK) return;
        }

        [Command("#mun_query_gift_stock")]
        void OnQueryGiftStock()
        {
            var row = Q("#rule_list").SelectedRow();
            if (row == null) return;

            this.DoModal<LadderGiftRuleGiftStockWindow, int>(null, row.RecId(), null);
        }

        /// <summary>
        /// Fires on a row click or when the bottom tabs expand, and rebinds the tabs for the
        /// checked rule. BindTab calls OnBindTab with each tab's name.
        /// </summary>
        [ClickTR("#rule_list"), Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var row = Q("#rule_list > tr:checked");
            if (row == null) return;

            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), row.RecId());
        }

        /// <summary>
        /// Only the log and preview tabs have content; any other tab name is ignored.
        /// </summary>
        void OnBindTab(string name, Element el, int ruleId)
        {
            switch (name)
            {
                case "gift_rule_log":
                    el.Q("#gift_rule_log_list").DbPageBind("setting.strategy.LadderGiftRule.getLog", ruleId);
                    break;
                case "gift_rule_preview":
                    BuildPreview(ruleId);
                    break;
            }
        }

        /// <summary>
        /// Clears the preview list and adds one row cloned from the template, showing the shop list
        /// of the selected row. The value falls back to an empty string when shop_list is absent.
        /// </summary>
        void BuildPreview(int ruleId)
        {
            var listBody = Q("#gift_rule_preview_list");
            listBody.ListViewClear();

            var row = Q("#rule_list").SelectedRow();

            var tr = Q("#gift_rule_preview_template > tr").Clone().AppendTo(listBody);
            // Fixed id, since the preview holds only this single row.
            tr.SetAttr("rec_id", "1");
            tr.Field("attr").SetAttr("data_type", "string").SetValue("店铺");
            tr.Field("attr_value").SetAttr("data_type", "string").SetValue(row.GetData("shop_list", string.Empty));
        }
    }
}
