/*
 * Two configuration windows for quality-inspection shipping. QicConfigWindow extends
 * SimpleConfigWindow. After the base load it syncs the insurance controls to the primary and
 * backup delivery products and loads the two saved insure types. Its save button runs SaveCheck
 * before the inherited OnClickSave. Changing either delivery product re-queries whether that
 * product supports insurance, which toggles the ratio input and rebinds the insure-type options
 * while keeping the old_value attribute. QicBoxRuleWindow edits a table of spec-to-box rules: new
 * rows are cloned from a template, rows with a changed attribute are validated and saved in one
 * batch, and deletes go to the database at once.
 */
namespace LorreZo.Control {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Htmlayout;

    using CommonUtil;
    using LorreZo.Model;

    [Window(View = "setting/qic_config.html", Title = "QIC质检信息配置", Style = (Style)0x50010000, Width = 900, Height = 650)]
    class QicConfigWindow : SimpleConfigWindow
    {

        public QicConfigWindow()
        {
        }

        protected override void OnLoad()
        {
            base.OnLoad();
            // Calls the change handler directly for both selects. This makes the ratio input state
            // and insure-type options match the loaded products before the saved insure types are
            // applied below.
            OnDeliveryProductChanged(Q("[key='weixin_qic_use_delivery_product']"));
            OnDeliveryProductChanged(Q("[key='weixin_qic_use_backup_delivery_product']"));

            List<String> config_key_list = new List<string>();
            config_key_list.Add("weixin_qic_use_insure_type");
            config_key_list.Add("weixin_qic_use_back_up_insure_type");
            IDictionary<string, object> configs = (IDictionary<string, object>) DB.Call("setting.SysSetting.getBatch", config_key_list);
            LoadValue(Q("[key='weixin_qic_use_insure_type']"), "weixin_qic_use_insure_type", configs["weixin_qic_use_insure_type"]);
            // The first child's text is stored as old_value, which OnDeliveryProductChanged reads
            // before rebinding the options and writes back afterwards.
            Q("[key='weixin_qic_use_insure_type']").SetAttr("old_value", Q("[key='weixin_qic_use_insure_type']").Child(0).GetText());
            LoadValue(Q("[key='weixin_qic_use_back_up_insure_type']"), "weixin_qic_use_back_up_insure_type", configs["weixin_qic_use_back_up_insure_type"]);
            Q("[key='weixin_qic_use_back_up_insure_type']").SetAttr("old_value", Q("[key='weixin_qic_use_back_up_insure_type']").Child(0).GetText());

        }

        [Click("#btn_save")]
        protected void OnMergeClickSave()
        {
            // Any failing check in SaveCheck alerts and blocks the whole save; only a passing
            // check reaches the inherited save.
            if (!SaveCheck())
            {
                return;
            }
            OnClickSave();
        }

        private bool SaveCheck()
        {
            // A value of 0 is treated as no product chosen; it alerts and stops before any
            // insurance check.
            int productId = Q("[key='weixin_qic_use_delivery_product']").IntegerValue;
            if(productId == 0)
            {
                Alert("请指定质检机构代发物流公司");
                return false;
            }
            // The insure-type requirement applies only when the database reports that this product
            // supports insurance.
            Boolean useInsure = (Boolean)DB.Call("setting.QicSetting.deliveryProductEnableInsure", productId);
            if (useInsure == true)
            {
                String ratio = Q("[key='weixin_qic_express_insure_proportion']").GetValue().ToString();
                // A type of "0" is rejected only when a non-zero ratio is entered. For example,
                // ratio "5" with type "0" fails, while ratio "0" or an empty ratio passes with any
                // type.
                if (ratio != null && !"".Equals(ratio) && "0".Equals(ratio) == false && (Q("[key='weixin_qic_use_insure_type']").StringValue.Equals("0")))
                {
                    Alert("请指定质检机构发货保价服务类型");
                    return false;
                }
            }

            // The backup product goes through the same two checks with its own fields, and only
            // after the primary has passed.
            int backupProductId = Q("[key='weixin_qic_use_backup_delivery_product']").IntegerValue;
            if (backupProductId == 0)
            {
                Alert("请指定质检机构代发物流公司(备用)");
                return false;
            }
            Boolean useBackupInsure = (Boolean)DB.Call("setting.QicSetting.deliveryProductEnableInsure", backupProductId);
            if (useBackupInsure == true)
            {
                String backUpRatio = Q("[key='weixin_qic_back_up_express_insure_proportion']").GetValue().ToString();
                if (backUpRatio != null && !"".Equals(backUpRatio) && "0".Equals(backUpRatio) == false && (Q("[key='weixin_qic_use_back_up_insure_type']").StringValue.Equals("0")))
                {
                    Alert("请指定质检机构发货(备用)保价服务类型");
                    return false;
                }
            }
            return true;
        }

        [MouseClick("#download_base_info")]
        private void OnClickDown()
        {
            // Sends the shop field's integer value to the download call; the completion alert
            // shows once that call returns.
            DB.Call("setting.QicSetting.download", Q("[key=weixin_qic_use_shop]").IntegerValue);
            Alert("下载完成");
        }

        [SelectChanged("[key='weixin_qic_use_delivery_product'],[key='weixin_qic_use_backup_delivery_product']")]
        private void OnDeliveryProductChanged(Element e)
        {
            // Non-positive ids, such as an unselected product, leave the ratio input and type
            // options as they are.
            int productId = e.IntegerValue;
            if (productId <= 0)
            {
                return;
            }

            string key = e.Attr("key");
            string ratioSelector = string.Empty, typeSelector = string.Empty;
            // The key attribute picks which ratio and type controls belong to this select; any
            // other key returns without changes.
            switch (key)
            {
                case "weixin_qic_use_delivery_product":
                    ratioSelector = "#insure_ratio";
                    typeSelector = "#insure_type";
                    break;
                case "weixin_qic_use_backup_delivery_product":
                    ratioSelector = "#back_up_insure_ratio";
                    typeSelector = "#back_up_insure_type";
                    break;
                default:
                    return;
            }

            bool useInsure = (bool)DB.Call("setting.QicSetting.deliveryProductEnableInsure", productId);

            if (useInsure == true)
            {
                // Clearing the disabled state makes the ratio editable when the product supports
                // insurance; otherwise the ratio is disabled.
                Q(ratioSelector).SetState(0, ElementState.STATE_DISABLED, true);
            }
            else
            {
                Q(ratioSelector).SetState(ElementState.STATE_DISABLED, 0, true);
            }

            // Rebinding replaces the options, so old_value is read first and restored after. The
            // select is then given an empty changed attribute.
            var selectedValue = Q(typeSelector).Attr("old_value");
            Q(typeSelector).DbBindSelect("setting.QicSetting.queryDeliveryInsureType", productId);
            Q(typeSelector).SetAttr("old_value", selectedValue).SetAttr("changed",string.Empty);
        }
    }

    [Window(View = "setting/qic_box_rule.html", Title = "QIC选择包装盒规则", Style = (Style)0x50010000, Width = 900, Height = 650)]
    class QicBoxRuleWindow : BaseWindow<Object>
    {
        public QicBoxRuleWindow()
        {
        }
        protected override void OnLoad()
        {
            Q("#box_rule").DbBind("setting.QicSetting.queryBoxRule");
        }

        [Click("#btn_new")]
        private void OnClickNew()
        {
            var table = Q("#box_rule");
            var newRow = Q("#box_rule_new_temp > tr");
            var clone = newRow.Clone();
            // The cloned template row is inserted at index 1, directly after the table's first
            // child, so new rules appear at the top.
            table.Insert(clone, 1);
        }

        [Click("#btn_add_spec")]
        private void OnAddSpec(Element btn)
        {
            var param = new GoodsSpecSelectParams();
            // 打开选择货品窗口
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param, null) == IDOK)
            {
                // The button sits inside a rule row. On OK, that row keeps the chosen spec id as
                // data and shows its spec number.
                var tr = btn.SelectParent("tr");
                tr.SetData("spec_id", param.SpecInfo.SpecId);
                tr.Field("spec_no").SetValue(param.SpecInfo.SpecNO);
            }
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            var ds = new List<Dictionary<string, object>>();
            var specIds = new List<int>();
            // Header and filter rows are skipped. Rows without a changed attribute are ignored, so
            // untouched rules are neither validated nor resent.
            var rows = A("#box_rule>tr:not(.header):not(.lv_filter)");
            foreach (Element tr in rows)
            {
                if (!tr.AttrExists("changed"))
                {
                    continue;
                }
                Dictionary<string, object> row;
                // A rec id of 0 marks an unsaved row, whose box id comes from its box field; a
                // saved row takes its box id from its stored data.
                int rec_id = tr.RecId();
                if (rec_id == 0)
                {
                    row = tr.Fields(true, "spec_id", "box_id", "num");
                }
                else
                {
                    row = tr.Fields(true, "spec_id", "num");
                    row["box_id"] = tr.GetData("box_id");
                }
                // Each failed check alerts and returns before the database call, so one bad row
                // cancels the whole save.
                if (!row.ContainsKey("box_id"))
                {
                    this.Alert("请选择包装");
                    return;
                }
                int boxId = row["box_id"].ToInteger();
                if (boxId <= 0)
                {
                    this.Alert("请选择包装");
                    return;
                }
                if (!row.ContainsKey("spec_id"))
                {
                    this.Alert("请选择单品");
                    return;
                }
                int specId = row["spec_id"].ToInteger();
                if (specId <= 0)
                {
                    this.Alert("请选择单品");
                    return;
                }
                // Duplicates are detected among the changed rows of this save: if two changed rows
                // both carry spec id 7, the second one alerts.
                if (specIds.Contains(specId))
                {
                    this.Alert(tr.Field("spec_no").GetText() + "  货品存在重复规则");
                    return;
                }
                if (row["num"].ToInteger() <= 0)
                {
                    this.Alert("包装数量必须大于0");
                    return;
                }
                // rec_id travels with each row, so the insert-or-update call can tell new rows (0)
                // from saved ones.
                row["rec_id"] = rec_id;
                specIds.Add(specId);
                ds.Add(row);
            }
            if(ds.Count <= 0)
            {
                return;
            }
            DB.Call("setting.QicSetting.insertOrUpdateRuleSetting", ds);
            Q("#box_rule").DbRefresh();
            this.Alert("保存成功");
        }

        [Click("#btn_modify")]
        [DblClickTR("#box_rule")]
        private void OnModify()
        {
            // Acts on the checked row, whether triggered by the button or by a row double-click;
            // with no checked row nothing happens.
            Element e = Q("#box_rule > tr:checked");
            if (e == null)
            {
                return;
            }
            e.SetAttr("edit", string.Empty);
        }

        [Click("#btn_del")]
        private void OnDbProviderGoods()
        {
            Element e = Q("#box_rule > tr:checked");
            if (e == null)
            {
                return;
            }
            // An unsaved row is only removed from the table. A saved row is deleted in the
            // database first and then removed, with no confirmation.
            if (e.RecId() == 0)
            {
                e.Destroy();
                return;
            }
            DB.Call("setting.QicSetting.deleteRule", e.RecId());
            e.Destroy();
            return;
        }
    }

}
