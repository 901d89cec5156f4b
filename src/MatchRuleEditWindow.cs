/*
 * Edits one payment matching rule in a dialog whose argument is the rule id; a value of zero or
 * less opens an empty form. Two cascading selects drive the form: choosing a main item reloads the
 * sub item list, and choosing a key item reloads the key sub item list, each through a bind_select
 * call. Saving validates the fields, sends the updatable inputs through one call and closes the
 * dialog with 1.
 */
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(View = "finance/payment/match_rule_edit.html",
        Title = "新建规则",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 400, Height = 350)]
    class MatchRuleEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {

            if (args > 0)
            {
                // Each parent select is set before its change handler runs, so the dependent list
                // is already filled when the form binding sets the child value.
                Row rule = DB.Row("finance.AlipayMatchRule.getRuleAdapter", args);
                Q("#item_name").SetValue(rule["item_id"],true);
                OnChgMainItem();
                Q("#key_item").SetValue(rule["key_item_id"],true);
                OnChgKeyItem();
                Q("#rule_info").Bind(rule, "rule_id");
                // The main item, sub item and rule number are locked when editing an existing
                // rule.
                Q("#item_name").SetState(ElementState.STATE_DISABLED,0,true);
                Q("#sub_item_name").SetState(ElementState.STATE_DISABLED,0,true);
                this.Field("rule_no").SetState(ElementState.STATE_DISABLED, 0, true);
                SetTitle("修改规则");
            }
        }

        [SelectChanged("#item_name")]
        void OnChgMainItem()
        {
            int item_id = this.Field("item_id").IntegerValue;
            // Zero is the placeholder for no main item, so every sub item option except the zero
            // one is removed and the sub item is reset to zero without a server call.
            if (item_id == 0)
            {
                Q("#sub_item_name").A(":root option:not([value='0'])").ForEach(o => o.Destroy(true, true));
                Q("#sub_item_name").SetValue(0, true);
                return;
            }

            Q("#sub_item_name").Xcall("bind_select", "finance.AlipayMatchRule.getItemsAdapter", item_id);
        }

        [SelectChanged("#key_item")]
        void OnChgKeyItem()
        {
            int key_item_id = this.Field("key_item_id").IntegerValue;
            // The key item uses -1 rather than 0 as its empty value, so its reset keeps only the
            // -1 option.
            if (key_item_id == -1)
            {
                Q("#key_sub_item").A(":root option:not([value='-1'])").ForEach(o => o.Destroy(true, true));
                Q("#key_sub_item").SetValue(-1, true);
                return;
            }

            Q("#key_sub_item").Xcall("bind_select", "finance.AlipayMatchRule.getRawSubItemsAdapter", key_item_id);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!CheckValid())
                return;

            var input = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
            int rule_id = Q("#rule_info").RecId();
            // rule_id comes from the record bound to #rule_info in OnLoad, not from an input
            // field.
            input["rule_id"] = rule_id;
            DB.Call("finance.AlipayMatchRule.saveRule", input);
            EndDialog(1);
        }

        bool CheckValid()
        {
            if(this.Field("rule_no").StringValue == string.Empty)
            {
                Alert("规则编号不能为空");
                return false;
            }

            if (this.Field("item_id").IntegerValue == 0)
            {
                Alert("请选择主项目");
                return false;
            }

            if (this.Field("payment_item_id").IntegerValue == 0)
            {
                Alert("请选择子项目");
                return false;
            }

            int key_item_id = this.Field("key_item_id").IntegerValue;
            // With key item -1 the user must first confirm the choice, and then a key sub item or
            // a keyword must be given; for example key item -1, key sub item -1 and an empty
            // keyword is rejected after the confirm.
            if (key_item_id == -1)
            {
                if (!Confirm("主财务类型确定选择全部吗?"))
                    return false;
                if (this.Field("key_sub_item_id").IntegerValue == -1 
                    && this.Field("keyword").StringValue == string.Empty)
                {
                    Alert("主财务类型、子财务类型、备注关键字至少要填一项");
                    return false;
                }
            }
            return true;
        }
    }
}
