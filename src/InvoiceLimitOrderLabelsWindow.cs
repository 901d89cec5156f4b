/*
 * Edits the rules that tag orders by amount limit, directly in the rule table, one row at a time.
 * A row being added or changed carries an edit attribute. The add and modify handlers refuse to
 * start while such a row exists, and saving needs exactly one. A separate dialog sets which shops'
 * and warehouses' orders the rules apply to.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using fastJSON;
    using Htmlayout;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using LorreZo.Model;

    // 打标策略
    [Window(View = "setting/invoice_limit_order_labels.html", Title = "按额度设置订单标签策略", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 1000, Height = 650)]
    internal class InvoiceLimitOrderLabelsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#rule_list").DbBind("setting.strategy.InvoiceLimitRule.all");
        }

        [Click("#btn_menu_setting")]
        private void SettingRuleCondition() // 设置规则打标范围
        {
            // A null condition opens the scope dialog with nothing preselected.
            IDictionary condition = (IDictionary)DB.Call("setting.strategy.InvoiceLimitRule.queryCondition");

            List<int> shopList = new List<int>();
            List<int> warehouseList = new List<int>();
            if (condition != null)
            {

                // Each list is a comma-joined id string; empty entries are skipped, and a non-numeric
                // entry makes int.Parse throw, so the server must return only numeric ids.
                foreach (string shopRecId in condition["shop_list"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    shopList.Add(int.Parse(shopRecId));
                }

                foreach (string warehouseRecId in condition["warehouse_list"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    warehouseList.Add(int.Parse(warehouseRecId));
                }
            }

            // The current scope preselects the options. Both lists load with empty argument
            // arrays.
            MultipleSelectInput shop = new MultipleSelectInput() { Title = "店铺:", BindSQL = "setting.Shop.all", BindArgs = new object[0], Value = shopList.ToArray() };
            MultipleSelectInput warehouse = new MultipleSelectInput() { Title = "仓库:", BindSQL = "setting.Warehouse.list", BindArgs = new object[0], Value = warehouseList.ToArray() };
            RemarkInput remark = new RemarkInput() { Title = string.Empty, Value = "选中的店铺和仓库订单才会进行额度的判断和打标，保存后立即生效;", Color="red" };

            // shop.Value and warehouse.Value are read after the dialog closes with IDOK, so the
            // user's new selection is what gets saved.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { shop, warehouse, remark }, "打标订单范围") == IDOK)
            {
                DB.Call("setting.strategy.InvoiceLimitRule.saveCondition", shop.Value, warehouse.Value);
                Alert("保存成功");
            }
        }

        [Click("#btn_new")]
        private void OnAddKeyword()
        {
            // Any row still marked edit blocks a new one, which keeps at most one pending row for
            // OnSaveRule.
            List<Element> rows = A("#rule_list > tr[edit]");
            if (rows != null && rows.Count > 0)
            {
                Alert("请先保存已添加或已修改的规则");
                return;
            }

            Element row = Q("#rule_list_temp > tr").Clone().SetAttr("edit", string.Empty);
            // Only a newly added row has its trade_label widget enabled. Modifying marks the row
            // for editing but leaves that widget unchanged.
            row.Q("widget[field='trade_label']").RemoveAttr("disabled");

            Q("#rule_list").Append(row);
        }

        [Click("#btn_modify"), DblClickTR("#rule_list")]
        private void OnModifyKeyword()
        {
            List<Element> rows = A("#rule_list > tr[edit]");
            if (rows != null && rows.Count > 0)
            {
                Alert("请先保存已添加或已修改的规则");
                return;
            }

            Element row = Q("#rule_list").SelectedRow();
            if (row == null)
            {
                Alert("请选择策略");
                return;
            }

            // The empty edit attribute is enough for the tr[edit] selector used by the add, modify
            // and save handlers.
            row.SetAttr("edit", string.Empty);
        }

        [Click("#btn_refresh")]
        private void OnRefreshCheck()
        {
            Q("#rule_list").DbBind("setting.strategy.InvoiceLimitRule.all");
        }

        [Click("#btn_save")]
        private void OnSaveRule()
        {
            Element list = Q("#rule_list");
            // Collects the listed fields from every row marked edit. That includes is_deleted and
            // priority, so the server receives them along with the rule itself.
            var modified = list.Fields("tr[edit]", "rec_id", "rule_name", "trade_label", "max_tag_amount", "is_deleted", "priority");
            if (modified.Count == 0)
            {
                Alert("数据未修改，无需保存");
                return;
            }
            if (modified.Count > 1)
            {
                Alert("一次只能修改或保存一条策略");
                return;
            }

            // The save is called only when Validate returns true, so no server call is made on
            // failure.
            if (!Validate())
            {
                return;
            }

            DB.Call("setting.strategy.InvoiceLimitRule.save", modified[0]);
            // Refreshing reloads the rows from the database, which also clears the edit marks from
            // the saved row.
            list.DbRefresh();
            Alert("保存成功");
        }
    }
}
