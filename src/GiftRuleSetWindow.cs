/*
 * Edits the list of gift rule sets, which is bound from the backend on load. Change puts the
 * selected row into edit mode, and new appends an editable row marked changed. Save sends every
 * changed row as a (record id, trimmed name) pair in one call, then clears the changed marks.
 */
using System;
using System.Collections.Generic;

using LorreZo.Model;

using Htmlayout;

namespace LorreZo.Control
{
    [Window(Title = "赠品策略集",View = "setting/strategy/gift_rule_set.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 400, Height = 300)]
    class GiftRuleSetWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#gift_rule_set_list").DbBind("setting.strategy.GiftRule.getRuleSetList");
        }

        [Click("#btn_chg")]
        private void OnClickChange()
        {
            var curEle = Q("#gift_rule_set_list").SelectedRow();
            if (null == curEle)
            {
                return;
            }
            curEle.SetAttr("edit", string.Empty);
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            var ele = new Element("tr")
                .SetAttr("changed", string.Empty)
                .SetAttr("edit", string.Empty);
            ele.Append(new Element("td").SetAttr("field", "set_name"));
            Q("#gift_rule_set_list").Append(ele);
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<object> changeList = new List<object>();
            var changedRule = Q("#gift_rule_set_list").FindAll("tr[changed]");
            changedRule.ForEach(tr =>
            {
                // A record id of 0 means the row is not yet saved. An empty name on such a row is
                // skipped, but on an existing row it throws and aborts the save before any call.
                var row_id = tr.RecId();
                var set_name = tr.Field("set_name").StringValue.Trim();
                if (set_name == string.Empty)
                {
                    if (row_id == 0)
                    {
                        return;
                    }
                    throw new AlertException("策略名不能为空");
                }
                changeList.Add(new Tuple<int, string>(row_id, set_name));
            });
            // No call is made when nothing is left to send.
            if (changeList.Count == 0)
            {
                Alert("无修改", false, "云仓ERP旗舰版");
                return;
            }
            DB.Call("setting.strategy.GiftRule.saveRuleSet", changeList);
            // Marks are cleared only after the call returns, so a failing call leaves the rows
            // marked.
            changedRule.ForEach(tr =>
            {
                tr.RemoveAttr("changed");
            });
            Alert("保存成功", false, "云仓ERP旗舰版");
        }
    }
}
