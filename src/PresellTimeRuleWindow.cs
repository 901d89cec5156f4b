/*
 * Edits presell date extraction rules in an inline table: rows are added from a template or marked
 * editable, and only rows that carry the edit attribute are validated and saved together. Deleting
 * a stored rule goes straight to the database, while an unsaved row is simply removed.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/presell_time_rule.html", Title = "预售日期提取"
        , Style = Style.WS_THICKFRAME
        , Width = 900, Height = 500, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class PresellTimeRuleWindow : BaseWindow<Object>
    {
        public PresellTimeRuleWindow() { }

        protected override void OnLoad()
        {
            Q("#rule_list").DbBind("setting.strategy.PresellTimeRule.all");
        }

        [Click("#btn_new")]
        void OnAddKeyword()
        {
            // The edit attribute marks the cloned template row as changed, so OnSaveRule picks it
            // up.
            var item = Q("#rule_list_temp > tr").Clone().SetAttr("edit", String.Empty, true);

            Q("#rule_list").Append(item, true);
        }

        [Click("#btn_modify"), DblClickTR("#rule_list")]
        void OnModifyKeyword()
        {

            var item = Q("#rule_list").SelectedRow();
            if (item == null) { Alert("请选择策略"); return; }

            item.SetAttr("edit", String.Empty, true);
        }

        [Click("#btn_delete")]
        void OnDeleteKeyword()
        {
            var item = Q("#rule_list").SelectedRow();
            if (item == null) { Alert("请选择策略"); return; }

            int id = item.RecId();
            if (id == 0)
            {
                // A record id of 0 is a row that has not been saved yet, so it is removed without
                // a confirmation or a database call.
                item.Destroy(true, true);
                return;
            }

            if (!Confirm("确定删除该策略吗？")) return;
            DB.Call("setting.strategy.PresellTimeRule.delete", id);
            item.Destroy(true, true);
            Alert("删除成功");
        }

        [Click("#btn_save")]
        void OnSaveRule()
        {
            var rule_list = Q("#rule_list");
            // Collects the listed fields only from rows marked edit; rows that were not touched
            // are not sent.
            var guardFields = rule_list.Fields("tr[edit]", "rec_id",
            "goods_keyword", "spec_keyword", "keyword_type", "date_type", "date_postfix"
            ,"shop_list","priority", "is_deleted","delay_time");
            if (guardFields.Count == 0) { Alert("数据未修改，无需保存"); return; }
            foreach (var store in guardFields)
            {
                string delayTime = store["delay_time"].ToString();
                // An empty delay is allowed; any other non-numeric value stops the whole save, so
                // no row is saved if one row fails.
                if (!String.Empty.Equals(delayTime) && !Utils.IsNumeric(delayTime)) { Alert("延后天数只能为整数"); return; }
                int keywordType = store["keyword_type"].ToInteger();
                string specKeyword = store["spec_keyword"].ToString();
                // For example, keyword_type 2 with a non-empty spec keyword is rejected; only type
                // 1 may carry one.
                if (keywordType != 1 && !String.Empty.Equals(specKeyword))
                {
                    Alert("提取来源为‘从编号中提取’时,不可填写规格关键字"); return;
                }
                var shopList = store["shop_list"];
                if (shopList == null || String.IsNullOrEmpty(shopList.ToString())) { Alert("请指定策略生效店铺"); return; }
            }

            DB.Call("setting.strategy.PresellTimeRule.save", guardFields);
            rule_list.DbRefresh();
            Alert("保存成功");
          }
    }
}
