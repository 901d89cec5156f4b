/*
 * Drives the gift rule management screen: a paged rule list filtered by the chosen rule set and
 * the window's filter fields, with a bottom tab area showing the selected rule's change log and a
 * shop, warehouse and logistics preview. Toolbar and menu handlers either open modal editors and
 * batch dialogs or run server procedures on the selected row ids. Afterwards they refresh one row
 * in place through RefreshGiftRule or reload the whole list. Batch dialogs report failures by
 * filling errorList on the shared parameter object, which is read after the dialog closes and
 * shown in an error list window. The popup menu enables the status commands according to the
 * checked row's status.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;
using System.Data;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule.html",
        Width = 1024, Height = 768, Title = "赠品策略",
        Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    internal class GiftRuleWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the failure list window most recently opened by the batch copy or batch edit
        /// handlers.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Attaches the log list to its query and loads the rules. The pre-N gift button is shown
        /// only when the config value converts to a number above zero; the default "0" keeps it
        /// hidden.
        /// </summary>
        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string> { { "#gift_rule_log_list", "setting.strategy.GiftRule.getLog" } });
            OnSearch();
            if (DB.Cfg.Get("gift_topn_open_status", "0").ToInteger() > 0)
                Q("#btn_sys_pren_gift_rule").SetStyleAttr("display", "block");
        }

        /// <summary>
        /// Fires on a row click or when the bottom tabs expand, and does nothing when no row is
        /// checked. BindTab passes the checked row's rec id to OnBindTab for the tab being shown.
        /// </summary>
        [ClickTR("#rule_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            var q = Q("#rule_list > tr:checked");
            if (q == null)
                return;
            this.BindTab("#bottom_tabs",
                new Action<string, Element, int>(OnBindTab),
                q.RecId());
        }

        /// <summary>
        /// Fills one bottom tab for the given rule: the log tab pages that rule's change log and
        /// the preview tab rebuilds the preview rows. Any other tab name is ignored.
        /// </summary>
        private void OnBindTab(string name, Element el, int ruleId)
        {
            switch (name)
            {
                case "gift_rule_log":
                    el.Q("#gift_rule_log_list").DbPageBind("setting.strategy.GiftRule.getLog", ruleId);
                    break;
                case "gift_rule_preview":
                    BuildPreview(ruleId);
                    break;
            }
        }

        /// <summary>
        /// Opens the editor for a new rule in the chosen rule set with status 1, and reloads the
        /// whole list on OK because the new row is not yet on screen.
        /// </summary>
        [Click("#btn_add")]
        private void OnAdd()
        {
            var set_id = Q("#rule_set").IntegerValue;
            var status = 1;
            //检查是否超过系统设置的最大策略数
            var dataList = new GiftRuleEditParams
            {
                RuleSetId = set_id,
                Status = status,
            };

            // The server count check runs before the editor opens; its return value is not
            // inspected here.
            DB.Call("setting.strategy.GiftRule.checkRuleMaxCount");

            if (DoModal<GiftRuleEditWindow, GiftRuleEditParams>(null, dataList) == IDOK)
                Q("#rule_list").DbRefresh();
        }

        /// <summary>
        /// Edits the checked row, passing its stored status (0 when the row has none) and the
        /// current rule set. On OK only that row, the log list and the preview are refreshed.
        /// </summary>
        [Click("#btn_mdy")]
        [DblClickTR("#rule_list > tr")]
        private void OnModify()
        {
            var q = Q("#rule_list > tr:checked");
            if (q == null)
            {
                Alert("请先选择要编辑的赠品规则");
                return;
            }
            var recId = q.RecId();
            var status = q.GetData("status", 0);
            var set_id = Q("#rule_set").IntegerValue;
            var dataList = new GiftRuleEditParams
            {
                RuleId = recId,
                Status = status,
                RuleSetId = set_id,
            };

            if (DoModal<GiftRuleEditWindow, GiftRuleEditParams>(null, dataList) == IDOK)
                RefreshGiftRule(recId);
        }

        /// <summary>
        /// One selected rule opens the single editor in save-as mode with status 1. Several
        /// selected rules go to the batch dialog with isCopy set.
        /// </summary>
        [Click("#btn_cpy")]
        private void OnCopy()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();

            if (recIdList.Count == 0)
            {
                Alert("请先选择要编辑的赠品规则");
                return;
            }

            if (recIdList.Count == 1)
            {
                var recId = recIdList[0];
                var status = 1;
                var set_id = Q("#rule_set").IntegerValue;
                var dataList = new GiftRuleEditParams
                {
                    RuleId = recId,
                    Status = status,
                    RuleSetId = set_id,
                    Copy = true
                };
                // A copy adds a new rule, so the full list is reloaded rather than one row.
                if (DoModal<GiftRuleEditWindow, GiftRuleEditParams>(null, dataList) == IDOK)
                    Q("#rule_list").DbRefresh();
            }
            else
            {
                var paramObj = new GiftRuleBatchProcessParams
                {
                    ruleIds = recIdList,
                    isCopy = true
                };

                if (DoModal<GiftRuleBatchProcessWindow, GiftRuleBatchProcessParams>(null, paramObj) == IDOK)
                {
                    // The batch dialog fills errorList on the same parameter object. When it has
                    // entries, the failures are listed by rule number and reason and the list is
                    // not reloaded.
                    if (paramObj.errorList != null && paramObj.errorList.Count > 0)
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "处理失败列表",
                            Head = new TupleList
                            {
                                { "no","策略编号"},
                                { "error","错误原因"},
                            },
                            Rows = paramObj.errorList,
                        });
                    else
                        Q("#rule_list").DbRefresh();
                }
            }
        }

        /// <summary>
        /// Deletes on the server first, then removes each matching row without redrawing and
        /// redraws once at the end, so the list is not queried again.
        /// </summary>
        [Click("#btn_del")]
        private void OnDelete()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();
            if (recIdList.Count == 0)
            {
                Alert("请先选择要删除的赠品规则");
                return;
            }
            if (!Confirm("确定删除所选赠品规则吗？")) return;

            DB.Exec("setting.strategy.GiftRule.delete", recIdList);

            foreach (var recId in recIdList)
            {
                q.Q(":root > tr[rec_id={0}]".Fmt(recId)).Destroy(update: false);
            }
            q.Update();
        }

        /// <summary>
        /// Builds query parameters from the window's filter fields and overrides set_id with the
        /// chosen rule set. It then rebinds the paged list and empties the preview, which may
        /// describe a rule no longer shown.
        /// </summary>
        [Click("#btn_search")]
        private void OnSearch()
        {
            var set_id = Q("#rule_set").IntegerValue;
            var qp = this.ToQueryParam();
            qp["set_id"] = set_id;
            Q("#rule_list").DbPageBind("setting.strategy.GiftRule.query", qp);
            Q("#gift_rule_preview_list").ListViewClear();
        }

        [SelectChanged("#rule_set")]
        private void OnRuleSetChanged()
        {
            OnSearch();
        }

        /// <summary>
        /// The enable, stop and back-to-editing commands share one pattern. Each needs a selection
        /// and a confirmation, then runs its server procedure on all selected ids. It refreshes one
        /// row in place for a single id and reloads the list for several.
        /// </summary>
        [Command("#mnu_use")]
        private void OnCommandUse()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();
            if (recIdList.Count == 0)
            {
                Alert("请选择要启用的策略");
                return;
            }

            if (!Confirm("确定要启用策略吗?"))
                return;

            DB.Exec("setting.strategy.GiftRule.enable", recIdList);

            if (recIdList.Count == 1)
                RefreshGiftRule(recIdList[0]);
            else
                q.DbRefresh();
        }

        [Command("#mnu_stop")]
        private void OnCommandStop()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();
            if (recIdList.Count == 0)
            {
                Alert("请选择要停用的策略");
                return;
            }

            if (!Confirm("确定要停用策略吗?"))
                return;

            DB.Exec("setting.strategy.GiftRule.stopRule", recIdList);

            if (recIdList.Count == 1)
                RefreshGiftRule(recIdList[0]);
            else
                q.DbRefresh();
        }

        /// <summary>
        /// Returns the selected rules to the editing status, which is 1 in the popup menu's
        /// mapping.
        /// </summary>
        [Command("#mnu_edit")]
        private void OnCommandNoUsed()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();
            if (recIdList.Count == 0)
            {
                Alert("请选择要返回编辑中状态的策略");
                return;
            }

            if (!Confirm("确定返回编辑中状态吗?"))
                return;

            DB.Exec("setting.strategy.GiftRule.editRule", recIdList);

            if (recIdList.Count == 1)
                RefreshGiftRule(recIdList[0]);
            else
                q.DbRefresh();
        }

        /// <summary>
        /// Runs before the rule popup menu appears. A row without status data reads as 10, so it
        /// matches no case and all three status commands stay disabled.
        /// </summary>
        [UpdatePopupUI("#gift_rule_menu")]
        private void OnInitPopupMenu(Element e)
        {
            var q = Q("#rule_list > tr:checked");
            if (q == null)
            {
                Alert("请选中要操作的行!");
            }
            else
            {
                // SetState takes bits to set and then bits to clear. This line sets the disabled
                // bit on all three commands, and the switch below clears it for the allowed ones.
                e.ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0), "#mnu_use,#mnu_stop,#mnu_edit");

                var status = q.GetData("status", 10);

                // For example, a stopped rule (2) can be enabled again or sent back to editing,
                // while a running rule (0) can only be stopped or sent back to editing.
                switch (status)
                {
                    case 0://执行中
                        e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_stop,#mnu_edit");
                        break;
                    case 1://编辑中
                        e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_use");
                        break;
                    case 2://已停用
                        e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_use,#mnu_edit");
                        break;
                    case 3://已结束
                        e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED), "#mnu_edit");
                        break;
                }
            }
        }

        /// <summary>
        /// Re-reads one rule and rebinds its existing row with the list query's field mapping. It
        /// then reapplies the date coloring, reloads the log list and rebuilds the preview for that
        /// rule.
        /// </summary>
        protected void RefreshGiftRule(int recId)
        {
            var dict = DB.Row("setting.strategy.GiftRule.get", recId);
            var el = Q("#rule_list > tr[rec_id={0}]".Fmt(recId));
            el.Bind(dict, "rec_id", "setting.strategy.GiftRule.query");
            this.ProcessFontColor(recId);
            Q("#gift_rule_log_list").DbRefresh();
            BuildPreview(recId);
        }

        /// <summary>
        /// Colors a rule row by comparing time strings. The zero-padded yyyy-MM-dd HH:mm:ss form
        /// sorts in time order, so string order matches time order as long as the cells use the
        /// same form. Rows whose status text contains the stopped marker are skipped. Otherwise a
        /// past end time gives red and a future start time gives green.
        /// </summary>
        private void ProcessFontColor(int recId)
        {

            var rowEl = Q("#rule_list > tr[rec_id={0}]".Fmt(recId));
            var start_time = rowEl.Field("start_time").StringValue;
            var end_time = rowEl.Field("end_time").StringValue;
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!rowEl.Field("status").StringValue.Contains("停用"))
            {
                // An empty end_time sorts before any timestamp, so such a row turns red. End time
                // is tested first, so it wins over a future start time.
                if (now.CompareTo(end_time) > 0)
                {
                    rowEl.SetStyleAttr("color", "red");
                }
                else if (start_time.CompareTo(now) > 0)
                {
                    rowEl.SetStyleAttr("color", "green");
                }
            }
        }

        /// <summary>
        /// Handles both trial menu items; the item id decides whether the rule's time window is
        /// ignored. Exactly one rule must be selected, and a trade is picked in a modal dialog
        /// before the server trial runs.
        /// </summary>
        [Command("#mun_trial,#mun_trial_ignore_time")]
        protected void trialGift(Element e)
        {
            var ignoreTime = e.Attr("id") == "mun_trial_ignore_time";
            var q = Q("#rule_list");
            var ruleId = q.SelectedRowsId();
            if (ruleId.Count == 0)
            {
                Alert("请选择赠品策略策略");
                return;
            }

            if (ruleId.Count > 1)
            {
                Alert("最多选择一条赠品策略");
                return;
            }

            TradeSelectParams param = new TradeSelectParams();
            if (DoModal<TradeSelectWindow, TradeSelectParams>(null, param) != IDOK)
                return;

            // The one-element id list is passed as it is. When giftResult or failMessage is
            // absent, an empty list or an empty dictionary is used instead.
            var parameterObj = DB.Call("setting.strategy.GiftRule.trialGift", param.TradeId, ruleId, ignoreTime) as IDictionary<string, object>;

            var giftList = parameterObj.GetValue("giftResult", new System.Collections.ArrayList()) as System.Collections.IList;
            var failResult = parameterObj.GetValue("failMessage", new Dictionary<string, object>()) as IDictionary<string, object>;

            // Any failure message takes precedence: the failure dialog is shown and no gift result
            // appears, even if gifts were returned.
            if (failResult.Count > 0)
            {
                var values = new Dictionary<string, object>();
                values["fail_message"] = failResult;
                this.DoModal<GiftTrialFailMessage, Dictionary<string, object>>(null, values);
                return;
            }

            if (giftList.Count <= 0)
            {
                Alert("没有赠品");
                return;
            }

            var paraObj = new Dictionary<string, object>();
            paraObj["gift_result"] = giftList;
            this.DoModal<GiftTrial, Dictionary<string, object>>(null, paraObj);
        }

        /// <summary>
        /// Shows trade orders for the selected rule. Nothing happens without a selection, and the
        /// dialog's result is not acted on.
        /// </summary>
        [Command("#mun_query_trade_order")]
        private void OnQueryGiftRuleTradeOrder()
        {
            var q = Q("#rule_list");
            var tr = q.SelectedRow();
            if (tr == null)
                return;
            if (DoModal<GiftRuleTradeOrderWindow, int>(null, tr.RecId()) != IDOK)
                return;
        }

        [Command("#mun_query_gift_stock")]
        private void OnQueryGiftStock()
        {
            var q = Q("#rule_list");
            var tr = q.SelectedRow();
            if (tr == null)
                return;
            DoModal<GiftRuleGiftStockWindow, int>(null, tr.RecId());
        }
        /// <summary>
        /// The rule set dropdown is reloaded whatever the set dialog returns.
        /// </summary>
        [Click("#btn_rule_set")]
        private void OnEditRuleSet()
        {
            this.DoModal<GiftRuleSetWindow, object>(null, null);
            Q("#rule_set").DbRefresh();
        }

        /// <summary>
        /// Reachable from both the toolbar button and the popup menu. It resets the send counters
        /// of all selected rules on the server, then reloads the list.
        /// </summary>
        [Click("#btn_clear_send_count")]
        [Command("#mun_clear_send_count")]
        private void OnClearSendCount()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();

            if (recIdList.Count == 0)
            {
                Alert("请先选择赠品规则");
                return;
            }

            if (!Confirm("确定重置所选赠品规则的赠送次数吗？"))
                return;

            DB.Exec("setting.strategy.GiftRule.clearSendCount", recIdList);
            Alert("重置成功");
            q.DbRefresh();
        }

        /// <summary>
        /// Batch edits through the general batch dialog with isCopy false. Unlike OnBatchEditRules,
        /// it has no count limit and no warning about running rules.
        /// </summary>
        [Command("#mnu_batch_edit")]
        private void OnBatchEdit()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();

            if (recIdList.Count == 0)
            {
                Alert("请先选择赠品规则");
                return;
            }

            var paramObj = new GiftRuleBatchProcessParams
            {
                ruleIds = recIdList,
                isCopy = false
            };
            if (DoModal<GiftRuleBatchProcessWindow, GiftRuleBatchProcessParams>(null, paramObj) == IDOK)
            {
                if (paramObj.errorList != null && paramObj.errorList.Count > 0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "处理失败列表",
                        Head = new TupleList
                                {
                                    { "no","策略编号"},
                                    { "error","错误原因"},
                                },
                        Rows = paramObj.errorList,
                    });
                else
                    Q("#rule_list").DbRefresh();
            }
        }

        /// <summary>
        /// The selection is capped by a configured maximum, which is 50 when unset. With that
        /// default, selecting 51 rules stops at the alert.
        /// </summary>
        [Command("#mnu_batch_edit_process")]
        private void OnBatchEditRules()
        {
            var q = Q("#rule_list");
            var recIdList = q.SelectedRowsId();

            if (recIdList.Count == 0)
            {
                Alert("请先选择赠品规则");
                return;
            }
            var maxCount = DB.Cfg.Get("cfg_batch_edit_gift_rule_max_count", 50);
            if (recIdList.Count > maxCount)
            {
                Alert("批量修改赠品策略最多修改" + maxCount + "条");
                return;
            }
            // A row without status data reads as 1, so only rows whose status is 0 (running)
            // trigger the extra confirmation.
            var executeStat = q.SelectedRows().OfType<Element>().Any(el => el.GetData("status",1) == 0);

            if (executeStat)
            {
               if(!Confirm("批量选中的策略存在正在执行的策略，是否确认批量修改？"))
                    return;
            }

            var paramObj = new GiftRuleBatchProcessParams
            {
                ruleIds = recIdList,
                isCopy = false
            };
            if (DoModal<GiftRuleBatchEditProcessWindow, GiftRuleBatchProcessParams>(null,paramObj) == IDOK)
            {
                // Only the error-free path shows the success alert and reloads; when there are
                // failures, the list stays as it was.
                if (paramObj.errorList != null &&paramObj.errorList.Count>0)
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "处理失败列表",
                        Head = new TupleList
                                {
                                    { "no","策略编号"},
                                    { "error","错误原因"},
                                },
                        Rows = paramObj.errorList,
                    });
                else
                {
                    Alert("批量修改成功");
                    q.DbRefresh();
                }
            }
        }

        /// <summary>
        /// Rebuilds three fixed preview rows (shop, warehouse, logistics, rec ids 1 to 3) from the
        /// rule's adapter row. rule_type is a comma-separated code list, and a row's value is
        /// filled only when its code appears: 5 for shop, 7 for warehouse, 6 for logistics. For
        /// rule_type "5,6" the warehouse row shows only its label.
        /// </summary>
        private void BuildPreview(int ruleId)
        {
            var listEl = Q("#gift_rule_preview_list");
            listEl.ListViewClear();
            var dictRow = DB.Row("setting.strategy.GiftRule.getAdapter", ruleId);
            var ruleType = (string)dictRow["rule_type"];
            // Array.IndexOf matches whole split items, so a code such as 15 does not count as 5.
            var typeArry = ruleType.Split(',');

            // Each preview row is a clone of the template row appended to the cleared list.
            var tr = Q("#gift_rule_preview_template > tr").Clone().AppendTo(listEl);
            tr.SetAttr("rec_id", "1");
            tr.Field("attr")
                .SetAttr("data_type", "string")
                .SetValue("店铺");
            if (Array.IndexOf(typeArry, "5") != -1)
            {
                tr.Field("attr_value")
                    .SetAttr("data_type", "string")
                    .SetValue(dictRow["shop_list_name"]);
            }

            var tr1 = Q("#gift_rule_preview_template > tr").Clone().AppendTo(listEl);
            tr1.SetAttr("rec_id", "2");
            tr1.Field("attr")
                .SetAttr("data_type", "string")
                .SetValue("仓库");
            if (Array.IndexOf(typeArry, "7") != -1)
            {
                tr1.Field("attr_value")
                    .SetAttr("data_type", "string")
                    .SetValue(dictRow["warehouse_list_name"]);
            }

            var tr2 = Q("#gift_rule_preview_template > tr").Clone().AppendTo(listEl);
            tr2.SetAttr("rec_id", "3");
            tr2.Field("attr")
                .SetAttr("data_type", "string")
                .SetValue("物流");
            if (Array.IndexOf(typeArry, "6") != -1)
            {
                tr2.Field("attr_value")
                    .SetAttr("data_type", "string")
                    .SetValue(dictRow["logistics_list_name"]);
            }
        }

        /// <summary>
        /// Searches by imported rule numbers. The union choice is read from the local config and
        /// saved back to it. With union, the window's filter fields are combined with the number
        /// list. Without it, only the rule set, the number list type and is_goods_deleted 0 are
        /// sent.
        /// </summary>
        [MouseClick("#btn_search_by_rule_no")]
        private void OnClickSearchBySpecNo()
        {
            var unionStat = LDB.Cfg.Get("gift_rule_query_isUnion", false);

            var paramList = new ExcelColumnImportParams
            {
                Title = "导入规则编号",
                ColumnName = "规则编号",
                MaxCharCount = 39,
                showUnion = true,
                isUnion = unionStat,
            };

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, paramList) == IDOK)
            {
                var qp = new Dictionary<string, object>();
                var set_id = Q("#rule_set").IntegerValue;
                qp["is_goods_deleted"] = 0;
                if (paramList.isUnion)
                {
                    // Replacing qp drops the is_goods_deleted entry set above unless the form
                    // supplies one.
                    qp = this.ToQueryParam();
                }
                qp["set_id"] = set_id;
                qp["no_list_type"] = "rules_no";
                // The imported numbers are passed as a separate argument next to the query
                // parameters.
                Q("#rule_list").DbPageBind("setting.strategy.GiftRule.query", qp, paramList.ColumnData);
                LDB.Cfg["gift_rule_query_isUnion"] = paramList.isUnion;
            }
        }

        [Click("#btn_sys_pren_gift_rule")]
        private void OnOpenPreNCountGift()
        {
            this.DoModal<GiftPreCountRuleWindow, object>(null, new Object());
        }

        /// <summary>
        /// The ladder and trial-all screens are opened through the main window's Open call by
        /// window name, not as modals from this window.
        /// </summary>
        [Click("#btn_sys_ladder_gift_rule")]
        private void OnOpenLadderGiftRule()
        {
            Window.FromName("MainWindow").Xcall("Open", "LadderGiftRuleWindow", null);
        }
        [Click("#btn_trial_all_gift_rule")]
        private void OnOpenTrialAllGiftRule()
        {
            Window.FromName("MainWindow").Xcall("Open", "TrialAllGiftRuleWindow", null);
        }
    }
}
