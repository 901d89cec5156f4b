/*
 * Provides a rule editor for quick trade operations, built as an abstract base window plus a
 * merge-rule subclass. The base binds the rule list for its type and loads a rule on double-click
 * or from the window args. On save or execute it gathers the #base_info inputs into a dictionary,
 * runs the sign-type and order-range checks, lets the subclass add its own fields, then creates or
 * updates the rule through DB calls. The subclass sets type 2, loads system settings and saved
 * searches before the base load, and maps stored rule fields back onto radio widgets. The ruleId
 * field is the shared state: 0 means an unsaved new rule, and save, execute and log all read it.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using System.Collections;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Subclasses must set type before calling base.OnLoad, because the list query, setDefault,
    /// createRule, updateRule and executeCheckRule all pass it.
    /// </summary>
    abstract class TradeQuickRuleBaseWindow : BaseWindow<TradeQuickOpearteParams>
    {

        /// <summary>
        /// Rule category for the server calls; the merge subclass uses 2.
        /// </summary>
        protected int type;
        /// <summary>
        /// Id of the rule in the form; 0 means a new rule, so SaveImpl creates instead of updating
        /// and the log button does nothing.
        /// </summary>
        protected int ruleId;

        /// <summary>
        /// When opened with a positive rule id, that rule is loaded and the execute button is
        /// disabled and hidden, leaving only editing and saving; with no args or an id of 0 the
        /// form starts blank.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#rule_list").DbBind("sales.TradeQuickOperate.query", new object[] { type });
            if (args != null && args.ruleId > 0)
            {
                ruleId = args.ruleId;
                LoadRuleInfo();
                Q("#btn_exec").SetState(ElementState.STATE_DISABLED).SetStyleAttr("display", "none");
            }
        }

        protected abstract void LoadRuleInfo();


        protected abstract void OnResetRuleInfo();

        protected abstract void FillExtraRuleInfo(Dictionary<string, object> ruleInfo);

        [DblClickTR("#rule_list>tr")]
        void OnDbClickRule(Element e)
        {
            // The row's record id becomes ruleId, so later saves update this rule.
            Element ruleTr = e.SelectParent("tr");
            if (ruleTr == null)
            {
                Alert("选择规则无效，请重新选择!");
                return;
            }
            ruleId = ruleTr.RecId();
            LoadRuleInfo();
        }

        /// <summary>
        /// Resets the form to a new rule: ruleId 0, edits emptied, checkboxes unchecked, and the
        /// value 0 radios chosen. The subclass then resets its own fields, and the sign-type
        /// handler hides the flag and label rows again.
        /// </summary>
        [Click("#btn_new_rule")]
        void OnClickNewRule()
        {
            ruleId = 0;
            ForEach(el => el.SetValue(string.Empty), "edit");
            ForEach(el => el.SetState(0, ElementState.STATE_CHECKED), "widget[type=checkbox]");
            Q("#flag").SetValue(0);
            Q("#label").SetValue(string.Empty);
            Q("widget[name=order_range][value=0]").SetValue(true);
            Q("widget[name=sign_type][value=0]").SetValue(true);
            OnResetRuleInfo();
            OnAfterOperateTypeChange();
        }

        /// <summary>
        /// After confirmation, makes the row's rule the default for this type, refreshes the list
        /// to show the change, and loads that rule into the form.
        /// </summary>
        [Click("#set_default")]
        void OnDefaultChange(Element e)
        {
            Element ruleTr = e.SelectParent("tr");
            if (ruleTr == null)
            {
                Alert("请选择策略");
                return;
            }

            string msg = "确定要将“" + ruleTr.Field("rule_name").Value + "”设置为默认策略?（已设置的默认策略将被取消）";
            if (!Confirm(msg))
            {
                return;
            }
            DB.Call("sales.TradeQuickOperate.setDefault", ruleTr.RecId(), type);
            Q("#rule_list").DbRefresh();
            ruleId = ruleTr.RecId();
            LoadRuleInfo();
        }

        [MouseClick("#delete")]
        void OnClickDelete(Element e, MouseArguments evt)
        {
            // Only clicks on the delete icon count; a click elsewhere in the cell is ignored.
            if (!evt.IsOnIcon)
            {
                return;
            }
            if (!Confirm("确定要删除该规则吗？"))
            {
                return;
            }
            Element ruleTr = e.SelectParent("tr");
            DB.Call("sales.TradeQuickOperate.delete", ruleTr.RecId());
            // The row is removed locally instead of refreshing the list, then the form is reset to
            // a new rule.
            ruleTr.Destroy();
            Alert("删除成功");
            OnClickNewRule();
        }

        /// <summary>
        /// Shows the widget that matches the sign type: 0 hides both #trade_flag and #trade_label,
        /// 1 shows the flag, 2 shows the label, and any other value leaves display as it is.
        /// </summary>
        [ButtonStateChanged("widget[name='sign_type']")]
        protected void OnAfterOperateTypeChange()
        {
            switch (Q("widget[name=sign_type]:checked").AttrInt("value"))
            {
                case 0:
                    Q("#trade_flag").SetStyleAttr("display", "none");
                    Q("#trade_label").SetStyleAttr("display", "none");
                    break;
                case 1:
                    Q("#trade_flag").SetStyleAttr("display", "block");
                    Q("#trade_label").SetStyleAttr("display", "none");
                    break;
                case 2:
                    Q("#trade_flag").SetStyleAttr("display", "none");
                    Q("#trade_label").SetStyleAttr("display", "block");
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Requires a trade_label when sign type 2 is checked, then records the sign type. The
        /// indexer throws if the inputs hold no trade_label key, and Add throws if sign_type is
        /// already present.
        /// </summary>
        protected void signTypeCheck(Dictionary<string, object> ruleInfo)
        {
            int signType = Q("widget[name=sign_type]:checked").AttrInt("value");
            //如果是订单加标记,则校对标签
            if (signType == 2)
            {
                object labelObj = ruleInfo["trade_label"];
                if (labelObj == null || string.IsNullOrEmpty(labelObj.ToString()))
                {
                    throw new AlertException("请选择操作后要追加的标签");
                }
            }
            ruleInfo.Add("sign_type", signType);
        }

        /// <summary>
        /// Range 3 uses a saved search, so #query_type must not be -1, the value OnOrderRangeChange
        /// sets for the other ranges.
        /// </summary>
        protected void orderRangeCheck()
        {
            int orderRange = Q("widget[name=order_range]:checked").AttrInt("value");
            if (orderRange == 3)
            {
                if (Q("#query_type").IntegerValue == -1)
                {
                    throw new AlertException("请选择常用搜索条件");
                }
            }
        }
        
        /// <summary>
        /// A new rule gets the id returned by createRule, and the list is refreshed to show it. For
        /// an existing rule only the visible row's name is patched after the update.
        /// </summary>
        protected void SaveImpl(Dictionary<string, object> ruleInfo)
        {
            if (ruleId == 0)
            {
                ruleId = (int)DB.Call("sales.TradeQuickOperate.createRule", type, ruleInfo);
                Q("#rule_list").DbRefresh();
            }
            else
            {
                DB.Call("sales.TradeQuickOperate.updateRule", ruleId, type, ruleInfo);
                // Matches the visible row by rec_id; for rule 15 the selector ends in
                // [rec_id='15'].
                Element ruleTr = Q("#rule_list").Q(":root > tr:not([hidden])[rec_id='" + ruleId + "']");
                ruleTr.Field("rule_name").SetText(ruleInfo["rule_name"]);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Validation runs first; the checks below throw AlertException, which ends the save
            // before any DB call.
            if (!Validate())
            {
                return;
            }

            Element root = Q("#base_info");
            // Collects fields marked [field], skipping any flagged not_update or not_insert.
            Dictionary<string, object> ruleInfo = root.Inputs("[field]:not([not_update]):not([not_insert])");
            //保存规则
            signTypeCheck(ruleInfo);
            // Order range 3 requires a saved search; the exec path runs this check as well.
            orderRangeCheck();
            FillExtraRuleInfo(ruleInfo);
            SaveImpl(ruleInfo);
            Alert("保存成功");
        }

        /// <summary>
        /// Saves the current rule the same way OnClickSave does, then asks about the target trades
        /// by order range before the server executes the rule.
        /// </summary>
        [Click("#btn_exec")]
        void OnExec()
        {
            if (!Confirm("执行将保存当前规则并执行，确认继续执行？"))
            {
                return;
            }
            if (!Validate())
            {
                return;
            }

            Element root = Q("#base_info");
            Dictionary<string, object> ruleInfo = root.Inputs("[field]:not([not_update]):not([not_insert])");
            //保存规则
            signTypeCheck(ruleInfo);
            orderRangeCheck();
            FillExtraRuleInfo(ruleInfo);
            SaveImpl(ruleInfo);

            // Range 0 needs selected trades from args. Range 1 counts trades for the caller's
            // query and asks for confirmation. Range 2 counts with an empty filter, which the
            // prompt calls all trades awaiting review, and asks twice. Range 3 goes straight to
            // execution.
            int orderRange = Q("widget[name=order_range]:checked").AttrInt("value");
            if (orderRange == 0)
            {
                // The rule is already saved here, so this return and the cancels below keep the
                // save but skip execution.
                if (args.tradeIdList == null || args.tradeIdList.Count == 0)
                {
                    Alert("没有选中订单");
                    return;
                }
            }
            else if (orderRange == 1)
            {
                Dictionary<string, object> tradeIds = DB.Call("sales.TradeCheck.getTradeCount",
                    args.queryParams, 0).ToDictionary();
                int count = tradeIds.Integer("count");
                if (!Confirm("是否按当前搜索条件对订单进行操作?（当前订单数:" + count + "）"))
                {
                    return;
                }
            }
            else if (orderRange == 2)
            {
                Dictionary<string, object> tradeIds = DB.Call("sales.TradeCheck.getTradeCount",
                    new Dictionary<string, object>(), 0).ToDictionary();
                int count = tradeIds.Integer("count");
                if (!Confirm("是否对当前待审核的全部订单进行操作？（对全部待审核订单执行风险较大，请谨慎操作！当前订单数:" + count + "）"))
                {
                    return;
                }
                else if (!Confirm("确认继续操作?"))
                {
                    return;
                }
            }

            //执行规则
            DB.Call("sales.TradeQuickOperate.executeCheckRule", ruleId, type, args.queryParams, args.tradeIdList);
            // Results are only reported later in the history view; after this alert, the type is
            // stored in local config as the last used operator type.
            Alert("执行成功,稍后请在历史处理结果界面查看");

            //最后使用的助手类型
            LDB.Cfg["last_check_assist_operator_type"] = type;
        }

        [Click("#btn_log")]
        void OnClickLog()
        {
            // An unsaved rule has no log, so nothing opens.
            if (ruleId == 0)
            {
                return;
            }

            DoModal<TradeQuickOperateLogWindow, int>(null, ruleId);
        }




        /// <summary>
        /// Builds a LIKE pattern for a key's saved searches; "trade_check" gives
        /// qc_trade_check--3--%. It then loads the top level, which is parent tag 0.
        /// </summary>
        protected void LoadCommonByKey(string key)
        {
            key = "qc_" + key + "--3--%";
            LoadCommonByParent(key, 0, string.Empty);
        }

        /// <summary>
        /// Walks the saved-search tree recursively, reading rows highest priority first and
        /// skipping rows whose data fails to decode. Rows without qps are groups: their memo
        /// becomes a prefix, and their tag becomes the parent tag for the next level. Rows with qps
        /// become options in the #query_type popup.
        /// </summary>
        protected void LoadCommonByParent(string key, int parentTag, string memo)
        {
            RowSet rows = LDB.Rows("select key,data,user_id,is_builtin,priority from user_data where key like ? and parent_tag=? and user_id =0 order by priority desc", key, parentTag);
            foreach (Row row in rows)
            {
                string rowkey = (string)row["key"];
                // The text after "--3--" (5 characters) is the node's tag; qc_trade_check--3--12
                // gives 12, which is used as the option value or as the child parent tag.
                int pos = rowkey.IndexOf("--3--");
                string s = rowkey.Substring(pos + 5);
                string subMemo = string.Empty;
                IDictionary<string, object> dataObj = (IDictionary<string, object>)JSON.SafeDecode((string)row["data"], null);
                if (dataObj == null)
                    continue;
                if (!dataObj.ContainsKey("qps"))
                {
                    // Adds the group's memo and a dash to the prefix; a group memo "Daily" makes
                    // child options read "Daily-" plus their own memo.
                    subMemo = memo + dataObj["memo"] + "-";
                    LoadCommonByParent(key, s.ToInteger(), subMemo);
                }
                else
                {
                    Element optionEle = new Element("option", memo + dataObj["memo"]);
                    optionEle.SetAttr("value", s).SetAttr("data", row["data"]).SetAttr("parent_tag", parentTag)
                        .SetAttr("is_builtin", row["is_builtin"]).SetAttr("priority", row["priority"]).SetState(ElementState.STATE_EXPANDED);
                    Q("#query_type > popup").Append(optionEle);
                }
            }
        }
    }


    /// <summary>
    /// Merge rule editor for type 2; it adds order range, merge rule and same-logistics fields to
    /// the base rule form.
    /// </summary>
    [Window(View = "sales/trade_check/trade_merge_rule.html",
            Title = "快速合并规则", Style = Style.WS_POPUP,
            Width = 1024, Height = 768)]
    
    class TradeQuickMergeRuleWindow : TradeQuickRuleBaseWindow
    {
        public TradeQuickMergeRuleWindow() {}

        protected override void OnLoad()
        {
            // Set before base.OnLoad, which binds the rule list with this type.
            type = 2;
            LoadKeys();
            // Saved searches are loaded before the base load, which may then select the search
            // stored in a rule.
            LoadCommonByKey("trade_check");
            base.OnLoad();
        }

        /// <summary>
        /// Adds the checked order range and merge rule values, and stores merge_same_logistics from
        /// the collected inputs as an integer; that indexer throws if #base_info produced no such
        /// field.
        /// </summary>
        protected override void FillExtraRuleInfo(Dictionary<string, object> ruleInfo)
        {
            ruleInfo.Add("order_range", Q("widget[name=order_range]:checked").AttrInt("value"));
            ruleInfo.Add("merge_rule", Q("widget[name=merge_rule]:checked").AttrInt("value"));
            ruleInfo["merge_same_logistics"] = ruleInfo["merge_same_logistics"].ToInteger();
        }

        /// <summary>
        /// Binds the stored rule into #base_info, selects the radios from order_range, sign_type
        /// and merge_rule, and restores the saved search when user_data_id is present. The display
        /// handlers run last so the visible sections match the selections.
        /// </summary>
        protected override void LoadRuleInfo()
        {
            Row ruleInfo = DB.Row("sales.TradeQuickOperate.getRuleInfo", ruleId);
            Q("#base_info").Bind(ruleInfo);

            int rangeType = ruleInfo["order_range"].ToInteger();
            int signType = ruleInfo["sign_type"].ToInteger();
            int mergeRule = ruleInfo["merge_rule"].ToInteger();

            if (ruleInfo.ContainsKey("user_data_id"))
            {
                Q("#query_type").SetValue(ruleInfo["user_data_id"]);
            }

            Q(string.Format("widget[name=order_range][value={0}]", rangeType)).SetValue(true);
            Q(string.Format("widget[name=sign_type][value={0}]", signType)).SetValue(true);
            Q(string.Format("widget[name=merge_rule][value={0}]", mergeRule)).SetValue(true);

            DisplayMergeRule();
            OnAfterOperateTypeChange();
            // Runs after the saved search is restored, so for any range but 3 it resets
            // #query_type to -1.
            OnOrderRangeChange();
        }

        /// <summary>
        /// Sets the subclass radios to value 0 and refreshes merge-rule visibility;
        /// OnOrderRangeChange then clears the saved search because range 0 is not 3.
        /// </summary>
        protected override void OnResetRuleInfo()
        {
            Q("widget[name=order_range][value=0]").SetValue(true);
            Q("widget[name=sign_type][value=0]").SetValue(true);
            Q("#flag").SetValue(0);
            Q("#label").SetValue(string.Empty);
            Q("widget[name=merge_rule][value=0]").SetValue(true);
            DisplayMergeRule();
            OnOrderRangeChange();
        }

        [ButtonStateChanged("widget[name='merge_rule']")]
        void DisplayMergeRule()
        {
            // Merge rule 1 shows both label rows and 0 hides them; other values leave them
            // unchanged.
            switch (Q("widget[name=merge_rule]:checked").AttrInt("value"))
            {
                case 0:
                    Q("#rule_allow_label").SetStyleAttr("display", "none");
                    Q("#rule_same_label").SetStyleAttr("display", "none");
                    break;
                case 1:
                    Q("#rule_allow_label").SetStyleAttr("display", "block");
                    Q("#rule_same_label").SetStyleAttr("display", "block");
                    break;
                default:
                    break;
            }
        }


        /// <summary>
        /// Fetches system settings in one batch for every element with a key attribute and writes
        /// each value into its element. The keyed widgets are then disabled, so they are read only
        /// here, together with the allow-merge trade label setting.
        /// </summary>
        void LoadKeys()
        {
            List<string> keys = new List<string>();
            A("[key]").ForEach(el => keys.Add(el.Attr("key")));

            IDictionary<string, object> values = (IDictionary<string, object>)DB.Call("setting.SysSetting.getBatch", keys);

            foreach (var pair in values)
            {
                string key = pair.Key;
                Element element = Q(string.Format("[key={0}]", key));
                if (element == null)
                {
                    continue;
                }

                LoadValue(element, key, pair.Value);

                if (element.AttrExists("value_type_auto_dropdown"))
                {
                    // After loading, auto-dropdown elements keep their first child's text as
                    // old_value.
                    element.SetAttr("old_value", element.Child(0).GetText());
                }
            }
            DisableKeys(keys);
            //禁止订单标记.
            Q("#set_allow_merge_trade_label").SetState(ElementState.STATE_DISABLED);
        }

        /// <summary>
        /// For CTL_NO elements the value selects the member of the key's name group with the same
        /// value, so 1 checks [name=key][value='1']; if none matches, nothing is set. Other
        /// elements take the value directly.
        /// </summary>
        void LoadValue(Element element, string key, object value)
        {
            if (element.CtrlType() == CtlType.CTL_NO)
            {
                int i = value.ToInteger();
                Element v = Q(string.Format("[name={0}][value='{1}']", key, i));
                if (v != null)
                {
                    v.SetValue(true, false);
                }
            }
            else
            {
                element.SetValue(value, false);
            }
        }

        void DisableKeys(List<string> keys)
        {
            //禁止这些项
            if (keys == null || keys.Count <= 0)
            {
                return;
            }

            foreach (string k in keys)
            {
                // Every child except the caption is disabled, so the caption keeps its normal
                // state.
                Element el = Q(string.Format("widget[key={0}]", k));
                el.Children.ForEach(e =>
                {
                    if (!e.TagName.Equals("caption"))
                    {
                        e.SetState(ElementState.STATE_DISABLED);
                    }
                });

            }
        }

        [ButtonStateChanged("widget[name='order_range']")]
        void OnOrderRangeChange()
        {
            int orderRange = Q("widget[name=order_range]:checked").AttrInt("value");

            //当适用范围不是自定义时不使用常用搜索条件
            if (orderRange != 3) Q("#query_type").SetValue(-1);
        }

    }
}
