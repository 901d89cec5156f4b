/*
 * Edits a per-shop list of paid-amount rules in a child window, where each rule has a comparator
 * and one or two amounts. Rows are loaded from the database, added per shop through a multi-select
 * dialog, and deleted while their stored ids are kept for the save. All rows can also be
 * overwritten with one selected rule. Saving validates each row in turn, splits the rows into new
 * ones (rec id 0) and changed ones, and sends both lists with the deleted ids in one call. Amount
 * 2 is editable and saved only when the comparator is between.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(Title = "店铺订单实收金额设置", View = "setting/strategy/shop_paid_condition.html",
    Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP, Width = 720, Height = 640)]
    public class ShopPaidRuleWindow : BaseWindow<Object> {

        /// <summary>
        /// Comparator codes held in each row's comparator field. Only COMPARATOR_BETWEEN is treated
        /// specially here: it enables, checks and saves amount2.
        /// </summary>
        public const byte COMPARATOR__EQUALS = 0x00;
        public const byte COMPARATOR_GRATER_THAN_EQUALS = 0x01;
        public const byte COMPARATOR_GRATER_THAN = 0x02;
        public const byte COMPARATOR_LESS_THAN_EQUALS = 0x03;
        public const byte COMPARATOR_LESS_THAN = 0x04;
        public const byte COMPARATOR_BETWEEN = 0x05;

        [Bind("#shop_paid_rule_list")]
        private Element ruleList;

        /// <summary>
        /// Rec ids of stored rows removed since load, sent with the save call. Rows that were never
        /// stored (rec id 0) are not added.
        /// </summary>
        List<int> deleteIdList = new List<int>();

        public ShopPaidRuleWindow() {
        }

        protected override void OnLoad() {
            ruleList.DbBind("setting.strategy.ShopPaidRule.query");
        }

        [Click("#btn_new")]
        private void OnNewRule() {
            ShopMultiSelectParams param = new ShopMultiSelectParams();
            // Starts as the list itself and ends as the last row added, which is then checked and
            // scrolled to.
            Element newElement = ruleList;
            if (DoModal<ShopMultiSelectWindow, ShopMultiSelectParams>(null, param) == IDOK) {
                if (param.shopIdList.Count > 0) {
                    for(int i = 0; i < param.shopIdList.Count; i++) {
                        int shopId = param.shopIdList[i];
                        // The name is read at the same index as the id, so shopNameList must match
                        // shopIdList in order and length.
                        String shopNo = param.shopNameList[i];
                        // A shop that already has a row stops the loop with an alert, but rows
                        // added earlier in the same pass stay in the list.
                        if (ruleList.Children.Where(o => o.GetData("shop_id", 0) == shopId).Count() > 0) {
                            Alert("店铺[" + shopNo + "]已存在策略");
                            return;
                        }
                        Dictionary<string, object> valMap = new Dictionary<string, object>();
                        valMap["shop_name"] = shopNo;
                        // The clone is marked edit, appended, and tagged with shop_id, which the
                        // duplicate check and the save both read.
                        newElement = Q("#shop_paid_rule_list_temp > tr").Clone().SetAttr("edit")
                            .AppendTo(ruleList).SetData("shop_id", shopId);
                        newElement.Bind(valMap);
                        // Every cell is enabled first; amount2 is then disabled again, because it
                        // is enabled only while the comparator is between.
                        newElement.ForEach(delegate (Element e) {
                            e.SetState(0, ElementState.STATE_DISABLED);
                        }, "td");
                        newElement.Field("amount2").SetState(ElementState.STATE_DISABLED, 0);
                    }
                    ruleList.UnselectAll();
                    newElement.SetState(ElementState.STATE_CHECKED).ScrollToView();
                }
            }
        }

        [Click("#btn_delete")]
        private void OnDeleteRule() {
            List<Element> el = ruleList.SelectedRows();
            if (el.Count == 0) {
                Alert("未选中策略");
                return;
            }
            // Rows disappear at once, but the database delete for stored ids happens only on save.
            el.ForEach(o => {
                if (o.RecId() != 0) {
                    deleteIdList.Add(o.RecId());
                }
                o.Destroy(true);
            });
        }

        [Click("#btn_save")]
        private void OnSaveRule() {
            List<Dictionary<string, object>> newRecords = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> modRecords = new List<Dictionary<string, object>>();

            // Validation stops at the first bad row and selects it; then nothing is saved, not
            // even rows that passed.
            foreach (Element rule in ruleList.Rows()) {
                if (!validateData(rule)) {
                    ruleList.UnselectAll();
                    rule.SetState(ElementState.STATE_CHECKED).ScrollToView();
                    return;
                }
                int comparator = rule.Field("comparator").IntegerValue;

                Dictionary<string, object> record = new Dictionary<string, object>();
                record["rec_id"] = rule.RecId();
                record["shop_id"] = rule.GetData("shop_id", 0);
                record["comparator"] = rule.Field("comparator").IntegerValue;
                record["amount1"] = rule.Field("amount1").DecimalValue;
                // amount2 is left out of the record unless the comparator is between.
                if (comparator == COMPARATOR_BETWEEN) {
                    record["amount2"] = rule.Field("amount2").DecimalValue;
                }
                // Rec id 0 means a new row. Stored rows are sent only when they carry the changed
                // attribute, and unchanged rows are skipped.
                if (rule.RecId() == 0) {
                    newRecords.Add(record);
                } else if (rule.AttrExists("changed")) {
                    modRecords.Add(record);
                }
            }

            // Inserts, updates and deleted ids go in one call, followed by the alert and closing
            // with 1.
            DB.Call("setting.strategy.ShopPaidRule.save", newRecords, modRecords, deleteIdList);
            Alert("保存成功");
            EndDialog(1);
        }

        [Click("#btn_apply_selected")]
        private void OnApplySelectedRule() {
            List<Element> els = ruleList.SelectedRows();
            if (els.Count == 0) {
                Alert("未选择策略");
                return;
            }
            // Exactly one selected rule must serve as the source.
            if (els.Count > 1) {
                Alert("请勿选中多条策略");
                return;
            }
            Element rule = els[0];
            if (!validateData(rule)) {
                ruleList.UnselectAll();
                rule.SetState(ElementState.STATE_CHECKED).ScrollToView();
                return;
            }
            int comparator = rule.Field("comparator").IntegerValue;
            decimal amount1 = rule.Field("amount1").DecimalValue;
            // Copies the source rule's comparator and amounts to every data row, the source
            // included, and enables the fields. Each row is marked changed, so stored rows are
            // sent as updates on save. For example, a source set to between with amounts 10 and 50
            // gives every row between 10 and 50 with amount2 enabled.
            ruleList.ForEach(delegate (Element el) {
                el.Field("comparator").SetValue(comparator).Parent.SetState(0, ElementState.STATE_DISABLED);
                el.Field("amount1").SetValue(amount1).SetState(0, ElementState.STATE_DISABLED);
                if (comparator == COMPARATOR_BETWEEN) {
                    el.Field("amount2").SetValue(rule.Field("amount2").DecimalValue).SetState(0, ElementState.STATE_DISABLED);
                } else {
                    // For other comparators, amount2 is emptied and disabled, and its filter
                    // attribute is removed before SetValue and set again afterwards.
                    el.Field("amount2").RemoveAttr("filter").SetValue(string.Empty).SetAttr("filter", "0~9.")
                        .SetState(ElementState.STATE_DISABLED, 0);
                }
                el.SetAttr("changed");
            }, "tr:not(.header)");
        }

        /// <summary>
        /// Shows an alert and returns false at the first problem: an empty or invalid amount1,
        /// then, for between only, an empty or invalid amount2 or amount1 greater than amount2.
        /// Equal amounts pass, so between 20 and 20 is valid.
        /// </summary>
        private bool validateData(Element rule) {
            string shopName = rule.Field("shop_name").StringValue;

            Element ele_amt1 = rule.Field("amount1");
            if (ele_amt1.StringValue.Equals(string.Empty)) {
                Alert("请补全店铺[" + shopName + "]金额1");
                return false;
            }
            if (ele_amt1.AttrExists("invalid")) {
                Alert("店铺[" + shopName + "]金额1设置有误");
                return false;
            }
            decimal amount1 = ele_amt1.DecimalValue;

            int comparator = rule.Field("comparator").IntegerValue;
            Element ele_amt2 = rule.Field("amount2");
            decimal amount2 = 0;

            if (comparator == COMPARATOR_BETWEEN) {
                if (ele_amt2.StringValue.Equals(string.Empty)) {
                    Alert("请补全店铺[" + shopName + "]金额2");
                    return false;
                }
                if (ele_amt2.AttrExists("invalid")) {
                    Alert("店铺[" + shopName + "]金额2设置有误");
                    return false;
                }
                amount2 = ele_amt2.DecimalValue;

                if (amount1 > amount2) {
                    Alert("店铺[" + shopName + "]金额设置有误");
                    return false;
                }
            }
            return true;
        }

        [DblClickTR("#shop_paid_rule_list")]
        private void OnDblClickRule() {
            // Double-clicking the checked row enables all its cells for editing, then disables
            // amount2 again unless the comparator is between.
            Element rule = Q("#shop_paid_rule_list > tr:checked");
            rule.ForEach(delegate (Element e) {
                e.SetState(0, ElementState.STATE_DISABLED);
            }, "td");
            if (rule.Field("comparator").GetValue().ToInteger() != COMPARATOR_BETWEEN) {
                rule.Field("amount2").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        [SelectChanged("[field=comparator]")]
        private void OnChgComparator(Element e) {
            int comparator = e.GetValue().ToInteger();
            // The row is found from the select that changed, so only that row's amount2 is
            // toggled.
            Element rule = e.SelectParent("tr", 0);
            // Switching to between only enables amount2. Switching away empties it as well as
            // disabling it, so the old value is neither shown nor saved.
            if (comparator == COMPARATOR_BETWEEN) {
                rule.Field("amount2").SetState(0, ElementState.STATE_DISABLED);
            } else {
                rule.Field("amount2").RemoveAttr("filter")
                    .SetValue(string.Empty).SetAttr("filter", "0~9.")
                    .SetState(ElementState.STATE_DISABLED, 0);
            }
        }
    }
}
