using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System;
using System.Collections.Generic;

namespace LorreZo.Control {
    [Window(View = "setting/strategy/return_visit_rule_edit.html", Title = "回访策略编辑", Style = Style.WS_SYSMENU, Width = 960, Height = 640)]
    class ReturnVisitRuleEditWindow : BaseWindow<int> {
        protected override void OnLoad() {
            // Fills the visit type dropdown with the operation reasons of class REVISIT.
            Q("#visit_type").Xcall("bind_select", "setting.OperationReason.queryByClass", OPER_REASON_TYPE.REVISIT);
            if(args > 0 ) {
                Q("#rule_info").DbBind( "setting.strategy.ReturnVisitRule.get",args);
                // rule_type is a bit mask where bit n-1 set means condition n is chosen. For
                // example, 37 (binary 100101) gives conditions 1, 3 and 6 and hides panels 2, 4
                // and 5. The loop stops after the highest set bit, so panels above it keep
                // whatever state the markup gives them.
                int type = Q("#rule_info").GetData("rule_type",0);
                List<object> conditionIds = new List<object>();
                int id = 1;
                while (type > 0 ){
                    if ((type & 1) != 0) {
                        conditionIds.Add(id);
                    }
                    if(id == 6) {
                        // Condition 6 maps to the goods panel rather than a #condition div;
                        // passing null clears the deleted attribute and an empty string sets it.
                        Q("#goods_div").SetAttr("deleted",(type & 1) != 0 ? null : "");
                    } else {
                        Q("#condition div[type=" + id + "]").SetAttr("deleted", (type & 1) != 0 ? null : "");
                    }
                    
                    type >>= 1;
                    id += 1;
                }
                Q("#sel_rule").SetValue(conditionIds,true);

                // The rule number cannot be changed once the rule exists.
                Q("[field=rule_no]").SetState(ElementState.STATE_READONLY, 0);

            } else {
                // A new rule starts with mask 3, so conditions 1 and 2 are checked and shown. The
                // loop ends at id 2, leaving the goods panel as the markup has it.
                int type = 3;
                List<object> conditionIds = new List<object>();
                int id = 1;
                while (type > 0) {
                    if ((type & 1) != 0) {
                        conditionIds.Add(id);
                    }
                    Q("#condition div[type=" + id + "]").SetAttr("deleted", (type & 1) != 0 ? null : "");
                    type >>= 1;
                    id += 1;
                }
                Q("#sel_rule").SetValue(conditionIds, true);

                // Takes the next system number of kind "visit_rule" as the default rule number.
                var autoRuleNo = DB.Call("setting.SysNoCfg.getSysNO", "visit_rule");
                Q("[field='rule_no']").SetValue(autoRuleNo, true);
                
            }

            // Runs for both cases: args 0 only attaches the goods query, while an existing id
            // loads its goods rows.
            OnBindGoods(args);

            this.Maximize();
        }

        private void OnBindGoods(int ruleId) {
           
            if (ruleId != 0) {
                // Loads the goods rows already stored for this rule.
                Q("#goods_list").DbBind("setting.strategy.ReturnVisitRule.ruleGoods", ruleId);
            } else {
                // A new rule has no stored goods, so the query is attached without binding any
                // rows.
                Q("#goods_list").Xcall("attach", "setting.strategy.ReturnVisitRule.ruleGoods");
            }
        }

        [Click("#btn_reason")]
        void OnClickReason() {
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REVISIT);
            // Refreshes the list so reasons edited in the modal dialog appear.
            Q("#visit_type").DbRefresh();
        }

        [SelectChanged("#sel_rule")]
        private void ChangeRuleType(Element e, BehaviorArguments evt) {
            // The option's value attribute is the condition id, the same numbering as the
            // rule_type bits.
            var ruleType = evt.Source.AttrInt("value", 0);
            if(ruleType == 6) {
                Q("#goods_div").SetAttr("deleted",evt.Source.GetState(ElementState.STATE_CHECKED) ? null : "");
                if (!evt.Source.GetState(ElementState.STATE_CHECKED)) {
                    // Unchecking the goods condition marks every goods row deleted and changed and
                    // unchecks it. On save these rows are sent with deleted 1.
                    ForEach(element => {
                        element.SetAttr("deleted", "").SetAttr("changed", "").SetState(0, ElementState.STATE_CHECKED);
                    }, "#goods_list> tr:not(.header)");
                }
            } else {
                Q("#condition div[type=" + ruleType + "]").SetAttr("deleted", evt.Source.GetState(ElementState.STATE_CHECKED) ? null : "");
            }
        }

        [Click("#sel_rule>popup>div>button:first-child")]
        private void ClickSelAll(Element e, BehaviorArguments evt) {
            // Shows every condition panel and the goods panel; the goods rows themselves are left
            // as they are.
            Q("#condition").ForEach(el => {
                el.RemoveAttr("deleted");
            }, "div[type]");
            Q("#goods_div").RemoveAttr("deleted");
        }

        [Click("#sel_rule>popup>div>button:nth-child(2)")]
        private void ClickReset(Element e, BehaviorArguments evt) {
            // Hides all panels and marks every goods row deleted and changed, the same as
            // unchecking condition 6.
            Q("#condition").ForEach(el => {
                el.SetAttr("deleted", "");
            }, "div[type]");
            Q("#goods_div").SetAttr("deleted", "");
            ForEach(element => {
                element.SetAttr("deleted", "").SetAttr("changed", "").SetState(0, ElementState.STATE_CHECKED);
            }, "#goods_list> tr:not(.header)");
        }

        [Click("#btn_add")]
        [MouseClick("#btn_add_spec")]
        void OnNewGoodsSpec(Element e) {

            // Multiple selection is allowed; each returned spec id goes through AddGoods, so
            // duplicates are skipped.
            GoodsSpecSelectParams args = new GoodsSpecSelectParams() { Multiple = true };
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, args) == IDOK) {
                for (int i = 0; i < args.SpecIds.Count; i++) {
                    AddGoods(args.SpecIds[i]);
                }
            }
        }

        [MouseClick("#btn_add_suite")]
        void OnNewGoodsSuite(Element e) {
            GoodsSuiteSelectParams args = new GoodsSuiteSelectParams() { };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, args) == IDOK) {
                // A suite adds a single row, flagged as a suite.
                AddGoods(args.SuiteInfo.SuiteId, true);
            }
        }

        /// <summary>
        /// Rows are keyed by rec_id together with data-is_suite, so a spec and a suite with the
        /// same id are separate rows. A row already present and not deleted is left alone. A
        /// deleted one is restored and marked changed so the save undoes the deletion.
        /// </summary>
        void AddGoods(int specId, bool isSuite = false) {
            var el = Q("#goods_list>tr[rec_id=" + specId + "][data-is_suite=" + (isSuite ? 1 : 0) + "]");
            if (el != null) {
                if (el.AttrExists("deleted")) {
                    el.RemoveAttr("deleted");
                    el.SetAttr("changed", "");
                }
                return;
            }
            var item_list = Q("#goods_list");
            if (!isSuite) {
                Row row = DB.Row("goods.GoodsSpec.get", specId);
                var tr = Q("#goods_template > tr").Clone().AppendTo(item_list, true);
                // New rows are marked changed so OnSave sends them with deleted 0.
                tr.Bind(row, "spec_id", "goods.GoodsSpec.get").SetAttr("data-is_suite", 0).SetAttr("changed", "");
            } else {
                // The suite query receives the same id twice.
                Row row = DB.Row("goods_suite_get4", specId, specId);
                var tr = Q("#goods_template > tr").Clone().AppendTo(item_list, true);
                tr.Bind(row, "spec_id", "goods_suite_get4").SetAttr("data-is_suite", 1).SetAttr("changed", "");
            }
           
        }

        [Click("#btn_del")]
        void OnDelGoods(Element e) {
            var row = Q("#goods_list > tr:checked");
            if(row == null) {
                Alert("请选择要修改的单品!");
                return;
            }
            // Rows with a nonzero RecId are only marked deleted and changed, so the save can send
            // their removal. Rows whose RecId is 0 are destroyed outright.
            if(row.RecId() != 0) {
                row.SetAttr("deleted", "").SetAttr("changed", "");
                row.SetState(0, ElementState.STATE_CHECKED);
            } else {
                row.Destroy(true);
            }
        }

        [Click("#is_operator")]
        void OnChangeIsEnd() {
            // Checking is_operator disables #operator_id, and unchecking enables it again.
            var isEnd = Q("#is_operator").BoolValue;
            if(isEnd) {
                Q("#operator_id").SetState(ElementState.STATE_DISABLED, 0);
            } else {
                Q("#operator_id").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        [Click("#btn_save")]
        void OnSave() {
            if(!Validate()) {
                return;
            }
            // rule_type reads back as the array of checked condition ids.
            int[] type_arr = (int[])Q("[field=rule_type]").Value;
            if(type_arr == null || type_arr.Length == 0) {
                Alert("请选择赠品规则条件");
                return;
            }
            // When condition 6 is chosen, at least one goods row not marked deleted is required.
            if(Array.IndexOf(type_arr, 6) != -1) {
                if (!Exists("#goods_list>tr:not(.header):not([deleted])")) {
                    Alert("请选择货品");
                    return;
                }
            }
            // Collects fields not flagged not_update or not_insert.
            var inputs = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
            int type = 0;
            // Packs the ids back into the mask: condition t adds 1 << (t-1). For example, {1, 3,
            // 6} gives 1 + 4 + 32 = 37, the reverse of OnLoad.
            foreach(int t in (int[])inputs["rule_type"]) {
                type += 1 << (t - 1);
            }
            inputs["rule_type"] = type;

            // Multi-select values are sent as comma-separated id strings.
            if (inputs["shop_list"] != null) {
                inputs["shop_list"] = string.Join(",", (int[])inputs["shop_list"]);
            }
            if (inputs["warehouse_list"] != null) {
                inputs["warehouse_list"] = string.Join(",", (int[])inputs["warehouse_list"]);
            }

            List<Object> specParams = new List<object>();

            // Only rows marked changed are sent, each with deleted 1 or 0, so unchanged rows stay
            // as stored.
            ForEach(element => {
                if(element.AttrExists("deleted")) {
                    specParams.Add(new Dictionary<string, object> {
                        {"spec_id", element.RecId()},
                        {"is_suite", element.AttrInt("data-is_suite", 0)},
                        {"deleted", 1}
                    });
                } else {
                    specParams.Add(new Dictionary<string, object> {
                        {"spec_id", element.RecId()},
                        {"is_suite", element.AttrInt("data-is_suite", 0)},
                        {"deleted", 0}
                    });
                }
            }, "#goods_list> tr[changed]");
            
            // args 0 inserts a new rule; any other value updates that id.
            if (args == 0) {               
                DB.Call("setting.strategy.ReturnVisitRule.insert", inputs,specParams);
            } else {
                DB.Call("setting.strategy.ReturnVisitRule.update", args, inputs,specParams);
            }
            EndDialog(1);
        }
    }
}
