/*
 * Lets the user edit a list of strategy rule sets in place. Rows come from a bound query. The
 * change button marks the selected row editable, and the new button appends a copy of a hidden
 * template row. Save sends every row marked changed in one batch, then rebinds the list.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "递交策略集", View = "setting/strategy/strategy_policy_rule_set.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP, Width = 400, Height = 300)]
    internal class StrategyPolicyRuleSetWindow : BaseWindow<Object>
    {
        public StrategyPolicyRuleSetWindow() { }

        protected override void OnLoad()
        {
            Q("#rule_set_list").DbBind("setting.strategy.StrategyPolicy.getRuleSetList");
        }

        [Click("#btn_chg")]
        void OnClickChange()
        {
            Element tr = Q("#rule_set_list").SelectedRow();
            if (tr == null) return;
            // Only the presence of the edit attribute is set here; its value is left empty.
            tr.SetAttr("edit", string.Empty);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            Element newtr = Q("#rule_set_list_temp > tr");
            // Cloning keeps the template row in place, so each click adds another copy.
            Q("#rule_set_list").Append(newtr.Clone());
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<object> changeList = new List<object>();
            List<Element> trList = Q("#rule_set_list").FindAll("tr[changed]");
            trList.ForEach(tr => {
                int recId = tr.RecId();
                string name = tr.Field("set_name").StringValue.Trim();
                if (name == string.Empty)
                {
                    // A blank new row is dropped silently; return only leaves this lambda, so the
                    // loop goes on to the next row.
                    if (recId == 0) return;
                    // A blank name on an existing row aborts the whole save before anything is
                    // sent.
                    throw new AlertException("策略名不能为空");
                }
                else
                {
                    // Type is read only for new rows; existing rows send 0.
                    int type = 0;
                    if (recId == 0)
                    {
                        type = tr.Field("type").IntegerValue;
                    }
                    changeList.Add(new { Id = recId, Name = name, Type = type });
                }
            });
            // Reached when no row changed or when every changed row was a blank new one.
            if (changeList.Count == 0)
            {
                Alert("无修改", false, "旺店通ERP旗舰版");
                return;
            }
            DB.Call("setting.strategy.StrategyPolicy.saveRuleSet", new object[] { changeList });
            Alert("保存成功", false, "旺店通ERP旗舰版");
            Q("#rule_set_list").DbRefresh();
        }

    }


}
